/*
 * Runs the co-op birthday party feature along with gift ledger loading and saving, gift reset and
 * a proximity check for player interactions. TickBirthday runs every frame on each peer: it opens
 * Join/Invite prompts, tracks the travel timeout, sends heartbeats and, for the celebrant, streams
 * captured frame and view packets. On the host it also calls TickBirthdayHost, which expires
 * members of the single party kept in _birthdayHost. ServerBirthday handles the host side of the
 * packets: it creates the party, sends offers, records replies and relays the celebrant's state to
 * joined guests. ClientBirthday checks the same packet kinds on the receiving side and applies
 * them to shared fields such as _birthdayId, _birthdayOwner, _birthdayOffer and _birthdayTrip.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MelveLin
{
    public sealed partial class BedRuntime : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Per-frame driver for every peer; its branches are ordered so the policy teardown returns
        /// early, and the owner, guest and invited-only cases below are mutually exclusive.
        /// </summary>
        private void TickBirthday()
        {
            SuspendBirthdayPrompt();
            // A held continuation is released at once in single-player; in multiplayer it waits
            // until _birthdayEntryUntil so the celebrant has a window to invite players first.
            if (_birthdayContinue != null && (!Wish.GameManager.Multiplayer || UnityEngine.Time.unscaledTime >= _birthdayEntryUntil))
            {
                ClearBirthdayPrompt();
                ReleaseBirthdayIntro();
                BirthdayOwnerLeaving();
            }
            if (_wire.IsHost)
            {
                // Event policy packed as a bitmask: sync 1, birthday 2, wedding 4. For example
                // sync and weddings on with birthdays off gives 1 | 4 = 5. It is republished only
                // when the mask differs from the last published value.
                int policy =
                    (_settings.OnlineEventsSyncEnabled ? 1 : 0) |
                    (_settings.BirthdayEventsEnabled ? 2 : 0) |
                    (_settings.WeddingEventsEnabled ? 4 : 0);
                if (policy != _eventPolicyPublished)
                    PublishBirthdayPolicy();
                TickBirthdayHost();
            }
            // With birthdays disallowed, every piece of local party state is torn down and the
            // method returns before any prompt can open.
            if (!BirthdayAllowed)
            {
                if (_birthdayOffer.HasValue)
                {
                    BedPacket offer = _birthdayOffer.Value;
                    _birthdayOffer = null;
                    // The Flag is left at its default (false), so the host records this reply as a
                    // decline.
                    _wire.Request(new BedPacket { Kind = BirthdayReply, World = _session, Id = offer.Id });
                }
                ClearBirthdayPrompt();
                ReleaseBirthdayIntro();
                _birthdaySeen = false;
                _birthdayTravelPending = null;
                if (_birthdayOwner) BirthdayOwnerLeaving();
                if (_birthdayTrip != null)
                {
                    // A trip not yet heading back leaves now; one already waiting to return goes
                    // back once trip.Until passes, unless the return is already in progress.
                    if (!_birthdayTrip.ReturnPending) LeaveBirthday();
                    else if (!_birthdayTrip.Returning && UnityEngine.Time.unscaledTime >= _birthdayTrip.Until)
                        ReturnBirthdayGuest();
                }
                else if (_birthdayId != null)
                {
                    // An id without a trip means an accepted invitation or a created party with no
                    // visit under way, so the host is told to drop this player.
                    BirthdayRequest(BirthdayLeave, false);
                    _birthdayId = null;
                }
                return;
            }
            // Drops a prompt that has closed without running its callback, so a new prompt can
            // take its place.
            if (_birthdayPrompt != null && !_birthdayPrompt.Open)
            {
                _birthdayPrompt.Dispose();
                _birthdayPrompt = null;
            }
            // Leaving the party scene outside a transition and without a trip resets the intro
            // flags, so the invite question can be asked again on the next entry.
            if (!BirthdayNative.Here && !Wish.GameManager.SceneTransitioning && _birthdayTrip == null)
            {
                _birthdayIntro = _birthdaySeen = false;
                if (_birthdayOwner) BirthdayOwnerLeaving();
            }
            // The invite question is asked at most once per intro (_birthdaySeen), and only in a
            // connected multiplayer session with the native side ready.
            if (_birthdayIntro && !_birthdaySeen && _birthdayTrip == null &&
                Wish.GameManager.Multiplayer && _wire.Connected && BirthdayNative.Ready &&
                (BirthdayCanPrompt() || BirthdayEntryCanPrompt()))
            {
                _birthdaySeen = true;
                _birthdayPrompt = new GoodnightPrompt(
                    "Invite co-op players to your birthday party?",
                    new[] { "Invite players", "Continue alone" }, choice =>
                    {
                        _birthdayPrompt = null;
                        // Any choice except index 0 ("Invite players") releases the intro. The
                        // conditions are checked again because they may have changed while the
                        // prompt was open.
                        if (choice != 0 || !BirthdayAllowed || !BirthdayNative.Ready || !_wire.Connected)
                        {
                            ReleaseBirthdayIntro();
                            return;
                        }
                        // A fresh 32-hex-digit id, with both sequences reset, so the first frame
                        // and view sent carry Slots 1.
                        _birthdayId = Guid.NewGuid().ToString("N");
                        _birthdayOwner = true;
                        _birthdaySequence = _birthdayReceived = 0;
                        _birthdayCinemaSequence = _birthdayCinemaReceived = 0;
                        _birthdayUntil = UnityEngine.Time.unscaledTime + 10f;
                        _nextBirthdayHeartbeat = _nextBirthdayFrame = _nextBirthdayCinema = 0;
                        // The create Flag becomes the host's WaitingIntro. It is true when a
                        // continuation is held, so the host later sends BirthdayStart to let the
                        // intro proceed.
                        BirthdayRequest(BirthdayCreate, _birthdayContinue != null);
                    }, null, 1, null);
            }
            // A held intro is released once the invite prompt has been answered without this
            // player becoming the owner.
            if (_birthdayContinue != null && _birthdaySeen && _birthdayPrompt == null && !_birthdayOwner)
                ReleaseBirthdayIntro();
            // While the owner waits for guests, this offers a manual start. The host handles
            // BirthdayStart from the celebrant by forcing StartBirthdayIntro.
            if (_birthdayContinue != null && _birthdayOwner && _birthdayPrompt == null && BirthdayEntryCanPrompt())
                _birthdayPrompt = new GoodnightPrompt(
                    "Waiting for invited players to join or decline.",
                    new[] { "Start party now" }, choice =>
                    {
                        _birthdayPrompt = null;
                        BirthdayRequest(BirthdayStart, false);
                        ReleaseBirthdayIntro();
                    }, null, 0, null);
            // An offer is declined automatically when _birthdayUntil passes. That deadline is set
            // 85 s after receipt, 5 s inside the host's 90 s answer window.
            if (_birthdayOffer.HasValue)
            {
                if (UnityEngine.Time.unscaledTime >= _birthdayUntil)
                {
                    BedPacket expired = _birthdayOffer.Value;
                    ClearBirthdayPrompt();
                    _birthdayOffer = null;
                    _wire.Request(new BedPacket { Kind = BirthdayReply, World = _session, Id = expired.Id });
                }
                else if (_birthdayPrompt == null && BirthdayCanPrompt())
                {
                    BedPacket offer = _birthdayOffer.Value;
                    _birthdayPrompt = new GoodnightPrompt(
                        offer.Name + " invited you to their birthday party.",
                        new[] { "Join", "Decline" }, choice =>
                        {
                            _birthdayPrompt = null;
                            // The answer is ignored if the pending offer was cleared or replaced
                            // by another id while the prompt was open.
                            if (!_birthdayOffer.HasValue || _birthdayOffer.Value.Id != offer.Id) return;
                            _birthdayOffer = null;
                            // Joining adopts the party id and allows 60 s for the host's visit
                            // packet. Any other choice is normalised to 1, so the reply Flag is
                            // false.
                            if (choice == 0)
                            {
                                _birthdayId = offer.Id;
                                _birthdayUntil = UnityEngine.Time.unscaledTime + 60f;
                            }
                            else choice = 1;
                            _wire.Request(new BedPacket
                            {
                                Kind = BirthdayReply, World = _session, Id = offer.Id, Flag = choice == 0
                            });
                        }, null, 1, null);
                }
            }
            // A visit packet is held until prompting is possible. If 55 s pass first, this player
            // leaves the party and is told to ask for a new invitation.
            if (_birthdayTravelPending.HasValue)
            {
                if (UnityEngine.Time.unscaledTime >= _birthdayTravelUntil)
                {
                    _birthdayTravelPending = null;
                    BirthdayRequest(BirthdayLeave, false);
                    _birthdayId = null;
                    BirthdayMessage("Entry expired. Close menus and ask for another invitation.");
                }
                else if (BirthdayCanPrompt())
                {
                    BedPacket p = _birthdayTravelPending.Value;
                    _birthdayTravelPending = null;
                    BeginBirthdayVisit(p);
                }
            }
            // Owner duties: a heartbeat every 1 s keeps the host's 12 s party timeout alive, and
            // leaving the party scene ends ownership.
            if (_birthdayOwner)
            {
                if (UnityEngine.Time.unscaledTime >= _nextBirthdayHeartbeat)
                {
                    _nextBirthdayHeartbeat = UnityEngine.Time.unscaledTime + 1f;
                    BirthdayRequest(BirthdayJoined, false);
                }
                if (!BirthdayNative.Here && !Wish.GameManager.SceneTransitioning)
                    BirthdayOwnerLeaving();
                else if (_birthdayMembers.Count > 1 &&
                    UnityEngine.Time.unscaledTime >= _nextBirthdayFrame && BirthdayNative.Ready)
                {
                    _nextBirthdayFrame = UnityEngine.Time.unscaledTime + 0.4f;
                    BirthdayFrame frame = BirthdayNative.Capture();
                    if (frame != null)
                        _wire.Request(new BedPacket
                        {
                            Kind = BirthdaySnapshot,
                            World = _session,
                            Id = _birthdayId,
                            Slots = ++_birthdaySequence,
                            Source = new AutomationAnchor { Scene = Wish.ScenePortalManager.ActiveSceneIndex },
                            Data = frame.Encode()
                        });
                }
                // View packets go out every 0.1 s, but not while a continuation is held.
                if (_birthdayMembers.Count > 1 && _birthdayContinue == null &&
                    UnityEngine.Time.unscaledTime >= _nextBirthdayCinema && BirthdayNative.Ready)
                {
                    _nextBirthdayCinema = UnityEngine.Time.unscaledTime + 0.1f;
                    BirthdayCinema cinema = BirthdayCinemaNative.Capture();
                    if (cinema != null)
                        _wire.Request(new BedPacket
                        {
                            Kind = BirthdayView,
                            World = _session,
                            Id = _birthdayId,
                            Slots = ++_birthdayCinemaSequence,
                            Source = new AutomationAnchor { Scene = Wish.ScenePortalManager.ActiveSceneIndex },
                            Data = cinema.Encode()
                        });
                }
            }
            else if (_birthdayTrip != null)
            {
                // Guest side: a pending return waits for trip.Until. Otherwise the trip ends once
                // Until lapses, and Until is refreshed by each applied frame.
                BirthdayTrip trip = _birthdayTrip;
                if (trip.ReturnPending)
                {
                    if (!trip.Returning && UnityEngine.Time.unscaledTime >= trip.Until)
                        ReturnBirthdayGuest();
                }
                else if (UnityEngine.Time.unscaledTime > trip.Until)
                {
                    BirthdayMessage("The party connection ended. Returning.");
                    LeaveBirthday();
                }
                else if (trip.Arrived && !BirthdayNative.Here && !Wish.GameManager.SceneTransitioning)
                {
                    BirthdayRequest(BirthdayLeave, false);
                    _birthdayTrip = null;
                    _birthdayId = null;
                    BirthdayCinemaNative.Release();
                    BirthdayNative.ReleaseGuest();
                }
                else if (trip.Arrived && UnityEngine.Time.unscaledTime >= _nextBirthdayPulse)
                {
                    _nextBirthdayPulse = UnityEngine.Time.unscaledTime + 1f;
                    BirthdayRequest(BirthdayJoined, false);
                }
            }
            else if (_birthdayId != null && UnityEngine.Time.unscaledTime > _birthdayUntil)
            {
                BirthdayRequest(BirthdayLeave, false);
                _birthdayId = null;
                BirthdayMessage("The invitation is no longer available.");
            }
        }
        /// <summary>
        /// Host housekeeping for the open party. It closes the party when birthdays are disallowed,
        /// when the celebrant's actor now belongs to a different peer, when the celebrant's player
        /// is gone, or when Until has lapsed after 12 s without a heartbeat or frame. Guests are
        /// then pruned on the same rules.
        /// </summary>
        private void TickBirthdayHost()
        {
            BirthdayParty party = _birthdayHost;
            if (party == null) return;
            if (!BirthdayAllowed)
            {
                CloseBirthdayHost("The host disabled birthday sharing.");
                return;
            }
            if (_wire.PeerOwner(party.Actor) != party.Owner ||
                _wire.PlayerFor(party.Actor) == null || UnityEngine.Time.unscaledTime > party.Until)
            {
                CloseBirthdayHost("The celebrant left the party.");
                return;
            }
            bool changed = false;
            // The loop walks backwards so that RemoveAt does not skip the element that shifts into
            // slot i.
            for (int i = party.Guests.Count - 1; i >= 0; i--)
            {
                BirthdayAttendee guest = party.Guests[i];
                if (_wire.PeerOwner(guest.Actor) != guest.Owner ||
                    _wire.PlayerFor(guest.Actor) == null ||
                    UnityEngine.Time.unscaledTime > guest.Until)
                {
                    // Only guests who accepted are told; unanswered or declining guests are
                    // dropped silently.
                    if (guest.Accepted) _wire.Send(guest.Actor, new BedPacket
                    {
                        Kind = BirthdayClose, World = _session, Id = party.Id,
                        Name = "The invitation or party connection expired."
                    });
                    party.Guests.RemoveAt(i);
                    // The member list is republished only if a removed guest had joined, because
                    // the payload lists joined guests only.
                    changed |= guest.Joined;
                }
            }
            if (changed) PublishBirthdayMembers();
            StartBirthdayIntro();
        }
        /// <summary>
        /// Sends BirthdayStart to the celebrant once per party, and only when the party waits on an
        /// intro. Without force it holds until every guest has answered and every accepting guest
        /// has joined. An empty guest list passes at once.
        /// </summary>
        private void StartBirthdayIntro(bool force = false)
        {
            BirthdayParty party = _birthdayHost;
            if (party == null || !party.WaitingIntro || party.IntroStarted) return;
            if (!force)
                foreach (BirthdayAttendee guest in party.Guests)
                    if (!guest.Answered || (guest.Accepted && !guest.Joined)) return;
            party.IntroStarted = true;
            _wire.Send(party.Actor, new BedPacket
            {
                Kind = BirthdayStart, World = _session, Id = party.Id
            });
        }
        /// <summary>
        /// Payload: the celebrant's id, an int count, then each joined guest's id. For example, two
        /// joined guests give 4 + 4 + 8 = 16 bytes. Fifteen guests give 68 bytes, within the
        /// client's 80-byte limit. The packet goes to one recipient if given, otherwise to all.
        /// </summary>
        private void PublishBirthdayMembers(int? recipient = null)
        {
            BirthdayParty party = _birthdayHost;
            if (party == null) return;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(party.Player);
                int joined = 0;
                foreach (BirthdayAttendee guest in party.Guests)
                    if (guest.Joined) joined++;
                writer.Write(joined);
                foreach (BirthdayAttendee guest in party.Guests)
                    if (guest.Joined) writer.Write(guest.Player);
                BedPacket packet = new BedPacket
                {
                    Kind = BirthdayMembers,
                    World = _session,
                    Id = party.Id,
                    Name = party.Name,
                    Source = new AutomationAnchor { Scene = party.Scene },
                    Data = stream.ToArray()
                };
                if (recipient.HasValue) _wire.Send(recipient.Value, packet);
                else _wire.Broadcast(packet);
            }
        }
        /// <summary>
        /// _birthdayHost is cleared before the broadcast, so a repeated call finds null and does
        /// nothing.
        /// </summary>
        private void CloseBirthdayHost(string reason)
        {
            BirthdayParty party = _birthdayHost;
            if (party == null) return;
            _birthdayHost = null;
            _wire.Broadcast(new BedPacket { Kind = BirthdayClose, World = _session, Id = party.Id, Name = reason });
        }
        /// <summary>
        /// Returns false only for kinds outside the BirthdayCreate to BirthdayStart range, so other
        /// handlers can claim those. Policy packets from clients are ignored. Packets are dropped
        /// silently when the feature is off, the session is not multiplayer, the sender has no
        /// player, or the id fails the GUID check.
        /// </summary>
        private bool ServerBirthday(int actor, BedPacket p)
        {
            if (p.Kind < BirthdayCreate || p.Kind > BirthdayStart) return false;
            try
            {
                if (p.Kind == BirthdayPolicy) return true;
                if (_birthdayDisabled || !Wish.GameManager.Multiplayer ||
                    _wire.PlayerFor(actor) == null || !LifePair.GuidId(p.Id)) return true;
                if (p.Kind == BirthdayCreate)
                {
                    // Any throw inside the try reaches the catch below, which sends the message
                    // back to the sender as a BirthdayClose.
                    if (!BirthdayAllowed || !_wire.ActorFeatures(actor, 16))
                        throw new InvalidOperationException("Birthday sharing is disabled by the host.");
                    if (_birthdayHost != null)
                    {
                        // A repeated create with the same id from the same actor is treated as a
                        // retry and accepted without change.
                        if (_birthdayHost.Id == p.Id && _birthdayHost.Actor == actor) return true;
                        throw new InvalidOperationException("Another birthday party is already open.");
                    }
                    if (p.Source.Scene != BirthdayNative.Scene)
                        throw new InvalidOperationException("Enter your birthday party first.");
                    Wish.NetworkGamePlayer celebrant = _wire.PlayerFor(actor);
                    // The party lives for 12 s at first, and heartbeats and frames extend it.
                    BirthdayParty party = new BirthdayParty
                    {
                        Id = p.Id,
                        Actor = actor,
                        Owner = _wire.PeerOwner(actor),
                        Player = celebrant.netId,
                        Name = PropertyActorName(actor),
                        Scene = p.Source.Scene,
                        Until = UnityEngine.Time.unscaledTime + 12f,
                        WaitingIntro = p.Flag
                    };
                    _birthdayHost = party;
                    // Invites every other actor that passes the 16 feature check and has a player,
                    // up to 15 guests. Each guest gets 90 s to answer.
                    foreach (int other in _wire.Actors())
                    {
                        if (other == actor || party.Guests.Count >= 15 ||
                            !_wire.ActorFeatures(other, 16) ||
                            _wire.PlayerFor(other) == null) continue;
                        party.Guests.Add(new BirthdayAttendee
                        {
                            Actor = other,
                            Owner = _wire.PeerOwner(other),
                            Player = _wire.PlayerFor(other).netId,
                            Name = PropertyActorName(other),
                            Until = UnityEngine.Time.unscaledTime + 90f
                        });
                        _wire.Send(other, new BedPacket
                        {
                            Kind = BirthdayOffer, World = _session, Id = party.Id, Name = party.Name,
                            Source = new AutomationAnchor { Scene = party.Scene }
                        });
                    }
                    // At this point only the celebrant is listed, since no guest has joined yet.
                    PublishBirthdayMembers();
                    _wire.Send(actor, new BedPacket
                    {
                        Kind = BirthdayNotice, World = _session, Id = party.Id,
                        Name = "Invitations sent to " + party.Guests.Count + " player(s)."
                    });
                    return true;
                }
                // Every other kind must name the current party. Packets with older or foreign ids
                // are ignored, and any packet arriving after Until closes the party.
                BirthdayParty current = _birthdayHost;
                if (current == null || p.Id != current.Id) return true;
                if (UnityEngine.Time.unscaledTime > current.Until)
                {
                    CloseBirthdayHost("The party connection expired.");
                    return true;
                }
                // Celebrant packets are accepted only while the actor still belongs to the peer
                // that created the party.
                if (actor == current.Actor && _wire.PeerOwner(actor) == current.Owner)
                {
                    if (p.Kind == BirthdayJoined && p.Source.Scene == current.Scene)
                        current.Until = UnityEngine.Time.unscaledTime + 12f;
                    else if (p.Kind == BirthdayStart) StartBirthdayIntro(true);
                    else if (p.Kind == BirthdayClose) CloseBirthdayHost("The birthday party ended.");
                    else if (p.Kind == BirthdayView && BirthdayAllowed && _wire.ActorFeatures(actor, 16) &&
                        p.Source.Scene == current.Scene && p.Slots > current.CinemaSequence)
                    {
                        // Decoding only checks that the payload parses; the result is discarded.
                        // If it throws, the catch closes the sender's party. The raw bytes are
                        // cached for late joiners and relayed to joined guests only.
                        BirthdayCinema.Decode(p.Data);
                        current.CinemaSequence = p.Slots;
                        current.Cinema = p.Data;
                        foreach (BirthdayAttendee guest in current.Guests)
                            if (guest.Joined) _wire.Send(guest.Actor, p);
                    }
                    else if (p.Kind == BirthdaySnapshot && BirthdayAllowed && _wire.ActorFeatures(actor, 16) &&
                        p.Source.Scene == current.Scene && p.Slots > current.Sequence)
                    {
                        // Same check as for views. Unlike a view, a frame also extends the party's
                        // 12 s timeout.
                        BirthdayFrame.Decode(p.Data);
                        current.Sequence = p.Slots;
                        current.Frame = p.Data;
                        current.Until = UnityEngine.Time.unscaledTime + 12f;
                        foreach (BirthdayAttendee guest in current.Guests)
                            if (guest.Joined) _wire.Send(guest.Actor, p);
                    }
                    return true;
                }
                // Guests are matched on both actor and owning peer, so a reused actor number
                // cannot act as the old guest.
                BirthdayAttendee g = current.Guests.Find(delegate(BirthdayAttendee item)
                {
                    return item.Actor == actor && item.Owner == _wire.PeerOwner(actor);
                });
                if (g == null) return true;
                // Each guest may answer only once, and only within their window. The host forces a
                // decline when birthdays are off or the guest fails the feature check.
                if (p.Kind == BirthdayReply && !g.Answered && UnityEngine.Time.unscaledTime <= g.Until)
                {
                    if (!BirthdayAllowed || !_wire.ActorFeatures(actor, 16)) p.Flag = false;
                    g.Answered = true;
                    g.Accepted = p.Flag;
                    _wire.Send(current.Actor, new BedPacket
                    {
                        Kind = BirthdayNotice, World = _session, Id = current.Id,
                        Name = g.Name + (p.Flag ? " is joining your party." : " declined the invitation.")
                    });
                    if (p.Flag)
                    {
                        // An accepted guest gets 60 s to arrive. The visit's Slots is the guest's
                        // list index, which the client bounds to 0–14 and uses as its arrival
                        // slot.
                        g.Until = UnityEngine.Time.unscaledTime + 60f;
                        _wire.Send(actor, new BedPacket
                        {
                            Kind = BirthdayVisit, World = _session, Id = current.Id, Name = current.Name,
                            Source = new AutomationAnchor { Scene = current.Scene },
                            Slots = current.Guests.IndexOf(g)
                        });
                    }
                }
                else if (p.Kind == BirthdayJoined && BirthdayAllowed && g.Accepted && _wire.ActorFeatures(actor, 16) &&
                    UnityEngine.Time.unscaledTime <= g.Until && p.Source.Scene == current.Scene)
                {
                    g.Until = UnityEngine.Time.unscaledTime + 12f;
                    if (!g.Joined)
                    {
                        // On the first heartbeat the guest is marked joined, membership is
                        // republished, and the cached frame and view are sent so the newcomer need
                        // not wait for the next capture.
                        g.Joined = true;
                        PublishBirthdayMembers();
                        if (current.Frame != null)
                            _wire.Send(actor, new BedPacket
                            {
                                Kind = BirthdaySnapshot, World = _session, Id = current.Id,
                                Source = new AutomationAnchor { Scene = current.Scene },
                                Slots = current.Sequence, Data = current.Frame
                            });
                        if (current.Cinema != null)
                            _wire.Send(actor, new BedPacket
                            {
                                Kind = BirthdayView, World = _session, Id = current.Id,
                                Source = new AutomationAnchor { Scene = current.Scene },
                                Slots = current.CinemaSequence, Data = current.Cinema
                            });
                    }
                }
                else if (p.Kind == BirthdayLeave)
                {
                    current.Guests.Remove(g);
                    PublishBirthdayMembers();
                }
                // Each guest packet may complete the conditions, so the intro start is checked
                // again.
                StartBirthdayIntro();
            }
            catch (Exception e)
            {
                _wire.Send(actor, new BedPacket { Kind = BirthdayClose, World = _session, Id = p.Id, Name = e.Message });
            }
            return true;
        }
        /// <summary>
        /// Client-side counterpart of ServerBirthday, with the same range rule for the return
        /// value. Any exception ends this player's involvement in the party.
        /// </summary>
        private bool ClientBirthday(BedPacket p)
        {
            if (p.Kind < BirthdayCreate || p.Kind > BirthdayStart) return false;
            try
            {
                if (p.Kind == BirthdayPolicy)
                {
                    // Only masks within the low three bits are accepted; 5 is taken, 8 is ignored.
                    if ((p.Slots & ~7) == 0)
                    {
                        _eventPolicy = p.Slots;
                        _eventPolicyKnown = true;
                    }
                    return true;
                }
                if (p.Kind == BirthdayStart && _birthdayOwner && p.Id == _birthdayId)
                {
                    ClearBirthdayPrompt();
                    ReleaseBirthdayIntro();
                    return true;
                }
                if (p.Kind == BirthdayOffer)
                {
                    // A repeated offer is ignored. Otherwise the offer is declined at once if
                    // birthdays are off, another offer or party is active, the id is malformed, or
                    // the scene differs.
                    if ((_birthdayOffer.HasValue && _birthdayOffer.Value.Id == p.Id) || _birthdayId == p.Id) return true;
                    if (!BirthdayAllowed || _birthdayOffer.HasValue || _birthdayId != null ||
                        !LifePair.GuidId(p.Id) || p.Source.Scene != BirthdayNative.Scene)
                    {
                        _wire.Request(new BedPacket { Kind = BirthdayReply, World = _session, Id = p.Id });
                        return true;
                    }
                    _birthdayOffer = p;
                    _birthdayUntil = UnityEngine.Time.unscaledTime + 85f;
                    BirthdayMessage("Party invitation received. Close menus to answer Join / Decline.");
                }
                else if (p.Kind == BirthdayVisit && p.Id == _birthdayId && _birthdayTrip == null && !_birthdayOwner &&
                    UnityEngine.Time.unscaledTime < _birthdayUntil)
                {
                    // The visit is rejected if the slot falls outside 0–14, the scene differs, or
                    // this player is already in the party scene. Rejection leaves the party.
                    if (!BirthdayAllowed || p.Source.Scene != BirthdayNative.Scene ||
                        p.Slots < 0 || p.Slots >= 15 || BirthdayNative.Here)
                    {
                        BirthdayRequest(BirthdayLeave, false);
                        _birthdayId = null;
                        return true;
                    }
                    // Only the first visit packet is stored, so duplicates do not extend the 55 s
                    // timer.
                    if (!_birthdayTravelPending.HasValue)
                    {
                        _birthdayTravelPending = p;
                        _birthdayTravelUntil = UnityEngine.Time.unscaledTime + 55f;
                    }
                }
                else if (p.Kind == BirthdayMembers)
                {
                    // The payload is checked strictly: at most 80 bytes, a non-zero host id, a
                    // count of 0–15, no zero or duplicate guest ids, and no trailing bytes. A
                    // short payload makes the reader throw, and the catch below handles it.
                    if (!LifePair.GuidId(p.Id) || p.Source.Scene != BirthdayNative.Scene ||
                        p.Data == null || p.Data.Length > 80) return true;
                    HashSet<uint> members = new HashSet<uint>();
                    using (MemoryStream stream = new MemoryStream(p.Data))
                    using (BinaryReader reader = new BinaryReader(stream))
                    {
                        uint host = reader.ReadUInt32();
                        int count = reader.ReadInt32();
                        if (host == 0 || count < 0 || count > 15)
                            throw new InvalidDataException("Invalid birthday guests.");
                        members.Add(host);
                        while (count-- > 0)
                        {
                            uint guest = reader.ReadUInt32();
                            if (guest == 0 || !members.Add(guest))
                                throw new InvalidDataException("Duplicate birthday guest.");
                        }
                        if (stream.Position != stream.Length)
                            throw new InvalidDataException("Unexpected birthday guests.");
                    }
                    // A larger member set resets both capture timers, so an owner sends a frame
                    // and a view to new members on the next tick.
                    if (members.Count > _birthdayMembers.Count)
                        _nextBirthdayFrame = _nextBirthdayCinema = 0;
                    _birthdayRegistry = p.Id;
                    _birthdayMembers.Clear();
                    foreach (uint member in members) _birthdayMembers.Add(member);
                }
                else if (p.Kind == BirthdaySnapshot && BirthdayAllowed && _birthdayTrip != null &&
                    _birthdayTrip.Id == p.Id && _birthdayTrip.Arrived && !_birthdayTrip.ReturnPending &&
                    p.Source.Scene == BirthdayNative.Scene && p.Slots > _birthdayReceived)
                {
                    BirthdayFrame frame = BirthdayFrame.Decode(p.Data);
                    BirthdayNative.Apply(frame);
                    _birthdayReceived = p.Slots;
                    _birthdayTrip.Until = UnityEngine.Time.unscaledTime + 12f;
                }
                else if (p.Kind == BirthdayView && BirthdayAllowed && _birthdayTrip != null &&
                    _birthdayTrip.Id == p.Id && _birthdayTrip.Arrived && !_birthdayTrip.ReturnPending &&
                    p.Source.Scene == BirthdayNative.Scene && p.Slots > _birthdayCinemaReceived)
                {
                    BirthdayCinemaNative.Apply(BirthdayCinema.Decode(p.Data));
                    _birthdayCinemaReceived = p.Slots;
                }
                else if (p.Kind == BirthdayClose)
                {
                    // A close clears whatever matches its id: the member registry, a pending
                    // offer, or this player's own party, including ownership and any trip.
                    if (_birthdayRegistry == p.Id)
                    {
                        _birthdayRegistry = null;
                        _birthdayMembers.Clear();
                    }
                    if (_birthdayOffer.HasValue && _birthdayOffer.Value.Id == p.Id)
                    {
                        ClearBirthdayPrompt();
                        _birthdayOffer = null;
                    }
                    if (_birthdayId == p.Id)
                    {
                        _birthdayTravelPending = null;
                        ClearBirthdayPrompt();
                        ReleaseBirthdayIntro();
                        BirthdayMessage(p.Name);
                        _birthdayOwner = false;
                        if (_birthdayTrip != null) LeaveBirthday();
                        else _birthdayId = null;
                    }
                }
                else if (p.Kind == BirthdayNotice && p.Id == _birthdayId)
                    BirthdayMessage(p.Name);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("Birthday attendance: " + e.Message);
                if (_birthdayTrip != null) LeaveBirthday();
                else
                {
                    ClearBirthdayPrompt();
                    ReleaseBirthdayIntro();
                    _birthdayId = null;
                    _birthdayOwner = false;
                }
            }
            return true;
        }
        /// <summary>
        /// Records where to return (room, position, world, character) before travelling, then
        /// allows 60 s for arrival.
        /// </summary>
        private void BeginBirthdayVisit(BedPacket p)
        {
            BirthdayTrip trip = new BirthdayTrip
            {
                Id = p.Id,
                Name = PropertyRecord.Clean(p.Name),
                Room = BirthdayNative.CurrentRoom,
                At = Wish.Player.Instance.transform.position,
                World = _world,
                Character = _character,
                Until = UnityEngine.Time.unscaledTime + 60f
            };
            _birthdayTrip = trip;
            _birthdayReceived = _birthdayCinemaReceived = 0;
            try
            {
                // The callback does nothing if this trip was replaced or BirthdayWorld fails. On
                // arrival it sets a 12 s timeout and sends the first heartbeat, or returns at once
                // if a return was requested during travel.
                BirthdayNative.Travel(BirthdayNative.Room, BirthdayNative.Arrival(p.Slots), delegate
                {
                    if (_birthdayTrip != trip || !BirthdayWorld()) return;
                    trip.Arrived = true;
                    trip.Until = UnityEngine.Time.unscaledTime + 12f;
                    if (trip.ReturnPending) ReturnBirthdayGuest();
                    else BirthdayRequest(BirthdayJoined, false);
                });
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("Birthday attendance: " + e.Message);
                BirthdayMessage("Entry failed: " + e.Message);
                LeaveBirthday();
            }
        }
        /// <summary>
        /// Ticks of the in-game date with the time of day dropped, or 0 when no DayCycle instance
        /// exists.
        /// </summary>
        private static long GameDay
        {
            get
            {
                Wish.DayCycle c = Wish.SingletonBehaviour<Wish.DayCycle>.Instance;
                return c == null ? 0L : c.Time.Date.Ticks;
            }
        }
        private void SaveGifts() { SaveLifeCharacter(GiftCharacterKey, _gifts.Saved); }
        /// <summary>
        /// Writes the ledger to the per-world character key and to world progress. If either write
        /// throws, the in-memory ledger is reloaded from the last saved string and the previous
        /// world value is restored before rethrowing.
        /// </summary>
        private void SaveGiftBook()
        {
            Wish.GameSave save = Wish.SingletonBehaviour<Wish.GameSave>.Instance;
            string previous = save.GetProgressStringWorld(GiftBookKey);
            try
            {
                string saved = _giftBook.Saved;
                SaveLifeCharacter(GiftBookKey + "." + _giftWorld, saved);
                save.SetProgressStringWorld(GiftBookKey, saved, true);
                _giftBookSaved = saved;
            }
            catch
            {
                _giftBook = GiftLedger.Load(_giftBookSaved);
                save.SetProgressStringWorld(GiftBookKey, previous, true);
                throw;
            }
        }
        /// <summary>
        /// The character ledger loads on every peer, and recovery is flagged when it holds a
        /// picker. Only the host gets a world id, created if the stored one fails the GUID check,
        /// and a book read from the per-world character copy, falling back to world progress when
        /// that is empty. On failure, gifts are disabled but marriage still loads.
        /// </summary>
        private void LoadGifts(Wish.GameSave save)
        {
            _giftDisabled = _giftAdapterFailed;
            try
            {
                _gifts = GiftLedger.Load(save.GetProgressStringCharacter(GiftCharacterKey));
                _giftWorld = null;
                _giftRecover = !string.IsNullOrEmpty(_gifts.Picker);
                if (_wire.IsHost)
                {
                    _giftWorld = save.GetProgressStringWorld(GiftWorldKey);
                    if (!GiftParcel.GuidValue(_giftWorld))
                    {
                        _giftWorld = Guid.NewGuid().ToString("N");
                        save.SetProgressStringWorld(GiftWorldKey, _giftWorld, true);
                    }
                    string limits = save.GetProgressStringCharacter(
                        GiftBookKey + "." + _giftWorld);
                    _giftBook = GiftLedger.Load(string.IsNullOrEmpty(limits)
                        ? save.GetProgressStringWorld(GiftBookKey) : limits);
                    _giftBookSaved = _giftBook.Saved;
                }
            }
            catch (Exception e)
            {
                _giftDisabled = true;
                UnityEngine.Debug.LogWarning("Player gifts retained but unavailable: " + e.Message);
            }
            LoadMarriage(save);
        }
        private void GiftHello(int actor)
        {
            // Nothing is sent until a valid world id exists. Gold gift data is included only when
            // both this side and the actor support it.
            if (_giftDisabled || !GiftParcel.GuidValue(_giftWorld)) return;
            bool gold = GoldGiftSupported && _wire.ActorFeatures(actor, GoldGiftCapability);
            _wire.Send(actor, new BedPacket
            {
                Kind = GiftWelcome, World = _session, Name = _giftWorld, Flag = gold,
                Data = gold ? GoldGiftPeers() : null
            });
        }
        /// <summary>
        /// Clears marriage and gold state, the prompt and the picker. Each interactable is
        /// unregistered before it is destroyed, then collections, flags and timers are reset.
        /// </summary>
        private void ResetGifts()
        {
            ResetMarriage();
            ResetGoldGifts();
            if (_giftPrompt != null) _giftPrompt.Dispose();
            _giftPrompt = null;
            GiftNative.ReleasePicker();
            foreach (PlayerSocialInteractable interactable in _socials.Values)
                if (interactable != null)
                {
                    if (_socialInteractions != null) _socialInteractions.RemoveInteractable(interactable);
                    UnityEngine.Object.Destroy(interactable);
                }
            _socials.Clear();
            _socialInteractions = null;
            _giftJobs.Clear();
            _giftIncoming.Clear();
            _giftDraft = null;
            _giftPicking = _giftChoice = _giftWaiting = false;
            _giftOpen = 0;
            _giftWorld = null;
            _nextSocial = _nextGift = _giftErrorUntil = 0f;
        }
        /// <summary>
        /// True only when every session, player and roster condition holds and the target is within
        /// 2 units: a squared distance of 4 or less. For example, 1.5 units apart gives 2.25 and
        /// passes.
        /// </summary>
        internal bool SocialNearby(uint id)
        {
            if (_disposed || _failed || _giftDisabled || !_settings.PlayerInteractionEnabled || !PreviewWorld() ||
                !Wish.GameManager.Multiplayer || !_wire.Connected || _giftWorld == null ||
                Mirror.NetworkClient.localPlayer == null || id == Mirror.NetworkClient.localPlayer.netId ||
                BirthdayCinemaNative.Watching || SuppressSceneInteractions) return false;
            Wish.Player target = VisiblePreviewPlayer(id);
            if (target == null || target.Sleeping || Wish.Player.Instance.Sleeping ||
                Wish.Player.Instance.Dying || target.Dying || !target.gameObject.activeInHierarchy)
                return false;
            LifePlayerRow row = _lifeRoster.Find(delegate(LifePlayerRow player) { return player.NetId == id; });
            return row != null && (target.transform.position - Wish.Player.Instance.transform.position).sqrMagnitude <= 4f;
        }
    }
}
