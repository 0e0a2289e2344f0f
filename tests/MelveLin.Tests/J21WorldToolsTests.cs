/*
 * Tests four features: the Hardware Store search box, fast travel from the map, flooring laid in a
 * barn, and the unread chat badge. Each class mixes tests that drive Unity objects through StandIn
 * steps and game singletons with tests of the plain logic classes. Those plain tests use small
 * fakes (Item, World, Port) whose fields the test flips between calls to steer each branch.
 * Several tests change global settings such as SharedMoney or Multiplayer and put them back in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelveLin;
using UnityEngine;
using UnityEngine.EventSystems;
using PSS;
using Wish;
using Xunit;

namespace MelveLin.Tests;

// J21: the Hardware Store's search box.
public class J21StoreSearchTests
{
    /// <summary>
    /// Gives the items ids from 7000 up, so three names become 7000, 7001 and 7002. The table name
    /// and the "CustomizationShop" key are what the store check looks at, since IsHardwareStore
    /// turns down the same shop key with another table name. Two steps let the opened shop build
    /// its rows.
    /// </summary>
    static Shop OpenHardwareStore(params string[] names)
    {
        var table = ScriptableObject.CreateInstance<MerchantTable>();
        table.name = "HouseCustomizationMerchantTable";
        for (int i = 0; i < names.Length; i++)
        {
            var item = ScriptableObject.CreateInstance<ItemData>();
            item.id = 7000 + i; item.name = names[i];
            Database.Register(item);
            table.items.Add(item.id);
        }
        var shop = new GameObject("Hardware Store").AddComponent<Shop>();
        shop.Setup("CustomizationShop", table);
        shop.Interact(0);
        StandIn.Step(); StandIn.Step();
        return shop;
    }

    /// <summary>
    /// Lists only active rows, in UI order, so the tests see what the filter left visible.
    /// </summary>
    static string[] Shown(Shop shop) =>
        shop.UI.GetComponentsInChildren<BuyableItem>().Where(r => r.gameObject.activeInHierarchy).Select(r => r.itemNameTMP.text).ToArray();

    [Fact]
    public void TypingFiltersTheStockAndHoldsGameKeysAndClearShowsAll()
    {
        PluginStartTests.Start();
        RuntimeHost.GetSettings(null).HardwareStoreSearchEnabled = true;
        EventSystem events = EventSystem.current;
        Shop shop = OpenHardwareStore("Oak Table", "Oak Chair", "Pine Bed");
        PropertyNameField search = shop.UI.GetComponentInChildren<PropertyNameField>();

        // The search field is focused before typing, so the held Tab below tests whether game keys
        // are held back while typing.
        events.SetSelectedGameObject(search.gameObject);
        StandIn.TypeText("oak");
        StandIn.SetKey(KeyCode.Tab, true);
        StandIn.Step();
        Assert.False(PlayerInput.GetButtonDown(Wish.Button.Inventory));
        Assert.Equal(new[] { "Oak Table", "Oak Chair" }, Shown(shop));
        // The count text uses the form shown / total; "oak" matches 2 of the 3 rows here.
        Assert.Contains(shop.UI.GetComponentsInChildren<TMPro.TMP_Text>(), t => t.text == "2 / 3 items");

        shop.UI.GetComponentsInChildren<UnityEngine.UI.Button>().First(b => b.name == "Clear").onClick.Invoke();
        Assert.Equal(3, Shown(shop).Length);
        // Tab was held down during the filter and Clear checks, and is released only at the end.
        StandIn.SetKey(KeyCode.Tab, false);
    }

    sealed class Item : IHardwareSearchItem
    {
        public string Name { get; set; }
        public bool Visible { get; set; } = true;
        /// <summary>
        /// Show only records the flag, so the test can see exactly what the filter hid and
        /// restored.
        /// </summary>
        public void Show(bool visible) => Visible = visible;
    }

    [Fact]
    public void FilterCountsOnlyWhatTheGameShowsAndRestoresOnlyWhatItHid()
    {
        var gameHidden = new Item { Name = "Oak Door", Visible = false };
        var items = new List<IHardwareSearchItem> { new Item { Name = "Oak Table" }, new Item { Name = "Pine Bed" }, gameHidden };
        var filter = new HardwareSearchFilter();
        filter.Apply(items, "oak");
        // Total is 2 because the row the game hid is left out, and only "Oak Table" matches "oak"
        // among the visible rows. The lowercase query matches "Oak".
        Assert.Equal((1, 2), (filter.Shown, filter.Total));
        // A query made of bracket characters matches nothing and does not throw.
        filter.Apply(items, "/[/");
        Assert.Equal(0, filter.Shown);
        // Restore shows "Pine Bed" again, which the filter hid, but leaves "Oak Door" hidden
        // because the game hid it.
        filter.Restore();
        Assert.True(items[1].Visible);
        Assert.False(gameHidden.Visible);
        Assert.False(HardwareSearchFilter.IsHardwareStore("CustomizationShop", "FarmingMerchantTable"));
        Assert.Equal(340f, HardwareSearchFilter.Height(7, 3, 100f, 10f, 20));
    }
}

// J22: fast travel from a selected place on the map.
public class J22MapFastTravelTests
{
    /// <summary>
    /// The MapImage and LocationName point at each other before OpenLocation. travel stays null if
    /// no button named "BrivariaMapFastTravel" was built.
    /// </summary>
    static Map OpenMapAt(string key, out UnityEngine.UI.Button travel)
    {
        var map = new GameObject("Map").AddComponent<Map>();
        var place = new GameObject(key).AddComponent<LocationName>();
        place.mapImage = place.gameObject.AddComponent<MapImage>();
        place.mapImage.locationKey = key; place.mapImage.locationName = place;
        map.OpenLocation(key, place);
        StandIn.Step();
        travel = map.GetComponentsInChildren<UnityEngine.UI.Button>().FirstOrDefault(b => b.name == "BrivariaMapFastTravel");
        return map;
    }

    /// <summary>
    /// Reads the button's text child that is not named "Fast Travel", which holds the price or the
    /// shortfall.
    /// </summary>
    static string Price(Map map) =>
        map.GetComponentsInChildren<TMPro.TMP_Text>().First(t => t.transform.parent.name == "BrivariaMapFastTravel" && t.name != "Fast Travel").text;

    [Fact]
    public void FastTravelChargesTheSharedWalletAndMovesThePlayer()
    {
        PluginStartTests.Start();
        RuntimeHost.GetSettings(null).MapFastTravelEnabled = true;
        // Shared money is turned on so the charge comes from the world's coins; finally turns it
        // off again for the other tests.
        LobbySettings.SharedMoney = true;
        try
        {
            // 499 coins is 1 short of the 500 price, so the button shows the shortfall and stays
            // disabled.
            GameSave.Instance.CurrentWorld.coins = 499;
            Map map = OpenMapAt("FarmingStore", out var travel);
            Assert.Equal("Need 500 gold", Price(map));
            Assert.False(travel.interactable);

            GameSave.Instance.CurrentWorld.coins = 600;
            // With 600 coins the button becomes usable within 15 steps. The trip then leaves 600 -
            // 500 = 100.
            for (int i = 0; i < 15; i++) StandIn.Step();
            Assert.True(travel.interactable);
            travel.onClick.Invoke();
            for (int i = 0; i < 120; i++) StandIn.Step();
            Assert.Equal(100, GameSave.Coins);
            Assert.Equal("Town10", ScenePortalManager.ActiveSceneName);
            Assert.Equal(new Vector3(261.125f, 249.7265f, 0f), Player.Instance.transform.position);
        }
        finally { LobbySettings.SharedMoney = false; }
    }

    [Fact]
    public void LockedAndRepairPlacesAreRefusedByTheWorld()
    {
        PluginStartTests.Start();
        // Find matches the scene name by case, so "NelVari" and a null scene both return null
        // while "Nelvari" is found.
        StandIn.SetBuildScenes("2playerfarm", "NelVari6");
        var world = new MapTravelNative(null, null);
        MapTravelPlace nelvari = MapTravelCatalog.Find("Nelvari", "CapeStore");
        Assert.False(world.Allows(nelvari));
        // Setting this character flag is what makes the Nelvari place allowed.
        GameSave.Instance.SetProgressBoolCharacter("UnlockedNelvari", true);
        Assert.True(world.Allows(nelvari));
        Assert.True(world.NeedsRepair(MapTravelCatalog.Find("SunHaven", "Cafe")));
        Assert.Null(MapTravelCatalog.Find("NelVari", "CapeStore"));
        Assert.Null(MapTravelCatalog.Find(null, "Cafe"));
    }

    /// <summary>
    /// Begin calls arrived right away with Lands(place) when Starts is set, so a whole trip
    /// finishes within one Go call. Coins adds the delta to Gold.
    /// </summary>
    sealed class World : IMapTravelWorld
    {
        public object Account { get; } = new object();
        public int Gold { get; set; } = 500;
        public bool Ready => true;
        public MapTravelPlace Origin { get; } = new MapTravelPlace { Key = "__return" };
        public bool Allows(MapTravelPlace place) => true;
        public void Coins(int delta) => Gold += delta;
        public void CloseMap() { }
        public Func<MapTravelPlace, bool> Lands = p => true;
        public bool Starts = true;
        public bool Begin(MapTravelPlace place, Action<bool> arrived) { if (Starts) arrived(Lands(place)); return Starts; }
        public List<string> Notices = new List<string>();
        public void Notice(string text) => Notices.Add(text);
    }

    [Fact]
    public void FailedTripsRefundOnceAndShortGoldIsNotCharged()
    {
        var place = new MapTravelPlace { Key = "Far" };
        var world = new World { Gold = 499 };
        var trip = new MapTravelTrip(world);
        // With 499 gold the trip is turned down without a charge and without a notice, since the
        // count is 2 after the two later failures.
        Assert.False(trip.Go(place));
        Assert.Equal(499, world.Gold);

        world.Gold = 500; world.Starts = false;
        // The trip does not start, so the 500 gold is returned and one notice is added.
        Assert.False(trip.Go(place));
        Assert.Equal((500, "Fast travel could not start. Your 500 gold was returned."), (world.Gold, world.Notices.Last()));

        // Only the return trip to Origin's key can land, so the trip to "Far" starts but finds no
        // arrival point. Go still returns true, the gold goes back to 500, a second notice is
        // added and the trip is no longer Busy.
        world.Starts = true; world.Lands = p => p.Key == "__return";
        Assert.True(trip.Go(place));
        Assert.Equal(500, world.Gold);
        Assert.Equal(2, world.Notices.Count);
        Assert.StartsWith("No clear arrival point", world.Notices.Last());
        Assert.False(trip.Busy);
    }

    [Fact]
    public void ArrivalTakesTheNearestClearSpotInsideTheBounds()
    {
        var place = new MapTravelPlace { TargetX = 10, TargetY = 10, MinX = 0, MaxX = 20, MinY = 0, MaxY = 20 };
        // The target (10, 10) is blocked because x = 10 is not clear. The tied candidates (9, 10)
        // and (11, 10) are both 1 away, and (9, 10) is chosen.
        Assert.True(MapTravelArrival.Find(place, (x, y) => x != 10f, out float x, out float y));
        Assert.Equal((9f, 10f), (x, y));
        // When nothing is clear the result is false and the outputs fall back to the target (10,
        // 10).
        Assert.False(MapTravelArrival.Find(place, (_, _) => false, out x, out y));
        Assert.Equal((10f, 10f), (x, y));
    }
}

// J23: flooring laid in a barn, kept per barn across a save and load.
public class J23BarnFlooringTests
{
    /// <summary>
    /// Makes a sprite of one solid color at 24 pixels per unit, sized to match the flooring or barn
    /// art.
    /// </summary>
    static Sprite Art(int width, int height, Color32 color)
    {
        var texture = new Texture2D(width, height);
        texture.SetPixels32(Enumerable.Repeat(color, width * height).ToArray());
        texture.Apply();
        return Sprite.Create(texture, new Rect(0, 0, width, height), Vector2.zero, 24f);
    }

    // The barn scene as the game loads it: three tier roots and the floor artwork.
    static MeshGenerator EnterBarn(Sprite floorArt)
    {
        var barn = new GameObject("Barn");
        barn.SetActive(false);
        var interior = barn.AddComponent<BarnInterior>();
        var tiers = new GameObject[3];
        for (int i = 0; i < 3; i++) { tiers[i] = new GameObject("Tier" + i); tiers[i].transform.SetParent(barn.transform, false); }
        HarmonyLib.AccessTools.Field(typeof(BarnInterior), "barnObjects").SetValue(interior, tiers);
        var floor = new GameObject("Graphics").AddComponent<MeshGenerator>();
        floor.transform.SetParent(new GameObject("floortier3").transform, false);
        floor.transform.parent.SetParent(new GameObject("PermanentObjects").transform, false);
        floor.transform.parent.parent.SetParent(barn.transform, false);
        floor.sprite = floorArt;
        barn.SetActive(true);
        for (int i = 0; i < 15; i++) StandIn.Step();
        return floor;
    }

    [Fact]
    public void SetFlooringLaysItKeepsItThroughSaveAndLoadAndRestoreBringsBackTheBarnFloor()
    {
        PluginStartTests.Start();
        RuntimeHost.GetSettings(null).BarnFlooringEnabled = true;
        Player player = Player.Instance;
        var flooring = ScriptableObject.CreateInstance<FloorpaperData>();
        flooring.id = 9100; flooring.name = "Brick Flooring";
        flooring.floorpaperTier1 = Art(288, 144, new Color32(200, 30, 30, 255));
        Database.Register(flooring);
        // Holding item 9100 is what makes Set Flooring lay this flooring.
        player.SetUseItem(9100, 0, true);
        // Barn number 2 comes from this scene name, matching the Key(2) read at the end.
        ScenePortalManager.Instance.ChangeScene(Vector2.zero, "Tier1Barn2", null, null, null);
        for (int i = 0; i < 120; i++) StandIn.Step();
        Sprite barnFloor = Art(792, 288, new Color32(90, 60, 30, 255));
        MeshGenerator floor = EnterBarn(barnFloor);

        Assert.Equal(new List<string> { "Set Flooring", "Restore Barn Floor" }, player.Interactions.FirstInteractable.InteractionPoint.interactionText);
        // F takes the first option, Set Flooring, and swaps the floor's sprite for one named
        // "MelveLin.BarnFloor".
        StandIn.SetKey(KeyCode.F, true); StandIn.Step(); StandIn.SetKey(KeyCode.F, false); StandIn.Step();
        Assert.Equal("MelveLin.BarnFloor", floor.sprite.name);

        GameSave.Instance.SaveGame();
        GameSave.Instance.LoadCharacter(0);
        GameSave.Instance.LoadGame();
        StandIn.Step();
        // After the load, the old floor object shows the original art. Entering the barn again
        // lays the saved flooring once more.
        Assert.Same(barnFloor, floor.sprite);
        floor = EnterBarn(barnFloor);
        Assert.Equal("MelveLin.BarnFloor", floor.sprite.name);

        // The right-click takes the second option, Restore Barn Floor, which brings back the
        // original sprite and stores 0 for barn 2.
        StandIn.SetMouseButton(1, true); StandIn.Step(); StandIn.SetMouseButton(1, false); StandIn.Step();
        Assert.Same(barnFloor, floor.sprite);
        Assert.Equal(0, GameSave.Instance.GetProgressIntWorld(BarnFlooringData.Key(2)));
    }

    sealed class Port : IBarnFlooringPort
    {
        public object World { get; } = new object();
        public bool Alive => true;
        public bool Enabled => true;
        public bool CanEdit => true;
        public int HeldItem { get; set; }
        public int Stored, Restores;
        public string Applied;
        public int Read() => Stored;
        public void Write(int item) => Stored = item;
        /// <summary>
        /// Item 404 stands for art that fails to load: missing is called, so the session must
        /// neither store nor apply it.
        /// </summary>
        public void Load(int item, Action<object> ready, Action missing) { if (item == 404) missing(); else ready("art " + item); }
        public bool Apply(object art) { Applied = (string)art; return true; }
        public void Restore() { Applied = null; Restores++; }
    }

    [Fact]
    public void SessionLaysOnlyHeldFlooringThatLoadsAndBarnNamesAreChecked()
    {
        var port = new Port();
        var session = new BarnFlooringSession(port);
        // With nothing held, Select stores and applies nothing. With 404 the load fails and
        // nothing is stored. With 9100 the item is stored and "art 9100" applied. Reset clears
        // both through Restore.
        session.Select();
        Assert.Equal((0, null), (port.Stored, port.Applied));
        port.HeldItem = 404;
        session.Select();
        Assert.Equal((0, null), (port.Stored, port.Applied));
        port.HeldItem = 9100;
        session.Select();
        Assert.Equal((9100, "art 9100"), (port.Stored, port.Applied));
        session.Reset();
        Assert.Equal((0, null), (port.Stored, port.Applied));

        // Tier1Barn3 gives 3 and Tier1Barn4 is refused. Removed gives 1 for "Barn1" with 0 but
        // refuses it with 2.
        Assert.True(BarnFlooringData.Number("Tier1Barn3", out int number) && number == 3);
        Assert.False(BarnFlooringData.Number("Tier1Barn4", out _));
        Assert.True(BarnFlooringData.Removed("Barn1", 0, out number) && number == 1);
        Assert.False(BarnFlooringData.Removed("Barn1", 2, out _));
    }
}

// J24: the unread chat badge and its sound.
public class J24UnreadChatTests
{
    static ChatNotifications Badge() => UnityEngine.Object.FindObjectOfType<ChatNotifications>();
    /// <summary>
    /// Reads the private _unread count through reflection, because the test checks the count
    /// directly.
    /// </summary>
    static int Unread() => (int)HarmonyLib.AccessTools.Field(typeof(ChatNotifications), "_unread").GetValue(Badge());

    [Fact]
    public void MessagesWhileChatIsClosedRaiseTheBadgeAndOpeningChatOrClickingItClearsIt()
    {
        PluginStartTests.Start();
        GameManager.Multiplayer = true;
        try
        {
            // The badge plays this clip, so the same instance must be played twice at volume 0.6
            // for the two messages.
            AudioClip bubble = AudioClip.Create("Chat Bubble", 4410, 1, 44100, false);
            ChatWindow.Instance.ReceiveMessage("Ann", "hi");
            ChatWindow.Instance.ReceiveMessage("Ann", "are you there?");
            StandIn.Step();
            Assert.Equal(2, Unread());
            Assert.Equal(new[] { bubble, bubble }, AudioManager.Instance.Played);
            Assert.Equal(new[] { .6f, .6f }, AudioManager.Instance.Volumes);

            // Return is held across two steps to open chat, which clears the count. A message that
            // arrives while chat is open adds nothing.
            StandIn.SetKey(KeyCode.Return, true); StandIn.Step(); StandIn.Step();
            Assert.Equal(0, Unread());
            ChatWindow.Instance.ReceiveMessage("Ann", "read at once");
            Assert.Equal(0, Unread());
            StandIn.SetKey(KeyCode.Return, false);
            StandIn.SetKey(KeyCode.Escape, true); StandIn.Step(); StandIn.SetKey(KeyCode.Escape, false);

            ChatWindow.Instance.ReceiveMessage("Ann", "bye");
            // These screen coordinates place the pointer over the badge, which PointerOver
            // confirms before the click clears the count.
            StandIn.MousePosition = new Vector3(1874f, 968f, 0f);
            StandIn.Step();
            Assert.True(Badge().PointerOver);
            StandIn.SetMouseButton(0, true); StandIn.Step(); StandIn.SetMouseButton(0, false);
            Assert.Equal(0, Unread());
        }
        finally { GameManager.Multiplayer = false; }
    }

    [Fact]
    public void VolumeZeroIsSilentAndBadgeOffCountsNothing()
    {
        PluginStartTests.Start();
        GameManager.Multiplayer = true;
        try
        {
            AudioClip.Create("chat_bubble", 4410, 1, 44100, false);
            SettingsState settings = RuntimeHost.GetSettings(null);
            // At volume 0 messages still count but nothing is played.
            settings.UnreadChatVolume = 0;
            ChatWindow.Instance.ReceiveMessage("Ann", "hi");
            Assert.Equal(1, Unread());
            Assert.Empty(AudioManager.Instance.Played);
            // With the badge turned off the count reads 0 after the next step.
            settings.UnreadChatBadgeEnabled = false;
            ChatWindow.Instance.ReceiveMessage("Ann", "hi");
            StandIn.Step();
            Assert.Equal(0, Unread());
        }
        finally { GameManager.Multiplayer = false; }
    }

    [Fact]
    public void BumpCrestsHoldsThenSettlesToOne()
    {
        var bump = new ChatNotificationBump();
        // Restarting at time 10 gives PeakScale at 10.05 and about 1.09 at 10.13. By 10.25 the
        // scale is 1 and the bump is no longer Active.
        bump.Restart(10);
        Assert.Equal(ChatNotificationBump.PeakScale, bump.ScaleAt(10.05));
        Assert.Equal(1.09f, bump.ScaleAt(10.13), 3);
        Assert.Equal(1f, bump.ScaleAt(10.25));
        Assert.False(bump.Active);
    }
}
