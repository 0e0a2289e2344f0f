/*
 * Records an ended partnership as three identifiers and stores a list of them as versioned,
 * Base64-encoded binary text. Save writes a version byte and then calls WriteList, which writes a
 * count followed by each record's identifiers as 16-byte Guid values. Load reverses this through
 * ReadList and Read. Both directions cap the list at 128 entries and reject a record whose two
 * partners are equal; reading also rejects duplicate Ids and leftover bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MelveLin
{
    internal sealed class LifeEnding
    {
        /// <summary>
        /// Copies only the three identifiers; no other state of the pair is kept.
        /// </summary>
        internal static LifeEnding From(LifePair pair)
        {
            return new LifeEnding
            {
                Id = pair.Id,
                Wife = pair.Wife,
                Husband = pair.Husband
            };
        }

        internal bool Includes(string owner)
        {
            // Uses ordinal string equality, as do Matches and Same, so identifiers must be in the
            // same textual form to match.
            return owner == Wife || owner == Husband;
        }

        internal bool Matches(LifePair pair)
        {
            return pair != null
                && Id == pair.Id
                && Wife == pair.Wife
                && Husband == pair.Husband;
        }

        internal bool Same(LifeEnding end)
        {
            return end != null
                && Id == end.Id
                && Wife == end.Wife
                && Husband == end.Husband;
        }

        internal void Write(BinaryWriter writer)
        {
            // Validation runs before any bytes are written, so a rejected record leaves the writer
            // untouched; each identifier must pass LifePair.GuidId because the Guid constructor
            // below parses it.
            if (!LifePair.GuidId(Id)
                || !LifePair.GuidId(Wife)
                || !LifePair.GuidId(Husband)
                || Wife == Husband)
            {
                throw new InvalidDataException("Invalid ended partnership.");
            }

            string[] values = new string[] { Id, Wife, Husband };
            for (int i = 0; i < values.Length; i++)
            {
                // Each identifier becomes 16 raw bytes, so one record is always 48 bytes.
                writer.Write(new Guid(values[i]).ToByteArray());
            }
        }

        internal static LifeEnding Read(BinaryReader reader)
        {
            // Fields are read in the order Write emits them, and ToString("N") gives 32 lowercase
            // hex digits without hyphens. A short read makes ReadBytes return fewer than 16 bytes,
            // which the Guid constructor rejects.
            LifeEnding end = new LifeEnding
            {
                Id = new Guid(reader.ReadBytes(16)).ToString("N"),
                Wife = new Guid(reader.ReadBytes(16)).ToString("N"),
                Husband = new Guid(reader.ReadBytes(16)).ToString("N")
            };
            if (end.Wife == end.Husband)
            {
                throw new InvalidDataException("Invalid ended partnership.");
            }
            return end;
        }

        internal static void WriteList(BinaryWriter writer,
            List<LifeEnding> endings,
            int maximum)
        {
            // The limit is checked before the count is written, so an oversized list emits
            // nothing.
            if (endings.Count > maximum)
            {
                throw new InvalidDataException("Ended partnership history is full.");
            }

            writer.Write(endings.Count);
            foreach (LifeEnding end in endings)
            {
                end.Write(writer);
            }
        }

        internal static List<LifeEnding> ReadList(BinaryReader reader,
            int maximum)
        {
            int count = reader.ReadInt32();
            // The count is validated before the loop, so a corrupt length cannot drive an
            // oversized read.
            if (count < 0 || count > maximum)
            {
                throw new InvalidDataException("Invalid ended partnership count.");
            }

            List<LifeEnding> endings = new List<LifeEnding>();
            HashSet<string> identifiers = new HashSet<string>();
            while (count-- > 0)
            {
                LifeEnding end = Read(reader);
                // HashSet.Add returns false for an Id already seen, which rejects duplicates.
                if (!identifiers.Add(end.Id))
                {
                    throw new InvalidDataException("Duplicate ended partnership.");
                }
                endings.Add(end);
            }
            return endings;
        }

        internal static string Save(List<LifeEnding> endings)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    // Load expects this version byte, and 128 matches the limit Load passes to
                    // ReadList.
                    writer.Write((byte)1);
                    WriteList(writer, endings, 128);
                    return Convert.ToBase64String(stream.ToArray());
                }
            }
        }

        internal static List<LifeEnding> Load(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return new List<LifeEnding>();
            }
            // At 128 records the payload is 1 + 4 + 128 × 48 = 6149 bytes, which Base64 encodes as
            // 8200 characters, so this bound lies above the largest valid text.
            if (value.Length > 8300)
            {
                throw new InvalidDataException(
                    "Ended partnership history is too large.");
            }

            using (MemoryStream stream = new MemoryStream(
                Convert.FromBase64String(value)))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                if (reader.ReadByte() != 1)
                {
                    throw new InvalidDataException(
                        "Unknown ended partnership history.");
                }

                List<LifeEnding> endings = ReadList(reader, 128);
                // Bytes left after the last record are rejected, so only an exact encoding loads.
                if (stream.Position != stream.Length)
                {
                    throw new InvalidDataException(
                        "Unexpected ended partnership history.");
                }
                return endings;
            }
        }

        internal string Id;
        internal string Wife;
        internal string Husband;
    }
}
