/*
 * Runs a two-player bedside "Goodnight" handshake between the host and clients, and loads, saves
 * and presents the saved partnership that gates its sleep and cuddle modes. A client sends
 * PreviewRequest, and ServerGoodnight checks it and stores one PreviewHost in _previewHost. It
 * then sends PreviewOffer to both players. Each client answers PreviewReady twice: the first round
 * yields PreviewStart with a start time, the second yields PreviewKiss. In mode 1, each client
 * then claims the bed with a LifeSleep request, and ValidateLifeBedClaim and LifeBedClaimed close
 * the session once both claims land. LoadLife, TickLife and GetLifeUi read and update the shared
 * _life* fields every frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using BepInEx;
using HarmonyLib;
using Mirror;
using QFSW.QC;
using UnityEngine;
using UnityEngine.SceneManagement;
using Wish;

namespace MelveLin
{
    sealed partial class BedRuntime
    {
        /// <summary>
        /// Returns false only for packet kinds outside the preview range, so the caller can route
        /// them elsewhere. Every in-range packet is consumed, even when it is ignored or rejected.
        /// </summary>
        bool ServerGoodnight(int actor, BedPacket packet) {
            if (packet.Kind < PreviewRequest || packet.Kind > PreviewKiss) return false;
            if (packet.Kind == PreviewStop) {
                // Only a participant of the current preview, with the matching id, can stop it.
                // Stale or foreign stops are consumed and do nothing.
                if (_previewHost != null && _previewHost.Id == packet.Id && (actor == _previewHost.First || actor == _previewHost.Second))
                    StopPreviewHost("Preview finished or cancelled.", false);
                return true;
            }
            if (packet.Kind == PreviewReady) {
                PreviewHost host = _previewHost;
                // Slots carries the phase: 0 before the start, 1 after it. A late first-round
                // ready therefore cannot count toward the second round, and once the kiss time is
                // set no ready counts at all.
                if (host == null || host.Id != packet.Id || (actor != host.First && actor != host.Second)
                    || host.Scene.KissStarts > 0 || packet.Slots != (host.Started ? 1 : 0)) return true;
                if (!packet.Flag) { StopPreviewHost("Preview declined.", false); return true; }
                // Ready is a bitmask: the first player sets bit 1 and the second sets bit 2, so 3
                // means both have answered.
                host.Ready |= actor == host.First ? 1 : 2;
                if (host.Ready == 3) {
                    // Proximity is checked again at each full round, so a partner who walked away
                    // ends the preview instead of starting it.
                    if (!PreviewPeersReady(host)) { StopPreviewHost("Partner is no longer available near the bed.", false); return true; }
                    if (!host.Started) {
                        host.Started = true;
                        // Ready is cleared so the second round, which triggers the kiss, is
                        // counted from zero.
                        host.Ready = 0;
                        // The start is scheduled 0.6 s ahead so both clients receive it before it
                        // begins. The deadline is 30 s after that, e.g. start 100.6 gives Until
                        // 130.6.
                        host.Scene.Starts = NetworkTime.time + 0.6;
                        host.Until = host.Scene.Starts + 30;
                        BedPacket begin = new BedPacket{Kind = PreviewStart, World = _session, Id = host.Id, Data = host.Scene.Encode()};
                        _wire.Send(host.First, begin); _wire.Send(host.Second, begin);
                    } else if (NetworkTime.time >= host.Scene.Starts + 0.5) {
                        host.Scene.KissStarts = NetworkTime.time + 0.3;
                        // Example: at time 105 the kiss starts at 105.3, and the session ends at
                        // 115.3 in mode 1 or 108.8 otherwise.
                        host.Until = host.Scene.KissStarts + (host.Scene.Mode == 1 ? 10 : 3.5);
                        // Claimed is reset here so LifeBedClaimed counts both bed claims from
                        // zero.
                        host.Claimed = 0;
                        BedPacket arrived = new BedPacket{Kind = PreviewKiss, World = _session, Id = host.Id, Data = host.Scene.Encode()};
                        _wire.Send(host.First, arrived); _wire.Send(host.Second, arrived);
                    }
                }
                return true;
            }
            // Start, Offer, Kiss and Notice are host-to-client kinds; if one reaches the host it
            // is consumed without action.
            if (packet.Kind != PreviewRequest) return true;
            // Every rejection below throws. The catch sends the message only to the requester as a
            // PreviewNotice, and _previewHost is left unchanged.
            try {
                Guid id;
                // The id must be a 32-hex-digit GUID in "N" form. Ids in _previewFinished are
                // dropped silently so a resent request cannot restart a finished scene.
                if (!Guid.TryParseExact(packet.Id, "N", out id) || _previewFinished.Contains(packet.Id)) return true;
                if (_previewHost != null) {
                    // A repeated request for the running preview is ignored rather than answered
                    // with the busy error.
                    if (_previewHost.Id == packet.Id) return true;
                    throw new InvalidOperationException("Another preview is in progress. Try again shortly.");
                }
                uint partnerId;
                // Name carries the partner's netId as decimal text, and Slots carries the
                // requester's role, 1 or 2.
                if (!_wire.AllReady || !_wire.InArea(actor, packet.Source.Scene) || packet.Slots < 1 || packet.Slots > 2 || !uint.TryParse(packet.Name, out partnerId))
                    throw new InvalidOperationException("Enable Goodnight preview on both players with the same mod version.");
                NetworkGamePlayer first = _wire.PlayerFor(actor);
                int second = int.MinValue;
                NetworkGamePlayer secondPlayer = null;
                // The partner is found by scanning the connected actors for that netId, excluding
                // the requester.
                foreach (int candidate in _wire.Actors()) {
                    NetworkGamePlayer other = _wire.PlayerFor(candidate);
                    if (other != null && other.netId == partnerId && candidate != actor) {
                        second = candidate;
                        secondPlayer = other;
                        break;
                    }
                }
                if (first == null || secondPlayer == null) throw new InvalidOperationException("Your selected partner is unavailable.");
                GoodnightScene requestedScene = GoodnightScene.Decode(packet.Data);
                // Slots 1 makes the requester the wife and the partner the husband; Slots 2 swaps
                // them.
                NetworkGamePlayer wife = packet.Slots == 1 ? first : secondPlayer;
                NetworkGamePlayer husband = packet.Slots == 1 ? secondPlayer : first;
                // Mode 0 needs feature bit 4 on both actors, and any other mode needs bit 8.
                if (!_wire.ActorFeatures(actor, requestedScene.Mode == 0 ? 4 : 8)
                    || !_wire.ActorFeatures(second, requestedScene.Mode == 0 ? 4 : 8))
                    throw new InvalidOperationException("Both players must enable the requested feature.");
                // A kiss preview between players with no saved partner is open to anyone. If
                // either player has a saved partner, the two must be each other's partners.
                if (requestedScene.Mode == 0 && (_lifeBook.For(_wire.PeerOwner(actor)) != null || _lifeBook.For(_wire.PeerOwner(second)) != null)) {
                    if (!LifePartners(actor, second)) throw new InvalidOperationException("Choose your saved partner for the preview.");
                }
                // Sleep and cuddle modes need saved partners whose stored role equals Slots. Mode
                // 1 also needs night.
                if (requestedScene.Mode != 0) {
                    if (!LifePartners(actor, second)
                        || _lifeBook.For(_wire.PeerOwner(actor))!.Role(_wire.PeerOwner(actor)) != packet.Slots
                        || (requestedScene.Mode == 1 && !BedNative.Night()))
                        throw new InvalidOperationException("Your saved partner and the requested sleep time must match.");
                }
                // For modes 1 and 2, any resting occupant on the same bed, or either player
                // already resting, rejects the request.
                if (requestedScene.Mode != 0) foreach (var occupant in _slots.Occupants) if (occupant.Bed.SamePlace(requestedScene.Bed)
                    || occupant.Actor == actor || occupant.Actor == second) throw new InvalidOperationException("The double bed or one of the players is already resting.");
                // The client-built scene must agree with what the host derives, and both times
                // must be zero because only the host schedules them.
                if (requestedScene.Area != packet.Source.Scene || requestedScene.Wife != wife.netId || requestedScene.Husband != husband.netId
                    || requestedScene.Starts != 0 || requestedScene.KissStarts != 0)
                    throw new InvalidOperationException("The requested bedside scene changed.");
                // The native bed layout can only be looked up when the host is in the requested
                // area itself. Otherwise this check is skipped.
                if (requestedScene.Area == ScenePortalManager.ActiveSceneIndex && GoodnightNative.Find(requestedScene) == null)
                    throw new InvalidOperationException("This bed's native spouse scene is unavailable.");
                var host = new PreviewHost{
                    Id = packet.Id, First = actor, Second = second, FirstPlayer = first, SecondPlayer = secondPlayer,
                    Scene = requestedScene,
                    Until = NetworkTime.time + 30,
                    Description = PreviewName(first) + (requestedScene.Mode == 1 ? " requests to spend Goodnight with you and sleep." : requestedScene.Mode == 2 ? " requests to Cuddle with you.\nKiss only; no day skip." : " requests a kiss preview with you.\nNo day skip.") + "\nWife: " + PreviewName(wife) + "\nHusband: " + PreviewName(husband)
                };
                // This check runs before _previewHost is set, so a failure leaves no session
                // behind.
                if (!PreviewPeersReady(host)) throw new InvalidOperationException("Both players must stand near the same double bed.");
                // While this is set, every request with a different id fails with the "Another
                // preview" message.
                _previewHost = host;
                BedPacket request = new BedPacket{
                    Kind = PreviewOffer, World = _session, Id = packet.Id, Name = host.Description,
                    Data = requestedScene.Encode()
                };
                // The requester also receives the offer and accepts it through the same client
                // path as the partner.
                _wire.Send(actor, request); _wire.Send(second, request);
            } catch (Exception exception) {
                _wire.Send(actor, new BedPacket{Kind = PreviewNotice, World = _session, Id = packet.Id, Name = exception.Message});
            }
            return true;
        }

        /// <summary>
        /// Client counterpart of ServerGoodnight, with the same range test, applied to packets
        /// coming from the host.
        /// </summary>
        bool ClientGoodnight(BedPacket packet) {
            if (packet.Kind < PreviewRequest || packet.Kind > PreviewKiss) return false;
            if (packet.Kind == PreviewNotice) {
                // A notice clears local preview state only if it concerns the current id, but its
                // text is always shown.
                if (_previewId == packet.Id) ClearGoodnight();
                PreviewMessage(packet.Name);
                return true;
            }
            if (packet.Kind == PreviewStop) {
                if (_previewId == packet.Id) {
                    ClearGoodnight();
                    if (!string.IsNullOrEmpty(packet.Name)) PreviewMessage(packet.Name);
                }
                // A stop without Flag also ends this client's own rest when that rest belongs to
                // the same token, whether active or pending. A stop with Flag set leaves the rest
                // running.
                if (!packet.Flag && _ownLife && (_own != null && _own.Token == packet.Id || _pending == packet.Id)) {
                    // Sleeping is not cleared while a rest request is pending or while the day is
                    // changing.
                    if (_player != null && !_pendingRest && !DayCycle.Instance!.TransitioningDays) _player.Sleeping = false;
                    End();
                }
                return true;
            }
            if (packet.Kind == PreviewOffer) {
                // Late delivery must never recreate a finished scene or ready state.
                if (_previewFinished.Contains(packet.Id) || _previewId == packet.Id && _previewScene != null) return true;
                GoodnightScene proposed = GoodnightScene.Decode(packet.Data);
                uint localId = NetworkClient.localPlayer == null ? 0 : NetworkClient.localPlayer.netId;
                // sameOffer marks a re-sent offer that the player already accepted. It is then
                // accepted only if the layout still matches the one requested.
                bool sameOffer = _previewId == packet.Id && _previewAccepted;
                // Any failed condition answers with a negative PreviewReady, which the host treats
                // as a decline that stops the preview for both players.
                if (sameOffer && (_previewRequestLayout == null || !_previewRequestLayout.SameLayout(proposed)) || GoodnightNative.Find(proposed) == null
                    || proposed.Mode == 0 && !_settings!.GoodnightPreviewEnabled || !AcceptLifeScene(proposed) || !PreviewWorld() || _own != null || _pending != null || Player.Instance!.Sleeping || Player.Instance.Dying || Player.Instance.PassedOut || !Player.Instance.ReadyToSleep
                    || (_previewId != null && !sameOffer) || (localId != proposed.Wife && localId != proposed.Husband)
                    || proposed.Area != ScenePortalManager.ActiveSceneIndex) {
                    _wire.Request(new BedPacket{Kind = PreviewReady, World = _session, Id = packet.Id, Flag = false});
                    return true;
                }
                _previewId = packet.Id;
                _previewScene = proposed;
                _previewDescription = packet.Name;
                _previewUntil = NetworkTime.time + 30;
                // A fresh offer starts out unaccepted and waits for the player's answer to the
                // prompt; only a re-sent accepted offer stays accepted.
                _previewAccepted = sameOffer;
                _previewAck = false;
                if (!sameOffer)
                    PreviewMessage((proposed.Mode == 2 ? "Cuddle request" : proposed.Mode == 1 ? "Goodnight request" : "Kiss preview request")
                        + ". Close menus to accept or decline.");
                return true;
            }
            // The start is handled once, and only after the local player accepted and was
            // acknowledged. Because the pose then exists, duplicate starts are ignored.
            if (packet.Kind == PreviewStart && packet.Id == _previewId && _previewAccepted && _previewAck && _previewPose == null) {
                GoodnightScene accepted = GoodnightScene.Decode(packet.Data);
                GoodnightNative nativeBed;
                // The start time must fall within 1 s before and 3 s after local network time.
                // Example: with Starts 100.6, local time 101.5 passes, but 101.7 fails.
                if (_previewScene == null || !AcceptLifeScene(accepted) || !_previewScene.SameLayout(accepted) || accepted.KissStarts != 0
                    || (nativeBed = GoodnightNative.Find(accepted)) == null || !PreviewCanControl()
                    || accepted.Starts < NetworkTime.time - 1 || accepted.Starts > NetworkTime.time + 3) {
                    CancelGoodnight();
                    return true;
                }
                try {
                    _previewScene = accepted;
                    _previewStage = new GoodnightStage(accepted, nativeBed, Player.Instance!, (accepted.Mode == 2 ? "I love you, " : "Goodnight, ")
                        + PreviewName(NetworkClient.spawned[NetworkClient.localPlayer.netId == accepted.Wife ? accepted.Husband : accepted.Wife].GetComponent<NetworkGamePlayer>()) + ".",
                        AdvanceGoodnight, null, null);
                    _previewPose = new GoodnightPose(accepted, VisiblePreviewPlayer(accepted.Wife), VisiblePreviewPlayer(accepted.Husband), Player.Instance);
                    // Matches the host's Until of start plus 30 s.
                    _previewUntil = accepted.Starts + 30;
                } catch (Exception exception) {
                    CancelGoodnight(); PreviewMessage(exception.Message);
                }
            }
            // The kiss is applied only once a pose exists and no kiss time has been set yet.
            if (packet.Kind == PreviewKiss && packet.Id == _previewId && _previewPose != null && _previewScene.KissStarts == 0) {
                GoodnightScene arrival = GoodnightScene.Decode(packet.Data);
                // The kiss must belong to the same layout and start time, and its time must fall
                // in the same window used for the start.
                if (!_previewScene.SameLayout(arrival) || arrival.Starts != _previewScene.Starts
                    || arrival.KissStarts < NetworkTime.time - 1 || arrival.KissStarts > NetworkTime.time + 3) {
                    CancelGoodnight(); return true;
                }
                _previewScene.KissStarts = arrival.KissStarts;
                // Mirrors the host's timeout: 10 s after the kiss in mode 1, 3.5 s otherwise.
                _previewUntil = arrival.KissStarts + (arrival.Mode == 1 ? 10 : 3.5);
            }
            return true;
        }

        /// <summary>
        /// LifeBedKind accepts the four life request kinds; LifeBedRest is true only for the AFK
        /// rest kind.
        /// </summary>
        static bool LifeBedKind(string kind) { return kind == "LifeNormal" || kind == "LifeAFK" || kind == "LifeSleep" || kind == "LifeSpouse"; }
        static bool LifeBedRest(string kind) { return kind == "LifeAFK"; }

        /// <summary>
        /// Opens the sleep options menu for a bed. It does nothing while input is blocked, while
        /// another prompt is open, or while a chosen action waits to run.
        /// </summary>
        void ChooseLifeBed(Bed bed) {
            if (!PreviewCanControl() || _previewPrompt != null || _bedOptionAction != null) return;
            GoodnightNative layout = GoodnightNative.Read(bed);
            if (layout == null) return;
            uint partner = LifePartnerPlayer();
            string partnerName = _lifePair == null ? "Partner" : _lifePair.NameFor(_lifePair.Other(_wire.Owner));
            Player onlinePartner = partner == 0 ? null : VisiblePreviewPlayer(partner);
            // The partner counts as beside the bed only within 6 units, since the squared distance
            // must be at most 36.
            bool sideBySide = onlinePartner != null && (onlinePartner.transform.position - layout.Bed.transform.position).sqrMagnitude <= 36;
            GoodnightScene chosenLayout = layout.Scene(ScenePortalManager.ActiveSceneIndex);
            List<string> labels = new List<string> {"Sleep"};
            List<bool> enabled = new List<bool> {true};
            List<Action> actions = new List<Action> {() => {
                // At night with the wire ready, this uses the mod's own request; otherwise it
                // falls back to the game's own sleep request.
                if (BedNative.Night() && _wire.Ready) Request(Player.Instance!, bed, false, true, "LifeNormal", null, -1);
                else Player.Instance!.RequestSleep(bed, false, null, false);
            }};
            string spouse = SpouseGoodnightNative.Spouse();
            // The spouse option appears only when a spouse name is returned, and it is enabled
            // only at night. Its action checks again that the bed still matches the layout
            // captured when the menu opened.
            if (spouse != "") { labels.Add("Sleep with spouse"); enabled.Add(BedNative.Night()); actions.Add(() => { if (layout.Matches(chosenLayout)) RequestSpouse(layout, spouse); }); }
            if (_lifePair != null) {
                // Sleeping together needs the partner nearby and night, while cuddling needs only
                // nearness.
                labels.Add("Sleep with partner"); enabled.Add(sideBySide && BedNative.Night()); actions.Add(() => InviteAt(partner, layout, 1));
                labels.Add("Cuddle with partner"); enabled.Add(sideBySide); actions.Add(() => InviteAt(partner, layout, 2));
            }
            // Cancel is always last and has no action. Its index, labels.Count - 1, is passed to
            // the prompt.
            labels.Add("Cancel"); enabled.Add(true); actions.Add(null);
            // This option chooser is only a selector; its close must not close
            // a request menu which may legitimately already be open.
            _lifeBedOption = true;
            // The menu stays valid for 60 s of unscaled time.
            _promptUntil = Time.unscaledTime + 60;
            string message = "Sleep Options";
            if (_lifePair != null) message += "\n" + (sideBySide ? "Partner: " + partnerName : partner == 0 ? partnerName + " is offline." : "Bring " + partnerName + " near this double bed.");
            // The callback does not run the action; it stores it in _bedOptionAction. A disabled,
            // out-of-range or Cancel choice clears _lifeBedOption instead.
            _previewPrompt = new GoodnightPrompt(message, labels.ToArray(), (choice) => {
                _previewPrompt = null;
                if (choice >= 0 && choice < actions.Count && enabled[choice] && actions[choice] != null) _bedOptionAction = actions[choice];
                else _lifeBedOption = false;
            }, enabled.ToArray(), labels.Count - 1, null);
        }

        /// <summary>
        /// Asks for AFK rest on the bed, under the same gate as the options menu and only when the
        /// AFK setting is on.
        /// </summary>
        void RestLifeBed(Bed bed) {
            if (!PreviewCanControl() || _previewPrompt != null || _bedOptionAction != null) return;
            if (!_settings!.AfkBedRestEnabled) { PreviewMessage("Enable AFK bed rest in Miscellaneous or Partners to use AFK Rest."); return; }
            Request(Player.Instance!, bed, true, true, "LifeAFK", null, -1);
        }

        /// <summary>
        /// Mode 0 scenes are always acceptable. Other modes need a saved pair, night for mode 1,
        /// and the scene's roles matching the saved role. Example: if the local netId is 5 with
        /// role 2 and the partner is 7, the scene needs Husband 5 and Wife 7.
        /// </summary>
        bool AcceptLifeScene(GoodnightScene scene) {
            if (scene.Mode == 0) return true;
            if (_lifePair == null || scene.Mode == 1 && !BedNative.Night()) return false;
            uint local = NetworkClient.localPlayer == null ? 0 : NetworkClient.localPlayer.netId;
            uint partner = LifePartnerPlayer();
            return local != 0 && partner != 0 && (_lifePair.Role(_wire.Owner) == 1 ? scene.Wife == local && scene.Husband == partner : scene.Husband == local && scene.Wife == partner);
        }

        /// <summary>
        /// The scene and id are copied before ClearGoodnight, which resets the preview fields they
        /// come from.
        /// </summary>
        void FinishLifeBedScene() {
            GoodnightScene scene = _previewScene;
            string token = _previewId;
            GoodnightNative layout = GoodnightNative.Find(scene);
            ClearGoodnight();
            // Anything but a valid mode 1 scene on a supported bed asks the host to stop the
            // session.
            if (scene.Mode != 1 || layout == null || !BedNative.Supported(layout.Bed) || !AcceptLifeScene(scene)) {
                _wire.Request(new BedPacket{Kind = PreviewStop, World = _session, Id = token});
                return;
            }
            // The wife takes slot 1 and the husband slot 0, matching the slot that
            // ValidateLifeBedClaim expects.
            int slot = _lifePair!.Role(_wire.Owner) == 1 ? 1 : 0;
            _lifeBedOption = true;
            // The sleep request runs through the pending bed action within a 5 s window, tagged
            // with the preview token.
            _promptUntil = Time.unscaledTime + 5;
            _bedOptionAction = () => Request(Player.Instance!, layout.Bed, false, true, "LifeSleep", token, slot);
        }

        /// <summary>
        /// Host-side check of bed claims against a running preview. It throws to reject a claim,
        /// returns false for claims that are not LifeSleep, and returns true for an accepted
        /// LifeSleep claim.
        /// </summary>
        bool ValidateLifeBedClaim(int actor, BedPacket packet, BedGeometry geometry) {
            PreviewHost preview = _previewHost;
            bool sleep = packet.Name == "LifeSleep";
            // While a sleep or cuddle preview holds a bed, any other kind of claim on that bed is
            // refused.
            if (preview != null && preview.Scene.Mode != 0 && packet.Source.SamePlace(preview.Scene.Bed) && !sleep)
                throw new InvalidOperationException("This bed is reserved for your partner's Goodnight scene.");
            if (!sleep) return false;
            // A LifeSleep claim needs this exact started mode 1 session, a claimant who takes part
            // in it, and the same bed and geometry. It must also come at least 2.25 s after the
            // kiss: with KissStarts 200.3, claims before 202.55 fail.
            if (preview == null || preview.Id != packet.Id || !preview.Started || preview.Scene.KissStarts == 0
                || NetworkTime.time < preview.Scene.KissStarts + 2.25
                || (actor != preview.First && actor != preview.Second) || !preview.Scene.Bed.Equals(packet.Source)
                || !preview.Scene.Geometry.Same(geometry) || !LifePartners(preview.First, preview.Second)
                || preview.Scene.Mode != 1)
                throw new InvalidOperationException("The shared bedside session changed. Try again.");
            NetworkGamePlayer player = _wire.PlayerFor(actor);
            // The wife is expected in slot 1 and anyone else in slot 0.
            int expected = player != null && player.netId == preview.Scene.Wife ? 1 : 0;
            if (packet.Slots != expected) throw new InvalidOperationException("The assigned bed role changed.");
            return true;
        }

        void LifeBedClaimed(int actor, string token) {
            PreviewHost preview = _previewHost;
            if (preview == null || preview.Id != token || preview.Scene.Mode == 0) return;
            // Same bitmask as Ready: 1 for the first player, 2 for the second. Both claims end the
            // session with the flag set.
            preview.Claimed |= actor == preview.First ? 1 : 2;
            if (preview.Claimed == 3) StopPreviewHost("", true);
        }

        /// <summary>
        /// Trace: "  &lt;b&gt;Ann\n" becomes "   b Ann " and trims to "b Ann". Null or blank input
        /// yields "Player", and results are cut to 32 characters.
        /// </summary>
        static string LifeName(string value) {
            value = (value ?? "Player").Replace('<', ' ').Replace('>', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
            return value.Length == 0 ? "Player" : value.Substring(0, Math.Min(32, value.Length));
        }

        /// <summary>
        /// Clears cached and in-session partnership state. clearSaved also drops the loaded pair,
        /// consent and endings and marks the data as not loaded.
        /// </summary>
        void ResetLife(bool clearSaved = false) {
            if (_lifePrompt != null) _lifePrompt.Dispose();
            _lifePrompt = null; _lifeOffer = null; _lifeRequest = null; _lifeStatus = null; _lifeError = null;
            _lifeClosed.Clear(); _lifeClosedOrder.Clear(); _lifeProfileCache = _lifeRosterCache = null;
            _lifeCachedPair = null; _lifeCachedConsent = null;
            _lifeProfiles.Clear(); _lifeRequests.Clear(); _lifeRoster.Clear(); _lifeBook = new LifeBook();
            _lifeEndingSession = null; _lifeEndingCount = -1;
            if (clearSaved) { _lifePair = null; _lifeConsent = null; _lifeLoaded = false; _lifeEndings = new List<LifeEnding>(); }
        }

        /// <summary>
        /// Any failure sets _lifeError, which TickLife and GetLifeUi treat as blocking. Fields read
        /// before the failure keep their values.
        /// </summary>
        void LoadLife(GameSave save) {
            ResetLife(true);
            _lifeLoaded = true;
            try {
                _lifePair = LifePair.Load(save.GetProgressStringCharacter(LifeKey));
                // Never borrow another character's saved association even if
                // it contains this in-game name.
                if (_lifePair != null && _lifePair.Role(_wire.Owner) == 0) { _lifePair = null; throw new InvalidDataException("Partnership belongs to another character."); }
                _lifeEndings = LifeEnding.Load(save.GetProgressStringCharacter(LifeEndedKey));
                foreach (LifeEnding ending in _lifeEndings) {
                    if (!ending.Includes(_wire.Owner)) throw new InvalidDataException("Ended partnership belongs to another character.");
                }
                _lifeConsent = save.GetProgressStringCharacter(LifeConsentKey);
                // A stored consent must be a GUID id when present.
                if (!string.IsNullOrEmpty(_lifeConsent) && !LifePair.GuidId(_lifeConsent)) throw new InvalidDataException("Invalid saved partnership consent.");
                _lifeBook = LifeBook.Load(save.GetProgressStringWorld(LifeBookKey));
            } catch (Exception exception) { _lifeError = "Partnership data needs attention: " + exception.Message; }
        }

        /// <summary>
        /// Writes and saves the value. On failure it restores the earlier in-memory value and
        /// rethrows, so callers can report the error without keeping the new value.
        /// </summary>
        void SaveLifeCharacter(string key, string value) {
            GameSave save = GameSave.Instance!;
            string before = save.GetProgressStringCharacter(key);
            try {
                save.SetProgressStringCharacter(key, value);
                save.SaveGame();
                save.WriteCharacterToFile(false);
            } catch {
                save.SetProgressStringCharacter(key, before);
                throw;
            }
        }

        /// <summary>
        /// The cache holds while the same pair object and consent string are in place. The layout
        /// is a version byte 2, the consent (empty when null), a has-pair flag, the pair, then
        /// endings capped at 128.
        /// </summary>
        byte[] LifeProfileBytes() {
            if (_lifeProfileCache != null && ReferenceEquals(_lifeCachedPair, _lifePair) && _lifeCachedConsent == _lifeConsent) return _lifeProfileCache;
            using (MemoryStream source = new MemoryStream()) using (BinaryWriter writer = new BinaryWriter(source, Encoding.UTF8)) {
                writer.Write((byte)2); writer.Write(_lifeConsent ?? ""); writer.Write(_lifePair != null);
                if (_lifePair != null) _lifePair.Write(writer);
                LifeEnding.WriteList(writer, _lifeEndings, 128);
                _lifeCachedPair = _lifePair; _lifeCachedConsent = _lifeConsent;
                return (_lifeProfileCache = source.ToArray());
            }
        }

        /// <summary>
        /// Runs each tick: endings sync, own request expiry, host-side expiry of pending requests,
        /// offer expiry as a decline, then prompt upkeep.
        /// </summary>
        void TickLife() {
            if (!_lifeLoaded || _lifeError != null) return;
            try { SyncLifeEndings(); } catch (Exception exception) { _lifeStatus = "Ended partnership sync is waiting: " + exception.Message; }
            if (_lifeRequest != null && _lifeOffer == null && Time.unscaledTime > _lifeUntil) { _lifeRequest = null; _lifeStatus = "Partnership request expired."; }
            // Iterates a copy so entries can be stopped during the loop. A pending request also
            // ends when either peer no longer owns the pair's wife or husband id.
            if (_wire.IsHost && _lifeRequests.Count > 0) foreach (LifePending pending in new List<LifePending>(_lifeRequests.Values))
                if (Time.unscaledTime > pending.Until || (_wire.PeerOwner(pending.First) != pending.Pair.Wife && _wire.PeerOwner(pending.First) != pending.Pair.Husband) || (_wire.PeerOwner(pending.Second) != pending.Pair.Wife && _wire.PeerOwner(pending.Second) != pending.Pair.Husband)) StopLifeRequest(pending, "Partnership request expired.");
            if (_lifeOffer != null && Time.unscaledTime > _lifeUntil) { AnswerLife(false); return; }
            if (_lifePrompt != null && !_lifePrompt.Open) { _lifePrompt.Dispose(); _lifePrompt = null; }
            // The prompt opens only while this character has not yet consented to the offer id and
            // input is available.
            if (_lifeOffer != null && _lifePrompt == null && _lifeConsent != _lifeOffer.Id && PreviewCanControl()) {
                LifePair offer = _lifeOffer;
                string me = _wire.Owner;
                // 3 minus a role gives the other role, so 1 and 2 swap.
                _lifePrompt = new GoodnightPrompt("Become partners with " + offer.NameFor(offer.Other(me)) + "?\nYou: " + RoleName(offer.Role(me)) + "\nPartner: " + RoleName(3 - offer.Role(me)),
                    true, (yes) => { _lifePrompt = null; AnswerLife(yes); });
            }
        }

        static string RoleName(int role) { return role == 1 ? "Wife" : role == 2 ? "Husband" : "Unassigned"; }

        /// <summary>
        /// Builds the partnership panel state, returning early with only a status while no world is
        /// loaded or saved data is in error.
        /// </summary>
        internal LifeUi GetLifeUi() {
            LifeUi ui = new LifeUi();
            if (!PreviewWorld() || !_lifeLoaded) { ui.Status = "Load a character to manage partnerships."; return ui; }
            ui.Character = _wire.Owner;
            if (_lifeError != null) { ui.Status = _lifeError; return ui; }
            ui.Paired = _lifePair != null;
            if (_lifePair != null) {
                ui.PairId = _lifePair.Id;
                // Ending is blocked at 128 stored endings or while marriage data is in error.
                ui.CanEnd = _lifeEndings.Count < 128 && !_marriageError;
                string other = _lifePair.Other(_wire.Owner);
                bool online = GameManager.Multiplayer && _lifeRoster.Exists((row) => row.Owner == other);
                ui.Partner = _lifePair.NameFor(other);
                ui.OwnRole = RoleName(_lifePair.Role(_wire.Owner));
                ui.PartnerRole = RoleName(3 - _lifePair.Role(_wire.Owner));
                ui.Status = _lifeStatus ?? "Partner: " + ui.Partner + (online ? " (Online)" : " (Offline)")
                    + "\nYou: " + ui.OwnRole + "  |  Partner: " + ui.PartnerRole
                    + (_marriage.WeddingId != "" ? "\nMarried" : _marriage.Engaged != null ? "\nEngaged" : _marriage.Intent != null || _marriage.Pending != null ? "\nProposal pending" : "");
                if (_marriageError) ui.Status = "Player marriage data needs attention before ending this partnership.";
                else if (_lifeEndings.Count >= 128) ui.Status = "Ended partnership history is full. Partnership changes are unavailable.";
            } else if (_lifeOffer != null) {
                ui.Partner = _lifeOffer.NameFor(_lifeOffer.Other(_wire.Owner));
                ui.OwnRole = RoleName(_lifeOffer.Role(_wire.Owner));
                ui.PartnerRole = RoleName(3 - _lifeOffer.Role(_wire.Owner));
                ui.CanCancel = true;
                ui.CanAnswer = _lifeConsent != _lifeOffer.Id;
                ui.Status = ui.CanAnswer ? "Request from " + ui.Partner + "\nYou: " + ui.OwnRole + "  |  Partner: " + ui.PartnerRole : "Waiting for your partner to accept.";
            } else {
                // Lists only other players marked available.
                ui.Players = _lifeRoster.FindAll((row) => row.Owner != _wire.Owner && row.Available).ToArray();
                ui.CanRequest = GameManager.Multiplayer && _wire.Connected && _lifeRequest == null;
                ui.Status = _lifeStatus ?? (_lifeRequest != null ? "Waiting for your partner to respond." : !GameManager.Multiplayer ? "Join co-op to choose a partner." : !_wire.Connected ? "Connecting to the host. Host and partner need the same Brivaria QoL version." : ui.Players.Length == 0 ? "No available players yet. Waiting for compatible players; partnered players are excluded." : "Select an available player and your role.");
            }
            return ui;
        }

        /// <summary>
        /// The consent id is saved before the request is sent, so nothing goes out if saving fails.
        /// The request then waits 60 s.
        /// </summary>
        internal void RequestLifePartner(string target, int role) {
            if (!GetLifeUi().CanRequest || role < 1 || role > 2 || !LifePair.GuidId(target) || target == _wire.Owner || !_lifeRoster.Exists((row) => row.Owner == target && row.Available)) return;
            try {
                string id = Guid.NewGuid().ToString("N");
                SaveLifeCharacter(LifeConsentKey, id);
                _lifeConsent = id; _lifeRequest = id; _lifeUntil = Time.unscaledTime + 60;
                _lifeStatus = "Waiting for your partner to accept.";
                _wire.Request(new BedPacket{Kind = LifeRequest, World = _session, Id = id, Name = target, Slots = role});
            } catch (Exception exception) { _lifeStatus = "Could not save the request: " + exception.Message; }
        }

        internal void AnswerLife(bool accept) {
            if (_lifeOffer == null) return;
            LifePair offer = _lifeOffer;
            try {
                // Acceptance is saved before answering. If a pair already exists, it returns
                // without sending anything.
                if (accept) { if (_lifePair != null) return; SaveLifeCharacter(LifeConsentKey, offer.Id); _lifeConsent = offer.Id; }
                GoodnightPrompt prompt = _lifePrompt; _lifePrompt = null; if (prompt != null) prompt.Dispose();
                _wire.Request(new BedPacket{Kind = LifeAnswer, World = _session, Id = offer.Id, Flag = accept});
                // Declining also closes the offer token so the same offer is not handled again.
                if (!accept) { CloseLifeToken(offer.Id); _lifeOffer = null; _lifeRequest = null; _lifeStatus = "Partnership request declined."; }
            } catch (Exception exception) { _lifeStatus = "Could not save acceptance: " + exception.Message; }
        }

        /// <summary>
        /// Any parse failure is reported back only to the sending actor as a LifeNotice.
        /// </summary>
        void LifeHello(int actor, byte[] data) {
            try { ReadLifeHello(actor, data); } catch (Exception exception) { _wire.Send(actor, new BedPacket { Kind = LifeNotice, World = _session, Name = "Partnership profile was rejected: " + exception.Message }); }
        }
    }
}
