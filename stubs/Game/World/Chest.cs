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
    public class Chest : Decoration, IInteractable, IExternalUIHandler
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
            if (sellingInventory == null)
            {
                sellingInventory = Inventory.CreateWithGrid<Inventory>(ui.transform, "ChestInventory", slots);
                BuildWindow();
            }
            // A copy's inventory sits under the hidden UI, so the chest sets up its slots as for the original.
            else if (sellingInventory.Items.Count == 0) sellingInventory.SetUpInventoryData();
            AddInventoryToChestManager();
            SetupIconEvent();
        }

        // The chest window as the prefab holds it: a framed panel with the slot grid (10 to a row) and a titled header,
        // the header picture, and the transfer and sort buttons wired (as persistent calls) to the inventories.
        private void BuildWindow()
        {
            var art = new Texture2D(267, 290);
            Sprite Art(string name, float width, float height) { Sprite sprite = Sprite.Create(art, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f)); sprite.name = name; return sprite; }
            RectTransform Part(Transform parent, string name, Vector2 size, Vector2 position)
            {
                var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
                rect.SetParent(parent, false); rect.sizeDelta = size; rect.anchoredPosition = position;
                return rect;
            }
            var panel = (RectTransform)sellingInventory.transform;
            panel.sizeDelta = new Vector2(267f, 290f);
            panel.gameObject.AddComponent<UnityEngine.UI.Image>().sprite = Art("Chest frame", 267f, 290f);
            var grid = (RectTransform)panel.Find("Grid");
            grid.sizeDelta = new Vector2(240f, 22f * ((slots + 9) / 10));
            grid.anchoredPosition = new Vector2(0f, -20f);
            for (int i = 0; i < grid.childCount; i++)
            {
                var cell = (RectTransform)grid.GetChild(i);
                cell.anchorMin = cell.anchorMax = new Vector2(0f, 1f);
                cell.sizeDelta = new Vector2(22f, 22f);
                cell.anchoredPosition = new Vector2(11f + 24f * (i % 10), -11f - 22f * (i / 10));
            }
            RectTransform title = Part(panel, "ExternalInventoryTitle", new Vector2(100f, 22f), new Vector2(0f, 130f));
            title.gameObject.AddComponent<UnityEngine.UI.Image>().sprite = Art("Chest title", 100f, 22f);
            var text = Part(title, "Title", new Vector2(100f, 22f), Vector2.zero).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            text.font = ScriptableObject.CreateInstance<TMPro.TMP_FontAsset>();
            text.text = "Chest";
            Part(ui.transform, "ExternalInventoryImage", new Vector2(32f, 32f), new Vector2(0f, 170f)).gameObject.AddComponent<UnityEngine.UI.Image>();
            var calls = ui.AddComponent<ChestWindowCalls>();
            calls.chest = this;
            RectTransform strip = Part(ui.transform, "TransferButtons", new Vector2(24f, 200f), new Vector2(150f, 0f));
            void Button(Transform parent, string name, float y, UnityEngine.Events.UnityAction call)
                => Part(parent, name, new Vector2(20f, 20f), new Vector2(0f, y)).gameObject.AddComponent<UnityEngine.UI.Button>().onClick.AddPersistentListener(call);
            Button(strip, "TransferSimilarToChestButton", 45f, calls.TransferPlayerSimilarToOtherInventory);
            Button(strip, "TransferSimilarToInventoryButton", 20f, calls.TransferSimilarToOtherInventorySimple);
            Button(strip, "TransferAllToChestButton", -20f, calls.TransferPlayerAllToOtherInventory);
            Button(strip, "TransferAllToInventoryButton", -45f, calls.TransferAllToOtherInventory);
            Button(ui.transform, "SortChestButton", 130f, calls.Sort);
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
            // The window opens first: its inventory sets up its slots when it first becomes active.
            if (UIHandler.Instance != null) UIHandler.Instance.OpenUI(ui, null, true, true, this);
            else ui.SetActive(true);
            // It shows what the chest holds now (its inventory holds its items, open or closed).
            sellingInventory.UpdateInventory();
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
            if (UIHandler.Instance != null && UIHandler.Instance.ExternalUI == ui) UIHandler.Instance.CloseExternalUI(ui, true);
            if (ItemIcon.ExternalInventory == sellingInventory) ItemIcon.ExternalInventory = null;
            SendNewMeta(meta);
        }

        // Closes without the player's own close (the chest was taken away or the scene changed).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CancelInteract() => EndInteract(0);

        // Closing the window ends the interaction.
        void IExternalUIHandler.ExternalUIClosed() => EndInteract(0);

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
            // The data lists every slot; an empty one holds item 0.
            if (sellingInventory != null)
            {
                data.items = new Dictionary<short, InventoryItemData>();
                foreach (SlotItemData slot in sellingInventory.Items) data.items[(short)slot.slotNumber] = new InventoryItemData { Item = slot.item, Amount = slot.amount };
            }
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
            // The inventory holds the chest's items from then on, open or closed.
            LoadItems();
        }

        internal override void ReceiveMeta(byte[] bytes) => ReceiveNewMeta(bytes);
    }

    // What the chest window's buttons call: the player's and the chest's inventories, by the inventory methods' names.
    internal sealed class ChestWindowCalls : MonoBehaviour
    {
        public Chest chest;
        internal void TransferPlayerSimilarToOtherInventory() => chest.playerInventory?.TransferPlayerSimilarToOtherInventory(chest.sellingInventory);
        internal void TransferSimilarToOtherInventorySimple() => chest.sellingInventory.TransferSimilarToOtherInventorySimple(chest.playerInventory);
        internal void TransferPlayerAllToOtherInventory() => chest.playerInventory?.TransferPlayerAllToOtherInventory(chest.sellingInventory);
        internal void TransferAllToOtherInventory() => chest.sellingInventory.TransferAllToOtherInventory(chest.playerInventory);
        internal void Sort() => chest.sellingInventory.Sort();
    }

    public class AutoCollector : Chest { }
    public class OneTimeChest : Chest { public bool opened; }
}
