/*
 * Runs a spouse NPC's indoor daytime activity inside a player home, with the host as the authority
 * and each client as a viewer. The host keeps one IndoorSession per NPC name in _indoors. It
 * elects one ready client as driver, checks that client's movement frames and furniture choices,
 * and advances timers in TickIndoorSession. Every change goes out as an IndoorState packet stamped
 * with a rising revision. Clients apply these packets to an IndoorView in ClientIndoorState, and
 * the driver sends frames back from TickIndoorView. Sessions end through CancelIndoorNpc, and
 * TickIndoor drives both sides every frame.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Mirror;
using Wish;
using UnityEngine;

namespace MelveLin
{
    public sealed partial class BedRuntime : MonoBehaviour
    {
        /// <summary>
        /// Handles a furniture packet from the current driver. A packet with Flag set asks to leave
        /// the furniture; any other packet proposes a piece to use, or carries no data when nothing
        /// was found. Data is checked against the host's rules before state changes, and any failed
        /// check drops the packet silently.
        /// </summary>
        private void ServerIndoorFurniture(int actor, BedPacket p, double now)
        {
            IndoorSession session = FindIndoor(p.Id);
            if (session == null || actor != session.Actor
                || !IndoorEligible(session, actor, now)) return;
            NpcIndoorState state = session.State;
            // Slots carries the epoch the client saw, so a request made before a driver change or
            // an earlier furniture step is dropped.
            if (p.Slots != state.Move.Epoch) return;
            if (p.Flag)
            {
                // Because && binds tighter than ||, "stand" is accepted only once CanFinish is
                // set, Next has passed and nobody is talking. "invalid" is accepted at any time,
                // and any other name is refused.
                if (state.Furniture == null
                    || p.Name == "stand" && (!state.CanFinish || now < state.Next
                    || state.Move.Talker != "")
                    || p.Name != "stand" && p.Name != "invalid") return;
                state.Rest(now, p.Name == "invalid");
                // Bumping the epoch and clearing the sequence makes the driver's older furniture
                // requests and frames stale.
                state.Move.Epoch++;
                state.Move.Sequence = 0;
                PublishIndoorSession(session);
                return;
            }
            // Proposals count only while the NPC is idle, picking and not talking.
            if (!state.Picking || !state.Idle || state.Move.Talker != "") return;
            // An empty payload means the driver found nothing usable, so the host ends this pick
            // with Trip instead of waiting for the 3-second pick window set in TickIndoorSession.
            if (p.Data == null || p.Data.Length == 0)
            {
                state.Trip(now);
                PublishIndoorSession(session);
                return;
            }
            NpcFurniture furniture = NpcFurniture.Decode(p.Data);
            // The piece must be in the session's scene, its approach point must be inside the
            // indoor layout, and FurnitureFree must accept it for this NPC.
            if (furniture.Source.Scene != state.Move.Scene
                || !NpcIndoorLayout.Contains(furniture.Approach)
                || !FurnitureFree(furniture, true, state.Move.Name))
            {
                state.Trip(now);
                PublishIndoorSession(session);
                return;
            }
            // Shared furniture must belong to the current company, and its visual must lie within
            // 6 units of the company's visual (squared limit 36).
            if (furniture.Companion != ""
                && (state.Company == null || state.Company.Companion != furniture.Companion
                || ((Vector2)furniture.Visual - (Vector2)state.Company.Visual).sqrMagnitude > 36f)) return;
            // For Kind 2 the company must hold the same source with Kind 2 in a different slot, so
            // two NPCs never take the same slot.
            if (furniture.Kind == 2 && (state.Company == null || state.Company.Kind != 2
                || !furniture.Source.Equals(state.Company.Source)
                || furniture.Slot == state.Company.Slot)) return;
            // When the host itself has that scene loaded, the live scene objects are checked as
            // well.
            if (furniture.Source.Scene == ScenePortalManager.ActiveSceneIndex
                && !NpcFurnitureNative.Live(furniture, state.Move.Name)) return;
            state.Use(furniture, now);
            PublishIndoorSession(session);
        }

        /// <summary>
        /// Runs on a client for its own view, at most every 0.5 seconds, and only while this client
        /// is the unyielded driver. It asks the host to leave furniture, or it sends one furniture
        /// choice for each new Choice number.
        /// </summary>
        private void TickFurnitureView(IndoorView view, double now, bool ready)
        {
            NpcIndoorState state = view.State;
            if (!ready || state.Move.Driver != _wire.Owner || view.Yielded || now < view.FurniturePulse)
                return;
            view.FurniturePulse = now + 0.5;
            if (state.Furniture != null)
            {
                bool valid = view.Native.FurnitureValid(state);
                // Leaves when the furniture is no longer valid, or when the timed use is over,
                // nobody is talking and the native actor can stand. The Name field tells the host
                // which of the two cases applies.
                if (!valid || state.CanFinish && now >= state.Next
                    && state.Move.Talker == "" && view.Native.CanStand(state))
                    _wire.Request(new BedPacket
                    {
                        Kind = IndoorFurniture, World = _session, Id = state.Move.Id,
                        Slots = state.Move.Epoch, Flag = true, Name = valid ? "stand" : "invalid"
                    });
                return;
            }
            // view.Choice remembers the last Choice answered, so each pick round sends one
            // proposal even though the pulse repeats.
            if (!state.Picking || state.Move.Talker != "" || view.Choice == state.Choice) return;
            view.Choice = state.Choice;
            // company means the partner belongs to this NPC's owner, and couple means any partner
            // is present; TryJoin uses both to decide whether to look for furniture at all.
            bool company = state.Company != null && state.Company.Companion == state.Move.Owner;
            bool couple = state.Company != null;
            NpcFurniture furniture = NpcFurniture.TryJoin(state.Choice, state.Day, company, couple)
                ? view.Native.ChooseFurniture(state, candidate => FurnitureFree(candidate, false, state.Move.Name))
                : null;
            // A null Data field tells the host that nothing was chosen, and the host then calls
            // Trip.
            _wire.Request(new BedPacket
            {
                Kind = IndoorFurniture, World = _session, Id = state.Move.Id,
                Slots = state.Move.Epoch, Data = furniture == null ? null : furniture.Encode()
            });
        }

        /// <summary>
        /// True only when the settings, the time-off data and property housing are all active, and
        /// the owner's active time-off plan names this spouse and home. The spouse must also be
        /// supported and the home must resolve. server selects the host's plan table or the
        /// client's mirrored view.
        /// </summary>
        private bool IndoorPlan(string owner, string name, string home, bool server)
        {
            if (!NpcSettingsActive || _timeOffError != null || !PropertyHousingActive) return false;
            SpouseTimeOffPlan plan = (server ? _timeOff : _timeOffView).For(owner);
            return plan != null && plan.Active && plan.Spouse == name
                && NpcWeddingPlan.Supported(name) && plan.Home == home && TimeOffHome(owner, name, home, server) != null;
        }

        /// <summary>
        /// Checks whether the owner allows the NPC to be out. A connected owner must have reported
        /// presence within the last 3 seconds and be past any Free hold-off. An absent owner blocks
        /// the NPC only while a return permit for this NPC exists for the current day.
        /// </summary>
        private bool IndoorOwnerAvailable(string owner, string name, double now)
        {
            if (_wire.ActorForOwner(owner).HasValue)
                return _indoorOwners.TryGetValue(owner, out IndoorOwnerPresence presence)
                    && now - presence.At < 3 && now >= presence.Free;
            foreach (ReturnPermit permit in _returnPermits.Values)
                if (permit.Owner == owner && permit.Name == name && permit.Day == TimeOffDay)
                    return false;
            return true;
        }

        /// <summary>
        /// True while an unfinished return session exists for this NPC, because the indoor activity
        /// and a return trip must not run at the same time.
        /// </summary>
        private bool IndoorReturnBusy(string name)
        {
            foreach (ReturnSession existing in _returns.Values)
                if (existing.State.Name == name && !existing.State.Finished) return true;
            return false;
        }

        /// <summary>
        /// Sessions are keyed by NPC name, but packets carry the session Id, so this scans every
        /// session; it returns null for an unknown Id.
        /// </summary>
        private IndoorSession FindIndoor(string id)
        {
            foreach (IndoorSession item in _indoors.Values)
                if (item.State.Move.Id == id) return item;
            return null;
        }

        /// <summary>
        /// Sends a session snapshot to one actor, or to everyone when actor is null. With change
        /// set it first stamps a new global revision and send time. With change cleared it resends
        /// the current revision, which a client only applies if it has not yet seen that revision.
        /// </summary>
        private void PublishIndoorSession(
            IndoorSession session, int? actor = null, bool change = true)
        {
            if (change)
            {
                session.State.Move.Revision = ++_indoorRevision;
                session.State.Move.Sent = NetworkTime.time;
            }
            BedPacket packet = new BedPacket
            {
                Kind = IndoorState, World = _session, Name = session.State.Move.Name,
                Id = session.State.Move.Id, Data = session.State.Encode()
            };
            if (actor.HasValue) _wire.Send(actor.Value, packet);
            else _wire.Broadcast(packet);
        }

        /// <summary>
        /// Sends every active session, as used for an IndoorSync request.
        /// </summary>
        private void PublishIndoor(int? actor = null, bool change = true)
        {
            foreach (IndoorSession session in _indoors.Values)
                PublishIndoorSession(session, actor, change);
        }

        /// <summary>
        /// Removes the session and broadcasts a cancel marker. Slots carries a fresh revision, so
        /// clients order the cancel against earlier state packets for the same name.
        /// </summary>
        private void CancelIndoorNpc(string name)
        {
            if (!_indoors.TryGetValue(name, out IndoorSession session)) return;
            BedPacket packet = new BedPacket
            {
                Kind = IndoorState, World = _session, Name = name,
                Id = session.State.Move.Id, Flag = true, Slots = ++_indoorRevision
            };
            _indoors.Remove(name);
            _wire.Broadcast(packet);
        }

        private void CancelIndoor()
        {
            // The keys are copied first because CancelIndoorNpc removes entries from _indoors
            // while the loop runs.
            foreach (string name in new List<string>(_indoors.Keys)) CancelIndoorNpc(name);
        }

        /// <summary>
        /// Called before a return trip. It holds the owner as unavailable for 3 seconds, so the
        /// next start attempt does not restart the session right away, and it cancels the current
        /// session.
        /// </summary>
        private void PauseIndoorForReturn(string owner, string name)
        {
            if (!_indoorOwners.TryGetValue(owner, out IndoorOwnerPresence presence))
                _indoorOwners[owner] = presence = new IndoorOwnerPresence();
            presence.Free = NetworkTime.time + 3;
            CancelIndoorNpc(name);
        }

        /// <summary>
        /// An actor may drive or talk only if it supports the indoor feature, reports being in the
        /// session's scene, and marked itself ready within the last 2 seconds. Clients refresh that
        /// mark every 0.5 seconds.
        /// </summary>
        private bool IndoorEligible(IndoorSession session, int actor, double now)
        {
            return _wire.ActorFeatures(actor, IndoorFeature)
                && _wire.InReportedArea(actor, session.State.Move.Scene)
                && session.Ready.TryGetValue(actor, out double at) && now - at < 2;
        }

        /// <summary>
        /// Keeps a driver that was heard within the last 1.5 seconds. Otherwise it picks the
        /// eligible actor with the lowest id, which is deterministic, or none (int.MinValue). A
        /// real change bumps the epoch so frames from the old driver are dropped, and it resets the
        /// timers and movement debt.
        /// </summary>
        private void ChooseIndoorDriver(IndoorSession session, double now)
        {
            if (session.Actor != int.MinValue && now - session.Heard < 1.5) return;
            int selected = int.MinValue;
            foreach (int actor in _wire.Actors())
                if (IndoorEligible(session, actor, now) && (selected == int.MinValue || actor < selected))
                    selected = actor;
            if (session.Actor == selected) return;
            session.Actor = selected;
            NpcReturnState state = session.State.Move;
            state.Driver = selected == int.MinValue ? "" : _wire.PeerOwner(selected);
            state.Epoch++;
            state.Sequence = 0;
            session.Heard = session.Clock = now;
            session.Debt = 0;
            PublishIndoorSession(session);
        }

        /// <summary>
        /// Host entry point for indoor packets. It returns false only for kinds outside the indoor
        /// range; every indoor packet counts as handled even when ignored. Any exception while
        /// processing is logged and the packet is dropped.
        /// </summary>
        private bool ServerIndoor(int actor, BedPacket p)
        {
            if (p.Kind < IndoorStart || p.Kind > IndoorFurniture) return false;
            if (!NpcSettingsActive || !_wire.ActorFeatures(actor, IndoorFeature)) return true;
            double now = NetworkTime.time;
            try
            {
                // State snapshots flow only from host to clients, so one sent by a client is
                // ignored.
                if (p.Kind == IndoorState) return true;
                if (p.Kind == IndoorFurniture)
                {
                    ServerIndoorFurniture(actor, p, now);
                    return true;
                }
                if (p.Kind == IndoorSync)
                {
                    // Replies only to the asking actor without bumping revisions.
                    PublishIndoor(actor, false);
                    return true;
                }
                // Regular owner heartbeat. Flag set means the owner's side is busy: the spouse's
                // session is cancelled and a 2-second hold-off starts.
                if (p.Kind == IndoorOwner)
                {
                    string owner = _wire.PeerOwner(actor);
                    SpouseTimeOffPlan plan = _timeOff.For(owner);
                    if (plan == null || !IndoorPlan(owner, plan.Spouse, plan.Home, true)) return true;
                    if (!_indoorOwners.TryGetValue(owner, out IndoorOwnerPresence presence))
                        _indoorOwners[owner] = presence = new IndoorOwnerPresence();
                    presence.At = now;
                    if (p.Flag) { presence.Free = now + 2; CancelIndoorNpc(plan.Spouse); }
                    return true;
                }
                if (p.Kind == IndoorStart)
                {
                    // New sessions start only in daytime (hour 6 or later, not mid-night, not
                    // changing days), while indoor play is enabled, and only if every peer
                    // supports both features.
                    DayCycle local = DayCycle.Instance;
                    if (local == null || local.TransitioningDays || local.MiddleOfNight
                        || local.Time.Hour < 6 || _indoorDisabled
                        || !_wire.AllFeatures(IndoorFeature | GameplayFeatures.SpouseTimeOff)) return true;
                    NpcIndoorState snapshot = NpcIndoorState.Decode(p.Data);
                    NpcReturnState move = snapshot.Move;
                    // A duplicate start for an NPC that already has a session just receives the
                    // current snapshot.
                    if (_indoors.TryGetValue(move.Name, out IndoorSession existing))
                    {
                        PublishIndoorSession(existing, actor, false);
                        return true;
                    }
                    // At most IndoorLimit sessions may exist, with no two sharing a home or an
                    // owner, and none while the NPC is on a return trip.
                    if (_indoors.Count >= IndoorLimit || IndoorReturnBusy(move.Name)) return true;
                    foreach (IndoorSession other in _indoors.Values)
                        if (other.State.Home == snapshot.Home || other.State.Move.Owner == move.Owner)
                            return true;
                    if (snapshot.Day != TimeOffDay || !IndoorPlan(move.Owner, move.Name, snapshot.Home, true)
                        || !IndoorOwnerAvailable(move.Owner, move.Name, now)
                        || !_wire.InReportedArea(actor, move.Scene) || p.Id != move.Id) return true;
                    PropertyRecord proposed = TimeOffHome(move.Owner, move.Name, snapshot.Home, true);
                    // IndoorPlan has already confirmed that TimeOffHome resolves, so proposed is
                    // non-null here. The scene name must match that home, the NPC must start idle
                    // inside the layout, and its origin must lie within 0.01 units of its
                    // position.
                    if (move.SceneName != "Tier3House" + proposed.Number || !NpcIndoorNative.MatchesScene(move.Scene, move.SceneName)
                        || !snapshot.Idle || !NpcIndoorLayout.Contains(move.At)
                        || (snapshot.Origin - move.At).sqrMagnitude > 0.0001f)
                        return true;
                    // Fields the client could have filled are reset, so the host owns the
                    // activity's progress, company and talker. The sender becomes the first driver
                    // at epoch 1.
                    snapshot.Round = 0;
                    snapshot.Choice = 0;
                    snapshot.Company = null;
                    snapshot.Rest(now, false);
                    move.Driver = _wire.PeerOwner(actor);
                    move.Talker = "";
                    move.Epoch = 1;
                    move.Sequence = 0;
                    move.Revision = 0;
                    IndoorSession session = new IndoorSession
                    {
                        State = snapshot, Actor = actor,
                        Heard = now, Clock = now
                    };
                    session.Ready[actor] = now;
                    _indoors.Add(move.Name, session);
                    PublishIndoorSession(session);
                    return true;
                }
                // The remaining kinds refer to an existing session by Id.
                IndoorSession active = FindIndoor(p.Id);
                if (active == null) return true;
                NpcIndoorState state = active.State;
                NpcReturnState current = state.Move;
                if (p.Kind == IndoorReady)
                {
                    // Ready is kept only while the actor is in the session's scene. A session
                    // without a driver tries to elect one at once.
                    if (p.Flag && _wire.InReportedArea(actor, current.Scene))
                        active.Ready[actor] = now;
                    else active.Ready.Remove(actor);
                    if (active.Actor == int.MinValue) ChooseIndoorDriver(active, now);
                    return true;
                }
                if (p.Kind == IndoorTalk)
                {
                    // Ending a talk counts only from the current talker and delays the next
                    // activity step by at least 3 seconds.
                    if (!p.Flag)
                    {
                        if (active.TalkActor == actor)
                        {
                            active.TalkActor = int.MinValue;
                            current.Talker = "";
                            state.Next = Math.Max(state.Next, now + 3);
                            PublishIndoorSession(active);
                        }
                        return true;
                    }
                    // Actor -1 maps to the local Player.Instance; other actors are looked up
                    // through their network player.
                    Wish.NetworkGamePlayer sender = actor == -1 ? null : _wire.PlayerFor(actor);
                    Player visitor = actor == -1 ? Player.Instance : sender == null ? null : sender.player;
                    // Talking requires standing within 4 units (squared limit 16) of the NPC,
                    // measured from the furniture visual while performing, and only one talker at
                    // a time. A repeat from the same talker refreshes the 3-second hold.
                    Vector2 target = state.Performing && state.Furniture != null
                        ? (Vector2)state.Furniture.Visual : current.At;
                    if (!IndoorEligible(active, actor, now) || visitor == null
                        || (((Vector2)visitor.transform.position) - target).sqrMagnitude > 16f
                        || active.TalkActor != int.MinValue && active.TalkActor != actor) return true;
                    active.TalkActor = actor;
                    current.Talker = _wire.PeerOwner(actor);
                    current.Look = visitor.transform.position;
                    active.TalkUntil = now + 3;
                    PublishIndoorSession(active);
                    return true;
                }
                // Because && binds tighter than ||, anything other than a frame or yield, and any
                // frame from a non-driver, stops here.
                if (p.Kind != IndoorFrame && p.Kind != IndoorYield || actor != active.Actor) return true;
                NpcReturnState candidate = NpcReturnState.Decode(p.Data);
                // A frame must describe the same session, scene and epoch, with a strictly higher
                // sequence, so reordered or repeated frames are dropped. It must keep the home
                // within 0.01 units and must not leave the bed or cancel.
                if (candidate.Id != current.Id || candidate.Name != current.Name
                    || candidate.Owner != current.Owner || candidate.Scene != current.Scene
                    || candidate.SceneName != current.SceneName || candidate.Epoch != current.Epoch
                    || candidate.Sequence <= current.Sequence
                    || (candidate.Home - current.Home).sqrMagnitude > 0.0001f
                    || candidate.LeavingBed || candidate.Phase == NpcReturnPhase.Cancelled)
                    return true;
                double elapsed = now - active.Heard;
                // The step is limited to 30 units per second since the last frame, with a floor of
                // 2. After 0.05 s the limit is max(2, 1.5) = 2; after 0.2 s it is 6. An Arrived
                // frame while walking must end within 0.3 units of home (squared limit 0.09).
                if ((candidate.At - current.At).magnitude > Math.Max(2, elapsed * 30)
                    || !NpcIndoorLayout.Contains(candidate.At)
                    || candidate.Phase == NpcReturnPhase.Arrived && !state.Idle
                    && (candidate.At - current.Home).sqrMagnitude > 0.09f) return true;
                Vector2 point = candidate.At;
                float travelled = 0;
                // Each route leg must pass the layout's segment check, and the whole route may add
                // up to 256 units at most.
                foreach (Vector2 target in candidate.Route)
                {
                    travelled += (target - point).magnitude;
                    if (travelled > 256 || !NpcIndoorLayout.Segment(point, target)) return true;
                    point = target;
                }
                // While idle, the NPC must not move, so only finished frames that stay within 0.01
                // units are accepted.
                if (state.Idle && (!candidate.Finished || (candidate.At - current.At).sqrMagnitude > 0.0001f))
                    return true;
                // Real walking pushes Next 20 seconds out. TickIndoorSession forces a rest once
                // now passes Next + 20, so that check only fires after walking has stopped for a
                // long time.
                if (!state.Idle && candidate.Phase == NpcReturnPhase.Walking
                    && (candidate.At - current.At).sqrMagnitude > 0.0001f) state.Next = now + 20;
                bool wasIdle = state.Idle;
                // An idle frame only advances the sequence; a moving frame copies the movement
                // fields.
                if (wasIdle) current.Sequence = candidate.Sequence;
                else current.MovementFrom(candidate);
                active.Heard = active.Clock = now;
                // A talker freezes the NPC even if the driver reported velocity.
                if (current.Talker != "") current.Velocity = Vector2.zero;
                if (current.Phase == NpcReturnPhase.Arrived && !wasIdle) state.Arrive(now);
                else if (current.Phase == NpcReturnPhase.Waiting) state.Next = Math.Min(state.Next, now + 2);
                // A yield drops the sender's ready mark and its driver role. The epoch bump drops
                // any later frames it sends, and the accepted final frame is published before a
                // new driver is chosen.
                if (p.Kind == IndoorYield)
                {
                    active.Ready.Remove(actor);
                    active.Actor = int.MinValue;
                    current.Driver = "";
                    current.Epoch++;
                    current.Sequence = 0;
                }
                PublishIndoorSession(active);
                if (p.Kind == IndoorYield) ChooseIndoorDriver(active, now);
            }
            catch (Exception ex) { Debug.LogWarning("Indoor activity packet rejected: " + ex.Message); }
            return true;
        }

        /// <summary>
        /// Client entry point. It returns false for non-indoor kinds and true otherwise, even when
        /// decoding fails.
        /// </summary>
        private bool ClientIndoor(BedPacket p)
        {
            if (p.Kind < IndoorStart || p.Kind > IndoorFurniture) return false;
            try
            {
                return ClientIndoorState(p);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Indoor snapshot rejected: " + ex.Message);
                return true;
            }
        }

        private bool ClientIndoorState(BedPacket p)
        {
            // Only IndoorState packets for supported spouses are applied. _indoorSeen holds the
            // highest revision applied per NPC name and starts at 0.
            if (!NpcSettingsActive || p.Kind != IndoorState || !NpcWeddingPlan.Supported(p.Name)) return true;
            _indoorSeen.TryGetValue(p.Name, out int seen);
            if (p.Flag)
            {
                // Cancel markers carry their revision in Slots, so a cancel older than the latest
                // applied state is ignored.
                if (p.Slots <= seen) return true;
                _indoorSeen[p.Name] = p.Slots;
                if (_indoorViews.TryGetValue(p.Name, out IndoorView canceled))
                    StopIndoorNative(canceled);
                _indoorViews.Remove(p.Name);
                return true;
            }
            NpcIndoorState state = NpcIndoorState.Decode(p.Data);
            // Snapshots whose name or Id differ from the packet header, or whose revision is not
            // newer than seen, are ignored.
            if (state.Move.Name != p.Name || state.Move.Id != p.Id || state.Move.Revision <= seen) return true;
            // A new Id under the same name replaces the view and stops the old native actor. A new
            // name is refused once IndoorLimit views exist.
            if (!_indoorViews.TryGetValue(p.Name, out IndoorView view) || view.State.Move.Id != p.Id)
            {
                if (view == null && _indoorViews.Count >= IndoorLimit) return true;
                StopIndoorNative(view);
                view = new IndoorView();
                _indoorViews[p.Name] = view;
            }
            _indoorSeen[p.Name] = state.Move.Revision;
            view.State = state;
            // A new epoch means a new driver round, so the local frame sequence, the yielded flag
            // and the frame timer start over.
            if (view.Epoch != state.Move.Epoch)
            {
                view.Epoch = state.Move.Epoch;
                view.Sequence = 0;
                view.Yielded = false;
                view.Pulse = 0;
            }
            if (view.Native != null) view.Native.Accept(state, _wire.Owner);
            return true;
        }

        private void IndoorTalkRequest(string name, bool begin)
        {
            if (_indoorViews.TryGetValue(name, out IndoorView view))
                _wire.Request(new BedPacket { Kind = IndoorTalk, World = _session, Id = view.State.Move.Id, Flag = begin });
        }

        /// <summary>
        /// Any exception in the indoor tick cancels the host sessions, clears all local state and
        /// disables the feature. TickIndoor enables it again only when _session changes.
        /// </summary>
        private void TickIndoorSafe()
        {
            try { TickIndoor(); }
            catch (Exception ex)
            {
                if (_wire.IsHost) CancelIndoor();
                ResetIndoor();
                _indoorDisabled = true;
                Debug.LogWarning("Indoor leisure paused safely: " + ex);
                PropertyMessage("Currently unsupported indoor activity. Your spouse will stay at home.");
            }
        }

        /// <summary>
        /// Host-side tick for one session. It cancels sessions that no longer qualify, expires
        /// talks and silent drivers, and moves time-based state forward. It publishes after each
        /// change it makes.
        /// </summary>
        private void TickIndoorSession(IndoorSession session, double now, bool daytime)
        {
            NpcIndoorState state = session.State;
            NpcReturnState move = state.Move;
            if (!daytime || state.Day != TimeOffDay || !IndoorPlan(move.Owner, move.Name, state.Home, true)
                || !_wire.AllFeatures(IndoorFeature) || IndoorReturnBusy(move.Name)
                || !IndoorOwnerAvailable(move.Owner, move.Name, now))
            { CancelIndoorNpc(move.Name); return; }
            // A talk ends after its 3-second hold runs out without a refresh, or when the talker
            // stops being eligible.
            if (session.TalkActor != int.MinValue && (now >= session.TalkUntil
                || !IndoorEligible(session, session.TalkActor, now)))
            {
                session.TalkActor = int.MinValue;
                move.Talker = "";
                state.Next = Math.Max(state.Next, now + 3);
                PublishIndoorSession(session);
            }
            // A driver silent for 1.5 seconds or more loses the role, and the epoch bump drops its
            // late frames.
            if (session.Actor != int.MinValue && now - session.Heard >= 1.5)
            {
                session.Ready.Remove(session.Actor);
                session.Actor = int.MinValue;
                move.Driver = ""; move.Epoch++; move.Sequence = 0;
                PublishIndoorSession(session);
            }
            ChooseIndoorDriver(session, now);
            RefreshIndoorCompany(session, now);
            // Clock is the last time this session's timers were advanced; elapsed is clamped so it
            // is never negative.
            double elapsed = Math.Max(0, now - session.Clock);
            session.Clock = now;
            bool paused = !GameManager.Multiplayer && NpcIndoorNative.Paused;
            // While the single-player game is paused, or during a talk, Next and any pending Turn
            // are shifted forward by elapsed, so timers keep their remaining time.
            if (paused || move.Talker != "")
            {
                state.Next += elapsed;
                if (state.Turn <= 0) return;
                state.Turn += elapsed;
                return;
            }
            // With no driver, the host moves the NPC itself. Advance returns unused time as Debt,
            // which is carried into the next tick.
            if (move.Talker == "" && session.Actor == int.MinValue && !state.Idle)
            {
                session.Debt = move.Advance(elapsed + session.Debt);
                if (state.Idle) { state.Arrive(now); PublishIndoorSession(session); }
            }
            // Because && binds tighter than ||, a forced rest happens when a wait runs past Next,
            // or when any non-idle state runs 20 seconds past Next.
            if (!state.Idle && move.Phase == NpcReturnPhase.Waiting && now >= state.Next
                || !state.Idle && now >= state.Next + 20)
            {
                state.Rest(now, true);
                PublishIndoorSession(session);
            }
            if (state.Performing && state.AdvanceBed(now))
                PublishIndoorSession(session);
            // Idle decisions are made only while a driver exists, since the driver has to carry
            // out the resulting moves and furniture use.
            if (!state.Idle || session.Actor == int.MinValue) return;
            if (state.Performing) return;
            // When Next passes, an open pick round ends with Trip. Otherwise a new round opens by
            // bumping Choice, which makes the driver propose furniture, and the proposal has 3
            // seconds to arrive.
            if (now >= state.Next)
            {
                if (state.Picking) state.Trip(now);
                else { state.Picking = true; state.Choice++; state.Turn = 0; state.Next = now + 3; }
                PublishIndoorSession(session);
                return;
            }
            if (state.Turn <= 0 || now < state.Turn) return;
            // The NPC turns by one quarter step on even rounds and by two on odd rounds. For
            // example, Facing 3 on an odd round gives (3+1+1)%4 = 1.
            move.Facing = (byte)((move.Facing + 1 + state.Round % 2) % 4);
            state.Turn = 0;
            PublishIndoorSession(session);
        }

        /// <summary>
        /// Client tick for one view. It creates the native actor when ready and reports readiness.
        /// As driver it sends frames, or yields once when no longer ready, then ticks the actor,
        /// its furniture and its talk state.
        /// </summary>
        private void TickIndoorView(IndoorView view, double now, bool daytime)
        {
            NpcIndoorState current = view.State;
            bool ready = daytime && NpcIndoorNative.Ready(current)
                && IndoorPlan(current.Move.Owner, current.Move.Name, current.Home, false);
            if (view.Native == null && ready)
            {
                view.Native = new NpcIndoorNative(current, begin => IndoorTalkRequest(current.Move.Name, begin),
                    () => TimeOffLabel(current.Move.Name), () => ChooseTimeOff(current.Move.Name));
                view.Native.Accept(current, _wire.Owner);
            }
            ready = ready && view.Native != null;
            // Readiness is sent on every change and at least every 0.5 seconds, which keeps the
            // host's 2-second eligibility window current.
            if (ready != view.Ready || now >= view.Presence)
            {
                view.Ready = ready;
                view.Presence = now + 0.5;
                _wire.Request(new BedPacket { Kind = IndoorReady, World = _session, Id = current.Move.Id, Flag = ready });
            }
            if (view.Native == null) return;
            // When not ready, this sends one final frame as a yield. When ready, frames go out
            // every 0.5 seconds while idle or waiting and every 0.1 seconds while moving.
            if (current.Move.Driver == _wire.Owner && !view.Yielded && (!ready || now >= view.Pulse))
            {
                NpcReturnState captured = view.Native.Capture(current);
                captured.Sequence = ++view.Sequence;
                view.Pulse = now + (current.Idle || captured.Phase == NpcReturnPhase.Waiting ? 0.5 : 0.1);
                _wire.Request(new BedPacket { Kind = ready ? IndoorFrame : IndoorYield,
                    World = _session, Id = current.Move.Id, Data = captured.Encode() });
                if (!ready) { view.Yielded = true; view.Native.StopDriving(); }
            }
            view.Native.Tick(now, _wire.Owner);
            TickFurnitureView(view, now, ready);
            bool talking = view.Native.Talking;
            // The talker repeats its talking state every 0.5 seconds or on change, which keeps the
            // host's 3-second talk hold alive.
            if (current.Move.Talker == _wire.Owner && (talking != view.WasTalking || now >= view.TalkPulse))
            {
                view.WasTalking = talking; view.TalkPulse = now + 0.5;
                IndoorTalkRequest(current.Move.Name, talking);
            }
            // The native actor is dropped when it is not ready and the player is in another scene,
            // but not during a scene change.
            if (!ready && !GameManager.SceneTransitioning
                && current.Move.Scene != ScenePortalManager.ActiveSceneIndex) StopIndoorNative(view);
        }

        /// <summary>
        /// Per-frame driver for both roles. It resets when the session changes, sends the owner
        /// heartbeat, runs host sessions, requests starts for plans that lack a view, and ticks
        /// each local view.
        /// </summary>
        private void TickIndoor()
        {
            if (!NpcSettingsActive) return;
            if (_indoorWorld != _session) { ResetIndoor(); _indoorWorld = _session; _indoorDisabled = false; }
            if (_indoorDisabled) return;
            if (!_wire.Ready) { if (_wire.IsHost) CancelIndoor(); ClearIndoorViews(); return; }
            double now = NetworkTime.time;
            DayCycle local = DayCycle.Instance;
            bool daytime = local != null && !local.MiddleOfNight && !local.TransitioningDays && local.Time.Hour >= 6;
            if (now >= _indoorOwnerPulse)
            {
                _indoorOwnerPulse = now + 0.5;
                SpouseTimeOffPlan mine = _timeOffView.For(_wire.Owner);
                // The heartbeat's Flag tells the host the owner is busy at night, during a stay or
                // stage, or while the native side reports the spouse busy. The host then cancels
                // that spouse's session.
                if (mine != null && mine.Active && NpcWeddingPlan.Supported(mine.Spouse))
                    _wire.Request(new BedPacket { Kind = IndoorOwner, World = _session,
                        Flag = !daytime || _spouseStay != null || _spouseStage != null
                            || NpcIndoorNative.Busy(mine.Spouse) });
            }
            if (_wire.IsHost)
            {
                // Sessions are copied first because TickIndoorSession can remove entries from
                // _indoors.
                _indoorTickSessions.Clear();
                foreach (IndoorSession session in _indoors.Values) _indoorTickSessions.Add(session);
                foreach (IndoorSession session in _indoorTickSessions)
                    TickIndoorSession(session, now, daytime);
            }
            // Start requests go out every 2 seconds at most, and only for plans without a view
            // that are not marked unavailable. The host rejects duplicates and tests every start
            // condition again.
            if (daytime && TimeOffNative != null && now >= _indoorRequest)
            {
                _indoorRequest = now + 2;
                foreach (SpouseTimeOffPlan plan in _timeOffView.Plans)
                    if (!_indoorViews.ContainsKey(plan.Spouse) && !_indoorUnavailable.Contains(plan.Spouse)
                        && IndoorPlan(plan.Owner, plan.Spouse, plan.Home, false))
                {
                    PropertyRecord home = TimeOffHome(plan.Owner, plan.Spouse, plan.Home, false);
                    string sceneName = "Tier3House" + home.Number;
                    if (!NpcIndoorNative.Start(plan.Spouse, sceneName, out Vector2 start, out byte facing)) continue;
                    // The snapshot starts idle and Arrived at the native start point, with Origin
                    // equal to At as the host requires. The Id is a new GUID in "N" format.
                    NpcIndoorState snapshot = new NpcIndoorState
                    {
                        Home = plan.Home, Day = TimeOffDay, Origin = start,
                        Move = new NpcReturnState
                        {
                            Id = Guid.NewGuid().ToString("N"), Owner = plan.Owner, Name = plan.Spouse,
                            SceneName = sceneName, Scene = ScenePortalManager.ActiveSceneIndex,
                            Bed = new AutomationAnchor { Scene = ScenePortalManager.ActiveSceneIndex },
                            At = start, Home = start, Facing = facing, Phase = NpcReturnPhase.Arrived
                        }
                    };
                    _wire.Request(new BedPacket { Kind = IndoorStart, World = _session,
                        Id = snapshot.Move.Id, Data = snapshot.Encode() });
                }
            }
            // Views are copied first because a failing view is stopped and marked unavailable
            // while the loop runs.
            _indoorTickViews.Clear();
            foreach (IndoorView item in _indoorViews.Values) _indoorTickViews.Add(item);
            foreach (IndoorView view in _indoorTickViews)
                if (!_indoorUnavailable.Contains(view.State.Move.Name)) try
                {
                    TickIndoorView(view, now, daytime);
                }
                catch (Exception ex)
                {
                    // A failing view is shut down and marked unavailable until reset, and the host
                    // is told the view is no longer ready, so another client can drive.
                    StopIndoorNative(view);
                    _indoorUnavailable.Add(view.State.Move.Name);
                    _wire.Request(new BedPacket { Kind = IndoorReady, World = _session, Id = view.State.Move.Id, Flag = false });
                    Debug.LogWarning("Indoor presentation currently unsupported for " + view.State.Move.Name + ": " + ex);
                }
        }

        private void ClearIndoorViews()
        {
            foreach (IndoorView view in _indoorViews.Values) StopIndoorNative(view);
            _indoorViews.Clear(); _indoorSeen.Clear();
        }

        /// <summary>
        /// Clears all client and host indoor state and counters and records the current session as
        /// the indoor world.
        /// </summary>
        private void ResetIndoor()
        {
            ClearIndoorViews();
            _indoors.Clear(); _indoorOwners.Clear(); _indoorUnavailable.Clear();
            _indoorTickSessions.Clear(); _indoorTickViews.Clear();
            _indoorRevision = 0;
            _indoorRequest = _indoorOwnerPulse = 0;
            _indoorWorld = _session;
        }

        /// <summary>
        /// The field is cleared before Dispose, so the view never keeps the old native actor even
        /// when Dispose throws.
        /// </summary>
        private static void StopIndoorNative(IndoorView view)
        {
            if (view == null) return;
            NpcIndoorNative native = view.Native;
            view.Native = null;
            if (native != null) try { native.Dispose(); }
            catch (Exception ex) { Debug.LogWarning("Indoor actor cleanup: " + ex.Message); }
        }

        /// <summary>
        /// Records a permit for a spouse return trip requested as "LifeSpouse", with the spouse
        /// name sent as UTF-8 in Extra (128 bytes at most). It first pauses the owner's indoor
        /// session.
        /// </summary>
        private void PermitNpcReturn(int actor, BedPacket request, BedReservation claim)
        {
            if (!NpcSettingsActive || request.Name != "LifeSpouse" || request.Extra == null
                || request.Extra.Length > 128) return;
            string name = Encoding.UTF8.GetString(request.Extra);
            if (!NpcWeddingPlan.Supported(name)) return;
            PauseIndoorForReturn(_wire.PeerOwner(actor), name);
            // Permits from earlier days are pruned, and each actor keeps at most one. New permits
            // are refused once 64 exist.
            foreach (KeyValuePair<string, ReturnPermit> old in new List<KeyValuePair<string, ReturnPermit>>(_returnPermits))
                if (old.Value.Day < TimeOffDay || old.Value.Actor == actor) _returnPermits.Remove(old.Key);
            if (_returnPermits.Count >= 64) return;
            // The permit is keyed by the claim token and dated one day past TimeOffDay.
            _returnPermits[claim.Token] = new ReturnPermit
            {
                Actor = actor, Owner = _wire.PeerOwner(actor), Name = name,
                Bed = claim.Bed, Spot = claim.Geometry.Spot(1), Day = TimeOffDay + 1
            };
        }
    }
}
