using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace MelveLin;

/// <summary>
/// Recognises scenery (ground and map layers, water, plants, cliffs, rocks, decals and light
/// rays) by name. Each result, a name or null, is cached under the raw name until
/// InvalidateCache.
/// </summary>
internal static class EnvironmentNames
{
    /// <summary>
    /// The words of the scenery groups in the settings menu. Compounds such as "Waterfall" and
    /// "Lightrays" count, and trailing digits are allowed, as in "Grass2".
    /// </summary>
    private const string Words = @"\b(?:ground|terrain|dirt|sand|map\s*layers?|water(?:falls?)?|rivers?|ponds?|lakes?|grass(?:es)?|foliage|bush(?:es)?|shrubs?|[a-z]*trees?|cliffs?|quarry|rocks?|boulders?|decals?|light\s*rays?|god\s*rays?)\d*\b";

    private static readonly Dictionary<string, string> Names = new Dictionary<string, string>();

    internal static void InvalidateCache()
    {
        Names.Clear();
    }

    /// <summary>
    /// The cleaned name when it names scenery, otherwise null. "PineTreeWIP" gives "Pine Tree".
    /// </summary>
    internal static string FromName(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        if (Names.TryGetValue(raw, out string cached))
            return cached;
        string name = SceneNames.Clean(raw);
        if (name != null && !NamePatterns.IsMatch(name, Words, RegexOptions.IgnoreCase))
            name = null;
        Names[raw] = name;
        return name;
    }

    /// <summary>
    /// Checks the object name, the sprite name, the fallback name and then the parent's name. A
    /// tilemap layer that none of them names is shown as "Ground".
    /// </summary>
    internal static string FromVisual(Transform transform, string spriteName, string fallback)
    {
        if (transform == null)
            return FromName(spriteName) ?? FromName(fallback);
        return FromName(transform.name) ?? FromName(spriteName) ?? FromName(fallback) ??
            (transform.parent == null ? null : FromName(transform.parent.name)) ??
            (transform.GetComponent<TilemapRenderer>() != null ? "Ground" : null);
    }
}
