using System.Text.RegularExpressions;

namespace MelveLin;

/// <summary>
/// The scenery groups of the settings menu (Details.SceneryGroups): Others and Environment
/// targets show only when the group their name falls in is switched on. Other categories always
/// pass.
/// </summary>
internal static class SceneryFilters
{
    /// <summary>
    /// Without settings everything passes, as for the other filters in ObjectReader.
    /// </summary>
    internal static bool Allows(SettingsState settings, TooltipCategory category, string objectName)
    {
        if (settings == null)
            return true;
        if (category == TooltipCategory.Others)
            return settings.IncludesSceneGroup(OtherGroup(objectName ?? ""));
        if (category == TooltipCategory.Environment)
            return settings.IncludesSceneGroup(EnvironmentGroup(objectName ?? ""));
        return true;
    }

    private static SceneGroup OtherGroup(string name)
    {
        // WorldNames.Clean names the mine entrance "... Mines".
        if (Has(name, @"mines?(?:\s+entrance)?"))
            return SceneGroup.MineEntrance;
        if (Has(name, @"lamp\s*posts?"))
            return SceneGroup.LampPosts;
        return SceneGroup.Other;
    }

    /// <summary>
    /// The first matching group wins, so "Waterfall Rocks" is Water. Names that fit no group are
    /// ground and map layers.
    /// </summary>
    private static SceneGroup EnvironmentGroup(string name)
    {
        if (Has(name, @"water(?:falls?)?|rivers?|ponds?|lakes?"))
            return SceneGroup.Water;
        if (Has(name, @"light\s*rays?|god\s*rays?"))
            return SceneGroup.Lighting;
        if (Has(name, @"decals?"))
            return SceneGroup.Decals;
        if (Has(name, @"cliffs?"))
            return SceneGroup.Cliffs;
        if (Has(name, @"quarry|rocks?|boulders?|stones?"))
            return SceneGroup.Rocks;
        if (Has(name, @"grass(?:es)?|foliage|bush(?:es)?|shrubs?|[a-z]*trees?|plants?|flowers?"))
            return SceneGroup.Vegetation;
        return SceneGroup.Ground;
    }

    private static bool Has(string name, string words)
    {
        return NamePatterns.IsMatch(name, @"\b(?:" + words + @")\d*\b", RegexOptions.IgnoreCase);
    }
}
