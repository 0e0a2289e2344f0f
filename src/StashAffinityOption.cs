/*
 * Pairs each stash tab affinity with a display label and an item ID used as its icon, kept in one
 * fixed table. IndexOf turns an affinity value into a position in that table, so a caller can read
 * the label and icon at that index.
 */
using System;
using Wish;

namespace MelveLin
{
    /// <summary>
    /// Tab affinity choices with their labels and icon items.
    /// </summary>
    internal sealed class StashAffinityOption
    {
        /// <summary>
        /// IndexOf tests this value with a bitwise AND, so it is matched as a bit mask rather than
        /// by equality.
        /// </summary>
        internal readonly StashAffinity Category;
        internal readonly string Label;
        /// <summary>
        /// Item ID whose icon stands for this choice in the tab affinity picker.
        /// </summary>
        internal readonly int IconItem;

        /// <summary>
        /// Private, so the only instances are the entries of Choices.
        /// </summary>
        StashAffinityOption(StashAffinity category, string label, int iconItem)
        {
            Category = category;
            Label = label;
            IconItem = iconItem;
        }

        /// <summary>
        /// The entry order fixes the index IndexOf returns for each affinity. Inserting or
        /// reordering entries shifts those indices for every later entry.
        /// </summary>
        internal static readonly StashAffinityOption[] Choices =
        {
            new StashAffinityOption(StashAffinity.AnimalProducts, "Animal Products", 3006),
            new StashAffinityOption(StashAffinity.Armor, "Armor", 5200),
            new StashAffinityOption(StashAffinity.ArtisanGoods, "Artisan Goods", 3060),
            new StashAffinityOption(StashAffinity.Breads, "Breads", 3032),
            new StashAffinityOption(StashAffinity.Cosmetics, "Cosmetics", 5395),
            new StashAffinityOption(StashAffinity.Crops, "Crops", 11000),
            new StashAffinityOption(StashAffinity.Crystals, "Crystals", 1111),
            new StashAffinityOption(StashAffinity.Currency, "Currency", 18013),
            new StashAffinityOption(StashAffinity.Decorations, "Decorations", 4256),
            new StashAffinityOption(StashAffinity.Elixirs, "Elixirs", 3090),
            new StashAffinityOption(StashAffinity.Fertilizers, "Fertilizers", 4501),
            new StashAffinityOption(StashAffinity.Fish, "Fish", 15085),
            new StashAffinityOption(StashAffinity.FishingBait, "Fishing Bait", 4509),
            new StashAffinityOption(StashAffinity.Flowers, "Flowers", 11107),
            new StashAffinityOption(StashAffinity.Food, "Food", 3019),
            new StashAffinityOption(StashAffinity.Forageables, "Forageables", 2102),
            new StashAffinityOption(StashAffinity.Fruits, "Fruits", 3044),
            new StashAffinityOption(StashAffinity.Furniture, "Furniture", 3791),
            new StashAffinityOption(StashAffinity.Jewels, "Jewels", 1001),
            new StashAffinityOption(StashAffinity.MonsterDrops, "Monster Drops", 20032),
            new StashAffinityOption(StashAffinity.Museum, "Museum", 20206),
            new StashAffinityOption(StashAffinity.OreBars, "Ore Bars", 1205),
            new StashAffinityOption(StashAffinity.Ores, "Ores", 1100),
            new StashAffinityOption(StashAffinity.Seeds, "Seeds", 12109),
            new StashAffinityOption(StashAffinity.Tools, "Tools", 3101),
            new StashAffinityOption(StashAffinity.Weapons, "Weapons", 4000),
            new StashAffinityOption(StashAffinity.Woods, "Woods", 2002),
        };

        internal static int IndexOf(StashAffinity affinity)
        {
            // Returns the first entry whose Category shares any bit with affinity, or -1 when none
            // does, which includes an affinity of 0. When a value carries bits from several
            // entries, the earliest entry in table order wins. For example, Armor combined with
            // Weapons gives 1, Armor's index.
            return Array.FindIndex(Choices, choice => (choice.Category & affinity) != 0);
        }
    }
}
