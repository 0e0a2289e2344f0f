/*
 * Serializes packed-storage records, and the per-world book that holds them, into a compact binary
 * form, and validates the fields on both the write and the read path. StorageParcel describes one
 * picked-up chest: its identity GUIDs, a carrier item id (zero for a move within the world), its
 * footprint, phase, source and target anchors, the captured contents and an optional tab record.
 * StoragePickupData keeps the parcels for one world. Its Add method bumps a revision and evicts
 * placed parcels when the count or payload limits are reached. Decoding rejects trailing bytes,
 * duplicates and features newer than the declared book version, so a round trip through Encode and
 * Decode also gives a deep copy.
 */
using System;
using System.IO;
using System.Text;
using Wish;

namespace MelveLin
{
    /// <summary>
    /// One packed storage record. Read and Write must keep the same field order, because the format
    /// carries no field tags.
    /// </summary>
    internal sealed class StorageParcel
    {
        /// <summary>
        /// Validate requires Token, World and Owner to parse as GUIDs in "N" format and Name to be
        /// at most 160 characters.
        /// </summary>
        internal string Token, World, Owner, Name;
        /// <summary>
        /// A non-zero Carrier must fall in StoragePickupData's reserved id range. SourceWidth and
        /// SourceHeight are serialized only for world moves and give the footprint at the source,
        /// while Width and Height are used at the target.
        /// </summary>
        internal int Carrier, Width, Height, SourceWidth, SourceHeight;
        internal byte Variation;
        internal StoragePhase Phase;
        internal AutomationAnchor Source, Target;
        internal byte[] Contents;
        internal string Tabs = "";
        /// <summary>
        /// A zero Carrier selects the extra size fields in the format and the rule that only the
        /// Placing and Placed phases are allowed.
        /// </summary>
        internal bool WorldMove { get { return Carrier == 0; } }
        /// <summary>
        /// Adds content bytes to tab characters, not to encoded tab bytes. StoragePickupData.Add
        /// sums this value against its byte budget.
        /// </summary>
        internal int PayloadSize { get { return Contents.Length + Tabs.Length; } }
        /// <summary>
        /// High bit of the serialized phase byte, set when a tab string follows. Validate keeps
        /// real phases at 3 or below, so the bit cannot clash with a phase value.
        /// </summary>
        const byte HasTabs = 0x80;
        const int MaxRecord = 3084970;

        /// <summary>
        /// includeTabs lets the book write a tab-free form. An empty Tabs string never sets the
        /// flag, so Read treats a flagged but empty string as corrupt.
        /// </summary>
        internal void Write(BinaryWriter w, bool includeTabs = true)
        {
            bool tabs = includeTabs && Tabs.Length != 0;
            w.Write(Token); w.Write(World); w.Write(Owner); w.Write(Name);
            w.Write(Carrier); w.Write(Width); w.Write(Height); w.Write(Variation);
            // Example: phase 2 with tabs is written as 0x82, and Read masks 0x80 off again.
            w.Write((byte)((byte)Phase | (tabs ? HasTabs : (byte)0)));
            Source.Write(w); Target.Write(w); AutomationData.WriteBytes(w, Contents);
            // The size fields are written only when Carrier is zero, which is the same test Read
            // applies after reading Carrier.
            if (WorldMove) { w.Write(SourceWidth); w.Write(SourceHeight); }
            if (tabs) w.Write(Tabs);
        }
        /// <summary>
        /// Reads fields in Write's order and runs Validate before returning, so a parcel that
        /// breaks a rule throws instead of being returned.
        /// </summary>
        internal static StorageParcel Read(BinaryReader r)
        {
            var p = new StorageParcel { Token = r.ReadString(), World = r.ReadString(),
                Owner = r.ReadString(), Name = r.ReadString(), Carrier = r.ReadInt32(),
                Width = r.ReadInt32(), Height = r.ReadInt32(), Variation = r.ReadByte(),
                Phase = (StoragePhase)r.ReadByte(), Source = AutomationAnchor.Read(r),
                Target = AutomationAnchor.Read(r), Contents = AutomationData.ReadBytes(r) };
            // Carrier has already been read by the initializer at this point, so WorldMove gives
            // the same answer it gave in Write.
            if (p.WorldMove) { p.SourceWidth = r.ReadInt32(); p.SourceHeight = r.ReadInt32(); }
            if ((p.Phase & (StoragePhase)HasTabs) != 0)
            {
                // Strips the flag so that Phase holds only the real phase for Validate and for
                // later comparisons.
                p.Phase = (StoragePhase)((byte)p.Phase & ~HasTabs);
                p.Tabs = r.ReadString();
                if (p.Tabs.Length == 0) throw new InvalidDataException("Missing storage tabs.");
            }
            p.Validate();
            return p;
        }
        /// <summary>
        /// Throws InvalidDataException at the first group of rules that fails, and the message
        /// names the area: general fields, move, source, destination or tabs.
        /// </summary>
        internal void Validate()
        {
            Guid parsed;
            // A parcel that is not a world move needs a reserved carrier id. Contents must be
            // non-empty and no larger than MaxContents, and Source.Item must fit in 1..65535.
            if (!Guid.TryParseExact(Token, "N", out parsed) || !Guid.TryParseExact(World, "N", out parsed) || !Guid.TryParseExact(Owner, "N", out parsed) ||
                Name == null || Name.Length > 160 || (!WorldMove && !StoragePickupData.Reserved(Carrier)) || Width < 1 || Height < 1 || Width > 96 || Height > 96 ||
                Variation > 3 || (byte)Phase > 3 || Contents == null || Contents.Length == 0 || Contents.Length > StoragePickupData.MaxContents || Source.Item <= 0 || Source.Item > 65535 || Source.Scene < 0 || Source.Scene > short.MaxValue)
                throw new InvalidDataException("Currently unsupported storage data.");
            // A world move is allowed only while placing or placed. It must stay in one scene, and
            // its source and target footprints must not overlap.
            if (WorldMove && ((Phase != StoragePhase.Placing && Phase != StoragePhase.Placed) || SourceWidth < 1 || SourceHeight < 1 || SourceWidth > 96 || SourceHeight > 96 ||
                Source.Scene != Target.Scene || Source.X > 65535 - SourceWidth || Source.Y > 65535 - SourceHeight || Overlaps(Source, SourceWidth, SourceHeight, Target, Width, Height)))
                throw new InvalidDataException("Invalid storage move.");
            // Example: with Width 3, Source.X may be at most 65532, so the footprint never extends
            // past 65535.
            if (Source.X > 65535 - Width || Source.Y > 65535 - Height || Source.X < 0 || Source.Y < 0 || Source.Z < -1 || Source.Z > 1)
                throw new InvalidDataException("Invalid storage source.");
            // The target is checked only once placement has begun. Before that, its fields are not
            // constrained.
            if (Phase == StoragePhase.Placing || Phase == StoragePhase.Placed)
            {
                if (Target.Item != Source.Item || Target.Scene < 0 || Target.Scene > short.MaxValue || Target.X < 0 || Target.Y < 0 || Target.X > 65535 - Width || Target.Y > 65535 - Height || Target.Z < -1 || Target.Z > 1)
                    throw new InvalidDataException("Invalid storage destination.");
            }
            if (Tabs.Length > StashTabsData.MaxRecordChars)
                throw new InvalidDataException("Storage tabs are too large.");
        }
        /// <summary>
        /// Rectangle intersection with exclusive far edges. For example, a at X 0 with width 2 and
        /// b at X 2 do not overlap, because 0 + 2 &gt; 2 is false.
        /// </summary>
        internal static bool Overlaps(AutomationAnchor a, int aw, int ah, AutomationAnchor b, int bw, int bh)
        {
            return a.Scene == b.Scene && a.X < b.X + bw && a.X + aw > b.X && a.Y < b.Y + bh && a.Y + ah > b.Y;
        }
        /// <summary>
        /// Validates before writing, so an invalid parcel cannot be encoded. Tabs are always
        /// included.
        /// </summary>
        internal byte[] Encode()
        {
            Validate();
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8)) { Write(w); return ms.ToArray(); }
        }
        /// <summary>
        /// Rejects null or oversized input before reading, and rejects any bytes left over after
        /// one parcel.
        /// </summary>
        internal static StorageParcel Decode(byte[] bytes)
        {
            if (bytes == null || bytes.Length > MaxRecord) throw new InvalidDataException("Invalid storage record.");
            using (MemoryStream ms = new MemoryStream(bytes))
            using (BinaryReader r = new BinaryReader(ms, Encoding.UTF8))
            { StorageParcel p = Read(r); if (ms.Position != ms.Length) throw new InvalidDataException("Trailing storage data."); return p; }
        }
        /// <summary>
        /// Makes a deep copy by round trip, and throws for the same reasons Encode and Decode do.
        /// </summary>
        internal StorageParcel Copy() { return Decode(Encode()); }
        /// <summary>
        /// Phase, target, sizes, contents and tabs are not part of identity, so two snapshots of
        /// one parcel taken at different phases compare equal.
        /// </summary>
        internal bool SameIdentity(StorageParcel p) { return p != null && Token == p.Token && World == p.World && Owner == p.Owner && Carrier == p.Carrier && Source.Item == p.Source.Item; }
    }

    /// <summary>
    /// Book of parcels for one world, with a revision counter that Changed increases.
    /// </summary>
    internal sealed class StoragePickupData
    {
        internal const string Key = "MelveLin.StoragePickup.v1";
        internal const int MaxContents = 256 * 1024;
        internal const int MaxRecords = 40;
        /// <summary>
        /// Half-open range: Reserved accepts FirstId but not LastId.
        /// </summary>
        internal const int FirstId = 1600000000, LastId = 2000000000;
        /// <summary>
        /// A new book gets a fresh random world GUID. Decode replaces it with the stored one.
        /// </summary>
        internal string World = Guid.NewGuid().ToString("N");
        internal int Revision;
        internal readonly System.Collections.Generic.List<StorageParcel> Parcels = new System.Collections.Generic.List<StorageParcel>();

        internal static bool Reserved(int id) { return id >= FirstId && id < LastId; }
        internal StorageParcel Find(string token) { return Parcels.Find(delegate(StorageParcel p) { return p.Token == token; }); }
        internal StorageParcel Carried(string owner) { return Parcels.Find(delegate(StorageParcel p) { return !p.WorldMove && p.Owner == owner && p.Phase != StoragePhase.Placed; }); }
        /// <summary>
        /// Rejects parcels from another world, a second unplaced carried parcel for the same owner,
        /// a duplicate token, and a carrier id already used by another non-move parcel. It then
        /// evicts placed parcels, earliest in list order first.
        /// </summary>
        internal void Add(StorageParcel p)
        {
            p.Validate();
            if (p.World != World || (!p.WorldMove && Carried(p.Owner) != null) || Parcels.Exists(delegate(StorageParcel q) { return q.Token == p.Token || (!p.WorldMove && q.Carrier == p.Carrier); })) throw new InvalidOperationException("Place your packed storage first.");
            int bytes = p.PayloadSize;
            foreach (StorageParcel q in Parcels) bytes += q.PayloadSize;
            // Example: with 40 records of which only the third is placed, that one is removed and
            // p is appended. If a limit is still exceeded and no placed parcel remains, Add
            // throws, possibly after some evictions.
            while (Parcels.Count >= MaxRecords || bytes > 4128768)
            {
                int old = Parcels.FindIndex(delegate(StorageParcel q) { return q.Phase == StoragePhase.Placed; });
                if (old < 0) throw new InvalidOperationException("Storage transfer record is full.");
                bytes -= Parcels[old].PayloadSize;
                Parcels.RemoveAt(old);
            }
            Parcels.Add(p); Changed();
        }

        internal void Changed()
        {
            // Throws instead of wrapping, so the revision never returns to a value it has already
            // had.
            if (Revision == int.MaxValue) throw new InvalidOperationException("Storage revision limit reached.");
            Revision++;
        }
        internal byte[] Encode(bool includeTabs = true)
        {
            // Picks the lowest version that can express the book: 1 for carried parcels only, 2
            // when a world move is present, 3 when tabs are written. Decode enforces the same
            // mapping.
            int version = Parcels.Exists(delegate(StorageParcel p) { return p.WorldMove; }) ? 2 : 1;
            if (includeTabs && Parcels.Exists(delegate(StorageParcel p) { return p.Tabs.Length != 0; })) version = 3;
            byte[] bytes;
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write(version); w.Write(World); w.Write(Revision); w.Write(Parcels.Count);
                foreach (StorageParcel p in Parcels) p.Write(w, includeTabs);
                bytes = ms.ToArray();
                // The size cap is checked after writing, so an oversized book throws instead of
                // returning bytes.
                if (bytes.Length > 4 * 1024 * 1024) throw new InvalidDataException("Storage transfer record is full.");
                return bytes;
            }
        }
        /// <summary>
        /// Mirrors Encode. Each parcel is fully validated by StorageParcel.Read, and the book-level
        /// rules are checked here.
        /// </summary>
        internal static StoragePickupData Decode(byte[] bytes)
        {
            if (bytes == null || bytes.Length > 4 * 1024 * 1024) throw new InvalidDataException("Invalid storage book.");
            using (MemoryStream ms = new MemoryStream(bytes))
            using (BinaryReader r = new BinaryReader(ms, Encoding.UTF8))
            {
                int version = r.ReadInt32();
                if (version < 1 || version > 3) throw new InvalidDataException("Unsupported storage version.");
                StoragePickupData d = new StoragePickupData { World = r.ReadString(), Revision = r.ReadInt32() };
                Guid parsed;
                int count = r.ReadInt32();
                // A revision below zero, a negative count or more than MaxRecords records rejects
                // the whole book.
                if (!Guid.TryParseExact(d.World, "N", out parsed) || d.Revision < 0 || count < 0 || count > MaxRecords) throw new InvalidDataException("Invalid storage book header.");
                // These sets enforce the same uniqueness rules as Add: carrier ids among
                // non-moves, tokens across all parcels, and one unplaced carried parcel per owner.
                var carriers = new System.Collections.Generic.HashSet<int>();
                var tokens = new System.Collections.Generic.HashSet<string>();
                var owners = new System.Collections.Generic.HashSet<string>();
                for (int i = 0; i < count; i++)
                {
                    StorageParcel p = StorageParcel.Read(r);
                    if (p.World != d.World || (p.WorldMove && version == 1) || (p.Tabs.Length != 0 && version < 3) || (!p.WorldMove && !carriers.Add(p.Carrier)) || !tokens.Add(p.Token) ||
                        (!p.WorldMove && p.Phase != StoragePhase.Placed && !owners.Add(p.Owner)))
                        throw new InvalidDataException("Conflicting storage records.");
                    d.Parcels.Add(p);
                }
                // Leftover bytes after the declared count of parcels reject the book.
                if (ms.Position != ms.Length) throw new InvalidDataException("Trailing storage book data.");
                return d;
            }
        }
    }
}
