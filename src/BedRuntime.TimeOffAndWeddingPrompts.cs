/*
 * Keeps the spouse time-off plans and the wedding prompts in step across the host and clients. A
 * client sends a TimeOffChoose request from ChooseTimeOff. The host checks it in ServerTimeOff,
 * updates and saves _timeOff, and publishes the plan book. Clients take that book in ClientTimeOff
 * as _timeOffView, and TickTimeOff turns its active plans into home beds through
 * SpouseTimeOffNative. The wedding half queues prompts (guest choice, leave confirmation,
 * Bernard's offers, pending travel) and opens them from per-frame ticks only when WeddingCanPrompt
 * allows. It also reads and writes the small wedding profile that each partner shares, and sends
 * plan updates from the hosted wedding. Any exception in the time-off path goes to TimeOffFailed,
 * which sets _timeOffError and tears down the native state; while that field is set, every
 * time-off path stops early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MemoryPack;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Mirror;
using MelveLin;

namespace MelveLin
{
    public sealed partial class BedRuntime : MonoBehaviour
    {
        internal void ChooseTimeOff(string name) {
            if (TimeOffLabel(name)==null || Time.unscaledTime<_timeOffRequestAt) return;
            // The half-second throttle is set before the error and readiness checks, so a rejected
            // click also blocks another attempt for 0.5 seconds.
            _timeOffRequestAt=Time.unscaledTime+.5f;
            if (_timeOffError!=null) { PropertyMessage(_timeOffError); return; }
            if (!_wire.Ready || !_timeOffReady) { PropertyMessage("Spouse plans are waiting for compatible players."); return; }
            PropertyHousingEntry entry=_housingView.For(_wire.Owner);
            if (entry==null || TimeOffHome(_wire.Owner,name,entry.Home,false)==null) {
                PropertyMessage("Choose your spouse's Tier 3 home in Properties first (privacy enabled)."); return;
            }
            SpouseTimeOffPlan old=_timeOffView.For(_wire.Owner);
            // Flag is false only when the current plan already has this spouse and home with Next
            // set, so picking the same choice again switches back to normal work. For example,
            // plan {Spouse=name, Home=entry.Home, Next=true} sends Flag=false.
            bool enabled=old==null || old.Spouse!=name || old.Home!=entry.Home || !old.Next;
            // Slots carries the plan revision this client last saw; the host rejects the request
            // if its own revision differs, which stops a choice made on a stale view.
            _wire.Request(new BedPacket{Kind=TimeOffChoose,World=_session,Name=name,Id=entry.Home,Slots=old==null?0:old.Revision,Flag=enabled});
        }
        /// <summary>
        /// Returns false for packet kinds that are not time-off kinds, so other handlers can take
        /// them. A client-sent TimeOffState is consumed and ignored. A failed check throws an
        /// InvalidOperationException whose message goes back to the actor, followed by a fresh
        /// publish so that client's view resyncs.
        /// </summary>
        private bool ServerTimeOff(int actor,BedPacket packet){
            if (packet.Kind!=TimeOffChoose && packet.Kind!=TimeOffState && packet.Kind!=TimeOffSync) return false;
            if (packet.Kind==TimeOffState) return true;
            // A sync request is answered only for actors that report the SpouseTimeOff feature
            // bit, and the answer goes to that actor alone.
            if (packet.Kind==TimeOffSync) { if(_wire.ActorFeatures(actor,GameplayFeatures.SpouseTimeOff)) PublishTimeOff(actor); return true; }
            try {
                if (!NpcSettingsActive) throw new InvalidOperationException("NPC Settings are disabled or waiting for compatible players.");
                if (_timeOffError!=null || !_wire.AllFeatures(GameplayFeatures.SpouseTimeOff)) throw new InvalidOperationException("Spouse plans are waiting for compatible players.");
                Wish.DayCycle day=Wish.SingletonBehaviour<Wish.DayCycle>.Instance;
                // Plans can only change after 6:00 and outside day transitions, which matches the
                // "after waking up" message.
                if (day==null || day.TransitioningDays || day.MiddleOfNight || day.Time.Hour<6) throw new InvalidOperationException("Choose the spouse plan after waking up.");
                // The day is advanced before the revision and conflict checks, so they compare
                // against the current day's plans; save and publish happen only when Advance
                // reports a change.
                if (_timeOff.Advance(TimeOffDay)) { SaveTimeOff(); PublishTimeOff(); }
                string owner=_wire.PeerOwner(actor);
                if (!LifePair.GuidId(owner) || TimeOffHome(owner,packet.Name,packet.Id,true)==null) throw new InvalidOperationException("Choose your spouse's assigned Tier 3 home in Properties.");
                // Optimistic concurrency check: a client that saw revision 3 while the host holds
                // 4 is told to retry. A missing plan counts as revision 0.
                SpouseTimeOffPlan old=_timeOff.For(owner); if((old==null?0:old.Revision)!=packet.Slots) throw new InvalidOperationException("Spouse plan changed. Please try again.");
                // One NPC may have an active or upcoming plan with only one household. Another
                // owner's plan only blocks this one while its home still resolves through
                // TimeOffHome.
                foreach(SpouseTimeOffPlan other in _timeOff.Plans) if(other.Owner!=owner && other.Spouse==packet.Name && (other.Active || other.Next) && TimeOffHome(other.Owner,other.Spouse,other.Home,true)!=null) throw new InvalidOperationException("This NPC already has a time-off plan with another household.");
                if(old==null) old=new SpouseTimeOffPlan{Owner=owner};
                // When the spouse or home differs from the stored plan, Active is cleared at the
                // assignment below, so the old placement stops instead of carrying over to the new
                // spouse or home.
                bool moved=old.Spouse!=packet.Name || old.Home!=packet.Id; float x,y; int facing,layer;
                // The native anchor position is fetched only when time off is being turned on;
                // turning it off keeps the stored coordinates.
                if(packet.Flag) {
                    if(!SpouseTimeOffNative.TryAnchor(packet.Name,out x,out y,out facing,out layer)) throw new InvalidOperationException("Currently unsupported: this spouse's home routine.");
                    old.X=x; old.Y=y; old.Facing=facing; old.Layer=layer;
                }
                old.Spouse=packet.Name; old.Home=packet.Id; if(moved) old.Active=false;
                // Saving comes before publishing, so clients never see a revision the host has not
                // written.
                _timeOff.Choose(old,TimeOffDay,packet.Flag); SaveTimeOff(); PublishTimeOff();
                PropertyTell(actor,packet.Flag?"Time off starts tomorrow and continues until changed.":"Normal work resumes tomorrow and continues until changed.");
            } catch(Exception e) { PropertyTell(actor,e.Message); PublishTimeOff(actor); }
            return true;
        }
        /// <summary>
        /// Consumes TimeOffChoose on clients without acting on it. A decoded book with a lower
        /// revision than the current view is dropped, while an equal revision replaces it.
        /// Resetting _timeOffNext lets TickTimeOff apply the new view on its next call instead of
        /// waiting out the half-second delay.
        /// </summary>
        private bool ClientTimeOff(BedPacket packet){
            if (packet.Kind!=TimeOffState && packet.Kind!=TimeOffChoose) return false; if(packet.Kind==TimeOffChoose) return true;
            try { SpouseTimeOffBook book=SpouseTimeOffBook.Decode(packet.Data); if(book.Revision<_timeOffView.Revision) return true; _timeOffView=book; _timeOffReady=packet.Flag; _timeOffNext=0f; }
            catch(Exception e){TimeOffFailed(e);} return true;
        }
        /// <summary>
        /// Sets _timeOffError, disposes the native state and logs the cause. From then on
        /// ChooseTimeOff, ServerTimeOff and TickTimeOff all stop early on that error.
        /// </summary>
        private void TimeOffFailed(Exception e){_timeOffError="Currently unsupported: spouse time off."; if(TimeOffNative!=null)TimeOffNative.Dispose(true);TimeOffNative=null;Debug.LogWarning("Spouse time off paused: "+e);}
        /// <summary>
        /// Runs at most every 0.5 seconds. The host advances the day after waking hours and
        /// republishes when its readiness changes. A client that is not yet ready asks for a sync
        /// every 2 seconds. Each tick where a requirement fails, or no plan is active with a
        /// resolvable home, disposes the native state.
        /// </summary>
        private void TickTimeOff(){
            if(!NpcSettingsActive)return; if(Time.unscaledTime<_timeOffNext)return;
            _timeOffNext=Time.unscaledTime+.5f;
            try{
                Wish.DayCycle day=Wish.SingletonBehaviour<Wish.DayCycle>.Instance;
                if(_wire.IsHost && _timeOffError==null && day!=null && !day.TransitioningDays && !day.MiddleOfNight && day.Time.Hour>=6 && _timeOff.Advance(TimeOffDay)) { SaveTimeOff(); PublishTimeOff(); }
                bool ready=_timeOffError==null&&_wire.AllFeatures(GameplayFeatures.SpouseTimeOff);
                if (_wire.IsHost&&ready!=_timeOffLastReady){_timeOffLastReady=ready;PublishTimeOff();}
                if (!_wire.IsHost&&_wire.Ready&&!_timeOffReady&&Time.unscaledTime>=_timeOffSyncAt){_timeOffSyncAt=Time.unscaledTime+2f;_wire.Request(new BedPacket{Kind=TimeOffSync,World=_session});}
                // The host uses the readiness it just computed, while clients rely on the
                // readiness flag last sent by the host.
                if(!(_timeOffError==null && _wire.Ready && PropertyHousingActive && (_wire.IsHost?ready:_timeOffReady))) { if(TimeOffNative!=null)TimeOffNative.Dispose(true);TimeOffNative=null; return; }
                if(_timeOffView.Plans.Count==0)return;
                Dictionary<string,string> beds=new Dictionary<string,string>();
                // Builds owner → bed name for each active plan whose home resolves; for example, a
                // home with Number 2 maps to "Tier3House2". A later plan with the same owner
                // overwrites an earlier one.
                foreach(SpouseTimeOffPlan plan in _timeOffView.Plans) if(plan.Active) { PropertyRecord home=TimeOffHome(plan.Owner,plan.Spouse,plan.Home,false); if(home!=null) beds[plan.Owner]="Tier3House"+home.Number; }
                if(beds.Count==0){ if(TimeOffNative!=null)TimeOffNative.Dispose(true);TimeOffNative=null; return; }
                // The native object is created lazily and kept between ticks, and Apply is called
                // with the whole view each time.
                if(TimeOffNative==null)TimeOffNative=new SpouseTimeOffNative(); TimeOffNative.Apply(_timeOffView,beds);
            }catch(Exception e){TimeOffFailed(e);}
        }
        /// <summary>
        /// The fields are cleared before Dispose, so if Dispose leads back into this method, the
        /// second call finds nothing left to dispose.
        /// </summary>
        private void ClearWeddingExit() {
            WeddingExitPrompt prompt=_weddingExit;
            _weddingExit=null;
            _weddingExitId=null;
            if(prompt!=null)prompt.Dispose();
        }
        /// <summary>
        /// While a confirmation exists for the same wedding id and kind, it is only ticked. A
        /// confirmation for a different id or kind is discarded, and the method then falls through,
        /// so Escape in that same frame can open a new one. The callback checks again that the
        /// prompt still matches and that the trip is not returning before it calls leave.
        /// </summary>
        private void TickWeddingExit(string id,bool npc,bool couple,Action leave) {
            if(_weddingExit!=null) {
                if(_weddingExitId!=id || _weddingExitNpc!=npc) {
                    ClearWeddingExit();
                } else {
                    _weddingExit.Tick();
                    // The null check is needed because Tick may have run the callback, which
                    // already cleared the prompt.
                    if(_weddingExit!=null && !_weddingExit.Open)ClearWeddingExit();
                    return;
                }
            }
            if(!Input.GetKeyDown(KeyCode.Escape))return;
            _weddingExitId=id;
            _weddingExitNpc=npc;
            try {
                _weddingExit=new WeddingExitPrompt(couple?"Cancel the wedding ceremony?":"Leave the wedding?",delegate(bool yes){
                    // Whether this prompt is still current must be read before ClearWeddingExit
                    // nulls the id and kind fields.
                    bool active=_weddingExitId==id && _weddingExitNpc==npc;
                    ClearWeddingExit();
                    if(!yes || !active)return;
                    if(npc) {
                        if(_npcWeddingTrip!=null && _npcWeddingTrip.Plan.Id==id && !_npcWeddingTrip.ReturnPending && GuardNpcWedding)leave();
                    } else if(_weddingTrip!=null && _weddingTrip.Plan.Id==id && !_weddingTrip.ReturnPending && WeddingWorld(_weddingTrip)) {
                        leave();
                    }
                });
            } catch(Exception e) {
                // If the prompt cannot be built, the state is cleared and the player is told the
                // ceremony goes on, so a failed dialog never ends the wedding.
                ClearWeddingExit(); Debug.LogWarning("Wedding confirmation waiting safely: "+e);
                GiftNative.Notice("The confirmation could not open. The ceremony is continuing.",0);
            }
        }
        private bool ChoosingWeddingGuests { get { return _weddingGuestAction!=null; } }
        /// <summary>
        /// True only when the local owning player is connected, focused, free to act (not paused,
        /// asleep, riding, petting and so on), with no cutscene, scene change, game UI or text
        /// input active, and the optional _blocked check does not object.
        /// </summary>
        private bool WeddingCanPrompt() {
            Wish.Player player=Wish.Player.Instance;
            return PreviewWorld() && _wire!=null && _wire.Connected && Application.isFocused && player!=null && player.IsOwner && !player.IsMainMenuPlayer && _own==null && _pending==null && !player.pause && !player.Sleeping && !player.Dying && !player.PassedOut && !player.Petting && !player.InMineCart && !player.Mounted && !Wish.Cutscene.Active && !Wish.Cutscene.WithinMultipartCutscene && !Wish.GameManager.SceneTransitioning && Wish.PlayerInput.AllowInput && !GameplayGate.GameUiOpen && !GameplayGate.TextInput && (_blocked==null||!_blocked());
        }
        /// <summary>
        /// Only stores the callback, its validity check and a 120-second deadline;
        /// TickWeddingInvites opens the actual prompt later, once WeddingCanPrompt allows it.
        /// </summary>
        private void ChooseWeddingGuests(Action<bool> action,Func<bool> valid) {
            ResetWeddingGuestChoice();
            _weddingGuestAction=action;
            _weddingGuestValid=valid;
            _weddingGuestUntil=Time.unscaledTime+120f;
        }
        private void ResetWeddingGuestChoice() {
            if(_weddingGuestPrompt!=null)_weddingGuestPrompt.Dispose();
            _weddingGuestPrompt=null;
            _weddingGuestAction=null;
            _weddingGuestValid=null;
        }
        /// <summary>
        /// The guest choice is dropped on timeout, when its validity check fails, or when its
        /// prompt closed without a choice being made. In single player no prompt appears and the
        /// callback gets false at once. Pending travel to a player or NPC wedding starts once
        /// prompting is possible, or sends a stop request and a notice when its deadline passes.
        /// </summary>
        private void TickWeddingInvites() {
            SuspendWeddingPrompts();
            if(_weddingGuestAction!=null) {
                // A prompt that is still set but no longer Open was closed without a selection,
                // because a selection resets the state before this check could see it.
                if(Time.unscaledTime>=_weddingGuestUntil || _weddingGuestValid==null || !_weddingGuestValid() || (_weddingGuestPrompt!=null && !_weddingGuestPrompt.Open)) {
                    ResetWeddingGuestChoice();
                } else if(_weddingGuestPrompt==null && WeddingCanPrompt()) {
                    if(!Wish.GameManager.Multiplayer) {
                        Action<bool> solo=_weddingGuestAction;
                        ResetWeddingGuestChoice();
                        solo(false);
                    } else {
                        OnlineEventsUi guests=GetOnlineEventsUi();
                        bool offered=guests.Known&&guests.Enabled&&guests.Weddings;
                        string guestMessage="Invite guests to your wedding?"+(offered?"\nOther players will receive Join / Decline invitations before the ceremony starts.":"\nGuest invitations are disabled by the host. Enable Online Events Sync > Weddings to invite players. Choose No for a private ceremony.");
                        // The bool array pairs with the choices, passing offered for Yes and true
                        // for No, so No stays available even when guest invitations are turned
                        // off.
                        _weddingGuestPrompt=new GoodnightPrompt(guestMessage,new[]{"Yes","No"},delegate(int choice){
                            Action<bool> chosen=_weddingGuestAction;
                            Func<bool> valid=_weddingGuestValid;
                            ResetWeddingGuestChoice();
                            // The callback re-runs the validity check, because the player may have
                            // left the hall or square while the prompt was open. Choice 0 means
                            // guests and choice 1 means a private ceremony; any other value does
                            // nothing.
                            if(chosen!=null && valid!=null && valid())if(choice==0||choice==1)chosen(choice==0);
                        },new[]{offered,true},-1,null);
                    }
                }
            }
            if(_weddingTravelPending!=null) {
                WeddingPlan plan=_weddingTravelPending;
                if(Time.unscaledTime>=_weddingTravelUntil){
                    _weddingTravelPending=null;
                    WeddingClientRequest(WeddingStop,plan,0,false);
                    GiftNative.Notice("Wedding entry expired. Close menus and ask Bernard to try again.",0);
                } else if(WeddingCanPrompt()) {
                    _weddingTravelPending=null;
                    BeginWeddingVisit(plan);
                }
            }
            if(_npcTravelPending!=null) {
                NpcWeddingPlan plan=_npcTravelPending;
                if(Time.unscaledTime>=_npcTravelUntil) {
                    _npcTravelPending=null;
                    NpcRequestPacket(NpcStop,plan.Id,null,false,0,null);
                    GiftNative.Notice("Wedding entry expired. Close menus and ask Bernard to try again.",0);
                } else if(WeddingCanPrompt()) {
                    _npcTravelPending=null;
                    BeginNpcVisit(plan);
                }
            }
        }
        /// <summary>
        /// Does nothing unless the inventory, another UI or the end-of-day screen is open. The
        /// guest prompt is disposed but its callback is kept, so TickWeddingInvites shows it again
        /// later.
        /// </summary>
        private void SuspendWeddingPrompts() {
            Wish.UIHandler ui=Wish.UIHandler.Instance;
            if(!Wish.UIHandler.InventoryOpen && (ui==null || (!ui.AnotherUIOpen && !ui.IsEndofDayScreenOpen)))return;
            if(_weddingGuestPrompt!=null){_weddingGuestPrompt.Dispose();_weddingGuestPrompt=null;}
            if(_weddingOffer!=null)ClearWeddingPrompt();
            if(_npcWeddingOffer!=null)ClearNpcPrompt();
        }
        /// <summary>
        /// For example, with requested and shared true and count 3 the message ends "3 guests.";
        /// with count 1 it ends "1 guest.". The matching host (_npcWeddingHost or _weddingHost)
        /// must be non-null, because its plan is encoded into the packet.
        /// </summary>
        private void WeddingInvitationNotice(int actor,bool requested,bool shared,int count,bool npc=false) {
            string message=!requested?"Wedding: starting a private ceremony.":!shared?"Wedding: the host has disabled guest invitations. Starting privately.":count==0?"Wedding: no compatible guests are connected. Starting privately.":"Wedding: invitations sent to "+count+" guest"+(count==1?".":"s.")+" Waiting for Join / Decline responses.";
            _wire.Send(actor,new BedPacket{Kind=npc?NpcRegistry:WeddingMembers,World=_session,Data=npc?_npcWeddingHost.Plan.Encode():_weddingHost.Plan.Encode(),Name=message});
        }
        internal bool InPlayerWedding { get { return _weddingTrip!=null && !_weddingTrip.Returning && !_weddingTrip.ReturnPending && WeddingWorld(_weddingTrip); } }
        internal bool LiteralWeddingDialogue { get { return _weddingStage!=null && _weddingStage.LiteralDialogue; } }
        /// <summary>
        /// Unlike InPlayerWedding, this stays true during the return phases as long as the trip's
        /// world is still loaded.
        /// </summary>
        internal bool GuardPlayerWedding { get { return GuardNpcWedding || (_weddingTrip!=null && WeddingWorld(_weddingTrip)); } }
        /// <summary>
        /// Reference equality ties a trip to the exact world and character objects it started in,
        /// so loading another save or character ends the match.
        /// </summary>
        private bool WeddingWorld(WeddingTrip trip) {
            Wish.GameSave save=Wish.SingletonBehaviour<Wish.GameSave>.Instance;
            return trip!=null && save!=null && object.ReferenceEquals(save.CurrentWorld,trip.World) && object.ReferenceEquals(Wish.GameSave.CurrentCharacter,trip.Character);
        }
        private void ClearWeddingPrompt() { if(_weddingPrompt!=null)_weddingPrompt.Dispose(); _weddingPrompt=null; }
        /// <summary>
        /// Order matters: CloseWeddingHost tells invitees to stop before the trip, prompts and
        /// caches are cleared, and the stage and Bernard objects are disposed last.
        /// </summary>
        private void ResetWedding() {
            ResetWeddingGuestChoice();
            _weddingTravelPending=null;
            WeddingQuestNative.Clear();
            if(_weddingHost!=null) CloseWeddingHost("The wedding was interrupted. You can try again with Bernard.");
            if(_weddingTrip!=null) EndWeddingVisit(null);
            ClearWeddingPrompt(); _weddingOffer=_weddingRegistry=null; _weddingReward=null;
            _weddingProfiles.Clear(); _weddingAcks.Clear(); _weddingDeclined.Clear(); _weddingAccepted.Clear();
            _weddingRetryAt=0f;
            if(_weddingStage!=null) _weddingStage.Dispose(); _weddingStage=null;
            if(_weddingBernard!=null) _weddingBernard.Dispose(); _weddingBernard=null;
        }
        /// <summary>
        /// Extra, when present, is an 8-byte Int64 day, optionally followed by a BinaryWriter
        /// string. 9 bytes fits an empty string (one length byte), and 41 bytes fits a 32-byte
        /// string with a one-byte prefix. Leftover bytes or failed checks drop the packet without
        /// touching the stored profile. A non-empty Name requires a non-empty completed id and the
        /// reverse.
        /// </summary>
        private void ReadWeddingProfile(string owner,Engagement record,BedPacket packet) {
            long day=record.Day; string completed=string.IsNullOrEmpty(packet.Name)?"":record.Id;
            if (packet.Extra!=null) {
                if (packet.Extra.Length!=8 && packet.Extra.Length!=9 && packet.Extra.Length!=41) return;
                using (MemoryStream stream=new MemoryStream(packet.Extra))
                using (BinaryReader reader=new BinaryReader(stream)) {
                    day=reader.ReadInt64();
                    if (packet.Extra.Length>8) completed=reader.ReadString();
                    if (stream.Position!=stream.Length) return;
                }
            }
            if (!WeddingPlan.DayValid(day) || (!string.IsNullOrEmpty(packet.Name) && !LifePair.GuidId(packet.Name)) || (!string.IsNullOrEmpty(packet.Name)!=(completed!="")) || (completed!="" && !LifePair.GuidId(completed))) return;
            _weddingProfiles[owner]=new WeddingProfile{Id=packet.Name??"",Completed=completed,Day=day};
        }
        /// <summary>
        /// Writes the accepted day and then the completed engagement id, in the order
        /// ReadWeddingProfile reads them back.
        /// </summary>
        private byte[] WeddingProfileBytes() {
            using (MemoryStream stream=new MemoryStream()) using (BinaryWriter writer=new BinaryWriter(stream)) {
                writer.Write(_marriage.AcceptedDay); writer.Write(_marriage.CompletedEngagementId);
                return stream.ToArray();
            }
        }
        /// <summary>
        /// Once both partners' profiles are known, uses the later acceptance day; for example, wife
        /// 10 and husband 12 gives 12. Otherwise it uses the record's own day.
        /// </summary>
        private long WeddingAcceptedDay(Engagement record) {
            WeddingProfile wife,husband;
            if (!_weddingProfiles.TryGetValue(record.Pair.Wife,out wife) || !_weddingProfiles.TryGetValue(record.Pair.Husband,out husband)) return record.Day;
            return Math.Max(wife.Day,husband.Day);
        }
        /// <summary>
        /// Fills in the wedding id only on a committed grant for this same record that has none
        /// yet, and only when both partners report the same non-empty wedding id and the same
        /// completed id. The result is saved at once.
        /// </summary>
        private void RestoreWeddingMarriage(Engagement record) {
            MarriageGrant grant=_marriageBook.For(record.Pair.Id);
            WeddingProfile wife,husband;
            if (grant==null || !grant.Committed || !grant.Record.Same(record) || grant.WeddingId!="" || !_weddingProfiles.TryGetValue(record.Pair.Wife,out wife) || !_weddingProfiles.TryGetValue(record.Pair.Husband,out husband) || wife.Id=="" || wife.Id!=husband.Id || wife.Completed!=husband.Completed) return;
            grant.WeddingId=wife.Id; grant.CompletedEngagementId=wife.Completed; SaveMarriageBook();
        }
        /// <summary>
        /// Sends a reward to each partner whose acknowledgement key (record id followed by owner)
        /// is not yet recorded. Repeated calls resend until both have acknowledged.
        /// </summary>
        private void SendWeddingRewards(MarriageGrant grant) {
            if (!grant.CeremonyComplete) return;
            foreach (string owner in new[]{grant.Record.Pair.Wife,grant.Record.Pair.Husband})
                if(!_weddingAcks.Contains(grant.Record.Id+owner)) MarriageSend(WeddingReward,grant.Record,owner,grant.WeddingId);
        }
        /// <summary>
        /// GameDay must be later than the acceptance day, so a first ceremony cannot start on the
        /// day the engagement was accepted.
        /// </summary>
        internal bool WeddingAvailable { get { return !_weddingDisabled && !_marriageError && _wire!=null && _wire.Connected && _settings.PlayerInteractionEnabled && _settings.PlayerMarriageEnabled && _marriage.Engaged!=null && !_marriage.CeremonyComplete && _marriage.Intent==null && _marriage.Pending==null && _marriage.Consent==null && GameDay>_marriage.AcceptedDay; } }
        /// <summary>
        /// Same gates as WeddingAvailable, except the first ceremony must already be complete and
        /// there is no day check.
        /// </summary>
        internal bool WeddingRepeatAvailable { get { return !_weddingDisabled && !_marriageError && _wire!=null && _wire.Connected && _settings.PlayerInteractionEnabled && _settings.PlayerMarriageEnabled && _marriage.Engaged!=null && _marriage.CeremonyComplete && _marriage.Intent==null && _marriage.Pending==null && _marriage.Consent==null; } }
        /// <summary>
        /// Offered near the hall for a repeat ceremony. With a native conversation there are three
        /// choices, where index 1 opens that conversation and index 2 is the default; otherwise
        /// "Not now" at index 1 is the default. The request sets Flag=true and Slots=1 when guests
        /// are wanted.
        /// </summary>
        internal void RequestWeddingCeremony(Action nativeConversation=null) {
            if (!WeddingRepeatAvailable || !WeddingNative.NearHall(Wish.Player.Instance) || !WeddingCanPrompt() || ChoosingWeddingGuests || _weddingTrip!=null || _weddingOffer!=null || _weddingPrompt!=null) return;
            Engagement record=_marriage.Engaged;
            string[] choices=nativeConversation==null?new[]{"Request Wedding Ceremony","Not now"}:new[]{"Request Wedding Ceremony","Talk to Bernard","Leave"};
            _weddingPrompt=new GoodnightPrompt("Bernard: Would you and "+record.Pair.NameFor(record.Pair.Other(_wire.Owner))+" like a wedding ceremony now?",choices,delegate(int choice){_weddingPrompt=null;if(choice==0 && WeddingRepeatAvailable)ChooseWeddingGuests(delegate(bool guests){_wire.Request(new BedPacket{Kind=WeddingRequest,World=_session,Id=record.Id,Data=record.Encode(),Flag=true,Slots=guests?1:0});},()=>WeddingRepeatAvailable && _marriage.Engaged.Same(record) && WeddingNative.NearHall(Wish.Player.Instance));else if(choice==1&&nativeConversation!=null)nativeConversation();},null,nativeConversation==null?1:2,null);
        }
        /// <summary>
        /// The first ceremony starts from the town square. Its request leaves Flag false, and the
        /// validity check keeps requiring the same engagement and being near town until the guest
        /// choice is made.
        /// </summary>
        internal void MeetWeddingBernard() {
            if (!WeddingAvailable || ChoosingWeddingGuests || _weddingTrip!=null ||
                _weddingOffer!=null || _weddingPrompt!=null || !WeddingCanPrompt() ||
                !WeddingNative.NearTown(Wish.Player.Instance)) return;
            Engagement record=_marriage.Engaged;
            _weddingPrompt = new GoodnightPrompt("Bernard: Are you and "+record.Pair.NameFor(record.Pair.Other(_wire.Owner))+" ready for your wedding?\nYour partner must be here in the town square too.",new[]{"Start our wedding","Not yet"},delegate(int choice){
                _weddingPrompt=null;
                if(choice==0 && WeddingAvailable) ChooseWeddingGuests(delegate(bool guests){_wire.Request(new BedPacket{Kind=WeddingRequest,World=_session,Id=record.Id,Data=record.Encode(),Slots=guests?1:0});},()=>WeddingAvailable && _marriage.Engaged.Same(record) && WeddingNative.NearTown(Wish.Player.Instance));
            },null,1,null);
        }
        /// <summary>
        /// An actor of int.MinValue is treated as no recipient, and nothing is sent.
        /// </summary>
        private void WeddingSend(int actor,byte kind,WeddingPlan plan,string message=null) {
            if(actor!=int.MinValue)_wire.Send(actor,new BedPacket{Kind=kind,World=_session,Id=plan.Id,Data=plan.Encode(),Name=message});
        }
        /// <summary>
        /// Each member gets the plan directly, then the member list is broadcast to everyone.
        /// </summary>
        private void WeddingPublish(byte kind) {
            WeddingHost host=_weddingHost;
            if(host==null)return;
            foreach(WeddingMember member in host.Plan.Members)WeddingSend(GiftActor(member.Owner),kind,host.Plan);
            PublishWeddingMembers();
        }
        /// <summary>
        /// Data is null when no wedding is hosted, and that packet goes to one actor or to all.
        /// </summary>
        private void PublishWeddingMembers(int? actor=null) {
            BedPacket packet=new BedPacket{Kind=WeddingMembers,World=_session,Data=_weddingHost==null?null:_weddingHost.Plan.Encode()};
            if(actor.HasValue)_wire.Send(actor.Value,packet); else _wire.Broadcast(packet);
        }
        /// <summary>
        /// _weddingHost is cleared first, so the broadcast that follows carries no plan. Stop goes
        /// to invitees who have not answered, who accepted, or whose role is not Guest, so guests
        /// who declined get no stop message.
        /// </summary>
        private void CloseWeddingHost(string message) {
            WeddingHost host=_weddingHost;
            if(host==null)return;
            _weddingHost=null;
            foreach(string owner in host.Invited)if(!host.Answered.Contains(owner)||host.Accepted.Contains(owner)||host.Plan.Role(owner)!=WeddingRole.Guest)WeddingSend(GiftActor(owner),WeddingStop,host.Plan,message);
            PublishWeddingMembers();
        }
        /// <summary>
        /// Requires a hosted wedding. The start time is set half a second ahead in network time and
        /// readiness is reset. Phase 1 gets a 60-second deadline and a WeddingVisit publish; other
        /// phases get 300 seconds and a WeddingView publish.
        /// </summary>
        private void SetWeddingPhase(int phase) {
            WeddingHost host=_weddingHost;
            host.Plan.Phase=phase; host.Plan.At=NetworkTime.time+.5; host.Ready.Clear();
            host.Until=Time.unscaledTime+(phase==1?60f:300f); WeddingPublish(phase==1?WeddingVisit:WeddingView);
        }
    }

    // Capability bits of BedWire; 2048 is set while spouse time off installed (BedRuntime.Lifecycle.cs).
    internal static class GameplayFeatures { internal const int SpouseTimeOff = 2048; }
}
