using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using Wish;

namespace MelveLin;

/// <summary>
/// Display names for scene objects that have no item behind them: renderers, portals and other
/// name sources found by the scene walk.
/// </summary>
internal static class SceneNames
{
    /// <summary>
    /// Unity's default and technical object names say nothing about what is shown.
    /// </summary>
    private const string Technical = @"^(?:object|game\s*object|new\s+game\s+object|square|circle|sprite|quad|cube|plane|tilemap|grid|collider|shadow|mask|canvas)$";

    /// <summary>
    /// Returns null for a blank raw name and for one that is only a number or a technical name.
    /// Otherwise the name is formatted, and a known object gets its fixed name from
    /// WorldNames.Clean, whose patterns are lower case ("Building2_3" gives "Town House"). A copy
    /// number such as " (2)" and a trailing "Exterior" are dropped, so "AnneExterior (1)" gives
    /// "Anne".
    /// </summary>
    internal static string Clean(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        string name = NameFallback.Format(raw), lower = name.ToLowerInvariant(), known = WorldNames.Clean(lower);
        if (known != lower)
            name = known;
        name = NamePatterns.Replace(name, @"(?:\s*\(\d+\))+$", "").Trim();
        name = NamePatterns.Replace(name, @"(?<=\S)\s+Exterior$", "", RegexOptions.IgnoreCase);
        if (name.Length == 0 || !NamePatterns.IsMatch(name, @"[^\W\d_]") || NamePatterns.IsMatch(name, Technical, RegexOptions.IgnoreCase))
            return null;
        return name;
    }

    /// <summary>
    /// The renderer's own object name, then its sprite name, then its parent's name; null when
    /// none of them is usable.
    /// </summary>
    internal static string Fallback(Transform transform, string spriteName)
    {
        if (transform == null)
            return Clean(spriteName);
        return Clean(transform.name) ?? Clean(spriteName) ??
            (transform.parent == null ? null : Clean(transform.parent.name));
    }

    /// <summary>
    /// A portal is named after its destination, read from its interaction text ("Enter General
    /// Store" gives "General Store"); null when it has none, so callers can fall back to the
    /// object name. A decoration gives its decoration name, any other source its object name.
    /// </summary>
    internal static string FromSource(Component source)
    {
        if (source == null)
            return null;
        ScenePortalSpot portal = source as ScenePortalSpot;
        if (portal != null)
            return Destination(portal);
        Decoration decoration = source as Decoration;
        string name = decoration == null ? null : Clean(decoration.decorationName);
        return name ?? Clean(source.gameObject.name);
    }

    private static string Destination(ScenePortalSpot portal)
    {
        InteractionInfo info = portal.InteractionPoint;
        List<string> lines = info == null ? null : info.interactionText;
        if (lines == null)
            return null;
        foreach (string line in lines)
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;
            // Rich-text tags and a leading verb are not part of the place's name.
            string text = NamePatterns.Replace(line, @"<[^<>]*>", "");
            text = NamePatterns.Replace(text.Trim(), @"^(?:enter|go\s+to|travel\s+to|exit\s+to)\s*:?\s+", "", RegexOptions.IgnoreCase);
            return Clean(text) == null ? null : BuildingNames.FromDestination(text);
        }
        return null;
    }
}
