/*
 * Holds the helpers that stage a spouse for the goodnight scene and undo it afterwards. The mask
 * hides every renderer and canvas under a root and puts back their earlier states on Dispose. The
 * marker class copies the real NPC's quest icon state onto a copy through reflection on private
 * fields. The stage pauses the player and places player and spouse around the scene centre. It
 * times the NPC's appearance, the kiss and the heart emote, and restores the player on Dispose.
 * The physics helper watches a body for three physics steps, warns once about a large jump, then
 * sets a given interpolation mode.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Wish;

namespace MelveLin
{
    internal sealed class SpousePresentationMask : IDisposable
    {
        private readonly Renderer[] _renderers;
        private readonly bool[] _forced;
        private readonly Canvas[] _canvases;
        private readonly bool[] _enabled;
        private bool _disposed;

        internal SpousePresentationMask(Transform root)
        {
            // Inactive children are included, and their current states are saved so Dispose can
            // restore exactly what was there.
            _renderers = root.GetComponentsInChildren<Renderer>(true);
            _forced = new bool[_renderers.Length];
            for (int i = 0; i < _renderers.Length; i++)
                _forced[i] = _renderers[i].forceRenderingOff;
            _canvases = root.GetComponentsInChildren<Canvas>(true);
            _enabled = new bool[_canvases.Length];
            for (int i = 0; i < _canvases.Length; i++)
                _enabled[i] = _canvases[i].enabled;
            // Hiding starts at construction, so the root is hidden for the mask's whole life.
            Hide();
        }

        internal void Hide()
        {
            // After Dispose this does nothing, so a late call cannot undo the restore.
            if (_disposed) return;
            foreach (Renderer renderer in _renderers)
                if (renderer != null) renderer.forceRenderingOff = true;
            foreach (Canvas canvas in _canvases)
                if (canvas != null) canvas.enabled = false;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Null checks skip objects destroyed since construction.
            for (int i = 0; i < _renderers.Length; i++)
                if (_renderers[i] != null) _renderers[i].forceRenderingOff = _forced[i];
            for (int i = 0; i < _canvases.Length; i++)
                if (_canvases[i] != null) _canvases[i].enabled = _enabled[i];
        }
    }

    internal sealed class SpouseMorningMarkers
    {
        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic;
        private static readonly FieldInfo Icons =
            typeof(NPCAI).GetField("questIcons", Fields);
        private static readonly FieldInfo Ready =
            typeof(NPCQuestIcons).GetField("questReadyIcon", Fields);
        private static readonly FieldInfo Complete =
            typeof(NPCQuestIcons).GetField("questCompleteIcon", Fields);
        private readonly NPCQuestIcons _copy;
        private readonly GameObject _ready;
        private readonly GameObject _complete;
        private readonly GameObject _copyReady;
        private readonly GameObject _copyComplete;
        private bool _syncing;

        /// <summary>
        /// Must pass before construction: the constructor calls GetValue on these fields and would
        /// throw a NullReferenceException if any lookup failed.
        /// </summary>
        internal static void Validate()
        {
            if (Icons == null || Ready == null || Complete == null)
                throw new MissingFieldException("Native spouse marker fields unavailable.");
        }

        /// <summary>
        /// A null real NPC, or one without icons, leaves the real markers null, so Sync always
        /// shows no quest.
        /// </summary>
        internal SpouseMorningMarkers(NPCAI copy, NPCAI real)
        {
            _copy = Icons.GetValue(copy) as NPCQuestIcons;
            if (_copy != null)
            {
                _copyReady = Ready.GetValue(_copy) as GameObject;
                _copyComplete = Complete.GetValue(_copy) as GameObject;
            }
            NPCQuestIcons realIcons = real == null ? null : Icons.GetValue(real) as NPCQuestIcons;
            if (realIcons != null)
            {
                _ready = Ready.GetValue(realIcons) as GameObject;
                _complete = Complete.GetValue(realIcons) as GameObject;
            }
        }

        /// <summary>
        /// False while Sync is running, so icon calls made by Sync itself are not reported as the
        /// copy's own.
        /// </summary>
        internal bool Owns(NPCQuestIcons icons)
        {
            return !_syncing && _copy != null && icons == _copy;
        }

        /// <summary>
        /// Complete takes priority over ready, and both require awake. For example, awake with the
        /// real complete icon active calls QuestComplete; not awake always calls NoQuest.
        /// </summary>
        internal void Sync(bool awake)
        {
            if (_copy == null || _syncing) return;
            bool complete = awake && _complete != null && _complete.activeSelf;
            bool ready = !complete && awake != false &&
                _ready != null && _ready.activeSelf;
            // Skips the call when both copy icons were found and already match; otherwise the copy
            // is always updated.
            if (_copyReady != null && _copyComplete != null &&
                _copyReady.activeSelf == ready && _copyComplete.activeSelf == complete)
                return;
            // The flag blocks re-entry and makes Owns false during the calls below; finally clears
            // it even if a call throws.
            _syncing = true;
            try
            {
                if (complete) _copy.QuestComplete();
                else if (ready) _copy.QuestReady();
                else _copy.NoQuest();
            }
            finally
            {
                _syncing = false;
            }
        }
    }

    internal sealed class SpouseGoodnightStage : IDisposable
    {
        /// <summary>
        /// Key used both to pause the player and to remove that pause on Dispose.
        /// </summary>
        internal const string Pause = "MelveLin.SpouseGoodnight";
        internal readonly GoodnightScene Scene;
        private readonly Player _player;
        private readonly PlayerAnimationLayers _layers;
        private readonly Vector3 _layersLocalPosition;
        private readonly Vector3 _playerAt;
        private readonly Vector3 _spouseAt;
        private readonly Direction _facing;
        private readonly WorldData _world;
        private readonly CharacterData _character;
        private readonly GoodnightStage _stage;
        /// <summary>
        /// Renderers of the held item, with their enabled states, restored on Dispose.
        /// </summary>
        private readonly Dictionary<Renderer, bool> _held =
            new Dictionary<Renderer, bool>();
        private SpouseGoodnightNative _npc;
        private bool _disposed;
        private bool _heart;

        internal bool OwnDialogue => _stage != null && _stage.OwnDialogue;
        internal bool LayoutValid => _stage != null &&
            _stage.Available && !_stage.Interrupted;
        internal bool Available =>
            !_disposed && _stage != null && _stage.Available &&
            !_stage.Interrupted && _npc != null && _npc.Available;

        internal SpouseGoodnightStage(
            GoodnightNative layout, Player player, string spouse, double now)
        {
            _player = player;
            _layers = player.AnimationLayers;
            if (_layers == null)
                throw new InvalidOperationException("Player appearance is unavailable.");
            _layersLocalPosition = _layers.transform.localPosition;
            _facing = player.facingDirection;
            _world = SingletonBehaviour<GameSave>.Instance.CurrentWorld;
            _character = GameSave.CurrentCharacter;
            Scene = layout.Scene(ScenePortalManager.ActiveSceneIndex);
            Scene.Wife = 1u;
            Scene.Husband = 2u;
            Scene.Starts = now;
            Scene.Mode = 1;
            // Each side gets half the separation. An offset of (1, 0, 0) puts the player 0.5 left
            // of the centre and the spouse 0.5 right. Separation throws before the try block, so
            // no pause is added for an unknown spouse.
            Vector3 apart = Separation(spouse) * .5f;
            _playerAt = Scene.Geometry.Center - apart;
            _spouseAt = Scene.Geometry.Center + apart;
            try
            {
                if (player.UseItemTransform != null)
                    foreach (Renderer renderer in player.UseItemTransform
                        .GetComponentsInChildren<Renderer>(true))
                        if (renderer != null) _held[renderer] = renderer.enabled;
                player.AddPauseObject(Pause);
                // The first callback sets the kiss to start 0.1 s after the current network time;
                // the second shows the NPC's bust.
                _stage = new GoodnightStage(
                    Scene, layout, player, SpouseGoodnightNative.Message(spouse),
                    delegate { Scene.KissStarts = Mirror.NetworkTime.time + .1; },
                    delegate { if (_npc != null) _npc.ShowBust(); },
                    new string[] { "Goodnight, dear.", "Goodnight." });
            }
            catch
            {
                // Dispose handles a null stage, so a failure part-way still removes the pause and
                // restores held renderers before rethrowing.
                Dispose();
                throw;
            }
        }

        internal void Tick(double now, string spouse)
        {
            // The NPC appears 0.25 s after the scene starts, at the spouse's spot.
            if (_npc == null && now >= Scene.Starts + .25)
                _npc = new SpouseGoodnightNative(spouse, _spouseAt, false);
            _player.facingDirection = Direction.Up;
            // Held-item renderers are hidden on every tick, since their enabled states can change
            // between ticks.
            foreach (KeyValuePair<Renderer, bool> held in _held)
                if (held.Key != null) held.Key.enabled = false;
            // kiss is -1 before KissStarts is set. The NPC is flagged during the first second of
            // the kiss, and emote 5 runs from 0.5 s to 2 s. Afterwards the emote is cleared only
            // if this stage set it and it is still 5.
            double kiss = Scene.KissStarts == 0 ? -1 : now - Scene.KissStarts;
            if (_npc != null)
                _npc.Set(kiss >= 0 && kiss < 1);
            if (kiss >= .5 && kiss < 2)
            {
                _player.emote = 5;
                _heart = true;
            }
            else if (_heart && _player.emote == 5)
                _player.emote = 0;
            _stage.Tick(now);
        }

        internal bool Started => _npc != null;

        /// <summary>
        /// Hands the NPC to the caller; Dispose will no longer release it, and Started becomes
        /// false.
        /// </summary>
        internal SpouseGoodnightNative TakeNpc()
        {
            SpouseGoodnightNative result = _npc;
            _npc = null;
            return result;
        }

        internal void AfterLayers(PlayerAnimationLayers layers, double now)
        {
            // Moves the layers by the gap between the player and _playerAt, so the player is drawn
            // at the staged spot. Dispose restores the saved local position.
            if (!_disposed && layers == _layers && Scene.Staged(now))
                layers.transform.position += _playerAt -
                    _player.transform.position;
        }

        /// <summary>
        /// Offset between player and spouse for each supported spouse name; any other name throws.
        /// </summary>
        private static Vector3 Separation(string spouse)
        {
            switch (spouse)
            {
                case "Anne": case "Darius": case "Iris": case "Liam": case "Lucia":
                    return new Vector3(1, 0, 0);
                case "Catherine":
                    return new Vector3(1.2f, 0, 0);
                case "Claude":
                    return new Vector3(1.08334f, 0, 0);
                case "Donovan":
                    return new Vector3(0.96667f, 0.0103f, 0);
                case "Elyssia":
                    return new Vector3(1.2f, 0.05f, 0);
                case "Jun":
                    return new Vector3(1.08333f, 0, 0);
                case "Kai": case "Zaria":
                    return new Vector3(1.125f, 0, 0);
                case "Karish":
                    return new Vector3(1.16667f, 0, 0);
                case "Kitty":
                    return new Vector3(1, -1e-05f, 0);
                case "Lucius":
                    return new Vector3(0.99998f, 0, 0);
                case "Lynn": case "Nathaniel": case "Wesley":
                    return new Vector3(0.99996f, 0, 0);
                case "Miyeon": case "Xyla":
                    return new Vector3(0.99995f, 0, 0);
                case "Shang": case "Wornhardt":
                    return new Vector3(1.00002f, 0, 0);
                case "Thorian":
                    return new Vector3(1.125f, -0.38999f, 0);
                case "Vaan":
                    return new Vector3(1.00004f, 0, 0);
                case "Vivi":
                    return new Vector3(1.28471f, 0, 0);
                default:
                    throw new InvalidOperationException(
                        "Currently unsupported spouse scene placement.");
            }
        }

        internal void Draw(double now)
        {
            if (_stage != null) _stage.Draw(now);
        }

        /// <summary>
        /// Facing is restored only if the same save and character are still loaded. The emote is
        /// cleared only if this stage set emote 5.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_stage != null) _stage.Dispose();
            if (_npc != null)
            {
                _npc.Dispose();
                _npc = null;
            }
            GameSave save = SingletonBehaviour<GameSave>.Instance;
            if (_player != null)
            {
                _player.RemovePauseObject(Pause);
                if (save != null && ReferenceEquals(save.CurrentWorld, _world) &&
                    ReferenceEquals(GameSave.CurrentCharacter, _character))
                    _player.facingDirection = _facing;
                if (_heart && _player.emote == 5)
                    _player.emote = 0;
            }
            if (_layers != null)
                _layers.transform.localPosition = _layersLocalPosition;
            foreach (KeyValuePair<Renderer, bool> held in _held)
                if (held.Key != null) held.Key.enabled = held.Value;
        }
    }

    internal sealed class SpouseSharedPhysics : MonoBehaviour
    {
        private Rigidbody2D _body;
        private RigidbodyInterpolation2D _mode;
        private int _steps;
        private Vector2 _last;
        private bool _reported;

        /// <summary>
        /// Records the body's position and the interpolation mode to apply later, and restarts the
        /// three-step count.
        /// </summary>
        internal void Begin(Rigidbody2D body, RigidbodyInterpolation2D mode)
        {
            _body = body;
            _mode = mode;
            _steps = 0;
            _last = body.position;
            _reported = false;
            enabled = true;
        }

        private void FixedUpdate()
        {
            // A destroyed or unsimulated body stops the watch without setting the interpolation
            // mode.
            if (_body == null || !_body.simulated)
            {
                enabled = false;
                return;
            }
            // Warns at most once per Begin when one physics step moves the body more than one unit
            // (squared distance over 1).
            if (!_reported && (_body.position - _last).sqrMagnitude > 1f)
            {
                _reported = true;
                Debug.LogWarning("MelveLin NPC physics handoff moved unexpectedly: " +
                    SpouseProbe.Point(_last) + " -> " + SpouseProbe.Point(_body.position));
            }
            _last = _body.position;
            // The given interpolation mode is applied only after three physics steps.
            if (++_steps >= 3)
            {
                _body.interpolation = _mode;
                enabled = false;
            }
        }
    }
}
