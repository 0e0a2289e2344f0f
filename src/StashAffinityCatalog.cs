/*
 * Maps an item to StashAffinity flags: BaseCategory picks at most one main category from fixed ID
 * sets, item type and item data, then Classify adds flags for bait, flowers, crops, animal
 * products, forageables, monster drops, artisan goods and museum items. Inventory items are judged
 * by their ItemData, while collector output is judged by its ItemSellInfo instead.
 */
using System.Collections.Generic;
using Wish;

namespace MelveLin
{
    /// Pure game-data classification, kept free of UI state.
    internal static class StashAffinityCatalog
    {
        /// <summary>
        /// Fixed ID sets checked before any type or data rule; the order of checks in BaseCategory
        /// decides which category an ID gets.
        /// </summary>
        static readonly HashSet<int> Ores = new HashSet<int> { 1100,1101,1102,1103,1104,1105,1107,1108,2117,1106,2001,2119,2015,2016,2021,2022,2122 };
        static readonly HashSet<int> Woods = new HashSet<int> { 2002,2003,2007,2008,2009,2010,2011,2012,2013,2014,2017,2018,2019,2020,2101,2106,2114,60259 };
        static readonly HashSet<int> Bars = new HashSet<int> { 1200,1201,1202,1203,1204,1205,1206,1207,2052,1117,1118,1119,1120,1121,1122,1123,1124,1125,1126,1127,1128 };
        static readonly HashSet<int> Fertilizers = new HashSet<int> { 4501,4502,4503,4504,4505,4506,4519,4543,4544,4575,4576,4507,4508,4518,4540,4541 };
        static readonly HashSet<int> Flowers = new HashSet<int> { 11101,11102,11103,11104,11105,11106,11107,11108,11109,11110,11130,11076 };
        static readonly HashSet<int> Currency = new HashSet<int> { 18012,18013,18014,18015,18016,18017,18018,18019,18020,18021,18022,18023,60013,60014,60015,18011,60000,60001,60002 };
        static readonly HashSet<int> Breads = new HashSet<int> { 3032,3097,3830,30084,11572,30155,3603,3605,3607,3608,3930,30014,30013,30074,30124 };
        static readonly HashSet<int> Jewels = new HashSet<int> { 1000,1001,1002,1003,1004,1005 };
        static readonly HashSet<int> Crystals = new HashSet<int> { 1111,1110,1112,2056 };
        static readonly HashSet<int> FishingBait = new HashSet<int> { 4509,4510,4511,4512,4513,4514,4515,4516 };
        static readonly HashSet<int> Elixirs = new HashSet<int> { 3090,3091,3092,3093,3094,3095,30140,30141,30142,18105,18106,18107,18108,18109 };

        internal static StashAffinity Classify(Item item, ItemData data) { return Classify(item, data, null); }
        internal static StashAffinity ClassifyCollectorOutput(Item item, ItemSellInfo info) { return Classify(item, null, info); }

        /// <summary>
        /// Null items and IDs of 0 or below get None. ItemData describing a different ID is
        /// discarded, so only ID and type rules apply to it.
        /// </summary>
        static StashAffinity Classify(Item item, ItemData data, ItemSellInfo info)
        {
            if (item == null || item.ID() <= 0) return StashAffinity.None;
            int id = item.ID();
            if (data != null && data.id != id) data = null;
            ItemType type = item.Type;
            StashAffinity value = BaseCategory(id, type, data, info);
            if (FishingBait.Contains(id)) value |= StashAffinity.FishingBait;
            // Flower IDs get both Crops and Flowers in addition to their base category.
            if (Flowers.Contains(id)) value |= StashAffinity.Crops | StashAffinity.Flowers;
            if (type == ItemType.Seed || data is CropData) value |= StashAffinity.Crops;
            // Data is preferred; sell info is consulted only when there is no usable data, which
            // the collector path always guarantees.
            if (data != null)
            {
                if (data.isAnimalProduct) value |= StashAffinity.AnimalProducts;
                if (data.isForageable) value |= StashAffinity.Forageables;
                if (data.category == ItemCategory.MonsterDrop) value |= StashAffinity.MonsterDrops;
                if (data is FoodData food && food.isArtisanryItem) value |= StashAffinity.ArtisanGoods;
            }
            else if (info != null)
            {
                if (info.isAnimalProduct) value |= StashAffinity.AnimalProducts;
                if (info.isForageable) value |= StashAffinity.Forageables;
                if (info.isArtisanryItem) value |= StashAffinity.ArtisanGoods;
                // In the sell-info path only these two IDs receive MonsterDrops, since there is no
                // data category to read.
                if (id == 20030 || id == 20032) value |= StashAffinity.MonsterDrops;
            }
            // Museum membership is added on top of every other result.
            if (StashMuseumItems.Contains(id)) value |= StashAffinity.Museum;
            return value;
        }

        /// <summary>
        /// The first matching rule wins, so an ID listed in Ores returns Ores even if its type is
        /// Fish. The gem check reads the data when present and the sell info otherwise.
        /// </summary>
        static StashAffinity BaseCategory(int id, ItemType type, ItemData data, ItemSellInfo info)
        {
            if (Ores.Contains(id)) return StashAffinity.Ores;
            if (Woods.Contains(id)) return StashAffinity.Woods;
            if (Bars.Contains(id)) return StashAffinity.OreBars;
            if (Fertilizers.Contains(id)) return StashAffinity.Fertilizers;
            if (Currency.Contains(id)) return StashAffinity.Currency;
            if (Breads.Contains(id)) return StashAffinity.Breads;
            if (Crystals.Contains(id)) return StashAffinity.Crystals;
            if (Jewels.Contains(id) || (data != null ? data.isGem : info != null && info.isGem)) return StashAffinity.Jewels;
            if (Elixirs.Contains(id)) return StashAffinity.Elixirs;
            if (type == ItemType.Fish) return StashAffinity.Fish;
            if (data is SeedData) return StashAffinity.Seeds;
            // Decorations also cover any item whose use item is a TilePlaceable.
            if (data is FloorpaperData || data is WallpaperData || data != null && data.useItem is TilePlaceable) return StashAffinity.Decorations;
            if (data is FoodData food) return FoodCategory(food.isPotion, food.isFruit);
            if (type == ItemType.Food && info != null) return FoodCategory(info.isPotion, info.isFruit);
            // Visual armor with no material and no stats counts as Cosmetics; all other armor
            // counts as Armor.
            if (data is ArmorData armor) return armor.IsVisualArmor() && armor.armorMaterial == ArmorMaterial.None && (armor.stats == null || armor.stats.Count == 0)
                ? StashAffinity.Cosmetics : StashAffinity.Armor;
            // A Weapon use item, or a tool in the Combat profession, makes Weapons; other weapon-
            // and tool-typed items fall to Tools below.
            if (data != null && data.useItem is Weapon || data is ToolData tool && tool.profession == ProfessionType.Combat) return StashAffinity.Weapons;
            if (type == ItemType.Weapon || type == ItemType.Tool) return StashAffinity.Tools;
            if (type == ItemType.Food) return StashAffinity.Food;
            if (data != null && data.category == ItemCategory.Furniture) return StashAffinity.Furniture;
            return StashAffinity.None;
        }

        /// <summary>
        /// Potion wins over fruit: an item flagged as both returns Elixirs.
        /// </summary>
        static StashAffinity FoodCategory(bool potion, bool fruit)
        {
            return potion ? StashAffinity.Elixirs : fruit ? StashAffinity.Fruits : StashAffinity.Food;
        }
    }
}
