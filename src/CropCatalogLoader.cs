using System.Text.RegularExpressions;
using Wish;

namespace MelveLin;

/// <summary>
/// Fills CropCatalog from the seed items of the game's item database. HoverRuntime ticks it only
/// while the settings menu shows the Crops section, so nothing is read otherwise.
/// </summary>
internal static class CropCatalogLoader
{
    /// <summary>
    /// The database already read; a new one (another game loaded) is read again.
    /// </summary>
    private static ItemInfoDatabase _loaded;

    internal static void Tick()
    {
        ItemInfoDatabase database = SingletonBehaviour<ItemInfoDatabase>.Instance;
        if (database == null || database.allItemSellInfos == null || database.allItemSellInfos.Count == 0)
        {
            CropCatalog.Status = "Crop types are listed once a game is loaded. Hovered crops are added too.";
            return;
        }
        if (ReferenceEquals(database, _loaded))
            return;
        int count = 0;
        foreach (var pair in database.allItemSellInfos)
        {
            string name = pair.Value == null || pair.Value.itemType != ItemType.Seed ? null : CropName(pair.Value.name);
            if (name == null)
                continue;
            // A name seen on a crop in the world is kept over the seed's.
            CropCatalog.Remember(pair.Key, name, false);
            count++;
        }
        _loaded = database;
        CropCatalog.Status = count == 0 ? "No crop seeds found. Hovered crops are added as you see them." : null;
    }

    /// <summary>
    /// "Tomato Seeds" gives "Tomato". Tree seeds and saplings grow trees, not crops, and give null.
    /// </summary>
    private static string CropName(string seed)
    {
        if (string.IsNullOrWhiteSpace(seed))
            return null;
        string name = NamePatterns.Replace(NameFallback.Format(seed), @"\s+seeds?$", "", RegexOptions.IgnoreCase).Trim();
        if (name.Length == 0 || NamePatterns.IsMatch(name, @"\b(?:[a-z]*trees?|saplings?)$", RegexOptions.IgnoreCase))
            return null;
        return WorldNames.Plant(name);
    }
}
