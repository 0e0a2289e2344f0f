/*
 * Borrows one matching tool from the inventory for a single hotkey action, then puts the
 * originally held item back. The constructor records the player, hotbar slot, scene, held item and
 * in-hand UseItem, and gathers tool candidates with the hotbar slot first. The calls run in this
 * order: Inspect looks up a candidate's data asynchronously and records it, Equip switches to it,
 * UseOnce fires it, UpdateInput and Finished are polled, and Restore reverts. IsCurrent and
 * StillOwned recheck the recorded state before each step, so a change of scene, slot, item or
 * in-hand tool stops the session. Engine members that are not public are reached through
 * reflection, and BindingsAvailable reports whether every lookup succeeded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PSS;
using UnityEngine;
using Wish;

namespace MelveLin
{
    /// <summary>Borrows one verified tool from the first fifty inventory slots until its native action finishes.</summary>
    internal sealed class ToolSession : IActionSession, IInteractiveActionSession
    {
        private readonly Player _player;
        private readonly KeyCode _actionKey;
        private readonly HotkeyAction _action;
        private readonly PlayerInventory _inventory;
        private readonly int _hotbarSlot;
        private readonly int _scene;
        /// <summary>
        /// Item ID held in the hotbar slot at construction. Restore re-equips it, and 0 takes the
        /// empty-hand path there.
        /// </summary>
        private readonly int _originalId;
        private readonly Item _originalItem;
        /// <summary>
        /// Before anything is borrowed, IsCurrent requires the player's UseItem to still be this
        /// exact object.
        /// </summary>
        private readonly UseItem _originalTool;
        /// <summary>
        /// Built once in the constructor. Indexes passed to Inspect and Equip refer to this order.
        /// </summary>
        private readonly List<Candidate> _candidates = new List<Candidate>();
        private Weapon _tool;
        /// <summary>
        /// Non-null only after a fishing UseOnce. It switches UpdateInput, Finished and Restore
        /// onto the fishing flow.
        /// </summary>
        private FishingFlow _fishing;
        /// <summary>
        /// _chosen and _chosenData are set only by a successful Inspect callback. Equip refuses to
        /// run while _chosenData is null.
        /// </summary>
        private Candidate _chosen;
        private ItemData _chosenData;
        /// <summary>
        /// True only when Equip itself switched the player's item. Restore swaps back only in that
        /// case and clears it first.
        /// </summary>
        private bool _borrowed;
        /// <summary>
        /// Time.time before which a non-fishing use is not yet Finished. It is set by UseOnce.
        /// </summary>
        private float _hitAfter;

        /// <summary>
        /// Optional. While fishing, UpdateInput asks the flow to stop as soon as this returns
        /// false.
        /// </summary>
        internal Func<bool> ShortcutEnabled { get; set; }

        /// <summary>
        /// Reads Items[CurrentSlot].item without checks, so the slot must be in range and hold a
        /// non-null item, as Ready verifies.
        /// </summary>
        internal ToolSession(Player player, KeyCode actionKey = KeyCode.None, HotkeyAction action = HotkeyAction.Mine)
        {
            _actionKey = actionKey;
            _action = action;
            _player = player;
            _inventory = player.PlayerInventory;
            _hotbarSlot = PlayerInventory.CurrentSlot;
            _scene = ScenePortalManager.ActiveSceneIndex;
            _originalItem = _inventory.Items[_hotbarSlot].item;
            _originalId = _originalItem.ID();
            _originalTool = player.UseItem;

            // Adding the hotbar slot first puts the held tool, when it qualifies, ahead of every
            // other candidate.
            AddCandidate(_hotbarSlot);
            // Scans at most the first 50 slots. The hotbar slot is skipped inside the loop so it
            // is never listed twice.
            int count = Math.Min(50, _inventory.Items.Count);
            for (int index = 0; index < count; index++)
            {
                if (index != _hotbarSlot)
                {
                    AddCandidate(index);
                }
            }
        }

        /// <summary>
        /// Keeps only non-empty ToolItem slots with an ID from 1 to 65535, so the later ushort cast
        /// in Equip cannot wrap. For example, an ID of 70000 is dropped.
        /// </summary>
        private void AddCandidate(int index)
        {
            SlotItemData slot = _inventory.Items[index];
            if (slot == null || slot.amount <= 0 || slot.item == null || !(slot.item is ToolItem))
            {
                return;
            }
            int id = slot.item.ID();
            if (id <= 0 || id > ushort.MaxValue)
            {
                return;
            }
            _candidates.Add(new Candidate { Slot = index, Id = id, Item = slot.item });
        }

        /// <summary>
        /// Each lookup yields null if the named member is not found. BindingsAvailable gates every
        /// use.
        /// </summary>
        private static readonly FieldInfo DatabaseInstance =
            typeof(Database).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly FieldInfo CanAttack =
            typeof(Weapon).GetField("_canAttack", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly PropertyInfo ActionDelay =
            typeof(Tool).GetProperty("ActionDelay", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly PropertyInfo AttackLockout =
            typeof(Weapon).GetProperty("AttackLockout", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly PropertyInfo PlayerItem =
            typeof(Player).GetProperty("Item");
        private static readonly PropertyInfo PlayerIndex =
            typeof(Player).GetProperty("ItemIndex");
        private static readonly PropertyInfo PlayerData =
            typeof(Player).GetProperty("ItemData");

        /// <summary>
        /// Also requires setters, private ones included, on the three Player properties, because
        /// Restore writes them for an empty hand.
        /// </summary>
        internal static bool BindingsAvailable
        {
            get
            {
                return DatabaseInstance != null
                    && CanAttack != null
                    && ActionDelay != null
                    && AttackLockout != null
                    && PlayerItem != null
                    && PlayerIndex != null
                    && PlayerData != null
                    && PlayerItem.GetSetMethod(true) != null
                    && PlayerIndex.GetSetMethod(true) != null
                    && PlayerData.GetSetMethod(true) != null;
            }
        }

        /// <summary>
        /// Static precheck before a session is built. The hotbar slot must be 0 to 9, the held ID 0
        /// to 65535, the in-hand tool idle and able to attack, and no fishing flow active.
        /// </summary>
        internal static bool Ready(Player player, KeyCode actionKey = KeyCode.None, HotkeyAction action = HotkeyAction.Mine)
        {
            // BindingsAvailable is tested first, so the CanAttack cast at the next checks cannot
            // meet a null FieldInfo.
            if (!BindingsAvailable || !GameplayGate.CanAct(player, actionKey, action == HotkeyAction.Fishing)
                || player.PlayerInventory == null || player.PlayerInventory.Items == null)
            {
                return false;
            }
            int slot = PlayerInventory.CurrentSlot;
            if (slot < 0 || slot >= 10 || slot >= player.PlayerInventory.Items.Count)
            {
                return false;
            }
            SlotItemData held = player.PlayerInventory.Items[slot];
            if (held == null || held.item == null || held.item.ID() < 0 || held.item.ID() > ushort.MaxValue)
            {
                return false;
            }
            UseItem inHand = player.UseItem;
            if (inHand != null && (inHand.Using || (inHand is Weapon && !(bool)CanAttack.GetValue(inHand))))
            {
                return false;
            }
            if (inHand is FishingRod && (!FishingFlow.BindingsAvailable || FishingFlow.IsActive((FishingRod)inHand)))
            {
                return false;
            }
            // With a non-zero held ID, the player must report that slot and ID as current. With ID
            // 0, nothing may be in hand.
            return held.item.ID() != 0
                ? player.ItemIndex == slot && player.Item == held.item.ID()
                : inHand == null;
        }

        public int CandidateCount { get { return _candidates.Count; } }

        /// <summary>
        /// False once the player, inventory, scene or hotbar slot differs from construction, during
        /// a scene transition, or when the slot's item object or its ID has changed.
        /// </summary>
        private bool SameContext
        {
            get
            {
                return _player != null && _player == Player.Instance && _inventory != null
                    && _player.PlayerInventory == _inventory && !GameManager.SceneTransitioning
                    && ScenePortalManager.ActiveSceneIndex == _scene
                    && PlayerInventory.CurrentSlot == _hotbarSlot && _hotbarSlot < _inventory.Items.Count
                    && ReferenceEquals(_inventory.Items[_hotbarSlot].item, _originalItem)
                    && _originalItem.ID() == _originalId;
            }
        }

        /// <summary>
        /// Before borrowing, the original tool must still be in hand. After borrowing, the borrowed
        /// tool must be in hand and its slot must still hold the chosen item.
        /// </summary>
        public bool IsCurrent
        {
            get
            {
                if (!SameContext)
                {
                    return false;
                }
                if (!_borrowed)
                {
                    return _player.UseItem == _originalTool;
                }
                return _tool != null && _player.UseItem == _tool && StillOwned(_chosen);
            }
        }

        public bool CanAct { get { return GameplayGate.CanAct(_player, _actionKey, _action == HotkeyAction.Fishing); } }

        /// <summary>
        /// Compares by object reference as well as ID and amount, so a different item object with
        /// the same ID in that slot fails.
        /// </summary>
        private bool StillOwned(Candidate candidate)
        {
            if (candidate.Slot < 0 || candidate.Slot >= _inventory.Items.Count)
            {
                return false;
            }
            SlotItemData slot = _inventory.Items[candidate.Slot];
            return slot != null && slot.amount > 0
                && ReferenceEquals(slot.item, candidate.Item) && slot.item.ID() == candidate.Id;
        }

        /// <summary>
        /// Reports false immediately for a stale slot, a missing database instance or an invalid
        /// ID. Otherwise the database callback decides.
        /// </summary>
        public void Inspect(int candidate, Action<bool> complete)
        {
            Candidate entry = _candidates[candidate];
            if (!StillOwned(entry) || DatabaseInstance.GetValue(null) == null || !Database.ValidID(entry.Id))
            {
                complete(false);
                return;
            }
            Database.GetData<ItemData>(entry.Id, data =>
            {
                // The data arrives later, so IsCurrent and StillOwned are checked again before the
                // choice is recorded.
                bool ready = data != null && Matches(data.useItem, entry.Id) && IsCurrent && StillOwned(entry);
                if (ready)
                {
                    _chosenData = data;
                    _chosen = entry;
                }
                complete(ready);
            }, () => complete(false));
        }

        /// <summary>
        /// Needs a prior successful Inspect for a candidate with the same ID.
        /// </summary>
        public bool Equip(int candidate)
        {
            if (!IsCurrent || !CanAct || _chosenData == null || _chosen.Id != _candidates[candidate].Id
                || !StillOwned(_chosen))
            {
                return false;
            }
            _tool = _player.UseItem as Weapon;
            // The matching tool is already in hand at that slot, so nothing is swapped and
            // _borrowed stays false.
            if (_tool != null && Matches(_tool, _chosen.Id) && _player.ItemIndex == _chosen.Slot)
            {
                return true;
            }

            _player.SetUseItem((ushort)_chosen.Id, _chosen.Slot, true);
            _tool = _player.UseItem as Weapon;
            // Counts as borrowed only if the player now reports the chosen slot and ID.
            _borrowed = _player.ItemIndex == _chosen.Slot && _player.Item == _chosen.Id;
            return _borrowed && _tool != null && Matches(_tool, _chosen.Id);
        }

        /// <summary>
        /// The Scythe case accepts a Weapon only for IDs 3000 and 30007. The Attack case rejects
        /// those same two IDs, so no item satisfies both actions.
        /// </summary>
        private bool Matches(UseItem tool, int id)
        {
            switch (_action)
            {
                case HotkeyAction.Mine: return tool is Pickaxe;
                case HotkeyAction.Axe: return tool is Axe;
                case HotkeyAction.Hoe: return tool is Hoe;
                case HotkeyAction.WateringCan: return tool is WateringCan;
                case HotkeyAction.Scythe: return tool is Weapon && (id == 3000 || id == 30007);
                case HotkeyAction.Attack: return (tool is Sword || tool is CrossBow) && id != 3000 && id != 30007;
                case HotkeyAction.Fishing: return tool is FishingRod && FishingFlow.BindingsAvailable;
                default: return false;
            }
        }

        public bool UseOnce()
        {
            if (!IsCurrent || !CanAct || _tool == null || !_player.CanUseUseItem || _tool.Using
                || !(bool)CanAttack.GetValue(_tool) || !StillOwned(_chosen))
            {
                return false;
            }
            if (_action == HotkeyAction.Fishing)
            {
                // Fishing hands control to FishingFlow, passing MinimumDelay as a callback.
                // Finished and UpdateInput then defer to it.
                _fishing = new FishingFlow((FishingRod)_tool, (int)_actionKey, MinimumDelay);
                return _fishing.Start();
            }
            // Runs before Use1 so that invalid native timing throws before the tool fires.
            MinimumDelay();
            _tool.Use1();
            // Example: ActionDelay 0.5, AttackLockout 0.3 and attack speed 2 give max(0.25, 0.15)
            // + 0.05 = 0.3 s after now.
            _hitAfter = Time.time + MinimumDelay();
            // Success means the native call took effect: the tool is in use or its attack is
            // locked.
            return _tool.Using || !(bool)CanAttack.GetValue(_tool);
        }

        /// <summary>
        /// Throws when the attack speed is zero, negative, NaN or infinite, or when a derived time
        /// is not finite.
        /// </summary>
        private float MinimumDelay()
        {
            float attackSpeed = _tool.AttackSpeed();
            if (attackSpeed <= 0f || float.IsNaN(attackSpeed) || float.IsInfinity(attackSpeed))
            {
                throw new InvalidOperationException("Invalid native tool speed.");
            }
            // Weapons that are not a Tool have no ActionDelay, so only the lockout counts for
            // them.
            float attemptInterval = _tool is Tool ? (float)ActionDelay.GetValue(_tool, null) / attackSpeed : 0f;
            float animationLockout = (float)AttackLockout.GetValue(_tool, null) / attackSpeed;
            if (float.IsNaN(attemptInterval) || float.IsInfinity(attemptInterval)
                || float.IsNaN(animationLockout) || float.IsInfinity(animationLockout))
            {
                throw new InvalidOperationException("Invalid native tool timing.");
            }
            // Takes the longer of the two intervals, floored at zero, plus a 0.05 s margin.
            return Math.Max(0f, Math.Max(attemptInterval, animationLockout)) + 0.05f;
        }

        public void UpdateInput()
        {
            if (_fishing == null)
            {
                return;
            }
            if (ShortcutEnabled != null && !ShortcutEnabled())
            {
                _fishing.RequestStop();
            }
            // Passes whether the player may control, so the flow can react each frame.
            _fishing.Tick(GameplayGate.CanControl(_player, _action == HotkeyAction.Fishing));
        }

        public bool Finished
        {
            get
            {
                return _fishing != null
                    ? _fishing.Finished
                    : _tool == null || (!_tool.Using && (bool)CanAttack.GetValue(_tool) && Time.time >= _hitAfter);
            }
        }

        public void Restore()
        {
            // Cancels fishing only while the session is still valid and the rod is still in hand.
            if (_fishing != null && SameContext && _tool != null && _player.UseItem == _tool)
            {
                _fishing.Cancel();
            }
            if (!_borrowed)
            {
                return;
            }
            // Cleared before the checks, so a second Restore does nothing.
            _borrowed = false;
            // If the context changed or the player already switched items, the hand is left as it
            // is.
            if (!SameContext || _tool == null || _player.UseItem != _tool)
            {
                return;
            }
            _player.SetUseItem((ushort)_originalId, _hotbarSlot, true);
            // For an originally empty hand, Item, ItemIndex and ItemData are also set directly to
            // 0, the hotbar slot and null, and any onSetUseItem listeners receive 0.
            if (_originalId == 0)
            {
                PlayerItem.SetValue(_player, 0, null);
                PlayerIndex.SetValue(_player, _hotbarSlot, null);
                PlayerData.SetValue(_player, null, null);
                if (_player.onSetUseItem != null)
                {
                    _player.onSetUseItem(0);
                }
            }
        }

        /// <summary>
        /// Item is kept as a reference so StillOwned can detect a replaced object even when the ID
        /// matches.
        /// </summary>
        private struct Candidate
        {
            internal int Slot;
            internal int Id;
            internal Item Item;
        }
    }
}
