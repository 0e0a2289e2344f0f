// Stand-in for the game's item values (Item and its kinds, ItemAmount, item enums); not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MemoryPack;

namespace Wish
{
    public enum ItemType { Normal, Tool, Weapon, Equipment, Food, Seed, Crop, Fish, Mineral, Plant, FarmableTile, Hoe, Map, Recipe, Roe, Animal, Pet }
    public enum ItemCategory { Crap, Furniture, Monster, MonsterDrop, Rare, Weapons, Resource, Food, Equipment, Tool }
    public enum ItemRarity { Common, Uncommon, Rare, Epic, Legendary }
    public enum ArmorMaterial { None, Cloth, Leather, Metal }

    // The game's item id table (the plug-in names the type only).
    public static class ItemID { }

    [MemoryPackable]
    public partial class Stat
    {
        public StatType statType;
        public float value;
        [MemoryPackConstructor] public Stat() { }
        public Stat(StatType statType, float value) { this.statType = statType; this.value = value; }
    }
    public enum StatType { Health, Mana, Attack, Defense, Speed, Crit, AttackSpeed, Movespeed, FishingSkill, MiningSkill, WoodcuttingSkill, FarmingSkill }

    // An item as it sits in an inventory or a save. The kind is kept by MemoryPack's union tag.
    [MemoryPackable]
    [MemoryPackUnion(0, typeof(NormalItem))]
    [MemoryPackUnion(1, typeof(FoodItem))]
    [MemoryPackUnion(2, typeof(ArmorItem))]
    [MemoryPackUnion(3, typeof(AnimalItem))]
    [MemoryPackUnion(4, typeof(PetItem))]
    [MemoryPackUnion(5, typeof(FishItem))]
    [MemoryPackUnion(6, typeof(ToolItem))]
    public abstract partial class Item
    {
        public int id;
        public int ID() => id;
        public virtual ItemType Type => ItemInfoDatabase.InfoFor(id)?.itemType ?? ItemType.Normal;

        public Item DeepCloneItem()
        {
            byte[] bytes = MemoryPackSerializer.Serialize<Item>(this);
            return MemoryPackSerializer.Deserialize<Item>(bytes);
        }

        // Equivalent when of the same kind with every saved field equal.
        public bool EquivalentItem(Item other)
        {
            if (other is null || other.GetType() != GetType()) return false;
            return MemoryPackSerializer.Serialize<Item>(this).AsSpan().SequenceEqual(MemoryPackSerializer.Serialize<Item>(other));
        }

        // Equal when of the same kind and id; the rest of the saved state may differ (EquivalentItem compares it all).
        public override bool Equals(object obj) => obj is Item other && other.GetType() == GetType() && other.id == id;
        public override int GetHashCode() => HashCode.Combine(GetType(), id);

        public virtual int SellPrice(int amount) => Price(i => i.sellPrice, amount);
        public virtual int OrbSellPrice(int amount) => Price(i => i.orbSellPrice, amount);
        public virtual int TicketSellPrice(int amount) => Price(i => i.ticketSellPrice, amount);
        protected int Price(Func<ItemSellInfo, int> part, int amount)
        {
            ItemSellInfo info = ItemInfoDatabase.InfoFor(id);
            return info == null ? 0 : part(info) * amount;
        }
        public override string ToString() => GetType().Name + "(" + id + ")";
    }

    [MemoryPackable]
    public partial class NormalItem : Item
    {
        [MemoryPackConstructor] public NormalItem() { }
        public NormalItem(int id) { this.id = id; }
        [MethodImpl(MethodImplOptions.NoInlining)] public override int SellPrice(int amount) => Price(i => i.sellPrice, amount);
        [MethodImpl(MethodImplOptions.NoInlining)] public override int OrbSellPrice(int amount) => Price(i => i.orbSellPrice, amount);
        [MethodImpl(MethodImplOptions.NoInlining)] public override int TicketSellPrice(int amount) => Price(i => i.ticketSellPrice, amount);
    }

    [MemoryPackable]
    public partial class FoodItem : Item
    {
        public bool Leftovers;
        [MemoryPackConstructor] public FoodItem() { }
        public FoodItem(int id, bool leftovers = false) { this.id = id; Leftovers = leftovers; }
        public override ItemType Type => ItemType.Food;
    }

    [MemoryPackable]
    public partial class ArmorItem : Item
    {
        public List<Stat> BonusStats = new List<Stat>();
        [MemoryPackConstructor] public ArmorItem() { }
        public ArmorItem(int id) { this.id = id; }
        public override ItemType Type => ItemType.Equipment;
    }

    [MemoryPackable]
    public partial class FishItem : Item
    {
        public float size;
        [MemoryPackConstructor] public FishItem() { }
        public FishItem(int id) { this.id = id; }
        public override ItemType Type => ItemType.Fish;
    }

    [MemoryPackable]
    public partial class ToolItem : Item
    {
        public int durability;
        [MemoryPackConstructor] public ToolItem() { }
        public ToolItem(int id) { this.id = id; }
        public override ItemType Type => ItemType.Tool;
    }

    // The animal an animal item carries.
    [MemoryPackable]
    public partial class AnimalData
    {
        public string name = "";
        public int age;
        public float happiness;
    }

    [MemoryPackable]
    public partial class AnimalItem : Item
    {
        public AnimalData animalData;
        [MemoryPackConstructor] public AnimalItem() { }
        public AnimalItem(int id, AnimalData animalData) { this.id = id; this.animalData = animalData; }
        public override ItemType Type => ItemType.Animal;
    }

    // The pet a pet item carries.
    [MemoryPackable]
    public partial class PetData
    {
        public string name = "";
        public int variation;
    }

    [MemoryPackable]
    public partial class PetItem : Item
    {
        public PetData petData;
        [MemoryPackConstructor] public PetItem() { }
        public PetItem(int id, PetData petData) { this.id = id; this.petData = petData; }
        public override ItemType Type => ItemType.Pet;
    }

    [MemoryPackable]
    public partial class ItemAmount
    {
        public Item item;
        public int amount;
        [MemoryPackConstructor] public ItemAmount() { }
        public ItemAmount(Item item, int amount) { this.item = item; this.amount = amount; }
    }

    [Serializable]
    public class SerializedItemDataAmount
    {
        public string name = "";
        public int id;
        public int amount;
    }

    // The price and description row the game keeps per item id.
    [Serializable]
    public class ItemSellInfo
    {
        public string name = "";
        public string keyName = "";
        public int stackSize = 1;
        public ItemType itemType;
        public ItemRarity rarity;
        public int sellPrice, orbSellPrice, ticketSellPrice;
        public bool isMeal, isPotion, isFruit, isGem, isForageable, isAnimalProduct, isArtisanryItem;
    }
}
