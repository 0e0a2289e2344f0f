/*
 * Adds extra stash tabs to native chests through Harmony hooks that reach the one live runtime via
 * _instance. Solo opens just wrap the chest UI in a StashTabsSession. Co-op opens become either a
 * host-leased shared session, with storage detached until the StashOpenBase grant, or a
 * native-stash edit that ships its snapshot inside the chest metadata message. Shared closes
 * capture the tab record, storage bytes and a backpack escrow journal, save the journal, then
 * commit, while LateUpdate drives pings, retries and settlement. Guest crafts from tabs and
 * Automatic Collector overflow reuse the same tab records.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;
using TMPro;
using MemoryPack;
using ZeroFormatter;
using PSS.UI;
using Wish;

namespace MelveLin;

/// <summary>
/// Static hook methods find per-instance state only through _instance, which Initialize sets after
/// every patch is installed and OnDestroy clears. Until then every hook falls through to the native
/// behavior.
/// </summary>
internal sealed class StashTabsRuntime : MonoBehaviour
{
    /// <summary>
    /// State for one collector update, created by BeforeCollectorUpdate and handed to the deposit
    /// hooks through the thread-static _collectorUpdate. AfterCollectorUpdate receives it as
    /// __state.
    /// </summary>
    sealed class CollectorUpdate
    {
        internal StashTabsRuntime Runtime;
        internal GameSave Save;
        internal WorldData World;
        internal AutomationAnchor Target;
        /// <summary>
        /// Key is the world progress key of the collector's tab record. Record is its text when the
        /// update began. AfterCollectorUpdate writes overflow only if the saved text still equals
        /// Record, so a concurrent edit wins over the overflow.
        /// </summary>
        internal string Key, Record;
        /// <summary>
        /// Bound to the collector's ChestData on the first counted deposit. Later deposits into any
        /// other ChestData object are ignored for the rest of the update.
        /// </summary>
        internal ChestData Native;
        internal StashCollectorOverflow Overflow;
        /// <summary>
        /// Base slot count from CountBaseSlots. A value of zero makes every deposit in this update
        /// skip overflow handling.
        /// </summary>
        internal int BaseSlots;
        /// <summary>
        /// True between a deposit's prefix and finalizer. A nested AddItem reached during that
        /// deposit sees it and is not counted a second time.
        /// </summary>
        internal bool Adding;
    }

    /// <summary>
    /// Prefix-to-finalizer state for one AddItem call. Stock is the collector's stock of that item
    /// before the call, which Remaining compares with the stock afterwards to find what did not
    /// fit.
    /// </summary>
    struct CollectorDeposit
    {
        internal CollectorUpdate Update;
        internal long Stock;
    }

    /// <summary>
    /// One co-op open of a leased chest. A null Snapshot means the host grant has not arrived yet.
    /// Started is set by the Opened postfix, SentOpen once the open request is sent. Next is first
    /// the 8 second grant deadline and, after the grant, the time of the next 3 second ping.
    /// </summary>
    sealed class SharedAccess
    {
        internal Chest Chest;
        internal AutomationAnchor Target;
        internal CharacterData Character;
        internal string Token, World, Record;
        /// <summary>
        /// OpenSnapshot is the storage captured before the native open and offered to the host.
        /// Snapshot is the base the host granted, and later closes and restores compare against it.
        /// </summary>
        internal byte[] OpenSnapshot, Snapshot;
        internal Dictionary<short, InventoryItemData> Backpack;
        /// <summary>
        /// CloseWhenGranted is set when the player closes with edits before the grant arrives.
        /// SharedMessage then runs CloseShared as soon as the grant lands.
        /// </summary>
        internal bool Started, SentOpen, CloseWhenGranted;
        internal int Slots, OpenFrame;
        /// <summary>
        /// Scheduled comes from the grant packet's flag. CloseShared uses it to decide between the
        /// host's in-place native close and a commit packet, and whether the backpack is written
        /// before the commit.
        /// </summary>
        internal bool Scheduled;
        internal float Next;
        /// <summary>
        /// Throttles repeated close-failure notices for this one request, through ShouldShow in
        /// ReportSharedCloseFailure.
        /// </summary>
        internal readonly StashRecoveryNotice CloseNotice = new StashRecoveryNotice();
    }

    /// <summary>
    /// An open deferred because the chest was busy or this client's own previous close was still
    /// settling. TickQueuedOpen retries it until Expires, 8 seconds after the click.
    /// </summary>
    sealed class QueuedOpen
    {
        internal Chest Chest;
        internal AutomationAnchor Target;
        internal CharacterData Character;
        internal string World;
        internal float Expires;
    }

    /// <summary>
    /// A shared close on its way to the host. SameBase records whether the closing storage equals
    /// the granted base. Submitted is set once the commit is handed to SendSharedClose.
    /// LiveReserved marks that the visible backpack already shows the journal's view. StartFrame
    /// lets TickCoop wait one frame before submitting.
    /// </summary>
    sealed class SharedClose
    {
        internal AutomationPacket Commit;
        internal StashCoopEscrow Journal;
        internal bool SameBase, Submitted, LiveReserved, WriteNow;
        internal int StartFrame;
    }

    /// <summary>
    /// A guest craft waiting for the host's grant. Once Submitted is set, the 8 second timeout in
    /// TickCoop no longer drops it, and only the escrow outcome completes it.
    /// </summary>
    sealed class GuestCraft
    {
        internal CraftingTable Station;
        internal Recipe Recipe;
        internal ItemData Output;
        internal CharacterData Character;
        internal AutomationAnchor Target;
        internal string World, Token;
        internal int Amount;
        internal float Expires;
        internal bool Submitted;
    }

    /// <summary>
    /// One chest's decoded base storage and tab record while a guest craft is planned. The two
    /// flags tell SubmitGuestCraft which encoded part must be sent to the host.
    /// </summary>
    sealed class GuestCraftChest
    {
        internal StashGuestCraftStock Stock;
        internal ChestData Base;
        internal StashTabsData Tabs;
        internal bool BaseChanged, TabsChanged;
    }

    /// <summary>
    /// One ingredient source. Tab stays -1 for the backpack and for base storage. Remaining starts
    /// as the same dictionary as Before, and SubmitGuestCraft treats a different reference as a
    /// debit.
    /// </summary>
    sealed class CraftIngredients
    {
        internal GuestCraftChest Chest;
        internal int Tab = -1, Capacity;
        internal Dictionary<short, InventoryItemData> Before, Remaining;
    }

    /// <summary>
    /// A native-stash edit session. Ready is set when the host reservation exists. CloseRequested
    /// is set by a close before that. Prepared is set after the tab record is captured. CloseSent
    /// is set once the final snapshot has left. OpeningMeta keeps the bytes needed to restore on
    /// discard.
    /// </summary>
    sealed class NativeChestEdit
    {
        internal Chest Chest;
        internal AutomationAnchor Target;
        internal CharacterData Character;
        internal string Token, World, ChangedTabs;
        internal byte[] OpeningMeta;
        internal int Slots;
        internal float Expires;
        internal bool Ready, CloseRequested, Prepared, CloseSent;
    }

    /// <summary>
    /// Font scale that SetExpandedIconStyle applies to stack amounts in the expanded grid.
    /// </summary>
    const float ExpandedAmountScale = 1.25f;

    /// <summary>
    /// Reflection handles into native members. Initialize refuses to run without RegisterInventory
    /// and ChestUi. A missing LockBackpackIcons falls back to reloading the backpack from the save,
    /// a missing CraftSpeed refuses guest tab crafts, and missing icon fields just skip restyling.
    /// </summary>
    static readonly MethodInfo RegisterInventory =
        AccessTools.DeclaredMethod(typeof(Chest), "AddInventoryToChestManager", Type.EmptyTypes);
    static readonly MethodInfo LockBackpackIcons =
        AccessTools.DeclaredMethod(typeof(PlayerInventory), "LockIcons", new[] { typeof(bool) });
    static readonly MethodInfo CraftSpeed =
        AccessTools.PropertyGetter(typeof(CraftingTable), "CraftSpeedMultiplier");
    static readonly FieldInfo ChestUi = AccessTools.Field(typeof(Chest), "ui");
    static readonly FieldInfo StackAmount =
        AccessTools.Field(typeof(ItemIcon), "_amountTMP");
    static readonly FieldInfo ItemArt =
        AccessTools.Field(typeof(ItemIcon), "_image");

    /// <summary>
    /// Marks the collector update in progress on the current thread. Deposit hooks read it, and
    /// BeforeCollectorUpdate refuses to start a second update while one is set.
    /// </summary>
    [ThreadStatic]
    static CollectorUpdate _collectorUpdate;

    AutomationRuntime _automation;
    /// <summary>
    /// The single pending or active shared open. RequestSharedOpen refuses a new one while it is
    /// set.
    /// </summary>
    SharedAccess _shared;
    /// <summary>
    /// A request whose close or cancel the host has not finished. SettlingHere and OwnLeaseHeld use
    /// it to queue reopens instead of reporting a busy chest.
    /// </summary>
    SharedAccess _settlingShared;
    QueuedOpen _queuedOpen;
    /// <summary>
    /// A close waiting one frame, or waiting for the save writer, before SubmitSharedClose runs it.
    /// </summary>
    SharedClose _savingClose;
    /// <summary>
    /// A close whose backpack write is running in StashSaveWriter. Opens, guest crafts and further
    /// submissions wait until FinishSharedBackpackWrite clears it.
    /// </summary>
    SharedClose _writingClose;
    /// <summary>
    /// These three fields steer BeforeChestMeta. The first allows SaveMeta during
    /// CaptureNativeClose. The other two substitute the close snapshot during RunNativeSharedClose.
    /// </summary>
    Chest _capturingSharedMeta;
    Chest _nativeClosingShared;
    byte[] _nativeClosingSnapshot;
    /// <summary>
    /// Set while this class itself closes or cancels a shared chest, so the CloseUi, CloseChest and
    /// BeforeReceiveChestMeta hooks pass through instead of re-entering the shared close.
    /// </summary>
    bool _closingShared;
    /// <summary>
    /// Set when the character's saved escrow could not be decoded. It blocks shared opens and tab
    /// crafts for that character.
    /// </summary>
    bool _badEscrow;
    bool _escrowPersisted;
    /// <summary>
    /// A settled escrow still has to reach the character file. AfterCharacterWrite clears it after
    /// a real write for _escrowCharacter.
    /// </summary>
    bool _settlementNeedsSave;
    CharacterData _escrowCharacter;
    /// <summary>
    /// The outstanding backpack journal, the commit to resend while no outcome is known, and the
    /// host's outcome. A null _committed means the outcome is still unknown.
    /// </summary>
    StashCoopEscrow _escrow;
    AutomationPacket? _pendingCommit;
    bool? _committed;
    float _nextRecovery;
    GuestCraft _guestCraft;
    /// <summary>
    /// While true, CraftingInventories passes a different flag to AddPages for guests.
    /// BeforeGuestCraft sets it around the ordinary ingredient check and, for ordinary recipes,
    /// through the vanilla craft.
    /// </summary>
    bool _regularCraftIngredients;
    NativeChestEdit _nativeEdit;
    /// <summary>
    /// Set while a native edit is being cancelled, so CloseUi, CloseChest and PrepareNativeClose
    /// let the native close run untouched.
    /// </summary>
    bool _discardingNative;
    static StashTabsRuntime _instance;
    Harmony _hooks;
    StashTabsSession _session;
    SettingsState _settings;
    StashCrafting _crafting;
    Action<Exception> _report;
    bool _reportedOpenFailure;

    // Items an Automatic Collector cannot fit into its native storage are
    // kept in the extra-tab record attached to that decoration.
    void InstallCollectorOverflow()
    {
        // A failure here is reported but does not abort Initialize. The chest hooks keep working
        // without collector overflow.
        try
        {
            var ownerType = typeof(DecorationUpdater);
            var deposit = AccessTools.DeclaredMethod(
                ownerType, "AddItem", new[] { typeof(Item), typeof(ItemSellInfo), typeof(int) });
            var update = AccessTools.DeclaredMethod(
                ownerType,
                "RunUpdateFunction",
                new[] { typeof(DecorationUpdateType), typeof(DecorationType), typeof(DecorationPositionData).MakeByRefType() });
            // The field check matters because BeforeCollectorDeposit takes ___autoCollectorData by
            // injection, and patching would fail without it.
            if (deposit == null || update == null ||
                AccessTools.Field(ownerType, "autoCollectorData") == null)
                throw new MissingMemberException("Native Automatic Collector overflow hooks.");
            var ownerPatch = typeof(StashTabsRuntime);
            // Finalizers are used rather than postfixes, so Adding and _collectorUpdate are
            // cleared even when the native method throws.
            _hooks.Patch(deposit, prefix: new HarmonyMethod(ownerPatch,
                nameof(BeforeCollectorDeposit)), finalizer: new HarmonyMethod(ownerPatch,
                nameof(AfterCollectorDeposit)));
            _hooks.Patch(update, prefix: new HarmonyMethod(ownerPatch,
                nameof(BeforeCollectorUpdate)), finalizer: new HarmonyMethod(ownerPatch,
                nameof(AfterCollectorUpdate)));
        }
        catch (Exception error) { _report(error); }
    }

    static void BeforeCollectorUpdate(
        DecorationUpdateType __0, DecorationType __1, ref DecorationPositionData __2,
        out CollectorUpdate __state)
    {
        // Only an AutoCollector decoration update whose saved id is 10598 is tracked. Nested
        // updates on the same thread are skipped while one is already in progress.
        __state = null;
        if (__0 != DecorationUpdateType.Decoration ||
            __1 != DecorationType.AutoCollector || __2 == null || __2.id != 10598 ||
            _collectorUpdate != null) return;
        var runtime = _instance;
        // In multiplayer only the host with native stash mode enabled collects overflow. Guests
        // leave their collectors untouched.
        if (runtime == null || !runtime._settings.ChestTabsEnabled ||
            GameManager.Multiplayer &&
            (!GameManager.Host || runtime._automation == null ||
             !runtime._automation.NativeStashEnabled)) return;
        try
        {
            var save = SingletonBehaviour<GameSave>.Instance;
            if (save == null || save.CurrentWorld == null) return;
            var target = new AutomationAnchor
            {
                Scene = DecorationUpdater.OvernightSceneIndex,
                X = __2.x, Y = __2.y, Z = __2.z, Item = __2.id
            };
            // Requires the argument to be the exact saved record object for this anchor, and the
            // collector not to be open locally or locked by the automation runtime.
            if (!ReferenceEquals(AutomationNative.Saved(target), __2) ||
                runtime.CollectorBeingEdited(target)) return;
            var key = StashTabsData.Key(target);
            __state = new CollectorUpdate
            {
                Runtime = runtime, Save = save, World = save.CurrentWorld, Target = target,
                Key = key, Record = save.GetProgressStringWorld(key)
            };
            // Publishing the state here lets the deposit prefixes, which run inside this update,
            // find it.
            _collectorUpdate = __state;
        }
        catch (Exception error) { runtime._report(error); }
    }

    bool CollectorBeingEdited(AutomationAnchor target)
    {
        // True when the local tab session is open on this anchor or the automation runtime reports
        // its stash unavailable. Both collector hooks then leave the record alone.
        if (_session != null && _session.Chest != null &&
            AutomationNative.Anchor(_session.Chest).Equals(target)) return true;
        return _automation != null && _automation.StashUnavailable(target);
    }

    static void BeforeCollectorDeposit(
        Item __0, int __2, ChestData ___autoCollectorData, out CollectorDeposit __state)
    {
        // Nested calls (Adding), null items, non-positive amounts and calls made outside an update
        // return default state, so the finalizer sees a null Update and does nothing.
        __state = default(CollectorDeposit);
        var update = _collectorUpdate;
        if (update == null || update.Adding || __0 == null || __2 <= 0 ||
            ___autoCollectorData == null) return;
        try
        {
            // The first counted deposit binds the update to this ChestData and counts its base
            // slots once.
            if (update.Native == null)
            {
                update.Native = ___autoCollectorData;
                update.BaseSlots = StashCollectorOverflow.CountBaseSlots(update.Native);
            }
            if (update.BaseSlots == 0 ||
                !ReferenceEquals(update.Native, ___autoCollectorData)) return;
            __state = new CollectorDeposit
            {
                Update = update,
                Stock = StashCollectorOverflow.Stock(update.Native, __0)
            };
            // Adding stays set until the finalizer runs, which clears it even when AddItem threw.
            update.Adding = true;
        }
        catch (Exception error) { update.Runtime._report(error); }
    }

    static void AfterCollectorDeposit(
        Item __0, ItemSellInfo __1, int __2, CollectorDeposit __state, Exception __exception)
    {
        var update = __state.Update;
        if (update == null) return;
        // Adding is cleared before the exception check, so a failed AddItem does not block later
        // deposits in the same update.
        update.Adding = false;
        if (__exception != null) return;
        try
        {
            // Compares the stock after the native AddItem with the stock taken in the prefix and
            // the requested amount. Zero means everything fit natively.
            int overflow = StashCollectorOverflow.Remaining(
                update.Native, __0, __2, __state.Stock);
            if (overflow == 0) return;
            // Created lazily from the record text read at update start, so all deposits of one
            // update accumulate in one overflow object.
            if (update.Overflow == null)
                update.Overflow = new StashCollectorOverflow(update.Record, update.BaseSlots);
            update.Overflow.Store(update.Native, __0, overflow, __1);
        }
        catch (Exception error) { update.Runtime._report(error); }
    }

    static void AfterCollectorUpdate(
        CollectorUpdate __state, bool __result, Exception __exception)
    {
        if (__state == null) return;
        // Cleared first, so the thread can start a new update even if the write below fails.
        _collectorUpdate = null;
        var update = __state;
        // Writes only when the native update returned true and some overflow was actually stored.
        if (__exception != null || !__result || update.Overflow == null ||
            !update.Overflow.Changed) return;
        try
        {
            // If the world changed, the collector is now being edited, or its record changed since
            // the update began, the stored overflow is discarded rather than overwriting the newer
            // text.
            if (!ReferenceEquals(update.Save.CurrentWorld, update.World) ||
                update.Runtime.CollectorBeingEdited(update.Target) ||
                update.Save.GetProgressStringWorld(update.Key) != update.Record) return;
            var encoded = update.Overflow.Encode();
            update.Save.SetProgressStringWorld(update.Key, encoded, false);
            // After saving locally, the new record and base slot count are published through the
            // automation runtime.
            if (update.Runtime._automation != null)
                update.Runtime._automation.PublishStashRecord(
                    update.Target, encoded, update.BaseSlots);
        }
        catch (Exception error) { update.Runtime._report(error); }
    }

    void BindCoop()
    {
        // Runs every tick from TickCoop, so it follows AutomationRuntime.Instance being replaced
        // or removed. Everything hooked on the old instance is detached first.
        var runtime = AutomationRuntime.Instance;
        if (_automation == runtime) return;
        if (_automation != null)
        {
            _automation.StashMessage -= SharedMessage;
            _automation.StashOpeningBase = null;
            _automation.HasLocalNativeStashEdit = null;
            _automation.StashWriterBusy = null;
            _automation.WriteStashSave = null;
            _automation.WriteCraftCheckpoint = null;
            _automation.EnableStashProtocol(false);
        }
        // Settling and queued state belong to the old runtime's lease, so they are dropped on
        // rebinding.
        _settlingShared = null;
        _queuedOpen = null;
        _automation = runtime;
        if (_automation != null)
        {
            _automation.StashMessage += SharedMessage;
            // The runtime receives the open snapshot only between the Opened postfix and the
            // grant, matching IsOpeningLocally.
            _automation.StashOpeningBase = chest =>
                IsOpeningLocally(chest) ? _shared.OpenSnapshot : null;
            _automation.HasLocalNativeStashEdit = (target, token) =>
                _nativeEdit != null && _nativeEdit.Target.Equals(target) &&
                _nativeEdit.Token == token;
            _automation.StashWriterBusy = () => StashSaveWriter.Busy;
            // Save writes requested by the runtime go through StashSaveWriter, the same writer
            // whose Busy flag the runtime can poll, so they do not overlap local close writes.
            _automation.WriteStashSave = (save, complete) =>
                StashSaveWriter.Write(save, () => save.WriteCharacterToFile(false), complete);
            _automation.WriteCraftCheckpoint = save =>
                StashSaveWriter.WriteImmediate(save, () => save.WriteCharacterToFile(false));
            _automation.EnableStashProtocol(true);
        }
    }

    [HarmonyPriority(Priority.Last)]
    // The native chest edits a throwaway backpack and saves it on close. In
    // co-op, request the host-owned exclusive chest before the stock UI
    // appears. The ordinary solo path remains untouched.
    static bool BeforeOpen(Chest __instance, int __0)
    {
        // Only co-op, interaction type 0 and placed, non-preplaced tab-capable chests are
        // intercepted. Returning false skips the native open entirely.
        var runtime = _instance;
        if (runtime == null || !GameManager.Multiplayer || __0 != 0 ||
            !AutomationNative.SupportsStashTabs(__instance) ||
            !__instance.Placed || __instance.IsPrePlaced) return true;
        return runtime.RequestSharedOpen(__instance);
    }

    bool RequestSharedOpen(Chest chest)
    {
        // The return value decides whether the native open runs. No runtime means the vanilla
        // open.
        if (_automation == null) return true;
        var target = AutomationNative.Anchor(chest);
        bool busy = _automation.StashBusy(target);
        // With the stash protocol off or incompatible slot layouts, the vanilla open runs unless
        // another player holds the chest.
        if (!_automation.StashEnabled ||
            !StashTabsSession.CompatibleSlots(chest.sellingInventory))
        {
            if (busy) Notice("Chest is busy at the moment.");
            return !busy;
        }
        // Only one shared or tab session at a time.
        if (_shared != null || _session != null) return false;
        // Native stash mode opens natively and reserves in the Opened postfix. A pending or
        // unreadable escrow blocks it and explains the recovery instead.
        if (_automation.NativeStashEnabled)
        {
            if (_badEscrow || _escrow != null) { ExplainRecovery(true); return false; }
            if (busy) Notice("Chest is busy at the moment.");
            return !busy;
        }
        // A backpack write still running from a previous close blocks new opens.
        if (_writingClose != null) { Notice("Chest is busy at the moment."); return false; }
        // later is true when this client's own previous close on this character and world is still
        // settling, either awaiting the escrow outcome or still holding its lease. Such opens are
        // queued rather than refused.
        bool later = SettlingHere() &&
            (_escrow != null || OwnLeaseHeld());
        // An escrow from anything other than the current settlement cannot be resolved by waiting
        // here, so the recovery message is shown.
        if (_badEscrow || (_escrow != null && !later))
        { ExplainRecovery(true); return false; }
        if (later || busy)
        {
            // The busy notice is skipped when the chest is busy only because of this client's own
            // settling lease, and when the same chest is already queued.
            if (busy && (!later || !_settlingShared.Target.Equals(target)) &&
                (_queuedOpen == null || _queuedOpen.Chest != chest)) Notice("Chest is busy at the moment.");
            _queuedOpen = new QueuedOpen {
                Chest = chest, Target = target, Character = GameSave.CurrentCharacter,
                World = _automation.StashWorld, Expires = Time.unscaledTime + 8f };
            return false;
        }
        // Storage already in native use falls through to the native open without creating a shared
        // request.
        var live = AutomationNative.Storage(chest);
        if (live != null && live.inUse) return true;
        var ui = UIHandler.Instance;
        // The open is refused while another inventory UI is active or an item is held on the
        // cursor.
        if (ui == null || ui.InventoryUiActiveInHierarchy ||
            Inventory.CurrentItemIcon != null) return false;
        try
        {
            // Storage is snapshotted and detached before the native open proceeds. The Opened
            // postfix then calls BeginSharedOpen, and TickCoop sends the request one frame later
            // with an 8 second grant deadline.
            var snapshot = AutomationNative.StashStorageSnapshot(chest, false);
            AutomationNative.DetachStorage(chest, snapshot);
            _shared = new SharedAccess
            {
                Chest = chest, Target = target, Token = Guid.NewGuid().ToString("N"),
                Character = GameSave.CurrentCharacter, World = _automation.StashWorld,
                Slots = chest.sellingInventory.Items.Count,
                OpenSnapshot = snapshot, Next = Time.unscaledTime + 8f
            };
            return true;
        }
        catch (Exception error) { _report(error); Notice(error.GetBaseException().Message); return false; }
    }

    bool IsOpeningLocally(Chest chest)
    {
        // True only between the Opened postfix and the host grant. This is the window in which
        // incoming chest metadata invalidates the open.
        return _shared != null && _shared.Chest == chest && _shared.Started &&
               _shared.Snapshot == null;
    }

    void BeginSharedOpen(SharedAccess request, GameObject ui)
    {
        // OpenFrame delays SendSharedOpen until a later frame.
        request.Started = true;
        request.OpenFrame = Time.frameCount;
        var save = SingletonBehaviour<GameSave>.Instance;
        // The tab record and the real backpack are captured now, so HasLocalEdits and the close
        // journal compare against the state at open.
        request.Record = save.GetProgressStringWorld(StashTabsData.Key(request.Target));
        request.Backpack = StashCoopEscrow.SnapshotBackpack(
            Player.Instance.PlayerInventory.Items);
        // Repair only those mirrored backpack slots that differ from the
        // request snapshot, preserving ordinary icon and equipment references.
        var backpack = request.Chest.playerInventory;
        // Slots that already match are left alone. With no differences, the chest's backpack view
        // is not reloaded at all.
        var repairs = StashCoopEscrow.BackpackMirrorRepairs(request.Backpack, backpack.Items);
        if (repairs.Count != 0)
        {
            backpack.LoadInventory(repairs);
            request.Chest.SetupIconEvent();
        }
        // The session is built on the tab record read at open, and SharedMessage rebuilds it if
        // the grant shows drift.
        var tabs = _automation.ReadStashTabs(request.Target, request.Slots, request.Record);
        _session = new StashTabsSession(
            request.Chest, ui, save, _settings, _report, tabs);
    }

    void SendSharedOpen(SharedAccess request)
    {
        try
        {
            // Set before sending, so AbandonSharedOpen sends a cancel even when RequestStash
            // itself throws.
            request.SentOpen = true;
            _automation.RequestStash(new AutomationPacket
            {
                Kind = AutomationPacket.StashOpen, Target = request.Target,
                Id = request.Token, Slots = request.Slots,
                Data = request.OpenSnapshot, Flag = true
            });
        }
        catch (Exception error)
        {
            AbandonSharedOpen();
            _report(error);
            Notice(error.GetBaseException().Message);
        }
    }

    void AbandonSharedOpen()
    {
        // The request is read before CancelShared clears _shared. A cancel packet goes only when
        // an open was sent in this same world.
        var request = _shared;
        CancelShared();
        if (_automation != null && request.SentOpen &&
            request.World == _automation.StashWorld)
            _automation.RequestStash(new AutomationPacket
            {
                Kind = AutomationPacket.StashCancel,
                Target = request.Target,
                Id = request.Token
            });
    }

    bool SettlingHere()
    {
        // True only for the same world and character as the settling request, so a settlement from
        // another world or character never defers an open.
        return _settlingShared != null && _automation != null &&
               _automation.StashEnabled &&
               _settlingShared.World == _automation.StashWorld &&
               ReferenceEquals(_settlingShared.Character, GameSave.CurrentCharacter);
    }

    bool OwnLeaseHeld()
    {
        // Requires _settlingShared to be set. Each caller checks SettlingHere first through
        // short-circuit evaluation.
        return _automation.StashLeaseHeld(_settlingShared.Target,
            _settlingShared.Token);
    }

    static bool CanReach(Chest chest, AutomationAnchor target)
    {
        var player = Player.Instance;
        // Reachable means the chest is placed in the active scene, still sits at the target
        // anchor, and appears in the player's current interactables list.
        if (chest == null || !chest.Placed ||
            target.Scene != ScenePortalManager.ActiveSceneIndex ||
            !target.Equals(AutomationNative.Anchor(chest)) ||
            player == null || player.Interactions == null) return false;
        var interactables = player.Interactions.Interactables;
        for (int i = 0; i < interactables.Count; i++)
            if (ReferenceEquals(interactables[i].interactable, chest)) return true;
        return false;
    }

    // Open a queued storage again once the host has released the shared
    // lease, as long as the player can still reach it.
    void TickQueuedOpen()
    {
        var request = _queuedOpen;
        if (request != null)
        {
            var ui = UIHandler.Instance;
            // Any disqualifier drops the queue: a world or character change, timeout, another
            // open, UI in the way, a scene transition, Escape, or the chest out of reach.
            if (_automation == null || !_automation.StashEnabled ||
                request.World != _automation.StashWorld ||
                !ReferenceEquals(request.Character, GameSave.CurrentCharacter) ||
                Time.unscaledTime > request.Expires || _shared != null ||
                _session != null || ui == null ||
                UIHandler.InventoryOpen || ui.InventoryUiActiveInHierarchy ||
                ui.AnotherUIOpen || GameManager.SceneTransitioning ||
                PlayerInput.GetButtonDown(Button.Escape, true) ||
                !CanReach(request.Chest, request.Target)) _queuedOpen = null;
            else if (_escrow == null)
            {
                // While an escrow is outstanding or the own lease is still held, the queued open
                // just waits.
                bool later = SettlingHere() &&
                    OwnLeaseHeld();
                if (!later && !_automation.StashBusy(request.Target) &&
                    !UIHandler.UIWasOpenThisFrame &&
                    PlayerInput.AllowInput &&
                    Inventory.CurrentItemIcon == null)
                {
                    // Cleared before Interact so the re-entered BeforeOpen is not treated as a
                    // repeat of the queued open.
                    _queuedOpen = null;
                    request.Chest.Interact(0);
                }
            }
        }
        // Settlement tracking ends once it no longer applies here, or once both the escrow and the
        // own lease are gone.
        if (!SettlingHere() ||
            (_escrow == null && !OwnLeaseHeld()))
            _settlingShared = null;
    }

    // Native chest code often mutates the editor's metadata buffer and then
    // calls SendNewMeta. Keep prefixes cheap: there is no lookup until the
    // player actually opens a shared-pool chest with the option enabled.
    static bool SendChestMeta(Chest __instance, ref byte[] __0)
    {
        // A native edit's own chest goes through SendNativeClose. For a shared request the message
        // is blocked, except during RunNativeSharedClose. Any other chest sends normally.
        var runtime = _instance;
        if (runtime != null && runtime._nativeEdit != null &&
            ReferenceEquals(runtime._nativeEdit.Chest, __instance))
            return runtime.SendNativeClose(ref __0);
        return runtime == null || runtime._shared == null ||
        !ReferenceEquals(runtime._shared.Chest, __instance) ||
        runtime._nativeClosingShared == __instance;
    }

    void SharedMessage(AutomationPacket packet)
    {
        // Native-stash and guest-craft packets are handled first, and a handled packet stops here.
        if (NativeStashMessage(packet) || ReceiveGuestCraft(packet)) return;
        // An open rejection carrying the escrow's token reports the outcome of a submitted commit,
        // with the flag meaning committed or not.
        if (packet.Kind == AutomationPacket.StashOpenRejected &&
            _escrow != null && _escrow.Token == packet.Id &&
            _escrow.World == packet.World && _escrow.Target.Equals(packet.Target))
        {
            // A repeated identical outcome is ignored. A new one clears the recovery delay so
            // SettleBackpack acts on the next tick.
            if (_committed.HasValue && _committed.Value == packet.Flag) return;
            _committed = packet.Flag;
            _nextRecovery = 0;
            // A connected host's authoritative rejection may arrive before the
            // compact save confirmation. Once that file is marked durable it
            // is the host's own save, not the rejected remote edit. A queued
            // loser keeps its optimistic file until the native save succeeds.
            if (_savingClose != null && _savingClose.Submitted)
                CancelShared(!packet.Flag && !_savingClose.SameBase);
            if (!string.IsNullOrEmpty(packet.Name)) Notice(packet.Name);
            return;
        }
        var request = _shared;
        // All other packets must match the open request's token, world and anchor.
        if (request == null || request.Token != packet.Id ||
            request.World != packet.World || !request.Target.Equals(packet.Target))
            return;
        if (packet.Kind == AutomationPacket.StashOpenRejected)
        {
            CancelShared();
            if (!string.IsNullOrEmpty(packet.Name)) Notice(packet.Name);
            return;
        }
        if (packet.Kind != AutomationPacket.StashOpenBase) return;
        try
        {
            var chest = request.Chest;
            var session = _session;
            // A second grant for the same request is ignored.
            if (request.Snapshot != null) return;
            // A grant arriving after the session lost its UI, scene, character or lease is
            // refused. The catch below cancels locally and sends StashCancel.
            if (!request.Started || packet.Slots != request.Slots ||
                chest == null || session == null || !session.Ui.activeInHierarchy ||
                ItemIcon.PrimaryInventory != chest.playerInventory ||
                GameManager.SceneTransitioning ||
                request.Target.Scene != ScenePortalManager.ActiveSceneIndex ||
                !ReferenceEquals(request.Character, GameSave.CurrentCharacter) ||
                !_automation.StashLeaseHeld(request.Target, request.Token))
                throw new AutomationWaitException("Open the storage again when it is available.");
            // Drift is measured on both halves. The host's base bytes are checked against the open
            // snapshot and its record against the one read at open. Tabs are re-read only when
            // either drifted.
            string record = StashCoopStock.RecordText(
                packet.Extra, packet.Slots);
            bool baseDrifted = !StashCoopStock.SameBase(
                packet.Data, request.OpenSnapshot, request.Slots);
            bool recordDrifted = request.Record != record;
            var save = SingletonBehaviour<GameSave>.Instance;
            string key = StashTabsData.Key(request.Target);
            StashTabsData tabs = baseDrifted || recordDrifted
                ? _automation.ReadStashTabs(request.Target, request.Slots, record)
                : null;
            // If the optimistic view, current native storage, base or
            // backpack drifted, reload and let the host reject safely.
            if (tabs != null && HasLocalEdits(request, session))
            {
                AbandonSharedOpen();
                if (baseDrifted)
                    AutomationRuntime.ApplyStashOpenBase(
                        request.Target, packet.Data, chest, false);
                save.SetProgressStringWorld(key, record, false);
                Notice("The chest changed before your moves could be confirmed. Your changes were canceled.");
                return;
            }
            // Accepting the grant switches Next from the grant deadline to the ping schedule.
            request.Snapshot = packet.Data;
            request.Record = record;
            request.Scheduled = packet.Flag;
            request.Next = Time.unscaledTime + 3f;
            // Drift without local edits rebuilds the session on the host's view under the same UI
            // object.
            if (tabs != null)
            {
                var ui = session.Ui;
                Release();
                if (baseDrifted)
                    AutomationRuntime.ApplyStashOpenBase(
                        request.Target, packet.Data, chest, true);
                save.SetProgressStringWorld(key, record, false);
                _session = new StashTabsSession(
                    chest, ui, save, _settings, _report,
                    tabs);
            }
            // A close deferred while waiting for the grant now runs with the saving indicator
            // cleared.
            if (request.CloseWhenGranted)
            {
                _session.SetSaving(false);
                CloseShared();
            }
        }
        catch (Exception error)
        {
            CancelShared();
            _automation.RequestStash(new AutomationPacket
            {
                Kind = AutomationPacket.StashCancel,
                Target = request.Target,
                Id = request.Token
            });
            _report(error);
            Notice(error.GetBaseException().Message);
        }
    }

    static bool HasLocalEdits(SharedAccess request, StashTabsSession session)
    {
        // The record comparison decodes and re-encodes the stored text with the same slot count,
        // so both sides pass through one encoder. A held icon, moved storage or changed backpack
        // also count as edits.
        return Inventory.CurrentItemIcon != null ||
               session.CaptureRecord() !=
               StashTabsData.Decode(request.Record, request.Slots)
                   .Encode(request.Slots) ||
               !StashCoopStock.SameBase(request.OpenSnapshot,
                   AutomationNative.StashStorageSnapshot(request.Chest, true),
                   request.Slots) ||
               StashCoopEscrow.Capture(request.World, request.Token,
                   request.Target, request.Backpack,
                   request.Chest.playerInventory.Items, true).Changed;
    }

    void CloseShared(bool showSaving = true)
    {
        var request = _shared;
        var session = _session;
        // Does nothing while the session is unavailable, for example while it is already saving.
        if (request == null || session == null || !session.Available()) return;
        // A session invalidated by a world, character or lease change is cancelled and the player
        // is told. The host hears a cancel only if still connected in that world.
        if (_automation == null || !_automation.StashEnabled ||
            request.World != _automation.StashWorld ||
            !ReferenceEquals(request.Character, GameSave.CurrentCharacter) ||
            (request.Snapshot != null &&
             !_automation.StashLeaseHeld(request.Target, request.Token)))
        {
            CancelShared();
            if (_automation != null && _automation.StashConnected &&
                request.World == _automation.StashWorld)
                _automation.RequestStash(new AutomationPacket
                { Kind = AutomationPacket.StashCancel,
                  Target = request.Target, Id = request.Token });
            Notice("Storage session ended before your changes could be saved.");
            return;
        }
        var save = SingletonBehaviour<GameSave>.Instance;
        try
        {
            // Before the grant, edits wait for it through CloseWhenGranted while the saving
            // indicator shows.
            if (request.Snapshot == null)
            {
                if (HasLocalEdits(request, session))
                {
                    request.CloseWhenGranted = true;
                    session.SetSaving(true);
                }
                // A delayed open grant may arrive while the player closes
                // immediately. Varied moves already queue; an untouched chest
                // is simply abandoned, just like closing before the grant.
                else AbandonSharedOpen();
                return;
            }
            // Captures the final tab record, the native close bytes and the escrow journal. The
            // journal's baseline is the backpack snapshot from BeginSharedOpen.
            string record = session.CaptureRecord();
            var close = CaptureNativeClose(request.Chest);
            // Keep every closing-time backpack item until the chest commit is
            // accepted. The escrow journal owns this authoritative view; the
            // visible inventory becomes local again only after the host says
            // success or an exact failure is written back into this journal.
            var journal = StashCoopEscrow.Capture(request.World, request.Token,
                request.Target, request.Backpack,
                request.Chest.playerInventory.Items, true);
            bool sameBase = StashCoopStock.SameBase(request.Snapshot, close,
                request.Slots);
            // With no backpack change, the same record and the same base, the lease is simply
            // released. The request stays as settling so a quick reopen queues until the host
            // frees it.
            if (!journal.Changed && record == request.Record)
            {
                if (sameBase)
                {
                    _settlingShared = request;
                    CancelShared(false);
                    _automation.RequestStash(new AutomationPacket
                    { Kind = AutomationPacket.StashCancel,
                      Target = request.Target, Id = request.Token });
                    return;
                }
            }
            // Mismatches found here are raised into the catch below, where a StashTransferMismatch
            // becomes an item-specific notice.
            journal.CheckTransfer(request.Snapshot, request.Record, close, record,
                request.Slots);
            // A scheduled host with an unchanged backpack completes the close
            // in place through the native close path.
            if (request.Scheduled && _automation.StashIsHost &&
                BackpackUnchanged(request.Backpack,
                    Player.Instance.PlayerInventory.Items) &&
                _automation.CompleteHostStashClose(
                    request.Chest, request.Token, record,
                    () => RunNativeSharedClose(request, close))) return;
            var commit = new AutomationPacket
            {
                Kind = AutomationPacket.StashCommit, World = request.World,
                Target = request.Target, Id = request.Token, Data = close,
                Extra = Encoding.ASCII.GetBytes(record)
            };
            commit.Encode();
            // The backpack is written before the commit unless the grant was scheduled. A
            // scheduled guest still writes when its stock changed, while a scheduled host never
            // does here.
            bool write = !request.Scheduled ||
                (!_automation.StashIsHost && journal.StockChanged);
            var pendingClose = new SharedClose
            { Commit = commit, Journal = journal, SameBase = sameBase,
              WriteNow = write, StartFrame = Time.frameCount };
            // When writing with the indicator shown, submission waits at least one frame in
            // TickCoop. Otherwise it runs now.
            if (showSaving && write)
            {
                session.SetSaving(true);
                _savingClose = pendingClose;
            }
            else SubmitSharedClose(request, pendingClose, save);
        }
        catch (Exception error)
        {
            if (session.IsSaving) session.SetSaving(false);
            ReportSharedCloseFailure(request, error, showSaving);
        }
    }

    static bool BackpackUnchanged(Dictionary<short, InventoryItemData> before,
        IList<SlotItemData> live)
    {
        // Slot counts must match, and each live slot must hold the same item and amount as the
        // snapshot at that slot number. A null live slot counts as changed.
        if (before.Count != live.Count) return false;
        foreach (var slot in live)
        {
            InventoryItemData old;
            if (slot != null && before.TryGetValue((short)slot.slotNumber, out old) &&
                StashCoopStock.SameItem(old,
                    new InventoryItemData { Item = slot.item, Amount = slot.amount }))
                continue;
            return false;
        }
        return true;
    }

    void RunNativeSharedClose(SharedAccess request, byte[] snapshot)
    {
        // These fields make the close hooks pass through, and make BeforeChestMeta send the
        // captured snapshot instead of re-reading storage. The finally block always clears them
        // and drops the session.
        _closingShared = true;
        _nativeClosingShared = request.Chest;
        _nativeClosingSnapshot = snapshot;
        try { request.Chest.EndInteract(0); }
        finally
        {
            _nativeClosingShared = null;
            _nativeClosingSnapshot = null;
            _closingShared = false;
            _shared = null;
            Release();
        }
    }

    byte[] CaptureNativeClose(Chest chest)
    {
        // Ask native code to build the final metadata, but do not call
        // SendNewMeta, and restore the editor state afterwards.
        var editor = AutomationNative.Storage(chest);
        var editorMeta = chest.meta;
        // SaveMeta serializes only with inUse false. _capturingSharedMeta lets BeforeChestMeta
        // allow this one SaveMeta for a shared chest.
        bool wasInUse = editor.inUse;
        _capturingSharedMeta = chest;
        try
        {
            editor.inUse = false;
            chest.SaveMeta();
            return chest.meta;
        }
        finally
        {
            // The editor object, its inUse flag and the chest's meta reference are put back, so
            // the open UI keeps editing the same data.
            editor.inUse = wasInUse;
            AutomationNative.SetStorageData(chest, editor);
            chest.meta = editorMeta;
            _capturingSharedMeta = null;
        }
    }

    void ReportSharedCloseFailure(
        SharedAccess request, Exception error, bool userRequested)
    {
        // A transfer mismatch is rewritten as an item count. For example, Amount -3 reads "The
        // chest transfer is missing 3 × name". An unknown item name falls back to "Item #" and its
        // id.
        var inner = error.GetBaseException();
        var mismatch = inner as StashTransferMismatch;
        string message = inner.Message;
        if (mismatch != null)
        {
            var database = SingletonBehaviour<ItemInfoDatabase>.Instance;
            string name = StashTabsSession.ItemDisplayName(
                mismatch.Item, database) ?? "Item #" + mismatch.Item;
            message = (mismatch.Amount < 0
                ? "The chest transfer is missing "
                : "The chest transfer has an extra ") +
                Math.Abs(mismatch.Amount) + " × " + name + ". Review that stack before closing.";
        }
        // Unrequested failures can be suppressed by the request's notice throttle, and then
        // nothing is reported.
        if (!request.CloseNotice.ShouldShow(message, Time.unscaledTime, userRequested))
            return;
        _report(error);
        Notice(message);
    }

    void SubmitSharedClose(
        SharedAccess request, SharedClose close, GameSave save)
    {
        var journal = close.Journal;
        // waiting is true only for the deferred close. It returns early while any close write is
        // running or the writer is busy, and TickCoop calls again next frame.
        bool waiting = ReferenceEquals(_savingClose, close);
        if (_writingClose != null || (waiting && StashSaveWriter.Busy)) return;
        try
        {
            // The live backpack is copied into the save data before any journal is written against
            // it.
            if (close.WriteNow || journal.Changed)
                save.SavePlayerInventory(Player.Instance.PlayerInventory.Items);
            // A deferred close with a changed journal or a pending settlement marker writes
            // asynchronously. FinishSharedBackpackWrite then sends the commit.
            if (waiting && (journal.Changed || _settlementNeedsSave))
            {
                _writingClose = close;
                StashSaveWriter.Write(save, () => PrepareSharedBackpack(save, close),
                    error => FinishSharedBackpackWrite(request, close, save, error));
                // If the write has not already finished synchronously, the visible backpack is
                // switched to the journal's view now, and LiveReserved stops SendSharedClose from
                // doing it again.
                if (ReferenceEquals(_writingClose, close) && journal.Changed)
                {
                    try
                    {
                        // The writer has already prepared and captured its own
                        // exact snapshot from this escrow view.
                        RefreshBackpack(save, journal);
                        close.LiveReserved = true;
                    }
                    catch (Exception error)
                    {
                        _report(error);
                    }
                }
                return;
            }
            // The direct path prepares synchronously and falls through to SendSharedClose.
            PrepareSharedBackpack(save, close);
        }
        catch (Exception error)
        {
            // A failed started write is rolled back from the saved journal before the saving state
            // is cleared.
            if (ReferenceEquals(_writingClose, close))
                RestoreBackpackAfterFailedWrite(request, close, save);
            _writingClose = null;
            _savingClose = null;
            if (_session != null && _session.IsSaving) _session.SetSaving(false);
            ReportSharedCloseFailure(request, error, waiting);
            return;
        }
        SendSharedClose(request, close, save);
    }

    void PrepareSharedBackpack(GameSave save, SharedClose close)
    {
        var journal = close.Journal;
        if (journal.Changed)
        {
            // WriteNow writes the journal into the character save. Otherwise it only reserves
            // against the character's items. False means the backpack changed since capture.
            bool prepared = close.WriteNow
                ? journal.Write(save,
                    GameSave.CurrentCharacter.Items, default(bool?))
                : journal.Reserve(save, GameSave.CurrentCharacter.Items);
            if (!prepared)
                throw new InvalidOperationException(
                    "Your backpack changed while preparing the shared transfer.");
            return;
        }
        // A save can retain only a just-settled marker when this close added no
        // new chest transfer. Write the character so that marker is persisted.
        if (close.WriteNow && _settlementNeedsSave)
            save.WriteCharacterToFile(false);
    }

    void FinishSharedBackpackWrite(
        SharedAccess request, SharedClose close, GameSave save, Exception failure)
    {
        // Runs as the writer's completion. Nothing is done if the save's character has changed
        // since the request.
        _writingClose = null;
        if (save.CurrentSave == null ||
            !ReferenceEquals(save.CurrentSave.characterData, request.Character)) return;
        if (failure != null)
        {
            if (ReferenceEquals(_savingClose, close))
            {
                _savingClose = null;
                if (_session != null) _session.SetSaving(false);
            }
            RestoreBackpackAfterFailedWrite(request, close, save);
            _report(failure);
            Notice("Your backpack could not be saved. The chest transfer was canceled.");
            return;
        }
        // On success the commit is sent if the request is still open. A request cancelled
        // meanwhile keeps its written journal as escrow with no commit, so SettleBackpack asks the
        // host to recover it.
        if (ReferenceEquals(_shared, request)) SendSharedClose(request, close, save);
        else if (close.Journal.Changed)
            TrackSharedEscrow(request, close, default(AutomationPacket?),
                default(bool?));
    }

    void RestoreBackpackAfterFailedWrite(
        SharedAccess request, SharedClose close, GameSave save)
    {
        // Acts only when the saved escrow belongs to this request's token.
        if (!close.Journal.Changed || save == null || save.CurrentSave == null ||
            !ReferenceEquals(save.CurrentSave.characterData, request.Character)) return;
        try
        {
            var current = StashCoopEscrow.Decode(
                save.GetProgressStringCharacter(StashCoopEscrow.Key));
            if (current == null || current.Token != request.Token) return;
            if (close.LiveReserved)
                save.SavePlayerInventory(Player.Instance.PlayerInventory.Items);
            // Settle with false returns the journal's items to the backpack. If the live backpack
            // no longer matches, it fails, and the journal is kept as escrow with a known negative
            // outcome.
            if (current.Settle(save, request.Character.Items, false))
            {
                if (close.LiveReserved)
                    RefreshBackpack(save, current);
                return;
            }
            // A changed live backpack cannot be proven safe to overwrite.
            // Preserve the full journal for exact manual recovery while
            // returning the visible chest to its local pre-close state.
            TrackSharedEscrow(request, close, default(AutomationPacket?), false);
            if (ReferenceEquals(_shared, request)) CancelShared();
        }
        catch (Exception error) { _report(error); }
    }

    void TrackSharedEscrow(SharedAccess request, SharedClose close,
        AutomationPacket? commit, bool? outcome)
    {
        TrackEscrow(request.Character, close.Journal, close.WriteNow, commit,
            outcome);
    }

    void TrackEscrow(CharacterData character, StashCoopEscrow journal,
        bool wrote, AutomationPacket? commit, bool? outcome)
    {
        // The settlement marker is cleared only when this journal was written to the save. With a
        // commit the first resend waits 2 seconds, otherwise recovery runs on the next tick.
        if (wrote) _settlementNeedsSave = false;
        _escrowCharacter = character;
        _escrow = journal;
        _escrowPersisted = journal.Changed;
        _pendingCommit = commit;
        _committed = outcome;
        _recoveryNotice.Reset();
        _nextRecovery = commit.HasValue ? Time.unscaledTime + 2f : 0f;
    }

    void SendSharedClose(SharedAccess request, SharedClose close, GameSave save)
    {
        var journal = close.Journal;
        // The escrow now carries the commit, so SettleBackpack resends it until an outcome
        // arrives.
        TrackSharedEscrow(request, close, close.Commit, default(bool?));
        _settlingShared = request;
        close.Submitted = true;
        // A close submitted directly closes its UI now, restoring the base only if storage
        // changed. A deferred close is cancelled later, for example by the rejection branch of
        // SharedMessage or by TickCoop once the lease ends.
        if (_savingClose == null) CancelShared(!close.SameBase);
        try
        {
            if (journal.Changed && !close.LiveReserved) RefreshBackpack(save, journal);
            _automation.RequestStash(close.Commit);
        }
        catch (Exception error) { _report(error); }
    }

    // Clear this client's local settlement marker only after an actual
    // character write for the escrow's character has finished.
    static void AfterCharacterWrite(GameSave __instance)
    {
        // Writes made while StashSaveWriter is capturing its own snapshot do not clear the marker.
        // Only a completed write for the escrow's character does.
        var runtime = _instance;
        if (runtime != null && runtime._settlementNeedsSave &&
            !StashSaveWriter.Capturing && __instance.CurrentSave != null &&
            ReferenceEquals(__instance.CurrentSave.characterData,
                runtime._escrowCharacter))
            runtime._settlementNeedsSave = false;
    }

    void RefreshBackpack(GameSave save, StashCoopEscrow journal)
    {
        try
        {
            // Loads the journal's written slots into the visible inventory and locks its icons.
            // Without that method, or on failure, it reloads the backpack from the save.
            if (LockBackpackIcons != null)
            {
                var inventory = Player.Instance.PlayerInventory;
                inventory.LoadInventory(
                    journal.WrittenSlots(GameSave.CurrentCharacter.Items));
                LockBackpackIcons.Invoke(inventory, new object[] { true });
            }
            else save.LoadPlayerInventory();
        }
        catch (Exception error) { _report(error); save.LoadPlayerInventory(); }
    }

    void CancelShared(bool restoreBase = true)
    {
        var request = _shared;
        if (request == null) return;
        // _closingShared keeps this class's hooks out of the CancelInteract and CloseExternalUI
        // calls below.
        _closingShared = true;
        try
        {
            var chest = request.Chest;
            if (chest != null && request.Started)
            {
                var cursor = Inventory.CurrentItemIcon;
                // A cursor icon taken from the chest's backpack view is destroyed, so it is not
                // dropped into the cancelled copy.
                if (cursor != null &&
                    ItemIcon.PrimaryInventory == chest.playerInventory)
                {
                    Inventory.CurrentItemIcon = null;
                    cursor.OnPointerExit(null);
                    UnityEngine.Object.Destroy(cursor.gameObject);
                }
                chest.CancelInteract();
                var open = ChestUi.GetValue(chest) as GameObject;
                if (open != null && open.activeInHierarchy &&
                    UIHandler.Instance != null)
                    UIHandler.Instance.CloseExternalUI(open, false);
                Release();
                // Native CancelInteract saved the throwaway backpack copy.
                // Restore the exact non-mutating snapshot taken at open.
                if (restoreBase) RestoreSharedBase(request);
                // The chest's inventory is registered with the chest manager again after the
                // session and UI are gone.
                RegisterInventory.Invoke(chest, null);
            }
        }
        catch (Exception error) { _report(error); Release(); }
        finally { _savingClose = null; _shared = null; _closingShared = false; }
    }

    void RestoreSharedBase(SharedAccess request)
    {
        // Prefers the granted base, then the open snapshot. A submitted close instead rebuilds
        // from the saved copy, with empty slots filled in, when that copy is available.
        var restored = request.Snapshot ?? request.OpenSnapshot;
        if (_savingClose != null && _savingClose.Submitted)
        {
            // The submitted close will either commit the optimistic file or
            // return to its previous file, so restore from the saved copy.
            var closed = AutomationNative.Saved(request.Target);
            if (closed != null && closed.meta != null)
            {
                try
                {
                    var saved = StashCoopStock.ClosedSavedBase(
                        closed.meta, request.Slots);
                    restored = StashCoopStock.FillEmptySlots(saved,
                        StashCoopStock.CheckBase(saved, request.Slots),
                        request.Slots);
                }
                catch (Exception error) { _report(error); }
            }
        }
        // A clone is passed, so the request's stored bytes stay unchanged.
        request.Chest.ReceiveNewMeta((byte[])restored.Clone());
    }

    void ExplainRecovery(bool userRequested)
    {
        string message;
        // Three cases: an unreadable escrow, an outcome not yet received (possibly from another
        // world), or a known outcome waiting for the backpack to match the journal's instruction.
        if (_badEscrow)
            message = "The previous shared chest transfer could not be read. Shared tabs are paused for this character.";
        else if (_committed == null)
            message = _automation != null && _automation.StashConnected &&
                _automation.StashWorld != _escrow.World
                ? "Return to the world where you made the shared chest transfer to finish recovery."
                : "Waiting for the host to confirm your previous shared chest transfer.";
        else
        {
            var player = Player.Instance;
            var inventory = player == null ? null : player.PlayerInventory;
            var database = SingletonBehaviour<ItemInfoDatabase>.Instance;
            message = _escrow.RecoveryInstruction(
                inventory == null ? null : inventory.Items,
                id => StashTabsSession.ItemDisplayName(id, database)) ??
                "Close your inventory to finish the previous shared chest transfer.";
        }
        if (_recoveryNotice.ShouldShow(message, Time.unscaledTime, userRequested))
            Notice(message);
    }

    void TickCoop()
    {
        // Runs each LateUpdate.
        BindCoop();
        var request = _shared;
        // A pending request ends at its deadline or if the native open never started. A granted
        // one ends when its lease or UI is gone.
        if (request != null && (_automation == null || !_automation.StashEnabled ||
            request.Chest == null || request.World != _automation.StashWorld ||
            request.Target.Scene != ScenePortalManager.ActiveSceneIndex ||
            !ReferenceEquals(request.Character, GameSave.CurrentCharacter) ||
            (request.Snapshot == null &&
             (Time.unscaledTime > request.Next || !request.Started ||
              ItemIcon.PrimaryInventory != request.Chest.playerInventory)) ||
            (request.Snapshot != null &&
             (!_automation.StashLeaseHeld(request.Target, request.Token) ||
              _session == null || !_session.Ui.activeInHierarchy))))
        { CancelShared();
          if (_automation != null)
              _automation.RequestStash(new AutomationPacket
              { Kind = AutomationPacket.StashCancel,
                Target = request.Target, Id = request.Token });
          Notice("Shared storage session ended. Open the container again.");
        }
        else if (request != null && !request.SentOpen && Time.frameCount > request.OpenFrame)
            SendSharedOpen(request);
        else if (request != null && request.Snapshot != null &&
                 Time.unscaledTime >= request.Next)
        {
            request.Next = Time.unscaledTime + 3f;
            _automation.RequestStash(new AutomationPacket
            { Kind = AutomationPacket.StashPing, Target = request.Target,
              Id = request.Token });
        }
        // One frame lets the saving state publish before the close is submitted.
        if (_savingClose != null && !_savingClose.Submitted &&
            Time.frameCount > _savingClose.StartFrame)
            SubmitSharedClose(_shared, _savingClose,
                SingletonBehaviour<GameSave>.Instance);
        var save = SingletonBehaviour<GameSave>.Instance;
        var data = save == null ? null : save.CurrentSave;
        var character = data == null ? null : data.characterData;
        // A guest craft from another character or world is dropped silently.
        if (_guestCraft != null && (!ReferenceEquals(_guestCraft.Character, character) ||
            _automation == null || _automation.StashWorld != _guestCraft.World))
            _guestCraft = null;
        if (character == null || Player.Instance == null ||
            Player.Instance.IsMainMenuPlayer)
        {
            _queuedOpen = null;
            _settlingShared = null;
            return;
        }
        // On a character change all escrow state is reset and reloaded from that character's
        // progress string. A decode failure sets _badEscrow instead.
        if (!ReferenceEquals(character, _escrowCharacter))
        {
            _escrowCharacter = character;
            _committed = null;
            _badEscrow = false;
            _escrow = null;
            _escrowPersisted = false;
            _settlementNeedsSave = false;
            _pendingCommit = null;
            _nextRecovery = 0;
            _recoveryNotice.Reset();
            try
            {
                _escrow = StashCoopEscrow.Decode(
                    save.GetProgressStringCharacter(StashCoopEscrow.Key));
                _escrowPersisted = _escrow != null;
            }
            catch (Exception error) { _badEscrow = true; _report(error); }
        }
        // Settlement runs before the queued open, so a finished settlement can unblock the reopen
        // on the same tick.
        SettleBackpack(save, character);
        TickQueuedOpen();
        if (_guestCraft != null && !_guestCraft.Submitted &&
            Time.unscaledTime > _guestCraft.Expires)
        { _guestCraft = null; Notice("The crafting request timed out. Try again."); }
    }

    void SettleBackpack(GameSave save, CharacterData character)
    {
        // Runs at most every 3 seconds, only while an escrow exists.
        if (_escrow == null || Time.unscaledTime < _nextRecovery) return;
        _nextRecovery = Time.unscaledTime + 3f;
        if (_committed != null)
        {
            // Settlement waits for no open session and no held icon. It also waits for the
            // inventory to close, except for the escrow of the current guest craft.
            bool craft = _guestCraft != null && _guestCraft.Token == _escrow.Token;
            if (_session != null ||
                (!craft && UIHandler.InventoryOpen) ||
                Inventory.CurrentItemIcon != null) return;
            try
            {
                var journal = _escrow;
                bool committed = _committed.Value;
                // Only a journal that reached the save needs settling there. On failure the player
                // is told what blocks recovery and the queued open is dropped.
                if (_escrowPersisted)
                {
                    save.SavePlayerInventory(Player.Instance.PlayerInventory.Items);
                    if (!journal.Settle(save, character.Items, _committed.Value))
                    {
                        ExplainRecovery(_queuedOpen != null);
                        _queuedOpen = null;
                        return;
                    }
                    _settlementNeedsSave = true;
                }
                // The escrow is cleared before the backpack refresh and before the craft
                // completes.
                _escrow = null; _escrowPersisted = false; _pendingCommit = null;
                _committed = null;
                _recoveryNotice.Reset();
                if (journal.Changed) RefreshBackpack(save, journal);
                if (craft) CompleteGuestCraft(committed);
            }
            catch (Exception error) { _report(error); }
        }
        else if (_automation != null && _automation.StashConnected &&
                 _automation.StashWorld == _escrow.World)
        {
            try
            {
                // Without an outcome, the saved commit is resent. After a restart there is no
                // commit, so a StashRecover request asks the host for the outcome.
                var packet = _pendingCommit ?? new AutomationPacket
                { Kind = AutomationPacket.StashRecover, Target = _escrow.Target,
                  Id = _escrow.Token };
                _automation.RequestStash(packet);
            }
            catch (Exception error) { _report(error); }
        }
    }

    // Guest stations keep the vanilla rule until this exact client has a
    // fresh host grant to reserve ingredients in the selected storage.
    static bool BeforeGuestCraft(
        CraftingTable __instance, Recipe __0, int __1, bool ___useNearbyChests,
        out bool __state)
    {
        // Only guests using nearby chests with guest tab crafting enabled are intercepted. A craft
        // already awaiting a grant blocks new ones.
        __state = false;
        var runtime = _instance;
        if (runtime == null || !___useNearbyChests || !GameManager.Multiplayer ||
            GameManager.Host || runtime._automation == null ||
            !runtime._automation.StashGuestCraftEnabled) return true;
        if (runtime._guestCraft != null) return false;
        // Ordinary guest recipes keep the vanilla path. Only recipes that need
        // the extra tabs wait for the host's grant.
        runtime._regularCraftIngredients = true;
        bool ordinary;
        try { ordinary = __instance.CanCraft(__0, __1); }
        finally { runtime._regularCraftIngredients = false; }
        if (ordinary)
        {
            __state = runtime._regularCraftIngredients = true;
            return true;
        }
        // The second CanCraft runs without the flag. Failing both means the vanilla Craft is
        // skipped.
        if (!__instance.CanCraft(__0, __1)) return false;
        if (runtime._shared != null || runtime._escrow != null ||
            runtime._badEscrow || runtime._writingClose != null)
        {
            Notice("Finish your previous chest transfer before crafting from extra tabs.");
            return false;
        }
        try { runtime.StartGuestCraft(__instance, __0, __1); }
        catch (Exception error)
        {
            runtime._guestCraft = null;
            runtime._report(error);
            Notice(error.GetBaseException().Message);
        }
        // A tab craft never runs natively here. CompleteGuestCraft crafts locally once the host
        // commits.
        return false;
    }

    static void AfterGuestCraft(bool __state)
    {
        if (__state && _instance != null)
            _instance._regularCraftIngredients = false;
    }

    void StartGuestCraft(CraftingTable station, Recipe recipe, int amount)
    {
        // Amounts from 1 to 4096 are accepted, on placed, usable stations only.
        if (CraftSpeed == null || amount < 1 || amount > 4096 ||
            !station.Placed || station.IsPrePlaced || !ObjectPicker.IsUsable(station))
            throw new AutomationWaitException("This craft cannot use shared tabs.");
        // Money, mana and health are local wallet stats, not replayable host
        // inventory. Keep those recipes on their ordinary native craft path.
        foreach (var cost in recipe.Input)
            if (cost.name == "Mana" || cost.name == "Health" ||
                (cost.id >= 60000 && cost.id <= 60002))
                throw new AutomationWaitException(
                    "Recipes that spend money, mana or health use regular storage slots and your backpack.");
        var request = new GuestCraft
        {
            Station = station, Recipe = recipe, Amount = amount,
            Target = AutomationNative.Anchor(station), World = _automation.StashWorld,
            Token = Guid.NewGuid().ToString("N"),
            Character = GameSave.CurrentCharacter,
            Expires = Time.unscaledTime + 8f
        };
        _guestCraft = request;
        // The output item loads asynchronously. Each callback first checks that this request is
        // still the current one.
        PSS.Database.GetData<ItemData>(recipe.output2.id, item =>
        {
            if (!ReferenceEquals(_guestCraft, request)) return;
            if (item == null || !GuestCraftAvailable(request))
            { CompleteGuestCraft(false); return; }
            request.Output = item;
            _automation.RequestStash(new AutomationPacket
            { Kind = AutomationPacket.StashCraftOpen, Target = request.Target,
              Id = request.Token });
        }, () =>
        {
            if (ReferenceEquals(_guestCraft, request))
            { CompleteGuestCraft(false); Notice("This recipe's item could not be loaded."); }
        });
    }

    bool GuestCraftAvailable(GuestCraft request)
    {
        return _automation != null && _automation.StashGuestCraftEnabled &&
               _automation.StashWorld == request.World &&
               ReferenceEquals(request.Character, GameSave.CurrentCharacter) &&
               ObjectPicker.IsUsable(request.Station) &&
               !GameManager.SceneTransitioning && _shared == null &&
               _escrow == null && !_badEscrow && _writingClose == null &&
               Time.unscaledTime < request.Expires;
    }

    bool ReceiveGuestCraft(AutomationPacket packet)
    {
        var request = _guestCraft;
        // Returns true once the packet belongs to this craft, so SharedMessage stops dispatching
        // it.
        if (request == null || request.Submitted || request.Token != packet.Id ||
            request.World != packet.World || !request.Target.Equals(packet.Target))
            return false;
        if (packet.Kind == AutomationPacket.StashOpenRejected)
        {
            CompleteGuestCraft(false); if (!string.IsNullOrEmpty(packet.Name)) Notice(packet.Name); return true;
        }
        if (packet.Kind != AutomationPacket.StashCraftOpenBase) return false;
        try
        {
            if (!GuestCraftAvailable(request))
                throw new AutomationWaitException("The crafting request expired. Try again.");
            SubmitGuestCraft(request, packet.Name);
        }
        catch (Exception error)
        {
            if (!request.Submitted) CompleteGuestCraft(false);
            // Expected wait errors are only shown to the player, not reported.
            if (!(error is AutomationWaitException)) _report(error);
            Notice(error.GetBaseException().Message);
        }
        return true;
    }

    void CompleteGuestCraft(bool committed)
    {
        var request = _guestCraft;
        _guestCraft = null;
        // The local craft happens only on a committed outcome for the same character. Skill tome
        // recipes reinitialize the station, and other recipes just refresh it.
        if (committed && request != null &&
            ReferenceEquals(GameSave.CurrentCharacter, request.Character))
        {
            request.Recipe.Craft();
            if (request.Station == null) return;
            if (request.Recipe is SkillTomeRecipe) request.Station.Initialize(true);
            else request.Station.NeedsRefresh();
        }
    }

    static GuestCraftChest ReadCraftChest(
        Chest chest, GameSave save, Dictionary<Chest, GuestCraftChest> chests)
    {
        GuestCraftChest stock;
        // One entry per chest, so several tab pages of one chest share a decoded record and their
        // debits accumulate.
        if (chests.TryGetValue(chest, out stock)) return stock;
        var chestStock = new StashGuestCraftStock
        { Chest = AutomationNative.Anchor(chest), Slots = chest.sellingInventory.Items.Count,
          Before = AutomationNative.StashStorageSnapshot(chest, false) };
        chestStock.Record = save.GetProgressStringWorld(StashTabsData.Key(chestStock.Chest));
        stock = new GuestCraftChest { Stock = chestStock,
            Base = StashCoopStock.CheckBase(chestStock.Before, chestStock.Slots),
            Tabs = StashTabsData.Decode(chestStock.Record, chestStock.Slots) };
        chests.Add(chest, stock);
        return stock;
    }

    static List<CraftIngredients> GuestCraftIngredients(
        GuestCraft request, GameSave save, Dictionary<Chest, GuestCraftChest> chests)
    {
        var sources = new List<CraftIngredients>();
        // Sources follow allInventories order: the backpack, extra-tab pages, and base storage of
        // tab-capable chests. Any other inventory is left out of the plan.
        foreach (var inventory in request.Station.allInventories)
        {
            var page = inventory as StashCraftingInventory;
            Chest chest;
            var source = new CraftIngredients();
            if (ReferenceEquals(inventory, Player.Instance.Inventory))
            {
                source.Capacity = Math.Min(
                    inventory.maxSlots, inventory.Items.Count);
                source.Before = StashCoopEscrow.SnapshotBackpack(inventory.Items);
            }
            else if (page != null)
            {
                source.Chest = ReadCraftChest(page.Chest, save, chests);
                source.Tab = page.TabIndex;
                source.Capacity = source.Chest.Tabs.Capacity(
                    source.Tab, source.Chest.Stock.Slots);
                source.Before = source.Chest.Tabs.Tabs[source.Tab].Items;
            }
            else if (ChestManager.associatedChests.TryGetValue(inventory, out chest) &&
                     AutomationNative.SupportsStashTabs(chest))
            {
                source.Chest = ReadCraftChest(chest, save, chests);
                source.Capacity = Math.Min(inventory.maxSlots, inventory.Items.Count);
                source.Before = source.Chest.Base.items;
            }
            else continue;
            source.Remaining = source.Before;
            sources.Add(source);
        }
        return sources;
    }

    static List<ItemCraftInfo> PlanGuestCraft(
        GuestCraft request, List<CraftIngredients> sources)
    {
        var recipe = request.Recipe;
        // The craft time is computed once from the station's speed and the day speed setting, and
        // every unit shares it.
        float hours = recipe.GetHoursToCraft(
            (float)CraftSpeed.Invoke(request.Station, null)) *
            Settings.DaySpeedMultiplier;
        var plans = new List<ItemCraftInfo>(request.Amount);
        // Each unit plans its own debits and becomes a separate ItemCraftInfo with its own
        // ingredient list.
        for (int made = 0; made < request.Amount; made++)
        {
            var used = new List<ItemAmount>();
            foreach (var cost in recipe.Input)
            {
                // Sources are drained in order until the modified amount is covered. For example,
                // a need of 5 met by 3 from the backpack and 2 from a tab ends at zero. Anything
                // left over throws.
                int missing = recipe.ModifiedAmount(
                    cost.amount, cost.id, recipe.output2.id, recipe.isFood);
                foreach (var source in sources)
                {
                    if (missing <= 0) break;
                    var before = source.Remaining;
                    int wanted = missing;
                    int start = 0;
                    int capacity = source.Capacity;
                    var taken = StashCraftingDebit.Take(before, wanted, start,
                        capacity,
                        item => StashCrafting.MatchesIngredient(item, cost.id),
                        out source.Remaining);
                    used.AddRange(taken);
                    foreach (var amount in taken) missing -= amount.amount;
                }
                if (missing > 0)
                    throw new AutomationWaitException(
                        "The ingredients changed. Try crafting again.");
            }
            plans.Add(new ItemCraftInfo
            { item = request.Output.GenerateItem(used),
              amount = recipe.output2.amount, craftTime = hours, input = used });
        }
        return plans;
    }

    void SubmitGuestCraft(GuestCraft request, string permit)
    {
        var save = SingletonBehaviour<GameSave>.Instance;
        if (save == null || save.CurrentWorld == null)
            throw new AutomationWaitException("Crafting is unavailable.");
        if (!_automation.StashGuestCraftEnabled ||
            !request.Station.CanCraft(request.Recipe, request.Amount))
            throw new AutomationWaitException("The ingredients changed. Try crafting again.");
        var chests = new Dictionary<Chest, GuestCraftChest>();
        var sources = GuestCraftIngredients(request, save, chests);
        var plans = PlanGuestCraft(request, sources);
        StashCoopEscrow journal = null;
        foreach (var source in sources)
        {
            // Remaining backpack slots are rebuilt for every slot in the snapshot. A slot no
            // longer in Remaining becomes an empty NormalItem(0) with amount 0.
            if (source.Chest == null)
            {
                var slots = new List<SlotItemData>();
                foreach (var old in source.Before)
                {
                    InventoryItemData item;
                    source.Remaining.TryGetValue(old.Key, out item);
                    slots.Add(new SlotItemData(item == null ? (Item)new NormalItem(0) : item.Item,
                        item == null ? 0 : item.Amount, old.Key, null));
                }
                journal = StashCoopEscrow.Capture(request.World, request.Token,
                    request.Target, source.Before, slots, true);
            }
            else if (!ReferenceEquals(source.Before, source.Remaining))
            {
                // Chest debits are written back into the decoded base or tab. Each chest is then
                // encoded once below.
                if (source.Tab < 0)
                {
                    source.Chest.Base.items = source.Remaining;
                    source.Chest.BaseChanged = true;
                }
                else
                {
                    source.Chest.Tabs.Tabs[source.Tab].Items = source.Remaining;
                    source.Chest.TabsChanged = true;
                }
            }
        }
        var stocks = new List<StashGuestCraftStock>();
        bool changedTabs = false;
        foreach (var stock in chests.Values)
        {
            if (!stock.BaseChanged && !stock.TabsChanged) continue;
            var chestStock = stock.Stock;
            // Unchanged halves are sent as their captured originals.
            chestStock.After = stock.BaseChanged
                ? AutomationNative.ChestBytes(stock.Base)
                : chestStock.Before;
            chestStock.Updated = stock.TabsChanged
                ? stock.Tabs.Encode(chestStock.Slots)
                : chestStock.Record;
            changedTabs |= stock.TabsChanged;
            stocks.Add(chestStock);
        }
        // A plan that took nothing from tabs, or had no backpack source, belongs on the ordinary
        // path and is refused.
        if (!changedTabs || journal == null)
            throw new AutomationWaitException("The ingredients changed. Try crafting again.");
        var packet = new AutomationPacket
        {
            Kind = AutomationPacket.StashCraft, Id = request.Token, Name = permit,
            Target = request.Target, World = request.World, Flag = journal.Changed,
            Data = AutomationNative.CraftBytes(new CraftingTableData
            { items = plans, completeItems = new List<ItemAmount>() }),
            Extra = StashGuestCraftStock.Encode(stocks)
        };
        packet.Encode();
        // A changed backpack is saved with the reserving journal before the packet leaves. If the
        // write fails after reserving, the reservation is settled back.
        if (journal.Changed)
        {
            save.SavePlayerInventory(Player.Instance.PlayerInventory.Items);
            bool reserved = false;
            try
            {
                StashSaveWriter.WriteImmediate(save, () =>
                {
                    reserved = journal.Write(save,
                        request.Character.Items, default(bool?));
                    if (!reserved)
                        throw new AutomationWaitException("Your backpack changed. Try crafting again.");
                });
            }
            catch
            {
                if (reserved)
                    journal.Settle(save, request.Character.Items, false);
                throw;
            }
        }
        // The escrow now carries the craft packet for resending. SettleBackpack calls
        // CompleteGuestCraft when the outcome matches this token.
        TrackEscrow(request.Character, journal, journal.Changed, packet, default(bool?));
        request.Submitted = true;
        if (journal.Changed) RefreshBackpack(save, journal);
        _automation.RequestStash(packet);
    }

    bool BeginNativeChest(Chest chest, GameObject ui, GameSave save)
    {
        // Returns false, leaving a plain native open, unless native stash mode is on and the slot
        // layout is supported.
        if (_automation == null || !_automation.NativeStashEnabled ||
            !StashTabsSession.CompatibleSlots(chest.sellingInventory)) return false;
        var target = AutomationNative.Anchor(chest);
        int slots = chest.sellingInventory.Items.Count;
        var tabs = _automation.ReadStashTabs(
            target, slots, save.GetProgressStringWorld(StashTabsData.Key(target)));
        _session = new StashTabsSession(chest, ui, save, _settings, _report, tabs);
        _nativeEdit = new NativeChestEdit
        {
            Chest = chest, Target = target, Token = Guid.NewGuid().ToString("N"),
            Character = GameSave.CurrentCharacter,
            World = _automation.StashWorld, Slots = slots,
            OpeningMeta = chest.meta,
            Expires = Time.unscaledTime + 8f
        };
        // A host reserves synchronously; a guest asks the host for the
        // reservation.
        var edit = _nativeEdit;
        // When the host cannot reserve locally, it also falls back to a StashSessionOpen request.
        if (_automation.StashIsHost && _automation.ReserveHostNativeStash(
            edit.Target, edit.Token, edit.Slots))
        {
            edit.Ready = true;
        }
        else _automation.RequestStash(new AutomationPacket
        { Kind = AutomationPacket.StashSessionOpen, Id = edit.Token,
          Target = edit.Target, Slots = edit.Slots });
        return true;
    }

    bool NativeStashMessage(AutomationPacket packet)
    {
        var edit = _nativeEdit;
        // StashNativeClose packets are consumed here. One with another editor's token discards
        // this edit without restoring its opening bytes.
        if (packet.Kind == AutomationPacket.StashNativeClose)
        {
            // Another editor's close for the same storage supersedes this
            // one; the matching token is this editor's own close.
            if (edit != null && edit.Target.Equals(packet.Target) &&
                edit.Token != packet.Id) DiscardNativeChest(false);
            return true;
        }
        if (packet.Kind != AutomationPacket.StashNativeEdit) return false;
        // Edit replies for other sessions are swallowed.
        if (edit == null || packet.World != edit.World || packet.Id != edit.Token ||
            !packet.Target.Equals(edit.Target)) return true;
        // A refusal discards the edit and restores its opening bytes.
        if (!packet.Flag)
        {
            DiscardNativeChest(true);
            Notice(packet.Name ?? "Chest is busy at the moment.");
            return true;
        }
        edit.Ready = true;
        // A close attempted before the grant is retried now through the normal UI close.
        if (edit.CloseRequested && _session != null && UIHandler.Instance != null)
        {
            _session.SetSaving(false);
            UIHandler.Instance.CloseExternalUI(_session.Ui, true);
        }
        return true;
    }

    void TickNativeChest()
    {
        var edit = _nativeEdit;
        if (edit == null) return;
        // A UI closed by any path finishes the edit. An edit that loses its connection, or gets no
        // grant within 8 seconds, is discarded.
        if (_session == null || _session.Ui == null ||
            !_session.Ui.activeInHierarchy) { FinishNativeClose(edit); return; }
        if (!NativeEditConnected(edit) || (!edit.Ready && Time.unscaledTime > edit.Expires))
        {
            DiscardNativeChest(true);
            Notice("The shared chest closed before it could sync. Open it again.");
        }
    }

    bool NativeEditConnected(NativeChestEdit edit)
    {
        // True only while the runtime can finish native stashes in the edit's world, with the same
        // character, in the edit's scene.
        return _automation != null && _automation.CanFinishNativeStash(edit.World) &&
               edit.Chest != null &&
               ReferenceEquals(edit.Character, GameSave.CurrentCharacter) &&
               edit.Target.Scene == ScenePortalManager.ActiveSceneIndex;
    }

    // Prepare before calling the native close so an unacknowledged or
    // mismatched copy cannot erase the owner's intent.
    bool PrepareNativeClose(StashTabsSession session)
    {
        var edit = _nativeEdit;
        // Returns true, allowing the native close, once prepared or while discarding.
        if (edit.Prepared || _discardingNative) return true;
        if (!NativeEditConnected(edit))
        {
            DiscardNativeChest(true);
            Notice("The shared chest closed before it could sync. Open it again.");
            return false;
        }
        if (!session.Available()) return false;
        if (!edit.Ready)
        {
            // An owner can close before the reservation arrives. Keep the
            // editor open and finish the normal close once the host grants it.
            edit.CloseRequested = true;
            session.SetSaving(true);
            return false;
        }
        try
        {
            string changed = session.CaptureRecord();
            var save = SingletonBehaviour<GameSave>.Instance;
            // ChangedTabs stays null when the captured record equals the saved one, so
            // SendNativeClose then sends no tab text.
            if (changed != save.GetProgressStringWorld(StashTabsData.Key(edit.Target)))
                edit.ChangedTabs = changed;
            edit.Prepared = true;
            return true;
        }
        catch (Exception error)
        {
            _report(error);
            Notice(error.GetBaseException().Message);
            return false;
        }
    }

    // Returning false blocks only the immediate network message; the native
    // caller still runs its ordinary local close.
    bool SendNativeClose(ref byte[] metadata)
    {
        var edit = _nativeEdit;
        // An unprepared edit never sends metadata. While native storage is still in use, the
        // message passes through unchanged.
        if (!edit.Prepared) return false;
        if (AutomationNative.Storage(edit.Chest).inUse) return true;
        var snapshot = new StashNativeSnapshot
        {
            Token = edit.Token, Item = edit.Target.Item, Slots = edit.Slots,
            Chest = metadata, Tabs = edit.ChangedTabs
        };
        byte[] payload = snapshot.Pack();
        var save = SingletonBehaviour<GameSave>.Instance;
        var saved = AutomationNative.Saved(edit.Target);
        // Direct means the packed snapshot fits one message on channel 0 with 128 bytes spare. The
        // host must accept it locally first, or the send is blocked.
        bool direct = Mirror.Transport.activeTransport != null &&
            payload.Length <= Mirror.Transport.activeTransport.GetMaxPacketSize(0) - 128;
        if (direct)
        {
            if (_automation.StashIsHost && !_automation.AcceptNativeStash(edit.Target, snapshot))
                return false;
            if (saved != null) saved.meta = metadata;
            if (!_automation.StashIsHost && edit.ChangedTabs != null)
                save.SetProgressStringWorld(StashTabsData.Key(edit.Target), edit.ChangedTabs, false);
            // Replacing the argument makes the native metadata message carry the packed snapshot,
            // which ReceiveNativeClose unpacks.
            metadata = payload;
            edit.CloseSent = true;
            return true;
        }
        // Too large for one native message: send the snapshot separately and
        // keep native metadata local on this client.
        _automation.RequestStash(new AutomationPacket
        { Kind = AutomationPacket.StashNativeClose, Id = edit.Token,
          Target = edit.Target, Data = payload });
        if (!_automation.StashIsHost)
        {
            if (saved != null) saved.meta = metadata;
            if (edit.ChangedTabs != null)
                save.SetProgressStringWorld(StashTabsData.Key(edit.Target), edit.ChangedTabs, false);
        }
        edit.CloseSent = true;
        return false;
    }

    void FinishNativeClose(NativeChestEdit edit)
    {
        // A close that never sent its snapshot is traced and then cancelled with the host.
        if (!edit.CloseSent)
        {
            if (_automation != null) _automation.TraceUnsentNativeClose();
            FinishNativeCancel(edit);
            return;
        }
        _nativeEdit = null;
        Release();
    }

    // Settle packed native-close snapshots before the native metadata update
    // applies them.
    static bool ReceiveNativeClose(Vector3Int __0, int __1, ref byte[] __2)
    {
        // Returns false to drop a packed snapshot the runtime refuses. Unpacked metadata passes
        // through.
        var runtime = _instance;
        if (runtime == null || runtime._automation == null) return true;
        // Only arrays packed by SendNativeClose are settled here; ordinary
        // chest metadata is untouched.
        try
        {
            StashNativeSnapshot bundle;
            if (!StashNativeSnapshot.TryRead(__2, out bundle)) return true;
            var target = new AutomationAnchor { Scene = __1, X = __0.x, Y = __0.y,
                Z = __0.z, Item = bundle.Item };
            if (!runtime._automation.AcceptNativeStash(target, bundle)) return false;
            // Another editor's snapshot for this storage supersedes the local
            // editor without restoring its opening state.
            if (runtime._nativeEdit != null && runtime._nativeEdit.Target.Equals(target))
                runtime.DiscardNativeChest(false);
            // Native code then applies only the chest bytes from the bundle.
            __2 = bundle.Chest;
            return true;
        }
        catch (Exception error) { runtime._report(error); return false; }
    }

    void DiscardNativeChest(bool restore)
    {
        // With the chest gone, only the session and host reservation are cancelled.
        var edit = _nativeEdit;
        if (edit == null) return;
        if (edit.Chest == null) { FinishNativeCancel(edit); return; }
        // The patched CancelInteract may already finish the edit through AfterNativeCancel. In
        // that case _nativeEdit no longer matches, and the UI close here is skipped.
        edit.Chest.CancelInteract();
        if (ReferenceEquals(_nativeEdit, edit))
        {
            _discardingNative = true;
            try
            {
                if (_session != null && UIHandler.Instance != null)
                    UIHandler.Instance.CloseExternalUI(_session.Ui, false);
            }
            finally { FinishNativeCancel(edit); _discardingNative = false; }
        }
        // Restore the exact bytes the editor had when it opened.
        if (restore && edit.OpeningMeta != null)
        {
            // The opening bytes are converted to a closed saved base before the chest reloads
            // them.
            edit.Chest.meta = StashCoopStock.ClosedSavedBase(edit.OpeningMeta, edit.Slots);
            edit.Chest.ReceiveNewMeta(edit.Chest.meta);
            RegisterInventory.Invoke(edit.Chest, null);
        }
    }

    static void BeforeNativeCancel(Chest __instance, out NativeChestEdit __state)
    {
        var runtime = _instance;
        // Only a cancel of the edit's own chest is tracked. _discardingNative keeps the close
        // hooks out until AfterNativeCancel.
        __state = runtime == null ? null : runtime._nativeEdit;
        if (__state == null || !ReferenceEquals(__state.Chest, __instance))
        { __state = null; return; }
        runtime._discardingNative = true;
        // Drop a held icon from this chest's backpack view before the native
        // cancel runs.
        var held = Inventory.CurrentItemIcon;
        if (held != null && ItemIcon.PrimaryInventory == __instance.playerInventory)
        {
            Inventory.CurrentItemIcon = null;
            held.OnPointerExit(null);
            UnityEngine.Object.Destroy(held.gameObject);
        }
    }

    static void AfterNativeCancel(NativeChestEdit __state)
    {
        if (__state == null || _instance == null) return;
        try { _instance.FinishNativeCancel(__state); }
        finally { _instance._discardingNative = false; }
    }

    void FinishNativeCancel(NativeChestEdit edit)
    {
        // Drops the session and tells the host when still in the edit's world.
        _nativeEdit = null;
        Release();
        if (_automation != null && edit.World == _automation.StashWorld)
            _automation.RequestStash(new AutomationPacket
            { Kind = AutomationPacket.StashSessionCancel, Id = edit.Token,
              Target = edit.Target });
    }

    internal void Initialize(SettingsState settings, Action<Exception> report)
    {
        _settings = settings;
        _report = report;
        // Any missing method makes Patch throw. The catch then removes every hook installed so
        // far.
        try
        {
            if (ChestUi == null || RegisterInventory == null ||
                !StashTabsSession.Bound)
                throw new MissingMemberException("Native stash UI bindings.");
            _hooks = new Harmony("local.modder.sunhaven.croppeek.stashTabs");
            StashSaveWriter.Install(_hooks);
            _crafting = new StashCrafting(report);
            var owner = typeof(StashTabsRuntime);
            Patch(AutomationMethods.StorageInteract, prefix: nameof(BeforeOpen), postfix: nameof(Opened));
            Patch(typeof(UIHandler).GetMethod(
                      nameof(UIHandler.CloseExternalUI),
                      new[] { typeof(GameObject), typeof(bool) }),
                  prefix: nameof(CloseUi));
            Patch(typeof(Chest).GetMethod(nameof(Chest.EndInteract), new[] { typeof(int) }),
                  prefix: nameof(CloseChest), postfix: nameof(ClosedChest));
            Patch(AccessTools.DeclaredMethod(typeof(Chest), "SaveMeta", Type.EmptyTypes),
                  prefix: nameof(BeforeChestMeta));
            Patch(AccessTools.DeclaredMethod(typeof(Chest), "SendNewMeta", new[] { typeof(byte[]) }),
                  prefix: nameof(SendChestMeta));
            Patch(AccessTools.DeclaredMethod(typeof(Chest), "ReceiveNewMeta", new[] { typeof(byte[]) }),
                  prefix: nameof(BeforeReceiveChestMeta));
            // A user can close with E or by walking away.
            Patch(typeof(Chest).GetMethod(nameof(Chest.CancelInteract), Type.EmptyTypes),
                  prefix: nameof(BeforeNativeCancel),
                  postfix: nameof(AfterNativeCancel));
            InstallCollectorOverflow();
            Patch(typeof(GameManager).GetMethod(
                      nameof(GameManager.UpdateDecorationMetaFromRPC),
                      new[] { typeof(Vector3Int), typeof(int), typeof(byte[]) }),
                  prefix: nameof(ReceiveNativeClose));
            Patch(typeof(GameSave).GetMethod(nameof(GameSave.SaveGame),
                Type.EmptyTypes), prefix: nameof(BeforeSave));
            Patch(typeof(GameSave).GetMethod(nameof(GameSave.WriteCharacterToFile),
                    new[] { typeof(bool) }),
                  postfix: nameof(AfterCharacterWrite));
            Patch(AutomationMethods.StorageBreakable, postfix: nameof(Breakable));
            Patch(AutomationMethods.DeleteDecoration,
                  prefix: nameof(BeforeDelete), postfix: nameof(AfterDelete));
            // Keep extra shared tabs when the saved copy remains reachable, and
            // still remove our independent revision/record for the copy.
            Patch(typeof(GameSave).GetMethod(
                      nameof(GameSave.RemoveDecorationFromSave),
                      new[] { typeof(Vector3Int), typeof(int) }),
                  prefix: nameof(BeforeSavedRemove),
                  postfix: nameof(AfterDelete));
            Patch(AccessTools.PropertyGetter(typeof(CraftingTable), "allInventories"),
                  postfix: nameof(CraftingInventories));
            var craftAmount = AccessTools.DeclaredMethod(
                typeof(CraftingTable), "Craft", new[] { typeof(Recipe), typeof(int) });
            _hooks.Patch(craftAmount, prefix: new HarmonyMethod(owner, nameof(BeforeGuestCraft)),
                         finalizer: new HarmonyMethod(owner, nameof(AfterGuestCraft)));
            Patch(AccessTools.DeclaredMethod(typeof(ItemIcon), "MoveBetweenActionBar", Type.EmptyTypes),
                  prefix: nameof(QuickMoveItem));
            Patch(typeof(ItemIcon).GetMethod(
                      nameof(ItemIcon.PickupIcon), new[] { typeof(bool), typeof(bool) }),
                  prefix: nameof(BeforePickup),
                  postfix: nameof(AfterPickup));
            Patch(typeof(ItemIcon).GetMethod(nameof(ItemIcon.DropIcon), Type.EmptyTypes),
                  postfix: nameof(AfterDrop));
            Patch(typeof(ItemIcon).GetMethod(
                      nameof(ItemIcon.AddToIcon), new[] { typeof(int), typeof(ItemIcon) }),
                  prefix: nameof(BeforeStackMerge));
            // An optional type, looked up by name, whose toggle is suppressed for the chest open
            // in a session.
            var exclusion = AccessTools.TypeByName("HiccupsQOLFixes.Features.ChestCraftingExclusion");
            if (exclusion != null)
            {
                var toggle = AccessTools.DeclaredMethod(
                    exclusion, "CreateToggle", new[] { typeof(Chest), typeof(CraftingUI) });
                if (toggle != null) Patch(toggle, prefix: nameof(AllowLegacyCraftingToggle));
            }
            // Set last, so the hooks stay inert until every patch is in place.
            _instance = this;
            BindCoop();
        }
        catch (Exception error)
        {
            if (_hooks != null) _hooks.UnpatchSelf();
            _report(error);
        }
    }

    void Patch(MethodInfo method, string prefix = null, string postfix = null)
    {
        // Names the hook in the error, so a missing native method is identifiable.
        if (method == null) throw new MissingMethodException("Native stash method: " + (prefix ?? postfix));
        var owner = typeof(StashTabsRuntime);
        _hooks.Patch(method,
            prefix: prefix == null ? null : new HarmonyMethod(owner, prefix),
            postfix: postfix == null ? null : new HarmonyMethod(owner, postfix));
    }

    static void Opened(Chest __instance, int __0)
    {
        var runtime = _instance;
        // Runs after the native Interact. Interaction type 0, chests with an existing session and
        // unsupported chests are ignored.
        if (runtime == null || __0 != 0 || runtime._session != null ||
            !AutomationNative.SupportsStashTabs(__instance)) return;
        var request = runtime._shared;
        if (GameManager.Multiplayer)
        {
            var nativeUi = ChestUi.GetValue(__instance) as GameObject;
            // Without a shared request, a fully opened co-op chest may start a native-stash edit.
            // A failure discards it and restores the opening bytes.
            if (request == null)
            {
                if (__instance.Placed && !__instance.IsPrePlaced && nativeUi != null &&
                    nativeUi.activeInHierarchy &&
                    ItemIcon.ExternalInventory == __instance.sellingInventory &&
                    ItemIcon.PrimaryInventory == __instance.playerInventory)
                {
                    var nativeSave = SingletonBehaviour<GameSave>.Instance;
                    try
                    {
                        if (nativeSave != null && nativeSave.CurrentWorld != null)
                            runtime.BeginNativeChest(__instance, nativeUi, nativeSave);
                    }
                    catch (Exception error)
                    {
                        if (runtime._nativeEdit != null) runtime.DiscardNativeChest(true);
                        runtime._report(error); Notice(error.GetBaseException().Message);
                    }
                }
                return;
            }
            // A native UI that did not open leaves the request unstarted and drops it, so TickCoop
            // sends nothing.
            if (request.Chest != __instance || request.Started) return;
            if (nativeUi == null || !nativeUi.activeInHierarchy ||
                ItemIcon.ExternalInventory != __instance.sellingInventory)
            { runtime._shared = null; return; }
            try { runtime.BeginSharedOpen(request, nativeUi); }
            catch (Exception error)
            { runtime.AbandonSharedOpen(); runtime._report(error); Notice(error.GetBaseException().Message); }
            return;
        }
        // Solo sessions start only with the setting on and the native chest UI showing this
        // chest's inventory.
        if (!runtime._settings.ChestTabsEnabled || !__instance.Placed ||
            __instance.IsPrePlaced ||
            __instance.sellingInventory == null ||
            __instance.sellingInventory != ItemIcon.ExternalInventory ||
            __instance.sellingInventory.Items == null || __instance.playerInventory == null)
            return;
        var ui = ChestUi.GetValue(__instance) as GameObject;
        var save = SingletonBehaviour<GameSave>.Instance;
        if (ui == null || !ui.activeInHierarchy || save == null || save.CurrentWorld == null)
            return;
        try { runtime._session = new StashTabsSession(
            __instance, ui, save, runtime._settings, runtime._report, null); }
        catch (Exception error)
        {
            // The vanilla chest has already assumed its open state. Failing
            // our enhancement must not leave it physically locked.
            if (runtime._reportedOpenFailure) return;
            runtime._reportedOpenFailure = true;
            runtime._report(error);
            Notice("Stash tabs could not open. The original chest is available.");
        }
    }

    static StashTabsSession Active
    {
        get { return _instance == null ? null : _instance._session; }
    }

    [HarmonyPriority(Priority.Last)]
    static void CraftingInventories(bool ___useNearbyChests, List<Inventory> __result)
    {
        var runtime = _instance;
        // In multiplayer, storages the runtime marks unavailable are removed before pages are
        // added.
        if (runtime == null || !___useNearbyChests) return;
        var automation = runtime._automation;
        if (GameManager.Multiplayer && automation != null)
            __result.RemoveAll(inventory =>
                StashCrafting.IsStorageUnavailable(inventory, automation));
        bool connected = GameManager.Multiplayer
            ? automation != null && automation.StashEnabled
            : runtime._settings.ChestTabsEnabled;
        if (!connected) return;
        runtime._crafting.AddPages(__result, !GameManager.Multiplayer || GameManager.Host ||
            !runtime._regularCraftIngredients && automation.StashGuestCraftEnabled);
    }

    static bool AllowLegacyCraftingToggle(Chest __0)
    {
        var session = Active;
        // Returns false, skipping the toggle, for the chest open in the session.
        return session == null || session.Chest != __0;
    }

    static bool QuickMoveItem(ItemIcon __instance)
    {
        var session = Active;
        // Returns false to skip the native move while saving, or when the session handled the move
        // itself.
        if (session != null && session.IsSaving) return false;
        return session == null || !session.QuickMove(__instance);
    }

    // Chest close calls SaveMeta before sending replicated metadata and the
    // final close packet. Keep the unchanged old copy until we have explicitly
    // submitted the edited tabs.
    static bool BeforeChestMeta(Chest __instance)
    {
        // A native edit's SaveMeta runs only once prepared. For a shared chest it runs only during
        // capture.
        var nativeEdit = _instance == null ? null : _instance._nativeEdit;
        if (nativeEdit != null && ReferenceEquals(nativeEdit.Chest, __instance))
            return nativeEdit.Prepared;
        var request = _instance == null ? null : _instance._shared;
        if (request != null && ReferenceEquals(request.Chest, __instance))
        {
            if (ReferenceEquals(_instance._capturingSharedMeta, __instance))
                return true;
            // On the in-place host close, native code saves only when the name or color changed.
            // Otherwise the captured snapshot becomes the metadata.
            if (ReferenceEquals(_instance._nativeClosingShared, __instance))
            {
                // If the name or color changed, let native code save; otherwise
                // send only this editor's immutable storage snapshot back.
                var close = AutomationNative.ChestBytes(_instance._nativeClosingSnapshot);
                var current = AutomationNative.Storage(__instance);
                if (close.name != current.name || close.color != current.color)
                    return true;
                __instance.meta = _instance._nativeClosingSnapshot;
                AutomationNative.SetStorageData(__instance, close);
                return false;
            }
            // Otherwise a granted chest keeps the host's base bytes. SaveMeta is always skipped
            // here.
            if (request.Snapshot != null)
                __instance.meta = (byte[])request.Snapshot.Clone();
            return false;
        }
        var session = Active;
        // A solo or native session syncs base slots before the native save.
        if (session != null && session.Chest == __instance) session.SyncBaseSlots();
        return true;
    }

    static void BeforeReceiveChestMeta(Chest __instance)
    {
        var runtime = _instance;
        // Metadata arriving while the open awaits its grant abandons the open.
        if (runtime == null || runtime._closingShared || !runtime.IsOpeningLocally(__instance)) return;
        runtime.AbandonSharedOpen();
        Notice("The chest changed while you had it open. Open it again.");
    }

    static bool InExpandedGrid(ItemIcon icon)
    {
        var session = Active;
        return session != null && icon.slot != null && session.UsesExpandedGrid(icon.slot.inventory);
    }

    static bool BeforePickup(ItemIcon __instance, out bool __state)
    {
        // Pickups are blocked while saving. __state records whether the icon started in the
        // expanded grid.
        __state = false;
        var session = Active;
        if (session != null && session.IsSaving) return false;
        __state = InExpandedGrid(__instance);
        return true;
    }

    static void AfterPickup(ItemIcon __instance, bool __state)
    {
        if (__state && __instance.Dragging) SetExpandedIconStyle(__instance, false);
    }

    static void AfterDrop(ItemIcon __instance)
    {
        if (InExpandedGrid(__instance)) SetExpandedIconStyle(__instance, true);
    }

    static bool BeforeStackMerge(ItemIcon __instance, ItemIcon __1)
    {
        var runtime = _instance;
        // Only co-op sessions are checked. Merges are blocked while saving and between different
        // stored item keys.
        if (runtime == null || runtime._session == null ||
            (runtime._shared == null && runtime._nativeEdit == null)) return true;
        if (runtime._session.IsSaving) return false;
        return __instance.item == null || __1 == null || __1.item == null ||
            AutomationNative.StoredItemKey(__instance.item) ==
            AutomationNative.StoredItemKey(__1.item);
    }

    internal static void SetExpandedIconStyle(ItemIcon icon, bool expanded)
    {
        var prefab = SingletonBehaviour<Prefabs>.Instance;
        var template = prefab == null ? null : prefab.ItemIcon;
        // Both styles are copied from the prefab icon. Expanded art grows by an eighth of its
        // rect, so 64 becomes 72.
        if (template == null) return;
        icon.transform.localScale = template.transform.localScale;
        var sourceArt = ItemArt == null ? null : ItemArt.GetValue(template) as UnityEngine.UI.Image;
        var targetArt = sourceArt == null ? null : ItemArt.GetValue(icon) as UnityEngine.UI.Image;
        if (targetArt != null)
        {
            var source = sourceArt.rectTransform;
            targetArt.rectTransform.sizeDelta = source.sizeDelta +
                (expanded ? source.rect.size * 0.125f : Vector2.zero);
        }
        var sourceText = StackAmount == null ? null : StackAmount.GetValue(template) as TextMeshProUGUI;
        var text = sourceText == null ? null : StackAmount.GetValue(icon) as TextMeshProUGUI;
        if (text == null) return;
        // Apply a 25% multiplier while the item is in the expanded grid.
        float scale = expanded ? ExpandedAmountScale : 1f;
        text.fontSizeMax = sourceText.fontSizeMax * scale;
        text.fontSize = sourceText.fontSize * scale;
    }

    static bool CloseUi(GameObject __0)
    {
        var session = Active;
        // Closes started by this class pass through.
        if (session == null || session.Ui != __0 || _instance._closingShared ||
            _instance._discardingNative) return true;
        // A live native editor still needs its close callback to snapshot
        // tabs.
        if (_instance._nativeEdit != null)
            return _instance.PrepareNativeClose(session);
        // A solo session closes only if PrepareClose succeeds. A shared close always blocks the
        // native close and runs CloseShared.
        if (_instance._shared == null) return session.PrepareClose();
        _instance.CloseShared();
        return false;
    }

    // Final backup: if another mod closed the chest UI without firing the
    // visible close method, EndInteract still receives it.
    static bool CloseChest(Chest __instance, bool ___interacting, out StashTabsSession __state)
    {
        // __state carries the session to ClosedChest only when the native close is allowed to
        // proceed.
        var session = Active;
        __state = session != null && session.Chest == __instance ? session : null;
        if (_instance != null)
        {
            if (_instance._closingShared || _instance._discardingNative)
            { __state = null; return true; }
        }
        if (__state != null && _instance._nativeEdit != null)
        {
            // A close without the native interacting flag must not persist a
            // possibly mismatched editor. Snapshot only a deliberate handoff.
            if (!___interacting) { __state = null; return true; }
            if (_instance.PrepareNativeClose(__state)) return true;
            __state = null;
            return false;
        }
        if (__state != null && _instance._shared != null)
        { __state = null; _instance.CloseShared(); return false; }
        if (__state == null || __state.PrepareClose()) return true;
        __state = null;
        return false;
    }

    static void ClosedChest(StashTabsSession __state)
    {
        // Ignored if the session was already replaced or released.
        if (__state == null || Active != __state) return;
        if (_instance._nativeEdit != null) _instance.FinishNativeClose(_instance._nativeEdit);
        else _instance.Release();
    }

    static bool BeforeSave()
    {
        var session = Active;
        // A native edit never blocks saving. A shared session tries to close first, and the save
        // proceeds only if the session is gone.
        if (session == null || _instance._nativeEdit != null) return true;
        if (_instance._shared != null)
        {
            _instance.CloseShared(false);
            return Active == null;
        }
        if (!session.PrepareClose()) return false;
        var ui = UIHandler.Instance;
        if (ui == null) return false;
        ui.CloseExternalUI(session.Ui, false);
        return Active == null;
    }

    internal static bool Protects(Chest chest)
    {
        // True when a tab-capable chest's saved record reports it cannot move.
        if (!AutomationNative.SupportsStashTabs(chest)) return false;
        var save = SingletonBehaviour<GameSave>.Instance;
        return save != null && save.CurrentWorld != null &&
               !StashTabsData.CanMove(save.GetProgressStringWorld(
                   StashTabsData.Key(AutomationNative.Anchor(chest))));
    }

    static void Breakable(Chest __instance, ref bool __result)
    {
        // Never makes a chest breakable. It only turns true to false for the open chest or a
        // protected one.
        if (!__result) return;
        var session = Active;
        if ((session != null && session.Chest == __instance) || Protects(__instance))
            __result = false;
    }

    // Block removing an open chest or one whose extra tabs still hold items.
    static bool BeforeDelete(
        GameManager __instance, Vector3Int __0, int __2, Decoration __6,
        out AutomationAnchor? __state)
    {
        // Only removals in the active scene are checked. __state passes the anchor to AfterDelete
        // only when removal proceeds.
        __state = null;
        if (__2 != ScenePortalManager.ActiveSceneIndex) return true;
        var decoration = __6 == null ? __instance.GetObjectSubTile(__0) : __6;
        var chest = decoration as Chest;
        if (!AutomationNative.SupportsStashTabs(chest)) return true;
        var session = Active;
        if (session != null && session.Chest == chest) return false;
        var target = AutomationNative.Anchor(chest);
        var save = SingletonBehaviour<GameSave>.Instance;
        string tabs = save == null || save.CurrentWorld == null ? null :
            save.GetProgressStringWorld(StashTabsData.Key(target));
        if (!StashTabsData.CanMove(tabs) && !StoragePickupNative.AllowsTabRemoval(target, tabs))
        {
            Notice("Empty the extra stash tabs before removing this chest.");
            return false;
        }
        __state = target;
        return true;
    }

    static void AfterDelete(AutomationAnchor? __state)
    {
        // Records are cleared only once no saved copy remains.
        if (!__state.HasValue || AutomationNative.Saved(__state.Value) != null) return;
        var save = SingletonBehaviour<GameSave>.Instance;
        if (save == null || save.CurrentWorld == null) return;
        string key = StashTabsData.Key(__state.Value);
        string tabs = save.GetProgressStringWorld(key);
        // The native record is gone. Empty a clean tab record.
        if (!string.IsNullOrEmpty(tabs) && StashTabsData.CanMove(tabs))
            save.SetProgressStringWorld(key, "", false);
        string revision = StashCoopStock.RevisionKey(__state.Value);
        if (!string.IsNullOrEmpty(save.GetProgressStringWorld(revision)))
            save.SetProgressStringWorld(revision, "", false);
    }

    static bool BeforeSavedRemove(GameSave __instance, Vector3Int __0, int __1,
        out AutomationAnchor? __state)
    {
        // A saved position with id zero or below passes through untracked.
        __state = null;
        var world = __instance.CurrentWorld;
        Dictionary<DecorationKey, DecorationPositionData> scene;
        DecorationPositionData saved;
        if (world == null || !world.Decorations.TryGetValue((short)__1, out scene) ||
            !scene.TryGetValue(new DecorationKey((ushort)__0.x, (ushort)__0.y, (sbyte)__0.z), out saved) ||
            saved.id <= 0) return true;
        var target = new AutomationAnchor { Scene = __1, X = __0.x, Y = __0.y,
            Z = __0.z, Item = saved.id };
        var automation = AutomationRuntime.Instance;
        // Deny removal while a storage lease still owns the exact chest.
        if (automation != null && automation.StashBusy(target)) return false;
        string tabs = __instance.GetProgressStringWorld(StashTabsData.Key(target));
        if (!StashTabsData.CanMove(tabs) &&
            !StoragePickupNative.AllowsTabRemoval(target, tabs)) return false;
        // Cleanup is queued only when a tab record or revision exists.
        if (!string.IsNullOrEmpty(tabs) ||
            !string.IsNullOrEmpty(__instance.GetProgressStringWorld(
                StashCoopStock.RevisionKey(target))))
            __state = target;
        return true;
    }

    internal static void Notice(string message)
    {
        var notice = SingletonBehaviour<NotificationStack>.Instance;
        // Nothing is shown without a notification stack.
        if (notice != null) notice.SendNotification(message, 0, 0, true, false);
    }

    void Release()
    {
        // The field is cleared before Dispose, so re-entrant calls see no session.
        var session = _session;
        _session = null;
        if (session != null) session.Dispose();
    }

    /// <summary>
    /// Throttles escrow recovery notices. It is reset whenever the escrow changes.
    /// </summary>
    readonly StashRecoveryNotice _recoveryNotice = new StashRecoveryNotice();

    void LateUpdate()
    {
        // Only the registered instance ticks the writer and sessions.
        if (_instance == this)
        {
            try { StashSaveWriter.Tick(); }
            catch (Exception error) { _report(error); }
            TickCoop();
            TickNativeChest();
        }
        if (_session != null) _session.Tick();
    }

    void OnDestroy()
    {
        if (_instance == this)
        {
            // A native edit is discarded and a shared one cancelled before the runtime's handlers
            // are detached.
            DiscardNativeChest(true);
            CancelShared();
            if (_automation != null)
            {
                _automation.StashMessage -= SharedMessage;
                _automation.StashOpeningBase = null;
                _automation.HasLocalNativeStashEdit = null;
                _automation.StashWriterBusy = null;
                _automation.WriteStashSave = null;
                _automation.WriteCraftCheckpoint = null;
                _automation.EnableStashProtocol(false);
            }
            if (_session != null && _session.Ui != null &&
                _session.Ui.activeInHierarchy && UIHandler.Instance != null)
                UIHandler.Instance.CloseExternalUI(_session.Ui, false);
            Release();
            _instance = null;
        }
        // Hooks are removed even when this was not the live instance.
        if (_hooks != null) _hooks.UnpatchSelf();
    }
}
