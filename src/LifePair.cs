/*
 * Holds partnerships between two owners and a ledger of active and ended ones, serialized with
 * BinaryWriter and stored as base64 text. A LifePair validates itself on every write and read. The
 * ledger keeps each owner in at most one active pair, never reactivates an ended id, and caps
 * counts and sizes. Loading rebuilds the ledger through the same Add and End rules, so stored data
 * that breaks them is rejected with an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MelveLin;

internal sealed class LifePair
{
    internal string Id, Wife, Husband, WifeName, HusbandName;

    internal static bool GuidId(string value)
    {
        Guid guid;
        return value != null && Guid.TryParseExact(value, "N", out guid);
    }

    /// <summary>
    /// Ids must be 32-digit hex GUIDs in "N" form, the two owners must differ, and each name must
    /// be 1 to 48 characters.
    /// </summary>
    internal bool Valid => GuidId(Id) && GuidId(Wife) && GuidId(Husband) && Wife != Husband && Name(WifeName) && Name(HusbandName);
    private static bool Name(string value) => !string.IsNullOrEmpty(value) && value.Length <= 48;
    /// <summary>
    /// Returns 1 for the wife, 2 for the husband and 0 for anyone else.
    /// </summary>
    internal int Role(string owner) => owner == Wife ? 1 : owner == Husband ? 2 : 0;
    internal string Other(string owner) => owner == Wife ? Husband : owner == Husband ? Wife : null;
    internal string NameFor(string owner) => owner == Wife ? WifeName : owner == Husband ? HusbandName : null;
    internal bool Same(LifePair pair) => pair != null && Id == pair.Id && Wife == pair.Wife && Husband == pair.Husband;

    internal void Write(BinaryWriter w)
    {
        if (!Valid) throw new InvalidDataException("Invalid partnership.");
        w.Write(Id); w.Write(Wife); w.Write(Husband); w.Write(WifeName); w.Write(HusbandName);
    }

    internal static LifePair Read(BinaryReader r)
    {
        var p = new LifePair { Id = r.ReadString(), Wife = r.ReadString(), Husband = r.ReadString(),
            WifeName = r.ReadString(), HusbandName = r.ReadString() };
        if (!p.Valid) throw new InvalidDataException("Invalid partnership data.");
        return p;
    }

    /// <summary>
    /// Writes a version byte 1 followed by the five strings.
    /// </summary>
    internal byte[] Encode()
    {
        using (var stream = new MemoryStream())
        using (var w = new BinaryWriter(stream, Encoding.UTF8))
        {
            w.Write((byte)1);
            Write(w);
            return stream.ToArray();
        }
    }

    /// <summary>
    /// Rejects null or oversized input, any version other than 1, and trailing bytes after the
    /// record.
    /// </summary>
    internal static LifePair Decode(byte[] bytes)
    {
        if (bytes == null || bytes.Length > 1024)
            throw new InvalidDataException("Invalid partnership size.");
        using (var stream = new MemoryStream(bytes))
        using (var r = new BinaryReader(stream, Encoding.UTF8))
        {
            if (r.ReadByte() != 1) throw new InvalidDataException("Unsupported partnership.");
            var pair = Read(r);
            if (stream.Position != stream.Length)
                throw new InvalidDataException("Unexpected partnership data.");
            return pair;
        }
    }

    internal string Saved => Convert.ToBase64String(Encode());

    internal static LifePair Load(string value) =>
        string.IsNullOrEmpty(value) ? null : Decode(Convert.FromBase64String(value));
}

internal sealed class LifeBook
{
    internal readonly List<LifePair> Pairs = new List<LifePair>();
    internal readonly List<LifeEnding> Ended = new List<LifeEnding>();

    internal bool IsEnded(LifePair pair) => pair != null && Ended.Exists(end => end.Matches(pair));

    /// <summary>
    /// Returns false when an identical ending is already recorded and throws when a different one
    /// shares its id. A matching active pair is moved to the ended list; one with the same id but
    /// different owners throws.
    /// </summary>
    internal bool End(LifeEnding ending)
    {
        LifeEnding existing = Ended.Find(e => e.Id == ending.Id);
        if (existing != null)
        {
            if (!existing.Same(ending)) throw new InvalidDataException("Conflicting ended partnership.");
            return false;
        }
        if (Ended.Count >= 512) throw new InvalidDataException("The ended partnership ledger is full.");
        LifePair pair = Pairs.Find(p => p.Id == ending.Id);
        if (pair != null && !ending.Matches(pair))
            throw new InvalidDataException("Partnership identity changed.");
        if (pair != null) Pairs.Remove(pair);
        Ended.Add(ending);
        return true;
    }

    internal LifePair For(string owner) => Pairs.Find(pair => pair.Role(owner) != 0);

    internal bool Add(LifePair pair)
    {
        // Ended ids can never become active again.
        if (pair == null || !pair.Valid || Ended.Exists(e => e.Id == pair.Id)) return false;
        LifePair wifePair = For(pair.Wife), husbandPair = For(pair.Husband);
        // Re-adding a pair whose owners both already belong to that same pair returns true without
        // adding it; any other overlap returns false.
        if (wifePair != null || husbandPair != null)
            return wifePair != null && husbandPair != null && wifePair.Same(pair) && husbandPair.Same(pair);
        if (Pairs.Count >= 256 || Pairs.Exists(existing => existing.Id == pair.Id)) return false;
        Pairs.Add(pair);
        return true;
    }

    internal string Saved
    {
        get
        {
            using (var stream = new MemoryStream())
            using (var w = new BinaryWriter(stream, Encoding.UTF8))
            {
                // Version 2 layout: pair count, each pair, then the ended list capped at 512.
                w.Write((byte)2); w.Write(Pairs.Count);
                foreach (LifePair pair in Pairs) pair.Write(w);
                LifeEnding.WriteList(w, Ended, 512);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }

    internal static LifeBook Load(string value)
    {
        var book = new LifeBook();
        if (string.IsNullOrEmpty(value)) return book;
        byte[] bytes = Convert.FromBase64String(value);
        // The size check runs on the decoded bytes, before any record is read.
        if (bytes.Length > 180000) throw new InvalidDataException("Partnership ledger is too large.");
        using (var stream = new MemoryStream(bytes))
        using (var r = new BinaryReader(stream, Encoding.UTF8))
        {
            int version = r.ReadByte();
            if (version < 1 || version > 2) throw new InvalidDataException("Unsupported partnership ledger.");
            int count = r.ReadInt32();
            if (count < 0 || count > 256) throw new InvalidDataException("Invalid partnership count.");
            while (count-- > 0)
            {
                LifePair pair = LifePair.Read(r);
                // The For checks come first because Add alone would accept a repeated identical
                // pair, which here counts as a conflict.
                if (book.For(pair.Wife) != null || book.For(pair.Husband) != null || !book.Add(pair))
                    throw new InvalidDataException("Conflicting partnerships.");
            }
            // Version 1 data has no ended list.
            if (version == 2)
                foreach (LifeEnding ending in LifeEnding.ReadList(r, 512))
                {
                    // An ended entry must not name an active pair; End's result is ignored, so a
                    // repeated identical ending is recorded once without error.
                    if (book.Pairs.Exists(p => p.Id == ending.Id))
                        throw new InvalidDataException("Ended partnership is still active.");
                    book.End(ending);
                }
            if (stream.Position != stream.Length)
                throw new InvalidDataException("Unexpected partnership ledger data.");
            return book;
        }
    }
}
