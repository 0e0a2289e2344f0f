/*
 * Plans moving up to an amount of one item into a target inventory given as slot-to-content data,
 * without changing that data. The first pass tops up occupied slots that can stack with the item,
 * and the second fills empty slots, each pass limited by a stack limit or a per-slot limit. It
 * returns the new contents of each changed slot and reports how much was placed. Destination
 * chooses a target index from an affinity or from similar slots.
 */
using System;
using System.Collections.Generic;
using Wish;

namespace MelveLin
{
    internal static class StashStackTransfer
    {
        /// <summary>
        /// A non-negative affinity is returned first; otherwise the visible index is returned if
        /// any similar slot holds an equal item, and -1 if none does.
        /// </summary>
        internal static int Destination(Item item, int affinity, int visible, IEnumerable<InventoryItemData> similar)
        {
            if (affinity >= 0) return affinity;
            foreach (var slot in similar)
                if (slot.Item.Equals(item)) return visible;
            return -1;
        }

        internal static Dictionary<short, InventoryItemData> Plan(Item item, int amount, int stackLimit, int capacity, Dictionary<short, InventoryItemData> target, out int moved, Func<int, int> slotLimit = null, Predicate<Item> canStack = null, int firstSlot = 0)
        {
            var changes = new Dictionary<short, InventoryItemData>();
            moved = 0;
            // Invalid input returns an empty plan with moved set to 0.
            if (item == null || item.ID() <= 0 || amount <= 0 || stackLimit <= 0) return changes;
            var remaining = Fill(item, amount, stackLimit, firstSlot, capacity, target, changes, false, slotLimit, canStack);
            // For example, amount 50, limit 30, slot 0 holding 20 and slot 1 empty: the first pass
            // sets slot 0 to 30, the second sets slot 1 to 30, and with capacity 2 moved is 40.
            remaining = Fill(item, remaining, stackLimit, firstSlot, capacity, target, changes, true, slotLimit, canStack);
            moved = amount - remaining;
            return changes;
        }

        private static int Fill(Item item, int amount, int stackLimit, int firstSlot, int capacity, Dictionary<short, InventoryItemData> target, Dictionary<short, InventoryItemData> changes, bool fillEmpty, Func<int, int> slotLimit, Predicate<Item> canStack)
        {
            for (short slot = (short)firstSlot; slot < capacity && amount > 0; slot++)
            {
                var found = target.TryGetValue(slot, out var current);
                // The first pass touches only occupied slots and the second only empty ones, so no
                // slot is added to changes twice.
                if (found == fillEmpty) continue;
                // When canStack is given it replaces the equality check for deciding whether an
                // occupied slot can take the item.
                if (found && !(canStack == null ? current.Item.Equals(item) : canStack(current.Item))) continue;
                var currentAmount = found ? current.Amount : 0;
                var limit = slotLimit == null ? stackLimit : slotLimit(slot);
                var moved = Math.Min(amount, limit - currentAmount);
                if (moved <= 0) continue;
                // Occupied slots keep their current Item, while empty slots get
                // Utilities.DeepCloneItem(item).
                changes.Add(slot, new InventoryItemData { Item = found ? current.Item : Utilities.DeepCloneItem(item), Amount = currentAmount + moved });
                amount -= moved;
            }
            return amount;
        }
    }
}
