/*
 * Shows a married NPC through a separate copy built from the NPCManager prefab list, while the
 * game's real NPC for that name is masked and used for conversation. The copy can stand at the
 * bedside, sit or stand on furniture, walk home through a SpouseReturnWalk, or be driven from
 * outside in shared mode, either by a restored walk or by direct poses. Install must run first:
 * its Harmony patches on native AI, interaction, quest icons, graphics management and scene
 * unloading look up the owning instance in the static Active set and take over the call. The
 * constructor adds each instance to Active and Dispose removes it, after which the real NPC's
 * graphics are handed back.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using I2.Loc;
using MemoryPack;
using Mirror;
using QFSW.QC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.UI;
using Wish;
using ZeroFormatter;
using static Wish.AudioManager;
using static Wish.Player;
using Action = System.Action;
using Random = UnityEngine.Random;

namespace MelveLin;

/// <summary>
/// Each instance owns one cloned NPCAI (_npc) and, when present, a link to the real NPC (_real); it
/// is not reusable after Dispose.
/// </summary>
internal sealed class SpouseGoodnightNative : IDisposable {
    /// <summary>
    /// Set by ConfigureShared; it makes markers show, routes talk to _sharedTalk and keeps the copy
    /// in BeforeUnload cleanup even without a walk.
    /// </summary>
    private bool _shared;
    /// <summary>
    /// True while PoseShared supplies positions; DriveOwned then feeds _sharedVelocity to the
    /// native AI instead of walking.
    /// </summary>
    private bool _sharedReplica;
    /// <summary>
    /// When set, DriveOwned stops the copy and turns it toward _sharedLook, and CanTalk reports
    /// false.
    /// </summary>
    private bool _sharedWatching;
    private Vector2 _sharedLook;
    private Action<bool> _sharedTalk;
    private Vector2 _sharedVelocity;
    private NpcFurniture _furniture;
    private RuntimeAnimatorController _furnitureController;
    private MeshGenerator _furnitureMesh;
    private bool _furnitureFlip;
    /// <summary>
    /// Animator, controller and speed captured when RestEyes freezes a pose, so the next call can
    /// undo exactly that freeze.
    /// </summary>
    private Animator _restAnimator;
    private RuntimeAnimatorController _restController;
    private float _restSpeed;
    private bool _restClosed;
    /// <summary>
    /// Last request and the animator/controller it was checked against; RestEyes returns early when
    /// all three are unchanged.
    /// </summary>
    private bool _restRequested;
    private Animator _restCheckedAnimator;
    private RuntimeAnimatorController _restCheckedController;
    private readonly NPCAI _npc;
    /// <summary>
    /// The game's own NPC for Name; it can be null, and every use checks for that.
    /// </summary>
    private readonly NPCAI _real;
    /// <summary>
    /// Whether the real NPC's graphics were active at construction, restored by Dispose when native
    /// graphics management can't be re-run.
    /// </summary>
    private readonly bool _realActive;
    private readonly WorldData _world;
    private readonly CharacterData _character;
    private readonly SpouseMorningMarkers _markers;
    /// <summary>
    /// Hides the real NPC while the copy is shown; _travelMask hides the copy itself while it is
    /// offscreen or shown=false.
    /// </summary>
    private readonly SpousePresentationMask _realMask;
    private SpousePresentationMask _travelMask;
    internal readonly string Name;
    private bool _disposed;
    private bool _bedside;
    private bool _talkOwned;
    private PlayerInteractions _interactions;
    private Rigidbody2D _body;
    private SpouseReturnWalk _walk;
    /// <summary>
    /// Return target, captured once from ReturnAnchor by Bedside or ReturnHome and reused
    /// afterwards.
    /// </summary>
    private Vector2 _home;
    private bool _homeCaptured;
    /// <summary>
    /// Optional lookup for a per-name home position; a null result makes ReturnAnchor fall back to
    /// the real NPC's position.
    /// </summary>
    internal static Func<string, Vector2?> HomeAnchor;
    /// <summary>
    /// Set only around Instantiate in the constructor so the VisualQuest prefix can tell the new
    /// clone apart from the real NPC.
    /// </summary>
    [ThreadStatic] private static string _creatingName;
    [ThreadStatic] private static NPCAI _creatingReal;
    internal bool HasSharedWalk => _walk != null;
    /// <summary>
    /// Clears _bedside so only shared mode keeps prompts and markers active, and assigns the scene
    /// the copy belongs to.
    /// </summary>
    internal void ConfigureShared(Action<bool> talk, string scene) {
        _shared = true;
        _sharedTalk = talk;
        _bedside = false;
        _npc.Scene = scene;
    }
    /// <summary>
    /// With adopt set, an onscreen walk is kept as is. Otherwise the old walk is disposed, the body
    /// is placed at state.At first so the new walk starts there, the bed is looked up only when the
    /// state is leaving it, and the walk's state is restored before physics resume and the copy is
    /// shown.
    /// </summary>
    internal void DriveShared(NpcReturnState state, bool adopt) {
        _sharedReplica = false;
        if (adopt && _walk != null && !_walk.Offscreen) return;
        if (_walk != null) _walk.Dispose();
        PrepareSharedPhysics(state.At);
        _walk = new SpouseReturnWalk(
            _npc, _real,
            state.LeavingBed ? BedNative.Find(state.Bed) : null,
            state.Home, _indoor);
        _walk.RestoreShared(state);
        ResumeSharedPhysics(state.At);
        ShowShared(true);
    }
    /// <summary>
    /// Switches to replica mode: the walk is dropped and the body stops simulating, so later
    /// PoseShared calls place the copy directly.
    /// </summary>
    internal void StopSharedDrive() {
        if (_walk != null) {
            _walk.Dispose();
            _walk = null;
        }
        SuspendSharedPhysics();
        _sharedReplica = true;
        _sharedVelocity = Vector2.zero;
        if (_body != null) {
            _body.velocity = Vector2.zero;
            _body.simulated = false;
        }
    }
    /// <summary>
    /// Shared state can only be read from a running walk, so calling this after StopSharedDrive
    /// throws.
    /// </summary>
    internal void CaptureShared(NpcReturnState state) {
        if (_walk == null) throw new InvalidOperationException(
            "Shared driver has no return route.");
        _walk.CaptureShared(state);
    }
    /// <summary>
    /// Showing re-enables the AI component, drops the travel mask and reactivates graphics,
    /// refreshing depth before and after; hiding removes the prompt, disables interaction and the
    /// component, and creates a travel mask only if none exists yet.
    /// </summary>
    internal void ShowShared(bool show) {
        if (show) {
            _npc.enabled = true;
            UpdateDepth.Invoke(_npc, null);
            if (_travelMask != null) { _travelMask.Dispose(); _travelMask = null; }
            if (_npc.Graphics != null) _npc.Graphics.gameObject.SetActive(true);
            UpdateDepth.Invoke(_npc, null);
            return;
        }
        RemovePrompt();
        _npc.canInteract = false;
        _npc.enabled = false;
        if (_travelMask == null && _npc.Graphics != null)
            _travelMask = new SpousePresentationMask(_npc.Graphics);
    }
    /// <summary>
    /// A velocity with squared length below .0001 (speed under .01) counts as standing, so the
    /// given facing is forced; for example (0.005, 0) gives .000025 and overrides. The z coordinate
    /// is kept, and a furniture pose is applied last so it wins.
    /// </summary>
    internal void PoseShared(Vector2 at, Vector2 velocity, byte facing) {
        _sharedReplica = true;
        _sharedVelocity = velocity;
        _npc.CanMove = true;
        _npc.FacingDirection = (Direction)facing;
        _npc.OverrideFacingDirection = velocity.sqrMagnitude < .0001f;
        _npc.animation = 0;
        _npc.freezeMovementAnimation = false;
        _npc.transform.position = new Vector3(at.x, at.y, _npc.transform.position.z);
        if (_body != null) { _body.position = at; _body.simulated = false; }
        UpdateDepth.Invoke(_npc, null);
        ApplyFurniturePose();
    }
    /// <summary>
    /// Only stores the target; DriveOwned applies it on the next native AI step.
    /// </summary>
    internal void LookShared(bool watching, Vector2 target) {
        _sharedWatching = watching;
        _sharedLook = target;
    }
    internal void RefreshSharedPrompt() {
        UpdatePrompt();
        SyncMarkers();
        ApplyFurniturePose();
    }
    /// <summary>
    /// Guarded by _talkOwned so repeated calls open the real NPC's conversation once.
    /// </summary>
    internal void BeginSharedTalk() {
        if (_talkOwned || _real == null) return;
        _talkOwned = true;
        _real.Interact(0);
    }
    internal void EndSharedAttention() {
        if (_talkOwned && _real != null) _real.EndInteract(0);
        _talkOwned = false;
        _npc.watchingPlayer = false;
    }
    /// <summary>
    /// Picks the nearest seated indoor copy within 3 units of the point. The limit starts at 9 (3
    /// squared) and shrinks to each accepted distance, so later candidates must be at least as
    /// close: squared distances 4 then 6 keep the first. Copies that are masked, offscreen, in
    /// another world or scene, or used during a scene transition are skipped.
    /// </summary>
    internal static IInteractable SeatedCompanion(Vector3 at) {
        SpouseGoodnightNative best = null;
        float distance = 3f * 3f;
        foreach (var candidate in Active) {
            if (!candidate._indoor || candidate._furniture == null ||
                !candidate.SameWorld || !candidate.Available ||
                candidate.Offscreen || candidate._travelMask != null ||
                GameManager.SceneTransitioning ||
                candidate._npc.Scene != ScenePortalManager.ActiveSceneName) continue;
            var offset = candidate._furniture.Visual - at;
            float squared = offset.x * offset.x + offset.y * offset.y;
            if (squared > distance) continue;
            best = candidate;
            distance = squared;
        }
        return best == null ? null : best._npc;
    }
    /// <summary>
    /// Private game members reached by reflection; Install throws if any of them is null, so the
    /// patches and Invoke calls can rely on them.
    /// </summary>
    private static readonly MethodInfo UpdateFacing = typeof(AI).GetMethod(
        "UpdateFacingDirection", BindingFlags.NonPublic | BindingFlags.Instance,
        null, new[] { typeof(Vector2) }, null);
    private static readonly FieldInfo Prefabs = typeof(NPCManager)
        .GetField("_npcPrefabs", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Every live instance; the static patches scan it to find the instance whose copy or real NPC
    /// is involved.
    /// </summary>
    private static readonly HashSet<SpouseGoodnightNative> Active = new HashSet<
        SpouseGoodnightNative>();
    private static readonly MethodInfo ManageGraphics = typeof(NPCManager).GetMethod(
        "ManageGraphicsForNPC", BindingFlags.Instance | BindingFlags.NonPublic,
        null, new[] { typeof(NPCAI), typeof(string), typeof(string) }, null);
    private static readonly MethodInfo HandleAI = typeof(AI).GetMethod(
        "HandleAI", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly MethodInfo UpdateDepth = typeof(AI).GetMethod(
        "UpdateDepth", BindingFlags.NonPublic | BindingFlags.Instance);
    /// <summary>
    /// Undoes any earlier freeze, then freezes only when eyes are requested closed, Name is "Lynn",
    /// the animator has Base Layer.Idle_South and the controller contains one of the listed clips
    /// with a length of 2.8 seconds (within .001). Otherwise the animator is left running normally.
    /// </summary>
    internal void RestEyes(bool closed) {
        Animator animator = _npc == null ? null : _npc.animator;
        RuntimeAnimatorController controller = animator == null ? null :
            animator.runtimeAnimatorController;
        if (_restRequested == closed && _restCheckedAnimator == animator &&
            _restCheckedController == controller) return;
        _restRequested = closed;
        _restCheckedAnimator = animator;
        _restCheckedController = controller;
        // Restores the saved speed, and replays Idle_South from its start only if the controller
        // is still the one that was frozen.
        if (_restClosed && _restAnimator != null) {
            _restAnimator.speed = _restSpeed;
            if (_restAnimator.runtimeAnimatorController == _restController) {
                _restAnimator.Play("Base Layer.Idle_South", 0, 0);
                _restAnimator.Update(0);
            }
        }
        _restClosed = false;
        _restAnimator = null;
        _restController = null;
        if (!closed || Name != "Lynn" || controller == null ||
            !animator.HasState(0, Animator.StringToHash("Base Layer.Idle_South")))
            return;
        bool safe = false;
        foreach (var clip in controller.animationClips)
            if (clip != null && Math.Abs(clip.length - 2.8f) < .001f &&
                (clip.name == "Lynn_IdleSouth" || clip.name == "Lynn_IdleSouth_summer" ||
                 clip.name == "Lynn_IdleSouth_winter" ||
                 clip.name == "Lynn_IdleSouth_swimsuit" ||
                 clip.name == "Lynn_IdleSouth_Halloween")) { safe = true; break; }
        if (!safe) return;
        _restAnimator = animator;
        _restController = controller;
        _restSpeed = animator.speed;
        _restClosed = true;
        // Parameters and the state are set and evaluated with Update(0) before speed drops to 0,
        // so the held frame is the one at the given normalized time.
        animator.SetInteger("Animation", 0);
        animator.SetInteger("Direction", 1);
        animator.Play("Base Layer.Idle_South", 0, 0.15178572f);
        animator.Update(0);
        animator.speed = 0f;
    }
    /// <summary>
    /// Needs the seat profile to support the facing and the animator to have the profile's state on
    /// the profile's layer; GetLayerIndex returns -1 for a missing layer, which fails the check.
    /// </summary>
    internal bool CanSit(byte facing) {
        var profile = NpcSeatProfile.For(Name);
        if (!NpcSeatProfile.Supports(Name, facing)) return false;
        var animator = _npc.animator;
        if (animator == null || animator.runtimeAnimatorController == null)
            return false;
        int layer = animator.GetLayerIndex(profile.Layer);
        return layer >= 0 && animator.HasState(layer,
            Animator.StringToHash(profile.State));
    }
    /// <summary>
    /// Tests an area the size of the copy's collider, scaled by lossyScale plus .24 on each axis; a
    /// trigger collider uses a fixed box instead. For example a 1 by .5 collider at scale 1 checks
    /// 1.24 by .74.
    /// </summary>
    internal bool FurnitureClear(Vector2 at) {
        if (!NpcIndoorLayout.Contains(at)) return false;
        var collider = _npc.GetComponent<BoxCollider2D>();
        if (collider == null) return false;
        var scale = _npc.transform.lossyScale;
        var size = collider.isTrigger ? new Vector2(.75f, .47140452f) : collider.size;
        var offset = collider.isTrigger ? new Vector2(0f, .23570226f) : collider.offset;
        size = new Vector2(Math.Abs(size.x * scale.x) + .24f,
            Math.Abs(size.y * scale.y) + .24f);
        offset = new Vector2(offset.x * scale.x, offset.y * scale.y);
        int count = Physics2D.OverlapBox(at + offset, size, 0,
            new ContactFilter2D { useTriggers = true }, FurnitureHits);
        // A full buffer of 64 hits means some overlaps may not have been returned, so the spot is
        // treated as blocked.
        if (count == FurnitureHits.Length) return false;
        for (int i = 0; i < count; i++) {
            var hit = FurnitureHits[i];
            // Hits that are null, disabled, inactive, the player, the copy or the real NPC (or
            // their children) are ignored, as are triggers, except triggers under a
            // ScenePortalSpot, which block.
            if (hit == null || !hit.enabled || !hit.gameObject.activeInHierarchy ||
                hit.GetComponentInParent<Player>() != null ||
                hit.transform == _npc.transform || hit.transform.IsChildOf(_npc.transform) ||
                (_real != null && (hit.transform == _real.transform ||
                 hit.transform.IsChildOf(_real.transform))) ||
                (hit.isTrigger && hit.GetComponentInParent<ScenePortalSpot>() == null))
                continue;
            return false;
        }
        return true;
    }
    /// <summary>
    /// Returns early when the same furniture is already applied with the same controller, so a
    /// season controller swap re-runs it. Otherwise the old pose is cleared, and a null furniture
    /// or an unsittable seat (Kind 1) leaves the copy unposed.
    /// </summary>
    internal void FurniturePose(NpcFurniture furniture) {
        var controller = _npc.animator == null ? null : _npc.animator.runtimeAnimatorController;
        if (_furniture != null && furniture != null && _furniture.Same(furniture) &&
            _furnitureController == controller) return;
        ClearFurniturePose();
        if (furniture == null || (furniture.Kind == 1 && !CanSit(furniture.Facing))) return;
        _furniture = furniture.Copy();
        _furnitureController = controller;
        _npc.SetAnimationStatePermanent(0, (Direction)furniture.Facing);
        _npc.CanMove = true;
        // Seating remembers the mesh flip for ClearFurniturePose, switches to the profile's layer,
        // sets Sitting only for side profiles and starts the profile state at time 0.
        if (furniture.Kind == 1) {
            _furnitureMesh = _npc.GetComponentInChildren<MeshGenerator>();
            if (_furnitureMesh != null) _furnitureFlip = _furnitureMesh.flip;
            var profile = NpcSeatProfile.For(Name);
            int layer = _npc.animator.GetLayerIndex(profile.Layer);
            _npc.SetLayer(layer, true);
            if (profile.Side) _npc.animator.SetBool("Sitting", true);
            _npc.animator.Play(profile.State, layer, 0);
            _npc.animator.Update(0);
        }
        ApplyFurniturePose();
    }
    /// <summary>
    /// Called from the native update and AI patches as well as here, so facing, zero velocity, mesh
    /// flip (facing 3 flips) and the graphics position at furniture.Visual are reasserted each
    /// time.
    /// </summary>
    private void ApplyFurniturePose() {
        if (_furniture == null || _npc == null) return;
        _npc.FacingDirection = (Direction)_furniture.Facing;
        _npc.OverrideFacingDirection = true;
        _npc.targetVelocity = Vector2.zero;
        if (_body != null) _body.velocity = Vector2.zero;
        if (_furnitureMesh != null) _furnitureMesh.flip = _furniture.Facing == 3;
        if (_npc.Graphics != null) _npc.Graphics.position = _furniture.Visual;
    }
    /// <summary>
    /// Always reopens the eyes first, even with no furniture; otherwise restores layer 0, the saved
    /// mesh flip and depth, and forgets the furniture.
    /// </summary>
    private void ClearFurniturePose() {
        RestEyes(false);
        if (_furniture == null) return;
        if (_furniture.Kind == 1 && _npc.animator != null) {
            if (Name == "Lynn") _npc.animator.SetBool("Sitting", false);
            _npc.SetLayer(0, true);
        }
        if (_furnitureMesh != null) _furnitureMesh.flip = _furnitureFlip;
        _furniture = null;
        _furnitureMesh = null;
        _furnitureController = null;
        UpdateDepth.Invoke(_npc, null);
    }
    /// <summary>
    /// Uses the HomeAnchor result when one is given, otherwise the real NPC's current position.
    /// </summary>
    private Vector2 ReturnAnchor => HomeAnchor?.Invoke(Name) ??
                                          _real.transform.position;
    /// <summary>
    /// Walk state is forwarded from the walk; with no walk these read false, 0 or an empty message.
    /// </summary>
    internal bool Returned => _walk != null && _walk.Returned;
    internal bool Offscreen => _walk != null && _walk.Offscreen;
    internal bool CatchingUp => _walk != null && _walk.CatchingUp;
    internal bool NeedsBed => _walk != null && _walk.NeedsBed;
    internal bool Waiting => _walk != null && _walk.Waiting;
    internal int BlockedEpisode => _walk == null ? 0 : _walk.BlockedEpisode;
    internal string WaitingMessage => _walk == null ? "" : _walk.WaitingMessage;
    /// <summary>
    /// Talking holds only while this instance started the conversation and the real NPC is still
    /// talking to or watching the player.
    /// </summary>
    internal bool Talking => _talkOwned && _real != null &&
                             (_real._talking || _real.watchingPlayer);
    /// <summary>
    /// Prefix on GenerateRandomQuest: while the constructor instantiates, any NPC with the creating
    /// name other than the real one reports false and the original is skipped; all other calls run
    /// normally.
    /// </summary>
    private static bool VisualQuest(NPCAI __instance, ref bool __result) {
        if (_creatingName == null || __instance == _creatingReal ||
            __instance.OriginalName != _creatingName) return true;
        __result = false;
        return false;
    }
    /// <summary>
    /// Throws before patching anything if reflected members are missing. A prefix returning false
    /// skips the game's method, so each prefix below returns true for NPCs that no instance owns.
    /// </summary>
    internal static void Install(Harmony hooks) {
        if (ManageGraphics == null || HandleAI == null || UpdateDepth == null || UpdateFacing == null)
            throw new MissingMethodException("Native NPC presentation is unavailable.");
        hooks.Patch(ManageGraphics, postfix: new HarmonyMethod(
            typeof(SpouseGoodnightNative), "HideOriginal"));
        hooks.Patch(HandleAI, new HarmonyMethod(
            typeof(SpouseGoodnightNative), "DriveOwned"));
        hooks.Patch(typeof(NPCAI).GetMethod("Interact"),
            new HarmonyMethod(typeof(SpouseGoodnightNative), "Talk"));
        hooks.Patch(typeof(NPCAI).GetMethod("EndInteract"),
            new HarmonyMethod(typeof(SpouseGoodnightNative), "EndTalk"));
        var generate = typeof(NPCAI).GetMethod("GenerateRandomQuest",
            new[] { typeof(bool) });
        if (generate == null || generate.ReturnType != typeof(bool))
            throw new MissingMethodException(
                "Native NPC quest generation is unavailable.");
        hooks.Patch(generate, new HarmonyMethod(typeof(SpouseGoodnightNative),
            "VisualQuest"));
        hooks.Patch(typeof(NPCAI).GetProperty("InteractionPoint").GetGetMethod(),
            postfix: new HarmonyMethod(typeof(SpouseGoodnightNative), "HideRealPrompt"));
        hooks.Patch(typeof(ScenePortalManager).GetMethod("UnloadScene", Type.EmptyTypes),
            new HarmonyMethod(typeof(SpouseGoodnightNative), "BeforeUnload"));
        SpouseMorningMarkers.Validate();
        var update = typeof(NPCAI).GetMethod("FixedUpdateOLD",
            BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
        if (update == null) throw new MissingMethodException(
            "Native NPC notification update is unavailable.");
        hooks.Patch(update, postfix: new HarmonyMethod(typeof(
            SpouseGoodnightNative), "RefreshMarkers"));
        foreach (var name in new[] { "NoQuest", "QuestReady", "QuestComplete" })
            hooks.Patch(typeof(NPCQuestIcons).GetMethod(name), new HarmonyMethod(
                typeof(SpouseGoodnightNative), "Marker"));
    }
    /// <summary>
    /// Iterates a snapshot of Active, handling only shared copies or copies with an onscreen walk;
    /// an exception is recorded on that copy's walk, or logged, so the other copies are still
    /// cleaned up.
    /// </summary>
    private static void BeforeUnload() {
        foreach (var active in Active.ToArray()) {
            if (active._disposed) continue;
            if (!active._shared && (active._walk == null || active.Offscreen)) continue;
            try {
                active.LeaveScene();
                if (active._shared) active.ShowShared(false);
            } catch (Exception ex) {
                if (active._walk != null) active._walk.RecordFault(ex);
                else Debug.LogWarning(
                    "Shared NPC scene cleanup: " + ex.Message);
            }
        }
    }
    /// <summary>
    /// Quest icon calls on markers owned by an instance are replaced by a Sync that shows them
    /// while bedside, walking or shared.
    /// </summary>
    private static bool Marker(NPCQuestIcons __instance) {
        foreach (var active in Active)
            if (active._markers != null && active._markers.Owns(__instance)) {
                active._markers.Sync(active._bedside ||
                                           active._walk != null || active._shared);
                return false;
            }
        return true;
    }
    /// <summary>
    /// Postfix on the native update: the owning copy refreshes its markers and furniture pose; the
    /// first match ends the scan.
    /// </summary>
    private static void RefreshMarkers(NPCAI __instance) {
        foreach (var active in Active)
            if (active._npc == __instance) {
                active.SyncMarkers();
                active.ApplyFurniturePose();
                return;
            }
    }
    private void SyncMarkers() {
        if (_markers != null) _markers.Sync(_bedside || _walk != null ||
            _shared);
    }
    /// <summary>
    /// Decides the copy's native AI step in priority order: furniture pose, watching a target,
    /// shared replica velocity, a moving walk (which decides itself), talking during a walk (native
    /// step allowed); otherwise the copy is stopped and the native step skipped.
    /// </summary>
    private static bool DriveOwned(AI __instance) {
        foreach (var active in Active)
            if (active._npc == __instance) {
                if (active._furniture != null) {
                    active.ApplyFurniturePose();
                    return false;
                }
                if (active._sharedWatching) {
                    __instance.targetVelocity = Vector2.zero;
                    __instance.OverrideFacingDirection = true;
                    UpdateFacing.Invoke(__instance, new object[] {
                        active._sharedLook - (Vector2)__instance.transform.position });
                    return false;
                }
                if (active._sharedReplica) {
                    __instance.targetVelocity = active._sharedVelocity;
                    return false;
                }
                if (active._walk != null && active._walk.Moving)
                    return active._walk.AllowNativeStep();
                if (active._walk != null && active._npc.watchingPlayer) return true;
                __instance.targetVelocity = Vector2.zero;
                if (active._body != null) active._body.velocity = Vector2.zero;
                return false;
            }
        return true;
    }
    /// <summary>
    /// For a copy, the native Interact never runs. Type 1 opens the indoor choice; type 0 forwards
    /// to the shared talk callback, or takes over the real NPC's conversation, ticking the walk
    /// first and then mirroring Talking into watchingPlayer.
    /// </summary>
    private static bool Talk(NPCAI __instance, int interactType) {
        foreach (var active in Active)
            if (active._npc == __instance) {
                if (interactType == 1 && active._indoor && active.CanTalk &&
                    active._indoorChoose != null) {
                    active._indoorChoose();
                    return false;
                }
                if (interactType == 0 && active.CanTalk) {
                    if (active._shared) {
                        if (active._sharedTalk != null) active._sharedTalk(true);
                        return false;
                    }
                    active._talkOwned = true;
                    if (active._walk != null) active._walk.Tick(true, true);
                    active._real.Interact(0);
                    if (active._walk != null)
                        active._npc.watchingPlayer = active.Talking;
                }
                return false;
            }
        return true;
    }
    /// <summary>
    /// Ends the real NPC's conversation only when this instance owns it; the copy's own EndInteract
    /// is always skipped.
    /// </summary>
    private static bool EndTalk(NPCAI __instance, int interactType) {
        foreach (var active in Active)
            if (active._npc == __instance) {
                if (active._talkOwned && active._real != null)
                    active._real.EndInteract(interactType);
                return false;
            }
        return true;
    }
    /// <summary>
    /// Postfix on ManageGraphicsForNPC: the game re-manages the real NPC's graphics, so they are
    /// hidden again while a copy in the same world is shown.
    /// </summary>
    private static void HideOriginal(NPCAI npc) {
        foreach (var active in Active)
            if (active._real == npc && active.SameWorld && active.Available &&
                active._realMask != null) active._realMask.Hide();
    }
    /// <summary>
    /// Postfix on InteractionPoint: the real NPC's prompt is disabled while a copy stands in, and
    /// an indoor copy with a single prompt line gets the label as a second line when the label is
    /// not null.
    /// </summary>
    private static void HideRealPrompt(NPCAI __instance, InteractionInfo __result) {
        foreach (var active in Active)
            if (active.SameWorld && active.Available && __result != null) {
                if (active._real == __instance) __result.canInteract = false;
                if (active._npc == __instance && active._indoor &&
                    active._indoorLabel != null && __result.interactionText != null &&
                    __result.interactionText.Count == 1) {
                    string label = active._indoorLabel();
                    if (label != null) __result.interactionText = new List<string> {
                        __result.interactionText[0], label
                    };
                }
            }
    }
    /// <summary>
    /// Compares by reference against the world and character captured at construction, so a loaded
    /// or switched save counts as another world.
    /// </summary>
    private bool SameWorld => SingletonBehaviour<GameSave>.Instance is GameSave save &&
        save != null &&
        ReferenceEquals(save.CurrentWorld, _world) &&
        ReferenceEquals(GameSave.CurrentCharacter, _character);
    internal static bool HasPresentation(string name) {
        foreach (var active in Active)
            if (active.Name == name && active.SameWorld && !active._disposed)
                return true;
        return false;
    }
    /// <summary>
    /// Returns an empty string when the local spouse is not supported; Ready treats that as not
    /// ready.
    /// </summary>
    internal static string Spouse() {
        var spouse = PropertyHousingNative.LocalSpouse();
        return NpcWeddingPlan.Supported(spouse) ? spouse : "";
    }

    /// <summary>
    /// Reads the manager's private prefab list and matches by GameObject name, returning null when
    /// the manager, field or list is missing.
    /// </summary>
    private static NPCAI Prefab(string name) {
        var manager = SingletonBehaviour<NPCManager>.Instance;
        var prefabs = manager == null || Prefabs == null ? null :
            Prefabs.GetValue(manager) as List<NPCAI>;
        if (prefabs != null)
            foreach (var npc in prefabs)
                if (npc != null && npc.name == name) return npc;
        return null;
    }
    internal static bool Ready(string name) => name != "" && Prefab(name) != null;
    /// <summary>
    /// Also requires the manager's current NPC for the name to be its real NPC.
    /// </summary>
    internal static bool ReadyAfterEvent(string name) {
        var manager = SingletonBehaviour<NPCManager>.Instance;
        return manager != null && Ready(name) &&
               manager.GetRealNPC(name) is NPCAI real && real != null &&
               manager.GetNPC(name) == real;
    }
    /// <summary>
    /// A Bedtime line takes priority; otherwise Random.Range(1, 4) picks 1 to 3, giving keys like
    /// MarriageOvernight.Lynn.OL02 with a fixed fallback text.
    /// </summary>
    internal static string Message(string name) =>
        LynnDialogueNative.Bedtime(name) ??
        LocalizeText.TranslateText($"MarriageOvernight.{name}.OL0{Random.Range(1, 4)}",
            "Goodnight, my love.");
    internal bool Available => !_disposed && _npc != null && _npc.gameObject.activeInHierarchy;
    /// <summary>
    /// Reused result buffer for FurnitureClear; its length is the cap checked there.
    /// </summary>
    private readonly Collider2D[] FurnitureHits = new Collider2D[64];
    /// <summary>
    /// -1 means no animation is known as applied, so the next Set always calls
    /// SetAnimationStatePermanent.
    /// </summary>
    private int _animation = -1;

    /// <summary>
    /// Throws when no prefab exists. Any failure after the prefab is found disposes the partly
    /// built instance and rethrows, so masks and the clone are not left behind.
    /// </summary>
    internal SpouseGoodnightNative(string name, Vector3 position, bool indoor = false) {
        _indoor = indoor;
        if (Prefab(name) is NPCAI prefab) {
            var manager = SingletonBehaviour<NPCManager>.Instance;
            Name = name;
            _world = SingletonBehaviour<GameSave>.Instance.CurrentWorld;
            _character = GameSave.CurrentCharacter;
            _real = manager.GetRealNPC(name);
            _realActive = _real != null && _real.Graphics != null &&
                          _real.Graphics.gameObject.activeSelf;
            try {
                if (_real != null && _real.Graphics != null) _realMask =
                    new SpousePresentationMask(_real.Graphics);
                var anchor = HomeAnchor?.Invoke(name);
                // Outdoors, the real NPC is moved to the home anchor, including its body, with
                // velocity cleared.
                if (!indoor && _real != null && anchor.HasValue) {
                    _real.transform.position = new Vector3(anchor.Value.x,
                        anchor.Value.y, _real.transform.position.z);
                    var body = _real.GetComponent<Rigidbody2D>();
                    if (body != null) {
                        body.position = anchor.Value;
                        body.velocity = Vector2.zero;
                    }
                }
                // Earlier values are saved and restored in finally so a nested construction cannot
                // leave the quest filter pointing at this name.
                var creatingName = _creatingName;
                var creatingReal = _creatingReal;
                try {
                    _creatingName = name;
                    _creatingReal = _real;
                    _npc = UnityEngine.Object.Instantiate(prefab, position,
                        Quaternion.identity);
                } finally {
                    _creatingName = creatingName;
                    _creatingReal = creatingReal;
                }
                // The clone survives scene loads and starts inert: marked temporary, unable to
                // interact, move or turn in quests.
                UnityEngine.Object.DontDestroyOnLoad(_npc.gameObject);
                _npc.name = "MelveLin Goodnight " + name;
                _npc.temporary = true;
                _npc.Scene = ScenePortalManager.ActiveSceneName;
                _npc.watchingPlayer = false;
                _npc._walkingTalk = false;
                _npc.canInteract = false;
                _npc.CanTurnInQuests = false;
                _npc.CanMove = false;
                _body = _npc.GetComponent<Rigidbody2D>();
                // Original interpolation is saved for ResumeSharedPhysics, and the body stops
                // simulating until a shared drive starts.
                if (_body != null) {
                    _sharedInterpolation = _body.interpolation;
                    _body.velocity = Vector2.zero;
                    _body.simulated = false;
                }
                _npc.SetOneLinersOnly();
                _npc.SetToOriginalLayer();
                _npc.QuestNotReadyToTurnIn();
                _npc.gameObject.SetActive(true);
                if (_npc.Graphics != null) _npc.Graphics.gameObject.SetActive(true);
                _npc.GetSeasonalControllers();
                _npc.LoadSeasonAnimators();
                _markers = new SpouseMorningMarkers(_npc, _real);
                // Added to Active before Set so the patches already treat it as owned.
                Active.Add(this);
                Set(false);
            } catch {
                Dispose();
                throw;
            }
        } else {
            throw new InvalidOperationException("Your spouse's native character is unavailable.");
        }
    }
    internal void ShowBust() {
        var controller = DialogueController.Instance;
        controller.SetDialogueBustVisuals(_npc.Bust, _npc._bustOffset, _npc.NPCName,
            false, false, false, false, true);
    }
    /// <summary>
    /// Kiss uses animation 7, otherwise 0, both facing 3; repeating the same choice only
    /// re-presents.
    /// </summary>
    internal void Set(bool kiss) {
        RestEyes(false);
        Present();
        var animation = kiss ? 7 : 0;
        if (_animation == animation) return;
        _animation = animation;
        _npc.SetAnimationStatePermanent(animation, (Direction)3);
    }
    /// <summary>
    /// While offscreen only the travel mask is reapplied; otherwise the copy's graphics are
    /// activated and markers synced.
    /// </summary>
    internal void Present() {
        if (_disposed) return;
        if (SameWorld && _realMask != null) _realMask.Hide();
        if (Offscreen) {
            if (_travelMask != null) _travelMask.Hide();
            return;
        }
        if (_npc != null && _npc.Graphics != null) _npc.Graphics.gameObject.SetActive(true);
        SyncMarkers();
    }
    /// <summary>
    /// Sets _animation to -1 so a later Set reapplies its animation after this override.
    /// </summary>
    internal void Hold(Vector3 at, bool eyesClosed = true) {
        Present();
        _npc.CanMove = false;
        _npc.transform.position = at;
        _npc.SetAnimationStatePermanent(0, (Direction)1);
        _animation = -1;
        RestEyes(eyesClosed);
    }
    /// <summary>
    /// False while offscreen, masked, in a scene transition, already talking or watching, out of
    /// world, without a usable real NPC or player, or with game UI or text input open; outside
    /// bedside and shared mode a live, unreturned walk is also required.
    /// </summary>
    private bool CanTalk {
        get {
            var player = Player.Instance;
            if (Offscreen || _travelMask != null || GameManager.SceneTransitioning || ((!_shared && !_bedside) &&
                (_walk == null || _walk.Disposed || _walk.Returned)) || Talking || _sharedWatching ||
                !Available || _real == null || !_real.canInteract || !SameWorld ||
                player == null || player.Sleeping || GameplayGate.GameUiOpen ||
                GameplayGate.TextInput) return false;
            // Distance is measured from the furniture's visual point when seated; for example
            // offsets (2, 2) give 8, within 9, while (3, 1) give 10, too far.
            var distance = player.transform.position - (_furniture == null ? _npc.transform.position : _furniture.Visual);
            return distance.x * distance.x + distance.y * distance.y <= 3f * 3f;
        }
    }
    /// <summary>
    /// Home is captured only once, and only when the destination is local.
    /// </summary>
    internal void Bedside(bool enabled) {
        if (enabled) RestEyes(false);
        if (enabled && !_homeCaptured && LocalDestination()) {
            _home = ReturnAnchor; _homeCaptured = true;
        }
        _bedside = enabled;
        UpdatePrompt();
        if (_markers != null) _markers.Sync(enabled || _walk != null);
    }
    /// <summary>
    /// An ongoing conversation keeps the prompt on. Otherwise the copy is unregistered when the
    /// player's interactions object changed or talking is not allowed, then registered once with
    /// the current one.
    /// </summary>
    private void UpdatePrompt() {
        if (Talking) { _npc.canInteract = true; return; }
        _npc.canInteract = CanTalk;
        var interactions = Player.Instance == null ? null : Player.Instance.Interactions;
        if (_interactions != interactions || !_npc.canInteract) RemovePrompt();
        if (_npc.canInteract && interactions != null) {
            _interactions = interactions;
            if (!interactions.interactionCount.ContainsKey(_npc))
                interactions.AddInteractable(_npc);
        }
    }
    private void RemovePrompt() {
        if (_interactions != null && _npc != null && _interactions.interactionCount.ContainsKey(_npc))
            _interactions.RemoveInteractable(_npc);
        _interactions = null;
    }
    /// <summary>
    /// Local means the real NPC's scene is the active one, or both scenes start with Tier3House and
    /// that house's married NPC is Name.
    /// </summary>
    private bool LocalDestination() {
        if (!Available || _real == null || !SameWorld) return false;
        var active = ScenePortalManager.ActiveSceneName;
        return _real.Scene == active || (!string.IsNullOrEmpty(active) &&
               !string.IsNullOrEmpty(_real.Scene) &&
               active.StartsWith("Tier3House", StringComparison.Ordinal) &&
               _real.Scene.StartsWith("Tier3House", StringComparison.Ordinal) &&
               HouseRomanceRooms.GetMarriedNPCFromHouse() == Name);
    }
    /// <summary>
    /// Returns false without starting a walk when no home was captured and the destination is not
    /// local.
    /// </summary>
    internal bool ReturnHome(Decoration bed) {
        if (!_homeCaptured) {
            if (!LocalDestination()) return false;
            _home = ReturnAnchor; _homeCaptured = true;
        }
        Bedside(false);
        _walk = new SpouseReturnWalk(_npc, _real, bed, _home, false);
        return true;
    }
    /// <summary>
    /// A walk fault is recorded on the walk and rethrown to the caller.
    /// </summary>
    internal void TickReturn(bool paused) {
        Present();
        if (_walk == null) return;
        try {
            bool talk = Talking || _sharedWatching;
            if (!talk) _talkOwned = false;
            _npc.watchingPlayer = talk;
            UpdatePrompt();
            _walk.Tick(paused, talk);
        } catch (Exception error) {
            _walk.RecordFault(error);
            throw;
        }
    }
    internal void ReportUnavailable() {
        if (_walk != null && !_walk.Returned) _walk.RecordFault(new InvalidOperationException(
            "Returning spouse unexpectedly became unavailable in the active house."));
    }
    /// <summary>
    /// Only an onscreen walk is taken offscreen: the prompt and conversation are ended, the AI is
    /// disabled and the copy is masked.
    /// </summary>
    internal void LeaveScene() {
        if (_walk == null || Offscreen) return;
        RemovePrompt();
        _npc.canInteract = false;
        if (_talkOwned && _real != null && _real._talking) _real.EndInteract(0);
        _talkOwned = false;
        _npc.watchingPlayer = false;
        _walk.LeaveScene();
        _npc.enabled = false;
        if (_npc.Graphics != null)
            _travelMask = new SpousePresentationMask(_npc.Graphics);
    }
    internal void AdvanceOutside(float seconds) {
        if (_walk != null) _walk.AdvanceOutside(seconds);
    }
    /// <summary>
    /// Only an offscreen copy is brought back, with depth refreshed and the travel mask removed
    /// before presenting.
    /// </summary>
    internal void EnterScene(Decoration bed) {
        if (!Offscreen) return;
        _walk.EnterScene(bed);
        _npc.enabled = true; UpdateDepth.Invoke(_npc, null);
        if (_travelMask != null) { _travelMask.Dispose(); _travelMask = null; }
        Present();
    }
    /// <summary>
    /// Removed from Active before the graphics hand-back, so the HideOriginal postfix triggered by
    /// ManageGraphicsForNPC no longer re-hides the real NPC; without a matching world and manager,
    /// the active state recorded at construction is restored instead.
    /// </summary>
    public void Dispose() {
        if (_disposed) return;
        ClearFurniturePose();
        _disposed = true;
        Active.Remove(this);
        LeaveIndoorPose();
        if (_walk != null) _walk.Dispose();
        RemovePrompt();
        if (_talkOwned && _real != null && _real._talking) _real.EndInteract(0);
        if (_npc != null) {
            _npc.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(_npc.gameObject);
        }
        if (_travelMask != null) _travelMask.Dispose();
        if (_realMask != null) _realMask.Dispose();
        if (_real != null && _real.Graphics != null) {
            var manager = SingletonBehaviour<NPCManager>.Instance;
            if (SameWorld && manager != null && manager.GetRealNPC(Name) == _real &&
                ManageGraphics != null)
                ManageGraphics.Invoke(manager, new object[] { _real, ScenePortalManager.ActiveSceneName,
                    HouseRomanceRooms.GetMarriedNPCFromHouse() });
            else _real.Graphics.gameObject.SetActive(_realActive);
        }
    }
    /// <summary>
    /// Interpolation is turned off before the body and transform are moved together to the same
    /// point.
    /// </summary>
    private void PrepareSharedPhysics(Vector2 at) {
        if (_body == null) return;
        _body.interpolation = RigidbodyInterpolation2D.None;
        _body.position = at;
        _npc.transform.position = new Vector3(at.x, at.y, _npc.transform.position.z);
    }
    /// <summary>
    /// Adds the SpouseSharedPhysics component once and restarts it with the interpolation saved at
    /// construction.
    /// </summary>
    private void ResumeSharedPhysics(Vector2 at) {
        if (_body == null) return;
        PrepareSharedPhysics(at);
        if (_sharedPhysics == null)
            _sharedPhysics = _npc.gameObject.AddComponent<SpouseSharedPhysics>();
        _sharedPhysics.Begin(_body, _sharedInterpolation);
    }
    private void SuspendSharedPhysics() {
        if (_sharedPhysics != null) _sharedPhysics.enabled = false;
        if (_body != null) _body.interpolation = RigidbodyInterpolation2D.None;
    }
    internal void ConfigureIndoor() { _indoor = true; }
    internal void IndoorControls(Func<string> label, Action choose) {
        _indoorLabel = label; _indoorChoose = choose;
    }
    internal static bool HasNonIndoorPresentation(string name) {
        foreach (var active in Active)
            if (active.Name == name && active.SameWorld && !active._disposed &&
                !active._indoor) return true;
        return false;
    }
    /// <summary>
    /// Indoors, the real NPC takes over the copy's position and facing, unless a cutscene is
    /// running or the manager's NPC for the name is not the real one.
    /// </summary>
    private void LeaveIndoorPose() {
        if (!_indoor || !SameWorld || _real == null || _npc == null) return;
        var manager = SingletonBehaviour<NPCManager>.Instance;
        if (Cutscene.Active || Cutscene.WithinMultipartCutscene ||
            manager == null || manager.GetNPC(Name) != _real) return;
        _real.transform.position = _npc.transform.position;
        var body = _real.GetComponent<Rigidbody2D>();
        if (body != null) {
            body.position = _npc.transform.position;
            body.velocity = Vector2.zero;
        }
        _real.FacingDirection = _npc.FacingDirection;
    }
    private bool _indoor;
    private Func<string> _indoorLabel;
    private Action _indoorChoose;
    private RigidbodyInterpolation2D _sharedInterpolation;
    private SpouseSharedPhysics _sharedPhysics;
}
