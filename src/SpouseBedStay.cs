/*
 * Keeps a spouse NPC lying at a bed spot and decides, on each Tick, whether that stay goes on. The
 * constructor records the save, character, scene, bed anchor and the day slept. Tick compares
 * these with the current state and returns false once any of them changes. During cutscenes, or
 * scene changes at night, the NPC object is disposed and later rebuilt at the same spot by finding
 * the bed again through its anchor. If the player stays awake away from the bed for two seconds,
 * the NPC is sent home. It is either handed to the share callback or walked back by later Tick
 * calls, and Dispose releases it unless it was handed over.
 */
using System;
using UnityEngine;
using Wish;

namespace MelveLin
{
    internal sealed class SpouseBedStay : IDisposable
    {
        private SpouseGoodnightNative _npc;
        private static bool EventActive =>
            Cutscene.Active || Cutscene.InInstancedCustcene || Cutscene.WithinMultipartCutscene;
        /// <summary>
        /// False when no day cycle exists; otherwise true during the middle of the night or the day
        /// changeover.
        /// </summary>
        private static bool Overnight
        {
            get
            {
                DayCycle cycle = SingletonBehaviour<DayCycle>.Instance;
                return cycle != null && (cycle.MiddleOfNight || cycle.TransitioningDays);
            }
        }
        /// <summary>
        /// Counts days with 28 per year, so year 2, day 3 gives 3 + 1 * 28 = 31. Reads the day
        /// cycle without a null check, so it must exist.
        /// </summary>
        private static int Day
        {
            get
            {
                System.DateTime now = SingletonBehaviour<DayCycle>.Instance.Time;
                return now.Day + (now.Year - 1) * 28;
            }
        }
        /// <summary>
        /// Tells callers to keep this stay through an event: true while suspended, in a cutscene or
        /// overnight, but never once the NPC is walking home.
        /// </summary>
        internal bool RetainForEvent => !_returning &&
            (_suspended || EventActive || Overnight);
        private readonly string _name;
        private readonly Player _player;
        private Decoration _bed;
        private readonly BedGeometry _geometry;
        private readonly WorldData _world;
        private readonly CharacterData _character;
        private readonly int _scene;
        private readonly AutomationAnchor _bedAnchor;
        private bool _returning;
        private bool _disposed;
        private bool _transferred;
        private bool _suspended;
        /// <summary>
        /// Real time when the player was first seen awake and away from the bed; -1 means the timer
        /// is not running.
        /// </summary>
        private float _awaySince = -1f;
        /// <summary>
        /// Tick ends the stay once Day passes this value by more than one.
        /// </summary>
        private readonly int _sleepDay;
        private float _lastTick = Time.realtimeSinceStartup;
        /// <summary>
        /// _resumeAt spaces rebuild attempts half a second apart. _resumeUntil is a deadline 5 s
        /// after the first attempt; after it, a missing bed or an NPC that is not ready ends the
        /// stay.
        /// </summary>
        private float _resumeAt;
        private float _resumeUntil;
        /// <summary>
        /// Optional taker for the NPC when it heads home. Returning true hands the NPC over and
        /// ends this stay without disposing it.
        /// </summary>
        private readonly Func<SpouseGoodnightNative, Decoration, bool> _share;
        /// <summary>
        /// Last blocked episode already announced, so each episode's waiting message is shown once.
        /// </summary>
        private int _blockedNotice;

        internal SpouseBedStay(SpouseGoodnightNative npc, Player player, Decoration bed,
            BedGeometry geometry, Vector3 entry, Func<SpouseGoodnightNative, Decoration, bool> share = null)
        {
            if (npc == null || !npc.Available)
                throw new InvalidOperationException("Spouse presentation is unavailable.");
            _share = share;
            _npc = npc;
            _name = npc.Name;
            _player = player;
            _bed = bed;
            _geometry = geometry;
            _sleepDay = Day;
            _world = SingletonBehaviour<GameSave>.Instance.CurrentWorld;
            _character = GameSave.CurrentCharacter;
            _scene = ScenePortalManager.ActiveSceneIndex;
            // The anchor lets the bed be found again after the NPC is rebuilt or the scene
            // reloads.
            _bedAnchor = BedNative.Anchor(bed);
            _npc.Hold(_geometry.Spot(1), true);
        }

        /// <summary>
        /// Returns true while the stay should continue. With allowReturn false, it also ends once
        /// the NPC is heading home, or when the player is awake outside the night.
        /// </summary>
        internal bool Tick(bool allowReturn = true)
        {
            float now = Time.realtimeSinceStartup;
            // Clamped so a backwards clock never feeds negative time to AdvanceOutside.
            float elapsed = Math.Max(0f, now - _lastTick);
            _lastTick = now;
            GameSave game = SingletonBehaviour<GameSave>.Instance;
            DayCycle cycle = SingletonBehaviour<DayCycle>.Instance;
            // Any save, character, player or spouse change ends the stay. So does the player dying
            // or passing out, or more than one day passing since the stay began.
            if (_disposed || game == null || cycle == null ||
                !ReferenceEquals(game.CurrentWorld, _world) ||
                !ReferenceEquals(GameSave.CurrentCharacter, _character) ||
                Player.Instance != _player || _player == null ||
                _player.Dying || _player.PassedOut ||
                SpouseGoodnightNative.Spouse() != _name || Day > _sleepDay + 1)
                return false;
            if (!allowReturn && (_returning || (!_player.Sleeping && !Overnight)))
                return false;
            bool crossScene = _scene != ScenePortalManager.ActiveSceneIndex ||
                GameManager.SceneTransitioning;
            if (!_returning)
            {
                // Suspension drops the NPC object; a suspended stay keeps coming here until the
                // rebuild succeeds.
                if (EventActive || (crossScene && Overnight) || _suspended)
                {
                    if (!_suspended)
                    {
                        _suspended = true;
                        _npc.Dispose();
                        _npc = null;
                        _awaySince = -1f;
                    }
                    // While the cause lasts, the deadline is cleared, so a fresh 5 s window starts
                    // once it ends.
                    if (EventActive || crossScene || Overnight)
                    {
                        _resumeUntil = 0f;
                        return true;
                    }
                    if (Time.unscaledTime < _resumeAt)
                        return true;
                    _resumeAt = Time.unscaledTime + .5f;
                    if (_resumeUntil == 0f)
                        _resumeUntil = Time.unscaledTime + 5f;
                    Decoration bed = BedNative.Find(_bedAnchor);
                    // A bed not yet found or a spouse not yet ready keeps the stay alive only
                    // until the deadline.
                    if (bed == null || !SpouseGoodnightNative.ReadyAfterEvent(_name))
                        return Time.unscaledTime < _resumeUntil;
                    // A bed that is no longer supported or has different geometry ends the stay
                    // instead of rebuilding.
                    if (!BedNative.Supported(bed) ||
                        !_geometry.Same(BedNative.Geometry(bed, true)))
                        return false;
                    _bed = bed;
                    _npc = new SpouseGoodnightNative(_name, _geometry.Spot(1), false);
                    _suspended = false;
                    _awaySince = -1f;
                }
            }
            if (_returning)
            {
                // While walking home, night, the day change, or a cutscene outside a scene
                // transition ends the stay.
                if (cycle.MiddleOfNight || cycle.TransitioningDays ||
                    !GameManager.SceneTransitioning &&
                    (Cutscene.Active || Cutscene.InInstancedCustcene))
                    return false;
                if (_scene != ScenePortalManager.ActiveSceneIndex)
                    _npc.LeaveScene();
                if (_npc.Offscreen)
                {
                    bool transition = GameManager.SceneTransitioning;
                    // Off-screen progress runs during transitions, or while the game is unpaused
                    // and focused (or multiplayer). Outside transitions, elapsed time is scaled by
                    // timeScale.
                    if (transition || Time.deltaTime > 0f && (GameManager.Multiplayer || Application.isFocused))
                        _npc.AdvanceOutside(
                            elapsed * (transition ? 1f : Time.timeScale));
                    if (_npc.Returned) return false;
                    if (crossScene || _npc.CatchingUp) return true;
                    // The bed is looked up only when the NPC reports it needs one.
                    _npc.EnterScene(
                        _npc.NeedsBed ? BedNative.Find(_bedAnchor) : null);
                }
                if (GameManager.SceneTransitioning)
                {
                    _npc.TickReturn(true);
                    return true;
                }
            }
            else if (crossScene || !BedNative.Supported(_bed) ||
                !_geometry.Same(BedNative.Geometry(_bed, true)))
                return false;
            if (Cutscene.Active || Cutscene.InInstancedCustcene)
                return false;
            if (!_npc.Available)
            {
                if (_returning) _npc.ReportUnavailable();
                return false;
            }
            if (_returning)
            {
                // Passes true when time is paused or the single-player window is unfocused.
                _npc.TickReturn(
                    Time.deltaTime <= 0f || !GameManager.Multiplayer && !Application.isFocused);
                if (_npc.Returned) return false;
                if (_npc.Waiting && _npc.BlockedEpisode != _blockedNotice)
                {
                    _blockedNotice = _npc.BlockedEpisode;
                    GiftNative.Notice(_npc.WaitingMessage, 0);
                }
                return true;
            }
            bool awakeByDay = !_player.Sleeping && !cycle.MiddleOfNight &&
                !cycle.TransitioningDays;
            _npc.Hold(_geometry.Spot(1), !awakeByDay);
            _npc.Bedside(awakeByDay);
            // The player counts as near the bed inside a box measured from the bed's position. It
            // spans -2 to Width/6 + 2 on x, so a width of 12 gives up to 4. On y it spans -2 to
            // Height/6 * 1.414214 + 2.
            Vector3 offset = _player.transform.position - _bed.transform.position;
            bool nearBed = offset.x >= -2f && offset.x <= _geometry.Width / 6f + 2f &&
                offset.y >= -2f &&
                offset.y <= _geometry.Height / 6f * 1.414214f + 2f;
            // The away timer resets while asleep or at night, near the bed, talking, paused or
            // unfocused. Otherwise it starts and, after 2 s, sends the NPC home.
            if (!awakeByDay || nearBed || _npc.Talking ||
                Time.deltaTime <= 0f || !GameManager.Multiplayer && !Application.isFocused)
                _awaySince = -1f;
            else if (_awaySince < 0f)
                _awaySince = Time.unscaledTime;
            else if (Time.unscaledTime - _awaySince >= 2f)
            {
                if (!_npc.ReturnHome(_bed))
                    throw new InvalidOperationException(
                        "The NPC's native return position is outside the loaded house.");
                // A taker that accepts the NPC now owns it, so Dispose must skip it.
                if (_share != null && _share(_npc, _bed))
                {
                    _transferred = true;
                    return false;
                }
                _returning = true;
            }
            return true;
        }

        public void Dispose()
        {
            // Repeated calls do nothing; a transferred NPC is left to its new owner.
            if (_disposed) return;
            _disposed = true;
            if (!_transferred && _npc != null) _npc.Dispose();
        }
    }
}
