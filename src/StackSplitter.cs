/*
 * Uses Harmony patches on the game's ItemIcon click, late-update, add and deselect methods so that
 * an Alt-only right-click on a stackable slot moves part of that stack to the cursor, sized by the
 * split settings. The static patch methods find the one live instance through _current, which the
 * constructor sets only after every patch succeeds and Dispose clears before unpatching.
 * BeforeClick makes the first split and records the slot and UI context. While the right button
 * stays held, BeforeLateUpdate drives Repeat, which keeps merging on a shrinking timer until Tick
 * or a context check stops it. BeforeAdd blocks the game's own add-to-cursor during a held gesture
 * but lets this class's merges through.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using Mirror;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using Wish;

namespace MelveLin
{
    /// Alt+right-click divides the item under the cursor with the native inventory while preserving the
    /// held stack. The disposable instance owns its patch session and clears every cross-frame reference
    /// when it is disabled or loses inventory authority.
    internal sealed class StackSplitter : IDisposable
    {
        /// <summary>
        /// Harmony ID for this patch session; UnpatchSelf in the constructor and Dispose removes
        /// only patches registered under it.
        /// </summary>
        const string Owner = "local.example.sunhaven.melvelin.stacks";
        /// <summary>
        /// The single attached instance; the static Harmony callbacks reach all instance state
        /// through it, and the constructor refuses to create a second one.
        /// </summary>
        static StackSplitter _current;
        /// <summary>
        /// ItemIcon whose LateUpdate is running on this thread; BeforeLateUpdate saves the previous
        /// value in __state and AfterLateUpdate restores it, so nested updates put back the outer
        /// icon.
        /// </summary>
        [ThreadStatic] static ItemIcon _lateUpdating;
        /// <summary>
        /// Built once when the type initializes, so a missing or mistyped externalUI field makes
        /// the first use of StackSplitter throw.
        /// </summary>
        static readonly Func<UIHandler, GameObject> ExternalPanel = BindExternalPanel();

        readonly SettingsState _settings;
        readonly Func<bool> _blocked;
        readonly Action<Exception> _report;
        readonly Harmony _harmony = new Harmony(Owner);

        /// <summary>
        /// _gestureCursor is the cursor stack claimed by the current right-button press;
        /// _repeatSource is the slot icon that repeated merges draw from.
        /// </summary>
        ItemIcon _gestureCursor, _repeatSource;
        Slot _repeatSlot;
        /// <summary>
        /// Snapshots taken at the first split; SameRepeatContext compares them with the live values
        /// to decide whether repeating may continue.
        /// </summary>
        Inventory _repeatInventory, _repeatPrimary, _repeatExternal;
        Player _repeatPlayer;
        UIHandler _repeatUi;
        GameObject _repeatPanel;
        /// <summary>
        /// _gestureFrame is the frame of the last claim; Tick uses it to ignore that frame's own
        /// mouse-down, and Repeat skips merging on it.
        /// </summary>
        int _repeatIndex, _gestureFrame;
        /// <summary>
        /// _faulted is only ever set to true, by Fail, so after one error the splitter leaves
        /// clicks to the game for this instance's lifetime.
        /// </summary>
        bool _suspended, _faulted, _performingRepeat;

        /// <summary>
        /// Emits a getter for UIHandler's non-public externalUI field; the final true argument
        /// skips visibility checks so ldfld may read it.
        /// </summary>
        static Func<UIHandler, GameObject> BindExternalPanel()
        {
            FieldInfo field = AccessTools.Field(typeof(UIHandler), "externalUI");
            if (field == null || field.FieldType != typeof(GameObject))
                throw new MissingFieldException("UIHandler.externalUI");
            DynamicMethod method = new DynamicMethod("MelveLin_ActiveInventoryUI",
                typeof(GameObject), new[] { typeof(UIHandler) }, typeof(StackSplitter), true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, field);
            il.Emit(OpCodes.Ret);
            return (Func<UIHandler, GameObject>)method.CreateDelegate(typeof(Func<UIHandler,GameObject>));
        }

        /// <summary>
        /// Every patch is applied inside the try, so a failure unpatches whatever was already
        /// applied and rethrows before _current is published.
        /// </summary>
        internal StackSplitter(SettingsState settings, Func<bool> blocked, Action<Exception> report)
        {
            if (_current != null) throw new InvalidOperationException("Stack Splitter is already attached.");
            _settings = settings; _blocked = blocked; _report = report;
            try
            {
                MethodInfo click = AccessTools.Method(typeof(ItemIcon), "ClickIcon", new[] { typeof(UIMoveType) });
                MethodInfo late = AccessTools.Method(typeof(ItemIcon), "LateUpdate", Type.EmptyTypes);
                MethodInfo add = AccessTools.Method(typeof(ItemIcon), "AddToIcon", new[] { typeof(int), typeof(ItemIcon) });
                MethodInfo deselect = AccessTools.Method(typeof(ItemIcon), "Deselect", Type.EmptyTypes);
                if (click == null || late == null || add == null || deselect == null)
                    throw new MissingMethodException("Native inventory split hooks are unavailable.");
                _harmony.Patch(click, prefix: new HarmonyMethod(typeof(StackSplitter), nameof(BeforeClick)));
                _harmony.Patch(late, prefix: new HarmonyMethod(typeof(StackSplitter), nameof(BeforeLateUpdate)),
                    postfix: new HarmonyMethod(typeof(StackSplitter), nameof(AfterLateUpdate)));
                _harmony.Patch(add, prefix: new HarmonyMethod(typeof(StackSplitter), nameof(BeforeAdd)));
                _harmony.Patch(deselect, postfix: new HarmonyMethod(typeof(StackSplitter), nameof(AfterDeselect)));
                _current = this;
            }
            catch { _harmony.UnpatchSelf(); throw; }
        }

        /// <summary>
        /// Clamps percent to 1..99 and the result to 1..count-1, so a split never takes the whole
        /// stack; the long multiply avoids overflow. Example: count 10, percent 33 gives 330/100 =
        /// 3; count 3, percent 10 gives 0, raised to 1; a count below 2 returns 0.
        /// </summary>
        internal static int SplitAmount(int count, int percent)
        {
            if (count < 2) return 0;
            percent = Math.Max(1, Math.Min(99, percent));
            return Math.Max(1, Math.Min(count - 1, (int)((long)count * percent / 100)));
        }

        /// <summary>
        /// Fixed mode can return the whole stack (count 5, SplitCount 10 gives 5), which
        /// BeforeClick turns into a full pickup; a SplitCount of 0 or less yields a take of 0 or
        /// less, which means nothing is taken.
        /// </summary>
        internal static int RequestedAmount(int count, SettingsState settings)
        {
            return settings.SplitMode == StackSplitMode.FixedAmount
                ? Math.Min(Math.Max(0, count), settings.SplitCount)
                : SplitAmount(count, settings.SplitPercent);
        }

        /// <summary>
        /// Leaves _gestureCursor in place, so the held gesture still swallows clicks after
        /// repeating stops.
        /// </summary>
        void StopRepeat()
        {
            _repeatSource = null; _repeatSlot = null; _repeatInventory = _repeatPrimary = _repeatExternal = null;
            _repeatPlayer = null; _repeatUi = null; _repeatPanel = null;
        }

        static GameObject ActivePanel(UIHandler ui)
        {
            return ui == null ? null : ExternalPanel(ui);
        }

        /// <summary>
        /// Repeating may continue only while the player, UI handler, external panel and the static
        /// primary and external inventories match the first split, and a recorded panel is still
        /// active.
        /// </summary>
        bool SameRepeatContext()
        {
            GameObject panel = ActivePanel(_repeatUi);
            return Player.Instance == _repeatPlayer && UIHandler.Instance == _repeatUi && panel == _repeatPanel
                && (_repeatPanel == null || _repeatPanel.activeInHierarchy)
                && ItemIcon.PrimaryInventory == _repeatPrimary && ItemIcon.ExternalInventory == _repeatExternal;
        }

        internal void ClearGesture() { _gestureCursor = null; StopRepeat(); }
        /// <summary>
        /// Claiming always ends any repeat and stamps the frame, so a new gesture never inherits an
        /// old source.
        /// </summary>
        void ClaimGesture(ItemIcon cursor)
        {
            StopRepeat();
            _gestureCursor = cursor;
            _gestureFrame = Time.frameCount;
        }
        /// <summary>
        /// True when either Alt key is held and no Ctrl or Shift key is.
        /// </summary>
        static bool AltOnly => (UnityEngine.Input.GetKey(KeyCode.LeftAlt) || UnityEngine.Input.GetKey(KeyCode.RightAlt))
            && !UnityEngine.Input.GetKey(KeyCode.LeftControl) && !UnityEngine.Input.GetKey(KeyCode.RightControl)
            && !UnityEngine.Input.GetKey(KeyCode.LeftShift) && !UnityEngine.Input.GetKey(KeyCode.RightShift);
        internal void Suspend() { _suspended = true; ClearGesture(); }
        /// <summary>
        /// Resume does not restore the gesture that Suspend cleared; a fresh right press is needed.
        /// </summary>
        internal void Resume()
        {
            _suspended = false;
        }

        /// <summary>
        /// The gesture ends on right-button release, when the cursor stack changes, or on a new
        /// right press after the claim frame; repeating then stops on any disqualifying condition,
        /// including a held left button.
        /// </summary>
        internal void Tick()
        {
            if (!UnityEngine.Input.GetMouseButton(1) || Inventory.CurrentItemIcon != _gestureCursor
                || UnityEngine.Input.GetMouseButtonDown(1) && Time.frameCount != _gestureFrame) ClearGesture();
            if (_repeatSource != null && (_suspended || _faulted || !_settings.SplitterEnabled || _blocked() || !AltOnly
                || UnityEngine.Input.GetMouseButton(0) || !CanUseInventory() || !SameRepeatContext())) StopRepeat();
        }

        /// <summary>
        /// Reading this property runs Tick first, so the answer reflects the current input.
        /// </summary>
        bool GestureActive { get { Tick(); return _gestureCursor != null; } }

        /// <summary>
        /// Prefix for ClickIcon; returning false skips the game's click. The triple-underscore
        /// parameters are the icon's private repeat timer and multiplier, set here to arm
        /// repeating.
        /// </summary>
        static bool BeforeClick(ItemIcon __instance, UIMoveType __0, ref float ___addItemTimer, ref float ___addMultiplier)
        {
            StackSplitter s = _current;
            if (s == null || s._suspended || __0 != UIMoveType.MoveItem) return true;
            // Any MoveItem click during an active gesture is swallowed so the game cannot drop or
            // swap the held stack.
            if (s.GestureActive) return false;
            if (s._faulted || !s._settings.SplitterEnabled || s._blocked() || !UnityEngine.Input.GetMouseButtonDown(1)
                || !UnityEngine.Input.GetMouseButton(1) || !AltOnly) return true;
            ItemIcon source = __instance;
            if (!CanUseInventory() || !ValidSource(source)) return true;
            int take = RequestedAmount(source.amount, s._settings);
            ItemIcon cursor = Inventory.CurrentItemIcon;
            // With a stack already on the cursor, the gesture is claimed before the compatibility
            // check, so even a refused merge swallows the click. FitCursor caps the take by free
            // room: stackSize 99, cursor 95, take 10 gives 4.
            if (cursor != null)
            {
                s.ClaimGesture(cursor);
                if (!CompatibleCursor(source, cursor)) { return false; }
                take = FitCursor(take, cursor);
                if (take <= 0) { return false; }
            }
            else if (take <= 0) return true;
            else if (take < source.amount)
            {
                Prefabs p = SingletonBehaviour<Prefabs>.Instance;
                if (p == null || p.ItemIcon == null) return true;
            }
            try
            {
                // Context is captured before the stack changes, because a whole-stack pickup moves
                // the source icon onto the cursor.
                Slot sourceSlot = source.slot; int index = source.slotIndex; Inventory inventory = sourceSlot.inventory;
                Player player = Player.Instance; UIHandler ui = UIHandler.Instance; GameObject panel = ActivePanel(ui);
                Inventory primary = ItemIcon.PrimaryInventory, external = ItemIcon.ExternalInventory;
                // The icon's own pointer-down handler is invoked after the change with the
                // original slot and index.
                UnityAction<Slot, int> native = source.onPointerDown;
                if (cursor != null)
                {
                    Merge(source, cursor, take);
                    native?.Invoke(sourceSlot, index);
                }
                else
                {
                    // The whole stack moves the icon itself; a partial take picks up a copy
                    // holding take items, which then becomes the claimed cursor.
                    if (take == source.amount) source.PickupIcon(true, true);
                    else source.PickupCopyOfIcon(take);
                    s.ClaimGesture(Inventory.CurrentItemIcon);
                    native?.Invoke(sourceSlot, index);
                }
                // Repeating is armed only if the source stays in its slot with items and is not
                // itself the cursor; the 0.5 timer delays the first repeat and the multiplier
                // starts at full speed.
                if (source != null && source != s._gestureCursor && source.slot == sourceSlot && source.amount > 0)
                {
                    s._repeatSource = source; s._repeatSlot = sourceSlot; s._repeatIndex = index;
                    s._repeatInventory = inventory; s._repeatPlayer = player; s._repeatUi = ui;
                    s._repeatPanel = panel; s._repeatPrimary = primary; s._repeatExternal = external;
                    ___addItemTimer = 0.5f; ___addMultiplier = 1f;
                }
            }
            catch (Exception e) { s.Fail(e); }
            // Whether the split succeeded or failed, the game's click is skipped.
            return false;
        }

        /// <summary>
        /// Requires a focused window, open inventory, a locally owned living and awake player, and
        /// no scene change, text input, controller cursor, cutscene or end-of-day screen.
        /// </summary>
        static bool CanUseInventory()
        {
            Player player = Player.Instance; UIHandler ui = UIHandler.Instance;
            return Application.isFocused && UIHandler.InventoryOpen && !GameManager.SceneTransitioning
                && !GameplayGate.TextInput && !MouseVisualManager.UsingController && player != null
                && player.IsOwner && !player.IsMainMenuPlayer && !player.Dying && !player.Sleeping
                && !Cutscene.Active && !Cutscene.WithinMultipartCutscene && ui != null && !ui.IsEndofDayScreenOpen
                && ui.itemIconsPanel != null;
        }

        /// <summary>
        /// Accepts an icon only if it is idle, stackable, in an active slot, and exactly matches
        /// its inventory record in item, amount and slot.
        /// </summary>
        static bool ValidSource(ItemIcon icon)
        {
            Player player = Player.Instance;
            if (player == null || icon == null || !icon.isActiveAndEnabled || icon.Locked || icon.Dragging
                || icon.droppedItemThisFrame || icon.item == null || icon.itemData == null || icon.itemData.stackSize < 2
                || icon.amount < 1 || icon.slot == null || !icon.slot.isActiveAndEnabled
                || !icon.slot.gameObject.activeInHierarchy || player.PlayerInventory == null
                || icon.slotIndex < 0 || icon.slot.slotNumber != icon.slotIndex) return false;
            Inventory inventory = icon.slot.inventory;
            if (inventory == null || inventory.Items == null || icon.slotIndex >= inventory.Items.Count) return false;
            bool playerSlot = inventory is PlayerInventory || inventory == player.PlayerInventory
                || inventory == ItemIcon.PrimaryInventory;
            // Player-side inventories accept indices below 50; other inventories accept indices
            // below their maxSlots.
            if (playerSlot ? icon.slotIndex >= 50 : icon.slotIndex >= inventory.maxSlots) return false;
            // Icons outside the player's own inventory must sit under the currently active
            // external panel.
            if (inventory != player.PlayerInventory)
            {
                GameObject panel = ActivePanel(UIHandler.Instance);
                if (panel == null || !panel.activeInHierarchy || !icon.slot.transform.IsChildOf(panel.transform)) return false;
            }
            SlotItemData slotData = inventory.Items[icon.slotIndex];
            return slotData != null && slotData.item != null && slotData.item.EquivalentItem(icon.item)
                && slotData.amount == icon.amount && slotData.slot == icon.slot;
        }

        /// <summary>
        /// The cursor must be a dragged, unslotted icon (slotIndex -1) holding an item equivalent
        /// to the source in both directions.
        /// </summary>
        static bool CompatibleCursor(ItemIcon source, ItemIcon cursor)
        {
            return cursor != null && cursor != source && cursor.isActiveAndEnabled && !cursor.Locked && cursor.Dragging
                && cursor.slot == null && cursor.slotIndex == -1 && cursor.item != null && cursor.itemData != null
                && cursor.amount > 0 && cursor.item.EquivalentItem(source.item) && source.item.EquivalentItem(cursor.item);
        }

        /// <summary>
        /// Free room on the cursor stack, floored at 0; the long arithmetic keeps an oversized
        /// cursor amount from overflowing.
        /// </summary>
        static int FitCursor(int take, ItemIcon cursor)
        {
            return (int)Math.Min(take, Math.Max(0L, (long)cursor.itemData.stackSize - cursor.amount));
        }

        /// <summary>
        /// Reads the item ID before AddToIcon changes the source. The droppedItemThisFrame flag
        /// makes ValidSource reject the source until that flag is cleared.
        /// </summary>
        static void Merge(ItemIcon source, ItemIcon cursor, int take)
        {
            Inventory inventory = source.slot.inventory;
            int item = source.item.ID();
            cursor.AddToIcon(take, source);
            source.droppedItemThisFrame = true; cursor.droppedItemThisFrame = true;
            inventory.NeedToRecalculateAmounts(item); inventory.UpdateInventory();
        }

        /// <summary>
        /// Claims the current cursor so the held press keeps swallowing clicks, then reports the
        /// error.
        /// </summary>
        void Fail(Exception error)
        {
            _faulted = true; ClaimGesture(Inventory.CurrentItemIcon);
            _report(error);
        }

        /// <summary>
        /// Called from the LateUpdate prefix of the repeat source. After each merge the next wait
        /// is 0.075 × multiplier seconds, and the multiplier drops by twice the frame's unscaled
        /// time, floored at 0.05, for example from 1 to about 0.967 at 60 fps.
        /// </summary>
        void Repeat(ItemIcon source, bool hovering, ref float timer, ref float multiplier)
        {
            Tick();
            if (_repeatSource == null || source != _repeatSource) return;
            if (!hovering) { StopRepeat(); return; }
            if (Time.frameCount == _gestureFrame) return;
            try
            {
                // Any change to the slot, index, inventory or cursor since the first split ends
                // repeating.
                if (!ValidSource(source) || source.slot != _repeatSlot || source.slotIndex != _repeatIndex
                    || source.slot.inventory != _repeatInventory || !CompatibleCursor(source, _gestureCursor)) { StopRepeat(); return; }
                int take = FitCursor(RequestedAmount(source.amount, _settings), _gestureCursor);
                if (take <= 0) { StopRepeat(); return; }
                // No merge happens until the timer field has fallen to zero or below.
                if (timer > 0f) return;
                timer = 0.075f * multiplier;
                multiplier = Math.Max(0.05f, Math.Min(1f, multiplier - Time.unscaledDeltaTime * 2f));
                // This flag lets BeforeAdd pass the AddToIcon call that Merge makes.
                _performingRepeat = true;
                try { Merge(source, _gestureCursor, take); }
                finally { _performingRepeat = false; }
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// ____pointerHovering is the icon's private hover field; __state hands the outer
        /// _lateUpdating value to AfterLateUpdate.
        /// </summary>
        static void BeforeLateUpdate(ItemIcon __instance, bool ____pointerHovering, ref float ___addItemTimer,
            ref float ___addMultiplier, out ItemIcon __state)
        {
            __state = _lateUpdating;
            _lateUpdating = __instance;
            if (_current != null && _current._repeatSource == __instance)
                _current.Repeat(__instance, ____pointerHovering, ref ___addItemTimer, ref ___addMultiplier);
        }
        static void AfterLateUpdate(ItemIcon __state) { _lateUpdating = __state; }
        /// <summary>
        /// Deselecting the repeat source ends repeating.
        /// </summary>
        static void AfterDeselect(ItemIcon __instance) { if (_current != null && _current._repeatSource == __instance) _current.StopRepeat(); }
        /// <summary>
        /// Returns false, skipping the game's AddToIcon, only when the running LateUpdate's icon is
        /// adding into the gesture cursor while a gesture is active and no repeat merge is in
        /// progress.
        /// </summary>
        static bool BeforeAdd(ItemIcon __instance, ItemIcon __1)
            => _current == null || _current._performingRepeat || _lateUpdating == null || __1 != _lateUpdating
                || __instance != _current._gestureCursor || !_current.GestureActive;

        /// <summary>
        /// Does nothing unless this instance is current, so repeated calls are harmless; it clears
        /// _lateUpdating only on the calling thread.
        /// </summary>
        public void Dispose()
        {
            if (!ReferenceEquals(_current, this)) return;
            _current = null; ClearGesture(); _lateUpdating = null;
            _harmony.UnpatchSelf();
        }
    }
}
