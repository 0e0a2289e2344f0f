/*
 * Coordinates shared spouse NPC walks home across multiplayer peers, plus the NPC settings policy
 * and the NPC wedding prompts and packets. The host keeps authoritative ReturnSession records
 * keyed by token: it picks one ready peer as driver, checks that peer's movement frames, simulates
 * the walk itself when no one drives, and sends each change as a revisioned ReturnState snapshot.
 * Clients keep ReturnView records and apply only snapshots newer than the last revision they hold.
 * They report readiness, send frames when they are the named driver, and send talk heartbeats.
 * TickNpcReturn runs both roles each frame, and ResetNpcReturn clears all of it when the session
 * or settings change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Mirror;
using Wish;

namespace MelveLin
{
    public sealed partial class BedRuntime : MonoBehaviour
    {
        /// <summary>
        /// Returns false when the feature is off or the game is single player, and throws while the
        /// wire is not ready. Otherwise it creates a local view marked pending for 5 seconds; if no
        /// host snapshot arrives by then, the tick drops the view. A duplicate token makes Add
        /// throw.
        /// </summary>
        bool ShareNpcReturn(SpouseGoodnightNative npc, Decoration bed, string token)
        {
            if (!NpcSettingsActive || !GameManager.Multiplayer) return false;
            if (!_wire.Ready) throw new InvalidOperationException("Shared NPC returns are waiting for compatible players.");
            NpcReturnState state=new NpcReturnState{Id=token,Owner=_wire.Owner,Name=npc.Name,Scene=ScenePortalManager.ActiveSceneIndex,SceneName=ScenePortalManager.ActiveSceneName,Bed=BedNative.Anchor(bed),Driver=_wire.Owner,Sent=NetworkTime.time};
            npc.CaptureShared(state);
            var view=new ReturnView{State=state,Day=TimeOffDay,PendingUntil=NetworkTime.time+5d};
            view.Native=new NpcReturnNative(state,npc,talk=>RequestReturnTalk(state.Id,talk),false);
            _returnViews.Add(state.Id,view);
            _wire.Request(new BedPacket{Kind=ReturnStart,World=_session,Id=state.Id,Data=state.Encode()});
            return true;
        }
        /// <summary>
        /// With change set, Revision goes up (checked, so an overflow throws), which makes clients
        /// accept the snapshot. Resending with change false reaches a newly joined peer but is
        /// ignored by peers that already hold that revision. Broadcast stamps the 10 Hz throttle
        /// used by the talk and walk paths.
        /// </summary>
        void PublishReturn(ReturnSession session,int? actor=null,bool change=true)
        {
            if(change){session.State.Revision=checked(session.State.Revision+1);session.State.Sent=NetworkTime.time;}
            session.Broadcast=NetworkTime.time;
            var p=new BedPacket{Kind=ReturnState,World=_session,Id=session.State.Id,Data=session.State.Encode()};
            if(actor!=null) _wire.Send(actor.Value,p); else _wire.Broadcast(p);
        }
        /// <summary>
        /// Replays every session to one peer. The key holds the peer owner, the nonce and the area,
        /// so a repeat hello with the same nonce, known session and key sends nothing. The
        /// ReturnSync path passes no nonce, so it always replays.
        /// </summary>
        void ReturnHello(int actor,string known=null,byte[] nonce=null,int area=-1)
        {
            if(!_wire.ActorFeatures(actor,NpcReturnFeature)) return;
            string key=_wire.PeerOwner(actor)+":"+(nonce==null?"":Convert.ToBase64String(nonce))+":"+area;string previous;
            if(nonce!=null&&known==_session&&_returnSnapshots.TryGetValue(actor,out previous)&&previous==key) return;
            _returnSnapshots[actor]=key;foreach(ReturnSession session in _returns.Values)PublishReturn(session,actor,false);
        }
        /// <summary>
        /// A peer counts only with the feature, in the session's scene, and with a ready report
        /// less than 2 seconds old. Clients report every 0.5 seconds, so about three missed reports
        /// are tolerated.
        /// </summary>
        bool ReturnEligible(int actor,ReturnSession s,double now)
        {
            double ready;return _wire.ActorFeatures(actor,NpcReturnFeature)&&_wire.InReportedArea(actor,s.State.Scene)&&s.Ready.TryGetValue(actor,out ready)&&now-ready<2d;
        }
        /// <summary>
        /// Keeps a driver heard within the last 1.5 seconds. Otherwise it picks the lowest eligible
        /// actor number, with int.MinValue meaning none, in which case the host simulates. For
        /// example, if actors 3 and 5 are eligible and the driver has been silent for 2 seconds,
        /// actor 3 is chosen. A change bumps Epoch and zeroes Sequence, so frames from the old
        /// driver fail the epoch check.
        /// </summary>
        void SelectReturnDriver(ReturnSession s)
        {
            if(s.State.Finished)return;
            double now=NetworkTime.time;
            if(s.Actor!=int.MinValue&&now-s.Heard<1.5)return;
            int best=int.MinValue;foreach(int actor in _wire.Actors())if(ReturnEligible(actor,s,now))if(best==int.MinValue||actor<best)best=actor;
            if(best==s.Actor)return;
            s.Actor=best;s.State.Driver=best==int.MinValue?"":_wire.PeerOwner(best);s.State.Epoch=checked(s.State.Epoch+1);s.State.Sequence=0;
            s.Heard=s.Clock=now;s.Debt=0;PublishReturn(s);
        }
        /// <summary>
        /// Returns false only for kinds outside the return range, so other handlers can take them.
        /// Every packet in range is consumed, even when it is ignored.
        /// </summary>
        bool ServerNpcReturn(int actor,BedPacket p)
        {
            if(p.Kind<ReturnStart||p.Kind>ReturnTalk)return false;
            if(!NpcSettingsActive)return true;
            if(!_wire.ActorFeatures(actor,NpcReturnFeature))return true;
            try{
                if(p.Kind==ReturnSync){ReturnHello(actor);return true;}
                if(p.Kind==ReturnState)return true;
                ReturnSession session;
                if(p.Kind==ReturnStart)
                {
                    // A repeated start for an existing token resends that session's state to the
                    // sender instead of failing.
                    if(_returns.TryGetValue(p.Id,out session)){PublishReturn(session,actor,false);return true;}
                    // All peers must have the feature, and at most 8 sessions may exist. The
                    // permit for this token must belong to this actor and owner, be for today, and
                    // be for a bed in the actor's reported scene.
                    ReturnPermit permit;if(!_wire.AllFeatures(NpcReturnFeature)||_returns.Count>=8||!_returnPermits.TryGetValue(p.Id,out permit)||permit.Actor!=actor||permit.Owner!=_wire.PeerOwner(actor)||TimeOffDay!=permit.Day||!_wire.InReportedArea(actor,permit.Bed.Scene))throw new InvalidOperationException("Currently unsupported shared spouse return. Sleep together again after all players finish connecting.");
                    // The decoded state must match the permit, and its position must be within 10
                    // units of the permit spot (squared distance 100).
                    NpcReturnState state=NpcReturnState.Decode(p.Data);if(state.Id!=p.Id||state.Owner!=permit.Owner||state.Name!=permit.Name||!state.Bed.Equals(permit.Bed)||state.Scene!=permit.Bed.Scene||(state.At-(Vector2)permit.Spot).sqrMagnitude>100f||state.Finished)throw new InvalidOperationException("Invalid shared spouse return start.");
                    // Only one unfinished return may exist per NPC name.
                    foreach(ReturnSession old in _returns.Values)if(!old.State.Finished&&old.State.Name==state.Name)throw new InvalidOperationException("This NPC already has a shared return in progress.");
                    state.Driver=permit.Owner;state.Talker="";
                    // Revision starts at 0, and the publish below raises it to 1 for the first
                    // snapshot.
                    state.Epoch=1;state.Sequence=0;state.Revision=0;
                    session=new ReturnSession{State=state,Actor=actor,Day=TimeOffDay,Heard=NetworkTime.time,Clock=NetworkTime.time};
                    session.Ready[actor]=NetworkTime.time;
                    // Removing the permit makes a second start with the same token fail the permit
                    // lookup.
                    _returns.Add(state.Id,session);_returnPermits.Remove(p.Id);
                    PublishReturn(session);
                    return true;
                }
                if(!_returns.TryGetValue(p.Id,out session)||session.State.Finished)return true;
                if(p.Kind==ReturnReady){
                    // A ready flag counts only while the peer is in the session's scene; anything
                    // else withdraws readiness.
                    if(p.Flag&&_wire.InReportedArea(actor,session.State.Scene)){session.Ready[actor]=NetworkTime.time;}else session.Ready.Remove(actor);
                    // Only an empty driver slot is filled here; a silent driver is replaced by the
                    // tick.
                    if(session.Actor==int.MinValue)SelectReturnDriver(session);
                    return true;
                }
                if(p.Kind==ReturnTalk)
                {
                    // Only the current talker can release the talk lock.
                    if(!p.Flag){if(session.TalkActor==actor){session.TalkActor=int.MinValue;session.State.Talker="";session.TalkUntil=0;PublishReturn(session);}return true;}
                    // Actor -1 stands for the host's own player, matching NpcActor and NpcOwner.
                    NetworkGamePlayer sender=actor==-1?null:_wire.PlayerFor(actor);Player senderBody=actor==-1?Player.Instance:sender==null?null:sender.player;
                    // A talker must be eligible, within 4 units of the NPC (squared distance 16),
                    // and not blocked by another talker. The 3 second lock is renewed by the
                    // client's 0.5 second heartbeat.
                    if(!ReturnEligible(actor,session,NetworkTime.time)||senderBody==null||((Vector2)senderBody.transform.position-session.State.At).sqrMagnitude>16f||(session.TalkActor!=int.MinValue&&session.TalkActor!=actor))return true;
                    bool changed=session.TalkActor!=actor;session.TalkActor=actor;session.State.Talker=_wire.PeerOwner(actor);session.State.Look=senderBody.transform.position;session.TalkUntil=NetworkTime.time+3;
                    // Renewals from the same talker are limited to one broadcast per 0.1 seconds.
                    if(changed||NetworkTime.time-session.Broadcast>=0.1)PublishReturn(session);
                    return true;
                }
                // Because && binds tighter than ||, this drops any other kind and any frame that
                // does not come from the current driver.
                if(p.Kind!=ReturnFrame&&p.Kind!=ReturnYield||session.Actor!=actor)return true;
                NpcReturnState incoming=NpcReturnState.Decode(p.Data);
                // Frames from an older epoch, and frames whose sequence does not increase, are
                // stale or reordered.
                if(incoming.Id!=session.State.Id||incoming.Epoch!=session.State.Epoch||incoming.Sequence<=session.State.Sequence)return true;
                double stale=Math.Max(0,NetworkTime.time-session.Heard);
                // The allowed jump grows with silence: 0.5 seconds since the last frame allows
                // max(2, 15) = 15 units. A driver can never cancel, and it can report Arrived only
                // within 0.3 units of Home (0.09 squared).
                if((incoming.At-session.State.At).magnitude>Math.Max(2,stale*30)||incoming.Phase==NpcReturnPhase.Cancelled||(incoming.Phase==NpcReturnPhase.Arrived&&(incoming.At-session.State.Home).sqrMagnitude>0.09f))return true;
                session.State.MovementFrom(incoming);session.Heard=session.Clock=NetworkTime.time;
                // While someone is talking, velocity is zeroed so the NPC stands still.
                if(session.State.Talker!="")session.State.Velocity=Vector2.zero;
                // A yielding driver loses its ready entry, so the selection below cannot pick it
                // again at once.
                if(p.Kind==ReturnYield){session.Ready.Remove(actor);session.Actor=int.MinValue;session.State.Driver="";session.State.Epoch++;session.State.Sequence=0;}
                PublishReturn(session);if(p.Kind==ReturnYield)SelectReturnDriver(session);
            }catch(Exception e){Debug.LogWarning("Shared NPC return: "+e.Message);if(p.Kind==ReturnStart){_wire.Send(actor,new BedPacket{Kind=ReturnState,World=_session,Id=p.Id,Flag=true});PropertyTell(actor,e.Message);}}
            return true;
        }
        /// <summary>
        /// Clients act only on ReturnState, and return false for kinds outside the range, as the
        /// host does.
        /// </summary>
        bool ClientNpcReturn(BedPacket p)
        {
            if(p.Kind<ReturnStart||p.Kind>ReturnTalk)return false;
            if(!NpcSettingsActive)return true;
            if(p.Kind!=ReturnState)return true;
            try{
                ReturnView view;
                // Flag marks a start rejected by the host: the view and its presentation are
                // discarded.
                if(p.Flag){if(_returnViews.TryGetValue(p.Id,out view)){if(view.Native!=null)view.Native.Dispose();_returnViews.Remove(p.Id);}return true;}
                // Unknown tokens get a view, so peers also see returns started by other players.
                NpcReturnState state=NpcReturnState.Decode(p.Data);if(!_returnViews.TryGetValue(state.Id,out view)){view=new ReturnView{Day=TimeOffDay};_returnViews.Add(state.Id,view);}
                if(view.State!=null&&state.Revision<=view.State.Revision)return true;
                // Clearing PendingUntil confirms a locally started return.
                view.State=state;view.PendingUntil=0;
                // A new epoch resets local driving counters, so this client can drive with a fresh
                // sequence.
                if(view.Epoch!=state.Epoch){view.Epoch=state.Epoch;view.Sequence=0;view.Yielded=false;view.Pulse=0;}
                if(state.Finished)
                {
                    if(view.Native!=null)
                    {
                        // A cancelled return is torn down at once. An arrival is applied and kept
                        // 0.2 seconds so the tick can finish it before disposal.
                        if(state.Phase==NpcReturnPhase.Cancelled){view.Native.Dispose();view.Native=null;}
                        else{view.Native.Accept(state,_wire.Owner);view.FinishAt=NetworkTime.time+.2;}
                    }
                    return true;
                }
                // The presentation is created lazily, once the NPC is available and any failure
                // backoff has passed.
                if(view.Native==null&&NetworkTime.time>=view.RetryAt&&SpouseGoodnightNative.Ready(state.Name))view.Native=new NpcReturnNative(state,null,talk=>RequestReturnTalk(state.Id,talk),false);
                if(view.Native!=null)view.Native.Accept(state,_wire.Owner);
            }catch(Exception e){Debug.LogWarning("Shared NPC snapshot ignored: "+e.Message);}
            return true;
        }
        void RequestReturnTalk(string id,bool begin){_wire.Request(new BedPacket{Kind=ReturnTalk,World=_session,Id=id,Flag=begin});}
        /// <summary>
        /// On any tick exception the host cancels and broadcasts every session, iterating over a
        /// copy, and then all return state is reset on this peer.
        /// </summary>
        void TickNpcReturnSafe()
        {
            try{TickNpcReturn();}
            catch(Exception e)
            {
                if(_wire.IsHost)foreach(ReturnSession s in new System.Collections.Generic.List<ReturnSession>(_returns.Values)){try{s.State.Phase=NpcReturnPhase.Cancelled;PublishReturn(s);}catch{}}
                ResetNpcReturn();Debug.LogWarning("Shared NPC return stopped safely: "+e);PropertyMessage("Currently unsupported shared return. Normal NPC behavior restored.");
            }
        }
        void TickNpcReturn()
        {
            if(!NpcSettingsActive)return;
            // A new session drops all state from the previous one.
            if(_returnWorld!=_session){ResetNpcReturn();_returnWorld=_session;}
            if(!_wire.Connected||(_returns.Count==0&&_returnViews.Count==0))return;
            double now=NetworkTime.time;DayCycle day=DayCycle.Instance;
            if(_wire.IsHost && _returns.Count>0)foreach(ReturnSession s in new System.Collections.Generic.List<ReturnSession>(_returns.Values))
            {
                // Finished sessions stay until the day changes, so a late peer can still receive
                // the final state through a hello.
                if(s.State.Finished){if(s.Day!=TimeOffDay)_returns.Remove(s.State.Id);continue;}
                // Sessions are cancelled during a day transition, in the middle of the night, or
                // once the day differs from the session's start day.
                if(day==null||day.TransitioningDays||day.MiddleOfNight||s.Day!=TimeOffDay){s.State.Phase=NpcReturnPhase.Cancelled;PublishReturn(s);continue;}
                // The talk lock ends when its 3 seconds pass or the talker stops being eligible.
                if(s.TalkActor!=int.MinValue&&(now>=s.TalkUntil||!ReturnEligible(s.TalkActor,s,now))){s.TalkActor=int.MinValue;s.State.Talker="";PublishReturn(s);}
                // A driver silent for 1.5 seconds is dropped and its epoch ends, so its late
                // frames are rejected.
                if(s.Actor!=int.MinValue&&now-s.Heard>=1.5){s.Ready.Remove(s.Actor);s.Actor=int.MinValue;s.State.Driver="";s.State.Epoch++;s.State.Sequence=0;PublishReturn(s);}
                SelectReturnDriver(s);
                if(s.Actor==int.MinValue)
                {
                    // With no driver the host walks the NPC itself; Advance consumes elapsed time
                    // plus the carried debt and returns what it could not use. Walking snapshots
                    // go out at most every 0.1 seconds.
                    double elapsed=Math.Max(0,now-s.Clock);s.Clock=now;s.Debt=s.State.Advance(elapsed+s.Debt);
                    if(s.State.Finished||(now-s.Broadcast>=0.1&&s.State.Phase==NpcReturnPhase.Walking))PublishReturn(s);
                }
            }
            // Iterates over a copy because entries are removed inside the loop.
            foreach(var kv in new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string,ReturnView>>(_returnViews))
            {
                ReturnView view=kv.Value;NpcReturnState state=view.State;if(state==null)continue;
                // Finished views keep ticking until FinishAt, and are removed once the day ends or
                // changes.
                if(state.Finished){if(view.Native!=null){view.Native.Tick(now,_wire.Owner);if(now>=view.FinishAt){view.Native.Dispose();view.Native=null;}}if(day==null||day.TransitioningDays||day.MiddleOfNight||view.Day!=TimeOffDay)_returnViews.Remove(kv.Key);continue;}
                try{
                 // A start with no host answer within 5 seconds is abandoned.
                 if(view.PendingUntil>0){if(now>view.PendingUntil){if(view.Native!=null)view.Native.Dispose();_returnViews.Remove(kv.Key);PropertyMessage("Currently unsupported shared return connection.");}continue;}
                if(view.Native==null&&NetworkTime.time>=view.RetryAt&&SpouseGoodnightNative.Ready(state.Name)){
                        string id=state.Id;view.Native=new NpcReturnNative(state,null,talk=>RequestReturnTalk(id,talk),false);view.Native.Accept(state,_wire.Owner);
                }
                bool ready=view.Native!=null&&NpcReturnNative.Ready(state);
                // Readiness is sent on change and every 0.5 seconds, which keeps the host's 2
                // second eligibility window open.
                if(ready!=view.Ready||now>=view.Presence){view.Ready=ready;view.Presence=now+.5;_wire.Request(new BedPacket{Kind=ReturnReady,World=_session,Id=state.Id,Flag=ready});}
                if(view.Native==null)continue;
                // The driver sends a frame every 0.1 seconds while moving and every 0.5 seconds
                // while waiting. When it is no longer ready it sends a single yield and stops
                // driving.
                if(state.Driver==_wire.Owner&&!view.Yielded&&(!ready||now>=view.Pulse)){
                    NpcReturnState estimate=view.Native.Capture(state);estimate.Sequence=++view.Sequence;view.Pulse=now+(estimate.Phase==NpcReturnPhase.Waiting?.5:.1);
                    _wire.Request(new BedPacket{Kind=ready?ReturnFrame:ReturnYield,World=_session,Id=state.Id,Data=estimate.Encode()});
                    if(!ready){view.Yielded=true;view.Native.StopDriving();}
                }
                view.Native.Tick(now,_wire.Owner);
                bool talking=view.Native.Talking;
                // The talker sends its state every 0.5 seconds and on each change, which renews or
                // releases the host's 3 second lock.
                if(state.Talker==_wire.Owner&&(talking!=view.WasTalking||now>=view.TalkPulse)){view.TalkPulse=now+.5;view.WasTalking=talking;RequestReturnTalk(state.Id,talking);}
                }catch(Exception e){if(view.Native!=null)view.Native.Dispose();view.Native=null;view.Ready=false;view.Yielded=true;view.Failures++;view.RetryAt=view.Failures>=3?double.MaxValue:now+5;_wire.Request(new BedPacket{Kind=ReturnReady,World=_session,Id=state.Id,Flag=false});Debug.LogWarning("Shared NPC presentation paused: "+e);}
            }
        }
        void ResetNpcReturn()
        {
            foreach(ReturnView view in _returnViews.Values)if(view.Native!=null)view.Native.Dispose();_returnViews.Clear();_returns.Clear();_returnPermits.Clear();_returnSnapshots.Clear();_returnWorld=_session;
        }

        /// <summary>
        /// The host uses its own setting. A client is active only after receiving the host's
        /// policy, and only if that policy is enabled.
        /// </summary>
        internal bool NpcSettingsActive => !_disposed && !_failed && _wire != null && (_wire.IsHost ? _settings.NpcSettingsEnabled : _npcPolicyKnown && _npcPolicyEnabled);
        internal NpcSettingsUi GetNpcSettingsUi() { bool canEdit=_wire==null?!GameManager.Multiplayer:_wire.IsHost; return new NpcSettingsUi{CanEdit=canEdit,Known=canEdit||_npcPolicyKnown,Enabled=canEdit?_settings.NpcSettingsEnabled:_npcPolicyEnabled}; }
        /// <summary>
        /// Uses two bytes: a format byte of 1, then 1 or 0 for enabled. ReadNpcPolicy treats any
        /// other layout as unknown and disabled.
        /// </summary>
        byte[] NpcPolicyBytes(){return new byte[]{1,(byte)(_settings.NpcSettingsEnabled?1:0)};}
        void ReadNpcPolicy(byte[] data){_npcPolicyKnown=data!=null&&data.Length==2&&data[0]==1&&data[1]<=1;_npcPolicyEnabled=_npcPolicyKnown&&data[1]==1;}
        void ResetNpcPolicy(){_npcPolicyKnown=_npcPolicyEnabled=_npcWasActive=false;}
        /// <summary>
        /// Acts only on edges of NpcSettingsActive; switching off tears down indoor, return and
        /// time-off state.
        /// </summary>
        void TickNpcSettings()
        {
            bool active=NpcSettingsActive;if(active==_npcWasActive)return;_npcWasActive=active;_timeOffNext=0;_indoorRequest=0;
            if(!active){ResetIndoor();ResetNpcReturn();if(TimeOffNative!=null)TimeOffNative.Dispose(true);TimeOffNative=null;}
            if(_wire.IsHost)_nextState=0;
        }
        internal bool GuardNpcWedding
        {
            get
            {
                GameSave save=GameSave.Instance;NpcWeddingTrip trip=_npcWeddingTrip;
                // Holds only while the stored trip refers to the current world and character
                // objects, compared by reference.
                return trip!=null&&save!=null&&ReferenceEquals(save.CurrentWorld,trip.World)&&ReferenceEquals(GameSave.CurrentCharacter,trip.Character);
            }
        }
        internal bool NpcWeddingAvailable => !_disposed && !_failed && !_npcWeddingDisabled&&PreviewWorld()&&_wire!=null&&_wire.Connected&&_settings.PlayerInteractionEnabled&&_settings.PlayerMarriageEnabled&&NpcWeddingNative.Spouse()!="";
        internal bool CeremonyAvailable=>WeddingRepeatAvailable||NpcWeddingAvailable;
        internal bool RequestFirstNpcWedding()
        {
            if(!GameManager.Multiplayer||_npcWeddingDisabled||_wire==null||!_wire.Connected||!PreviewWorld()||!WeddingNative.NearTown(Player.Instance))return false;
            string spouse=NpcWeddingNative.PendingSpouse();if(spouse=="")return false;
            // A busy state returns true, so the request is treated as handled without opening a
            // prompt; unmet preconditions return false.
            if(!WeddingCanPrompt()||ChoosingWeddingGuests||_npcWeddingPrompt!=null||_npcWeddingTrip!=null||_npcWeddingRequested!=null||_weddingTrip!=null)return true;
            _npcWeddingPrompt=new GoodnightPrompt("Bernard: Are you ready for your wedding with "+spouse+"?",new[]{"Start our wedding","Not yet"},choice=>{
                _npcWeddingPrompt=null;
                // The guest picker runs only while the predicate holds. Each request gets a fresh
                // GUID id that expires after 120 seconds, and the guests choice travels as 1 or 0
                // in the Slots field.
                if(choice==0)ChooseWeddingGuests(guests=>{SendNpcProfile();_npcWeddingRequested=Guid.NewGuid().ToString("N");_npcWeddingRequestUntil=Time.unscaledTime+120;NpcRequestPacket(NpcRequest,_npcWeddingRequested,spouse,true,guests?1:0);},()=>NpcWeddingNative.PendingSpouse()==spouse&&WeddingNative.NearTown(Player.Instance));
            },null,1);return true;
        }
        internal void MeetCeremonyBernard(Action conversation=null)
        {
            // Picks between repeat and NPC ceremonies: with only one available it goes straight
            // there, and with both it asks which partner.
            if(!WeddingCanPrompt()||ChoosingWeddingGuests||!WeddingNative.NearHall(Player.Instance)||_npcWeddingPrompt!=null||_npcWeddingTrip!=null||_weddingTrip!=null)return;
            if(!WeddingRepeatAvailable)
            {
                if(NpcWeddingAvailable)RequestNpcCeremony(conversation);return;
            }
            if(!NpcWeddingAvailable)
            {
                RequestWeddingCeremony(conversation);return;
            }
            string spouse=NpcWeddingNative.Spouse();
            string other=_marriage.Engaged.Pair.NameFor(_marriage.Engaged.Pair.Other(_wire.Owner));
            _npcWeddingPrompt=new GoodnightPrompt("Bernard: Who will join you for the ceremony?",conversation==null?new[]{"With "+other,"With "+spouse,"Leave"}:new[]{"With "+other,"With "+spouse,"Talk to Bernard","Leave"},choice=>{
                _npcWeddingPrompt=null;
                if(choice==0)RequestWeddingCeremony();
                else if(choice==1)RequestNpcCeremony();
                else if(choice==2&&conversation!=null)conversation();
            },null,conversation==null?2:3);
        }
        internal void RequestNpcCeremony(Action conversation=null)
        {
            if(!NpcWeddingAvailable||!WeddingCanPrompt()||ChoosingWeddingGuests||!WeddingNative.NearHall(Player.Instance)||_npcWeddingPrompt!=null||_npcWeddingRequested!=null||_npcWeddingOffer!=null||_npcWeddingTrip!=null||_weddingTrip!=null||_weddingOffer!=null||_birthdayTrip!=null)return;
            string spouse=NpcWeddingNative.Spouse();
            // The last argument equals the index of the final Leave or Not now option.
            _npcWeddingPrompt=new GoodnightPrompt("Bernard: Would you like a wedding ceremony with "+spouse+" now?",conversation==null?new[]{"Request Wedding Ceremony","Not now"}:new[]{"Request Wedding Ceremony","Talk to Bernard","Leave"},choice=>{
                _npcWeddingPrompt=null;
                // The spouse is checked again so a choice made after a change of spouse is
                // ignored.
                if(choice==0&&NpcWeddingAvailable&&NpcWeddingNative.Spouse()==spouse)
                {
                    ChooseWeddingGuests(guests=>{SendNpcProfile();_npcWeddingRequested=Guid.NewGuid().ToString("N");_npcWeddingRequestUntil=Time.unscaledTime+120;NpcRequestPacket(NpcRequest,_npcWeddingRequested,spouse,false,guests?1:0);},()=>NpcWeddingAvailable&&NpcWeddingNative.Spouse()==spouse&&WeddingNative.NearHall(Player.Instance));
                }
                else if(choice==1&&conversation!=null)conversation();
            },null,conversation==null?1:2);
        }
        void ClearNpcPrompt(){if(_npcWeddingPrompt!=null)_npcWeddingPrompt.Dispose();_npcWeddingPrompt=null;}
        void NpcRequestPacket(byte kind,string id,string name=null,bool flag=false,int sequence=0,byte[] data=null)
        {
            _wire.Request(new BedPacket{Kind=kind,World=_session,Id=id,Name=name,Flag=flag,Slots=sequence,Data=data,
                Source=new AutomationAnchor{Scene=ScenePortalManager.ActiveSceneIndex}});
        }
        void SendNpcProfile()
        {
            string spouse=NpcWeddingNative.Spouse();string offered=NpcWeddingNative.PendingSpouse();
            // Records the reported session, owner, spouse and offered combination with a time 2
            // seconds ahead. The offered name is sent as ASCII, so non-ASCII characters become
            // question marks.
            _npcWeddingReported=(_session??"")+"|"+_wire.Owner+"|"+spouse+"|"+offered;_npcWeddingProfileAt=Time.unscaledTime+2;
            NpcRequestPacket(NpcProfile,null,spouse,false,0,System.Text.Encoding.ASCII.GetBytes(offered));
        }
        /// <summary>
        /// Only in single player does the local owner map to -1; everything else goes through
        /// GiftActor.
        /// </summary>
        int NpcActor(string owner){return GameManager.Multiplayer||owner!=_wire.Owner?GiftActor(owner):-1;}
        /// <summary>
        /// Actor -1 is live only in single player with a local player present.
        /// </summary>
        bool NpcActorLive(int actor){return actor!=-1?_wire.PlayerFor(actor)!=null:!GameManager.Multiplayer&&Player.Instance!=null;}
        uint NpcPlayer(int actor){NetworkGamePlayer player=_wire.PlayerFor(actor);return player==null?0:player.netId;}
        string NpcOwner(int actor){return actor==-1?_wire.Owner:_wire.PeerOwner(actor);}
        void NpcSend(int actor,byte kind,NpcWeddingPlan plan,string text=null,bool flag=false)
        {
            // int.MinValue means no peer, and nothing is sent.
            if(actor!=int.MinValue)_wire.Send(actor,new BedPacket{Kind=kind,World=_session,Id=plan.Id,Data=plan.Encode(),Name=text,Flag=flag});
        }
        void PublishNpcWedding(int? actor=null)
        {
            // A null Data payload tells peers that no NPC wedding is hosted.
            var p=new BedPacket{Kind=NpcRegistry,World=_session,Data=_npcWeddingHost==null?null:_npcWeddingHost.Plan.Encode()};
            if(actor!=null)_wire.Send(actor.Value,p);else _wire.Broadcast(p);
        }
        void CloseNpcWedding(string reason,bool completed=false)
        {
            NpcWeddingHost host=_npcWeddingHost;if(host==null)return;_npcWeddingHost=null;_npcWeddingClosed.Add(host.Plan.Id);
            // Invitees who have not answered or who accepted get the stop notice; those who
            // declined do not.
            foreach(string owner in host.Invited)if(!host.Answered.Contains(owner)||host.Accepted.Contains(owner))NpcSend(NpcActor(owner),NpcStop,host.Plan,reason,completed);
            PublishNpcWedding();
        }
        void SetNpcPhase(int phase)
        {
            // Arriving gets a 60 second deadline and other phases 600 seconds, and members receive
            // NpcVisit or NpcStart to match the phase.
            NpcWeddingHost host=_npcWeddingHost;host.Plan.Phase=phase;host.Until=Time.unscaledTime+(phase==NpcWeddingPhase.Arriving?60:600);
            foreach(WeddingMember member in host.Plan.Members)NpcSend(NpcActor(member.Owner),phase==NpcWeddingPhase.Arriving?NpcVisit:NpcStart,host.Plan);
            PublishNpcWedding();
        }
    }

}
