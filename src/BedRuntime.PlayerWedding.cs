/*
 * Runs player-to-player weddings on both the host and the clients. On the host, ServerWedding
 * turns client packets into a WeddingHost record whose plan moves through phase 0 (invitations),
 * phase 1 (travel), the ceremony steps, a timed phase 6 and a final phase 7. TickWeddingHost
 * enforces timeouts and dropouts and rebroadcasts the plan. On each client, ClientWedding stores
 * offers, travel requests, plan updates and rewards. TickWedding then turns them into prompts, the
 * Bernard menu, the staged scene and the one-time marriage reward, and TickWeddingSafe wraps it so
 * a failure cancels the wedding instead of the update loop.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using I2.Loc;
using Mirror;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Wish;

namespace MelveLin
{
    public sealed partial class BedRuntime : MonoBehaviour
    {
        /// <summary>
        /// Host-only state machine, called from TickWedding when this peer is host. Each call may
        /// end the wedding through CloseWeddingHost and return early. Otherwise it advances or
        /// times out the current phase and then rebroadcasts the plan every two seconds.
        /// </summary>
        private void TickWeddingHost()
        {
            var host = _weddingHost; if (host == null) return;
            var plan = host.Plan;
            // Turning off either online sync or wedding events after invitations went out
            // withdraws spectators. Only guests are removed; the two partners stay.
            if (host.Shared && (!_settings.OnlineEventsSyncEnabled || !_settings.WeddingEventsEnabled))
            {
                host.Shared = false;
                foreach (var owner in new List<string>(host.Invited))
                    if (plan.Role(owner) == WeddingRole.Guest)
                    {
                        // Guests who declined already got nothing and are not messaged again.
                        // Pending or accepted guests are told the wedding stopped for them.
                        if (!host.Answered.Contains(owner) || host.Accepted.Contains(owner)) WeddingSend(GiftActor(owner), WeddingStop, plan, "The host disabled wedding spectators.");
                        host.Invited.Remove(owner); host.Answered.Remove(owner); host.Accepted.Remove(owner); host.Arrived.Remove(owner);
                        var guest = plan.For(owner); if (guest != null) plan.Members.Remove(guest);
                    }
                // Members already saw the plan after phase 0, so they need the shrunken member
                // list.
                if (plan.Phase > 0) WeddingPublish(WeddingView);
            }
            // Iterates a copy because members are removed inside the loop.
            foreach (var member in new List<WeddingMember>(plan.Members))
            {
                var actor = GiftActor(member.Owner);
                // An owner counts as gone when they have no actor, lack feature flag 128, or, if
                // they are a partner, lack flag 64. Guests only need 128.
                bool gone = actor == int.MinValue || !_wire.ActorFeatures(actor, 128) ||
                    (plan.Role(member.Owner) != WeddingRole.Guest && !_wire.ActorFeatures(actor, 64));
                if (!gone) continue;
                // Losing either partner ends the whole wedding; losing a guest only drops that
                // guest.
                if (plan.Role(member.Owner) != WeddingRole.Guest)
                    { CloseWeddingHost("Your partner disconnected or disabled Marriage. Talk to Bernard to try again."); return; }
                plan.Members.Remove(member);
            }
            if (plan.Phase == 0)
            {
                // Invitees who went offline are marked answered so they cannot hold up the
                // Answered.Count == Invited.Count test below.
                foreach (var owner in host.Invited)
                    if (!host.Answered.Contains(owner) && GiftActor(owner) == int.MinValue) host.Answered.Add(owner);
                bool ready = host.Accepted.Contains(plan.Engagement.Pair.Wife) && host.Accepted.Contains(plan.Engagement.Pair.Husband);
                // At the 90-second deadline set in ServerWedding, the wedding closes unless both
                // partners have accepted. With both accepted it moves on early once every invitee
                // answered, or at the deadline with whoever answered.
                if (Time.unscaledTime >= host.Until && !ready)
                { CloseWeddingHost("Wedding invitation expired. Talk to Bernard to try again."); return; }
                if (ready && (host.Answered.Count == host.Invited.Count || Time.unscaledTime >= host.Until)) { SetWeddingPhase(1); return; }
                // Offers are re-sent every two seconds to unanswered invitees; clients ignore
                // repeats for plans they already declined.
                if (Time.unscaledTime >= host.Next)
                {
                    host.Next = Time.unscaledTime + 2f;
                    foreach (var owner in host.Invited) if (!host.Answered.Contains(owner)) WeddingSend(GiftActor(owner), WeddingOffer, plan, null);
                }
            }
            else if (plan.Phase == 1)
            {
                // Travel succeeds only when both partners report arriving in the wedding scene
                // before host.Until.
                bool travel = host.Arrived.Contains(plan.Engagement.Pair.Wife) && host.Arrived.Contains(plan.Engagement.Pair.Husband);
                if (Time.unscaledTime >= host.Until && !travel)
                    { CloseWeddingHost("Wedding travel did not finish. Your relationship is unchanged; try again with Bernard."); return; }
                bool all = true; foreach (var member in plan.Members) if (!host.Arrived.Contains(member.Owner)) all = false;
                // With both partners present, phase 2 starts as soon as every member arrived, or
                // at the deadline. Guests still travelling are dropped and told the wedding
                // started without them.
                if (travel && (all || Time.unscaledTime >= host.Until))
                {
                    foreach (var member in new List<WeddingMember>(plan.Members))
                        if (!host.Arrived.Contains(member.Owner))
                        { WeddingSend(GiftActor(member.Owner), WeddingStop, plan, "The wedding started before you arrived."); plan.Members.Remove(member); }
                    SetWeddingPhase(2);
                }
            }
            else if (plan.Phase == 6 && NetworkTime.time >= plan.At + 3.6)
            {
                var grant = _marriageBook.For(plan.Engagement.Pair.Id);
                if (grant == null || !grant.Committed || !grant.Record.Same(plan.Engagement))
                    throw new InvalidOperationException("Wedding engagement could not be verified.");
                // Completion is written only on the first ceremony for this engagement. A repeat
                // ceremony or a second pass leaves the book unchanged.
                if (!plan.Repeat && grant.CompletedEngagementId != plan.Engagement.Id)
                {
                    // An existing WeddingId is kept, so a couple keeps the id of its first
                    // wedding.
                    if (grant.WeddingId == "") grant.WeddingId = plan.Id;
                    grant.CompletedEngagementId = plan.Engagement.Id;
                    SaveMarriageBook();
                }
                plan.Phase = 7;
                WeddingPublish(WeddingView);
                if (!plan.Repeat) SendWeddingRewards(grant);
                // The host record is dropped before publishing members, so the member broadcast
                // reflects that no wedding is in progress.
                _weddingHost = null;
                PublishWeddingMembers();
            }
            else if (Time.unscaledTime >= host.Until)
            { CloseWeddingHost("The wedding paused for too long. Talk to Bernard to try again."); return; }
            // The null check skips the rebroadcast after phase 7 cleared the host. During travel
            // the plan goes out as WeddingVisit so late clients still start their trip.
            if (_weddingHost != null && plan.Phase > 0 && Time.unscaledTime >= host.Next)
            { host.Next = Time.unscaledTime + 2f; WeddingPublish(plan.Phase == 1 ? WeddingVisit : WeddingView); }
        }

        /// <summary>
        /// Tears down the local visit: exit button, prompt and staged scene, then starts the trip
        /// back. The plan id goes into _weddingDeclined so later offers for the same plan are
        /// ignored.
        /// </summary>
        private void EndWeddingVisit(string message)
        {
            ClearWeddingExit();
            ClearWeddingPrompt();
            if (_weddingStage != null) _weddingStage.Dispose();
            _weddingStage = null;
            var trip = _weddingTrip; if (trip == null) return;
            _weddingDeclined.Add(trip.Plan.Id);
            // The return has 20 seconds to succeed. ReturnWeddingVisit keeps retrying from
            // TickWedding until then.
            trip.ReturnPending = true;
            trip.Until = Time.unscaledTime + 20f;
            if (message != null) GiftNative.Notice(message);
            ReturnWeddingVisit();
        }

        /// <summary>
        /// Sends the player back to the scene and position recorded in BeginWeddingVisit. Returning
        /// guards against a second Travel call while one is running.
        /// </summary>
        private void ReturnWeddingVisit()
        {
            var trip = _weddingTrip;
            if (trip == null || !trip.ReturnPending || trip.Returning) return;
            // If the player switched world or character, the saved room no longer applies and the
            // trip is simply forgotten.
            if (!WeddingWorld(trip)) { _weddingTrip = null; return; }
            if (GameManager.SceneTransitioning) return;
            // Already back in the original room, so there is nothing to travel to.
            if (ScenePortalManager.ActiveSceneName == trip.Room) { _weddingTrip = null; return; }
            trip.Returning = true;
            // The completion callback clears the trip only if no newer trip replaced it meanwhile.
            try { WeddingNative.Travel(trip.Room, trip.At, () => { if (_weddingTrip == trip) _weddingTrip = null; }); }
            catch (Exception ex)
            { trip.Returning = false;
                // A failed travel is retried on later ticks. Only after trip.Until does it give up
                // and tell the player.
                if (Time.unscaledTime > trip.Until) { _weddingTrip = null; GiftNative.Notice("Wedding return unavailable: " + ex.Message); } }
        }

        private void WeddingClientRequest(byte kind, WeddingPlan plan, int phase = 0, bool flag = false)
        {
            // Slots carries the ceremony phase being answered. The active scene index in Source is
            // what the host checks before accepting a WeddingArrived.
            _wire.Request(new BedPacket { Kind = kind, World = _session, Id = plan.Id, Slots = phase, Flag = flag, Source = new AutomationAnchor { Scene = ScenePortalManager.ActiveSceneIndex } });
        }

        // Host and remote clients must keep polling, but one missing asset, scene
        // handler or transition object must never abort the process's update loop.
        private void TickWeddingSafe()
        {
            // After a failure the whole wedding tick pauses for three seconds rather than failing
            // again every frame.
            if (Time.unscaledTime < _weddingRetryAt) return;
            try { TickWedding(); WeddingQuestNative.Tick(this); }
            catch (Exception ex)
            {
                _weddingRetryAt = Time.unscaledTime + 3f;
                Debug.LogWarning("Player wedding waiting safely: " + ex.Message);
                // A failing host cancels for everyone, and a visiting client asks the host to stop
                // before leaving the scene.
                if (_weddingHost != null) CloseWeddingHost("The wedding could not continue. Your relationship is unchanged.");
                if (_weddingTrip != null) { WeddingClientRequest(WeddingStop, _weddingTrip.Plan); EndWeddingVisit("Wedding interrupted. Your relationship is unchanged; try again with Bernard."); }
            }
        }

        /// <summary>
        /// Supplies the quest-log entry for the wedding; returns false when there is nothing to
        /// show. An NPC wedding task takes priority.
        /// </summary>
        internal bool WeddingTask(out string title, out string text)
        {
            title = text = null;
            if (NpcWeddingTask(out title, out text)) return true;
            if (_disposed || _world == null || _character == null || _wire == null || _marriage == null || _marriage.Engaged == null) return false;
            // Prefers the plan being visited, then a pending offer, then the latest member
            // broadcast from the host.
            var plan = _weddingTrip == null ? _weddingOffer ?? _weddingRegistry : _weddingTrip.Plan;
            // "mine" means an unfinished plan for this player's own engagement in which they are a
            // partner, not a guest.
            bool mine = plan != null && plan.Phase < 7 && plan.Engagement.Same(_marriage.Engaged) && plan.Role(_wire.Owner) != WeddingRole.Guest;
            // Once married, the task appears only while one of the couple's own ceremonies is
            // under way.
            if (_marriage.CeremonyComplete && !mine) return false;
            var pair = _marriage.Engaged.Pair;
            title = "Wedding with " + pair.NameFor(pair.Other(_wire.Owner));
            if (mine && plan.Phase > 0)
                text = "- Celebrate your wedding with your partner.";
            else if (mine)
                text = _weddingOffer != null ? "- Answer Bernard's wedding invitation." : "- Wait for your partner and invited guests.";
            else text = GameDay > _marriage.AcceptedDay ? "- Meet Bernard at the dragon statue in Sun Haven town square." : "- Meet Bernard at the dragon statue tomorrow.";
            return true;
        }

        /// <summary>
        /// Per-frame client logic, also run on the host, which additionally runs TickWeddingHost.
        /// </summary>
        private void TickWedding()
        {
            TickWeddingInvites();
            if (_wire.IsHost) TickWeddingHost();
            // A prompt left open after its offer was withdrawn is closed.
            if (_weddingOffer == null && _weddingPrompt != null && !_weddingPrompt.Open) ClearWeddingPrompt();
            // Bernard's menu is offered only in town, outside a visit, and not during a scene
            // transition. His object is created, ticked or disposed to match.
            bool menu = WeddingAvailable && WeddingNative.InTown && _weddingTrip == null && !GameManager.SceneTransitioning;
            if (_weddingBernard != null && !_weddingBernard.Available) { _weddingBernard.Dispose(); _weddingBernard = null; }
            if (menu && _weddingBernard == null) _weddingBernard = WeddingNative.CreateBernard(this);
            if (menu && _weddingBernard != null) _weddingBernard.Tick();
            if ((!menu) && _weddingBernard != null) { _weddingBernard.Dispose(); _weddingBernard = null; }
            if (_weddingOffer != null)
            {
                var offer = _weddingOffer; bool spouse = offer.Role(_wire.Owner) != WeddingRole.Guest;
                // The offer expires after the 85 seconds set in ClientWedding; closing the prompt
                // also counts as declining. Either way the host gets a negative reply.
                if (Time.unscaledTime >= _weddingOfferUntil || (_weddingPrompt != null && !_weddingPrompt.Open))
                { ClearWeddingPrompt(); _weddingOffer = null; _weddingDeclined.Add(offer.Id); WeddingClientRequest(WeddingReply, offer); }
                else if (_weddingPrompt == null && WeddingCanPrompt() && _birthdayTrip == null && !ChoosingWeddingGuests)
                    _weddingPrompt = new GoodnightPrompt(
                        spouse ? "Bernard is ready to marry you and " + offer.Engagement.Pair.NameFor(offer.Engagement.Pair.Other(_wire.Owner)) + ". Start your wedding?" : offer.Engagement.Pair.WifeName + " and " + offer.Engagement.Pair.HusbandName + " invite you to their wedding. Attend as a spectator?",
                        new[] { spouse ? "Start wedding" : "Join", "Decline" }, choice =>
                        {
                            // Choice 0 is "Start wedding" or "Join"; any other choice declines.
                            // The id is remembered so a re-sent offer is answered the same way
                            // automatically.
                            _weddingPrompt = null; _weddingOffer = null;
                            if (choice != 0)
                            {
                                _weddingDeclined.Add(offer.Id);
                            }
                            else _weddingAccepted.Add(offer.Id);
                            WeddingClientRequest(WeddingReply, offer, 0, choice == 0);
                        });
            }
            var trip = _weddingTrip;
            if (trip != null)
            {
                // A world or character change drops the trip locally without contacting the host.
                if (!WeddingWorld(trip))
                { ClearWeddingExit(); if (_weddingStage != null) _weddingStage.Dispose(); _weddingStage = null; _weddingTrip = null; return; }
                else if (trip.ReturnPending) { ReturnWeddingVisit(); return; }
                else if (!_wire.Connected || Player.Instance.Dying || Player.Instance.PassedOut) { WeddingClientRequest(WeddingStop, trip.Plan); EndWeddingVisit("You left the wedding."); return; }
                else
                {
                    bool npc = false, spouse = trip.Plan.Role(_wire.Owner) != WeddingRole.Guest;
                    TickWeddingExit(trip.Plan.Id, npc, spouse, () => { WeddingClientRequest(WeddingStop, trip.Plan); EndWeddingVisit("You left the wedding."); });
                    // The exit callback may already have ended or replaced the trip.
                    if (_weddingTrip != trip || trip.ReturnPending) return;
                    // trip.Until starts at 90 seconds and is pushed 320 seconds ahead by every
                    // plan update. If updates stop, this timeout fires.
                    if (Time.unscaledTime >= trip.Until) { WeddingClientRequest(WeddingStop, trip.Plan); EndWeddingVisit("Wedding connection timed out. Your relationship is unchanged."); return; }
                    if (!GameManager.SceneTransitioning && WeddingNative.Here && WeddingNative.CanStage(trip.Plan))
                    {
                        // The stage reports the player's answer for a phase; a negative phase
                        // means postponing. _weddingAnswered stops the same phase being sent
                        // twice; BeginWeddingVisit resets it to -1 so the first phase is always
                        // sent.
                        if (_weddingStage == null) _weddingStage = new WeddingStage(trip.Plan, _wire.Owner, phase => { if (_weddingTrip == trip && _weddingAnswered != phase) { if (phase < 0) { WeddingClientRequest(WeddingStop, trip.Plan); EndWeddingVisit("Wedding postponed. You can try again with Bernard."); } else { _weddingAnswered = phase; WeddingClientRequest(WeddingStep, trip.Plan, phase, true); } } });
                        _weddingStage.Tick(trip.Plan);
                        if (!_weddingStage.Available) { WeddingClientRequest(WeddingStop, trip.Plan); EndWeddingVisit("The native wedding scene was interrupted."); return; }
                        // Arrival is reported at once and then every two seconds, because the host
                        // only starts phase 2 once it has heard from each member.
                        if (!trip.Arrived || Time.unscaledTime >= trip.Next) { trip.Arrived = true; trip.Next = Time.unscaledTime + 2f; WeddingClientRequest(WeddingArrived, trip.Plan); }
                    }
                    else if (trip.Arrived && !GameManager.SceneTransitioning) { WeddingClientRequest(WeddingStop, trip.Plan); EndWeddingVisit(null); return; }
                }
            }
            // A reward from the host is applied only outside a visit and when gifts can be
            // received. Until then it stays stored for a later tick.
            if (_weddingReward.HasValue && _weddingTrip == null && GiftNative.CanReceive)
            {
                var reward = _weddingReward.Value; var engagement = Engagement.Read(reward.Data);
                // The reward must match the current engagement and carry a GUID-style wedding id,
                // otherwise it is discarded.
                if (_marriage.Engaged == null || !_marriage.Engaged.Same(engagement) || !LifePair.GuidId(reward.Name))
                { _weddingReward = null; return; }
                // A different wedding id than the one already saved means the reward belongs to
                // another wedding.
                if (_marriage.WeddingId != "" && _marriage.WeddingId != reward.Name) { _weddingReward = null; return; }
                if (!_marriage.CeremonyComplete)
                {
                    // If saving or delivery throws, the marriage state is reloaded from the
                    // snapshot taken before the changes. The exception is rethrown to
                    // TickWeddingSafe.
                    var restore = _marriage.Saved; bool mail = false; bool first = _marriage.WeddingId == "";
                    try
                    {
                        _marriage.WeddingId = reward.Name;
                        _marriage.CompletedEngagementId = engagement.Id;
                        // Only the first ceremony sends the ring parcel, keyed by the wedding id.
                        // Repeat ceremonies just save.
                        if (first)
                        {
                            var gift = new GiftParcel { Id = reward.Name, World = _giftWorld, From = engagement.Pair.Other(_wire.Owner), To = _wire.Owner, FromName = "Bernard", ToName = engagement.Pair.NameFor(_wire.Owner), Day = GameDay, Scene = WeddingNative.Scene, Items = WeddingNative.RingItems() };
                            mail = GiftNative.Deliver(gift, SaveMarriage, false);
                        }
                        else SaveMarriage();
                    }
                    catch { _marriage = MarriageState.Load(restore); throw; }
                    GiftNative.Notice(first
                        ? "You are now married to " + engagement.Pair.NameFor(engagement.Pair.Other(_wire.Owner)) + "! " + (mail ? "Your Diamond Ring is in your mailbox." : "You received a Diamond Ring.")
                        : "Your wedding ceremony with " + engagement.Pair.NameFor(engagement.Pair.Other(_wire.Owner)) + " is complete.",
                        first ? 6116 : 0);
                }
                // The host is acknowledged only when the saved wedding id matches. The stored
                // reward is cleared by the next statement whether or not the ack is sent.
                if (_marriage.WeddingId == reward.Name) MarriageRequest(WeddingRewardAck, engagement, false); _weddingReward = null;
            }
        }

        /// <summary>
        /// Throws unless the actor has a player object and both feature flags 64 and 128.
        /// </summary>
        private void ValidateWeddingPartner(int actor)
        {
            var remote = _wire.PlayerFor(actor);
            if (remote == null || remote.player == null || !_wire.ActorFeatures(actor, 64) || !_wire.ActorFeatures(actor, 128))
                throw new InvalidOperationException("Both partners must be online and allow Marriage.");
        }

        private void ValidateWeddingTown(int actor)
        {
            ValidateWeddingPartner(actor);
            var remote = _wire.PlayerFor(actor);
            // Requires the actor to report the town scene and stand within 8 units of Bernard's
            // statue position (squared distance 64).
            if (!_wire.InReportedArea(actor, WeddingNative.TownScene) ||
                (remote.player.transform.position - WeddingNative.TownAt).sqrMagnitude > 64f)
                throw new InvalidOperationException("Both partners must stand near Bernard at the dragon statue.");
        }

        /// <summary>
        /// Handles wedding packets on the host. It returns false for kinds outside the wedding
        /// range so other handlers get them, and true for everything else. Any thrown error is sent
        /// back to the sender as a WeddingStop.
        /// </summary>
        private bool ServerWedding(int actor, BedPacket packet)
        {
            if (packet.Kind < WeddingRequest || packet.Kind > WeddingRewardAck) return false;
            try
            {
                // Packets from actors without a player are swallowed.
                if (_wire.PlayerFor(actor) == null) return true;
                string owner = _wire.PeerOwner(actor);
                // Acks are recorded as the engagement id followed by the owner, and only from a
                // partner of an already completed marriage.
                if (packet.Kind == WeddingRewardAck) // committed ceremony completion
                {
                    var engagement = Engagement.Read(packet.Data);
                    var grant = _marriageBook.For(engagement.Pair.Id);
                    if (grant != null && grant.CeremonyComplete && grant.Record.Same(engagement) && engagement.Pair.Role(owner) != WeddingRole.Guest)
                        _weddingAcks.Add(engagement.Id + owner);
                    return true;
                }
                if (packet.Kind == WeddingRequest)
                {
                    // Slots is 0 or 1, where 1 asks to invite spectators.
                    if (_weddingDisabled || _marriageError || packet.Slots < 0 || packet.Slots > 1) throw new InvalidOperationException("Player weddings are unavailable.");
                    var engagement = Engagement.Read(packet.Data); var grant = _marriageBook.For(engagement.Pair.Id); var life = _lifeBook.For(owner);
                    // Flag set means a repeat ceremony and requires a completed marriage; flag
                    // clear requires one not yet completed.
                    if (engagement.Id != packet.Id || engagement.Pair.Role(owner) == WeddingRole.Guest || life == null || !life.Same(engagement.Pair) || _lifeBook.IsEnded(engagement.Pair) || grant == null || !grant.Committed || !grant.Record.Same(engagement) || grant.CeremonyComplete != packet.Flag) throw new InvalidOperationException("Visit Bernard with a valid engagement or completed marriage.");
                    if (!packet.Flag && GameDay <= grant.AcceptedDay) throw new InvalidOperationException("Bernard will be ready the day after your proposal is accepted.");
                    // Only one wedding, player or NPC, can wait or run at a time.
                    if (_weddingHost != null || _npcWeddingHost != null) throw new InvalidOperationException("A wedding is already waiting or in progress.");
                    int target = GiftActor(engagement.Pair.Other(owner));
                    ValidateWeddingPartner(actor); ValidateWeddingPartner(target);
                    if (packet.Flag)
                    {
                        // A repeat ceremony needs only the requester at the hall desk (within 8
                        // units). A first wedding needs both partners at the town statue.
                        if (!_wire.InReportedArea(actor, WeddingNative.HallScene) ||
                            (_wire.PlayerFor(actor).player.transform.position - WeddingNative.HallAt).sqrMagnitude > 64f)
                            throw new InvalidOperationException("Talk to Bernard at his Town Hall desk to request a ceremony.");
                    }
                    else { ValidateWeddingTown(actor); ValidateWeddingTown(target); }
                    var next = new WeddingPlan { Id = Guid.NewGuid().ToString("N"), Engagement = grant.Record, Repeat = packet.Flag };
                    foreach (var partner in new[] { engagement.Pair.Wife, engagement.Pair.Husband })
                        next.Members.Add(new WeddingMember { Owner = partner, Player = _wire.PlayerFor(GiftActor(partner)).netId });
                    // The host gets 90 seconds for invitations, matching the deadline checked in
                    // TickWeddingHost. Spectators need the request plus both settings.
                    var host = new WeddingHost { Plan = next, Until = Time.unscaledTime + 90f, Shared = packet.Slots == 1 && _settings.OnlineEventsSyncEnabled && _settings.WeddingEventsEnabled };
                    foreach (var member in next.Members) host.Invited.Add(member.Owner);
                    // The requester has implicitly accepted; only the other partner and the guests
                    // are offered.
                    host.Answered.Add(owner); host.Accepted.Add(owner);
                    // The invitation list, partners included, stops at 32 and only covers peers
                    // with flag 128 and a player.
                    if (host.Shared) foreach (int peer in _wire.Actors())
                        if (host.Invited.Count < 32 && _wire.ActorFeatures(peer, 128) && _wire.PlayerFor(peer) != null) host.Invited.Add(_wire.PeerOwner(peer));
                    _weddingHost = host; PublishWeddingMembers();
                    // Subtracting the two partners gives the number of guests invited.
                    WeddingInvitationNotice(actor, packet.Slots == 1, host.Shared, host.Invited.Count - 2);
                }
                else
                {
                    // Packets for a plan that is no longer current are ignored.
                    var host = _weddingHost; if (host == null || host.Plan.Id != packet.Id) return true;
                    var plan = host.Plan;
                    // A reply counts once, only during invitations, and only from someone invited.
                    if (packet.Kind == WeddingReply && plan.Phase == 0 && host.Invited.Contains(owner) && !host.Answered.Contains(owner))
                    {
                        // A partner accepting is re-validated: position for a first wedding,
                        // presence for a repeat.
                        if (packet.Flag && plan.Role(owner) != WeddingRole.Guest)
                        {
                            if (plan.Repeat) ValidateWeddingPartner(actor);
                            else ValidateWeddingTown(actor);
                        }
                        host.Answered.Add(owner);
                        if (packet.Flag)
                        {
                            host.Accepted.Add(owner);
                            // Guests join the member list on acceptance, up to 32 members.
                            if (plan.For(owner) == null && plan.Members.Count < 32)
                                plan.Members.Add(new WeddingMember { Owner = owner, Player = _wire.PlayerFor(actor).netId });
                        }
                        else if (plan.Role(owner) != WeddingRole.Guest)
                            CloseWeddingHost("Your partner chose not to start the wedding yet.");
                    }
                    else if (plan.For(owner) != null)
                    {
                        // A partner stopping cancels everything. A guest stopping only removes
                        // that guest, who gets a confirmation.
                        if (packet.Kind == WeddingStop)
                        {
                            if (plan.Role(owner) != WeddingRole.Guest) CloseWeddingHost("The wedding was cancelled. Your relationship is unchanged; try again with Bernard.");
                            else { plan.Members.Remove(plan.For(owner)); WeddingSend(actor, WeddingStop, plan, "You left the wedding."); PublishWeddingMembers(); }
                        }
                        else if (packet.Kind == WeddingArrived && _wire.InReportedArea(actor, WeddingNative.Scene) && packet.Source.Scene == WeddingNative.Scene) host.Arrived.Add(owner);
                        else if (packet.Kind == WeddingStep && packet.Flag && host.Arrived.Contains(owner) && _wire.InReportedArea(actor, WeddingNative.Scene) && plan.CanAnswer(owner, packet.Slots))
                        {
                            host.Ready.Add(owner);
                            // Phases 3 and 4 advance on the first valid partner answer. Other
                            // phases wait until both partners are in host.Ready.
                            if (plan.Phase == 3 || plan.Phase == 4 || (host.Ready.Contains(plan.Engagement.Pair.Wife) && host.Ready.Contains(plan.Engagement.Pair.Husband)))
                                SetWeddingPhase(plan.Phase + 1);
                        }
                    }
                }
            }
            catch (Exception ex) { _wire.Send(actor, new BedPacket { Kind = WeddingStop, World = _session, Id = packet.Id, Name = ex.Message }); Debug.LogWarning("Player wedding request: " + ex.Message); }
            return true;
        }

        /// <summary>
        /// Client side of the protocol; like ServerWedding it claims every wedding-range packet and
        /// only logs failures.
        /// </summary>
        private bool ClientWedding(BedPacket packet)
        {
            if (packet.Kind < WeddingRequest || packet.Kind > WeddingRewardAck) return false;
            try
            {
                // Kept for TickWedding to apply once the player can receive gifts.
                if (packet.Kind == WeddingReward) // bound to a committed, still-correct engagement
                {
                    var engagement = Engagement.Read(packet.Data);
                    if (_marriage.Engaged != null && _marriage.Engaged.Same(engagement) && LifePair.GuidId(packet.Name)) _weddingReward = packet;
                    return true;
                }
                // Empty data means no wedding is in progress; the registry feeds WeddingTask and
                // WeddingVisibility.
                if (packet.Kind == WeddingMembers) { _weddingRegistry = packet.Data == null || packet.Data.Length == 0 ? null : WeddingPlan.Read(packet.Data); if (!string.IsNullOrEmpty(packet.Name)) GiftNative.Notice(packet.Name); return true; }
                // A stop clears whatever matches the plan id: pending travel, an open offer, or
                // the visit itself.
                if (packet.Kind == WeddingStop)
                {
                    if (_weddingTravelPending != null && _weddingTravelPending.Id == packet.Id) _weddingTravelPending = null;
                    if (_weddingOffer != null && _weddingOffer.Id == packet.Id) { ClearWeddingPrompt(); _weddingOffer = null; _weddingDeclined.Add(packet.Id); }
                    if (_weddingTrip != null && _weddingTrip.Plan.Id == packet.Id) EndWeddingVisit(packet.Name);
                    else if (!string.IsNullOrEmpty(packet.Name)) GiftNative.Notice(packet.Name);
                    return true;
                }
                // Packets whose data names a different plan than the header are dropped.
                var plan = WeddingPlan.Read(packet.Data); if (plan.Id != packet.Id) return true;
                if (packet.Kind == WeddingOffer)
                {
                    if (_weddingDisabled || _weddingTrip != null || _weddingDeclined.Contains(plan.Id)) return true;
                    // A plan already accepted locally is accepted again automatically, covering
                    // offers re-sent before the reply reached the host.
                    if (_weddingAccepted.Contains(plan.Id)) { WeddingClientRequest(WeddingReply, plan, 0, true); return true; }
                    // A partner whose own engagement no longer matches, or for whom Bernard is
                    // unavailable, declines automatically.
                    if (plan.Role(_wire.Owner) != WeddingRole.Guest &&
                        (_marriage.Engaged == null || !_marriage.Engaged.Same(plan.Engagement) || !(plan.Repeat ? WeddingRepeatAvailable : WeddingAvailable)))
                    { WeddingClientRequest(WeddingReply, plan); return true; }
                    // Only one offer is held at a time. 85 seconds keeps the local prompt inside
                    // the host's 90-second window.
                    if (_weddingOffer == null) { _weddingOffer = plan; _weddingOfferUntil = Time.unscaledTime + 85f; GiftNative.Notice("Wedding invitation received. Close menus to answer Join / Decline."); }
                }
                else if (plan.For(_wire.Owner) != null)
                {
                    // A travel order sets a pending trip with 55 seconds to start; a guest who
                    // never accepted is refused.
                    if (packet.Kind == WeddingVisit && _weddingTrip == null)
                    {
                        if (_weddingDeclined.Contains(plan.Id)) return true;
                        if (plan.Role(_wire.Owner) == WeddingRole.Guest && !_weddingAccepted.Contains(plan.Id)) { WeddingClientRequest(WeddingStop, plan); return true; }
                        if (_weddingDisabled || GuardNpcWedding || _birthdayTrip != null) { WeddingClientRequest(WeddingStop, plan); return true; }
                        ClearWeddingPrompt(); _weddingOffer = null;
                        if (_weddingTravelPending == null) { _weddingTravelPending = plan; _weddingTravelUntil = Time.unscaledTime + 55f; }
                    }
                    else if ((packet.Kind == WeddingView || packet.Kind == WeddingVisit) && _weddingTrip != null && _weddingTrip.Plan.SameCouple(plan) && !_weddingTrip.ReturnPending && !_weddingTrip.Returning && plan.Phase >= _weddingTrip.Plan.Phase)
                    {
                        _weddingTrip.Plan = plan; _weddingTrip.Until = Time.unscaledTime + 320f;
                        // At phase 7 the visit ends; only guests get the congratulation message.
                        if (plan.Phase == 7) EndWeddingVisit(plan.Role(_wire.Owner) == WeddingRole.Guest ? "The wedding is complete. Congratulations to the newlyweds!" : null);
                    }
                }
            }
            catch (Exception ex) { Debug.LogWarning("Player wedding message: " + ex.Message); }
            return true;
        }

        /// <summary>
        /// Starts a visit, recording the current scene and position for the trip back.
        /// </summary>
        private void BeginWeddingVisit(WeddingPlan plan)
        {
            if (_weddingTrip != null || GuardNpcWedding) return;
            if (plan.Role(_wire.Owner) != WeddingRole.Guest && (_marriage.Engaged == null || !_marriage.Engaged.Same(plan.Engagement))) { WeddingClientRequest(WeddingStop, plan); return; }
            _weddingTrip = new WeddingTrip { Plan = plan, Room = ScenePortalManager.ActiveSceneName, At = Player.Instance.transform.position, World = _world, Character = _character, Until = Time.unscaledTime + 90f };
            _weddingAnswered = -1;
            // A failed travel undoes the trip and tells the host before rethrowing.
            try { WeddingNative.Travel(WeddingNative.Room, WeddingNative.Arrival(plan, _wire.Owner), () => { }); }
            catch { _weddingTrip = null; WeddingClientRequest(WeddingStop, plan); throw; }
        }

        /// <summary>
        /// Returns true when it decides visibility for the given player, with the answer in
        /// visible.
        /// </summary>
        internal bool WeddingVisibility(uint player, out bool visible)
        {
            if (NpcWeddingVisibility(player, out visible)) return true;
            visible = false;
            // Outside the wedding scene, or without a broadcast plan, the decision is left to the
            // caller.
            if (!WeddingNative.Here || _weddingRegistry == null) return false;
            // Members are matched by network id.
            bool member = _weddingRegistry.Members.Exists(m => m.Player == player);
            // Inside the plan being visited, only its members are shown.
            if (InPlayerWedding && _weddingTrip.Plan.Id == _weddingRegistry.Id) { visible = member; return true; }
            return member; // never show wedding guests on another town ambience
        }

        /// <summary>
        /// Applies the staged animation layers after the game's own, NPC stage first. A
        /// player-stage failure cancels the visit instead of breaking rendering.
        /// </summary>
        internal void WeddingLayers(PlayerAnimationLayers layers)
        {
            if (_npcWeddingStage != null) _npcWeddingStage.AfterLayers(layers);
            if (_weddingStage == null) return;
            try { _weddingStage.AfterLayers(layers); }
            catch (Exception ex)
            {
                Debug.LogWarning("Wedding graphics interrupted: " + ex.Message);
                if (_weddingTrip != null) WeddingClientRequest(WeddingStop, _weddingTrip.Plan);
                EndWeddingVisit("The wedding was interrupted. Talk to Bernard to try again.");
            }
        }
    }

    // Role(owner) gives 0 for anyone but the two partners (1 wife, 2 husband).
    internal static class WeddingRole { internal const int Guest = 0, Audience = 0; }
}
