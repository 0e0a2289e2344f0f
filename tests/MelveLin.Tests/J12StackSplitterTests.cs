/*
 * Tests the stack splitter by opening the player's bag, and in one test a chest window. It then
 * sends the pointer events the UI would send for a right click, with Left Alt held or not. The
 * amounts on the cursor's item icon and in the source slot show what was split off. The last test
 * calls SplitAmount and RequestedAmount directly. Settings are changed through
 * RuntimeHost.GetSettings after the plugin starts, and each click is followed by Release so that
 * the button and Alt do not stay down.
 */
using System.Linq;
using PSS;
using UnityEngine;
using UnityEngine.EventSystems;
using Wish;
using Xunit;

namespace MelveLin.Tests;

// J12: the stack splitter (StackSplitter on ItemIcon.ClickIcon and LateUpdate).
public class J12StackSplitterTests
{
    private const int Stone = 600;

    // The bag holds `amount` stone in slot 12 and is open (the player pressed Tab).
    private static PlayerInventory StartWithOpenBag(int amount)
    {
        PluginStartTests.Start();
        var data = ScriptableObject.CreateInstance<ItemData>();
        data.id = Stone; data.name = "Stone"; data.stackSize = 999;
        Database.Register(data);
        PlayerInventory bag = Player.Instance.PlayerInventory;
        bag.AddItemToSpecificSlot(new NormalItem(Stone), amount, 12);
        // The player opens the bag.
        StandIn.SetKey(KeyCode.Tab, true); StandIn.Step(); StandIn.SetKey(KeyCode.Tab, false); StandIn.Step();
        Assert.True(UIHandler.InventoryOpen);
        return bag;
    }

    /// <summary>
    /// Finds the item icon under the slot with the matching slotNumber. First throws if the
    /// inventory has no such slot.
    /// </summary>
    private static ItemIcon IconIn(Inventory inventory, int slot) =>
        inventory.GetComponentsInChildren<Slot>().First(s => s.slotNumber == slot).GetComponentInChildren<ItemIcon>();

    // The event system's part: the pointer enters the icon and the right button goes down on it.
    private static void RightClick(ItemIcon icon, bool alt)
    {
        StandIn.SetKey(KeyCode.LeftAlt, alt);
        // The button state is stepped in first, so it is already down when OnPointerDown runs.
        StandIn.SetMouseButton(1, true); StandIn.Step();
        var pointer = new PointerEventData(EventSystem.current);
        icon.OnPointerEnter(pointer); icon.OnPointerDown(pointer);
    }

    private static void Release() { StandIn.SetMouseButton(1, false); StandIn.SetKey(KeyCode.LeftAlt, false); StandIn.Step(); }

    [Fact]
    public void AltRightClickTakesTheSetPercentOntoTheCursorAndHoldingRepeats()
    {
        PlayerInventory bag = StartWithOpenBag(20);
        RightClick(IconIn(bag, 12), alt: true);
        // With the default setting, the first split takes 5 of the 20 stone onto the cursor.
        Assert.Equal(5, Inventory.CurrentItemIcon.amount);
        Assert.Equal(15, bag.Items[12].amount);

        // Holding the button for 120 frames keeps moving stone until one is left: 19 on the cursor
        // and 1 in the slot.
        for (int frame = 0; frame < 120; frame++) StandIn.Step();
        Assert.Equal(19, Inventory.CurrentItemIcon.amount);
        Assert.Equal(1, bag.Items[12].amount);
        Release();
    }

    [Fact]
    public void InCountModeTheSetNumberIsTakenFromAStackInOpenStorage()
    {
        // The bag only needs to be open here. The stack that is split is the chest's.
        StartWithOpenBag(1);
        RuntimeHost.GetSettings(null).SetSplitMode(StackSplitMode.FixedAmount);
        RuntimeHost.GetSettings(null).SetSplitCount(3);
        var window = new GameObject("Chest window", typeof(RectTransform));
        // The chest grid is built inside a window opened through UIHandler, which makes it open
        // storage for this test.
        UIHandler.Instance.OpenUI(window, UIHandler.Instance.transform, true, false, null);
        Inventory chest = Inventory.CreateWithGrid<Inventory>(window.transform, "Chest", 20);
        chest.AddItemToSpecificSlot(new NormalItem(Stone), 10, 2);
        StandIn.Step();

        // Count mode with count 3 takes exactly 3 of the 10 stone and leaves 7.
        RightClick(IconIn(chest, 2), alt: true);
        Assert.Equal(3, Inventory.CurrentItemIcon.amount);
        Assert.Equal(7, chest.Items[2].amount);
        Release();
    }

    [Fact]
    public void WithoutAltOrWithTheFeatureOffTheGamesOwnClickPicksUpTheWholeStack()
    {
        PlayerInventory bag = StartWithOpenBag(20);
        RightClick(IconIn(bag, 12), alt: false);
        Assert.Equal(20, Inventory.CurrentItemIcon.amount);
        Assert.True(bag.Items[12].Empty);
        Release();

        bag = StartWithOpenBag(20);
        RuntimeHost.GetSettings(null).SplitterEnabled = false;
        // Alt is held, so the whole stack coming up shows that the splitter stayed out of the
        // click.
        RightClick(IconIn(bag, 12), alt: true);
        Assert.Equal(20, Inventory.CurrentItemIcon.amount);
        Release();
    }

    [Fact]
    public void TheSplitTakesAtLeastOneLeavesAtLeastOneAndCountModeMayTakeTheWholeStack()
    {
        // Percent mode: 50% of 10 is 5, and 10% of 3 would be 0.3, which becomes 1. 99% of 2 is
        // held to 1 so that one stays. A stack of 1 or 0 cannot give at least one and keep one, so
        // it gives 0.
        Assert.Equal(new[] { 5, 1, 1, 0, 0 }, new[] { StackSplitter.SplitAmount(10, 50), StackSplitter.SplitAmount(3, 10),
            StackSplitter.SplitAmount(2, 99), StackSplitter.SplitAmount(1, 50), StackSplitter.SplitAmount(0, 50) });
        PluginStartTests.Start();
        SettingsState settings = RuntimeHost.GetSettings(null);
        settings.SetSplitMode(StackSplitMode.FixedAmount); settings.SetSplitCount(20);
        // In count mode a request of 20 from a stack of 8 takes all 8, the whole stack, and an
        // empty stack gives 0.
        Assert.Equal(new[] { 8, 0 }, new[] { StackSplitter.RequestedAmount(8, settings), StackSplitter.RequestedAmount(0, settings) });
    }
}
