/*
 * Shares bed, hammock and rest spots between multiplayer players and manages birthday-party
 * invitation state. On the host, Server routes packets, checks claims, keeps reservations alive
 * through pulses and Purge, and sends the occupancy table with Publish. On clients, Client
 * rebuilds that table into _visible and checks a grant again before native sleep or rest starts.
 * EndBed clears local state and asks the host to release the token. A Harmony prefix on
 * Player.SetGraphicsActive keeps remote sleepers visible when they share the local player's
 * confirmed bed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Mirror;
using QFSW.QC;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using Wish;
namespace MelveLin{public sealed partial class BedRuntime:MonoBehaviour{
/// <summary>
/// Works on a copy of the occupants so that removing entries during the loop is allowed. Actor -1
/// is the host's own player, so presence and sleep come from Player.Instance. Other actors are
/// looked up with Peer. An entry is dropped when its player is gone or outside the bed's reported
/// scene, or when its Until time has passed and the player is not sleeping. Publish runs once, and
/// only if something was removed.
/// </summary>
void Purge(){bool changed=false;foreach(var o in _slots.Occupants.ToArray()){var actorPlayer=Peer(o.Actor);bool present=o.Actor==-1?Player.Instance!=null:actorPlayer!=null,here=present&&_wire.InReportedArea(o.Actor,o.Bed.Scene),sleeping=present&&(o.Actor==-1?Player.Instance.Sleeping:actorPlayer.sleeping);if(!here||(Time.unscaledTime>o.Until&&!sleeping)){_slots.Occupants.Remove(o);changed=true;}}if(changed)Publish();}
/// <summary>
/// Runs only on the host with a loaded world, so clients that call it do nothing.
/// </summary>
void Server(int actor,BedPacket p){if(!_wire.IsHost||_world==null)return;
// Hello is answered before the session check because a joining peer may not hold the current
// session yet. That peer gets the occupancy table and every feature's current state sent to it
// alone.
if(p.Kind==BedWire.Hello){Publish(actor);LifeHello(actor,p.Data);PropertyHello(actor,p.World,p.Extra);HousingHello(actor,p.World,p.Extra);NpcMarriageHello(actor,p.Extra);TimeOffHello(actor,p.World,p.Extra);ReturnHello(actor,p.World,p.Extra,p.Source.Scene);PublishIndoor(actor,false);PublishBirthdayPolicy(actor);PublishBirthdayMembers(actor);PublishWeddingMembers(actor);PublishNpcWedding(actor);GiftHello(actor);SittingServer?.Invoke(actor,p);return;}
// Any later packet from an older or different session is dropped.
if(p.World!=_session)return;
// Sit-together packets are delegated before the legacy bed switch so native sit/sleep still has exactly one server story.
if(p.Kind>=SittingNetwork.Claim&&p.Kind<=SittingNetwork.Pulse){SittingServer?.Invoke(actor,p);return;}
// The feature handlers are tried in this order, and the first one that returns true consumes the
// packet. A kind that no handler claims falls through to the bed logic below.
if(ServerIndoor(actor,p)||ServerNpcMarriage(actor,p)||ServerNpcReturn(actor,p)||ServerTimeOff(actor,p)||ServerLife(actor,p)||ServerGoodnight(actor,p)||ServerHousing(actor,p)||ServerProperty(actor,p)||ServerBirthday(actor,p)||ServerGift(actor,p)||ServerMarriage(actor,p)||ServerWedding(actor,p)||ServerNpcWedding(actor,p))return;
// Publish runs only when the slot table released a reservation for this actor and token.
if(p.Kind==BedWire.Release){if(_slots.Release(actor,p.Id))Publish();return;}
// A pulse extends the actor's reservation to 6 seconds from now, but only if the token matches.
// Without pulses, Purge drops an entry that has expired and is not sleeping.
var existing=_slots.For(actor);if(p.Kind==BedWire.Pulse){if(existing!=null&&existing.Token==p.Id)existing.Until=Time.unscaledTime+6;return;}if(p.Kind!=BedWire.Claim)return;
// A check that fails throws InvalidOperationException, and its message becomes the denial text in
// the Answer sent by the catch. A housed claim is one whose source item is 50436. It must be a
// Hammock kind, and the actor must report feature 1024. Hammock kinds on any other source are
// rejected. A hammock must decode as one space, 20 wide and 6 high. A Partners bed must have two
// spaces. Sleep that is not custom rest needs BedNative.Night().
try{bool housed=p.Source.Item==50436,life=LifeBedKind(p.Name),custom=p.Name=="AFK"||LifeBedRest(p.Name)||p.Name=="HammockAFK";if(housed&&((p.Name!="HammockAFK"&&p.Name!="HammockSleep")||!_wire.ActorFeatures(actor,1024)))throw new InvalidOperationException("This hammock is unavailable or occupied.");if(!housed&&(p.Name=="HammockAFK"||p.Name=="HammockSleep"))throw new InvalidOperationException("Use a Beach Hammock.");if(_failed||!_wire.AllReady||(!housed&&!life&&!custom&&!_wire.AllFeatures(1))||(!housed&&!life&&custom&&!_wire.ActorFeatures(actor,2))||(life&&(!_wire.ActorFeatures(actor,8)||(p.Name=="LifeAFK"&&!_wire.ActorFeatures(actor,2))))||!_wire.InReportedArea(actor,p.Source.Scene))throw new InvalidOperationException("Beds are waiting for compatible players.");var geometry=BedGeometry.Decode(p.Data);if(housed&&SittingOccupied!=null&&SittingOccupied(HammockSeat(p.Source,geometry)))throw new InvalidOperationException("This hammock is occupied.");if(housed&&(geometry.Spaces!=1||geometry.Width!=20||geometry.Height!=6))throw new InvalidOperationException("Hammock changed.");bool sleepPrepared=ValidateLifeBedClaim(actor,p,geometry);if((life||housed)&&!custom&&!BedNative.Night())throw new InvalidOperationException("Sleep is available at night.");if(life&&geometry.Spaces!=2)throw new InvalidOperationException("Use a double bed for Partners.");var decoration=BedNative.Find(p.Source);
// Beds in the active scene are checked against the live decoration; unloaded beds must still exist in the save.
if(p.Source.Scene==ScenePortalManager.ActiveSceneIndex){if(!BedNative.Supported(decoration)||(housed&&HammockValid!=null&&!HammockValid(decoration))||!geometry.Same(BedNative.Geometry(decoration,life||_wire.AllFeatures(1))))throw new InvalidOperationException("Bed changed. Try again.");}
else if(!p.Flag&&AutomationNative.Saved(p.Source)==null)throw new InvalidOperationException("Bed is no longer available.");var networkPlayer=Peer(actor);var player=actor==-1?Player.Instance:networkPlayer==null?null:networkPlayer.player;if(player==null||(player.transform.position-geometry.Center).sqrMagnitude>36)throw new InvalidOperationException("Move closer to the bed.");Purge();var reservation=_slots.Claim(actor,actor==-1?0U:networkPlayer.netId,p.Id,p.Source,geometry,p.Slots,Time.unscaledTime,custom,p.Name=="LifeSpouse");if(reservation==null)throw new InvalidOperationException(housed?"This hammock is occupied.":geometry.Spaces==2?"This bed is full (2 players). Use another bed.":"This single bed is occupied. Use another bed.");PermitNpcReturn(actor,p,reservation);Publish();_wire.Send(actor,new BedPacket{Kind=BedWire.Answer,World=_session,Id=p.Id,Source=reservation.Bed,Slots=reservation.Slot,Flag=true,Name=housed||life?p.Name:reservation.Afk?"AFK":"",Data=reservation.Geometry.Encode()});if(sleepPrepared)LifeBedClaimed(actor,p.Id);}
catch(Exception ex){_wire.Send(actor,new BedPacket{Kind=BedWire.Answer,World=_session,Id=p.Id,Source=p.Source,Name=ex.Message});}}
/// <summary>
/// Writes the occupant count and then, for each occupant, the player id, bed anchor, slot, AFK flag
/// and raw encoded geometry. Client reads that geometry as exactly 24 bytes with no length prefix.
/// Slots carries whether every peer reports feature 1, and Flag carries readiness without failure.
/// With an actor the packet goes to that peer; otherwise it is broadcast.
/// </summary>
void Publish(int? actor=null){using(var mem=new MemoryStream())using(var w=new BinaryWriter(mem)){w.Write(_slots.Occupants.Count);foreach(var o in _slots.Occupants){w.Write(o.Player);o.Bed.Write(w);w.Write(o.Slot);w.Write(o.Afk);w.Write(o.Geometry.Encode());}var p=new BedPacket{Kind=BedWire.State,World=_session,Id=_wire.Session,Slots=_wire.AllFeatures(1)?1:0,Flag=_wire.AllReady&&!_failed,Extra=NpcPolicyBytes(),Data=mem.ToArray()};if(actor.HasValue)_wire.Send(actor.Value,p);else _wire.Broadcast(p);}}
/// <summary>
/// A state packet for a new session first resets all per-session state: NPC policy, indoor, time
/// off, gifts, birthday, the current bed, housing view and NPC marriage progress.
/// </summary>
void Client(BedPacket p){if(p.Kind==BedWire.State){if(_session!=p.World){ResetNpcPolicy();ResetIndoor();ResetTimeOff(false);ResetNpcReturn();ResetGifts();ResetBirthday(false);End();_visible.Clear();_session=p.World;_housingView=new PropertyHousingBook();_housingLastProfile=null;InvalidateHousing();LoadGifts(SingletonBehaviour<GameSave>.Instance);_npcMarriageReady=false;_npcMarriageSent=null;_npcMarriageNext=0;}
ReadNpcPolicy(p.Extra);
// Rebuilds _visible from scratch. A count outside 0–64, a slot outside the geometry's spaces, or
// trailing bytes throws InvalidDataException.
_flags=p.Slots;_visible.Clear();using(var mem=new MemoryStream(p.Data))using(var r=new BinaryReader(mem)){int count=r.ReadInt32();if(count<0||count>64)throw new InvalidDataException("Invalid bed occupancy.");while(count-->0){var o=new BedReservation{Player=r.ReadUInt32(),Bed=AutomationAnchor.Read(r),Slot=r.ReadInt32(),Afk=r.ReadBoolean(),Geometry=BedGeometry.Decode(r.ReadBytes(24))};if(o.Slot<0||o.Slot>=o.Geometry.Spaces)throw new InvalidDataException("Invalid pillow position.");_visible.Add(o);}if(mem.Position!=mem.Length)throw new InvalidDataException("Unexpected bed occupancy.");}return;}
if(p.World==_session&&p.Kind>=SittingNetwork.Claim&&p.Kind<=SittingNetwork.Pulse){SittingClient?.Invoke(p);return;}
if(p.World==_session&&(ClientIndoor(p)||ClientNpcMarriage(p)||ClientNpcReturn(p)||ClientTimeOff(p)||ClientLife(p)||ClientGoodnight(p)||ClientRestOvernight(p)||ClientHousing(p)||ClientProperty(p)||ClientBirthday(p)||ClientGift(p)||ClientMarriage(p)||ClientWedding(p)||ClientNpcWedding(p)))return;
// Only the answer to the currently pending token counts, so late answers to earlier requests are
// ignored.
if(p.Kind!=BedWire.Answer||p.World!=_session||p.Id!=_pending)return;
// A grant is not trusted blindly. Enforce the settings, local distance and native prerequisites again here.
if(!p.Flag){int origin=_bed==null?0:_bed.id;End();global::MelveLin.BedNative.Message(p.Name,origin);return;}
if(!SpouseGrantValid()){End();return;}
// The grant is rejected if the player moved more than 0.5 units (squared distance 0.25) since the
// request. It is also rejected if the granted anchor differs from the local bed, or if the
// answer's Name does not match the requested kind. The expected names are HammockAFK or
// HammockSleep for hammocks, the pending life kind, or "AFK" exactly when rest was requested.
if(!BedNative.CanBegin(_player)||!BedNative.Supported(_bed)||(BedNative.Hammock(_bed)&&(!_settings.AllowSitting||(HammockValid!=null&&!HammockValid(_bed))))||!BedNative.Anchor(_bed).Equals(p.Source)||(Player.Instance.transform.position-_requestedAt).sqrMagnitude>0.25f||(!_pendingRest&&!BedNative.Night())||(_pendingRest&&(!CanStartRest(_player)||(!_pendingLife&&!RestEnabled())))||(BedNative.Hammock(_bed)?p.Name!=(_pendingRest?"HammockAFK":"HammockSleep"):_pendingLife
?p.Name!=_pendingLifeKind:_pendingRest!=(p.Name=="AFK"))){End();return;}
// Geometry is compared using the flag bit from the last state packet. This matches the host, which
// compares using AllFeatures(1).
var geometry=BedGeometry.Decode(p.Data);if(!geometry.Same(BedNative.Geometry(_bed,_pendingLife||(_flags&1)!=0))||p.Slots<0||p.Slots>=geometry.Spaces){End();return;}
_ownLife=_pendingLife;
// _pending is cleared before the native calls so a second answer cannot start them again. _bypass
// is set only while those calls run and is always reset in finally. A spouse failure ends the bed
// and shows a message. Any other failure ends the bed and is rethrown.
_own=new BedReservation{Token=_pending,Bed=p.Source,Slot=p.Slots,Geometry=geometry,Afk=_pendingRest};_pending=null;bool spouse=_pendingLifeKind=="LifeSpouse";try{_bypass=true;if(_pendingLifeKind=="LifeSpouse")BeginSpouse();else{if(_own.Afk)StartRest(_player);else BedNative.StartSleeping(_player,_bed);_player.transform.position=_own.Spot;BeginHammockSleep();}_nextPulse=0;}catch(Exception e){End();if(spouse){PreviewMessage("Sleep with spouse: "+e.Message);return;}throw;}finally{_bypass=false;}}
void End(){EndBed(false);}
/// <summary>
/// The token to release is the pending one if present, otherwise the owned one. State is cleared
/// before the Release request is sent, and that request goes out only when a wire and session
/// exist.
/// </summary>
void EndBed(bool keepSpouse){if(!keepSpouse)ClearSpouseStay();ClearSpouse();EndHammockSleep();string token=_pending??(_own==null?null:_own.Token);var own=_own;if(own!=null&&own.Afk)StopRest(_player,own);_pending=null;_own=null;_bed=null;_player=null;_pendingLife=_ownLife=false;_pendingLifeKind=null;if(token!=null&&_wire!=null&&_session!=null)_wire.Request(new BedPacket{Kind=BedWire.Release,World=_session,Id=token});}
/// <summary>
/// _disposed makes a second call a no-op, which matters because OnDestroy always calls this.
/// </summary>
internal void Shutdown(){if(_disposed)return;
// Harmony patches are removed only when the shared _clients count reaches zero, and only by an
// instance that installed them.
ResetIndoor();ResetTimeOff(true);ResetNpcReturn();RestoreHousing();ResetGifts();ResetBirthday(true);ResetProperties();ResetLife(true);CancelGoodnight();StopPreviewHost("Preview ended.",false);End();RestoreRemoteRest(null);_disposed=true;if(Instance==this)Instance=null;if(_hooked&&--_clients==0){LifeSettingsNative.Shutdown();Hooks.UnpatchSelf();}_wire?.Dispose();_slots.Occupants.Clear();_visible.Clear();}
/// <summary>
/// OnDisable resets per-session features without disposing, so the instance can be enabled again.
/// RestoreRemoteRest runs in both cases.
/// </summary>
void OnDestroy(){Shutdown();}void OnDisable(){if(!_disposed){ResetIndoor();ResetTimeOff(true);ResetNpcReturn();RestoreHousing();ResetGifts();ResetBirthday(true);CancelPropertyDoor();CancelGoodnight();StopPreviewHost("Preview ended.",false);End();}RestoreRemoteRest(null);}
/// <summary>
/// Patches the one-bool overload as a prefix. The install throws if the game no longer exposes that
/// method.
/// </summary>
static void InstallBedVisibilityHook(){var method=typeof(Player).GetMethod("SetGraphicsActive",new[]{typeof(bool)});if(method==null)throw new MissingMethodException("Native player visibility is unavailable.");Hooks.Patch(method,new HarmonyMethod(typeof(BedRuntime),nameof(KeepSharedSleeperVisible)));}
/// <summary>
/// __0 is the prefix's reference to the bool argument. Setting it to true turns a hide request into
/// a show, and the original method still runs. Any failed guard returns early and leaves a hide as
/// a hide. The local player must be sleeping on a confirmed bed in the active scene. The target
/// must be a non-owned, sleeping remote player who is neither passed out nor dying.
/// </summary>
static void KeepSharedSleeperVisible(Player __instance,ref bool __0){if(__0)return;var runtime=Instance;var day=DayCycle.Instance;if(runtime==null||runtime._disposed||runtime._failed||runtime._settings==null||(!runtime._settings.SharedBedsEnabled&&!runtime._ownLife&&!runtime._restSleepVote)||runtime._wire==null||!runtime._wire.Ready||!GameManager.Multiplayer||!NetworkClient.isConnected||day==null||!day.MiddleOfNight||Cutscene.Active||Cutscene.InInstancedCustcene||GameManager.SceneTransitioning)return;var save=SingletonBehaviour<GameSave>.Instance;if(save==null||!ReferenceEquals(save.CurrentWorld,runtime._world)||!ReferenceEquals(GameSave.CurrentCharacter,runtime._character))return;var own=runtime._own;var local=Player.Instance;if(own==null||(own.Afk&&!runtime._restSleepVote)||local==null||local!=runtime._player||!local.Sleeping||__instance==null||__instance==local||__instance.IsOwner||!__instance.Sleeping||__instance.PassedOut||__instance.Dying||own.Bed.Scene!=ScenePortalManager.ActiveSceneIndex)return;
// Keep visible only a remote sleeper lying on this same confirmed bed.
foreach(var slot in runtime._visible){if(!slot.Bed.Equals(own.Bed)||(slot.Spot-__instance.transform.position).sqrMagnitude>=9F)continue;if(!NetworkClient.spawned.TryGetValue(slot.Player,out var identity)||identity==null)continue;var remote=identity.GetComponent<NetworkGamePlayer>();if(remote!=null&&remote.scene==own.Bed.Scene&&remote.sleeping&&remote.player==__instance){__0=true;break;}}}
internal bool IsBirthdayGuest{get{return !_disposed&&_birthdayTrip!=null&&BirthdayWorld()&&BirthdayNative.Here;}}
/// <summary>
/// Compares by reference, so a reloaded world or character with equal content still counts as a
/// different world.
/// </summary>
bool BirthdayWorld(){var save=Wish.SingletonBehaviour<Wish.GameSave>.Instance;return save!=null&&ReferenceEquals(save.CurrentWorld,_world)&&ReferenceEquals(Wish.GameSave.CurrentCharacter,_character);}
bool BirthdayCanPrompt(){return BirthdayWorld()&&WeddingCanPrompt();}
/// <summary>
/// The host reads its own settings and can edit them. A client decodes the last policy from bits 1
/// (sync), 2 (birthdays) and 4 (weddings), and Known stays false until a policy arrives. With no
/// wire, the player counts as host only when not in multiplayer.
/// </summary>
internal OnlineEventsUi GetOnlineEventsUi(){bool host=_wire==null?!Wish.GameManager.Multiplayer:_wire.IsHost;return new OnlineEventsUi(){CanEdit=host,Known=host||_eventPolicyKnown,Enabled=host?_settings.OnlineEventsSyncEnabled:(_eventPolicy&1)!=0,Birthdays=host?_settings.BirthdayEventsEnabled:(_eventPolicy&2)!=0,Weddings=host?_settings.WeddingEventsEnabled:(_eventPolicy&4)!=0};}
bool BirthdayAllowed{get{var ui=GetOnlineEventsUi();return ui.Known&&ui.Enabled&&ui.Birthdays&&!_birthdayDisabled;}}
/// <summary>
/// Packs the same bits that GetOnlineEventsUi decodes. For example, sync plus weddings gives 1|4 =
/// 5. Only a broadcast updates _eventPolicyPublished.
/// </summary>
void PublishBirthdayPolicy(int? actor=null){if(!_wire.IsHost)return;int value=(_settings.OnlineEventsSyncEnabled?1:0)|(_settings.BirthdayEventsEnabled?2:0)|(_settings.WeddingEventsEnabled?4:0);var packet=new BedPacket{Kind=BirthdayPolicy,World=_session,Slots=value};if(actor.HasValue)_wire.Send(actor.Value,packet);else{_eventPolicyPublished=value;_wire.Broadcast(packet);}}
/// <summary>
/// Returns false so the caller runs its intro directly. Returns true when the continuation is held
/// for up to 180 seconds of entry prompting.
/// </summary>
internal bool BirthdayHoldIntro(Action continuation){if(!BirthdayAllowed||!Wish.GameManager.Multiplayer||!_wire.Connected||_birthdayContinue!=null||IsBirthdayGuest||!BirthdayWorld())return false;_birthdayContinue=continuation;_birthdayEntryUntil=Time.unscaledTime+180;_birthdayIntro=true;_birthdaySeen=false;return true;}
/// <summary>
/// The continuation is cleared before it is invoked so it cannot run twice. It is dropped unrun if
/// the world changed.
/// </summary>
void ReleaseBirthdayIntro(){var release=_birthdayContinue;_birthdayContinue=null;if(release!=null&&BirthdayWorld())release();}
bool BirthdayEntryCanPrompt(){return _birthdayContinue!=null&&BirthdayWorld()&&_wire.Connected&&Application.isFocused&&!Wish.GameManager.SceneTransitioning&&!GameplayGate.GameUiOpen&&!GameplayGate.TextInput&&(_blocked==null||!_blocked())&&(Wish.DialogueController.Instance==null||!Wish.DialogueController.Instance.DialogueOnGoing);}
internal void BirthdayArrived(){if(!IsBirthdayGuest)_birthdayIntro=true;}
static void BirthdayMessage(string text){PreviewMessage("Birthday: "+text);}
/// <summary>
/// The request uses the joined party id first and otherwise the offered one. The anchor carries
/// only the active scene index.
/// </summary>
void BirthdayRequest(byte kind,bool flag=false){if(_wire!=null&&_wire.Connected&&_session!=null)_wire.Request(new BedPacket{Kind=kind,World=_session,Id=_birthdayId??(_birthdayOffer.HasValue?_birthdayOffer.Value.Id:null),Flag=flag,Source=new AutomationAnchor{Scene=Wish.ScenePortalManager.ActiveSceneIndex}});}
void ClearBirthdayPrompt(){if(_birthdayPrompt!=null)_birthdayPrompt.Dispose();_birthdayPrompt=null;}
// An open inventory, other UI or end-of-day screen dismisses the prompt; it may show again while no party
// is owned, offered or joined.
void SuspendBirthdayPrompt(){var ui=Wish.UIHandler.Instance;if(_birthdayPrompt!=null&&(Wish.UIHandler.InventoryOpen||(ui!=null&&(ui.AnotherUIOpen||ui.IsEndofDayScreenOpen)))){ClearBirthdayPrompt();if(!_birthdayOwner&&!_birthdayOffer.HasValue&&_birthdayTrip==null)_birthdaySeen=false;}}
/// <summary>
/// Tells the host to close or leave while _birthdayId is still set, then clears everything. With
/// returnGuest, a guest who is not mid-transition travels back to the recorded room. A travel
/// failure only shows a message.
/// </summary>
void ResetBirthday(bool returnGuest){if(_birthdayHost!=null)CloseBirthdayHost("The party ended.");if(_birthdayId!=null)BirthdayRequest(_birthdayOwner?BirthdayClose:BirthdayLeave);ClearBirthdayPrompt();ReleaseBirthdayIntro();_eventPolicyKnown=false;_eventPolicyPublished=-1;_birthdayOffer=_birthdayTravelPending=null;_birthdayIntro=_birthdaySeen=false;_birthdayOwner=false;_birthdayId=_birthdayRegistry=null;_birthdayMembers.Clear();_birthdaySequence=_birthdayReceived=_birthdayCinemaSequence=_birthdayCinemaReceived=0;
// Send a current guest back to the room they came from.
if(returnGuest&&_birthdayTrip!=null&&BirthdayWorld()&&!Wish.GameManager.SceneTransitioning){var trip=_birthdayTrip;try{BirthdayNative.Travel(trip.Room,trip.At,delegate(){});}catch(Exception ex){BirthdayMessage(ex.Message);}}
_birthdayTrip=null;BirthdayCinemaNative.Release();BirthdayNative.ReleaseGuest();}
/// <summary>
/// Only the owner closes the party. Guest state and _birthdayTrip are left untouched.
/// </summary>
internal void BirthdayOwnerLeaving(){if(_birthdayOwner){ClearBirthdayPrompt();ReleaseBirthdayIntro();BirthdayRequest(BirthdayClose);_birthdayOwner=false;_birthdayId=null;_birthdayMembers.Clear();BirthdayCinemaNative.Release();BirthdayNative.ReleaseGuest();}}
/// <summary>
/// Choice 0 is "Leave party". Any other choice only clears the prompt.
/// </summary>
internal void BirthdayLeavePrompt(){if(!IsBirthdayGuest||_birthdayPrompt!=null||!BirthdayCanPrompt())return;_birthdayPrompt=new GoodnightPrompt("Leave "+_birthdayTrip.Name+"'s birthday party?",new[]{"Leave party","Stay"},delegate(int choice){_birthdayPrompt=null;if(choice==0)LeaveBirthday();},null,1);}
/// <summary>
/// Marks the trip as returning now and starts travel at once.
/// </summary>
void LeaveBirthday(){if(_birthdayTrip==null)return;BirthdayCinemaNative.Release();BirthdayRequest(BirthdayLeave);ClearBirthdayPrompt();_birthdayTrip.ReturnPending=true;_birthdayTrip.Until=Time.unscaledTime;ReturnBirthdayGuest();}
/// <summary>
/// Returning blocks repeat travel. The travel callback clears state only if the same trip object is
/// still current. On failure, Until is set 3 seconds ahead so a later try can run.
/// </summary>
void ReturnBirthdayGuest(){var trip=_birthdayTrip;if(trip==null||trip.Returning||Wish.GameManager.SceneTransitioning)return;if(!BirthdayWorld()||!ReferenceEquals(trip.World,_world)||!ReferenceEquals(trip.Character,_character)){_birthdayTrip=null;BirthdayCinemaNative.Release();BirthdayNative.ReleaseGuest();return;}trip.Returning=true;try{BirthdayNative.Travel(trip.Room,trip.At,delegate(){if(!ReferenceEquals(_birthdayTrip,trip))return;_birthdayTrip=null;_birthdayId=null;_birthdayMembers.Clear();BirthdayCinemaNative.Release();BirthdayNative.ReleaseGuest();});}catch(Exception ex){trip.Returning=false;trip.Until=Time.unscaledTime+3;BirthdayMessage("Return pending: "+ex.Message);}}
/// <summary>
/// The return value says whether the visibility was decided. In a party the player owns or has
/// arrived at, members are visible. Otherwise a member of the known registry is decided as hidden,
/// and a non-member is left undecided.
/// </summary>
internal bool BirthdayVisibility(uint player,out bool visible){visible=false;if(!BirthdayNative.Here||!BirthdayWorld()||_birthdayRegistry==null)return false;if(_birthdayId==_birthdayRegistry&&(_birthdayOwner||(_birthdayTrip!=null&&_birthdayTrip.Arrived))){visible=_birthdayMembers.Contains(player);return true;}return _birthdayMembers.Contains(player);}
/// <summary>
/// One exception resets the birthday state, returns a guest, and disables birthdays for the rest of
/// this instance.
/// </summary>
void TickBirthdaySafe(){if(_birthdayDisabled)return;try{TickBirthday();}catch(Exception ex){UnityEngine.Debug.LogWarning("Birthday invitations: "+ex.Message);ResetBirthday(true);_birthdayDisabled=true;}}
}}
