/*
 * Reaches into the game's crafting stations, chests and save data through reflection, so
 * automation can read, snapshot, advance and write back their state as serialized bytes. Anchors
 * pin a placed item by scene, tile and item id; Live and Saved resolve them against the loaded
 * scene or the save. Crafting data is advanced offline from the game clock and split into selected
 * and remaining output. Chest deliveries are planned by Destination, which edits a deserialized
 * ChestData copy, and then checked by ValidateDelivery. That check compares before and after bytes
 * so that stacks only grow, and only by pending amounts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Wish;

namespace MelveLin
{
    internal static class AutomationNative
    {
        /// <summary>
        /// The reflected private members are resolved once when the type initializes and shared by
        /// every call. The getters and setters below read or replace the live objects on the given
        /// instance.
        /// </summary>
        private static readonly FieldInfo CraftField = typeof(CraftingTable).GetField("craftingData", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo ChestField = typeof(Chest).GetField("data", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo StationUi = typeof(CraftingTable).GetField("ui", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo NativeTime = typeof(Decoration).GetMethod("TimeFromDate", BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly FieldInfo Opening = typeof(CraftingTable).GetField("opening", BindingFlags.Instance | BindingFlags.NonPublic);
        internal static CraftingTableData Crafting(CraftingTable table) => (CraftingTableData)CraftField.GetValue(table);
        internal static void SetCraftingData(CraftingTable table, CraftingTableData data) => CraftField.SetValue(table, data);
        /// <summary>
        /// A station counts as opening if its private opening flag is set or its UI panel object is
        /// active in the hierarchy; a missing ui field only disables the panel check.
        /// </summary>
        internal static bool IsOpening(CraftingTable table)
        {
            GameObject panel = StationUi == null ? null : StationUi.GetValue(table) as GameObject;
            return (bool)Opening.GetValue(table) || (panel != null && panel.activeInHierarchy);
        }
        internal static void SetOpening(CraftingTable table, bool value) => Opening.SetValue(table, value);
        internal static ChestData Storage(Chest chest) => (ChestData)ChestField.GetValue(chest);
        internal static void SetStorageData(Chest chest, ChestData data) => ChestField.SetValue(chest, data);
        /// <summary>
        /// Swaps a freshly read ChestData from the snapshot into the chest, so the chest stops
        /// referring to the object it held before.
        /// </summary>
        internal static void DetachStorage(Chest chest, byte[] snapshot) => SetStorageData(chest, ChestBytes(snapshot));
        /// <summary>
        /// Accepts only plain Chest instances, while StashStorageSnapshot also admits
        /// AutoCollector. Both throw a wait exception rather than returning null, so callers retry
        /// later.
        /// </summary>
        internal static byte[] StorageSnapshot(Chest chest, bool allowOpen = false)
        {
            if (!Supported(chest))
                throw new AutomationWaitException("Storage is unavailable.");
            return Snapshot(chest, allowOpen);
        }
        internal static byte[] StashStorageSnapshot(Chest chest, bool allowOpen = false)
        {
            if (!SupportsStashTabs(chest))
                throw new AutomationWaitException("Storage is unavailable.");
            return Snapshot(chest, allowOpen);
        }
        private static byte[] Snapshot(Chest chest, bool allowOpen)
        {
            if (chest.sellingInventory == null)
                throw new AutomationWaitException("Storage is unavailable.");
            return AutomationStorage.Snapshot(Storage(chest), chest.sellingInventory.Items, allowOpen);
        }
        /// <summary>
        /// Compares the exact runtime type, so subclasses of Chest are rejected here even though
        /// they would pass an is-check.
        /// </summary>
        internal static bool Supported(Chest chest) => chest != null && chest.GetType() == typeof(Chest);
        internal static bool SupportsStashTabs(Chest chest) => chest != null && (chest.GetType() == typeof(Chest) || chest.GetType() == typeof(AutoCollector));
        /// <summary>
        /// Records scene, tile position and item id so Live and Saved can later confirm that the
        /// same item still sits on that tile.
        /// </summary>
        internal static AutomationAnchor Anchor(Decoration d)
        {
            Vector3Int p = d.Position;
            return new AutomationAnchor { Scene = d.sceneID, X = p.x, Y = p.y, Z = p.z, Item = d.id };
        }

        internal static Vector3Int Position(AutomationAnchor a) => new Vector3Int(a.X, a.Y, a.Z);
        /// <summary>
        /// Returns null unless the anchor's scene is the active one and the object at the tile has
        /// the recorded id and position and is usable. This keeps a replaced or moved item from
        /// being treated as the linked one.
        /// </summary>
        internal static Decoration Live(AutomationAnchor a)
        {
            if (a.Scene != ScenePortalManager.ActiveSceneIndex)
                return null;
            GameManager manager = SingletonBehaviour<GameManager>.Instance;
            if (manager == null)
                return null;
            Decoration result = manager.GetObjectSubTile(Position(a));
            return result != null && result.id == a.Item && result.Position == Position(a) && ObjectPicker.IsUsable(result) ? result : null;
        }
        /// <summary>
        /// Looks up the saved decoration for scenes that are not loaded. It returns null when there
        /// is no save, the scene or tile is missing, or the id differs.
        /// </summary>
        internal static DecorationPositionData Saved(AutomationAnchor a)
        {
            GameSave save = SingletonBehaviour<GameSave>.Instance;
            if (save == null || save.CurrentWorld == null)
                return null;
            Dictionary<DecorationKey, DecorationPositionData> scene;
            DecorationPositionData result;
            if (!save.CurrentWorld.Decorations.TryGetValue((short)a.Scene, out scene))
                return null;
            if (!scene.TryGetValue(new DecorationKey((ushort)a.X, (ushort)a.Y, (sbyte)a.Z), out result) || result.id != a.Item)
                return null;
            return result;
        }
        internal static byte[] Items(IList<ItemAmount> list) => ZeroFormatter.ZeroFormatterSerializer.Serialize(list);
        /// <summary>
        /// Rebuilds the pending list from bytes with strict limits: at most 4096 entries, each with
        /// a positive item id and an amount from 1 to 10,000,000. Any bad entry throws instead of
        /// being skipped. Items are deep-cloned so the result shares nothing with the deserialized
        /// list.
        /// </summary>
        internal static List<ItemAmount> Items(byte[] data)
        {
            IList<ItemAmount> list = ZeroFormatter.ZeroFormatterSerializer.Deserialize<IList<ItemAmount>>(data);
            if (list == null || list.Count > 4096)
                throw new InvalidDataException("Invalid collected items.");
            var output = new List<ItemAmount>();
            foreach (ItemAmount stack in list)
            {
                if (stack == null || stack.item == null || stack.item.ID() <= 0 || stack.amount <= 0 || stack.amount > 10000000)
                    throw new InvalidDataException("Invalid collected stack.");
                output.Add(new ItemAmount { item = Utilities.DeepCloneItem(stack.item), amount = stack.amount });
            }
            return output;
        }
        internal static byte[] CraftBytes(CraftingTableData data) => ZeroFormatter.ZeroFormatterSerializer.Serialize(data);
        /// <summary>
        /// Deserializes from a copy of the input array, so the returned data does not share the
        /// caller's buffer.
        /// </summary>
        internal static CraftingTableData CraftBytes(byte[] data) => ZeroFormatter.ZeroFormatterSerializer.Deserialize<CraftingTableData>((byte[])data.Clone());
        /// <summary>
        /// The selection is comma-separated indices into completeItems that must be strictly
        /// increasing and in range. With four entries, "0,2" puts entries 0 and 2 into the returned
        /// data and 1 and 3 into remaining, while "2,0" or "1,1" throw. At most 32 entries may be
        /// chosen.
        /// </summary>
        internal static CraftingTableData Select(CraftingTableData data, string selection, out CraftingTableData remaining)
        {
            if (data == null || data.completeItems == null || data.completeItems.Count == 0 || data.completeItems.Count > 4096 || string.IsNullOrEmpty(selection) || selection.Length > 160)
                throw new AutomationWaitException("No eligible completed output. Collect placeable output manually.");
            var chosen = new HashSet<int>();
            int previous = -1;
            foreach (string part in selection.Split(','))
            {
                int value;
                if (!int.TryParse(part, out value) || value <= previous || value >= data.completeItems.Count || value < 0)
                    throw new InvalidDataException("Invalid completed-output selection.");
                chosen.Add(value);
                previous = value;
            }
            if (chosen.Count > 32)
                throw new InvalidDataException("Too many selected entries for one automation collection.");
            // The double serialization round trip gives two independent copies of every other
            // field. The completeItems lists are then rebuilt from the original entries, so both
            // results hold the same ItemAmount objects as data.
            var selected = CraftBytes(CraftBytes(data));
            remaining = CraftBytes(CraftBytes(data));
            selected.completeItems = new List<ItemAmount>();
            remaining.completeItems = new List<ItemAmount>();
            for (var i = 0; i < data.completeItems.Count; i++)
                (chosen.Contains(i) ? selected.completeItems : remaining.completeItems).Add(data.completeItems[i]);
            return selected;
        }
        internal static ChestData ChestBytes(byte[] data) => AutomationStorage.Read(data);
        internal static byte[] ChestBytes(ChestData data) => ZeroFormatter.ZeroFormatterSerializer.Serialize(data);
        /// <summary>
        /// Two items are treated as the same stack kind only when their serialized bytes match
        /// exactly. This string is used as the identity key throughout merging and validation.
        /// </summary>
        internal static string ItemKey(Item item) => Convert.ToBase64String(ZeroFormatter.ZeroFormatterSerializer.Serialize(item));
        /// <summary>
        /// Equipment and tools are normalized through the save converter and encoded with
        /// MemoryPack under a "state:" prefix. Base64 contains no colon, so these keys can never
        /// equal a plain ItemKey.
        /// </summary>
        internal static string StoredItemKey(Item item)
        {
            if (item.Type != ItemType.Equipment && item.Type != ItemType.Tool)
                return ItemKey(item);
            Item normalized = GameSaveConverter.ConvertItem(item);
            if (normalized == null)
                throw new InvalidDataException("Unsupported stored item.");
            return "state:" + System.Convert.ToBase64String(MemoryPack.MemoryPackSerializer.Serialize(typeof(Item), normalized));
        }
        /// <summary>
        /// Gives 0 when the item database or the item's sell info is missing, which makes every
        /// capacity and growth check reject the item. Otherwise the stack size is raised to at
        /// least 1.
        /// </summary>
        internal static int StackLimit(Item item)
        {
            ItemInfoDatabase db = SingletonBehaviour<ItemInfoDatabase>.Instance;
            ItemSellInfo info;
            return db == null || !db.allItemSellInfos.TryGetValue(item.ID(), out info) ? 0 : Math.Max(1, info.stackSize);
        }
        internal static bool Equal(byte[] a, byte[] b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (a == null || b == null || a.Length != b.Length)
                return false;
            for (var i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
        internal static byte[] Plan(Chest chest, byte[] before, IList<ItemAmount> pending, int slots)
        {
            return Placement(chest, before, slots).Plan(pending);
        }
        /// <summary>
        /// Works only with the live chest: the slot count recorded at link time must still equal
        /// min(maxSlots, Items.Count). The capacity callback reads each live slot's restrictions at
        /// the time it is called.
        /// </summary>
        internal static Destination Placement(Chest chest, byte[] before, int slots)
        {
            if (!Supported(chest))
                throw new AutomationWaitException("This special container does not support automation.");
            Inventory inv = chest.sellingInventory;
            if (inv == null || inv.Items == null || slots != Math.Min(inv.maxSlots, inv.Items.Count))
                throw new AutomationWaitException("Storage capacity changed. Link it again.");
            return new Destination(before, slots, (n, item) =>
            {
                Slot slot = inv.Items[n].slot;
                if (slot == null || slot.removeQuality || !slot.ValidateItem(item.ID()))
                    return 0;
                int limit = StackLimit(item);
                // A quality-removing slot or a slot that refuses the item holds 0. A single-item
                // slot holds at most 1, a specific-item slot holds min(stack limit,
                // numberOfItemToAccept), and other slots hold the stack limit.
                return slot.onlyAcceptSingleItem ? Math.Min(1, limit) : slot.onlyAcceptSpecificItem ? Math.Min(limit, slot.numberOfItemToAccept) : limit;
            });
        }
        internal static byte[] Plan(byte[] rules, byte[] before, IList<ItemAmount> pending, int slots)
        {
            return Placement(rules, before, slots).Plan(pending);
        }
        /// <summary>
        /// Uses slot rules parsed from bytes instead of a live chest, so placement can be planned
        /// while the chest is not loaded.
        /// </summary>
        internal static Destination Placement(byte[] rules, byte[] before, int slots)
        {
            AutomationSlots parsed = AutomationSlots.Read(rules, slots);
            return new Destination(before, slots, parsed.Capacity);
        }
        /// <summary>
        /// Converts the day cycle's current time through Decoration's private static TimeFromDate,
        /// so station start times and now share one scale.
        /// </summary>
        internal static float CraftClock()
        {
            DayCycle cycle = SingletonBehaviour<DayCycle>.Instance;
            if (cycle == null)
                throw new AutomationWaitException("Waiting for the world clock.");
            return (float)NativeTime.Invoke(null, new object[] { cycle.Time });
        }
        /// <summary>
        /// Moves queued crafts whose cumulative craft time has passed into completeItems, in queue
        /// order. For example, with timeStart 100, now 130 and crafts of 10, 15 and 10, the first
        /// two finish at 10 and 25 elapsed. The third needs 35, so timeStart becomes 125 and two
        /// entries leave the queue.
        /// </summary>
        internal static CraftingTableData Advance(byte[] bytes, float now)
        {
            CraftingTableData data = CraftBytes(bytes);
            if (data == null || data.items == null || data.completeItems == null || float.IsNaN(now) || float.IsInfinity(now) || float.IsNaN(data.timeStart) || float.IsInfinity(data.timeStart))
                throw new AutomationWaitException("Station timing is unavailable.");
            float originalStart = data.timeStart;
            float elapsed = now - originalStart;
            float elapsedAtEntry = 0f;
            int completedCount = 0;
            foreach (var craft in data.items)
            {
                if (craft == null || craft.item == null || craft.amount <= 0 || float.IsNaN(craft.craftTime) || float.IsInfinity(craft.craftTime) || craft.craftTime < 0f)
                    throw new AutomationWaitException("Station recipe timing is unavailable.");
                float nextElapsed = elapsedAtEntry + craft.craftTime;
                // A craft finishing exactly at now is not yet complete. Completion also stops once
                // 4096 completed entries exist, keeping the start time at the unfinished craft.
                if (elapsed <= nextElapsed || data.completeItems.Count >= 4096)
                {
                    data.timeStart = originalStart + elapsedAtEntry;
                    break;
                }
                data.completeItems.Add(new ItemAmount { item = craft.item, amount = craft.amount });
                completedCount++;
                elapsedAtEntry = nextElapsed;
                // If every queued craft completes, the loop never reaches the break and the start
                // time stays at now.
                data.timeStart = now;
            }
            // Finished crafts are removed from the front only after the loop, because removing
            // them during the foreach would invalidate its enumerator.
            while (completedCount-- > 0)
                data.items.RemoveAt(0);
            return data;
        }
        internal static List<ItemAmount> ValidateDelivery(byte[] before, byte[] after, IList<ItemAmount> pending, int slots)
        {
            int[] rows;
            return ValidateDelivery(before, after, pending, slots, out rows);
        }
        /// <summary>
        /// Accepts an after snapshot only if it keeps the name, color, position and not-in-use
        /// state. Every changed slot must be inside the linked range, must grow, must stay within
        /// the stack limit and must keep the same item. The growth must be paid for by pending
        /// stacks with the same key.
        /// </summary>
        internal static List<ItemAmount> ValidateDelivery(byte[] before, byte[] after, IList<ItemAmount> pending, int slots, out int[] rows)
        {
            ChestData a = ChestBytes(before), b = ChestBytes(after);
            if (a == null || b == null || a.inUse || b.inUse || a.name != b.name || a.color != b.color || a.x != b.x || a.y != b.y || b.items == null)
                throw new InvalidDataException("Invalid storage update.");
            var left = new List<ItemAmount>();
            foreach (ItemAmount stack in pending) left.Add(new ItemAmount { item = Utilities.DeepCloneItem(stack.item), amount = stack.amount });
            bool changed = false;
            var slotIndexes = new HashSet<short>(a.items.Keys);
            slotIndexes.UnionWith(b.items.Keys);
            foreach (short slot in slotIndexes)
            {
                InventoryItemData beforeSlot, afterSlot;
                a.items.TryGetValue(slot, out beforeSlot);
                b.items.TryGetValue(slot, out afterSlot);
                int beforeAmount = beforeSlot == null || beforeSlot.Item == null || beforeSlot.Item.ID() == 0 ? 0 : beforeSlot.Amount;
                int afterAmount = afterSlot == null || afterSlot.Item == null || afterSlot.Item.ID() == 0 ? 0 : afterSlot.Amount;
                if (beforeAmount == afterAmount && (beforeAmount == 0 || ItemKey(beforeSlot.Item) == ItemKey(afterSlot.Item)))
                    continue;
                if (slot < 0 || slot >= slots || afterAmount <= beforeAmount || afterAmount > StackLimit(afterSlot.Item) || (beforeAmount > 0 && ItemKey(beforeSlot.Item) != ItemKey(afterSlot.Item)))
                    throw new InvalidDataException("Storage update replaces or overfills a stack.");
                int delta = afterAmount - beforeAmount;
                string key = ItemKey(afterSlot.Item);
                // Growth is charged against pending rows in order. With pending A 5 and A 3 and a
                // slot growing from 0 to 6, the first row drops to 0 and the second to 2. rows
                // then reads [0, 2] and the result holds only A 2.
                foreach (ItemAmount stack in left)
                {
                    if (ItemKey(stack.item) != key)
                        continue;
                    int part = Math.Min(delta, stack.amount);
                    stack.amount -= part;
                    delta -= part;
                    if (delta == 0)
                        break;
                }
                if (delta != 0)
                    throw new InvalidDataException("Storage update creates items.");
                changed = true;
            }
            // A valid update that changed nothing means nothing could be placed, which is reported
            // as waiting rather than as an error.
            if (!changed)
                throw new AutomationWaitException("Storage full or item not accepted — output waiting.");
            // rows keeps one remaining amount per original pending row, including zeros, before
            // the finished rows are dropped from the returned list.
            rows = new int[left.Count];
            for (var i = 0; i < left.Count; i++) rows[i] = left[i].amount;
            left.RemoveAll(i => i.amount == 0);
            return left;
        }

        /// <summary>
        /// Totals captured minus pending per item key. When complete, every pending amount must be
        /// covered by captured items, and the captured list is returned as is. Otherwise the
        /// pending list is returned with any captured surplus per key appended, capped per captured
        /// stack.
        /// </summary>
        internal static List<ItemAmount> FinishCapture(AutomationJob job, IList<ItemAmount> captured, bool complete)
        {
            List<ItemAmount> baseline = Items(job.Pending);
            var baselineRemaining = new Dictionary<string, long>();
            foreach (ItemAmount stack in captured)
            {
                string key = ItemKey(stack.item);
                long previous;
                baselineRemaining.TryGetValue(key, out previous);
                // The checked addition throws on overflow instead of wrapping the running total.
                baselineRemaining[key] = checked(previous + stack.amount);
            }
            foreach (ItemAmount stack in baseline)
            {
                string key = ItemKey(stack.item);
                long previous;
                baselineRemaining.TryGetValue(key, out previous);
                baselineRemaining[key] = previous - stack.amount;
            }
            if (complete)
            {
                foreach (long value in baselineRemaining.Values)
                    if (value < 0)
                        throw new InvalidDataException("Native collection has incomplete base output.");
                return new List<ItemAmount>(captured);
            }
            List<ItemAmount> recovered = baseline;
            foreach (ItemAmount stack in captured)
            {
                string key = ItemKey(stack.item);
                long remaining = baselineRemaining[key];
                if (remaining <= 0)
                    continue;
                int part = (int)Math.Min(remaining, stack.amount);
                recovered.Add(new ItemAmount { item = Utilities.DeepCloneItem(stack.item), amount = part });
                baselineRemaining[key] -= part;
            }
            return recovered;
        }
        /// <summary>
        /// Returns true only when the owning player's inventory holds at least every expected
        /// amount per item key. It returns false for an empty or null expectation, and extra items
        /// of any kind are ignored.
        /// </summary>
        internal static bool InventoryContains(IList<ItemAmount> expected)
        {
            Player player = Player.Instance;
            if (player == null || !player.IsOwner || player.PlayerInventory == null || player.PlayerInventory.Items == null || expected == null || expected.Count == 0)
                return false;
            var remaining = new Dictionary<string, long>();
            foreach (ItemAmount stack in expected)
            {
                string key = ItemKey(stack.item);
                long total;
                remaining.TryGetValue(key, out total);
                remaining[key] = total + stack.amount;
            }
            foreach (var slot in player.PlayerInventory.Items)
            {
                if (slot == null || slot.item == null || slot.item.ID() <= 0 || slot.amount <= 0)
                    continue;
                string key = ItemKey(slot.item);
                long current;
                if (remaining.TryGetValue(key, out current))
                    remaining[key] = Math.Max(0, current - slot.amount);
            }
            foreach (long value in remaining.Values)
                if (value > 0)
                    return false;
            return true;
        }

        /// <summary>
        /// Plans placement into one ChestData that it owns and edits in place. Slots below
        /// nativeSlots use the capacity callback and the chest's own items, and higher slots use
        /// the optional overflow dictionary at the full stack limit. limits and edits are scratch
        /// arrays reused by each Add.
        /// </summary>
        internal sealed class Destination
        {
            private readonly ChestData data;
            private readonly Func<int, Item, int> capacity;
            private readonly int nativeSlots;
            private readonly Dictionary<short, InventoryItemData> overflow;
            private readonly int[] limits;
            private readonly InventoryItemData[] edits;
            internal Destination(byte[] before, int slots, Func<int, Item, int> readCapacity)
                : this(ChestBytes(before), slots, readCapacity)
            {
            }
            internal Destination(ChestData before, int slots, Func<int, Item, int> readCapacity, Dictionary<short, InventoryItemData> extra = null, int expandedSlots = 0)
            {
                if (before == null || before.inUse || before.items == null)
                    throw new AutomationWaitException("Storage is in use or unavailable.");
                data = before;
                capacity = readCapacity;
                nativeSlots = slots;
                overflow = extra;
                int size = overflow == null ? slots : expandedSlots;
                limits = new int[size];
                edits = new InventoryItemData[size];
            }
            /// <summary>
            /// The new instance shares the same ChestData and callback, so edits made through it
            /// change the same chest data this one holds.
            /// </summary>
            internal Destination WithOverflow(Dictionary<short, InventoryItemData> extra, int slots)
            {
                return new Destination(data, nativeSlots, capacity, extra, slots);
            }
            internal bool NativeChanged { get; private set; }
            internal bool OverflowChanged { get; private set; }
            internal byte[] Snapshot() => ChestBytes(data);
            private Dictionary<short, InventoryItemData> ItemsAt(int slot)
            {
                return slot >= nativeSlots ? overflow : data.items;
            }
            internal int Add(ItemAmount stack)
            {
                int moved;
                return Add(stack, out moved, false);
            }
            /// <summary>
            /// Returns 2 for an invalid stack or when no slot accepts the item, 1 when slots exist
            /// but nothing fitted, and 0 when any amount moved, even partly; moved gives the exact
            /// count.
            /// </summary>
            internal int Add(ItemAmount stack, out int moved, bool useOverflow = false)
            {
                moved = 0;
                if (stack == null || stack.item == null || stack.item.ID() <= 0 || stack.amount <= 0)
                    return 2;
                int scan = useOverflow ? limits.Length : nativeSlots;
                int overflowLimit = scan <= nativeSlots ? 0 : AutomationNative.StackLimit(stack.item);
                bool open = false;
                for (int n = 0; n < scan; n++)
                {
                    edits[n] = null;
                    limits[n] = n < nativeSlots ? capacity(n, stack.item) : overflowLimit;
                    open |= limits[n] > 0;
                }
                if (!open)
                    return 2;
                int left = stack.amount;
                string key = AutomationNative.ItemKey(stack.item);
                // Pass 0 tops up existing stacks with the same key and pass 1 fills empty slots,
                // both in slot order. With a limit of 99, slot 0 holding 90 of A and slot 1 empty,
                // adding 20 A puts 9 into slot 0 and 11 into slot 1. Each slot can match only one
                // pass, so each is edited at most once.
                for (var pass = 0; pass < 2 && left > 0; pass++)
                    for (short n = 0; n < scan && left > 0; n++)
                    {
                        int limit = limits[n];
                        if (limit <= 0)
                            continue;
                        InventoryItemData existing;
                        ItemsAt(n).TryGetValue(n, out existing);
                        bool empty = existing == null || existing.Item == null || existing.Item.ID() == 0 || existing.Amount <= 0;
                        if (pass == 0 && (empty || AutomationNative.ItemKey(existing.Item) != key))
                            continue;
                        if (pass == 1 && !empty)
                            continue;
                        int start = empty ? 0 : existing.Amount;
                        int part = Math.Min(left, Math.Max(0, limit - start));
                        if (part <= 0)
                            continue;
                        edits[n] = new InventoryItemData { Item = empty ? Utilities.DeepCloneItem(stack.item) : existing.Item, Amount = start + part };
                        left -= part;
                    }
                // Edits are written only after both passes, so the dictionaries are not changed
                // while slots are still being read. Each flag records which store received data.
                for (short n = 0; n < scan; n++)
                    if (edits[n] != null)
                    {
                        ItemsAt(n)[n] = edits[n];
                        if (n < nativeSlots)
                            NativeChanged = true;
                        else
                            OverflowChanged = true;
                    }
                moved = stack.amount - left;
                return moved <= 0 ? 1 : 0;
            }
            internal string Waiting { get; private set; }
            /// <summary>
            /// Tries each pending stack in turn and treats any exception as an unsupported
            /// transfer. The unsupported message overrides the storage-full one, and Waiting is
            /// never cleared on this instance. The snapshot returned reflects every partial
            /// placement.
            /// </summary>
            internal byte[] Plan(IList<ItemAmount> pending)
            {
                int result;
                foreach (ItemAmount stack in pending)
                {
                    try { result = Add(stack); }
                    catch { result = 2; }
                    if (result == 2)
                        Waiting = "Currently unsupported transfer — output kept safely; other items can continue.";
                    else if (result == 1 && Waiting == null)
                        Waiting = "Storage full — output waiting for space.";
                }
                return Snapshot();
            }
            /// <summary>
            /// Yields the ids from the chest's own items first, then those from overflow when an
            /// overflow dictionary is attached.
            /// </summary>
            internal IEnumerable<int> ItemIds()
            {
                using (IEnumerator<int> ids = StashTabSort.ItemIds(data.items).GetEnumerator())
                    while (ids.MoveNext())
                        yield return ids.Current;
                if (overflow == null)
                    yield break;
                using (IEnumerator<int> ids = StashTabSort.ItemIds(overflow).GetEnumerator())
                    while (ids.MoveNext())
                        yield return ids.Current;
            }
        }
    }
}
