namespace MelveLin;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PSS;
using Wish;
using UnityEngine;

/// <summary>
/// Locates a two-spot bed and the spouse positions on it, either through BedNative or through
/// private fields of the game's marriage cutscene. The result feeds GoodnightScene and is later
/// matched against a received scene.
/// </summary>
internal sealed class GoodnightNative {
    private const BindingFlags Fields = BindingFlags.Instance |
        BindingFlags.NonPublic;
    private static readonly FieldInfo Cutscene = typeof(Bed).GetField(
        "marriageOvernightCutscene", Fields);
    private static readonly FieldInfo PlayerPath = typeof(
        MarriageOvernightCutscene).GetField("playerPath", Fields);
    private static readonly FieldInfo NpcPath = typeof(
        MarriageOvernightCutscene).GetField("npcPath", Fields);
    private static readonly FieldInfo CameraField = typeof(
        MarriageOvernightCutscene).GetField("cinCam1", Fields);

    internal Bed Bed;
    internal Vector3 Husband;
    internal Vector3 Wife;
    internal Camera Camera;

    internal static GoodnightNative Read(Bed bed) {
        if (bed == null || !bed.gameObject.activeInHierarchy) return null;
        // BedNative beds must have exactly two spaces. Spot 0 is the husband's and spot 1 the
        // wife's.
        if (BedNative.Supported(bed)) {
            var geometry = BedNative.Geometry(bed, true);
            if (geometry.Spaces != 2 || !geometry.Valid) return null;
            var read = new GoodnightNative { Bed = bed,
                Husband = geometry.Spot(0), Wife = geometry.Spot(1) };
            var scene = read.Scene(ScenePortalManager.ActiveSceneIndex);
            // The ids 1 and 2 only let Valid pass its nonzero and distinct checks. That scene is
            // discarded; only the read is returned.
            scene.Wife = 1; scene.Husband = 2;
            return scene.Valid ? read : null;
        }
        // The fallback path needs a marriage bed with an NPC and all four reflected fields
        // present; otherwise it gives up with null rather than throwing.
        if (!bed.isMarriageBed || string.IsNullOrEmpty(bed.NPC) ||
                Cutscene == null || PlayerPath == null ||
                NpcPath == null || CameraField == null) return null;
        var cutscene = Cutscene.GetValue(bed) as MarriageOvernightCutscene;
        if (cutscene == null) return null;
        var husband = PlayerPath.GetValue(cutscene) as IList;
        var wife = NpcPath.GetValue(cutscene) as IList;
        var unityCamera = CameraField.GetValue(cutscene) as Component;
        if (husband == null || husband.Count == 0 || wife == null ||
                wife.Count == 0 || unityCamera == null) return null;
        var camera = unityCamera.GetComponent<Camera>();
        // The cutscene camera counts only if it is orthographic.
        if (camera == null || !camera.orthographic) return null;
        var result = new GoodnightNative { Bed = bed,
            Husband = Location(husband[0]), Wife = Location(wife[0]),
            Camera = camera };
        var value = result.Scene(ScenePortalManager.ActiveSceneIndex);
        value.Wife = 1; value.Husband = 2;
        return value.Valid ? result : null;
    }

    /// <summary>
    /// Takes the "location" field of a path entry. A Vector2 location is widened with z = 0.
    /// </summary>
    private static Vector3 Location(object path) {
        if (path == null) throw new InvalidOperationException(
            "The native spouse path is unavailable.");
        var field = path.GetType().GetField("location");
        if (field == null) throw new MissingFieldException(
            "Native spouse path location is unavailable.");
        var value = field.GetValue(path);
        if (value is Vector2 point) return new Vector3(point.x,
            point.y, 0F);
        if (value is Vector3 location) return location;
        throw new InvalidOperationException(
            "Unsupported native spouse path.");
    }

    /// <summary>
    /// Player-placed beds are keyed by item id and marriage beds by NPC name. Valid rejects keys
    /// longer than 48 characters.
    /// </summary>
    private static string Key(Bed bed) {
        return !bed.isMarriageBed ? "item:" + bed.id :
            "npc:" + bed.NPC;
    }

    internal GoodnightScene Scene(int area) {
        return new GoodnightScene { Area = area,
            Bed = BedNative.Anchor(Bed), Geometry = BedNative.Geometry(
                Bed, true), PrePlaced = Bed.IsPrePlaced, BedKey = Key(Bed),
            BedAt = Bed.transform.position, WifeAt = Wife,
            HusbandAt = Husband };
    }

    /// <summary>
    /// The positions must agree within a squared distance of 0.001, about 0.032 units.
    /// </summary>
    internal bool Matches(GoodnightScene scene) {
        if (scene == null || scene.Area !=
                ScenePortalManager.ActiveSceneIndex ||
                !BedNative.Anchor(Bed).Equals(scene.Bed) ||
                scene.Geometry == null || !BedNative.Geometry(
                    Bed, true).Same(scene.Geometry) ||
                Key(Bed) != scene.BedKey) return false;
        Vector3 deltaBed = Bed.transform.position - scene.BedAt;
        if (deltaBed.sqrMagnitude >= 0.001F) return false;
        Vector3 deltaWife = Wife - scene.WifeAt;
        if (deltaWife.sqrMagnitude >= 0.001F) return false;
        Vector3 deltaHusband = Husband - scene.HusbandAt;
        return deltaHusband.sqrMagnitude < 0.001F;
    }

    internal static GoodnightNative Find(GoodnightScene scene) {
        if (scene == null || scene.Area !=
                ScenePortalManager.ActiveSceneIndex) return null;
        // Key and bed position are checked first so Read only runs on likely candidates.
        foreach (var bed in UnityEngine.Object.FindObjectsOfType<
                Bed>()) {
            if (Key(bed) != scene.BedKey) continue;
            if ((bed.transform.position - scene.BedAt).sqrMagnitude
                    >= 0.001F) continue;
            var read = Read(bed);
            if (read != null && read.Matches(scene)) return read;
        }
        return null;
    }

    internal static GoodnightNative Nearby(Player player) {
        GoodnightNative result = null;
        // Searches within 6 units, compared squared as 36. A bed must be strictly closer than the
        // current best to replace it. Unreadable beds never shrink the radius.
        var best = 6F * 6F;
        foreach (var bed in UnityEngine.Object.FindObjectsOfType<
                Bed>()) {
            var distance = (bed.transform.position -
                player.transform.position).sqrMagnitude;
            if (distance >= best) continue;
            var native = Read(bed);
            if (native == null) continue;
            result = native; best = distance;
        }
        return result;
    }
}

/// <summary>
/// Poses both characters for the scene and records what it changes, so Dispose can put it back.
/// Dispose is idempotent.
/// </summary>
internal sealed class GoodnightPose : IDisposable {
    private const string Pause = "MelveLin.GoodnightPreview";
    private readonly Actor _wife;
    private readonly Actor _husband;
    private readonly GoodnightScene _scene;
    private readonly WorldData _world;
    private readonly CharacterData _character;
    private bool _disposed;
    private bool _reaction;
    private readonly List<Transform> _head = new List<
        Transform>();
    private readonly Dictionary<
        Transform, Vector3> _headBefore = new Dictionary<
        Transform, Vector3>();

    internal GoodnightPose(GoodnightScene scene, Player wife,
            Player husband, Player local) {
        // The local player must be one of the pair, because only the local actor's pause object is
        // added here and later removed.
        if (scene == null || !scene.Valid || wife == null ||
                husband == null || wife == husband ||
                local == null || (local != wife && local != husband) ||
                wife.AnimationLayers == null ||
                husband.AnimationLayers == null) throw
            new InvalidOperationException(
            "Both player characters must be visible for the scene.");
        _scene = scene;
        _world = GameSave.Instance.CurrentWorld;
        _character = GameSave.CurrentCharacter;
        _wife = Capture(wife, local);
        _husband = Capture(husband, local);
        // Head layers are taken from the wife only, since only her head moves. The Contains check
        // stops a shared transform from being shifted twice.
        foreach (var name in new[] { "_head", "_eye", "_eyeGlow",
                "_mouth", "_hair", "_hairGlow", "_hat", "_hatGlow",
                "_ears", "_face" }) {
            var field = typeof(PlayerAnimationLayers).GetField(name,
                BindingFlags.Instance | BindingFlags.NonPublic);
            var layer = field == null ? null : field.GetValue(
                _wife.Layers) as Component;
            if (layer != null && !_head.Contains(layer.transform))
                _head.Add(layer.transform);
        }
        // If pausing fails, everything captured so far is restored before rethrowing.
        try { local.AddPauseObject(Pause); }
        catch { Dispose(); throw; }
    }

    private static Actor Capture(Player player, Player local) {
        var result = new Actor { Player = player,
            Layers = player.AnimationLayers,
            Local = player == local,
            Eyes = player.EyesClosed,
            Facing = player.facingDirection,
            LocalPosition = player.AnimationLayers.transform.localPosition };
        if (player.UseItemTransform != null)
            foreach (var renderer in player.UseItemTransform
                    .GetComponentsInChildren<Renderer>(true))
                if (renderer != null) result.Held[renderer] =
                    renderer.enabled;
        return result;
    }

    internal void Tick(double now) {
        if (_disposed) return;
        // The spouses face each other. The one on the left faces right.
        _wife.Player.facingDirection = _scene.WifeLeft ?
            Direction.Right : Direction.Left;
        _husband.Player.facingDirection = _scene.WifeLeft ?
            Direction.Left : Direction.Right;
        // since is -1 before the kiss, which keeps both timed windows closed.
        var since = _scene.KissStarts == 0 ? -1 :
            now - _scene.KissStarts;
        // Eyes close from 0.1 s to 1 s into the kiss. Eyes that were already closed stay closed.
        _wife.Player.EyesClosed = (since >= .1 && since < 1) ||
            _wife.Eyes;
        // Records only a closure made by this pose, so Restore never opens eyes the player had
        // shut.
        _wife.EyeChanged = !_wife.Eyes && _wife.Player.EyesClosed;
        // Emote 5 plays from 0.5 s to 2 s. It is cleared only if it is still 5, so a later emote
        // is kept.
        if (since >= .5 && since < 2) {
            _husband.Player.emote = 5;
            _reaction = true;
        } else if (_reaction && _husband.Player.emote == 5)
            _husband.Player.emote = 0;
        // Runs every tick because held-item renderers can be re-enabled between ticks.
        HideHeld(_wife); HideHeld(_husband);
    }

    private static void HideHeld(Actor actor) {
        foreach (var entry in actor.Held)
            if (entry.Key != null) entry.Key.enabled = false;
    }

    /// <summary>
    /// Runs after the animation layers update. It offsets the layer transform so the sprite is
    /// drawn at the scene spot while the player root stays where it is.
    /// </summary>
    internal void AfterLayers(PlayerAnimationLayers layers, double now) {
        if (_disposed || !_scene.Staged(now)) return;
        var actor = layers == _wife.Layers ? _wife :
            layers == _husband.Layers ? _husband : null;
        if (actor == null || actor.Player == null) return;
        var target = actor == _wife ? _scene.WifeAt : _scene.HusbandAt;
        layers.transform.position += target -
            actor.Player.transform.position;
        if (actor != _wife || _scene.KissStarts == 0) return;
        var frame = GoodnightScene.Kiss(now - _scene.KissStarts);
        var shift = PlayerKissPose.Shift(frame,
            _scene.WifeLeft ? 1 : -1);
        foreach (var head in _head)
            if (head != null) {
                // Holds the pre-shift position from the latest frame. Dispose writes it back.
                _headBefore[head] = head.localPosition;
                head.position += shift;
            }
    }

    public void Dispose() {
        if (_disposed) return;
        _disposed = true;
        var save = GameSave.Instance;
        // Facing is restored only when the same world and character are still loaded.
        var sameSave = save != null && ReferenceEquals(
            save.CurrentWorld, _world) && ReferenceEquals(
            GameSave.CurrentCharacter, _character);
        // Heads go back before Restore resets the layer transforms.
        foreach (var head in _headBefore)
            if (head.Key != null) head.Key.localPosition = head.Value;
        Restore(_wife, sameSave); Restore(_husband, sameSave);
        if (_reaction && _husband.Player != null &&
                _husband.Player.emote == 5) _husband.Player.emote = 0;
    }

    private static void Restore(Actor actor, bool sameSave) {
        if (actor == null || actor.Player == null) return;
        if (actor.Local) actor.Player.RemovePauseObject(Pause);
        if (actor.EyeChanged && actor.Player.EyesClosed)
            actor.Player.EyesClosed = false;
        if (sameSave) actor.Player.facingDirection = actor.Facing;
        foreach (var entry in actor.Held)
            if (entry.Key != null) entry.Key.enabled = entry.Value;
        if (actor.Layers != null)
            actor.Layers.transform.localPosition = actor.LocalPosition;
    }

    private sealed class Actor {
        internal Player Player;
        internal PlayerAnimationLayers Layers;
        internal bool Eyes;
        internal bool Local;
        internal bool EyeChanged;
        internal Direction Facing;
        internal Vector3 LocalPosition;
        internal readonly Dictionary<
            Renderer, bool> Held = new Dictionary<Renderer, bool>();
    }
}

internal sealed class GoodnightScene {
    internal uint Wife;
    internal uint Husband;
    internal int Area;
    internal int Mode;
    internal AutomationAnchor Bed;
    internal BedGeometry Geometry;
    internal bool PrePlaced;
    internal string BedKey;
    internal Vector3 WifeAt;
    internal Vector3 HusbandAt;
    internal Vector3 BedAt;
    internal double Starts;
    internal double KissStarts;
    /// <summary>
    /// Equal x counts as the wife being on the left.
    /// </summary>
    internal bool WifeLeft { get { return WifeAt.x <= HusbandAt.x; } }

    /// <summary>
    /// Spouses must be within 3 units of each other (9 squared) and each within 6 units of the bed
    /// (36 squared). Coordinates must stay below 100000. A KissStarts of 0 means no kiss yet.
    /// Otherwise the kiss must begin at least 0.5 s after a positive Starts, after the opening
    /// fade.
    /// </summary>
    internal bool Valid {
        get { return Mode >= 0 && Mode <= 2 && Geometry != null &&
            Geometry.Valid && Geometry.Spaces == 2 &&
            Bed.Scene == Area && Wife != 0 && Husband != 0 &&
            Wife != Husband && Area >= 0 && Area <= 32767 &&
            !string.IsNullOrEmpty(BedKey) &&
            BedKey.Length <= 48 && Finite(BedAt) &&
            Finite(WifeAt) && Finite(HusbandAt) &&
            (WifeAt - HusbandAt).sqrMagnitude <= 9F &&
            ((WifeAt - BedAt).sqrMagnitude <= 36F &&
            (HusbandAt - BedAt).sqrMagnitude <= 36F &&
            Clock(Starts) && Clock(KissStarts)) &&
            (KissStarts == 0 || Starts > 0 &&
                KissStarts >= Starts + .5); }
    }

    private static bool Clock(double n) { return
        !double.IsNaN(n) && !double.IsInfinity(n) && n >= 0; }
    private static bool Finite(Vector3 v) { return Number(v.x) &&
        Number(v.y) && Number(v.z); }
    private static bool Number(float n) { return !float.IsNaN(n) &&
        !float.IsInfinity(n) && Math.Abs(n) < 100000F; }

    internal static float Kiss(double elapsed) { return
        PlayerKissPose.Frame(elapsed); }

    /// <summary>
    /// Two fades, each rising to 1 over 0.25 s and falling back by 0.5 s. One runs at Starts and
    /// one at KissStarts + 2. At t = 0.1 the fade is 0.4, and at t = 0.375 it is 0.5.
    /// </summary>
    internal float Fade(double now) {
        var t = now - Starts;
        if (t < 0) return 0F; if (t < .25) return (float)(t * 4);
        if (t < .5) return (float)(2 - t * 4);
        if (KissStarts == 0) return 0F; t = now - KissStarts - 2;
        if (t < 0 || t >= .5) return 0F;
        return (float)(t < .25 ? t * 4 : 2 - t * 4);
    }

    /// <summary>
    /// The pose applies from the peak of the first fade to the peak of the second. The swaps
    /// therefore happen while the screen is fully covered.
    /// </summary>
    internal bool Staged(double now) { return now >= Starts + .25 &&
        (KissStarts == 0 || now < KissStarts + 2.25); }
    internal bool Finished(double now) { return KissStarts > 0 &&
        now >= KissStarts + 2.5; }

    internal bool SameLayout(GoodnightScene s) {
        if (s == null || Mode != s.Mode || !Bed.Equals(s.Bed) ||
                PrePlaced != s.PrePlaced ||
                Geometry == null || !Geometry.Same(s.Geometry) ||
                Wife != s.Wife || Husband != s.Husband ||
                Area != s.Area || BedKey != s.BedKey)
            return false;
        var deltaBed = BedAt - s.BedAt;
        var deltaWife = WifeAt - s.WifeAt;
        var deltaHusband = HusbandAt - s.HusbandAt;
        return deltaBed.sqrMagnitude < .001F &&
            deltaWife.sqrMagnitude < .001F &&
            deltaHusband.sqrMagnitude < .001F;
    }

    /// <summary>
    /// Format version 3. The field order must match Decode exactly.
    /// </summary>
    internal byte[] Encode() {
        if (!Valid) throw
            new InvalidDataException("Invalid goodnight scene.");
        using (var memory = new MemoryStream())
        using (var writer = new BinaryWriter(memory)) {
            writer.Write((byte)3);
            writer.Write((byte)Mode); Bed.Write(writer);
            // Decode reads exactly 24 bytes here, so Geometry.Encode must produce that many.
            writer.Write(Geometry.Encode());
            writer.Write(PrePlaced); writer.Write(Wife);
            writer.Write(Husband); writer.Write(Area);
            // BinaryWriter writes a length-prefixed string.
            writer.Write(BedKey);
            Write(writer, BedAt); Write(writer, WifeAt);
            Write(writer, HusbandAt); writer.Write(Starts);
            writer.Write(KissStarts);
            return memory.ToArray();
        }
    }
    private static void Write(BinaryWriter w, Vector3 p) {
        w.Write(p.x); w.Write(p.y); w.Write(p.z);
    }
    private static Vector3 Read(BinaryReader r) { return new Vector3(
        r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }

    internal static GoodnightScene Decode(byte[] bytes) {
        // Anything outside 100 to 512 bytes is rejected before parsing.
        if (bytes == null || bytes.Length < 100 ||
                bytes.Length > 512) throw new
            InvalidDataException("Invalid goodnight scene data.");
        try { using (var memory = new MemoryStream(bytes))
              using (var reader = new BinaryReader(memory)) {
            if (reader.ReadByte() != 3) throw new InvalidDataException(
                "Unsupported goodnight scene.");
            var result = new GoodnightScene {
                Mode = reader.ReadByte(),
                Bed = AutomationAnchor.Read(reader),
                Geometry = BedGeometry.Decode(reader.ReadBytes(24)),
                PrePlaced = reader.ReadBoolean(),
                Wife = reader.ReadUInt32(),
                Husband = reader.ReadUInt32(),
                Area = reader.ReadInt32(),
                BedKey = reader.ReadString(), BedAt = Read(reader),
                WifeAt = Read(reader), HusbandAt = Read(reader),
                Starts = reader.ReadDouble(),
                KissStarts = reader.ReadDouble() };
            // Trailing bytes are rejected as well as invalid values.
            if (memory.Position != memory.Length || !result.Valid)
                throw new InvalidDataException(
                "Invalid goodnight scene layout.");
            return result;
        } } catch (EndOfStreamException) { throw
            new InvalidDataException(
            "Incomplete goodnight scene."); }
    }
}

/// <summary>
/// Shows a one-shot choice dialogue and reports the chosen index once through completed.
/// </summary>
internal sealed class GoodnightPrompt : IDisposable {
    private static readonly FieldInfo Routine = typeof(
        DialogueController).GetField("_dialogueRoutine",
        BindingFlags.Instance | BindingFlags.NonPublic);
    private readonly DialogueController _controller;
    private readonly UIHandler _ui;
    private readonly WorldData _world;
    private readonly CharacterData _character;
    private readonly Player _player;
    private readonly bool _restoreActionBar;
    private object _routine;
    private bool _closed;
    private int _answer;

    /// <summary>
    /// Compares the dialogue routine so that a later, unrelated dialogue is not taken for this
    /// prompt.
    /// </summary>
    internal bool Open { get { return !_closed && _controller != null &&
        _controller.DialogueOnGoing && Routine != null &&
        ReferenceEquals(Routine.GetValue(_controller), _routine); } }

    /// <summary>
    /// enabled, when given, must be at least as long as choices. defaultAnswer is reported when no
    /// choice is picked.
    /// </summary>
    internal GoodnightPrompt(string text, string[] choices,
            Action<int> completed, bool[] enabled = null,
            int defaultAnswer = 0, Action visuals = null) {
        _answer = defaultAnswer;
        _controller = DialogueController.Instance;
        if (_controller == null || _controller.DialogueOnGoing ||
                Routine == null) throw new InvalidOperationException(
            "Close the current dialogue first.");
        _ui = UIHandler.Instance;
        _player = Player.Instance;
        _character = GameSave.CurrentCharacter;
        var save = GameSave.Instance;
        _world = save == null ? null : save.CurrentWorld;
        // The action bar is restored later only if it was visible and no cutscene was running when
        // the prompt opened.
        _restoreActionBar = _ui != null && !_ui.IsUIHidden &&
            !Cutscene.Active;
        var responses = new Dictionary<int, Response>();
        // index is copied per iteration so each response captures its own value.
        for (var c = 0; c < choices.Length; c++) { int index = c;
            var label = choices[c];
            responses.Add(c, new Response { enabled = enabled == null ||
                enabled[index], responseText = delegate { return label; },
                action = delegate { _answer = index; } }); }
        _controller.SetDefaultBox("");
        if (visuals != null) visuals.Invoke();
        _controller.PushDialogue(new DialogueNode {
            dialogueText = new List<string> { text },
            responses = responses }, delegate {
            // _closed guards the callback, so completed runs at most once and never after Dispose.
            if (_closed) return; _closed = true;
            RestoreActionBar(); completed(_answer);
        }, false, false);
        _routine = Routine.GetValue(_controller);
    }

    /// <summary>
    /// A Yes/No prompt. With noByDefault, closing it without a pick answers No.
    /// </summary>
    internal GoodnightPrompt(string text, bool noByDefault, Action<bool> answer)
        : this(text, new[] { "Yes", "No" }, choice => answer(choice == 0),
            null, noByDefault ? 1 : 0) { }

    private void RestoreActionBar() {
        // Never restore this Player or UI after the prompt has changed.
        var save = GameSave.Instance;
        if (_restoreActionBar && _ui != null && UIHandler.Instance ==
                _ui && _controller != null && DialogueController.Instance
                == _controller && !_controller.DialogueOnGoing &&
                Player.Instance == _player && save != null &&
                ReferenceEquals(save.CurrentWorld, _world) &&
                ReferenceEquals(GameSave.CurrentCharacter, _character) &&
                !GameManager.SceneTransitioning &&
                !Cutscene.Active && !_ui.IsUIHidden &&
                !UIHandler.InventoryOpen && !_ui.AnotherUIOpen &&
                !_ui.IsEndofDayScreenOpen) _ui.ShowActionBar(true);
    }

    public void Dispose() {
        if (_closed) return;
        // Both checks read state before _closed is set, because Open depends on it.
        var open = Open;
        var sameRoutine = _controller != null && Routine != null &&
            ReferenceEquals(Routine.GetValue(_controller), _routine);
        _closed = true;
        // Only this prompt's own dialogue is cancelled. Because _closed is already set, completed
        // does not run.
        if (open) _controller.CancelDialogue(false, null, false);
        if (sameRoutine) RestoreActionBar();
    }
}
