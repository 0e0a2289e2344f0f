// Stand-in for the game's inventories (Inventory, PlayerInventory and their slot records); not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MemoryPack;
using UnityEngine;
using UnityEngine.Events;

namespace Wish
{
    // One slot's content as an inventory keeps it: an empty slot holds item id 0 and amount 0.
    public class SlotItemData
    {
        public Item item;
        public int amount;
        public int id;
        public int slotNumber;
        public Slot slot;
        public SlotItemData(Item item, int amount, int slotNumber, Slot slot)
        {
            this.item = item ?? new NormalItem(0); this.amount = amount; this.slotNumber = slotNumber; this.slot = slot;
            id = this.item.ID();
        }
        public bool Empty => item == null || id == 0 || amount <= 0;
        public override string ToString() => "slot " + slotNumber + ": " + id + " x" + amount;
    }

    // One saved slot: the item and how many.
    [MemoryPackable]
    public partial class InventoryItemData
    {
        public Item Item;
        public int Amount;
    }

    public class Inventory : MonoBehaviour
    {
        public static ItemIcon CurrentItemIcon;

        public int maxSlots = 30;
        [SerializeField] private RectTransform _inventoryPanel;
        private IList<SlotItemData> _items = new List<SlotItemData>();
        private readonly Dictionary<int, ItemIcon> _icons = new Dictionary<int, ItemIcon>();
        private readonly Dictionary<int, int> _amounts = new Dictionary<int, int>();
        private bool _amountsDirty = true;

        public IList<SlotItemData> Items { get => _items; set => _items = value ?? new List<SlotItemData>(); }
        public event UnityAction OnInventoryUpdated;
        public event UnityAction<ItemIcon> onItemIconInitialized;

        protected virtual void Awake() { if (_items.Count == 0) SetUpInventoryData(); }

        // Builds an inventory under `parent` with a grid of `slots` Slot cells, set up and empty.
        public static T CreateWithGrid<T>(Transform parent, string name, int slots) where T : Inventory
        {
            var holder = new GameObject(name, typeof(RectTransform));
            holder.transform.SetParent(parent, false);
            var grid = new GameObject("Grid", typeof(RectTransform));
            grid.transform.SetParent(holder.transform, false);
            for (int i = 0; i < slots; i++)
            {
                var cell = new GameObject("Slot " + i, typeof(RectTransform));
                cell.transform.SetParent(grid.transform, false);
                cell.AddComponent<Slot>();
            }
            T inventory = holder.AddComponent<T>();
            inventory.maxSlots = slots;
            inventory._inventoryPanel = (RectTransform)grid.transform;
            inventory.SetUpInventoryData();
            return inventory;
        }

        // One slot record per Slot under the panel (numbered in order), or maxSlots bare records without a panel.
        internal void SetUpInventoryData()
        {
            foreach (ItemIcon icon in _icons.Values) if (icon != null) Destroy(icon.gameObject);
            _icons.Clear(); _items = new List<SlotItemData>();
            Slot[] slots = _inventoryPanel != null ? _inventoryPanel.GetComponentsInChildren<Slot>(true) : new Slot[0];
            int count = slots.Length > 0 ? slots.Length : maxSlots;
            for (int i = 0; i < count; i++)
            {
                Slot slot = i < slots.Length ? slots[i] : null;
                if (slot != null) { slot.slotNumber = i; slot.inventory = this; }
                _items.Add(new SlotItemData(new NormalItem(0), 0, i, slot));
            }
            _amountsDirty = true;
        }

        // Makes the slot's icon match its record: created for a filled slot, removed for an empty one.
        private void SetupItemIcon(int index)
        {
            if (index < 0 || index >= _items.Count) return;
            SlotItemData data = _items[index];
            _icons.TryGetValue(index, out ItemIcon icon);
            if (data.Empty)
            {
                if (icon != null && !icon.Dragging) Destroy(icon.gameObject);
                _icons.Remove(index);
                return;
            }
            bool created = icon == null;
            if (created)
            {
                var go = new GameObject("ItemIcon " + index);
                if (data.slot != null) go.transform.SetParent(data.slot.transform, false);
                else go.transform.SetParent(transform, false);
                icon = go.AddComponent<ItemIcon>();
                _icons[index] = icon;
            }
            icon.Bind(this, data);
            if (created) onItemIconInitialized?.Invoke(icon);
        }

        internal ItemIcon IconAt(int index) => _icons.TryGetValue(index, out ItemIcon icon) && icon != null ? icon : null;
        internal void ForgetIcon(int index, ItemIcon icon) { if (IconAt(index) == icon) _icons.Remove(index); }
        internal void AdoptIcon(int index, ItemIcon icon) { if (IconAt(index) is ItemIcon old && old != icon) Destroy(old.gameObject); _icons[index] = icon; }

        // Puts the given slots' contents in place (other slots keep theirs) and refreshes their icons.
        public void LoadInventory(Dictionary<short, InventoryItemData> items)
        {
            if (items == null) return;
            foreach (KeyValuePair<short, InventoryItemData> pair in items)
            {
                if (pair.Key < 0 || pair.Key >= _items.Count) continue;
                Set(pair.Key, pair.Value?.Item, pair.Value?.Amount ?? 0);
            }
            NeedToRecalculateAmounts();
        }

        // The inventory's content keyed by slot, non-empty slots only.
        public Dictionary<short, InventoryItemData> SaveInventory()
        {
            var result = new Dictionary<short, InventoryItemData>();
            for (int i = 0; i < _items.Count; i++)
                if (!_items[i].Empty) result[(short)i] = new InventoryItemData { Item = _items[i].item, Amount = _items[i].amount };
            return result;
        }

        internal void Set(int index, Item item, int amount)
        {
            SlotItemData data = _items[index];
            if (item == null || item.ID() == 0 || amount <= 0) { item = new NormalItem(0); amount = 0; }
            data.item = item; data.amount = amount; data.id = item.ID();
            _amountsDirty = true;
            if (gameObject.activeInHierarchy) SetupItemIcon(index);
        }

        public void NeedToRecalculateAmounts(int id) => _amountsDirty = true;
        public void NeedToRecalculateAmounts() => _amountsDirty = true;

        // How many of an item id the inventory holds.
        public int GetAmount(int id)
        {
            if (_amountsDirty)
            {
                _amounts.Clear();
                foreach (SlotItemData s in _items) if (!s.Empty) _amounts[s.id] = (_amounts.TryGetValue(s.id, out int n) ? n : 0) + s.amount;
                _amountsDirty = false;
            }
            return _amounts.TryGetValue(id, out int amount) ? amount : 0;
        }
        public bool HasEnough(int id, int amount) => GetAmount(id) >= amount;

        // Refreshes every icon and tells listeners.
        public void UpdateInventory()
        {
            if (gameObject.activeInHierarchy) for (int i = 0; i < _items.Count; i++) SetupItemIcon(i);
            OnInventoryUpdated?.Invoke();
        }

        internal int StackSize(Item item)
        {
            if (item == null) return 0;
            ItemSellInfo info = ItemInfoDatabase.InfoFor(item.ID());
            if (info != null && info.stackSize > 0) return info.stackSize;
            ItemData data = PSS.Database.Peek<ItemData>(item.ID());
            return data != null && data.stackSize > 0 ? data.stackSize : 999;
        }

        private int Limit(int index, Item item)
        {
            Slot slot = _items[index].slot;
            int limit = StackSize(item);
            if (slot != null)
            {
                if (!slot.ValidateItem(item)) return 0;
                if (slot.onlyAcceptSingleItem) limit = Math.Min(limit, 1);
                if (slot.onlyAcceptSpecificItem) limit = Math.Min(limit, slot.numberOfItemToAccept);
            }
            return limit;
        }

        // Whether the item fits, and how many of the amount would be taken.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanAcceptItem(Item item, int amount, out int amountAccepted, bool includeActionBar = true)
        {
            amountAccepted = 0;
            if (item == null || amount <= 0) return false;
            for (int i = 0; i < Math.Min(maxSlots, _items.Count) && amountAccepted < amount; i++)
            {
                SlotItemData s = _items[i];
                int limit = Limit(i, item);
                if (s.Empty) amountAccepted += Math.Min(limit, amount - amountAccepted);
                else if (s.item.EquivalentItem(item)) amountAccepted += Math.Max(0, Math.Min(limit - s.amount, amount - amountAccepted));
            }
            return amountAccepted > 0;
        }

        // Adds to equal stacks first, then to empty slots; returns what did not fit.
        public int AddItem(Item item, int amount, bool notify = true)
        {
            if (item == null || item.ID() == 0 || amount <= 0) return 0;
            int left = amount;
            int n = Math.Min(maxSlots, _items.Count);
            for (int i = 0; i < n && left > 0; i++)
            {
                SlotItemData s = _items[i];
                if (s.Empty || !s.item.EquivalentItem(item)) continue;
                int add = Math.Max(0, Math.Min(Limit(i, item) - s.amount, left));
                if (add > 0) { Set(i, s.item, s.amount + add); left -= add; }
            }
            for (int i = 0; i < n && left > 0; i++)
            {
                if (!_items[i].Empty) continue;
                int add = Math.Min(Limit(i, item), left);
                if (add > 0) { Set(i, left == add ? item : item.DeepCloneItem(), add); left -= add; }
            }
            if (left != amount && notify) UpdateInventory();
            return left;
        }
        public int AddItem(int id, int amount, bool notify = true) => AddItem(new NormalItem(id), amount, notify);

        public void AddItemToSpecificSlot(Item item, int amount, int slot)
        {
            if (slot < 0 || slot >= _items.Count) return;
            SlotItemData s = _items[slot];
            if (!s.Empty && s.item.EquivalentItem(item)) Set(slot, s.item, s.amount + amount);
            else Set(slot, item, amount);
            UpdateInventory();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveItemAt(int slot) => RemoveItemAt(slot, slot >= 0 && slot < _items.Count ? _items[slot].amount : 0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveItemAt(int slot, int amount)
        {
            if (slot < 0 || slot >= _items.Count || amount <= 0) return;
            SlotItemData s = _items[slot];
            Set(slot, s.item, s.amount - Math.Min(amount, s.amount));
            UpdateInventory();
        }

        // Takes up to amount of items equivalent to the given one, from slot `slot` onward; returns what was taken.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<ItemAmount> RemoveItem(Item item, int amount, int slot = 0)
            => Take(s => s.item.EquivalentItem(item), amount, slot);

        // Takes up to amount of the id, from slot `slot` onward; returns what was taken.
        public virtual List<ItemAmount> RemoveItem(int id, int amount, int slot = 0)
            => Take(s => s.id == id, amount, slot);

        private List<ItemAmount> Take(Func<SlotItemData, bool> match, int amount, int from)
        {
            var taken = new List<ItemAmount>();
            for (int i = Math.Max(0, from); i < _items.Count && amount > 0; i++)
            {
                SlotItemData s = _items[i];
                if (s.Empty || !match(s)) continue;
                int take = Math.Min(amount, s.amount);
                taken.Add(new ItemAmount(take == s.amount ? s.item : s.item.DeepCloneItem(), take));
                Set(i, s.item, s.amount - take);
                amount -= take;
            }
            if (taken.Count > 0) UpdateInventory();
            return taken;
        }

        // Sorts the stacks by item id (merging equal stacks) and lays them out from slot 0.
        public void Sort()
        {
            int n = Math.Min(maxSlots, _items.Count);
            var stacks = new List<ItemAmount>();
            for (int i = 0; i < n; i++)
            {
                SlotItemData s = _items[i];
                if (s.Empty || (s.slot != null && s.slot.onlyAcceptSpecificItem)) continue;
                stacks.Add(new ItemAmount(s.item, s.amount)); Set(i, null, 0);
            }
            foreach (ItemAmount stack in stacks.OrderBy(a => a.item.ID())) AddItem(stack.item, stack.amount, false);
            UpdateInventory();
        }

        // Moves each stack in slots [from, to) into the other inventory; `similar` keeps to ids the other already holds.
        protected void Transfer(Inventory other, int from, int to, bool similar)
        {
            if (other == null || other == this) return;
            for (int i = from; i < Math.Min(to, _items.Count); i++)
            {
                SlotItemData s = _items[i];
                if (s.Empty) continue;
                if (similar && other.GetAmount(s.id) <= 0) continue;
                if (IconAt(i) is ItemIcon icon && icon.Locked) continue;
                int left = other.AddItem(s.item, s.amount, false);
                Set(i, s.item, left);
            }
            other.UpdateInventory(); UpdateInventory();
        }
        public void TransferAllToOtherInventory(Inventory other) => Transfer(other, 0, maxSlots, false);
        public void TransferSimilarToOtherInventorySimple(Inventory other) => Transfer(other, 0, maxSlots, true);
        public void TransferPlayerAllToOtherInventory(Inventory other) => Transfer(other, PlayerInventory.ActionBarSlots, maxSlots, false);
        public void TransferPlayerSimilarToOtherInventory(Inventory other) => Transfer(other, PlayerInventory.ActionBarSlots, maxSlots, true);
    }

    // The player's inventory: an action bar (the first slots), the bag, equipment slots, and slot 64 for gifts.
    public class PlayerInventory : Inventory
    {
        public const int ActionBarSlots = 10;
        public static int CurrentSlot;
        public bool GiftMode { get; private set; }
        public NPCAI GiftTarget { get; private set; }
        private bool _iconsLocked;

        protected override void Awake() { if (maxSlots < 65) maxSlots = 65; base.Awake(); }

        // Selects an action bar slot; its player then holds that slot's item.
        public void SetIndex(int index)
        {
            if (index < 0 || index >= ActionBarSlots) return;
            CurrentSlot = index;
            Player player = GetComponentInParent<Player>();
            if (player != null && index < Items.Count) player.SetUseItem((ushort)Items[index].id, index, false);
        }

        public void SetGiftingMode(bool on, NPCAI npc)
        {
            if (GiftMode) UIHandler.OnInventoryClosed -= GiveGift;
            GiftMode = on; GiftTarget = on ? npc : null;
            if (on) UIHandler.OnInventoryClosed += GiveGift;
        }

        // Hands the stack in the gift slot (64) to the gift target when the inventory closes.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GiveGift()
        {
            if (!GiftMode) return;
            if (Items.Count > 64 && !Items[64].Empty) RemoveItemAt(64);
            SetGiftingMode(false, null);
        }

        private void LockIcons(bool locked) { _iconsLocked = locked; for (int i = 0; i < Items.Count; i++) if (IconAt(i) is ItemIcon icon) icon.Locked = locked; }

        // Writes the content into the current character's save data.
        public void SavePlayerInventory()
        {
            CharacterData character = GameSave.CurrentCharacter;
            if (character != null) character.Items = SaveInventory();
        }
    }
}
