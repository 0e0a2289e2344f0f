/*
 * Runs the bedside Goodnight preview between two co-op players and a small panel for giving gold
 * to another player. Harmony hooks on the game's bed prompt, bed interaction and player animation
 * layers route bed choices into prompts, and let an active pose and stage draw over the game's own
 * animation. An invite becomes a packet on _wire, the partner accepts, and each side then sends a
 * ready packet. TickGoodnight runs every frame and cancels the preview as soon as any condition
 * fails. The host keeps a PreviewHost record and stops both peers when it expires. Both features
 * share the static Instance and the _preview* fields, which ClearGoodnight resets together.
 */
using Mirror;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using Wish;

namespace MelveLin
{
    public sealed partial class BedRuntime : MonoBehaviour
    {
        /// <summary>
        /// Refills the peer list from scratch. A payload is accepted only when Flag is set and its
        /// length is a multiple of 4 up to 128 bytes, so at most 32 ids are read as little-endian
        /// uint32. Any other payload leaves the list empty.
        /// </summary>
        private void ReadGoldGiftPeers(BedPacket packet)
        {
            _goldGiftPeers.Clear(); var data = packet.Data;
            if (packet.Flag && data != null && data.Length <= 128 && data.Length % 4 == 0)
                using (var stream = new MemoryStream(data))
                using (var reader = new BinaryReader(stream))
                    while (stream.Position < stream.Length) _goldGiftPeers.Add(reader.ReadUInt32());
        }

        /// <summary>
        /// Closes the panel first, then drops any queued open request, the peer list and both
        /// ledgers.
        /// </summary>
        private void ResetGoldGifts() { CloseGoldPanel(); _goldOpen = 0; _goldGiftPeers.Clear(); _goldGifts = new GiftLedger(); _goldBook = new GiftLedger(); }
        private void CloseGoldPanel()
        {
            // The fields are cleared before Dispose. CloseGoldPanel is also the panel's close
            // callback, so a re-entrant call finds _goldPanel already null and does nothing.
            GoldGiftPanel old = _goldPanel; _goldPanel = null; _goldPanelGift = null; _goldTarget = 0;
            if (old != null) old.Dispose();
        }
        private bool GoldPanelContext()
        {
            Player player = Player.Instance;
            DialogueController dialogue = DialogueController.Instance;
            // Typing is allowed only when the gold panel itself owns the text input, for example
            // while an amount is entered. Unlike PreviewCanControl, this does not require
            // ReadyToSleep.
            return GoldGiftSupported && PreviewWorld() && Application.isFocused && !GameplayGate.GameUiOpen &&
                (!GameplayGate.TextInput || _goldPanel != null && _goldPanel.OwnsTyping) && !SuppressSceneInteractions &&
                (dialogue == null || !dialogue.DialogueOnGoing) && player != null && !player.Mounted && !player.Dying &&
                !player.PassedOut && !player.Sleeping && (_blocked == null || !_blocked());
        }
        private void TickGoldGiftPrompt()
        {
            if (_goldPanel != null)
            {
                // While composing, the panel also closes if the chosen target can no longer
                // receive gold. Otherwise it is refreshed with the live balance.
                if (!_goldPanel.Open || !GoldPanelContext() || _goldPanel.Composing && !CanGiveGold(_goldTarget)) CloseGoldPanel();
                else _goldPanel.Tick(GoldGiftNative.Balance);
                // Returning here means a new panel never opens in the same frame an existing one
                // is ticked or closed.
                return;
            }
            // _goldOpen holds a requested recipient net id. The request is kept while a gift
            // prompt is showing or control is unavailable.
            if (_goldOpen == 0 || _giftPrompt != null || !PreviewCanControl()) return;
            // From here the request is consumed: it is reset to 0 even if the checks below reject
            // it.
            uint target = _goldOpen; _goldOpen = 0;
            if (!CanGiveGold(target)) return;
            LifePlayerRow recipient = _lifeRoster.Find(p => p.NetId == target); if (recipient == null) return;
            _goldTarget = target;
            // The confirm callback captures both the net id and the roster owner, so confirmation
            // can check that the same owner still holds that id.
            _goldPanel = new GoldGiftPanel(GiftNative.Clean(recipient.Name), GoldGiftNative.Balance,
                value => ConfirmGoldGift(target, recipient.Owner, value), CloseGoldPanel);
        }
        /// <summary>
        /// Returns null on success or a message on failure. Only one draft can exist at a time, so
        /// a pending _giftDraft blocks a new one. Amounts below 1 are rejected before CanApply is
        /// asked whether the balance may change by minus the amount.
        /// </summary>
        private string ConfirmGoldGift(uint target, string owner, int amount)
        {
            if (_goldPanel == null || !GoldPanelContext() || !CanGiveGold(target) || _giftDraft != null) return "This player is unavailable.";
            LifePlayerRow recipient = _lifeRoster.Find(p => p.NetId == target && p.Owner == owner); if (recipient == null) return "This player is unavailable.";
            if (amount < 1 || !GoldGiftNative.CanApply(-amount)) return "You don't have enough gold.";
            _giftDraft = new GiftParcel
            {
                Id = Guid.NewGuid().ToString("N"), World = _giftWorld, From = _wire.Owner, To = recipient.Owner,
                FromName = GiftNative.Clean(GameSave.CurrentCharacter.characterName), ToName = GiftNative.Clean(recipient.Name),
                Scene = ScenePortalManager.ActiveSceneIndex, Day = GameDay, Gold = amount
            };
            // Tags the draft as the panel's own, so CancelGoldDraft only reports to the panel
            // about this draft. _nextGift is reset to 0 alongside the waiting flag.
            _goldPanelGift = _giftDraft.Id;
            _giftWaiting = true; _nextGift = 0f;
            return null;
        }
        /// <summary>
        /// Uses the current culture's group separator, so 12345 gives "12,345 gold" under en-US.
        /// </summary>
        private static string GoldAmount(int amount) { return amount.ToString("N0", CultureInfo.CurrentCulture) + " gold"; }
        private void CancelGoldDraft(string message)
        {
            // The panel shows the status only when the draft being dropped is the one it created.
            // The notice and the clearing of the draft happen either way.
            if (_goldPanel != null && _giftDraft != null && _goldPanelGift == _giftDraft.Id) _goldPanel.ShowStatus(message, GoldGiftNative.Balance);
            _giftDraft = null; _giftWaiting = false; GiftNative.Notice(message, 60000);
        }

        /// <summary>
        /// Takes the mode from the accepted scene, else from the outgoing request, else 0, and is
        /// true for mode 0. Modes other than 0 come only from life-pair invites in InviteAt.
        /// </summary>
        private bool PreviewOnly { get { return (_previewScene == null ? (_previewRequestLayout == null ? 0 : _previewRequestLayout.Mode) : _previewScene.Mode) == 0; } }
        internal bool SuppressSceneInteractions
        {
            get { return Cutscene.Active || BirthdayCinemaNative.Watching || GuardPlayerWedding || _previewStage != null || SpouseStaging; }
        }
        /// <summary>
        /// Any exception from the notification stack is swallowed, so a message can never break the
        /// caller.
        /// </summary>
        private static void PreviewMessage(string text) { try { NotificationStack n = SingletonBehaviour<NotificationStack>.Instance; if (n != null) n.SendNotification(text, 0, 0, false, false); } catch { } }
        /// <summary>
        /// Throws when LateUpdate cannot be found so setup fails visibly. The HarmonyMethod names
        /// must match the private static methods below.
        /// </summary>
        private static void InstallPreviewHooks()
        {
            MethodInfo late = typeof(PlayerAnimationLayers).GetMethod("LateUpdate", Type.EmptyTypes);
            if (late == null) throw new MissingMethodException("Native player graphics are unavailable.");
            Hooks.Patch(late, postfix: new HarmonyLib.HarmonyMethod(typeof(BedRuntime), "AfterPreviewLayers"));
            Hooks.Patch(typeof(Bed).GetProperty("InteractionPoint").GetGetMethod(),
                postfix: new HarmonyLib.HarmonyMethod(typeof(BedRuntime), "GoodnightBedPrompt"));
            Hooks.Patch(typeof(Bed).GetMethod("Interact"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(BedRuntime), "GoodnightBedInteract"));
        }
        /// <summary>
        /// Runs after every PlayerAnimationLayers.LateUpdate, once per animated player, so the
        /// spouse stage and preview pose override the game's pose for that frame. A failure in the
        /// spouse stage calls End, and a failure in the preview pose cancels the preview.
        /// </summary>
        private static void AfterPreviewLayers(PlayerAnimationLayers __instance)
        {
            BedRuntime instance = Instance; if (instance == null) return;
            instance.WeddingLayers(__instance);
            if (instance._spouseStage != null)
                try { instance._spouseStage.AfterLayers(__instance, NetworkTime.time); }
                catch (Exception) { instance.End(); }
            if (instance._previewPose == null) return;
            try { instance._previewPose.AfterLayers(__instance, NetworkTime.time); }
            catch (Exception) { instance.CancelGoodnight(); }
        }
        /// <summary>
        /// Has two branches. With life data loaded and a supported two-space bed, the prompt
        /// becomes two entries whose indexes 0 and 1 match GoodnightBedInteract. Otherwise, with
        /// previews enabled, a partner chosen and a role set, a one-entry prompt gains
        /// GoodnightBedLabel. A two-entry prompt whose second entry is RestLabel has it renamed to
        /// BedOptionsLabel. Any other shape is left as the game built it.
        /// </summary>
        private static void GoodnightBedPrompt(Bed __instance, InteractionInfo __result)
        {
            BedRuntime instance = Instance;
            if (instance != null && !instance._disposed && !instance._failed && instance._lifeLoaded &&
                BedNative.Supported(__instance) && BedNative.Geometry(__instance, true).Spaces == 2 && __result != null)
            {
                __result.interactionText = new List<string> { "Sleep Options", "AFK Rest" };
                return;
            }
            if (instance == null || instance._disposed || instance._failed || instance._settings == null || !instance._settings.GoodnightPreviewEnabled ||
                instance._previewPartner == 0 || instance._settings.GoodnightRole == 0 || __result == null ||
                __result.interactionText == null || (__result.interactionText.Count != 1 &&
                    (__result.interactionText.Count != 2 || __result.interactionText[1] != RestLabel)) ||
                GoodnightNative.Read(__instance) == null) return;
            // Edits a copy so the list the getter returned is not mutated in place.
            __result.interactionText = new List<string>(__result.interactionText);
            if (__result.interactionText.Count == 2) __result.interactionText[1] = BedOptionsLabel;
            else __result.interactionText.Add(GoodnightBedLabel);
        }
        /// <summary>
        /// Returning false skips the game's Interact and true lets it run; __0 is the chosen prompt
        /// index. For non-life beds only index 1 is taken over.
        /// </summary>
        private static bool GoodnightBedInteract(Bed __instance, int __0)
        {
            BedRuntime instance = Instance;
            if (instance == null || instance._disposed || instance._failed) return true;
            if (instance._lifeLoaded &&
                BedNative.Supported(__instance) && BedNative.Geometry(__instance, true).Spaces == 2 && (__0 == 0 || __0 == 1))
            {
                if (__0 == 0) instance.ChooseLifeBed(__instance);
                else instance.RestLifeBed(__instance);
                return false;
            }
            if (__0 != 1) return true;
            // Reading InteractionPoint runs the prompt postfix again, so the label checked here
            // follows the same conditions that built the visible prompt.
            InteractionInfo info = __instance.InteractionPoint;
            if (info == null || info.interactionText == null || info.interactionText.Count != 2 ||
                (info.interactionText[1] != GoodnightBedLabel && info.interactionText[1] != BedOptionsLabel)) return true;
            if (info.interactionText[1] == BedOptionsLabel) instance.ChooseBedOption(__instance);
            else instance.ConfirmGoodnight(GoodnightNative.Read(__instance));
            return false;
        }
        /// <summary>
        /// Offers three choices, and Cancel does nothing. The chosen action is stored in
        /// _bedOptionAction instead of running at once. TickGoodnight runs it once
        /// PreviewCanControl holds, within 30 seconds, using the partner and layout captured here.
        /// </summary>
        private void ChooseBedOption(Bed bed)
        {
            if (!PreviewCanControl() || _previewPrompt != null || _bedOptionAction != null) return;
            uint partner = _previewPartner; GoodnightNative layout = GoodnightNative.Read(bed);
            if (layout == null) return;
            _promptUntil = Time.unscaledTime + 30f;
            _previewPrompt = new GoodnightPrompt(BedOptionsLabel,
                new[] { "Spend Goodnight with " + GetGoodnightUi().SelectedName, RestLabel, "Cancel" }, choice =>
            {
                _previewPrompt = null;
                if (choice == 0) _bedOptionAction = () => InviteAt(partner, layout, 0);
                // The AFK setting is checked when the action runs, not when it was chosen.
                if (choice == 1) _bedOptionAction = () => { if (_settings.AfkBedRestEnabled) Request(Player.Instance, bed, true, false); };
            });
        }
        private void ConfirmGoodnight(GoodnightNative layout)
        {
            if (!PreviewCanControl() || _previewPrompt != null || _previewPartner == 0 || layout == null) return;
            // The partner is captured now, so changing the selection while the prompt is open does
            // not redirect the invite.
            uint partner = _previewPartner; GoodnightUi selected = GetGoodnightUi();
            _promptUntil = Time.unscaledTime + 30f;
            _previewPrompt = new GoodnightPrompt("Spend Goodnight with " + selected.SelectedName + "?", true, yes =>
            {
                _previewPrompt = null; if (yes) InviteAt(partner, layout);
            });
        }
        /// <summary>
        /// Both stages draw with network time, so the two clients render the same moment of the
        /// scene.
        /// </summary>
        private void OnGUI()
        {
            if (_previewStage != null) _previewStage.Draw(NetworkTime.time);
            if (_spouseStage != null) _spouseStage.Draw(NetworkTime.time);
        }
        private static string PreviewName(NetworkGamePlayer p)
        {
            string text = p == null ? "Player" : p.playerName;
            // Line breaks and angle brackets become spaces. An empty result falls back to the net
            // id, so a blank name with netId 7 gives "Player 7". Names are cut to 48 characters.
            text = (text ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace('<', ' ').Replace('>', ' ').Trim();
            return text.Length == 0 ? "Player " + (p == null ? 0u : p.netId) : text.Substring(0, Math.Min(48, text.Length));
        }
        private static Player VisiblePreviewPlayer(uint id)
        {
            NetworkIdentity identity;
            // Returns null when the id is not spawned or that player is in another scene.
            return NetworkClient.spawned.TryGetValue(id, out identity) && identity != null ? PlayerOf(identity) : null;
        }
        private static Player PlayerOf(NetworkIdentity identity)
        {
            NetworkGamePlayer net = identity.GetComponent<NetworkGamePlayer>();
            return net == null || net.scene != ScenePortalManager.ActiveSceneIndex ? null : net.player;
        }
        private bool PreviewWorld()
        {
            GameSave save = SingletonBehaviour<GameSave>.Instance;
            // The cached world and character must be the very instances now loaded, checked by
            // reference, and the local player must own it and not be the main-menu player.
            return !_disposed && !_failed && _world != null && save != null && ReferenceEquals(_world, save.CurrentWorld) &&
                   ReferenceEquals(_character, GameSave.CurrentCharacter) && Player.Instance != null && Player.Instance.IsOwner &&
                   !Player.Instance.IsMainMenuPlayer;
        }
        private bool PreviewCanControl()
        {
            // A stricter gate than PreviewWorld. It requires _own and _pending to be null, no
            // menus or typing, game control allowed, and ReadyToSleep.
            return PreviewWorld() && _own == null && _pending == null && Application.isFocused && !GameplayGate.GameUiOpen && !GameplayGate.TextInput &&
                   GameplayGate.CanControl(Player.Instance, false) && !Player.Instance.Mounted && !Player.Instance.Dying &&
                   !Player.Instance.PassedOut && Player.Instance.ReadyToSleep && (_blocked == null || !_blocked());
        }
        /// <summary>
        /// Builds a fresh snapshot for the menu. As a side effect, a life pair overwrites
        /// _previewPartner with the life partner. Early returns fill only Status and possibly Role.
        /// </summary>
        internal GoodnightUi GetGoodnightUi()
        {
            var ui = new GoodnightUi();
            if (_lifePair != null) { _previewPartner = LifePartnerPlayer(); ui.Role = _lifePair.Role(_wire.Owner); }
            if (!_settings.GoodnightPreviewEnabled) { ui.Status = "Enable on both players to try the bedside scene."; return ui; }
            if (!PreviewWorld() || !GameManager.Multiplayer) { ui.Status = "Join a co-op world with your partner."; return ui; }
            if (_previewId != null)
            {
                // During a preview the role comes from the scene: 1 when the local player is the
                // wife, otherwise 2.
                if (_previewScene != null && NetworkClient.localPlayer != null) ui.Role = NetworkClient.localPlayer.netId == _previewScene.Wife ? 1 : 2;
                ui.Status = (_previewDescription ?? "Goodnight preview") +
                    (_previewPose != null ? "\nPreview playing. Esc cancels." :
                     _previewScene != null && !_previewAccepted ? "\nAccept the assigned roles to preview." :
                     "\nWaiting for both players. Close menus and dismount.");
                ui.CanAnswer = _previewScene != null && !_previewAccepted;
                ui.CanCancel = true; return ui;
            }
            List<GoodnightPartnerRow> rows = new List<GoodnightPartnerRow>();
            foreach (KeyValuePair<uint, NetworkIdentity> pair in NetworkClient.spawned)
            {
                NetworkGamePlayer net = pair.Value == null ? null : pair.Value.GetComponent<NetworkGamePlayer>();
                // Candidates are other spawned players in the same scene who are not asleep. With
                // a life pair, only the life partner is kept.
                if (net == null || net.player == null || net.player == Player.Instance || net.scene != ScenePortalManager.ActiveSceneIndex || net.sleeping) continue;
                if (_lifePair != null && pair.Key != _previewPartner) continue;
                rows.Add(new GoodnightPartnerRow { Id = pair.Key, Name = PreviewName(net) });
            }
            // Sorts by ordinal name, then by id. Ann(5), bob(2) and Ann(3) order as Ann(3),
            // Ann(5), bob, since uppercase sorts before lowercase.
            rows.Sort((a, b) => { int result = string.Compare(a.Name, b.Name, StringComparison.Ordinal); return result == 0 ? a.Id.CompareTo(b.Id) : result; });
            ui.Players = rows.ToArray();
            // A selection is reported only if the current partner is still a candidate.
            foreach (GoodnightPartnerRow row in rows) if (row.Id == _previewPartner) { ui.SelectedPartner = row.Id; ui.SelectedName = row.Name; }
            ui.CanInvite = _wire != null && _wire.Ready && (_lifePair != null || (_settings.GoodnightRole >= 1 && _settings.GoodnightRole <= 2)) &&
                           _own == null && _pending == null && !Player.Instance.Mounted;
            ui.Status = Player.Instance.Mounted ? "Dismount before starting a preview." : rows.Count == 0 ?
                        "Join your partner in the same room." : "Choose a preview partner, then use Kiss preview beside your double bed.";
            return ui;
        }
        internal void SelectGoodnight(uint partner)
        {
            // Ignored with a life pair, where the partner is fixed, or while a preview is running.
            // Only ids in the current candidate list are accepted.
            if (_lifePair != null || _previewId != null || !PreviewWorld() || !_settings.GoodnightPreviewEnabled) return;
            foreach (GoodnightPartnerRow row in GetGoodnightUi().Players) if (row.Id == partner) { _previewPartner = partner; return; }
        }
        internal void InviteGoodnight(uint partner)
        {
            if (!PreviewWorld()) return;
            GoodnightNative layout = GoodnightNative.Nearby(Player.Instance);
            if (layout == null) { PreviewMessage("Goodnight: stand near a double bed in your room."); return; }
            InviteAt(partner, layout);
        }
        /// <summary>
        /// Mode 0 requires the preview setting. Other modes require a life pair, the life partner
        /// as target and a supported bed, and mode 1 also needs night.
        /// </summary>
        private void InviteAt(uint partner, GoodnightNative layout, int mode = 0)
        {
            if (!PreviewWorld() || ((mode == 0 && !_settings.GoodnightPreviewEnabled) || !GameManager.Multiplayer || _wire == null ||
                !_wire.Ready || _previewId != null || layout == null)) return;
            int role = _lifePair == null ? _settings.GoodnightRole : _lifePair.Role(_wire.Owner);
            if (role < 1 || role > 2) return;
            if (_lifePair != null && partner != LifePartnerPlayer()) return;
            if (mode != 0)
            {
                if (_lifePair == null || partner != LifePartnerPlayer() || !BedNative.Supported(layout.Bed) || (mode == 1 && !BedNative.Night())) return;
            }
            uint sender = NetworkClient.localPlayer == null ? 0u : NetworkClient.localPlayer.netId;
            GoodnightScene scene = layout.Scene(ScenePortalManager.ActiveSceneIndex);
            // Role 1 makes the sender the wife. With role 1, sender 10 and partner 20, Wife is 10
            // and Husband is 20.
            scene.Mode = mode; scene.Wife = role == 1 ? sender : partner; scene.Husband = role == 1 ? partner : sender;
            if (!scene.Valid) return;
            _previewRequestLayout = scene; _previewId = Guid.NewGuid().ToString("N");
            // The inviter counts as accepted. The request expires 30 seconds of network time
            // later.
            _previewUntil = NetworkTime.time + 30; _previewAccepted = true;
            // The partner id travels as invariant text in Name, and Slots carries the role.
            _wire.Request(new BedPacket { Kind = PreviewRequest, World = _session, Id = _previewId, Name = partner.ToString(CultureInfo.InvariantCulture),
                Slots = role, Source = scene.Bed, Data = scene.Encode() });
        }
        internal void AcceptGoodnight()
        {
            // Valid only after a scene has arrived and before the pose starts. The ready packet
            // itself is sent by TickGoodnight.
            if (_previewId == null || _previewScene == null || _previewPose != null) return;
            GoodnightPrompt prompt = _previewPrompt; _previewPrompt = null; if (prompt != null) prompt.Dispose();
            _previewAccepted = true;
        }
        private void AdvanceGoodnight()
        {
            // Sends a ready packet with Slots 1 only before the kiss has started.
            if (_previewId != null && _previewScene != null && _previewScene.KissStarts == 0)
                _wire.Request(new BedPacket { Kind = PreviewReady, World = _session, Id = _previewId, Flag = true, Slots = 1 });
        }
        internal void CancelGoodnight()
        {
            // Local state is cleared first. A stop packet goes out only if a preview id existed.
            string id = _previewId; ClearGoodnight();
            if (id != null && _wire != null && _session != null)
                _wire.Request(new BedPacket { Kind = PreviewStop, World = _session, Id = id });
        }
        private void ClearGoodnight()
        {
            // Keeps the ids of at most 32 finished previews; the 33rd pushes out the oldest.
            if (_previewId != null) { _previewFinished.Enqueue(_previewId); while (_previewFinished.Count > 32) _previewFinished.Dequeue(); }
            GoodnightPrompt prompt = _previewPrompt; _previewPrompt = null; if (prompt != null) prompt.Dispose();
            GoodnightStage stage = _previewStage; _previewStage = null; if (stage != null) stage.Dispose();
            _bedOptionAction = null; _lifeBedOption = false; _offerShown = false;
            GoodnightPose pose = _previewPose; _previewPose = null; _previewScene = null;
            _previewRequestLayout = null; _previewId = null; _previewDescription = null; _previewAccepted = _previewAck = false;
            // The pose is disposed last, after every field is cleared, so nothing sees a
            // half-reset preview.
            if (pose != null) pose.Dispose();
        }
        private void StopPreviewHost(string reason, bool completed = false)
        {
            // Host only. Clearing _previewHost first makes a second call a no-op.
            PreviewHost host = _previewHost; if (host == null) return; _previewHost = null;
            _previewFinished.Enqueue(host.Id); while (_previewFinished.Count > 32) _previewFinished.Dequeue();
            var packet = new BedPacket { Kind = PreviewStop, World = _session, Id = host.Id, Name = reason, Flag = completed };
            // Both participants get the same packet, with the reason in Name and Flag marking
            // completion.
            _wire.Send(host.First, packet); _wire.Send(host.Second, packet);
        }

        /// <summary>
        /// Runs each frame in this order: the deferred bed option, partner refresh, the host
        /// watchdog, prompt expiry, request checks, scene checks, the running pose, the offer
        /// prompt and the ready packet.
        /// </summary>
        private void TickGoodnight()
        {
            if (_bedOptionAction != null)
            {
                // A deferred option is dropped after 30 seconds, on Esc, or when previews are
                // turned off, unless it came from the life bed option.
                if (!PreviewWorld() || Time.unscaledTime > _promptUntil || Input.GetKeyDown(KeyCode.Escape) || (!_settings.GoodnightPreviewEnabled && !_lifeBedOption))
                { CancelGoodnight(); return; }
                if (PreviewCanControl()) { Action action = _bedOptionAction; _bedOptionAction = null; _lifeBedOption = false; action(); }
            }
            if (_lifePair != null) _previewPartner = LifePartnerPlayer();
            // A partner who is no longer visible in this scene is deselected.
            if (_previewPartner != 0 && (VisiblePreviewPlayer(_previewPartner) == null || Player.Instance == null)) _previewPartner = 0;
            if (_wire.IsHost && _previewHost != null)
            {
                PreviewHost host = _previewHost;
                // Feature flag 4 is required for mode 0 and 8 for other modes. The message depends
                // on whether the scene had started.
                if (!_wire.AllReady ||
                    !ReferenceEquals(_wire.PlayerFor(host.First), host.FirstPlayer) || !ReferenceEquals(_wire.PlayerFor(host.Second), host.SecondPlayer) ||
                    !_wire.ActorFeatures(host.First, host.Scene.Mode == 0 ? 4 : 8) ||
                    !_wire.ActorFeatures(host.Second, host.Scene.Mode == 0 ? 4 : 8) ||
                    !_wire.InArea(host.First, host.Scene.Area) || !_wire.InArea(host.Second, host.Scene.Area) ||
                    NetworkTime.time > host.Until) StopPreviewHost(host.Started ? "Preview finished." : "Preview expired. Try again.");
            }
            if (_previewPrompt != null && (!_previewPrompt.Open || (!_settings.GoodnightPreviewEnabled && !_lifeBedOption && PreviewOnly) ||
                !Application.isFocused || !PreviewWorld() || Time.unscaledTime > _promptUntil || Input.GetKeyDown(KeyCode.Escape))) { CancelGoodnight(); return; }
            if (_previewId == null) return;
            if ((!_settings.GoodnightPreviewEnabled && PreviewOnly) || !GameManager.Multiplayer || !NetworkClient.isConnected ||
                !_wire.Ready || !PreviewWorld() || NetworkTime.time > _previewUntil || Input.GetKeyDown(KeyCode.Escape)) { CancelGoodnight(); return; }
            if (_previewScene == null) return;
            // Both actors must stay visible in the scene's area.
            if (_previewScene.Area != ScenePortalManager.ActiveSceneIndex || VisiblePreviewPlayer(_previewScene.Wife) == null ||
                VisiblePreviewPlayer(_previewScene.Husband) == null) { CancelGoodnight(); return; }
            if (_previewPose != null)
            {
                Player player = Player.Instance;
                // The player's pause set must contain the preview's own entry and nothing else,
                // plus "dialogue" when the stage owns dialogue. With ownDialogue, {preview,
                // dialogue} passes at 2, and an added third pause cancels.
                HashSet<string> pauses = Pauses.GetValue(player) as HashSet<string>;
                bool ownDialogue = _previewStage != null && _previewStage.OwnDialogue;
                if (!Application.isFocused || Cutscene.Active || GameManager.SceneTransitioning || (_previewStage != null && (!_previewStage.Available || _previewStage.Interrupted)) ||
                    (!ownDialogue && (GameplayGate.GameUiOpen || GameplayGate.TextInput)) || (_blocked != null && _blocked()) || player.Mounted || player.Dying ||
                    player.PassedOut || player.Sleeping || !player.ReadyToSleep || pauses == null || !pauses.Contains("MelveLin.GoodnightPreview") ||
                    pauses.Count > ((ownDialogue && pauses.Contains("dialogue")) ? 2 : 1)) { CancelGoodnight(); return; }
                double now = NetworkTime.time;
                // Mode 1 ends through FinishLifeBedScene, and any other mode simply cancels.
                if (_previewScene.Finished(now)) { if (_previewScene.Mode == 1) FinishLifeBedScene(); else CancelGoodnight(); return; }
                try { _previewPose.Tick(now); if (_previewStage != null) _previewStage.Tick(now); }
                catch (Exception e) { CancelGoodnight(); PreviewMessage("Goodnight: " + e.Message); }
                return;
            }
            // The offer is shown once per preview and lasts 30 seconds.
            if (!_previewAccepted && !_offerShown && PreviewCanControl())
            {
                _offerShown = true; _promptUntil = Time.unscaledTime + 30f;
                _previewPrompt = new GoodnightPrompt(_previewDescription, new[] { "Accept", "Decline" }, choice =>
                {
                    _previewPrompt = null;
                    if (choice == 0) AcceptGoodnight(); else CancelGoodnight();
                });
            }
            // _previewAck ensures the ready packet is sent only once per preview.
            if (_previewAccepted && !_previewAck && PreviewCanControl())
            {
                _previewAck = true;
                _wire.Request(new BedPacket { Kind = PreviewReady, World = _session, Id = _previewId, Flag = true });
            }
        }
        /// <summary>
        /// Host-side start check. Both players must be awake and within 6 units of the bed, since
        /// sqrMagnitude is compared with 36. An offset of (4,0,4) gives 32 and passes, while
        /// (5,0,4) gives 41 and fails.
        /// </summary>
        private bool PreviewPeersReady(PreviewHost p)
        {
            return _wire.AllReady && _wire.ActorFeatures(p.First, p.Scene.Mode == 0 ? 4 : 8) &&
                   _wire.ActorFeatures(p.Second, p.Scene.Mode == 0 ? 4 : 8) &&
                   ReferenceEquals(_wire.PlayerFor(p.First), p.FirstPlayer) && ReferenceEquals(_wire.PlayerFor(p.Second), p.SecondPlayer) && _wire.InArea(p.First, p.Scene.Area) && _wire.InArea(p.Second, p.Scene.Area) &&
                   !p.FirstPlayer.sleeping && !p.SecondPlayer.sleeping && p.FirstPlayer.player != null && p.SecondPlayer.player != null &&
                   (p.FirstPlayer.player.transform.position - p.Scene.BedAt).sqrMagnitude <= 36f &&
                   (p.SecondPlayer.player.transform.position - p.Scene.BedAt).sqrMagnitude <= 36f;
        }
    }
}
