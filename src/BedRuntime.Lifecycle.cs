/*
 * Coordinates a shared-bed and AFK-rest runtime that patches native sleep, day-end and
 * overnight-summary methods through Harmony and reacts from those patches and from per-frame
 * ticks. Initialize creates the network wire and installs every patch, and Fail is the single
 * place that marks the runtime broken, tears features down and reports. Update reloads
 * per-character state after a world or character switch, republishes the capability bitmask, ticks
 * each subsystem and ends stale requests or occupancy. For AFK rest, the host polls every 0.5 s
 * and sends RestSleep packets, and the owning client then starts a native sleep vote. The Sleep,
 * ShowOvernightUI, HandleOvernightUI and FinishSleeping patches carry the resting player through
 * the night summary and back onto the bed spot.
 */
using HarmonyLib;
using Mirror;
using PSS;
using QFSW.QC;
using QFSW.QC.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Wish;

namespace MelveLin {
    public sealed partial class BedRuntime : MonoBehaviour {
        /// <summary>
        /// True only when the local player is the AFK owner of a reservation, in the same world,
        /// character and scene, and the game is otherwise idle. The player's pause set must contain
        /// exactly one entry, RestPause, so any other pause source makes this false.
        /// </summary>
        internal static bool CanCollectWhileResting {
            get {
                BedRuntime owner = Instance;
                Player current = Player.Instance;
                if (owner == null || owner._disposed || owner._failed || owner._own == null || !owner._own.Afk || owner._player != current || current == null || current.Sleeping || current.Dying ||
                    current.PassedOut || !current.ReadyToSleep) {
                    return false;
                }
                GameSave save = SingletonBehaviour<GameSave>.Instance;
                if (save == null || !ReferenceEquals(owner._world, save.CurrentWorld) || !ReferenceEquals(owner._character, GameSave.CurrentCharacter) ||
                    owner._own.Bed.Scene != ScenePortalManager.ActiveSceneIndex) {
                    return false;
                }
                // Pauses is a reflected member read from the player; a null or non-HashSet value
                // yields false, as does a set holding anything besides RestPause.
                HashSet<string> set = Pauses.GetValue(current) as HashSet<string>;
                return set != null && set.Count == 1 && set.Contains(RestPause) && Application.isFocused &&
                    !GameplayGate.GameUiOpen && !GameplayGate.TextInput && PlayerInput.AllowInput && Time.timeScale > 0f &&
                    (owner._blocked == null || !owner._blocked());
            }
        }
        /// <summary>
        /// Resolves all seven native methods before any patch is applied, so a single missing
        /// lookup throws MissingMethodException and no overnight patch is installed.
        /// </summary>
        static void InstallRestOvernightHooks() {
            MethodInfo sleep = typeof(Player).GetMethod("Sleep", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo show = typeof(UIHandler).GetMethod("ShowOvernightUI", Type.EmptyTypes);
            MethodInfo handle = typeof(UIHandler).GetMethod("HandleOvernightUI", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo morning = typeof(Player).GetMethod("FinishSleeping", Type.EmptyTypes);
            MethodInfo dayEnd = typeof(DayCycle).GetMethod("DayEnd", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo networkDayEnd = typeof(DayCycle).GetMethod("ApplyNetworkDayEnd", new[] { typeof(int), typeof(int), typeof(int) });
            MethodInfo complete = typeof(UIHandler).GetMethod("CompleteOvernightUI", Type.EmptyTypes);
            if (sleep == null || show == null || handle == null || morning == null || dayEnd == null || networkDayEnd == null || complete == null) throw new MissingMethodException("Native AFK overnight methods are unavailable.");
            // Both the local DayEnd and the network-driven ApplyNetworkDayEnd share one prefix, so
            // host and client day ends both reach DayEnded.
            Hooks.Patch(dayEnd, new HarmonyMethod(typeof(BedRuntime), "BeforeRestDayEnd"));
            Hooks.Patch(networkDayEnd, new HarmonyMethod(typeof(BedRuntime), "BeforeRestDayEnd"));
            Hooks.Patch(sleep, new HarmonyMethod(typeof(BedRuntime), "BeforeRestNativeNight"));
            Hooks.Patch(show, new HarmonyMethod(typeof(BedRuntime), "BeforeRestSummary"));
            Hooks.Patch(handle, new HarmonyMethod(typeof(BedRuntime), "PollRestSummary"));
            Hooks.Patch(morning, null, new HarmonyMethod(typeof(BedRuntime), "AfterRestMorning"));
        }
        /// <summary>
        /// Skips a DayCycle that is already ending or that is not the singleton, so DayEnded runs
        /// at most once per day-end pass on the live cycle.
        /// </summary>
        static void BeforeRestDayEnd(DayCycle __instance) {
            BedRuntime owner = Instance;
            if (owner != null && !owner._disposed && !owner._failed && !__instance.DayEnding && __instance == SingletonBehaviour<DayCycle>.Instance) owner.DayEnded();
        }
        /// <summary>
        /// Date ticks as an invariant string tag the RestSleep packets; the client compares them
        /// with its own date so a vote meant for another day is ignored. Null when no DayCycle
        /// exists.
        /// </summary>
        static string RestDate() {
            DayCycle cycle = SingletonBehaviour<DayCycle>.Instance;
            return cycle == null ? null : cycle.Time.Date.Ticks.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Checks that this runtime is healthy and owns an AFK reservation for the current,
        /// network-owned player in the same world, character and active scene.
        /// </summary>
        bool OwnRest() {
            GameSave save = SingletonBehaviour<GameSave>.Instance;
            return !_disposed && !_failed && _own != null && _own.Afk && _player == Player.Instance && _player != null && _player.IsOwner && save != null &&
                ReferenceEquals(_world, save.CurrentWorld) && ReferenceEquals(_character, GameSave.CurrentCharacter) && _own.Bed.Scene == ScenePortalManager.ActiveSceneIndex;
        }
        /// <summary>
        /// OwnRest plus the rest setting, a player who is neither dying nor passed out, and a bed
        /// that the native sleep code supports.
        /// </summary>
        bool RestCanCarry() => OwnRest() && RestEnabled() && !_player.Dying && !_player.PassedOut && BedNative.Supported(_bed);
        /// <summary>
        /// Sleep prefix: marks the night as native only when this client already voted through a
        /// RestSleep packet, so later summary patches know the night belongs to the rest flow.
        /// </summary>
        static void BeforeRestNativeNight(Player __instance) {
            BedRuntime owner = Instance;
            if (owner != null && owner._restSleepVote && owner.RestCanCarry() && owner._player == __instance) owner._restNativeNight = true;
        }
        /// <summary>
        /// Returning false suppresses the native summary. The first call stores the UI and sets a
        /// deadline 5 s of scaled time ahead; repeat calls keep that deadline. Any other case
        /// returns true and the original runs.
        /// </summary>
        static bool BeforeRestSummary(UIHandler __instance) {
            BedRuntime owner = Instance;
            if (owner == null || !owner._restNativeNight || !owner.RestCanCarry() || __instance != UIHandler.Instance) return true;
            if (owner._restSummary == null) {
                owner._restSummary = __instance;
                owner._restContinueAt = Time.time + 5f;
            }
            return false;
        }
        /// <summary>
        /// Blocks native polling of the captured summary UI, leaving its completion to
        /// TickRestOvernight once the deadline passes.
        /// </summary>
        static bool PollRestSummary(UIHandler __instance) {
            BedRuntime owner = Instance;
            return owner == null || owner._restSummary != __instance;
        }
        /// <summary>
        /// FinishSleeping postfix: clears every overnight flag, then, if rest can still continue,
        /// re-adds RestPause, keeps eyes closed and puts the player back on the spot so AFK rest
        /// carries into the morning.
        /// </summary>
        static void AfterRestMorning(Player __instance) {
            BedRuntime owner = Instance;
            if (owner == null || !owner._restSleepVote || owner._player != __instance) return;
            owner._restSummary = null;
            owner._restSleepVote = owner._restNativeNight = owner._restMidnight = false;
            if (!owner.RestCanCarry()) return;
            __instance.AddPauseObject(RestPause);
            __instance.EyesClosed = true;
            __instance.LeftBed = false;
            __instance.transform.position = owner._own.Spot;
        }
        /// <summary>
        /// Per-frame rest upkeep: keeps the owner visually in bed, falls back to a midnight carry,
        /// runs the host vote and completes a deferred summary.
        /// </summary>
        void TickRestOvernight() {
            if (OwnRest()) { _player.EyesClosed = true; _player.LeftBed = false; }
            DayCycle cycle = SingletonBehaviour<DayCycle>.Instance;
            // Fallback when the day ends without a native Sleep: carries the player only within
            // 0.5 units of the spot (squared distance 0.25).
            if (_restMidnight && !_restNativeNight && cycle != null && cycle.DayEnding && RestCanCarry() && !_player.Sleeping && _player.ReadyToSleep &&
                (_player.transform.position - _own.Spot).sqrMagnitude <= 0.25f) CarryRestAtMidnight();
            // Host polling runs every 0.5 s of unscaled time and is independent of timeScale.
            if (_wire.IsHost && Time.unscaledTime >= _nextRestVote) {
                _nextRestVote = Time.unscaledTime + .5f;
                // The vote can only pass in multiplayer, with all wire peers ready and at night;
                // fewer than two actors always yields false.
                bool all = GameManager.Multiplayer && _wire.AllReady && BedNative.Night(); bool sleeping = false;
                List<int> actors = _wire.Actors();
                if (actors.Count < 2) all = false;
                foreach (int actor in actors) {
                    NetworkGamePlayer peer = _wire.PlayerFor(actor);
                    BedReservation reservation = _slots.For(actor);
                    // A peer that cannot sleep blocks the vote. An AFK peer must advertise feature
                    // bit 1024 for item 50436, otherwise bit 2 (the same values Update sets for
                    // sitting and AFK rest), hold an unexpired reservation, be in the bed scene
                    // and stay within 0.5 units.
                    if (peer == null || !peer.ableToSleep) all = false;
                    else if (reservation != null && reservation.Afk) {
                        int feature = reservation.Bed.Item == 50436 ? 1 << 10 : 1 << 1;
                        if (!_wire.ActorFeatures(actor, feature) || reservation.Until < Time.unscaledTime || !_wire.InReportedArea(actor, reservation.Bed.Scene) ||
                            peer.player == null || peer.player.PassedOut || peer.player.Dying || (peer.player.transform.position - reservation.Spot).sqrMagnitude > .25f) all = false;
                    } else if (peer.sleeping) sleeping = true;
                    else all = false;
                }
                // Flag is all && sleeping, so at least one real sleeper is needed: two valid AFK
                // peers plus one sleeper send true, while three AFK peers send false. False
                // packets are still sent so clients can cancel a vote.
                foreach (BedReservation reservation in _slots.Occupants) if (reservation.Afk) _wire.Send(reservation.Actor, new BedPacket {
                    Kind = RestSleep, World = _session, Id = reservation.Token, Source = reservation.Bed, Name = RestDate(), Flag = all && sleeping
                });
            }
            // After the 5 s deadline the summary is completed on the player's behalf; if rest can
            // no longer continue, the reset re-shows the native summary instead.
            if (_restSummary != null && Time.time >= _restContinueAt) {
                UIHandler ui = _restSummary;
                if (!RestCanCarry()) { ResetRestOvernight(); return; }
                _player.CompleteOvernight = true;
                ui.CompleteOvernightUI();
                // Clears the captured UI only if CompleteOvernightUI did not replace it during the
                // call.
                if (_restSummary == ui) _restSummary = null;
            }
        }
        /// <summary>
        /// Returns false only for other packet kinds, so the caller can route them on. RestSleep
        /// packets whose token, bed or date do not match this reservation are consumed but ignored.
        /// </summary>
        bool ClientRestOvernight(BedPacket packet) {
            if (packet.Kind != RestSleep) return false; if (!OwnRest() || packet.Id != _own.Token || !packet.Source.Equals(_own.Bed) || packet.Name != RestDate()) return true;
            // A false flag withdraws the vote; a true flag starts native sleep once, and only
            // while still at night, on the spot and not already sleeping.
            if (!packet.Flag) CancelRestVote();
            else if (!_restSleepVote && RestCanCarry() && BedNative.Night() && _wire.Ready && _player.ReadyToSleep && !_player.Sleeping && !GameManager.SceneTransitioning && (_player.transform.position - _own.Spot).sqrMagnitude <= .25f) {
                _restSleepVote = true;
                // _bypass lets BeforeSleep pass the native call through instead of issuing a new
                // bed request. A throw reverts the vote and rethrows, and finally always clears
                // the bypass.
                try { _bypass = true; BedNative.StartSleeping(_player, _bed); _player.transform.position = _own.Spot; }
                catch { _restSleepVote = false; throw; } finally { _bypass = false; }
            }
            return true;
        }
        /// <summary>
        /// The vote is locked once the native night or midnight carry began or the day is
        /// transitioning; otherwise it clears Sleeping and the vote.
        /// </summary>
        void CancelRestVote() {
            DayCycle cycle = SingletonBehaviour<DayCycle>.Instance;
            if (!_restSleepVote || _restNativeNight || _restMidnight || cycle != null && (cycle.TransitioningDays || cycle.DayEnding)) return;
            if (_player != null) _player.Sleeping = false; _restSleepVote = false;
        }
        /// <summary>
        /// Stores the earlier vote so a throwing StartSleeping restores it; an already-sleeping
        /// player only gets the flags set. Returns false when out of range or not ready.
        /// </summary>
        bool CarryRestAtMidnight() {
            if (!RestCanCarry() || !_player.ReadyToSleep || (_player.transform.position - _own.Spot).sqrMagnitude > .25f) return false;
            bool oldVote = _restSleepVote; _restMidnight = _restSleepVote = true;
            try { if (!_player.Sleeping) { _bypass = true; BedNative.StartSleeping(_player, _bed); _player.transform.position = _own.Spot; } return true; }
            catch { _restMidnight = false; _restSleepVote = oldVote; throw; } finally { _bypass = false; }
        }
        /// <summary>
        /// Abandons the overnight flow. If a summary had been captured and the same player, world
        /// and character remain, the suppressed native summary is shown again so it is not lost.
        /// </summary>
        void ResetRestOvernight() {
            UIHandler ui = _restSummary;
            GameSave save = SingletonBehaviour<GameSave>.Instance;
            bool resumable = _player != null && _player == Player.Instance && !_player.IsMainMenuPlayer && save != null &&
                ReferenceEquals(_world, save.CurrentWorld) && ReferenceEquals(_character, GameSave.CurrentCharacter);
            // CancelRestVote must run before the flags are cleared, because it returns early when
            // _restSleepVote is already false.
            CancelRestVote(); _restSummary = null; _restSleepVote = _restNativeNight = _restMidnight = false;
            if (ui != null && resumable && ui == UIHandler.Instance) ui.ShowOvernightUI();
        }
        /// <summary>
        /// Exposes the wire only while the runtime is neither failed nor disposed.
        /// </summary>
        internal BedWire SittingWire => _failed || _disposed ? null : _wire;
        internal string SittingSession => _session;
        internal BedPreferences Preferences { get; private set; }
        /// <summary>
        /// Registers itself as Instance and stores callbacks, then installs patches only while
        /// _clients is zero, so later runtimes reuse existing patches. Any exception ends in Fail.
        /// </summary>
        internal void Initialize(SettingsState settings, Func<bool> blocked, Action<Exception> report, Action saveSettings = null) {
            _settings = settings; _blocked = blocked; _report = report; Preferences = new BedPreferences(settings, saveSettings);
            Instance = this; _slots.ExternalReserved = NpcBedReserved;
            if (gameObject != null) gameObject.AddComponent<CharacterInteractionOutline>();
            try {
                if (BedNative.Start == null || BedNative.Exit == null) throw new MissingMethodException("Native bed sleep methods are unavailable.");
                // A random owner id is used until Update replaces it with the id stored for the
                // loaded character.
                _wire = new BedWire(Server, Client, Fail) { Owner = Guid.NewGuid().ToString("N") };
                if (_clients == 0) {
                    try {
                        Hooks.Patch(BedNative.Start, new HarmonyMethod(typeof(BedRuntime), "BeforeSleep"));
                        Hooks.Patch(BedNative.Exit, new HarmonyMethod(typeof(BedRuntime), "BeforeExit"));
                        // These installs are required: a throw here, or from LifeSettingsNative,
                        // unpatches every hook and rethrows to Fail. The adapters below are
                        // optional and each failure only disables its feature.
                        InstallRestHooks(); SpouseGoodnightNative.Install(Hooks); InstallTimeOff(); InstallLynnDialogue(); InstallRestOvernightHooks(); InstallBedVisibilityHook(); InstallPreviewHooks(); InstallPropertyHooks();
                        try {
                            PropertyHousingNative.Install(Hooks);
                        } catch (Exception exception) {
                            _housingAdapterError = _housingError = "NPC housing unavailable: " + exception.Message;
                            Debug.LogWarning("NPC housing initialization: " + exception);
                        }
                        try {
                            GiftNative.Install(Hooks);
                        } catch (Exception exception) {
                            // Gift adapter failure also disables player weddings alongside gifts.
                            _giftDisabled = _giftAdapterFailed = _weddingDisabled = true;
                            Debug.LogWarning("Player gifts and wedding rewards unavailable: " + exception.Message);
                        }
                        try { GoldGiftPanel.CheckBindings(); }
                        catch (Exception exception) {
                            _goldAdapterFailed = true; Debug.LogWarning("Gold gifts unavailable: " + exception.Message);
                        }
                        try { WeddingNative.Install(Hooks); }
                        catch (Exception exception) {
                            _weddingDisabled = true; Debug.LogWarning("Player weddings unavailable: " + exception.Message);
                        }
                        try { NpcWeddingNative.Install(Hooks); }
                        catch (Exception exception) {
                            _npcWeddingDisabled = true; Debug.LogWarning("NPC ceremonies unavailable: " + exception.Message);
                        }
                        try { WeddingExitPrompt.Install(Hooks); }
                        catch (Exception exception) {
                            // Without the exit prompt, both player and NPC weddings are turned
                            // off.
                            _weddingDisabled = true;
                            _npcWeddingDisabled = true;
                            Debug.LogWarning("Wedding exit confirmation unavailable: " + exception.Message);
                        }
                        // Failures of these adapters are only logged; no feature flag changes.
                        try { SceneInteractionGuard.Install(Hooks); }
                        catch (Exception exception) { Debug.LogWarning("Cutscene interaction prompts: " + exception.Message); }
                        try { WeddingQuestNative.Install(Hooks); }
                        catch (Exception exception) { Debug.LogWarning("Wedding task tracker: " + exception.Message); }
                        try { BirthdayNative.Install(Hooks); BirthdayCinemaNative.Install(Hooks); }
                        catch (Exception exception) { _birthdayDisabled = true; Debug.LogWarning("Birthday invitations unavailable: " + exception.Message); }
                        LifeSettingsNative.Install(Hooks);
                    } catch { Hooks.UnpatchSelf(); throw; }
                }
                // Counted only after all patches succeeded.
                _clients++; _hooked = true;
            }
            catch (Exception exception) { Fail(exception); }
        }
        /// <summary>
        /// Runs once: marks failure, marks the wire unhealthy and tears features down. Exceptions
        /// from the second group of teardown calls are swallowed so the report callback is still
        /// reached.
        /// </summary>
        void Fail(Exception error) {
            if (_failed) return;
            _failed=true; if (_wire!=null) _wire.Healthy=false; ResetIndoor(); ResetTimeOff(true); ResetNpcReturn(); RestoreHousing(); try{ClearWeddingExit(); ResetGifts(); ResetBirthday(true); CancelPropertyDoor(); CancelGoodnight(); StopPreviewHost("Preview unavailable.",false); End(); RestoreRemoteRest(null);}catch{}
            if (_report!=null) _report(error);
        }
        /// <summary>
        /// Native sleep prefix. Passes through during bypass, when sharing is off, for unsupported
        /// beds or non-owned players. Otherwise it blocks native sleep and sends a claim, showing a
        /// message instead when failed.
        /// </summary>
        static bool BeforeSleep(Player __instance, Bed bed) {
            BedRuntime owner=Instance;
            if (owner==null || owner._disposed || owner._bypass || owner._settings==null || !owner._settings.SharedBedsEnabled || !BedNative.Supported(bed) || !__instance.IsOwner) return true;
            if (owner._failed) { BedNative.Message("Shared beds are unavailable this session.",bed.id); return false; }
            owner.Request(__instance,bed); return false;
        }
        /// <summary>
        /// Bed-exit prefix: for the owner's bed, skips the exit while sleeping or AFK within 0.3
        /// units (squared 0.09). At 0.4 units, 0.16 &gt; 0.09 lets the exit run.
        /// </summary>
        static bool BeforeExit(Bed __instance, Collider2D col) {
            BedRuntime owner=Instance; Player player=col.GetComponent<Player>();
            if (owner==null || owner._own==null || owner._bed!=__instance || player!=owner._player) return true;
            return !(player.Sleeping || owner._own.Afk) || (player.transform.position - owner._own.Spot).sqrMagnitude > .09f;
        }
        /// <summary>
        /// Starts one claim at a time. Rest skips the night check but needs CanStartRest; hammocks
        /// need AllowSitting; plain beds need bit 1 of _flags and a ready wire.
        /// </summary>
        void Request(Player player, Decoration bed, bool rest=false, bool life=false, string kind=null, string token=null, int preferred=-1) {
            if (_pending!=null || _own!=null) return;
            if (!BedNative.CanBegin(player) || (!rest && !BedNative.Night() || _blocked!=null && _blocked() || rest && !CanStartRest(player))) return;
            bool hammock = BedNative.Hammock(bed); if (hammock && !_settings.AllowSitting) return;
            if (_wire==null || !_wire.Ready || (!hammock && !rest && !life && (_flags&1)==0)) { BedNative.Message(hammock?"Hammock: all players must use the same mod version.":"Beds: use the same mod version; enable sharing on every player to share pillows.",bed.id); return; }
            BedGeometry geometry=BedNative.Geometry(bed,life||(_flags&1)!=0); if (!geometry.Valid) return;
            // Request state, a 5 s timeout and the start position, which Update uses to cancel the
            // claim if the player moves.
            ClearSpouseStay(); _bed=bed; _player=player; _requestedAt=player.transform.position; _pending=token??Guid.NewGuid().ToString("N"); _pendingUntil=Time.unscaledTime+5f; _pendingRest=rest; _pendingLife=life; _pendingLifeKind=kind;
            // Slot is the preferred one, else 0 when the player stands at or left of the bed
            // centre and 1 otherwise: centre x 10 and player x 9.6 give slot 0. Name encodes the
            // mode; Extra carries the spouse name only for LifeSpouse.
            _wire.Request(new BedPacket {Kind=BedWire.Claim,World=_session,Id=_pending,Source=BedNative.Anchor(bed),Slots=preferred>=0?preferred:player.transform.position.x<=geometry.Center.x?0:1,Flag=bed.IsPrePlaced,
                Name=hammock?(rest?"HammockAFK":"HammockSleep"):life?kind:(rest?"AFK":""),Data=geometry.Encode(),Extra=kind=="LifeSpouse" ? Encoding.UTF8.GetBytes(_spouseName ?? "") : null});
        }
        /// <summary>
        /// Any exception inside the tick goes to Fail and ends the current bed state.
        /// </summary>
        void Update() {
            if (_disposed || _wire==null) return;
            try {
                GameSave save=SingletonBehaviour<GameSave>.Instance; Player player=Player.Instance;
                // Without a loaded world, character or owned non-menu player, everything resets
                // and _world is nulled so the next valid frame reloads.
                if (save==null || save.CurrentWorld==null || GameSave.CurrentCharacter==null || player==null || !player.IsOwner || player.IsMainMenuPlayer) {
                    ResetNpcPolicy();
                    ResetIndoor(); ResetTimeOff(false); ResetNpcReturn(); ResetGifts(); ResetBirthday(false); ResetProperties(); CancelGoodnight(); StopPreviewHost("Preview ended.",false); End(); ResetLife(true); _world=null; _slots.Occupants.Clear(); _visible.Clear(); return;
                }
                // World or character switch: resets features and session, then adopts the new
                // references and loads saved state.
                if (!ReferenceEquals(_world,save.CurrentWorld) || !ReferenceEquals(_character,GameSave.CurrentCharacter)) {
                    ResetNpcPolicy();
                    ResetIndoor(); ResetTimeOff(false); ResetNpcReturn(); ResetGifts(); ResetBirthday(false); CancelGoodnight(); StopPreviewHost("World changed.",false); _previewPartner=0; _previewFinished.Clear(); End(); _world=save.CurrentWorld; _character=GameSave.CurrentCharacter; _slots.Occupants.Clear(); _visible.Clear(); _session=null; _nextState=0;
                    // The owner id is created once per character and stored in its progress data,
                    // so it stays stable across sessions.
                    string owner=save.GetProgressStringCharacter("MelveLin.Beds.Owner");
                    if (string.IsNullOrEmpty(owner)) { owner=Guid.NewGuid().ToString("N"); save.SetProgressStringCharacter("MelveLin.Beds.Owner",owner); }
                    _wire.Owner=owner; LoadLife(save); LoadProperties(save); LoadHousing(save); LoadTimeOff(save); LoadGifts(save); LoadGoldGifts(save); LoadNpcMarriages(save);
                }
                _wire.Profile=LifeProfileBytes();
                // Capability bits: 1 shared beds, 2 AFK rest, 4 goodnight preview, 8 always, 16
                // birthday, 32 gifts, 64 marriage, 128 weddings, 256 NPC weddings, 1024 sitting,
                // plus named constants. Recomputed every frame, so settings changes propagate.
                _wire.Capabilities=(GoldGiftSupported?GoldGiftCapability:0)|(_indoorDisabled||_timeOffError!=null?0:IndoorFeature)|(_lynnUnavailable?0:LynnDialogueFeature)|
                    NpcReturnFeature|(_timeOffError==null?GameplayFeatures.SpouseTimeOff:0)|(_settings.AllowSitting?1024:0)|SittingNetwork.Capability|8|
                    (_weddingDisabled?0:128)|(_npcWeddingDisabled?0:256)|
                    (_marriageError || !_settings.PlayerInteractionEnabled || !_settings.PlayerMarriageEnabled ? 0 : 64)|
                    (_giftDisabled || !_settings.PlayerInteractionEnabled || !_settings.PlayerGiftsEnabled ? 0 : 32)|
                    (_birthdayDisabled?0:16)|
                    (_settings.SharedBedsEnabled?1:0)|(_settings.AfkBedRestEnabled?2:0)|(_settings.GoodnightPreviewEnabled?4:0);
                _wire.Tick(save);
                // On a new host session, occupancy is cleared and persisted homes, housing,
                // time-off and marriages are republished.
                if (_wire.IsHost && _session!=_wire.Session) {
                    _session=_wire.Session; _slots.Occupants.Clear(); _visible.Clear(); _nextState=0; PublishPropertyMode(); foreach(PropertyRecord home in _properties.Homes)PublishProperty(home); foreach(PropertyHousingEntry h in _housing.Entries)PublishHousing(h); PublishTimeOff(); PublishNpcMarriages();
                }
                TickNpcSettings();
                if (_wire.IsHost) {
                    // The host purges stale reservations every frame and publishes state every 0.5
                    // s.
                    Purge(); if (Time.unscaledTime>=_nextState) { _nextState=Time.unscaledTime+.5f; Publish(); }
                }
                SittingTick?.Invoke(_session);
                TickHammock(); TickLife(); TickGoodnight(); TickSpouse(); TickSpouseStay(); TickNpcReturnSafe(); TickRestOvernight(); TickProperties(); TickHousingSafe(); TickTimeOff(); TickIndoorSafe(); TickNpcMarriages(); TickBirthdaySafe(); TickGiftsSafe();
                TickMarriageSafe();
                TickWeddingSafe();
                TickNpcWeddingSafe();
                // The pending claim cancels on a 5 s timeout, an unsupported bed, a player or
                // scene change, moving over 0.5 units or Escape. The asset id is read before End
                // clears _bed.
                if (_pending!=null && (Time.unscaledTime>_pendingUntil || !BedNative.Supported(_bed) || _player!=player || BedNative.Anchor(_bed).Scene!=ScenePortalManager.ActiveSceneIndex ||
                    (player.transform.position-_requestedAt).sqrMagnitude>.25f || Input.GetKeyDown(KeyCode.Escape))) { int assetId=_bed==null?0:_bed.id; End(); BedNative.Message("Bed request cancelled. Try sleeping again.",assetId); }
                // Occupancy ends when the player changes, stops sleeping outside AFK or spouse
                // staging, the bed vanishes or the player drifts 0.5 units. Otherwise a pulse goes
                // out every 0.75 s.
                if (_own!=null && (_player!=player || (!_own.Afk && !player.Sleeping && !SpouseStaging || (_own.Afk && RestShouldEnd(player)) || _bed==null || !_bed.gameObject.activeInHierarchy || _own.Bed.Scene!=ScenePortalManager.ActiveSceneIndex || (player.transform.position-(SpouseStaging?_requestedAt:_own.Spot)).sqrMagnitude>.25f))) EndBed(_spouseStay != null && (!player.Sleeping || _spouseStay.RetainForEvent));
                else if (_own!=null && Time.unscaledTime>=_nextPulse) { _nextPulse=Time.unscaledTime+.75f; _wire.Request(new BedPacket{Kind=BedWire.Pulse,World=_session,Id=_own.Token}); }
            } catch (Exception error) { Fail(error); End(); }
        }
        /// <summary>
        /// After animation, snaps remote avatars that are sleeping or AFK within 3 units (squared
        /// 9) onto their reserved spot. AFK ones are shown resting and passed on as protected; no
        /// visible reservations pass null.
        /// </summary>
        void LateUpdate() {
            SuspendPropertyPrompt();
            SuspendWeddingPrompts(); SuspendBirthdayPrompt(); BirthdayCinemaNative.Tick();
            if (_disposed || _failed || !GameManager.Multiplayer) { RestoreRemoteRest(null); return; }
            if (_visible.Count==0) { RestoreRemoteRest(null); return; }
            HashSet<Player> protectedPlayers = new HashSet<Player>();
            foreach (BedReservation reservation in _visible) {
                // Skips reservations in other scenes or whose player object is not spawned
                // locally.
                if (reservation.Bed.Scene!=ScenePortalManager.ActiveSceneIndex || !NetworkClient.spawned.TryGetValue(reservation.Player, out NetworkIdentity identity) || identity==null) continue;
                NetworkGamePlayer peer=identity.GetComponent<NetworkGamePlayer>(); Player avatar=peer==null?null:peer.player;
                if (avatar!=null && !avatar.IsOwner && (avatar.Sleeping || reservation.Afk) && (avatar.transform.position-reservation.Spot).sqrMagnitude<9f) { avatar.transform.position=reservation.Spot; if(reservation.Afk){ ShowRemoteRest(avatar); protectedPlayers.Add(avatar);} }
            }
            RestoreRemoteRest(protectedPlayers);
        }
        /// <summary>
        /// Actor -1 maps to no peer; other ids are looked up on the wire.
        /// </summary>
        Wish.NetworkGamePlayer Peer(int actor) => actor == -1 ? null : _wire.PlayerFor(actor);
    }
}
