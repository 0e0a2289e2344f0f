/*
 * Links placed crafting stations to storage chests and moves finished station output into them,
 * coordinating every player in a session through AutomationWire. The host keeps the authoritative
 * AutomationData in _data, saves it in world progress and broadcasts it; each player acts on the
 * decoded copy in _view. A transfer runs as Prepare, a host Lock that every actor acknowledges,
 * Grant, a collection Result held in a per-character outbox until a Receipt, and then Delivery
 * into the chest. Harmony hooks refuse interaction, breaking and deletion of objects that are
 * locked or hold pending output. The same runtime also hosts shared chest-tab leases, guest
 * crafting from shared chests and native chest reservations.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Text;
using HarmonyLib;
using Mirror;
using UnityEngine;
using Wish;

namespace MelveLin;

/// <summary>
/// Runs early in the frame (order -9500), so Update's lock expiry, host publication and Work come
/// before default-order scripts. Initialize publishes the component as Instance, and the static
/// Harmony guards read it from there.
/// </summary>
[DefaultExecutionOrder(-9500)]
public sealed class AutomationRuntime:MonoBehaviour
{
    /// <summary>
    /// Shared Harmony instance for the five guard patches. Shutdown calls UnpatchSelf on it, which
    /// removes every patch registered under this id.
    /// </summary>
    private static readonly Harmony Hooks=new Harmony("local.welmebex.sunhaven.melvelin.automation.guards");
    /// <summary>
    /// Round-robin start index into _view.Jobs for WorkPending. After a job is requested, the
    /// cursor moves one past it. With three jobs and the cursor at 2, the next scan tries indexes
    /// 2, 0, 1, so one stuck job does not keep the others waiting.
    /// </summary>
    private int _pendingCursor;
    /// <summary>
    /// Static handle for the Harmony guards. While it is null, before Initialize or after Shutdown,
    /// every guard lets the game's own behaviour run.
    /// </summary>
    internal static AutomationRuntime Instance;
    private SettingsState _settings;
    /// <summary>
    /// When _blocked returns true, CanUse and CanCollect both fail, so no hover, linking or
    /// collection work runs. _report receives only the first exception passed to Error.
    /// </summary>
    private Func<bool> _blocked;
    private Action<Exception> _report;
    private Action<string> _trace;
    private AutomationWire _wire;
    private AutomationCollection _collection;
    private AutomationNotifications _notifications;
    private MouseActionInput _mouse;
    /// <summary>
    /// World object last seen by Update. A different reference means another world was loaded, and
    /// all per-world state is rebuilt.
    /// </summary>
    private WorldData _world;
    /// <summary>
    /// _data is the host's persisted copy, changed only in host paths and written by Save. _view is
    /// the copy decoded from the latest State packet that carried data, and Work, overlays, menus
    /// and guards read it on every player. Both start empty.
    /// </summary>
    private AutomationData _data=new AutomationData(), _view=new AutomationData();
    /// <summary>
    /// The host's single in-flight transfer. While it is set, new Prepare and StorageRules requests
    /// are ignored, Bind is refused and PruneLinks waits.
    /// </summary>
    private Operation _active;
    /// <summary>
    /// Client view of host Lock packets, keyed by token. _lockUntil gives each lock a 45 second
    /// local lifetime, so a Release that never arrives still ends it. Work starts nothing while any
    /// entry exists.
    /// </summary>
    private readonly Dictionary<string, AutomationPacket> _locks=new Dictionary<string, AutomationPacket>();
    private readonly Dictionary<string, float> _lockUntil=new Dictionary<string, float>();
    /// <summary>
    /// Per-station status text for the menu and overlay. SelectOutput, Work and PreparationFailed
    /// write it. It is pruned when a State no longer lists the station's link.
    /// </summary>
    private readonly Dictionary<AutomationAnchor, string> _status=new Dictionary<AutomationAnchor, string>();
    /// <summary>
    /// Flips on every Work call, so pending deliveries and new output take turns going first.
    /// </summary>
    private bool _pendingFirst=true;
    /// <summary>
    /// Per-station time before which Work skips new output. PreparationFailed sets it 3 seconds
    /// ahead.
    /// </summary>
    private readonly Dictionary<AutomationAnchor, float> _preparationRetry=new Dictionary<AutomationAnchor, float>();
    /// <summary>
    /// Per-job retry time and waiting text for deliveries that could not move yet. Both are keyed
    /// by job id, and PruneFallback removes them once the job leaves the view.
    /// </summary>
    private readonly Dictionary<string, float> _deliveryRetry=new Dictionary<string, float>();
    private readonly Dictionary<string, string> _deliveryStatus=new Dictionary<string, string>();
    /// <summary>
    /// Collection runs still in progress, keyed by job id. A repeated Grant for the same job does
    /// not start a second run while the first is not Done.
    /// </summary>
    private readonly Dictionary<string, AutomationCollection.Run> _runs=new Dictionary<string, AutomationCollection.Run>();
    /// <summary>
    /// Transfer notices waiting to be shown. _feedbackSeen with its FIFO _feedbackOrder remembers
    /// the last 1024 notice ids, so a repeated packet is queued once.
    /// </summary>
    private readonly List<TransferFeedback> _feedback=new List<TransferFeedback>();
    private readonly HashSet<string> _feedbackSeen=new HashSet<string>();
    private readonly Queue<string> _feedbackOrder=new Queue<string>();
    private AutomationQueueHooks _queueHooks;
    /// <summary>
    /// Host-side dedupe of attribution packets by "actor|id". _originOrder bounds it to the newest
    /// 4096 keys.
    /// </summary>
    private readonly HashSet<string> _originSeen=new HashSet<string>();
    private readonly Queue<string> _originOrder=new Queue<string>();
    /// <summary>
    /// Host shared-chest sessions, at most one per chest anchor. An entry makes StashBusy true for
    /// that chest.
    /// </summary>
    private readonly Dictionary<AutomationAnchor, StashLease> _stashLeases=new Dictionary<AutomationAnchor, StashLease>();
    /// <summary>
    /// Client side: maps a chest anchor to the lease id this player last answered ready for.
    /// StashLeaseHeld compares against it, and StashRelease removes it only for the same id.
    /// </summary>
    private readonly Dictionary<AutomationAnchor, string> _stashLocks=new Dictionary<AutomationAnchor, string>();
    /// <summary>
    /// Per owner, the last shared-chest or guest-craft commit accepted without a persistent
    /// receipt. A replayed commit with the same id and chest is still answered as committed.
    /// </summary>
    private readonly Dictionary<string, AutomationPacket> _stashMemoryReceipts=new Dictionary<string, AutomationPacket>();
    /// <summary>
    /// Per owner, the single outstanding guest-craft grant. It expires 12 seconds after it is
    /// issued.
    /// </summary>
    private readonly Dictionary<string, StashCraftGrant> _stashCraftGrants=new Dictionary<string, StashCraftGrant>();
    /// <summary>
    /// Host reservations for native chest edits, one per chest. A reserved chest reports StashBusy,
    /// so automation and shared-chest leases keep off it.
    /// </summary>
    private readonly Dictionary<AutomationAnchor, NativeStashOwner> _nativeStashOwners=new
        Dictionary<AutomationAnchor, NativeStashOwner>();
    /// <summary>
    /// One-shot cache filled by RememberStash. ReadStashTabs can then return tabs that are already
    /// decoded instead of decoding the same record again.
    /// </summary>
    private StashHandoff _recentStash;
    /// <summary>
    /// Client flags taken from the host's State bits. _publishedStash records what the host last
    /// broadcast, so Publish can tell when it changed.
    /// </summary>
    private bool _stashReady,_publishedStash,_stashSortReady;
    /// <summary>
    /// Hooks supplied from outside. StashWriterBusy defers commits while a save is running.
    /// StashOpeningBase gives the base a chest was opened with. WriteStashSave receives the
    /// commit's finish callback, which takes null on success or the failure.
    /// </summary>
    internal Func<bool> StashWriterBusy;
    internal Func<Wish.Chest,byte[]> StashOpeningBase;
    internal Action<GameSave,Action<Exception>> WriteStashSave;
    private bool _stashCraftReady,_publishedStashCraft;
    internal Action<GameSave> WriteCraftCheckpoint;
    private bool _nativeStashReady,_publishedNativeStash;
    /// <summary>
    /// Host query: does the local player still have a native chest window for this chest and token?
    /// TickNativeStash uses it to find host edits that have lost their window.
    /// </summary>
    internal Func<AutomationAnchor,string,bool> HasLocalNativeStashEdit;
    /// <summary>
    /// Link selection state. _selected is the station picked by the first link press, and
    /// _selectionCharacter is the character that picked it; a character switch clears the
    /// selection. _bindId is the pending Bind request id, valid until _bindUntil.
    /// </summary>
    private Wish.CraftingTable _selected;
    private CharacterData _selectionCharacter;
    private string _bindId;
    private float _bindUntil;
    /// <summary>
    /// Set when automation used a right-click. It stays set only while the right button is held or
    /// being released, so the click does not reach the game.
    /// </summary>
    private bool _cancelMouse;
    private bool _show;
    private Wish.Decoration _hover;
    private string _message;
    /// <summary>
    /// Timestamps in unscaled time: message expiry, next Work, next host view tick, end of the wait
    /// after a request, and next hover pick.
    /// </summary>
    private float _messageUntil,_nextWork,_nextView,_requestUntil,_nextHover;
    /// <summary>
    /// _failed latches after the first error and disables automation for the session. _disposed is
    /// set by Shutdown. _loaded means the current world's data has been decoded.
    /// </summary>
    private bool _failed,_disposed,_loaded;
    /// <summary>
    /// Host session id from the last State. A new id means a new host session, and locks, stash
    /// locks and feedback are cleared.
    /// </summary>
    private string _epoch;
    /// <summary>
    /// Null means not yet known or not yet published. This forces the first Publish, and it makes
    /// clients wait for the host's link policy before linking.
    /// </summary>
    private bool? _publishedReady,_publishedHostOnlyLinks,_hostOnlyLinks;

	/// <summary>
	/// Marker put in a Result's Name when the pending items are reported as already in the player's
	/// inventory. CaptureResult then removes the job instead of capturing it.
	/// </summary>
	private const string ExternalRecovery = "MelveLin.Automation.ExternalCollection.v1";
	internal const string StashBusyNotice = "Chest is busy at the moment.";
	/// <summary>
	/// Name given to the StashLock sent to the player who opened the chest. That player records the
	/// lock but sends no check back.
	/// </summary>
	private const string StashOpeningLock = "local-open";
	internal string Title { get; private set; }
    internal string Details { get; private set; }
    internal bool HasOverlay { get { return _show; } }
    /// <summary>
    /// True while a station is selected or a message is still showing.
    /// </summary>
    internal bool HasInteractionOverlay { get { return _selected!=null || Time.unscaledTime<_messageUntil; } }
    internal bool CancellingMouse { get { return _cancelMouse; } }

    /// <summary>
    /// Sets Instance before the patches, so the guards see the runtime as soon as they are active.
    /// Any failure goes to Error, which latches _failed and reports once. If the craft-queue hooks
    /// fail, this is only traced, and origin attribution from queued crafts stays off.
    /// </summary>
    internal void Initialize(
        SettingsState settings,
        Func<bool> blocked,
        Action<Exception> report,
        Action<string> trace=null)
    {
        _settings=settings;
        _blocked=blocked;
        _report=report;
        _trace=trace;
        Instance=this;
        try
        {
            // Collection routines run as coroutines started on this component.
            _collection=new AutomationCollection(
                delegate(System.Collections.IEnumerator routine)
                {
                    StartCoroutine(routine);
                },Trace);
            // Server handles requests on the host. Client handles everything the host sends. Wire
            // errors go to Error.
            _wire=new AutomationWire(Server,Client,Error);
            _notifications=new AutomationNotifications(Trace);
            try
            {
                _queueHooks=new AutomationQueueHooks(
                    QueuedCraft,
                    QueueSnapshot);
            }
            catch(Exception e)
            {
                Trace("Craft notification tracking unavailable: "+e.Message);
            }
            // Predicate that MouseActionInput consults to decide when mouse input belongs to
            // automation. It reads the right button while a station is selected or a cancel is in
            // progress, and the link and unlink hotkeys while they are held or released.
            _mouse=new MouseActionInput(delegate
            {
                return CanUse() && ((_selected!=null||_cancelMouse) &&
                    HotkeyInput.MouseHeldOrReleased((int)KeyCode.Mouse1)||
                    _settings.AutomationEnabled &&
                    HotkeyInput.MouseHeldOrReleased(
                        _settings.KeyFor(HotkeyAction.AutomationLink)) ||
                    HotkeyInput.MouseHeldOrReleased(
                        _settings.KeyFor(HotkeyAction.AutomationUnlink)));
            });
            // Prefix guards on station and storage interaction. Returning false skips the game's
            // handler while a lock names the object.
            Hooks.Patch(
                AutomationMethods.StationInteract,
                new HarmonyMethod(typeof(AutomationRuntime),
                    nameof(GuardStation)),null,null,null,null);
            Hooks.Patch(
                AutomationMethods.StorageInteract,
                new HarmonyMethod(typeof(AutomationRuntime),
                    nameof(GuardChest)),null,null,null,null);
            // Postfix guards on the two breakable checks force the answer to false while the
            // object is locked or has a pending job.
            Hooks.Patch(
                AutomationMethods.StationBreakable,null,
                new HarmonyMethod(typeof(AutomationRuntime),
                    nameof(GuardBreak)),null,null,null);
            Hooks.Patch(
                AutomationMethods.StorageBreakable,null,
                new HarmonyMethod(typeof(AutomationRuntime),
                    nameof(GuardBreak)),null,null,null);
            // Prefix on decoration deletion. It decides whether the removal may go ahead and, on
            // the host, drops links that pointed into the removed area.
            Hooks.Patch(
                AutomationMethods.DeleteDecoration,
                new HarmonyMethod(typeof(AutomationRuntime),
                    nameof(GuardDelete)),null,null,null,null);
        }
        catch(Exception e)
        {
            Error(e);
        }
    }

    /// <summary>
    /// A loaded chest gives placement based on its live inventory. An unloaded one falls back to
    /// the link's stored slot rules. Either way, before is the starting chest state.
    /// </summary>
    private AutomationNative.Destination Destination(AutomationLink link,byte[] before)
    {
        Wish.Chest chest=AutomationNative.Live(link.Target) as Wish.Chest;
        if(chest==null)
            return AutomationNative.Placement(link.Rules,before,link.Slots);
        return AutomationNative.Placement(chest,before,link.Slots);
    }

    /// <summary>
    /// Chooses which completed entries to collect. It passes a destination's Add to
    /// _collection.Selection as the capacity test: chest-tab routing when StashDestination applies,
    /// otherwise plain placement. The collection's SelectionNotice becomes the station's status,
    /// and a null notice clears it. An empty order means nothing fits.
    /// </summary>
    private string SelectOutput(AutomationLink link,CraftingTableData craft,
        byte[] before,bool allowPlaceables)
    {
        AutomationStashDestination stash=StashDestination(link,before);
        Func<Wish.ItemAmount,int> add=stash!=null?
            new Func<Wish.ItemAmount,int>(stash.Add):
            new Func<Wish.ItemAmount,int>(Destination(link,before).Add);
        string order=_collection.Selection(craft.completeItems,allowPlaceables,add);
        if(_collection.SelectionNotice==null)
            _status.Remove(link.Source);
        else
            _status[link.Source]=_collection.SelectionNotice;
        return order;
    }

    /// <summary>
    /// True while some job for the station is not yet Captured. In that state the items have left
    /// the station but the host holds no Result, so Bind and Unlink refuse.
    /// </summary>
    private static bool Collecting(AutomationData data,AutomationAnchor source)
    {
        return data.Jobs.Exists(delegate(AutomationJob job)
        {
            return job.Source.Equals(source)&&!job.Captured;
        });
    }

    /// <summary>
    /// Interactive use requires a live, non-failed runtime, loaded settings, no external block and
    /// a player the game lets the user control.
    /// </summary>
    private bool CanUse()
    {
        return !_disposed && !_failed && isActiveAndEnabled &&
                _settings!=null && !_blocked() &&
                GameplayGate.CanControl(Player.Instance);
    }

    /// <summary>
    /// Collection may also run while the player is resting, through
    /// BedRuntime.CanCollectWhileResting, even when the player cannot be controlled.
    /// </summary>
    private bool CanCollect()
    {
        return CanUse() ||
            !_disposed && !_failed && isActiveAndEnabled &&
                _settings!=null && !_blocked() &&
                BedRuntime.CanCollectWhileResting;
    }

    /// <summary>
    /// Returning false cancels opening the station while any lock packet references it.
    /// </summary>
    private static bool GuardStation(Wish.CraftingTable __instance)
    {
        return Instance==null || !Instance.Locked(AutomationNative.Anchor(__instance));
    }

    private static bool GuardChest(Wish.Chest __instance)
    {
        return Instance==null || !Instance.Locked(AutomationNative.Anchor(__instance));
    }

    /// <summary>
    /// Reports storage as in use whenever the runtime is missing, not loaded or failed. Otherwise
    /// the storage is in use when it is automation-locked, held by a shared-chest session, has a
    /// pending job, or is named by any link as station or storage.
    /// </summary>
    internal static bool StorageInUse(AutomationAnchor a)
    {
        AutomationRuntime runtime=Instance;
        return runtime==null||!runtime._loaded||runtime._failed||
            runtime.StashUnavailable(a)||runtime._view.HasPending(a)||
            runtime._view.Links.Exists(delegate(AutomationLink l)
                { return l.Target.Equals(a)||l.Source.Equals(a); });
    }

    /// <summary>
    /// Postfix that leaves the game's answer alone, except that it forces false while the object is
    /// locked or has a pending job.
    /// </summary>
    private static void GuardBreak(Wish.Decoration __instance,ref bool __result)
    {
        if(Instance!=null&&(Instance.Locked(AutomationNative.Anchor(__instance))||
            Instance._view.HasPending(AutomationNative.Anchor(__instance))))
            __result=false;
    }

    /// <summary>
    /// Linear scan of the lock packets. A match on either the source or the target counts.
    /// </summary>
    private bool Locked(AutomationAnchor a)
    {
        foreach(AutomationPacket p in _locks.Values)
        {
            if(p.Source.Equals(a)||p.Target.Equals(a))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// __0 is the area's corner, __1 its size and __2 its scene. An anchor is hit when it lies
    /// inside the half-open box: corner (10,5) with size (2,3) covers x 10 to 11 and y 5 to 7.
    /// Removal is refused while a job, lock, stash lock or stash lease touches the box.
    /// </summary>
    private static bool GuardDelete(Vector3Int __0,Vector2Int __1,int __2)
    {
        var runtime=Instance;
        if(runtime==null||runtime._wire==null||!runtime._loaded||runtime._failed)
            return true;
        Predicate<AutomationAnchor> hit=delegate(AutomationAnchor a)
        {
            return a.Scene==__2&&a.X>=__0.x&&a.X<__0.x+__1.x&&
                a.Y>=__0.y&&a.Y<__0.y+__1.y;
        };
        foreach(AutomationJob job in runtime._view.Jobs)
        {
            if(hit(job.Source)||hit(job.Target))
            {
                // Only pending jobs produce a message. The other refusals below are silent.
                runtime.Tell("Collected output is waiting. Deliver or relink it before removing this object.");
                return false;
            }
        }
        foreach(AutomationPacket p in runtime._locks.Values)
        {
            if(hit(p.Source)||hit(p.Target))
                return false;
        }
        foreach(AutomationAnchor key in runtime._stashLocks.Keys)
        {
            if(hit(key))
                return false;
        }
        foreach(AutomationAnchor key in runtime._stashLeases.Keys)
        {
            if(hit(key))
                return false;
        }
        // On the host, links touching the removed box are dropped, and then origins whose station
        // is in the box or whose link is now gone. Save and publish run when a link was removed.
        if(runtime._wire.IsHost)
        {
            int removed=runtime._data.Links.RemoveAll(delegate(AutomationLink l)
            {
                return hit(l.Source)||hit(l.Target);
            });
            runtime._data.Origins.RemoveAll(delegate(AutomationOrigin o)
            {
                return hit(o.Source)||runtime._data.Link(o.Source)==null;
            });
            if(removed>0)
            {
                runtime.Save();
                runtime.Publish(true);
            }
        }
        return true;
    }

    /// <summary>
    /// Per-frame driver. Leaving a world suspends input, and entering a different world resets
    /// per-world state and loads its data. After that it ticks the wire, expires locks and, on the
    /// host, runs stash and view upkeep. Hover picking, linking and Work are throttled by timers.
    /// Any exception goes to Error and ends automation for the session.
    /// </summary>
    private void Update()
    {
        if(_disposed||_wire==null)
            return;
        try
        {
            GameSave gameSave=GameSave.Instance;
            Player player=Player.Instance;
            // Nothing runs outside a world, in the main menu, or without the local owned player.
            // Selection and queued notices are dropped.
            if(gameSave==null||gameSave.CurrentWorld==null||
                GameSave.CurrentCharacter==null||player==null||
                player.IsMainMenuPlayer||!player.IsOwner)
            {
                Suspend();
                _feedback.Clear();
                return;
            }
            // A new world object arrived, so every per-world table and timer is cleared before
            // loading. Locks, retries, statuses and origin dedupe from the previous world do not
            // carry over.
            if(!object.ReferenceEquals(_world,gameSave.CurrentWorld))
            {
                ClearStashWorld();
                _world=gameSave.CurrentWorld;
                _loaded=false;
                Suspend();
                ClearFeedback();
                _originSeen.Clear();
                _originOrder.Clear();
                _locks.Clear();
                _lockUntil.Clear();
                _status.Clear();
                _preparationRetry.Clear();
                _deliveryRetry.Clear();
                _deliveryStatus.Clear();
                _active=null;
                _requestUntil=0;
                _publishedReady=null;
                _publishedHostOnlyLinks=null;
                _hostOnlyLinks=null;
                // Each character gets one owner id, generated once as a 32-digit GUID and kept in
                // character progress. Links and jobs are matched to players by this id.
                string owner=gameSave.GetProgressStringCharacter("MelveLin.Automation.Owner");
                if(string.IsNullOrEmpty(owner))
                {
                    owner=Guid.NewGuid().ToString("N");
                    gameSave.SetProgressStringCharacter("MelveLin.Automation.Owner",owner);
                }
                _wire.Owner=owner;
                // World data is stored as base64, and a missing entry starts empty. The view stays
                // empty until a State with data arrives.
                string raw=gameSave.GetProgressStringWorld(AutomationData.ProgressKey);
                _data=string.IsNullOrEmpty(raw)? new AutomationData():
                    AutomationData.Decode(Convert.FromBase64String(raw),true);
                _view=new AutomationData();
                _loaded=true;
            }
            if(!_loaded)
                return;
            _wire.Tick(gameSave);
            ShowFeedback();
            // Expired locks are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating it throws.
            List<string> ended=new List<string>();
            foreach(KeyValuePair<string,float> pair in _lockUntil)
            {
                if(Time.unscaledTime>pair.Value)
                    ended.Add(pair.Key);
            }
            foreach(string id in ended)
            {
                _locks.Remove(id);
                _lockUntil.Remove(id);
            }
            if(_wire.IsHost)
            {
                // Host upkeep. The active transfer is released once it expires or once not all
                // peers are ready. Native stash checks, state publication and link pruning run
                // once a second.
                TickStashHost();
                if(_active!=null&&(Time.unscaledTime>_active.Expires||!_wire.AllReady))
                    Release();
                if(Time.unscaledTime>=_nextView)
                {
                    _nextView=Time.unscaledTime+1f;
                    TickNativeStash();
                    Publish(false);
                    if(!_failed)
                        PruneLinks();
                }
            }
            _cancelMouse=_cancelMouse&&
                HotkeyInput.MouseHeldOrReleased((int)KeyCode.Mouse1);
            // The selection is dropped when automation is off, when another character is now
            // current, or when the selected station is no longer usable or saved.
            if(!_settings.AutomationEnabled||
                _selectionCharacter!=null&&
                    (!object.ReferenceEquals(_selectionCharacter,
                        GameSave.CurrentCharacter)||_selected==null||
                     !ObjectPicker.IsUsable(_selected)||
                     AutomationNative.Saved(AutomationNative.Anchor(_selected))==null))
                ClearSelection();
            // Without control, the overlay and hover are cleared. Collection can still continue
            // while resting, on the same 0.75 second cadence and after any request wait.
            if(!CanUse())
            {
                _show=false;
                _hover=null;
                _nextHover=0;
                if(CanCollect()&&
                    Time.unscaledTime>=_nextWork&&
                    Time.unscaledTime>=_requestUntil&&_wire.Ready)
                {
                    _nextWork=Time.unscaledTime+0.75f;
                    Work();
                }
                return;
            }
            // A Bind that gets no Notice within 5 seconds is abandoned, so the player can try
            // again.
            if(_bindId!=null&&Time.unscaledTime>_bindUntil)
            {
                _bindId=null;
                Tell("Link confirmation timed out. Try again.",true);
            }
            bool cancelLink=Input.GetKeyDown(KeyCode.Escape)&&
                _selected!=null&&_bindId==null;
            bool startLink=_settings.AutomationEnabled&&
                HotkeyInput.Pressed(_settings.KeyFor(HotkeyAction.AutomationLink));
            bool startUnlink=HotkeyInput.Pressed(
                _settings.KeyFor(HotkeyAction.AutomationUnlink));
            bool pick=HotkeyInput.Pressed((int)KeyCode.Mouse1);
            // Hover picking runs only when something can use it: a key press, a selection,
            // existing links or a showing message. It runs at most every 0.08 seconds unless a key
            // was just pressed. An NPC under the cursor takes priority and leaves _hover empty.
            if(startLink||startUnlink||_selected!=null||_view.Links.Count>0||
                Time.unscaledTime<_messageUntil)
            {
                if(startLink||startUnlink||pick||Time.unscaledTime>=_nextHover)
                {
                    _hover=null;
                    _nextHover=Time.unscaledTime+.08f;
                    ObjectReader.UpdateTargets();
                    GameManager g=GameManager.Instance;
                    if(g!=null&&player.Camera!=null)
                    {
                        ScreenHover.BeginRead(player.Camera);
                        string unusedNpc;
                        if(!NpcReader.TryRead(player.Camera,out unusedNpc))
                        {
                            _hover=ObjectPicker.Find(g,player.Camera);
                        }
                    }
                }
                else if(_hover!=null&&!ObjectPicker.IsUsable(_hover))
                    _hover=null;
            }
            else
            {
                _hover=null;
                _nextHover=0;
            }
            // A right-click while a station is selected cancels linking. The exception is a link
            // key press in the same frame over usable storage. _cancelMouse then keeps the click
            // from reaching the game.
            bool rightCanceledLink=pick&&
                _selected!=null&&_bindId==null;
            if(rightCanceledLink)
            {
                if(!startLink||
                    !UsableStorage(_hover as Wish.Chest))
                {
                    cancelLink=true;
                    _cancelMouse=true;
                }
            }
            if(cancelLink)
            {
                ClearSelection();
                Tell("Linking cancelled.",true);
            }
            else if(startLink)
                LinkHover();
            else if(startUnlink)
                UnlinkHover();
            else if(_selected==null&&_bindId==null)
            {
                // With nothing selected, a right-click on a linked station toggles it between Auto
                // and Manual.
                if(pick&&_hover is Wish.CraftingTable&&
                    _view.Link(AutomationNative.Anchor(_hover))!=null)
                {
                    _cancelMouse=true;
                    ToggleMode();
                }
            }
            // Work runs every 0.75 seconds once any request's 5 second wait has passed. Tell, a
            // Release and a new epoch end that wait early by zeroing _requestUntil.
            if(Time.unscaledTime>=_nextWork&&
                Time.unscaledTime>=_requestUntil&&_wire.Ready&&!_failed)
            {
                _nextWork=Time.unscaledTime+0.75f;
                Work();
            }
            Overlay();
        }
        catch(Exception e)
        {
            Error(e);
        }
    }

    /// <summary>
    /// Shows the text in the overlay for 4 seconds and ends the request wait, so the next Work is
    /// not held back. With notify, it also posts a notification, and failures there are ignored.
    /// </summary>
    private void Tell(string text,bool notify=false,int item=0,
        Wish.Chest appearance=null)
    {
        _message=text;
        _messageUntil=Time.unscaledTime+4;
        _requestUntil=0;
        if(!notify)
            return;
        try
        {
            NotificationStack stack=NotificationStack.Instance;
            if(stack!=null)
                _notifications.Send(stack,"Automation: "+text,item,appearance);
        }
        catch{}
    }

    /// <summary>
    /// Latches _failed, clears selection and overlay, and marks the wire unhealthy. Only the first
    /// error is reported; later ones are absorbed.
    /// </summary>
    private void Error(Exception error)
    {
        bool first=!_failed;
        _failed=true;
        ClearSelection();
        _show=false;
        if(_wire!=null)
            _wire.Healthy=false;
        if(first&&_report!=null)
            _report(error);
    }

    /// <summary>
    /// Never throws to its caller, so tracing cannot break the path that calls it.
    /// </summary>
    private void Trace(string message)
    {
        try
        {
            if(_trace!=null)
                _trace(message);
        }
        catch{}
    }

    /// <summary>
    /// Linking takes two presses. The first, over a placed station, selects it. The second, over
    /// usable storage, sends Bind. Non-host players must first learn the host's policy, and they
    /// are refused when links are host-only. While a Bind is pending, further presses are ignored.
    /// </summary>
    private void LinkHover()
    {
        if(!_wire.IsHost&&_hostOnlyLinks==true)
        {
            ClearSelection();
            Tell("Host can only Link Automation.",true);
            return;
        }
        if(!_wire.Ready)
        {
            Tell("Waiting for the same Brivaria QoL on every player.",true);
            return;
        }
        if(!_wire.IsHost&&!_hostOnlyLinks.HasValue)
        {
            ClearSelection();
            Tell("Waiting for host link permission.",true);
            return;
        }
        if(_bindId!=null)
            return;
        if(_selected==null)
        {
            Wish.CraftingTable table=_hover as Wish.CraftingTable;
            if(table==null||!table.Placed||table.IsPrePlaced||
                AutomationNative.Saved(AutomationNative.Anchor(table))==null)
            {
                Tell("Hover a placed crafting/cooking station first.",true);
                return;
            }
            _selected=table;
            _selectionCharacter=GameSave.CurrentCharacter;
            Tell("Station selected: "+ObjectNames.Get(table),
                true,table.id);
        }
        else
        {
            if(!ObjectPicker.IsUsable(_selected))
            {
                ClearSelection();
                Tell("Station unavailable. Select it again.",true);
                return;
            }
            Wish.Chest chest=_hover as Wish.Chest;
            if(!UsableStorage(chest))
            {
                Tell("Hover a placed chest, closet or fridge.",true);
                return;
            }
            // Slots is capped by both the chest's maximum and its actual item list, and the
            // captured slot rules use the same count. The host answers with a Notice carrying this
            // id.
            _bindId=Guid.NewGuid().ToString("N");
            _bindUntil=Time.unscaledTime+5;
            _wire.Request(new AutomationPacket
            {
                Kind=AutomationWire.Bind,
                Id=_bindId,
                World=_view.World,
                Source=AutomationNative.Anchor(_selected),
                Target=AutomationNative.Anchor(chest),
                Name=ObjectNames.Get(chest),
                Slots=Math.Min(chest.sellingInventory.maxSlots,
                    chest.sellingInventory.Items.Count),
                Data=AutomationSlots.Capture(chest,
                    Math.Min(chest.sellingInventory.maxSlots,
                        chest.sellingInventory.Items.Count))
            });
        }
    }

    /// <summary>
    /// Storage must be a supported chest type placed by a player rather than pre-placed. It also
    /// needs an inventory and a saved record.
    /// </summary>
    private static bool UsableStorage(Wish.Chest chest)
    {
        return AutomationNative.Supported(chest) && chest.Placed &&
            !chest.IsPrePlaced&&
            chest.sellingInventory!=null&&
            AutomationNative.Saved(AutomationNative.Anchor(chest))!=null;
    }

    /// <summary>
    /// Sends an unlink request for the hovered station. Ownership and pending-output checks are
    /// made on the host.
    /// </summary>
    private void UnlinkHover()
    {
        if(!_wire.Ready)
        {
            Tell("Waiting for the same Brivaria QoL on every player.",true);
            return;
        }
        if(!(_hover is Wish.CraftingTable))
        {
            Tell("Hover a linked station to unlink it.",true);
            return;
        }
        _wire.Request(new AutomationPacket
        {
            Kind=AutomationWire.Unlink,
            World=_view.World,
            Source=AutomationNative.Anchor(_hover),
        });
    }

    /// <summary>
    /// Requests the opposite of the Manual flag currently in the view. The host confirms with a
    /// Notice.
    /// </summary>
    private void ToggleMode()
    {
        if(!_wire.Ready)
        {
            Tell("Waiting for the same Brivaria QoL on every player.",true);
            return;
        }
        AutomationAnchor source=AutomationNative.Anchor(_hover);
        AutomationLink link=_view.Link(source);
        if(link==null)
            return;
        _wire.Request(new AutomationPacket
        {
            Kind=AutomationWire.Mode,
            World=_view.World,
            Source=source,
            Flag=!link.Manual,
        });
    }

    /// <summary>
    /// Text id for an anchor: scene 3, position (10,5,0) and item 7 give "3:10:5:0:7". Menu rows
    /// and notice keys use it.
    /// </summary>
    private static string LinkId(AutomationAnchor a)
    {
        return string.Concat(a.Scene,":",a.X,":",a.Y,":",a.Z,":",a.Item);
    }

    /// <summary>
    /// inspectFailed lets the menu list links after a failure. The check still requires a loaded,
    /// current world and an owned player outside the main menu.
    /// </summary>
    private bool CanManage(bool inspectFailed=false)
    {
        GameSave save=GameSave.Instance;
        Player player=Player.Instance;
        return !_disposed&&(!_failed||inspectFailed)&&_loaded&&
            _wire!=null&&save!=null&&
            object.ReferenceEquals(_world,save.CurrentWorld)&&
            GameSave.CurrentCharacter!=null&&
            player!=null&&player.IsOwner&&!player.IsMainMenuPlayer;
    }

    /// <summary>
    /// Only the host may edit the policy. A client knows the policy once a State has set
    /// _hostOnlyLinks.
    /// </summary>
    internal AutomationPermission GetLinkPermission()
    {
        bool host=_wire!=null&&_wire.IsHost;
        return new AutomationPermission
        {
            CanEdit=host,
            Known=host||CanManage(true)&&_hostOnlyLinks.HasValue,
            HostOnly=host?_settings.AutomationHostOnlyLinks:
                _hostOnlyLinks.GetValueOrDefault(),
        };
    }

    /// <summary>
    /// Returns null when links cannot be managed. Each row's blocker is chosen by priority: failed
    /// session, other owner, pending job, lock, then unready peers. Rows with a blocker cannot be
    /// unlinked. Rows sort by station name in the current culture, with ties broken by id, so equal
    /// names keep a stable order.
    /// </summary>
    internal AutomationLinkRow[] GetLinks()
    {
        if(!CanManage(true))
            return null;
        List<AutomationLinkRow> rows=new List<AutomationLinkRow>();
        foreach(AutomationLink link in _view.Links)
        {
            Wish.Decoration station=AutomationNative.Live(link.Source);
            Wish.Decoration storage=AutomationNative.Live(link.Target);
            AutomationJob job=_view.Job(link.Source);
            string blocked=_failed? "Automation unavailable this session":
                link.Owner!=_wire.Owner? "Managed by linking player":
                job!=null? Collecting(_view,link.Source)?
                    "Collection pending / recovery":
                    "Output waiting; deliver or relink first":
                Locked(link.Source)? "Transfer in progress":
                !_wire.Ready? "Waiting for compatible players":null;
            string waiting=WaitingStatus(link);
            rows.Add(new AutomationLinkRow
            {
                Id=LinkId(link.Source),
                Station=station!=null? ObjectNames.Get(station):
                    ObjectNames.ItemLabel(link.Source.Item),
                Storage=storage!=null? ObjectNames.Get(storage):link.TargetName,
                Details=(link.Manual?"Manual":"Auto")+
                    " | Area "+link.Source.Scene+" ("+link.Source.X+", "+link.Source.Y+")"+
                    (blocked!=null?" | "+blocked+(waiting==null?"":" | "+waiting):
                     waiting==null?"":" | "+waiting),
                CanUnlink=blocked==null,
            });
        }
        rows.Sort(delegate(AutomationLinkRow a,AutomationLinkRow b)
            {
                int name=string.Compare(a.Station,b.Station,
                    StringComparison.CurrentCulture);
                return name!=0?name:string.CompareOrdinal(a.Id,b.Id);
            });
        return rows.ToArray();
    }

    /// <summary>
    /// Sends Unlink for the first link whose id matches. The host performs all checks.
    /// </summary>
    internal void UnlinkFromMenu(string id)
    {
        if(!CanManage())
            return;
        foreach(AutomationLink link in _view.Links)
        {
            if(LinkId(link.Source)==id)
            {
                _wire.Request(new AutomationPacket
                {
                    Kind=AutomationWire.Unlink,
                    World=_view.World,
                    Source=link.Source,
                });
                break;
            }
        }
    }

    /// <summary>
    /// Returns the chest bytes used as the Prepare baseline. A live chest gives its storage
    /// snapshot, and a chest in the current scene that is not live is still loading, so this waits.
    /// Otherwise the saved bytes must decode and must not be marked in use; they are cloned so
    /// later edits do not change the baseline. Each AutomationWaitException becomes a status and a
    /// later retry.
    /// </summary>
    private byte[] StorageSnapshot(AutomationLink link)
    {
        if(StashBusy(link.Target))
            throw new AutomationWaitException("Storage is in use — automation will retry.");
        Wish.Chest livePersonal=AutomationNative.Live(link.Target) as Wish.Chest;
        if(livePersonal!=null)
            return AutomationNative.StorageSnapshot(livePersonal);
        if(link.Target.Scene==ScenePortalManager.ActiveSceneIndex)
            throw new AutomationWaitException("Waiting for storage to load.");
        AutomationSlots.Read(link.Rules,link.Slots);
        DecorationPositionData saved=
            AutomationNative.Saved(link.Target);
        if(saved==null||saved.meta==null)
            throw new AutomationWaitException("Storage unavailable.");
        ChestData chest=AutomationNative.ChestBytes(saved.meta);
        if(chest==null||chest.inUse)
            throw new AutomationWaitException("Storage is in use or synchronizing.");
        return (byte[])saved.meta.Clone();
    }

    /// <summary>
    /// A live station gives its current crafting data, unless a player has it open. A station in
    /// the current scene that is not live is still loading. Otherwise the saved queue is advanced
    /// to the current craft clock.
    /// </summary>
    private CraftingTableData Output(AutomationLink link)
    {
        Wish.CraftingTable live=
            AutomationNative.Live(link.Source) as Wish.CraftingTable;
        if(live!=null)
        {
            if(AutomationNative.IsOpening(live))
                throw new AutomationWaitException("Station is in use.");
            return AutomationNative.Crafting(live);
        }
        if(link.Source.Scene==ScenePortalManager.ActiveSceneIndex)
            throw new AutomationWaitException("Waiting for station to load.");
        AutomationSlots.Read(link.Rules,link.Slots);
        DecorationPositionData saved=
            AutomationNative.Saved(link.Source);
        if(saved==null||saved.meta==null)
            throw new AutomationWaitException("Station unavailable.");
        return AutomationNative.Advance(saved.meta,
            AutomationNative.CraftClock());
    }

    /// <summary>
    /// First sends one StorageRules update when a loaded, free chest of this player's links has
    /// slot rules that differ from the stored ones. Then, taking turns through _pendingFirst, it
    /// resumes a pending job or prepares new output for an Auto link owned here. It sends at most
    /// one request per call, and nothing while a lock is held.
    /// </summary>
    private void Work()
    {
        if(_locks.Count!=0)
            return;
        foreach(AutomationLink link in _view.Links)
        {
            if(link.Owner!=_wire.Owner||
                link.Target.Scene!=ScenePortalManager.ActiveSceneIndex)
                continue;
            try
            {
                Wish.Chest chest=AutomationNative.Live(link.Target)
                    as Wish.Chest;
                if(chest==null||AutomationNative.Storage(chest)==null||
                    AutomationNative.Storage(chest).inUse)
                    continue;
                byte[] rules=AutomationSlots.Capture(chest,link.Slots);
                if(AutomationNative.Equal(rules,link.Rules))
                    continue;
                _wire.Request(new AutomationPacket
                {
                    Kind=AutomationWire.StorageRules,
                    World=_view.World,
                    Source=link.Source,
                    Target=link.Target,
                    Data=rules,
                });
                return;
            }
            catch(AutomationWaitException){}
        }
        // On a call with _pendingFirst true, pending jobs go first and the call stops if one was
        // requested. The next call prepares new output first and tries pending jobs only after
        // that. With automation disabled, only pending jobs are tried.
        bool pendingFirst=_pendingFirst;
        _pendingFirst=!_pendingFirst;
        if(pendingFirst&&WorkPending())
            return;
        if(!_settings.AutomationEnabled)
        {
            if(!pendingFirst)
                WorkPending();
            return;
        }
        foreach(AutomationLink link in _view.Links)
        {
            if(link.Manual||link.Owner!=_wire.Owner)
                continue;
            // Skips stations that already have a job, unless that job is captured and waiting for
            // delivery.
            if(!CanStartOutput(link.Source))
                continue;
            float delayed;
            if(_preparationRetry.TryGetValue(link.Source,out delayed)&&
                Time.unscaledTime<delayed)
                continue;
            AutomationPacket? request=null;
            try
            {
                CraftingTableData output=Output(link);
                // No completed items clears the status and the retry time. More than
                // MaxCompletedEntries leaves a status asking for manual collection.
                if(output==null||output.completeItems==null)
                    continue;
                if(output.completeItems.Count==0)
                {
                    _status.Remove(link.Source);
                    _preparationRetry.Remove(link.Source);
                    continue;
                }
                if(output.completeItems.Count>AutomationData.MaxCompletedEntries)
                {
                    _status[link.Source]=
                        "Completed backlog exceeds the automation safety limit. Collect some output manually.";
                    continue;
                }
                // The storage bytes travel in Extra, so the host and peers compare against the
                // same baseline.
                byte[] before=StorageSnapshot(link);
                string order=SelectOutput(
                    link,output,before,_settings.AutomationAllowStations);
                // An empty order means nothing fits. SelectOutput has already set the reason as
                // the status.
                if(order.Length==0)
                {
                    _preparationRetry.Remove(link.Source);
                    continue;
                }
                byte[] data=AutomationNative.CraftBytes(output);
                _preparationRetry.Remove(link.Source);
                AutomationPacket packet=new AutomationPacket
                {
                    Kind=AutomationWire.Prepare,
                    World=_view.World,
                    Source=link.Source,
                    Target=link.Target,
                    Data=data,
                    Extra=before,
                };
                // Encoding inside the try means an encoding failure goes to PreparationFailed for
                // this station rather than out of Work.
                packet.Encode();
                request=packet;
            }
            catch(AutomationWaitException notReady)
            {
                // A wait becomes status text, and the station is tried again on a later call.
                // Other failures pause the station for 3 seconds.
                _status[link.Source]=notReady.Message;
            }
            catch(Exception error)
            {
                PreparationFailed(link.Source,error);
            }
            if(request!=null)
            {
                Request(request.Value);
                return;
            }
        }
        if(!pendingFirst)
            WorkPending();
    }

    /// <summary>
    /// Scans the jobs once, starting at _pendingCursor. It sends Prepare with the job id for the
    /// first job owned here whose link exists and whose storage is ready. Captured jobs inside
    /// their delivery retry window are skipped. Returns whether a request was sent.
    /// </summary>
    private bool WorkPending()
    {
        int count=_view.Jobs.Count;
        for(int step=0;step<count;++step)
        {
            int index=(_pendingCursor+step)%count;
            AutomationJob job=_view.Jobs[index];
            if(job.Owner!=_wire.Owner)
                continue;
            AutomationLink link=_view.Link(job.Source);
            float delayed;
            if(link==null||
                job.Captured&&_deliveryRetry.TryGetValue(job.Id,out delayed)&&
                    Time.unscaledTime<delayed)
                continue;
            try
            {
                // Only the throw matters here. Loading, busy or unavailable storage puts the job
                // on a 3 second wait with that text.
                StorageSnapshot(link);
                _pendingCursor=(index+1)%count;
                Request(new AutomationPacket
                {
                    Kind=AutomationWire.Prepare,
                    Id=job.Id,
                    Source=job.Source,
                    Target=job.Target,
                });
                return true;
            }
            catch(AutomationWaitException notReady)
            {
                WaitDelivery(job,notReady.Message);
                continue;
            }
            catch(Exception error)
            {
                WaitDelivery(job,
                    "Currently unsupported transfer — saved output kept safely.");
                PreparationFailed(job.Source,error);
                continue;
            }
        }
        return false;
    }

    /// <summary>
    /// A station may start new output only when each of its jobs is captured and already has a
    /// delivery status, meaning the job is waiting for room.
    /// </summary>
    private bool CanStartOutput(AutomationAnchor source)
    {
        foreach(AutomationJob job in _view.Jobs)
        {
            if(job.Source.Equals(source)&&
                (!job.Captured||!_deliveryStatus.ContainsKey(job.Id)))
                return false;
        }
        return true;
    }

    /// <summary>
    /// The delivery is retried after 3 seconds, and the message shows through WaitingStatus.
    /// </summary>
    private void WaitDelivery(AutomationJob job,string message)
    {
        _deliveryRetry[job.Id]=Time.unscaledTime+3;
        _deliveryStatus[job.Id]=message;
    }

    /// <summary>
    /// Combines the station status with the first matching job's delivery text. The delivery text
    /// comes first, and identical texts are shown once.
    /// </summary>
    private string WaitingStatus(AutomationLink link)
    {
        string current;
        _status.TryGetValue(link.Source,out current);
        foreach(AutomationJob job in _view.Jobs)
        {
            string delayed;
            if(job.Source.Equals(link.Source)&&
                _deliveryStatus.TryGetValue(job.Id,out delayed))
                return string.IsNullOrEmpty(current)||delayed==current?delayed:
                    delayed+"\n"+current;
        }
        return current;
    }

    /// <summary>
    /// Drops retry and status entries whose job no longer appears in the view. The second loop
    /// catches status entries that never had a retry time.
    /// </summary>
    private void PruneFallback()
    {
        foreach(string id in new List<string>(_deliveryRetry.Keys))
        {
            if(_view.Job(id)==null)
            {
                _deliveryRetry.Remove(id);
                _deliveryStatus.Remove(id);
            }
        }
        foreach(string id in new List<string>(_deliveryStatus.Keys))
        {
            if(_view.Job(id)==null)
                _deliveryStatus.Remove(id);
        }
    }

    /// <summary>
    /// Traces only when the status changes to this text, so a repeatedly failing station logs once
    /// until something else is shown. Every call delays the next attempt by 3 seconds.
    /// </summary>
    private void PreparationFailed(AutomationAnchor source,Exception error)
    {
        const string status=
            "Currently unsupported transfer — output kept safely. Other stations can continue.";
        string current;
        if(!_status.TryGetValue(source,out current)||current!=status)
            Trace("Output preparation paused for station "+source.Item+
                " at "+LinkId(source)+": "+error);
        _status[source]=status;
        _preparationRetry[source]=Time.unscaledTime+3;
    }

    /// <summary>
    /// Stamps the current world and opens a 5 second wait before Work sends again.
    /// </summary>
    private void Request(AutomationPacket p)
    {
        p.World=_view.World;
        _requestUntil=Time.unscaledTime+5;
        _wire.Request(p);
    }

    /// <summary>
    /// Chooses one overlay by priority: selection instructions, a recent message, a hovered linked
    /// station, then a hovered supported chest with its linked stations.
    /// </summary>
    private void Overlay()
    {
        _show=false;
        Title="Automation Chest";
        Details=null;
        if(_selected!=null)
        {
            _show=true;
            Details="Station: "+ObjectNames.Get(_selected)+
                (_bindId!=null?"\nWaiting for link confirmation.":
                 "\nHover storage and press "+HotkeyInput.Label(
                     _settings.KeyFor(HotkeyAction.AutomationLink))+".\nRight-click or Esc to cancel.");
        }
        else if(Time.unscaledTime<_messageUntil)
        {
            _show=true;
            Details=_message;
        }
        else if(_hover is Wish.CraftingTable)
        {
            AutomationAnchor stationAnchor=AutomationNative.Anchor(_hover);
            AutomationLink link=_view.Link(stationAnchor);
            if(link!=null)
            {
                _show=true;
                Title=ObjectNames.Get(_hover);
                Wish.Chest targetObject=AutomationNative.Live(link.Target) as Wish.Chest;
                Details="Output storage: "+(targetObject!=null?
                    ObjectNames.Get(targetObject):link.TargetName)+
                    "\nAutomation: "+LinkStatus(link);
            }
        }
        else if(AutomationNative.Supported(_hover as Wish.Chest))
        {
            AutomationAnchor storageAnchor=AutomationNative.Anchor(_hover);
            // Station names are grouped in culture order, and at most 8 distinct names are shown,
            // each with a count. With 12 links across 10 names, if the first 8 names cover 9
            // links, the overlay shows 8 names and "+3 more". The status is shown when shared,
            // otherwise as "Mixed".
            SortedDictionary<string,int> stations=
                new SortedDictionary<string,int>(
                    StringComparer.CurrentCulture);
            int count=0;
            string aggregate=null;
            foreach(AutomationLink link in _view.Links)
            {
                if(!link.Target.Equals(storageAnchor))
                    continue;
                Wish.Decoration station=AutomationNative.Live(link.Source);
                string name=station!=null?ObjectNames.Get(station):null;
                if(string.IsNullOrWhiteSpace(name))
                    name=ObjectNames.ItemLabel(link.Source.Item);
                int existing;
                stations.TryGetValue(name,out existing);
                stations[name]=existing+1;
                ++count;
                string status=LinkStatus(link);
                aggregate=aggregate==null?status:
                    aggregate==status?status:
                    "Mixed (see Automation Chest)";
            }
            if(count>0)
            {
                List<string> visible=new List<string>();
                int visibleCount=0;
                foreach(KeyValuePair<string,int> pair in stations)
                {
                    if(visible.Count==8)
                        break;
                    visible.Add(pair.Key+
                        (pair.Value>1? " ("+pair.Value+")":""));
                    visibleCount+=pair.Value;
                }
                _show=true;
                Title=ObjectNames.Get(_hover);
                Details="Linked to: "+String.Join(", ",visible.ToArray())+(visibleCount<count?("\n+"+(count-visibleCount)+" more in Automation Chest"):"")+
                    "\nAutomation: "+aggregate;
            }
        }
    }

    /// <summary>
    /// Manual wins first, then missing storage or storage in use, then unready peers, the paused
    /// setting, another owner and the job stage. A waiting text from WaitingStatus replaces the
    /// computed status.
    /// </summary>
    private string LinkStatus(AutomationLink link)
    {
        AutomationJob job=_view.Job(link.Source);
        Wish.Chest target=AutomationNative.Live(link.Target)
            as Wish.Chest;
        if(link.Manual)
        {
            return job!=null? "Manual after current transfer":
                "Manual collection (right-click for Auto)";
        }
        if(target==null)
            return "Storage unavailable";
        if(AutomationNative.Storage(target)!=null&&
            AutomationNative.Storage(target).inUse)
            return "Storage in use";
        string status=!_wire.Ready? "Waiting for compatible players":
            !_settings.AutomationEnabled? "Paused":
            link.Owner!=_wire.Owner? "Managed by linking player":
            job!=null? job.Captured?
                "Stored output waiting for delivery":
                "Collection pending — bonuses will not reroll":
            "Active";
        string waiting=WaitingStatus(link);
        return waiting??status;
    }

    /// <summary>
    /// Host only. Encode(true) pairs with Decode(..., true) at world load, while State sends the
    /// Encode(false) form.
    /// </summary>
    private void Save()
    {
        GameSave.Instance.SetProgressStringWorld(AutomationData.ProgressKey,
            Convert.ToBase64String(_data.Encode(true)),false);
    }

    /// <summary>
    /// Guest crafting can be hosted only when shared chests can be hosted and every peer supports
    /// it.
    /// </summary>
    private bool CanHostStashCraft => CanHostStash && _wire.AllStashCraft;

    /// <summary>
    /// Full host state for clients. Flag says all peers are ready and the host has not failed.
    /// Slots carries bit 1 for host-only links plus the stash capability flags. Id is the wire
    /// session, which clients use as the epoch.
    /// </summary>
    private AutomationPacket State()
    {
        return new AutomationPacket
        {
            Kind=AutomationWire.State,
            World=_data.World,
            Id=_wire.Session,
            Data=_data.Encode(false),
            Flag=_wire.AllReady&&!_failed,
            Slots=(_settings.AutomationHostOnlyLinks?1:0)|
                (CanHostStash?AutomationWire.StashReadyFlag|AutomationWire.StashTabSettingsReadyFlag:0)|(CanHostStashCraft?AutomationWire.StashCraftReadyFlag:0)|
                (CanHostNativeStash?AutomationWire.StashNativeReadyFlag:0),
        };
    }

    /// <summary>
    /// An unforced call broadcasts only when one of the five published values has changed since the
    /// last broadcast. Forced calls always broadcast and follow data changes.
    /// </summary>
    private void Publish(bool force=true)
    {
        bool ready=_wire.AllReady&&!_failed;
        bool linkPolicy=_settings.AutomationHostOnlyLinks;
        bool stash=CanHostStash;
        bool stashCraft=CanHostStashCraft;
        bool nativeStash=CanHostNativeStash;
        if(!force&&_publishedReady==ready&&
            _publishedHostOnlyLinks==linkPolicy&&
            _publishedStash==stash&&_publishedStashCraft==stashCraft&&
            _publishedNativeStash==nativeStash)
            return;
        _publishedReady=ready;
        _publishedHostOnlyLinks=linkPolicy;
        _publishedStash=stash;_publishedStashCraft=stashCraft;
        _publishedNativeStash=nativeStash;
        _wire.Broadcast(State());
    }


    /// <summary>
    /// Sends a message from the host to one player. Client reads Slots and Target too: a completed
    /// value of 3 with a Target marks a successful link.
    /// </summary>
    private void Notice(int actor,string text,bool notify=false,
        AutomationAnchor source=default(AutomationAnchor),
        string request=null,int completed=0,
        AutomationAnchor target=default(AutomationAnchor))
    {
        _wire.Send(actor,new AutomationPacket
        {
            Kind=AutomationWire.Notice,
            World=_data.World,
            Name=text,
            Flag=notify,
            Source=source,Id=request,Slots=completed,Target=target,
        });
    }

    /// <summary>
    /// Encodes first, so an oversized packet throws before anything changes. It then writes the
    /// meta on the host and broadcasts it; non-host clients apply Meta packets themselves.
    /// </summary>
    private void Apply(AutomationAnchor a,byte[] bytes)
    {
        AutomationPacket packet=new AutomationPacket
        {
            Kind=AutomationWire.Meta,
            World=_data.World,
            Source=a,
            Data=bytes,
        };
        packet.Encode();
        Trace("Metadata apply begin: scene "+a.Scene+", item "+a.Item);
        GameManager.Instance.UpdateDecorationMetaFromRPC(
            AutomationNative.Position(a),a.Scene,bytes);
        Trace("Metadata apply end: scene "+a.Scene+", item "+a.Item);
        _wire.Broadcast(packet);
    }

    /// <summary>
    /// Skipped while a transfer runs. Removes links whose station or storage record is gone unless
    /// the station has a pending job, then removes origins that have neither a link nor a job.
    /// Saves and publishes only if a link was removed.
    /// </summary>
    private void PruneLinks()
    {
        if(_active!=null)
            return;
        int removed=_data.Links.RemoveAll(delegate(AutomationLink l)
            {
                return !_data.HasPending(l.Source)&&
                    (AutomationNative.Saved(l.Source)==null||
                     AutomationNative.Saved(l.Target)==null);
            });
        _data.Origins.RemoveAll(delegate(AutomationOrigin origin)
        {
            return _data.Link(origin.Source)==null&&
                _data.Job(origin.Source)==null;
        });
        if(removed>0)
        {
            Save();
            Publish(true);
        }
    }

    /// <summary>
    /// Clears _active first. Clients drop their lock and request wait when the Release with this
    /// token arrives.
    /// </summary>
    private void Release()
    {
        if(_active==null)
            return;
        string token=_active.Token;
        _active=null;
        _wire.Broadcast(new AutomationPacket
        {
            Kind=AutomationWire.Release,
            World=_data.World,
            Id=token,
        });
    }

    /// <summary>
    /// Host dispatcher. Hello is answered even after a failure. Everything else needs a healthy
    /// runtime, the same world and a known peer owner. Any exception is sent back to the requester
    /// as a Notice.
    /// </summary>
    private void Server(int actor,AutomationPacket p)
    {
        if(!_wire.IsHost||!_loaded)
            return;
        try
        {
            if(p.Kind==AutomationWire.Hello)
            {
                AutomationPacket state=State();
                // A peer already on this world gets the state without its data, so it keeps its
                // current view.
                if(p.World==_data.World)
                    state.Data=new byte[0];
                _wire.Send(actor,state);
                return;
            }
            if(_failed)
                return;
            if(p.World!=_data.World)
                return;
            string owner=_wire.PeerOwner(actor);
            if(owner==null)
                return;
            if(IsStashPacket(p.Kind))
            {
                ReceiveStash(actor,owner,p);
                return;
            }
            if(p.Kind==AutomationWire.Attribution)
            {
                RecordOrigin(actor,owner,p);
                return;
            }
            if(p.Kind==AutomationWire.Result)
            {
                CaptureResult(actor,owner,p);
                return;
            }
            if(p.Kind==AutomationWire.Delivery)
            {
                Delivery(actor,owner,p);
                return;
            }
            // Acknowledgements of the active Lock. Stale tokens are ignored, each actor is counted
            // once, and Grant runs when the last one arrives.
            if(p.Kind==AutomationWire.Ack)
            {
                if(_active==null||_active.Token!=p.Id)
                    return;
                // After the grant, a refusal from the collecting player ends the transfer.
                if(_active.Granted&&actor==_active.Actor&&!p.Flag)
                {
                    Release();
                    return;
                }
                if(!_active.Waiting.Contains(actor))
                    return;
                bool hasSnapshot=p.Extra!=null&&p.Extra.Length>0;
                // Any refusal, or a requester without a storage snapshot, cancels the transfer
                // with a retry notice.
                if(!p.Flag||(actor==_active.Actor&&!hasSnapshot))
                {
                    Notice(_active.Actor,
                        "Station or storage is busy. Automation will retry.");
                    Release();
                    return;
                }
                if(hasSnapshot)
                {
                    // Bit 2 of Slots means the actor has the chest loaded. It counts only if the
                    // host also places that actor in the chest's area. Unloaded snapshots from
                    // other actors are ignored; the requester's is kept.
                    bool chestLoaded=(p.Slots&2)!=0&&
                        _wire.InArea(actor,_active.Request.Target.Scene);
                    if(!chestLoaded&&actor!=_active.Actor)
                        hasSnapshot=false;
                    // In a background transfer, the requester's snapshot of an unloaded chest must
                    // equal the saved bytes taken at lock time.
                    if(hasSnapshot&&!chestLoaded&&_active.Background&&
                        !AutomationNative.Equal(p.Extra,_active.SavedBefore))
                    {
                        Notice(_active.Actor,
                            "Storage changed during background preparation. Retrying.");
                        Release();
                        return;
                    }
                    // Two snapshots from loaded chests that differ mean players see different
                    // contents, so the transfer waits.
                    if(hasSnapshot&&_active.StorageSnapshot!=null&&
                        _active.StorageLive)
                    {
                        if(chestLoaded&&
                            !AutomationNative.Equal(
                                _active.StorageSnapshot,p.Extra))
                        {
                            Notice(_active.Actor,
                                "Storage is synchronizing. Automation will retry.");
                            Release();
                            return;
                        }
                    }
                    if(hasSnapshot)
                    {
                        // The snapshot is stored when none is stored yet, when this one comes from
                        // a loaded chest, or while the stored one does not.
                        if(_active.StorageSnapshot==null||chestLoaded||
                            !_active.StorageLive)
                        {
                            _active.StorageSnapshot=p.Extra;
                            _active.StorageLive=chestLoaded;
                        }
                    }
                }
                // Bit 1 means the actor has the station loaded. Among such actors in the station's
                // area, the smallest actor id wins: with answers from actor 5 and then actor 2,
                // actor 2's station bytes are kept.
                if((p.Slots&1)!=0&&
                    _wire.InArea(actor,_active.Request.Source.Scene)&&
                    p.Data!=null&&p.Data.Length>0&&
                    actor<_active.SourceActor)
                {
                    _active.SourceSnapshot=p.Data;
                    _active.SourceActor=actor;
                }
                // For a new collection, the requester's answer supplies the station bytes and the
                // order string.
                if(actor==_active.Actor&&_active.Job==null)
                {
                    AutomationPacket request=_active.Request;
                    request.Data=p.Data;
                    request.Name=p.Name;
                    _active.Request=request;
                }
                _active.Waiting.Remove(actor);
                if(_active.Waiting.Count==0)
                    Grant();
                return;
            }
            // Under the host-only policy, a guest's Bind throws, and the message reaches the guest
            // as a Notice.
            if(p.Kind==AutomationWire.Bind&&
                _settings.AutomationHostOnlyLinks&&
                !_wire.IsHostActor(actor))
            {
                throw new InvalidOperationException(
                    "Host can only Link Automation.");
            }
            if(!_wire.AllReady)
            {
                Notice(actor,
                    "Waiting for the same Brivaria QoL on every player.",
                    p.Kind==AutomationWire.Bind||p.Kind==AutomationWire.Unlink,p.Source,p.Id);
                return;
            }
            // Bind, Mode and StorageRules require the sender to be in the station's area. Other
            // kinds skip this check.
            if((p.Kind==AutomationWire.Bind||p.Kind==AutomationWire.Mode||p.Kind==AutomationWire.StorageRules)&&
                !_wire.InArea(actor,p.Source.Scene))
            {
                NetworkGamePlayer areaPlayer=_wire.PlayerFor(actor);
                Trace("Area check rejected kind "+p.Kind+
                    ", actor "+actor+", station area "+p.Source.Scene+
                    ", native area "+(areaPlayer==null?-1:areaPlayer.scene)+
                    "; waiting for a matching loaded-area report.");
                throw new InvalidOperationException(
                    "Stay in the station's area to manage automation.");
            }
            // Stores new slot rules for the owner's link when no transfer is running. The bytes
            // are read with the link's slot count before anything is stored. If Save fails, the
            // old rules are restored before the exception is rethrown.
            if(p.Kind==AutomationWire.StorageRules)
            {
                AutomationLink rulesLink=_data.Link(p.Source);
                if(_active!=null||rulesLink==null||
                    rulesLink.Owner!=owner||
                    !rulesLink.Target.Equals(p.Target))
                    return;
                AutomationSlots.Read(p.Data,rulesLink.Slots);
                if(AutomationNative.Equal(rulesLink.Rules,p.Data))
                    return;
                byte[] previousRules=rulesLink.Rules;
                rulesLink.Rules=p.Data;
                try
                {
                    Save();
                }
                catch
                {
                    rulesLink.Rules=previousRules;
                    throw;
                }
                Publish();
                return;
            }
            // If Save fails, the old flag is restored. Switching to Manual also releases a
            // matching transfer that is not yet granted.
            if(p.Kind==AutomationWire.Mode)
            {
                AutomationLink modeLink=_data.Link(p.Source);
                if(modeLink==null)
                    return;
                bool previousManual=modeLink.Manual;
                modeLink.Manual=p.Flag;
                try
                {
                    Save();
                }
                catch
                {
                    modeLink.Manual=previousManual;
                    throw;
                }
                if(modeLink.Manual&&_active!=null&&
                    !_active.Granted&&
                    _active.Request.Source.Equals(modeLink.Source))
                    Release();
                Publish();
                Notice(actor,
                    modeLink.Manual?
                        "Manual collection. Chest link kept.":
                        "Auto collection enabled.",
                    true,p.Source);
                return;
            }
            // Creates or retargets the station's link. Refused while a transfer runs, when the two
            // ends are in different scenes or unsaved, when slots fall outside 1 to 512, when
            // another owner holds the link, while collecting, or at MaxLinks. Existing jobs for
            // the station move to the new target.
            if(p.Kind==AutomationWire.Bind)
            {
                if(_active!=null)
                    throw new InvalidOperationException(
                        "A collection is finishing. Try linking again shortly.");
                if(p.Source.Scene!=p.Target.Scene||
                    p.Slots<1||p.Slots>512||
                    AutomationNative.Saved(p.Source)==null||
                    AutomationNative.Saved(p.Target)==null)
                    throw new InvalidOperationException(
                        "Station and storage must be placed in the same area.");
                AutomationLink current=_data.Link(p.Source);
                if(current!=null&&current.Owner!=owner)
                    throw new InvalidOperationException(
                        "Only the linking player can change this station's destination.");
                if(Collecting(_data,p.Source))
                    throw new InvalidOperationException(
                        "Collection is pending or recovering. Let the linking player resume automation before relinking.");
                if(current==null)
                {
                    if(_data.Links.Count>=AutomationData.MaxLinks)
                        throw new InvalidOperationException(
                            "Automation link limit reached (128).");
                    current=new AutomationLink
                    {
                        Source=p.Source,
                        Owner=owner,
                    };
                    _data.Links.Add(current);
                }
                if(p.Data!=null&&p.Data.Length>0)
                    AutomationSlots.Read(p.Data,p.Slots);
                current.Rules=p.Data;
                current.Target=p.Target;
                // Line breaks are flattened, so the name fits on one overlay and menu line.
                current.TargetName=
                    (p.Name??"Storage").Replace('\n',' ').Replace('\r',' ');
                current.Slots=p.Slots;
                foreach(AutomationJob job in _data.Jobs)
                {
                    if(job.Source.Equals(p.Source))
                    {
                        job.Target=p.Target;
                        job.Slots=p.Slots;
                    }
                }
                Save();
                Publish();
                // A completed value of 3 with the target tells the requester the link succeeded,
                // so it clears its selection.
                Notice(actor,
                    "Linked to: "+current.TargetName,true,p.Source,p.Id,
                    3,current.Target);
                return;
            }
            // Unlink needs the owner, and no job or lock on the station. The station's origins are
            // removed with the link.
            if(p.Kind==AutomationWire.Unlink)
            {
                AutomationLink current=_data.Link(p.Source);
                if(current==null)
                {
                    Notice(actor,"This station is not linked.",true,p.Source);
                    return;
                }
                if(current.Owner!=owner)
                    throw new InvalidOperationException(
                        "Only the linking player can unlink this station.");
                AutomationJob pending=_data.Job(p.Source);
                if(Collecting(_data,p.Source))
                    throw new InvalidOperationException(
                        "Collection is pending or recovering. Let the linking player resume automation before unlinking.");
                if(pending!=null||Locked(p.Source))
                    throw new InvalidOperationException(
                        "Output is waiting. Free storage space or relink to another container first.");
                _data.Links.Remove(current);
                _data.Origins.RemoveAll(delegate(AutomationOrigin origin)
                {
                    return origin.Source.Equals(current.Source);
                });
                Save();
                Publish();
                Notice(actor,"Station unlinked.",true,p.Source);
                return;
            }
            // Everything below handles Prepare, which is accepted only when no transfer is active.
            if(p.Kind!=AutomationWire.Prepare||_active!=null)
                return;
            AutomationLink link=_data.Link(p.Source);
            if(link==null||link.Owner!=owner||!link.Target.Equals(p.Target))
                return;
            if(StashBusy(link.Target))
                return;
            // A Prepare with an id resumes that job and must match its owner and station. Without
            // an id it starts new output, which is refused while collecting or for Manual links.
            AutomationJob resume=string.IsNullOrEmpty(p.Id)? null:
                _data.Job(p.Id);
            if(resume!=null&&(resume.Owner!=owner||
                !resume.Source.Equals(p.Source)))
                return;
            if(!string.IsNullOrEmpty(p.Id)&&resume==null)
                return;
            if(resume==null&&Collecting(_data,p.Source))
                return;
            if(resume==null&&link.Manual)
                return;
            if(AutomationNative.Saved(p.Source)==null||
                AutomationNative.Saved(p.Target)==null)
                return;
            DecorationPositionData savedTarget=
                AutomationNative.Saved(p.Target);
            // Background means the requester is not in the station's area. Station and chest bytes
            // then come from saved data, and the stored rules are read first.
            bool background=!_wire.InArea(actor,p.Source.Scene);
            if(background)
                AutomationSlots.Read(link.Rules,link.Slots);
            // The source and target saved bytes are cloned now, so Grant can detect any change
            // before committing. The operation expires in 15 seconds unless it is granted.
            _active=new Operation
            {
                Background=background,
                SourceBefore=AutomationNative.Saved(p.Source).meta==null?null:
                    (byte[])AutomationNative.Saved(p.Source).meta.Clone(),
                Token=Guid.NewGuid().ToString("N"),
                Job=resume==null?null:resume.Id,
                Actor=actor,
                Request=p,
                SavedBefore=savedTarget.meta==null?null:
                    (byte[])savedTarget.meta.Clone(),
                Expires=Time.unscaledTime+15,
            };
            // Every actor the wire lists must answer before Grant runs.
            foreach(int id in _wire.Actors())
                _active.Waiting.Add(id);
            // Lock tells everyone to freeze both ends. Flag marks a resume. Data carries the
            // station's saved bytes only in background mode, so the requester can compute output
            // without the station loaded. Extra is the chest's saved bytes.
            _wire.Broadcast(new AutomationPacket
            {
                Kind=AutomationWire.Lock,
                World=_data.World,
                Id=_active.Token,
                Name=owner,
                Source=p.Source,
                Target=p.Target,
                Slots=link.Slots,
                Flag=resume!=null,
                Data=background? _active.SourceBefore:null,
                Extra=savedTarget.meta,
            });
        }
        catch(Exception error)
        {
            // Bind and Unlink failures also post a notification; other failures only show in the
            // overlay. A failure from the requester, or any failure while handling an Ack, ends
            // the transfer.
            Notice(actor,error.Message,
                p.Kind==AutomationWire.Bind||p.Kind==AutomationWire.Unlink,p.Source,p.Id);
            if(_active!=null&&(_active.Actor==actor||p.Kind==AutomationWire.Ack))
                Release();
        }
    }

    /// <summary>
    /// Runs once every actor has acknowledged. Rechecks that the chest is free and unchanged,
    /// writes the agreed chest bytes if the saved copy differs, and creates the job for a new
    /// collection. Then it sends Grant to the requester. Any mismatch releases instead.
    /// </summary>
    private void Grant()
    {
        Operation operation=_active;
        if(operation==null||!_wire.AllReady)
            return;
        if(StashBusy(operation.Request.Target))
        {
            Release();
            return;
        }
        DecorationPositionData current=AutomationNative.Saved(
            operation.Request.Target);
        if(current==null||operation.StorageSnapshot==null||
            !AutomationNative.Equal(current.meta,operation.SavedBefore))
        {
            Release();
            return;
        }
        Wish.Chest liveTarget=
            AutomationNative.Live(operation.Request.Target) as Wish.Chest;
        if(liveTarget!=null&&
            !AutomationNative.Equal(
                AutomationNative.StorageSnapshot(liveTarget),
                operation.StorageSnapshot))
        {
            Release();
            return;
        }
        if(!AutomationNative.Equal(current.meta,operation.StorageSnapshot))
            Apply(operation.Request.Target,operation.StorageSnapshot);
        current=AutomationNative.Saved(operation.Request.Target);
        AutomationJob job=operation.Job==null?null:
            _data.Job(operation.Job);
        // New collection. The link must still be Auto, and the station must still match its
        // lock-time bytes.
        if(job==null)
        {
            if(_data.Jobs.Count>=AutomationData.MaxJobs)
                throw new InvalidOperationException(
                    "Too many pending automation collections.");
            AutomationLink link=_data.Link(operation.Request.Source);
            if(link==null||link.Manual||
                !AutomationNative.Equal(
                    AutomationNative.Saved(link.Source).meta,
                    operation.SourceBefore))
            {
                Release();
                return;
            }
            // In background mode, finished output comes from the chosen station snapshot, or else
            // from the saved bytes advanced to now. Otherwise it comes from the requester's own
            // bytes.
            CraftingTableData finished=operation.Background?
                (operation.SourceSnapshot!=null?
                    AutomationNative.CraftBytes(operation.SourceSnapshot):
                    AutomationNative.Advance(operation.SourceBefore,
                        AutomationNative.CraftClock())):
                AutomationNative.CraftBytes(operation.Request.Data);
            string order=operation.Request.Name;
            if(operation.Background)
            {
                // In background mode, Name holds "P0" or "P1". The host reruns the selection
                // itself and allows placeables only for "P1".
                if(order!="P0"&&order!="P1")
                    throw new InvalidOperationException(
                        "Missing background collection policy.");
                order=SelectOutput(link,finished,
                    current.meta,order=="P1");
                if(order.Length==0)
                {
                    Release();
                    return;
                }
            }
            if(finished==null||finished.completeItems==null||
                finished.completeItems.Count==0||
                finished.completeItems.Count>AutomationData.MaxCompletedEntries)
                throw new InvalidOperationException(
                    "Station output changed. Retrying.");
            // Select splits the station data. accepted becomes the station's new bytes. remaining
            // is kept in the job as Before, with its completed items as Pending.
            CraftingTableData accepted;
            CraftingTableData remaining=
                AutomationNative.Select(finished,order,out accepted);
            byte[] pending=AutomationNative.Items(
                remaining.completeItems);
            AutomationNative.Items(pending);
            job=new AutomationJob
            {
                Id=Guid.NewGuid().ToString("N"),
                Owner=link.Owner,
                Source=link.Source,
                Target=link.Target,
                Slots=link.Slots,
                Before=AutomationNative.CraftBytes(remaining),
                Pending=pending,
            };
            byte[] committedSource=AutomationNative.CraftBytes(accepted);
            // Encoding the intent here makes an oversized grant fail before any change is
            // committed. This packet itself is not sent.
            AutomationPacket intent=new AutomationPacket
            {
                Kind=AutomationWire.Grant,
                World=_data.World,
                Id=operation.Token,
                Name=job.Id,
                Source=job.Source,
                Target=job.Target,
                Slots=job.Slots,
                Data=job.Before,
                Extra=job.Pending,
            };
            intent.Encode();
            // Claim assigns makers to the output. If it throws, the origin is restored from its
            // clone and makers are left empty, one per remaining completed item.
            AutomationOrigin origin=_data.Origin(link.Source);
            AutomationOrigin previousOrigin=origin.Clone();
            string[] makers;
            try
            {
                makers=origin.Claim(finished,order,accepted);
            }
            catch
            {
                _data.Origins.Remove(origin);
                origin=previousOrigin;
                _data.Origins.Add(origin);
                makers=new string[remaining.completeItems.Count];
            }
            // In single player, an empty maker falls back to the link owner.
            if(!GameManager.Multiplayer)
            {
                for(int index=0;index<makers.Length;++index)
                {
                    if(string.IsNullOrEmpty(makers[index]))
                        makers[index]=link.Owner;
                }
            }
            job.Makers=makers;
            // Commit order is station bytes, job, then save. On failure, the job and origin are
            // undone and the station bytes are put back, and the error goes to Server's handler,
            // which releases the transfer.
            byte[] previousSource=AutomationNative.Saved(job.Source).meta;
            try
            {
                Apply(job.Source,committedSource);
                _data.Jobs.Add(job);
                Trace("Claim state save begin: "+job.Id);
                Save();
                Trace("Claim state save end: "+job.Id);
            }
            catch
            {
                _data.Jobs.Remove(job);
                _data.Origins.Remove(origin);
                _data.Origins.Add(previousOrigin);
                Apply(job.Source,previousSource);
                throw;
            }
            operation.Job=job.Id;
            Publish();
        }
        // Delivery needs the chest bytes as they stand now, and the granted transfer gets 30 more
        // seconds.
        operation.Before=(byte[])current.meta.Clone();
        operation.Granted=true;
        operation.Expires=Time.unscaledTime+30;
        // Flag tells the player the phase. Captured jobs get the chest bytes for delivery;
        // uncaptured jobs get the station bytes to collect.
        _wire.Send(operation.Actor,new AutomationPacket
        {
            Kind=AutomationWire.Grant,
            World=_data.World,
            Id=operation.Token,
            Name=job.Id,
            Source=job.Source,
            Target=job.Target,
            Slots=job.Slots,
            Flag=job.Captured,
            Data=job.Captured?current.meta:job.Before,
            Extra=job.Pending,
        });
    }

    /// <summary>
    /// Records a player's collection result. A missing or already captured job gets a Receipt at
    /// once, so a replayed result still lets the player clear its outbox.
    /// </summary>
    private void CaptureResult(int actor,string owner,AutomationPacket p)
    {
        AutomationJob job=_data.Job(p.Id);
        if(job==null||job.Captured)
        {
            _wire.Send(actor,new AutomationPacket
            {
                Kind=AutomationWire.Receipt,
                World=_data.World,
                Id=p.Id,
            });
            return;
        }
        if(job.Owner!=owner)
            return;
        // Recovery: the player reports that the pending items are already in its inventory. The
        // result must be complete, have no items, and name exactly the pending items. It counts
        // only during this player's granted transfer for the job, which is then removed.
        if(p.Name==ExternalRecovery)
        {
            if(!p.Flag||
                AutomationNative.Items(p.Data).Count!=0||
                !AutomationNative.Equal(p.Extra,job.Pending))
                throw new InvalidOperationException(
                    "Collection recovery does not match the pending output.");
            if(_active==null||_active.Actor!=actor||_active.Job!=job.Id||
                !_active.Granted)
                return;
            int index=_data.Jobs.IndexOf(job);
            _data.Jobs.RemoveAt(index);
            try
            {
                Save();
            }
            catch
            {
                _data.Jobs.Insert(index,job);
                throw;
            }
            _wire.Send(actor,new AutomationPacket
            {
                Kind=AutomationWire.Receipt,
                World=_data.World,
                Id=job.Id,
            });
            Release();
            Publish();
            Notice(actor,"Earlier output is already in your inventory. Automation resumed.",
                true,job.Source);
            return;
        }
        // Normal result. AutomationProvenance turns the reported items into the job's new pending
        // list and makers. Captured sticks only if Save succeeds; otherwise all three fields roll
        // back.
        string[] claimedMakers;
        byte[] pending=AutomationNative.Items(
            AutomationProvenance.Capture(job,p,out claimedMakers));
        if(!GameManager.Multiplayer)
        {
            for(int index=0;index<claimedMakers.Length;++index)
            {
                if(string.IsNullOrEmpty(claimedMakers[index]))
                    claimedMakers[index]=job.Owner;
            }
        }
        byte[] previous=job.Pending;
        string[] previousMakers=job.Makers;
        try
        {
            job.Pending=pending;
            job.Makers=claimedMakers;
            job.Captured=true;
            Save();
        }
        catch
        {
            job.Pending=previous;
            job.Makers=previousMakers;
            job.Captured=false;
            throw;
        }
        _wire.Send(actor,new AutomationPacket
        {
            Kind=AutomationWire.Receipt,
            World=_data.World,
            Id=job.Id,
        });
        if(_active!=null&&_active.Job==job.Id)
            Release();
        Publish();
    }

    /// <summary>
    /// Commits a player's planned chest contents for a captured job. It must be this player's
    /// granted transfer, and the chest must still hold the bytes sent with Grant. The plan is
    /// checked, applied and saved with rollback; the job shrinks to what did not fit and is removed
    /// when empty. Per-maker notices follow.
    /// </summary>
    private void Delivery(int actor,string owner,AutomationPacket p)
    {
        Operation operation=_active;
        AutomationJob job=_data.Job(p.Name);
        if(operation==null||operation.Token!=p.Id||operation.Actor!=actor||
            !operation.Granted||operation.Job!=p.Name||
            job==null||!job.Captured||job.Owner!=owner)
            return;
        DecorationPositionData current=AutomationNative.Saved(job.Target);
        if(current==null||!AutomationNative.Equal(current.meta,operation.Before))
        {
            Release();
            return;
        }
        Wish.Chest liveTarget=
            AutomationNative.Live(job.Target) as Wish.Chest;
        if(liveTarget!=null&&
            !AutomationNative.Equal(
                AutomationNative.StorageSnapshot(liveTarget),
                operation.Before))
        {
            Release();
            return;
        }
        List<Wish.ItemAmount> pending=
            AutomationNative.Items(job.Pending);
        AutomationLink link=_data.Link(job.Source);
        AutomationStashDestination stash=
            link==null?null:StashDestination(link,operation.Before);
        int[] remainingByRow;
        List<Wish.ItemAmount> remaining;
        GameSave save=GameSave.Instance;
        // With chest-tab routing, the host replans the same items. It requires the same resulting
        // bytes and an unchanged tab record.
        if(stash!=null)
        {
            stash.Plan(pending);
            if(!stash.Moved||!AutomationNative.Equal(stash.After,p.Data)||
                save.GetProgressStringWorld(stash.Key)!=
                    stash.OriginalRecord)
            {
                Release();
                return;
            }
            remainingByRow=stash.RemainingByRow;
            remaining=stash.Remaining;
        }
        else
        {
            // Otherwise, a background delivery must equal the host's own plan from the stored
            // rules. ValidateDelivery then checks the player's bytes against the pending items and
            // reports what remains per row.
            if(operation.Background)
            {
                if(link==null||!AutomationNative.Equal(p.Data,
                    AutomationNative.Plan(link.Rules,operation.Before,
                        pending,job.Slots)))
                {
                    Release();
                    return;
                }
            }
            remaining=AutomationNative.ValidateDelivery(operation.Before,
                p.Data,pending,job.Slots,out remainingByRow);
        }
        string[] makers=job.Makers;
        List<string> remainingMakers=new List<string>();
        // remainingByRow[i] holds the amount of pending row i that stays pending. Rows with a positive
        // value keep their maker, which keeps Makers aligned with the shrunken pending list.
        for(int index=0;index<remainingByRow.Length;++index)
        {
            if(remainingByRow[index]>0)
                remainingMakers.Add(makers!=null&&
                    makers.Length==remainingByRow.Length?makers[index]:null);
        }
        byte[] previousPending=job.Pending;
        byte[] nextPending=AutomationNative.Items(remaining);
        AutomationPacket applyPacket=new AutomationPacket
        {
            Kind=AutomationWire.Meta,
            Data=p.Data,
        };
        applyPacket.Encode();
        // Only a changed chest or tab record is written, and only those are undone on failure.
        bool changedTarget=
            !AutomationNative.Equal(operation.Before,p.Data);
        bool changedStash=false;
        Trace("Delivery commit begin: "+job.Id);
        try
        {
            if(changedTarget)
                Apply(job.Target,p.Data);
            if(stash!=null&&stash.UpdatedRecord!=null)
            {
                changedStash=true;
                save.SetProgressStringWorld(
                    stash.Key,stash.UpdatedRecord,false);
            }
            job.Pending=nextPending;job.Makers=remainingMakers.ToArray();
            if(remaining.Count==0)
                _data.Jobs.Remove(job);
            Trace("Delivery state save begin: "+job.Id);
            Save();
        }
        catch
        {
            // Restores the job first, then the tab record. The chest bytes are put back in a
            // finally, so they revert even if the record write throws.
            job.Pending=previousPending;
            job.Makers=makers;
            if(!_data.Jobs.Contains(job))
                _data.Jobs.Add(job);
            try
            {
                if(changedStash)
                    save.SetProgressStringWorld(
                        stash.Key,stash.OriginalRecord,false);
            }
            finally
            {
                if(changedTarget)
                    Apply(job.Target,operation.Before);
            }
            throw;
        }
        // Clients get the new tab record only after the save succeeded.
        if(stash!=null&&stash.UpdatedRecord!=null)
            PublishStashRecord(job.Target,stash.UpdatedRecord,job.Slots);
        Trace("Delivery commit end: "+job.Id);
        Release();
        Publish();
        // Notices are best effort. A failure here is traced and does not undo the delivery.
        try
        {
            var makerSnapshot=new Dictionary<string,
                SortedDictionary<int,long>>();
            // Credits each maker with what left each row: a row of 30 with 12 remaining credits
            // 18. Amounts are summed as long per item id.
            for(int index=0;index<pending.Count;++index)
            {
                string maker=makers!=null&&makers.Length==
                    pending.Count?makers[index]:null;
                if(string.IsNullOrEmpty(maker)&&!Wish.GameManager.Multiplayer)
                    maker=job.Owner;
                if(string.IsNullOrEmpty(maker))
                    continue;
                SortedDictionary<int,long> counts;
                if(!makerSnapshot.TryGetValue(maker,out counts))
                    makerSnapshot.Add(maker,counts=new SortedDictionary<int,long>());
                int item=pending[index].item.ID();
                long existing;
                counts.TryGetValue(item,out existing);
                counts[item]=existing+pending[index].amount-remainingByRow[index];
            }
            ChestData finishedChest=
                AutomationNative.ChestBytes(p.Data);
            AutomationLink deliveredLink=_data.Link(job.Source);
            // Prefers the chest's own name flattened to one line, then the link's stored name,
            // then "Storage".
            string feedbackTarget=string.IsNullOrWhiteSpace(
                    finishedChest.name)?
                    (deliveredLink==null?"Storage":
                     deliveredLink.TargetName):
                finishedChest.name.Replace('\r',' ').Replace('\n',' ').Trim();
            foreach(KeyValuePair<string,
                    SortedDictionary<int,long>> maker
                        in makerSnapshot)
            {
                // Only makers connected right now receive a notice.
                int? recipient=_wire.ActorForOwner(maker.Key);
                if(!recipient.HasValue)
                    continue;
                foreach(KeyValuePair<int,long> pair in maker.Value)
                {
                    long remainingAmount=pair.Value;
                    int lot=0;
                    // Totals above int.MaxValue are split into lots. The lot number keeps each
                    // notice id distinct for the receiver's dedupe.
                    while(remainingAmount>0)
                    {
                        int amount=(int)Math.Min(remainingAmount,
                            int.MaxValue);
                        remainingAmount-=amount;
                        _wire.Send(recipient.Value,new AutomationPacket
                        {
                            Kind=AutomationWire.TransferNotice,
                            World=_data.World,
                            Id=operation.Token+":"+maker.Key+":"+pair.Key+":"+(lot++),
                            Target=job.Target,
                            Source=new AutomationAnchor{Item=pair.Key},
                            Slots=amount,
                            Name=feedbackTarget,
                        });
                    }
                }
            }
        }
        catch(Exception error)
        {
            Trace("Delivery feedback unavailable: "+error.Message);
        }
    }

    private void ClearFeedback()
    {
        _feedback.Clear();_feedbackSeen.Clear();
        _feedbackOrder.Clear();
    }

    /// <summary>
    /// Ignores notices without an id, with no item or no positive amount, or whose id is among the
    /// last 1024 seen. Ids are recorded even while notices are off. The display list holds at most
    /// 1024.
    /// </summary>
    private void QueueFeedback(AutomationPacket packet)
    {
        if(string.IsNullOrEmpty(packet.Id)||packet.Source.Item<=0||
            packet.Slots<=0||_feedbackSeen.Contains(packet.Id))
            return;
        _feedbackSeen.Add(packet.Id);
        _feedbackOrder.Enqueue(packet.Id);
        while(_feedbackOrder.Count>1024)
            _feedbackSeen.Remove(_feedbackOrder.Dequeue());
        if(_settings.AutomationTransferNotices&&_feedback.Count<1024)
            _feedback.Add(new TransferFeedback{
                Packet=packet,
                Until=Time.unscaledTime+5});
    }

    /// <summary>
    /// Shows up to 8 notices per frame. A notice waits up to 5 seconds for the notification stack
    /// and the item name. After that it is shown with a fallback name, or dropped if there is still
    /// no stack.
    /// </summary>
    private void ShowFeedback()
    {
        if(!_settings.AutomationTransferNotices)
        {
            _feedback.Clear();
            return;
        }
        int shown=0;
        for(int index=0;index<_feedback.Count&&shown<8;)
        {
            TransferFeedback pending=_feedback[index];
            AutomationPacket feedback=pending.Packet;
            try
            {
                NotificationStack stack=NotificationStack.Instance;
                string itemName=ObjectNames.ItemDisplayName(
                    feedback.Source.Item);
                if(stack==null||string.IsNullOrWhiteSpace(itemName))
                {
                    if(Time.unscaledTime<pending.Until)
                    {
                        ++index;
                        continue;
                    }
                }
                if(stack!=null)
                {
                    if(string.IsNullOrWhiteSpace(itemName))
                        itemName="Item #"+feedback.Source.Item;
                    Wish.Chest target=AutomationNative.Live(feedback.Target)
                        as Wish.Chest;
                    string targetName=target!=null?
                        ObjectNames.Get(target):feedback.Name;
                    if(string.IsNullOrWhiteSpace(targetName))
                        targetName="Storage";
                    // The key groups notices by world, chest and item.
                    string key=
                        "MelveLin.Transfer|"+feedback.World+"|"+
                        LinkId(feedback.Target)+"|"+feedback.Source.Item;
                    _notifications.Transfer(stack,key,itemName,
                        targetName,feedback.Source.Item,feedback.Slots);
                }
            }
            catch(Exception error)
            {
                Trace("Delivery notification unavailable: "+
                    error.Message);
            }
            _feedback.RemoveAt(index);
            ++shown;
        }
    }

    /// <summary>
    /// Handles everything the host sends. State is accepted for any world and resets locks on a new
    /// epoch. Every other kind must match the view's world.
    /// </summary>
    private void Client(AutomationPacket p)
    {
        if(p.Kind==AutomationWire.State)
        {
            if(_epoch!=p.Id)
            {
                _locks.Clear();
                _lockUntil.Clear();
                _stashLocks.Clear();
                ClearFeedback();
                _requestUntil=0;
                _epoch=p.Id;
            }
            // Bit 1 is the host-only link policy. Shared chests count as ready only when the
            // tab-settings flag is set too.
            _hostOnlyLinks=(p.Slots&1)!=0;
            _stashSortReady=(p.Slots&AutomationWire.StashTabSettingsReadyFlag)!=0;
            _stashReady=(p.Slots&AutomationWire.StashReadyFlag)!=0&&_stashSortReady;
            _stashCraftReady=(p.Slots&AutomationWire.StashCraftReadyFlag)!=0;
            _nativeStashReady=(p.Slots&AutomationWire.StashNativeReadyFlag)!=0;
            // Empty data keeps the current view. New data prunes delivery entries and station
            // statuses for jobs and links that are gone.
            if(p.Data!=null&&p.Data.Length>0)
            {
                _view=AutomationData.Decode(p.Data,false);
                PruneFallback();
                foreach(AutomationAnchor key in new List<AutomationAnchor>(_status.Keys))
                {
                    if(_view.Link(key)==null)
                    {
                        _status.Remove(key);
                        _preparationRetry.Remove(key);
                    }
                }
            }
            return;
        }
        if(p.World!=_view.World)
            return;
        if(IsStashPacket(p.Kind))
        {
            ReceiveStashView(p);
            return;
        }
        if(p.Kind==AutomationWire.TransferNotice)
        {
            QueueFeedback(p);
            return;
        }
        if(p.Kind==AutomationWire.Notice)
        {
            // The Notice that answers this player's Bind ends the wait. A completed value of 3
            // means the link succeeded and the selection is done.
            if(_bindId!=null&&p.Id==_bindId)
            {
                _bindId=null;
                if(p.Slots==3)
                    ClearSelection();
            }
            // A link notice shows the chest's item and appearance. Other notices show the
            // station's item.
            bool linked=p.Slots==3&&p.Target.Item>0;
            Tell(p.Name,p.Flag,linked?p.Target.Item:p.Source.Item,
                linked?AutomationNative.Live(p.Target) as Wish.Chest:null);
            return;
        }
        // The host already applied this through Apply.
        if(p.Kind==AutomationWire.Meta)
        {
            if(!_wire.IsHost)
                GameManager.Instance.UpdateDecorationMetaFromRPC(
                    AutomationNative.Position(p.Source),
                    p.Source.Scene,p.Data);
            return;
        }
        if(p.Kind==AutomationWire.Release)
        {
            _locks.Remove(p.Id);
            _lockUntil.Remove(p.Id);
            _requestUntil=0;
            return;
        }
        // Answers a Lock. Every player records the lock for 45 seconds and reports whether station
        // and chest are free, which of them it has loaded (1 for station, 2 for chest), and their
        // bytes. The requester also checks its link and, for new output, chooses the order.
        if(p.Kind==AutomationWire.Lock)
        {
            _locks[p.Id]=p;
            _lockUntil[p.Id]=Time.unscaledTime+45;
            bool ready=true;
            bool background=p.Data!=null&&p.Data.Length>0;
            Wish.Chest chest=AutomationNative.Live(p.Target)
                as Wish.Chest;
            Wish.CraftingTable station=AutomationNative.Live(p.Source)
                as Wish.CraftingTable;
            if(chest!=null)
            {
                if(AutomationNative.Storage(chest)==null||
                    AutomationNative.Storage(chest).inUse)
                    ready=false;
            }
            if(station!=null&&AutomationNative.IsOpening(station))
                ready=false;
            // In the station's scene both objects must be live, so a player that is still loading
            // reports not ready.
            if(p.Source.Scene==ScenePortalManager.ActiveSceneIndex)
            {
                if(chest==null||station==null)
                    ready=false;
            }
            byte[] sourceSnapshot=null;
            byte[] storageSnapshot=null;
            string order=null;
            int contribution=(station!=null?1:0)|
                (chest!=null?2:0);
            try
            {
                AutomationLink currentLink=_view.Link(p.Source);
                if(chest!=null)
                    storageSnapshot=AutomationNative.StorageSnapshot(chest);
                if(station!=null)
                {
                    sourceSnapshot=AutomationNative.CraftBytes(
                        AutomationNative.Crafting(station));
                }
                // In background mode, a loaded chest's slot rules must equal the stored rules the
                // host will use.
                if(background&&chest!=null)
                {
                    if(currentLink==null||
                        !AutomationNative.Equal(
                            AutomationSlots.Capture(chest,p.Slots),
                            currentLink.Rules))
                        ready=false;
                }
                if(p.Name==_wire.Owner)
                {
                    if(currentLink==null)
                        ready=false;
                    else
                    {
                        // A background requester falls back to the host's saved chest bytes and to
                        // the saved station bytes advanced to now.
                        if(storageSnapshot==null)
                        {
                            if(background)
                            {
                                AutomationSlots.Read(
                                    currentLink.Rules,p.Slots);
                                storageSnapshot=p.Extra;
                            }
                        }
                        if(sourceSnapshot==null)
                        {
                            if(background)
                                sourceSnapshot=
                                AutomationNative.CraftBytes(
                                AutomationNative.Advance(p.Data,
                                    AutomationNative.CraftClock()));
                        }
                        if(storageSnapshot==null||sourceSnapshot==null)
                            ready=false;
                        // A resume (Flag) carries no order. New output requires an Auto link,
                        // automation enabled, and a completed list that is non-empty and within
                        // MaxCompletedEntries.
                        if(ready&&!p.Flag)
                        {
                            CraftingTableData output=
                                AutomationNative.CraftBytes(sourceSnapshot);
                            if(currentLink.Manual||!_settings.AutomationEnabled||
                                output.completeItems==null||
                                output.completeItems.Count==0||
                                output.completeItems.Count>AutomationData.MaxCompletedEntries)
                                ready=false;
                            else
                            {
                                order=SelectOutput(currentLink,output,
                                    storageSnapshot,
                                    _settings.AutomationAllowStations);
                                ready=order.Length>0;
                                // In background mode the host reruns the selection, so only the
                                // policy travels: "P1" allows stations and "P0" does not.
                                if(ready&&background)
                                    order=_settings.AutomationAllowStations?
                                        "P1":"P0";
                            }
                        }
                    }
                }
            }
            catch(AutomationWaitException){ready=false;}
            catch(Exception error)
            {
                ready=false;
                PreparationFailed(p.Source,error);
            }
            _wire.Request(new AutomationPacket
            {
                Kind=AutomationWire.Ack,
                World=p.World,
                Id=p.Id,
                Flag=ready,
                Name=order,
                Slots=contribution,
                Data=sourceSnapshot,
                Extra=storageSnapshot,
            });
            return;
        }
        // The host stored the result, so the outbox entry and the tracked run are dropped.
        if(p.Kind==AutomationWire.Receipt)
        {
            WriteOutbox(p.World,p.Id,null,GameSave.CurrentCharacter);
            _runs.Remove(p.Id);
            return;
        }
        if(p.Kind!=AutomationWire.Grant)
            return;
        try
        {
            // A player who cannot collect now declines the grant, and the host then releases.
            if(!CanCollect())
            {
                _wire.Request(new AutomationPacket
                {
                    Kind=AutomationWire.Ack,
                    World=p.World,
                    Id=p.Id,
                    Flag=false,
                });
                return;
            }
            // Delivery phase. The link and the chest must match what the host granted. The player
            // plans the pending items into the chest and sends the resulting bytes; if nothing
            // moves, it declines with a waiting status.
            if(p.Flag)
            {
                AutomationLink link=_view.Link(p.Source);
                if(link==null||!link.Target.Equals(p.Target))
                    throw new AutomationWaitException("Storage link changed.");
                Wish.Chest target=
                    AutomationNative.Live(p.Target) as Wish.Chest;
                if(target==null&&
                    p.Target.Scene==ScenePortalManager.ActiveSceneIndex)
                    throw new AutomationWaitException("Storage is loading.");
                if(target!=null&&
                    !AutomationNative.Equal(
                        AutomationNative.StorageSnapshot(target),p.Data))
                    throw new AutomationWaitException(
                        "Storage changed. Automation will retry.");
                List<Wish.ItemAmount> pendingOutput=
                    AutomationNative.Items(p.Extra);
                AutomationStashDestination stash=
                    StashDestination(link,p.Data);
                byte[] after;
                string waiting;
                bool moved;
                if(stash!=null)
                {
                    stash.Plan(pendingOutput);
                    after=stash.After;
                    waiting=stash.Waiting;
                    moved=stash.Moved;
                }
                else
                {
                    AutomationNative.Destination destination=
                        Destination(link,p.Data);
                    after=destination.Plan(pendingOutput);
                    waiting=destination.Waiting;
                    moved=!AutomationNative.Equal(after,p.Data);
                }
                AutomationJob deliveryJob=_view.Job(p.Name);
                if(!moved)
                {
                    if(deliveryJob!=null)
                        WaitDelivery(deliveryJob,waiting??
                            "Storage full — output waiting for space.");
                    _wire.Request(new AutomationPacket
                    {
                        Kind=AutomationWire.Ack,
                        World=p.World,
                        Id=p.Id,
                        Flag=false,
                    });
                    return;
                }
                _deliveryRetry.Remove(p.Name);
                if(waiting==null)
                    _deliveryStatus.Remove(p.Name);
                else
                    _deliveryStatus[p.Name]=waiting;
                _wire.Request(new AutomationPacket
                {
                    Kind=AutomationWire.Delivery,
                    World=p.World,
                    Id=p.Id,
                    Name=p.Name,
                    Data=after,
                });
                return;
            }
            // Collection phase. An outbox entry for this job means a result was already written,
            // so it is resent instead of collecting again, unless its run is still in progress.
            CharacterData character=GameSave.CurrentCharacter;
            AutomationPacket? stored=ReadOutbox(p.World,p.Name,character);
            if(stored!=null)
            {
                AutomationCollection.Run replayRun;
                if(_runs.TryGetValue(p.Name,out replayRun)&&!replayRun.Done)
                    return;
                // A complete result with no items. The player must still hold the pending items,
                // or have already sent this recovery, before the entry is rewritten as
                // ExternalRecovery and sent.
                if(stored.Value.Flag&&
                    AutomationNative.Items(stored.Value.Data).Count==0)
                {
                    AutomationPacket stalePacket=stored.Value;
                    bool alreadyAdopted=
                        stalePacket.Name==ExternalRecovery&&
                        AutomationNative.Equal(stalePacket.Extra,p.Extra);
                    if(!alreadyAdopted&&
                        !AutomationNative.InventoryContains(
                            AutomationNative.Items(p.Extra)))
                    {
                        Tell("Earlier output needs verification. Keep the collected items in your hotbar or backpack to resume automation.");
                        _nextWork=Time.unscaledTime+3;
                        _wire.Request(new AutomationPacket
                        {
                            Kind=AutomationWire.Ack,
                            World=p.World,
                            Id=p.Id,
                            Flag=false,
                        });
                        return;
                    }
                    stalePacket.Name=ExternalRecovery;
                    stalePacket.Extra=p.Extra;
                    WriteOutbox(p.World,p.Name,stalePacket,character);
                    _wire.Request(stalePacket);
                    return;
                }
                _wire.Request(stored.Value);
                return;
            }
            // A station in another scene is collected through a detached instance made from the
            // station's item.
            Wish.CraftingTable station=
                AutomationNative.Live(p.Source) as Wish.CraftingTable;
            if(station==null)
            {
                if(p.Source.Scene==ScenePortalManager.ActiveSceneIndex)
                    throw new AutomationWaitException("Station is loading.");
                station=_collection.Detached(p.Source.Item);
            }
            CraftingTableData expected=AutomationNative.CraftBytes(p.Data);
            if(!_collection.Ready(expected.completeItems))
                throw new InvalidOperationException(
                    "Loading native collection data. Automation will retry.");
            // An empty result is written to the outbox before collection starts, so an interrupted
            // run still leaves a record for this job. Progress rewrites it; completion writes the
            // final result and sends it if this world is still current.
            AutomationPacket pending=new AutomationPacket
            {
                Kind=AutomationWire.Result,
                World=p.World,
                Id=p.Name,
                Flag=false,
                Data=AutomationNative.Items(
                    new List<Wish.ItemAmount>()),
                Extra=AutomationProvenance.Entries(new List<int>()),
            };
            WriteOutbox(p.World,p.Name,pending,character);
            AutomationCollection.Run run=_collection.Collect(station,
                expected,delegate(AutomationCollection.Run r)
                {
                    AutomationPacket reported=new AutomationPacket
                    {
                        Kind=AutomationWire.Result,
                        World=p.World,
                        Id=p.Name,
                        Flag=false,
                        Data=AutomationNative.Items(r.Items),
                        Extra=AutomationProvenance.Entries(r.Entries),
                    };
                    WriteOutbox(p.World,p.Name,reported,character);
                },
                delegate(AutomationCollection.Run r)
                {
                    AutomationPacket result=new AutomationPacket
                    {
                        Kind=AutomationWire.Result,
                        World=p.World,
                        Id=p.Name,
                        Flag=!r.Failed,
                        Data=AutomationNative.Items(r.Items),
                        Extra=AutomationProvenance.Entries(r.Entries),
                    };
                    WriteOutbox(p.World,p.Name,result,character);
                    if(!_disposed&&_view.World==p.World)
                        _wire.Request(result);
                });
            // Finished runs are not tracked. Tracked runs are removed when the Receipt arrives.
            if(!run.Done)
                _runs[p.Name]=run;
            return;
        }
        catch(Exception error)
        {
            // Any failure declines the grant and delays the next Work by 3 seconds. For captured
            // jobs it also sets a delivery wait.
            AutomationJob paused=_view.Job(p.Name);
            if(paused!=null&&paused.Captured)
                WaitDelivery(paused,
                    error is AutomationWaitException?
                        error.Message:
                        "Currently unsupported transfer — saved output kept safely.");
            Trace("Transfer attempt paused: "+error);
            Tell(error is AutomationWaitException?
                    error.Message:
                    "Currently unsupported transfer — output kept safely.");
            _nextWork=Time.unscaledTime+3;
            _wire.Request(new AutomationPacket
            {
                Kind=AutomationWire.Ack,
                World=p.World,
                Id=p.Id,
                Flag=false,
            });
        }
    }

    private static string OutboxKey(string world,string job)
    {
        return "MelveLin.Automation.Outbox."+world+"."+job;
    }

    private static void WriteOutbox(string world,string job,
        AutomationPacket? packet,CharacterData character)
    {
        // The key is a stable hash of "MelveLin.Automation.Outbox.<world>.<job>", so the same job
        // maps to the same entry across sessions.
        int key=Utilities.GetStableHashCode(OutboxKey(world,job));
        // null deletes the entry. Otherwise the encoded packet is stored as the ASCII bytes of its
        // base64 text.
        if(packet==null)
            character.Progress.Remove(key);
        else
            character.Progress[key]=Encoding.ASCII.GetBytes(
                Convert.ToBase64String(packet.Value.Encode()));
    }

    /// <summary>
    /// Returns null when no entry exists. A stored entry is decoded from its base64 text.
    /// </summary>
    private static AutomationPacket? ReadOutbox(
        string world,string job,CharacterData character)
    {
        byte[] raw;
        if(!character.Progress.TryGetValue(
            Utilities.GetStableHashCode(OutboxKey(world,job)),out raw))
            return null;
        return AutomationPacket.Decode(Convert.FromBase64String(
            Encoding.ASCII.GetString(raw)));
    }

    private void ClearSelection()
    {
        _selected=null;
        _selectionCharacter=null;
        _bindId=null;
    }

    /// <summary>
    /// Clears selection, mouse capture and hover. Link data and locks are kept.
    /// </summary>
    internal void Suspend()
    {
        ClearSelection();
        _cancelMouse=false;
        _show=false;
        _hover=null;
        _nextHover=0;
    }

    /// <summary>
    /// Runs once, guarded by _disposed. The host releases its transfer before disposing, so peers
    /// drop the lock.
    /// </summary>
    internal void Shutdown()
    {
        if(_disposed)
            return;
        if(_wire!=null&&_wire.IsHost)
            Release();
        _disposed=true;
        Suspend();
        ClearFeedback();
        if(Instance==this)
            Instance=null;
        Hooks.UnpatchSelf();
        if(_queueHooks!=null)
            _queueHooks.Dispose();
        if(_mouse!=null)
            _mouse.Dispose();
        if(_wire!=null)
            _wire.Dispose();
        if(_collection!=null)
            _collection.Dispose();
        if(_notifications!=null)
            _notifications.Dispose();
    }

    private void OnDisable()
    {
        Suspend();
    }

    private void OnDestroy()
    {
        Shutdown();
    }

    private void QueuedCraft(Wish.CraftingTable table,byte[] before,
        byte[] after)
    {
        SendOrigin(table,before,after,true);
    }

    private void QueueSnapshot(Wish.CraftingTable table,byte[] bytes)
    {
        SendOrigin(table,bytes,null,false);
    }

    /// <summary>
    /// Sent only for linked, saved, placed stations. A fresh id lets the host drop duplicates.
    /// Queued crafts send the queue before and after; snapshots send one queue.
    /// </summary>
    private void SendOrigin(Wish.CraftingTable table,byte[] bytes,
        byte[] after,bool queued)
    {
        if(!CanManage()||!_wire.Ready||table==null||!table.Placed||
            table.IsPrePlaced||!ObjectPicker.IsUsable(table))
            return;
        AutomationAnchor source=AutomationNative.Anchor(table);
        if(_view.Link(source)==null||AutomationNative.Saved(source)==null)
            return;
        _wire.Request(new AutomationPacket
        {
            Kind=AutomationWire.Attribution,
            World=_view.World,
            Id=Guid.NewGuid().ToString("N"),
            Source=source,
            Flag=queued,
            Data=bytes,
            Extra=after,
        });
    }

    /// <summary>
    /// Host only. Records who queued crafts at a linked station, from a sender in its area. Changes
    /// are made on a clone, and Origins is capped at MaxLinks by dropping the first entry. Any
    /// failure removes both the new and the previous origin and then saves, so the station's
    /// attribution is dropped.
    /// </summary>
    private void RecordOrigin(int actor,string owner,AutomationPacket packet)
    {
        if(!_wire.AllReady||!_wire.InArea(actor,packet.Source.Scene)||
            _data.Link(packet.Source)==null||
            string.IsNullOrEmpty(packet.Id)||packet.Id.Length>64)
            return;
        string key=actor+"|"+packet.Id;
        // HashSet.Add returns false for a key already seen.
        if(!_originSeen.Add(key))
            return;
        _originOrder.Enqueue(key);
        while(_originOrder.Count>4096)
            _originSeen.Remove(_originOrder.Dequeue());
        AutomationOrigin previous=_data.Origins.Find(
            delegate(AutomationOrigin o)
            {
                return o.Source.Equals(packet.Source);
            });
        AutomationOrigin origin=previous==null?
            new AutomationOrigin{Source=packet.Source}:
                previous.Clone();
        try
        {
            if(packet.Data==null)
                throw new InvalidOperationException(
                    "Craft notification metadata is missing.");
            // An encoding failure reaches the catch below before any origin changes.
            packet.Encode();
            CraftingTableData after=AutomationNative.CraftBytes(packet.Data);
            if(packet.Flag)
                origin.Added(after,
                    AutomationNative.CraftBytes(packet.Extra),owner);
            else
                origin.Sync(after);
            if(previous!=null)
                _data.Origins.Remove(previous);
            else if(_data.Origins.Count>=AutomationData.MaxLinks)
                _data.Origins.RemoveAt(0);
            _data.Origins.Add(origin);
            try
            {
                Save();
            }
            catch
            {
                _data.Origins.Remove(origin);
                if(previous!=null)
                    _data.Origins.Add(previous);
                throw;
            }
        }
        catch(Exception error)
        {
            _data.Origins.Remove(origin);
            _data.Origins.Remove(previous);
            try{Save();}
            catch{}
            Trace("Craft notification attribution unavailable: "+error.Message);
        }
    }

    /// <summary>
    /// Stash kinds occupy one contiguous range, from StashOpen to StashNativeSnapshot.
    /// </summary>
    private static bool IsStashPacket(byte kind)
    {
        return kind>=AutomationWire.StashOpen&&kind<=AutomationWire.StashNativeSnapshot;
    }

    /// <summary>
    /// Raised for stash packets whose handling lies outside this runtime, such as native readiness
    /// and snapshots that were accepted.
    /// </summary>
    internal event Action<AutomationPacket> StashMessage;

    internal string StashWorld{get{return _view.World;}}
    internal bool StashIsHost{get{return _wire.IsHost;}}

    /// <summary>
    /// Shared chest features need a managed world, ready peers and a multiplayer game. StashEnabled
    /// and StashSortEnabled add the host's flags on top.
    /// </summary>
    internal bool StashConnected
    {
        get{return CanManage()&&_wire.Ready&&GameManager.Multiplayer;}
    }

    internal bool StashEnabled
    {
        get{return StashConnected&&_stashReady;}
    }

    internal bool StashSortEnabled
    {
        get{return StashEnabled&&_stashSortReady;}
    }

    /// <summary>
    /// Host side: no failure, the setting on, and every peer reporting stash and tab-settings
    /// support.
    /// </summary>
    private bool CanHostStash
    {
        get
        {
            return !_failed&&_settings.ChestTabsEnabled&&
                _wire.StashReady&&_wire.AllStashTabSettings;
        }
    }

    internal void EnableStashProtocol(bool enabled)
    {
        if(_wire!=null)_wire.SupportsStash=enabled;
    }

    /// <summary>
    /// Per-owner world key that holds the id of that owner's last persisted commit.
    /// </summary>
    private static string StashReceipt(string owner)
    {
        return "MelveLin.StashCoop.Receipt.v1."+owner;
    }

    /// <summary>
    /// Drops all shared-chest state on a world change. The flags wait for the new host State.
    /// </summary>
    private void ClearStashWorld()
    {
        ClearNativeStash();
        _stashLocks.Clear();
        _stashLeases.Clear();
        _stashMemoryReceipts.Clear();
        _stashCraftGrants.Clear();
        _stashCraftReady=_publishedStashCraft=false;
        _recentStash=null;
        _stashReady=_publishedStash=_stashSortReady=false;
    }

    /// <summary>
    /// A chest is busy while a lease, a client stash lock or a native reservation holds it.
    /// </summary>
    internal bool StashBusy(AutomationAnchor anchor)
    {
        return _stashLeases.ContainsKey(anchor)||_stashLocks.ContainsKey(anchor)||
            _nativeStashOwners.ContainsKey(anchor);
    }

    internal bool StashLeaseHeld(AutomationAnchor anchor,string token)
    {
        string current;
        return _stashLocks.TryGetValue(anchor,out current)&&current==token;
    }

    internal bool StashUnavailable(AutomationAnchor anchor)
    {
        return Locked(anchor)||StashBusy(anchor);
    }

    /// <summary>
    /// Native cancel and snapshot go through FinishNativeStash, and only while a native connection
    /// exists for the world. Other requests need a connected session.
    /// </summary>
    internal void RequestStash(AutomationPacket packet)
    {
        if(packet.Kind==AutomationWire.StashNativeCancel||packet.Kind==AutomationWire.StashNativeSnapshot)
        {
            packet.World=StashWorld;
            if(CanFinishNativeStash(packet.World))
                _wire.FinishNativeStash(packet);
            return;
        }
        if(!StashConnected)
            return;
        packet.World=_view.World;
        _wire.Request(packet);
    }

    /// <summary>
    /// Ends leases that expired, whose holder left the chest's area, or when hosting stopped.
    /// Leases that are mid-save are left alone. Deferred commits run once the writer is free. The
    /// values are copied because FinishStash and CommitStash change the dictionary.
    /// </summary>
    private void TickStashHost()
    {
        if(_stashLeases.Count==0)
            return;
        foreach(StashLease lease in new List<StashLease>(_stashLeases.Values))
        {
            if(lease.Saving)
                continue;
            if(Time.unscaledTime>lease.Expires||!CanHostStash||
                !_wire.InArea(lease.Actor,lease.Request.Target.Scene))
            {
                FinishStash(lease,false,
                    "Storage session ended. Open the container again.");
                continue;
            }
            if(lease.DeferredCommit.HasValue&&(StashWriterBusy==null||
                !StashWriterBusy()))
                {
                    AutomationPacket request=
                        lease.DeferredCommit.Value;
                    lease.DeferredCommit=null;
                    CommitStash(lease,request,GameSave.Instance);
                }
        }
    }

    /// <summary>
    /// Only peers that speak the stash protocol receive stash packets.
    /// </summary>
    private void BroadcastStash(AutomationPacket packet)
    {
        foreach(int actor in _wire.Actors())
        {
            if(_wire.StashPeer(actor))
                _wire.Send(actor,packet);
        }
    }

    /// <summary>
    /// Host only, and only in multiplayer.
    /// </summary>
    internal void PublishStashRecord(AutomationAnchor target,
        string record,int slots)
    {
        if(!Wish.GameManager.Multiplayer||!_wire.IsHost)
            return;
        BroadcastStash(StashRecordPacket(target,record,slots));
    }

    private AutomationPacket StashRecordPacket(
        AutomationAnchor target,string record,int slots)
    {
        return new AutomationPacket
        {
            Kind=AutomationWire.StashRecord,
            World=_data.World,
            Target=target,
            Data=Encoding.ASCII.GetBytes(record),
            Slots=slots,
        };
    }

    private void SendStashOutcome(int actor,AutomationPacket request,
        bool committed,string message)
    {
        _wire.Send(actor,new AutomationPacket
        {
            Kind=AutomationWire.StashOutcome,
            World=_data.World,
            Id=request.Id,
            Target=request.Target,
            Flag=committed,
            Name=message,
        });
    }

    /// <summary>
    /// Removes the lease first, so the chest is free again. The finally broadcasts StashRelease
    /// even if the outcome fails to send.
    /// </summary>
    private void FinishStash(StashLease lease,bool committed,string message)
    {
        _stashLeases.Remove(lease.Request.Target);
        try
        {
            SendStashOutcome(lease.Actor,lease.Request,committed,message);
        }
        finally
        {
            BroadcastStash(new AutomationPacket
            {
                Kind=AutomationWire.StashRelease,
                World=_data.World,
                Id=lease.Request.Id,
                Target=lease.Request.Target,
            });
        }
    }

    /// <summary>
    /// Host entry point for stash packets. Native kinds go to ReceiveNativeStash, and the rest need
    /// a 32-digit GUID id. Replayed commits and recoveries with a stored receipt are answered as
    /// committed, unless that save is still running.
    /// </summary>
    private void ReceiveStash(int actor,string owner,AutomationPacket request)
    {
        if(!GameManager.Multiplayer||!_wire.StashPeer(actor))
            return;
        if(ReceiveNativeStash(actor,owner,request))
            return;
        Guid ignoredId;
        if(!Guid.TryParseExact(request.Id,"N",out ignoredId))
            return;
        GameSave save=GameSave.Instance;
        if(request.Kind==AutomationWire.StashCraftPrepare||request.Kind==AutomationWire.StashCraftCommit)
        {
            ReceiveStashCraft(actor,owner,request,save);
            return;
        }
        AutomationAnchor target=request.Target;
        StashLease lease;
        _stashLeases.TryGetValue(target,out lease);
        bool current=lease!=null&&lease.Request.Id==request.Id;
        if(current&&lease.Saving)
            return;
        if(request.Kind==AutomationWire.StashRecover||request.Kind==AutomationWire.StashCommit)
        {
            AutomationPacket memory;
            bool remembered=_stashMemoryReceipts.TryGetValue(owner,out memory)&&
                memory.Id==request.Id&&memory.Target.Equals(target);
            if(remembered||save.GetProgressStringWorld(StashReceipt(owner))==request.Id)
            {
                bool saving=false;
                foreach(StashLease other in _stashLeases.Values)
                {
                    if(other.Saving&&other.Owner==owner&&other.Request.Id==request.Id)
                    {
                        saving=true;
                        break;
                    }
                }
                if(!saving)
                    SendStashOutcome(actor,request,true,null);
                return;
            }
            // Without a matching live lease, the change is reported as canceled. A Recover on a
            // live lease gets no answer yet.
            if(!current||lease.Actor!=actor||lease.Owner!=owner)
            {
                SendStashOutcome(actor,request,false,
                    "The storage change was canceled.");
                return;
            }
            if(request.Kind==AutomationWire.StashRecover)
                return;
        }
        // If opening fails, the lease is ended when it was already created; otherwise the player
        // just gets the error.
        if(request.Kind==AutomationWire.StashOpen)
        {
            try
            {
                OpenStash(actor,owner,request,save);
            }
            catch(Exception error)
            {
                if(_stashLeases.TryGetValue(target,out lease)&&
                    lease.Request.Id==request.Id&&lease.Actor==actor)
                    FinishStash(lease,false,error.Message);
                else
                    SendStashOutcome(actor,request,false,error.Message);
            }
            return;
        }
        if(!current)
            return;
        // Each waiting player answers once per round, and Slots 1 marks the refresh round. A
        // refusal, or any remaining difference during refresh, ends the lease. In the first round,
        // a player in the area whose base differs is recorded for refresh. With scheduling, only
        // the opener's base is compared.
        if(request.Kind==AutomationWire.StashCheck)
        {
            if(request.Slots==(lease.Refreshing?1:0)&&lease.Waiting.Remove(actor))
            {
                try
                {
                    if(!request.Flag)
                        throw new AutomationWaitException(lease.Refreshing?
                            StashCoopStock.SyncProblem(lease.Snapshot,
                                lease.Mismatches[actor],lease.Request.Slots):
                            StashBusyNotice);
                    if(!lease.Scheduled||actor==lease.Actor)
                    {
                        if(_wire.InArea(actor,target.Scene)&&
                            !StashCoopStock.SameBase(lease.Snapshot,
                                request.Data,lease.Request.Slots))
                        {
                            if(lease.Refreshing)
                                throw new AutomationWaitException(
                                    StashCoopStock.SyncProblem(lease.Snapshot,
                                        request.Data,lease.Request.Slots));
                            lease.Mismatches.Add(actor,request.Data);
                        }
                    }
                    if(lease.Waiting.Count==0)
                        FinishStashCheck(lease,save);
                }
                catch(Exception error)
                {
                    if(lease.Refreshing)
                        Trace("Shared chest refresh blocked for container item "+
                            target.Item+". "+error.Message);
                    FinishStash(lease,false,error.Message);
                }
                return;
            }
        }
        if(lease.Actor!=actor||lease.Owner!=owner)
            return;
        // A keep-alive extends a granted lease by 15 seconds while its holder stays in the area.
        if(request.Kind==AutomationWire.StashKeepAlive&&lease.Granted&&_wire.InArea(actor,target.Scene))
        {
            lease.Expires=Time.unscaledTime+15;
            return;
        }
        if(request.Kind==AutomationWire.StashAbandon)
        {
            FinishStash(lease,false,null);
            return;
        }
        if(request.Kind==AutomationWire.StashCommit)
            CommitStash(lease,request,save);
    }

    /// <summary>
    /// Refused unless hosting is possible and the opener is in the chest's area. The chest must be
    /// free and not in a transfer, with at most 8 leases and one per player. A chest with neither a
    /// live object nor saved bytes is checked through its item data before others are locked.
    /// </summary>
    private void OpenStash(int actor,string owner,AutomationPacket request,
        GameSave save)
    {
        AutomationAnchor target=request.Target;
        if(!CanHostStash||!_wire.InArea(actor,target.Scene))
            throw new AutomationWaitException(
                "Wait for compatible Chest Tabs on everyone in this session.");
        if(StashUnavailable(target)||
            _active!=null&&_active.Request.Target.Equals(target)||
            _stashLeases.Count>=8||
            new List<StashLease>(_stashLeases.Values).Exists(
                delegate(StashLease existing){return existing.Actor==actor;}))
            throw new AutomationWaitException(StashBusyNotice);
        DecorationPositionData saved=AutomationNative.Saved(target);
        if(saved==null)
            throw new AutomationWaitException("This container is unavailable.");
        StashCoopStock.CheckBase(request.Data,request.Slots);
        StashLease lease=new StashLease
        {
            Request=request,
            Actor=actor,
            Owner=owner,
            Expires=Time.unscaledTime+15,
        };
        _stashLeases.Add(target,lease);
        Wish.Chest live=AutomationNative.Live(target) as Wish.Chest;
        if(live!=null||saved.meta!=null&&saved.meta.Length!=0)
        {
            BeginStashChecks(lease,save,live,saved.meta);
            return;
        }
        WorldData world=save.CurrentWorld;
        PSS.Database.GetData<ItemData>(target.Item,
            delegate(ItemData item)
            {
                FinishFreshStashOpen(lease,save,world,saved,item);
            },
            delegate
            {
                FinishFreshStashOpen(lease,save,world,saved,null);
            });
    }

    /// <summary>
    /// The item data may arrive late, so this acts only if the same lease is still registered in
    /// the same world. It then rechecks time, area, owner and the saved record.
    /// </summary>
    private void FinishFreshStashOpen(StashLease lease,GameSave save,
        WorldData world,DecorationPositionData saved,ItemData item)
    {
        AutomationAnchor target=lease.Request.Target;
        StashLease current;
        if(_disposed||!object.ReferenceEquals(save.CurrentWorld,world)||
            !_stashLeases.TryGetValue(target,out current)||
            !object.ReferenceEquals(current,lease))
            return;
        try
        {
            if(!CanHostStash||Time.unscaledTime>lease.Expires||
                !_wire.InArea(lease.Actor,target.Scene)||
                _wire.PeerOwner(lease.Actor)!=lease.Owner||
                !object.ReferenceEquals(AutomationNative.Saved(target),saved))
                throw new AutomationWaitException(
                    "Storage session ended. Open the container again.");
            Placeable placeable=item==null?
                (Placeable)null:
                item.useItem as Placeable;
            if(placeable==null||!AutomationNative.SupportsStashTabs(
                placeable.Decoration as Wish.Chest))
                throw new AutomationWaitException("This container is unavailable.");
            BeginStashChecks(lease,save,
                AutomationNative.Live(target) as Wish.Chest,saved.meta);
        }
        catch(Exception error)
        {
            FinishStash(lease,false,error.Message);
        }
    }

    /// <summary>
    /// Builds the base everyone must agree on, fills empty slots, reads the tab record and sends
    /// StashLock to every actor. When request.Flag is set, the opener does not wait for its own
    /// check and its base is compared now. If nobody is waiting, the check finishes at once.
    /// </summary>
    private void BeginStashChecks(StashLease lease,GameSave save,
        Wish.Chest live,byte[] saved)
    {
        AutomationPacket request=lease.Request;
        AutomationAnchor target=request.Target;
        int slots=request.Slots;
        byte[] snapshot=live==null&&(saved==null||saved.Length==0)?
            AutomationNative.ChestBytes(new ChestData()):
            StashOpenSnapshot(save,target,live,saved,slots,
                OpeningStashBase(live));
        snapshot=StashCoopStock.FillEmptySlots(snapshot,
            StashCoopStock.CheckBase(snapshot,slots),slots);
        string record=save.GetProgressStringWorld(StashTabsData.Key(target));
        StashTabsData.Decode(record,slots);
        // If no automation data has been saved for this world yet, it is saved and the character
        // file is written before continuing.
        if(string.IsNullOrEmpty(save.GetProgressStringWorld(
            AutomationData.ProgressKey)))
        {
            Save();
            save.WriteCharacterToFile(false);
        }
        lease.Original=saved==null?null:(byte[])saved.Clone();
        lease.Snapshot=(byte[])snapshot.Clone();
        lease.Record=record;
        lease.Scheduled=_wire.AllStashSchedule;
        List<int> actors=_wire.Actors();
        if(request.Flag&&!StashCoopStock.SameBase(lease.Snapshot,request.Data,slots))
            lease.Mismatches.Add(lease.Actor,request.Data);
        foreach(int actor in actors)
        {
            if(!request.Flag||actor!=lease.Actor)
                lease.Waiting.Add(actor);
        }
        foreach(int actor in actors)
        {
            _wire.Send(actor,new AutomationPacket
            {
                Kind=AutomationWire.StashLock,
                World=_data.World,
                Id=request.Id,
                Target=target,
                Slots=slots,
                Flag=lease.Scheduled&&actor!=lease.Actor,
                Name=request.Flag&&actor==lease.Actor?StashOpeningLock:null,
            });
        }
        if(lease.Waiting.Count==0)
            FinishStashCheck(lease,save);
    }

    /// <summary>
    /// Closed chest: the saved base. Open chest: the opening base or the live snapshot, unless the
    /// saved copy differs and the revision history says the saved copy should win. In that case the
    /// saved bytes are used with the in-use flag cleared.
    /// </summary>
    private static byte[] StashOpenSnapshot(GameSave save,AutomationAnchor target,
        Wish.Chest live,byte[] saved,int slots,byte[] openingBase=null)
    {
        if(live==null)
            return StashCoopStock.ClosedSavedBase(saved,slots);
        byte[] current=openingBase??
            AutomationNative.StashStorageSnapshot(live);
        if(AutomationNative.Equal(current,saved))
            return current;
        ChestData closed=StashCoopStock.ReadClosedSaved(saved,slots);
        if(closed==null)
            return current;
        string previous=StashCoopStock.PreviousRevision(
            save.GetProgressStringWorld(StashCoopStock.RevisionKey(target)),
            closed,slots);
        ChestData nativeCurrent=StashCoopStock.CheckBase(current,slots);
        if(StashCoopStock.ShouldRestoreSaved(nativeCurrent,closed,
            AutomationNative.Storage(live),slots,previous))
        {
            if(!closed.inUse)
                return saved;
            closed.inUse=false;
            return AutomationNative.ChestBytes(closed);
        }
        return current;
    }

    /// <summary>
    /// On the first pass, players with a different base get StashRefresh with the host base and the
    /// previous revision, and they become the next round's waiters; every one must support refresh.
    /// Otherwise the opener gets StashGrant with the base and the record.
    /// </summary>
    private void FinishStashCheck(StashLease lease,GameSave save)
    {
        AutomationAnchor target=lease.Request.Target;
        int slots=lease.Request.Slots;
        if(!lease.Refreshing&&lease.Mismatches.Count>0)
        {
            foreach(int actor in lease.Mismatches.Keys)
            {
                if(!_wire.StashRefreshPeer(actor))
                    throw new AutomationWaitException(
                        "A player with an older Chest Tabs build has a stale copy of this chest.");
            }
            ChestData snapshot=StashCoopStock.CheckBase(lease.Snapshot,slots);
            string previous=StashCoopStock.PreviousRevision(
                save.GetProgressStringWorld(StashCoopStock.RevisionKey(target)),
                snapshot,slots);
            lease.Refreshing=true;
            foreach(int actor in lease.Mismatches.Keys)
                lease.Waiting.Add(actor);
            foreach(int actor in lease.Mismatches.Keys)
            {
                _wire.Send(actor,new AutomationPacket
                {
                    Kind=AutomationWire.StashRefresh,
                    World=_data.World,
                    Id=lease.Request.Id,
                    Target=target,
                    Data=lease.Snapshot,
                    Slots=slots,
                    Name=previous,
                });
            }
            return;
        }
        lease.Granted=true;
        _wire.Send(lease.Actor,new AutomationPacket
        {
            Kind=AutomationWire.StashGrant,
            World=_data.World,
            Id=lease.Request.Id,
            Target=target,
            Data=lease.Snapshot,
            Extra=Encoding.ASCII.GetBytes(lease.Record),
            Slots=slots,
            Flag=lease.Scheduled,
        });
    }

    /// <summary>
    /// Commit path for the host's own scheduled lease closed through the native window. Returns
    /// false when this lease does not apply, which leaves the close to the caller. Otherwise the
    /// native close runs, the saved bytes take the chest's meta, the record is updated if it
    /// changed, and the lease finishes with whether the close ran.
    /// </summary>
    internal bool CompleteHostStashClose(Wish.Chest chest,string token,
        string record,Action nativeClose)
    {
        AutomationAnchor target=AutomationNative.Anchor(chest);
        StashLease lease;
        if(!_wire.IsHost||!CanHostStash||
            !_stashLeases.TryGetValue(target,out lease)||
            lease.Request.Id!=token||!lease.Granted||!lease.Scheduled||
            lease.Saving||!_wire.IsHostActor(lease.Actor))
            return false;
        GameSave save=GameSave.Instance;
        DecorationPositionData saved=AutomationNative.Saved(target);
        string key=StashTabsData.Key(target);
        if(saved==null||save.GetProgressStringWorld(key)!=lease.Record||
            !StashCoopStock.UnchangedSinceGrant(saved.meta,lease.Original,
                lease.Snapshot,lease.Request.Slots))
            return false;
        bool changed=record!=lease.Record;
        AutomationPacket packet=changed?
            StashRecordPacket(target,record,lease.Request.Slots):
            default(AutomationPacket);
        if(changed)
            packet.Encode();
        lease.Saving=true;
        bool committed=false;
        try
        {
            nativeClose();
            committed=true;
            saved.meta=chest.meta;
            if(changed)
            {
                save.SetProgressStringWorld(key,record,false);
                BroadcastStash(packet);
            }
        }
        finally
        {
            FinishStash(lease,committed,null);
        }
        return true;
    }

    /// <summary>
    /// Checks a commit against the grant, then applies the chest bytes, tab record, receipt and
    /// revision and saves. The save is deferred while another write runs, and the result goes
    /// through finish. finish undoes everything on failure, publishes on success, and does nothing
    /// for a lease that is no longer current.
    /// </summary>
    private void CommitStash(StashLease lease,AutomationPacket request,
        GameSave save)
    {
        AutomationAnchor target=request.Target;
        Action<Exception> finish=null;
        try
        {
            DecorationPositionData saved=AutomationNative.Saved(target);
            string key=StashTabsData.Key(target);
            if(!CanHostStash||!lease.Granted||
                !_wire.InArea(lease.Actor,target.Scene)||saved==null||
                !StashCoopStock.UnchangedSinceGrant(saved.meta,lease.Original,
                    lease.Snapshot,lease.Request.Slots)||
                save.GetProgressStringWorld(key)!=lease.Record)
                throw new AutomationWaitException(
                    "Storage changed before you closed it. The transfer was canceled.");
            byte[] current=saved.meta;
            int slots=lease.Request.Slots;
            StashTabsData newTabs;
            string record=StashCoopStock.ReadRecord(request.Extra,slots,
                out newTabs);
            ChestData before=StashCoopStock.CheckBase(lease.Snapshot,slots);
            ChestData after=StashCoopStock.CheckBase(request.Data,slots);
            StashTabsData oldTabs=StashTabsData.Decode(lease.Record,slots);
            StashCoopStock.CheckCommit(before,oldTabs,after,newTabs);
            // Unscheduled commits write a receipt and save. Scheduled commits that changed stock
            // write a receipt, and save only for a guest. Scheduled commits without a stock change
            // do neither and keep a memory receipt instead.
            bool stockChanged=lease.Scheduled&&
                !StashCoopStock.SameChestStock(before,oldTabs,after,newTabs);
            bool recordReceipt=!lease.Scheduled||stockChanged;
            bool writeSave=!lease.Scheduled||
                stockChanged&&!_wire.IsHostActor(lease.Actor);
            if(writeSave&&StashWriterBusy!=null&&StashWriterBusy())
            {
                lease.DeferredCommit=request;
                return;
            }
            byte[] filled=StashCoopStock.FillEmptySlots(request.Data,after,slots);
            bool baseChanged=!AutomationNative.Equal(current,filled)||
                !AutomationNative.Equal(lease.Snapshot,filled);
            AutomationPacket meta=new AutomationPacket
            {
                Kind=AutomationWire.Meta,
                World=_data.World,
                Source=target,
                Data=filled,
            };
            // Packets are encoded before any change, so an encoding failure leaves the world
            // untouched.
            if(baseChanged)
                meta.Encode();
            AutomationPacket recordPacket=new AutomationPacket
            {
                Kind=AutomationWire.StashRecord,
                World=_data.World,
                Target=target,
                Data=request.Extra,
                Slots=lease.Request.Slots,
            };
            recordPacket.Encode();
            string receipt=StashReceipt(lease.Owner);
            string previous=recordReceipt?
                save.GetProgressStringWorld(receipt):null;
            string revisionKey=StashCoopStock.RevisionKey(target);
            string oldRevision=save.GetProgressStringWorld(revisionKey);
            string newRevision=baseChanged?
                StashCoopStock.RecordRevision(before,after,slots,oldRevision):
                oldRevision;
            GameManager manager=GameManager.Instance;
            WorldData world=save.CurrentWorld;
            finish=delegate(Exception failure)
            {
                StashLease held;
                if(_disposed||!object.ReferenceEquals(save.CurrentWorld,world)||
                    !_stashLeases.TryGetValue(target,out held)||
                    !object.ReferenceEquals(held,lease))
                    return;
                try
                {
                    if(failure!=null)
                    {
                        if(recordReceipt)
                            save.SetProgressStringWorld(receipt,previous,false);
                        save.SetProgressStringWorld(key,lease.Record,false);
                        if(oldRevision!=newRevision)
                            save.SetProgressStringWorld(revisionKey,
                                oldRevision,false);
                        if(baseChanged)
                            manager.UpdateDecorationMetaFromRPC(
                                AutomationNative.Position(target),
                                target.Scene,lease.Snapshot);
                    }
                    else
                    {
                        if(recordReceipt)
                            _stashMemoryReceipts.Remove(lease.Owner);
                        else
                            _stashMemoryReceipts[lease.Owner]=
                                new AutomationPacket{Id=request.Id,Target=target};
                        RememberStash(target,slots,record,newTabs);
                        if(baseChanged)
                            _wire.Broadcast(meta);
                        PublishStashRecord(target,record,slots);
                    }
                }
                finally
                {
                    FinishStash(lease,failure==null,failure==null?null:
                        "The host could not save this chest. The transfer was canceled.");
                    if(failure!=null)
                        Trace("Shared chest save failed: "+
                            failure.GetType().Name);
                }
            };
            // Saving stops duplicate handling of this lease until finish runs.
            lease.Saving=true;
            if(baseChanged)
                manager.UpdateDecorationMetaFromRPC(
                    AutomationNative.Position(target),target.Scene,filled);
            save.SetProgressStringWorld(key,record,false);
            if(recordReceipt)
                save.SetProgressStringWorld(receipt,request.Id,false);
            if(oldRevision!=newRevision)
                save.SetProgressStringWorld(revisionKey,newRevision,false);
            // Without a save, the commit finishes now. Otherwise it finishes after the save,
            // through the hook or on this thread.
            if(!writeSave)
                finish(null);
            else if(WriteStashSave!=null)
                WriteStashSave(save,finish);
            else
            {
                save.WriteCharacterToFile(false);
                finish(null);
            }
        }
        catch(Exception error)
        {
            if(finish!=null)
                finish(error);
            else
                FinishStash(lease,false,error.Message);
        }
    }

    /// <summary>
    /// A native edit reservation needs hosting support, a known owner, a non-empty GUID token, the
    /// actor in the chest's area, slots from 1 to 512, a saved and free chest, and no transfer on
    /// that chest.
    /// </summary>
    private bool ReserveNativeStash(int actor,string owner,
        AutomationAnchor target,string token,int slots)
    {
        Guid tokenGuid;
        if(!CanHostNativeStash||
            owner==null||!Guid.TryParseExact(token,"N",out tokenGuid)||
            tokenGuid==Guid.Empty||
            !_wire.InArea(actor,target.Scene)||
            slots<1||slots>512||AutomationNative.Saved(target)==null||
            StashUnavailable(target)||
            _active!=null&&_active.Request.Target.Equals(target))
            return false;
        _nativeStashOwners.Add(target,new NativeStashOwner{
            Actor=actor,Owner=owner,Token=token,Slots=slots});
        return true;
    }

    /// <summary>
    /// Reserves for the host's own player through the same checks.
    /// </summary>
    internal bool ReserveHostNativeStash(
        AutomationAnchor target,string token,int slots)
    {
        int? actor=_wire.LocalActor;
        return actor.HasValue&&_wire.IsHostActor(actor.Value)&&
            ReserveNativeStash(actor.Value,_wire.PeerOwner(actor.Value),
                target,token,slots);
    }

    /// <summary>
    /// Accepts a finished native edit for the same item. On the host it also requires the matching
    /// token and slot count, and it then frees the reservation. Any tab data is stored and cached.
    /// </summary>
    internal bool AcceptNativeStash(AutomationAnchor target,
        StashNativeSnapshot snapshot)
    {
        if(target.Item!=snapshot.Item||
            AutomationNative.Saved(target)==null)
            return false;
        if(_wire.IsHost)
        {
            NativeStashOwner owner;
            if(!_nativeStashOwners.TryGetValue(target,out owner)||
                owner.Token!=snapshot.Token||owner.Slots!=snapshot.Slots)
                return false;
        }
        if(snapshot.Tabs!=null)
        {
            StashTabsData tabs=StashTabsData.Decode(
                snapshot.Tabs,snapshot.Slots);
            GameSave.Instance.SetProgressStringWorld(
                StashTabsData.Key(target),snapshot.Tabs,false);
            RememberStash(target,snapshot.Slots,snapshot.Tabs,tabs);
        }
        if(_wire.IsHost)
            _nativeStashOwners.Remove(target);
        return true;
    }

    /// <summary>
    /// Frees a reservation and returns the chest to a closed state for everyone. With
    /// useNativeClose, it uses the live chest's bytes when neither the chest nor its storage is in
    /// use. Otherwise it uses the saved bytes with in-use cleared. Unreadable saved bytes leave the
    /// chest untouched.
    /// </summary>
    private void CancelNativeStash(AutomationAnchor target,NativeStashOwner held,
        bool useNativeClose=false)
    {
        _nativeStashOwners.Remove(target);
        DecorationPositionData saved=AutomationNative.Saved(target);
        if(saved==null)
            return;
        byte[] close=null;
        if(useNativeClose)
        {
            Wish.Chest live=AutomationNative.Live(target) as Wish.Chest;
            ChestData liveStock=live==null?null:
                StashCoopStock.ReadClosedSaved(live.meta,held.Slots);
            if(liveStock!=null&&!liveStock.inUse&&
                !AutomationNative.Storage(live).inUse)
                close=live.meta;
        }
        if(close==null)
        {
            ChestData closed=StashCoopStock.ReadClosedSaved(saved.meta,held.Slots);
            if(closed==null)return;
            closed.inUse=false;
            close=AutomationNative.ChestBytes(closed);
        }
        ApplyNativeChest(target,close);
        foreach(int actor in _wire.Actors())
        {
            if(!_wire.IsHostActor(actor))
                _wire.Send(actor,new AutomationPacket
                {
                    Kind=AutomationWire.Meta,
                    World=_data.World,
                    Source=target,
                    Data=close,
                });
        }
    }

    private static void ApplyNativeChest(AutomationAnchor target,byte[] snapshot)
    {
        GameManager.Instance.UpdateDecorationMetaFromRPC(
            AutomationNative.Position(target),target.Scene,snapshot);
    }

    /// <summary>
    /// Host handling of native chest kinds, from StashNativeOpen upward. Open is answered with
    /// Ready. Cancel and Snapshot must come from the reservation holder with its token; an accepted
    /// snapshot is applied and relayed to the other guest stash peers.
    /// </summary>
    private bool ReceiveNativeStash(int actor,string owner,
        AutomationPacket packet)
    {
        if(packet.Kind<AutomationWire.StashNativeOpen)return false;
        AutomationAnchor target=packet.Target;
        NativeStashOwner held;
        _nativeStashOwners.TryGetValue(target,out held);
        if(packet.Kind==AutomationWire.StashNativeOpen)
        {
            bool granted=ReserveNativeStash(actor,owner,target,
                packet.Id,packet.Slots);
            _wire.Send(actor,new AutomationPacket
            {Kind=AutomationWire.StashNativeReady,World=packet.World,Target=target,Id=packet.Id,
                Flag=granted,Name=granted?null:StashBusyNotice});
            return true;
        }
        if(held==null||held.Actor!=actor||held.Owner!=owner||
            held.Token!=packet.Id)
            return true;
        if(packet.Kind==AutomationWire.StashNativeCancel)
            CancelNativeStash(target,held,false);
        StashNativeSnapshot snapshot;
        if(packet.Kind==AutomationWire.StashNativeSnapshot&&StashNativeSnapshot.TryRead(packet.Data,out snapshot)&&
            AcceptNativeStash(target,snapshot))
        {
            if(StashMessage!=null)
                StashMessage(packet);
            ApplyNativeChest(target,snapshot.Chest);
            foreach(int other in _wire.Actors())
            {
                if(other!=actor&&!_wire.IsHostActor(other)&&
                    _wire.StashPeer(other))
                    _wire.Send(other,packet);
            }
        }
        return true;
    }

    /// <summary>
    /// Client side: passes Ready on, and applies snapshots it accepts.
    /// </summary>
    private bool ReceiveNativeStashView(AutomationPacket packet)
    {
        if(packet.Kind==AutomationWire.StashNativeReady)
        {
            if(StashMessage!=null)StashMessage(packet);
            return true;
        }
        if(packet.Kind!=AutomationWire.StashNativeSnapshot)return false;
        StashNativeSnapshot snapshot;
        if(StashNativeSnapshot.TryRead(packet.Data,out snapshot)&&
            AcceptNativeStash(packet.Target,snapshot))
        {
            if(StashMessage!=null)StashMessage(packet);
            ApplyNativeChest(packet.Target,snapshot.Chest);
        }
        return true;
    }

    /// <summary>
    /// Returns null without a chest or without the hook.
    /// </summary>
    private byte[] OpeningStashBase(Wish.Chest chest)
    {
        if(chest==null||StashOpeningBase==null)
            return null;
        return StashOpeningBase(chest);
    }

    /// <summary>
    /// With keepOpen, the storage's in-use flag is cleared for the update and detach. It is set
    /// again in finally, even if they throw.
    /// </summary>
    internal static void ApplyStashOpenBase(AutomationAnchor target,
        byte[] snapshot,Wish.Chest chest,bool keepOpen)
    {
        if(keepOpen)
            AutomationNative.Storage(chest).inUse=false;
        try
        {
            GameManager.Instance.UpdateDecorationMetaFromRPC(
                AutomationNative.Position(target),target.Scene,snapshot);
            if(keepOpen)
                AutomationNative.DetachStorage(chest,snapshot);
        }
        finally
        {
            if(keepOpen)
                AutomationNative.Storage(chest).inUse=true;
        }
    }

    /// <summary>
    /// Client handling of shared-chest packets. For Lock or Refresh it decides readiness, and when
    /// asked its view of the base, then reports with StashCheck. Release drops a matching stash
    /// lock. Record stores the host's tab record on guests. Other kinds go to StashMessage.
    /// </summary>
    private void ReceiveStashView(AutomationPacket packet)
    {
        if(ReceiveNativeStashView(packet))return;
        AutomationAnchor target=packet.Target;
        if(packet.Kind==AutomationWire.StashLock||packet.Kind==AutomationWire.StashRefresh)
        {
            bool refreshing=packet.Kind==AutomationWire.StashRefresh;
            // Ready needs no automation lock, and either this same lease (for a refresh) or no
            // stash lock yet.
            bool openingLock=!refreshing&&
                packet.Name==StashOpeningLock;
            bool ready=!Locked(target)&&
                (refreshing?StashLeaseHeld(target,packet.Id):
                    !_stashLocks.ContainsKey(target));
            byte[] screen=null;
            if(ready&&target.Scene==ScenePortalManager.ActiveSceneIndex)
            {
                try
                {
                    Wish.Chest openedChest=
                        AutomationNative.Live(target) as Wish.Chest;
                    byte[] openingBase=OpeningStashBase(openedChest);
                    // The opener is ready only with its opening base, and it sends no check. A
                    // scheduled peer is ready if the chest is not open or was opened with a base,
                    // and it sends no base. Everyone else sends its base, refreshed if asked.
                    if(openingLock)
                        ready=openingBase!=null;
                    else if(!refreshing&&packet.Flag)
                    {
                        ChestData current=openedChest==null?null:
                            AutomationNative.Storage(openedChest);
                        ready=current==null||!current.inUse||
                            openingBase!=null;
                    }
                    else
                    {
                        screen=openingBase??
                            AutomationNative.StashStorageSnapshot(
                                openedChest);
                        if(refreshing)
                            screen=RefreshStashBase(openedChest,packet,
                                screen,openingBase!=null);
                    }
                }
                catch(AutomationWaitException){ready=false;}
                catch(InvalidDataException){ready=false;}
            }
            if(ready)
                _stashLocks[target]=packet.Id;
            if(openingLock)
                return;
            RequestStash(new AutomationPacket
            {
                Kind=AutomationWire.StashCheck,
                Id=packet.Id,
                Target=target,
                Flag=ready,
                Data=screen,
                Slots=refreshing?1:0,
            });
            return;
        }
        if(packet.Kind==AutomationWire.StashRelease)
        {
            if(StashLeaseHeld(target,packet.Id))
                _stashLocks.Remove(target);
            return;
        }
        if(packet.Kind==AutomationWire.StashRecord)
        {
            if(!_wire.IsHost&&AutomationNative.Saved(target)!=null)
            {
                StashTabsData tabs;
                string record=StashCoopStock.ReadRecord(packet.Data,
                    packet.Slots,out tabs);
                GameSave.Instance.SetProgressStringWorld(
                    StashTabsData.Key(target),record,false);
                RememberStash(target,packet.Slots,record,tabs);
            }
            return;
        }
        if(StashMessage!=null)
            StashMessage(packet);
    }

    /// <summary>
    /// Keeps the current bytes when they already match the host's. Otherwise the slot count must
    /// match and CanRefresh must allow the change. A local opener adopts the host bytes as its
    /// base; others apply them and report the new snapshot.
    /// </summary>
    private static byte[] RefreshStashBase(Wish.Chest chest,
        AutomationPacket packet,byte[] current,bool localOpening)
    {
        int slots=packet.Slots;
        if(StashCoopStock.SameBase(packet.Data,current,slots))
            return current;
        DecorationPositionData saved=
            AutomationNative.Saved(packet.Target);
        if(saved==null||chest.sellingInventory.Items.Count!=slots)
            throw new AutomationWaitException("The shared chest is unavailable.");
        ChestData requested=StashCoopStock.CheckBase(packet.Data,slots);
        ChestData nativeCurrent=StashCoopStock.CheckBase(current,slots);
        ChestData closedSaved=
            StashCoopStock.ReadClosedSaved(saved.meta,slots);
        if(!StashCoopStock.CanRefresh(nativeCurrent,requested,
            AutomationNative.Storage(chest),closedSaved,slots,packet.Name))
            throw new AutomationWaitException(
                StashCoopStock.SyncProblem(
                    packet.Data,current,slots));
        if(localOpening)
            return packet.Data;
        ApplyStashOpenBase(packet.Target,packet.Data,chest,false);
        return AutomationNative.StashStorageSnapshot(chest);
    }

    /// <summary>
    /// Caches the decoded tabs for the next ReadStashTabs of the same record.
    /// </summary>
    private void RememberStash(AutomationAnchor target,int slots,
        string record,StashTabsData tabs)
    {
        _recentStash=new StashHandoff{Target=target,Slots=slots,
            Record=record,Tabs=tabs};
    }

    /// <summary>
    /// Returns the cached tabs when target, slots and record all match, and clears the cache.
    /// Otherwise it decodes the record.
    /// </summary>
    internal StashTabsData ReadStashTabs(AutomationAnchor target,
        int slots,string record)
    {
        StashHandoff recent=_recentStash;
        if(recent!=null&&recent.Target.Equals(target)&&
            recent.Slots==slots&&recent.Record==record)
        {
            _recentStash=null;
            return recent.Tabs;
        }
        return StashTabsData.Decode(record,slots);
    }

    internal bool StashGuestCraftEnabled{get{return StashEnabled&&_stashCraftReady;}}

    /// <summary>
    /// Host handling of guest crafting from shared chest stock. A replayed commit with a receipt
    /// succeeds at once. Prepare checks the station and answers with a grant; Commit must match a
    /// live grant before it applies.
    /// </summary>
    private void ReceiveStashCraft(int actor,string owner,
        AutomationPacket request,GameSave save)
    {
        AutomationAnchor target=request.Target;
        if(request.Kind==AutomationWire.StashCraftCommit&&(save.GetProgressStringWorld(
            StashReceipt(owner))==request.Id||
            _stashMemoryReceipts.TryGetValue(owner,out AutomationPacket memory)&&
            memory.Id==request.Id&&memory.Target.Equals(target)))
        {
            SendStashOutcome(actor,request,true,null);
            return;
        }
        try
        {
            DecorationPositionData saved=AutomationNative.Saved(target);
            // Only guests may use this, in the station's area, with the station saved, free and
            // not collecting.
            if(!CanHostStashCraft||_wire.IsHostActor(actor)||
                !_wire.InArea(actor,target.Scene)||saved==null||
                StashUnavailable(target)||Collecting(_data,target))
                throw new AutomationWaitException(
                    "The crafting station is busy. Try again.");
            if(request.Kind==AutomationWire.StashCraftPrepare)
            {
                // Saves automation data and writes a checkpoint when none exists yet for this
                // world.
                if(string.IsNullOrEmpty(save.GetProgressStringWorld(
                    AutomationData.ProgressKey)))
                {
                    Save();
                    CheckpointGuestCraft(save);
                }
                Wish.Decoration live=
                    AutomationNative.Live(target);
                if(live is Wish.CraftingTable)
                    SendCraftGrant(actor,owner,request);
                else
                {
                    WorldData world=save.CurrentWorld;
                    PSS.Database.GetData<ItemData>(target.Item,
                        delegate(ItemData item)
                        {
                            if(_disposed||!object.ReferenceEquals(
                                    save.CurrentWorld,world)||
                                _wire.PeerOwner(actor)!=owner)
                                return;
                            Placeable placeable=item==null?
                                (Placeable)null:
                                item.useItem as Placeable;
                            if(placeable!=null&&
                                placeable.Decoration
                                    is Wish.CraftingTable&&
                                object.ReferenceEquals(
                                    AutomationNative.Saved(target),
                                    saved)&&
                                _wire.InArea(actor,
                                    target.Scene))
                                SendCraftGrant(actor,owner,
                                    request);
                            else
                                SendStashOutcome(actor,
                                    request,false,
                                    "The crafting station is unavailable.");
                        },
                        delegate
                        {
                            if(!_disposed&&
                                    object.ReferenceEquals(
                                        save.CurrentWorld,world)&&
                                    _wire.PeerOwner(actor)==
                                        owner)
                                SendStashOutcome(actor,
                                    request,false,
                                    "The crafting station is unavailable.");
                        });
                }
                return;
            }
            // The grant must match on actor, id, token in Name and station. It is removed before
            // the commit, whether or not the commit succeeds.
            StashCraftGrant grant;
            if(!_stashCraftGrants.TryGetValue(owner,out grant)||
                grant.Actor!=actor||
                grant.Request.Id!=request.Id||
                grant.Request.Name!=request.Name||
                !grant.Request.Target.Equals(target)||
                Time.unscaledTime>grant.Expires)
            {
                throw new AutomationWaitException(
                    "The crafting request expired. Try again.");
            }
            _stashCraftGrants.Remove(owner);
            CommitStashCraft(actor,owner,request,save,saved.meta);
        }
        catch(Exception error)
        {
            SendStashOutcome(actor,request,false,error.Message);
        }
    }

    /// <summary>
    /// If the grant for the same request is still valid, it is resent, so a repeated Prepare gets
    /// the same token. Otherwise a new 12 second grant is issued.
    /// </summary>
    private void SendCraftGrant(int actor,string owner,AutomationPacket request)
    {
        StashCraftGrant grant;
        if(!_stashCraftGrants.TryGetValue(owner,out grant)||
            grant.Request.Id!=request.Id||grant.Actor!=actor||
            Time.unscaledTime>grant.Expires)
        {
            request.Kind=AutomationWire.StashCraftGrant;
            request.Name=Guid.NewGuid().ToString("N");
            grant=new StashCraftGrant{Actor=actor,Request=request,
                Expires=Time.unscaledTime+12};
            _stashCraftGrants[owner]=grant;
        }
        _wire.Send(actor,grant.Request);
    }

    /// <summary>
    /// Validates the queued recipes and totals the ingredients per stored item key. Each shared
    /// chest's stock then checks its debits against those totals, and each chest must match its
    /// base and record. Recipes are appended to the station queue; chests, station and receipt are
    /// written with rollback, then published.
    /// </summary>
    private void CommitStashCraft(int actor,string owner,
        AutomationPacket request,GameSave save,byte[] savedQueue)
    {
        if(StashWriterBusy!=null&&StashWriterBusy())
            throw new AutomationWaitException(
                "Another chest transfer is saving. Try crafting again.");
        CraftingTableData requested=
            AutomationNative.CraftBytes(request.Data);
        if(requested==null||requested.items==null||
            requested.items.Count==0||requested.items.Count>4096)
            throw new InvalidDataException("Invalid crafting queue.");
        // Ordinal keys, so the totals are per exact stored key.
        Dictionary<string,long> ingredients=
            new Dictionary<string,long>(StringComparer.Ordinal);
        foreach(ItemCraftInfo recipe in requested.items)
        {
            if(recipe==null||recipe.item==null||
                recipe.item.ID()<=0||
                StoragePickupData.Reserved(recipe.item.ID())||
                recipe.amount<=0||
                recipe.input==null||float.IsNaN(recipe.craftTime)||
                float.IsInfinity(recipe.craftTime)||
                recipe.craftTime<0f)
                throw new InvalidDataException(
                    "Invalid crafting recipe.");
            foreach(ItemAmount input in recipe.input)
            {
                if(input==null||input.item==null||
                    input.item.ID()<=0||input.amount<=0)
                    throw new InvalidDataException(
                        "Invalid crafting ingredients.");
                string itemKey=
                    AutomationNative.StoredItemKey(input.item);
                long needed;
                ingredients.TryGetValue(itemKey,out needed);
                ingredients[itemKey]=needed+input.amount;
            }
        }
        List<StashCraftWorldEdit> edits=
            new List<StashCraftWorldEdit>();
        bool touchedContainer=false;
        foreach(StashGuestCraftStock stock in
            StashGuestCraftStock.Decode(request.Extra))
        {
            DecorationPositionData saved=
                AutomationNative.Saved(stock.Chest);
            if(stock.Chest.Scene!=request.Target.Scene||
                stock.Chest.Equals(request.Target)||
                saved==null||StashUnavailable(stock.Chest)||
                save.GetProgressStringWorld(
                    StashTabsData.Key(stock.Chest))!=stock.Record)
                throw new AutomationWaitException(
                    "A shared chest changed. Try crafting again.");
            Wish.Chest live=
                AutomationNative.Live(stock.Chest) as Wish.Chest;
            if(live==null&&(saved.meta==null||saved.meta.Length==0))
                throw new AutomationWaitException(
                    "A shared chest changed. Try crafting again.");
            byte[] current=StashOpenSnapshot(save,stock.Chest,live,saved.meta,
                stock.Slots,null);
            if(!StashCoopStock.SameBase(current,stock.Before,stock.Slots))
                throw new AutomationWaitException(
                    "A shared chest changed. Try crafting again.");
            touchedContainer|=stock.CheckDebits(ingredients);
            bool touched=!StashCoopStock.SameBase(
                stock.Before,stock.After,stock.Slots);
            StashCraftWorldEdit edit=new StashCraftWorldEdit
            {
                Stock=stock,
                Before=current,
            };
            if(touched)
            {
                ChestData stockBase=
                    StashCoopStock.CheckBase(stock.After,stock.Slots);
                edit.After=StashCoopStock.FillEmptySlots(
                    stock.After,stockBase,stock.Slots);
                edit.Revision=
                    save.GetProgressStringWorld(
                        StashCoopStock.RevisionKey(stock.Chest));
                edit.NextRevision=
                    StashCoopStock.RecordRevision(
                        StashCoopStock.CheckBase(current,stock.Slots),
                        stockBase,stock.Slots,edit.Revision);
            }
            edits.Add(edit);
        }
        // At least one stock must report true from CheckDebits. Unless Flag is set, no ingredient
        // total may remain above zero.
        if(!touchedContainer||
            (!request.Flag&&
                new List<long>(ingredients.Values).Exists(
                    delegate(long count){return count>0;})))
            throw new InvalidDataException(
                "The shared ingredients do not cover the recipe.");
        CraftingTable station=
            AutomationNative.Live(request.Target) as CraftingTable;
        byte[] sourceCurrent=station==null?savedQueue:
            AutomationNative.CraftBytes(
                AutomationNative.Crafting(station));
        if(sourceCurrent==null||sourceCurrent.Length==0)
            sourceCurrent=AutomationNative.CraftBytes(
                new CraftingTableData{
                    items=new List<ItemCraftInfo>(),
                    completeItems=new List<ItemAmount>()});
        CraftingTableData currentQueue=
            AutomationNative.CraftBytes(sourceCurrent);
        if(currentQueue==null||currentQueue.items==null||
            currentQueue.completeItems==null||
            currentQueue.items.Count+requested.items.Count>4096)
            throw new AutomationWaitException(
                "The crafting queue is full or unavailable.");
        // An empty queue restarts its clock, so the new recipes are timed from now.
        if(currentQueue.items.Count==0)
            currentQueue.timeStart=AutomationNative.CraftClock();
        foreach(ItemCraftInfo recipe in requested.items)
            currentQueue.items.Add(recipe);
        byte[] nextQueue=AutomationNative.CraftBytes(currentQueue);
        AutomationPacket meta=
            CraftMetaPacket(request.Target,nextQueue);
        // All packets are encoded first, so an encoding failure happens before any change.
        meta.Encode();
        foreach(StashCraftWorldEdit edit in edits)
        {
            if(edit.After!=null)
                CraftMetaPacket(edit.Stock.Chest,
                    edit.After).Encode();
        }
        string receipt=StashReceipt(owner);
        string previousReceipt=save.GetProgressStringWorld(receipt);
        GameManager manager=Wish.SingletonBehaviour<GameManager>.Instance;
        try
        {
            foreach(StashCraftWorldEdit edit in edits)
                ApplyStashCraftEdit(save,manager,edit,true);
            manager.UpdateDecorationMetaFromRPC(
                AutomationNative.Position(request.Target),
                request.Target.Scene,nextQueue);
            // Flag commits record a persistent receipt and a checkpoint. Other commits get a
            // memory receipt below.
            if(request.Flag)
            {
                save.SetProgressStringWorld(receipt,request.Id,false);
                CheckpointGuestCraft(save);
            }
        }
        catch
        {
            foreach(StashCraftWorldEdit edit in edits)
                ApplyStashCraftEdit(save,manager,edit,false);
            manager.UpdateDecorationMetaFromRPC(
                AutomationNative.Position(request.Target),
                request.Target.Scene,sourceCurrent);
            if(request.Flag)
                save.SetProgressStringWorld(receipt,previousReceipt,
                    false);
            throw;
        }
        if(request.Flag)
            _stashMemoryReceipts.Remove(owner);
        else
            _stashMemoryReceipts[owner]=
                new AutomationPacket{Id=request.Id,Target=request.Target};
        try
        {
            foreach(StashCraftWorldEdit edit in edits)
            {
                if(edit.After!=null)
                    _wire.Broadcast(CraftMetaPacket(edit.Stock.Chest,
                        edit.After));
                if(edit.Stock.Record!=edit.Stock.Updated)
                    PublishStashRecord(edit.Stock.Chest,
                        edit.Stock.Updated,
                        edit.Stock.Slots);
            }
            _wire.Broadcast(CraftMetaPacket(request.Target,nextQueue));
            // Credits the guest with the queued recipes as a queued craft.
            RecordOrigin(actor,owner,new AutomationPacket
            {
                Id=request.Id,
                Source=request.Target,
                Flag=true,
                Data=sourceCurrent,
                Extra=nextQueue,
            });
        }
        catch(Exception broadcastFailure)
        {
            Trace("Shared crafting publication failed: "+
                broadcastFailure.GetType().Name);
        }
        finally
        {
            // The commit has already been made, so the outcome is sent as success even if
            // publication failed.
            SendStashOutcome(actor,request,true,null);
        }
    }

    /// <summary>
    /// apply true writes the after state and false the before state. The revision and record are
    /// written only when they differ.
    /// </summary>
    private static void ApplyStashCraftEdit(GameSave save,
        GameManager manager,StashCraftWorldEdit edit,bool apply)
    {
        StashGuestCraftStock stock=edit.Stock;
        if(edit.After!=null)
        {
            manager.UpdateDecorationMetaFromRPC(
                AutomationNative.Position(stock.Chest),
                stock.Chest.Scene,apply?edit.After:edit.Before);
            if(edit.Revision!=edit.NextRevision)
                save.SetProgressStringWorld(
                    StashCoopStock.RevisionKey(stock.Chest),
                    apply?edit.NextRevision:edit.Revision,false);
        }
        if(stock.Record!=stock.Updated)
            save.SetProgressStringWorld(
                StashTabsData.Key(stock.Chest),
                apply?stock.Updated:stock.Record,false);
    }

    private AutomationPacket CraftMetaPacket(
        AutomationAnchor source,byte[] data)
    {
        return new AutomationPacket
        {
            Kind=AutomationWire.Meta,
            World=_data.World,
            Source=source,
            Data=data,
        };
    }

    /// <summary>
    /// Uses the injected checkpoint writer when set; otherwise writes the character file.
    /// </summary>
    private void CheckpointGuestCraft(GameSave save)
    {
        if(WriteCraftCheckpoint!=null)
            WriteCraftCheckpoint(save);
        else
            save.WriteCharacterToFile(false);
    }

    /// <summary>
    /// Chest-tab routing applies in single player when the setting is on, on the host when it can
    /// host shared chests, and on a guest when they are enabled. It needs a tab record with
    /// affinities or with an order on the first tab.
    /// </summary>
    private AutomationStashDestination StashDestination(
        AutomationLink link,byte[] before)
    {
        if(!GameManager.Multiplayer?!_settings.ChestTabsEnabled:(
            _wire.IsHost?!CanHostStash:!StashEnabled))
            return null;
        GameSave save=GameSave.Instance;
        string key=StashTabsData.Key(link.Target);
        string record=save.GetProgressStringWorld(key);
        if(string.IsNullOrEmpty(record))
            return null;
        StashTabsData tabs=StashTabsData.Decode(record,link.Slots);
        if(!tabs.HasAffinities&&tabs.Tabs[0].AddedOrder==null)
            return null;
        return new AutomationStashDestination(key,record,tabs,
            link.Slots,before,Destination(link,before),ClassifyOutput);
    }

    /// <summary>
    /// Waits until the item data is loaded.
    /// </summary>
    private StashAffinity ClassifyOutput(Wish.Item item)
    {
        ItemData data=_collection.OutputData(item.ID());
        if(data==null)
            throw new AutomationWaitException(
                "Loading native item data for affinity routing.");
        return StashAffinityCatalog.Classify(item,data);
    }

    internal void TraceUnsentNativeClose()
    {
        Trace(
            "Native chest window closed before a shared update was sent. Releasing the edit.");
    }

    internal bool NativeStashEnabled
    {
        get{return StashEnabled&&_nativeStashReady;}
    }

    private bool CanHostNativeStash
    {
        get{return CanHostStash&&_wire.AllStashNative;}
    }

    /// <summary>
    /// A native finish needs a managed multiplayer world that matches the stash world and has a
    /// native connection.
    /// </summary>
    internal bool CanFinishNativeStash(string world)
    {
        return CanManage()&&GameManager.Multiplayer&&
            StashWorld==world&&_wire.HasNativeStashConnection(world);
    }

    private void ClearNativeStash()
    {
        _nativeStashOwners.Clear();
        _nativeStashReady=_publishedNativeStash=false;
    }

    /// <summary>
    /// Runs once a second. A reservation is cancelled when its holder's owner changed, when the
    /// holder left the area, or when the host holder has no window for it. Keys are collected first
    /// because cancelling removes them.
    /// </summary>
    private void TickNativeStash()
    {
        List<AutomationAnchor> retired=null;
        foreach(var held in _nativeStashOwners)
        {
            if(_wire.PeerOwner(held.Value.Actor)!=held.Value.Owner||
                !_wire.InArea(held.Value.Actor,held.Key.Scene)||
                HasOrphanedHostStash(held.Key,held.Value))
            {
                if(retired==null)
                    retired=new List<AutomationAnchor>();
                retired.Add(held.Key);
            }
        }
        if(retired==null)
            return;
        foreach(AutomationAnchor target in retired)
        {
            NativeStashOwner held=_nativeStashOwners[target];
            bool orphaned=HasOrphanedHostStash(target,held);
            if(orphaned)
                Trace(
                    "Native chest host has no window for the remaining edit. Releasing the lock.");
            CancelNativeStash(target,held,orphaned);
        }
    }

    /// <summary>
    /// Applies only to the host's own reservations, and only when the window query hook is set.
    /// </summary>
    private bool HasOrphanedHostStash(AutomationAnchor target,
        NativeStashOwner held)
    {
        return _wire.IsHostActor(held.Actor)&&
            HasLocalNativeStashEdit!=null&&
            !HasLocalNativeStashEdit(target,held.Token);
    }

    /// <summary>
    /// Host transfer state. SavedBefore and SourceBefore are the lock-time saved bytes.
    /// StorageSnapshot holds the agreed chest bytes, and StorageLive says whether they came from a
    /// loaded chest. SourceSnapshot comes from SourceActor, the lowest actor with the station
    /// loaded. Before is the chest state at grant.
    /// </summary>
    private sealed class Operation
    {
        internal string Token,Job;
        internal int Actor;
        internal AutomationPacket Request;
        internal byte[] Before,SavedBefore,StorageSnapshot,SourceBefore,SourceSnapshot;
        internal bool Background,StorageLive,Granted;
        internal float Expires;
        internal readonly HashSet<int> Waiting=new HashSet<int>();
        internal int SourceActor=int.MaxValue;
    }

    /// <summary>
    /// A transfer notice that may still wait, until Until, for the stack or the item name.
    /// </summary>
    private sealed class TransferFeedback
    {
        internal AutomationPacket Packet;
        internal float Until;
    }

    /// <summary>
    /// Host shared-chest session. Original is the saved bytes at open and Snapshot the agreed base.
    /// Record is the tab record read at open. Mismatches holds each actor's differing base, and
    /// Waiting the actors still to answer.
    /// </summary>
    private sealed class StashLease
    {
        internal AutomationPacket Request;
        internal int Actor;
        internal string Owner,Record;
        internal byte[] Original,Snapshot;
        internal float Expires;
        internal bool Saving,Refreshing,Granted,Scheduled;
        internal AutomationPacket? DeferredCommit;
        internal readonly HashSet<int> Waiting=new HashSet<int>();
        internal readonly Dictionary<int,byte[]> Mismatches=new Dictionary<int,byte[]>();
    }

    /// <summary>
    /// Tabs decoded for one target, slot count and record, handed over once.
    /// </summary>
    private sealed class StashHandoff
    {
        internal AutomationAnchor Target;
        internal int Slots;
        internal string Record;
        internal StashTabsData Tabs;
    }

    /// <summary>
    /// Guest-craft grant; the token issued to the guest is in Request.Name.
    /// </summary>
    private sealed class StashCraftGrant
    {
        internal AutomationPacket Request;
        internal int Actor;
        internal float Expires;
    }

    /// <summary>
    /// One shared chest's change for a guest craft. After and the revisions are set only when the
    /// stock changed.
    /// </summary>
    private sealed class StashCraftWorldEdit
    {
        internal StashGuestCraftStock Stock;
        internal byte[] Before,After;
        internal string Revision,NextRevision;
    }

    /// <summary>
    /// Holder of a native chest reservation, with its token and slot count.
    /// </summary>
    private sealed class NativeStashOwner
    {
        internal int Actor,Slots;
        internal string Owner,Token;
    }

}
