// Stand-in for the game's item definitions (ItemData and its kinds, sell infos); not the game's code.
using System.Collections.Generic;
using UnityEngine;

namespace Wish
{
    // Marks assets that the item database hands out by id.
    public interface IDatabaseData { }

    public enum ProfessionType { None, Farming, Exploration, Combat, Fishing, Mining, Farmer = Farming, Scavenger = Exploration, Fisher = Fishing, Miner = Mining }

    // The definition of one item id: names, stack size, icon, and what using it does.
    public class ItemData : ScriptableObject, IDatabaseData
    {
        public int id;
        public string keyDisplayName = "", keyDescription = "", keyHelpDescription = "", keyUseDescription = "";
        public string description = "";
        public string helpDescription = "";
        public Sprite icon;
        public ItemCategory category;
        public ItemRarity rarity;
        public int stackSize = 999;
        public bool canSell = true, canTrade = true, canTrash = true;
        public bool isAnimalProduct, isForageable, isGem;
        public UseItem useItem;

        public string UnformattedDisplayName => string.IsNullOrEmpty(keyDisplayName) ? name : keyDisplayName;
        public string HelpDescription() => helpDescription ?? "";

        // A fresh item of this id; the ingredients a craft used are passed along for kinds that keep them.
        public virtual Item GenerateItem(List<ItemAmount> input = null) => new NormalItem(id);
    }

    public class FoodData : ItemData
    {
        public int health;
        public int mana;
        public bool isMeal, isPotion, isFruit, isArtisanryItem;
        public List<Stat> maxStats = new List<Stat>();
        public override Item GenerateItem(List<ItemAmount> input = null) => new FoodItem(id);
    }

    public class SeedData : ItemData
    {
        public int cropId;
        public int daysToGrow = 4;
    }

    public class ArmorData : ItemData
    {
        public ArmorMaterial armorMaterial;
        public ArmorType armorType;
        public int requiredLevel;
        public List<Stat> stats = new List<Stat>();
        public bool visualArmor;
        public bool IsVisualArmor() => visualArmor;
        public override Item GenerateItem(List<ItemAmount> input = null) => new ArmorItem(id);
    }

    public class ToolData : ItemData
    {
        public ProfessionType profession;
        public int requiredLevel;
        public override Item GenerateItem(List<ItemAmount> input = null) => new ToolItem(id);
    }

    public class FloorpaperData : ItemData
    {
        public Sprite floorpaperTier1, floorpaperTier2;
    }

    public class WallpaperData : ItemData
    {
        public Sprite wallpaperTier1, wallpaperTier2;
    }

    // Per-id sell infos, filled by the host or a test.
    public class ItemInfoDatabase : SingletonBehaviour<ItemInfoDatabase>
    {
        public Dictionary<int, ItemSellInfo> allItemSellInfos = new Dictionary<int, ItemSellInfo>();

        internal static ItemSellInfo InfoFor(int id)
        {
            ItemInfoDatabase db = Instance;
            return db != null && db.allItemSellInfos != null && db.allItemSellInfos.TryGetValue(id, out ItemSellInfo info) ? info : null;
        }
    }
}
