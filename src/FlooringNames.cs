using System.Collections.Generic;
using System.Text.RegularExpressions;
using Wish;

namespace MelveLin;

/// <summary>
/// Name-based guesses for floors. Each result, true or false, is cached under the raw name until
/// InvalidateCache.
/// </summary>
internal static class FlooringNames
{
    private static readonly Dictionary<string, bool> Floors = new Dictionary<string, bool>();

    internal static void InvalidateCache()
    {
        Floors.Clear();
    }

    /// <summary>
    /// Null-safe. A decoration is flooring when its decoration name or object name is.
    /// </summary>
    internal static bool IsDecoration(Decoration decoration)
    {
        return decoration != null && (Matches(decoration.decorationName) || Matches(decoration.gameObject.name));
    }

    internal static bool Matches(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        if (Floors.TryGetValue(raw, out bool cached))
            return cached;
        string name = NameFallback.Format(raw);
        // Compound names such as "Woodfloor" count. Lamps, rugs and anything shown on a stand or
        // as a sample stay furniture, as in InteriorNames.
        cached = !NamePatterns.IsMatch(name, @"\b(?:lamps?|lanterns?|lights?|rugs?|carpets?|mats?|stands?|displays?|samples?|signs?|particles?|colliders?)\d*\b", RegexOptions.IgnoreCase)
            && NamePatterns.IsMatch(name, @"\b(?:floor(?:s|ing|paper)?|[a-z]+floor(?:s|ing)?)\d*\b", RegexOptions.IgnoreCase);
        Floors[raw] = cached;
        return cached;
    }
}
