/*
 * Plays through the chest tab features against a placed chest: adding and editing tabs, moving
 * items in, searching, and affinity routing on quick-move, the same-items button and an Automatic
 * Collector. It also covers crafting from tab contents and restoring tab records from a recovery
 * copy after a save loses them. The UI tests start from PlacedChest, open the chest with F and
 * close it with Escape. They work the UI through Click and Type, which send pointer and text
 * events to named parts found by Part. Tab contents are read through ItemIcon.ExternalInventory,
 * the page of the shown tab. After each load the chest is fetched again from its tile. The last
 * two tests check StashTabsData and StashStackTransfer without any UI.
 */
using System;
using System.Linq;
using MelveLin;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Wish;
using Xunit;
using Button = UnityEngine.UI.Button;
using static MelveLin.Tests.Play;

namespace MelveLin.Tests;

// J13-J17: chest tabs, chest search, affinity routing, crafting from tabs and the recovery copy.
public class J13ChestTabsTests
{
    /// <summary>
    /// Sorted by name, Copper Ore (Ore) comes before Oak Log (Wood), and the name-sort check
    /// depends on that order.
    /// </summary>
    const int Ore = 2001, Wood = 2002;

    // The start, a player with a backpack beside a placed chest, and two items the database knows.
    static Chest PlacedChest()
    {
        PluginStartTests.Start();
        var player = Player.Instance;
        Item(Ore, "Copper Ore", ItemCategory.Resource);
        Item(Wood, "Oak Log", ItemCategory.Resource);
        var prefab = new GameObject("Chest prefab").AddComponent<Chest>();
        prefab.id = 1000;
        GameManager.RegisterDecorationPrefab(1000, prefab);
        // The chest stands at tile (12, 12, 0), and the save and load tests look it up again at
        // that tile.
        var chest = (Chest)GameManager.Instance.SetDecorationSubTile(new Vector3Int(12, 12, 0), prefab, 0, out _);
        // Added as an interactable so that pressing F opens it.
        player.Interactions.AddInteractable(chest);
        for (int i = 0; i < 3; i++) StandIn.Step();
        return chest;
    }

    static void Item(int id, string name, ItemCategory category)
    {
        var data = ScriptableObject.CreateInstance<ItemData>();
        data.id = id; data.name = name; data.category = category;
        PSS.Database.Register(data);
        // Each item also gets a sell info entry with stack size 999. J15 lowers Ore's to 10 for
        // the collector.
        ItemInfoDatabase.Instance.allItemSellInfos[id] = new ItemSellInfo { name = name, stackSize = 999 };
    }

    /// <summary>
    /// Takes the last match in GetComponentsInChildren order, inactive parts included, when several
    /// share a name. Last throws if none matches.
    /// </summary>
    static T Part<T>(Component root, string name) where T : Component =>
        root.GetComponentsInChildren<T>(true).Last(part => part.name == name);

    internal static void Click(Component target)
    {
        var click = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
        // Every click handler on the component gets the same left-button event, then one step lets
        // the UI react.
        foreach (var handler in target.GetComponents<IPointerClickHandler>()) handler.OnPointerClick(click);
        StandIn.Step();
    }

    /// <summary>
    /// The text may start with \b characters to erase what the field already holds.
    /// </summary>
    static void Type(Component field, string text) { Click(field); StandIn.TypeText(text); StandIn.Step(); }

    [Fact]
    public void J13TabsAreAddedSetUpAndKeepTheirItemsThroughASaveAndLoad()
    {
        var chest = PlacedChest();
        var backpack = Player.Instance.PlayerInventory;
        backpack.AddItemToSpecificSlot(new NormalItem(Wood), 3, 12);
        backpack.AddItemToSpecificSlot(new NormalItem(Ore), 7, 13);
        Press(KeyCode.F);
        var tabs = chest.GetComponentsInChildren<StashTabButton>(true);
        // A new chest shows four tabs.
        Assert.Equal(4, tabs.Count(tab => tab.gameObject.activeSelf));

        // "+" adds a fifth tab and opens its settings: name, colour, expanded grid, sort by name, auto-sort.
        Click(Part<Button>(chest, "+"));
        Assert.Equal(5, tabs.Count(tab => tab.gameObject.activeSelf));
        var editor = Part<RectTransform>(chest, "Stash tab settings");
        Assert.True(editor.gameObject.activeSelf);
        // Five backspaces clear the default name before Ores is typed and entered.
        Type(Part<PropertyNameField>(editor, "Tab name"), "\b\b\b\b\bOres\n");
        // The second unnamed button in the editor is the colour that the face check below expects.
        Click(editor.GetComponentsInChildren<Button>(true).Where(b => b.name == "").ElementAt(1));
        Click(Part<Toggle>(editor, "Use Expanded Chest"));
        // The sort picker is the only button whose label ends in ▾. Single fails if the editor
        // shows none, or more than one.
        Click(editor.GetComponentsInChildren<Button>(true).Single(b => b.GetComponentInChildren<TMPro.TMP_Text>(true).text.EndsWith("▾")));
        Click(Part<Button>(editor, "Name (A–Z)"));
        Click(Part<Toggle>(editor, "Auto Sort"));
        Click(Part<Button>(editor, "Save"));
        Assert.False(editor.gameObject.activeSelf);
        Assert.Equal("Ores", tabs[4].GetComponentInChildren<TMPro.TMP_Text>().text);
        Assert.Equal("RGBA(0.795, 0.224, 0.189, 1.000)", Part<Image>(tabs[4], "Tab face").color.ToString()); // red, lit as the shown tab

        // The backpack goes into the shown tab, sorted by name, and stays there through closing, saving and loading.
        Click(Part<Button>(chest, "TransferAllToChestButton"));
        var page = ItemIcon.ExternalInventory;
        // Copper Ore sorts before Oak Log, so the page starts with Ore, then Wood. The 180 slots
        // follow the expanded grid chosen above.
        Assert.Equal(new[] { Ore, Wood }, page.Items.Take(2).Select(slot => slot.id));
        Assert.Equal(180, page.Items.Count);
        // No ore is left in the backpack and none is in the chest's own inventory, so all seven
        // are in the new tab.
        Assert.Equal(0, backpack.GetAmount(Ore) + chest.sellingInventory.GetAmount(Ore));
        Press(KeyCode.Escape);
        Assert.Null(UIHandler.Instance.ExternalUI);
        GameSave.Instance.SaveGame();
        GameSave.Instance.LoadCharacter(0);
        GameSave.Instance.LoadGame();
        // Loading places the chest again, so it is fetched again from its tile and re-added before
        // F.
        chest = (Chest)GameManager.Instance.GetObjectSubTile(new Vector3Int(12, 12, 0));
        Player.Instance.Interactions.AddInteractable(chest);
        Press(KeyCode.F);
        tabs = chest.GetComponentsInChildren<StashTabButton>(true);
        Assert.Equal("Ores", tabs[4].GetComponentInChildren<TMPro.TMP_Text>().text);
        Click(tabs[4]);
        // The name sort survived the save: 7 ore, then 3 wood.
        Assert.Equal(new[] { 7, 3 }, ItemIcon.ExternalInventory.Items.Take(2).Select(slot => slot.amount));
    }

    // The picture of the stack in slot `index` of the shown tab is dimmed when its alpha is below one.
    static bool Dimmed(int index) =>
        ItemIcon.ExternalInventory.Items[index].slot.GetComponentInChildren<ItemIcon>().transform.Find("Image").GetComponent<Image>().color.a < 1f;

    [Fact]
    public void J14SearchDimsWhatDoesNotMatchMarksTabsWithMatchesAndIsRemembered()
    {
        var chest = PlacedChest();
        var backpack = Player.Instance.PlayerInventory;
        backpack.AddItemToSpecificSlot(new NormalItem(Wood), 3, 12);
        Press(KeyCode.F);
        // Wood is moved while the first tab is shown and ore after switching to the second, so
        // each tab holds one kind.
        Click(Part<Button>(chest, "TransferAllToChestButton"));
        var tabs = chest.GetComponentsInChildren<StashTabButton>(true);
        Click(tabs[1]);
        backpack.AddItemToSpecificSlot(new NormalItem(Ore), 7, 12);
        Click(Part<Button>(chest, "TransferAllToChestButton"));
        Click(tabs[0]);

        var search = Part<StashSearchInput>(chest, "Search items");
        string Face(int tab) => Part<Image>(tabs[tab], "Tab face").color.ToString();
        // The face colour of a tab with no matches.
        string grey = ((Color)new Color32(86, 86, 86, 255)).ToString();
        // ore matches Copper Ore only. The wood in slot 0 of the first tab is dimmed and that
        // tab's face turns grey, while the second tab keeps its colour.
        Type(search, "ore");
        Assert.True(Dimmed(0));
        Assert.Equal(grey, Face(0));
        Assert.NotEqual(grey, Face(1));
        // Negation, a quoted phrase, a regular expression and a quoted affinity term each select
        // the wood and not the ore.
        foreach (string query in new[] { "!ore", "\"oak log\"", "/^oak/", "\"affinity: Woods\"" })
        {
            // As many backspaces as the current text has characters clear the field before each
            // query.
            Type(search, new string('\b', search.text.Length) + query);
            Assert.False(Dimmed(0), query);
            Assert.Equal(grey, Face(1));
        }

        // A bad query shows what is wrong and dims nothing.
        Type(search, new string('\b', search.text.Length) + "\"oak");
        // Problems with the query are shown in the field's Label child.
        var issue = search.transform.Find("Label").GetComponent<TMPro.TMP_Text>();
        Assert.Equal("Close the quoted search term.", issue.text);
        Assert.True(issue.gameObject.activeSelf);
        // Four backspaces remove the unclosed "oak, and /[/ leaves a character class unterminated.
        Type(search, "\b\b\b\b/[/");
        Assert.Equal("Invalid search pattern.", issue.text);
        // A query that cannot be read dims no stack and greys no tab.
        Assert.False(Dimmed(0));
        Assert.NotEqual(grey, Face(1));

        // The text is remembered when the chest is opened again.
        Type(search, "\b\b\bore\n");
        Press(KeyCode.Escape);
        Assert.Null(UIHandler.Instance.ExternalUI);
        Press(KeyCode.F);
        Assert.Equal("ore", Part<StashSearchInput>(chest, "Search items").text);
        Assert.True(Dimmed(0));
    }

    // Opens the tab's settings, picks the affinity and saves.
    static void GiveAffinity(Chest chest, int tab, string affinity)
    {
        Click(chest.GetComponentsInChildren<StashTabButton>(true)[tab]);
        Click(Part<Button>(chest, "Tab Settings"));
        var editor = Part<RectTransform>(chest, "Stash tab settings");
        // The steps run in order: the button labelled None, the affinity's toggle, Done, then
        // Save, which keeps the edit.
        Click(Part<Button>(editor, "None"));
        Click(Part<Toggle>(editor, affinity));
        Click(Part<Button>(editor, "Done"));
        Click(Part<Button>(editor, "Save"));
    }

    static void ShiftClick(Inventory inventory, int slot)
    {
        // Shift is stepped in before the pointer-down, so the quick-move sees it held. It is
        // released with a step afterwards, so later clicks are plain.
        StandIn.SetKey(KeyCode.LeftShift, true);
        StandIn.Step();
        inventory.Items[slot].slot.GetComponentInChildren<ItemIcon>().OnPointerDown(new PointerEventData(EventSystem.current));
        StandIn.SetKey(KeyCode.LeftShift, false);
        StandIn.Step();
    }

    [Fact]
    public void J15AffinityTabTakesMatchingItemsOnQuickMoveAndSameAndCollectorOverflow()
    {
        var chest = PlacedChest();
        var backpack = Player.Instance.PlayerInventory;
        backpack.AddItemToSpecificSlot(new NormalItem(Ore), 7, 12);
        backpack.AddItemToSpecificSlot(new NormalItem(Ore), 2, 13);
        backpack.AddItemToSpecificSlot(new NormalItem(Wood), 3, 14);
        Press(KeyCode.F);
        // Tab 1 gets the Ores affinity and tab 0 is then shown, so routing, not the shown tab,
        // decides where ore goes.
        GiveAffinity(chest, 1, "Ores");
        Click(chest.GetComponentsInChildren<StashTabButton>(true)[0]);

        // Quick-move sends ore to the Ores tab while the first tab is shown; wood, with no tab of its own, to the shown tab.
        ShiftClick(backpack, 12);
        ShiftClick(backpack, 14);
        Assert.Equal(2, backpack.GetAmount(Ore));
        Assert.Equal(0, chest.sellingInventory.GetAmount(Ore));
        Assert.Equal(3, chest.sellingInventory.GetAmount(Wood));
        // SAME moves the rest of the ore to its tab, merged into the stack there, and more wood onto the shown stack.
        backpack.AddItemToSpecificSlot(new NormalItem(Wood), 1, 15);
        // The same-items button empties the backpack of ore and wood. The 2 ore join the 7 in tab
        // 1 to make 9, and the 1 wood joins the 3 to make 4.
        Click(Part<Button>(chest, "TransferSimilarToChestButton"));
        Assert.Equal(0, backpack.GetAmount(Ore) + backpack.GetAmount(Wood));
        Assert.Equal(4, chest.sellingInventory.Items[0].amount);
        Click(chest.GetComponentsInChildren<StashTabButton>(true)[1]);
        // 9 in the first slot and an empty second slot show that the two ore were merged into the
        // existing stack.
        Assert.Equal(new[] { 9, 0 }, ItemIcon.ExternalInventory.Items.Take(2).Select(slot => slot.amount));
        Press(KeyCode.Escape);

        // A full Automatic Collector puts the ore it cannot hold into its Ores tab overnight.
        var prefab = new GameObject("Collector prefab").AddComponent<AutoCollector>();
        prefab.id = 10598;
        GameManager.RegisterDecorationPrefab(10598, prefab);
        var collector = (Chest)GameManager.Instance.SetDecorationSubTile(new Vector3Int(30, 30, 0), prefab, 0, out _);
        Player.Instance.Interactions.AddInteractable(collector);
        // The chest is taken off the interactables so that F opens the collector at (30, 30).
        Player.Instance.Interactions.RemoveInteractable(chest);
        // With Ore's stack size at 10, the collector keeps 300 of the 305 produced ore in its own
        // inventory, and the other 5 go to its Ores tab (tab 2).
        ItemInfoDatabase.Instance.allItemSellInfos[Ore].stackSize = 10;
        Press(KeyCode.F);
        GiveAffinity(collector, 2, "Ores");
        Press(KeyCode.Escape);
        // 305 ore are queued as produce for this scene and delivered when the day ends.
        DecorationUpdater.AddProduce(ScenePortalManager.ActiveSceneIndex, new NormalItem(Ore), 305);
        DayCycle.Instance.EndDay();
        StandIn.Step();
        // Morning: the player closes the night's summary, and the scene is built again from the save.
        Press(KeyCode.F);
        // Decorations are loaded again, so the collector is fetched anew from its tile.
        GameManager.Instance.LoadSceneDecorations(ScenePortalManager.ActiveSceneIndex);
        collector = (Chest)GameManager.Instance.GetObjectSubTile(new Vector3Int(30, 30, 0));
        Player.Instance.Interactions.AddInteractable(collector);
        Press(KeyCode.F);
        Assert.Equal(300, collector.sellingInventory.GetAmount(Ore));
        Click(collector.GetComponentsInChildren<StashTabButton>(true)[2]);
        Assert.Equal(5, ItemIcon.ExternalInventory.GetAmount(Ore));
    }

    // Five ore from the bag go into the chest's second tab, and the chest is closed.
    static void StoreOreInSecondTab(Chest chest)
    {
        Player.Instance.PlayerInventory.AddItemToSpecificSlot(new NormalItem(Ore), 5, 12);
        Press(KeyCode.F);
        Click(chest.GetComponentsInChildren<StashTabButton>(true)[1]);
        Click(Part<Button>(chest, "TransferAllToChestButton"));
        Press(KeyCode.Escape);
    }

    [Fact]
    public void J16CraftingCountsAndTakesItemsInATabOnlyWhenItsToggleAllowsIt()
    {
        var chest = PlacedChest();
        // Two ore go into the first tab, then five into the second.
        Player.Instance.PlayerInventory.AddItemToSpecificSlot(new NormalItem(Ore), 2, 12);
        Press(KeyCode.F);
        Click(Part<Button>(chest, "TransferAllToChestButton"));
        Press(KeyCode.Escape);
        StoreOreInSecondTab(chest);
        var prefab = new GameObject("Table prefab").AddComponent<CraftingTable>();
        prefab.id = 1500;
        GameManager.RegisterDecorationPrefab(1500, prefab);
        var table = (CraftingTable)GameManager.Instance.SetDecorationSubTile(new Vector3Int(18, 12, 0), prefab, 0, out _);
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        // The recipe needs 3 ore. The first tab's 2 are not enough alone, so whether the second
        // tab's 5 count decides CanCraft.
        recipe.Input.Add(new SerializedItemDataAmount { id = Ore, amount = 3 });
        recipe.output2 = new SerializedItemDataAmount { id = Wood, amount = 1 };
        // An extra tab's "Use for crafting" starts off: its ore is not counted.
        Assert.False(table.CanCraft(recipe, 1));

        Press(KeyCode.F);
        Click(chest.GetComponentsInChildren<StashTabButton>(true)[1]);
        Click(Part<Button>(chest, "Tab Settings"));
        Click(Part<Toggle>(chest, "Use for crafting"));
        Click(Part<Button>(chest, "Save"));
        Press(KeyCode.Escape);
        // With the toggle on, the second tab's ore counts too: 2 + 5 = 7, which is at least 3.
        Assert.True(table.CanCraft(recipe, 1));
        // The closed chest gives the first tab's two ore and one from the second; the game is saved.
        table.Craft(recipe, 1);
        Assert.Equal(1, recipe.timesCrafted);
        GameSave.Instance.SaveGame();
        Press(KeyCode.F);
        Click(chest.GetComponentsInChildren<StashTabButton>(true)[0]);
        // Tab 0 went from 2 ore to 0 and tab 1 from 5 to 4, as the save read back below confirms.
        Assert.Equal(0, ItemIcon.ExternalInventory.GetAmount(Ore));
        Click(chest.GetComponentsInChildren<StashTabButton>(true)[1]);
        Assert.Equal(4, ItemIcon.ExternalInventory.GetAmount(Ore));
        Press(KeyCode.Escape);
        // The save holds the same.
        Assert.Equal(4, LoadAndOpenSecondTab().GetAmount(Ore));
        // After loading, the chest's own inventory also holds no ore.
        Assert.Equal(0, ((Chest)GameManager.Instance.GetObjectSubTile(new Vector3Int(12, 12, 0))).sellingInventory.GetAmount(Ore));
    }

    // Loads the save from disk as the game does, and opens the chest's second tab.
    static Inventory LoadAndOpenSecondTab()
    {
        GameSave.Instance.LoadCharacter(0);
        GameSave.Instance.LoadGame();
        // Loading places the chest again, so it is fetched from (12, 12, 0) and re-added as an
        // interactable before F.
        var chest = (Chest)GameManager.Instance.GetObjectSubTile(new Vector3Int(12, 12, 0));
        Player.Instance.Interactions.AddInteractable(chest);
        Press(KeyCode.F);
        Click(chest.GetComponentsInChildren<StashTabButton>(true)[1]);
        // The page is taken while the tab is shown and returned after Escape, so callers read its
        // amounts after the chest has closed.
        var page = ItemIcon.ExternalInventory;
        Press(KeyCode.Escape);
        return page;
    }

    [Fact]
    public void J17ASaveLosingItsTabRecordsGetsThemBackFromTheRecoveryCopyWhoseReceiptMatches()
    {
        var chest = PlacedChest();
        StoreOreInSecondTab(chest);
        GameSave.Instance.SaveGame();
        // Saving leaves exactly one .stash recovery copy under the config folder, and Single fails
        // otherwise. Its bytes are kept so the copy can be restored later.
        string copy = System.IO.Directory.GetFiles(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "MelveLin", "chest-tabs-recovery"), "*.stash", System.IO.SearchOption.AllDirectories).Single();
        byte[] staged = System.IO.File.ReadAllBytes(copy);

        // The save on disk loses the chest's tab record.
        string file = System.IO.Path.Combine(SaveLoadingSystem.Folder, "Host.save");
        var save = SaveLoadingSystem.Read(file);
        // The tab record is keyed by the stable hash of the chest's anchor key. Remove returning
        // true proves the record was there, and the save is then written back with MemoryPack.
        Assert.True(save.worldData.Progress.Remove(Utilities.GetStableHashCode(StashTabsData.Key(AutomationNative.Anchor(chest)))));
        System.IO.File.WriteAllBytes(file, MemoryPack.MemoryPackSerializer.Serialize(save));

        // A copy that does not match its receipt is not replayed.
        System.IO.File.WriteAllBytes(copy, staged.Concat(new byte[] { 0 }).ToArray());
        Assert.Equal(0, LoadAndOpenSecondTab().GetAmount(Ore));
        // With the original bytes restored, the next load replays the copy and the 5 ore return.
        System.IO.File.WriteAllBytes(copy, staged);
        Assert.Equal(5, LoadAndOpenSecondTab().GetAmount(Ore));
    }

    [Fact]
    public void TabsStopAtEightAndOnlyAnEmptyExtraTabCanBeDeleted()
    {
        var chest = PlacedChest();
        Player.Instance.PlayerInventory.AddItemToSpecificSlot(new NormalItem(Ore), 5, 12);
        Press(KeyCode.F);
        var add = Part<Button>(chest, "+");
        // Four tabs plus five clicks make eight, the cap, so the add button is disabled.
        for (int i = 0; i < 5; i++) Click(add);
        var tabs = chest.GetComponentsInChildren<StashTabButton>(true);
        Assert.Equal(8, tabs.Count(tab => tab.gameObject.activeSelf));
        Assert.False(add.interactable);

        // The shown (eighth) tab holds ore: it cannot be deleted and says why.
        Click(Part<Button>(chest, "TransferAllToChestButton"));
        Click(Part<Button>(chest, "Tab Settings"));
        var delete = Part<Button>(chest, "Delete Tab");
        Assert.False(delete.interactable);
        Assert.Contains("Empty this tab to delete it", Part<RectTransform>(chest, "Stash tab settings").GetComponentsInChildren<TMPro.TMP_Text>(true).Select(label => label.text));
        // Cancel leaves the ore tab as it was. The seventh tab, tabs[6], is empty and can be
        // deleted.
        Click(Part<Button>(chest, "Cancel"));
        Click(tabs[6]);
        Click(Part<Button>(chest, "Tab Settings"));
        Click(delete);
        Assert.Equal(7, tabs.Count(tab => tab.gameObject.activeSelf));
        // After the deletion, the ore that was in the eighth tab is found under tabs[6].
        Click(tabs[6]); // the ore tab moved down into the freed place
        Assert.Equal(5, ItemIcon.ExternalInventory.GetAmount(Ore));
    }

    [Fact]
    public void TabRecordsKeepTheirSettingsAndRefuseBadEdits()
    {
        // An empty record decodes to the four starting tabs, and deleting the first tab is refused
        // even though it is empty.
        var data = StashTabsData.Decode("", 30);
        Assert.Equal(4, data.Tabs.Count);
        Assert.False(data.DeleteEmpty(0));
        // The name is trimmed to Ores, as the read-back below shows.
        data.Edit(1, "  Ores ", 3, StashAffinity.Ores);
        data.Tabs[1].Sort = StashSort.RarityDescending;
        data.Tabs[1].Items[4] = new InventoryItemData { Item = new NormalItem(Ore), Amount = 6 };
        // Tab 1 now holds 6 ore in slot 4, so deleting it is refused.
        Assert.False(data.DeleteEmpty(1));
        Assert.Throws<ArgumentException>(() => data.Edit(2, "two\nlines", 0, StashAffinity.None));

        // Encode and Decode are given the same 30, and the name, colour 3, affinity, sort and the
        // stack of 6 all come back.
        var read = StashTabsData.Decode(data.Encode(30), 30);
        Assert.Equal(("Ores", 3, StashAffinity.Ores, StashSort.RarityDescending, 6), (read.Tabs[1].Name, read.Tabs[1].Color, read.Tabs[1].Affinities, read.Tabs[1].Sort, read.Tabs[1].Items[4].Amount));
        Assert.Equal(1, read.AffinityIndex(StashAffinity.Ores));
        // Key and TryAnchor round-trip an anchor, including its negative Z.
        Assert.True(StashTabsData.TryAnchor(StashTabsData.Key(new AutomationAnchor { Scene = 2, X = 5, Y = 6, Z = -1, Item = 1000 }), out var at));
        Assert.Equal(-1, at.Z);
        Assert.False(StashTabsData.LooksLikeRecord("2AAAA"));
    }

    [Fact]
    public void StackTransferTopsUpEqualStacksBeforeFillingEmptySlots()
    {
        var target = new System.Collections.Generic.Dictionary<short, InventoryItemData>
        {
            [1] = new InventoryItemData { Item = new NormalItem(Ore), Amount = 8 },
            [2] = new InventoryItemData { Item = new NormalItem(Wood), Amount = 1 },
        };
        // 15 ore move with stack size 10 into 4 slots. Slot 1 is topped up from 8 to 10 (2 ore),
        // then empty slot 0 gets 10 and slot 3 gets 3, while slot 2 holds wood and is skipped. The
        // keys list slots in fill order and the values hold their new amounts.
        var plan = StashStackTransfer.Plan(new NormalItem(Ore), 15, 10, 4, target, out int moved);
        Assert.Equal(15, moved);
        Assert.Equal(new short[] { 1, 0, 3 }, plan.Keys);
        Assert.Equal(new[] { 10, 10, 3 }, plan.Values.Select(stack => stack.Amount));
        // Asking for 50 moves only 22: 2 into slot 1 and 10 each into slots 0 and 3. The rest is
        // left over.
        StashStackTransfer.Plan(new NormalItem(Ore), 50, 10, 4, target, out moved);
        Assert.Equal(22, moved);
        Assert.Equal(1, StashStackTransfer.Destination(new NormalItem(Wood), 1, 0, target.Values));
        Assert.Equal(0, StashStackTransfer.Destination(new NormalItem(Wood), -1, 0, target.Values));
        // An item that matches none of the target stacks gets -1 when -1 is passed.
        Assert.Equal(-1, StashStackTransfer.Destination(new NormalItem(Ore + 5), -1, 0, target.Values));
    }
}
