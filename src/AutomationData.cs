/*
 * Holds a world's storage links, pending automation jobs and remembered origins, and turns them
 * into a versioned binary blob and back. Encode writes version 4, the world id, then
 * length-prefixed lists of links, jobs and origins, patching the origin count in afterwards.
 * Decode accepts versions 1 to 4, checks every count, slot range and duplicate, and rejects
 * trailing bytes. The full flag is handed to each job's own read and write, and Encode writes
 * origins only when it is set.
 */
namespace MelveLin
{
    using System; using System.Collections.Generic; using System.IO; using System.Runtime.InteropServices; using System.Text;

    internal sealed class AutomationData
    {
        internal const string ProgressKey = "MelveLin.AutomationChest.v1";
        internal const int MaxLinks = 128, MaxJobs = 128, MaxBlob = 4 * 1024 * 1024, MaxCompletedEntries = 4096, MaxCollectionEntries = 32;
        /// <summary>
        /// Each new instance gets a fresh 32-hex-digit id, which Decode replaces with the stored
        /// one.
        /// </summary>
        internal string World = Guid.NewGuid().ToString("N");
        internal readonly List<AutomationLink> Links = new List<AutomationLink>();
        internal readonly List<AutomationJob> Jobs = new List<AutomationJob>();
        internal readonly List<AutomationOrigin> Origins = new List<AutomationOrigin>();

        /// <summary>
        /// Returns the origin for this anchor, creating it if absent; with 128 origins already
        /// held, adding a new one drops index 0, the oldest added.
        /// </summary>
        internal AutomationOrigin Origin(AutomationAnchor source)
        {
            var origin = Origins.Find(o => o.Source.Equals(source));
            if (origin == null)
            {
                if (Origins.Count >= MaxLinks) Origins.RemoveAt(0);
                Origins.Add(origin = new AutomationOrigin { Source = source });
            }
            return origin;
        }

        internal AutomationLink Link(AutomationAnchor source) { return Links.Find(l => l.Source.Equals(source)); }
        internal AutomationJob Job(string id) { return Jobs.Find(j => j.Id == id); }
        internal AutomationJob Job(AutomationAnchor source) { return Jobs.Find(j => j.Source.Equals(source)); }
        /// <summary>
        /// True when any job uses the anchor as either its source or its target.
        /// </summary>
        internal bool HasPending(AutomationAnchor a) { return Jobs.Exists(j => j.Source.Equals(a) || j.Target.Equals(a)); }

        internal byte[] Encode(bool full)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write(4); // format version
                w.Write(World);
                w.Write(Links.Count);
                foreach (var l in Links) l.Write(w);
                w.Write(Jobs.Count);
                foreach (var j in Jobs) j.Write(w, full);
                // Reserves four bytes for the origin count, which is only known once oversized
                // entries have been skipped.
                long countPosition = ms.Position; w.Write(0);
                int written = 0;
                if (ms.Length > MaxBlob) throw new InvalidDataException("Automation data is too large.");
                // Each origin is serialized into its own stream first so its size can be checked
                // before it touches the output.
                if (full) foreach (var o in Origins) using (var one = new MemoryStream())
                using (var tw = new BinaryWriter(one, Encoding.UTF8))
                {
                    o.Write(tw);
                    // An origin that would push the blob past 4 MiB is skipped, but later, smaller
                    // ones may still fit.
                    if (ms.Length + one.Length > MaxBlob) continue;
                    w.Write(one.ToArray()); written++;
                }
                // Writes the real count into the reserved slot, then returns to the end so ToArray
                // sees the whole stream.
                long end = ms.Position; ms.Position = countPosition; w.Write(written); ms.Position = end;
                return ms.ToArray();
            }
        }

        internal static AutomationData Decode(byte[] bytes, bool full)
        {
            if (bytes == null || bytes.Length > MaxBlob) throw new InvalidDataException("Automation data is too large.");
            using (var ms = new MemoryStream(bytes))
            using (var r = new BinaryReader(ms, Encoding.UTF8))
            {
                int version = r.ReadInt32();
                if (version < 1 || version > 4) throw new InvalidDataException("Unsupported automation data version.");
                var d = new AutomationData { World = r.ReadString() };
                int n = Count(r, MaxLinks);
                for (int i = 0; i < n; i++)
                {
                    var l = AutomationLink.Read(r, version);
                    // Slots must be 1 to 512, and no two links may share a source.
                    if (l.Slots < 1 || l.Slots > 512 || d.Link(l.Source) != null) throw new InvalidDataException("Invalid storage link.");
                    d.Links.Add(l);
                }
                n = Count(r, MaxJobs);
                for (int i = 0; i < n; i++)
                {
                    var j = AutomationJob.Read(r, full, version);
                    if (d.Job(j.Id) != null || j.Slots < 1 || j.Slots > 512) throw new InvalidDataException("Invalid automation job.");
                    d.Jobs.Add(j);
                }
                // Versions 1 to 3 have no origin section, so their data decodes with no origins.
                if (version >= 4) {
                    n = Count(r, MaxLinks); while (n-- > 0) d.Origins.Add(AutomationOrigin.Read(r));
                }
                // Leftover bytes mean a malformed or mismatched blob, so the whole decode fails.
                if (ms.Position != ms.Length) throw new InvalidDataException("Unexpected automation data.");
                return d;
            }
        }

        private static int Count(BinaryReader r, int limit)
        {
            int n = r.ReadInt32(); if (n < 0 || n > limit) throw new InvalidDataException("Too many automation entries."); return n;
        }

        /// <summary>
        /// A null array is written as a zero length, so it reads back as an empty array.
        /// </summary>
        internal static void WriteBytes(BinaryWriter w, byte[] data) { data = data ?? new byte[0]; w.Write(data.Length); w.Write(data); }
        /// <summary>
        /// BinaryReader.ReadBytes returns fewer bytes at end of stream instead of throwing, so a
        /// short read is turned into an exception here.
        /// </summary>
        internal static byte[] ReadBytes(BinaryReader r) { int n = Count(r, MaxBlob); byte[] b = r.ReadBytes(n); if (b.Length != n) throw new EndOfStreamException(); return b; }
    }
}
