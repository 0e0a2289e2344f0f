/*
 * Drives the plot planner through key presses in the running plugin and checks its title, its
 * details chip and its active marker sprites, then tests the PlotPlan model on its own. Each
 * runtime test restarts the plugin through StartWithSelectionPrefab, which can bind P to placing a
 * point and O to clearing the plan. Points are placed by pointing at a tile and pressing the bound
 * key. The PlotPlan tests call Add, Preview and Clear in turn on one instance, so each check
 * depends on the points added before it.
 */
using System.Linq;
using UnityEngine;
using Wish;
using Xunit;
using static MelveLin.Tests.J05HoverTooltipTests;
using static MelveLin.Tests.Play;

namespace MelveLin.Tests;

// J9: the plot planner, and the plan it draws (PlotPlan).
public class J09PlotPlannerTests
{
    /// <summary>
    /// Returns the planner found after this start, which is why the second half of
    /// UnboundKeysOrTheFeatureTurnedOffDrawNothing reassigns its variable. TryBind is asserted, so
    /// a refused binding fails the test here rather than later as a missing overlay.
    /// </summary>
    private static PlotPlannerRuntime StartWithSelectionPrefab(bool bindKeys)
    {
        PluginStartTests.Start();
        SettingsState settings = RuntimeHost.GetSettings(null);
        if (bindKeys)
        {
            // BeginCapture selects the action, and the TryBind that follows gives it the key.
            settings.BeginCapture(HotkeyAction.PlannerPoint); Assert.True(settings.TryBind((int)KeyCode.P, out _));
            settings.BeginCapture(HotkeyAction.PlannerClear); Assert.True(settings.TryBind((int)KeyCode.O, out _));
        }
        return Object.FindObjectOfType<PlotPlannerRuntime>();
    }

    /// <summary>
    /// Counts only sprites whose own GameObject is active, so hidden markers left under the planner
    /// are not counted.
    /// </summary>
    private static int Markers(PlotPlannerRuntime planner) =>
        planner.GetComponentsInChildren<SpriteRenderer>().Count(r => r.gameObject.activeSelf);

    [Fact]
    public void CornersAndTheRepeatedLastPointShowMarkersAndAChipThenClearResets()
    {
        PlotPlannerRuntime planner = StartWithSelectionPrefab(true);
        // (2, 1) is placed twice, and the repeat of the last point finishes the plan. The corners
        // span x 0..2 and y 0..1, which gives 3 by 2 = 6 tiles and six active markers.
        foreach (var (x, y) in new[] { (0, 0), (2, 0), (2, 1), (2, 1) }) { PointAtTile(x, y); Press(KeyCode.P); }

        Assert.True(planner.Finished);
        Assert.Equal("Plot Planner - Finished", planner.Title);
        Assert.StartsWith("X: 3 tiles    Y: 2 tiles\nTotal: 6 tiles", planner.Details);
        Assert.Contains("First tile: (0, 0)", planner.Details);
        Assert.Equal(6, Markers(planner));

        Press(KeyCode.O);
        Assert.False(planner.HasOverlay);
        Assert.Null(planner.Title);
        Assert.Equal(0, Markers(planner));
    }

    [Fact]
    public void UnboundKeysOrTheFeatureTurnedOffDrawNothing()
    {
        PlotPlannerRuntime planner = StartWithSelectionPrefab(false);
        // With nothing bound, neither P nor the left mouse button places a point.
        PointAtTile(0, 0); Press(KeyCode.P); Press(KeyCode.Mouse0);
        Assert.False(planner.HasOverlay);

        planner = StartWithSelectionPrefab(true);
        // The keys are bound this time, so only the setting keeps the planner from drawing.
        RuntimeHost.GetSettings(null).PlannerEnabled = false;
        PointAtTile(0, 0); Press(KeyCode.P);
        Assert.False(planner.HasOverlay);
        Assert.Equal(0, Markers(planner));
    }

    [Fact]
    public void PlanSnapsSidesToAnAxisAndCountsTheClosedAreaAndTheOpenOutline()
    {
        var plan = new PlotPlan();
        Assert.True(plan.Add(new PlotPoint(0, 0), out _));
        Assert.True(plan.Add(new PlotPoint(4, 1), out _));   // snaps along X to (4, 0)
        Assert.True(plan.Add(new PlotPoint(5, 3), out _));   // snaps along Y to (4, 3)
        // The preview point equals the last point, so the plan is closed back to (0, 0). x 0..4
        // and y 0..3 give 5 by 4 = 20 filled cells.
        Assert.True(plan.Preview(new PlotPoint(4, 3), out var cells, out int width, out int height, out bool filled, out _));
        Assert.Equal((5, 4, 20, true), (width, height, cells.Count, filled));   // the preview closes the L into a rectangle
        Assert.True(plan.Add(new PlotPoint(4, 3), out _));   // the last point again finishes
        Assert.True(plan.Finished && plan.Closed);
        // PointCount is 4 after four accepted Add calls, the finishing repeat included.
        Assert.Equal(4, plan.PointCount);
        Assert.Equal(new PlotPoint(0, 0), plan.Start);

        plan.Clear();
        // A straight line finished by repeating (3, 0) encloses no area, so the plan is finished
        // but not closed.
        plan.Add(new PlotPoint(0, 0), out _); plan.Add(new PlotPoint(3, 0), out _); plan.Add(new PlotPoint(3, 0), out _);
        Assert.True(plan.Finished && !plan.Closed);
        // Once the plan is finished, the far cursor (9, 9) changes nothing. The outline stays x
        // 0..3 on row 0: 4 by 1, with 4 cells and no fill.
        Assert.True(plan.Preview(new PlotPoint(9, 9), out cells, out width, out height, out filled, out _));
        Assert.Equal((4, 1, 4, false), (width, height, cells.Count, filled));
    }

    [Fact]
    public void ASideThatCrossesTheOutlineOrAnOversizedPlotIsRefusedAndChangesNothing()
    {
        var plan = new PlotPlan();
        // The four corners leave the outline open, ending at (2, 4).
        foreach (var (x, y) in new[] { (0, 0), (4, 0), (4, 4), (2, 4) }) plan.Add(new PlotPoint(x, y), out _);
        // Going from (2, 4) down to (2, -2) would pass through the bottom side at (2, 0), so the
        // point is refused and PointCount stays 4.
        Assert.False(plan.Add(new PlotPoint(2, -2), out string error));
        Assert.Equal("Sides cannot cross, overlap or touch another side.", error);
        Assert.Equal(4, plan.PointCount);

        // A side from (2, 4) up to y = 300 would make the plot taller than 256 tiles, and this
        // refusal also keeps the four points.
        Assert.False(plan.Add(new PlotPoint(2, 300), out error));
        Assert.Equal("Plot limit: 256 tiles along each axis.", error);
        Assert.Equal(4, plan.PointCount);

        // A corner may sit on a straight side, but the next side may not double back along it.
        plan.Clear();
        plan.Add(new PlotPoint(0, 0), out _); plan.Add(new PlotPoint(2, 0), out _);
        Assert.True(plan.Add(new PlotPoint(4, 0), out _));
        // Going back from (4, 0) to (3, 0) would run over the side just drawn from (2, 0).
        Assert.False(plan.Add(new PlotPoint(3, 0), out error));
        Assert.Equal("Sides cannot cross, overlap or touch another side.", error);
    }
}
