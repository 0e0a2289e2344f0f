/*
 * Exercises the quick-action shortcuts end to end. A test starts the plugin, fills the player's
 * inventory, binds a hotkey and then steps frames through the StandIn input. It checks which item
 * the player holds and how many times the tool was used. The tool is borrowed into the player's
 * hands for the action, and the wood from slot 0 is expected back afterwards. One test drives
 * ActionRunner and ToolSession by hand to see a failure report, and one loads the plugin while a
 * standalone quick-actions plug-in is registered. The last two hold the watering can with the
 * move-while-acting setting on and off.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using PSS;
using UnityEngine;
using Wish;
using Xunit;
using static MelveLin.Tests.Play;

namespace MelveLin.Tests;

// J10: quick-action shortcuts (ActionRuntime, ActionRunner, ToolSession, FishingFlow, MountSession);
// J11: moving toward the mouse while acting (ActionMouseMovement, FarmToolTargeting).
public class J10QuickActionTests
{
    /// <summary>
    /// Item id of the wood that every test puts in slot 0. It is registered with no use item, so
    /// the player's UseItem is null while wood is held.
    /// </summary>
    private const int Wood = 500;

    // The player holds wood in hotbar slot 0; each tool (its held item made from the type) goes into its slot.
    private static Player StartWithInventory(params (int slot, int id, Type tool)[] tools) => StartWithInventory(false, tools);

    /// <summary>
    /// Each call that loads with the standalone plug-in starts the game in a new temp folder, named
    /// with a fresh Guid.
    /// </summary>
    private static Player StartWithInventory(bool standaloneLoaded, params (int slot, int id, Type tool)[] tools)
    {
        if (!standaloneLoaded) PluginStartTests.Start();
        else
        {
            // The standalone quick-actions plug-in is registered with the loader before this one loads.
            Host.Program.StartGame(Path.Combine(Path.GetTempPath(), "melvelin-tests-" + Guid.NewGuid().ToString("N")));
            // The finally block removes the registration whether LoadPlugin succeeds or throws.
            // TheShortcutsStayOffWhileTheStandalonePluginIsRegistered asserts that the key is gone
            // afterwards.
            Chainloader.PluginInfos[ActionRuntime.StandaloneGuid] = new PluginInfo(new BepInPlugin(ActionRuntime.StandaloneGuid, "Quick Actions", "1.0.0"), null, "QuickActions.dll");
            try { Host.Program.LoadPlugin(); }
            finally { Chainloader.PluginInfos.Remove(ActionRuntime.StandaloneGuid); }
            // The settings window opens by itself in the world; the player closes it.
            StandIn.Step();
            Press(KeyCode.Insert);
        }
        Player player = Player.Instance;
        PlayerInventory inventory = player.PlayerInventory;
        Register(Wood, null);
        inventory.Items[0] = new SlotItemData(new NormalItem(Wood), 10, 0, null) { id = Wood };
        foreach (var (slot, id, tool) in tools)
        {
            // Each tool type is added as a component on a new GameObject and cast to UseItem. The
            // type must derive from UseItem, or the explicit cast throws.
            Register(id, (UseItem)new GameObject(tool.Name).AddComponent(tool));
            // Tools are ToolItem stacks of one that record their slot. The wood is a NormalItem.
            inventory.Items[slot] = new SlotItemData(new ToolItem(id), 1, slot, null) { id = id };
        }
        // Selecting slot 0 and equipping the wood sets the state every test expects to get back:
        // Item is Wood and ItemIndex is 0.
        PlayerInventory.CurrentSlot = 0;
        player.SetUseItem(Wood, 0, true);
        StandIn.MousePosition = new Vector3(1000f, 600f, 0f);
        StandIn.Step();
        return player;
    }

    private static void Register(int id, UseItem prefab)
    {
        var data = ScriptableObject.CreateInstance<ItemData>();
        data.id = id; data.name = "Item " + id; data.useItem = prefab;
        Database.Register(data);
    }

    private static void Bind(HotkeyAction action, KeyCode key)
    {
        SettingsState settings = RuntimeHost.GetSettings(null);
        settings.BeginCapture(action); Assert.True(settings.TryBind((int)key, out _));
    }

    private static void Frames(int count) { for (int i = 0; i < count; i++) StandIn.Step(); }

    [Fact]
    public void ABoundKeyBorrowsThePickaxeFromTheBackpackSwingsAndGivesBackTheWood()
    {
        Player player = StartWithInventory((20, 400, typeof(Pickaxe)));
        Bind(HotkeyAction.Mine, KeyCode.M);

        // M is down for a single frame. Three frames later the pickaxe (id 400, from slot 20) is
        // in hand. Sixty more frames allow exactly one swing and the return of the wood.
        StandIn.SetKey(KeyCode.M, true); StandIn.Step(); StandIn.SetKey(KeyCode.M, false);
        Frames(3);
        Pickaxe pickaxe = Assert.IsType<Pickaxe>(player.UseItem);
        Assert.Equal((400, 20), (player.Item, player.ItemIndex));
        Frames(60);
        Assert.Equal(1, pickaxe.Uses);
        Assert.Equal((Wood, 0), (player.Item, player.ItemIndex));
        Assert.Null(player.UseItem);
    }

    [Fact]
    public void AttackRepeatsWhileHeldWithTheSwordFromTheHotbarAndStopsOnRelease()
    {
        Player player = StartWithInventory((3, 410, typeof(Sword)));
        Bind(HotkeyAction.Attack, KeyCode.J);
        // The key stays down. After 4 frames the sword is in hand, and 120 frames of holding must
        // give at least three swings.
        StandIn.SetKey(KeyCode.J, true); Frames(4);
        Sword sword = Assert.IsType<Sword>(player.UseItem);
        Frames(120);
        Assert.True(sword.Uses >= 3, "swings while held: " + sword.Uses);
        // Sixty frames after release let a swing in progress end, so the count read next is final.
        // It must not change over the following sixty frames.
        StandIn.SetKey(KeyCode.J, false); Frames(60);
        int swings = sword.Uses;
        Frames(60);
        Assert.Equal(swings, sword.Uses);
        Assert.Equal((Wood, 0), (player.Item, player.ItemIndex));
    }

    [Fact]
    public void FishingChargesWhileHeldCastsOnReleaseAndReelsOnTheNextPress()
    {
        Player player = StartWithInventory((5, 420, typeof(FishingRod)));
        Bind(HotkeyAction.Fishing, KeyCode.K);
        // Holding K charges the cast. After 30 frames the rod's power is above 0.2, but no line is
        // out yet.
        StandIn.SetKey(KeyCode.K, true); Frames(30);
        FishingRod rod = Assert.IsType<FishingRod>(player.UseItem);
        Assert.True(rod.power > 0.2f && !player.IsFishing);
        // Release casts within two frames, and the rod stays in hand while fishing so the next
        // press can reel in.
        StandIn.SetKey(KeyCode.K, false); Frames(2);
        Assert.True(player.IsFishing);
        Assert.Same(rod, player.UseItem);

        // The second press reels in. Within sixty frames fishing ends and the wood is back in slot
        // 0.
        Press(KeyCode.K); Frames(60);
        Assert.False(player.IsFishing);
        Assert.Equal((Wood, 0), (player.Item, player.ItemIndex));
    }

    [Fact]
    public void MountRidesOnTheCarriedWhistleAndTheNextPressDismounts()
    {
        Player player = StartWithInventory();
        // The whistle's item id 430 is also given to the horse. The whistle is stored in slot 12
        // as a NormalItem, not as a ToolItem.
        var horse = new GameObject("Horse").AddComponent<PlayerMount>();
        horse.id = 430;
        var whistle = new GameObject("Whistle").AddComponent<MountWhistle>();
        whistle.mount = horse;
        Register(430, whistle);
        player.PlayerInventory.Items[12] = new SlotItemData(new NormalItem(430), 1, 12, null) { id = 430 };
        Bind(HotkeyAction.Mount, KeyCode.H);

        Press(KeyCode.H); Frames(5);
        Assert.True(player.Mounted);
        // Riding leaves the wood in hand. The whistle does not stay equipped.
        Assert.Equal((Wood, 0), (player.Item, player.ItemIndex));
        Press(KeyCode.H); Frames(5);
        Assert.False(player.Mounted);
    }

    [Fact]
    public void AMissingToolIsReportedAndNothingIsUsed()
    {
        Player player = StartWithInventory((3, 410, typeof(Sword)));
        var runner = new ActionRunner();
        // The runner is driven directly, with no key bound. Start accepts the session, and the
        // failure only shows during the ticks that follow.
        Assert.True(runner.Start(new ToolSession(player, KeyCode.M, HotkeyAction.Mine), Time.unscaledTime, "Mine"));
        // Tick gets the frame numbers after the current one, one per call and four in all.
        for (int frame = 1; frame < 5; frame++) runner.Tick(Time.frameCount + frame, Time.unscaledTime);
        Assert.False(runner.Busy);
        Assert.True(runner.Failed);
        Assert.Equal("No usable tool for Mine found in your inventory.", runner.Status);
        Assert.Equal((Wood, 0), (player.Item, player.ItemIndex));
    }

    [Fact]
    public void TheShortcutsStayOffWhileTheStandalonePluginIsRegistered()
    {
        // Passing true registers the standalone plug-in's GUID while this plugin loads.
        Player player = StartWithInventory(true, (20, 400, typeof(Pickaxe)));
        Bind(HotkeyAction.Mine, KeyCode.M);
        Press(KeyCode.M); Frames(5);
        // The pickaxe is never borrowed, and the wood stays in hand after the bound key is
        // pressed.
        Assert.Equal((Wood, 0), (player.Item, player.ItemIndex));
        // The finally block in StartWithInventory has already taken the GUID out of the loader.
        Assert.DoesNotContain(ActionRuntime.StandaloneGuid, Chainloader.PluginInfos.Keys);
    }

    // J11. The watering can is held on its shortcut with the cursor on farmable tile (5, -4), several tile rows below the player.
    private static (Player player, Func<WateringCan> can) HoldCanTowardTile(bool moveWhileActing)
    {
        Player player = StartWithInventory((20, 440, typeof(WateringCan)));
        Bind(HotkeyAction.WateringCan, KeyCode.G);
        RuntimeHost.GetSettings(null).MoveWhileActing = moveWhileActing;
        // Tile (5, -4) is made farmable so that the can has a valid target under the cursor.
        GameManager.Instance.SetFarmable(new Vector2Int(5, -4), true);
        // Called with its class name because this file does not import J05HoverTooltipTests
        // statically.
        J05HoverTooltipTests.PointAtTile(5, -4);
        StandIn.SetKey(KeyCode.G, true);
        // The can is read through a function because the player's UseItem changes only once the
        // shortcut runs. G is left held, and each test releases it.
        return (player, () => player.UseItem as WateringCan);
    }

    [Fact]
    public void WithTheSettingOnThePlayerWalksTowardTheMouseAndTheCanWaitsForItsTile()
    {
        var (player, can) = HoldCanTowardTile(true);
        Frames(20);
        // After 20 frames the player has moved right but has not arrived: x is between 0.5 and 3,
        // and the can is unused.
        Assert.InRange(player.transform.position.x, 0.5f, 3f);
        Assert.Equal(0, can().Uses);
        Frames(120);
        // The player's floored x, and floored y after division by 1.41421354f, must equal the
        // target tile once the can has been used.
        Assert.Equal(new Vector2Int(5, -4), new Vector2Int(Mathf.FloorToInt(player.transform.position.x), Mathf.FloorToInt(player.transform.position.y / 1.41421354f)));
        Assert.True(can().Uses > 0);
        StandIn.SetKey(KeyCode.G, false);
    }

    [Fact]
    public void WithTheSettingOffThePlayerStaysAndTheCanWatersAtOnce()
    {
        var (player, can) = HoldCanTowardTile(false);
        Frames(20);
        Assert.True(can().Uses > 0);
        // With the setting off the player stays at the origin, though the tile is several rows
        // away.
        Assert.Equal(Vector3.zero, player.transform.position);
        StandIn.SetKey(KeyCode.G, false);
    }
}
