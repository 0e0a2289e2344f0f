/*
 * Exercises the Ctrl+F10 performance capture end to end. The chord starts and stops a capture, and
 * frames run in real time so the capture gets past its warm-up. Because the report is written off
 * the main thread, frames keep running until it appears in the diagnostics folder. Tests cover a
 * stop by the player, a refusal while F10 is bound to a mod action, and a stop on scene change,
 * reading the notification stack for the player's messages.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using UnityEngine;
using Wish;
using Xunit;

namespace MelveLin.Tests;

// J3: the Ctrl+F10 performance capture.
public class J03PerformanceCaptureTests
{
    static void CtrlF10()
    {
        // Control goes down before F10 and comes up after it, so the frame that sees F10 pressed
        // also sees Control held.
        StandIn.SetKey(KeyCode.LeftControl, true); StandIn.SetKey(KeyCode.F10, true); StandIn.Step();
        StandIn.SetKey(KeyCode.F10, false); StandIn.SetKey(KeyCode.LeftControl, false); StandIn.Step();
    }

    // Frames for a while of wall time (the capture warms up for one real second).
    static void RunFor(double seconds)
    {
        // Each frame sleeps 5 ms, so the number of frames varies with the machine while the wall
        // time is fixed.
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds) { StandIn.Step(); Thread.Sleep(5); }
    }

    static string[] Reports()
    {
        string folder = Path.Combine(Paths.ConfigPath, "MelveLin", "diagnostics");
        // A missing folder gives an empty array, so the refusal test can assert no report without
        // the folder existing.
        return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.txt", SearchOption.AllDirectories) : new string[0];
    }

    // The report is written off the main thread; frames run until it is there.
    static string Report()
    {
        var clock = Stopwatch.StartNew();
        // The wait gives up after 10 seconds. Single then throws if there is no report or more
        // than one, so the test fails instead of reading the wrong file.
        while (Reports().Length == 0 && clock.Elapsed.TotalSeconds < 10) { StandIn.Step(); Thread.Sleep(5); }
        return File.ReadAllText(Reports().Single());
    }

    static string[] Notices() => NotificationStack.Instance.Notifications.Select(n => n.Text).ToArray();

    [Fact]
    public void CtrlF10StartsAndStopsACaptureAndWritesItsReport()
    {
        PluginStartTests.Start();
        CtrlF10();
        // 1.3 seconds takes the capture past its one-second warm-up before it is stopped.
        RunFor(1.3);
        CtrlF10();
        string report = Report();
        Assert.Contains("Stop reason: stopped by player", report);
        // Expects a table row for HoverRuntime.Update with a call count of at least 1 and a time
        // with three decimals.
        Assert.Matches(new Regex(@"^HoverRuntime\.Update \| [1-9]\d* \| \d+\.\d{3} \|", RegexOptions.Multiline), report);
        Assert.Contains("native PlayerInteractions.LateUpdate | ", report);
        // One more frame passes before the notices are read.
        StandIn.Step();
        Assert.Contains("Performance capture saved. Monitoring is off.", Notices());
    }

    [Fact]
    public void ACaptureIsRefusedWhileF10IsBoundToAnAction()
    {
        PluginStartTests.Start();
        SettingsState state = RuntimeHost.GetSettings(null);
        state.BeginCapture(HotkeyAction.Axe);
        // F10 binds to the Axe action; the chord must then be refused with a notice, no start
        // notice and no report.
        Assert.True(state.TryBind((int)KeyCode.F10, out _));
        CtrlF10();
        RunFor(0.2);
        Assert.Contains("F10 is assigned to a mod action. Rebind it before using Ctrl+F10 capture.", Notices());
        Assert.DoesNotContain(Notices(), n => n.StartsWith("Performance capture started"));
        Assert.Empty(Reports());
    }

    [Fact]
    public void ASceneChangeStopsARunningCapture()
    {
        PluginStartTests.Start();
        short index = ScenePortalManager.ActiveSceneIndex;
        string name = ScenePortalManager.ActiveSceneName;
        try
        {
            CtrlF10();
            // The capture runs past its warm-up before the portal is used.
            RunFor(1.5);
            // The player walks through a portal into town.
            ScenePortalManager.Instance.ChangeScene(Vector2.zero, "Town10", null, null, null);
            Assert.Contains("Stop reason: scene transition", Report());
        }
        finally
        {
            // Up to 60 frames let the transition finish, then the original scene is put back for
            // later tests.
            for (int i = 0; i < 60 && GameManager.SceneTransitioning; i++) StandIn.Step();
            ScenePortalManager.SetActiveScene(index, name);
        }
    }
}
