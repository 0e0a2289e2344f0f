/*
 * Runs the player-to-player engagement handshake between a proposer, a recipient and the host, and
 * answers furniture and companion questions for NPC spouses indoors. Clients keep their own stage
 * (Intent, Pending, Consent, Engaged) in a character save and re-send it every two seconds. The
 * host keeps short-lived Proposal entries and a saved ledger of MarriageGrant records, and
 * re-sends Take or Commit until each partner acknowledges. The order is: Request, then Offer, then
 * Answer, then Take, where the proposer spends the ring, then Taken, then Commit, then Ack. Any
 * load failure sets _marriageError, which turns the whole feature off.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using Wish;

namespace MelveLin
{
    public sealed partial class BedRuntime : MonoBehaviour
    {
        /// <summary>
        /// Clears every piece of in-memory proposal state, including the host tables and the retry
        /// timer, without touching saved data.
        /// </summary>
        void ResetMarriage() { ResetNpcWedding();

// Resetting the wedding state first leaves no wedding flow pointing at a proposal that is about to
// be dropped.
ResetWedding();
            if (_marriagePrompt != null) _marriagePrompt.Dispose();
            _marriagePrompt = null; _marriageOffer = null; _proposals.Clear();
            // Setting the timer to zero lets the next tick re-send state at once instead of
            // waiting two seconds.
            _marriageClosed.Clear(); _marriageAcks.Clear(); _marriageProfiles.Clear(); _nextMarriage = 0; }
        void LoadMarriage(GameSave save) {
            // Clearing the error flag here means a successful reload brings the feature back after
            // an earlier failure.
            ResetMarriage(); _marriageError = false;
            try {
                _marriage = MarriageState.Load(save.GetProgressStringCharacter(MarriageKey));
                // A stored record is rejected when there is no current life pair, the pair
                // differs, or the local owner has no role in it. Throwing here sets _marriageError
                // rather than acting on a partnership that no longer applies.
                foreach (var r in new [] { _marriage.Intent, _marriage.Pending, _marriage.Consent, _marriage.Engaged })
                    if (r != null && (_lifePair == null || !r.Pair.Same(_lifePair) || r.Pair.Role(_wire.Owner) == 0))
                        throw new InvalidOperationException("Engagement belongs to another partnership.");
                // Only the host keeps the engagement ledger, so clients stop after loading their
                // own state.
                if (!_wire.IsHost) return;
                // The world-suffixed character copy is preferred, and the world-wide value is the
                // fallback when that copy is empty.
                string stored = save.GetProgressStringCharacter(MarriageBookKey + "." + _giftWorld);
                _marriageBook = MarriageBook.Load(string.IsNullOrEmpty(stored) ? save.GetProgressStringWorld(MarriageBookKey) : stored);
                // Keeps the text that was last loaded or saved so that a failed later save can
                // roll back to it.
                _marriageBookSaved = _marriageBook.Saved;
            } catch (Exception e) { _marriageError = true; Debug.LogWarning("Player proposals retained but unavailable: " + e.Message); }
        }
        void SaveMarriage() { SaveLifeCharacter(MarriageKey, _marriage.Saved); }
        /// <summary>
        /// Writes the ledger both to a character key scoped by world and to the world save, so
        /// either copy can restore it on load.
        /// </summary>
        void SaveMarriageBook() {
            GameSave save = SingletonBehaviour<GameSave>.Instance;
            string old = save.GetProgressStringWorld(MarriageBookKey);
            try {
                string current = _marriageBook.Saved;
                SaveLifeCharacter(MarriageBookKey + "." + _giftWorld, current);
                save.SetProgressStringWorld(MarriageBookKey, current, true); _marriageBookSaved = current;
            } catch { _marriageBook = MarriageBook.Load(_marriageBookSaved); save.SetProgressStringWorld(MarriageBookKey, old, true); throw; }
        }
        /// <summary>
        /// Refuses while any handshake stage, offer, wedding trip or wedding offer is active, so a
        /// player has at most one proposal in flight. The target must be nearby and in the roster
        /// as the owner's current partner.
        /// </summary>
        internal bool CanProposePlayer(uint id) {
            if (_marriageError || !_settings.PlayerMarriageEnabled || !SocialNearby(id) ||
                _lifePair == null || _marriage.Engaged != null || _marriage.Pending != null ||
                _marriage.Intent != null || _marriage.Consent != null || _marriageOffer != null || _weddingTrip != null || _weddingOffer != null) return false;
            LifePlayerRow row = _lifeRoster.Find(r => r.NetId == id);
            return row != null && row.Owner == _lifePair.Other(_wire.Owner);
        }
        internal void ProposeToPlayer(uint id) {
            if (!CanProposePlayer(id) || !PreviewCanControl()) return;
            // Only the ring's presence is checked here. The ring is spent later, in the
            // ProposeTake handling, once the host has accepted the answer.
            if (!MarriageNative.HasRing) { GiftNative.Notice("Carry a vanilla Engagement Ring to propose to your partner.", MarriageNative.Ring); return; }
            string previous = _marriage.Saved;
            try {
                // The pair is cloned through Saved and Load so the record keeps its own copy. The
                // day and scene are later checked by the host against the current day and both
                // players' reported areas.
                _marriage.Intent = new Engagement { Id = Guid.NewGuid().ToString("N"), World = _giftWorld,
                    Proposer = _wire.Owner, Pair = LifePair.Load(_lifePair.Saved), Day = GameDay,
                    Scene = ScenePortalManager.ActiveSceneIndex };
                // Zeroing the timer makes the next tick send ProposeRequest right away.
                SaveMarriage(); _nextMarriage = 0;
                GiftNative.Notice("Proposal sent to " + _lifePair.NameFor(_lifePair.Other(_wire.Owner)) + ".", MarriageNative.Ring);
            } catch (Exception e) { _marriage = MarriageState.Load(previous); GiftNative.Notice("Proposal could not be saved: " + e.Message, 0); }
        }
        /// <summary>
        /// Client-to-host message carrying the whole encoded record. The host checks that the
        /// record's Id matches the packet Id.
        /// </summary>
        void MarriageRequest(byte kind, Engagement record, bool flag = false) {
            _wire.Request(new BedPacket { Kind = kind, World = _session, Id = record.Id, Data = record.Encode(), Flag = flag });
        }
        /// <summary>
        /// Host-to-player message. It is dropped silently when the owner has no connected actor
        /// (int.MinValue).
        /// </summary>
        void MarriageSend(byte kind, Engagement record, string owner, string message = null) {
            int actor = GiftActor(owner);
            MarriageGrant grant = _marriageBook.For(record.Pair.Id);
            // Extra carries the ledger's accepted day when a grant exists, otherwise the proposal
            // day. The client reads it only when it is 8 bytes long.
            if (actor != int.MinValue) _wire.Send(actor, new BedPacket { Kind = kind, World = _session,
                Id = record.Id, Data = record.Encode(), Name = message, Extra = BitConverter.GetBytes(grant == null ? record.Day : grant.AcceptedDay) });
        }
        void AnswerProposal(bool yes) {
            Engagement record = _marriageOffer;
            if (record == null) return;
            string previous = _marriage.Saved;
            try {
                // Consent is saved before the answer goes out, so an acceptance survives a restart
                // and the tick re-sends it until Commit arrives.
                if (yes) { _marriage.Consent = record; SaveMarriage(); }
                MarriageRequest(ProposeAnswer, record, yes);
                // A declined Id is recorded as closed, so re-sent offers for it are auto-declined.
                if (!yes) _marriageClosed.Add(record.Id);
                if (_marriagePrompt != null) _marriagePrompt.Dispose();
                _marriagePrompt = null; _marriageOffer = null;
            } catch (Exception e) { _marriage = MarriageState.Load(previous); GiftNative.Notice("Proposal response could not be saved: " + e.Message, 0); }
        }
        /// <summary>
        /// Throws unless the record's world and pair match the host's copy for the proposer and
        /// both actors are present with feature bit 64 in the record's scene. The two player
        /// positions must also be within 2.5 units of each other, since 6.25 is 2.5 squared.
        /// </summary>
        void ProposalNear(int actor, Engagement record) {
            int recipient = GiftActor(record.Recipient);
            Wish.NetworkGamePlayer player = _wire.PlayerFor(actor), other = recipient == int.MinValue ? null : _wire.PlayerFor(recipient);
            LifePair world = _lifeBook.For(record.Proposer);
            if (record.World != _giftWorld || world == null || !world.Same(record.Pair) || player == null || other == null || player.player == null || other.player == null ||
                !_wire.ActorFeatures(actor, 64) || !_wire.ActorFeatures(recipient, 64) ||
                !_wire.InReportedArea(actor, record.Scene) || !_wire.InReportedArea(recipient, record.Scene) ||
                (player.player.transform.position - other.player.transform.position).sqrMagnitude > 6.25f)
                throw new InvalidOperationException("Both selected partners must allow Marriage and be nearby in the same area.");
        }
        /// <summary>
        /// Ends a waiting proposal on the host. The Id is marked closed and both partners are told,
        /// so their clients drop Intent or Consent.
        /// </summary>
        void StopProposal(Proposal pending, string message) {
            _proposals.Remove(pending.Record.Id); _marriageClosed.Add(pending.Record.Id);
            MarriageSend(ProposeNotice, pending.Record, pending.Record.Proposer, message);
            MarriageSend(ProposeNotice, pending.Record, pending.Record.Recipient, message);
        }
        /// <summary>
        /// Per-frame driver. Host proposal upkeep and the local offer prompt run every frame, and
        /// the rest is throttled to once every two seconds.
        /// </summary>
        void TickMarriageSafe() {
            if (_marriageError) return;
            try {
                if (_wire.IsHost) {
                    // A copy of the values is iterated because StopProposal removes entries from
                    // the dictionary.
                    foreach (var pending in new List<Proposal>(_proposals.Values)) {
                        // A proposal ends after its 60-second window or as soon as either partner
                        // has no connected actor. Otherwise the offer is re-sent to the recipient
                        // every two seconds.
                        if (Time.unscaledTime > pending.Until || GiftActor(pending.Record.Proposer) == int.MinValue || GiftActor(pending.Record.Recipient) == int.MinValue)
                            StopProposal(pending, "Proposal expired. The Engagement Ring was not used.");
                        else if (Time.unscaledTime >= pending.Next) { pending.Next = Time.unscaledTime + 2; MarriageSend(ProposeOffer, pending.Record, pending.Record.Recipient); }
                    }
                }
                if (_marriageOffer != null) {
                    // A pending offer is declined when interaction or marriage is turned off, its
                    // 60 seconds run out, or the prompt was closed without a choice.
                    if (!_settings.PlayerInteractionEnabled || !_settings.PlayerMarriageEnabled || Time.unscaledTime > _marriageOfferUntil || (_marriagePrompt != null && !_marriagePrompt.Open)) AnswerProposal(false);
                    else if (_marriagePrompt == null && PreviewCanControl()) _marriagePrompt = new GoodnightPrompt(_marriageOffer.Pair.NameFor(_marriageOffer.Proposer) + " is proposing to you with an Engagement Ring.\nWill you accept?", new [] { "Accept", "Decline" }, choice => { _marriagePrompt = null; AnswerProposal(choice == 0); });
                }
                if (Time.unscaledTime < _nextMarriage) return;
                _nextMarriage = Time.unscaledTime + 2;
                // Host retransmit. An uncommitted grant keeps asking the proposer to take the
                // ring. A committed grant keeps sending Commit to each partner whose Ack has not
                // arrived, keyed by record Id plus owner.
                if (_wire.IsHost) foreach (MarriageGrant grant in _marriageBook.Grants) if (!_lifeBook.IsEnded(grant.Record.Pair)) {
                    if (!grant.Committed) MarriageSend(ProposeTake, grant.Record, grant.Record.Proposer);
                    else foreach (string owner in new [] { grant.Record.Proposer, grant.Record.Recipient })
                        if (!_marriageAcks.Contains(grant.Record.Id + owner)) MarriageSend(ProposeCommit, grant.Record, owner);
                    // Wedding rewards are sent only for grants whose WeddingId is not an empty
                    // string.
                    if (grant.WeddingId != "") SendWeddingRewards(grant);
                }
                if (!_wire.Connected) return;
                // Pending means the ring is already spent, so Taken is re-sent instead of the
                // original Request. Both are limited to records made in the current world.
                if (_marriage.Pending != null && _marriage.Pending.World == _giftWorld) MarriageRequest(ProposeTaken, _marriage.Pending);
                else if (_marriage.Intent != null && _marriage.Intent.World == _giftWorld) MarriageRequest(ProposeRequest, _marriage.Intent);
                if (_marriage.Consent != null && _marriage.Consent.World == _giftWorld) MarriageRequest(ProposeAnswer, _marriage.Consent, true);
                // The engaged record and wedding profile go to the host even across worlds, which
                // lets a host rebuild a missing ledger entry from both partners' profiles.
                if (_marriage.Engaged != null) _wire.Request(new BedPacket {
                    Kind = ProposeProfile, World = _session, Id = _marriage.Engaged.Id, Data = _marriage.Engaged.Encode(),
                    Name = _marriage.WeddingId, Extra = WeddingProfileBytes()
                });
            } catch (Exception e) { Debug.LogWarning("Player proposal waiting safely: " + e.Message); _nextMarriage = Time.unscaledTime + 3; }
        }
        /// <summary>
        /// Host handler. It returns false only for packet kinds outside the marriage range, so
        /// other handlers can take those. Every marriage packet is consumed, even when ignored.
        /// </summary>
        bool ServerMarriage(int actor, BedPacket packet) {
            if (packet.Kind < ProposeRequest || packet.Kind > ProposeProfile) return false;
            Engagement incoming = null;
            try {
                if (_marriageError || _wire.PlayerFor(actor) == null) return true;
                incoming = Engagement.Read(packet.Data);
                string owner = _wire.PeerOwner(actor);
                // The packet Id must match the record, and the sender must be one of the record's
                // partners, so a player cannot act for another couple.
                if (incoming.Id != packet.Id || incoming.Pair.Role(owner) == 0) return true;
                if (_lifeBook.IsEnded(incoming.Pair)) return true;
                MarriageGrant old = _marriageBook.For(incoming.Pair.Id);
                if (packet.Kind == ProposeAck) {
                    // Acks count only for a committed grant holding the same record. Counted Acks
                    // stop the Commit retransmit in the tick.
                    if (old != null && old.Committed && old.Record.Same(incoming)) _marriageAcks.Add(incoming.Id + owner);
                    return true;
                }
                if (packet.Kind == ProposeProfile) {
                    LifePair world = _lifeBook.For(owner);
                    if (world == null || !world.Same(incoming.Pair)) return true;
                    _marriageProfiles[owner] = incoming; ReadWeddingProfile(owner, incoming, packet);
                    // When the ledger lacks the couple and both partners have sent matching
                    // engaged records, a committed grant is rebuilt. The ledger is capped at 256
                    // grants.
                    if (old == null && _marriageProfiles.TryGetValue(incoming.Pair.Other(owner), out Engagement other) &&
                        other.Same(incoming) && _marriageBook.Grants.Count < 256) {
                        _marriageBook.Grants.Add(new MarriageGrant { Record = incoming, Committed = true, AcceptedDay = WeddingAcceptedDay(incoming) }); SaveMarriageBook(); }
                    RestoreWeddingMarriage(incoming); return true;
                }
                // Every stage after Profile is accepted only for records made in this host's
                // world.
                if (incoming.World != _giftWorld) return true;
                if (packet.Kind == ProposeRequest) {
                    if (owner != incoming.Proposer) return true;
                    if (old != null) {
                        // A repeated request for a record already in the ledger gets the next
                        // expected step again instead of a new proposal.
                        if (old.Record.Same(incoming)) { MarriageSend(old.Committed ? ProposeCommit : ProposeTake, incoming, owner); return true; }
                        // A different record may replace an existing grant only after that grant's
                        // ceremony is complete.
                        if (!old.CeremonyComplete) throw new InvalidOperationException("You already have an engagement or accepted proposal.");
                    }
                    if (_marriageClosed.Contains(incoming.Id)) throw new InvalidOperationException("Proposal is closed. Try proposing again.");
                    if (_proposals.ContainsKey(incoming.Id)) return true;
                    ProposalNear(actor, incoming);
                    // The record must be from today's game day. At most 32 proposals may wait at
                    // once, and each couple may have only one.
                    if (incoming.Day != GameDay || _proposals.Count >= 32) throw new InvalidOperationException("Proposal expired or unavailable.");
                    foreach (Proposal other in _proposals.Values) if (other.Record.Pair.Id == incoming.Pair.Id) throw new InvalidOperationException("A proposal is already waiting for this couple.");
                    // The pair is replaced with the host's own stored copy, so later Same checks
                    // compare against host data.
                    incoming.Pair = LifePair.Load(_lifeBook.For(incoming.Proposer).Saved);
                    _proposals[incoming.Id] = new Proposal { Record = incoming, Until = Time.unscaledTime + 60 };
                } else if (packet.Kind == ProposeAnswer) {
                    if (owner != incoming.Recipient) return true;
                    if (old != null) {
                        if (old.Record.Same(incoming)) { if (old.Committed) MarriageSend(ProposeCommit, incoming, owner); return true; }
                        // A stale answer for a couple whose current grant differs and is still
                        // mid-ceremony is ignored without a reply.
                        if (!old.CeremonyComplete) return true;
                    }
                    Proposal pending;
                    if (!_proposals.TryGetValue(incoming.Id, out pending) || !pending.Record.Same(incoming)) return true;
                    if (!packet.Flag) { StopProposal(pending, "Proposal declined. The Engagement Ring was not used."); return true; }
                    if (Time.unscaledTime > pending.Until) { StopProposal(pending, "Proposal expired. The Engagement Ring was not used."); return true; }
                    // Nearness is checked again at acceptance. If it throws, the proposal stays
                    // open, and the recipient's saved Consent keeps re-sending the answer until
                    // the proposal expires.
                    ProposalNear(GiftActor(incoming.Proposer), incoming);
                    if (old == null && _marriageBook.Grants.Count >= 256) throw new InvalidOperationException("The engagement ledger is full.");
                    if (old == null) _marriageBook.Grants.Add(new MarriageGrant { Record = incoming });
                    else { old.Previous = old.Record; old.PreviousAcceptedDay = old.AcceptedDay; old.Record = incoming; old.Committed = false; old.AcceptedDay = 0; }
                    SaveMarriageBook(); _proposals.Remove(incoming.Id);
                } else if (packet.Kind == ProposeTaken) {
                    // Only the proposer's Taken counts, and it commits once. Later repeats just
                    // re-send Commit to both partners.
                    if (owner == incoming.Proposer && old != null && old.Record.Same(incoming)) {
                        if (!old.Committed) {
                            // Previous is dropped here because the ring has been spent and
                            // rollback is no longer possible.
                            old.Committed = true; old.AcceptedDay = GameDay; old.Previous = null; old.PreviousAcceptedDay = 0; SaveMarriageBook();
                        }
                        MarriageSend(ProposeCommit, incoming, incoming.Proposer); MarriageSend(ProposeCommit, incoming, incoming.Recipient);
                    }
                } else if (packet.Kind == ProposeNotice && owner == incoming.Proposer && old != null && !old.Committed && old.Record.Same(incoming)) {
                    // A no-ring notice from the proposer undoes an uncommitted grant. It is
                    // removed when it was new, or the committed record it replaced comes back.
                    if (old.Previous == null) _marriageBook.Grants.Remove(old);
                    else { old.Record = old.Previous; old.AcceptedDay = old.PreviousAcceptedDay; old.Committed = true; old.Previous = null; old.PreviousAcceptedDay = 0; }
                    SaveMarriageBook(); _marriageClosed.Add(incoming.Id);
                    MarriageSend(ProposeNotice, incoming, incoming.Proposer, "Proposal cancelled: no Engagement Ring available.");
                    MarriageSend(ProposeNotice, incoming, incoming.Recipient, "Proposal cancelled: no Engagement Ring available.");
                }
            } catch (Exception e) { if (incoming != null && packet.Kind == ProposeRequest) MarriageSend(ProposeNotice, incoming, incoming.Proposer, e.Message); else Debug.LogWarning("Proposal will retry: " + e.Message); }
            return true;
        }
        /// <summary>
        /// Client handler with the same kind-range rule as the host. It accepts only records for
        /// the local owner's current life pair.
        /// </summary>
        bool ClientMarriage(BedPacket packet) {
            if (packet.Kind < ProposeRequest || packet.Kind > ProposeProfile) return false;
            try {
                if (_marriageError) return true;
                Engagement incoming = Engagement.Read(packet.Data);
                if (incoming.Id != packet.Id || incoming.Pair.Role(_wire.Owner) == 0 || _lifePair == null || !_lifePair.Same(incoming.Pair)) return true;
                if (packet.Kind == ProposeOffer && incoming.Recipient == _wire.Owner) {
                    // The offer is auto-declined while the player is mid-engagement, has their own
                    // proposal out, has a wedding flow active, already closed this Id, or has the
                    // feature turned off.
                    if (_marriage.Engaged != null && !_marriage.CeremonyComplete || _marriage.Intent != null || _marriage.Pending != null || _weddingTrip != null || _weddingOffer != null || _marriageClosed.Contains(incoming.Id) || !_settings.PlayerInteractionEnabled || !_settings.PlayerMarriageEnabled) MarriageRequest(ProposeAnswer, incoming, false);
                    else if (_marriage.Consent != null && _marriage.Consent.Same(incoming)) MarriageRequest(ProposeAnswer, incoming, true);
                    else if (_marriageOffer == null) {
                        _marriageOffer = incoming; _marriageOfferUntil = Time.unscaledTime + 60;
                    }
                } else if (packet.Kind == ProposeTake && incoming.Proposer == _wire.Owner) {
                    // If the ring was already taken for this record, only the Taken confirmation
                    // is repeated.
                    if (_marriage.Pending != null) { if (_marriage.Pending.Same(incoming)) MarriageRequest(ProposeTaken, incoming); return true; }
                    if (_marriage.Intent == null || !_marriage.Intent.Same(incoming)) return true;
                    // Nothing is done when GiftNative.CanReceive is false. The host's Take
                    // retransmit brings the request back later.
                    if (!GiftNative.CanReceive) return true;
                    if (!MarriageNative.HasRing) { MarriageRequest(ProposeNotice, incoming, false); return true; }
                    string previous = _marriage.Saved;
                    // Pending replaces Intent before the ring is consumed, and SaveMarriage is
                    // passed to ConsumeRing. If that throws, the in-memory state rolls back and
                    // the error reaches the outer log.
                    try { _marriage.Pending = incoming; _marriage.Intent = null; MarriageNative.ConsumeRing(SaveMarriage); }
                    catch { _marriage = MarriageState.Load(previous); throw; }
                    MarriageRequest(ProposeTaken, incoming);
                } else if (packet.Kind == ProposeCommit) {
                    // An already engaged client only acknowledges the same record. It accepts a
                    // new one only after the previous ceremony is complete.
                    if (_marriage.Engaged != null) { if (_marriage.Engaged.Same(incoming)) { MarriageRequest(ProposeAck, incoming); return true; } if (!_marriage.CeremonyComplete) return true; }
                    // The proposer needs a matching Pending, so the ring must have been spent. The
                    // recipient needs a matching Consent.
                    if (incoming.Proposer == _wire.Owner ? _marriage.Pending == null || !_marriage.Pending.Same(incoming) :
                        _marriage.Consent == null || !_marriage.Consent.Same(incoming)) return true;
                    string previous = _marriage.Saved;
                    // The accepted day comes from an 8-byte Extra as an Int64. Otherwise the
                    // proposal day is used, and either way it must pass WeddingPlan.DayValid.
                    try { _marriage.Engaged = incoming; _marriage.AcceptedDay = packet.Extra != null && packet.Extra.Length == 8 ? BitConverter.ToInt64(packet.Extra, 0) : incoming.Day;
                        if (!WeddingPlan.DayValid(_marriage.AcceptedDay)) throw new InvalidOperationException("Invalid engagement date.");
                        _marriage.Intent = _marriage.Pending = _marriage.Consent = null; SaveMarriage(); }
                    catch { _marriage = MarriageState.Load(previous); throw; }
                    if (_marriagePrompt != null) _marriagePrompt.Dispose();
                    _marriagePrompt = null; _marriageOffer = null;
                    // The Ack tells the host to stop re-sending Commit to this owner.
                    MarriageRequest(ProposeAck, incoming);
                    GiftNative.Notice((_marriage.WeddingId == "" ? "You are now engaged to " : "Proposal accepted by ") + incoming.Pair.NameFor(incoming.Pair.Other(_wire.Owner)) + "! Meet Bernard at the dragon statue tomorrow for your wedding.", MarriageNative.Ring);
                } else if (packet.Kind == ProposeNotice && _marriage.Pending == null) {
                    if (_marriage.Engaged != null && _marriage.Engaged.Id == incoming.Id) return true;
                    string previous = _marriage.Saved;
                    // Only Intent or Consent entries with the notice's Id are cleared, and the
                    // state is saved only if something changed.
                    try { bool changed = false; if (_marriage.Intent != null && _marriage.Intent.Id == incoming.Id) { _marriage.Intent = null; changed = true; }
                        if (_marriage.Consent != null && _marriage.Consent.Id == incoming.Id) { _marriage.Consent = null; changed = true; }
                        if (changed) SaveMarriage(); }
                    catch { _marriage = MarriageState.Load(previous); throw; }
                    _marriageClosed.Add(incoming.Id);
                    if (_marriageOffer != null && _marriageOffer.Id == incoming.Id) {
                        if (_marriagePrompt != null) _marriagePrompt.Dispose();
                        _marriagePrompt = null; _marriageOffer = null; }
                    // Shows the host's message, or a default text when none was sent.
                    GiftNative.Notice(packet.Name ?? "Proposal closed.", 0);
                }
            } catch (Exception e) { Debug.LogWarning("Player proposal retained: " + e.Message); _nextMarriage = Time.unscaledTime + 3; }
            return true;
        }
        /// <summary>
        /// True only while NPC settings are active, this runtime is healthy and enabled, it belongs
        /// to the game's current world and character, and both the network link and the NPC
        /// marriage view are ready.
        /// </summary>
        internal bool LynnDialogueReady {
            get {
                GameSave save = SingletonBehaviour<GameSave>.Instance;
                return NpcSettingsActive && !_disposed && !_failed && isActiveAndEnabled && !_lynnUnavailable && _world != null &&
                    save != null && object.ReferenceEquals(_world, save.CurrentWorld) && object.ReferenceEquals(_character, GameSave.CurrentCharacter) &&
                    _wire != null && _wire.Ready && _npcMarriageReady;
            }
        }
        internal string LynnWorld { get { return LynnDialogueReady ? _npcMarriageView.World : ""; } }
        /// <summary>
        /// Returns Unknown when Lynn is not the local spouse or time-off data is missing or failed.
        /// It also returns Unknown when the plan has an effective day greater than 0 that
        /// TimeOffDay has reached. An active plan gives TimeOff, and any other case gives Work.
        /// </summary>
        internal LynnDay LynnCurrentDay() {
            if (!LynnDialogueReady || PropertyHousingNative.LocalSpouse() != "Lynn" || _timeOffError != null || !_timeOffReady) return LynnDay.Unknown;
            SpouseTimeOffPlan plan = _timeOffView.For(_wire.Owner);
            if (plan != null && plan.Spouse == "Lynn") {
                if (plan.EffectiveDay > 0 && TimeOffDay >= plan.EffectiveDay) return LynnDay.Unknown;
                if (plan.Active) return LynnDay.TimeOff;
            }
            return LynnDay.Work;
        }
        /// <summary>
        /// Returns null when Lynn is the local player's own spouse. Otherwise the owner of the
        /// current house is passed on only when that house is a kind-1 home whose housing entry
        /// names Lynn as spouse and points to that home.
        /// </summary>
        internal NpcMarriageProfile LynnVisitor() {
            if (!LynnDialogueReady || PropertyHousingNative.LocalSpouse() == "Lynn") return null;
            string owner = "";
            int number = PropertyHousingBook.HouseNumber(ScenePortalManager.ActiveSceneName);
            if (number >= 0 && PropertyHousingActive) {
                PropertyRecord home = _propertyView.Homes.Find(h => h.Kind == 1 && h.Number == number);
                if (home != null) { PropertyHousingEntry entry = _housingView.For(home.Owner);
                    if (entry != null && entry.Spouse == "Lynn" && entry.Home == home.Id) owner = home.Owner; }
            }
            return _npcMarriageView.Resolve("Lynn", _wire.Owner, owner);
        }

        internal Wish.IInteractable SittingCompanion(Vector3 at) {
            return !_disposed && !_failed ? SpouseGoodnightNative.SeatedCompanion(at) : null;
        }
        /// <summary>
        /// A slot counts as taken by another NPC in the same place and slot. The NPC named by
        /// except is skipped so it does not block its own furniture.
        /// </summary>
        static bool Reserved(NpcIndoorState state, AutomationAnchor source, int slot, string except) {
            return state.Move.Name != except && state.Furniture != null &&
                state.Furniture.Source.SamePlace(source) && state.Furniture.Slot == slot;
        }
        /// <summary>
        /// The host checks its authoritative indoor sessions, and clients check the indoor views
        /// they received.
        /// </summary>
        bool NpcFurnitureReserved(AutomationAnchor source, int slot, string except = null) {
            if (_wire != null && _wire.IsHost) {
                foreach (IndoorSession session in _indoors.Values) if (Reserved(session.State, source, slot, except)) return true;
            } else foreach (IndoorView view in _indoorViews.Values) if (Reserved(view.State, source, slot, except)) return true;
            return false;
        }
        internal bool NpcSeatReserved(SittingSeat seat, int slot) {
            return NpcFurnitureReserved(seat.Source, slot);
        }
        bool NpcBedReserved(AutomationAnchor bed, int slot) {
            return NpcFurnitureReserved(bed, slot);
        }
        /// <summary>
        /// Kind 1 is a seat and anything else is a bed. Both need valid furniture that no other NPC
        /// holds.
        /// </summary>
        bool FurnitureFree(NpcFurniture f, bool server, string npc) {
            if (f == null || !f.Valid || NpcFurnitureReserved(f.Source, f.Slot, npc)) return false;
            if (f.Kind == 1) {
                SittingSeat seat = SittingSeat.Decode(f.Geometry);
                if (!seat.Source.Equals(f.Source) || f.Slot >= seat.Spaces || !NpcFurnitureNative.Supported(seat) ||
                    !NpcSeatProfile.Supports(npc, f.Facing)) return false;
                List<SittingClaim> claims = SittingReservations == null ? null : SittingReservations();
                // A player claim in the same place blocks the seat when it describes a different
                // seat layout or takes the same slot.
                if (claims != null) foreach (SittingClaim claim in claims) if (claim.Seat.Source.SamePlace(f.Source))
                    if (!claim.Seat.Same(seat) || claim.Slot == f.Slot) return false;
            } else {
                // Only Lynn may use beds, and only two-space beds with the slot in range. Item
                // 50436 is excluded.
                if (npc != "Lynn") return false;
                BedGeometry geometry = BedGeometry.Decode(f.Geometry);
                if (geometry.Spaces != 2 || f.Slot >= geometry.Spaces || f.Source.Item == 50436) return false;
                // The host checks actual occupants and clients check the visible ones. A player's
                // exclusive claim, a different layout, or the same slot blocks the bed.
                foreach (BedReservation item in server ? _slots.Occupants : _visible)
                    if (item.Bed.SamePlace(f.Source) && (item.Exclusive || !item.Geometry.Same(geometry) || item.Slot == f.Slot)) return false;
            }
            return true;
        }
        /// <summary>
        /// Finds a player in the NPC's scene who is sitting, or lying in bed while AFK, to serve as
        /// company. Each owner must be a GUID-style id.
        /// </summary>
        NpcFurniture CurrentCompany(NpcIndoorState state) {
            NpcFurniture company = null; List<SittingClaim> claims = SittingReservations == null ? null : SittingReservations();
            if (claims != null) foreach (SittingClaim claim in claims) {
                if (claim.Seat.Source.Scene != state.Move.Scene || !_wire.InReportedArea(claim.Actor, state.Move.Scene)) continue;
                string owner = _wire.PeerOwner(claim.Actor);
                if (!LifePair.GuidId(owner)) continue;
                NpcFurniture candidate = new NpcFurniture { Kind = 1, Source = claim.Seat.Source,
                    Slot = claim.Slot, Geometry = claim.Seat.Encode(), Approach = claim.Root, Visual = claim.Seat.Spot(claim.Slot), Companion = owner };
                // A candidate replaces the current choice only when none is chosen yet or it
                // belongs to the NPC's owner. The owner's claim therefore wins, and an owner's AFK
                // bed found in the second loop replaces an owner's seat from the first.
                if (candidate.Valid && (company == null || owner == state.Move.Owner)) company = candidate;
                if (owner == state.Move.Owner) break;
            }
            foreach (BedReservation claim in _slots.Occupants) {
                if (!claim.Afk || claim.Bed.Scene != state.Move.Scene || !_wire.InReportedArea(claim.Actor, state.Move.Scene)) continue;
                string owner = _wire.PeerOwner(claim.Actor);
                if (!LifePair.GuidId(owner)) continue;
                NpcFurniture candidate = new NpcFurniture { Kind = 2, Source = claim.Bed,
                    Slot = claim.Slot, Geometry = claim.Geometry.Encode(), Approach = claim.Spot, Visual = claim.Spot, Companion = owner };
                if (candidate.Valid && (company == null || owner == state.Move.Owner)) company = candidate;
                if (owner == state.Move.Owner) break;
            }
            return company;
        }
        /// <summary>
        /// Runs at most once per second per session and publishes only when the company or its
        /// companion changes.
        /// </summary>
        void RefreshIndoorCompany(IndoorSession session, double now) {
            if (now < session.CompanyPulse) return;
            session.CompanyPulse = now + 1; NpcIndoorState state = session.State; NpcFurniture company = CurrentCompany(state);
            bool changed = state.Company == null ? company != null : company == null || !state.Company.Same(company) || state.Company.Companion != company.Companion;
            if (changed) {
                state.Company = company;
                // When the NPC's owner becomes company and the NPC is free, its next action moves
                // up to at most three seconds away.
                if (state.Idle && !state.Performing && !state.Picking && state.Move.Talker == "" && company != null && company.Companion == state.Move.Owner) state.Next = Math.Min(state.Next, now + 3);
                PublishIndoorSession(session);
            }
            // While the NPC is on its furniture (beds only at stage 2) within 6 units of its
            // owner's spot, Next is pushed out by 30 seconds whenever it is less than 10 away. For
            // example, with now at 100 and Next at 105, Next becomes 130.
            if (state.Performing && (state.Furniture.Kind != 2 || state.BedStage == 2) && state.Company != null &&
                state.Company.Companion == state.Move.Owner && state.Furniture.Companion == state.Move.Owner && ((Vector2)state.Furniture.Visual - (Vector2)state.Company.Visual).sqrMagnitude <= 36 &&
                state.Next < now + 10) { state.Next = now + 30; PublishIndoorSession(session); }
        }
    }
}
