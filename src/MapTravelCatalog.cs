/*
 * Holds a fixed, in-memory table of named travel destinations, grouped by region, each tied to a
 * scene name and a pair of X/Y values, with some entries carrying extra target and bounds values
 * or progress strings. The table is built once by Create when the class is first used, stored in a
 * dictionary keyed by "Region|Key", and then only read. Find looks up one destination by region
 * and key and returns null when there is no match. All hands back every destination in a fresh
 * array. Both read paths depend on Add and Find building the composite key in exactly the same
 * way.
 */
using System;
using System.Collections.Generic;

namespace MelveLin;

/// <summary>
/// Static lookup over a dictionary that is filled during type initialization; nothing in this class
/// adds, removes or replaces entries after Create returns, so Find and All only read.
/// </summary>
internal static class MapTravelCatalog {
    /// <summary>
    /// Built by the static initializer before any member of the class is first used. If Create
    /// throws (for example on a duplicate key in Add), the exception surfaces as a
    /// TypeInitializationException at that first use, and the class stays unusable.
    /// </summary>
    private static readonly Dictionary<string, MapTravelPlace> Places = Create();

    /// <summary>
    /// Returns the entry registered under the given region and key, or null when nothing matches.
    /// Matching is exact and case-sensitive because of the ordinal comparer chosen in Create.
    /// </summary>
    internal static MapTravelPlace Find(string region, string key) {
        // A null argument is treated as an empty string, so Find(null, "Bakery") searches for
        // "|Bakery" instead of throwing. This matches Add, where concatenating a null Region or
        // Key also yields an empty segment. For example, Find("SunHaven", "Bakery") builds
        // "SunHaven|Bakery" and returns the WheatFieldRevamp entry. Find("sunhaven", "Bakery")
        // returns null because the comparison is ordinal.
        return Places.TryGetValue((region ?? "") + "|" + (key ?? ""), out MapTravelPlace place) ? place : null;
    }

    /// <summary>
    /// Snapshot of every entry. Each call allocates a new array sized to the current count. Callers
    /// may reorder or overwrite that array without touching the catalog, but the elements are the
    /// same MapTravelPlace references the dictionary holds.
    /// </summary>
    internal static MapTravelPlace[] All {
        get {
            // The count is read immediately before the copy. Since nothing writes to the
            // dictionary after initialization, the array is always filled exactly.
            var result = new MapTravelPlace[Places.Count];
            // Order follows the dictionary's value enumeration. Callers that need a particular
            // order, such as by region or key, have to sort the result themselves.
            Places.Values.CopyTo(result, 0);
            return result;
        }
    }

    /// <summary>
    /// Builds the complete table. Every entry has Region, Key, Scene, X and Y. Entries with
    /// Projected = true also carry TargetX/TargetY and MinX/MaxX/MinY/MaxY. A few carry
    /// RepairProgress or RequiredProgress strings. Adding, renaming or removing a destination means
    /// editing a line here. The Region and Key pair must stay unique, or Add throws.
    /// </summary>
    private static Dictionary<string, MapTravelPlace> Create() {
        // Ordinal comparison makes keys case- and punctuation-sensitive. "Nelvari" and "NelVari6"
        // are not interchangeable, and keys with a trailing period or an embedded comma, shown
        // further down, must be passed to Find exactly as written.
        var result = new Dictionary<string, MapTravelPlace>(StringComparer.Ordinal);
        // Plain entry: only scene and X/Y are set, so Projected keeps its default and the target
        // and bounds fields stay unset.
        Add(result, new() { Region = "SunHaven", Key = "AnnesHouse", Scene = "RightOfTownCenter1", X = 156.2426f, Y = 191.8524f });
        Add(result, new() { Region = "SunHaven", Key = "Bakery", Scene = "WheatFieldRevamp", X = 192.9344f, Y = 270.2861f });
        // Projected entry. Its target lies inside its own bounds: 229 ≤ 253.97585 ≤ 317 on X and
        // 190.91881 ≤ 251.43796 ≤ 340.82544 on Y. The other projected Town10 entries
        // (RomanceStall, SunHavenMarket) use the identical bounds, so within one scene the bounds
        // are shared and only the target differs. The X/Y here equal GeneralStore's below.
        Add(result, new() { Region = "SunHaven", Key = "BulletinBoard", Scene = "Town10", X = 252.125f, Y = 249.7265f, Projected = true, TargetX = 253.97585f, TargetY = 251.43796f, MinX = 229f, MaxX = 317f, MinY = 190.91881f, MaxY = 340.82544f });
        // One of three SunHaven entries with a RepairProgress value, the others being
        // ClothingStore and Salon. How that string is checked is not decided in this class; it is
        // stored as given.
        Add(result, new() { Region = "SunHaven", Key = "Cafe", RepairProgress = "RestoredCafe", Scene = "NorthTownCenter", X = 156.8449f, Y = 145.0192f });
        Add(result, new() { Region = "SunHaven", Key = "CatherinesHouse", Scene = "Town10", X = 239.3217f, Y = 203.4055f });
        Add(result, new() { Region = "SunHaven", Key = "ClaudesHouse", Scene = "WheatFieldRevamp", X = 229.2123f, Y = 339.3969f });
        Add(result, new() { Region = "SunHaven", Key = "ClothingStore", RepairProgress = "RestoredClothingStore", Scene = "Town10", X = 248.6148f, Y = 304.3451f });
        Add(result, new() { Region = "SunHaven", Key = "FarmingStore", Scene = "Town10", X = 261.125f, Y = 249.7265f });
        // Same X/Y as the BulletinBoard entry above but not projected. Distinct keys may share
        // coordinates, and the Projected target is what tells such entries apart.
        Add(result, new() { Region = "SunHaven", Key = "GeneralStore", Scene = "Town10", X = 252.125f, Y = 249.7265f });
        Add(result, new() { Region = "SunHaven", Key = "Hospital", Scene = "Town10", X = 244.9425f, Y = 264.1923f });
        Add(result, new() { Region = "SunHaven", Key = "HardwareStore", Scene = "NorthTownCenter", X = 133.75f, Y = 142.482f });
        Add(result, new() { Region = "SunHaven", Key = "JunsHouse", Scene = "WheatFieldRevamp", X = 191.25f, Y = 311.6019f });
        Add(result, new() { Region = "SunHaven", Key = "KaisHome", Scene = "BeachHuntingGround2", X = 72.58334f, Y = 196.6935f });
        Add(result, new() { Region = "SunHaven", Key = "KittysHouse", Scene = "WheatFieldRevamp", X = 222.66667f, Y = 257.5671f });
        Add(result, new() { Region = "SunHaven", Key = "Library", Scene = "Town10", X = 296.7218f, Y = 267.8702f });
        Add(result, new() { Region = "SunHaven", Key = "LuciasHouse", Scene = "WheatFieldRevamp", X = 241.981f, Y = 274.1252f });
        Add(result, new() { Region = "SunHaven", Key = "LynnsHouse", Scene = "Town10", X = 263.0536f, Y = 232.8184f });
        Add(result, new() { Region = "SunHaven", Key = "MiyeonsHouse", Scene = "MiyeonExterior", X = 192.7083f, Y = 145.7818f });
        Add(result, new() { Region = "SunHaven", Key = "Museum", Scene = "Town10", X = 295.5f, Y = 297.0438f });
        Add(result, new() { Region = "SunHaven", Key = "PetStore", Scene = "NorthTownCenter", X = 151.0705f, Y = 123.6292f });
        Add(result, new() { Region = "SunHaven", Key = "PetersFishingStore", Scene = "BeachRevamp", X = 115.8132f, Y = 50.69366f });
        Add(result, new() { Region = "SunHaven", Key = "PodsHome", Scene = "Town10", X = 248.875f, Y = 224.3885f });
        Add(result, new() { Region = "SunHaven", Key = "RecordStore", Scene = "NorthTownCenter", X = 137.6886f, Y = 123.3346f });
        Add(result, new() { Region = "SunHaven", Key = "RomanceStall", Scene = "Town10", X = 299.5f, Y = 311.127f, Projected = true, TargetX = 290.40488f, TargetY = 319.85208f, MinX = 229f, MaxX = 317f, MinY = 190.91881f, MaxY = 340.82544f });
        Add(result, new() { Region = "SunHaven", Key = "Salon", RepairProgress = "RestoredSalon", Scene = "Town10", X = 238.6157f, Y = 303.75f });
        Add(result, new() { Region = "SunHaven", Key = "Sewer", Scene = "Alley", X = 84.33334f, Y = 88.09372f });
        Add(result, new() { Region = "SunHaven", Key = "ShangsBoat", Scene = "BeachRevamp", X = 149.3333f, Y = 15.9099f });
        // Quarry entries share one bounds box (73–119 on X, 89.09546–124.4508 on Y), also used by
        // SunHavenMines below. Target 85.02488/114.64948 falls inside it.
        Add(result, new() { Region = "SunHaven", Key = "SolonsSmithery", Scene = "Quarry", X = 85.5f, Y = 111.0747f, Projected = true, TargetX = 85.02488f, TargetY = 114.64948f, MinX = 73f, MaxX = 119f, MinY = 89.09546f, MaxY = 124.4508f });
        Add(result, new() { Region = "SunHaven", Key = "SunHavenBarracks", Scene = "Town10NorthEntrance", X = 94.47133f, Y = 117.3565f });
        Add(result, new() { Region = "SunHaven", Key = "SunHavenMarket", Scene = "Town10", X = 232.5728f, Y = 318.7908f, Projected = true, TargetX = 240.34433f, TargetY = 324.71567f, MinX = 229f, MaxX = 317f, MinY = 190.91881f, MaxY = 340.82544f });
        Add(result, new() { Region = "SunHaven", Key = "SunHavenMines", Scene = "Quarry", X = 112.0833f, Y = 102.2359f, Projected = true, TargetX = 101.43364f, TargetY = 105.99156f, MinX = 73f, MaxX = 119f, MinY = 89.09546f, MaxY = 124.4508f });
        Add(result, new() { Region = "SunHaven", Key = "Tavern", Scene = "RightOfTownCenter1", X = 171.3099f, Y = 188.3116f });
        // The key "YourFarm" also appears under Nelvari. The region prefix keeps them apart as
        // "SunHaven|YourFarm" and "Nelvari|YourFarm". Here X = 375 sits just under MaxX = 377,
        // while the target 343.6421 lies further inside the box.
        Add(result, new() { Region = "SunHaven", Key = "YourFarm", Scene = "2playerfarm", X = 375f, Y = 123.97939f, Projected = true, TargetX = 343.6421f, TargetY = 133.51817f, MinX = 286f, MaxX = 377f, MinY = 43.840614f, MaxY = 172.53406f });
        // The key contains a comma and is stored verbatim. A lookup has to include ",Map" to find
        // it.
        Add(result, new() { Region = "SunHaven", Key = "TopisHome,Map", Scene = "Town10", X = 236.125f, Y = 232.756f });
        Add(result, new() { Region = "SunHaven", Key = "TownHall", Scene = "Town10", X = 267.5417f, Y = 322.3458f });
        Add(result, new() { Region = "SunHaven", Key = "VivisHome", Scene = "RightOutskirts", X = 143.7917f, Y = 102.0591f });
        Add(result, new() { Region = "SunHaven", Key = "WornhardtsHouse", Scene = "BeachTransition", X = 146.4273f, Y = 106.5408f });
        // Second "BulletinBoard" key in the table, allowed because it is under a different region.
        // It shares X/Y (330.944, 151.3711) with CrossbowStore below, which is not projected.
        Add(result, new() { Region = "Nelvari", Key = "BulletinBoard", Scene = "NelVari6", X = 330.944f, Y = 151.3711f, Projected = true, TargetX = 321.1536f, TargetY = 144.75055f, MinX = 284f, MaxX = 354f, MinY = 84.852806f, MaxY = 216.37468f });
        Add(result, new() { Region = "Nelvari", Key = "CapeStore", Scene = "NelVari6", X = 345.0384f, Y = 178.0678f });
        Add(result, new() { Region = "Nelvari", Key = "ClothingStore", Scene = "NelVari6", X = 342.2399f, Y = 156.7778f });
        Add(result, new() { Region = "Nelvari", Key = "CrossbowStore", Scene = "NelVari6", X = 330.944f, Y = 151.3711f });
        Add(result, new() { Region = "Nelvari", Key = "ElvenMerchants", Scene = "NelVari6", X = 318.8f, Y = 88f, Projected = true, TargetX = 300.33603f, TargetY = 107.262f, MinX = 284f, MaxX = 354f, MinY = 84.852806f, MaxY = 216.37468f });
        // Nelvari's farm uses a different scene from the SunHaven farm and has no projected
        // target.
        Add(result, new() { Region = "Nelvari", Key = "YourFarm", Scene = "NelvariFarm", X = 93.80534f, Y = 98.94321f });
        // FarmAnimalStore and MountStore share X/Y 307/176.1285 and the NelVari6 bounds. Only
        // their targets differ: 298.69382 vs 310.52747 on X.
        Add(result, new() { Region = "Nelvari", Key = "FarmAnimalStore", Scene = "NelVari6", X = 307f, Y = 176.1285f, Projected = true, TargetX = 298.69382f, TargetY = 173.45271f, MinX = 284f, MaxX = 354f, MinY = 84.852806f, MaxY = 216.37468f });
        Add(result, new() { Region = "Nelvari", Key = "GeneralStore", Scene = "NelVari6", X = 304.375f, Y = 151.2631f });
        // NivaraTransition has its own bounds box: 78–122 on X, 203.64674–255.97264 on Y.
        Add(result, new() { Region = "Nelvari", Key = "GrandTree", Scene = "NivaraTransition", X = 108.5f, Y = 235.2898f, Projected = true, TargetX = 116.407974f, TargetY = 218.24075f, MinX = 78f, MaxX = 122f, MinY = 203.64674f, MaxY = 255.97264f });
        Add(result, new() { Region = "Nelvari", Key = "IrissHouse", Scene = "GrandTreeEntrance1", X = 273.1667f, Y = 220.1459f });
        Add(result, new() { Region = "Nelvari", Key = "LuciusHouse", Scene = "LuciusExterior", X = 198f, Y = 116.0834f });
        Add(result, new() { Region = "Nelvari", Key = "WesleysHouse", Scene = "GrandTreeEntrance1", X = 270.7083f, Y = 242.4787f });
        Add(result, new() { Region = "Nelvari", Key = "NelVariMines", Scene = "NelvariMinesEntrance", X = 148.9202f, Y = 149.353f });
        Add(result, new() { Region = "Nelvari", Key = "MountStore", Scene = "NelVari6", X = 307f, Y = 176.1285f, Projected = true, TargetX = 310.52747f, TargetY = 173.7456f, MinX = 284f, MaxX = 354f, MinY = 84.852806f, MaxY = 216.37468f });
        // The key includes a dotted prefix and must be looked up as "NPCName.Nivara". Its target Y
        // of 287.11194 is near the top of its bounds, below MaxY = 294.1564.
        Add(result, new() { Region = "Nelvari", Key = "NPCName.Nivara", Scene = "Nivara", X = 99f, Y = 244.4f, Projected = true, TargetX = 99.28329f, TargetY = 287.11194f, MinX = 69f, MaxX = 130f, MinY = 240.41629f, MaxY = 294.1564f });
        Add(result, new() { Region = "Nelvari", Key = "PetStore", Scene = "NelVari6", X = 337.8608f, Y = 194.0853f });
        Add(result, new() { Region = "Nelvari", Key = "VaansHouse", Scene = "GrandTreeEntrance1", X = 314.4297f, Y = 236.399f });
        // Most WithergateCarnival6 entries from here on share one X/Y (210.2935, 126.0571) and one
        // bounds box (179–253, 98.99495–240.4163). Each has its own target, so the target is what
        // separates them. ArcadeTent, on the next line, is the non-projected one at the same X/Y.
        Add(result, new() { Region = "Withergate", Key = "AmorphasPotions", Scene = "WithergateCarnival6", X = 210.2935f, Y = 126.0571f, Projected = true, TargetX = 232.90485f, TargetY = 139.06725f, MinX = 179f, MaxX = 253f, MinY = 98.99495f, MaxY = 240.4163f });
        Add(result, new() { Region = "Withergate", Key = "ArcadeTent", Scene = "WithergateCarnival6", X = 210.2935f, Y = 126.0571f });
        Add(result, new() { Region = "Withergate", Key = "BulletinBoard", Scene = "WithergateMidtown", X = 94.875f, Y = 206.7698f, Projected = true, TargetX = 89.91532f, TargetY = 201.96652f, MinX = 55f, MaxX = 123f, MinY = 149.90663f, MaxY = 210.71782f });
        Add(result, new() { Region = "Withergate", Key = "ChestersChance", Scene = "WithergateCarnival6", X = 210.2935f, Y = 126.0571f, Projected = true, TargetX = 195.52515f, TargetY = 171.03955f, MinX = 179f, MaxX = 253f, MinY = 98.99495f, MaxY = 240.4163f });
        Add(result, new() { Region = "Withergate", Key = "ChristinesSeedStall", Scene = "WithergateDowntown", X = 161.875f, Y = 99.17173f, Projected = true, TargetX = 156.65437f, TargetY = 83.97367f, MinX = 119f, MaxX = 173f, MinY = 32.52691f, MaxY = 118.79394f });
        Add(result, new() { Region = "Withergate", Key = "DonovansSewer", Scene = "WithergateSideEntrance1", X = 280.5417f, Y = 138.6519f });
        Add(result, new() { Region = "Withergate", Key = "DugansDeadeye", Scene = "WithergateCarnival6", X = 210.2935f, Y = 126.0571f, Projected = true, TargetX = 211.71321f, TargetY = 167.42978f, MinX = 179f, MaxX = 253f, MinY = 98.99495f, MaxY = 240.4163f });
        // One of only two entries with RequiredProgress, both in the DynusAltar scene and both
        // holding the same value. The value is only stored here; any gating on it happens outside
        // this class.
        Add(result, new() { Region = "Withergate", Key = "DynussLair", Scene = "DynusAltar", X = 198.9f, Y = 126f, RequiredProgress = "TheKingsFavorCutscene12" });
        // ExitStairs and FerrisWheel share a second carnival X/Y (251.0396, 215.0114) but keep the
        // same carnival bounds as the other carnival stalls.
        Add(result, new() { Region = "Withergate", Key = "ExitStairs", Scene = "WithergateCarnival6", X = 251.0396f, Y = 215.0114f, Projected = true, TargetX = 239.08574f, TargetY = 210.74709f, MinX = 179f, MaxX = 253f, MinY = 98.99495f, MaxY = 240.4163f });
        Add(result, new() { Region = "Withergate", Key = "FerrisWheel", Scene = "WithergateCarnival6", X = 251.0396f, Y = 215.0114f, Projected = true, TargetX = 205.23799f, TargetY = 209.71573f, MinX = 179f, MaxX = 253f, MinY = 98.99495f, MaxY = 240.4163f });
        Add(result, new() { Region = "Withergate", Key = "FortuneTeller", Scene = "WithergateCarnival6", X = 210.2935f, Y = 126.0571f, Projected = true, TargetX = 207.00395f, TargetY = 157.11613f, MinX = 179f, MaxX = 253f, MinY = 98.99495f, MaxY = 240.4163f });
        Add(result, new() { Region = "Withergate", Key = "FriedFoodStall", Scene = "WithergateCarnival6", X = 210.2935f, Y = 126.0571f, Projected = true, TargetX = 189.04993f, TargetY = 131.33202f, MinX = 179f, MaxX = 253f, MinY = 98.99495f, MaxY = 240.4163f });
        Add(result, new() { Region = "Withergate", Key = "JellybeanJamboree", Scene = "WithergateCarnival6", X = 210.2935f, Y = 126.0571f, Projected = true, TargetX = 228.48993f, TargetY = 167.42978f, MinX = 179f, MaxX = 253f, MinY = 98.99495f, MaxY = 240.4163f });
        Add(result, new() { Region = "Withergate", Key = "MemoryMatch", Scene = "WithergateCarnival6", X = 210.2935f, Y = 126.0571f, Projected = true, TargetX = 202.88336f, TargetY = 164.85136f, MinX = 179f, MaxX = 253f, MinY = 98.99495f, MaxY = 240.4163f });
        Add(result, new() { Region = "Withergate", Key = "PumpkinPatch", Scene = "WithergateCarnival6", X = 210.2935f, Y = 126.0571f, Projected = true, TargetX = 219.36575f, TargetY = 156.60045f, MinX = 179f, MaxX = 253f, MinY = 98.99495f, MaxY = 240.4163f });
        Add(result, new() { Region = "Withergate", Key = "Sewers", Scene = "WithergateOutskirts", X = 126.375f, Y = 93.39702f });
        Add(result, new() { Region = "Withergate", Key = "SweetsStall", Scene = "WithergateCarnival6", X = 210.2935f, Y = 126.0571f, Projected = true, TargetX = 199.94008f, TargetY = 132.36337f, MinX = 179f, MaxX = 253f, MinY = 98.99495f, MaxY = 240.4163f });
        Add(result, new() { Region = "Withergate", Key = "Switcheroo", Scene = "WithergateCarnival6", X = 210.2935f, Y = 126.0571f, Projected = true, TargetX = 186.98962f, TargetY = 164.33568f, MinX = 179f, MaxX = 253f, MinY = 98.99495f, MaxY = 240.4163f });
        Add(result, new() { Region = "Withergate", Key = "TestOfStrength", Scene = "WithergateCarnival6", X = 210.2935f, Y = 126.0571f, Projected = true, TargetX = 195.81947f, TargetY = 157.11613f, MinX = 179f, MaxX = 253f, MinY = 98.99495f, MaxY = 240.4163f });
        // Same scene and RequiredProgress value as DynussLair, with a different Y (90.7 vs 126).
        Add(result, new() { Region = "Withergate", Key = "WithergateAltarRoom", Scene = "DynusAltar", X = 199f, Y = 90.7f, RequiredProgress = "TheKingsFavorCutscene12" });
        Add(result, new() { Region = "Withergate", Key = "WithergateApartments", Scene = "WithergateMidtown", X = 83.29167f, Y = 177.0124f });
        Add(result, new() { Region = "Withergate", Key = "WithergateCastle", Scene = "Withergatecastleentrance", X = 133.7f, Y = 237.17f });
        Add(result, new() { Region = "Withergate", Key = "WithergateGeneralStore", Scene = "WithergateDowntown", X = 140.2083f, Y = 86.14918f });
        Add(result, new() { Region = "Withergate", Key = "WithergateHatShop", Scene = "WithergateDowntown", X = 148.4167f, Y = 99.64313f });
        Add(result, new() { Region = "Withergate", Key = "WithergateMines", Scene = "WithergateMidtown", X = 109.2083f, Y = 170.4717f });
        // The key ends with a period, as does WithergateSeamstress. on the next line. Find must be
        // called with that period included.
        Add(result, new() { Region = "Withergate", Key = "WithergatePetShop.", Scene = "WithergateDowntown", X = 161.875f, Y = 99.17173f });
        Add(result, new() { Region = "Withergate", Key = "WithergateSeamstress.", Scene = "WithergateDowntown", X = 131.9759f, Y = 106.6093f });
        // BrinestoneDeeps entries. The projected UnderwaterCity entries share bounds 207–299 on X
        // and 302.6417–461.0336 on Y.
        Add(result, new() { Region = "BrinestoneDeeps", Key = "AbandonedFactory", Scene = "UnderwaterFactoryExterior", X = 415.9167f, Y = 146.489f });
        Add(result, new() { Region = "BrinestoneDeeps", Key = "BrinestoneArmorStore", Scene = "UnderwaterCity", X = 272.125f, Y = 364.985f });
        Add(result, new() { Region = "BrinestoneDeeps", Key = "PetStore", Scene = "UnderwaterCity", X = 289.875f, Y = 359.7995f, Projected = true, TargetX = 285.1007f, TargetY = 375.24408f, MinX = 207f, MaxX = 299f, MinY = 302.6417f, MaxY = 461.0336f });
        Add(result, new() { Region = "BrinestoneDeeps", Key = "Tavern", Scene = "UnderwaterCity", X = 227.9167f, Y = 416.427f, Projected = true, TargetX = 226.06767f, TargetY = 443.22678f, MinX = 207f, MaxX = 299f, MinY = 302.6417f, MaxY = 461.0336f });
        Add(result, new() { Region = "BrinestoneDeeps", Key = "GeneralStore", Scene = "UnderwaterCity", X = 226.5f, Y = 367.6366f });
        Add(result, new() { Region = "BrinestoneDeeps", Key = "BrinestoneMansion", Scene = "UnderwaterPalaceExterior", X = 263.9583f, Y = 502.7529f, Projected = true, TargetX = 257.77045f, TargetY = 508.41348f, MinX = 229f, MaxX = 292f, MinY = 452.54834f, MaxY = 538.81537f });
        Add(result, new() { Region = "BrinestoneDeeps", Key = "BulletinBoard", Scene = "UnderwaterCity", X = 237.75f, Y = 366.6938f, Projected = true, TargetX = 246.8473f, TargetY = 383.18115f, MinX = 207f, MaxX = 299f, MinY = 302.6417f, MaxY = 461.0336f });
        Add(result, new() { Region = "BrinestoneDeeps", Key = "KarishsHideout", Scene = "KarishHideoutExterior", X = 109.4583f, Y = 315.4286f });
        Add(result, new() { Region = "BrinestoneDeeps", Key = "KarishsHouse", Scene = "KarishExterior", X = 199.4167f, Y = 184.2602f });
        Add(result, new() { Region = "BrinestoneDeeps", Key = "OutskirtsWhirlpool", Scene = "UnderwaterWhirlpool", X = 275.6805f, Y = 230.6749f, Projected = true, TargetX = 275.8634f, TargetY = 232.71442f, MinX = 260f, MaxX = 356f, MinY = 202.23253f, MaxY = 263.0437f });
        // Shares X/Y with BulletinBoard and BrinestoneStaffStore. Only the projected target
        // (245.66664, 348.67215) distinguishes it from the bulletin board.
        Add(result, new() { Region = "BrinestoneDeeps", Key = "BrinestonePotionStall", Scene = "UnderwaterCity", X = 237.75f, Y = 366.6938f, Projected = true, TargetX = 245.66664f, TargetY = 348.67215f, MinX = 207f, MaxX = 299f, MinY = 302.6417f, MaxY = 461.0336f });
        Add(result, new() { Region = "BrinestoneDeeps", Key = "BrinestoneSavoryFoodStall", Scene = "UnderwaterCity", X = 272.125f, Y = 364.985f, Projected = true, TargetX = 269.75214f, TargetY = 349.01724f, MinX = 207f, MaxX = 299f, MinY = 302.6417f, MaxY = 461.0336f });
        Add(result, new() { Region = "BrinestoneDeeps", Key = "BrinestoneStaffStore", Scene = "UnderwaterCity", X = 237.75f, Y = 366.6938f });
        Add(result, new() { Region = "BrinestoneDeeps", Key = "BrinestoneSweetFoodStall", Scene = "UnderwaterCity", X = 272.125f, Y = 364.985f, Projected = true, TargetX = 262.1959f, TargetY = 347.982f, MinX = 207f, MaxX = 299f, MinY = 302.6417f, MaxY = 461.0336f });
        Add(result, new() { Region = "BrinestoneDeeps", Key = "ZariasHouse", Scene = "UnderwaterGrottoEntrance", X = 343.625f, Y = 391.7372f });
        // GreatCity entries. Each GC scene that has projected entries uses a single bounds box,
        // for example 452.5–554.5 by 422.84985–524.6732 for GCMainDistrict.
        Add(result, new() { Region = "GreatCity", Key = "TheCurioBazaar", Scene = "GCMainDistrictNorth", X = 511.0417f, Y = 685.7168f });
        Add(result, new() { Region = "GreatCity", Key = "TheFinestThreads", Scene = "GCMainDistrictNorth", X = 467.375f, Y = 683.4187f });
        Add(result, new() { Region = "GreatCity", Key = "TheGreatBoutique", Scene = "GCMainDistrictNorth", X = 532.1667f, Y = 692.9057f });
        Add(result, new() { Region = "GreatCity", Key = "EndlessCuriosities", Scene = "GCMainDistrict", X = 491.2917f, Y = 432.219f, Projected = true, TargetX = 503.59015f, TargetY = 424.52625f, MinX = 452.5f, MaxX = 554.5f, MinY = 422.84985f, MaxY = 524.6732f });
        Add(result, new() { Region = "GreatCity", Key = "TheGreatPotionShop", Scene = "GCMainDistrictNorth", X = 576.875f, Y = 695.2038f });
        Add(result, new() { Region = "GreatCity", Key = "TheGreatSmithery", Scene = "GCMageDistrict", X = 759.9167f, Y = 787.717f });
        Add(result, new() { Region = "GreatCity", Key = "HotBuns", Scene = "GCMainDistrict", X = 459.5833f, Y = 462.33f, Projected = true, TargetX = 474.8812f, TargetY = 457.1453f, MinX = 452.5f, MaxX = 554.5f, MinY = 422.84985f, MaxY = 524.6732f });
        // Same X/Y as TheGreatPotionShop and ChipsChips. DapperDogs and ChipsChips are told apart
        // by target X: 567.1362 vs 557.8317.
        Add(result, new() { Region = "GreatCity", Key = "DapperDogs", Scene = "GCMainDistrictNorth", X = 576.875f, Y = 695.2038f, Projected = true, TargetX = 567.1362f, TargetY = 697.3033f, MinX = 442.5f, MaxX = 596.5f, MinY = 661.8519f, MaxY = 721.2489f });
        Add(result, new() { Region = "GreatCity", Key = "GildedDogs", Scene = "GCMainDistrictApartmentExterior", X = 467.5417f, Y = 258.3886f, Projected = true, TargetX = 446.43512f, TargetY = 260.623f, MinX = 369f, MaxX = 522f, MinY = 223.44572f, MaxY = 313.95538f });
        Add(result, new() { Region = "GreatCity", Key = "TeacupCafe", Scene = "GCDockDistrict", X = 811.7969f, Y = 215.5979f, Projected = true, TargetX = 796.6181f, TargetY = 230.55325f, MinX = 686.5f, MaxX = 851.5f, MinY = 134.35028f, MaxY = 264.45795f });
        Add(result, new() { Region = "GreatCity", Key = "TheGreatPetStore", Scene = "GCMainDistrictEasternMarket", X = 631f, Y = 460.7979f, Projected = true, TargetX = 650.15906f, TargetY = 472.11172f, MinX = 626f, MaxX = 750f, MinY = 420.0214f, MaxY = 504.8742f });
        Add(result, new() { Region = "GreatCity", Key = "TheGreatBestiary", Scene = "GCMageDistrict", X = 759.9167f, Y = 787.717f, Projected = true, TargetX = 761.6667f, TargetY = 827.36224f, MinX = 667f, MaxX = 807f, MinY = 637.8103f, MaxY = 852.77075f });
        Add(result, new() { Region = "GreatCity", Key = "PlazaCoffee", Scene = "GCMainDistrict", X = 514.8334f, Y = 502.2815f });
        Add(result, new() { Region = "GreatCity", Key = "ElyssiasApartment", Scene = "GCMageDistrict", X = 734.375f, Y = 784.0636f, Projected = true, TargetX = 733.5717f, TargetY = 800.47577f, MinX = 667f, MaxX = 807f, MinY = 637.8103f, MaxY = 852.77075f });
        Add(result, new() { Region = "GreatCity", Key = "TheGreatBookery", Scene = "GCMainDistrictEasternMarket", X = 696.6667f, Y = 473.9973f });
        Add(result, new() { Region = "GreatCity", Key = "BlazingBurger", Scene = "GCMainDistrictApartmentExterior", X = 432.4583f, Y = 294.3921f, Projected = true, TargetX = 444.44247f, TargetY = 303.22055f, MinX = 369f, MaxX = 522f, MinY = 223.44572f, MaxY = 313.95538f });
        Add(result, new() { Region = "GreatCity", Key = "HatTasticHeadwear", Scene = "GCMainDistrict", X = 459.5833f, Y = 462.33f, Projected = true, TargetX = 468.5258f, TargetY = 473.74603f, MinX = 452.5f, MaxX = 554.5f, MinY = 422.84985f, MaxY = 524.6732f });
        Add(result, new() { Region = "GreatCity", Key = "ConesAndCream", Scene = "GCMageDistrict", X = 734.375f, Y = 784.0636f, Projected = true, TargetX = 704.8234f, TargetY = 812.66846f, MinX = 667f, MaxX = 807f, MinY = 637.8103f, MaxY = 852.77075f });
        Add(result, new() { Region = "GreatCity", Key = "SwirlsAndTwirls", Scene = "GCMainDistrictEasternMarket", X = 631f, Y = 460.7979f, Projected = true, TargetX = 637.0617f, TargetY = 472.7318f, MinX = 626f, MaxX = 750f, MinY = 420.0214f, MaxY = 504.8742f });
        Add(result, new() { Region = "GreatCity", Key = "ChipsChips", Scene = "GCMainDistrictNorth", X = 576.875f, Y = 695.2038f, Projected = true, TargetX = 557.8317f, TargetY = 697.5857f, MinX = 442.5f, MaxX = 596.5f, MinY = 661.8519f, MaxY = 721.2489f });
        Add(result, new() { Region = "GreatCity", Key = "ManaMadeCreamery", Scene = "GCMainDistrictApartmentExterior", X = 415.9167f, Y = 303.231f, Projected = true, TargetX = 407.91086f, TargetY = 261.24033f, MinX = 369f, MaxX = 522f, MinY = 223.44572f, MaxY = 313.95538f });
        Add(result, new() { Region = "GreatCity", Key = "BulletinBoard", Scene = "GCMainDistrictApartmentExterior", X = 467.5417f, Y = 258.3886f, Projected = true, TargetX = 479.4243f, TargetY = 274.82217f, MinX = 369f, MaxX = 522f, MinY = 223.44572f, MaxY = 313.95538f });
        Add(result, new() { Region = "GreatCity", Key = "GildedRestInn", Scene = "GCMainDistrictApartmentExterior", X = 467.5417f, Y = 258.3886f, Projected = true, TargetX = 468.5755f, TargetY = 283.77383f, MinX = 369f, MaxX = 522f, MinY = 223.44572f, MaxY = 313.95538f });
        Add(result, new() { Region = "GreatCity", Key = "Teleporter", Scene = "GCTrainInteriorEntrance", X = 427.1667f, Y = 452.4305f });
        // AbandonedOffice and ThoriansOffice have identical scene and X/Y and neither is
        // projected. Only their keys distinguish them.
        Add(result, new() { Region = "GreatCity", Key = "AbandonedOffice", Scene = "GCDockDistrict", X = 731.9167f, Y = 232.2256f });
        Add(result, new() { Region = "GreatCity", Key = "ThoriansOffice", Scene = "GCDockDistrict", X = 731.9167f, Y = 232.2256f });
        // Returned dictionary becomes Places. Nothing else holds a reference to it.
        return result;
    }

    /// <summary>
    /// Composes the key with the same "Region|Key" format Find uses. Changing the separator or
    /// order here without changing Find would make every lookup miss.
    /// </summary>
    private static void Add(Dictionary<string, MapTravelPlace> places, MapTravelPlace place) {
        // Dictionary.Add throws ArgumentException on a repeated key. Because this runs inside the
        // static initializer, a duplicated Region and Key pair stops the whole class from loading
        // instead of silently replacing the earlier entry.
        places.Add(place.Region + "|" + place.Key, place);
    }
}
