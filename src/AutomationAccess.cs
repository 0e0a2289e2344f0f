/*
 * Plans how pending item stacks land in a shared stash, reads and snapshots chest inventories, and
 * packs automation messages into a bounded binary form. AutomationStashDestination sends each
 * stack to tab 0 through the native destination, or to another tab through a page it builds on
 * first use, and records added order as it goes. Plan then leaves per-row leftovers, a waiting
 * message, the resulting chest bytes and, when tabs changed, a re-encoded tab record; these
 * properties are only set by Plan. AutomationStorage turns states that are not ready into
 * AutomationWaitException so callers can retry. AutomationPacket writes and reads its fields in
 * one fixed order under a 4 MiB cap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Mirror;
using Wish;

namespace MelveLin {
    internal sealed class AutomationStashDestination {
        internal readonly string Key;
        internal readonly string OriginalRecord;
        private readonly StashTabsData _tabs;
        private readonly int _baseSlots;
        private readonly byte[] _before;
        private readonly AutomationNative.Destination _native;
        private readonly AutomationNative.Destination[] _pages;
        private readonly Func<Wish.Item, StashAffinity> _classify;
        private readonly bool _hasAffinities;
        private bool _orderChanged;
        internal byte[] After { get; private set; }
        internal string UpdatedRecord { get; private set; }
        internal string Waiting { get; private set; }
        internal bool Moved { get; private set; }
        internal int[] RemainingByRow { get; private set; }
        internal List<ItemAmount> Remaining { get; private set; }
        internal AutomationStashDestination(string key, string record, StashTabsData tabs, int baseSlots,
            byte[] before, AutomationNative.Destination native, Func<Wish.Item, StashAffinity> classify) {
            Key = key; OriginalRecord = record; _tabs = tabs; _baseSlots = baseSlots; _before = before;
            // When tab 0 is expanded, the native destination is wrapped through WithOverflow with
            // tab 0's items and that tab's capacity; otherwise the passed destination is used
            // unchanged.
            _native = tabs.Tabs[0].Expanded
                ? native.WithOverflow(tabs.Tabs[0].Items, tabs.Capacity(0, baseSlots)) : native;
            // One entry per tab, filled on demand by Add; entry 0 stays null because tab 0 always
            // goes through _native.
            _pages = new AutomationNative.Destination[tabs.Tabs.Count]; _classify = classify;
            _hasAffinities = tabs.HasAffinities;
        }
        internal int Add(ItemAmount stack) { return Add(stack, out _); }
        /// <summary>
        /// Returns 2 for a stack that cannot be handled here, with moved left at 0; otherwise
        /// returns the destination's result, and moved reports how many were placed.
        /// </summary>
        private int Add(ItemAmount stack, out int moved) {
            moved = 0;
            if (stack == null || stack.item == null || stack.item.ID() <= 0 || stack.amount <= 0)
                return 2;
            // Without affinities the index is -1 and the stack goes to tab 0; with affinities, an
            // item that matches a tab index of 0 or more is refused when its ID is reserved.
            int index = _hasAffinities ? _tabs.AffinityIndex(_classify(stack.item), 0) : -1;
            if (index >= 0 && StoragePickupData.Reserved(stack.item.ID())) return 2;
            int tab = Math.Max(0, index);
            AutomationNative.Destination destination = _native;
            if (tab > 0) {
                if (_pages[tab] == null) {
                    ChestData data = new ChestData { items = _tabs.Tabs[tab].Items };
                    // The page's ChestData holds the tab's own Items dictionary rather than a
                    // copy, with the tab's capacity and the plain stack limit for every slot.
                    _pages[tab] = new AutomationNative.Destination(data, _tabs.Capacity(tab, _baseSlots),
                        (slot, item) => AutomationNative.StackLimit(item), null, 0);
                }
                destination = _pages[tab];
            }
            StashAddedOrder order = _tabs.Tabs[tab].AddedOrder;
            // The order is observed both before and after the add, so its record covers the tab as
            // it was and as it became; any change sets _orderChanged for Plan.
            if (order != null) _orderChanged |= order.Observe(destination.ItemIds());
            // The final flag is true only when the affinity lookup picked tab 0 itself, not when
            // tab 0 is the fallback.
            int result = destination.Add(stack, out moved, index == 0);
            if (moved > 0 && order != null) _orderChanged |= order.Observe(destination.ItemIds());
            return result;
        }
        /// <summary>
        /// Processes every row, even after failures. A code-2 result or an unexpected exception
        /// overwrites Waiting, while storage-full and wait messages are kept only if none is set
        /// yet.
        /// </summary>
        internal void Plan(IList<ItemAmount> pending) {
            Remaining = new List<ItemAmount>(); RemainingByRow = new int[pending.Count];
            for (int i = 0; i < pending.Count; i++) {
                ItemAmount stack = pending[i]; int moved = 0; int result;
                try {
                    result = Add(stack, out moved);
                    if (result == 2) Waiting = "Currently unsupported transfer — output kept safely; other items can continue.";
                    else if (moved < stack.amount && Waiting == null) Waiting = "Storage full — output waiting for space.";
                } catch (AutomationWaitException ex) { if (Waiting == null) Waiting = ex.Message; }
                catch { Waiting = "Currently unsupported transfer — output kept safely; other items can continue."; }
                // Example: a 10-item row with 4 moved stores 6 in RemainingByRow and adds a 6-item
                // leftover to Remaining.
                int remaining = stack.amount - moved; Moved |= moved > 0; RemainingByRow[i] = remaining;
                if (remaining > 0) Remaining.Add(new ItemAmount { item = stack.item, amount = remaining });
            }
            // If the native destination did not change, After is the same array that was passed in
            // as before.
            After = _native.NativeChanged ? _native.Snapshot() : _before;
            // UpdatedRecord stays null unless the added order, the overflow or some tab page
            // changed.
            if (_orderChanged || _native.OverflowChanged || Array.Exists(_pages, page => page != null && page.NativeChanged)) {
                UpdatedRecord = _tabs.Encode(_baseSlots);
            }
        }
    }
    /// <summary>
    /// Marks retriable "not ready" conditions, whose message Plan keeps as the waiting text.
    /// </summary>
    internal sealed class AutomationWaitException : InvalidOperationException {
        internal AutomationWaitException(string message) : base(message) { }
    }
    internal static class AutomationStorage {
        internal static ChestData Read(byte[] bytes) {
            if (bytes == null || bytes.Length == 0) throw new AutomationWaitException("Storage data is not ready.");
            // Deserializes from a clone, so the caller's array is not what the result is built
            // over.
            return ZeroFormatter.ZeroFormatterSerializer.Deserialize<ChestData>((byte[]) bytes.Clone());
        }
        /// <summary>
        /// Builds a fresh chest marked not in use from the given slots. There must be 1 to 512
        /// slots, with distinct numbers from 0 to 511; otherwise it throws a wait exception.
        /// </summary>
        internal static byte[] Snapshot(ChestData data, IList<SlotItemData> slots, bool allowOpen = false) {
            if (data == null || slots == null || slots.Count == 0 || slots.Count > 512)
                throw new AutomationWaitException("Storage inventory is not ready.");
            // An open chest is refused unless allowOpen is set, so the caller retries later
            // instead of copying a chest that someone is editing.
            if (data.inUse && !allowOpen) throw new AutomationWaitException("Storage is in use — automation will retry.");
            ChestData copy = new ChestData {
                x = data.x, y = data.y, name = data.name, color = data.color,
                inUse = false, items = new Dictionary<short, InventoryItemData>()
            };
            foreach (SlotItemData slot in slots) {
                if (slot == null || slot.slotNumber < 0 || slot.slotNumber >= 512 || copy.items.ContainsKey((short) slot.slotNumber))
                    throw new AutomationWaitException("Storage slots are not ready.");
                copy.items.Add((short) slot.slotNumber, new InventoryItemData { Item = slot.item, Amount = slot.amount });
            }
            return ZeroFormatter.ZeroFormatterSerializer.Serialize(copy);
        }
    }
    internal sealed class AutomationPermission { internal bool CanEdit, Known, HostOnly; }
    internal sealed class AutomationLinkRow {
        internal string Id, Station, Storage, Details;
        internal bool CanUnlink;
    }
    internal struct AutomationPacket : NetworkMessage {
        internal byte Kind; internal string World, Id, Name;
        // Shared chest kinds, as AutomationRuntime's stash handlers dispatch on them.
        internal const byte StashOpen = 19, StashOpenBase = 22, StashCommit = 23, StashOpenRejected = 24, StashPing = 27,
            StashCancel = 28, StashRecover = 29, StashCraftOpen = 31, StashCraftOpenBase = 32, StashCraft = 33,
            StashSessionOpen = 34, StashNativeEdit = 35, StashSessionCancel = 36, StashNativeClose = 37;
        internal AutomationAnchor Source, Target;
        internal int Slots; internal bool Flag; internal byte[] Data, Extra;
        /// <summary>
        /// Field order here must match Decode exactly. Null strings are written as empty, so they
        /// decode as "" rather than null.
        /// </summary>
        internal byte[] Encode() {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8)) {
                writer.Write(Kind); writer.Write(World ?? ""); writer.Write(Id ?? ""); writer.Write(Name ?? "");
                Source.Write(writer); Target.Write(writer); writer.Write(Slots); writer.Write(Flag);
                AutomationData.WriteBytes(writer, Data); AutomationData.WriteBytes(writer, Extra);
                byte[] bytes = stream.ToArray();
                // 4194304 bytes is 4 MiB; the same cap is checked again in Decode.
                if (bytes.Length > 4194304)
                    throw new InvalidDataException(
                        "Automation transfer exceeds the 4 MiB safety limit. Collect this output manually.");
                return bytes;
            }
        }
        internal static AutomationPacket Decode(byte[] bytes) {
            if (bytes == null || bytes.Length > 4194304) throw new InvalidDataException("Invalid automation packet.");
            using (MemoryStream stream = new MemoryStream(bytes))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8)) {
                AutomationPacket packet = new AutomationPacket {
                    Kind = reader.ReadByte(), World = reader.ReadString(), Id = reader.ReadString(),
                    Name = reader.ReadString(), Source = AutomationAnchor.Read(reader),
                    Target = AutomationAnchor.Read(reader), Slots = reader.ReadInt32(), Flag = reader.ReadBoolean(),
                    Data = AutomationData.ReadBytes(reader), Extra = AutomationData.ReadBytes(reader)
                };
                // Any bytes left after the last field make the packet invalid, so a layout
                // mismatch is rejected instead of ignored.
                if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected automation packet data.");
                return packet;
            }
        }
    }
}
