using Wish;

namespace MelveLin;

internal static class FruitTreeDetails
{
    /// <summary>
    /// The help description of the item the fruit tree was planted from, as plain text; the tree
    /// wording "Growth time unknown" when there is none.
    /// </summary>
    internal static string Read(ForageTree tree)
    {
        return (tree == null ? null : TotemDetails.Describe(ObjectNames.PlacedItem(tree))) ?? "Growth time unknown";
    }
}
