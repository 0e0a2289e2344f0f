/*
 * Keeps one chest's extra storage tabs in sync with the game's chest panel. Tab 0 is the chest's
 * own inventory, and any other tab becomes a cloned grid with its own Inventory only when it is
 * selected or rebuilt. Between those times its contents live as slot dictionaries in Data. The
 * native chest buttons are rebound so that transfer and sort act on the visible tab, using
 * slot-by-slot shared moves when the native transfer cannot be used. Search results are cached per
 * refresh pass. The expected call order is the constructor, then Tick every frame, then
 * PrepareClose (which saves through CaptureRecord), then Dispose, which restores the native
 * buttons and layout and destroys the cloned grids.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PSS;
using QFSW.QC;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Wish;
using Button = UnityEngine.UI.Button;
namespace MelveLin {
internal sealed class StashTabsSession : IDisposable {
	/// <summary>
	/// PlayerPrefs key for the last search text. The constructor restores it and Search writes it.
	/// </summary>
	private const string SearchPreference = "MelveLin.ChestTabs.Search";
	/// <summary>
	/// Reflection handles into Inventory. The constructor and BuildPage use them directly, so Bound
	/// should be checked before a session is created.
	/// </summary>
	private static readonly FieldInfo GridField = AccessTools.Field(typeof(Inventory), "_inventoryPanel");
	private static readonly MethodInfo Setup = AccessTools.DeclaredMethod(typeof(Inventory), "SetUpInventoryData", Type.EmptyTypes, null);
	private static readonly MethodInfo SetupIcon = AccessTools.DeclaredMethod(typeof(Inventory), "SetupItemIcon", [typeof(int)], null);
	/// <summary>
	/// Static, so the parsed query and its state are shared by every session rather than held per
	/// chest.
	/// </summary>
	private static readonly ItemNameQuery SearchQuery = new ItemNameQuery(true);
	/// <summary>
	/// Yields the ID of every occupied slot in slot order, repeats included. CaptureAddedOrder
	/// feeds this to the tab's added-order record.
	/// </summary>
	private static IEnumerable<int> LiveItemIds(Inventory inventory) {
		foreach (var slot in inventory.Items) {
			if (slot.amount > 0 && slot.item != null && slot.item.ID() > 0) {
				yield return slot.item.ID();
			}
		}
	}
	/// <summary>
	/// Per-Item cache entry for attribute searches. Matches is reused only while Pass equals the
	/// current _searchPass, so each RefreshSearch invalidates it without clearing the table.
	/// </summary>
	private sealed class SearchItem {
		internal ItemSearchAttributes Attributes;
		internal uint Pass;
		internal bool Matches;
	}
	/// <summary>
	/// Entry i is the live Inventory for tab i, or null while that tab exists only as persisted
	/// items in Data. Entry 0 starts as the chest's own inventory.
	/// </summary>
	private readonly Inventory[] _pages = new Inventory[StashTabsData.MaxCount];
	/// <summary>
	/// Mount transform holding tab i's cloned grid. It is null for tab 0 while the native grid is
	/// used.
	/// </summary>
	private readonly RectTransform[] _copies = new RectTransform[StashTabsData.MaxCount];
	private readonly StashSearchDimming _searchDimming = new StashSearchDimming();
	/// <summary>
	/// Match cache for searches without attributes, keyed by item ID (or a packed ID/type/leftovers
	/// key when price matters). It is cleared on every refresh.
	/// </summary>
	private readonly Dictionary<long, bool> _itemMatches = [];
	/// <summary>
	/// A weak table, so cached attributes do not keep Item objects alive. It is recreated when the
	/// query starts needing stats that the cached entries lack.
	/// </summary>
	private ConditionalWeakTable<Item, SearchItem> _searchItems;
	private bool _searchIncludesStats;
	private uint _searchPass;
	/// <summary>
	/// Native onClick events replaced in BindNative. Dispose puts them back.
	/// </summary>
	private readonly Dictionary<Button, Button.ButtonClickedEvent> _original = [];
	/// <summary>
	/// Slot indices of the chest's own inventory that were written while their icons could not be
	/// redrawn. RefreshBaseIcons redraws them later.
	/// </summary>
	private readonly HashSet<int> _baseIconChanges = [];
	private readonly Action<Exception> _report;
	private readonly SettingsState _settings;
	private readonly Popup _transferTooltip;
	private readonly string _nativeTransferText;
	private readonly string _nativeTransferKey;
	/// <summary>
	/// Starts false, which matches the native tooltip, so UpdateTransferTooltip(false) is a no-op
	/// until combined text has been applied.
	/// </summary>
	private bool _combinedTransferTitle;
	/// <summary>
	/// Slot count of the chest's own inventory. Items of tab 0 at or above this index are persisted
	/// in Data.Tabs[0].Items instead.
	/// </summary>
	private readonly int _capacity;
	private readonly StashExpandedGrid _expandedGrid;
	private readonly StashPanelGrowth _expandedGrowth;
	private readonly StashTabsPanel _panel;
	private readonly StashSortPlacement _sortPlacement;
	internal readonly Chest Chest;
	internal readonly GameObject Ui;
	internal readonly StashTabsData Data;
	internal int Selected { get; private set; }
	private bool _closing;
	internal bool IsSaving { get; private set; }
	private bool _disposed;
	private float _gridLift;
	/// <summary>
	/// Unscaled time before which Tick skips a search refresh. RefreshSearch sets it 0.15 seconds
	/// ahead.
	/// </summary>
	private float _nextSearchRefresh;
	private StashPanelGrowth _panelGrowth;
	/// <summary>
	/// Bit i is set when tab i holds a matching item.
	/// </summary>
	private int _matchingTabs;
	private Inventory _watchedSortInventory;
	private bool _sortOrderDirty;
	/// <summary>
	/// Bit i marks tab i as waiting for an automatic sort. FlushAutoSort runs these once no item is
	/// held.
	/// </summary>
	private int _pendingAutoSort;
	/// <summary>
	/// True while FlushAutoSort runs, so inventory updates caused by the sort itself neither mark
	/// the order dirty nor queue another sort.
	/// </summary>
	private bool _sortingAutomatically;
	private Inventory Visible => _pages[Selected];
	private readonly GameSave _save;
	private readonly WorldData _world;
	private readonly string _key;
	private readonly Inventory _baseInventory;
	private readonly RectTransform _baseGrid;
	private readonly Vector2 _gridMin, _gridMax;
	/// <summary>
	/// A session counts as open only while its panel is active and it is not saving, closing or
	/// disposed. Most entry points return early otherwise.
	/// </summary>
	private bool IsOpen => !IsSaving && !_closing && !_disposed && Ui != null && Ui.activeInHierarchy;
	internal static bool Bound => GridField != null && Setup != null && SetupIcon != null;
	/// <summary>
	/// Accepts 1 to 512 slots whose count fits maxSlots. Every slot must sit at its own index, be
	/// exactly of type Slot, and carry no armor, single-item or specific-item restriction. For
	/// example, a slot at position 3 whose slotNumber is 4 rejects the whole inventory.
	/// </summary>
	internal static bool CompatibleSlots(Inventory inventory) {
		if (inventory == null || inventory.Items == null || inventory.Items.Count == 0
				|| inventory.Items.Count > 512 || inventory.maxSlots < inventory.Items.Count) {
			return false;
		}
		for (var i = 0; i < inventory.Items.Count; i++) {
			var slot = inventory.Items[i];
			if (slot == null || slot.slotNumber != i || slot.slot == null || slot.slot.GetType() != typeof(Slot)
					|| slot.slot.requireArmorType || slot.slot.onlyAcceptSpecificItem || slot.slot.onlyAcceptSingleItem) {
				return false;
			}
		}
		return true;
	}
	internal bool CanExpand => _expandedGrid != null;
	/// <summary>
	/// Tabs that are not expanded report an empty growth.
	/// </summary>
	internal StashPanelGrowth PanelGrowth => Data.Tabs[Selected].Expanded ? _expandedGrowth : default;
	internal bool SearchActive => SearchQuery.Active;
	internal ItemNameQueryIssue SearchIssue => SearchQuery.Issue;
	internal string SearchText { get; private set; }
	internal bool CanConfigureSort { get; private set; }
	/// <summary>
	/// Throws when the chest has no grid or unsupported slots, or when the panel parts are missing.
	/// Saved tabs are decoded from the world progress string unless initialTabs is supplied.
	/// </summary>
	internal StashTabsSession(Chest chest, GameObject ui, GameSave save, SettingsState settings, Action<Exception> report, StashTabsData initialTabs) {
		Chest = chest;
		Ui = ui;
		_save = save;
		_world = save.CurrentWorld;
		_key = StashTabsData.Key(AutomationNative.Anchor(chest));
		_report = report;
		_settings = settings;
		// Sorting can always be configured in single player. In multiplayer it needs the
		// automation runtime with stash sorting enabled.
		CanConfigureSort = !GameManager.Multiplayer || AutomationRuntime.Instance != null && AutomationRuntime.Instance.StashSortEnabled;
		SearchText = PlayerPrefs.GetString(SearchPreference, "");
		SearchQuery.Set(SearchText);
		_baseInventory = chest.sellingInventory;
		_pages[0] = _baseInventory;
		_baseGrid = GridField.GetValue(_baseInventory) as RectTransform;
		_capacity = _baseInventory.Items.Count;
		if (_baseGrid == null || !CompatibleSlots(_baseInventory)) {
			throw new InvalidOperationException("This chest does not have a supported inventory.");
		}
		// The native grid offsets are kept so that page layouts are computed from them and Dispose
		// can restore them.
		_gridMin = _baseGrid.offsetMin;
		_gridMax = _baseGrid.offsetMax;
		Data = initialTabs ?? StashTabsData.Decode(save.GetProgressStringWorld(_key), _capacity);
		var parent = _baseGrid.parent as RectTransform;
		var transferTitle = parent == null ? null : parent.Find("ExternalInventoryTitle");
		var titleImage = transferTitle == null ? null : transferTitle.GetComponent<Image>();
		var title = transferTitle == null ? null : transferTitle.GetComponentInChildren<TextMeshProUGUI>(true);
		var nativeImage = ui.transform.Find("ExternalInventoryImage") as RectTransform;
		// When parent is null, titleImage is also null, so the check returns before
		// parent.GetComponent is reached.
		if (titleImage == null || parent.GetComponent<Image>() == null) {
			throw new InvalidOperationException("The native chest panel could not be found.");
		}
		// Expansion is only offered below 240 slots. Canvases are forced to update first so that
		// the rects being measured are current.
		if (_capacity < 240) {
			Canvas.ForceUpdateCanvases();
			_expandedGrid = new StashExpandedGrid(_baseGrid, _baseInventory);
			_expandedGrowth = StashExpandedGrid.MeasureGrowth(parent, ui.transform, chest.UIPosition, nativeImage);
		}
		_gridLift = StashTabsLayout.SlotLift(parent.rect.width - 26f, Data.Tabs.Count);
		// Any failure from here on disposes the half-built session, which restores the buttons
		// bound so far, and then rethrows.
		try {
		_panel = new StashTabsPanel(this, ui, parent, titleImage, title, nativeImage);
		var buttons = Ui.GetComponentsInChildren<Button>(true);
		// These lambdas read Visible when clicked, so they always act on the selected tab.
		Action depositSimilar = () => Chest.playerInventory.TransferPlayerSimilarToOtherInventory(Visible);
		// Deposit paths pass firstSlot 10, so backpack slots below 10 are never moved by the
		// shared path.
		var deposit = BindNative(buttons, "TransferSimilarToChestButton", "TransferPlayerSimilarToOtherInventory", depositSimilar,
			() => TransferStacks(Chest.playerInventory, Visible, 10, true, depositSimilar), true);
		_transferTooltip = deposit.GetComponent<Popup>();
		if (_transferTooltip != null) {
			_nativeTransferText = _transferTooltip.text;
			_nativeTransferKey = _transferTooltip.keyText;
			UpdateTransferTooltip(_settings.TransferSimilarAndAffinity);
		}
		Action withdrawSimilar = () => Visible.TransferSimilarToOtherInventorySimple(Chest.playerInventory);
		Action depositAll = () => Chest.playerInventory.TransferPlayerAllToOtherInventory(Visible);
		Action withdrawAll = () => Visible.TransferAllToOtherInventory(Chest.playerInventory);
		var withdrawButton = BindNative(buttons, "TransferSimilarToInventoryButton", "TransferSimilarToOtherInventorySimple", withdrawSimilar,
			() => TransferStacks(Visible, Chest.playerInventory, 0, true, withdrawSimilar));
		var depositAllButton = BindNative(buttons, "TransferAllToChestButton", "TransferPlayerAllToOtherInventory", depositAll,
			() => TransferStacks(Chest.playerInventory, Visible, 10, false, depositAll));
		var withdrawAllButton = BindNative(buttons, "TransferAllToInventoryButton", "TransferAllToOtherInventory", withdrawAll,
			() => TransferStacks(Visible, Chest.playerInventory, 0, false, withdrawAll));
		var sortButton = BindNative(buttons, "SortChestButton", "Sort", () => Visible.Sort(), usesTabSort: true);
		_sortPlacement = new StashSortPlacement(sortButton, deposit, withdrawButton, depositAllButton, withdrawAllButton);
		_sortPlacement.Place();
		// When tab 0 is saved expanded, an expanded copy holding both the native slots and the
		// extras replaces the native grid at once. Otherwise the native inventory is shown and
		// only watchers, search and the panel are set up.
		if (Data.Tabs[0].Expanded) { _pages[0] = BuildPage(0, true, StockForPage(0), out _copies[0]); ShowPage(0, _baseGrid); } else { WatchAddedOrder(); if (SearchQuery.Active) RefreshSearch(false); _panel.Refresh(); }
		} catch {
			Dispose();
			throw;
		}
	}
	/// <summary>
	/// Finds the named button and requires exactly one persistent listener calling the expected
	/// method. Any other setup breaks out to the throw. The native event is stored and replaced
	/// with a dispatcher that tries, in order: tab sort, similar-and-affinity transfer, the shared
	/// multiplayer path, the native handler when the native inventory is visible, and finally the
	/// action.
	/// </summary>
	private Button BindNative(Button[] buttons, string name, string method, Action action, Action shared = null, bool incomingSimilar = false, bool usesTabSort = false) {
		foreach (var button in buttons) {
			if (button.gameObject.name != name) continue;
			var original = button.onClick;
			if (original.GetPersistentEventCount() != 1 || original.GetPersistentMethodName(0) != method) break;
			_original.Add(button, original);
			button.onClick = new Button.ButtonClickedEvent();
			button.onClick.AddListener(() => { if (!Available()) return;
				if (usesTabSort && Data.Tabs[Selected].Sort != StashSort.Manual) { Run(() => SortPage(Selected, true)); return; }
				if (incomingSimilar && _settings.TransferSimilarAndAffinity && Data.HasAffinities) { Run(TransferSimilarAndAffinity); return; }
				if (GameManager.Multiplayer && shared != null) { Run(shared); return; }
				if (Visible == _baseInventory) { original.Invoke(); return; } Run(action); });
			return button;
		} throw new InvalidOperationException("The native chest button could not be bound: " + name);
	}
	/// <summary>
	/// Builds a page for tab index. An inactive mount is placed right after the native grid and the
	/// grid is cloned into it, with cloned icons removed. A new Inventory is wired to the cloned
	/// slots, the game's setup is run by reflection, and items are loaded. Any failure destroys the
	/// mount and rethrows.
	/// </summary>
	private Inventory BuildPage(int index, bool expanded, Dictionary<short, InventoryItemData> items, out RectTransform page) {
		// The mount stays inactive until its slots, grid field and icon hook are in place. It is
		// activated just before LoadInventory.
		var mount = new GameObject("Stash page " + (index + 1), typeof(RectTransform)); mount.SetActive(false); mount.layer = _baseGrid.gameObject.layer;
		var pageTransform = (RectTransform)mount.transform; pageTransform.SetParent(_baseGrid.parent, false);
		pageTransform.SetSiblingIndex(_baseGrid.GetSiblingIndex() + 1); pageTransform.anchorMin = Vector2.zero; pageTransform.anchorMax = Vector2.one;
		float extra = expanded ? _expandedGrowth.Height : 0f;
		LayoutPage(pageTransform, expanded);
		var grid = UnityEngine.Object.Instantiate(_baseGrid, pageTransform, false);
		try {
		// The clone's offsets are computed from the saved native offsets plus the expanded height,
		// so a fresh clone never carries over a shift applied to the native grid.
		grid.offsetMin = _gridMin + new Vector2(0f, StashTabsLayout.GridAnchorShift(0f, extra, extra, grid.anchorMin.y, false));
		grid.offsetMax = _gridMax + new Vector2(0f, StashTabsLayout.GridAnchorShift(0f, extra, extra, grid.anchorMax.y, true));
		grid.gameObject.SetActive(true);
		foreach (var icon in grid.GetComponentsInChildren<ItemIcon>(true)) StashExpandedGrid.RemoveClone(icon.gameObject);
		var inventory = mount.AddComponent<Inventory>();
		// An expanded page gets the size that ExpandedSize derives from capacity and stored items.
		// Otherwise the page matches the chest's slot count.
		var slots = expanded ? StashTabsData.ExpandedSize(_capacity, items) : _capacity;
		if (expanded) _expandedGrid.Build(grid, slots, extra);
		inventory.maxSlots = slots;
		GridField.SetValue(inventory, grid);
		foreach (var slot in grid.GetComponentsInChildren<Slot>(true)) {
			slot.inventory = inventory;
			var selectable = slot.GetComponent<Selectable>();
			if (selectable != null) selectable.interactable = true;
		}
		Setup.Invoke(inventory, null);
		// The game's setup must produce one entry per slot. Otherwise indices used by WriteSlot
		// and RefreshSlot would not line up.
		if (inventory.Items.Count != slots) throw new InvalidOperationException("The stash grid does not match the chest.");
		foreach (var item in items)
			if (!Database.ValidID(item.Value.Item.ID()))
				throw new InvalidOperationException("An item in this stash is unavailable.");
		// Every icon this page initializes locks item IDs 60000 and 60002. On expanded pages,
		// icons that are not being dragged also get the expanded style.
		inventory.onItemIconInitialized += icon => {
			int id = icon.item.ID();
			icon.Locked = id == 60000 || id == 60002;
			if (expanded && !icon.Dragging) StashTabsRuntime.SetExpandedIconStyle(icon, true);
		};
		mount.SetActive(true);
		inventory.LoadInventory(items);
		page = pageTransform;
		return inventory;
		} catch {
			mount.SetActive(false);
			UnityEngine.Object.Destroy(mount);
			throw;
		}
	}
	/// <summary>
	/// Blocks actions while the session is not open, or while an item is held on the cursor, in
	/// which case a notice is shown.
	/// </summary>
	internal bool Available() {
		if (!IsOpen) return false;
		if (!Inventory.CurrentItemIcon) return true;
		StashTabsRuntime.Notice("Place the item you are holding first.");
		return false;
	}
	internal void SetSaving(bool saving) {
		IsSaving = saving;
		_panel.SetSaving(saving);
	}
	/// <summary>
	/// Ignores closed sessions, reselection and out-of-range indices. While nothing is held,
	/// pending auto-sorts are flushed and the added order is recorded before leaving. The target
	/// page is built on demand.
	/// </summary>
	internal void Select(int index) {
		if (!IsOpen || index == Selected || index < 0 || index >= Data.Tabs.Count) return;
		Run(() => {
			if (!Inventory.CurrentItemIcon) { FlushAutoSort(); CaptureAddedOrder(Selected); }
			if (_pages[index] == null) _pages[index] = BuildPage(index, Data.Tabs[index].Expanded, StockForPage(index), out _copies[index]);
			// Leaving an expanded tab 0 writes its first _capacity slots back to the native
			// inventory and keeps only higher slots as data. With capacity 36, slots 0–35 go to
			// the chest and 36 onward to Data.Tabs[0].Items.
			if (Selected == 0 && Visible != _baseInventory) { SyncBaseSlots(); Data.Tabs[0].Items = CaptureItems(Visible, _capacity); }
			ShowPage(index, Mount(Selected));
		});
	}
	/// <summary>
	/// Falls back to the native grid when tab index has no cloned mount.
	/// </summary>
	private RectTransform Mount(int index) => _copies[index] == null ? _baseGrid : _copies[index];
	/// <summary>
	/// Selected is assigned before the icon refresh, watchers and search, because each of those
	/// reads Visible. The dimming is cleared first because it belongs to the page being hidden.
	/// </summary>
	private void ShowPage(int index, RectTransform former) {
		_searchDimming.Clear();
		former.gameObject.SetActive(false);
		Mount(index).gameObject.SetActive(true);
		ItemIcon.ExternalInventory = _pages[index];
		Selected = index;
		if (Visible == _baseInventory) RefreshBaseIcons();
		WatchAddedOrder();
		if (SearchQuery.Active) RefreshSearch(false);
		_panel.Refresh();
	}
	/// <summary>
	/// Select runs inside Run and can fail. The new tab is only opened for editing when the
	/// selection actually moved to it.
	/// </summary>
	internal void Add() {
		if (!Available() || !Data.Add()) return;
		Select(Data.Tabs.Count - 1); _panel.Refresh();
		if (Selected == Data.Tabs.Count - 1) _panel.EditNewTab();
	}
	/// <summary>
	/// Applies the dialog's values to the selected tab. Toggling the expanded flag rebuilds the
	/// page from all of its items. Shrinking is refused while items sit in the extra slots, and
	/// collapsing tab 0 switches back to the native inventory. Sort settings change only when
	/// CanConfigureSort is true. Returns false if Run catches a failure.
	/// </summary>
	internal bool Edit(string name, int color, StashAffinity affinities, StashSort sort, bool crafting, bool expanded, bool autoSort) {
		if (!Available()) return false;
		return Run(() => { var tab = Data.Tabs[Selected]; var former = Mount(Selected); var oldPage = _copies[Selected]; var inventory = Visible; var newPage = oldPage;
			bool gridChanged = tab.Expanded != expanded;
			if (gridChanged) {
				if (expanded && !CanExpand) throw new InvalidOperationException("This chest cannot be expanded.");
				var stock = CaptureItems(Visible, 0); if (!expanded && !StashTabsData.CanCompact(stock, _capacity)) throw new InvalidOperationException("Move items out of the extra slots first.");
				if (Selected == 0 && !expanded) { inventory = _baseInventory; newPage = null; }
				else inventory = BuildPage(Selected, expanded, stock, out newPage);
			}
			try { Data.Edit(Selected, name, color, affinities); }
			catch { if (newPage != null && newPage != oldPage) StashExpandedGrid.RemoveClone(newPage.gameObject); throw; }
			// Crafting is stored only when it differs from the tab's current effective permission.
			if (crafting != AllowsCrafting) tab.Crafting = crafting;
			if (CanConfigureSort) {
				tab.Sort = sort; tab.AutoSort = autoSort;
				// Sorts that rely on the order items were added get an order record created on
				// first use.
				if (StashTabSort.UsesAddedOrder(sort) && tab.AddedOrder == null) tab.AddedOrder = new StashAddedOrder();
			}
			if (gridChanged) {
				// For tab 0, SyncBaseSlots runs while Visible is still the old page. The tab then
				// keeps only slots at or above _capacity, because the native inventory holds the
				// rest.
				if (Selected == 0) SyncBaseSlots(); tab.Expanded = expanded; tab.Items = CaptureItems(inventory, Selected == 0 ? _capacity : 0);
				_pages[Selected] = inventory; _copies[Selected] = newPage; ShowPage(Selected, former);
				// The old clone is removed only after the new page is shown.
				if (oldPage != null) StashExpandedGrid.RemoveClone(oldPage.gameObject);
			} else { WatchAddedOrder(); _panel.Refresh(); } });
	}
	internal bool UsesExpandedGrid(Inventory inventory) => IsOpen && inventory != null && inventory == Visible && Data.Tabs[Selected].Expanded;
	/// <summary>
	/// Shifts the native grid by the lift minus the panel's growth above, and re-lays every built
	/// copy using the new values.
	/// </summary>
	internal void SetGridLayout(float lift, StashPanelGrowth growth) {
		_gridLift = lift;
		_panelGrowth = growth;
		float offset = lift - growth.Above;
		_baseGrid.offsetMin = _gridMin + new Vector2(0f, StashTabsLayout.GridAnchorShift(offset, growth.Height, 0f, _baseGrid.anchorMin.y, false));
		_baseGrid.offsetMax = _gridMax + new Vector2(0f, StashTabsLayout.GridAnchorShift(offset, growth.Height, 0f, _baseGrid.anchorMax.y, true));
		for (int i = 0; i < _copies.Length; i++) if (_copies[i] != null) LayoutPage(_copies[i], Data.Tabs[i].Expanded);
	}
	/// <summary>
	/// Vertical offsets come from the lift, the panel growth and the page's own growth. With lift
	/// 20, no panel growth, and own growth 30 below and 50 above, offsetMin.y is 20 - 30 = -10 and
	/// offsetMax.y is 20 + 50 = 70.
	/// </summary>
	private void LayoutPage(RectTransform mount, bool expanded) {
		var own = expanded ? _expandedGrowth : default;
		mount.offsetMin = new Vector2(0f, _gridLift + _panelGrowth.Below - own.Below);
		mount.offsetMax = new Vector2(0f, _gridLift - _panelGrowth.Above + own.Above);
	}
	/// <summary>
	/// Tab 0 can never be deleted. Any other tab qualifies only when every slot has item ID 0 and
	/// amount 0; a null slot or null item also blocks deletion.
	/// </summary>
	internal bool CanDeleteSelected {
		get {
			if (Selected == 0 || Visible == null) return false;
			foreach (var slot in Visible.Items)
				if (slot == null || slot.item == null || slot.item.ID() != 0 || slot.amount != 0) return false;
			return true;
		}
	}
	/// <summary>
	/// First moves the selection to the previous tab, aborting if Select did not move it. Then the
	/// tab's data is cleared and deleted, and the page arrays are shifted down. Deleting index 1 of
	/// 4 tabs leaves 3 tabs, copies entries 2–3 into 1–2, and nulls entry 3.
	/// </summary>
	internal bool DeleteSelected() {
		if (!Available() || !CanDeleteSelected) return false;
		int index = Selected; Select(index - 1); if (Selected == index) return false;
		return Run(() => {
			Data.Tabs[index].Items.Clear();
			if (!Data.DeleteEmpty(index)) throw new InvalidOperationException("Empty this tab before deleting it.");
			// The deleted tab's mount is taken before Array.Copy overwrites its entry.
			var page = _copies[index]; int count = Data.Tabs.Count - index;
			Array.Copy(_pages, index + 1, _pages, index, count);
			Array.Copy(_copies, index + 1, _copies, index, count);
			_pages[Data.Tabs.Count] = null; _copies[Data.Tabs.Count] = null;
			page.gameObject.SetActive(false);
			UnityEngine.Object.Destroy(page.gameObject);
			if (SearchQuery.Active) RefreshSearch(false);
			_panel.Refresh();
		});
	}
	internal bool AllowsCrafting => Data.AllowsCrafting(Selected, StashCrafting.LegacyExcluded(Chest));
	/// <summary>
	/// During a search, tabs are highlighted by their bit in _matchingTabs. Otherwise only the
	/// selected tab is highlighted.
	/// </summary>
	internal bool HighlightTab(int index) => SearchQuery.Active ? (_matchingTabs & (1 << index)) != 0 : index == Selected;
	internal void Search(string query) {
		if (!IsOpen) return;
		SearchText = query;
		PlayerPrefs.SetString(SearchPreference, query);
		SearchQuery.Set(query);
		RefreshSearch(true);
	}
	/// <summary>
	/// Runs every frame. While no item is held it records a dirty added order and flushes
	/// auto-sorts. During a search it restores dimming for the held item and refreshes at most
	/// every 0.15 seconds.
	/// </summary>
	internal void Tick() {
		if (!IsOpen) return;
		UpdateTransferTooltip(_settings.TransferSimilarAndAffinity);
		if (!Inventory.CurrentItemIcon) {
			if (_sortOrderDirty) { _sortOrderDirty = false; CaptureAddedOrder(Selected); }
			if (_pendingAutoSort != 0) Run(FlushAutoSort);
		}
		if (!SearchQuery.Active) return;
		_searchDimming.Restore(Inventory.CurrentItemIcon);
		if (Time.unscaledTime < _nextSearchRefresh) return;
		RefreshSearch();
	}
	private void UpdateTransferTooltip(bool combined) {
		if (_transferTooltip == null || _combinedTransferTitle == combined) return;
		_combinedTransferTitle = combined;
		_transferTooltip.keyText = combined ? "" : _nativeTransferKey;
		_transferTooltip.text = combined ? "Transfer Similar and Affinities" : _nativeTransferText;
	}
	/// <summary>
	/// Incrementing _searchPass invalidates every per-Item verdict, and the ID cache is cleared.
	/// Each tab is then tested, and the visible page's dimming is rebuilt. The tab faces are
	/// redrawn only when the query changed, the match mask changed, or the search started or
	/// stopped.
	/// </summary>
	private void RefreshSearch(bool queryChanged = false) {
		int former = _matchingTabs;
		bool wasSearching = SearchQuery.Active;
		_searchPass++;
		_matchingTabs = 0;
		_itemMatches.Clear();
		if (wasSearching) {
			_nextSearchRefresh = Time.unscaledTime + 0.15f;
			SearchQuery.BeginRefresh();
			var database = SingletonBehaviour<ItemInfoDatabase>.Instance;
			// The loop stops early if the query stops being active while tabs are being matched.
			for (int i = 0; i < Data.Tabs.Count && SearchQuery.Active; i++)
				if (MatchesTab(i, database)) _matchingTabs |= 1 << i;
			if (SearchQuery.Active) _searchDimming.Refresh(Visible, item => MatchesItem(item, database));
		}
		if (!SearchQuery.Active) { _matchingTabs = 0; _searchDimming.Clear(); }
		_panel.SetSearchIssue(SearchQuery.Issue);
		if (queryChanged || former != _matchingTabs || wasSearching != SearchQuery.Active) _panel.RefreshTabFaces();
	}
	/// <summary>
	/// A built page is scanned live. Tab 0 without a page checks the native slots first and then
	/// its persisted extras. Any other unbuilt tab checks its persisted items.
	/// </summary>
	private bool MatchesTab(int index, ItemInfoDatabase database) {
		var live = _pages[index];
		if (index == 0 && live == null)
			foreach (var slot in _baseInventory.Items) if (slot != null && slot.amount > 0 && MatchesItem(slot.item, database)) return true;
		if (live != null)
			foreach (var slot in live.Items) if (slot != null && slot.amount > 0 && MatchesItem(slot.item, database)) return true;
		else foreach (var stack in Data.Tabs[index].Items.Values) if (stack != null && stack.Amount > 0 && MatchesItem(stack.Item, database)) return true;
		return false;
	}
	/// <summary>
	/// An inactive query matches everything, while a null item or one with ID 0 or below never
	/// matches. Attribute queries use the per-Item cache; other queries share a verdict per cache
	/// key within one refresh.
	/// </summary>
	private bool MatchesItem(Item item, ItemInfoDatabase database) {
		if (!SearchQuery.Active) return true;
		if (item == null) return false;
		int id = item.ID();
		if (id <= 0) return false;
		bool priced = SearchQuery.UsesSellPrice;
		if (SearchQuery.UsesAttributes) {
			var entry = FindSearchItem(item, id);
			if (entry == null) return false;
			if (entry.Pass == _searchPass) return entry.Matches;
			string name = SearchQuery.UsesName ? ItemDisplayName(id, database) : null;
			entry.Matches = SearchQuery.Matches(name, priced ? ItemSellPrice(item, database) : null, entry.Attributes);
			entry.Pass = _searchPass;
			return entry.Matches;
		} else {
			long cacheKey = id;
			if (priced) {
				var food = item as FoodItem;
				// The price can depend on type and leftovers, so they join the key. ID 5 with type
				// value 2 and leftovers gives (5 << 32) | (2 << 1) | 1 = 21474836485.
				cacheKey = ((long)id << 32) | ((long)(uint)(int)item.Type << 1) | (food != null && food.Leftovers ? 1L : 0L);
			}
			if (_itemMatches.TryGetValue(cacheKey, out bool cached)) return cached;
			string name = SearchQuery.UsesName ? ItemDisplayName(id, database) : null;
			bool matches = SearchQuery.Matches(name, priced ? ItemSellPrice(item, database) : null, null);
			_itemMatches.Add(cacheKey, matches);
			return matches;
		}
	}
	/// <summary>
	/// Returns null, which MatchesItem treats as no match, when no cached item data exists for the
	/// ID.
	/// </summary>
	private SearchItem FindSearchItem(Item item, int id) {
		if (_searchItems == null || (SearchQuery.UsesStats && !_searchIncludesStats)) {
			_searchItems = new ConditionalWeakTable<Item, SearchItem>();
			_searchIncludesStats = SearchQuery.UsesStats;
		}
		if (_searchItems.TryGetValue(item, out var entry)) return entry;
		var itemData = ObjectNames.CachedItem(id);
		if (itemData == null) return null;
		entry = new SearchItem { Attributes = StashSearchItemAttributes.Read(item, itemData, _searchIncludesStats) };
		_searchItems.Add(item, entry);
		return entry;
	}
	/// <summary>
	/// Requires a sell-info entry for the item. Tries the ticket, orb and plain price for one unit,
	/// returning the first positive one, or null when none is positive.
	/// </summary>
	private static int? ItemSellPrice(Item item, ItemInfoDatabase database) {
		if (database == null || database.allItemSellInfos == null || !database.allItemSellInfos.TryGetValue(item.ID(), out var info) || info == null) return null;
		int price = item.TicketSellPrice(1);
		if (price <= 0) price = item.OrbSellPrice(1);
		if (price <= 0) price = item.SellPrice(1);
		return price <= 0 ? null : price;
	}
	/// <summary>
	/// Prefers the translated key name, using the stored name as the default. Falls back to the
	/// object name lookup when the result is blank.
	/// </summary>
	internal static string ItemDisplayName(int id, ItemInfoDatabase database) {
		string name = null;
		if (database != null && database.allItemSellInfos != null && database.allItemSellInfos.TryGetValue(id, out var info) && info != null)
			name = string.IsNullOrEmpty(info.keyName) ? info.name : LocalizeText.TranslateText(info.keyName, info.name);
		if (!string.IsNullOrWhiteSpace(name)) return name;
		return ObjectNames.ItemDisplayName(id);
	}
	/// <summary>
	/// Handles a quick-move click. Returning true consumes the click, even when nothing moves;
	/// returning false lets the game handle it. Backpack items go to the tab whose affinity
	/// matches. In multiplayer, stacks with no affinity destination, including those moved out of
	/// the chest, use the shared path.
	/// </summary>
	internal bool QuickMove(ItemIcon icon) {
		var backpack = Chest.playerInventory;
		if (icon == null || icon.Locked || icon.Dragging || icon.slot == null
				|| ItemIcon.PrimaryInventory != backpack || Visible == null
				|| ItemIcon.ExternalInventory != Visible
				|| icon.item == null || !GameManager.Multiplayer && StoragePickupData.Reserved(icon.item.ID())) return false;
		var from = icon.slot.inventory;
		// Only backpack items, or in multiplayer items from the visible page, are handled here.
		if (from != backpack && (!GameManager.Multiplayer || from != Visible)) return false;
		// Moves out of the chest have no tab destination and use -1.
		int destination = from == backpack ? Data.AffinityIndex(StashAffinityCatalog.Classify(icon.item, icon.itemData), 0) : -1;
		int source = icon.slotIndex;
		if (destination < 0 && !GameManager.Multiplayer) return false;
		// Once the click is known to belong here, an unavailable session still consumes it.
		if (!Available()) return true;
		if (source < 0 || source >= from.maxSlots || source >= from.Items.Count) return true;
		var stack = from.Items[source];
		// The slot must still hold the clicked item. Multiplayer compares with SameItem; single
		// player uses Equals.
		if (stack.slot != icon.slot || stack.item == null || !(GameManager.Multiplayer
				? StashCoopStock.SameItem(new InventoryItemData { Item = stack.item, Amount = stack.amount }, new InventoryItemData { Item = icon.item, Amount = icon.amount })
				: stack.item.Equals(icon.item))) return true;
		if (GameManager.Multiplayer && !TransferableSharedItem(stack)) return true;
		var target = from == backpack ? Visible : backpack;
		if (destination < 0 && CanUseNativeTransfer(stack, target.Items)) return false;
		Run(() => {
			if (destination >= 0) {
				// At most the clicked icon's amount is moved, even if the slot now holds more.
				if (TransferStack(backpack, stack, Math.Min(icon.amount, stack.amount), destination)) PlayTransferSound();
				else StashTabsRuntime.Notice("No space in " + Data.Tabs[destination].Name + ".");
			} else if (MoveSharedStack(from, target, stack, CaptureItems(target, 0))) {
				from.UpdateInventory();
				target.UpdateInventory();
				PlayTransferSound();
			}
		});
		return true;
	}
	/// <summary>
	/// Simulates the move by adding each stack to a copy of the destination slots. If any stack
	/// could not use the native transfer, the whole operation switches to the shared path;
	/// otherwise the native action runs unchanged.
	/// </summary>
	private void TransferStacks(Inventory source, Inventory destination, int firstSlot, bool similar, Action native) {
		int count = Math.Min(source.maxSlots, source.Items.Count);
		var usedDestination = new List<SlotItemData>(destination.Items);
		for (int i = firstSlot; i < count; i++) {
			var stack = source.Items[i];
			if (stack == null || stack.amount <= 0) continue;
			if (!CanUseNativeTransfer(stack, usedDestination)) {
				MoveSharedStacks(source, destination, firstSlot, similar, CaptureItems(destination, 0));
				return;
			}
			usedDestination.Add(stack);
		}
		native();
	}
	/// <summary>
	/// Walks the source from its last slot down to firstSlot. In similar mode, only items for which
	/// Destination finds a place among the destination's stacks are moved. Those stacks are
	/// snapshotted before any move, so stacks moved in earlier do not count as similar.
	/// </summary>
	private void MoveSharedStacks(Inventory source, Inventory destination, int firstSlot, bool similar, Dictionary<short, InventoryItemData> stock) {
		var similarStacks = similar ? new List<InventoryItemData>(stock.Values) : null;
		bool changed = false;
		for (int i = Math.Min(source.maxSlots, source.Items.Count) - 1; i >= firstSlot; i--) {
			var stack = source.Items[i];
			if (!TransferableSharedItem(stack)) continue;
			if (similarStacks != null && StashStackTransfer.Destination(stack.item, -1, 0, similarStacks) < 0) continue;
			changed |= MoveSharedStack(source, destination, stack, stock);
		}
		if (changed) { source.UpdateInventory(); destination.UpdateInventory(); }
	}
	/// <summary>
	/// Excludes empty slots, IDs from 60000 to 60012, reserved IDs and IDs the database rejects.
	/// </summary>
	private static bool TransferableSharedItem(SlotItemData slot) {
		if (slot == null || slot.item == null || slot.amount <= 0) return false;
		int id = slot.item.ID();
		return id > 0 && (id < 60000 || id > 60012)
			&& !StoragePickupData.Reserved(id) && Database.ValidID(id);
	}
	/// <summary>
	/// Requires cached ItemData and a positive stack limit; a limit of 1 always passes. It fails
	/// when the stock holds a different object that Equals the item but has a different stored key.
	/// Such moves fall to the shared path, whose ExactStackMatch also compares the keys.
	/// </summary>
	private static bool CanUseNativeTransfer(SlotItemData source, IEnumerable<SlotItemData> stock) {
		if (!TransferableSharedItem(source) || !AutomationCollection.Cached(source.item.ID(), typeof(ItemData))) return false;
		int limit = AutomationNative.StackLimit(source.item);
		if (limit <= 0) return false;
		if (limit == 1) return true;
		var item = source.item;
		foreach (var existing in stock)
			if (existing != null && existing.amount > 0 && existing.item != null
					&& !ReferenceEquals(existing.item, item) && existing.item.Equals(item)
					&& AutomationNative.StoredItemKey(existing.item) != AutomationNative.StoredItemKey(item)) return false;
		return true;
	}
	/// <summary>
	/// Plans placement with per-slot limits, writes each planned slot to the destination and to
	/// stock, then reduces the source by the number placed. A stack of 30 with 25 placed keeps 5,
	/// and an emptied slot receives item ID 0.
	/// </summary>
	private bool MoveSharedStack(Inventory source, Inventory destination, SlotItemData stack, Dictionary<short, InventoryItemData> stock) {
		if (!TransferableSharedItem(stack)) return false;
		var item = stack.item;
		int limit = AutomationNative.StackLimit(item);
		var plan = StashStackTransfer.Plan(item, stack.amount, limit, Math.Min(destination.maxSlots, destination.Items.Count),
			stock, out int places, index => SharedSlotLimit(destination.Items[index], index, item.ID(), limit), ExactStackMatch(item));
		if (places == 0) return false;
		foreach (var write in plan) { WriteSlot(destination, write.Key, write.Value.Item, write.Value.Amount); stock[write.Key] = write.Value; }
		int remaining = stack.amount - places;
		int sourceIndex = stack.slotNumber;
		WriteSlot(source, sourceIndex, remaining == 0 ? (Item)new NormalItem(0) : item, remaining);
		foreach (var write in plan) RefreshSlot(destination, write.Key);
		RefreshSlot(source, sourceIndex);
		return true;
	}
	private static Predicate<Item> ExactStackMatch(Item item) {
		string key = AutomationNative.StoredItemKey(item);
		return existing => existing.Equals(item) && existing.ID() == item.ID() && AutomationNative.StoredItemKey(existing) == key;
	}
	/// <summary>
	/// Returns 0 when the slot is missing, misnumbered or rejects the item. Otherwise it returns
	/// the stack limit, capped at 1 for single-item slots and at the accepted count for
	/// specific-item slots.
	/// </summary>
	private static int SharedSlotLimit(SlotItemData slot, int index, int item, int limit) {
		if (slot == null || slot.slot == null || slot.slotNumber != index || !slot.slot.ValidateItem(item)) return 0;
		if (slot.slot.onlyAcceptSingleItem) limit = Math.Min(limit, 1);
		if (slot.slot.onlyAcceptSpecificItem) limit = Math.Min(limit, slot.slot.numberOfItemToAccept);
		return limit;
	}
	/// <summary>
	/// Walks backpack slots from last down to slot 10, skipping invalid, reserved, locked or
	/// dragged items. Destination picks the target tab from the item's affinity tab, the selected
	/// tab and the visible page's stock.
	/// </summary>
	private void TransferSimilarAndAffinity() {
		var backpack = Chest.playerInventory;
		var stock = CaptureItems(Visible, 0); bool changed = false;
		for (int i = Math.Min(backpack.maxSlots, backpack.Items.Count) - 1; i >= 10; i--) {
			var stack = backpack.Items[i];
			if (stack.item == null || stack.amount <= 0 || !Database.ValidID(stack.item.ID()) || StoragePickupData.Reserved(stack.item.ID()) || stack.slot == null) continue;
			if (GameManager.Multiplayer && !TransferableSharedItem(stack)) continue;
			var icon = stack.slot.GetComponentInChildren<ItemIcon>();
			if (icon != null && (icon.Locked || icon.Dragging)) continue;
			int affinity = Data.AffinityIndex(StashAffinityCatalog.Classify(stack.item, icon == null ? null : icon.itemData), 0);
			int destination = StashStackTransfer.Destination(stack.item, affinity, Selected, stock.Values);
			if (destination >= 0 && TransferStack(backpack, stack, stack.amount, destination)) changed = true;
		}
		if (changed) PlayTransferSound();
	}
	/// <summary>
	/// Moves a backpack stack into tab destination, whether it is live or persisted. The tab's
	/// existing items are added to its order record before the write.
	/// </summary>
	private bool TransferStack(Inventory backpack, SlotItemData source, int amount, int destination) {
		var inventory = _pages[destination];
		var stock = inventory == null ? StockForPage(destination) : CaptureItems(inventory, 0); var item = source.item;
		var plan = StashStackTransfer.Plan(item, amount, AutomationNative.StackLimit(item), inventory == null ? Data.Capacity(destination, _capacity) : inventory.maxSlots, stock, out int places,
			null, GameManager.Multiplayer ? ExactStackMatch(item) : null);
		if (places == 0) return false;
		var order = Data.Tabs[destination].AddedOrder;
		if (order != null) order.Observe(StashTabSort.ItemIds(stock));
		// The write goes to data unless the target is selected, or is tab 0 still using the native
		// inventory. For example, with tab 2 selected and tab 0 not expanded, background is false
		// and the native inventory is written directly.
		bool background = destination != Selected && (destination != 0 || Data.Tabs[0].Expanded);
		if (background) {
			// Tab 0 starts from its persisted extras, because its slots below _capacity are
			// written straight into the native inventory.
			var persisted = new Dictionary<short, InventoryItemData>(destination == 0 ? Data.Tabs[0].Items : stock);
			foreach (var write in plan) {
				if (destination == 0 && write.Key < _capacity) { WriteSlot(_baseInventory, write.Key, write.Value.Item, write.Value.Amount); _baseIconChanges.Add(write.Key); }
				else persisted[write.Key] = write.Value;
			}
			Data.Tabs[destination].Items = persisted;
		} else foreach (var write in plan) WriteSlot(inventory, write.Key, write.Value.Item, write.Value.Amount);
		int remaining = source.amount - places;
		int index = source.slotNumber;
		WriteSlot(backpack, index, remaining == 0 ? (Item)new NormalItem(0) : item, remaining);
		if (background) {
			// Any built page for a background tab is dropped, so the next selection rebuilds it
			// from the updated data.
			var page = _copies[destination]; _copies[destination] = null; _pages[destination] = null;
			if (page != null) UnityEngine.Object.Destroy(page.gameObject);
		} else {
			// Writes into the native inventory while another tab is shown are queued for
			// RefreshBaseIcons rather than redrawn.
			foreach (var write in plan) if (destination == 0 && Selected != 0) _baseIconChanges.Add(write.Key); else RefreshSlot(inventory, write.Key);
			inventory.UpdateInventory();
		}
		RefreshSlot(backpack, index); backpack.UpdateInventory(); CaptureAddedOrder(destination); QueueAutoSort(destination); return true;
	}
	private static void PlayTransferSound() {
		var audio = AudioManager.Instance;
		var prefabs = SingletonBehaviour<Prefabs>.Instance;
		if (audio != null && prefabs != null)
			audio.PlayAudio(prefabs.pickupItemSound, 0.2f, 0f, 1f, 1f);
	}
	/// <summary>
	/// Any tab other than 0 returns its persisted dictionary itself. Tab 0 merges the native slots
	/// with its persisted extras; the keys do not collide because persisted extras are captured
	/// from _capacity upward.
	/// </summary>
	private Dictionary<short, InventoryItemData> StockForPage(int index) {
		if (index != 0) return Data.Tabs[index].Items;
		var stock = CaptureItems(_baseInventory, 0);
		foreach (var slot in Data.Tabs[0].Items) stock.Add(slot.Key, slot.Value);
		return stock;
	}
	/// <summary>
	/// Copies the first _capacity slots of an expanded tab 0 page into the native inventory,
	/// writing only slots whose amount or item reference differs, and queues their icons.
	/// </summary>
	internal void SyncBaseSlots() {
		if (Selected != 0 || Visible == null) return;
		if (Visible == _baseInventory) return;
		for (int i = 0; i < _capacity; i++) {
			var live = Visible.Items[i];
			var native = _baseInventory.Items[i];
			if (live.amount != native.amount || (live.amount != 0 && !ReferenceEquals(live.item, native.item))) {
				WriteSlot(_baseInventory, i, live.item, live.amount); _baseIconChanges.Add(i);
			}
		}
	}
	/// <summary>
	/// Keys are slot numbers. Slots below firstSlot, with item ID 0, or with no amount are left
	/// out.
	/// </summary>
	private static Dictionary<short, InventoryItemData> CaptureItems(Inventory inventory, int firstSlot = 0) {
		var items = new Dictionary<short, InventoryItemData>();
		foreach (var slot in inventory.Items) {
			int index = slot.slotNumber;
			if (index >= firstSlot && slot.item != null && slot.item.ID() != 0 && slot.amount > 0)
				items.Add((short)index, new InventoryItemData { Item = slot.item, Amount = slot.amount });
		}
		return items;
	}
	/// <summary>
	/// Moves the inventory-updated subscription to the visible page, but only for tabs with an
	/// added-order record or auto-sort.
	/// </summary>
	private void WatchAddedOrder() {
		if (_watchedSortInventory != null) _watchedSortInventory.OnInventoryUpdated -= SortInventoryChanged;
		_sortOrderDirty = false;
		var tab = Data.Tabs[Selected];
		_watchedSortInventory = tab.AddedOrder != null || tab.AutoSort ? Visible : null;
		if (_watchedSortInventory == null) return;
		_watchedSortInventory.OnInventoryUpdated += SortInventoryChanged;
		if (Inventory.CurrentItemIcon == null) CaptureAddedOrder(Selected);
		QueueAutoSort(Selected);
	}
	private void SortInventoryChanged() {
		if (_sortingAutomatically) return;
		_sortOrderDirty = true;
		QueueAutoSort(Selected);
	}
	private void QueueAutoSort(int index) {
		if (Data.Tabs[index].AutoSort) _pendingAutoSort |= 1 << index;
	}
	/// <summary>
	/// The mask is copied and cleared before sorting. Each marked tab is sorted only if it still
	/// has auto-sort on.
	/// </summary>
	private void FlushAutoSort() {
		if (_pendingAutoSort == 0 || Inventory.CurrentItemIcon != null) return;
		int pending = _pendingAutoSort; _pendingAutoSort = 0; _sortingAutomatically = true;
		try { for (int i = 0; i < Data.Tabs.Count; i++) if ((pending & 1 << i) != 0 && Data.Tabs[i].AutoSort) SortPage(i, false); }
		finally { _sortingAutomatically = false; }
	}
	private void CaptureAddedOrder(int index) {
		var order = Data.Tabs[index].AddedOrder;
		if (order == null) return;
		var inventory = _pages[index];
		order.Observe(inventory == null ? StashTabSort.ItemIds(StockForPage(index)) : LiveItemIds(inventory));
	}
	/// <summary>
	/// Records the added order first. For named sorts, the game's item data is gathered once per
	/// ID, preferring the visible icon's data. StashTabSort.Order returns the stock keys in their
	/// new order. Hidden tabs are handled by SortHiddenPage; the visible one has only its differing
	/// slots rewritten. A manual sort always updates the inventory and plays the sort sound.
	/// </summary>
	private void SortPage(int index, bool manual) {
		var tab = Data.Tabs[index]; var inventory = _pages[index];
		CaptureAddedOrder(index);
		var stock = inventory == null ? StockForPage(index) : CaptureItems(inventory, 0);
		var database = SingletonBehaviour<ItemInfoDatabase>.Instance;
		var nativeItems = new Dictionary<int, ItemData>();
		bool visible = index == Selected;
		if (tab.Sort != StashSort.Manual && !StashTabSort.UsesAddedOrder(tab.Sort))
			foreach (var stack in stock) {
				int id = stack.Value.Item.ID();
				if (nativeItems.ContainsKey(id)) continue;
				var displayed = visible ? inventory.Items[stack.Key].slot.GetComponentInChildren<ItemIcon>() : null;
				var native = displayed != null && displayed.itemData != null && displayed.itemData.id == id ? displayed.itemData : ObjectNames.CachedItem(id);
				if (native != null) nativeItems.Add(id, native);
			}
		var ordered = StashTabSort.Order(stock, tab.Sort, id => {
			nativeItems.TryGetValue(id, out var native);
			string name = native == null ? null : native.UnformattedDisplayName;
			return string.IsNullOrWhiteSpace(name) ? ItemDisplayName(id, database) : name;
		}, id => {
			if (nativeItems.TryGetValue(id, out var native)) return (int)native.rarity;
			return database != null && database.allItemSellInfos != null && database.allItemSellInfos.TryGetValue(id, out var info) && info != null ? (int)info.rarity : 0;
		}, tab.AddedOrder, !manual);
		if (!visible) {
			SortHiddenPage(index, stock, ordered);
			return;
		}
		bool changed = false;
		for (int i = 0; i < inventory.Items.Count; i++) {
			// Slots past the end of the ordered list are emptied.
			var item = i < ordered.Count ? stock[ordered[i]] : null;
			var slot = inventory.Items[i];
			if ((item == null ? slot.amount == 0 : slot.amount == item.Amount && ReferenceEquals(slot.item, item.Item))) continue;
			WriteSlot(inventory, i, item == null ? new NormalItem(0) : item.Item, item == null ? 0 : item.Amount);
			RefreshSlot(inventory, i);
			changed = true;
		}
		if (changed || manual) inventory.UpdateInventory();
		if (manual) {
			var audio = AudioManager.Instance;
			var prefabs = SingletonBehaviour<Prefabs>.Instance;
			if (audio != null && prefabs != null)
				audio.PlayAudio(prefabs.sortItems, 0.35f, 0f, 1f, 1f);
		}
		if ((changed || manual) && SearchQuery.Active) RefreshSearch(false);
	}
	/// <summary>
	/// Does nothing when the order is unchanged. An order of [4, 0, 2] changes, because slot 0
	/// would take stock[4]. Tab 0 keeps entries from _capacity upward as data and rewrites the
	/// native slots below that. Any built page is dropped so it reloads.
	/// </summary>
	private void SortHiddenPage(int index, Dictionary<short, InventoryItemData> stock, List<short> ordered) {
		bool changed = false;
		for (int i = 0; i < ordered.Count; i++) changed |= ordered[i] != i;
		if (!changed) return;
		int firstSlot = index == 0 ? _capacity : 0;
		var items = new Dictionary<short, InventoryItemData>();
		for (int i = firstSlot; i < ordered.Count; i++) items.Add((short)i, stock[ordered[i]]);
		Data.Tabs[index].Items = items;
		if (index == 0)
			for (int i = 0; i < _capacity; i++) {
				var item = i < ordered.Count ? stock[ordered[i]] : null;
				var slot = _baseInventory.Items[i];
				if ((item == null ? slot.amount == 0 : slot.amount == item.Amount && ReferenceEquals(slot.item, item.Item))) continue;
				WriteSlot(_baseInventory, i, item == null ? new NormalItem(0) : item.Item, item == null ? 0 : item.Amount);
				_baseIconChanges.Add(i);
			}
		var page = _copies[index];
		if (page != null) { _copies[index] = null; _pages[index] = null; UnityEngine.Object.Destroy(page.gameObject); }
	}
	/// <summary>
	/// Marks both the old and the new ID for amount recalculation, so counts for either item are
	/// refreshed.
	/// </summary>
	private static void WriteSlot(Inventory inventory, int index, Item item, int amount) {
		var slot = inventory.Items[index];
		inventory.NeedToRecalculateAmounts(slot.id);
		slot.item = item;
		slot.id = item.ID();
		slot.amount = amount;
		inventory.NeedToRecalculateAmounts(slot.id);
	}
	/// <summary>
	/// Activates the native grid while redrawing the queued slots, then restores its previous
	/// state. The queue is cleared even if a redraw throws.
	/// </summary>
	private void RefreshBaseIcons() {
		if (_baseIconChanges.Count == 0) return;
		bool active = _baseGrid.gameObject.activeSelf;
		if (!active) _baseGrid.gameObject.SetActive(true);
		try { foreach (var index in _baseIconChanges) RefreshSlot(_baseInventory, index); }
		finally { _baseIconChanges.Clear(); if (!active) _baseGrid.gameObject.SetActive(false); }
	}
	private static void RefreshSlot(Inventory inventory, int index) {
		SetupIcon.Invoke(inventory, [index]);
	}
	/// <summary>
	/// Once closing, further calls return true. The record is written only when it differs from the
	/// saved one, and _closing is set only after that succeeds, so a failed save leaves the session
	/// open.
	/// </summary>
	internal bool PrepareClose() {
		if (_closing) return true;
		if (!Available()) return false;
		return Run(() => {
			string record = CaptureRecord();
			if (record != _save.GetProgressStringWorld(_key)) _save.SetProgressStringWorld(_key, record, false);
			_closing = true;
		});
	}
	/// <summary>
	/// Throws if the save's current world has changed. Pending sorts, the native slots and their
	/// icons are settled first, then each built page is folded into Data, with tab 0 keeping only
	/// slots from _capacity up.
	/// </summary>
	internal string CaptureRecord() {
		if (_save == null || !ReferenceEquals(_save.CurrentWorld, _world))
			throw new InvalidOperationException("Return to the original world to save this stash.");
		FlushAutoSort(); SyncBaseSlots(); RefreshBaseIcons();
		for (int i = 0; i < Data.Tabs.Count; i++) {
			var inventory = _pages[i];
			if (inventory != null) Data.Tabs[i].Items = CaptureItems(inventory, i == 0 ? _capacity : 0);
			CaptureAddedOrder(i);
		}
		return Data.Encode(_capacity);
	}
	/// <summary>
	/// Reports the exception, shows its innermost message as a notice, and returns false instead of
	/// rethrowing.
	/// </summary>
	private bool Run(Action action) {
		try { action(); return true; } catch (Exception exception) { _report(exception); StashTabsRuntime.Notice(exception.GetBaseException().Message); return false; }
	}
	/// <summary>
	/// A second call returns at once. The rest unsubscribes, restores the tooltip, dimming, buttons
	/// and native grid, and destroys every cloned page.
	/// </summary>
	public void Dispose() {
		if (_disposed) return;
		_disposed = true;
		if (_watchedSortInventory != null) _watchedSortInventory.OnInventoryUpdated -= SortInventoryChanged;
		UpdateTransferTooltip(false);
		_searchDimming.Clear();
		if (_sortPlacement != null) _sortPlacement.Dispose();
		if (_panel != null) _panel.Dispose();
		foreach (var item in _original) if (item.Key != null) item.Key.onClick = item.Value;
		// The game's external inventory is pointed back at the chest's own inventory if it still
		// references this session's page.
		if (Visible != null && ItemIcon.ExternalInventory == Visible) ItemIcon.ExternalInventory = _baseInventory;
		if (_baseGrid != null) { _baseGrid.offsetMin = _gridMin; _baseGrid.offsetMax = _gridMax; _baseGrid.gameObject.SetActive(true); }
		for (int i = 0; i < _copies.Length; i++) {
			if (_copies[i] != null) { _copies[i].gameObject.SetActive(false); UnityEngine.Object.Destroy(_copies[i].gameObject); }
		}
	}
}
}
