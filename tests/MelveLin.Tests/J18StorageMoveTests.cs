/*
 * Tests moving a placed chest together with its contents. One route packs it with Ctrl+Shift+P
 * into a reserved hotbar slot and places it later; the other picks it up with a right-click and
 * drops it with a left-click. Other tests cover refusals for distance, a full hotbar and an
 * unplaced pack, and finishing a placement that a reload cut off. Scene builds the shared world
 * each test starts from, and PressPack, Click and SaveAndLoad drive input and persistence through
 * StandIn steps. Axes reads the saved decoration record rather than the live chest, so assertions
 * check what was persisted.
 */
using System.Collections.Generic;
using System.Linq;
using MelveLin;
using MemoryPack;
using PSS;
using UnityEngine;
using Wish;
using Xunit;

namespace MelveLin.Tests;

// J18: moving storage with its contents.
public class J18StorageMoveTests
{
    /// <summary>
    /// Used as the item id, the prefab id and the Item of every anchor Axes looks up, so all three
    /// must stay equal for the lookups to find the chest.
    /// </summary>
    const int ChestId = 1500;

    // A chest item that places a plain chest, the player's inventory, the host's setting on, and a chest
    // holding 7 axes placed at sub-tile (12, 6), under the mouse and near the player.
    static Chest Scene()
    {
        PluginStartTests.Start();
        Player player = Player.Instance;
        player.Camera.transform.position = new Vector3(0, 0, -10);
        // The player stands at x = 2, close to the chest; the distance test later moves them to x
        // = 9 to get the "Move closer" refusal.
        player.transform.position = new Vector3(2f, 0f, 0f);
        var prefab = new GameObject("Chest").AddComponent<Chest>();
        prefab.id = ChestId;
        var placer = new GameObject("Chest placer").AddComponent<Placeable>();
        placer.Decoration = prefab;
        placer.SetPreviewSprite(Sprite.Create(new Texture2D(16, 16), new Rect(0, 0, 16, 16), Vector2.zero));
        var item = ScriptableObject.CreateInstance<ItemData>();
        item.id = ChestId; item.name = "Wood Chest"; item.useItem = placer;
        Database.Register(item);
        GameManager.RegisterDecorationPrefab(ChestId, prefab);
        RuntimeHost.GetSettings(null).StoragePickupEnabled = true;
        // The fourth argument carries the contents, as the Placing test passes parcel.Contents
        // there; null places an empty chest that is filled below.
        GameManager.Instance.SetDecorationSubTile(new Vector3Int(12, 6, 0), ChestId, ScenePortalManager.ActiveSceneIndex, null, false, true, false, false, false, 0, false, null);
        Chest chest = (Chest)GameManager.Instance.GetObjectSubTile(new Vector3Int(12, 6, 0));
        // The player opens it, puts the axes in and closes it.
        chest.Interact(0);
        chest.sellingInventory.AddItem(3000, 7);
        chest.EndInteract(0);
        // This is the same world point the move test right-clicks, so the chest is the object
        // under the cursor when the pack key is pressed.
        StandIn.MousePosition = player.Camera.WorldToScreenPoint(new Vector3(2.02f, 2.2f, 0f));
        // The host's state follows its setting within a second.
        for (int i = 0; i < 70; i++) StandIn.Step();
        return chest;
    }

    /// <summary>
    /// Ctrl, Shift and P are held down together for exactly one step and then released in reverse
    /// order. The 90 steps afterwards let the pack and its notice finish before the caller reads
    /// LastNotice.
    /// </summary>
    static void PressPack()
    {
        StandIn.SetKey(KeyCode.LeftControl, true); StandIn.SetKey(KeyCode.LeftShift, true); StandIn.SetKey(KeyCode.P, true);
        StandIn.Step();
        StandIn.SetKey(KeyCode.P, false); StandIn.SetKey(KeyCode.LeftShift, false); StandIn.SetKey(KeyCode.LeftControl, false);
        for (int i = 0; i < 90; i++) StandIn.Step();
    }

    /// <summary>
    /// The mouse is moved and stepped once before the button goes down, so the press happens over
    /// the target. The button is held for one step, and 30 steps let the result settle.
    /// </summary>
    static void Click(int button, Vector3 world)
    {
        StandIn.MousePosition = Player.Instance.Camera.WorldToScreenPoint(world);
        StandIn.Step();
        StandIn.SetMouseButton(button, true); StandIn.Step(); StandIn.SetMouseButton(button, false);
        for (int i = 0; i < 30; i++) StandIn.Step();
    }

    /// <summary>
    /// Returns -1 when no saved record or meta exists at the anchor, which is how tests assert that
    /// a chest has left a spot; 0 would mean a chest with no axes.
    /// </summary>
    static int Axes(Vector3Int at)
    {
        DecorationPositionData saved = AutomationNative.Saved(new AutomationAnchor { Scene = ScenePortalManager.ActiveSceneIndex, X = at.x, Y = at.y, Z = at.z, Item = ChestId });
        if (saved == null || saved.meta == null) return -1;
        // Sums Amount over every entry with ID 3000. In the pack test this returns 7 while 4 more
        // axes sit in the second tab, so items holds only the first tab.
        return MemoryPackSerializer.Deserialize<ChestData>(saved.meta).items.Values.Where(d => d.Item.ID() == 3000).Sum(d => d.Amount);
    }

    /// <summary>
    /// Null notification entries are skipped. The result is null when the stack is empty, which
    /// makes a notice assertion fail rather than throw.
    /// </summary>
    static string LastNotice() => NotificationStack.Instance.Notifications.Where(n => n != null).Select(n => n.Text).LastOrDefault();

    [Fact]
    public void CtrlShiftPPacksTheChestIntoTheHotbarAndPlacingPutsItBackWithItsItems()
    {
        Chest chest = Scene();
        // The player puts 4 more axes in its second tab and closes it.
        chest.Interact(0);
        // Passing true includes inactive buttons, so index 1 is the second tab. Clicking it makes
        // ItemIcon.ExternalInventory point at that tab before the axes are added.
        J13ChestTabsTests.Click(chest.GetComponentsInChildren<StashTabButton>(true)[1]);
        ItemIcon.ExternalInventory.AddItem(3000, 4);
        chest.EndInteract(0);
        StandIn.Step();
        // The game is saved and loaded again; the chest is not opened since.
        SaveAndLoad();
        PressPack();
        Inventory inventory = Player.Instance.Inventory;
        Assert.Null(GameManager.Instance.GetObjectSubTile(new Vector3Int(12, 6, 0)));
        // Single throws unless exactly one of hotbar slots 0 to 9 holds a reserved id, so this
        // also asserts that only one carrier was made.
        int slot = Enumerable.Range(0, 10).Single(i => StoragePickupData.Reserved(inventory.Items[i].id));
        Assert.Equal("Storage packed. Select its hotbar slot to place it.", LastNotice());

        // The carrier stays in the hotbar through a save and load; select it and left-click a free spot.
        SaveAndLoad();
        ((PlayerInventory)inventory).SetIndex(slot);
        // The asserts below expect this click to place the chest at sub-tile (24, 6).
        StandIn.MousePosition = Player.Instance.Camera.WorldToScreenPoint(new Vector3(4.1f, 1.5f, 0f));
        StandIn.Step();
        StandIn.SetMouseButton(0, true); StandIn.Step(); StandIn.SetMouseButton(0, false);
        for (int i = 0; i < 90; i++) StandIn.Step();
        Assert.Equal("Storage placed with all contents.", LastNotice());
        Assert.Equal(7, Axes(new Vector3Int(24, 6, 0)));
        chest = (Chest)GameManager.Instance.GetObjectSubTile(new Vector3Int(24, 6, 0));
        Assert.Equal(7, chest.sellingInventory.GetAmount(3000));
        // Placing releases the reservation on the slot's item.
        Assert.False(StoragePickupData.Reserved(inventory.Items[slot].id));
        chest.Interact(0);
        J13ChestTabsTests.Click(chest.GetComponentsInChildren<StashTabButton>(true)[1]);
        // The 4 axes put in the second tab survived both reloads and the move.
        Assert.Equal(4, ItemIcon.ExternalInventory.GetAmount(3000));
    }

    /// <summary>
    /// The character is loaded before the world.
    /// </summary>
    static void SaveAndLoad()
    {
        GameSave.Instance.SaveGame();
        GameSave.Instance.LoadCharacter(0);
        GameSave.Instance.LoadGame();
    }

    [Fact]
    public void RightClickThenLeftClickMovesTheChestAndEscapeLeavesItWhereItWas()
    {
        Scene();
        // The right-click picks the chest up and Escape cancels. The left-click that follows must
        // leave all 7 axes at (12, 6) and nothing at (24, 6).
        Click(1, new Vector3(2.02f, 2.2f, 0f));
        StandIn.SetKey(KeyCode.Escape, true); StandIn.Step(); StandIn.SetKey(KeyCode.Escape, false);
        Click(0, new Vector3(4.1f, 1.5f, 0f));
        Assert.Equal(7, Axes(new Vector3Int(12, 6, 0)));
        Assert.Equal(-1, Axes(new Vector3Int(24, 6, 0)));

        Click(1, new Vector3(2.02f, 2.2f, 0f));
        Click(0, new Vector3(4.1f, 1.5f, 0f));
        // Extra steps so the move's notice and the saved records are in place before the asserts.
        for (int i = 0; i < 60; i++) StandIn.Step();
        Assert.Equal("Storage moved with all contents.", LastNotice());
        Assert.Equal(7, Axes(new Vector3Int(24, 6, 0)));
        Assert.Equal(-1, Axes(new Vector3Int(12, 6, 0)));
        // IsType needs exactly Chest at the new spot, not only saved meta.
        Assert.IsType<Chest>(GameManager.Instance.GetObjectSubTile(new Vector3Int(24, 6, 0)));
    }

    [Fact]
    public void PackingIsRefusedFromAfarWithAFullHotbarAndWhileCarryingOne()
    {
        // The three refusals run in sequence, and each step leaves the state the next one needs.
        Scene();
        Player player = Player.Instance;
        Inventory inventory = player.Inventory;
        player.transform.position = new Vector3(9f, 0f, 0f);
        PressPack();
        Assert.Equal("Move closer to the storage.", LastNotice());

        player.transform.position = new Vector3(2f, 0f, 0f);
        // Fills slots 0 to 9 with one item 3000 each, so no hotbar slot is free.
        for (int i = 0; i < 10; i++) inventory.AddItemToSpecificSlot(new NormalItem(3000), 1, i);
        PressPack();
        Assert.Equal("Free one hotbar slot before picking up storage.", LastNotice());
        Assert.NotNull(GameManager.Instance.GetObjectSubTile(new Vector3Int(12, 6, 0)));

        // Freeing slot 4 alone is enough for the pack to succeed.
        inventory.RemoveItemAt(4);
        PressPack();
        Assert.Equal("Storage packed. Select its hotbar slot to place it.", LastNotice());
        // Puts a second chest on the emptied sub-tile, so there is something to pack while the
        // first carrier is still held.
        GameManager.Instance.SetDecorationSubTile(new Vector3Int(12, 6, 0), ChestId, ScenePortalManager.ActiveSceneIndex, null, false, true, false, false, false, 0, false, null);
        PressPack();
        Assert.Equal("Place your packed storage first.", LastNotice());
    }

    [Fact]
    public void APlacementInterruptedByAReloadIsFinishedFromTheSavedRecord()
    {
        Scene();
        PressPack();
        Inventory inventory = Player.Instance.Inventory;
        int slot = Enumerable.Range(0, 10).Single(i => StoragePickupData.Reserved(inventory.Items[i].id));
        Assert.True(StoragePickupNative.Catalog.Entries.ContainsKey(inventory.Items[slot].id));

        // The game stopped after the host saved the Placing record and wrote the chest at its new spot.
        GameSave save = GameSave.Instance;
        // The world progress string under StoragePickupData.Key holds the Base64 of the encoded
        // book, so it is decoded in two layers.
        var book = StoragePickupData.Decode(System.Convert.FromBase64String(save.GetProgressStringWorld(StoragePickupData.Key)));
        StorageParcel parcel = book.Parcels.Single();
        // These edits reproduce the saved state at the moment of the interruption: the target is
        // set to (4, 1), the phase to Placing, the book is written back, and the chest with the
        // parcel's contents is written at the target.
        parcel.Target = new AutomationAnchor { Scene = parcel.Source.Scene, X = 4, Y = 1, Z = 0, Item = ChestId };
        parcel.Phase = StoragePhase.Placing;
        save.SetProgressStringWorld(StoragePickupData.Key, System.Convert.ToBase64String(book.Encode(true)), false);
        GameManager.Instance.SetDecorationSubTile(new Vector3Int(4, 1, 0), ChestId, parcel.Source.Scene, parcel.Contents, false, true, false, false, false, 0, false, null);

        // The world is loaded again.
        save.CurrentSave = new GameSaveData { fileName = save.CurrentSave.fileName, characterData = save.CurrentSave.characterData,
            worldData = MemoryPackSerializer.Deserialize<WorldData>(MemoryPackSerializer.Serialize(save.CurrentWorld)) };
        for (int i = 0; i < 120; i++) StandIn.Step();
        // The runtime finished the interrupted placement from the saved record by moving the
        // parcel's phase on to Placed.
        Assert.Equal(StoragePhase.Placed, StoragePickupData.Decode(System.Convert.FromBase64String(save.GetProgressStringWorld(StoragePickupData.Key))).Parcels.Single().Phase);
        Assert.Equal(7, Axes(new Vector3Int(4, 1, 0)));
        Assert.False(StoragePickupData.Reserved(inventory.Items[slot].id));
    }
}
