/*
 * Runs the in-scene side of an NPC's indoor activity on top of an NpcReturnNative view. Start
 * decides whether the activity may begin and reports where the NPC stands. Accept keeps a copy of
 * each new state, and Tick refreshes the furniture pose on a timer before ticking the view.
 * ChooseFurniture and FurnitureValid filter NpcFurnitureNative's picks by what the view says the
 * NPC can sit or lie on.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Wish;

namespace MelveLin {
    internal sealed class NpcIndoorNative : IDisposable {
        private readonly NpcReturnNative _view;
        private NpcIndoorState _state;
        private double _poseCheck;
        private bool _restPose;
        private readonly NpcFurnitureNative _furniture = new NpcFurnitureNative();
        internal static bool Paused => Time.deltaTime <= 0f || !Application.isFocused;
        /// <summary>
        /// Compares the end of the build-index scene path ordinally, so name X matches only a path
        /// ending in "/X.unity".
        /// </summary>
        internal static bool MatchesScene(int scene, string name) =>
            SceneUtility.GetScenePathByBuildIndex(scene)
                .EndsWith("/" + name + ".unity", StringComparison.Ordinal);
        // Other presentations and cutscenes own the NPC while they run.
        internal static bool Busy(string name) =>
            SpouseGoodnightNative.HasNonIndoorPresentation(name) ||
            Cutscene.Active || Cutscene.WithinMultipartCutscene;
        /// <summary>
        /// Returns false while a scene transition, a different scene, a presentation or a cutscene
        /// is active. It also returns false when the NPC is missing, temporary, talking, watching
        /// the player, or not what GetNPC returns for the name. Position and facing are filled in
        /// before the final layout test, so a false result may still carry them.
        /// </summary>
        internal static bool Start(string name, string scene, out Vector2 at,
                out byte facing) {
            at = Vector2.zero; facing = 0; NPCManager manager = NPCManager.Instance;
            NPCAI npc = manager == null ? null : manager.GetRealNPC(name);
            if (GameManager.SceneTransitioning ||
                    ScenePortalManager.ActiveSceneName != scene ||
                    Busy(name) || npc == null || npc.temporary ||
                    npc._talking || npc.watchingPlayer ||
                    npc.Scene != scene || manager.GetNPC(name) != npc ||
                    !SpouseGoodnightNative.Ready(name)) return false;
            at = npc.transform.position;
            facing = (byte)npc.FacingDirection;
            return NpcIndoorLayout.Contains(at);
        }
        internal static bool Ready(NpcIndoorState s) => NpcReturnNative.Ready(s.Move) &&
            !Busy(s.Move.Name);
        internal NpcIndoorNative(NpcIndoorState s, Action<bool> talk,
                Func<string> label, Action choose) {
            _view = new NpcReturnNative(s.Move, null, talk, true);
            _view.IndoorControls(label, choose);
        }
        internal bool Talking => _view.Talking;
        internal void Accept(NpcIndoorState s, string owner) {
            // A copy is kept so the caller's later edits do not reach it. Leaving a performance
            // clears the pose at once instead of at the next timed check.
            _state = s.Copy(); _view.Accept(s.Move, owner);
            if (!s.Performing) { _restPose = false; _view.FurniturePose(null); }
        }
        internal void Tick(double now, string owner) {
            // The pose is rechecked at most once per 0.5 of now. _poseCheck starts at 0, so the
            // first ready tick checks immediately. The eyes rest only in bed stage 2 with no
            // talker.
            if (_state != null && now >= _poseCheck && Ready(_state)) {
                _poseCheck = now + .5;
                _restPose = _state.Performing &&
                    FurnitureValid(_state);
                _view.FurniturePose(_restPose ? _state.Furniture : null);
            }
            _view.Tick(now, owner);
            if (_state != null)
                _view.RestEyes(_restPose && _state.BedStage == 2 &&
                    _state.Move.Talker == "");
        }
        internal NpcFurniture ChooseFurniture(NpcIndoorState s,
                Func<NpcFurniture, bool> free) {
            // Seating is possible when the view can sit facing 0, 1 or 3. Lying down is only for
            // Lynn beside a bed companion.
            bool seat = _view.CanSit(0) ||
                _view.CanSit(1) || _view.CanSit(3);
            bool lying = s.Move.Name == "Lynn" && s.Company != null &&
                s.Company.Kind == 2;
            if (!seat && !lying) return null;
            return _furniture.Choose(s, f => ((f.Kind == 2 && lying) ||
                f.Kind == 1 && _view.CanSit(f.Facing)) && free(f),
                _view.FurnitureClear);
        }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so a bed needs Lynn and a seat needs a sittable
        /// facing; either must also pass NpcFurnitureNative.Valid.
        /// </summary>
        internal bool FurnitureValid(NpcIndoorState s) =>
            s.Furniture != null && (s.Furniture.Kind == 2 &&
                s.Move.Name == "Lynn" || s.Furniture.Kind == 1 &&
                _view.CanSit(s.Furniture.Facing)) && _furniture.Valid(s.Furniture, s.Move.Name);
        internal bool CanStand(NpcIndoorState s) => _view.FurnitureClear(s.Move.At);
        internal NpcReturnState Capture(NpcIndoorState s) => _view.Capture(s.Move);
        internal void StopDriving() => _view.StopDriving();
        public void Dispose() => _view.Dispose();
    }
}
