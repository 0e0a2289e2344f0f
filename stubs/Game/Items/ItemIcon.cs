// Stand-in for the game's inventory slot and item icon components (Slot, ItemIcon); not the game's code.
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Wish
{
    // A cell of an inventory grid, with the rules for what it accepts.
    public class Slot : MonoBehaviour
    {
        // The slot under the pointer, where a dragged icon is dropped.
        public static Slot Hovered;

        public Inventory inventory;
        public int slotNumber;
        public bool onlyAcceptSingleItem;
        public bool onlyAcceptSpecificItem;
        public SerializedItemDataAmount serializedItemToAccept = new SerializedItemDataAmount();
        public int numberOfItemToAccept = 1;
        public bool removeQuality;
        public bool requireArmorType;
        public ArmorType armorType;
        public bool requireEquipment;
        public bool requireFood;

        public bool ValidateItem(Item item) => item != null && ValidateItem(item.ID());

        public bool ValidateItem(int id)
        {
            if (id == 0) return true;
            if (onlyAcceptSpecificItem && (serializedItemToAccept == null || serializedItemToAccept.id != id)) return false;
            ItemSellInfo info = ItemInfoDatabase.InfoFor(id);
            ItemData data = PSS.Database.Peek<ItemData>(id);
            if (requireFood && !(data is FoodData) && info?.itemType != ItemType.Food) return false;
            if (requireEquipment && !(data is ArmorData) && info?.itemType != ItemType.Equipment) return false;
            if (requireArmorType && (!(data is ArmorData armor) || armor.armorType != armorType)) return false;
            return true;
        }

        public void OnPointerEnter(PointerEventData eventData) => Hovered = this;
        public void OnPointerExit(PointerEventData eventData) { if (Hovered == this) Hovered = null; }
        private void OnDisable() { if (Hovered == this) Hovered = null; }
    }

    public enum ArmorType { None, Helmet, Chest, Pants, Gloves, Boots, Ring, Amulet, Keepsake }

    // The picture of a stack in a slot, or of the stack held on the cursor while dragging.
    public class ItemIcon : MonoBehaviour
    {
        public static Inventory PrimaryInventory;
        public static Inventory ExternalInventory;

        public Item item;
        public int amount;
        public Slot slot;
        public int slotIndex = -1;
        public bool Locked;
        public bool droppedItemThisFrame;
        public UnityAction<Slot, int> onPointerDown;

        [SerializeField] private TextMeshProUGUI _amountTMP;
        [SerializeField] private Image _image;
        [SerializeField] private Image _rarityBackground;
        private float addItemTimer;
        private float addMultiplier = 1f;
        private bool _pointerHovering;
        private Inventory _inventory;
        private ItemData _itemData;
        private int _dataId = -1;
        private Inventory _originInventory;
        private int _originIndex = -1;

        public bool Dragging { get; private set; }
        public Inventory inventory => _inventory;

        // An icon made without the prefab gets the prefab's two pictures: the rarity backdrop and the item's image.
        private void Awake()
        {
            if (_rarityBackground == null) _rarityBackground = Picture("Rarity");
            if (_image == null) _image = Picture("Image");
        }
        private Image Picture(string name)
        {
            var picture = new GameObject(name, typeof(RectTransform));
            picture.transform.SetParent(transform, false);
            return picture.AddComponent<Image>();
        }

        // The item's definition, from the database once it is loaded there.
        public ItemData itemData
        {
            get
            {
                int id = item == null ? 0 : item.ID();
                if (id != _dataId) { _itemData = PSS.Database.Peek<ItemData>(id); if (_itemData != null) _dataId = id; }
                return _itemData;
            }
        }

        internal void Bind(Inventory owner, SlotItemData data)
        {
            _inventory = owner; item = data.item; amount = data.amount;
            slot = data.slot; slotIndex = data.slotNumber; Dragging = false;
            if (owner is PlayerInventory) PrimaryInventory ??= owner;
            Refresh();
        }

        private void Refresh()
        {
            if (_amountTMP != null) _amountTMP.text = amount > 1 ? amount.ToString() : "";
            if (_image != null && itemData != null) _image.sprite = itemData.icon;
        }

        // Writes this icon's stack back into its slot record.
        private void WriteBack()
        {
            if (_inventory != null && slotIndex >= 0 && slotIndex < _inventory.Items.Count) _inventory.Set(slotIndex, item, amount);
        }

        // Lifts the whole stack onto the cursor; the slot is left empty.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PickupIcon(bool playSound, bool setCurrent)
        {
            if (Dragging || Locked || item == null) return;
            _originInventory = _inventory; _originIndex = slotIndex;
            if (_inventory != null && slotIndex >= 0)
            {
                _inventory.ForgetIcon(slotIndex, this);
                _inventory.Set(slotIndex, null, 0);
                _inventory.NeedToRecalculateAmounts(item.ID());
            }
            slot = null; slotIndex = -1; Dragging = true;
            if (setCurrent) Inventory.CurrentItemIcon = this;
        }

        // Lifts part of the stack onto the cursor as a new icon; this icon keeps the rest.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemIcon PickupCopyOfIcon(int take)
        {
            if (Dragging || Locked || item == null || take <= 0) return null;
            take = Math.Min(take, amount);
            var go = new GameObject("ItemIcon (held)");
            if (transform.root != null) go.transform.SetParent(transform.root, false);
            ItemIcon copy = go.AddComponent<ItemIcon>();
            copy.item = take == amount ? item : item.DeepCloneItem();
            copy.amount = take; copy._inventory = _inventory; copy.Dragging = true; copy.slotIndex = -1;
            copy._originInventory = _inventory; copy._originIndex = slotIndex;
            amount -= take; WriteBack();
            if (amount <= 0) { _inventory?.ForgetIcon(slotIndex, this); Destroy(gameObject); }
            Inventory.CurrentItemIcon = copy;
            copy.Refresh(); Refresh();
            return copy;
        }

        // Moves `take` from the source icon onto this one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddToIcon(int take, ItemIcon source)
        {
            if (source == null || source == this || source.item == null || take <= 0) return;
            if (item != null && !item.EquivalentItem(source.item)) return;
            take = Math.Min(take, source.amount);
            if (item == null) item = source.item.DeepCloneItem();
            amount += take; source.amount -= take;
            WriteBack(); source.WriteBack();
            if (source.amount <= 0)
            {
                if (source.slotIndex >= 0) source._inventory?.ForgetIcon(source.slotIndex, source);
                if (Inventory.CurrentItemIcon == source) Inventory.CurrentItemIcon = null;
                Destroy(source.gameObject);
            }
            Refresh(); source.Refresh();
        }

        // Puts the held stack into the slot under the pointer, or back where it came from, or the first place it fits.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropIcon()
        {
            if (!Dragging) return;
            Slot target = Slot.Hovered;
            Inventory inv = target != null ? target.inventory : _originInventory;
            int index = target != null ? target.slotNumber : _originIndex;
            if (inv != null && index >= 0 && index < inv.Items.Count && (inv.Items[index].Empty || inv.Items[index].item.EquivalentItem(item))
                && (inv.Items[index].slot == null || inv.Items[index].slot.ValidateItem(item)))
            {
                SlotItemData there = inv.Items[index];
                int total = there.Empty ? amount : there.amount + amount;
                int room = inv.StackSize(item);
                int put = Math.Min(total, room);
                inv.Set(index, there.Empty ? item : there.item, put);
                amount = total - put;
                if (amount <= 0)
                {
                    Dragging = false; droppedItemThisFrame = true;
                    if (Inventory.CurrentItemIcon == this) Inventory.CurrentItemIcon = null;
                    if (inv.IconAt(index) is ItemIcon shown && shown != this) Destroy(shown.gameObject);
                    inv.AdoptIcon(index, this);
                    if (inv.Items[index].slot != null) transform.SetParent(inv.Items[index].slot.transform, false);
                    Bind(inv, inv.Items[index]);
                    inv.UpdateInventory();
                    return;
                }
                inv.UpdateInventory();
            }
            if (inv != null)
            {
                amount = inv.AddItem(item, amount);
                if (amount <= 0)
                {
                    Dragging = false; droppedItemThisFrame = true;
                    if (Inventory.CurrentItemIcon == this) Inventory.CurrentItemIcon = null;
                    Destroy(gameObject);
                }
            }
            Refresh();
        }

        // Swaps the two icons' stacks between their slots.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SwapItemIcons(ItemIcon a, ItemIcon b)
        {
            if (a == null || b == null || a == b) return;
            (a.item, b.item) = (b.item, a.item);
            (a.amount, b.amount) = (b.amount, a.amount);
            a.WriteBack(); b.WriteBack();
            a._inventory?.UpdateInventory();
            if (b._inventory != a._inventory) b._inventory?.UpdateInventory();
        }

        // A click on the icon: MoveItem picks the stack up, or puts the held one here; QuickMove moves it to the other inventory.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ClickIcon(UIMoveType moveType)
        {
            if (Locked || Dragging) return;
            ItemIcon held = Inventory.CurrentItemIcon;
            switch (moveType)
            {
                case UIMoveType.MoveItem:
                    if (held == null) PickupIcon(true, true);
                    else if (held.item != null && held.item.EquivalentItem(item)) { AddToIcon(held.amount, held); }
                    else { Slot.Hovered = slot; held.DropIcon(); }
                    break;
                case UIMoveType.MoveStack:
                    if (held == null) PickupIcon(true, true);
                    break;
                case UIMoveType.MoveHalf:
                    if (held == null && amount > 1) PickupCopyOfIcon(amount / 2);
                    break;
                case UIMoveType.QuickMove:
                    MoveBetweenActionBar();
                    break;
            }
            onPointerDown?.Invoke(slot, slotIndex);
        }

        // Moves the stack to the other open inventory (backpack to chest and back).
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void MoveBetweenActionBar()
        {
            if (Locked || Dragging || item == null || _inventory == null) return;
            Inventory target = _inventory == PrimaryInventory ? ExternalInventory : PrimaryInventory;
            if (target == null || target == _inventory) return;
            int index = slotIndex;
            Inventory from = _inventory;
            int left = target.AddItem(item, amount);
            from.Set(index, left > 0 ? item : null, left);
            from.UpdateInventory();
        }

        public void OnPointerEnter(PointerEventData eventData) { _pointerHovering = true; if (slot != null) Slot.Hovered = slot; }
        public void OnPointerExit(PointerEventData eventData) { _pointerHovering = false; Deselect(); }
        // A click picks up or puts down; with Shift held a left click quick-moves the stack.
        public void OnPointerDown(PointerEventData eventData) =>
            ClickIcon(eventData.button == PointerEventData.InputButton.Left && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) ? UIMoveType.QuickMove : UIMoveType.MoveItem);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deselect() { addItemTimer = 0f; addMultiplier = 1f; }

        // Holding the right button over a stack adds one at a time to the held stack, faster the longer it is held.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
            ItemIcon held = Inventory.CurrentItemIcon;
            if (_pointerHovering && !Dragging && held != null && held != this && Input.GetMouseButton(1)
                && held.item != null && item != null && held.item.EquivalentItem(item))
            {
                // The timer runs down over frames; the add comes on a frame that finds it run out.
                if (addItemTimer > 0f) addItemTimer -= Time.unscaledDeltaTime;
                else
                {
                    held.AddToIcon(1, this);
                    addItemTimer = 0.075f * addMultiplier;
                    addMultiplier = Math.Max(0.05f, addMultiplier - Time.unscaledDeltaTime * 2f);
                }
            }
            droppedItemThisFrame = false;
        }

        private void OnDestroy() { if (Inventory.CurrentItemIcon == this) Inventory.CurrentItemIcon = null; }
    }
}
