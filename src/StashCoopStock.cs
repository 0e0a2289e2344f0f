/*
 * Checks and compares shared chest records: the ASCII tab record, and the saved base chest bytes
 * checked against a slot count from 1 to 512. Chests are compared slot by slot through
 * SameContents and SameItem, or by order-free item totals through SameStock. RecordRevision stores
 * a before/after pair of SHA-256 hashes; PreviousRevision, CanRefresh and ShouldRestoreSaved later
 * use it to decide whether a live chest is just the recorded revision in another form. CheckCommit
 * limits appearance changes and new oversized stacks, and SyncProblem names the first slot where
 * two copies disagree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Wish;

namespace MelveLin {
    internal static class StashCoopStock {
        /// <summary>
        /// Returns the raw ASCII text along with the decoded tabs, so the caller can compare or
        /// store the exact record.
        /// </summary>
        internal static string ReadRecord(byte[] bytes, int slots, out StashTabsData tabs) {
            string text = RecordText(bytes, slots);
            tabs = StashTabsData.Decode(text, slots);
            return text;
        }
        internal static string RecordText(byte[] bytes, int slots) {
            if (bytes == null || slots < 1 || slots > 512)
                throw new InvalidDataException("Invalid shared storage record.");
            return Encoding.ASCII.GetString(bytes);
        }
        internal static ChestData CheckBase(byte[] bytes, int slots) {
            return ReadBase(bytes, slots, false);
        }
        /// <summary>
        /// Returns the same array when the saved copy is not flagged open; otherwise it clears
        /// inUse and re-encodes.
        /// </summary>
        internal static byte[] ClosedSavedBase(byte[] bytes, int slots) {
            ChestData data = ReadBase(bytes, slots, true);
            if (!data.inUse)
                return bytes;
            data.inUse = false;
            return AutomationNative.ChestBytes(data);
        }
        /// <summary>
        /// allowOpen lets a saved copy still flagged as open pass; all other checks apply
        /// either way.
        /// </summary>
        private static ChestData ReadBase(byte[] bytes, int slots, bool allowOpen) {
            if (slots < 1 || slots > 512)
                throw new InvalidDataException("Shared chest has an unsupported slot count.");
            ChestData chest = AutomationNative.ChestBytes(bytes);
            if (chest == null || chest.items == null)
                throw new InvalidDataException("Shared chest is missing its saved inventory.");
            if (chest.inUse && !allowOpen)
                throw new InvalidDataException("Shared chest sync still marks this chest as open.");
            // More entries than slots cannot fit the current layout, even before each key is
            // checked.
            if (chest.items.Count > slots)
                throw new InvalidDataException("Shared chest has more saved slots than its current layout.");
            foreach (KeyValuePair<short, InventoryItemData> entry in chest.items) {
                if (entry.Key < 0 || entry.Key >= slots)
                    throw new InvalidDataException("Shared chest has a saved slot outside its current layout.");
                // A slot with amount 0 may hold any item or none. A positive amount needs an item
                // with a positive ID that is not reserved. The message shows the slot number
                // counting from 1.
                if (entry.Value == null || entry.Value.Amount < 0 || entry.Value.Amount > 0 && (
                    entry.Value.Item == null || entry.Value.Item.ID() <= 0
                    || StoragePickupData.Reserved(entry.Value.Item.ID())))
                    throw new InvalidDataException("Shared chest has invalid item data in slot " + (entry.Key + 1) + ".");
            }
            return chest;
        }
        /// <summary>
        /// The first copy is always checked. The second is checked only when the bytes differ, and
        /// then the contents are compared.
        /// </summary>
        internal static bool SameBase(byte[] first, byte[] second, int slots) {
            ChestData firstChest = CheckBase(first, slots);
            if (AutomationNative.Equal(first, second))
                return true;
            ChestData secondChest = CheckBase(second, slots);
            return SameContents(firstChest, secondChest, slots);
        }
        /// <summary>
        /// Name (null counts as empty), color and each slot by position must match; a missing slot
        /// counts as amount 0, so it equals an entry holding nothing.
        /// </summary>
        private static bool SameContents(ChestData a, ChestData b, int slots) {
            if ((a.name ?? "") != (b.name ?? "") || a.color != b.color)
                return false;
            for (short i = 0; i < slots; i++) {
                InventoryItemData first; a.items.TryGetValue(i, out first);
                InventoryItemData second; b.items.TryGetValue(i, out second);
                if (!SameItem(first, second))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Byte-identical saved and original copies count as unchanged. Otherwise the saved copy
        /// may be flagged open, but the granted copy must pass the strict check.
        /// </summary>
        internal static bool UnchangedSinceGrant(byte[] saved, byte[] original,
            byte[] granted, int slots) {
            if (AutomationNative.Equal(saved, original))
                return true;
            return SameContents(ReadBase(saved, slots, true),
                CheckBase(granted, slots), slots);
        }
        /// <summary>
        /// Example: null against an entry with amount 0 and any item is equal; for two stacks of 5,
        /// the stored item keys must also match.
        /// </summary>
        internal static bool SameItem(InventoryItemData first, InventoryItemData second) {
            int firstAmount = first == null ? 0 : first.Amount;
            int secondAmount = second == null ? 0 : second.Amount;
            return firstAmount == secondAmount && (firstAmount == 0
                || AutomationNative.StoredItemKey(first.Item) == AutomationNative.StoredItemKey(second.Item));
        }
        internal static void CheckCommit(ChestData previous, StashTabsData oldTabs,
            ChestData next, StashTabsData newTabs) {
            // Color (0 to 10) and name length (at most 160) are checked only when they changed, so
            // existing values still pass.
            if (next.color != previous.color && (next.color < 0 || next.color >= 11)
                || next.name != previous.name && next.name != null && next.name.Length > 160)
                throw new InvalidDataException("Invalid shared storage appearance.");
            CheckStacks(previous.items, next.items);
            // Tabs beyond the old count are compared against null, so any oversized stack in a new
            // tab is rejected.
            for (int i = 0; i < newTabs.Tabs.Count; i++)
                CheckStacks(i < oldTabs.Tabs.Count ? oldTabs.Tabs[i].Items : null, newTabs.Tabs[i].Items);
        }
        private static void CheckStacks(Dictionary<short, InventoryItemData> before,
            Dictionary<short, InventoryItemData> after) {
            foreach (KeyValuePair<short, InventoryItemData> slot in after) {
                // An oversized stack passes only when that same slot already held the identical
                // item and amount before the commit.
                if (slot.Value.Amount == 0 || slot.Value.Amount <= AutomationNative.StackLimit(slot.Value.Item))
                    continue;
                InventoryItemData old = null;
                if (before != null)
                    before.TryGetValue(slot.Key, out old);
                if (!SameItem(old, slot.Value))
                    throw new InvalidDataException("An item exceeds the shared storage stack limit.");
            }
        }
        internal static string RevisionKey(AutomationAnchor target) { return StashTabsData.Key(target) + ".BaseRevision"; }
        /// <summary>
        /// An unchanged chest keeps the previous revision; otherwise the value is the hash before,
        /// a dot, and the hash after.
        /// </summary>
        internal static string RecordRevision(ChestData before, ChestData after, int slots, string previous) {
            if (SameContents(before, after, slots))
                return previous;
            return Revision(before, slots) + "." + Revision(after, slots);
        }
        internal static string PreviousRevision(string record, ChestData current, int slots) {
            // A SHA-256 hash in Base64 is 44 characters, so a pair is 44 + 1 + 44 = 89. The
            // "before" half is returned only when the "after" half matches the current chest.
            if (string.IsNullOrEmpty(record) || record.Length != 89 || record[44] != '.')
                return null;
            return RestoresRevision(current, slots, record.Substring(45)) ? record.Substring(0, 44) : null;
        }
        /// <summary>
        /// The hash covers slot count, name, color and, for each slot, the amount, followed by the
        /// item key when the amount is positive. The legacy form uses ItemKey instead of
        /// StoredItemKey.
        /// </summary>
        private static string Revision(ChestData chest, int slots, bool legacy = false) {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            using (SHA256 sha = SHA256.Create()) {
                writer.Write(slots);
                writer.Write(chest.name ?? "");
                writer.Write(chest.color);
                for (short i = 0; i < slots; i++) {
                    InventoryItemData data = At(chest, i);
                    int amount = data == null ? 0 : data.Amount;
                    writer.Write(amount);
                    if (amount > 0) writer.Write(legacy ? AutomationNative.ItemKey(data.Item)
                        : AutomationNative.StoredItemKey(data.Item));
                }
                writer.Flush();
                stream.Position = 0;
                return Convert.ToBase64String(sha.ComputeHash(stream));
            }
        }
        /// <summary>
        /// Refresh is allowed in three cases. The live and desired stock totals match. The live
        /// chest matches the recorded revision and both loaded and saved copies equal live or
        /// desired. Or saved equals desired and the only differences are cleared slots.
        /// </summary>
        internal static bool CanRefresh(ChestData live, ChestData desired, ChestData loaded,
            ChestData saved, int slots, string previousRevision) {
            if (SameStock(live, desired)) return true;
            if (RestoresRevision(live, slots, previousRevision) && BetweenRevisions(loaded, live, desired, slots)
                && BetweenRevisions(saved, live, desired, slots))
                return true;
            return saved != null && SameContents(saved, desired, slots) && HasSkippedClears(live, desired, loaded, slots);
        }
        internal static bool ShouldRestoreSaved(ChestData live, ChestData desired, ChestData loaded,
            int slots, string previous) {
            // && binds tighter than ||, so this reads as (loaded equals desired and live matches
            // the revision) or HasSkippedClears.
            return loaded != null && loaded.items != null && SameContents(loaded, desired, slots)
                && RestoresRevision(live, slots, previous) || HasSkippedClears(live, desired, loaded, slots);
        }
        private static bool BetweenRevisions(ChestData candidate, ChestData first, ChestData second, int slots) {
            return candidate != null && candidate.items != null
                && (SameContents(candidate, first, slots) || SameContents(candidate, second, slots));
        }
        private static bool RestoresRevision(ChestData live, int slots, string previous) {
            if (string.IsNullOrEmpty(previous)) return false;
            // The legacy hash is tried only when live holds a positive weapon or equipment stack.
            if (previous == Revision(live, slots)) return true;
            foreach (InventoryItemData data in live.items.Values)
                if (data != null && data.Amount > 0 && (data.Item.Type == ItemType.Weapon || data.Item.Type == ItemType.Equipment))
                    return previous == Revision(live, slots, true);
            return false;
        }
        /// <summary>
        /// True only when loaded equals desired and at least one slot differs between live and
        /// desired. Every such slot must be empty in desired and have had no item in loaded.
        /// </summary>
        private static bool HasSkippedClears(ChestData live, ChestData desired, ChestData loaded, int slots) {
            if (loaded == null || loaded.items == null || !SameContents(loaded, desired, slots))
                return false;
            bool changed = false;
            for (short slot = 0; slot < slots; slot++) {
                InventoryItemData target = At(desired, slot);
                if (SameItem(At(live, slot), target))
                    continue;
                InventoryItemData before = At(loaded, slot);
                if (target != null && target.Amount > 0 || before != null && before.Item != null)
                    return false;
                changed = true;
            }
            return changed;
        }
        /// <summary>
        /// Yields null for empty or malformed bytes instead of throwing, and accepts a copy still
        /// flagged open.
        /// </summary>
        internal static ChestData ReadClosedSaved(byte[] bytes, int slots) {
            if (bytes == null || bytes.Length == 0) return null;
            try { return ReadBase(bytes, slots, true); } catch (InvalidDataException) { return null; } catch (ArgumentException) { return null; }
        }
        private static bool SameStock(ChestData first, ChestData second) {
            return SameStock(first.items, second.items);
        }
        /// <summary>
        /// Compares total amounts per stored item key, ignoring slots. Example: 5 of one item in
        /// slot 0 equals 2 plus 3 of it in slots 4 and 7.
        /// </summary>
        internal static bool SameStock(Dictionary<short, InventoryItemData> first,
            Dictionary<short, InventoryItemData> second) {
            Dictionary<string, long> totals = new Dictionary<string, long>(StringComparer.Ordinal);
            AddStock(totals, first, 1); AddStock(totals, second, -1);
            return totals.Count == 0;
        }
        /// <summary>
        /// Adds up the base chest and every tab on each side, so moving items between the base and
        /// a tab keeps the stock equal.
        /// </summary>
        internal static bool SameChestStock(ChestData first, StashTabsData firstTabs,
            ChestData second, StashTabsData secondTabs) {
            Dictionary<string, long> totals = new Dictionary<string, long>(StringComparer.Ordinal);
            AddStock(totals, first.items, 1);
            foreach (StashTab tab in firstTabs.Tabs) AddStock(totals, tab.Items, 1);
            AddStock(totals, second.items, -1);
            foreach (StashTab tab in secondTabs.Tabs) AddStock(totals, tab.Items, -1);
            return totals.Count == 0;
        }
        private static void AddStock(Dictionary<string, long> totals,
            Dictionary<short, InventoryItemData> slots, int sign) {
            foreach (InventoryItemData slot in slots.Values) {
                // Zero-amount entries are skipped, so placeholder slots never add keys.
                if (slot.Amount == 0) continue;
                string key = AutomationNative.StoredItemKey(slot.Item);
                totals.TryGetValue(key, out long old);
                old += (long) sign * slot.Amount;
                if (old == 0) totals.Remove(key); else totals[key] = old;
            }
        }
        /// <summary>
        /// Puts an ID-0 placeholder with amount 0 into each slot that is missing, empty with
        /// another item, or empty with no item. The chest is re-encoded only if a slot was filled;
        /// otherwise the input bytes come back.
        /// </summary>
        internal static byte[] FillEmptySlots(byte[] bytes, ChestData chest, int slots) {
            bool changed = false;
            for (short slot = 0; slot < slots; slot++) {
                InventoryItemData data = At(chest, slot);
                if (data != null && (data.Amount > 0 || data.Item != null && data.Item.ID() == 0))
                    continue;
                chest.items[slot] = new InventoryItemData { Item = new NormalItem(0) };
                changed = true;
            }
            return changed ? AutomationNative.ChestBytes(chest) : bytes;
        }
        /// <summary>
        /// Reports the first differing slot, counting from 1. When every slot matches, it blames
        /// the chest details instead.
        /// </summary>
        internal static string SyncProblem(byte[] canonical, byte[] other, int slots) {
            ChestData a = CheckBase(canonical, slots), b = CheckBase(other, slots);
            for (short slot = 0; slot < slots; slot++)
                if (!SameItem(At(a, slot), At(b, slot)))
                    return "Chest copies disagree at slot " + (slot + 1) + ". Shared tabs are paused for this chest.";
            return "Chest copies disagree on the chest details. Shared tabs are paused for this chest.";
        }
        /// <summary>
        /// Returns null when the slot has no entry.
        /// </summary>
        private static InventoryItemData At(ChestData chest, short slot) {
            InventoryItemData item; chest.items.TryGetValue(slot, out item); return item;
        }
    }
}
