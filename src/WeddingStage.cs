/*
 * Stages a wedding between two real player avatars on the game's own marriage set, seen through a
 * copy of that set's camera. The constructor records each piece of state before changing it:
 * camera, UI, input, guest interactivity, held-item renderers, facings and layer offsets. Dispose
 * restores all of it, but touches world-bound state only while the same world and character are
 * still loaded. Each Tick follows the host plan's phase, showing a prompt for phases 2 to 5 and
 * timing the kiss from phase 6 to drive the heart, the eye pose and the WeddingCloseup.
 * AfterLayers places each partner's animation layers on their mark.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using I2.Loc;
using Mirror;
using UnityEngine;
using Wish;

namespace MelveLin;

internal sealed class WeddingStage : IDisposable
{
    /// <summary>
    /// One key is shared by DisableInput/EnableInput and Add/RemovePauseObject, so Dispose releases
    /// exactly what the constructor took.
    /// </summary>
    private const string Pause = "MelveLin.PlayerWedding";
    private readonly MarriageCutscene _source = WeddingNative.Template;
    private readonly Camera _camera;
    private readonly Camera _playerCamera;
    private readonly Player _local = Player.Instance;
    private readonly Player _wife;
    private readonly Player _husband;
    private readonly PlayerAnimationLayers _wifeLayers;
    private readonly PlayerAnimationLayers _husbandLayers;
    private readonly Vector3 _wifeBefore;
    private readonly Vector3 _husbandBefore;
    private readonly Vector3 _wifeAt;
    private readonly Vector3 _husbandAt;
    private readonly Direction _wifeFacing;
    private readonly Direction _husbandFacing;
    private readonly Direction _localFacing;
    private readonly bool _spectator;
    private readonly Direction _audienceFacing;
    private readonly bool _playerEnabled;
    private readonly PlayerKissPose _wifePose;
    private readonly PlayerKissPose _husbandPose;
    private readonly UIHandler _ui;
    private readonly bool _hidUi;
    private readonly WeddingCloseup _closeup;
    /// <summary>
    /// Each guest NPC's canInteract value before the ceremony, written back in Dispose.
    /// </summary>
    private readonly Dictionary<NPCAI, bool> _guests = new Dictionary<NPCAI, bool>();
    /// <summary>
    /// Renderers under each partner's UseItemTransform, with their original enabled state; Tick
    /// hides them on every call and Dispose restores them.
    /// </summary>
    private readonly Dictionary<Renderer, bool> _held = new Dictionary<Renderer, bool>();
    private readonly GameObject _set;
    private readonly bool _setActive;
    private readonly WorldData _world;
    private readonly CharacterData _character;
    private readonly string _owner;
    private readonly Action<int> _reply;
    private GoodnightPrompt _prompt;
    // -1 waits for the host's snapshot.
    private int _phase = -1;
    private bool _disposed;
    /// <summary>
    /// Set once the heart effect has spawned, so it plays a single time.
    /// </summary>
    private bool _heart;
    /// <summary>
    /// True after the local player picks a choice in the current phase; without it, a closed prompt
    /// aborts the ceremony in Tick.
    /// </summary>
    private bool _answered;
    private bool _writingDialogue;
    /// <summary>
    /// Plan time at which phase 6 was reached; 0 means no kiss yet, which KissAmount turns into an
    /// elapsed value of -1.
    /// </summary>
    private double _kiss;

    /// <summary>
    /// True while the prompt is being built and while it stays open.
    /// </summary>
    internal bool LiteralDialogue { get { return _writingDialogue || (_prompt != null && _prompt.Open); } }
    internal bool Available
    {
        get { return !_disposed && _source != null && WeddingNative.Here && _wife != null && _husband != null; }
    }

    /// <summary>
    /// The missing-set, missing-avatar and missing-camera checks all throw before any game state
    /// changes, so only later failures need the catch below.
    /// </summary>
    internal WeddingStage(WeddingPlan plan, string owner, Action<int> reply)
    {
        _owner = owner;
        _reply = reply;
        _localFacing = _local == null ? default(Direction) : _local.facingDirection;
        _spectator = plan.Role(owner) == WeddingRole.Audience;
        if (_spectator)
        {
            // Audience places count from the third member: index 2 gives position 0 and index 5
            // gives 3, while an owner not in the list gives -3.
            int position = plan.Members.FindIndex(m => m.Owner == owner) - 2;
            _audienceFacing = WeddingAudience.Facing(position);
        }
        if (_source == null || _local == null || _local.Camera == null)
            throw new InvalidOperationException("The native wedding set is unavailable.");

        _wife = WeddingNative.Avatar(plan.For(plan.Engagement.Pair.Wife).Player);
        _husband = WeddingNative.Avatar(plan.For(plan.Engagement.Pair.Husband).Player);
        if (_wife == null || _husband == null || _wife.AnimationLayers == null || _husband.AnimationLayers == null)
            throw new InvalidOperationException("Both real player avatars must arrive for the ceremony.");
        _world = GameSave.Instance.CurrentWorld;
        _character = GameSave.CurrentCharacter;
        _wifeAt = WeddingNative.Location(_source, "marriedNPCLocation");
        _husbandAt = WeddingNative.Location(_source, "playerLocation");
        // Leave a clear, equal space between their two faces.
        _wifeAt.x -= 0.2f;
        _husbandAt.x += 0.2f;
        _wifeLayers = _wife.AnimationLayers;
        _husbandLayers = _husband.AnimationLayers;
        // Local offsets are saved because AfterLayers rewrites the layers' world position on every
        // pass.
        _wifeBefore = _wifeLayers.transform.localPosition;
        _husbandBefore = _husbandLayers.transform.localPosition;
        _wifeFacing = _wife.facingDirection;
        _husbandFacing = _husband.facingDirection;
        _wifePose = new PlayerKissPose(_wife);
        _husbandPose = new PlayerKissPose(_husband);
        // Read by reflection from the template; its active flag is saved so Dispose can switch it
        // back.
        _set = (GameObject)WeddingNative.Field("weddingObjects").GetValue(_source);
        _setActive = _set != null && _set.activeSelf;
        _playerCamera = _local.Camera;
        _playerEnabled = _playerCamera.enabled;
        _ui = UIHandler.Instance;
        // Marked as hidden only when the UI was visible, so Dispose never reveals a UI the player
        // had already hidden.
        _hidUi = _ui != null && !_ui.IsUIHidden;
        var sourceCamera = (Component)WeddingNative.Field("cinCam01").GetValue(_source);
        var sourceOrigin = sourceCamera == null ? null : sourceCamera.GetComponent<Camera>();
        if (sourceOrigin == null || !sourceOrigin.orthographic)
            throw new InvalidOperationException("The native wedding camera is unavailable.");
        var cameraObject = new GameObject("MelveLin Wedding Camera");
        // Kept inactive until it is copied and placed, so a half-built camera never renders.
        cameraObject.SetActive(false);
        _camera = cameraObject.AddComponent<Camera>();
        _camera.CopyFrom(sourceOrigin);
        _camera.transform.position = sourceOrigin.transform.position;
        _camera.transform.rotation = sourceOrigin.transform.rotation;
        // One depth above the player camera so it draws on top; the player camera is also turned
        // off below.
        _camera.depth = _playerCamera.depth + 1f;
        _closeup = new WeddingCloseup(_camera, _husbandAt, _wifeAt);

        try
        {
            if (_set != null)
                _set.SetActive(true);
            // Every non-public NPCAI field of the cutscene counts as a guest.
            foreach (var field in typeof(MarriageCutscene).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                if (field.FieldType != typeof(NPCAI))
                    continue;
                var guest = field.GetValue(_source) as NPCAI;
                // The ContainsKey check keeps the first value saved. If two fields pointed at the
                // same NPC, the second read would store the already-forced false, and Dispose
                // would leave that NPC unable to interact.
                if (guest != null && !_guests.ContainsKey(guest))
                {
                    _guests[guest] = guest.canInteract;
                    guest.canInteract = false;
                }
            }
            foreach (var avatar in new[] { _wife, _husband })
            {
                if (avatar.UseItemTransform == null)
                    continue;
                // Passing true includes inactive children, so renderers that switch on later are
                // hidden and restored too.
                foreach (var renderer in avatar.UseItemTransform.GetComponentsInChildren<Renderer>(true))
                    if (renderer != null && !_held.ContainsKey(renderer))
                        _held[renderer] = renderer.enabled;
            }
            PlayerInput.DisableInput(Pause);
            _local.AddPauseObject(Pause);
            if (_hidUi)
                _ui.HideAllUI(false, true);
            cameraObject.SetActive(true);
            _camera.enabled = true;
            _playerCamera.enabled = false;
            if (_spectator)
                _local.facingDirection = _audienceFacing;
        }
        catch
        {
            // Dispose copes with a half-finished setup because each step null-checks and restores
            // only what was saved.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Runs in order: guard, abort on a native cutscene, reassert facings and hidden renderers,
    /// rebuild the prompt if the host phase changed, check for a closed prompt, then drive the kiss
    /// effects.
    /// </summary>
    internal void Tick(WeddingPlan plan)
    {
        if (!Available)
            return;
        if (Cutscene.Active)
            throw new InvalidOperationException("A native event interrupted this ceremony.");
        // Set on every call so other animation can't turn the couple away from each other.
        _wife.facingDirection = Direction.RIGHT;
        _husband.facingDirection = Direction.LEFT;
        if (_spectator)
            _local.facingDirection = _audienceFacing;
        foreach (var renderer in _held)
            if (renderer.Key != null)
                renderer.Key.enabled = false;
        // A phase change drops the old prompt and clears _answered before anything for the new
        // phase is shown.
        if (_phase != plan.Phase)
        {
            if (_prompt != null)
                _prompt.Dispose();
            _prompt = null;
            _phase = plan.Phase;
            _answered = false;
            if (_phase >= 2 && _phase <= 5)
            {
                var pair = plan.Engagement.Pair;
                string message;
                if (_phase == 2)
                    message = "Today we celebrate " + pair.WifeName + " and " + pair.HusbandName +
                              ", who have chosen to share their lives together.";
                else if (_phase == 5)
                    message = pair.WifeName + " and " + pair.HusbandName +
                              ", I now pronounce you married! You may kiss your partner.";
                else
                {
                    // Phase 3 asks the wife and phase 4 the husband. For example, phase 3 builds
                    // D6 with XX replaced by the wife's name, then the husband's name, then D7
                    // with XX replaced by the wife's name.
                    var asking = _phase == 3 ? pair.WifeName : pair.HusbandName;
                    var partner = _phase == 3 ? pair.HusbandName : pair.WifeName;
                    message = (ScriptLocalization.Wedding_Ceremony_D6 ?? "").Replace("XX", asking) + " " + partner +
                              " " + (ScriptLocalization.Wedding_Ceremony_D7 ?? "").Replace("XX", asking);
                }
                // Players who may not answer get one placeholder choice, with a single false entry
                // passed as the last argument, and their pick never reaches _reply.
                bool allowed = plan.CanAnswer(_owner, _phase);
                // Copied into a local so the callback replies with the phase it was built for,
                // even if _phase has moved on since.
                var phase = _phase;
                string[] choices = allowed
                    ? _phase == 3 || _phase == 4 ? new[] { "I do.", "Not yet" } : new[] { "Continue" }
                    : new[] { _phase == 3 ? "Waiting for " + pair.WifeName
                                : _phase == 4 ? "Waiting for " + pair.HusbandName : "Watching the ceremony" };
                // Makes LiteralDialogue true while the prompt is constructed; the finally block
                // clears it even if construction throws.
                _writingDialogue = true;
                try
                {
                    _prompt = new GoodnightPrompt(message, choices, choice =>
                    {
                        _answered = true;
                        if (allowed)
                            _reply(choice == 0 ? phase : -1);
                    }, allowed ? null : new[] { false });
                }
                finally
                {
                    _writingDialogue = false;
                }
                DialogueController.Instance.SetDefaultBox(ScriptLocalization.NPCName_Bernard);
            }
            // Uses the plan's time so it can be compared with NetworkTime.time below.
            if (_phase == 6)
                _kiss = plan.At;
        }
        // A valid choice closes the panel and waits for the host snapshot.
        if (_prompt != null && !_prompt.Open && !_answered)
            throw new InvalidOperationException("Wedding dialogue was closed.");
        // Spawns the heart once, half a second after the kiss: a kiss at 100.0 fires on the first
        // tick at or after 100.5.
        if (_kiss > 0 && NetworkTime.time >= _kiss + 0.5 && !_heart)
        {
            _heart = true;
            ParticleManager.Instance.InstantiateAnimation(
                Prefabs.Instance.WeddingHeart, PlayerKissPose.HeartAt(_husbandAt, _wifeAt, 1f, false));
        }
        // Stays -1 before the kiss, which the closeup ignores.
        double elapsed = _kiss == 0 ? -1 : NetworkTime.time - _kiss;
        float amount = KissAmount();
        _wifePose.Eyes(amount);
        _husbandPose.Eyes(amount);
        if (_phase == 6)
            _closeup.Apply(elapsed);
    }

    /// <summary>
    /// Ignores layers that belong to neither partner. The mark is pulled toward the partner by the
    /// kiss amount. The whole layer transform then shifts by the gap between that point and the
    /// avatar's root, so the sprite stands on its mark while the player object stays put. The pose
    /// uses -1 for the wife and 1 for the husband.
    /// </summary>
    internal void AfterLayers(PlayerAnimationLayers layers)
    {
        if (!Available)
            return;
        bool wife = layers == _wifeLayers;
        if (!wife && layers != _husbandLayers)
            return;
        var player = wife ? _wife : _husband;
        var standing = wife ? _wifeAt : _husbandAt;
        float amount = KissAmount();
        standing = PlayerKissPose.Contact(standing, wife ? _husbandAt : _wifeAt, amount, false);
        layers.transform.position += standing - player.transform.position;
        (wife ? _wifePose : _husbandPose).Apply(amount, wife ? -1 : 1);
    }

    /// <summary>
    /// Same elapsed rule as Tick: -1 until _kiss is set.
    /// </summary>
    private float KissAmount()
    {
        double elapsed = _kiss == 0 ? -1 : NetworkTime.time - _kiss;
        return PlayerKissPose.WeddingFrame(elapsed);
    }

    public void Dispose()
    {
        // Repeat calls do nothing, since the catch in the constructor and the owner may both
        // dispose.
        if (_disposed)
            return;
        _disposed = true;
        if (_prompt != null)
            _prompt.Dispose();
        PlayerInput.EnableInput(Pause);
        if (_local != null)
            _local.RemovePauseObject(Pause);
        if (_camera != null)
            UnityEngine.Object.Destroy(_camera.gameObject);
        // Leaving the world rebuilds the player camera and its base zoom.
        var save = GameSave.Instance;
        // "Live" means the same world and character objects are still loaded; camera, facing and
        // UI are restored only then.
        bool live = save != null && ReferenceEquals(save.CurrentWorld, _world) &&
                    ReferenceEquals(GameSave.CurrentCharacter, _character);
        if (live && _playerCamera != null)
            _playerCamera.enabled = _playerEnabled;
        if (_set != null)
            _set.SetActive(_setActive);
        foreach (var guest in _guests)
            if (guest.Key != null)
                guest.Key.canInteract = guest.Value;
        foreach (var renderer in _held)
            if (renderer.Key != null)
                renderer.Key.enabled = renderer.Value;
        if (live && _local != null)
            _local.facingDirection = _localFacing;
        if (_wifePose != null)
            _wifePose.Dispose();
        if (_husbandPose != null)
            _husbandPose.Dispose();
        if (_wife != null && live)
            _wife.facingDirection = _wifeFacing;
        if (_husband != null && live)
            _husband.facingDirection = _husbandFacing;
        // Layer offsets are restored whether or not the world is live, because they sit on the
        // avatars' own objects.
        if (_wifeLayers != null)
            _wifeLayers.transform.localPosition = _wifeBefore;
        if (_husbandLayers != null)
            _husbandLayers.transform.localPosition = _husbandBefore;
        // Shown again only if this stage hid it, the same UIHandler is current and no native
        // cutscene is running.
        if (live && _hidUi && UIHandler.Instance == _ui && !Cutscene.Active)
            _ui.ShowAllUI(false);
    }
}

/// <summary>
/// Moves a camera for the kiss: it slides within its own view plane to centre a point above the
/// couple and narrows the zoom. Dispose puts position and size back.
/// </summary>
internal sealed class WeddingCloseup : IDisposable
{
    private readonly Camera _camera;
    private readonly Vector3 _focus;
    private Vector3 _before;
    private Vector3 _target;
    private float _zoom;
    private bool _started;

    internal WeddingCloseup(Camera camera, Vector3 left, Vector3 right)
    {
        _camera = camera;
        // The focus is the couple's midpoint, raised in y and pulled back in z by the same offset.
        const float quarter = 0.9791667f / 1.41421356f;
        _focus = new Vector3(
            (left.x + right.x) / 2f,
            (left.y + right.y) / 2f + quarter,
            (left.z + right.z) / 2f - quarter);
    }

    internal void Apply(double elapsed)
    {
        if (_camera == null || elapsed < 0)
            return;
        // The first call with elapsed ≥ 0 records the starting position and zoom, so each blend
        // below runs from the same start.
        if (!_started)
        {
            _started = true;
            _before = _camera.transform.position;
            _zoom = _camera.orthographicSize;
            var local = _camera.transform.InverseTransformPoint(_focus);
            // Only the focus's local x and y are used, so the camera keeps its distance along the
            // view axis.
            _target = _before + _camera.transform.TransformVector(new Vector3(local.x, local.y, 0f));
        }
        // A single blend factor drives both position and zoom.
        float amount = PlayerKissPose.Smooth(elapsed, 2.5);
        _camera.transform.position = new Vector3(
            _before.x + (_target.x - _before.x) * amount,
            _before.y + (_target.y - _before.y) * amount,
            _before.z + (_target.z - _before.z) * amount);
        // Zoom only narrows. A size of 10 moves toward 7.5, while a size of 6 has a minimum of 6
        // and stays put.
        _camera.orthographicSize = _zoom + (Math.Min(_zoom, 7.5f) - _zoom) * amount;
    }

    public void Dispose()
    {
        if (_started && _camera != null)
        {
            _camera.transform.position = _before;
            _camera.orthographicSize = _zoom;
        }
    }
}
