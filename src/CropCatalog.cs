using System;
using System.Collections.Generic;

namespace MelveLin;

/// <summary>
/// The crop types the settings menu lists under Crops, keyed by seed id. ObjectReader adds every
/// hovered crop and CropCatalogLoader the seeds of the item database.
/// </summary>
internal static class CropCatalog
{
    internal sealed class Entry
    {
        internal string Name;
        internal int SeedId;
    }

    private static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
    private static Entry[] _snapshot = new Entry[0];
    private static bool _changed;

    /// <summary>
    /// Shown under the list when not null: what the loader is doing or why the list is short.
    /// </summary>
    internal static string Status { get; set; }

    /// <summary>
    /// Ids below 1 and blank names are ignored. A known id keeps its name unless replace is set;
    /// a crop seen in the world replaces the name its seed gave.
    /// </summary>
    internal static void Remember(int seedId, string name, bool replace)
    {
        if (seedId <= 0 || string.IsNullOrWhiteSpace(name))
            return;
        name = name.Trim();
        if (Names.TryGetValue(seedId, out string known) && (!replace || known == name))
            return;
        Names[seedId] = name;
        _changed = true;
    }

    /// <summary>
    /// Sorted by name, then seed id. The array is rebuilt only after a change, so the menu can ask
    /// every frame.
    /// </summary>
    internal static Entry[] Snapshot()
    {
        if (!_changed)
            return _snapshot;
        var entries = new List<Entry>(Names.Count);
        foreach (var pair in Names)
            entries.Add(new Entry { Name = pair.Value, SeedId = pair.Key });
        entries.Sort((a, b) =>
        {
            int result = string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            return result != 0 ? result : a.SeedId.CompareTo(b.SeedId);
        });
        _snapshot = entries.ToArray();
        _changed = false;
        return _snapshot;
    }
}
