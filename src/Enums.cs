/*
 * Named states and option sets for the rest of the program: skills, hotkey actions, day kinds,
 * byte-sized phase and sort codes, and bit-flag sets for scene groups, stash affinities and
 * tooltip categories. In each flag set, All is the sum of every single bit.
 */
using System;

namespace MelveLin;

internal enum GiftSkill
{
    None = 0,
    Mining = 1,
    Farming = 2,
    Fishing = 3,
    Exploration = 4,
    Combat = 5,
}

internal enum HotkeyAction
{
    None = 0,
    Settings = 1,
    Tooltips = 2,
    Mine = 3,
    Axe = 4,
    Hoe = 5,
    WateringCan = 6,
    Scythe = 7,
    Fishing = 8,
    Mount = 9,
    Attack = 10,
    PlannerPoint = 11,
    PlannerClear = 12,
    AutomationLink = 13,
    AutomationUnlink = 14,
}

internal enum LynnDay
{
    Unknown = 0,
    Work = 1,
    TimeOff = 2,
}

internal enum NpcReturnPhase : byte
{
    Planning = 0,
    Walking = 1,
    Waiting = 2,
    Talking = 3,
    Arrived = 4,
    Cancelled = 5,
    NoRoute = 6,
}

[Flags]
internal enum SceneGroup
{
    None = 0,
    Ground = 1,
    Water = 2,
    Vegetation = 4,
    Cliffs = 8,
    Rocks = 16,
    Decals = 32,
    Lighting = 64,
    MineEntrance = 128,
    LampPosts = 256,
    Other = 512,
    /// <summary>
    /// Sum of the ten single flags, 1 + 2 + … + 512 = 1023.
    /// </summary>
    All = 1023,
}

[Flags]
internal enum StashAffinity : uint
{
    None = 0u,
    Ores = 1u,
    Woods = 2u,
    Food = 4u,
    OreBars = 8u,
    Seeds = 16u,
    Fertilizers = 32u,
    Furniture = 64u,
    Currency = 128u,
    Museum = 256u,
    Tools = 512u,
    Armor = 1024u,
    Weapons = 2048u,
    Cosmetics = 4096u,
    Fruits = 8192u,
    Fish = 16384u,
    Breads = 32768u,
    Jewels = 65536u,
    Decorations = 131072u,
    Elixirs = 262144u,
    Crystals = 524288u,
    Crops = 1048576u,
    AnimalProducts = 2097152u,
    Forageables = 4194304u,
    MonsterDrops = 8388608u,
    ArtisanGoods = 16777216u,
    FishingBait = 33554432u,
    Flowers = 67108864u,
    /// <summary>
    /// 2^27 − 1, so every bit from Ores (1) up to Flowers (2^26) is set.
    /// </summary>
    All = 134217727u,
}

internal enum StashSort : byte
{
    Default = 0,
    NameAscending = 1,
    NameDescending = 2,
    RarityDescending = 3,
    RarityAscending = 4,
    Oldest = 5,
    Newest = 6,
    // "Game default": no tab sort of its own; the sort button runs the game's sort.
    Manual = Default,
}

internal enum StoragePhase : byte
{
    Packing = 0,
    Packed = 1,
    Placing = 2,
    Placed = 3,
}

[Flags]
internal enum TooltipCategory
{
    None = 0,
    Crops = 1,
    Trees = 2,
    InteractableObjects = 4,
    Npcs = 8,
    Houses = 16,
    Others = 32,
    Environment = 64,
    DecorativeObjects = 128,
    Interior = 256,
    /// <summary>
    /// Composite: DecorativeObjects (128) plus InteractableObjects (4) = 132.
    /// </summary>
    Objects = 132,
    /// <summary>
    /// 128 + 16 + 8 + 4 + 2 + 1: every category except Others, Environment and Interior.
    /// </summary>
    Default = 159,
    /// <summary>
    /// All nine single bits, 1 through 256, add up to 511.
    /// </summary>
    All = 511,
}
