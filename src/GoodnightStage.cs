/*
 * Runs a timed bedside scene on a client: after the scene's start it hides the game UI, swaps the
 * player camera for a stage camera, opens a one-reply prompt, and later puts everything back. Tick
 * drives these steps from the clock and Draw paints the fade overlay, and both read the timings of
 * the shared GoodnightScene. The stage camera is the bed's own camera when it has one, otherwise a
 * temporary copy that only Dispose destroys. Construct it, call Tick and Draw each frame, then
 * Dispose.
 */
using System;
using Mirror;
using UnityEngine;
using Wish;

namespace MelveLin
{
// Native spouse camera and conversation used while a regular client waits.
internal sealed class GoodnightStage : IDisposable
    {
        private readonly GoodnightScene _scene;
        private readonly GoodnightNative _native;
        private readonly Camera _playerCamera;
        private readonly Camera _camera;
        private readonly UIHandler _ui;
        private readonly WorldData _world;
        private readonly CharacterData _character;
        /// <summary>
        /// True when the camera was built here rather than borrowed from the bed, so only then does
        /// Dispose destroy it.
        /// </summary>
        private readonly bool _created;
        private readonly Action _ready;
        private readonly string _message;
        private readonly Action _dialogueVisuals;
        private readonly string[] _choices;
        private readonly bool _nativeActive;
        private readonly bool _nativeEnabled;
        private readonly bool _playerEnabled;
        private bool _entered;
        private bool _exited;
        private bool _said;
        private bool _disposed;
        private bool _ack;
        private GoodnightPrompt _dialogue;
        internal bool OwnDialogue { get { return _dialogue != null && _dialogue.Open; } }
        /// <summary>
        /// True when the prompt was shown and then closed without a reply being picked, because
        /// only the answer callback sets _ack.
        /// </summary>
        internal bool Interrupted { get { return _said && !_ack && _dialogue != null && !_dialogue.Open; } }

        internal bool Available
        {
            get
            {
                // Usable only while the bed object is live in the hierarchy and the native data
                // still matches this scene.
                return _native.Bed != null && _native.Bed.gameObject.activeInHierarchy &&
                    _camera != null && _native.Matches(_scene);
            }
        }

        internal GoodnightStage(GoodnightScene scene, GoodnightNative native, Player player, string message,
            Action ready, Action dialogueVisuals = null, string[] choices = null)
        {
            if (native == null || !native.Matches(scene) || player.Camera == null)
                throw new InvalidOperationException("This bed's native spouse scene is unavailable.");
            _ui = UIHandler.Instance; _world = GameSave.Instance.CurrentWorld;
            _character = GameSave.CurrentCharacter; _scene = scene; _native = native;
            _playerCamera = player.Camera; _ready = ready;
            _message = message; _dialogueVisuals = dialogueVisuals; _choices = choices;
            _created = native.Camera == null;
            if (_created)
            {
                GameObject holder = new GameObject("MelveLin Goodnight Camera");
                holder.SetActive(false);
                // If any camera setup throws, the holder object is destroyed before rethrowing so
                // no orphan object is left behind.
                try
                {
                    // The copy inherits the player camera's settings and rotation, and a depth one
                    // higher makes it render over the player view.
                    _camera = holder.AddComponent<Camera>(); _camera.CopyFrom(_playerCamera);
                    _camera.transform.rotation = _playerCamera.transform.rotation;
                    // Moves the player camera's offset from the player onto a point between the
                    // two sleep spots: player at (3,0,0), camera at (3,0,-10), wife x 5 and
                    // husband at (7,1,0) give anchor (6,1,0) and camera (6,1,-10).
                    Vector3 anchor = new Vector3((scene.WifeAt.x + scene.HusbandAt.x) / 2f, scene.HusbandAt.y, scene.HusbandAt.z);
                    _camera.transform.position = _playerCamera.transform.position + anchor - player.transform.position;
                    _camera.orthographicSize = 7.5f; _camera.depth = _playerCamera.depth + 1f;
                    // Stays inactive and disabled until Tick switches to it.
                    _camera.enabled = false;
                }
                catch { UnityEngine.Object.Destroy(holder); throw; }
            }
            else _camera = native.Camera;
            // Camera and player-camera states captured here are what Exit restores, rather than
            // assumed defaults.
            _nativeActive = _camera.gameObject.activeSelf; _nativeEnabled = _camera.enabled;
            _playerEnabled = _playerCamera.enabled;
        }

        internal void Tick(double now)
        {
            if (_disposed) return;
            // Steps fire in order off the scene clock, each once: with Starts 10, the camera swap
            // happens at 10.25 and the prompt at 10.5.
            if (!_entered && now >= _scene.Starts + .25)
            {
                _entered = true; UIHandler.Instance.HideAllUI(false, true);
                _camera.gameObject.SetActive(true); _camera.enabled = true;
                _playerCamera.enabled = false;
            }
            if (_entered && !_said && now >= _scene.Starts + .5)
            {
                _said = true;
                // With no choices given, a single reply is offered, picked by Mode; choosing it
                // marks the acknowledgement and calls the ready callback.
                _dialogue = new GoodnightPrompt(_message,
                    _choices ?? new[] { _scene.Mode == 2 ? "I love you too." : "Goodnight." },
                    answer => { _ack = true; _ready(); }, null, 0, _dialogueVisuals);
            }
            // Exits only once a kiss time is set, 2.25 s past it: KissStarts 20 exits at 22.25,
            // while a zero KissStarts leaves the stage up until Dispose.
            if (_entered && !_exited && _scene.KissStarts > 0 && now >= _scene.KissStarts + 2.25) Exit();
        }

        internal void Draw(double now)
        {
            // Alpha comes from the scene's fade curve; nothing is drawn once disposed or while
            // fully transparent.
            float alpha = _scene.Fade(now); if (_disposed || alpha <= 0) return;
            Color old = GUI.color; int depth = GUI.depth;
            try
            {
                // A very low GUI.depth puts the black overlay in front of other immediate-mode
                // GUI; the previous colour and depth are restored in finally so later GUI calls
                // are unaffected.
                GUI.depth = -10000;
                GUI.color = new Color(0, 0, 0, alpha);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            }
            finally { GUI.color = old; GUI.depth = depth; }
        }

        private void Exit()
        {
            // Runs once, so reaching it from both Tick and Dispose is harmless.
            if (_exited) return; _exited = true;
            if (_camera != null)
            {
                _camera.enabled = _nativeEnabled; _camera.gameObject.SetActive(_nativeActive);
            }
            if (_playerCamera != null) _playerCamera.enabled = _playerEnabled;
            GameSave save = GameSave.Instance;
            // UI is shown again only if the same UI handler, world and character are still current
            // and no cutscene runs, so a scene that outlived a load or met a cutscene does not
            // bring back the wrong interface.
            if (_ui != null && UIHandler.Instance == _ui && save != null &&
                ReferenceEquals(save.CurrentWorld, _world) && ReferenceEquals(GameSave.CurrentCharacter, _character) &&
                !Cutscene.Active)
                _ui.ShowAllUI(false);
        }

        public void Dispose()
        {
            if (_disposed) return; _disposed = true;
            // Closes the prompt first, restores cameras only if they were switched, and destroys
            // just the camera this class created.
            if (_dialogue != null) _dialogue.Dispose();
            if (_entered) Exit(); if (_created && _camera != null) UnityEngine.Object.Destroy(_camera.gameObject);
        }
    }
}
