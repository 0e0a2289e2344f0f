using Wish;

namespace MelveLin;

internal static class ChestDetails
{
    /// <summary>
    /// A one-time chest's placed item help description as plain text; null when there is nothing
    /// to show, as in TotemDetails.
    /// </summary>
    internal static string Read(OneTimeChest chest)
    {
        return chest == null ? null : TotemDetails.Describe(ObjectNames.PlacedItem(chest));
    }

    /// <summary>
    /// The name the player gave the chest, kept in its storage data; null when it has none.
    /// </summary>
    internal static string CustomName(Chest chest)
    {
        ChestData data = chest == null ? null : AutomationNative.Storage(chest);
        return data == null || string.IsNullOrWhiteSpace(data.name) ? null : data.name.Trim();
    }
}
