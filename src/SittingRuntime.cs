/*
 * Runs a per-frame seating system for the local player and tracks hammock rests for every player
 * BedRuntime reports. Each Tick restores last frame's poses, validates context, then finds the
 * closest free seat in reach and registers an interaction prompt for it. On interact it seats the
 * player directly, or in multiplayer asks the peer network to reserve the seat and enters only
 * once the reply still matches the current context. While seated it holds a named pause object,
 * watches input to stand up or to forward to a companion, and clears the seat on any change of
 * player, world, character, scene or position. AfterFrame reapplies the poses that Tick restored,
 * and any exception goes through Fail, which clears state and stops further ticking.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Wish;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Button = Wish.Button;

namespace MelveLin
{
    /// <summary>
    /// Runs this Update ahead of default-order scripts, so poses are restored and the
    /// consumed-input frame is set before other code reads input.
    /// </summary>
    [DefaultExecutionOrder(-9000)]
    public sealed class SittingRuntime : MonoBehaviour
    {
        /// <summary>
        /// Pause key added on Enter and removed in Clear; both must use the same string for removal
        /// to match.
        /// </summary>
        const string Pause = "MelveLin.Sitting";
        /// <summary>
        /// Single live runtime read by the static hooks and properties; set in Initialize and
        /// nulled in Shutdown only while it still points here.
        /// </summary>
        static SittingRuntime _instance;
        SettingsState _settings;
        Func<bool> _blocked;
        Action<Exception> _error;
        Harmony _hooks;
        SittingLate _late;
        SittingInteractable _prompt;
        SittingTarget _target;
        SittingPose _pose;
        /// <summary>
        /// Seat awaiting a network reply; while set, Tick keeps the prompt unregistered and waits.
        /// </summary>
        SittingTarget _pendingTarget;
        /// <summary>
        /// Player position when the request was made; moving more than 0.2 units (0.04 squared)
        /// cancels it.
        /// </summary>
        Vector3 _requestedAt;
        Player _player;
        PlayerInteractions _interactions;
        /// <summary>
        /// _world, _character, _scene and _root snapshot the context at Enter and are compared by
        /// reference or value each tick; any difference clears the seat.
        /// </summary>
        object _world;
        object _character;
        Vector3 _root;
        /// <summary>
        /// _consumeFrame is the frame whose Interact/Use presses are swallowed (-1 for none); _scan
        /// is a round-robin index into SceneTargets.Props; _searchScene of -1 forces a search on
        /// the next tick.
        /// </summary>
        int _scene, _scan, _consumeFrame = -1, _companionInputFrame = -1, _searchScene = -1;
        /// <summary>
        /// Unscaled times: when sitting began, the end of the post-stand cooldown, and the next
        /// allowed seat search.
        /// </summary>
        float _started, _retry, _nextSearch;
        /// <summary>
        /// _reserved marks a seat granted by the network, which then must stay Owned for the player
        /// to remain seated.
        /// </summary>
        bool _registered, _failed, _disposed, _reserved;
        /// <summary>
        /// Resting pose per player; the buffers below are reused every tick, and _hammockKeep
        /// collects players reported this tick so the rest can be removed.
        /// </summary>
        readonly Dictionary<Player, RestingHammock> _hammocks = new Dictionary<Player, RestingHammock>();
        readonly List<Entity> _hammockNearby = new List<Entity>(64);
        readonly HashSet<Player> _hammockKeep = new HashSet<Player>();
        readonly List<Player> _hammockRemove = new List<Player>();
        readonly SittingActions _actions = new SittingActions();
        readonly SittingPeers _peers = new SittingPeers();
        readonly List<Entity> _nearby = new List<Entity>(64);
        /// <summary>
        /// Cached delegate so VisitHammocks gets the same instance each tick instead of a new one.
        /// </summary>
        Action<Player, AutomationAnchor, Vector3> _hammockVisitor;
        /// <summary>
        /// Menu state snapshots the player, world, character and position at open, so TickHammocks
        /// can close the menu when any of them changes or after the deadline.
        /// </summary>
        GoodnightPrompt _hammockMenu;
        Action _hammockChoice;
        SittingTarget _hammockMenuTarget;
        object _hammockWorld, _hammockCharacter;
        Player _hammockPlayer;
        Vector3 _hammockAt;
        float _hammockMenuUntil;

        /// <summary>
        /// True only while standing with a target whose seat source item id is 50436.
        /// </summary>
        internal bool HammockOptions => !Seated && _target != null
            && _target.Seat.Source.Item == 50436;

        /// <summary>
        /// Opens a three-choice prompt for the current hammock target; the choice is stored as a
        /// deferred action that TickHammocks runs once menus and pause clear, with a 60 second
        /// limit on the whole exchange.
        /// </summary>
        internal void SleepOptions()
        {
            if (!HammockOptions || !PromptReady || Player.Instance.pause
                || _hammockMenu != null || _hammockChoice != null || !Available(_target)) return;
            var save = SingletonBehaviour<GameSave>.Instance;
            if (save == null
                || SittingNative.Distance(Player.Instance, _target) > 3.0625f) return;
            // Unmounting first matters because WorldBlocked counts a mounted player as blocked
            // unless told otherwise.
            if (Player.Instance.Mounted) Player.Instance.UnMount();
            if (WorldBlocked(Player.Instance)) return;
            _hammockPlayer = Player.Instance;
            _hammockWorld = save.CurrentWorld;
            _hammockCharacter = GameSave.CurrentCharacter;
            _hammockMenuTarget = _target;
            _hammockAt = _hammockPlayer.transform.position;
            _hammockMenuUntil = Time.unscaledTime + 60f;
            // The sitting prompt is withdrawn so it does not compete with the menu.
            Unregister();
            _hammockMenu = new GoodnightPrompt(
                "Sleep Options\nSleep can skip the day from 6 PM. Rest AFK does not start an early night.",
                new[] { "Sleep (can skip day)", "Rest AFK", "Cancel" },
                choice => {
                    // Choice 0 and 1 both request the hammock, with choice 1 passing true as the
                    // second argument; any other choice drops the target.
                    _hammockMenu = null;
                    if (choice == 0 || choice == 1)
                        _hammockChoice = () => {
                            var bed = BedRuntime.Instance;
                            if (bed != null)
                                bed.RequestHammock(_hammockMenuTarget.Source as Decoration, choice == 1);
                        };
                    else _hammockMenuTarget = null;
                }, new[] { BedNative.Night(), true, true }, 2);
        }

        /// <summary>
        /// Restores hammock poses, resolves the sleep menu, then rebuilds the set of resting
        /// players from what BedRuntime reports this tick.
        /// </summary>
        void TickHammocks()
        {
            // Undo last frame's hammock poses before other updates; DrawHammocks applies them
            // again in AfterFrame.
            foreach (var hammock in _hammocks.Values) hammock.Pose.RestoreFrame();
            var save = SingletonBehaviour<GameSave>.Instance;
            if (_hammockMenuTarget != null)
            {
                // Any change of context closes the menu; for example, moving 0.25 units gives
                // 0.0625, which exceeds 0.04.
                if (_settings == null || !_settings.AllowSitting || save == null
                    || !ReferenceEquals(save.CurrentWorld, _hammockWorld)
                    || !ReferenceEquals(GameSave.CurrentCharacter, _hammockCharacter)
                    || _hammockPlayer != Player.Instance || WorldBlocked(_hammockPlayer)
                    || _hammockMenuTarget.Seat.Source.Scene != ScenePortalManager.ActiveSceneIndex
                    || !SittingNative.Valid(_hammockMenuTarget)
                    || (_hammockPlayer.transform.position - _hammockAt).sqrMagnitude > .04f
                    || Time.unscaledTime > _hammockMenuUntil) CloseHammockMenu();
                else if (_hammockMenu != null && !_hammockMenu.Open) CloseHammockMenu();
                else if (_hammockChoice != null && !MenuBlocked() && !_hammockPlayer.pause)
                {
                    // Cleared before running so a throw cannot repeat it; finally drops the target
                    // whether or not the action ran.
                    var action = _hammockChoice; _hammockChoice = null;
                    try { if (Available(_hammockMenuTarget)) action(); }
                    finally { _hammockMenuTarget = null; }
                }
            }
            // Rebuilt on every tick from CollectHammock callbacks.
            _hammockKeep.Clear();
            var bed = BedRuntime.Instance;
            if (_hammockVisitor == null)
                _hammockVisitor = CollectHammock;
            // During scene transitions or cutscenes nothing is visited, so every tracked hammock
            // is removed below and its pose disposed.
            if (bed != null && save != null && save.CurrentWorld != null
                && !GameManager.SceneTransitioning && !Cutscene.Active
                && !Cutscene.WithinMultipartCutscene)
                bed.VisitHammocks(_hammockVisitor);
            // Removals are gathered in a separate list because the dictionary cannot change while
            // being enumerated.
            _hammockRemove.Clear();
            foreach (var pair in _hammocks)
                if (!_hammockKeep.Contains(pair.Key)) _hammockRemove.Add(pair.Key);
            foreach (var player in _hammockRemove) { _hammocks[player].Pose.Dispose();
                _hammocks.Remove(player); }
        }

        /// <summary>
        /// Visitor called by BedRuntime for each resting player with their seat and spot; reuses
        /// the existing entry when it still points at the same valid seat, otherwise searches
        /// entities near the spot for the matching target.
        /// </summary>
        void CollectHammock(Player player, AutomationAnchor seat, Vector3 spot)
        {
            // Ineligible players are not added to the keep set, so any entry they have is removed
            // later in the same tick.
            if (player == null || player.Dying || player.PassedOut || player.AnimationLayers == null
                || !player.gameObject.activeInHierarchy) return;
            RestingHammock hammock;
            // An entry whose target went invalid or now names a different seat is disposed and
            // rebuilt.
            if (_hammocks.TryGetValue(player, out hammock) && (!SittingNative.Valid(hammock.Target)
                || !hammock.Target.Seat.Source.Equals(seat)))
            {
                hammock.Pose.Dispose(); _hammocks.Remove(player); hammock = null;
            }
            if (hammock == null)
            {
                SittingTarget target = null;
                SittingNative.Nearby(spot, _hammockNearby);
                SittingTarget candidate;
                foreach (var source in _hammockNearby)
                    if (SittingNative.TryTarget(source, out candidate)
                        && candidate.Seat.Source.Equals(seat))
                    {
                        target = candidate;
                        break;
                    }
                // With no matching target nearby the player is not kept this tick.
                if (target == null) return;
                hammock = new RestingHammock { Target = target, Pose = new HammockPose(player) };
                _hammocks.Add(player, hammock);
            }
            // Resting players are forced to face right every tick.
            player.facingDirection = Direction.Right;
            _hammockKeep.Add(player);
        }

        /// <summary>
        /// Applies each hammock pose, skipping targets that are no longer valid.
        /// </summary>
        void DrawHammocks()
        {
            foreach (var hammock in _hammocks.Values)
                if (SittingNative.Valid(hammock.Target)) hammock.Pose.Apply(hammock.Target);
        }

        /// <summary>
        /// Safe to call repeatedly; disposes the prompt and forgets every snapshot.
        /// </summary>
        void CloseHammockMenu()
        {
            if (_hammockMenu != null) _hammockMenu.Dispose();
            _hammockMenu = null;
            _hammockChoice = null;
            _hammockMenuTarget = null;
            _hammockPlayer = null;
            _hammockWorld = _hammockCharacter = null;
        }

        /// <summary>
        /// Full hammock teardown used by Fail, Shutdown and OnDisable.
        /// </summary>
        void StopHammocks()
        {
            CloseHammockMenu();
            foreach (var hammock in _hammocks.Values) hammock.Pose.Dispose();
            _hammocks.Clear(); _hammockKeep.Clear(); _hammockRemove.Clear();
            _hammockNearby.Clear();
        }

        internal bool Seated => _pose != null;
        /// <summary>
        /// True only after 2 seconds seated with the same player, scene, world and character;
        /// seated at t=10, it is still false at t=11.5.
        /// </summary>
        internal static bool HideSittingPrompts
        {
            get
            {
                var runtime = _instance;
                if (runtime == null || runtime._disposed || runtime._failed || !runtime.Seated
                    || runtime._player != Player.Instance
                    || runtime._scene != ScenePortalManager.ActiveSceneIndex
                    || Time.unscaledTime - runtime._started < 2f) return false;
                var save = SingletonBehaviour<GameSave>.Instance;
                return save != null && ReferenceEquals(save.CurrentWorld, runtime._world)
                    && ReferenceEquals(GameSave.CurrentCharacter, runtime._character);
            }
        }

        /// <summary>
        /// Must run before Tick does useful work; _instance is set before patching so the hook can
        /// find the runtime, and any failure disables it through Fail.
        /// </summary>
        internal void Initialize(SettingsState settings, Func<bool> blocked, Action<Exception> error)
        {
            _settings = settings;
            _blocked = blocked;
            _error = error;
            _instance = this;
            try
            {
                // Needs the GetButtonDown(Button, bool) overload; without it a
                // MissingMethodException goes to Fail.
                var method = typeof(PlayerInput).GetMethod("GetButtonDown",
                    new[] { typeof(Button), typeof(bool) });
                if (method == null) throw new MissingMethodException("Native sitting input is unavailable.");
                _hooks = new Harmony("local.welmebex.sunhaven.croppeek.sitting");
                _hooks.Patch(method, prefix: new HarmonyMethod(typeof(SittingRuntime), nameof(ConsumeButton)));
                SittingActions.Install(_hooks);
                // Child of this object, so it moves and is destroyed with it; Shutdown also
                // destroys it explicitly.
                var promptObject = new GameObject("MelveLin.SittingPrompt");
                promptObject.transform.SetParent(transform, false);
                _prompt = promptObject.AddComponent<SittingInteractable>();
                _prompt.Runtime = this;
                _late = base.gameObject.AddComponent<SittingLate>();
                _late.Runtime = this;
                // Cleared again in Shutdown when this is still the live instance.
                GameplayGate.SeatedFishing = QuickFishingAllowed;
            }
            catch (Exception exception) { Fail(exception); }
        }

        /// <summary>
        /// Harmony prefix: __0 is the first argument, and returning false skips the original with
        /// __result false. Only Interact and Use are swallowed, and only in _consumeFrame, so the
        /// press that stood the player up or opened a companion is not seen elsewhere that frame.
        /// </summary>
        static bool ConsumeButton(Button __0, ref bool __result)
        {
            var runtime = _instance;
            if (runtime == null || runtime._disposed || runtime._consumeFrame != Time.frameCount
                || (__0 != Button.Interact && __0 != Button.Use)) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// True when the window is unfocused, game UI or text input is active, input is disabled,
        /// or the host's blocked callback says so.
        /// </summary>
        bool MenuBlocked()
        { return !Application.isFocused || GameplayGate.GameUiOpen || GameplayGate.TextInput
            || !PlayerInput.AllowInput || (_blocked != null && _blocked()); }

        /// <summary>
        /// Lets quick fishing through only for the seated local player, with no menu, only the
        /// sitting pause held, a valid seat, and the pointer not over UI.
        /// </summary>
        static bool QuickFishingAllowed(Player player)
        {
            var runtime = _instance;
            var eventSystem = EventSystem.current;
            return runtime != null && !runtime._disposed && !runtime._failed && runtime.Seated
                && runtime._player == player && !runtime.MenuBlocked()
                && !WorldBlocked(player, allowFishing: true)
                && SittingActions.OwnPauseOnly(player)
                && SittingNative.Valid(runtime._target) && eventSystem != null
                && !eventSystem.IsPointerOverGameObject();
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, mounting and fishing count as blocking only
        /// when not allowed by the flags.
        /// </summary>
        static bool WorldBlocked(Player p, bool allowMount = false, bool allowFishing = false)
        {
            return p == null || p != Player.Instance || !p.IsOwner || p.IsMainMenuPlayer
                || p.Sleeping || p.Dying || p.PassedOut || p.Mounted && !allowMount
                || p.IsFishing && !allowFishing || p.InMineCart || p.Petting || p.Pathing
                || p.AnimationLayers == null || p.Graphics == null || !p.gameObject.activeInHierarchy
                || !p.Grounded || GameManager.SceneTransitioning || Cutscene.Active
                || Cutscene.WithinMultipartCutscene || Time.timeScale <= 0f
                || BedRuntime.Instance != null && BedRuntime.Instance.SuppressSceneInteractions
                || SingletonBehaviour<DayCycle>.Instance != null
                && SingletonBehaviour<DayCycle>.Instance.TransitioningDays;
        }

        void Update() { Tick(); }

        /// <summary>
        /// Order per tick: restore poses, hammocks, peers, context check, pending request, seated
        /// handling, then seat search.
        /// </summary>
        internal void Tick()
        {
            if (_disposed || _failed) return;
            try
            {
                if (_pose != null) _pose.RestoreFrame();
                TickHammocks();
                _peers.Tick();
                var player = Player.Instance;
                var save = SingletonBehaviour<GameSave>.Instance;
                // Standing allows mounted (Enter unmounts later) and seated allows fishing,
                // matching PromptReady.
                if (_settings == null || !_settings.AllowSitting
                    || WorldBlocked(player, !Seated, Seated) || save == null || save.CurrentWorld == null)
                { Clear(); return; }
                // The pending request is cancelled if the network is gone or no longer pending,
                // the scene changed, the seat went invalid, the player moved, or a menu opened.
                if (_pendingTarget != null) {
                    if (_peers.Network == null || !_peers.Network.Pending
                        || _pendingTarget.Seat.Source.Scene != ScenePortalManager.ActiveSceneIndex
                        || !SittingNative.Valid(_pendingTarget) || (player.transform.position - _requestedAt).sqrMagnitude > .04f
                        || MenuBlocked()) { _peers.Cancel(); _pendingTarget = null; }
                    else { Unregister(); return; }
                }
                if (Seated) {
                    // In multiplayer, or with a reserved seat, the network must still report
                    // ownership or the seat is cleared.
                    if (player != _player || !ReferenceEquals(save.CurrentWorld, _world)
                        || !ReferenceEquals(GameSave.CurrentCharacter, _character)
                        || _scene != ScenePortalManager.ActiveSceneIndex
                        || (_root - player.transform.position).sqrMagnitude > .04f
                        || !SittingNative.Valid(_target)
                        || ((GameManager.Multiplayer || _reserved) && (_peers.Network == null || !_peers.Network.Owned))) { Clear(); return; }
                    player.facingDirection = SittingActions.Facing(player, _target.Facing);
                    if (MenuBlocked()) { Unregister(); return; }
                    // A 0.15 second grace ignores the press that just sat the player down.
                    if (Time.unscaledTime - _started > .15f) {
                        var sit = PlayerInput.GetButtonDown(Button.Interact, false);
                        var use = PlayerInput.GetButtonDown(Button.Use, false);
                        // Either axis beyond 0.15 counts as movement.
                        var move = Math.Abs(PlayerInput.GetAxis("Horizontal", false)) > .15f
                            || Math.Abs(PlayerInput.GetAxis("Vertical", false)) > .15f;
                        var vendor = Companion();
                        // With a companion nearby, Interact picks option 0 and Pickup picks option
                        // 1, but only when the interactable has more than one text entry.
                        if (!use && !move && vendor != null) {
                            if (sit || PlayerInput.GetButtonDown("Pickup")) {
                                if (sit) _consumeFrame = Time.frameCount;
                                // Guards against handling the same input twice if Tick runs again
                                // within one frame.
                                if (_companionInputFrame != Time.frameCount
                                    && SittingActions.OwnPauseOnly(player) && !SittingActions.Busy(player)) {
                                    _companionInputFrame = Time.frameCount;
                                    var action = vendor.InteractionPoint;
                                    if (action != null && action.canInteract
                                        && (sit || action.interactionText != null && action.interactionText.Count > 1))
                                        vendor.Interact(sit ? 0 : 1);
                                }
                                Unregister(); return;
                            }
                        }
                        // Standing up swallows the press and sets a 0.3 second cooldown so the
                        // same press cannot reseat.
                        if (sit || use || move || Input.GetKeyDown(KeyCode.Escape)) { if (sit || use) _consumeFrame = Time.frameCount; Clear(); _retry = Time.unscaledTime + .3f; return; }
                    }
                    // The stand-up prompt shows only in the first 2 seconds and only when no
                    // companion is present.
                    if (Time.unscaledTime - _started < 2f && Companion() == null) Register(player);
                    else Unregister();
                    return;
                }
                // In multiplayer, seat search waits for a connected network.
                if (MenuBlocked() || player.pause || Time.unscaledTime < _retry
                    || GameManager.Multiplayer && (_peers.Network == null || !_peers.Network.Connected))
                { Unregister(); return; }
                SceneTargets.Tick();
                // The current target is dropped once invalid, beyond 3.0625 reach, or taken.
                if (_target != null && (!SittingNative.Valid(_target)
                    || SittingNative.Distance(player, _target) > 3.0625f
                    || !Available(_target))) { Unregister(); _target = null; }
                // Searches every 0.1 seconds or at once after a scene change; props are scanned 64
                // per pass round-robin, so with 150 props passes cover 0–63, 64–127, then 128–149
                // plus 0–41.
                if (Time.unscaledTime >= _nextSearch || _searchScene != ScenePortalManager.ActiveSceneIndex) {
                    _nextSearch = Time.unscaledTime + .1f;
                    _searchScene = ScenePortalManager.ActiveSceneIndex;
                    SittingNative.Nearby(player.transform.position, _nearby);
                    foreach (var source in _nearby) Consider(player, source);
                    int count = SceneTargets.Props.Count;
                    for (int i = 0; i < 64 && i < count; i++)
                        { if (_scan >= count) _scan = 0; Consider(player, SceneTargets.Props[_scan++]); }
                }
                if (_target != null) Register(player); else Unregister();
            }
            catch (Exception exception) { Fail(exception); }
        }

        /// <summary>
        /// Skips sources beyond 10 units in x and y (100 squared), then checks every slot of the
        /// seat.
        /// </summary>
        void Consider(Player p, Entity source)
        {
            if (source == null || !source.gameObject.activeInHierarchy) return;
            var delta = source.transform.position - p.transform.position;
            if (delta.x * delta.x + delta.y * delta.y > 100f) return;
            SittingTarget candidate;
            if (!SittingNative.TryTarget(source, out candidate)) return;
            for (int slot = 0; slot < candidate.Seat.Spaces; slot++) {
                var option = candidate;
                if (slot != 0 && !SittingNative.TryTarget(source, slot, out option)) continue;
                if (SittingNative.Distance(p, option) > 3.0625f
                    || !Available(option)) continue;
                // A slot replaces the current target only if at least 0.01 closer, which stops
                // flicker between nearly equal seats.
                if (_target == null || SittingNative.Distance(p, option) + .01f < SittingNative.Distance(p, _target)) { Unregister(); _target = option; }
            }
        }

        /// <summary>
        /// Hammocks in use and NPC-reserved slots are never offered; without a network, seats are
        /// free only in single player.
        /// </summary>
        bool Available(SittingTarget target)
        {
            var bed = BedRuntime.Instance;
            if (bed != null && (bed.HammockOccupied(target.Seat.Source)
                || bed.NpcSeatReserved(target.Seat, target.Slot))) return false;
            if (_peers.Network == null) return !GameManager.Multiplayer;
            return _peers.Network.Available(target.Seat, target.Slot);
        }

        /// <summary>
        /// Re-registers when the player's Interactions object changed; the prompt sits on the
        /// player when seated, else at the seat's reach point.
        /// </summary>
        void Register(Player p)
        {
            if (_prompt == null) return;
            if (_interactions != p.Interactions) { Unregister(); _interactions = p.Interactions; }
            _prompt.transform.position = Seated ? p.transform.position : _target.Reach;
            if (!_registered && _interactions != null) { _interactions.AddInteractable(_prompt); _registered = true; }
        }

        void Unregister()
        {
            if (_registered && _interactions != null && _prompt != null)
                _interactions.RemoveInteractable(_prompt);
            _registered = false;
            _interactions = null;
        }

        internal bool PromptReady => !_disposed && !_failed && _settings != null
            && _settings.AllowSitting && _target != null && SittingNative.Valid(_target)
            && !WorldBlocked(Player.Instance, !Seated, Seated) && !MenuBlocked() && _pendingTarget == null;
        /// <summary>
        /// The prompt appears 0.7 up and 0.7 toward negative z from the anchor, or at zero with no
        /// target.
        /// </summary>
        internal Vector3 PromptAt => _target == null ? Vector3.zero : _target.Anchor + new Vector3(0f, .7f, -.7f);
        /// <summary>
        /// Seated players stand up; otherwise single player enters directly, and networked play
        /// records a pending request.
        /// </summary>
        internal void Interact()
        {
            if (!PromptReady) return;
            if (Seated) { _consumeFrame = Time.frameCount; Clear(); _retry = Time.unscaledTime + .3f; return; }
            var p = Player.Instance; var save = SingletonBehaviour<GameSave>.Instance;
            if (p.pause || Time.unscaledTime < _retry || save == null
                || SittingNative.Distance(p, _target) > 3.0625f) return;
            if (GameManager.Multiplayer || _peers.Network != null) {
                if (_peers.Network == null || !Available(_target)) return;
                var requested = _target; var world = save.CurrentWorld;
                var character = GameSave.CurrentCharacter;
                var scene = ScenePortalManager.ActiveSceneIndex;
                _pendingTarget = requested; _requestedAt = p.transform.position;
                if (!_peers.Network.Request(requested.Seat, requested.Slot,
                    _requestedAt, slot => {
                        _pendingTarget = null;
                        SittingTarget live;
                        if (_disposed || _failed || Player.Instance != p
                            || !ReferenceEquals(save.CurrentWorld, world)
                            || !ReferenceEquals(GameSave.CurrentCharacter, character)
                            || scene != ScenePortalManager.ActiveSceneIndex
                            || (p.transform.position - _requestedAt).sqrMagnitude > .04f
                            || !SittingNative.TryTarget(requested.Source, slot, out live)
                            || !live.Seat.Same(requested.Seat) || SittingNative.Distance(p, live) > 3.0625f)
                        { _peers.Cancel(); return; }
                        Enter(live, true);
                    })) _pendingTarget = null;
                return;
            }
            Enter(_target);
        }

        /// <summary>
        /// Unmounts first, then rechecks WorldBlocked without mount allowance before snapshotting
        /// context and adding the pause.
        /// </summary>
        void Enter(SittingTarget target, bool reserved = false)
        {
            var p = Player.Instance; var save = SingletonBehaviour<GameSave>.Instance;
            if (_settings == null || !_settings.AllowSitting || WorldBlocked(p, allowMount: true)
                || MenuBlocked() || p.pause || save == null)
            { _peers.Cancel(); return; }
            try {
                if (p.Mounted) p.UnMount();
                if (WorldBlocked(p)) { _peers.Cancel(); return; }
                _target = target; _reserved = reserved; _player = p; _world = save.CurrentWorld;
                _character = GameSave.CurrentCharacter; _scene = ScenePortalManager.ActiveSceneIndex;
                _root = p.transform.position; _pose = new SittingPose(p, target.Side, target.North);
                p.AddPauseObject(Pause); p.facingDirection = target.Facing; _started = Time.unscaledTime;
            }
            catch (Exception exception) { Fail(exception); }
        }

        /// <summary>
        /// Passes whether seated actions are blocked this frame.
        /// </summary>
        internal void UseSeatedItem()
        {
            if (_disposed || _failed || !Seated) return;
            try {
                _actions.Tick(_player, _pose, _target.Anchor,
                    MenuBlocked() || WorldBlocked(_player, allowFishing: true) || !SittingNative.Valid(_target));
            } catch (Exception exception) { Fail(exception); }
        }

        /// <summary>
        /// Returns the local seated pose for that player, otherwise a peer's; default when the
        /// runtime is unusable.
        /// </summary>
        internal static SittingFrame Present(Player player)
        {
            var runtime = _instance;
            if (runtime == null || runtime._disposed || runtime._failed || player == null) return default(SittingFrame);
            if (runtime.Seated && runtime._player == player && SittingNative.Valid(runtime._target))
                return runtime._pose.Begin(runtime._target.Anchor);
            return runtime._peers.Present(player);
        }

        /// <summary>
        /// Tracks the rod only for the seated local player before presenting.
        /// </summary>
        internal static SittingFrame PresentRodInput(FishingRod rod)
        {
            var runtime = _instance;
            if (runtime != null && !runtime._disposed && !runtime._failed && runtime.Seated
                && runtime._player == rod.Player && SittingNative.Valid(runtime._target))
                runtime._actions.TrackRod(rod);
            return Present(rod.Player);
        }
        internal static bool HasPresentations
        {
            get { return _instance != null && !_instance._disposed && !_instance._failed
                && (_instance.Seated || _instance._peers.HasPoses); }
        }
        IInteractable Companion()
        {
            var bed = BedRuntime.Instance;
            return Seated && bed != null ? bed.SittingCompanion(_target.Anchor) : null;
        }
        /// <summary>
        /// Moves the companion, or else the sitting prompt, to the front of the interactables list;
        /// if the prompt is missing, _registered is reset so Register adds it again.
        /// </summary>
        internal void Prioritize()
        {
            if (!Seated || MenuBlocked()) return;
            var vendor = Companion();
            if (vendor != null) Unregister();
            var interactions = vendor != null ? _player.Interactions : _interactions;
            if (interactions == null || vendor == null && !_registered) return;
            var list = interactions.Interactables;
            var target = vendor ?? (IInteractable)_prompt;
            for (int i = 0; i < list.Count; i++) if (ReferenceEquals(list[i].interactable, target)) {
                if (i != 0) { var item = list[i]; list.RemoveAt(i); list.Insert(0, item); }
                return; }
            if (vendor == null) _registered = false;
        }

        /// <summary>
        /// Applies poses after the frame's other updates, pairing with the restores done in Tick.
        /// </summary>
        internal void AfterFrame()
        {
            if (_disposed || _failed) return;
            try {
                DrawHammocks();
                _peers.AfterFrame();
                if (Seated && !WorldBlocked(_player, allowFishing: true) && SittingNative.Valid(_target))
                    _pose.Apply(_target.Anchor);
            }
            catch (Exception exception) { Fail(exception); }
        }

        /// <summary>
        /// Nulls the pose and player before teardown so reentrant calls see the player as standing;
        /// the pose is released with true only when the context still matches and no seated action
        /// is busy.
        /// </summary>
        internal void Clear()
        {
            _pendingTarget = null; _reserved = false; _peers.Cancel();
            var oldPose = _pose; var oldPlayer = _player;
            _pose = null; _player = null;
            var save = SingletonBehaviour<GameSave>.Instance;
            bool responding = oldPlayer == Player.Instance && save != null
                && ReferenceEquals(save.CurrentWorld, _world)
                && ReferenceEquals(GameSave.CurrentCharacter, _character)
                && _scene == ScenePortalManager.ActiveSceneIndex
                && !WorldBlocked(oldPlayer, allowFishing: true);
            // Nested finally blocks ensure the pause object is removed and state reset even if
            // stopping actions or releasing the pose throws.
            try {
                try { _actions.Stop(); }
                finally { if (oldPose != null) oldPose.Release(responding && !SittingActions.Busy(oldPlayer)); }
            }
            finally {
                if (oldPlayer != null) oldPlayer.RemovePauseObject(Pause);
                Unregister(); _target = null; _scan = 0; _nextSearch = 0f; _searchScene = -1; _nearby.Clear(); _world = _character = null;
            }
        }

        /// <summary>
        /// Marks failed first so Tick and AfterFrame stop, then clears, stops hammocks and reports
        /// the exception.
        /// </summary>
        void Fail(Exception e)
        { _failed = true; try { Clear(); } finally { StopHammocks(); if (_error != null) _error(e); } }

        /// <summary>
        /// Runs once; later calls return at the _disposed check.
        /// </summary>
        internal void Shutdown()
        {
            if (_disposed) return;
            _disposed = true;
            try { Clear(); }
            finally {
                StopHammocks();
                _peers.Detach();
                if (_hooks != null) _hooks.UnpatchSelf(); _hooks = null;
                if (_prompt != null) Destroy(_prompt.gameObject);
                if (_late != null) Destroy(_late);
                // Only the live instance resets the static hooks.
                if (_instance == this) { _instance = null; GameplayGate.SeatedFishing = null; }
            }
        }
        /// <summary>
        /// Clears without setting _disposed, so ticking resumes if the component is enabled again.
        /// </summary>
        void OnDisable() { Clear(); StopHammocks(); _peers.Detach(); }
        void OnDestroy() { Shutdown(); }
        /// <summary>
        /// Pairs a resting player's pose with the seat it is applied to.
        /// </summary>
        sealed class RestingHammock { internal HammockPose Pose; internal SittingTarget Target; }
    }
}
