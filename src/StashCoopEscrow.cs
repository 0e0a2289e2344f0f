/*
 * Records which backpack slots a multiplayer shared-chest change touched, as deep-copied before
 * and after values, so an unfinished change can be persisted and then reapplied or rolled back.
 * SnapshotBackpack copies the server slots, and Capture keeps only the visible slots that differ
 * from that copy. Encode and Decode serialize the record, which Apply stores under Key in the
 * character progress. CheckTransfer proves that the chest, its tabs and the backpack delta
 * together conserve every item quantity. Write, Reserve and Settle all route through Apply, which
 * changes backpack slots and the saved record together and restores both if anything throws.
 * StashRecoveryNotice throttles repeated user messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Mirror;
using Wish;

namespace MelveLin
{
    /// <summary>
    /// Durable serialized proof of a multiplayer backpack change that did not fully commit.
    /// </summary>
    internal sealed class StashCoopEscrow
    {
        internal const string Key = "MelveLin.StashCoop.Backpack.v1";
        internal string World;
        internal string Token;

        internal AutomationAnchor Target;
        Dictionary<short, InventoryItemData> _before;
        Dictionary<short, InventoryItemData> _after;

        /// <summary>
        /// Capture and Decode keep _before and _after on the same slot keys, so checking one
        /// dictionary is enough.
        /// </summary>
        internal bool Changed { get { return _before.Count != 0; } }
        internal bool StockChanged
        {
            // True only when slots differ and SameStock reports the two slot sets as different
            // stock.
            get { return Changed && !StashCoopStock.SameStock(_before, _after); }
        }

        /// <summary>
        /// Copies the stable server inventory before it can be mutated by later local edits.
        /// </summary>
        internal static Dictionary<short, InventoryItemData> SnapshotBackpack(
            IList<SlotItemData> slots)
        {
            var result = new Dictionary<short, InventoryItemData>();
            foreach (var slot in slots)
            {
                // A single out-of-range or null slot rejects the whole snapshot rather than being
                // skipped.
                if (slot == null || slot.slotNumber < 0 || slot.slotNumber >= 512)
                    throw new InvalidDataException("Backpack slots are unavailable.");
                // Empty slots are stored as placeholder item 0. A non-empty slot whose item is
                // null, or whose clone comes back null, throws.
                Item item = slot.amount == 0 ? new NormalItem(0)
                    : slot.item == null ? null : Utilities.DeepCloneItem(slot.item);
                if (item == null)
                    throw new InvalidDataException("An item in your backpack could not be copied.");
                result.Add((short)slot.slotNumber, new InventoryItemData
                    { Item = item, Amount = slot.amount });
            }
            return result;
        }

        /// <summary>
        /// Copies the snapshot value of every displayed slot that differs from it.
        /// </summary>
        internal static Dictionary<short, InventoryItemData> BackpackMirrorRepairs(
            Dictionary<short, InventoryItemData> snapshot, IList<SlotItemData> mirror)
        {
            var result = new Dictionary<short, InventoryItemData>();
            foreach (var slot in mirror)
            {
                if (slot == null || slot.slotNumber < 0 || slot.slotNumber >= 512)
                    throw new InvalidDataException("Backpack slots are unavailable.");
                short id = (short)slot.slotNumber;
                InventoryItemData item;
                // A slot missing from the snapshot is compared as the empty placeholder.
                if (!snapshot.TryGetValue(id, out item))
                    item = new InventoryItemData { Item = new NormalItem(0) };
                // A displayed slot with a null item always gets a repair entry, even when the
                // snapshot slot is empty.
                if (slot.item != null && StashCoopStock.SameItem(item,
                    new InventoryItemData { Item = slot.item, Amount = slot.amount }))
                    continue;
                // The repair value is a fresh deep clone, so editing it cannot alter the snapshot.
                result.Add(id, new InventoryItemData { Item = Utilities.DeepCloneItem(item.Item),
                    Amount = item.Amount });
            }
            return result;
        }

        /// <summary>
        /// Records every visible backpack slot that differs from the server snapshot.
        /// </summary>
        /// <param name="world">Loaded world UID.</param>
        /// <param name="token">Recovery identifier.</param>
        /// <param name="target">Native shared chest that will be opened.</param>
        /// <param name="backpack">Server inventory snapshot.</param>
        /// <param name="mirror">Visible backpack slots.</param>
        internal static StashCoopEscrow Capture(string world, string token,
            AutomationAnchor target, Dictionary<short, InventoryItemData> backpack,
            IList<SlotItemData> mirror, bool requireMappedSlots = false)
        {
            StashCoopEscrow result = new StashCoopEscrow { World = world, Token = token,
                Target = target, _before = new Dictionary<short, InventoryItemData>(),
                _after = new Dictionary<short, InventoryItemData>() };
            HashSet<int> seen = new HashSet<int>();
            foreach (SlotItemData slot in mirror)
            {
                // seen rejects duplicate slot numbers, so each slot contributes at most one
                // before/after pair.
                if (slot == null || slot.slotNumber < 0 || slot.slotNumber >= 512
                    || !seen.Add(slot.slotNumber))
                    throw new InvalidDataException("Backpack slots changed before shared storage could close.");
                short id = (short)slot.slotNumber;
                InventoryItemData before;
                // Without requireMappedSlots, an unmapped slot is compared with before left null.
                if (!backpack.TryGetValue(id, out before) && requireMappedSlots && slot.amount > 0)
                    throw new InvalidDataException("That backpack slot is unavailable for shared transfers.");
                InventoryItemData after = new InventoryItemData
                    { Item = slot.item, Amount = slot.amount };
                // Copy also validates each kept item, so an unmovable item throws here instead of
                // being recorded.
                if (!StashCoopStock.SameItem(before, after))
                {
                    result._before.Add(id, Copy(before));
                    result._after.Add(id, Copy(after));
                }
            }
            return result;
        }

        static InventoryItemData Copy(InventoryItemData value)
        {
            // A null or zero-amount value becomes an empty entry. A negative amount, a missing
            // item, an ID of 0 or below, or a reserved ID throws.
            if (value == null || value.Amount == 0)
                return new InventoryItemData();
            if (value.Amount < 0 || value.Item == null
                || value.Item.ID() <= 0 || StoragePickupData.Reserved(value.Item.ID()))
                throw new InvalidDataException("An item cannot be moved through shared storage.");
            return new InventoryItemData { Item = Utilities.DeepCloneItem(value.Item), Amount = value.Amount };
        }

        /// <summary>
        /// Requires every container stack and every backpack delta to preserve item quantity.
        /// </summary>
        internal void CheckTransfer(byte[] before, string beforeRecord, byte[] after,
            string afterRecord, int slots)
        {
            // Both raw chest byte arrays are validated against the same slot count before any
            // counting.
            ChestData prior = StashCoopStock.CheckBase(before, slots);
            ChestData written = StashCoopStock.CheckBase(after, slots);
            var oldTabs = StashTabsData.Decode(beforeRecord, slots);
            var newTabs = StashTabsData.Decode(afterRecord, slots);
            StashCoopStock.CheckCommit(prior, oldTabs, written, newTabs);
            // net totals quantities by stored item key. Every before state counts negative and
            // every after state counts positive. For example, a chest going from 20 wood to 15
            // while the backpack delta adds 5 gives -20 + 15 + 5 = 0.
            var net = new Dictionary<string, ItemBalance>();
            Count(net, prior.items, -1);
            foreach (var tab in oldTabs.Tabs) Count(net, tab.Items, -1);
            Count(net, written.items, 1);
            foreach (var tab in newTabs.Tabs) Count(net, tab.Items, 1);
            Count(net, _before, -1);
            Count(net, _after, 1);
            // Any key left non-zero throws with that item's ID and its unmatched amount.
            foreach (var entry in net.Values)
                if (entry.Amount != 0)
                    throw new StashTransferMismatch(entry.Id, entry.Amount);
        }

        static void Count(Dictionary<string, ItemBalance> balance,
            Dictionary<short, InventoryItemData> slots, int sign)
        {
            foreach (InventoryItemData value in slots.Values)
            {
                // Empty and non-positive entries are skipped, so placeholder slots never enter the
                // balance.
                if (value == null || value.Amount <= 0)
                    continue;
                string key = AutomationNative.StoredItemKey(value.Item);
                ItemBalance tally;
                // A missing key leaves tally at its default zero value.
                balance.TryGetValue(key, out tally);
                tally.Id = value.Item.ID();
                tally.Amount += sign * value.Amount;
                // ItemBalance is a struct, so the updated copy must be stored back into the
                // dictionary.
                balance[key] = tally;
            }
        }

        internal string Encode()
        {
            using (MemoryStream bytes = new MemoryStream())
            using (BinaryWriter output = new BinaryWriter(bytes))
            {
                // The field order here must match Decode: world, token, target, before bytes, then
                // after bytes.
                output.Write(World); output.Write(Token);
                Target.Write(output);
                AutomationData.WriteBytes(output,
                    AutomationNative.ChestBytes(new ChestData { items = _before }));
                AutomationData.WriteBytes(output,
                    AutomationNative.ChestBytes(new ChestData { items = _after }));
                // The 4 MiB cap keeps the Base64 text within the 5592408-character limit that
                // Decode enforces.
                if (bytes.Length > 4194304L)
                    throw new InvalidDataException("Too many backpack changes to save safely.");
                return Convert.ToBase64String(bytes.ToArray());
            }
        }

        internal static StashCoopEscrow Decode(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;
            // 5592408 characters is the Base64 length of 4194304 bytes, the largest record Encode
            // produces.
            if (value.Length > 5592408)
                throw new InvalidDataException("Invalid shared storage recovery.");
            using (MemoryStream bytes = new MemoryStream(Convert.FromBase64String(value)))
            using (BinaryReader input = new BinaryReader(bytes))
            {
                StashCoopEscrow result = new StashCoopEscrow { World = input.ReadString(),
                    Token = input.ReadString(), Target = AutomationAnchor.Read(input),
                    _before = StashCoopStock.CheckBase(AutomationData.ReadBytes(input), 512).items,
                    _after = StashCoopStock.CheckBase(AutomationData.ReadBytes(input), 512).items };
                Guid ignored;
                // Trailing bytes, world or token values that are not 32-digit "N" GUIDs, a target
                // item of 0 or below, or unequal slot counts reject the record.
                if (bytes.Position != bytes.Length || !Guid.TryParseExact(result.World, "N", out ignored)
                    || !Guid.TryParseExact(result.Token, "N", out ignored)
                    || result.Target.Item <= 0 || result._before.Count != result._after.Count)
                    throw new InvalidDataException("Invalid shared storage recovery.");
                // Equal counts plus every before key appearing in after means both dictionaries
                // cover identical slots.
                foreach (short slot in result._before.Keys)
                    if (!result._after.ContainsKey(slot))
                        throw new InvalidDataException("Invalid shared storage recovery slots.");
                return result;
            }
        }

        internal bool Write(GameSave save, Dictionary<short, InventoryItemData> backpack,
            bool? committed)
        {
            // With committed null this reserves like Reserve. Otherwise it settles like Settle. In
            // both cases it also writes the character file.
            return Apply(save, backpack, committed, true);
        }

        internal bool Reserve(GameSave save, Dictionary<short, InventoryItemData> backpack)
        {
            // Empties every recorded slot and stores the encoded escrow record.
            return Apply(save, backpack, null, false);
        }

        internal bool Settle(GameSave save, Dictionary<short, InventoryItemData> backpack, bool committed)
        {
            // Puts the after values (committed) or the before values back into the recorded slots
            // and clears the saved record.
            return Apply(save, backpack, committed, false);
        }

        bool Apply(GameSave save, Dictionary<short, InventoryItemData> backpack,
            bool? committed, bool writeFile)
        {
            Dictionary<short, InventoryItemData> old = new Dictionary<short, InventoryItemData>();
            foreach (short slot in _before.Keys)
            {
                InventoryItemData current;
                backpack.TryGetValue(slot, out current);
                // Returns false with nothing changed unless every slot is in its expected state.
                // When reserving, each slot must still match its before value. When settling, each
                // slot is compared with SameItem against null.
                if (!StashCoopStock.SameItem(current, committed == null ? _before[slot] : null))
                    return false;
                old.Add(slot, current);
            }
            string oldRecord = save.GetProgressStringCharacter(Key);
            // An empty string clears the saved escrow record.
            string record = committed == null ? Encode() : "";
            try
            {
                foreach (short slot in old.Keys)
                {
                    // Copy(null) yields an empty entry, which the next line fills with placeholder
                    // item 0.
                    var value = Copy(committed == null ? null : committed.Value
                        ? _after[slot] : _before[slot]);
                    if (value.Item == null) value.Item = new NormalItem(0);
                    backpack[slot] = value;
                }
                save.SetProgressStringCharacter(Key, record);
                if (writeFile) save.WriteCharacterToFile(false);
            }
            catch
            {
                // The captured old values are put back, and slots that were absent are removed
                // again, before the old record is restored and the exception rethrown.
                foreach (var pair in old)
                {
                    if (pair.Value == null) backpack.Remove(pair.Key);
                    else backpack[pair.Key] = pair.Value;
                }
                save.SetProgressStringCharacter(Key, oldRecord);
                throw;
            }
            return true;
        }

        internal Dictionary<short, InventoryItemData> WrittenSlots(
            Dictionary<short, InventoryItemData> backpack)
        {
            // Returns the backpack's current entries for the recorded slots. The indexer throws if
            // any of those slots is absent.
            var result = new Dictionary<short, InventoryItemData>(_before.Count);
            foreach (short slot in _before.Keys)
                result.Add(slot, backpack[slot]);
            return result;
        }

        /// <summary>
        /// Lists up to three occupied recorded slots in slot order as move instructions. Returns
        /// null when there is no backpack or none of those slots is occupied.
        /// </summary>
        internal string RecoveryInstruction(IList<SlotItemData> backpack, Func<int, string> itemName)
        {
            if (backpack == null) return null;
            List<SlotItemData> changed = new List<SlotItemData>();
            foreach (var item in backpack)
                if (item != null && item.amount != 0 && item.slotNumber >= 0
                    && item.slotNumber < 512 && _before.ContainsKey((short)item.slotNumber))
                    changed.Add(item);
            if (changed.Count == 0) return null;
            changed.Sort((left, right) => left.slotNumber.CompareTo(right.slotNumber));
            StringBuilder text = new StringBuilder();
            for (int index = 0; index < Math.Min(3, changed.Count); index++)
            {
                SlotItemData item = changed[index];
                int id = item.item == null ? 0 : item.item.ID();
                string name = id > 0 ? itemName(id) : null;
                if (string.IsNullOrWhiteSpace(name)) name = id > 0 ? "Item #" + id : "unknown item";
                // Slots 0 to 9 are hotbar slots 1 to 10, and slot 10 onward counts from backpack
                // slot 1.
                string where = item.slotNumber < 10 ? "hotbar slot " + (item.slotNumber + 1)
                    : "backpack slot " + (item.slotNumber - 9);
                // Line breaks in names become spaces, so each instruction stays on one line.
                text.Append("Move ").Append(name.Replace('\r', ' ').Replace('\n', ' ').Trim())
                    .Append(" ×").Append(item.amount).Append(" out of ").Append(where).AppendLine(".");
            }
            if (changed.Count > 3)
            {
                // For example, 5 occupied slots give three instructions and then "2 more slots
                // need to be cleared."
                int hidden = changed.Count - 3;
                text.Append(hidden).AppendLine(hidden == 1 ? " more slot needs to be cleared." : " more slots need to be cleared.");
            }
            return text.Append("Close your inventory to continue chest recovery.").ToString();
        }

        struct ItemBalance
        {
            internal int Id;
            internal long Amount;
        }
    }

    /// <summary>
    /// Carries the item ID and the net unmatched quantity that CheckTransfer found.
    /// </summary>
    internal sealed class StashTransferMismatch : InvalidOperationException
    {
        internal readonly int Item;
        internal readonly long Amount;
        internal StashTransferMismatch(int item, long amount) : base("Shared chest item #"
            + item + " has an unmatched quantity of " + amount + ".") { Item = item; Amount = amount; }
    }

    /// <summary>
    /// Suppresses repeated same-condition user notices during one loaded play session.
    /// </summary>
    internal sealed class StashRecoveryNotice
    {
        string _last;
        float _sentAt;

        internal bool ShouldShow(string message, float now, bool userRequested)
        {
            // A different message always shows. A repeat is suppressed, unless it is
            // user-requested and at least 8 seconds have passed since it was last shown.
            // Unrequested repeats stay hidden until Reset or another message.
            if (message == _last && (!userRequested || now < _sentAt + 8f))
                return false;
            _last = message;
            _sentAt = now;
            return true;
        }

        /// <summary>
        /// Clearing _last lets the next message show even if it matches the previous one.
        /// </summary>
        internal void Reset() { _last = null; }
    }
}
