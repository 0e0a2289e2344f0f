/*
 * Holds decoded stash tab data for one chest while an automatic collector deposits items into it,
 * so that output can spill into extra tabs beyond the native slots. The constructor decodes the
 * tab record against the native base slot count. Store hands an amount to the tabs one at a time
 * and returns how much they took, setting Changed whenever a tab is written. Encode serializes the
 * tabs for saving. The static helpers check the native chest's size and measure item stock, so a
 * caller can work out what a native store actually kept.
 */
using System;
using System.Linq;
using Wish;

namespace MelveLin
{
    /// <summary>
    /// Stash tab overflow state for one Automatic Collector operation.
    /// </summary>
    internal sealed class StashCollectorOverflow
    {
        readonly StashTabsData _tabs;
        internal readonly int BaseSlots;
        /// <summary>
        /// Becomes true once any tab accepts at least one item and never resets on this instance.
        /// </summary>
        internal bool Changed { get; private set; }

        internal StashCollectorOverflow(string record, int baseSlots)
        {
            BaseSlots = baseSlots;
            _tabs = StashTabsData.Decode(record, baseSlots);
        }

        /// <summary>
        /// Counts the base slots only when every slot key lies inside the item count.
        /// </summary>
        internal static int CountBaseSlots(ChestData chest)
        {
            // A result of 0 means there is no usable base slot count: the chest is missing or in
            // use, or has no slots or more than 512.
            if (chest == null || chest.inUse || chest.items == null
                || chest.items.Count == 0 || chest.items.Count > 512)
                return 0;
            int count = chest.items.Count;
            // The keys must cover exactly 0 to count-1. For example, three entries keyed 0, 1 and
            // 5 return 0, because 5 is not below 3.
            foreach (short slot in chest.items.Keys)
                if (slot < 0 || slot >= count)
                    return 0;
            return count;
        }

        /// <summary>
        /// Reads the current stock of one item by item equality.
        /// </summary>
        internal static long Stock(ChestData chest, Item item)
        {
            long amount = 0L;
            // Adds up every non-empty stack equal to item across all slots, as a long so large
            // totals do not overflow.
            foreach (var stack in chest.items.Values)
                if (stack != null && stack.Item != null && stack.Amount > 0
                    && item.Equals(stack.Item))
                    amount += stack.Amount;
            return amount;
        }

        /// <summary>
        /// Calculates a native result's inventory remainder from a measured final stock.
        /// </summary>
        internal static int Remaining(ChestData chest, Item item, int amount, long before)
        {
            // stored is how much the stock rose. A fall or a rise of at least amount gives 0. For
            // example, amount 10, before 40 and a measured 46 give 4 left over.
            long stored = Stock(chest, item) - before;
            return stored < 0L || stored >= amount ? 0 : amount - (int)stored;
        }

        /// <summary>
        /// Stores into the expanded main tab, then matching affinity tabs, then the remaining tabs.
        /// </summary>
        internal int Store(ChestData native, Item item, int amount, ItemSellInfo info)
        {
            // A null sell info, a non-positive stack size or amount, or a reserved item ID stores
            // nothing and returns 0.
            if (info == null || info.stackSize <= 0 || amount <= 0
                || StoragePickupData.Reserved(item.ID()))
                return 0;
            int remaining = amount;
            string identity = AutomationNative.StoredItemKey(item);
            // A new stack only merges into an existing stack with the same ID, equal item data and
            // the same stored item key.
            Predicate<Item> canStack = existing => existing.ID() == item.ID()
                && item.Equals(existing)
                && AutomationNative.StoredItemKey(existing) == identity;

            // Tab 0 is the main tab. It receives items first, but only while it is expanded.
            if (_tabs.Tabs[0].Expanded)
                remaining -= StoreInTab(native, 0, item, remaining, info.stackSize, canStack);
            if (remaining == 0)
                return amount;

            // visited is a bit mask of tab indices already tried. Bit 0 starts set, so the main
            // tab is never offered again. With no affinities on any tab, the affinity used is 0.
            int visited = 1;
            int affinity = _tabs.HasAffinities
                ? (int)StashAffinityCatalog.ClassifyCollectorOutput(item, info)
                : 0;
            int preferred;
            // AffinityIndex is given the visited mask. Each tab it returns is marked, so the loop
            // stops once no unvisited matching tab is left or nothing remains.
            while (remaining > 0 && (preferred = _tabs.AffinityIndex((StashAffinity)affinity, visited)) >= 0)
            {
                remaining -= StoreInTab(native, preferred, item, remaining, info.stackSize, canStack);
                visited |= 1 << preferred;
            }

            // Any items still left go to the unvisited tabs in index order.
            for (int index = 1; index < _tabs.Tabs.Count && remaining > 0; index++)
                if ((visited & (1 << index)) == 0)
                    remaining -= StoreInTab(native, index, item, remaining, info.stackSize, canStack);
            return amount - remaining;
        }

        int StoreInTab(ChestData native, int index, Item item, int amount, int stackLimit,
            Predicate<Item> canStack)
        {
            StashTab tab = _tabs.Tabs[index];
            int accepted;
            // The main tab passes BaseSlots as the final argument, and every other tab passes 0.
            var offers = StashStackTransfer.Plan(item, amount, stackLimit,
                _tabs.Capacity(index, BaseSlots), tab.Items, out accepted, null, canStack,
                index == 0 ? BaseSlots : 0);
            if (accepted == 0)
                return 0;
            // Planned offers are written into the tab only after Plan reports a non-zero
            // acceptance, so a tab that takes nothing is left untouched.
            foreach (var offer in offers)
                tab.Items[offer.Key] = offer.Value;
            Changed = true;
            if (tab.AddedOrder != null)
            {
                var added = StashTabSort.ItemIds(tab.Items);
                // For the main tab, added-order tracking sees the native chest's item IDs followed
                // by the tab's own, covering the whole expanded main view.
                tab.AddedOrder.Observe(index == 0 ? StashTabSort.ItemIds(native.items).Concat(added) : added);
            }
            return accepted;
        }

        internal string Encode()
        {
            return _tabs.Encode(BaseSlots);
        }
    }
}
