/*
 * Classifies raw object names as furniture or wall by testing keyword patterns against the
 * formatted name, remembering each answer per raw string until InvalidateCache empties both
 * caches.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MelveLin;

internal static class InteriorNames
{
    private static readonly Dictionary<string, bool> Furniture = new Dictionary<string, bool>();
    private static readonly Dictionary<string, bool> Walls = new Dictionary<string, bool>();

    internal static void InvalidateCache()
    {
        Furniture.Clear();
        Walls.Clear();
    }

    /// <summary>
    /// Blank names return false without being cached. The exclusion list is tested first, so a name
    /// mentioning both a crafting station and a table, such as "crafting table", is not furniture.
    /// </summary>
    internal static bool IsFurniture(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        if (Furniture.TryGetValue(raw, out bool cached))
            return cached;
        string name = NameFallback.Format(raw);
        cached = !NamePatterns.IsMatch(name, @"\b(?:crafting|workbench|furnace|anvil|chests?|carts?|machines?|stands?|displays?|mailbox|loot|breakable|destructible)\d*\b", RegexOptions.IgnoreCase)
            && NamePatterns.IsMatch(name, @"\b(?:furniture|benches|bench|chairs?|tables?|desks?|beds?|couches|couch|sofas?|armchairs?|dressers?|wardrobes?|cabinets?|bookcases?|bookshelves|bookshelf|shelves|shelf|lamps?|lanterns?|rugs?|carpets?|curtains?|clocks?|mirrors?|paintings?|wall\s+art|vases?|planters?|pots?)\d*\b", RegexOptions.IgnoreCase);
        Furniture[raw] = cached;
        return cached;
    }

    /// <summary>
    /// Things that hang on or sit in walls are excluded before the wall test, so a formatted "wall
    /// lamp" is false while "wallpaper" or a compound such as "stonewall2" is true.
    /// </summary>
    internal static bool IsWall(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        if (Walls.TryGetValue(raw, out bool cached))
            return cached;
        string name = NameFallback.Format(raw);
        cached = !NamePatterns.IsMatch(name, @"\b(?:lamps?|lanterns?|lights?|stands?|displays?|samples?|signs?|shelves|shelf|clocks?|art|paintings?|windows?|doors?|particles?|colliders?|canvas)\d*\b", RegexOptions.IgnoreCase)
            && NamePatterns.IsMatch(name, @"\b(?:wall(?:s|paper)?|[a-z]+walls?)\d*\b", RegexOptions.IgnoreCase);
        Walls[raw] = cached;
        return cached;
    }
}
