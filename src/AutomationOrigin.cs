/*
 * Remembers who queued each craft on a crafting table and carries those names forward to the
 * outputs that craft produces. Queue entries and completed outputs are identified by SHA-256
 * hashes of their serialized form. Each hash list has a parallel name list: QueueKeys,
 * QueueOutputs and Queued share one index, and CompleteKeys and Completed share another. Sync
 * realigns names to a changed table, Added names one newly queued entry, and Claim hands back the
 * names of selected outputs. Write and Read persist the lists with the same size limits that Keys
 * enforces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Wish;

namespace MelveLin
{
    // Keep a controller's staged craft identities for queue notifications.
    internal sealed class AutomationOrigin
    {
        /// <summary>
        /// Write serializes this first, and Read restores it before the lists.
        /// </summary>
        internal AutomationAnchor Source;
        internal List<string> QueueKeys = new List<string>();
        internal List<string> QueueOutputs = new List<string>();
        internal List<string> Queued = new List<string>();
        internal List<string> CompleteKeys = new List<string>();
        internal List<string> Completed = new List<string>();

        /// <summary>
        /// A 32-byte SHA-256 digest becomes a 44-character Base64 string, well within the
        /// 128-character limit Read enforces.
        /// </summary>
        private static string Hash(byte[] bytes)
        {
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(bytes));
        }

        /// <summary>
        /// An output key covers both the item key and the amount, so 5 of an item and 6 of it hash
        /// differently.
        /// </summary>
        private static string OutputKey(ItemAmount item)
        {
            return Hash(Encoding.ASCII.GetBytes(AutomationNative.ItemKey(item.item) + ":" + item.amount.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Wrapping the entry in a one-item table makes its key cover everything CraftBytes
        /// serializes for that entry.
        /// </summary>
        private static string QueueKey(ItemCraftInfo item)
        {
            var shape = new CraftingTableData { items = new List<ItemCraftInfo> { item }, completeItems = new List<ItemAmount>() };
            return Hash(AutomationNative.CraftBytes(shape));
        }

        /// <summary>
        /// Null data, more than 256 queue entries or more than 4096 completed outputs throw. These
        /// limits match the maxima in Read. Each queue entry also gets an output key built from its
        /// item and amount, which Sync compares against completed outputs.
        /// </summary>
        private static void Keys(CraftingTableData data, out List<string> queue, out List<string> outputs, out List<string> complete)
        {
            if (data == null || data.items == null || data.completeItems == null || data.items.Count > 256 || data.completeItems.Count > 4096) throw new InvalidDataException("Craft notification history exceeds its tracking limit.");
            queue = new List<string>(); outputs = new List<string>(); complete = new List<string>();
            foreach (var item in data.items) { queue.Add(QueueKey(item)); outputs.Add(OutputKey(new ItemAmount { item = item.item, amount = item.amount })); }
            foreach (var item in data.completeItems) complete.Add(OutputKey(item));
        }

        /// <summary>
        /// The lists are copied but Source is the same reference, so changing a clone's lists
        /// leaves this instance's lists as they are.
        /// </summary>
        internal AutomationOrigin Clone()
        {
            return new AutomationOrigin
            {
                Source = Source,
                QueueKeys = new List<string>(QueueKeys),
                QueueOutputs = new List<string>(QueueOutputs),
                Queued = new List<string>(Queued),
                CompleteKeys = new List<string>(CompleteKeys),
                Completed = new List<string>(Completed)
            };
        }

        internal void Sync(CraftingTableData data)
        {
            List<string> queue, outputs, complete;
            Keys(data, out queue, out outputs, out complete);
            var movedOutputs = new List<string>();
            var newOutputs = new List<int>();
            int completeStart = 0;
            // Claiming an old output can compact the tail, so never assume a
            // previous count prefix remains positioned at the start of the new list.
            for (int index = 0; index < complete.Count; index++)
            {
                // The search starts after the last match, which keeps completed outputs in their
                // old order. With old [A,B,C] named [x,y,z] and new [A,C,D], the result is names
                // [x,z,""] and D's index 2 is recorded as new.
                int old = CompleteKeys.IndexOf(complete[index], completeStart);
                if (old >= 0) { movedOutputs.Add(Completed[old]); completeStart = old + 1; }
                else { movedOutputs.Add(string.Empty); newOutputs.Add(index); }
            }
            var movedQueue = new string[queue.Count];
            var used = new bool[QueueKeys.Count];
            // Matching backwards: with old [P,Q,R] named [a,b,c] and new [Q,R], R takes c, Q takes
            // b, and P stays unused.
            if (queue.Count <= QueueKeys.Count)
            {
                // The current queue normally matches a suffix of the old queue.
                // Duplicate keys select the latest unused entry.
                for (int index = queue.Count - 1, old = QueueKeys.Count - 1; index >= 0; index--)
                {
                    while (old >= 0 && QueueKeys[old] != queue[index]) old--;
                    if (old >= 0) { movedQueue[index] = Queued[old]; used[old--] = true; }
                }
            }
            else
            {
                // When the queue grew, old entries are matched forward in order and unmatched new
                // entries stay unnamed.
                int next = 0;
                for (int index = 0; index < queue.Count; index++)
                {
                    int match = QueueKeys.IndexOf(queue[index], next);
                    if (match < 0) continue;
                    movedQueue[index] = Queued[match]; used[match] = true; next = match + 1;
                }
            }
            // When the queue shrank, each new output takes the name of the first unused old entry
            // whose output key equals it. In the example above, D takes a if P's output key equals
            // D's key, which follows a craft from queue to output.
            if (queue.Count < QueueKeys.Count || newOutputs.Count == 0)
            {
                for (int index = 0; index < newOutputs.Count; index++)
                {
                    for (int old = 0; old < used.Length; old++)
                        if (!used[old] && QueueOutputs[old] == complete[newOutputs[index]]) { movedOutputs[newOutputs[index]] = Queued[old]; used[old] = true; break; }
                }
            }
            // Unmatched entries get an empty name, so the lists never hold null.
            for (int index = 0; index < movedQueue.Length; index++) if (movedQueue[index] == null) movedQueue[index] = string.Empty;
            QueueKeys = queue; QueueOutputs = outputs; Queued = new List<string>(movedQueue);
            CompleteKeys = complete; Completed = movedOutputs;
        }

        internal void Added(CraftingTableData before, CraftingTableData after, string maker)
        {
            List<string> queue, outputs, complete;
            Keys(after, out queue, out outputs, out complete);
            List<string> beforeQueue, beforeOutputs, beforeComplete;
            Keys(before, out beforeQueue, out beforeOutputs, out beforeComplete);
            // The after table must be the before table with exactly one queue entry appended and
            // no change to completed outputs. Anything else throws.
            if (queue.Count != beforeQueue.Count + 1 || complete.Count != beforeComplete.Count) throw new InvalidDataException("Invalid queued-craft notification record.");
            for (int index = 0; index < beforeQueue.Count; index++) if (queue[index] != beforeQueue[index]) throw new InvalidDataException("Queued craft changed during notification tracking.");
            for (int index = 0; index < beforeComplete.Count; index++) if (complete[index] != beforeComplete[index]) throw new InvalidDataException("Completed output changed during notification tracking.");
            bool prefix = QueueKeys.Count == queue.Count;
            for (int index = 0; prefix && index < queue.Count; index++) prefix = QueueKeys[index] == queue[index];
            // prefix is true when the tracked queue already equals the after queue, which means
            // this change was already recorded.
            if (prefix && QueueKeys.Count > 0 && Queued[Queued.Count - 1] != maker)
            {
                // A repeated replay supplies no new identity.
                // Keep an unambiguous model but do not invent the wrong name.
                Queued[Queued.Count - 1] = string.Empty;
                return;
            }
            // Aligning to the before table first makes the name list one shorter than the after
            // queue, so appending maker lines it up with the new last entry.
            Sync(before);
            QueueKeys = queue; QueueOutputs = outputs; CompleteKeys = complete;
            Queued.Add(maker);
        }

        internal string[] Claim(CraftingTableData data, string selection, CraftingTableData remaining)
        {
            Sync(data);
            var chosen = new HashSet<int>();
            // The selection is comma-separated output indices, such as "0,2". A non-numeric part
            // makes int.Parse throw, and indices outside the completed list match nothing.
            foreach (var value in selection.Split(',')) chosen.Add(int.Parse(value, CultureInfo.InvariantCulture));
            var makers = new List<string>(); var unclaimed = new List<string>();
            for (int index = 0; index < Completed.Count; index++)
            {
                // With Completed [x,y,z] and selection "0,2", this returns [x,z] and keeps [y].
                if (chosen.Contains(index)) makers.Add(Completed[index]); else unclaimed.Add(Completed[index]);
            }
            List<string> queue, outputs, complete;
            Keys(remaining, out queue, out outputs, out complete);
            QueueKeys = queue; QueueOutputs = outputs; CompleteKeys = complete; Completed = unclaimed;
            return makers.ToArray();
        }

        internal static void Strings(BinaryWriter w, IList<string> values)
        {
            // A null list is written as count 0, and a null entry as an empty string, so Read
            // always gets a count followed by that many strings.
            w.Write(values == null ? 0 : values.Count);
            if (values != null) foreach (var value in values) w.Write(value ?? string.Empty);
        }

        internal static List<string> Strings(BinaryReader r, int maximum)
        {
            int count = r.ReadInt32();
            // A count outside 0..maximum, or a string over 128 characters, throws before the rest
            // is trusted.
            if (count < 0 || count > maximum) throw new InvalidDataException("Invalid craft attribution count.");
            var values = new List<string>();
            while (count-- > 0) { var value = r.ReadString(); if (value.Length > 128) throw new InvalidDataException("Invalid craft attribution value."); values.Add(value); }
            return values;
        }

        /// <summary>
        /// The field order here must match Read exactly.
        /// </summary>
        internal void Write(BinaryWriter w) { Source.Write(w); Strings(w, QueueKeys); Strings(w, QueueOutputs); Strings(w, Queued); Strings(w, CompleteKeys); Strings(w, Completed); }
        internal static AutomationOrigin Read(BinaryReader r)
        {
            var origin = new AutomationOrigin { Source = AutomationAnchor.Read(r), QueueKeys = Strings(r, 256), QueueOutputs = Strings(r, 256), Queued = Strings(r, 256), CompleteKeys = Strings(r, 4096), Completed = Strings(r, 4096) };
            // Each key list must be as long as its name list, or later index-based lookups would
            // go out of step.
            if (origin.QueueKeys.Count != origin.QueueOutputs.Count || origin.QueueKeys.Count != origin.Queued.Count || origin.CompleteKeys.Count != origin.Completed.Count) throw new InvalidDataException("Invalid craft attribution alignment.");
            return origin;
        }
    }
}
