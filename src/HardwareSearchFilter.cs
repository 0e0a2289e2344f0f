/*
 * Adds a name search box to one specific shop screen and hides catalog entries that don't match
 * it. Harmony hooks notice when that shop's UI opens, closes or rebuilds its stock. The
 * MonoBehaviour then builds the search view, refilters on typing and on a throttled timer, and
 * resizes the grid content so the scroll range fits only the shown rows. HardwareSearchFilter does
 * the matching and remembers what it hid so everything can be shown again. Any error removes all
 * hooks, restores the shop and is reported once.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Wish;

namespace MelveLin;

internal sealed class HardwareSearchFilter
{
    /// <summary>
    /// Holds only the items this filter deactivated, so Restore brings back exactly these and
    /// leaves entries the game hid on its own.
    /// </summary>
    private readonly HashSet<IHardwareSearchItem> _hidden = new HashSet<IHardwareSearchItem>();
    private readonly ItemNameQuery _query = new ItemNameQuery(false);
    internal int Total { get; private set; }
    internal int Shown { get; private set; }
    internal static bool IsHardwareStore(string key, string table)
    { return key == "CustomizationShop" && table == "HouseCustomizationMerchantTable"; }

    internal void Apply(IList<IHardwareSearchItem> items, string query)
    {
        _query.Set(query);
        Total = Shown = 0;
        foreach (IHardwareSearchItem item in items)
        {
            bool hidden = _hidden.Contains(item);
            // Items hidden by something else are skipped and not counted; items this filter hid
            // still count, so they can come back when the query changes.
            if (!item.Visible && !hidden) continue;
            Total++; bool matches = _query.Matches(item.Name);
            // Show is called only when the state changes, so a visible match or a nonmatch that is
            // already hidden costs nothing.
            if (matches) { Shown++; if (hidden) { item.Show(true); _hidden.Remove(item); } }
            else if (!hidden) { _hidden.Add(item); item.Show(false); }
        }
    }

    internal void Restore()
    { foreach (IHardwareSearchItem item in _hidden) item.Show(true); _hidden.Clear(); Total = Shown = 0; }
    /// <summary>
    /// Rows are count divided by columns rounded up, with zero or negative columns treated as one:
    /// 7 items in 3 columns with cell 100, gap 10 and padding 20 give 3 rows and 20+300+20 = 340,
    /// while zero items give padding alone.
    /// </summary>
    internal static float Height(int count, int columns, float cell, float gap, int padding)
    { int rows = (Math.Max(0, count) + Math.Max(1, columns) - 1) / Math.Max(1, columns);
      return padding + rows * cell + Math.Max(0, rows - 1) * gap; }
}

internal sealed class HardwareStoreSearch : MonoBehaviour
{
    /// <summary>
    /// Private Shop fields read by reflection; Initialize refuses to attach if any of them is
    /// missing.
    /// </summary>
    private static readonly System.Reflection.FieldInfo Key = AccessTools.Field(typeof(Shop), "keyShopName");
    private static readonly System.Reflection.FieldInfo Table = AccessTools.Field(typeof(Shop), "merchantTable");
    private static readonly System.Reflection.FieldInfo Panel = AccessTools.Field(typeof(Shop), "_shopPanel");
    private static readonly System.Reflection.FieldInfo Prefab = AccessTools.Field(typeof(Shop), "_buyableItemPrefab");
    /// <summary>
    /// The single attached instance that the static hook methods forward to.
    /// </summary>
    private static HardwareStoreSearch _current;
    /// <summary>
    /// Shop whose UI the current UIHandler.OpenUI call is opening, kept per thread.
    /// </summary>
    [ThreadStatic]
    private static OpenContext _opening;
    private readonly Harmony _hooks = new Harmony("local.welmebex.sunhaven.melvelin.hardwaresearch");
    private readonly HardwareSearchFilter _filter = new HardwareSearchFilter();
    private readonly List<IHardwareSearchItem> _rows = new List<IHardwareSearchItem>();
    private readonly Dictionary<BuyableItem, Row> _items = new Dictionary<BuyableItem, Row>();
    private SettingsState _settings;
    private Action<Exception> _report;
    private ShopUI _ui; private Shop _shop; private RectTransform _content, _scrollTransform;
    private ScrollRect _scroll; private GridLayoutGroup _grid; private HardwareStoreSearchUi _view;
    private string _query = "";
    private Vector2 _scrollMin, _scrollMax, _nativeSize, _appliedSize;
    private bool _sized, _failed, _suspended;
    private float _next;
    /// <summary>
    /// Count of shop resets in progress; filtering waits while it is above zero.
    /// </summary>
    private int _resetting;
    /// <summary>
    /// Bumped by Close so that reset trackers started for an earlier opening stop touching the
    /// current state.
    /// </summary>
    private int _revision;

    internal void Initialize(SettingsState settings, Action<Exception> report)
    {
        _settings = settings; _report = report;
        try
        {
            if (_current != null) throw new InvalidOperationException("Hardware Store search is already attached.");
            if (Key == null || Table == null || Panel == null || Prefab == null)
                throw new MissingFieldException("Hardware Store catalog fields are unavailable.");
            _hooks.Patch(AccessTools.Method(typeof(UIHandler), "OpenUI", new[] { typeof(GameObject), typeof(Transform), typeof(bool), typeof(bool), typeof(IExternalUIHandler) }),
                prefix: new HarmonyMethod(typeof(HardwareStoreSearch), "BeforeNativeOpen"),
                finalizer: new HarmonyMethod(typeof(HardwareStoreSearch), "AfterNativeOpen"));
            _hooks.Patch(AccessTools.Method(typeof(ShopUI), "OpenUI", Type.EmptyTypes),
                postfix: new HarmonyMethod(typeof(HardwareStoreSearch), "Opened"));
            _hooks.Patch(AccessTools.Method(typeof(ShopUI), "CloseUI", Type.EmptyTypes),
                prefix: new HarmonyMethod(typeof(HardwareStoreSearch), "Closing"));
            _hooks.Patch(AccessTools.Method(typeof(Shop), "ResetShop", Type.EmptyTypes),
                postfix: new HarmonyMethod(typeof(HardwareStoreSearch), "Resetting"));
            // _current is set only after every patch succeeds; a failure partway goes to Fail,
            // which removes whatever was already patched.
            NativeTypingGuard.Install(_hooks); _current = this;
        }
        catch (Exception error) { Fail(error); }
    }

    private static void BeforeNativeOpen(GameObject __0, Transform __1, out OpenContext __state)
    {
        // The outer value is saved in __state and restored by the finalizer, so nested opens don't
        // leak context; clearing it here means an open that is not for this shop sees none.
        __state = _opening; _opening = null;
        HardwareStoreSearch owner = _current;
        if (owner == null || owner._failed || owner._suspended || __0 == null || __1 == null) return;
        try
        {
            Shop shop = __1.GetComponentInParent<Shop>(); if (shop == null) return;
            MerchantTable table = Table.GetValue(shop) as MerchantTable;
            if (HardwareSearchFilter.IsHardwareStore(Key.GetValue(shop) as string, table == null ? null : table.name))
                _opening = new OpenContext { Ui = __0, Shop = shop };
        }
        catch (Exception error) { owner.Fail(error); }
    }

    /// <summary>
    /// Returning the exception unchanged keeps the native failure behaviour while still restoring
    /// the outer context.
    /// </summary>
    private static Exception AfterNativeOpen(OpenContext __state, Exception __exception)
    { _opening = __state; return __exception; }

    private static void Opened(ShopUI __instance)
    {
        HardwareStoreSearch owner = _current;
        if (owner == null || owner._failed || owner._suspended) return;
        try
        {
            // Drops any previous attachment before deciding whether this UI belongs to the target
            // shop.
            owner.Close();
            // Prefers the shop captured by the enclosing open call when its UI object is this one,
            // and otherwise searches the parents.
            Shop shop = _opening != null && _opening.Ui == __instance.gameObject ? _opening.Shop :
                __instance.GetComponentInParent<Shop>();
            if (shop == null) return;
            MerchantTable table = Table.GetValue(shop) as MerchantTable;
            if (!HardwareSearchFilter.IsHardwareStore(Key.GetValue(shop) as string, table == null ? null : table.name))
                return;
            Transform panel = Panel.GetValue(shop) as Transform;
            // Attaches only when the catalog panel lies inside this UI, then ticks at once to
            // build the view.
            if (panel == null || !panel.IsChildOf(__instance.transform)) return;
            owner._ui = __instance; owner._shop = shop; owner.Tick();
        }
        catch (Exception error) { owner.Fail(error); }
    }

    private static void Closing(ShopUI __instance)
    { HardwareStoreSearch owner = _current; if (owner != null && owner._ui == __instance) owner.Close(); }

    private static void Resetting(Shop __instance, ref System.Collections.IEnumerator __result)
    {
        HardwareStoreSearch owner = _current;
        // Wraps the reset coroutine only while the view exists for this very shop.
        if (owner != null && owner._shop == __instance && owner._view != null)
            __result = owner.TrackReset(__instance, __result, owner._revision);
    }

    private System.Collections.IEnumerator TrackReset(Shop shop, System.Collections.IEnumerator native, int revision)
    {
        // An iterator body runs on the first MoveNext, so this check happens when the reset
        // actually starts, and the captured revision makes resets begun before a Close be ignored.
        bool tracked = _shop == shop && _view != null && revision == _revision;
        // Every item is shown again and the row caches are dropped before the native reset runs.
        if (tracked) { _resetting++; RestoreItems(); }
        try { while (native.MoveNext()) yield return native.Current; }
        finally
        {
            // The native enumerator is disposed even if the wrapper is abandoned early, and the
            // counter is lowered only if the same opening is still attached.
            IDisposable disposable = native as IDisposable; if (disposable != null) disposable.Dispose();
            if (tracked && _shop == shop && revision == _revision)
            {
                // Clearing _next lets the next Tick filter at once; the refilter waits until the
                // last overlapping reset has ended.
                _resetting = Math.Max(0, _resetting - 1); _next = 0f;
                if (_resetting == 0) try { Filter(false); } catch (Exception error) { Fail(error); }
            }
        }
    }

    private void Update()
    { if (_failed || _ui == null) return; try { Tick(); } catch (Exception error) { Fail(error); } }

    private void Tick()
    {
        // An inactive shop UI detaches everything, while a disabled setting only removes the view
        // and stays attached so it can come back.
        if (_ui == null || !_ui.gameObject.activeInHierarchy) { Close(); return; }
        if (!_settings.HardwareStoreSearchEnabled) { RemoveView(); return; }
        // The view is built lazily on the first tick, and losing application focus takes focus
        // away from the input field.
        if (_view == null) Build(); if (!Application.isFocused) { _view.Input.DeactivateInputField(); return; }
        // A periodic refilter picks up stock changes while a query is active, at most every 0.15 s
        // of unscaled time.
        if (_resetting > 0 || Time.unscaledTime < _next || _query.Trim().Length == 0) return;
        _next = Time.unscaledTime + .15f; Filter(false);
    }

    private void Build()
    {
        _content = Panel.GetValue(_shop) as RectTransform;
        BuyableItem prefab = Prefab.GetValue(_shop) as BuyableItem;
        if (_content == null || prefab == null || prefab.itemNameTMP == null || prefab.itemNameTMP.font == null ||
            prefab.buyButton == null) throw new InvalidOperationException("Hardware Store item controls are unavailable.");
        _scroll = _content.GetComponentInParent<ScrollRect>(); _grid = _content.GetComponent<GridLayoutGroup>();
        if (_scroll == null || _grid == null || _scroll.content != _content)
            throw new InvalidOperationException("Hardware Store scroll layout is unavailable.");
        _scrollTransform = (RectTransform)_scroll.transform; _scrollMin = _scrollTransform.offsetMin; _scrollMax = _scrollTransform.offsetMax;
        _view = new HardwareStoreSearchUi(_ui.transform, prefab.itemNameTMP, prefab.buyButton);
        // Lowers the scroll area's top edge by 38 units to make room for the search bar; the
        // original offsets saved just above are what RemoveView restores.
        _scrollTransform.offsetMax = _scrollMax - new Vector2(0, 38f);
        // Typing refilters at once and scrolls to the top; Clear empties the text, which reaches
        // this listener with an empty query and shows all items.
        _view.Input.onValueChanged.AddListener(text => { try { _query = text; Filter(true); } catch (Exception e) { Fail(e); } });
        _view.Clear.onClick.AddListener(() => { if (_view != null) { _view.Input.text = ""; _view.Input.DeactivateInputField(); } });
    }

    private void Filter(bool changed)
    {
        if (_view == null || _content == null || _resetting > 0) return;
        // A blank query restores every item and the native content size.
        if (_query.Trim().Length == 0) { RestoreItems(); _view.Count.text = "All items"; if (changed) _scroll.verticalNormalizedPosition = 1f; return; }
        // The native size is captured again unless the content still has the size this method set,
        // so a size the game changed since becomes the new baseline.
        if (!_sized || !_content.sizeDelta.Equals(_appliedSize)) _nativeSize = _content.sizeDelta;
        _rows.Clear();
        for (int i = 0; i < _content.childCount; i++)
        {
            BuyableItem native = _content.GetChild(i).GetComponent<BuyableItem>(); if (native == null) continue;
            // Row wrappers are cached per item and reused across passes until RestoreItems clears
            // them.
            if (!_items.TryGetValue(native, out Row row)) { row = new Row { Item = native, Parent = _content }; _items.Add(native, row); }
            _rows.Add(row);
        }
        _filter.Apply(_rows, _query);
        // Flexible layouts fit as many columns as the width allows: width 500, horizontal padding
        // 20, spacing 10 and cell 110 give floor((500−20+10)/120) = 4.
        int columns = _grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount ? Mathf.Max(1, _grid.constraintCount) :
            Mathf.Max(1, Mathf.FloorToInt((_content.rect.width - _grid.padding.horizontal + _grid.spacing.x + .001f) / (_grid.cellSize.x + _grid.spacing.x)));
        // With a fixed row count, the column count grows with the shown items: 10 items in 3 rows
        // give 4 columns.
        if (_grid.constraint == GridLayoutGroup.Constraint.FixedRowCount)
            columns = Mathf.Max(1, (_filter.Shown + Mathf.Max(1, _grid.constraintCount) - 1) / Mathf.Max(1, _grid.constraintCount));
        // Only the height follows the filter; the width stays at the native value.
        _appliedSize = new Vector2(_nativeSize.x, HardwareSearchFilter.Height(_filter.Shown, columns,
            _grid.cellSize.y, _grid.spacing.y, _grid.padding.vertical));
        if (!_content.sizeDelta.Equals(_appliedSize)) _content.sizeDelta = _appliedSize;
        _sized = true;
        _view.Count.text = _filter.Shown == 0 ? "No matching items" : _filter.Shown + " / " + _filter.Total + " items";
        EventSystem eventSystem = EventSystem.current;
        // A selected entry that is now hidden is deselected, so navigation doesn't stay on an
        // invisible item.
        if (eventSystem != null && eventSystem.currentSelectedGameObject != null &&
            eventSystem.currentSelectedGameObject.transform.IsChildOf(_content) &&
            !eventSystem.currentSelectedGameObject.activeInHierarchy) eventSystem.SetSelectedGameObject(null);
        // Only a query change resets scrolling; periodic refilters leave the position alone.
        if (changed) { _scroll.StopMovement(); _scroll.verticalNormalizedPosition = 1f; }
    }

    private void RestoreItems()
    {
        _filter.Restore(); _rows.Clear(); _items.Clear();
        // The size is put back only if this class had changed it.
        if (_content != null && _sized) _content.sizeDelta = _nativeSize;
        _sized = false;
    }

    private void RemoveView()
    {
        RestoreItems();
        if (_scrollTransform != null) { _scrollTransform.offsetMin = _scrollMin; _scrollTransform.offsetMax = _scrollMax; }
        if (_view != null) _view.Dispose();
        _view = null; _content = null; _scroll = null; _scrollTransform = null; _grid = null; _query = "";
    }

    private void Close()
    {
        // Invalidates pending reset trackers before the state is cleared.
        _revision++;
        RemoveView(); _ui = null; _shop = null; _resetting = 0; _next = 0f;
    }

    private void Fail(Exception error)
    {
        // Runs once: it detaches, removes every hook, clears the shared instance and reports the
        // first error.
        if (_failed) return; _failed = true; Close(); _hooks.UnpatchSelf();
        if (_current == this) _current = null;
        if (_report != null) _report(error);
    }

    /// <summary>
    /// While disabled, the hooks ignore opens and the current attachment is dropped.
    /// </summary>
    private void OnDisable()
    { _suspended = true; Close(); }
    private void OnEnable() { _suspended = false; }
    private void OnDestroy()
    { Close(); _hooks.UnpatchSelf(); if (_current == this) _current = null; }

    private sealed class OpenContext
    {
        internal GameObject Ui;
        internal Shop Shop;
    }

    private sealed class Row : IHardwareSearchItem
    {
        internal BuyableItem Item;
        internal Transform Parent;
        public string Name { get { return Item != null && Item.itemNameTMP != null ? Item.itemNameTMP.text : ""; } }
        /// <summary>
        /// An item counts as visible only while it is still a direct child of the catalog panel and
        /// active itself; Show ignores items that have been moved elsewhere.
        /// </summary>
        public bool Visible { get { return Item != null && Item.transform.parent == Parent && Item.gameObject.activeSelf; } }
        public void Show(bool value) { if (Item != null && Item.transform.parent == Parent) Item.gameObject.SetActive(value); }
    }
}
