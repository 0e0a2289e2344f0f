// Stand-in for the game's storage objects (Chest, its kinds, ChestManager); not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MemoryPack;
using UnityEngine;

namespace Wish
{
    // Every open-able storage inventory in the loaded scenes, and which chest owns it.
    public static class ChestManager
    {
        public static readonly List<Inventory> inventories = new List<Inventory>();
        public static readonly Dictionary<Inventory, Chest> associatedChests = new Dictionary<Inventory, Chest>();
    }

    // A placed storage box: its items live in `sellingInventory` while loaded and in `meta` (ChestData bytes) in the save.
    public class Chest : Decoration, IInteractable
    {
        public Inventory sellingInventory;
        public Inventory playerInventory;
        public int slots = 30;
        public Vector2 UIPosition;
        [SerializeField] private GameObject ui;
        [SerializeField] private Sprite[] chestIcons = new Sprite[0];
        [SerializeField] private bool hasColors;
        [SerializeField] private string interactText = "Open";
        private ChestData data = new ChestData();
        private bool interacting;

        public virtual InteractionInfo InteractionPoint => new InteractionInfo
        {
            transform = transform,
            interactionPoint = transform.position,
            canInteract = !interacting && (data == null || !data.inUse),
            interactionText = new List<string> { interactText },
        };
        public override bool Breakable => !IsPrePlaced && !interacting && (data == null || !data.inUse) && (sellingInventory == null || AllEmpty());
        private bool AllEmpty() { foreach (SlotItemData s in sellingInventory.Items) if (!s.Empty) return false; return true; }

        protected override void Awake()
        {
            base.Awake();
            if (ui == null)
            {
                ui = new GameObject(name + " UI", typeof(RectTransform));
                ui.SetActive(false);
                ui.transform.SetParent(transform, false);
            }
            if (sellingInventory == null) sellingInventory = Inventory.CreateWithGrid<Inventory>(ui.transform, "ChestInventory", slots);
            // A copy's inventory sits under the hidden UI, so the chest sets up its slots as for the original.
            else if (sellingInventory.Items.Count == 0) sellingInventory.SetUpInventoryData();
            AddInventoryToChestManager();
            SetupIconEvent();
        }

        private void AddInventoryToChestManager()
        {
            if (sellingInventory == null) return;
            if (!ChestManager.inventories.Contains(sellingInventory)) ChestManager.inventories.Add(sellingInventory);
            ChestManager.associatedChests[sellingInventory] = this;
        }

        protected virtual void OnDestroy()
        {
            if (sellingInventory == null) return;
            ChestManager.inventories.Remove(sellingInventory);
            ChestManager.associatedChests.Remove(sellingInventory);
        }

        // Marks the chest's icons as belonging to this chest when they are created.
        public void SetupIconEvent()
        {
            if (sellingInventory == null) return;
            sellingInventory.onItemIconInitialized -= OnIconInitialized;
            sellingInventory.onItemIconInitialized += OnIconInitialized;
        }
        private void OnIconInitialized(ItemIcon icon) { if (icon != null) icon.Locked = false; }

        // 0 opens the chest's UI with its items; other types do nothing here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Interact(int interactType)
        {
            if (interactType != 0 || interacting) return;
            if (data == null) data = new ChestData();
            interacting = true;
            data.inUse = true;
            if (playerInventory == null && Player.Instance != null) playerInventory = Player.Instance.PlayerInventory;
            LoadItems();
            ui.SetActive(true);
            ItemIcon.PrimaryInventory = playerInventory;
            ItemIcon.ExternalInventory = sellingInventory;
            SendNewMeta(Serialize());
        }

        // Closes the UI and saves the items into `meta`.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void EndInteract(int interactType)
        {
            if (!interacting) return;
            interacting = false;
            if (data != null) data.inUse = false;
            SaveMeta();
            ui.SetActive(false);
            if (ItemIcon.ExternalInventory == sellingInventory) ItemIcon.ExternalInventory = null;
            SendNewMeta(meta);
        }

        // Closes without the player's own close (the chest was taken away or the scene changed).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CancelInteract() => EndInteract(0);

        public void Target() { }
        public void UnTarget() { }

        private void LoadItems()
        {
            var content = new Dictionary<short, InventoryItemData>();
            for (short i = 0; i < sellingInventory.Items.Count; i++)
                content[i] = data.items != null && data.items.TryGetValue(i, out var d) ? d : new InventoryItemData { Item = new NormalItem(0), Amount = 0 };
            sellingInventory.LoadInventory(content);
            sellingInventory.UpdateInventory();
        }

        private byte[] Serialize() => MemoryPackSerializer.Serialize(data);

        // Copies the inventory into the chest's data and the data into `meta`.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveMeta()
        {
            if (data == null) data = new ChestData();
            if (sellingInventory != null) data.items = sellingInventory.SaveInventory();
            meta = Serialize();
        }

        // Writes new state bytes to the save (and, in a session, to the others).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendNewMeta(byte[] meta)
        {
            DecorationPositionData saved = GameSave.Instance != null && Placed ? GameSave.Instance.SavedDecoration(Position, sceneID) : null;
            if (saved != null) saved.meta = meta;
        }

        // State bytes that came from elsewhere (the save or another player).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveNewMeta(byte[] meta)
        {
            this.meta = meta;
            data = meta == null || meta.Length == 0 ? new ChestData() : MemoryPackSerializer.Deserialize<ChestData>(meta) ?? new ChestData();
            if (interacting) LoadItems();
        }

        internal override void ReceiveMeta(byte[] bytes) => ReceiveNewMeta(bytes);
    }

    public class AutoCollector : Chest { }
    public class OneTimeChest : Chest { public bool opened; }
}
