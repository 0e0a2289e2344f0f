/*
 * Lets native crafting count and take ingredients from one chest tab by presenting that tab's
 * slots as an ordinary Inventory, while every removal is handed to the owning storage for that tab
 * index. Initialize must run first, and SetSlots can later refresh the slots from a new tab
 * snapshot. StashCraftingDebit works out such a removal on a slot dictionary without touching the
 * original.
 */
using System;
using System.Collections.Generic;
using Wish;

namespace MelveLin {
    // A native Inventory proxy over one chest tab; ingredients taken from it go through the chest storage.
    internal sealed class StashCraftingInventory : Inventory {
        private StashCrafting.Storage _storage;
        private int _index;
        internal Chest Chest { get { return _storage.Chest; } }
        internal int TabIndex { get { return _index; } }
        /// <summary>
        /// Sets the storage, tab index and capacity, then loads the slots; RemoveItem relies on the
        /// storage and index set here.
        /// </summary>
        internal void Initialize(StashCrafting.Storage storage, int index, int capacity,
                                 Dictionary<short, InventoryItemData> items) {
            _storage = storage; _index = index; maxSlots = capacity; SetSlots(items);
        }
        internal void SetSlots(Dictionary<short, InventoryItemData> items) {
            // Marks the ids of the outgoing slots for recalculation as well, so cached totals
            // refresh even for items the new snapshot no longer holds.
            if (base.Items != null) {
                foreach (SlotItemData data in base.Items) NeedToRecalculateAmounts(data.id);
            }
            base.Items = new List<SlotItemData>(items.Count);
            foreach (KeyValuePair<short, InventoryItemData> pair in items) {
                NeedToRecalculateAmounts(pair.Value.Item.ID());
                // The entries get a null Slot because no UI slot is bound to them.
                base.Items.Add(new SlotItemData(pair.Value.Item, pair.Value.Amount, pair.Key, (Slot)null));
            }
        }
        public override List<ItemAmount> RemoveItem(int id, int amount, int slot = 0) {
            // In multiplayer only the host may debit, so a guest throws instead of changing chest
            // contents.
            if (GameManager.Multiplayer && !GameManager.Host) throw new InvalidOperationException("Guest chest ingredients must be taken by the host.");
            return _storage.Take(_index, id, amount, slot);
        }
    }

    internal static class StashCraftingDebit {
        /// <summary>
        /// Takes from matching slots in ascending order from firstSlot (clamped to 0) below
        /// capacity until amount is met. remaining stays the same reference as original until the
        /// first change, so a caller can detect "nothing taken" by reference. Example: amount 5,
        /// slot 2 holds 3 and slot 4 holds 10: slot 2 is removed, slot 4 becomes 7, result is [3,
        /// 2]. A shortfall is not an error; the result just sums to less.
        /// </summary>
        internal static List<ItemAmount> Take(Dictionary<short, InventoryItemData> original, int amount,
                                              int firstSlot, int capacity, Func<Item, bool> matches,
                                              out Dictionary<short, InventoryItemData> remaining) {
            List<ItemAmount> result = new List<ItemAmount>();
            remaining = original;
            for (int number = Math.Max(0, firstSlot); number < capacity && amount > 0; number++) {
                short slot = (short)number;
                InventoryItemData slotData;
                if (!original.TryGetValue(slot, out slotData) || !matches(slotData.Item)) continue;
                if (object.ReferenceEquals(remaining, original)) remaining = new Dictionary<short, InventoryItemData>(original);
                int taken = Math.Min(amount, slotData.Amount);
                if (taken == slotData.Amount) remaining.Remove(slot);
                else remaining[slot] = new InventoryItemData { Item = slotData.Item, Amount = slotData.Amount - taken };
                result.Add(new ItemAmount { item = slotData.Item, amount = taken });
                amount -= taken;
            }
            return result;
        }
    }
}
