/*
 * Packs native chest bytes and an optional ASCII tab record into one array followed by a fixed
 * 40-byte footer. TryRead finds a snapshot by the marker in the last 8 bytes. Without the marker
 * it returns false, so plain chest bytes can fall through to other handling. With the marker, an
 * inconsistent footer throws.
 */
using System;
using System.IO;
using System.Text;
using Wish;

namespace MelveLin {
    // Chest bytes, then an optional Chest Tabs copy, then a fixed footer ending in a marker.
    internal sealed class StashNativeSnapshot {
        private const ulong Marker = 0x31504154534D4853UL; // SHMSTAP1 in little-endian bytes
        /// <summary>
        /// 4 chest length + 16 token + 4 item + 4 slots + 4 tab length + 8 marker = 40 bytes.
        /// </summary>
        internal const int FooterSize = 40;
        internal byte[] Chest; internal string Token, Tabs; internal int Item, Slots;

        internal byte[] Pack() {
            byte[] tabs = Tabs == null ? null : Encoding.ASCII.GetBytes(Tabs);
            int tabBytes = tabs == null ? 0 : tabs.Length;
            // Empty chest bytes or a total above 4 MiB cannot be packed.
            if (Chest == null || Chest.Length == 0 || Chest.Length + tabBytes + FooterSize > 4194304)
                throw new InvalidDataException("The chest contents are too large to sync.");
            using (var stream = new MemoryStream(Chest.Length + tabBytes + FooterSize))
            using (var writer = new BinaryWriter(stream)) {
                writer.Write(Chest);
                if (tabs != null) writer.Write(tabs);
                writer.Write(Chest.Length);
                // Token must be 32 hex digits in "N" form, or ParseExact throws.
                writer.Write(Guid.ParseExact(Token, "N").ToByteArray());
                writer.Write(Item);
                writer.Write(Slots);
                // -1 marks "no tab copy", so it differs from an empty tab record, which is 0.
                writer.Write(tabs == null ? -1 : tabBytes);
                writer.Write(Marker);
                return stream.ToArray();
            }
        }

        internal static bool TryRead(byte[] bytes, out StashNativeSnapshot snapshot) {
            snapshot = null;
            if (bytes == null || bytes.Length <= FooterSize || BitConverter.ToUInt64(bytes, bytes.Length - 8) != Marker)
                return false;
            int footer = bytes.Length - FooterSize;
            using (var stream = new MemoryStream(bytes, footer, FooterSize))
            using (var reader = new BinaryReader(stream)) {
                int chest = reader.ReadInt32();
                var token = new Guid(reader.ReadBytes(16));
                int item = reader.ReadInt32(), slots = reader.ReadInt32(), tabs = reader.ReadInt32();
                // The chest and tab bytes must fill everything before the footer exactly. Example:
                // 100 chest bytes and 20 tab bytes give 160 bytes in all; footer is then 120, and
                // 120 - 100 = 20 matches tabs.
                if (bytes.Length > 4194304 || tabs < -1 || chest <= 0 || chest > footer ||
                    footer - chest != Math.Max(0, tabs) || item <= 0 || slots < 1 || slots > 512 || token == Guid.Empty)
                    throw new InvalidDataException("Invalid shared chest update.");
                byte[] chestBytes = new byte[chest]; Buffer.BlockCopy(bytes, 0, chestBytes, 0, chestBytes.Length);
                // The token is written back in "N" form, so it round-trips with Pack.
                snapshot = new StashNativeSnapshot { Chest = chestBytes, Token = token.ToString("N"), Item = item, Slots = slots,
                    Tabs = tabs < 0 ? null : Encoding.ASCII.GetString(bytes, chest, tabs) };
                return true;
            }
        }
    }
}
