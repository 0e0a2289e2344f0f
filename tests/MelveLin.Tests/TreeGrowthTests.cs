/*
 * Checks TreeGrowth's tooltip text and day estimates: stage 6 rounds up to 2 days with or without
 * fruit, though the fruit estimate is lower. Stump, stage 7 and stage 0 each get fixed text.
 */
using MelveLin;
using Xunit;

namespace MelveLin.Tests;

// J5: the tooltip's tree growth estimate.
public class TreeGrowthTests
{
    [Fact]
    public void EstimateRoundsExpectedNightsUpAndFruitTreesRollTwice()
    {
        Assert.Equal("Estimated 2 in-game days to mature", TreeGrowth.Format(6, false, false));
        Assert.Equal("Estimated 2 in-game days to mature", TreeGrowth.Format(6, true, false));
        Assert.True(TreeGrowth.EstimateDays(6, true) < TreeGrowth.EstimateDays(6, false));
        // An earlier stage needs more days.
        Assert.True(TreeGrowth.EstimateDays(1, false) > TreeGrowth.EstimateDays(3, false));
    }

    [Fact]
    public void StumpMatureAndUnknownStagesHaveTheirOwnText()
    {
        Assert.Equal("Tree stump", TreeGrowth.Format(3, false, true));
        Assert.Equal("Fully grown", TreeGrowth.Format(7, false, false));
        Assert.Equal("Growth time unknown", TreeGrowth.Format(0, true, false));
    }
}
