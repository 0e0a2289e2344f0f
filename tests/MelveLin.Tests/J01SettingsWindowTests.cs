/*
 * Drives the settings window with simulated mouse frames, then reads both the live SettingsState
 * and the config file. A click changes the state at once, while the file keeps its saved value
 * until Save is pressed. Also covers the rules for rebinding hotkeys, Revert, and BorderTint's hex
 * parsing and output.
 */
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

namespace MelveLin.Tests;

// J1: the settings window, drawn through the real cimgui.
public class J01SettingsWindowTests
{
    // A left click at a point measured from the top of the screen, as the player makes it.
    static void Click(float x, float yFromTop)
    {
        // Unity's mouse y counts up from the bottom of the screen, hence Screen.height minus the
        // distance from the top. The three Steps make separate frames: one to move the pointer,
        // one to press, one to release.
        StandIn.MousePosition = new Vector3(x, Screen.height - yFromTop, 0);
        StandIn.Step();
        StandIn.SetMouseButton(0, true); StandIn.Step();
        StandIn.SetMouseButton(0, false); StandIn.Step();
    }

    static string RememberLine()
    {
        // Returns the first line that starts with the key, or null if no line does.
        foreach (string line in File.ReadAllLines(Path.Combine(Paths.ConfigPath, "local.welmebex.sunhaven.croppeek.cfg")))
            if (line.StartsWith("RememberLastUsedSettings")) return line;
        return null;
    }

    [Fact]
    public void TheWindowOpensByItselfInAWorldAClickChangesASettingAndSaveWritesIt()
    {
        PluginStartTests.Load(); // the window opened by itself on the world's first frame
        StandIn.SetScreen(1280, 720);

        // The click turns the setting off in memory, but the file still holds the saved true.
        Click(47, 120); // the "Remember last used settings" checkbox
        Assert.False(RuntimeHost.GetSettings(null).RememberMenuPosition);
        Assert.Equal("RememberLastUsedSettings = true", RememberLine());

        // After Save the file matches the state and the dirty flag clears.
        Click(50, 546); // Save settings
        Assert.Equal("RememberLastUsedSettings = false", RememberLine());
        Assert.False(RuntimeHost.GetSettings(null).IsDirty);
    }

    [Fact]
    public void RebindingRefusesTakenKeysAndRevertRestoresTheSavedKey()
    {
        PluginStartTests.Start();
        SettingsState state = RuntimeHost.GetSettings(null);
        state.BeginCapture(HotkeyAction.Settings);
        // Backslash is refused because it is taken by the tooltip toggle, and 0 is refused because
        // the menu must keep a key. F2 is free, so it binds and marks the state dirty.
        Assert.False(state.TryBind((int)KeyCode.Backslash, out string error));
        Assert.Equal("That key toggles the tooltip overlay.", error);
        Assert.False(state.TryBind(0, out error));
        Assert.Equal("The settings menu needs a hotkey.", error);
        Assert.True(state.TryBind((int)KeyCode.F2, out error));
        Assert.Equal((int)KeyCode.F2, state.SettingsKey);
        Assert.True(state.IsDirty);

        // Revert drops the unsaved F2, restores the saved Insert and clears the dirty flag.
        state.Revert();
        Assert.Equal((int)KeyCode.Insert, state.SettingsKey);
        Assert.False(state.IsDirty);
    }

    [Fact]
    public void BorderTintsParseAndWriteAsRrggbbaa()
    {
        // Six hex digits get an opaque FF alpha, and spaces or a missing '#' are accepted. Text
        // that does not parse gives Native. In the last case 0.5 writes as 80, while NaN and 2
        // both write as FF.
        Assert.Equal("#FF8000FF", BorderTint.Parse("#FF8000").Hex());
        Assert.Equal("#11223344", BorderTint.Parse(" 11223344 ").Hex());
        Assert.True(BorderTint.Parse("not a colour").Same(BorderTint.Native));
        Assert.Equal("#80FFFFFF", new BorderTint(0.5f, float.NaN, 2f, 1f).Hex());
    }
}
