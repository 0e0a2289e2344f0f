/*
 * Keeps a recovery copy of Chest Tabs data: one entry per chest anchor with a variation, a 32-byte
 * decoration hash and its record, plus Packed, Owner and a sorted map of int keys to settlement
 * tokens. Encode and Decode use format 1 with caps on entries, receipts and size, and Decode also
 * rejects duplicates, malformed tokens and trailing bytes. Read only returns file contents whose
 * SHA-256 fingerprint equals the expected receipt. Stage writes through a temporary file and move,
 * and skips the write when an intact file already exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Wish;

namespace MelveLin {
    internal sealed class StashRecoveryEntry {
        internal AutomationAnchor Chest; internal byte Variation; internal byte[] DecorationHash; internal string Record;
    }

    // Recovery copy of Chest Tabs records, fingerprinted so a damaged file is never recovered.
    internal sealed class StashRecoveryCopy {
        private const int Format = 1, MaxBytes = 64 * 1024 * 1024, MaxChests = 16384, MaxReceipts = 4096;
        internal readonly List<StashRecoveryEntry> Chests = new List<StashRecoveryEntry>();
        internal readonly SortedDictionary<int, string> SettlementTokens = new SortedDictionary<int, string>();
        internal string Packed = "", Owner = "";

        internal byte[] Encode() {
            if (Chests.Count > MaxChests || SettlementTokens.Count > MaxReceipts)
                throw new InvalidDataException("Too many Chest Tabs recovery records.");
            using (var stream = new MemoryStream()) using (var writer = new BinaryWriter(stream)) {
                writer.Write(Format); writer.Write(Chests.Count);
                foreach (StashRecoveryEntry entry in Chests) {
                    // DecorationHash is written without a length and Decode reads exactly 32
                    // bytes, so it must be 32 bytes here or every later field is misread.
                    entry.Chest.Write(writer); writer.Write(entry.Variation); writer.Write(entry.DecorationHash); writer.Write(entry.Record);
                    // Size is checked after each entry so an oversized copy fails early.
                    if (stream.Length > MaxBytes) throw new InvalidDataException("Chest Tabs recovery copy is too large.");
                }
                writer.Write(Packed); writer.Write(Owner); writer.Write(SettlementTokens.Count);
                foreach (KeyValuePair<int, string> receipt in SettlementTokens) { writer.Write(receipt.Key); writer.Write(receipt.Value); }
                if (stream.Length > MaxBytes) throw new InvalidDataException("Chest Tabs recovery copy is too large.");
                return stream.ToArray();
            }
        }

        internal static StashRecoveryCopy Decode(byte[] data) {
            var copy = new StashRecoveryCopy();
            using (var stream = new MemoryStream(data)) using (var reader = new BinaryReader(stream)) {
                if (reader.ReadInt32() != Format) throw new InvalidDataException("Unsupported Chest Tabs recovery format.");
                int count = reader.ReadInt32(); if (count < 0 || count > MaxChests) throw new InvalidDataException("Invalid Chest Tabs recovery count.");
                var anchors = new HashSet<AutomationAnchor>();
                for (int number = 0; number < count; number++) {
                    var entry = new StashRecoveryEntry { Chest = AutomationAnchor.Read(reader), Variation = reader.ReadByte(),
                        DecorationHash = reader.ReadBytes(32), Record = reader.ReadString() };
                    // Duplicate anchors, short hashes and records StashTabsData does not accept
                    // all throw.
                    if (!anchors.Add(entry.Chest) || entry.DecorationHash.Length != 32 ||
                        !StashTabsData.LooksLikeRecord(entry.Record)) throw new InvalidDataException("Invalid Chest Tabs recovery entry.");
                    copy.Chests.Add(entry);
                }
                copy.Packed = reader.ReadString(); copy.Owner = reader.ReadString();
                int receipts = reader.ReadInt32();
                if (receipts < 0 || receipts > MaxReceipts) throw new InvalidDataException("Invalid Chest Tabs settlement count.");
                for (int number = 0; number < receipts; number++) {
                    int key = reader.ReadInt32(); string token = reader.ReadString();
                    Guid checkedToken;
                    if (!Guid.TryParseExact(token, "N", out checkedToken)) throw new InvalidDataException("Invalid Chest Tabs settlement token.");
                    // A repeated key makes SortedDictionary.Add throw ArgumentException, not
                    // InvalidDataException.
                    copy.SettlementTokens.Add(key, token);
                }
                // Owner may be empty; otherwise it must be an "N"-form GUID.
                if (stream.Position != stream.Length || (copy.Owner.Length > 0 && !Guid.TryParseExact(copy.Owner, "N", out Guid _)))
                    throw new InvalidDataException("Invalid Chest Tabs recovery copy.");
            }
            return copy;
        }

        /// <summary>
        /// Falls back to path + ".hold" when path is missing, and returns null only when neither
        /// exists. A file under 8 bytes or over 64 MiB, or one whose fingerprint differs from
        /// receipt, throws.
        /// </summary>
        internal static byte[] Read(string path, string receipt) {
            if (!File.Exists(path)) path += ".hold";
            FileInfo file = new FileInfo(path);
            if (!file.Exists) return null;
            if (file.Length < 8 || file.Length > MaxBytes) throw new InvalidDataException("Invalid Chest Tabs recovery file size.");
            byte[] data = File.ReadAllBytes(path);
            // The comparison is ordinal and Fingerprint is uppercase hex, so receipt must be
            // uppercase as well.
            if (Fingerprint(data) != receipt) throw new InvalidDataException("Chest Tabs recovery checksum failed.");
            return data;
        }

        internal static void Stage(string path, byte[] bytes) {
            // The file name without extension serves as the receipt, so an existing file (or its
            // .hold twin) whose contents match the name skips the write; a mismatched one throws.
            if (Read(path, Path.GetFileNameWithoutExtension(path)) != null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A unique temporary name with CreateNew keeps concurrent writers from sharing a file.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                // Flush(true) pushes the bytes to disk before the move publishes the file.
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                // File.Move throws if path already exists, so a file that appeared since the check
                // is not overwritten.
                File.Move(temp, path);
            } finally { File.Delete(temp); }
        }

        /// <summary>
        /// Null input hashes as an empty array.
        /// </summary>
        internal static byte[] Hash(byte[] bytes) { using (var sha = SHA256.Create()) return sha.ComputeHash(bytes ?? new byte[0]); }
        /// <summary>
        /// 64 uppercase hex characters, with no dashes.
        /// </summary>
        internal static string Fingerprint(byte[] bytes) { return BitConverter.ToString(Hash(bytes)).Replace("-", ""); }
    }
}
