using System.Linq;
using MelveLin;
using PSS;
using UnityEngine;
using Wish;
using Xunit;

namespace MelveLin.Tests;

// J19, J20: linking a crafting station to a chest, and collecting its finished crafts.
public class J19AutomationTests
{
    /// <summary>
    /// Each id is used both for item registration and for the decoration prefab. CraftPlank outputs
    /// the Plank id, and Planks() filters on that same number.
    /// </summary>
    const int StationId = 1600, ChestId = 1601, Plank = 1602, Log = 1603;
    /// <summary>
    /// The x values sit just right of each object's sub-tile x divided by six (12/6 = 2, 24/6 = 4).
    /// The y of 2.2 is above the base row's 6/6 × 1.414. Press turns these points into screen
    /// positions.
    /// </summary>
    internal static readonly Vector3 OverStation = new Vector3(2.02f, 2.2f, 0f), OverChest = new Vector3(4.02f, 2.2f, 0f);

    /// <summary>
    /// Registers the item and the prefab under one id before placing, then reads the placed object
    /// back from its sub-tile and casts it to T.
    /// </summary>
    static T Place<T>(int id, string name, Vector3Int at) where T : Decoration
    {
        var prefab = new GameObject(name).AddComponent<T>();
        prefab.id = id;
        var item = ScriptableObject.CreateInstance<ItemData>();
        item.id = id; item.name = name;
        Database.Register(item);
        GameManager.RegisterDecorationPrefab(id, prefab);
        GameManager.Instance.SetDecorationSubTile(at, id, ScenePortalManager.ActiveSceneIndex, null, false, true, false, false, false, 0, false, null);
        return (T)GameManager.Instance.GetObjectSubTile(at);
    }

    static (CraftingTable, Chest) Scene()
    {
        PluginStartTests.Start();
        return Stations();
    }

    // A workbench at sub-tile (12, 6) and a chest at (24, 6), the player beside them, Link on L and Unlink on K.
    internal static (CraftingTable, Chest) Stations()
    {
        Player player = Player.Instance;
        player.Camera.transform.position = new Vector3(0, 0, -10);
        player.transform.position = new Vector3(3f, 0f, 0f);
        SettingsState settings = RuntimeHost.GetSettings(null);
        // Each hotkey is bound by first starting a capture for its action and then offering the
        // key.
        settings.BeginCapture(HotkeyAction.AutomationLink); settings.TryBind((int)KeyCode.L, out _);
        settings.BeginCapture(HotkeyAction.AutomationUnlink); settings.TryBind((int)KeyCode.K, out _);
        var station = Place<CraftingTable>(StationId, "Workbench", new Vector3Int(12, 6, 0));
        var chest = Place<Chest>(ChestId, "Wood Chest", new Vector3Int(24, 6, 0));
        // Advances 70 steps before returning, so every test starts after the placements have been
        // processed.
        Steps(70);
        return (station, chest);
    }

    static void Steps(int n) { for (int i = 0; i < n; i++) StandIn.Step(); }

    /// <summary>
    /// Hovers the world point for two steps before the key goes down, holds the key for one step,
    /// then runs ten more steps so the resulting notice is posted before callers read it.
    /// </summary>
    internal static void Press(KeyCode key, Vector3 over)
    {
        StandIn.MousePosition = Player.Instance.Camera.WorldToScreenPoint(over);
        Steps(2);
        StandIn.SetKey(key, true); StandIn.Step(); StandIn.SetKey(key, false);
        Steps(10);
    }

    /// <summary>
    /// Returns the text of the newest non-null notification, or null when there is none.
    /// </summary>
    internal static string LastNotice() => NotificationStack.Instance.Notifications.Where(n => n != null).Select(n => n.Text).LastOrDefault();

    [Fact]
    public void LinkOnAStationThenOnAChestLinksThemAndTheSettingsListUnlinksIt()
    {
        Scene();
        AutomationRuntime automation = AutomationRuntime.Instance;
        Press(KeyCode.L, OverStation);
        Assert.Equal("Automation: Station selected: Workbench", LastNotice());
        Press(KeyCode.L, OverChest);
        Assert.Equal("Automation: Linked to: Wood Chest", LastNotice());

        // Hovering the station shows its link once the message has gone.
        StandIn.MousePosition = Player.Instance.Camera.WorldToScreenPoint(OverStation);
        Steps(300);
        Assert.True(automation.HasOverlay);
        Assert.StartsWith("Output storage: Wood Chest\nAutomation: ", automation.Details);

        // Assert.Single also fails if linking produced more than one row.
        AutomationLinkRow row = Assert.Single(automation.GetLinks());
        Assert.True(row.CanUnlink);
        automation.UnlinkFromMenu(row.Id);
        Steps(10);
        Assert.Equal("Automation: Station unlinked.", LastNotice());
        Assert.Empty(automation.GetLinks());
    }

    internal static int Planks(Chest chest)
    {
        // Reads the chest's saved state for its anchor, not its live inventory, so the count holds
        // even for a chest never opened. Missing saved meta counts as zero planks.
        byte[] meta = AutomationNative.Saved(AutomationNative.Anchor(chest)).meta;
        // Sums plank amounts across every slot, so planks spread over several slots add up.
        return meta == null ? 0 : MemoryPack.MemoryPackSerializer.Deserialize<ChestData>(meta).items.Values.Where(d => d.Item.ID() == Plank).Sum(d => d.Amount);
    }

    // The player crafts a plank from two logs; with no hours given it is done at once.
    internal static void CraftPlank(CraftingTable station, float hours = 0f)
    {
        var log = ScriptableObject.CreateInstance<ItemData>(); log.id = Log; log.name = "Log";
        var plank = ScriptableObject.CreateInstance<ItemData>(); plank.id = Plank; plank.name = "Plank";
        Database.Register(log); Database.Register(plank);
        ItemInfoDatabase.Instance.allItemSellInfos[Plank] = new ItemSellInfo { name = "Plank", stackSize = 999 };
        // Two logs match the recipe's input exactly, so one craft uses them all.
        Player.Instance.Inventory.AddItem(Log, 2);
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.Input.Add(new SerializedItemDataAmount { id = Log, amount = 2 });
        recipe.output2 = new SerializedItemDataAmount { id = Plank, amount = 1 };
        recipe.hoursToCraft = hours;
        // An hoursToCraft of 0 finishes at once. A positive value needs game time to pass, which
        // the away test supplies by moving the clock forward.
        station.Craft(recipe, 1);
    }

    [Fact]
    public void AFinishedCraftAtALinkedStationMovesIntoTheChestWithANotice()
    {
        var (station, chest) = Scene();
        Press(KeyCode.L, OverStation);
        Press(KeyCode.L, OverChest);
        CraftPlank(station);
        // The 240 steps give the link time to move the output. ReadyBubbles of 0 shows nothing was
        // left waiting at the station.
        Steps(240);
        Assert.Equal(1, Planks(chest));
        Assert.Equal(0, station.ReadyBubbles);
        Assert.Equal("Automation: x1 Plank to Wood Chest", LastNotice());
        // A second craft joins the first in the chest, which was never opened.
        CraftPlank(station);
        Steps(240);
        Assert.Equal(2, Planks(chest));
        // The live chest inventory agrees with the saved count.
        Assert.Equal(2, chest.sellingInventory.GetAmount(Plank));
    }

    // The chest's first slot takes only food; a plank finished while the player is in town goes to the next slot.
    [Fact]
    public void AwayFromTheStationAFinishedCraftSkipsASlotThatTakesOnlyFood()
    {
        var (station, chest) = Scene();
        chest.sellingInventory.Items[0].slot.requireFood = true;
        // The slot rule is set before the chest is opened and closed, so the close happens with
        // slot 0 already food-only.
        chest.Interact(0); chest.EndInteract(0);
        Press(KeyCode.L, OverStation);
        Press(KeyCode.L, OverChest);
        CraftPlank(station, 1f);
        ScenePortalManager.Instance.ChangeScene(Vector2.zero, "Town10", null, null, null);
        Steps(60);
        // Two added hours exceed the craft's one hour, so it finishes while the player is in
        // Town10.
        DayCycle.Instance.Time = DayCycle.Instance.Time.AddHours(2);
        Steps(240);
        Assert.Equal(1, Planks(chest));
        ChestData saved = MemoryPack.MemoryPackSerializer.Deserialize<ChestData>(AutomationNative.Saved(AutomationNative.Anchor(chest)).meta);
        // The saved ChestData shows slot 0 still empty and the plank in slot 1.
        Assert.Equal(0, saved.items[0].Amount);
        Assert.Equal(Plank, saved.items[1].Item.ID());
    }

    [Fact]
    public void RightClickSwitchesToManualWhichLeavesOutputAtTheStationAndAFullChestKeepsItThereToo()
    {
        var (station, chest) = Scene();
        Press(KeyCode.L, OverStation);
        Press(KeyCode.L, OverChest);
        StandIn.MousePosition = Player.Instance.Camera.WorldToScreenPoint(OverStation);
        Steps(2);
        // Right mouse over the linked station switches between Auto and Manual; this first click
        // selects Manual.
        StandIn.SetMouseButton(1, true); StandIn.Step(); StandIn.SetMouseButton(1, false);
        Steps(10);
        Assert.Equal("Automation: Manual collection. Chest link kept.", LastNotice());
        CraftPlank(station);
        Steps(120);
        // In Manual the finished plank waits at the station as one ready bubble.
        Assert.Equal(1, station.ReadyBubbles);
        Assert.Equal(0, Planks(chest));

        // Back to Auto, with every slot of the chest holding a full stack of axes.
        ItemInfoDatabase.Instance.allItemSellInfos[3000] = new ItemSellInfo { name = "Axe", stackSize = 1 };
        chest.Interact(0);
        // Because the axe's stack size is 1, adding as many axes as there are slots leaves every
        // slot full.
        chest.sellingInventory.AddItem(3000, chest.sellingInventory.Items.Count);
        chest.EndInteract(0);
        // The pointer is still over the station, so this second right click switches back to Auto.
        StandIn.SetMouseButton(1, true); StandIn.Step(); StandIn.SetMouseButton(1, false);
        Steps(120);
        Assert.Equal(1, station.ReadyBubbles);
        // The plank stays at the station, and the link row reports that the chest is full.
        Assert.EndsWith("Storage full — output waiting for space.", AutomationRuntime.Instance.GetLinks()[0].Details);
    }

    [Fact]
    public void LinkOverNothingIsRefusedAndEscapeOrRightClickCancelsALinkInProgress()
    {
        Scene();
        // The point (6.02, 1.8) lies right of the chest, where nothing is placed.
        Press(KeyCode.L, new Vector3(6.02f, 1.8f, 0f));
        Assert.Equal("Automation: Hover a placed crafting/cooking station first.", LastNotice());
        Press(KeyCode.L, OverStation);
        // Escape, and later the right mouse button, each cancel a selected station. L over the
        // chest afterwards is refused because no station is selected.
        Press(KeyCode.Escape, OverChest);
        Assert.Equal("Automation: Linking cancelled.", LastNotice());
        Press(KeyCode.L, OverStation);
        Press(KeyCode.Mouse1, OverChest);
        Assert.Equal("Automation: Linking cancelled.", LastNotice());
        Press(KeyCode.L, OverChest);
        Assert.Equal("Automation: Hover a placed crafting/cooking station first.", LastNotice());
        // None of the attempts left a link behind.
        Assert.Empty(AutomationRuntime.Instance.GetLinks());
    }
}
