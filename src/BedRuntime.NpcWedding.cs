/*
 * Runs both sides of a spectated NPC wedding and the NPC housing save. The host keeps an
 * NpcWeddingHost, takes its plan through the Waiting, Arriving and Vows phases, and sends offers,
 * stops and relayed frames to guests. Clients answer offers, travel to the ceremony room, send
 * arrival heartbeats and stream or apply stage frames, then return to the room and position they
 * left. Failures close or end the wedding rather than change the marriage. The housing members
 * load and save a base64-encoded book under HousingKey and send its entries to peers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace MelveLin {
public sealed partial class BedRuntime : MonoBehaviour {
	/// <summary>
	/// Host-side tick for the one wedding being hosted. It first checks the wedding is still valid,
	/// then prunes guests, then runs the current phase's timers.
	/// </summary>
	void TickNpcHost() { NpcWeddingHost host = _npcWeddingHost;
		if (host == null) return; NpcWeddingPlan plan = host.Plan;
		int owner=NpcActor(plan.Owner); string spouse;
		// For a first wedding, the owner's pending spouse must still match. The committed profile
		// is also accepted once Vows has begun, since the marriage can be recorded during the
		// ceremony. An existing marriage must match the committed profile.
		bool pending=plan.First?_npcWeddingPendingProfiles.TryGetValue(plan.Owner, out spouse)&&spouse==plan.Spouse||plan.Phase==NpcWeddingPhase.Vows&&_npcWeddingProfiles.TryGetValue(plan.Owner, out spouse)&&spouse==plan.Spouse:_npcWeddingProfiles.TryGetValue(plan.Owner, out spouse)&&spouse==plan.Spouse;
		// The wedding is closed if the owner's actor is gone, now belongs to a different player,
		// lacks feature bit 1<<8 (or 1<<6 when this is not a first wedding), or its profile no
		// longer names this spouse.
		if (!NpcActorLive(owner)||NpcPlayer(owner)!=plan.Members[0].Player||!plan.First&&!_wire.ActorFeatures(owner, 1<<6)||!_wire.ActorFeatures(owner, 1<<8)||!pending) {
			CloseNpcWedding("The wedding player left or their NPC wedding partner changed.", false); return; }
		if (host.Shared) {
			// If either setting is turned off mid-event, sharing ends. Every invited guest except
			// the owner is told to stop and removed from every set and from Members. The copy of
			// Invited allows removal while looping.
			if (!_settings.OnlineEventsSyncEnabled || !_settings.WeddingEventsEnabled) { host.Shared=false; foreach (string guest in new List<string>(host.Invited)) if (guest!=plan.Owner) { NpcSend(NpcActor(guest), NpcStop, plan, "The host disabled wedding spectators.", false); host.Invited.Remove(guest); host.Answered.Remove(guest); host.Accepted.Remove(guest); host.Arrived.Remove(guest); plan.Members.RemoveAll(m=>m.Owner==guest); } PublishNpcWedding(); }
		}
		// Drops any guest whose actor disappeared, changed player or lost feature bit 1<<8. The
		// loop runs over a copy because Members is edited inside it.
		foreach (WeddingMember item in new List<WeddingMember>(plan.Members)) if (item.Owner!=plan.Owner) { int actor=NpcActor(item.Owner); if (!NpcActorLive(actor)||NpcPlayer(actor)!=item.Player||!_wire.ActorFeatures(actor, 1<<8)) { plan.Members.Remove(item); host.Arrived.Remove(item.Owner); host.Accepted.Remove(item.Owner); PublishNpcWedding(); } }
		if (plan.Phase==NpcWeddingPhase.Waiting) {
			// Guests whose actor is gone count as answered, so they cannot hold the Waiting phase
			// open.
			foreach (string guest in host.Invited) if (!NpcActorLive(NpcActor(guest))) host.Answered.Add(guest);
			// The owner is in Answered from creation, so the counts match once every real guest
			// has replied. Otherwise, unanswered guests get the offer again every 2 seconds until
			// host.Until.
			if (host.Answered.Count==host.Invited.Count||Time.unscaledTime>=host.Until) SetNpcPhase(NpcWeddingPhase.Arriving);
			else if (Time.unscaledTime>=host.Next) { host.Next=Time.unscaledTime+2; foreach (string guest in host.Invited) if (!host.Answered.Contains(guest)) NpcSend(NpcActor(guest), NpcOffer, plan, null, false); }
		} else if (plan.Phase==NpcWeddingPhase.Arriving) {
			// all stays true only if every remaining member, owner included, has sent NpcArrived.
			bool all=true; foreach (WeddingMember member in plan.Members) if (!host.Arrived.Contains(member.Owner)) all=false;
			// The owner's own arrival is required. If it has not come by the deadline, the
			// ceremony is cancelled instead of started.
			if (Time.unscaledTime>=host.Until&&!host.Arrived.Contains(plan.Owner)) { CloseNpcWedding("Wedding travel did not finish. Talk to Bernard to try again.", false); return; }
			// Once the owner is here, Vows starts when everyone has arrived or the deadline has
			// passed. Latecomers are sent a stop and removed first, so they never receive vow
			// frames.
			if (host.Arrived.Contains(plan.Owner)&&(all||Time.unscaledTime>=host.Until)) { foreach (WeddingMember member in new List<WeddingMember>(plan.Members)) if (!host.Arrived.Contains(member.Owner)) { NpcSend(NpcActor(member.Owner), NpcStop, plan, "The ceremony started before you arrived.", false); plan.Members.Remove(member); } SetNpcPhase(NpcWeddingPhase.Vows); }
		} else if (Time.unscaledTime>=host.Until) CloseNpcWedding("The ceremony timed out. Your marriage is unchanged.", false);
	}
	/// <summary>
	/// Tears down the prompt, exit and stage, then marks the trip for return with a 30-second
	/// window. Returning is attempted at once and retried from TickNpcWedding while ReturnPending
	/// stays set.
	/// </summary>
	void EndNpcVisit(string reason=null) {
		ClearWeddingExit();
		ClearNpcPrompt();
		if (_npcWeddingStage != null) _npcWeddingStage.Dispose();
		_npcWeddingStage=null;
		NpcWeddingTrip trip=_npcWeddingTrip;
		if (trip==null) return; trip.ReturnPending=true; trip.Until=Time.unscaledTime+30;
		if (reason!=null) GiftNative.Notice(reason); ReturnNpcVisit(); }
	void ReturnNpcVisit() { NpcWeddingTrip trip=_npcWeddingTrip;
		// This does nothing while a return is already in flight. If the guard fails, the trip is
		// dropped without travelling.
		if (trip==null||!trip.ReturnPending||trip.Returning) return; if (!GuardNpcWedding) { _npcWeddingTrip=null; return; }
		// Waits out scene transitions. If the player is already back in the saved room, nothing
		// remains to do.
		if (Wish.GameManager.SceneTransitioning) return; if (Wish.ScenePortalManager.ActiveSceneName==trip.Room) { _npcWeddingTrip=null; return; }
		// The completion callback clears only this same trip object, so a newer trip started
		// meanwhile is left alone.
		trip.Returning=true; try { WeddingNative.Travel(trip.Room, trip.At, ()=> { if (ReferenceEquals(_npcWeddingTrip, trip)) _npcWeddingTrip=null; }); }
		catch { trip.Returning=false; if (Time.unscaledTime>trip.Until) { _npcWeddingTrip=null; GiftNative.Notice("Wedding return is unavailable. Your marriage is unchanged."); } } }
	/// <summary>
	/// Full wipe of NPC wedding state. It closes any hosted ceremony, ends any visit and clears
	/// every cached profile, offer and answer set.
	/// </summary>
	void ResetNpcWedding() { ResetWeddingGuestChoice(); _npcTravelPending=null;
		if (_npcWeddingHost!=null) CloseNpcWedding("The ceremony ended.", false);
		if (_npcWeddingTrip!=null) EndNpcVisit(); ClearNpcPrompt(); _npcWeddingOffer=_npcWeddingRegistry=null; _npcWeddingRequested=_npcWeddingReported=null;
		_npcWeddingProfiles.Clear(); _npcWeddingPendingProfiles.Clear(); _npcWeddingAccepted.Clear(); _npcWeddingDeclined.Clear(); _npcWeddingClosed.Clear(); _npcWeddingRetryAt=_npcWeddingProfileAt=0; }
	/// <summary>
	/// After a failure, ticks are skipped for 3 seconds. Any hosted ceremony is closed, and any
	/// visit is ended with a stop sent to the server.
	/// </summary>
	void TickNpcWeddingSafe() {
		if (Time.unscaledTime<_npcWeddingRetryAt) return;
		try { TickNpcWedding(); }
		catch (Exception error) {
			_npcWeddingRetryAt=Time.unscaledTime+3; Debug.LogWarning("NPC ceremony waiting safely: "+error);
			if (_npcWeddingHost!=null) CloseNpcWedding("The ceremony was interrupted. Your marriage is unchanged.", false);
			if (_npcWeddingTrip!=null) { NpcRequestPacket(NpcStop, _npcWeddingTrip.Plan.Id, null, false); EndNpcVisit("The ceremony was interrupted. Your marriage is unchanged."); } } }
	void TickNpcWedding() {
		if (!_npcWeddingDisabled&&_wire.Connected) {
			// The spouse profile is sent when none has been reported yet or when its refresh time
			// arrives. The server needs it to validate requests.
			if (_npcWeddingReported==null||Time.unscaledTime>=_npcWeddingProfileAt) SendNpcProfile();
		}
		if (_wire.IsHost) TickNpcHost();
		// A request the host never answered with a visit expires at _npcWeddingRequestUntil or on
		// disconnect. A stop is sent so the host drops any half-made plan.
		if (_npcWeddingRequested!=null&&_npcWeddingTrip==null&&(!_wire.Connected||Time.unscaledTime>_npcWeddingRequestUntil)) { NpcRequestPacket(NpcStop, _npcWeddingRequested, null, false); _npcWeddingRequested=null; GiftNative.Notice("Wedding request expired. Talk to Bernard to try again."); }
		if (_npcWeddingPrompt!=null&&_npcWeddingPrompt.Open&&Wish.UIHandler.InventoryOpen) ClearNpcPrompt();
		// A prompt that closed without a choice counts as a decline. The reply is sent with flag
		// false and the id is remembered so later offers are ignored.
		if (_npcWeddingPrompt!=null&&!_npcWeddingPrompt.Open) { ClearNpcPrompt(); if (_npcWeddingOffer!=null) { NpcRequestPacket(NpcReply, _npcWeddingOffer.Id, null, false); _npcWeddingDeclined.Add(_npcWeddingOffer.Id); _npcWeddingOffer=null; } }
		if (_npcWeddingOffer!=null) { NpcWeddingPlan offer=_npcWeddingOffer;
			// The same decline happens when the offer window runs out. A prompt is shown only when
			// no other trip, guest choice or prompt is active.
			if (Time.unscaledTime>=_npcWeddingOfferUntil) { ClearNpcPrompt(); _npcWeddingOffer=null; _npcWeddingDeclined.Add(offer.Id); NpcRequestPacket(NpcReply, offer.Id, null, false); }
			else if (_npcWeddingPrompt==null&&WeddingCanPrompt()&&!ChoosingWeddingGuests&&_weddingTrip==null&&_birthdayTrip==null&&_npcWeddingTrip==null) _npcWeddingPrompt=new GoodnightPrompt(offer.Name+" invites you to a wedding ceremony with "+offer.Spouse+". Attend as a spectator?", new[] { "Join", "Decline" }, (int choice)=> { _npcWeddingPrompt=null; _npcWeddingOffer=null; if (choice==0) _npcWeddingAccepted.Add(offer.Id); else _npcWeddingDeclined.Add(offer.Id); NpcRequestPacket(NpcReply, offer.Id, null, choice==0); }, null, 1); }
		NpcWeddingTrip trip=_npcWeddingTrip;
		if (trip==null) return;
		// The guard failing drops the trip locally without any stop or return travel.
		if (!GuardNpcWedding) { ClearWeddingExit(); if (_npcWeddingStage != null) _npcWeddingStage.Dispose(); _npcWeddingStage=null; _npcWeddingTrip=null; return; }
		if (trip.ReturnPending) { ReturnNpcVisit(); return; }
		if (!_wire.Connected||Wish.Player.Instance.Dying||Wish.Player.Instance.PassedOut||Time.unscaledTime>=trip.Until) { NpcRequestPacket(NpcStop, trip.Plan.Id, null, false); EndNpcVisit("You left the ceremony."); return; }
		// The exit button's callback sends a stop and ends the visit. The check below catches that
		// or any other end of the trip during this call.
		TickWeddingExit(trip.Plan.Id, true, trip.Plan.Owner==_wire.Owner, ()=> { NpcRequestPacket(NpcStop, trip.Plan.Id, null, false); EndNpcVisit("You left the ceremony."); });
		if (!ReferenceEquals(_npcWeddingTrip, trip)||trip.ReturnPending) return;
		// A finished stage reports its Accepted result in the stop flag. The server treats it as
		// completion only from the owner during Vows.
		if (_npcWeddingStage!=null&&_npcWeddingStage.Finished) { NpcRequestPacket(NpcStop, trip.Plan.Id, null, _npcWeddingStage.Accepted); return; }
		if (!Wish.GameManager.SceneTransitioning&&WeddingNative.Here&&NpcWeddingNative.CanStage(trip.Plan)) {
			if (_npcWeddingStage==null) _npcWeddingStage=new NpcWeddingStage(trip.Plan, _wire.Owner);
			// Throwing here reaches TickNpcWeddingSafe, which stops the wedding and sends the
			// player back.
			if (!_npcWeddingStage.Available) throw new InvalidOperationException("The native ceremony was interrupted.");
			// Only the owner drives the vows. Frames are captured at most every 0.1 seconds and
			// only if someone else is watching, each with a new increasing sequence number.
			if (trip.Plan.Phase==NpcWeddingPhase.Vows&&trip.Plan.Owner==_wire.Owner) { _npcWeddingStage.Start(); if (_npcWeddingStage.Finished) { NpcRequestPacket(NpcStop, trip.Plan.Id, null, _npcWeddingStage.Accepted); return; } if (trip.Plan.Members.Count>1&&Time.unscaledTime>=_npcWeddingFrameAt) { NpcWeddingFrame frame=_npcWeddingStage.Capture(); if (frame!=null) { _npcWeddingFrameAt=Time.unscaledTime+0.1f; NpcRequestPacket(NpcView, trip.Plan.Id, null, false, ++_npcWeddingSequence, frame.Encode()); } } }
			// NpcArrived is sent when staging first succeeds, then every second as a heartbeat.
			if (!trip.Arrived||Time.unscaledTime>=trip.Next) { trip.Arrived=true; trip.Next=Time.unscaledTime+1; NpcRequestPacket(NpcArrived, trip.Plan.Id); }
		} else if (trip.Arrived&&!Wish.GameManager.SceneTransitioning) throw new InvalidOperationException("You left the native wedding room."); }
	/// <summary>
	/// Returns false for packet kinds outside NpcProfile..NpcRegistry so other handlers can take
	/// them; every kind in range is consumed. Any exception is answered with an NpcStop whose Name
	/// carries the message.
	/// </summary>
	bool ServerNpcWedding(int actor, BedPacket packet) {
		if (packet.Kind<NpcProfile||packet.Kind>NpcRegistry) return false;
		try { if (!NpcActorLive(actor)) return true; string owner=NpcOwner(actor);
			if (!LifePair.GuidId(owner)) return true;
			// Data holds the pending spouse as ASCII, and empty means none. Both names are stored
			// only if each is empty or supported.
			if (packet.Kind==NpcProfile) { string pendingSpouse=packet.Data==null||packet.Data.Length==0?"":Encoding.ASCII.GetString(packet.Data);
				if ((packet.Name==""||NpcWeddingPlan.Supported(packet.Name))&&(pendingSpouse==""||NpcWeddingPlan.Supported(pendingSpouse))) { _npcWeddingProfiles[owner]=packet.Name; _npcWeddingPendingProfiles[owner]=pendingSpouse; }
			} else if (packet.Kind==NpcRequest) {
				// Ignores ids already closed and a repeat request for the wedding this owner is
				// already hosting.
				if (_npcWeddingClosed.Contains(packet.Id)||_npcWeddingHost!=null&&_npcWeddingHost.Plan.Id==packet.Id&&_npcWeddingHost.Plan.Owner==owner) return true;
				// Flag marks a first wedding, checked against the pending spouse. Otherwise the
				// request is for an existing marriage. The name in the request must equal the
				// stored snapshot.
				Dictionary<string, string> profiles=packet.Flag?_npcWeddingPendingProfiles:_npcWeddingProfiles; string snapshot;
				// Slots must be 0 or 1. It is 1 only when spectators are wanted.
				if (_npcWeddingDisabled||packet.Slots<0||packet.Slots>1||!LifePair.GuidId(packet.Id)||!packet.Flag&&!_wire.ActorFeatures(actor,1<<6)||!_wire.ActorFeatures(actor,1<<8)||!NpcWeddingPlan.Supported(packet.Name)||!profiles.TryGetValue(owner, out snapshot)||snapshot!=packet.Name) throw new InvalidOperationException("A valid NPC wedding or existing marriage is required for this ceremony.");
				// Actor -1 stands for the host's own local player.
				Wish.Player requester=actor==-1?Wish.Player.Instance:_wire.PlayerFor(actor).player;
				// sqrMagnitude above 64 means more than 8 units from the desk or statue point for
				// this kind of wedding.
				if (!_wire.InReportedArea(actor, packet.Flag?WeddingNative.TownScene:WeddingNative.HallScene)||requester==null||(requester.transform.position-(packet.Flag?WeddingNative.TownAt:WeddingNative.HallAt)).sqrMagnitude>64) throw new InvalidOperationException(packet.Flag?"Talk to Bernard at the dragon statue.":"Talk to Bernard at his Town Hall desk.");
				if (_npcWeddingHost!=null||_weddingHost!=null) throw new InvalidOperationException("Another wedding is already waiting or in progress.");
				// The plan starts with the owner as its only member. The display name is capped at
				// 160 characters.
				NpcWeddingPlan plan=new NpcWeddingPlan { Id=packet.Id, Owner=owner, Spouse=snapshot, First=packet.Flag, Name=BirthdayCinema.Limit(actor==-1?"You":PropertyActorName(actor), 160) }; plan.Members.Add(new WeddingMember { Owner=owner, Player=NpcPlayer(actor) });
				// The Waiting phase gets 90 seconds. The owner is preloaded as invited, accepted
				// and answered, so answer counting only waits on guests.
				NpcWeddingHost created=new NpcWeddingHost { Plan=plan, Until=Time.unscaledTime+90, Shared=packet.Slots==1&&Wish.GameManager.Multiplayer&&_settings.OnlineEventsSyncEnabled&&_settings.WeddingEventsEnabled }; created.Invited.Add(owner); created.Accepted.Add(owner); created.Answered.Add(owner);
				// Shared weddings invite feature-capable live actors until Invited reaches 32
				// entries.
				if (created.Shared) foreach (int candidate in _wire.Actors()) if (created.Invited.Count<32&&NpcActorLive(candidate)&&_wire.ActorFeatures(candidate, 1<<8)) created.Invited.Add(NpcOwner(candidate));
				// Count-1 leaves the owner out of the guest number.
				_npcWeddingHost=created; PublishNpcWedding(); WeddingInvitationNotice(actor, packet.Slots==1, created.Shared, created.Invited.Count-1, true);
			} else { NpcWeddingHost host=_npcWeddingHost;
				// Packets for any plan other than the current one are dropped.
				if (host==null||host.Plan.Id!=packet.Id) return true;
				NpcWeddingPlan plan=host.Plan;
				// A reply counts once per invited guest and only during Waiting. A yes adds the
				// guest as a member only if they still have feature bit 1<<8.
				if (packet.Kind==NpcReply&&plan.Phase==NpcWeddingPhase.Waiting&&host.Invited.Contains(owner)&&!host.Answered.Contains(owner)) { host.Answered.Add(owner); if (packet.Flag&&_wire.ActorFeatures(actor, 1<<8)) { host.Accepted.Add(owner); if (plan.For(owner)==null) plan.Members.Add(new WeddingMember { Owner=owner, Player=NpcPlayer(actor) }); } return true; }
				// Later packet kinds are accepted only from current members whose player still
				// matches.
				if (plan.For(owner)==null||plan.For(owner).Player!=NpcPlayer(actor)) return true;
				// A stop from the owner ends the whole wedding, recorded as complete only with
				// Flag during Vows. A stop from a guest removes just that guest.
				if (packet.Kind==NpcStop) { if (owner==plan.Owner) CloseNpcWedding(packet.Flag&&plan.Phase==NpcWeddingPhase.Vows?"The wedding ceremony is complete.":"The ceremony was cancelled. Your marriage is unchanged.", packet.Flag&&plan.Phase==NpcWeddingPhase.Vows); else { host.Accepted.Remove(owner); plan.Members.Remove(plan.For(owner)); NpcSend(actor, NpcStop, plan, "You left the ceremony.", false); PublishNpcWedding(); } return true; }
				// Arrivals and frames count only when the server sees the actor in the wedding
				// scene and the packet claims the same scene.
				if (!_wire.InReportedArea(actor, WeddingNative.Scene)||packet.Source.Scene!=WeddingNative.Scene) return true;
				// Frames must come from the arrived owner with a sequence above the last one. Each
				// frame is parsed once so bad data ends in the catch, then the original packet
				// goes to the other arrived members.
				if (packet.Kind==NpcArrived) host.Arrived.Add(owner);
				else if (packet.Kind==NpcView&&plan.Phase==NpcWeddingPhase.Vows&&owner==plan.Owner&&host.Arrived.Contains(owner)&&packet.Slots>host.Sequence) { NpcWeddingFrame.Read(packet.Data); host.Sequence=packet.Slots; foreach (WeddingMember member in plan.Members) if (member.Owner!=owner&&host.Arrived.Contains(member.Owner)) _wire.Send(NpcActor(member.Owner), packet); }
			}
		} catch (Exception error) { _wire.Send(actor, new BedPacket { Kind=NpcStop, World=_session, Id=packet.Id, Name=error.Message }); Debug.LogWarning("NPC ceremony request: "+error.Message); } return true; }
	/// <summary>
	/// Client side of the same packet range. It mirrors the registry, reacts to stops, frames,
	/// offers and visits, and ends any visit on error.
	/// </summary>
	bool ClientNpcWedding(BedPacket packet) {
		if (packet.Kind<NpcProfile||packet.Kind>NpcRegistry) return false;
		// Empty registry data clears the cached plan used for visibility and task text.
		try { if (packet.Kind==NpcRegistry) { _npcWeddingRegistry=packet.Data==null||packet.Data.Length==0?null:NpcWeddingPlan.Read(packet.Data); if (!string.IsNullOrEmpty(packet.Name)) GiftNative.Notice(packet.Name); return true; }
			// A stop clears every pending request, offer and travel for that id. The id is marked
			// declined so repeated offers are ignored.
			if (packet.Kind==NpcStop) { if (_npcTravelPending!=null&&_npcTravelPending.Id==packet.Id) _npcTravelPending=null; if (_npcWeddingRequested==packet.Id) _npcWeddingRequested=null; if (_npcWeddingOffer!=null&&_npcWeddingOffer.Id==packet.Id) { ClearNpcPrompt(); _npcWeddingOffer=null; } _npcWeddingDeclined.Add(packet.Id); if (_npcWeddingTrip!=null&&_npcWeddingTrip.Plan.Id==packet.Id) EndNpcVisit(packet.Name); else if (!string.IsNullOrEmpty(packet.Name)) GiftNative.Notice(packet.Name); return true; }
			// Frames are applied only by viewers on this trip who are not the owner, have a stage,
			// and receive a sequence above the last one applied.
			if (packet.Kind==NpcView) { NpcWeddingTrip frameTrip=_npcWeddingTrip; if (frameTrip==null||frameTrip.ReturnPending||frameTrip.Returning||frameTrip.Plan.Id!=packet.Id||frameTrip.Plan.Owner==_wire.Owner||packet.Slots<=_npcWeddingReceived||_npcWeddingStage==null) return true; _npcWeddingStage.Apply(NpcWeddingFrame.Read(packet.Data)); _npcWeddingReceived=packet.Slots; return true; }
			NpcWeddingPlan plan=NpcWeddingPlan.Read(packet.Data); if (plan.Id!=packet.Id) return true;
			// Offers repeat every 2 seconds from the host. An already-accepted id is re-answered
			// yes automatically, and only one offer is held at a time, open for 85 seconds.
			if (packet.Kind==NpcOffer) { if (_npcWeddingDisabled||_npcWeddingDeclined.Contains(plan.Id)||_npcWeddingTrip!=null) return true; if (_npcWeddingAccepted.Contains(plan.Id)) NpcRequestPacket(NpcReply, plan.Id, null, true); else if (_npcWeddingOffer==null) { _npcWeddingOffer=plan; _npcWeddingOfferUntil=Time.unscaledTime+85; GiftNative.Notice("Wedding invitation received. Close menus to answer Join / Decline."); } return true; }
			// Visit and Start matter only to members. A visit for the same plan while on the trip
			// replaces the plan if its phase did not go back, and extends the trip deadline to 650
			// seconds.
			if (plan.For(_wire.Owner)==null) return true;
			// The owner must have requested this id and still have the matching spouse in game. A
			// guest must have accepted it. Failing either sends a stop. Otherwise travel is queued
			// for 55 seconds.
			if (packet.Kind==NpcVisit&&_npcWeddingTrip==null) { bool host=plan.Owner==_wire.Owner; if (_npcWeddingDeclined.Contains(plan.Id)||_weddingTrip!=null||_birthdayTrip!=null||(!host&&!_npcWeddingAccepted.Contains(plan.Id))||(host&&(_npcWeddingRequested!=plan.Id||(plan.First?NpcWeddingNative.PendingSpouse():NpcWeddingNative.Spouse())!=plan.Spouse))) { NpcRequestPacket(NpcStop, plan.Id, null, false); return true; } ClearNpcPrompt(); _npcWeddingOffer=null; _npcWeddingSequence=_npcWeddingReceived=0;
				if (_npcTravelPending==null) { _npcTravelPending=plan; _npcTravelUntil=Time.unscaledTime+55; } }
			else if ((packet.Kind==NpcVisit||packet.Kind==NpcStart)&&_npcWeddingTrip!=null&&_npcWeddingTrip.Plan.Same(plan)&&!_npcWeddingTrip.ReturnPending&&!_npcWeddingTrip.Returning&&plan.Phase>=_npcWeddingTrip.Plan.Phase) { _npcWeddingTrip.Plan=plan; _npcWeddingTrip.Until=Time.unscaledTime+650; }
		} catch (Exception error) { Debug.LogWarning("NPC ceremony message: "+error); if (_npcWeddingTrip!=null) { NpcRequestPacket(NpcStop, _npcWeddingTrip.Plan.Id, null, false); EndNpcVisit("Wedding viewing was interrupted."); } } return true; }
	/// <summary>
	/// Refuses to start while any wedding trip exists. It rechecks the owner's request and spouse,
	/// because that may have changed while travel was queued.
	/// </summary>
	void BeginNpcVisit(NpcWeddingPlan plan) { if (_npcWeddingTrip!=null||_weddingTrip!=null) return;
		if (plan.Owner==_wire.Owner&&(_npcWeddingRequested!=plan.Id||(plan.First?NpcWeddingNative.PendingSpouse():NpcWeddingNative.Spouse())!=plan.Spouse)) { NpcRequestPacket(NpcStop, plan.Id, null, false); return; }
		// The current room and position are saved as the return point. The trip gets 90 seconds
		// before it times out.
		NpcWeddingTrip trip=new NpcWeddingTrip { Plan=plan, Room=Wish.ScenePortalManager.ActiveSceneName, At=Wish.Player.Instance.transform.position, World=_world, Character=_character, Until=Time.unscaledTime+90 }; _npcWeddingTrip=trip;
		// A failed departure clears the trip, tells the server to stop, and rethrows to the
		// caller.
		try { if (plan.First&&plan.Owner==_wire.Owner) NpcWeddingNative.LeaveStatue(); WeddingNative.Travel(WeddingNative.Room, NpcWeddingNative.Arrival(plan, _wire.Owner), ()=> {}); }
		catch { _npcWeddingTrip=null; NpcRequestPacket(NpcStop, plan.Id, null, false); throw; } }
	/// <summary>
	/// Returns true when it has decided visibility. Members are visible to players on this trip.
	/// Outsiders see members hidden, and non-members are left to other rules.
	/// </summary>
	bool NpcWeddingVisibility(uint player, out bool visible) { visible=false; if (!WeddingNative.Here||_npcWeddingRegistry==null) return false; bool participant=_npcWeddingRegistry.Members.Exists(m=>m.Player==player); if (GuardNpcWedding&&_npcWeddingTrip.Plan.Id==_npcWeddingRegistry.Id) { visible=participant; return true; } return participant; }
	/// <summary>
	/// The task entry is shown only to the wedding's owner, and not while returning.
	/// </summary>
	bool NpcWeddingTask(out string title, out string text) { title=text=null; NpcWeddingPlan plan=_npcWeddingTrip!=null?_npcWeddingTrip.Plan:_npcWeddingRegistry; if (plan==null||_wire==null||plan.Owner!=_wire.Owner||_npcWeddingTrip!=null&&_npcWeddingTrip.ReturnPending) return false; title="Wedding with "+plan.Spouse; text=plan.Phase==NpcWeddingPhase.Waiting?"- Wait for invited guests.":"- Celebrate your wedding ceremony."; return true; }
	void InvalidateHousing() { _housingNextVisual=_housingLookupUntil=0; }
	/// <summary>
	/// Housing runs only while this component is healthy and enabled, with the same world and
	/// character objects it loaded with.
	/// </summary>
	internal bool PropertyHousingActive { get { Wish.GameSave save=Wish.SingletonBehaviour<Wish.GameSave>.Instance; return !_disposed&&!_failed&&!_housingStopped&&isActiveAndEnabled&&_housingError==null&&_propertyError==null&&PropertyModeActive&&save!=null&&ReferenceEquals(save.CurrentWorld, _world)&&ReferenceEquals(Wish.GameSave.CurrentCharacter, _character); } }
	/// <summary>
	/// Errors during cleanup are logged. Visual control is given up whether or not the refresh
	/// worked.
	/// </summary>
	void RestoreHousing() { _housingStopped=true; try { PropertyHousingNative.RefreshSchedules(); if (_housingVisualControlled) PropertyHousingNative.RefreshRooms(); } catch (Exception error) { Debug.LogWarning("NPC housing cleanup: "+error.Message); } _housingVisualControlled=false; }
	/// <summary>
	/// Clearing the visual key and timers forces a fresh housing lookup after re-enable.
	/// </summary>
	void OnEnable() { _housingStopped=false; _housingVisualKey=null; InvalidateHousing(); }
	void LoadHousing(Wish.GameSave save) {
		// All books and timers reset before loading. Any adapter error carries over as the
		// starting error.
		_housing=new PropertyHousingBook(); _housingView=new PropertyHousingBook(); _housingLastProfile=_housingVisualKey=null; _housingNextProfile=0; InvalidateHousing(); _housingVisualControlled=false;
		_housingError=_housingAdapterError;
		// A missing or empty value decodes as Decode(null).
		try { string encoded=save.GetProgressStringWorld(HousingKey); _housing=PropertyHousingBook.Decode(string.IsNullOrEmpty(encoded)?null:Convert.FromBase64String(encoded)); }
		catch (Exception error) { _housingError="NPC housing unavailable: "+error.Message; Debug.LogWarning("NPC housing load: "+error); }
	}
	/// <summary>
	/// If storing fails, the book is rebuilt from the previously stored value before rethrowing, so
	/// memory matches the save.
	/// </summary>
	void SaveHousing() { Wish.GameSave save=Wish.SingletonBehaviour<Wish.GameSave>.Instance; string before=save.GetProgressStringWorld(HousingKey); try { save.SetProgressStringWorld(HousingKey, Convert.ToBase64String(_housing.Encode()), false); } catch { _housing=PropertyHousingBook.Decode(string.IsNullOrEmpty(before)?null:Convert.FromBase64String(before)); throw; } }
	/// <summary>
	/// Each entry travels in its own one-entry book, sent to one actor or broadcast.
	/// </summary>
	void PublishHousing(PropertyHousingEntry entry, int? actor=null) { PropertyHousingBook book=new PropertyHousingBook(); book.Entries.Add(entry); BedPacket packet=new BedPacket { Kind=HousingState, World=_session, Data=book.Encode() }; if (actor.HasValue) _wire.Send(actor.Value, packet); else _wire.Broadcast(packet); }
	/// <summary>
	/// The peer's owner plus the nonce forms the snapshot key. A peer already sent the same key in
	/// this session is skipped. Otherwise every entry is resent.
	/// </summary>
	void HousingHello(int actor, string known, byte[] nonce) { string snapshotKey=_wire.PeerOwner(actor)+":"+(nonce==null?"":Encoding.ASCII.GetString(nonce)); string previousKey; if (known==_session&&_housingSnapshots.TryGetValue(actor,out previousKey)&&previousKey==snapshotKey) return; _housingSnapshots[actor]=snapshotKey; foreach (PropertyHousingEntry entry in _housing.Entries) PublishHousing(entry, actor); }
}
// NpcWeddingPlan.Phase, 0 to 2 in the order the host runs them.
internal static class NpcWeddingPhase { internal const int Waiting = 0, Arriving = 1, Vows = 2; }
}
