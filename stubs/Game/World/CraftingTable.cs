// Stand-in for the game's crafting stations and recipes (CraftingTable, Recipe, CraftingUI); not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MemoryPack;
using UnityEngine;
using UnityEngine.UI;

namespace Wish
{
    // What a station can make: ingredients (Input), the result (output2) and the hours it takes.
    public class Recipe : ScriptableObject
    {
        public List<SerializedItemDataAmount> Input = new List<SerializedItemDataAmount>();
        public SerializedItemDataAmount output2 = new SerializedItemDataAmount();
        public float hoursToCraft = 1f;
        public bool isFood;
        public int timesCrafted;

        public float GetHoursToCraft(float speedMultiplier) => speedMultiplier <= 0f ? hoursToCraft : hoursToCraft / speedMultiplier;

        // Ingredient amount after skill bonuses; the plain amount when none apply.
        public int ModifiedAmount(int amount, int id, int outputId, bool isFood) => amount;

        // Counts one more craft of this recipe.
        public void Craft() => timesCrafted++;
    }

    public class SkillTomeRecipe : Recipe { }

    public class CraftingUI : MonoBehaviour
    {
        public Toggle sortUseNearbyChests;
    }

    // A station that turns ingredients into items over game time. Queued crafts and finished
    // items are kept in its CraftingTableData, saved as its meta bytes.
    public class CraftingTable : Decoration, IInteractable
    {
        public float craftSpeed = 1f;
        public float nearbyChestRange = 15f;
        [SerializeField] private GameObject ui;
        private CraftingTableData craftingData = new CraftingTableData();
        private bool opening;
        private bool useNearbyChests = true;
        private bool needsRefresh;

        private float CraftSpeedMultiplier => craftSpeed <= 0f ? 1f : craftSpeed;

        public virtual InteractionInfo InteractionPoint => new InteractionInfo
        {
            transform = transform, interactionPoint = transform.position, canInteract = !opening,
            interactionText = new List<string> { "Craft" },
        };
        public override bool Breakable => !IsPrePlaced && !opening && craftingData != null && craftingData.items.Count == 0 && craftingData.completeItems.Count == 0;
        public bool UseNearbyChests { get => useNearbyChests; set => useNearbyChests = value; }

        // The player's inventory, then (with the option on) every storage within range in this scene.
        public List<Inventory> allInventories
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                var list = new List<Inventory>();
                if (Player.Instance != null && Player.Instance.Inventory != null) list.Add(Player.Instance.Inventory);
                if (useNearbyChests)
                    foreach (Inventory inv in ChestManager.inventories)
                        if (inv != null && ChestManager.associatedChests.TryGetValue(inv, out Chest chest) && chest != null
                            && chest.sceneID == sceneID && (chest.transform.position - transform.position).magnitude <= nearbyChestRange)
                            list.Add(inv);
                return list;
            }
        }

        protected override void Awake()
        {
            base.Awake();
            if (ui == null) { ui = new GameObject(name + " UI", typeof(RectTransform)); ui.SetActive(false); ui.transform.SetParent(transform, false); }
        }

        public void Initialize(bool refresh) { needsRefresh = false; SetCraftingQueueImages(); }
        public void NeedsRefresh() => needsRefresh = true;

        // Whether the inventories hold the ingredients for `amount` crafts.
        public bool CanCraft(Recipe recipe, int amount)
        {
            if (recipe == null || amount <= 0) return false;
            List<Inventory> inventories = allInventories;
            foreach (SerializedItemDataAmount cost in recipe.Input)
            {
                int need = recipe.ModifiedAmount(cost.amount, cost.id, recipe.output2.id, recipe.isFood) * amount;
                int have = inventories.Sum(inv => inv.GetAmount(cost.id));
                if (have < need) return false;
            }
            return true;
        }

        // Takes each craft's ingredients and queues it once the output's definition is loaded: one callback a craft.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Craft(Recipe recipe, int amount)
        {
            if (!CanCraft(recipe, amount)) return;
            float hours = recipe.GetHoursToCraft(CraftSpeedMultiplier);
            for (int i = 0; i < amount; i++)
            {
                var used = new List<ItemAmount>();
                foreach (SerializedItemDataAmount cost in recipe.Input)
                {
                    int need = recipe.ModifiedAmount(cost.amount, cost.id, recipe.output2.id, recipe.isFood);
                    foreach (Inventory inv in allInventories)
                    {
                        if (need <= 0) break;
                        List<ItemAmount> taken = inv.RemoveItem(cost.id, need);
                        foreach (ItemAmount t in taken) need -= t.amount;
                        // What is taken from a closed chest is taken from its saved data too (an open one saves when it closes).
                        if (taken.Count > 0 && ChestManager.associatedChests.TryGetValue(inv, out Chest chest) && chest.InteractionPoint.canInteract) { chest.SaveMeta(); chest.SendNewMeta(chest.meta); }
                        used.AddRange(taken);
                    }
                }
                PSS.Database.GetData<ItemData>(recipe.output2.id, data =>
                {
                    if (craftingData.items.Count == 0) craftingData.timeStart = Now;
                    craftingData.items.Add(new ItemCraftInfo { item = data.GenerateItem(used), amount = recipe.output2.amount, craftTime = hours, input = used });
                    recipe.Craft();
                    SaveMeta();
                    SendNewMeta(meta);
                    SetCraftingQueueImages();
                }, () => { foreach (ItemAmount back in used) Player.Instance?.Inventory?.AddItem(back.item, back.amount); });
            }
        }

        // Moves queued crafts whose time has passed to the finished list.
        private void Update()
        {
            if (craftingData == null || craftingData.items.Count == 0) return;
            float now = Now;
            bool changed = false;
            while (craftingData.items.Count > 0 && now - craftingData.timeStart >= craftingData.items[0].craftTime)
            {
                ItemCraftInfo done = craftingData.items[0];
                craftingData.items.RemoveAt(0);
                craftingData.timeStart += done.craftTime;
                craftingData.completeItems.Add(new ItemAmount(done.item, done.amount));
                changed = true;
            }
            if (changed) { SaveMeta(); SendNewMeta(meta); SetCraftingQueueImages(); }
        }

        // 0 collects finished items (if any), else opens the station's UI.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Interact(int interactType)
        {
            if (interactType != 0 || opening) return;
            if (craftingData != null && craftingData.completeItems.Count > 0) { opening = true; StartCoroutine(OpenRoutine()); return; }
            ui.SetActive(true);
        }

        public virtual void EndInteract(int interactType) { ui.SetActive(false); opening = false; }
        public void Target() { }
        public void UnTarget() { }

        // Drops the finished items at the station, one after another.
        private IEnumerator OpenRoutine()
        {
            List<ItemAmount> finished = new List<ItemAmount>(craftingData.completeItems);
            craftingData.completeItems.Clear();
            SaveMeta();
            SendNewMeta(meta);
            ResetBubbles();
            Vector3 at = transform.position;
            foreach (ItemAmount stack in finished)
            {
                Pickup.Spawn(at.x + Size.x / 12f - 0.125f, at.y, at.z, stack.item, stack.amount, true, 0.5f, Pickup.BounceAnimation.Normal, 1f, 0.25f, false);
                yield return null;
            }
            opening = false;
            SetCraftingQueueImages();
        }

        // Clears the station's "ready" bubbles.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ResetBubbles() { ReadyBubbles = 0; }
        public int ReadyBubbles { get; private set; }
        public int QueueImages { get; private set; }

        // Shows one queue image per queued craft and a bubble per finished stack.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetCraftingQueueImages()
        {
            QueueImages = craftingData == null ? 0 : craftingData.items.Count;
            ReadyBubbles = craftingData == null ? 0 : craftingData.completeItems.Count;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveMeta() => meta = MemoryPackSerializer.Serialize(craftingData ?? new CraftingTableData());

        // Writes new state bytes to the save (and, in a session, to the others).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendNewMeta(byte[] meta)
        {
            DecorationPositionData saved = GameSave.Instance != null && Placed ? GameSave.Instance.SavedDecoration(Position, sceneID) : null;
            if (saved != null) saved.meta = meta;
        }

        public void ReceiveNewMeta(byte[] meta)
        {
            this.meta = meta;
            craftingData = meta == null || meta.Length == 0 ? new CraftingTableData() : MemoryPackSerializer.Deserialize<CraftingTableData>(meta) ?? new CraftingTableData();
            SetCraftingQueueImages();
        }
        internal override void ReceiveMeta(byte[] bytes) => ReceiveNewMeta(bytes);
    }

    // A station that works on its own (furnace, keg ...): same queue, no recipe UI.
    public class CraftingMachine : CraftingTable { }
}
