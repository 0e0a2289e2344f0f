using Wish;

namespace MelveLin;

internal static class DestructibleDetails
{
    /// <summary>
    /// The placed item's help description as plain text; null when there is nothing to show.
    /// </summary>
    internal static string Read(DestructibleDecoration destructible)
    {
        return destructible == null ? null : TotemDetails.Describe(ObjectNames.PlacedItem(destructible));
    }
}
