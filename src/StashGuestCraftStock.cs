/*
 * Records, for each chest a co-op craft touched, its anchor, its slot count, its native chest
 * bytes before and after, and its Chest Tabs record strings before and after. Encode and Decode
 * carry a list of these as a count followed by the fields of each entry. CheckDebits lets only
 * removals through, and only from places that allow crafting. Each removal is subtracted from the
 * shared ingredient budget in place, so one budget passed across all chests of a craft catches a
 * total over-debit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Wish;

namespace MelveLin {
    // One native chest touched by a co-op craft.
    internal sealed class StashGuestCraftStock {
        internal AutomationAnchor Chest;
        internal int Slots;
        internal byte[] Before, After;
        internal string Record, Updated;

        /// <summary>
        /// Field order here must match Decode exactly; Before and After go through AutomationData's
        /// byte helpers.
        /// </summary>
        internal static byte[] Encode(IList<StashGuestCraftStock> changes) {
            using (var stream = new MemoryStream()) using (var writer = new BinaryWriter(stream)) {
                writer.Write(changes.Count);
                foreach (StashGuestCraftStock change in changes) {
                    change.Chest.Write(writer); writer.Write(change.Slots);
                    AutomationData.WriteBytes(writer, change.Before);
                    AutomationData.WriteBytes(writer, change.After);
                    writer.Write(change.Record); writer.Write(change.Updated);
                }
                return stream.ToArray();
            }
        }

        internal static List<StashGuestCraftStock> Decode(byte[] bytes) {
            using (var stream = new MemoryStream(bytes)) using (var reader = new BinaryReader(stream)) {
                int count = reader.ReadInt32();
                // A message carries between 1 and 512 chests; zero or more throws.
                if (count < 1 || count > 512) throw new InvalidDataException("Invalid shared crafting sources.");
                var changes = new List<StashGuestCraftStock>(count); var seen = new HashSet<AutomationAnchor>();
                for (int number = 0; number < count; number++) {
                    AutomationAnchor anchor = AutomationAnchor.Read(reader);
                    // Anchors with a non-positive Item and repeated anchors are rejected, so one
                    // chest cannot be counted twice.
                    if (anchor.Item <= 0 || !seen.Add(anchor)) throw new InvalidDataException("Invalid shared crafting source.");
                    changes.Add(new StashGuestCraftStock { Chest = anchor, Slots = reader.ReadInt32(),
                        Before = AutomationData.ReadBytes(reader), After = AutomationData.ReadBytes(reader),
                        Record = reader.ReadString(), Updated = reader.ReadString() });
                }
                // Trailing bytes after the last entry make the whole message invalid.
                if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected shared crafting data.");
                return changes;
            }
        }

        /// <summary>
        /// The returned flag reports only tab debits; a debit from the main chest items is checked
        /// but not included in it.
        /// </summary>
        internal bool CheckDebits(Dictionary<string, long> ingredients) {
            ChestData original = StashCoopStock.CheckBase(Before, Slots), result = StashCoopStock.CheckBase(After, Slots);
            // A craft may not rename or recolor the chest.
            if (original.name != result.name || original.color != result.color)
                throw new InvalidDataException("Crafting cannot change chest settings.");
            StashTabsData beforeData = StashTabsData.Decode(Record, Slots), afterData = StashTabsData.Decode(Updated, Slots);
            // The legacyExcluded flag comes from the name ending in three U+2063 characters.
            bool legacyExcluded = original.name != null && original.name.EndsWith("\u2063\u2063\u2063", StringComparison.Ordinal);
            // The main chest items use the crafting permission of index 0.
            CheckDebit(original.items, result.items, beforeData.AllowsCrafting(0, legacyExcluded), ingredients);
            if (beforeData.Tabs.Count != afterData.Tabs.Count) throw new InvalidDataException("Crafting cannot change chest settings.");
            bool changed = false;
            for (int number = 0; number < beforeData.Tabs.Count; number++) {
                StashTab tab = beforeData.Tabs[number], changedTab = afterData.Tabs[number];
                changed |= CheckDebit(tab.Items, changedTab.Items, beforeData.AllowsCrafting(number, legacyExcluded), ingredients);
                // Copies the before items into the after tab, so the encoding comparison below
                // sees only non-item differences.
                changedTab.Items = tab.Items;
            }
            // Any other difference in tab data, such as settings, makes the encodings differ and
            // is rejected.
            if (beforeData.Encode(Slots) != afterData.Encode(Slots)) throw new InvalidDataException("Crafting cannot change chest settings.");
            return changed;
        }

        /// <summary>
        /// First checks that every non-empty slot after the craft held at least that amount of the
        /// same stored item before, so nothing is added, moved or swapped. Then each drop is
        /// charged to the budget. Example: a slot goes from 10 to 7 with a budget of 5 for that
        /// key, so 3 is removed and 2 is left. A drop of 6 instead, or any drop where crafting is
        /// not allowed, throws.
        /// </summary>
        private static bool CheckDebit(Dictionary<short, InventoryItemData> before, Dictionary<short, InventoryItemData> after,
                                       bool enabled, Dictionary<string, long> ingredients) {
            foreach (KeyValuePair<short, InventoryItemData> pair in after) {
                if (pair.Value.Amount == 0) continue;
                InventoryItemData previous;
                if (!before.TryGetValue(pair.Key, out previous) || previous.Amount < pair.Value.Amount ||
                    AutomationNative.StoredItemKey(previous.Item) != AutomationNative.StoredItemKey(pair.Value.Item))
                    throw new InvalidDataException("Crafting cannot add or move chest items.");
            }
            InventoryItemData changed;
            bool subtracted = false;
            foreach (KeyValuePair<short, InventoryItemData> pair in before) {
                // A slot missing after the craft counts as emptied, so its full amount is removed.
                int removed = pair.Value.Amount - (after.TryGetValue(pair.Key, out changed) ? changed.Amount : 0);
                if (removed <= 0) continue;
                string key = AutomationNative.StoredItemKey(pair.Value.Item); long remaining;
                if (!enabled || !ingredients.TryGetValue(key, out remaining) || remaining < removed)
                    throw new InvalidDataException("The chest debit does not match the recipe.");
                ingredients[key] = remaining - removed; subtracted = true;
            }
            return subtracted;
        }
    }
}
