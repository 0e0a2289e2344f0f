/*
 * Holds the layout arithmetic for the stash tab panel, a record of the order in which item IDs
 * first appeared in a tab, and the slot ordering used by sorting. StashTabsLayout is pure
 * arithmetic on sizes passed in. StashAddedOrder is kept current through Observe, typically fed by
 * ItemIds, and its Ranks drive Order's oldest and newest modes. It also reads and writes itself
 * inside the record format StashTabsData uses. Order only returns sorted slot keys and never moves
 * items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Wish;

namespace MelveLin
{
    /// <summary>
    /// Extra height an expanded panel takes above and below its normal place.
    /// </summary>
    internal struct StashPanelGrowth
    {
        internal readonly float Above, Below;
        internal float Height { get { return Above + Below; } }
        internal StashPanelGrowth(float above, float below) { Above = above; Below = below; }
    }

    internal static class StashTabsLayout
    {
        internal const int Columns = 4;
        internal const float Inset = 13f, TabTop = 28f, Gap = 3f, FooterGap = 6f;
        internal const float AddWidth = 18f, ArtworkWidth = 69f, ArtworkHeight = 22f;
        internal const float GridLift = 21f, ActiveBrightness = 1.3f;
        private const float ExpandedFill = .9f, LegacyExpandedFill = .87f;
        private const float ExpandedAbove = .18f, ExpandedBelow = .22f;
        private const float ExpandedTopMargin = 6f, ExpandedBottomMargin = 12f;
        internal const float ExpandedItemArtScale = 1.125f;
        /// <summary>
        /// Width 600, height 600, 40×40 slots, 12 columns and 15 rows give min(1.25, 1.0) × 0.9 =
        /// 0.9.
        /// </summary>
        internal static float ExpandedScale(float width, float height, float slotWidth, float slotHeight, int columns, int rows)
        {
            float fill = columns == StashTabsData.LegacyExpandedColumns ? LegacyExpandedFill : ExpandedFill;
            return Math.Min(width / (slotWidth * columns), height / (slotHeight * rows)) * fill;
        }
        internal static float ExpandedPosition(float span, float slotSize, int index, int count)
        { return (span - slotSize) * (index / (count - 1f) - .5f); }
        internal static StashPanelGrowth ExpandedGrowth(float panelHeight, float spaceAbove, float spaceBelow)
        {
            // Growth is the smaller of a fraction of the panel height and the free space minus its
            // margin, and never negative. Panel height 500 with 50 free above gives min(90, 44) =
            // 44.
            return new StashPanelGrowth(Math.Min(panelHeight * ExpandedAbove, Math.Max(0, spaceAbove - ExpandedTopMargin)), Math.Min(panelHeight * ExpandedBelow, Math.Max(0, spaceBelow - ExpandedBottomMargin)));
        }
        internal static float GridAnchorShift(float lift, float parentExtension, float gridExtension, float anchor, bool top)
        { return lift + parentExtension * (1f - anchor) - (top ? 0f : gridExtension); }
        internal const float SearchHelpWidth = 12f, SearchHelpHeight = 14f;
        /// <summary>
        /// Four tabs per row share what remains after the add button and gaps. Width 330 gives (330
        /// - 18 - 12) / 4 = 75, and a height of about 23.9 at the artwork's 22:69 ratio.
        /// </summary>
        internal static float TabWidth(float width) { return (width - AddWidth - Gap * Columns) / Columns; }
        internal static float TabHeight(float width) { return TabWidth(width) * ArtworkHeight / ArtworkWidth; }
        /// <summary>
        /// A second row appears only beyond four tabs. MaxCount of 8 keeps it to two rows.
        /// </summary>
        internal static float HeaderGrowth(float width, int count) { return count <= Columns ? 0 : TabHeight(width) + Gap; }
        /// <summary>
        /// The slot grid rises less when the header has grown a row.
        /// </summary>
        internal static float SlotLift(float width, int count) { return GridLift - HeaderGrowth(width, count); }
        internal static float TabX(float width, int tab) { return Inset + tab % Columns * (TabWidth(width) + Gap); }
        internal static float TabY(float width, int tab) { return TabTop + tab / Columns * (TabHeight(width) + Gap); }
        internal static float SpriteWidth(float width, float height, float drawHeight) { return width * drawHeight / height; }
        internal static float SearchWidth(float footerWidth, float settingsWidth) { return footerWidth - settingsWidth - SearchHelpWidth - FooterGap * 2; }
        internal static float SearchHelpX(float footerWidth) { return Inset + footerWidth - FooterGap * 2; }
        internal static float SortPosition(float sameBottom, float allTop, float sortHeight, out float pairOffset)
        {
            // Centres the sort control between the two edges. pairOffset is half of any shortfall
            // against sortHeight plus 8. sameBottom 100, allTop 90 and sortHeight 20 give 95 and
            // an offset of (28 - 10) / 2 = 9.
            pairOffset = Math.Max(0f, (sortHeight + 8f - (sameBottom - allTop)) / 2f);
            return (sameBottom + allTop) / 2f;
        }
    }

    internal sealed class StashAddedOrder
    {
        /// <summary>
        /// Appends IDs not seen before in arrival order and drops IDs no longer present, counting
        /// repeats once. It reports whether anything changed. [5, 7] observing [7, 9, 7] becomes
        /// [7, 9] and returns true.
        /// </summary>
        internal bool Observe(IEnumerable<int> ids)
        {
            var known = new HashSet<int>(_ids);
            var present = new HashSet<int>();
            int count = _ids.Count;
            foreach (int id in ids)
                if (present.Add(id) && !known.Contains(id)) _ids.Add(id);
            bool added = _ids.Count != count;
            int removed = _ids.RemoveAll(id => !present.Contains(id));
            return added || removed != 0;
        }
        internal Dictionary<int, int> Ranks()
        {
            var ranks = new Dictionary<int, int>(_ids.Count);
            // Position is age, with 0 the oldest. Duplicates would throw in Add, but neither Read
            // nor Observe ever stores one.
            for (int n = 0; n < _ids.Count; n++) ranks.Add(_ids[n], n);
            return ranks;
        }
        internal void Write(BinaryWriter writer)
        {
            // Writes the count as a short, where StashTabsData.Encode uses -1 to mean null.
            writer.Write((short)_ids.Count);
            foreach (int id in _ids) writer.Write(id);
        }
        internal static StashAddedOrder Read(BinaryReader reader, int capacity)
        {
            int count = reader.ReadInt16();
            if (count == -1) return null;
            // The count is bounded by the capacity Decode passes in, and IDs must be positive and
            // unique.
            if (count < 0 || count > capacity) throw new InvalidDataException("Invalid stash added order.");
            StashAddedOrder order = new StashAddedOrder();
            var seen = new HashSet<int>();
            for (int n = 0; n < count; n++)
            {
                int id = reader.ReadInt32();
                if (id <= 0 || !seen.Add(id)) throw new InvalidDataException("Invalid stash added order.");
                order._ids.Add(id);
            }
            return order;
        }
        private readonly List<int> _ids = new List<int>();
    }

    internal static class StashTabSort
    {
        internal static bool UsesAddedOrder(StashSort mode)
        {
            return mode == StashSort.Oldest || mode == StashSort.Newest;
        }
        internal static List<short> Order(Dictionary<short, InventoryItemData> stock, StashSort mode, Func<int, string> name, Func<int, int> rarity, StashAddedOrder addedOrder, bool groupStacks = false)
        {
            List<short> order = new List<short>(stock.Keys);
            // The default mode orders by ID and then amount through ID × 10000 + amount, with ties
            // broken by slot. groupStacks makes different IDs compare by ID alone, so an amount of
            // 10000 or more cannot cross into a neighbouring ID.
            if (mode == default(StashSort))
            {
                order.Sort((left, right) =>
                {
                    InventoryItemData leftData = stock[left], rightData = stock[right];
                    int leftId = leftData.Item.ID(), rightId = rightData.Item.ID();
                    int result = groupStacks && leftId != rightId ? leftId.CompareTo(rightId) : (leftId * 10000L + leftData.Amount).CompareTo(rightId * 10000L + rightData.Amount);
                    return result != 0 ? result : left.CompareTo(right);
                });
                return order;
            }
            // Descending swaps only the primary key's arguments. Ties still fall back to ascending
            // first slot and then slot.
            bool descending = mode == StashSort.NameDescending || mode == StashSort.RarityDescending || mode == StashSort.Newest;
            bool alphabetical = mode == StashSort.NameAscending || mode == StashSort.NameDescending;
            bool added = UsesAddedOrder(mode);
            Dictionary<int, string> names = alphabetical ? new Dictionary<int, string>() : null;
            // In the added modes addedOrder must be non-null and contain every ID in stock, or the
            // lookup in the comparer throws. Other modes reuse this dictionary for rarity.
            Dictionary<int, int> ranks = added ? addedOrder.Ranks() : new Dictionary<int, int>();
            // Records each ID's lowest slot, so items of one ID stay adjacent among equal keys.
            Dictionary<int, short> firstSlots = groupStacks && !added ? new Dictionary<int, short>() : null;
            if (!added)
            {
                foreach (short slot in order)
                {
                    int id = stock[slot].Item.ID();
                    // Name or rarity is fetched once per ID rather than once per comparison.
                    if (alphabetical && !names.ContainsKey(id)) names.Add(id, name(id));
                    else if (!alphabetical && !ranks.ContainsKey(id)) ranks.Add(id, rarity(id));
                    short first;
                    if (firstSlots != null && (!firstSlots.TryGetValue(id, out first) || slot < first)) firstSlots[id] = slot;
                }
            }
            order.Sort((left, right) =>
            {
                int leftId = stock[left].Item.ID(), rightId = stock[right].Item.ID();
                int result;
                // Items without a name sort after all named items, whichever direction is chosen.
                if (alphabetical && (names[leftId] == null || names[rightId] == null))
                    result = names[leftId] == names[rightId] ? 0 : names[leftId] == null ? 1 : -1;
                else
                {
                    int first = descending ? rightId : leftId, second = descending ? leftId : rightId;
                    result = alphabetical ? StringComparer.CurrentCultureIgnoreCase.Compare(names[first], names[second]) : ranks[first].CompareTo(ranks[second]);
                }
                if (result == 0 && firstSlots != null) result = firstSlots[leftId].CompareTo(firstSlots[rightId]);
                return result != 0 ? result : left.CompareTo(right);
            });
            return order;
        }

        internal static IEnumerable<int> ItemIds(Dictionary<short, InventoryItemData> stock)
        {
            // Yields IDs in ascending slot order and skips empty or invalid entries. When several
            // new IDs reach Observe at once, this is the order in which they are ranked.
            List<short> slots = new List<short>(stock.Keys);
            slots.Sort();
            foreach (short slot in slots)
            {
                InventoryItemData data = stock[slot];
                if (data == null || data.Amount <= 0 || data.Item == null || data.Item.ID() <= 0) continue;
                yield return data.Item.ID();
            }
        }
    }
}
