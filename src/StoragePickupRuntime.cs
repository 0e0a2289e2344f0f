/*
 * Lets a player pack a placed chest, with its contents and tabs, into a hotbar carrier item and
 * place it later, or move it directly to another spot in the same scene. Each client sends a
 * request tagged with the book revision it last saw. The host checks the request and builds one
 * pending Operation, then broadcasts it. It commits only after every connected actor acks, and it
 * saves the parcel book before changing the world, so Recover can finish or undo the change after
 * an interruption. Clients apply each committed record, keep their view of the book, and make
 * their hotbar carriers match it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using I2.Loc;
using HarmonyLib;
using Wish;
using Mirror;
namespace MelveLin {
    /// <summary>
    /// A negative DefaultExecutionOrder makes Unity run this component's Update before components
    /// that use the default order of zero.
    /// </summary>
    [DefaultExecutionOrder(-9400)]
    public sealed class StoragePickupRuntime : MonoBehaviour {
        /// <summary>
        /// Host only: for each actor, the last state-poll key that got a reply, so repeated polls
        /// with no change get no reply; Publish clears it.
        /// </summary>
        readonly Dictionary<int,string> _sent = new Dictionary<int,string>();
        /// <summary>
        /// The runtime that was set up most recently; OnDestroy clears it only if it still points
        /// to this object.
        /// </summary>
        internal static StoragePickupRuntime Instance;
        SettingsState _settings; Func<bool> _blocked; Action<Exception> _report;
        StorageWire _wire; MouseActionInput _mouse; bool _rightGesture,_controllerReserved;
        WorldData _world;
        /// <summary>
        /// _book is the host's saved parcel book for the current world, and _view is the latest
        /// state packet each client accepted; _view stays null until the first state arrives, and
        /// Ready refuses every request until then.
        /// </summary>
        StoragePickupData _book,_view;
        /// <summary>
        /// _failed is one-way: after Fail it stops Update, Server, Client and reconciliation until
        /// a new runtime is created.
        /// </summary>
        bool _failed,_reconcile; bool _hostEnabled,_lastReady;
        /// <summary>
        /// Time stamps use unscaled time, so pausing or slowing the game does not change the
        /// request, notice, lock and reconcile timeouts.
        /// </summary>
        float _next,_requestUntil,_noticeUntil,_reconcileAt; string _notice;
        /// <summary>
        /// Client side: _lock is the parcel being prepared or applied, used by Locked; _applying is
        /// the token whose commit record is being applied, and _releaseAfterApply keeps a release
        /// from clearing the lock until that apply has finished.
        /// </summary>
        StorageParcel _lock; string _applying; bool _releaseAfterApply; float _lockUntil;
        /// <summary>
        /// Host side: at most one storage operation at a time; any new request is refused while it
        /// is set.
        /// </summary>
        Operation _operation;
        StorageMovePreview _movePreview;
        /// <summary>
        /// An in-progress world move on this client: the token is made when the move starts, and
        /// the pending flag is set once the request has been sent.
        /// </summary>
        string _moveToken; AutomationAnchor _moveSource; bool _movePending,_controllerMove;

        /// <summary>
        /// Must run before Update does anything, because Update returns early while _wire is null.
        /// If the native layer reported an error, the runtime fails at once and no wire or mouse
        /// hook is created.
        /// </summary>
        internal void Initialize(SettingsState settings, Func<bool> blocked, Action<Exception> report) {
            Instance = this; _settings=settings; _blocked=blocked; _report=report;
            if (StoragePickupNative.Error!=null) { Fail(new InvalidOperationException(StoragePickupNative.Error)); return; }
            _wire=new StorageWire(Server,Client,Fail);
            _mouse=new MouseActionInput(ReserveStorageInput);
        }
        /// <summary>
        /// Predicate given to MouseActionInput: it returns true while this runtime claims pointer
        /// or controller input, so other handlers leave it alone.
        /// </summary>
        bool ReserveStorageInput() {
            if (_failed || ((!_controllerReserved && !_rightGesture && _moveToken==null) || _blocked()))
                return false;
            // On a controller only the reserved flag counts. With a mouse, the claim is either an
            // active mouse-driven move or a right-click gesture that is still in progress.
            if (MouseVisualManager.UsingController)
                return _controllerReserved && GameplayGate.CanInteract(Player.Instance);
            return (_moveToken!=null && !_controllerMove || _rightGesture && HotkeyInput.MouseHeldOrReleased(324))
                && GameplayGate.CanControl(Player.Instance,false);
        }
        /// <summary>
        /// Runs only once: after this, the runtime stays inert. It cancels any preview, marks the
        /// wire unhealthy and passes the exception to the reporter before it shows the player a
        /// notice.
        /// </summary>
        void Fail(Exception e) {
            if (_failed) return; _failed=true; CancelWorldMove();
            if (_wire!=null) _wire.Healthy=false;
            if (_report!=null) _report(e);
            Tell("Currently unsupported storage pickup. Contents remain in their saved transfer record.");
        }
        /// <summary>
        /// Shows a game notification and suppresses the same text for 3 seconds so that per-frame
        /// callers do not spam it. Errors from the notification stack are swallowed.
        /// </summary>
        internal void Tell(string text) {
            if (_notice==text && Time.unscaledTime<_noticeUntil) return;
            _notice=text; _noticeUntil=Time.unscaledTime+3f;
            try { var n=SingletonBehaviour<NotificationStack>.Instance; if (n!=null) n.SendNotification(text,0,0,false,false); } catch {}
        }
        /// <summary>
        /// True only for the local owning player in a loaded world with a current character, which
        /// excludes the main-menu player.
        /// </summary>
        bool Context() {
            Player p=Player.Instance;
            return p!=null && p.IsOwner && !p.IsMainMenuPlayer && GameSave.CurrentCharacter!=null
                && SingletonBehaviour<GameSave>.Instance!=null && SingletonBehaviour<GameSave>.Instance.CurrentWorld!=null;
        }
        /// <summary>
        /// Per-frame loop. It resets state when the world changes, ticks the wire, republishes and
        /// times out operations once a second on the host, reconciles, then dispatches world-move,
        /// controller, right-click and Ctrl+Shift+P input in that order. Any exception fails the
        /// runtime.
        /// </summary>
        void Update() {
            if (_wire==null || _failed) return;
            try {
                // When the player is out of context, input reservations are dropped so that
                // nothing stays claimed in menus or during loads.
                if (!Context()) { _mouse.ReservePickup=_controllerReserved=false; CancelWorldMove(); return; }
                var save=SingletonBehaviour<GameSave>.Instance;
                // A reference change means another world was loaded. All per-world state is reset
                // before the saved book is read, so no operation, lock or state from the old world
                // carries over.
                if (!ReferenceEquals(_world,save.CurrentWorld)) {
                    CancelWorldMove();
                    _world=save.CurrentWorld; _operation=null; _lock=null; _applying=null; _releaseAfterApply=false; _sent.Clear(); _view=null; _requestUntil=0;
                    _rightGesture=_controllerReserved=_mouse.ReservePickup=false;
                    _wire.Owner=StoragePickupNative.Owner(save);
                    // The book is stored as Base64 of Encode(true) under a world progress key. An
                    // empty value starts a new, empty book.
                    var b=save.GetProgressStringWorld("MelveLin.StoragePickup.v1");
                    _book=string.IsNullOrEmpty(b)?new StoragePickupData():StoragePickupData.Decode(Convert.FromBase64String(b));
                    // Only the host repairs interrupted operations, and it saves straight away so
                    // the repaired book persists even if no further move happens.
                    if (_wire.IsHost) { Recover(); Save(); }
                    _next=0; _lastReady=false; RequestReconcile();
                }
                _wire.Tick(save);
                if (Time.unscaledTime>=_next) {
                    _next=Time.unscaledTime+1f;
                    if (_wire.IsHost) {
                        bool ready=_wire.AllReady;
                        // Republishes when no state has been accepted yet, when player readiness
                        // flips, or when the local setting differs from the enabled flag last
                        // taken from a state packet.
                        if (_view==null || ready!=_lastReady || _hostEnabled!=_settings.StoragePickupEnabled) { _lastReady=ready; Publish(); }
                        // An operation that is not yet committing is dropped after its 8-second
                        // deadline or as soon as a player stops being ready. Committing operations
                        // are left alone because Abort ignores them.
                        if (_operation!=null && !_operation.Committing && (Time.unscaledTime>_operation.Until || !ready))
                            Abort("Storage move cancelled while waiting for players.");
                    }
                    // A client lock from a prepare broadcast ends after 12 seconds if no release
                    // arrives. It is never timed out while a commit is being applied.
                    if (_lock!=null && _applying==null && Time.unscaledTime>_lockUntil) _lock=null;
                }
                TryReconcile();
                // The right-click gesture lasts only while HotkeyInput still reports the mouse
                // held or released, so it ends on its own after the click.
                _rightGesture=_rightGesture && HotkeyInput.MouseHeldOrReleased(324);
                StorageControllerInput pad=default(StorageControllerInput);
                if (_settings.StoragePickupEnabled && MouseVisualManager.UsingController)
                    pad=StorageControllerInput.Read(_controllerMove,_controllerReserved,_mouse.ReservePickup);
                // The controller read happens only when the feature is on and a controller is in
                // use. Otherwise the default value clears both reservations.
                _mouse.ReservePickup=pad.ReservePickup;
                _controllerReserved=pad.Available && (_controllerMove || pad.UsingItem || pad.ReservePickup);
                // While a world move is active, it takes all of this frame's input, so pack and
                // right-click cannot start at the same time.
                if (UpdateWorldMove(pad)) return;
                if (pad.StickPressed) { ControllerChest(pad.Pack); return; }
                // Right-click starts a world move only if the left button is not also held and no
                // other handler has reserved the mouse.
                if (_settings.StoragePickupEnabled && !_blocked() && Input.GetMouseButtonDown(1) && !Input.GetMouseButton(0)
                    && GameplayGate.CanControl(Player.Instance,false) && !_mouse.ReservedByOther())
                    RightClick();
                if (_settings.StoragePickupEnabled && !_blocked() && Input.GetKeyDown(KeyCode.P)
                    && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                    && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                    && GameplayGate.CanAct(Player.Instance,KeyCode.None,false)) Pack();
            } catch(Exception e) { Fail(e); }
        }
        /// <summary>
        /// Returns false with a waiting notice when there is no accepted state, the wire is not
        /// ready, or a scene is loading. While an earlier request is still within its 8-second
        /// window it returns false silently.
        /// </summary>
        bool Ready() {
            if (_failed || _view==null || !_wire.Ready || !Context() || GameManager.SceneTransitioning) {
                Tell("Waiting for the original world and matching mod versions."); return false; }
            return Time.unscaledTime>=_requestUntil;
        }
        void Pack() { PackChest(PickChest()); }
        /// <summary>
        /// Controller path: it acts on the chest the player is facing, not on a pointer pick. Pack
        /// selects packing; otherwise a controller-driven world move starts.
        /// </summary>
        void ControllerChest(bool pack) {
            Player player=Player.Instance;
            if (_blocked() || !GameplayGate.CanInteract(player) || _mouse.ReservedByOther() || player.Interactions==null) return;
            Chest chest=player.Interactions.FirstInteractable as Chest;
            // Only the exact Chest type qualifies; subclasses are rejected. The chest must be
            // placed by a player, not part of the scene.
            if (chest==null || chest.GetType()!=typeof(Chest) || !chest.Placed || chest.IsPrePlaced) return;
            InteractionInfo info=chest.InteractionPoint;
            if (info==null || !info.canInteract || info.interactionText==null
                || info.interactionText.Count==0 || string.IsNullOrWhiteSpace(info.interactionText[0])) return;
            // Reserving before the action keeps the same stick press from reaching other input
            // handlers.
            _controllerReserved=true;
            if (pack) PackChest(chest);
            else BeginWorldMove(chest,true);
        }
        /// <summary>
        /// Refreshes hover targets from the player camera before picking, and returns null when the
        /// object under the pointer is not a Chest.
        /// </summary>
        static Chest PickChest() {
            ObjectReader.UpdateTargets(); ScreenHover.BeginRead(Player.Instance.Camera);
            return ObjectPicker.Find(SingletonBehaviour<GameManager>.Instance,Player.Instance.Camera) as Chest;
        }
        /// <summary>
        /// A right-click on a placed, non-scene chest marks the gesture so that ReserveStorageInput
        /// claims the rest of the click, then opens a mouse-driven move preview.
        /// </summary>
        void RightClick() {
            Chest c=PickChest();
            if (c==null || !c.Placed || c.IsPrePlaced) return;
            _rightGesture=true;
            BeginWorldMove(c);
        }
        /// <summary>
        /// The client checks fail fast, in order: a ready view, the host's setting, no parcel
        /// already carried, a free hotbar slot, then proximity and automation. The host repeats the
        /// carried, proximity and automation checks itself.
        /// </summary>
        void PackChest(Chest c) {
            if (!Ready()) return;
            if (!_hostEnabled) { Tell("The host must enable storage pickup in Miscellaneous."); return; }
            if (_view.Carried(_wire.Owner)!=null) { Tell("Place your packed storage first."); return; }
            if (StoragePickupNative.EmptyHotbar()<0) { Tell("Free one hotbar slot before picking up storage."); return; }
            try {
                // Snapshot reads the chest's contents; the host later compares these bytes with
                // the saved and live data before it removes anything.
                byte[] data=StoragePickupNative.Snapshot(c);
                AutomationAnchor a=AutomationNative.Anchor(c);
                if (!StoragePickupNative.Near(a,Player.Instance.transform.position)) { Tell("Move closer to the storage."); return; }
                if (AutomationRuntime.StorageInUse(a)) { Tell("Unlink automation and finish pending transfers before moving storage."); return; }
                // Blocks further requests for 8 seconds, or until the host replies with a notice.
                _requestUntil=Time.unscaledTime+8f;
                // The token identifies the parcel from now on; the host accepts only a
                // 32-hex-digit "N" format Guid that the book does not already hold.
                string id=Guid.NewGuid().ToString("N");
                _wire.Request(new StoragePacket { Kind=3,World=_view.World,Id=id,Source=a,Slots=_view.Revision,Data=data,Name=ObjectNames.Get(c) });
            } catch(Exception e) { Tell(e.Message); }
        }
        /// <summary>
        /// Called for the hotbar carrier item. Carrier is the item id, which must map to a catalog
        /// entry that matches this owner's Packed parcel, so a carrier copied from another world or
        /// already used is refused.
        /// </summary>
        internal void Place(int carrier,Placeable placeable,Vector3Int position,byte variation) {
            if (!Ready() || _blocked() || !GameplayGate.CanInteract(Player.Instance)) return;
            StorageCatalogEntry entry; StorageParcel parcel=_view.Carried(_wire.Owner);
            if (!StoragePickupNative.Catalog.Entries.TryGetValue(carrier,out entry) || parcel==null || parcel.Phase!=StoragePhase.Packed || parcel.Carrier!=carrier || !entry.Matches(parcel)) {
                Tell("This packed storage belongs to another world or is already placed."); return; }
            bool valid=false;
            // The game's placement check may adjust position by reference; the adjusted position
            // is the one sent, together with the chosen variation.
            SingletonBehaviour<GameManager>.Instance.InvalidDecorationPlacement(ref position,placeable.Decoration,variation,false,false,ref valid,true);
            if (!valid) return;
            AutomationAnchor a=new AutomationAnchor {
                Scene=ScenePortalManager.ActiveSceneIndex,X=position.x,Y=position.y,Z=position.z,Item=parcel.Source.Item
            };
            // The same range test runs here and again on the host, using the footprint width of
            // the chosen variation.
            if (!InPlacementRange(Player.Instance,a,placeable,placeable.Decoration.VariationSize(variation).x)) return;
            _requestUntil=Time.unscaledTime+8f;
            // A placement request reuses the parcel token as Id and sends the variation as a
            // single data byte, which the host limits to 0 through 3.
            _wire.Request(new StoragePacket { Kind=4,World=_view.World,Id=parcel.Token,Target=a,Slots=_view.Revision,Data=new byte[]{variation} });
        }
        /// <summary>
        /// Positions are in sub-tile units of 6 per tile, with the footprint centred by half its
        /// width. Example: player x=10, range=2, width=12 gives cx=6, minX=(int)(8*6-6)=42,
        /// maxX=66. With snapping both are rounded to a multiple of 6 (42 and 66) and target X must
        /// divide by 6. Y uses no centring: y=5 gives 18 to 42.
        /// </summary>
        internal static bool InPlacementRange(Player actor,AutomationAnchor target,Placeable tool,int width) {
            if (actor==null || tool==null) return false;
            Vector2 player=actor.ExactPosition; float range=tool.range;
            // Algebraically this is width/2, computed in float, so an odd width gives a half-unit
            // offset before the int casts truncate.
            float cx=width/6f/2f*6f;
            int minX=(int)((player.x-range)*6f-cx),maxX=(int)((player.x+range)*6f-cx);
            int minY=(int)((player.y-range)*6f),maxY=(int)((player.y+range)*6f);
            if (tool.snapToTile||tool.snapToX) {
                // X bounds round to the nearest multiple of 6, but Y bounds truncate toward zero.
                // For negative values, truncation moves the bound toward zero rather than down.
                minX=(int)((minX+3f)/6f)*6; maxX=(int)((maxX+3f)/6f)*6;
                if (target.X%6!=0) return false;
            }
            if (tool.snapToTile||tool.snapToY) {
                minY=minY/6*6; maxY=maxY/6*6;
                if (target.Y%6!=0) return false;
            }
            return target.X>=minX && target.X<=maxX && target.Y>=minY && target.Y<=maxY;
        }
        /// <summary>
        /// Host request handler. A state poll (1) or state request (10) is answered with State; an
        /// ack (6) goes to Ack; only pack (3), place (4) and world-move (11) requests can create an
        /// Operation, and they are refused unless every player is ready.
        /// </summary>
        void Server(int actor,StoragePacket p) {
            if (!_wire.IsHost || _book==null || _failed) return;
            if (p.Kind==1) {
                // The dedupe key changes when the revision, readiness, setting, poll id or extra
                // bytes change, so a repeat poll gets no new state until one of them does.
                string key=_book.Revision+"|"+_wire.AllReady+"|"+_settings.StoragePickupEnabled+"|"+p.Id
                    +"|"+Convert.ToBase64String(p.Extra??new byte[0]);
                string prior; if (!_sent.TryGetValue(actor,out prior) || prior!=key) { _sent[actor]=key; _wire.Send(actor,State()); }
                return;
            }
            // Everything except polls needs a peer owner and the host's world id; packets for
            // another world are dropped silently.
            string owner=_wire.PeerOwner(actor);
            if (owner==null || p.World!=_book.World) return;
            if (p.Kind==10) { _wire.Send(actor,State()); return; }
            if (p.Kind==6) { Ack(actor,p); return; }
            if ((p.Kind!=3 && p.Kind!=4 && p.Kind!=11) || !_wire.AllReady) return;
            if (_operation!=null) { Notice(actor,"Another storage move is finishing. Try again."); return; }
            // A request built against an older revision gets fresh state and a retry notice, so a
            // client can never act on a stale book.
            if (p.Slots!=_book.Revision) { _wire.Send(actor,State()); Notice(actor,"Storage changed; please try again."); return; }
            // For a placement the checked anchor is the destination; for a pickup or move it is
            // the current chest.
            AutomationAnchor anchor=p.Kind==4?p.Target:p.Source;
            // Every request needs the actor in the anchor's scene; only packing also needs the
            // actor near the chest.
            if (!_wire.InArea(actor,anchor.Scene) || (p.Kind==3 && !ActorNear(actor,anchor))) {
                Notice(actor,"Stay in the storage area; inventory pickup also requires being nearby."); return; }
            if (p.Kind==3 && (!_settings.StoragePickupEnabled || _book.Carried(owner)!=null)) {
                Notice(actor,"Enable storage pickup and place any packed storage first."); return; }
            // A world move must stay in the same scene with the same item and carry exactly one
            // variation byte no greater than 3.
            if (p.Kind==11 && (!_settings.StoragePickupEnabled || p.Target.Scene!=anchor.Scene
                || p.Target.Item!=anchor.Item || p.Extra==null || p.Extra.Length!=1 || p.Extra[0]>3)) {
                Notice(actor,"Move storage within the same area and enable storage moving."); return; }
            // A placement must name a Packed parcel owned by this actor with the same item and a
            // single valid variation byte; any mismatch is dropped without a notice.
            StorageParcel existing=p.Kind==4?_book.Find(p.Id):null;
            if (p.Kind==4 && (existing==null || existing.Owner!=owner || existing.Phase!=StoragePhase.Packed
                || anchor.Item!=existing.Source.Item || p.Data==null || p.Data.Length!=1 || p.Data[0]>3)) return;
            // Captured so that the preload callback can tell whether the book or the world changed
            // before it ran.
            int revision=_book.Revision;
            WorldData world=_world;
            StoragePickupNative.Preload(anchor.Item,(prefab,placeable)=>{
                // The callback does nothing if the runtime failed, the world or revision changed,
                // another operation started, a player became unready, or the actor's owner
                // changed.
                if (_failed || !ReferenceEquals(world,_world) || revision!=_book.Revision || _operation!=null || !_wire.AllReady || _wire.PeerOwner(actor)!=owner) return;
                try {
                    StorageParcel added; byte[] savedForMove=null;
                    if (p.Kind==3 || p.Kind==11) {
                        DecorationPositionData saved=AutomationNative.Saved(anchor);
                        if (saved==null || AutomationRuntime.StorageInUse(anchor)) throw new InvalidOperationException("Storage changed or is linked to automation. Close and unlink it first.");
                        StoragePickupNative.ValidateContents(p.Data);
                        // Keeps a copy of the saved chest metadata; CommitReady aborts if the
                        // saved metadata no longer equals it.
                        savedForMove=saved.meta==null?null:(byte[])saved.meta.Clone();
                        Guid guid;
                        // A malformed or reused token ends the request silently, after the
                        // contents have already been validated.
                        if (!Guid.TryParseExact(p.Id,"N",out guid) || _book.Find(p.Id)!=null) return;
                        Vector2Int size=prefab.VariationSize(saved.variation);
                        // A world move uses carrier 0 and no catalog id; packing allocates a new
                        // carrier id. The parcel starts in Packing, with footprint and variation
                        // taken from the saved chest.
                        added=new StorageParcel { Token=p.Id,World=_book.World,Owner=owner,Carrier=p.Kind==11?0:StoragePickupNative.Catalog.NewId(PSS.Database.ValidID),Name=p.Name??"Storage",Source=anchor,
                            Width=size.x,Height=size.y,Variation=saved.variation,Contents=(byte[])p.Data.Clone(),Phase=StoragePhase.Packing };
                        added.Tabs=StoragePickupTabs.Read(anchor);
                        StoragePickupNative.ValidateTabs(added.Tabs,added.Contents);
                        // A world move keeps the source footprint for locking, then switches to
                        // the destination variation and footprint and starts in Placing.
                        if (added.WorldMove) {
                            added.SourceWidth=size.x; added.SourceHeight=size.y;
                            added.Target=p.Target;
                            added.Variation=p.Extra[0]; size=prefab.VariationSize(added.Variation);
                            added.Width=size.x; added.Height=size.y; added.Phase=StoragePhase.Placing;
                        }
                    } else {
                        // Placement copies the existing Packed parcel and only sets target,
                        // variation and footprint, so the book entry stays unchanged until commit.
                        Vector2Int size=prefab.VariationSize(p.Data[0]);
                        if (!InPlacementRange(ActorPlayer(actor),anchor,placeable,size.x)) {
                            Notice(actor,"Storage is out of placement range."); return;
                        }
                        added=existing.Copy();
                        added.Target=anchor; added.Variation=p.Data[0];
                        added.Width=size.x; added.Height=size.y; added.Phase=StoragePhase.Placing;
                    }
                    added.Validate();
                    // World moves never get a catalog entry, since they have no carrier item.
                    if (!added.WorldMove) StoragePickupNative.Catalog.Register(added);
                    if (added.Phase==StoragePhase.Placing) StoragePickupTabs.CheckDestination(added,false);
                    // The deadline is 8 seconds from now; Update aborts the operation if acks have
                    // not all arrived by then.
                    Operation op=new Operation { Parcel=added,Actor=actor,Place=p.Kind==4,Saved=savedForMove,Until=Time.unscaledTime+8f };
                    // Every connected actor must ack, the requester included, before Commit runs.
                    foreach (int id in _wire.Actors()) op.Waiting.Add(id);
                    _operation=op;
                    // The prepare broadcast carries the full encoded parcel; Flag tells clients
                    // whether to check a placement target or a source chest.
                    _wire.Broadcast(new StoragePacket { Kind=5,World=_book.World,Id=added.Token,Data=added.Encode(),Flag=op.Place });
                } catch(Exception e) { Notice(actor,e.Message); }
            }, () => Notice(actor,"Currently unsupported storage type."));
        }
        /// <summary>
        /// Actor -1 and the host's own actor map to the local player; other actors resolve through
        /// the wire and may give null.
        /// </summary>
        Player ActorPlayer(int actor) {
            if (actor==-1 || _wire.IsHostActor(actor)) return Player.Instance;
            NetworkGamePlayer p=_wire.PlayerFor(actor); return p==null?null:p.player;
        }
        bool ActorNear(int actor,AutomationAnchor a) {
            Player p=ActorPlayer(actor); return p!=null && StoragePickupNative.Near(a,p.transform.position);
        }
        /// <summary>
        /// Ignores acks for another token, acks from actors not in the waiting set, and acks that
        /// arrive once committing has begun, so duplicates count only once.
        /// </summary>
        void Ack(int actor,StoragePacket p) {
            Operation op=_operation;
            if (op==null || op.Committing || p.Id!=op.Parcel.Token || !op.Waiting.Contains(actor)) return;
            // A refusal from any actor aborts the operation and shows that actor's message, or a
            // default one.
            if (!p.Flag) { Abort(string.IsNullOrEmpty(p.Name)?"Storage is in use or the location is blocked.":p.Name); return; }
            // For pickups, the requester must still be in the scene and must have sent a snapshot.
            // Any snapshot that is sent must equal the parcel contents, so an edit made on any
            // client after the request cancels the move.
            if (!op.Place && actor==op.Actor && (!_wire.InArea(actor,op.Parcel.Source.Scene) || p.Data==null || p.Data.Length==0)) {
                Abort("Stay near the chest until pickup finishes."); return; }
            if (!op.Place && p.Data!=null && p.Data.Length>0 && !AutomationNative.Equal(p.Data,op.Parcel.Contents)) {
                Abort("Storage contents changed. Close it and try again."); return; }
            // The last ack commits; Commit preloads the asset again before CommitReady runs.
            op.Waiting.Remove(actor);
            if (op.Waiting.Count==0) Commit(op);
        }
        /// <summary>
        /// The callback runs nothing if the world changed or the operation was replaced, and it
        /// enforces the deadline once more before committing.
        /// </summary>
        void Commit(Operation op) {
            WorldData world=_world;
            StoragePickupNative.Preload(op.Parcel.Source.Item,(prefab,placeable)=>{
                if (!ReferenceEquals(_world,world) || _operation!=op || _failed) return;
                if (Time.unscaledTime>op.Until) { Abort("Storage move timed out before committing. Try again."); return; }
                CommitReady(op,placeable);
            },()=>{ if (_operation==op) Abort("Currently unsupported storage asset."); });
        }
        /// <summary>
        /// The final checks are repeated against current state because time has passed since the
        /// request. Then the book is saved before the world changes, so an interruption leaves a
        /// phase that Recover can resolve.
        /// </summary>
        void CommitReady(Operation op,Placeable placeable) {
            if (_operation!=op || !_wire.AllReady) { Abort("Waiting for compatible players."); return; }
            try {
                StorageParcel p=op.Parcel;
                AutomationAnchor a=op.Place?p.Target:p.Source;
                // A world move is not held to the nearness rule at commit, only to the area check.
                if (!_wire.InArea(op.Actor,a.Scene) || (!op.Place && !p.WorldMove && !ActorNear(op.Actor,a))) {
                    Abort("Stay in the storage area until the move finishes."); return; }
                if (op.Place && !InPlacementRange(ActorPlayer(op.Actor),a,placeable,p.Width)) {
                    Abort("Storage is out of placement range."); return; }
                if (p.Phase==StoragePhase.Placing) {
                    try { StoragePickupTabs.CheckDestination(p,false); }
                    catch(InvalidOperationException e) { Abort(e.Message); return; }
                }
                if (!op.Place) {
                    DecorationPositionData saved=AutomationNative.Saved(p.Source);
                    if (saved==null || !AutomationNative.Equal(saved.meta,op.Saved) || AutomationRuntime.StorageInUse(p.Source)) {
                        Abort("Storage changed; nothing was picked up."); return; }
                    // Tabs are compared as strings; any change since the request cancels the move.
                    if (StoragePickupTabs.Read(p.Source)!=p.Tabs) {
                        Abort("Chest tabs changed. Close the chest and try again."); return; }
                    // Live contents can be compared only while the source scene is loaded on the
                    // host.
                    if (p.Source.Scene==ScenePortalManager.ActiveSceneIndex) {
                        byte[] live;
                        try { live=StoragePickupNative.Snapshot(AutomationNative.Live(p.Source) as Chest); }
                        catch(InvalidOperationException e) { Abort(e.Message); return; }
                        if (!AutomationNative.Equal(live,p.Contents)) { Abort("Storage contents changed; nothing was picked up."); return; }
                    }
                    // Aligning the saved source metadata with p.Contents makes the source match
                    // the equality checks in RecoverWorldMove and client snapshots.
                    saved.meta=(byte[])p.Contents.Clone();
                    if (p.WorldMove) { CommitWorldMove(op); return; }
                    // The parcel is saved in Packing before the source is removed. If that removal
                    // never completes, Recover sees the source still present and drops the parcel.
                    _book.Add(p); Save(); op.Committing=true;
                    WithMutation(new Action(()=>StoragePickupTabs.RemoveSource(p)));
                    // Once the source is gone the parcel is Packed; Finish saves that and
                    // publishes it.
                    p.Phase=StoragePhase.Packed; _book.Changed();
                    Finish(op);
                } else {
                    // The Placing copy replaces the Packed entry at the same index and is saved
                    // first. Recover then turns it back to Packed if nothing was placed, or to
                    // Placed if the destination holds these contents.
                    StorageParcel existing=_book.Find(p.Token);
                    if (existing==null || existing.Phase!=StoragePhase.Packed) { Abort("Storage is already being placed."); return; }
                    int index=_book.Parcels.IndexOf(existing); _book.Parcels[index]=p;
                    _book.Changed(); Save(); op.Committing=true;
                    // Only a callback that runs before SetDecorationSubTile returns counts as
                    // success; if it has not run, the parcel goes back to Packed, is saved, and
                    // the operation is aborted.
                    bool completed=false;
                    // The callback checks that the destination saved these contents, moves the
                    // tabs onto it, and marks the parcel Placed before Finish.
                    WithMutation(new Action(()=>SingletonBehaviour<GameManager>.Instance.SetDecorationSubTile(AutomationNative.Position(p.Target),p.Source.Item,p.Target.Scene,
                        p.Contents,false,true,true,false,false,p.Variation,true,placed => {
                        completed=true;
                        DecorationPositionData saved=AutomationNative.Saved(p.Target);
                        if (saved==null || !AutomationNative.Equal(saved.meta,p.Contents)) throw new InvalidOperationException("Storage placement needs recovery.");
                        StoragePickupTabs.RestoreDestination(p);
                        p.Phase=StoragePhase.Placed; _book.Changed(); Finish(op);
                    })));
                    if (!completed) {
                        p.Phase=StoragePhase.Packed; _book.Changed(); Save(); op.Committing=false;
                        Abort("That location is blocked. Your packed contents are safe.");
                    }
                }
            } catch(Exception e) { Fail(e); }
        }
        /// <summary>
        /// The record is encoded before tabs are cleared, so clients still receive the tabs to
        /// restore while the saved book drops them for placed parcels.
        /// </summary>
        void Finish(Operation op) {
            byte[] record=op.Parcel.Encode();
            if (op.Parcel.Phase==StoragePhase.Placed) op.Parcel.Tabs="";
            Save();
            // The commit record (7) carries the new revision so that clients apply it only once.
            // The release (8) follows so client locks end after the apply.
            _wire.Broadcast(new StoragePacket { Kind=7,World=_book.World,Id=op.Parcel.Token,Slots=_book.Revision,Flag=op.Place,Data=record });
            _wire.Broadcast(new StoragePacket { Kind=8,World=_book.World,Id=op.Parcel.Token });
            // Clearing the operation and publishing lets every client see the new book, and lets
            // the host accept the next request.
            _operation=null; _lock=null; Publish();
            Notice(op.Actor,op.Parcel.WorldMove?"Storage moved with all contents.":op.Place?"Storage placed with all contents.":"Storage packed. Select its hotbar slot to place it.");
        }
        /// <summary>
        /// Does nothing once committing has begun. Otherwise it drops the operation, tells clients
        /// to release their lock, and sends the reason to the requester.
        /// </summary>
        void Abort(string reason) {
            Operation op=_operation; if (op==null || op.Committing) return;
            _operation=null;
            _wire.Broadcast(new StoragePacket { Kind=8,World=_book.World,Id=op.Parcel.Token });
            _lock=null; Notice(op.Actor,reason);
        }
        void Notice(int actor,string text) {
            _wire.Send(actor,new StoragePacket { Kind=9,World=_book.World,Name=text });
        }
        /// <summary>
        /// State packet: Flag means all players are ready and the host has not failed, Name holds
        /// the setting as "1" or "0", and Slots holds the revision, which clients cross-check with
        /// the decoded book.
        /// </summary>
        StoragePacket State() {
            return new StoragePacket { Kind=2,World=_book.World,Flag=_wire.AllReady && !_failed,
                Name=_settings.StoragePickupEnabled?"1":"0",Data=_book.Encode(false),Slots=_book.Revision };
        }
        /// <summary>
        /// Clearing the poll cache makes the next poll from each actor receive a reply, in addition
        /// to this broadcast.
        /// </summary>
        void Publish() { _sent.Clear(); _wire.Broadcast(State()); }
        /// <summary>
        /// Saves Encode(true), while the broadcast uses Encode(false).
        /// </summary>
        void Save() {
            SingletonBehaviour<GameSave>.Instance.SetProgressStringWorld("MelveLin.StoragePickup.v1",
                Convert.ToBase64String(_book.Encode(true)),false);
        }
        /// <summary>
        /// Runs on the host when a world loads. It resolves each parcel that was interrupted
        /// mid-commit, using whether the saved source or target decoration exists. It iterates over
        /// a copy because it may remove entries.
        /// </summary>
        void Recover() {
            foreach (StorageParcel p in _book.Parcels.ToArray()) {
                if (p.WorldMove) { if (p.Phase==StoragePhase.Placing) RecoverWorldMove(p); continue; }
                // Packing: if the source still exists, the pickup never happened and the parcel is
                // dropped; otherwise the source was removed, so its tabs are cleared and the
                // parcel becomes Packed.
                if (p.Phase==StoragePhase.Packing) {
                    if (AutomationNative.Saved(p.Source)!=null) _book.Parcels.Remove(p);
                    else { StoragePickupTabs.RemoveSource(p); p.Phase=StoragePhase.Packed; }
                    _book.Changed();
                } else if (p.Phase==StoragePhase.Placing) {
                    DecorationPositionData dest=AutomationNative.Saved(p.Target);
                    // Placing with no destination means placement never happened, so the parcel is
                    // Packed again. A destination with other contents throws, and that fails the
                    // runtime while keeping the saved parcel.
                    if (dest==null) p.Phase=StoragePhase.Packed;
                    else {
                        if (!AutomationNative.Equal(dest.meta,p.Contents)) throw new InvalidOperationException("An interrupted storage placement needs recovery; its contents are retained.");
                        StoragePickupTabs.RestoreDestination(p); p.Phase=StoragePhase.Placed; p.Tabs="";
                    }
                    _book.Changed();
                }
            }
        }
        /// <summary>
        /// Client handler. State (2) replaces the view. Prepare (5) checks locally and acks. Commit
        /// (7) applies the record. Release (8) ends the lock. Notice (9) shows text and clears the
        /// pending request.
        /// </summary>
        void Client(StoragePacket p) {
            if (_failed || !Context()) return;
            if (p.Kind==2) {
                var data=StoragePickupData.Decode(p.Data);
                // Rejects state whose decoded world or revision does not match the header, and
                // older revisions of the same world; an equal revision is accepted again.
                if (data.World!=p.World || data.Revision!=p.Slots || (_view!=null && data.World==_view.World && data.Revision<_view.Revision)) return;
                // Registering every carried parcel lets this client recognise carrier items that
                // other players hold.
                foreach (var parcel in data.Parcels) if (!parcel.WorldMove) StoragePickupNative.Catalog.Register(parcel);
                _view=data; _hostEnabled=p.Name=="1";
                StorageParcel target = _moveToken==null?null:data.Find(_moveToken);
                // Ends this client's move preview once the book shows that move as Placed.
                if (target!=null && target.WorldMove && target.Phase==StoragePhase.Placed) CancelWorldMove();
                RequestReconcile();
                TryReconcile();
            }
            else if (_view!=null && p.World==_view.World) {
                // A notice reply ends the 8-second request window and any pending move
                // confirmation.
                if (p.Kind==9) { _requestUntil=0; _movePending=false; Tell(p.Name); return; }
                // A release that arrives during an apply is deferred until the apply finishes;
                // otherwise it clears only the matching lock.
                if (p.Kind==8) {
                    if (_applying==p.Id) _releaseAfterApply=true;
                    else if (_lock!=null && _lock.Token==p.Id) _lock=null;
                    return;
                }
                if (p.Kind==5) {
                    StorageParcel parcel=StorageParcel.Decode(p.Data);
                    if (parcel.World!=p.World || parcel.Token!=p.Id) return;
                    // The lock holds both footprints for up to 12 seconds, or until the release.
                    _lock=parcel; _lockUntil=Time.unscaledTime+12f;
                    StoragePickupNative.Preload(parcel.Source.Item,(prefab,placeable) => {
                        // Skips the ack if another prepare replaced the lock; the host then times
                        // out on this actor.
                        if (_lock!=parcel || _view==null || _view.World!=parcel.World) return;
                        try {
                            byte[] savedForMove=null;
                            // Flag true means the placement target is checked; otherwise the chest
                            // being picked up is checked.
                            AutomationAnchor destination=p.Flag?parcel.Target:parcel.Source;
                            // Never preempt an open/transferring local container UI.
                            if (!p.Flag && AutomationRuntime.StorageInUse(destination))
                                throw new InvalidOperationException("Unlink automation and finish pending transfers first.");
                            if (destination.Scene==ScenePortalManager.ActiveSceneIndex) {
                                // Placement validation queries live scene state; do not reject or
                                // compare source contents while a scene transition is clearing.
                                if (GameManager.SceneTransitioning) throw new InvalidOperationException("Wait for scene loading to finish.");
                                // Re-runs the placement check and requires that it neither rejects
                                // nor moves the origin.
                                if (p.Flag) {
                                    Vector3Int origin=AutomationNative.Position(destination);
                                    bool valid=false;
                                    SingletonBehaviour<GameManager>.Instance.InvalidDecorationPlacement(ref origin,prefab,parcel.Variation,false,false,ref valid,true);
                                    if (!valid || origin!=AutomationNative.Position(destination))
                                        throw new InvalidOperationException("That storage location is blocked.");
                                } else {
                                    // The snapshot goes back in the ack, and the host compares it
                                    // with the parcel contents.
                                    savedForMove=StoragePickupNative.Snapshot(AutomationNative.Live(destination) as Chest);
                                    if (StoragePickupTabs.Read(destination)!=parcel.Tabs)
                                        throw new InvalidOperationException("Chest tabs are still synchronizing. Try moving it again.");
                                }
                                // A world move also needs its destination free; the destination is
                                // always in the same scene as the source.
                                if (parcel.WorldMove) {
                                    Vector3Int origin=AutomationNative.Position(parcel.Target);
                                    bool valid=false;
                                    SingletonBehaviour<GameManager>.Instance.InvalidDecorationPlacement(ref origin,prefab,parcel.Variation,false,false,ref valid,true);
                                    if (!valid || origin!=AutomationNative.Position(parcel.Target)) throw new InvalidOperationException("That storage location is blocked.");
                                }
                            }
                            // CheckDestination is called with false here and at the host's request
                            // time, but with true in the commit and recovery paths.
                            if (p.Flag || parcel.WorldMove) StoragePickupTabs.CheckDestination(parcel,false);
                            // Pickup into a full hotbar would silently drop the packed item.
                            if (!parcel.WorldMove && !p.Flag && parcel.Owner==_wire.Owner && StoragePickupNative.EmptyHotbar()<0)
                                throw new InvalidOperationException("Free one hotbar slot before moving storage.");
                            // Registering before the ack lets a pickup's carrier item resolve on
                            // this client as soon as the commit lands.
                            if (!parcel.WorldMove) StoragePickupNative.Catalog.Register(parcel);
                            // Any thrown check becomes a refusal ack whose message the host shows
                            // to the requester.
                            _wire.Request(new StoragePacket { Kind=6,World=p.World,Id=p.Id,Flag=true,Data=savedForMove });
                        } catch(Exception e) { _wire.Request(new StoragePacket { Kind=6,World=p.World,Id=p.Id,Flag=false,Name=e.Message }); }
                    },()=>_wire.Request(new StoragePacket { Kind=6,World=p.World,Id=p.Id,Flag=false,Name="Currently unsupported storage type." }));
                } else if (p.Kind==7 && p.Slots>_view.Revision && _applying!=p.Id) {
                    StorageParcel parcel=StorageParcel.Decode(p.Data);
                    if (parcel.World!=p.World || parcel.Token!=p.Id) return;
                    WorldData world=_world;
                    // Holds the lock for the whole apply; a release that arrives meanwhile is
                    // deferred through _releaseAfterApply.
                    _applying=p.Id; _releaseAfterApply=false; _lock=parcel;
                    StoragePickupNative.Preload(parcel.Source.Item,(prefab,placeable) => {
                        if (!ReferenceEquals(_world,world) || _failed) return;
                        // The host already applied this state in its commit.
                        if (!_wire.IsHost) WithMutation(() => {
                            if (parcel.WorldMove) ApplyWorldMove(parcel);
                            else if (p.Flag) ApplyPlacement(parcel);
                            else StoragePickupTabs.RemoveSource(parcel);
                        });
                        // The apply marker is cleared even on the host, which skips the world
                        // change, so reconciliation can run afterwards.
                        _applying=null;
                        if (_releaseAfterApply) _lock=null;
                        TryReconcile();
                    },()=>Fail(new InvalidOperationException("Storage scenery could not load; saved contents retained.")));
                }
            }
        }
        /// <summary>
        /// Asks for a reconcile on the next allowed frame by clearing the throttle.
        /// </summary>
        internal void RequestReconcile() { _reconcile=true; _reconcileAt=0; }
        /// <summary>
        /// Reconciles at most once a second, and only in a stable moment: state accepted, no apply
        /// running, same world, no scene loading, and no game UI open.
        /// </summary>
        void TryReconcile() {
            if (!_reconcile || Time.unscaledTime<_reconcileAt || _failed || _view==null || _wire==null || !_wire.Ready
                || _applying!=null || !Context() || !ReferenceEquals(_world,SingletonBehaviour<GameSave>.Instance.CurrentWorld)
                || GameManager.SceneTransitioning || GameplayGate.GameUiOpen) return;
            _reconcileAt=Time.unscaledTime+1f;
            Reconcile();
        }
        /// <summary>
        /// Makes the hotbar match the view. It removes carrier items that belong to another world
        /// or owner, or whose parcel is gone or Placed, then makes sure the owner's Packed parcel
        /// has a carrier.
        /// </summary>
        void Reconcile() {
            _reconcile=false;
            Inventory inv=Player.Instance.Inventory;
            // An inventory with fewer than 10 items is treated as not ready yet, and
            // reconciliation is retried.
            if (inv==null || inv.Items.Count<10) { _reconcile=true; return; }
            for (int i=0;i<inv.Items.Count;i++) {
                StorageCatalogEntry entry;
                if (!StoragePickupNative.Catalog.Entries.TryGetValue(inv.Items[i].id,out entry)) continue;
                StorageParcel parcel=entry.World==_view.World && entry.Owner==_wire.Owner?_view.Find(entry.Token):null;
                if (parcel==null || parcel.Phase==StoragePhase.Placed) StoragePickupNative.RemoveCarrier(i);
            }
            StorageParcel owned=_view.Carried(_wire.Owner);
            if (owned==null || owned.Phase!=StoragePhase.Packed) return;
            // If the carrier cannot be restored, reconciliation stays requested. The player is
            // told to free a slot only when the hotbar is full.
            if (!StoragePickupNative.EnsureCarrier(owned)) {
                _reconcile=true;
                if (StoragePickupNative.EmptyHotbar()<0) Tell("Free a hotbar slot to recover your packed storage. Its contents are safe.");
            }
        }
        /// <summary>
        /// True if the given footprint overlaps the client lock or, failing that, the host's
        /// in-flight parcel. Placed or Placing parcels use the target footprint, and world moves
        /// also cover the source footprint.
        /// </summary>
        internal bool Locked(AutomationAnchor a,int width,int height) {
            StorageParcel p=_lock ?? (_operation==null?null:_operation.Parcel);
            if (p==null) return false;
            AutomationAnchor t=p.Phase==StoragePhase.Placing || p.Phase==StoragePhase.Placed?p.Target:p.Source;
            return StorageParcel.Overlaps(a,width,height,t,p.Width,p.Height) ||
                (p.WorldMove && StorageParcel.Overlaps(a,width,height,p.Source,p.SourceWidth,p.SourceHeight));
        }
        /// <summary>
        /// Raises the native mutation flag only for the action and restores the previous value even
        /// when it throws, so nested calls keep the outer state.
        /// </summary>
        static void WithMutation(Action action) {
            bool old=StoragePickupNative.Mutating; StoragePickupNative.Mutating=true;
            try { action(); } finally { StoragePickupNative.Mutating=old; }
        }
        /// <summary>
        /// Disposes the preview, mouse hook and wire, and clears the static instance only if it
        /// still points here.
        /// </summary>
        void OnDestroy() { CancelWorldMove(); if (_mouse!=null) _mouse.Dispose(); if (_wire!=null) _wire.Dispose(); if (Instance==this) Instance=null; }

        /// <summary>
        /// Host-side pending operation. Saved is the source metadata at request time, Until is the
        /// ack and commit deadline, and Waiting holds the actors still to ack.
        /// </summary>
        sealed class Operation {
            internal StorageParcel Parcel; internal byte[] Saved; internal int Actor;
            internal bool Place,Committing; internal float Until;
            internal readonly HashSet<int> Waiting=new HashSet<int>();
        }
        /// <summary>
        /// The move continues only with the same input device it started with.
        /// </summary>
        bool MoveInputReady() {
            return _controllerMove==MouseVisualManager.UsingController && !_blocked() && GameplayGate.CanInteract(Player.Instance);
        }
        /// <summary>
        /// Starts a local move preview. Snapshot is called only to validate the chest and may
        /// throw, and the saved decoration supplies the current variation for the preview.
        /// </summary>
        void BeginWorldMove(Chest chest,bool controller=false) {
            if (!Ready()) return;
            if (!_hostEnabled) { Tell("The host must enable storage moving in Miscellaneous."); return; }
            try {
                StoragePickupNative.Snapshot(chest);
                AutomationAnchor source=AutomationNative.Anchor(chest);
                if (AutomationRuntime.StorageInUse(source)) { Tell("Unlink automation and finish pending transfers before moving storage."); return; }
                var saved=AutomationNative.Saved(source);
                if (saved==null) return;
                // A fresh token identifies this move, and the asynchronous preview callback
                // ignores itself if the token or world has changed.
                _moveToken=Guid.NewGuid().ToString("N"); _moveSource=source;
                _movePending=false; _controllerMove=controller;
                string token=_moveToken; WorldData world=_world;
                byte variation=saved.variation;
                StoragePickupNative.Preload(source.Item,(prefab,tool) => {
                    if (_moveToken!=token || !ReferenceEquals(_world,world)) return;
                    // If input or scene changed before the preview asset loaded, the move is
                    // cancelled instead of a preview being shown.
                    if (!MoveInputReady() || ScenePortalManager.ActiveSceneIndex!=source.Scene) { CancelWorldMove(); return; }
                    try { _movePreview=new StorageMovePreview(tool,variation,controller); }
                    catch(Exception e) { CancelWorldMove(); Tell(e.Message); }
                },() => { if (_moveToken==token) { CancelWorldMove(); Tell("Currently unsupported storage preview."); } });
            } catch(Exception e) { CancelWorldMove(); Tell(e.Message); }
        }
        /// <summary>
        /// Returns true while a move is active so that Update skips other input that frame. The
        /// move is cancelled if the feature, host setting, wire, input device, scene or preview
        /// stops being valid.
        /// </summary>
        bool UpdateWorldMove(StorageControllerInput pad) {
            if (_moveToken==null) return false;
            if (!_settings.StoragePickupEnabled || !_hostEnabled || !_wire.Ready || !MoveInputReady()
                || (_controllerMove && !pad.Available)
                || ScenePortalManager.ActiveSceneIndex!=_moveSource.Scene || (_movePreview!=null && !_movePreview.Current)) {
                CancelWorldMove(); return true;
            }
            // Escape, or the device's cancel input, ends the move unless a request has already
            // been sent.
            if (!_movePending && (Input.GetKeyDown(KeyCode.Escape)
                || (_controllerMove ? (pad.Cancel || pad.StickPressed) : Input.GetMouseButtonDown(1)))) {
                // When a right-click cancels the move, the gesture flag makes ReserveStorageInput
                // claim the rest of that click.
                _rightGesture=!_controllerMove && Input.GetMouseButtonDown(1);
                CancelWorldMove(); return true;
            }
            // Confirming sends a request only when the preview yields a valid target; if another
            // handler holds the mouse, the move is cancelled instead.
            if (!_movePending && _movePreview!=null && (_controllerMove ? pad.Confirm : Input.GetMouseButtonDown(0))) {
                if (_mouse.ReservedByOther()) { CancelWorldMove(); return true; }
                Vector3Int position; byte variation;
                if (_movePreview.TryTarget(out position,out variation)) ConfirmWorldMove(position,variation);
            }
            return true;
        }
        /// <summary>
        /// Takes a fresh snapshot of the live chest at confirm time. The host compares it and the
        /// clients' acks against the chest's current state.
        /// </summary>
        void ConfirmWorldMove(Vector3Int position,byte variation) {
            if (!Ready() || _moveToken==null || _movePending) return;
            try {
                AutomationAnchor target=new AutomationAnchor { Scene=_moveSource.Scene,Item=_moveSource.Item,
                    X=position.x,Y=position.y,Z=position.z };
                Chest chest=AutomationNative.Live(_moveSource) as Chest;
                byte[] snap=StoragePickupNative.Snapshot(chest);
                // The pending flag blocks a second confirm until a notice or a new state arrives.
                _movePending=true; _requestUntil=Time.unscaledTime+8f;
                _wire.Request(new StoragePacket { Kind=11,World=_view.World,Id=_moveToken,Source=_moveSource,Target=target,
                    Slots=_view.Revision,Data=snap,Extra=new byte[]{variation},Name=ObjectNames.Get(chest) });
            } catch(Exception e) { CancelWorldMove(); Tell(e.Message); }
        }
        /// <summary>
        /// Always safe to call repeatedly; it clears the move fields before disposing the preview.
        /// </summary>
        void CancelWorldMove() {
            _moveToken=null; _movePending=_controllerMove=false;
            StorageMovePreview preview=_movePreview; _movePreview=null;
            if (preview!=null) preview.Dispose();
        }
        /// <summary>
        /// Host commit for a world move. It requires an empty saved destination, saves the Placing
        /// parcel, then places the chest at the target. The callback verifies the result, moves the
        /// tabs from source to destination, and marks the parcel Placed.
        /// </summary>
        void CommitWorldMove(Operation op) {
            StorageParcel p=op.Parcel;
            if (AutomationNative.Saved(p.Target)!=null) { Abort("That storage location is blocked."); return; }
            _book.Add(p); Save(); op.Committing=true;
            bool completed=false;
            WithMutation(new Action(()=>SingletonBehaviour<GameManager>.Instance.SetDecorationSubTile(
                AutomationNative.Position(p.Target),p.Source.Item,p.Target.Scene,p.Contents,false,true,true,false,false,
                p.Variation,true,placed=>{
                    completed=true; DecorationPositionData saved=AutomationNative.Saved(p.Target);
                    if (saved==null || !AutomationNative.Equal(saved.meta,p.Contents) || saved.variation!=p.Variation)
                        throw new InvalidOperationException("Storage move needs saved recovery.");
                    StoragePickupTabs.CheckDestination(p,true);
                    StoragePickupTabs.RemoveSource(p); StoragePickupTabs.RestoreDestination(p);
                    p.Phase=StoragePhase.Placed; _book.Changed(); Finish(op);
                })));
            // If placement did not run, the parcel is removed and saved, so the source stays the
            // only copy. Publishing afterwards sends the restored revision, because Abort only
            // sends a release.
            if (!completed) {
                _book.Parcels.Remove(p); _book.Changed(); Save(); op.Committing=false;
                Abort("That location is blocked. The original storage is unchanged.");
                Publish();
            }
        }
        /// <summary>
        /// Resolves an interrupted world move. A changed source throws; no target with the source
        /// intact drops the parcel; no target and no source throws. A matching target completes the
        /// move, including tab transfer.
        /// </summary>
        void RecoverWorldMove(StorageParcel p) {
            DecorationPositionData source=AutomationNative.Saved(p.Source);
            DecorationPositionData target=AutomationNative.Saved(p.Target);
            if (source!=null && !AutomationNative.Equal(source.meta,p.Contents))
                throw new InvalidOperationException("Storage move source changed; saved recovery retained.");
            if (target==null) {
                if (source==null) throw new InvalidOperationException("Storage move locations are unavailable; saved contents retained.");
                _book.Parcels.Remove(p); _book.Changed(); return;
            }
            if (!AutomationNative.Equal(target.meta,p.Contents) || target.variation!=p.Variation)
                throw new InvalidOperationException("Storage move destination changed; saved recovery retained.");
            StoragePickupTabs.CheckDestination(p,true);
            WithMutation(new Action(()=>StoragePickupTabs.RemoveSource(p)));
            StoragePickupTabs.RestoreDestination(p); p.Phase=StoragePhase.Placed; p.Tabs=""; _book.Changed();
        }
        /// <summary>
        /// Client-side apply of a world move: it makes sure the destination exists with the parcel
        /// contents, then moves the tabs from the source to it.
        /// </summary>
        static void ApplyWorldMove(StorageParcel p) {
            EnsurePlacement(p);
            StoragePickupTabs.RemoveSource(p);
            StoragePickupTabs.RestoreDestination(p);
        }
        /// <summary>
        /// Client-side apply of a placement: like a world move, except there are no source tabs to
        /// remove.
        /// </summary>
        static void ApplyPlacement(StorageParcel p) {
            EnsurePlacement(p);
            StoragePickupTabs.RestoreDestination(p);
        }
        /// <summary>
        /// Places the decoration from the record only if the target is empty, then requires saved
        /// contents and variation to match exactly; otherwise it throws, and the surrounding
        /// handler fails the runtime.
        /// </summary>
        static void EnsurePlacement(StorageParcel p) {
            StoragePickupTabs.CheckDestination(p,true);
            DecorationPositionData placed=AutomationNative.Saved(p.Target);
            if (placed==null) {
                GameManager.SetDecorationFromRPC(AutomationNative.Position(p.Target),p.Variation,p.Source.Item,p.Target.Scene,p.Contents);
                placed=AutomationNative.Saved(p.Target);
            }
            if (placed==null || !AutomationNative.Equal(placed.meta,p.Contents) || placed.variation!=p.Variation)
                throw new InvalidOperationException("Storage move scenery conflicts with the saved destination.");
        }
    }
}
