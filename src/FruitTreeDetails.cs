using Wish;

namespace MelveLin;

internal static class FruitTreeDetails
{
    /// <summary>
    /// A fruit tree's growth estimate from its stage, with the two growth rolls a night that
    /// TreeGrowth gives fruit trees.
    /// </summary>
    internal static string Read(ForageTree tree)
    {
        return tree == null || tree.data == null ? "Growth time unknown" : TreeGrowth.Format(tree.data.stage, true, tree.data.fallen);
    }
}
