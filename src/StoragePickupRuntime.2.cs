/*
 * Coordinates picking up, placing and in-place moving of placed chests among all players, with the
 * host as the only writer of the persisted record. The host keeps `_book` in the world's progress
 * string and checks requests from StorageWire in Server. It then opens one Operation, broadcasts
 * Lock, and commits only after every listed actor acks. Finish then broadcasts Apply and Release
 * and republishes State. Client handles those packets, keeps the latest accepted State in `_view`,
 * and Reconcile keeps hotbar carrier items in step with it. Update drives everything: it resets
 * state on world change, runs a once-per-second tick, and reads Ctrl+Shift+P and right-click
 * input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Wish;

namespace MelveLin {
  /// <summary>
  /// A negative execution order makes Unity run this Update before scripts at the default order of
  /// zero.
  /// </summary>
  [DefaultExecutionOrder(-9400)]
  public sealed class StoragePickupRuntime : MonoBehaviour {
    /// <summary>
    /// Set by Initialize and cleared by OnDestroy only while it still points at this object.
    /// </summary>
    internal static StoragePickupRuntime Instance;
    /// <summary>
    /// The three values below come from Initialize; `_blocked` vetoes input, `_report` receives the
    /// exception passed to Fail.
    /// </summary>
    SettingsState _settings;
    Func<bool> _blocked;
    Action<Exception> _report;
    StorageWire _wire;
    /// <summary>
    /// Host-side persisted record, decoded on each world change and written back by Save after
    /// every committed step.
    /// </summary>
    StoragePickupData _book;
    /// <summary>
    /// Last State accepted from the host; null until the first one arrives, which keeps Ready
    /// reporting that it is waiting.
    /// </summary>
    StoragePickupData _view;
    MouseActionInput _mouse;
    /// <summary>
    /// `_failed` is set only by Fail and never reset here, so it stops Update, Server, Client and
    /// reconciling for this object's lifetime.
    /// </summary>
    bool _failed, _reconcile, _hostEnabled, _lastReady;
    /// <summary>
    /// `_next` paces the one-second tick, `_requestUntil` blocks new requests for 8 seconds after
    /// one is sent, `_noticeUntil` suppresses repeated Tell text, and `_reconcileAt` throttles
    /// Reconcile.
    /// </summary>
    float _next, _requestUntil, _noticeUntil, _reconcileAt;
    string _notice;
    WorldData _world;
    /// <summary>
    /// Parcel whose footprint Locked reports as busy. It is set by Lock or Apply packets and
    /// cleared by Release, Finish, Abort or the 12-second expiry.
    /// </summary>
    StorageParcel _lock;
    /// <summary>
    /// Token of an Apply still waiting on Preload; a Release for it meanwhile only sets
    /// `_releaseAfterApply` so the lock outlives the edit.
    /// </summary>
    string _applying;
    bool _releaseAfterApply;
    float _lockUntil;
    /// <summary>
    /// The host's single in-flight move; Server refuses new Pack, Place or Move requests while it
    /// is set.
    /// </summary>
    Operation _operation;
    StorageMovePreview _movePreview;
    /// <summary>
    /// Client-side move gesture state: a token per gesture, the chest's anchor, and whether the
    /// Move request is awaiting an answer.
    /// </summary>
    string _moveToken;
    AutomationAnchor _moveSource;
    /// <summary>
    /// `_rightGesture` stays true from a right-click start only while Mouse1 is held or just
    /// released, keeping the mouse reserved through that press.
    /// </summary>
    bool _movePending, _rightGesture;
    /// <summary>
    /// Per actor, the key of the last State sent in reply to Hello, so repeated identical Hellos
    /// get no resend; Publish clears it.
    /// </summary>
    readonly Dictionary<int, string> _sent = new Dictionary<int, string>();
    /// <summary>
    /// Must run before Update does anything, since Update returns while `_wire` is null. The mouse
    /// predicate claims input while a move gesture is open or a right-click gesture is still held.
    /// </summary>
    internal void Initialize(SettingsState settings,Func<bool> blocked,Action<Exception> report) {
      Instance = this; _settings=settings;_blocked=blocked;_report=report;
      // A native setup error fails here before `_wire` exists, so Fail skips the wire and only
      // reports and notifies.
      if (StoragePickupNative.Error != null) { Fail(new InvalidOperationException(StoragePickupNative.Error)); return; }
      _wire = new StorageWire(Server, Client, Fail);
      _mouse=new MouseActionInput(()=>!_blocked() && GameplayGate.CanControl(Player.Instance,false) && (_moveToken!=null || (_rightGesture && HotkeyInput.MouseHeldOrReleased((int)KeyCode.Mouse1))));
    }
    /// <summary>
    /// Idempotent: only the first call cancels any move gesture, marks the wire unhealthy, reports
    /// and shows the notice.
    /// </summary>
    void Fail(Exception e) {
      if(_failed)return;_failed=true;CancelWorldMove();if(_wire!=null)_wire.Healthy=false;if(_report!=null)_report(e);Tell("Currently unsupported storage pickup. Contents remain in their saved transfer record.");
    }
    /// <summary>
    /// Identical text within 3 seconds is dropped. For example, repeated clicks while Ready keeps
    /// saying it is waiting show one notification per 3 seconds. Notification errors are swallowed.
    /// </summary>
    internal void Tell(string text) {
      if(_notice==text && Time.unscaledTime<_noticeUntil)return;_notice=text;_noticeUntil=Time.unscaledTime+3;
      try{NotificationStack stack=SingletonBehaviour<NotificationStack>.Instance;if(stack!=null)stack.SendNotification(text,0,0,false,false);}catch{}
    }
    /// <summary>
    /// True only for an owned, non-main-menu local player with a loaded character and a current
    /// world.
    /// </summary>
    bool Context() { Player p=Player.Instance;return p!=null&&p.IsOwner&&!p.IsMainMenuPlayer&&GameSave.CurrentCharacter!=null&&SingletonBehaviour<GameSave>.Instance!=null&&SingletonBehaviour<GameSave>.Instance.CurrentWorld!=null; }
    void Update() {
      if (_wire==null||_failed) return;
      try {
        // Leaving gameplay context always drops an open move preview.
        if(!Context()){CancelWorldMove();return;}
        GameSave save=SingletonBehaviour<GameSave>.Instance;
        // A new world object resets every session field, adopts the save's owner, and decodes
        // `_book` from base64 or starts empty. On the host it also runs Recover and saves the
        // result. Setting `_next` to 0 makes the tick run this frame. Any Recover exception
        // reaches the catch and calls Fail.
        if(!ReferenceEquals(_world,save.CurrentWorld)){CancelWorldMove();_world=save.CurrentWorld;_operation=null;_lock=null;_applying=null;_releaseAfterApply=false;_sent.Clear();_view=null;_requestUntil=0;_rightGesture=false;_wire.Owner=StoragePickupNative.Owner(save);string encoded=save.GetProgressStringWorld(StoragePickupData.Key);_book=string.IsNullOrEmpty(encoded)?new StoragePickupData():StoragePickupData.Decode(Convert.FromBase64String(encoded));if(_wire.IsHost){Recover();Save();}_next=0;_lastReady=false;RequestReconcile();}
        _wire.Tick(save);
        // Host tick: republish when no State has been accepted yet, when readiness flipped, or
        // when the enabled flag last read back from a State differs from the setting. Abort a
        // non-committing operation past its 8-second deadline or once any peer is not ready. Every
        // peer also drops a Lock older than 12 seconds unless an Apply is in progress.
        if(Time.unscaledTime>=_next){_next=Time.unscaledTime+1;if(_wire.IsHost){bool ready=_wire.AllReady;if(_view==null||ready!=_lastReady||_hostEnabled!=_settings.StoragePickupEnabled){_lastReady=ready;Publish();}if(_operation!=null&&!_operation.Committing&&(Time.unscaledTime>_operation.Until||!ready))Abort("Storage move cancelled while waiting for players.");}if(_lock!=null&&_applying==null&&Time.unscaledTime>_lockUntil)_lock=null;}
        TryReconcile();
        _rightGesture=_rightGesture && HotkeyInput.MouseHeldOrReleased((int)KeyCode.Mouse1);
        // An open move gesture owns this frame's input, so packing and right-click are skipped.
        if(UpdateWorldMove())return;
        // Right-click starts a move only with the left button up and no other component holding
        // the mouse reservation.
        if(_settings.StoragePickupEnabled&&!_blocked()&&Input.GetMouseButtonDown(1)&&!Input.GetMouseButton(0)&&GameplayGate.CanControl(Player.Instance,false)&&!_mouse.ReservedByOther())RightClick();
        // Ctrl+Shift+P packs the hovered chest, using either Shift and either Control key.
        if(_settings.StoragePickupEnabled&&!_blocked()&&Input.GetKeyDown(KeyCode.P)&&(Input.GetKey(KeyCode.LeftShift)||Input.GetKey(KeyCode.RightShift))&&(Input.GetKey(KeyCode.LeftControl)||Input.GetKey(KeyCode.RightControl))&&GameplayGate.CanAct(Player.Instance,KeyCode.None,false))Pack();
      } catch (Exception e) { Fail(e); }
    }
    /// <summary>
    /// True only with no failure, a State in hand, a ready wire, gameplay context, no scene
    /// transition and no request outstanding. Only the first group shows the waiting notice; an
    /// outstanding request fails silently.
    /// </summary>
    bool Ready() { if(_failed||_view==null||!_wire.Ready||!Context()||GameManager.SceneTransitioning)Tell("Waiting for the original world and matching mod versions.");else if(Time.unscaledTime<_requestUntil)return false;else return true;return false; }
    void Pack() { PackChest(PickChest()); }
    /// <summary>
    /// Refreshes object targets and hover reading before the pick, and yields null when the hovered
    /// object is not a Chest.
    /// </summary>
    static Chest PickChest() { ObjectReader.UpdateTargets();ScreenHover.BeginRead(Player.Instance.Camera);return ObjectPicker.Find(SingletonBehaviour<GameManager>.Instance,Player.Instance.Camera)as Chest; }
    /// <summary>
    /// Pre-placed or unplaced chests are ignored.
    /// </summary>
    void RightClick() { Chest c=PickChest();if(c==null||!c.Placed||c.IsPrePlaced)return;_rightGesture=true;BeginWorldMove(c); }
    /// <summary>
    /// Checks run cheapest-first before snapshotting. The request carries `_view.Revision` as
    /// Slots, so the host can reject it if its record changed meanwhile. Any exception becomes a
    /// notice, not a failure.
    /// </summary>
    void PackChest(Chest c) {
      if(!Ready())return;
      if(!_hostEnabled){Tell("The host must enable storage pickup in Miscellaneous.");return;}
      if(_view.Carried(_wire.Owner)!=null){Tell("Place your packed storage first.");return;}
      if(StoragePickupNative.EmptyHotbar()<0){Tell("Free one hotbar slot before picking up storage.");return;}
      try{byte[] contents=StoragePickupNative.Snapshot(c);AutomationAnchor source=AutomationNative.Anchor(c);if(!StoragePickupNative.Near(source,Player.Instance.transform.position)){Tell("Move closer to the storage.");return;}if(AutomationRuntime.StorageInUse(source)){Tell("Unlink automation and finish pending transfers before moving storage.");return;}
        // The "N" format gives a 32-hex-digit token, which Server later parses with the same
        // format.
        _requestUntil=Time.unscaledTime+8;string token=Guid.NewGuid().ToString("N");_wire.Request(new StoragePacket{Kind=StorageWire.Pack,World=_view.World,Id=token,Source=source,Slots=_view.Revision,Data=contents,Name=ObjectNames.Get(c)});
      }catch(Exception e){Tell(e.Message);}
    }
    /// <summary>
    /// Entry point for placing a carried chest. `carrier` must be the item id registered for the
    /// caller's own Packed parcel.
    /// </summary>
    internal void Place(int carrier,Placeable placeable,Vector3Int position,byte variation) {
      if(!Ready()||_blocked()||!GameplayGate.CanControl(Player.Instance,false))return;
      StorageCatalogEntry entry;StorageParcel carried=_view.Carried(_wire.Owner);
      if(!StoragePickupNative.Catalog.Entries.TryGetValue(carrier,out entry)||carried==null||carried.Phase!=StoragePhase.Packed||carried.Carrier!=carrier||!entry.Matches(carried)){Tell("This packed storage belongs to another world or is already placed.");return;}
      // The ref flag must come back true or the placement is dropped silently; `position` is
      // passed by ref, so the anchor below uses the value as returned.
      bool valid=false;SingletonBehaviour<GameManager>.Instance.InvalidDecorationPlacement(ref position,placeable.Decoration,variation,false,false,ref valid,true);if(!valid)return;
      var target=new AutomationAnchor{Scene=ScenePortalManager.ActiveSceneIndex,X=position.x,Y=position.y,Z=position.z,Item=carried.Source.Item};
      if(!StoragePickupNative.Near(target,Player.Instance.transform.position))return;
      // The parcel token identifies what to place, and the chosen variation travels as the single
      // Data byte.
      _requestUntil=Time.unscaledTime+8;_wire.Request(new StoragePacket{Kind=StorageWire.Place,World=_view.World,Id=carried.Token,Target=target,Slots=_view.Revision,Data=new[]{variation}});
    }
    /// <summary>
    /// Runs only on the host. Hello gets a deduplicated State, Refresh a State, Ack goes to Ack,
    /// and only Pack, Place or Move can open an operation, and only while every peer is ready.
    /// </summary>
    void Server(int actor,StoragePacket p) {
      if(!_wire.IsHost||_book==null||_failed)return;
      // The key combines revision, readiness, setting, the packet Id and Extra. For example, a
      // second Hello with the same five values sends nothing until Publish clears `_sent`.
      if(p.Kind==StorageWire.Hello){string key=_book.Revision+"|"+_wire.AllReady+"|"+_settings.StoragePickupEnabled+"|"+p.Id+"|"+Convert.ToBase64String(p.Extra??new byte[0]),old;if(!_sent.TryGetValue(actor,out old)||old!=key){_sent[actor]=key;_wire.Send(actor,State());}return;}
      string owner=_wire.PeerOwner(actor);if(owner==null||p.World!=_book.World)return;
      if(p.Kind==StorageWire.Refresh){_wire.Send(actor,State());return;}
      if(p.Kind==StorageWire.Ack){Ack(actor,p);return;}
      if((p.Kind!=StorageWire.Pack&&p.Kind!=StorageWire.Place&&p.Kind!=StorageWire.Move)||!_wire.AllReady)return;
      if(_operation!=null){Notice(actor,"Another storage move is finishing. Try again.");return;}
      // A revision mismatch means the requester acted on an older State, so it gets the current
      // one before the retry notice.
      if(p.Slots!=_book.Revision){_wire.Send(actor,State());Notice(actor,"Storage changed; please try again.");return;}
      // Place is checked at its target, Pack and Move at the source; Move needs only the same
      // scene, not proximity.
      AutomationAnchor area=p.Kind==StorageWire.Place?p.Target:p.Source;if(!_wire.InArea(actor,area.Scene)||(p.Kind!=StorageWire.Move&&!ActorNear(actor,area))){Notice(actor,"Stay in the storage area; inventory pickup also requires being nearby.");return;}
      if(p.Kind==StorageWire.Pack&&(!_settings.StoragePickupEnabled||_book.Carried(owner)!=null)){Notice(actor,"Enable storage pickup and place any packed storage first.");return;}
      // A move must stay in one scene with the same item and carry exactly one variation byte of 0
      // to 3.
      if(p.Kind==StorageWire.Move&&(!_settings.StoragePickupEnabled||p.Target.Scene!=area.Scene||p.Target.Item!=area.Item||p.Extra==null||p.Extra.Length!=1||p.Extra[0]>3)){Notice(actor,"Move storage within the same area and enable storage moving.");return;}
      StorageParcel existing=p.Kind==StorageWire.Place?_book.Find(p.Id):null;
      // Malformed or foreign Place requests are dropped without any notice.
      if(p.Kind==StorageWire.Place&&(existing==null||existing.Owner!=owner||existing.Phase!=StoragePhase.Packed||area.Item!=existing.Source.Item||p.Data==null||p.Data.Length!=1||p.Data[0]>3))return;
      // Captured so the Preload callback, which may run later, can give up if the world, record or
      // readiness changed in between.
      int revision=_book.Revision;WorldData world=_world;
      StoragePickupNative.Preload(area.Item,(prefab,placeable)=>{if(_failed||!ReferenceEquals(world,_world)||revision!=_book.Revision||_operation!=null||!_wire.AllReady||_wire.PeerOwner(actor)!=owner)return;try{StorageParcel op;byte[] saved=null;
        // For Pack and Move the saved source must exist and be free of automation. Its meta is
        // cloned as `saved` for comparison at commit. A token that is not 32 hex digits, or
        // already in the book, ends silently. Move parcels get carrier 0, Pack parcels a fresh
        // catalog id.
        if(p.Kind==StorageWire.Pack || p.Kind==StorageWire.Move){DecorationPositionData source=AutomationNative.Saved(area);if(source==null||AutomationRuntime.StorageInUse(area))throw new InvalidOperationException("Storage changed or is linked to automation. Close and unlink it first.");StoragePickupNative.ValidateContents(p.Data);saved=source.meta==null?null:(byte[])source.meta.Clone();Guid id;if(!Guid.TryParseExact(p.Id,"N",out id)||_book.Find(p.Id)!=null)return;var size=prefab.VariationSize(source.variation);op=new StorageParcel{Token=p.Id,World=_book.World,Owner=owner,Carrier=p.Kind==StorageWire.Move?0:StoragePickupNative.Catalog.NewId(PSS.Database.ValidID),Name=p.Name??"Storage",Source=area,Width=size.x,Height=size.y,Variation=source.variation,Contents=(byte[])p.Data.Clone(),Phase=StoragePhase.Packing};op.Tabs=StoragePickupTabs.Read(area);StoragePickupNative.ValidateTabs(op.Tabs,op.Contents);
          // A move keeps the source footprint for Locked, takes the requested variation's size as
          // the target footprint, and starts in Placing since no carrier step exists.
          if(op.WorldMove){op.SourceWidth=size.x;op.SourceHeight=size.y;op.Target=p.Target;op.Variation=p.Extra[0];size=prefab.VariationSize(op.Variation);op.Width=size.x;op.Height=size.y;op.Phase=StoragePhase.Placing;}
        } else {op=existing.Copy();op.Target=area;op.Variation=p.Data[0];var size=prefab.VariationSize(op.Variation);op.Width=size.x;op.Height=size.y;op.Phase=StoragePhase.Placing;}
        op.Validate();if(!op.WorldMove)StoragePickupNative.Catalog.Register(op);if(op.Phase==StoragePhase.Placing)StoragePickupTabs.CheckDestination(op,false);
        // Every actor the wire lists at this moment must ack before Commit; the deadline gives
        // them 8 seconds.
        var operation=new Operation{Parcel=op,Actor=actor,Place=p.Kind==StorageWire.Place,Saved=saved,Until=Time.unscaledTime+8};foreach(int peer in _wire.Actors())operation.Waiting.Add(peer);_operation=operation;
        // Lock carries the full encoded parcel so each peer can check the affected tiles itself;
        // Flag marks a placement.
        _wire.Broadcast(new StoragePacket{Kind=StorageWire.Lock,World=_book.World,Id=op.Token,Data=op.Encode(),Flag=operation.Place});
      }catch(Exception e){Notice(actor,e.Message);}},()=>Notice(actor,"Currently unsupported storage type."));
    }
    /// <summary>
    /// Actor -1 or the host actor is measured from the local player; a remote actor whose player
    /// cannot be found counts as not near.
    /// </summary>
    bool ActorNear(int actor,AutomationAnchor a) { if(actor==-1||_wire.IsHostActor(actor))return StoragePickupNative.Near(a,Player.Instance.transform.position);NetworkGamePlayer p=_wire.PlayerFor(actor);return p!=null&&p.player!=null&&StoragePickupNative.Near(a,p.player.transform.position); }
    /// <summary>
    /// Acks for another token, from an actor not waiting, or after committing are ignored, so a
    /// duplicate ack cannot count twice.
    /// </summary>
    void Ack(int actor,StoragePacket p) {
      Operation op=_operation;if(op==null||op.Committing||p.Id!=op.Parcel.Token||!op.Waiting.Contains(actor))return;
      if(!p.Flag){Abort(string.IsNullOrEmpty(p.Name)?"Storage is in use or the location is blocked.":p.Name);return;}
      // For a pickup or move, the requester must still be in the source scene and must send the
      // snapshot of the live chest.
      if(!op.Place && actor==op.Actor && (!_wire.InArea(actor,op.Parcel.Source.Scene)||p.Data==null||p.Data.Length==0)){Abort("Stay near the chest until pickup finishes.");return;}
      // Any peer that sent a snapshot must match the parcel contents byte for byte.
      if(!op.Place&&p.Data!=null&&p.Data.Length>0&&!AutomationNative.Equal(p.Data,op.Parcel.Contents)){Abort("Storage contents changed. Close it and try again.");return;}
      op.Waiting.Remove(actor);if(op.Waiting.Count==0)Commit(op);
    }
    /// <summary>
    /// Preloads the prefab again, then rejects a callback that arrives after the world changed, the
    /// operation ended, or the 8-second deadline passed.
    /// </summary>
    void Commit(Operation op) { WorldData world=_world;StoragePickupNative.Preload(op.Parcel.Source.Item,(prefab,placeable)=>{if(!ReferenceEquals(_world,world)||!ReferenceEquals(_operation,op)||_failed)return;if(Time.unscaledTime>op.Until){Abort("Storage move timed out before committing. Try again.");return;}CommitReady(op);},()=>{if(ReferenceEquals(_operation,op))Abort("Currently unsupported storage asset.");}); }
    /// <summary>
    /// Re-checks everything that may have changed since Lock, then writes the world. An exception
    /// here calls Fail rather than Abort, since the world may already be partly changed.
    /// </summary>
    void CommitReady(Operation op) {
      if(!ReferenceEquals(_operation,op)||!_wire.AllReady){Abort("Waiting for compatible players.");return;}
      try{StorageParcel p=op.Parcel;var target=op.Place?p.Target:p.Source;if(!_wire.InArea(op.Actor,target.Scene)||(!p.WorldMove&&!ActorNear(op.Actor,target))){Abort("Stay in the storage area until the move finishes.");return;}
        if(p.Phase==StoragePhase.Placing){try{StoragePickupTabs.CheckDestination(p,false);}catch(InvalidOperationException e){Abort(e.Message);return;}}
        // The saved meta must still equal the clone taken in Server, so any change during the ack
        // round cancels the pickup.
        if(!op.Place){DecorationPositionData source=AutomationNative.Saved(p.Source);if(source==null||!AutomationNative.Equal(source.meta,op.Saved)||AutomationRuntime.StorageInUse(p.Source)){Abort("Storage changed; nothing was picked up.");return;}
          if(StoragePickupTabs.Read(p.Source)!=p.Tabs){Abort("Chest tabs changed. Close the chest and try again.");return;}
          // The live chest is compared only when its scene is loaded here; otherwise the saved
          // checks above stand alone.
          if(p.Source.Scene==ScenePortalManager.ActiveSceneIndex){byte[] live;try{live=StoragePickupNative.Snapshot(AutomationNative.Live(p.Source)as Chest);}catch(InvalidOperationException e){Abort(e.Message);return;}if(!AutomationNative.Equal(live,p.Contents)){Abort("Storage contents changed; nothing was picked up.");return;}}
          // The saved source meta is overwritten with the agreed contents. RecoverWorldMove later
          // compares the source against `p.Contents` on the same basis.
          source.meta=(byte[])p.Contents.Clone();
          if(p.WorldMove){CommitWorldMove(op);return;}
          // The parcel is saved in Packing before the source is removed. If the session ends in
          // between, Recover drops it when the source still exists or finishes it as Packed when
          // it is gone.
          _book.Add(p);Save();op.Committing=true;WithMutation(()=>StoragePickupTabs.RemoveSource(p));p.Phase=StoragePhase.Packed;_book.Changed();Finish(op);return;}
        StorageParcel existing=_book.Find(p.Token);if(existing==null||existing.Phase!=StoragePhase.Packed){Abort("Storage is already being placed.");return;}
        int existingIndex=_book.Parcels.IndexOf(existing);
        // The parcel replaces its Packed entry in place and is saved in Placing before the world
        // edit. The callback checks that the destination meta equals the contents, restores tabs
        // and marks it Placed.
        _book.Parcels[existingIndex]=p;_book.Changed();Save();op.Committing=true;bool completed=false;WithMutation(()=>{SingletonBehaviour<GameManager>.Instance.SetDecorationSubTile(AutomationNative.Position(p.Target),p.Source.Item,p.Target.Scene,p.Contents,false,true,true,false,false,p.Variation,true,(Decoration placed)=>{completed=true;DecorationPositionData destination=AutomationNative.Saved(p.Target);if(destination==null||!AutomationNative.Equal(destination.meta,p.Contents))throw new InvalidOperationException("Storage placement needs recovery.");StoragePickupTabs.RestoreDestination(p);p.Phase=StoragePhase.Placed;_book.Changed();Finish(op);});});
        // If the placement callback has not run when SetDecorationSubTile returns, the parcel
        // reverts to Packed and is saved. Clearing Committing lets Abort release the lock.
        if(!completed){p.Phase=StoragePhase.Packed;_book.Changed();Save();op.Committing=false;Abort("That location is blocked. Your packed contents are safe.");}
      }catch(Exception e){Fail(e);}
    }
    /// <summary>
    /// The record is encoded before tabs are cleared, so peers' Apply still carries tabs to restore
    /// while the saved Placed entry keeps none. Apply goes out before Release so peers hold the
    /// lock through their edit.
    /// </summary>
    void Finish(Operation op) { byte[] record=op.Parcel.Encode();if(op.Parcel.Phase==StoragePhase.Placed)op.Parcel.Tabs="";Save();_wire.Broadcast(new StoragePacket{Kind=StorageWire.Apply,World=_book.World,Id=op.Parcel.Token,Slots=_book.Revision,Flag=op.Place,Data=record});_wire.Broadcast(new StoragePacket{Kind=StorageWire.Release,World=_book.World,Id=op.Parcel.Token});_operation=null;_lock=null;Publish();Notice(op.Actor,op.Parcel.WorldMove?"Storage moved with all contents.":op.Place?"Storage placed with all contents.":"Storage packed. Select its hotbar slot to place it."); }
    /// <summary>
    /// Does nothing once committing has begun, so neither timeouts nor failed acks can abort a
    /// half-applied move.
    /// </summary>
    void Abort(string reason) { Operation op=_operation;if(op==null||op.Committing)return;_operation=null;_wire.Broadcast(new StoragePacket{Kind=StorageWire.Release,World=_book.World,Id=op.Parcel.Token});_lock=null;Notice(op.Actor,reason); }
    void Notice(int actor,string text) { _wire.Send(actor,new StoragePacket{Kind=StorageWire.Notice,World=_book.World,Name=text}); }
    /// <summary>
    /// Name encodes the host setting as "1" or "0", which Client reads into `_hostEnabled`; Slots
    /// carries the revision that Client checks against the decoded data.
    /// </summary>
    StoragePacket State() { return new StoragePacket{Kind=StorageWire.State,World=_book.World,Flag=_wire.AllReady&&!_failed,Name=_settings.StoragePickupEnabled?"1":"0",Data=_book.Encode(false),Slots=_book.Revision}; }
    /// <summary>
    /// Clearing `_sent` makes the next Hello from any actor receive a fresh reply.
    /// </summary>
    void Publish() { _sent.Clear();_wire.Broadcast(State()); }
    void Save() { SingletonBehaviour<GameSave>.Instance.SetProgressStringWorld(StoragePickupData.Key,Convert.ToBase64String(_book.Encode(true)),false); }
    /// <summary>
    /// Iterates a copy because parcels may be removed. Interrupted moves found in Placing go to
    /// RecoverWorldMove; other world moves are skipped.
    /// </summary>
    void Recover() { foreach(StorageParcel p in _book.Parcels.ToArray()){if(p.WorldMove){if(p.Phase==StoragePhase.Placing)RecoverWorldMove(p);continue;}
        if(p.Phase==StoragePhase.Packing){if(AutomationNative.Saved(p.Source)!=null)_book.Parcels.Remove(p);else{StoragePickupTabs.RemoveSource(p);p.Phase=StoragePhase.Packed;}_book.Changed();}
        else if(p.Phase==StoragePhase.Placing){DecorationPositionData target=AutomationNative.Saved(p.Target);if(target==null)p.Phase=StoragePhase.Packed;else{if(!AutomationNative.Equal(target.meta,p.Contents))throw new InvalidOperationException("An interrupted storage placement needs recovery; its contents are retained.");StoragePickupTabs.RestoreDestination(p);p.Phase=StoragePhase.Placed;p.Tabs="";}_book.Changed();}
      } }
    /// <summary>
    /// Applies host packets to the local view and world. State is accepted only if it is
    /// self-consistent and not older than the current view of the same world.
    /// </summary>
    void Client(StoragePacket p) {
      if(_failed||!Context())return;
      // Carrier ids from the State are registered before the view is swapped. A move of this
      // player's gesture that now reads Placed closes the preview.
      if(p.Kind==StorageWire.State){StoragePickupData incoming=StoragePickupData.Decode(p.Data);if(incoming.World!=p.World||incoming.Revision!=p.Slots)return;if(_view!=null&&_view.World==incoming.World&&incoming.Revision<_view.Revision)return;foreach(StorageParcel parcel in incoming.Parcels)if(!parcel.WorldMove)StoragePickupNative.Catalog.Register(parcel);_view=incoming;_hostEnabled=p.Name=="1";StorageParcel moving=_moveToken==null?null:incoming.Find(_moveToken);if(moving!=null&&moving.WorldMove&&moving.Phase==StoragePhase.Placed)CancelWorldMove();RequestReconcile();TryReconcile();return;}
      if(_view==null||p.World!=_view.World)return;
      // A host notice ends the request cooldown and the pending move so the player can retry at
      // once.
      if(p.Kind==StorageWire.Notice){_requestUntil=0;_movePending=false;Tell(p.Name);return;}
      if(p.Kind==StorageWire.Release){if(_applying==p.Id)_releaseAfterApply=true;else if(_lock!=null&&_lock.Token==p.Id)_lock=null;return;}
      // Each Lock replaces `_lock` and lives up to 12 seconds. The Preload callback acts only
      // while that same parcel is still locked.
      if(p.Kind==StorageWire.Lock){StorageParcel parcel=StorageParcel.Decode(p.Data);if(parcel.World!=p.World||parcel.Token!=p.Id)return;_lock=parcel;_lockUntil=Time.unscaledTime+12;StoragePickupNative.Preload(parcel.Source.Item,(prefab,placeable)=>{if(_lock!=parcel||_view==null||_view.World!=parcel.World)return;
        try{byte[] saved=null;AutomationAnchor position=p.Flag?parcel.Target:parcel.Source;if(!p.Flag&&AutomationRuntime.StorageInUse(position))throw new InvalidOperationException("Unlink automation and finish pending transfers first.");
          // Checks run only where the scene is loaded. A placement or move target must come back
          // from the probe with the ref flag true and its position unchanged. A pickup sends back
          // its live snapshot and needs chest tabs equal to the parcel's.
          if(position.Scene==ScenePortalManager.ActiveSceneIndex){if(GameManager.SceneTransitioning)throw new InvalidOperationException("Wait for scene loading to finish.");if(p.Flag){Vector3Int probe=AutomationNative.Position(position);bool blocked=false;SingletonBehaviour<GameManager>.Instance.InvalidDecorationPlacement(ref probe,prefab,parcel.Variation,false,false,ref blocked,true);if(!blocked||probe!=AutomationNative.Position(position))throw new InvalidOperationException("That storage location is blocked.");}else{saved=StoragePickupNative.Snapshot(AutomationNative.Live(position)as Chest);if(StoragePickupTabs.Read(position)!=parcel.Tabs)throw new InvalidOperationException("Chest tabs are still synchronizing. Try moving it again.");}if(parcel.WorldMove){Vector3Int destination=AutomationNative.Position(parcel.Target);bool blocked=false;SingletonBehaviour<GameManager>.Instance.InvalidDecorationPlacement(ref destination,prefab,parcel.Variation,false,false,ref blocked,true);if(!blocked||destination!=AutomationNative.Position(parcel.Target))throw new InvalidOperationException("That storage location is blocked.");}}
          // The packing player also needs a free hotbar slot, since the carrier item will land
          // there.
          if(p.Flag || parcel.WorldMove)StoragePickupTabs.CheckDestination(parcel,false);if(!parcel.WorldMove&&!p.Flag&&parcel.Owner==_wire.Owner&&StoragePickupNative.EmptyHotbar()<0)throw new InvalidOperationException("Free one hotbar slot before moving storage.");
          // The ack returns the snapshot, which is null for placements or when the scene is not
          // loaded; any exception above becomes a refusing ack carrying its message.
          if(!parcel.WorldMove)StoragePickupNative.Catalog.Register(parcel);_wire.Request(new StoragePacket{Kind=StorageWire.Ack,World=p.World,Id=p.Id,Flag=true,Data=saved});
        }catch(Exception e){_wire.Request(new StoragePacket{Kind=StorageWire.Ack,World=p.World,Id=p.Id,Flag=false,Name=e.Message});}
      },()=>_wire.Request(new StoragePacket{Kind=StorageWire.Ack,World=p.World,Id=p.Id,Flag=false,Name="Currently unsupported storage type."}));return;}
      // Apply is ignored unless its revision is newer than the view and not already being applied.
      // The parcel stays locked until the edit finishes, and an unloadable prefab fails the
      // runtime.
      if(p.Kind==StorageWire.Apply){if(p.Slots<=_view.Revision||_applying==p.Id)return;StorageParcel parcel=StorageParcel.Decode(p.Data);if(parcel.World!=p.World||parcel.Token!=p.Id)return;WorldData loadedWorld=_world;_applying=p.Id;_releaseAfterApply=false;_lock=parcel;StoragePickupNative.Preload(parcel.Source.Item,(prefab,placeable)=>{
        if(!ReferenceEquals(_world,loadedWorld)||_failed)return;
        // The host skips this because CommitReady already made the world edits.
        if(!_wire.IsHost)WithMutation(()=>{if(parcel.WorldMove)ApplyWorldMove(parcel);else if(p.Flag)ApplyPlacement(parcel);else StoragePickupTabs.RemoveSource(parcel);});
        _applying=null;if(_releaseAfterApply)_lock=null;TryReconcile();
      },SceneryUnavailable);return;}
    }
    /// <summary>
    /// Zeroing the time lets the next TryReconcile run immediately instead of waiting out the
    /// one-second throttle.
    /// </summary>
    internal void RequestReconcile() {_reconcile=true;_reconcileAt=0;}
    void TryReconcile() {
      // Runs at most once a second, and only when not failed, not applying, in the current world
      // and with no scene transition or game UI open.
      if(!_reconcile||Time.unscaledTime<_reconcileAt||_failed||_view==null||_wire==null||!_wire.Ready||_applying!=null||!Context()||!ReferenceEquals(_world,SingletonBehaviour<GameSave>.Instance.CurrentWorld)||GameManager.SceneTransitioning||GameplayGate.GameUiOpen)return;
      _reconcileAt=Time.unscaledTime+1;Reconcile();
    }
    void Reconcile() {
      // An inventory with fewer than ten items leaves the flag set so a later pass retries.
      _reconcile=false;Inventory inventory=Player.Instance.Inventory;if(inventory==null||inventory.Items.Count<10){_reconcile=true;return;}
      for(int i=0;i<inventory.Items.Count;i++){StorageCatalogEntry entry;if(!StoragePickupNative.Catalog.Entries.TryGetValue(inventory.Items[i].id,out entry))continue;
        StorageParcel active=entry.World==_view.World&&entry.Owner==_wire.Owner?_view.Find(entry.Token):null;
        // Removes a carrier item unless it belongs to this player's parcel in the current world
        // and that parcel is not yet Placed.
        if(active==null||active.Phase==StoragePhase.Placed)StoragePickupNative.RemoveCarrier(i);
      }
      StorageParcel carried=_view.Carried(_wire.Owner);if(carried==null||carried.Phase!=StoragePhase.Packed)return;
      // If the carrier for the Packed parcel cannot be ensured, the flag stays set to retry; the
      // notice appears only when no hotbar slot is free.
      if(!StoragePickupNative.EnsureCarrier(carried)){_reconcile=true;if(StoragePickupNative.EmptyHotbar()<0)Tell("Free a hotbar slot to recover your packed storage. Its contents are safe.");}
    }
    /// <summary>
    /// A peer's Lock wins over the host's own operation. Placing or Placed parcels hold their
    /// target, others their source. A world move also holds its old source footprint, using
    /// SourceWidth and SourceHeight.
    /// </summary>
    internal bool Locked(AutomationAnchor a,int width,int height) { StorageParcel p=_lock??(_operation==null?null:_operation.Parcel);if(p==null)return false;var held=p.Phase==StoragePhase.Placing||p.Phase==StoragePhase.Placed?p.Target:p.Source;return StorageParcel.Overlaps(a,width,height,held,p.Width,p.Height)||(p.WorldMove&&StorageParcel.Overlaps(a,width,height,p.Source,p.SourceWidth,p.SourceHeight)); }
    /// <summary>
    /// Saves and restores the previous flag even on exceptions, so nested calls keep the outer
    /// value.
    /// </summary>
    static void WithMutation(Action action) { bool old=StoragePickupNative.Mutating;StoragePickupNative.Mutating=true;try{action();}finally{StoragePickupNative.Mutating=old;} }
    void OnDestroy() { CancelWorldMove();if(_mouse!=null)_mouse.Dispose();if(_wire!=null)_wire.Dispose();if(Instance==this)Instance=null; }

    /// <summary>
    /// Snapshot is called only so an unsupported chest throws here; its result is discarded. The
    /// preview is built after Preload only if the same gesture, world and scene still hold.
    /// </summary>
    void BeginWorldMove(Wish.Chest chest) {
      if(!Ready())return;
      if(!_hostEnabled){Tell("The host must enable storage moving in Miscellaneous.");return;}
      try{StoragePickupNative.Snapshot(chest);AutomationAnchor source=AutomationNative.Anchor(chest);if(AutomationRuntime.StorageInUse(source)){Tell("Unlink automation and finish pending transfers before moving storage.");return;}
        DecorationPositionData data=AutomationNative.Saved(source);if(data==null)return;_moveToken=Guid.NewGuid().ToString("N");_moveSource=source;_movePending=false;string token=_moveToken;WorldData world=_world;byte variation=data.variation;StoragePickupNative.Preload(source.Item,(prefab,placeable)=>{if(_moveToken!=token||!ReferenceEquals(_world,world))return;if(GameManager.SceneTransitioning||_blocked()||!GameplayGate.CanControl(Player.Instance,false)||ScenePortalManager.ActiveSceneIndex!=source.Scene){CancelWorldMove();return;}try{_movePreview=new StorageMovePreview(placeable,variation);}catch(Exception e){CancelWorldMove();Tell(e.Message);}},()=>{if(_moveToken==token){CancelWorldMove();Tell("Currently unsupported storage preview.");}});
      }catch(Exception e){CancelWorldMove();Tell(e.Message);}
    }
    /// <summary>
    /// Returns true whenever a gesture is open, so Update skips other input that frame. Losing any
    /// precondition, or a preview that is no longer current, cancels the gesture.
    /// </summary>
    bool UpdateWorldMove() {
      if(_moveToken==null)return false;
      if(!_settings.StoragePickupEnabled||!_hostEnabled||!_wire.Ready||_blocked()||!GameplayGate.CanControl(Player.Instance,false)||ScenePortalManager.ActiveSceneIndex!=_moveSource.Scene||(_movePreview!=null&&!_movePreview.Current)){CancelWorldMove();return true;}
      // A right-click cancel sets `_rightGesture` so the same press stays reserved and is not read
      // as a new move.
      if(!_movePending&&(Input.GetKeyDown(KeyCode.Escape)||Input.GetMouseButtonDown(1))){_rightGesture=Input.GetMouseButtonDown(1);CancelWorldMove();return true;}
      if(!_movePending&&_movePreview!=null&&Input.GetMouseButtonDown(0)){
        if(_mouse.ReservedByOther()){CancelWorldMove();return true;}Vector3Int position;byte variation;if(_movePreview.TryTarget(out position,out variation))ConfirmWorldMove(position,variation);
      }
      return true;
    }
    /// <summary>
    /// The live chest is snapshotted at confirmation so the host compares contents from this
    /// moment. The target keeps the source scene and item, and the variation rides in Extra.
    /// </summary>
    void ConfirmWorldMove(Vector3Int position,byte variation) {
      if(!Ready()||_moveToken==null||_movePending)return;
      try{var target=new AutomationAnchor{Scene=_moveSource.Scene,Item=_moveSource.Item,X=position.x,Y=position.y,Z=position.z};Chest live=AutomationNative.Live(_moveSource)as Chest;byte[] contents=StoragePickupNative.Snapshot(live);_movePending=true;_requestUntil=Time.unscaledTime+8;_wire.Request(new StoragePacket{Kind=StorageWire.Move,World=_view.World,Id=_moveToken,Source=_moveSource,Target=target,Slots=_view.Revision,Data=contents,Extra=new[]{variation},Name=ObjectNames.Get(live)});
      }catch(Exception e){CancelWorldMove();Tell(e.Message);}
    }
    /// <summary>
    /// Fields are cleared before Dispose, so the preview cannot be reached again while it is torn
    /// down.
    /// </summary>
    void CancelWorldMove() { _moveToken=null;_movePending=false;StorageMovePreview preview=_movePreview;_movePreview=null;if(preview!=null)preview.Dispose(); }
    /// <summary>
    /// Runs on the host when a world move commits. The saved destination must be empty, and the
    /// parcel is saved in Placing before the edit so RecoverWorldMove can finish or undo it.
    /// </summary>
    void CommitWorldMove(Operation op) {
      StorageParcel parcel=op.Parcel;if(AutomationNative.Saved(parcel.Target)!=null){Abort("That storage location is blocked.");return;}
      _book.Add(parcel);Save();op.Committing=true;bool completed=false;WithMutation(()=>SingletonBehaviour<GameManager>.Instance.SetDecorationSubTile(AutomationNative.Position(parcel.Target),parcel.Source.Item,parcel.Target.Scene,parcel.Contents,false,true,true,false,false,parcel.Variation,true,(Decoration placed)=>{completed=true;var destination=AutomationNative.Saved(parcel.Target);if(destination==null||!AutomationNative.Equal(destination.meta,parcel.Contents)||destination.variation!=parcel.Variation)throw new InvalidOperationException("Storage move needs saved recovery.");StoragePickupTabs.CheckDestination(parcel,true);StoragePickupTabs.RemoveSource(parcel);StoragePickupTabs.RestoreDestination(parcel);parcel.Phase=StoragePhase.Placed;_book.Changed();Finish(op);}));
      // If placement did not complete, the parcel is dropped and saved, the operation aborted, and
      // State republished so peers see the unchanged record.
      if(!completed){_book.Parcels.Remove(parcel);_book.Changed();Save();op.Committing=false;Abort("That location is blocked. The original storage is unchanged.");Publish();}
    }
    /// <summary>
    /// Runs on the host from Recover. A present source must match the parcel contents.
    /// </summary>
    void RecoverWorldMove(StorageParcel p) {
      DecorationPositionData source=AutomationNative.Saved(p.Source);DecorationPositionData target=AutomationNative.Saved(p.Target);
      if(source!=null){if(!AutomationNative.Equal(source.meta,p.Contents))throw new InvalidOperationException("Storage move source changed; saved recovery retained.");}
      // A missing target with a present source means the move never landed, so the parcel is
      // dropped; with both missing it throws and keeps the record.
      if(target==null){if(source==null)throw new InvalidOperationException("Storage move locations are unavailable; saved contents retained.");_book.Parcels.Remove(p);_book.Changed();return;}
      if(!AutomationNative.Equal(target.meta,p.Contents)||target.variation!=p.Variation)throw new InvalidOperationException("Storage move destination changed; saved recovery retained.");
      // A matching target finishes the move: source tabs removed, destination tabs restored, and
      // the parcel marked Placed with tabs cleared.
      StoragePickupTabs.CheckDestination(p,true);WithMutation(()=>StoragePickupTabs.RemoveSource(p));StoragePickupTabs.RestoreDestination(p);p.Phase=StoragePhase.Placed;p.Tabs="";_book.Changed();
    }
    static void ApplyWorldMove(StorageParcel p) { EnsurePlacement(p);StoragePickupTabs.RemoveSource(p);StoragePickupTabs.RestoreDestination(p); }
    static void ApplyPlacement(StorageParcel p) { EnsurePlacement(p);StoragePickupTabs.RestoreDestination(p); }
    /// <summary>
    /// Creates the destination from the parcel only when the save has none, then requires saved
    /// meta and variation to match the parcel.
    /// </summary>
    static void EnsurePlacement(StorageParcel p) {
      StoragePickupTabs.CheckDestination(p,true);DecorationPositionData target=AutomationNative.Saved(p.Target);if(target==null){GameManager.SetDecorationFromRPC(AutomationNative.Position(p.Target),p.Variation,p.Source.Item,p.Target.Scene,p.Contents);target=AutomationNative.Saved(p.Target);}
      if(target==null||!AutomationNative.Equal(target.meta,p.Contents)||target.variation!=p.Variation)throw new InvalidOperationException("Storage move scenery conflicts with the saved destination.");
    }
    /// <summary>
    /// Fails the whole runtime rather than dropping one packet, since a missed Apply would leave
    /// this world out of step.
    /// </summary>
    void SceneryUnavailable() { Fail(new InvalidOperationException("Storage scenery could not load; saved contents retained.")); }
    /// <summary>
    /// Host-only bookkeeping for one move: `Saved` is the source meta at request time, `Waiting`
    /// holds actors yet to ack, and `Committing` blocks Abort once world edits start.
    /// </summary>
    sealed class Operation { internal StorageParcel Parcel; internal byte[] Saved; internal int Actor; internal bool Place,Committing; internal float Until; internal readonly HashSet<int> Waiting=new HashSet<int>(); }
  }
}
