/*
 * Attributes a crafting job's outputs to the names of the queue entries that produced them.
 * Entries encodes the index list that Capture later reads from packet.Extra, with one
 * pending-entry index per output. Capture sorts the outputs into one bucket per pending entry and
 * finishes each bucket on its own, so the returned names line up one to one with the returned
 * items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Wish;

namespace MelveLin
{
    internal static class AutomationProvenance
    {
        internal static byte[] Entries(IList<int> entries)
        {
            using (var stream = new MemoryStream()) using (var writer = new BinaryWriter(stream))
            {
                // The layout is an Int32 count followed by one Int32 index per output, which is
                // what Capture reads back.
                writer.Write(entries.Count); foreach (var index in entries) writer.Write(index);
                return stream.ToArray();
            }
        }

        internal static List<ItemAmount> Capture(AutomationJob job, AutomationPacket packet, out string[] makers)
        {
            var results = AutomationNative.Items(packet.Data);
            var pending = AutomationNative.Items(job.Pending);
            // Without names or attribution bytes, the whole result is finished at once and every
            // name is null.
            if (job.Makers == null || job.Makers.Length != pending.Count || packet.Extra == null || packet.Extra.Length == 0)
            {
                var flat = AutomationNative.FinishCapture(job, results, packet.Flag);
                makers = new string[flat.Count];
                return flat;
            }
            var buckets = new List<ItemAmount>[pending.Count];
            for (int index = 0; index < buckets.Length; index++) buckets[index] = new List<ItemAmount>();
            using (var stream = new MemoryStream(packet.Extra)) using (var reader = new BinaryReader(stream))
            {
                // The stored count must equal the number of native outputs, so every output gets
                // exactly one index.
                if (reader.ReadInt32() != results.Count) throw new InvalidDataException("Invalid native output attribution.");
                int previous = -1;
                foreach (var result in results)
                {
                    int index = reader.ReadInt32();
                    // Indices must not decrease and must name a pending entry: [0,0,2] is
                    // accepted, while [1,0] or an index of 3 with three entries throws.
                    if (index < previous || index < 0 || index >= buckets.Length) throw new InvalidDataException("Invalid native output entry.");
                    buckets[index].Add(result); previous = index;
                }
                // Trailing bytes after the last index are rejected.
                if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected native output attribution.");
            }
            var flattened = new List<ItemAmount>(); var names = new List<string>();
            for (int index = 0; index < buckets.Length; index++)
            {
                // A job holding only this one pending entry lets FinishCapture handle its bucket
                // alone, and each item it returns gets that entry's maker.
                var pendingOnly = new AutomationJob { Pending = AutomationNative.Items(new List<ItemAmount> { pending[index] }) };
                foreach (var result in AutomationNative.FinishCapture(pendingOnly, buckets[index], packet.Flag)) { flattened.Add(result); names.Add(job.Makers[index]); }
            }
            makers = names.ToArray();
            return flattened;
        }
    }
}
