/*
 * Lets crafting draw ingredients from chest storage tabs, lays out an enlarged slot grid for the
 * stash panel, checks a guest's chest debits against a recipe, frames chest snapshots for sync,
 * and writes character saves off the main thread. StashCraftingInventory shows one tab's slot
 * dictionary as an Inventory and passes removals to its storage, while StashCraftingDebit works
 * out a removal as a new dictionary and leaves the original untouched. StashGuestCraftStock
 * carries before and after chest states that the host checks, subtracting every debit from a
 * shared ingredient budget. StashSaveWriter intercepts the native save writer to capture
 * serialized bytes, compresses them on a worker task and publishes the file when Tick runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using HarmonyLib;
using MemoryPack;
using UnityEngine;
using UnityEngine.UI;
using Wish;
using Object = UnityEngine.Object;

namespace MelveLin
{
    /// <summary>
    /// An Inventory view of one storage tab whose Items are rebuilt from a slot dictionary, with
    /// removals passed on to the owning storage.
    /// </summary>
    internal sealed class StashCraftingInventory : Inventory
    {
        /// <summary>
        /// Set only by Initialize, so Chest and RemoveItem need Initialize to have run first.
        /// </summary>
        private StashCrafting.Storage _storage;
        private int _index;

        internal Chest Chest => _storage.Chest;
        internal int TabIndex => _index;

        /// <summary>
        /// maxSlots is set before the slots are filled, so the tab's capacity is in place when
        /// Items is built.
        /// </summary>
        internal void Initialize(StashCrafting.Storage storage, int index, int capacity,
            Dictionary<short, InventoryItemData> items)
        {
            _storage = storage;
            _index = index;
            maxSlots = capacity;
            SetSlots(items);
        }

        /// <summary>
        /// Both the outgoing and incoming item ids are marked for recalculation, so cached totals
        /// drop items that left and count new ones; on the first call Items is null and only the
        /// new ids are marked.
        /// </summary>
        internal void SetSlots(Dictionary<short, InventoryItemData> items)
        {
            if (Items != null)
            {
                foreach (var item in Items) NeedToRecalculateAmounts(item.id);
            }

            Items = new List<SlotItemData>(items.Count);
            foreach (var item in items)
            {
                NeedToRecalculateAmounts(item.Value.Item.ID());
                // The dictionary key becomes the slot index, and no UI Slot is attached.
                Items.Add(new SlotItemData(item.Value.Item, item.Value.Amount, item.Key, (Slot)null));
            }
        }

        /// <summary>
        /// A multiplayer guest throws here, so only the host or a single player debits chest stock
        /// directly; the result is whatever Storage.Take reports.
        /// </summary>
        public override List<ItemAmount> RemoveItem(int id, int amount, int slot = 0)
        {
            if (GameManager.Multiplayer && !GameManager.Host)
                throw new InvalidOperationException(
                    "Guest chest ingredients must be taken by the host.");
            return _storage.Take(_index, id, amount, slot);
        }
    }

    internal static class StashCraftingDebit
    {
        /// <summary>
        /// Walks slots from firstSlot (clamped to 0) up to capacity and takes from each matching
        /// stack until amount is met. Example: amount 5, slot 2 holds 3, slot 4 holds 4 gives
        /// results 3 and 2, removes slot 2 and leaves 2 in slot 4. If the matches hold less than
        /// amount, the results just sum to less; nothing throws.
        /// </summary>
        internal static List<ItemAmount> Take(
            Dictionary<short, InventoryItemData> original, int amount,
            int firstSlot, int capacity, Func<Item, bool> matches,
            out Dictionary<short, InventoryItemData> remaining)
        {
            List<ItemAmount> result = new List<ItemAmount>();
            remaining = original;
            for (int slot = Math.Max(0, firstSlot); slot < capacity && amount > 0; slot++)
            {
                short key = (short)slot;
                if (!original.TryGetValue(key, out InventoryItemData data) || !matches(data.Item))
                    continue;
                // Copy-on-write: remaining stays the same reference as original until the first
                // match, so a caller can use ReferenceEquals to tell whether anything was taken.
                if (ReferenceEquals(remaining, original))
                    remaining = new Dictionary<short, InventoryItemData>(original);
                int take = Math.Min(amount, data.Amount);
                // A partial take stores a new entry with the reduced amount instead of changing
                // data, so the original dictionary's entries stay as they were.
                if (take == data.Amount) remaining.Remove(key);
                else remaining[key] = new InventoryItemData { Item = data.Item, Amount = data.Amount - take };
                result.Add(new ItemAmount { item = data.Item, amount = take });
                amount -= take;
            }
            return result;
        }
    }

    /// <summary>
    /// Measures the box that the native slots cover, stores it as anchors relative to the grid, and
    /// lets Build replace those slots with a larger scaled grid inside that box.
    /// </summary>
    internal sealed class StashExpandedGrid
    {
        private readonly Rect _anchors;
        private readonly Vector2 _slotSize;
        private readonly Vector2 _span;

        /// <summary>
        /// Collects the world corners of every native slot, converts them into the grid's local
        /// space and keeps the min and max. Items[0] must exist, so an empty native inventory
        /// throws here. With a zero-sized grid rect _anchors keeps its default and Build later
        /// throws.
        /// </summary>
        internal StashExpandedGrid(RectTransform grid, Inventory native)
        {
            Rect area = grid.rect;
            Vector3[] corners = new Vector3[4];
            Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            Vector2 max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            foreach (SlotItemData item in native.Items)
            {
                RectTransform slot = (RectTransform)item.slot.transform;
                slot.GetWorldCorners(corners);
                foreach (Vector3 corner in corners)
                {
                    Vector2 point = grid.InverseTransformPoint(corner);
                    min = Vector2.Min(min, point);
                    max = Vector2.Max(max, point);
                }
            }

            _slotSize = ((RectTransform)native.Items[0].slot.transform).rect.size;
            _span = max - min;
            if (area.width > 0f && area.height > 0f)
            {
                // Turns local coordinates into fractions of the grid rect; for example, xMin -200,
                // width 400 and min.x -150 give an anchor x of 0.125.
                _anchors = Rect.MinMaxRect(
                    (min.x - area.xMin) / area.width,
                    (min.y - area.yMin) / area.height,
                    (max.x - area.xMin) / area.width,
                    (max.y - area.yMin) / area.height);
            }
        }

        /// <summary>
        /// Measures, in panel design units, the screen room above and below the panel as if ui
        /// stood at restPosition. It returns a default value when there is no canvas or parent, on
        /// world-space canvases, or when the scale cannot be measured.
        /// </summary>
        internal static StashPanelGrowth MeasureGrowth(RectTransform panel, Transform ui,
            Vector2 restPosition, RectTransform header)
        {
            Canvas canvas = panel.GetComponentInParent<Canvas>(true);
            if (canvas == null || ui.parent == null) return default(StashPanelGrowth);
            canvas = canvas.rootCanvas;
            if (canvas.renderMode == RenderMode.WorldSpace) return default(StashPanelGrowth);
            Camera camera = canvas.renderMode == RenderMode.ScreenSpaceCamera
                ? canvas.worldCamera : null;
            // World offset from the current local position to the rest position; it is added to
            // each measured point so a panel that is mid-move is measured at rest.
            Vector3 restWorldShift = ui.parent.TransformVector((Vector3)restPosition - ui.localPosition);

            Vector3 anchoredBottom = panel.TransformPoint(new Vector3(panel.rect.center.x, panel.rect.yMin)) + restWorldShift;
            Vector2 bottom = RectTransformUtility.WorldToScreenPoint(camera, anchoredBottom);
            Vector2 top = RectTransformUtility.WorldToScreenPoint(
                camera, anchoredBottom + panel.TransformVector(Vector3.up));
            // Screen pixels per panel unit along y; a panel drawn at 1.5x gives 1.5 here.
            float screenPerDesign = top.y - bottom.y;
            if (screenPerDesign <= 0f) return default(StashPanelGrowth);

            // Screen y of the panel top; an active header that reaches higher raises it to the
            // header's top.
            float upwardPixels = bottom.y + panel.rect.height * screenPerDesign;
            if (header != null && header.gameObject.activeInHierarchy)
            {
                Vector3 anchoredTop = header.TransformPoint(new Vector3(header.rect.center.x, header.rect.yMax)) + restWorldShift;
                upwardPixels = Mathf.Max(upwardPixels,
                    RectTransformUtility.WorldToScreenPoint(camera, anchoredTop).y);
            }

            // Falls back to the full screen size when the canvas reports no pixel height.
            Rect screen = canvas.pixelRect;
            if (screen.height <= 0f)
                screen = new Rect(0f, 0f, Screen.width, Screen.height);
            // Pixel gaps are turned back into design units; for example, screen top 1080,
            // upwardPixels 900 and 1.5 pixels per unit leave 120 units above.
            return StashTabsLayout.ExpandedGrowth(panel.rect.height,
                (screen.yMax - upwardPixels) / screenPerDesign,
                (bottom.y - screen.yMin) / screenPerDesign);
        }

        /// <summary>
        /// Rejects unmeasured layouts, then picks legacy columns and rows only when capacity equals
        /// the legacy capacity. The first Slot found becomes the template and all other Slots are
        /// removed.
        /// </summary>
        internal void Build(RectTransform grid, int capacity, float extension)
        {
            if (_span.x <= 0f || _span.y <= 0f || _slotSize.x <= 0f || _slotSize.y <= 0f ||
                _anchors.width <= 0f || _anchors.height <= 0f)
                throw new InvalidOperationException(
                    "This chest's slot layout could not be expanded.");

            bool wide = capacity == StashTabsData.LegacyExpandedCapacity;
            int columns = wide ? StashTabsData.LegacyExpandedColumns : StashTabsData.ExpandedColumns;
            int rows = wide ? StashTabsData.LegacyExpandedRows : StashTabsData.ExpandedRows;
            Slot[] slots = grid.GetComponentsInChildren<Slot>(true);
            RectTransform template = (RectTransform)slots[0].transform;
            for (int i = 1; i < slots.Length; i++) RemoveClone(slots[i].gameObject);
            LayoutGroup layout = grid.GetComponent<LayoutGroup>();
            // The layout group is disabled so it cannot override the anchored positions set below.
            if (layout != null) layout.enabled = false;

            // The new area takes the measured anchors, and its bottom and top offsets come from
            // GridAnchorShift so it grows by extension.
            RectTransform area = new GameObject("Expanded slots",
                typeof(RectTransform)).transform as RectTransform;
            area.gameObject.layer = grid.gameObject.layer;
            area.SetParent(grid, false);
            area.anchorMin = _anchors.min;
            area.anchorMax = _anchors.max;
            area.offsetMin = new Vector2(0f, StashTabsLayout.GridAnchorShift(
                0f, extension, extension, _anchors.yMin, false));
            area.offsetMax = new Vector2(0f, StashTabsLayout.GridAnchorShift(
                0f, extension, extension, _anchors.yMax, true));
            // The template moves into the area and becomes slot 0.
            template.SetParent(area, false);

            float height = _span.y + extension;
            float scale = StashTabsLayout.ExpandedScale(_span.x, height, _slotSize.x, _slotSize.y,
                columns, rows);
            Canvas canvas = area.GetComponentInParent<Canvas>(true);
            if (canvas != null) canvas = canvas.rootCanvas;
            Camera camera = canvas != null && canvas.renderMode == RenderMode.ScreenSpaceCamera
                ? canvas.worldCamera : null;
            bool aligned = canvas != null && canvas.renderMode != RenderMode.WorldSpace;
            // On screen-space canvases the scale is reduced so one tile spans a whole number of
            // screen pixels: a 47.6 px tile scales by 47/47.6. The 0.001 keeps a width like
            // 47.9995 from flooring to 47; tiles under 1 px are left alone.
            if (aligned)
            {
                Vector2 tileStart = RectTransformUtility.WorldToScreenPoint(camera,
                    area.TransformPoint(Vector3.zero));
                Vector2 tileEnd = RectTransformUtility.WorldToScreenPoint(camera,
                    area.TransformPoint(Vector3.right * (_slotSize.x * scale)));
                float screenTile = (tileEnd - tileStart).magnitude;
                if (screenTile >= 1f) scale *= Mathf.Floor(screenTile + 0.001f) / screenTile;
            }
            Vector2 tile = _slotSize * scale;

            // Slot i goes to column i % columns and row i / columns, so with 12 columns index 13
            // lands at column 1, row 1; y is negated so rows run downward. sizeDelta keeps the
            // native slot size, and localScale applies the fitted scale.
            for (int index = 0; index < capacity; index++)
            {
                RectTransform slot = index == 0 ? template
                    : Object.Instantiate(template, area, false);
                slot.SetSiblingIndex(index);
                slot.anchorMin = slot.anchorMax = slot.pivot = new Vector2(0.5f, 0.5f);
                slot.sizeDelta = _slotSize;
                slot.localScale = new Vector3(scale, scale, 1f);
                Vector2 position = new Vector2(
                    StashTabsLayout.ExpandedPosition(_span.x, tile.x, index % columns, columns),
                    -StashTabsLayout.ExpandedPosition(height, tile.y, index / columns, rows));
                slot.anchoredPosition = aligned ? AlignToPixels(area, camera, position, tile * 0.5f) : position;
                // Explicit navigation links copied from the template are replaced by automatic
                // navigation, which Unity works out from the new positions.
                Selectable selectable = slot.GetComponent<Selectable>();
                if (selectable != null)
                    selectable.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            }
        }

        /// <summary>
        /// Maps the tile's lower-left corner to the screen, rounds it to whole pixels and maps it
        /// back to the area's local space; when that mapping fails the unrounded center is
        /// returned.
        /// </summary>
        private static Vector2 AlignToPixels(RectTransform area, Camera camera,
            Vector2 center, Vector2 halfTile)
        {
            Vector2 start = RectTransformUtility.WorldToScreenPoint(camera,
                area.TransformPoint(center - halfTile));
            start = new Vector2(Mathf.Round(start.x), Mathf.Round(start.y));
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(area, start, camera, out local))
                return center;
            return local + halfTile;
        }

        /// <summary>
        /// Destroy takes effect only at the end of the frame, so the clone is deactivated and
        /// detached first and later searches and layouts no longer find it.
        /// </summary>
        internal static void RemoveClone(GameObject clone)
        {
            clone.SetActive(false);
            clone.transform.SetParent(null, false);
            Object.Destroy(clone);
        }
    }

    /// <summary>
    /// One chest's state before and after a guest's craft: raw chest bytes, slot count and tab
    /// records, sent as a count followed by each chest's fields.
    /// </summary>
    internal sealed class StashGuestCraftStock
    {
        internal AutomationAnchor Chest;
        internal int Slots;
        internal byte[] Before;
        internal byte[] After;
        internal string Record;
        internal string Updated;

        /// <summary>
        /// The field order must match Decode exactly; Record and Updated go through
        /// BinaryWriter.Write(string), which throws on null.
        /// </summary>
        internal static byte[] Encode(IList<StashGuestCraftStock> changes)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(changes.Count);
                foreach (StashGuestCraftStock change in changes)
                {
                    change.Chest.Write(writer);
                    writer.Write(change.Slots);
                    AutomationData.WriteBytes(writer, change.Before);
                    AutomationData.WriteBytes(writer, change.After);
                    writer.Write(change.Record);
                    writer.Write(change.Updated);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Rejects counts outside 1 to 512, anchors whose Item is not positive, the same chest
        /// listed twice, and any bytes left after the last entry.
        /// </summary>
        internal static List<StashGuestCraftStock> Decode(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                int count = reader.ReadInt32();
                if (count < 1 || count > 512) throw new InvalidDataException(
                    "Invalid shared crafting sources.");
                List<StashGuestCraftStock> changes = new List<StashGuestCraftStock>(count);
                HashSet<AutomationAnchor> chests = new HashSet<AutomationAnchor>();
                for (int i = 0; i < count; i++)
                {
                    AutomationAnchor chest = AutomationAnchor.Read(reader);
                    if (chest.Item <= 0 || !chests.Add(chest))
                        throw new InvalidDataException("Invalid shared crafting source.");
                    changes.Add(new StashGuestCraftStock
                    {
                        Chest = chest,
                        Slots = reader.ReadInt32(),
                        Before = AutomationData.ReadBytes(reader),
                        After = AutomationData.ReadBytes(reader),
                        Record = reader.ReadString(),
                        Updated = reader.ReadString()
                    });
                }
                if (stream.Position != stream.Length)
                    throw new InvalidDataException("Unexpected shared crafting data.");
                return changes;
            }
        }

        /// <summary>
        /// Checks that the after state differs from the before state only by removals the recipe
        /// needs, subtracting each removal from ingredients so the budget carries across chests and
        /// tabs. The base chest must keep its name and colour and is checked with tab 0's crafting
        /// permission. The result reports debits from the tabs only.
        /// </summary>
        internal bool CheckDebits(Dictionary<string, long> ingredients)
        {
            ChestData beforeChest = StashCoopStock.CheckBase(Before, Slots);
            ChestData afterChest = StashCoopStock.CheckBase(After, Slots);
            if (beforeChest.name != afterChest.name || beforeChest.color != afterChest.color)
                throw new InvalidDataException("Crafting cannot change chest settings.");

            StashTabsData before = StashTabsData.Decode(Record, Slots);
            StashTabsData after = StashTabsData.Decode(Updated, Slots);
            // Whether the base chest name ends with the suffix in the literal; it is passed to
            // AllowsCrafting for every check.
            bool legacyExcluded = beforeChest.name != null && beforeChest.name.EndsWith("\u2063\u2063\u2063", StringComparison.Ordinal);
            CheckDebit(beforeChest.items, afterChest.items, before.AllowsCrafting(0, legacyExcluded), ingredients);
            if (before.Tabs.Count != after.Tabs.Count)
                throw new InvalidDataException("Crafting cannot change chest settings.");
            bool changed = false;
            for (int i = 0; i < before.Tabs.Count; i++)
            {
                StashTab old = before.Tabs[i];
                StashTab updated = after.Tabs[i];
                changed |= CheckDebit(old.Items, updated.Items,
                    before.AllowsCrafting(i, legacyExcluded), ingredients);
                // Once a tab's items are validated, the after tab takes the old items, so the
                // encode comparison below can catch only changes to tab settings.
                updated.Items = old.Items;
            }
            if (before.Encode(Slots) != after.Encode(Slots))
                throw new InvalidDataException("Crafting cannot change chest settings.");
            return changed;
        }

        /// <summary>
        /// First pass: every non-empty stack after the craft must sit in the same slot with the
        /// same item key and no larger amount, which rules out additions and moves. Second pass:
        /// each slot's drop, counting a missing slot as fully removed, is taken from the budget.
        /// Example: wood 10 to 6 removes 4, so a budget of 5 leaves 1 and a budget of 3 throws. Any
        /// drop in a disabled tab throws.
        /// </summary>
        private static bool CheckDebit(Dictionary<short, InventoryItemData> before,
            Dictionary<short, InventoryItemData> after, bool enabled, Dictionary<string, long> ingredients)
        {
            foreach (KeyValuePair<short, InventoryItemData> item in after)
            {
                if (item.Value.Amount == 0) continue;
                InventoryItemData old;
                if (!before.TryGetValue(item.Key, out old) || old.Amount < item.Value.Amount ||
                    AutomationNative.StoredItemKey(old.Item) != AutomationNative.StoredItemKey(item.Value.Item))
                    throw new InvalidDataException(
                        "Crafting cannot add or move chest items.");
            }
            bool debited = false;
            foreach (KeyValuePair<short, InventoryItemData> old in before)
            {
                int amount = old.Value.Amount - (after.TryGetValue(old.Key, out InventoryItemData updated) ? updated.Amount : 0);
                if (amount <= 0) continue;
                string key = AutomationNative.StoredItemKey(old.Value.Item);
                if (!enabled || !ingredients.TryGetValue(key, out long required) || required < amount)
                    throw new InvalidDataException(
                        "The chest debit does not match the recipe.");
                ingredients[key] = required - amount;
                debited = true;
            }
            return debited;
        }
    }

    /// <summary>
    /// Membership uses binary search, so Items must stay in ascending order or lookups will miss
    /// entries.
    /// </summary>
    internal static class StashMuseumItems
    {
        internal static bool Contains(int itemId)
        {
            return Array.BinarySearch(Items, itemId) >= 0;
        }

        private static readonly int[] Items = { 1000, 1001, 1002, 1003, 1004, 1005, 1114, 1115, 1116, 1200, 1201, 1202, 1203, 1204, 1205, 1206, 1207, 2002, 2102, 2103, 2113, 2114, 2115, 2116, 2118, 2920, 3001, 3002, 3044, 3045, 3046, 3047, 3048, 3049, 3052, 3053, 3054, 3055, 3056, 3057, 3058, 3059, 3080, 3081, 3082, 3083, 3084, 3085, 3086, 3087, 3759, 3760, 3761, 3766, 3767, 3768, 6500, 6501, 6502, 6503, 6504, 6505, 6506, 6507, 6508, 6509, 6510, 6511, 6512, 6513, 6514, 10860, 11000, 11001, 11002, 11003, 11004, 11005, 11006, 11007, 11008, 11009, 11010, 11012, 11013, 11015, 11016, 11017, 11018, 11019, 11020, 11022, 11023, 11024, 11025, 11026, 11027, 11028, 11029, 11030, 11031, 11032, 11033, 11035, 11036, 11038, 11039, 11040, 11041, 11042, 11044, 11045, 11047, 11048, 11049, 11050, 11051, 11052, 11053, 11054, 11056, 11057, 11060, 11062, 11063, 11064, 11065, 11066, 11067, 11068, 11069, 11070, 11077, 11078, 11101, 11102, 11103, 11104, 11105, 11106, 11107, 11108, 11109, 11110, 11130, 12080, 12081, 12082, 15002, 15004, 15005, 15007, 15008, 15010, 15011, 15012, 15013, 15014, 15016, 15017, 15018, 15022, 15023, 15024, 15028, 15029, 15030, 15031, 15033, 15035, 15036, 15037, 15040, 15041, 15042, 15044, 15045, 15046, 15053, 15054, 15055, 15056, 15058, 15059, 15060, 15065, 15066, 15067, 15068, 15069, 15070, 15071, 15072, 15073, 15074, 15075, 15076, 15077, 15079, 15080, 15082, 15083, 15084, 15085, 15086, 15087, 15088, 15089, 15090, 15094, 15095, 15096, 15097, 15098, 15099, 15100, 15101, 15102, 15104, 15106, 15107, 15108, 15109, 15110, 15111, 15112, 15113, 15114, 15116, 15117, 15118, 15119, 15121, 15122, 15123, 15124, 15125, 15126, 15127, 15128, 15131, 15132, 15133, 15134, 15135, 16500, 18015, 18016, 20019, 20100, 20101, 20102, 20103, 20104, 20105, 20106, 20107, 20108, 20109, 20110, 20111, 20112, 20113, 20150, 20151, 20152, 20153, 20154, 20155, 20156, 20157, 20158, 20159, 20160, 20200, 20201, 20202, 20203, 20204, 20205, 20206, 20207, 20208, 20209, 60000, 60001, 60002, 60234 };
    }

    /// <summary>
    /// Layout: chest bytes, optional ASCII tab text, then a 40-byte footer holding chest length,
    /// token GUID, item, slots, tab length (or -1 when there is no tab text) and the marker. The
    /// total is capped at 4194304 bytes.
    /// </summary>
    internal sealed class StashNativeSnapshot
    {
        /// <summary>
        /// Always the last eight bytes of a packed snapshot; TryRead returns false when it is
        /// absent.
        /// </summary>
        private const ulong Marker = 0x31504154534D4853UL;
        /// <summary>
        /// 4 + 16 + 4 + 4 + 4 + 8 bytes.
        /// </summary>
        internal const int FooterSize = 40;

        internal byte[] Chest;
        internal string Token;
        internal string Tabs;
        internal int Item;
        internal int Slots;

        /// <summary>
        /// Token must be 32 hex digits in Guid "N" form or ParseExact throws. Null Tabs is written
        /// as length -1 and an empty string as 0, so the two stay distinct.
        /// </summary>
        internal byte[] Pack()
        {
            byte[] extra = Tabs == null ? null : Encoding.ASCII.GetBytes(Tabs);
            int extraSize = extra == null ? 0 : extra.Length;
            if (Chest == null || Chest.Length == 0 || Chest.Length + extraSize + FooterSize > 4194304)
                throw new InvalidDataException("The chest contents are too large to sync.");
            using (MemoryStream stream = new MemoryStream(Chest.Length + extraSize + FooterSize))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(Chest);
                if (extra != null) writer.Write(extra);
                writer.Write(Chest.Length);
                writer.Write(Guid.ParseExact(Token, "N").ToByteArray());
                writer.Write(Item);
                writer.Write(Slots);
                writer.Write(extra == null ? -1 : extraSize);
                writer.Write(Marker);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Returns false when the bytes do not end with the marker, and throws when the marker is
        /// present but the footer is inconsistent.
        /// </summary>
        internal static bool TryRead(byte[] bytes, out StashNativeSnapshot snapshot)
        {
            snapshot = null;
            if (bytes == null || bytes.Length <= FooterSize || BitConverter.ToUInt64(bytes, bytes.Length - 8) != Marker) return false;
            int footerStart = bytes.Length - FooterSize;
            using (MemoryStream stream = new MemoryStream(bytes, footerStart, FooterSize))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                int length = reader.ReadInt32();
                Guid token = new Guid(reader.ReadBytes(16));
                int item = reader.ReadInt32();
                int slots = reader.ReadInt32();
                int tabsLength = reader.ReadInt32();
                // Chest and tab lengths must exactly fill the space before the footer; for
                // example, 100 chest bytes and 20 tab bytes give 160 bytes in total, with
                // footerStart at 120.
                if (bytes.Length > 4194304 || tabsLength < -1 || length <= 0 ||
                    length > footerStart || footerStart - length != Math.Max(0, tabsLength) || item <= 0 || slots < 1 ||
                    slots > 512 || token == Guid.Empty)
                    throw new InvalidDataException("Invalid shared chest update.");
                byte[] chest = new byte[length];
                Buffer.BlockCopy(bytes, 0, chest, 0, chest.Length);
                snapshot = new StashNativeSnapshot
                {
                    Chest = chest,
                    Token = token.ToString("N"),
                    Item = item,
                    Slots = slots,
                    Tabs = tabsLength < 0 ? null : Encoding.ASCII.GetString(bytes, length, tabsLength)
                };
                return true;
            }
        }
    }

    /// <summary>Only the existing save blob is compressed and renamed away from the main thread.</summary>
    internal static class StashSaveWriter
    {
        /// <summary>
        /// Both lookups run once; if SaveFolder is missing, Install throws, while a missing repair
        /// method only turns off the retry.
        /// </summary>
        private static readonly FieldInfo SaveFolder = AccessTools.DeclaredField(
            typeof(SaveLoadingSystem), "CHARACTER_FOLDER");
        private static readonly MethodInfo RepairProfessions = AccessTools.DeclaredMethod(
            typeof(SaveLoadingSystem), "SanitizeProfessionNodesPreserveExperience",
            new[] { typeof(GameSaveData) });
        /// <summary>
        /// State for the single save in flight: the captured bytes, target and temporary paths, the
        /// worker task, the completion callback, and what the postfix saw.
        /// </summary>
        private sealed class Pending
        {
            internal GameSaveData Save;
            internal string Path;
            internal string Temporary;
            internal byte[] Bytes;
            internal System.Threading.Tasks.Task Work;
            internal Action<Exception> Complete;
            internal bool NativeWrote;
            internal bool NativeIncludedTransfer;
        }
        /// <summary>
        /// Only one asynchronous save exists at a time; _capture is per thread, so only the thread
        /// running write has its native save intercepted.
        /// </summary>
        private static Pending _pending;
        [ThreadStatic] private static Pending _capture;
        internal static bool Busy => _pending != null;
        internal static bool Capturing => _capture != null;

        /// <summary>
        /// Both hooks go on the native WriteCharacterToFile, and a missing target throws at install
        /// time rather than at the first save.
        /// </summary>
        internal static void Install(Harmony hooks)
        {
            Type type = typeof(StashSaveWriter);
            MethodInfo target = AccessTools.DeclaredMethod(typeof(SaveLoadingSystem),
                "WriteCharacterToFile", new[] { typeof(GameSaveData), typeof(bool) });
            if (target == null || SaveFolder == null)
                throw new MissingMethodException("Native character save writer.");
            hooks.Patch(target,
                prefix: new HarmonyMethod(type, "BeforeNativeSave"),
                postfix: new HarmonyMethod(type, "AfterNativeSave"));
        }

        private static string SavePath(string name)
        {
            return Path.GetFullPath(Path.Combine(Application.persistentDataPath,
                (string)SaveFolder.GetValue(null), name));
        }

        /// <summary>
        /// With no capture in progress the native write runs unchanged. During a capture it
        /// requires the same save object and a false flag, builds the file name the native way
        /// (index 0 gets no suffix, index 2 gives Name2.save), serializes with MemoryPack and
        /// returns false to skip the native write.
        /// </summary>
        private static bool BeforeNativeSave(GameSaveData __0, bool __1)
        {
            Pending capture = _capture;
            if (capture == null) return true;
            if (__1 || !ReferenceEquals(__0, capture.Save))
                throw new InvalidOperationException(
                    "The character changed while preparing this chest save.");
            string suffix = __0.characterData.characterIndex == 0
                ? "" : __0.characterData.characterIndex.ToString();
            string file = SaveLoadingSystem.SanitizeFileName(__0.characterData.characterName)
                + suffix + ".save";
            capture.Path = SavePath(file);
            __0.fileName = file;
            try
            {
                capture.Bytes = MemoryPackSerializer.Serialize(ref __0);
            }
            catch (ArgumentException e)
            {
                // Only a duplicate-key ArgumentException triggers the profession repair, followed
                // by exactly one retry.
                if (RepairProfessions == null || !e.Message.Contains(
                    "same key has already been added"))
                    throw;
                RepairProfessions.Invoke(null, new object[] { __0 });
                capture.Bytes = MemoryPackSerializer.Serialize(ref __0);
            }
            return false;
        }

        /// <summary>
        /// While an async save is pending, records whether the native writer ran for the same file
        /// and whether it wrote the very save object that was captured. __runOriginal is false when
        /// the prefix skipped the native write.
        /// </summary>
        private static void AfterNativeSave(GameSaveData __0, bool __runOriginal)
        {
            Pending pending = _pending;
            if (pending == null || !__runOriginal || string.IsNullOrEmpty(__0.fileName)) return;
            // Paths are compared without case where the separator is a backslash.
            StringComparison comparison = Path.DirectorySeparatorChar == '\\'
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            if (!string.Equals(pending.Path, SavePath(__0.fileName), comparison)) return;
            pending.NativeWrote = true;
            pending.NativeIncludedTransfer = ReferenceEquals(__0, pending.Save);
        }

        /// <summary>
        /// The capture runs on the caller's thread, and only compressing into the temporary file
        /// runs on the worker; Tick publishes it and calls complete.
        /// </summary>
        internal static void Write(GameSave save, Action write, Action<Exception> complete)
        {
            Pending pending = Capture(save, write);
            pending.Complete = complete;
            pending.Work = System.Threading.Tasks.Task.Run(() => WriteSnapshot(pending));
            _pending = pending;
        }

        /// <summary>
        /// Everything runs on the calling thread; after a successful publish the temporary file is
        /// already gone, so the final delete has nothing to remove.
        /// </summary>
        internal static void WriteImmediate(GameSave save, Action write)
        {
            Pending pending = Capture(save, write);
            try
            {
                WriteSnapshot(pending);
                PublishSnapshot(pending);
            }
            finally
            {
                DeleteTemporary(pending);
            }
        }

        /// <summary>
        /// write must end up calling the native writer so the prefix can fill Bytes; _capture is
        /// cleared even when write throws.
        /// </summary>
        private static Pending Capture(GameSave save, Action write)
        {
            if (Busy || Capturing) throw new InvalidOperationException(
                "A chest save is already running.");
            Pending pending = new Pending { Save = save.CurrentSave };
            _capture = pending;
            try { write(); }
            finally { _capture = null; }
            if (pending.Bytes == null)
                throw new InvalidOperationException("Could not capture the native chest save.");
            // The temporary file sits beside the target, so the later replace or move stays within
            // one folder.
            pending.Temporary = pending.Path + ".brivaria-" + Guid.NewGuid().ToString("N") + ".tmp";
            return pending;
        }

        private static void WriteSnapshot(Pending pending)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(pending.Path));
            // CreateNew throws if the temporary name already exists. The gzip stream is closed
            // first so its trailer is written, and leaveOpen lets the file then be flushed to
            // disk.
            using (FileStream output = new FileStream(pending.Temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress, true))
                {
                    gzip.Write(pending.Bytes, 0, pending.Bytes.Length);
                }
                output.Flush(true);
            }
        }

        /// <summary>
        /// Both branches need the temporary file to exist.
        /// </summary>
        private static void PublishSnapshot(Pending pending)
        {
            if (File.Exists(pending.Path))
                File.Replace(pending.Temporary, pending.Path, null);
            else File.Move(pending.Temporary, pending.Path);
        }

        /// <summary>
        /// Cleanup is best effort; IO and access errors are swallowed.
        /// </summary>
        private static void DeleteTemporary(Pending pending)
        {
            try { File.Delete(pending.Temporary); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Does nothing until the worker finishes, so it has to be called again until then. If the
        /// native writer saved the same file meanwhile, the capture is not published: success only
        /// when that write used the captured save object. Otherwise worker errors are rethrown, or
        /// the file is published.
        /// </summary>
        internal static void Tick()
        {
            Pending pending = _pending;
            if (pending == null || !pending.Work.IsCompleted) return;
            // _pending is cleared first, so Busy is false by the time Complete runs.
            _pending = null;
            Exception failure = null;
            try
            {
                AggregateException work = pending.Work.Exception;
                if (pending.NativeWrote)
                {
                    if (!pending.NativeIncludedTransfer)
                        throw new IOException(
                            "A different character save superseded the chest save.");
                }
                else
                {
                    if (work != null) throw work.GetBaseException();
                    PublishSnapshot(pending);
                }
            }
            catch (Exception e) { failure = e; }
            finally { DeleteTemporary(pending); }
            // Receives null on success or the failure; the temporary file has already been
            // deleted.
            pending.Complete(failure);
        }
    }
}
