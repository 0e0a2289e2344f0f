/*
 * Adds the stash tabs of placed chests to the inventories that crafting draws from, and lets
 * crafting take ingredients out of those tabs. AddPages walks ChestManager's inventories and keeps
 * one Storage per Chest in a weak table. It refreshes that Storage's decoded tabs from the world's
 * progress record, decides whether the chest's own inventory stays in the list, and appends a view
 * inventory for each usable tab. Storage.Take debits a tab, re-encodes and saves the record, and
 * updates the tab's view. When the game is the multiplayer host, Take also publishes the new
 * record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Wish;
using Object = UnityEngine.Object;

namespace MelveLin
{
    /// <summary>
    /// Supplies stored stash tab quantities to crafting search pages.
    /// </summary>
    internal sealed class StashCrafting
    {
        static readonly byte[] NoRecord = new byte[0];
        readonly Action<Exception> _report;
        /// <summary>
        /// Entries are keyed weakly by Chest, so a Storage does not keep a destroyed chest alive.
        /// </summary>
        readonly ConditionalWeakTable<Chest, Storage> _storages = new ConditionalWeakTable<Chest, Storage>();

        internal StashCrafting(Action<Exception> report) { _report = report; }

        internal static bool LegacyExcluded(Chest chest)
        {
            ChestData data = AutomationNative.Storage(chest);
            // Chests whose name ends with three U+2063 characters are treated as legacy.
            return data != null && data.name != null && data.name.EndsWith("\u2063\u2063\u2063", StringComparison.Ordinal);
        }

        internal static bool IsStorageUnavailable(Inventory inventory, AutomationRuntime automation)
        {
            Chest chest;
            return inventory != null && ChestManager.associatedChests.TryGetValue(inventory, out chest)
                && chest != null && automation.StashUnavailable(AutomationNative.Anchor(chest));
        }

        internal void AddPages(List<Inventory> inventories, bool includeExtraPages)
        {
            GameSave save = SingletonBehaviour<GameSave>.Instance;
            WorldData world = save == null ? null : save.CurrentWorld;
            if (world == null)
                return;
            foreach (Inventory inventory in ChestManager.inventories)
            {
                Chest chest;
                if (inventory == null || !ChestManager.associatedChests.TryGetValue(inventory, out chest)
                    || !AutomationNative.SupportsStashTabs(chest) || !chest.Placed
                    || chest.IsPrePlaced || inventory.Items == null)
                    continue;
                // In multiplayer, a chest whose stash is unavailable is skipped, and the list is
                // left as it was for that chest.
                if (GameManager.Multiplayer && AutomationRuntime.Instance != null
                    && IsStorageUnavailable(inventory, AutomationRuntime.Instance))
                {
                    continue;
                }
                Storage storage = _storages.GetValue(chest, key => new Storage(key));
                // Capacity is the smaller of the declared maximum and the actual slot count.
                int capacity = Math.Min(inventory.maxSlots, inventory.Items.Count);
                if (!storage.Refresh(save, world, capacity, _report))
                    continue;
                bool legacy = LegacyExcluded(chest);
                // Tab 0 decides the chest's own inventory. It is removed when crafting is not
                // allowed, and a legacy chest's inventory is added if it is missing.
                if (!storage.Data.AllowsCrafting(0, legacy))
                    inventories.Remove(inventory);
                else if (legacy && !inventories.Contains(inventory))
                    inventories.Add(inventory);
                if (!includeExtraPages)
                    continue;
                // Every allowed tab that holds items gets a view, tab 0 included.
                for (int index = 0; index < storage.Data.Tabs.Count; index++)
                    if (storage.Data.AllowsCrafting(index, legacy) && storage.Data.Tabs[index].Items.Count > 0)
                        inventories.Add(storage.View(index));
            }
        }

        internal static bool MatchesIngredient(Item item, int id)
        {
            // IDs 60200 to 60204 match any fish by rarity rather than a single item. For example,
            // 60202 matches a FishItem whose rarity converts to 2.
            if (id < 60200 || id > 60204)
                return item.ID() == id;
            ItemInfoDatabase items = SingletonBehaviour<ItemInfoDatabase>.Instance;
            ItemSellInfo info;
            return item is FishItem && items != null && items.allItemSellInfos.TryGetValue(item.ID(), out info)
                && (int)info.rarity == id - 60200;
        }

        internal sealed class Storage
        {
            readonly Chest _chest;
            readonly string _key;
            readonly int _hash;
            /// <summary>
            /// One cached view per tab index, with room for 8 tabs. Refresh destroys and clears
            /// them all.
            /// </summary>
            readonly StashCraftingInventory[] _views = new StashCraftingInventory[8];
            GameSave _save;
            WorldData _world;
            byte[] _record;
            int _capacity;
            internal StashTabsData Data { get; private set; }
            internal Chest Chest { get { return _chest; } }

            internal Storage(Chest chest)
            {
                _chest = chest;
                _key = StashTabsData.Key(AutomationNative.Anchor(chest));
                _hash = Utilities.GetStableHashCode(_key);
            }

            byte[] Record(WorldData world)
            {
                byte[] result;
                // A missing or null record maps to the shared empty array, which Refresh treats as
                // having no tabs.
                return world.Progress.TryGetValue(_hash, out result) && result != null ? result : NoRecord;
            }

            internal bool Refresh(GameSave save, WorldData world, int capacity, Action<Exception> report)
            {
                byte[] record = Record(world);
                // Nothing is rebuilt when the world object, the exact record array and the
                // capacity are all unchanged. A newly stored array counts as a change even if its
                // bytes match.
                if (ReferenceEquals(_world, world) && ReferenceEquals(_record, record) && _capacity == capacity)
                    return Data != null;
                _save = save;
                _world = world;
                _record = record;
                _capacity = capacity;
                Data = null;
                // Views built from the previous decode are destroyed, because their slots no
                // longer match the new Data.
                for (int index = 0; index < _views.Length; index++)
                {
                    if (_views[index] != null)
                        Object.Destroy(_views[index].gameObject);
                    _views[index] = null;
                }
                if (record.Length == 0 || capacity < 1 || capacity > 512)
                    return false;
                // A decode failure is reported and leaves Data null, so Refresh returns false.
                try { Data = StashTabsData.Decode(Encoding.ASCII.GetString(record), capacity); }
                catch (Exception exception) { report(exception); }
                return Data != null;
            }

            internal Inventory View(int index)
            {
                if (_views[index] == null)
                {
                    UnityEngine.GameObject view = new UnityEngine.GameObject("Stash crafting inventory");
                    // The view object starts inactive and is parented to the chest, so it is
                    // destroyed along with the chest.
                    view.SetActive(false);
                    view.transform.SetParent(_chest.transform, false);
                    StashCraftingInventory inventory = view.AddComponent<StashCraftingInventory>();
                    inventory.Initialize(this, index, Data.Capacity(index, _capacity), Data.Tabs[index].Items);
                    _views[index] = inventory;
                }
                return _views[index];
            }

            internal List<ItemAmount> Take(int index, int itemId, int amount, int firstSlot)
            {
                // Rejects the take if the world or saved record changed since Refresh, the chest's
                // inventory is no longer registered, or the tab does not allow crafting when
                // treated as non-legacy.
                if (!ReferenceEquals(_save.CurrentWorld, _world) || !ReferenceEquals(Record(_world), _record)
                    || !ChestManager.inventories.Contains(_chest.sellingInventory)
                    || !Data.AllowsCrafting(index, false))
                    throw new InvalidOperationException("The stash changed before ingredients could be taken.");
                StashTab tab = Data.Tabs[index];
                Dictionary<short, InventoryItemData> oldItems = tab.Items;
                Dictionary<short, InventoryItemData> newItems;
                List<ItemAmount> taken = StashCraftingDebit.Take(oldItems, amount, firstSlot,
                    Data.Capacity(index, _capacity), item => MatchesIngredient(item, itemId), out newItems);
                if (taken.Count == 0)
                    return taken;
                // The debited items are swapped in before encoding and swapped back if encoding or
                // saving throws, so Data never differs from the saved record.
                tab.Items = newItems;
                string encoded;
                try
                {
                    encoded = Data.Encode(_capacity);
                    _save.SetProgressStringWorld(_key, encoded, false);
                }
                catch
                {
                    tab.Items = oldItems;
                    throw;
                }
                // Re-reads the stored array after saving, so the next Refresh sees an unchanged
                // record and keeps the existing views.
                _record = Record(_world);
                _views[index].SetSlots(newItems);
                AutomationRuntime automation = AutomationRuntime.Instance;
                // Only the multiplayer host publishes the new record, along with the capacity it
                // was encoded for.
                if (GameManager.Multiplayer && GameManager.Host && automation != null)
                    automation.PublishStashRecord(AutomationNative.Anchor(_chest), encoded, _capacity);
                return taken;
            }
        }
    }
}
