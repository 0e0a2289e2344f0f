/*
 * Captures a birthday or wedding cutscene and its dialogue from the game's own objects into a
 * BirthdayCinema frame. It also replays such frames on another client using a read-only copy of
 * the dialogue panel, a separate camera and spawned NPC copies. Install patches Cutscene.Begin as
 * a postfix to record the running birthday cutscene, and ScenePortalManager.ChangeScene as a
 * prefix to wrap the tavern arrival callback. Capture reads private fields through a per-type
 * FieldInfo cache. Apply passes frames to one lazily created BirthdayViewer, whose Tick must run
 * every frame to ease the camera, and Release disposes it and clears every static cache. Portrait
 * sprites are matched by name to addressable runtime keys so the viewer can load the same asset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Wish;
using HarmonyLib;
using I2.Loc;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using System.Reflection.Emit;
using QFSW.QC;
using Mirror;
using TMPro;
using UnityEngine.SceneManagement;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using BepInEx;
using Object = UnityEngine.Object;

namespace MelveLin
{
    internal static class BirthdayCinemaNative
    {
        /// <summary>
        /// Instance fields, public or non-public; every reflective lookup in this class uses these
        /// flags.
        /// </summary>
        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic |
            BindingFlags.Public;
        /// <summary>
        /// Per runtime type, a map from field name to FieldInfo. A field that does not exist is
        /// stored as null, so a failed lookup is not repeated.
        /// </summary>
        private static readonly Dictionary<Type, Dictionary<String, FieldInfo>> Bindings =
            new Dictionary<Type, Dictionary<String, FieldInfo>>();
        /// <summary>
        /// Maps a sprite name to its addressable runtime key (cut to 256 characters). The map is
        /// only valid for the controller held in _portraitsFor.
        /// </summary>
        private static readonly Dictionary<String, String> PortraitKeys =
            new Dictionary<String, String>();
        /// <summary>
        /// Maps a runtime key to its sprite reference. It is filled together with PortraitKeys, and
        /// ShowSprite uses it to start loads by key.
        /// </summary>
        private static readonly Dictionary<String, AssetReferenceSprite> PortraitReferences =
            new Dictionary<String, AssetReferenceSprite>();
        /// <summary>
        /// Computed once: every DialogueController field whose name starts with "_npc". Portraits
        /// walks these as dictionaries of sprite reference collections.
        /// </summary>
        private static readonly FieldInfo[] PortraitFields = Array.FindAll(
            typeof(DialogueController).GetFields(Fields),
            delegate(FieldInfo field) { return field.Name.StartsWith("_npc",
                StringComparison.Ordinal); });
        /// <summary>
        /// Caches, per animator, whether its controller declares a "GlowSpell" parameter, so the
        /// bool is only read or written on animators that have it.
        /// </summary>
        private static readonly Dictionary<Animator, Boolean> GlowParameters =
            new Dictionary<Animator, Boolean>();
        /// <summary>
        /// This and the two colour fields below may be null. Capture and the viewer check them
        /// before use.
        /// </summary>
        private static readonly FieldInfo SelectedOption = typeof(DialogueController).GetField(
            "_optionIndex", Fields);
        private static readonly FieldInfo OptionNormal = typeof(DialogueController).GetField(
            "_optionNormalColor", Fields);
        private static readonly FieldInfo OptionHighlight = typeof(DialogueController)
            .GetField("_optionHighlightColor", Fields);
        /// <summary>
        /// Scans the animator's parameters once and caches the answer. When no parameter matches,
        /// result keeps the false value that TryGetValue wrote into it.
        /// </summary>
        private static Boolean HasGlow(Animator animator)
        {
            Boolean result;
            if(GlowParameters.TryGetValue(animator, out result)) return result;
            foreach(AnimatorControllerParameter parameter in animator.parameters)
                if(parameter.name == "GlowSpell")
                {
                    result = true;
                    break;
                }
            GlowParameters[animator] = result;
            return result;
        }
        /// <summary>
        /// The surprise cutscene instance. Travel only wraps the arrival while this is set.
        /// </summary>
        private static Cutscene _intro;
        /// <summary>
        /// The most recent cutscene whose type name starts with "PlayerBirthday". Camera and NPC
        /// fields are read from it.
        /// </summary>
        private static Cutscene _active;
        /// <summary>
        /// Set only when Begin sees the surprise cutscene, and cleared by any other Begin or when
        /// Travel uses it. So the arrival is wrapped at most once per surprise start.
        /// </summary>
        private static Boolean _awaitingArrival;
        private static BirthdayViewer _viewer;
        /// <summary>
        /// The controller that PortraitKeys and PortraitReferences were built from. The index is
        /// rebuilt at most once per second of unscaled time.
        /// </summary>
        private static DialogueController _portraitsFor;
        private static Single _nextPortraitRefresh;
        internal static Boolean Watching
        { get { return _viewer != null && _viewer.Watching; } }
        /// <summary>
        /// Returns null for a null source, a field that does not exist, or a value that is not a T.
        /// Example: the first Field&lt;GameObject&gt;(controller, "_dialoguePanel") creates the
        /// entry for the controller's type and caches the FieldInfo, and later calls skip the
        /// GetField.
        /// </summary>
        private static T Field<T>(object source, String name) where T : class
        {
            if(source == null) return null;
            Type type = source.GetType();
            Dictionary<String, FieldInfo> fields;
            if(!Bindings.TryGetValue(type, out fields)) Bindings[type] = fields =
                new Dictionary<String, FieldInfo>();
            FieldInfo field;
            if(!fields.TryGetValue(name, out field)) fields[name] = field = type.GetField(
                name, Fields);
            return field == null ? null : field.GetValue(source) as T;
        }
        /// <summary>
        /// The required dialogue fields are checked before any patch is applied. Fields missing
        /// from this list, such as _namePlate and _bustEmoteImage, are treated as optional by the
        /// readers. Note that the ChangeScene lookup runs after the Begin patch is already in
        /// place.
        /// </summary>
        internal static void Install(Harmony hooks)
        {
            String[] fields = {
                "_dialoguePanel", "_bustTMP", "_nameTMP", "_bust", "_dialogueBox",
                "_optionPrefab", "_options" };
            foreach(String name in fields)
                if(typeof(DialogueController).GetField(name, Fields) == null)
                    throw new MissingMemberException("Native birthday dialogue field: " + name);
            // No prefix and a postfix, so Begin only records instances after the original method
            // has run.
            hooks.Patch(typeof(Cutscene).GetMethod("Begin"), null,
                new HarmonyMethod(typeof(BirthdayCinemaNative), "Begin"));
            // Picks the exact overload by its parameter types. If it is absent, an exception is
            // thrown.
            MethodInfo change = typeof(ScenePortalManager).GetMethod("ChangeScene", new Type[] {
                typeof(Vector2), typeof(String), typeof(UnityAction), typeof(UnityAction),
                typeof(UnityAction), typeof(SceneFadeType), typeof(Single) });
            if(change == null) throw new MissingMethodException(
                "Native birthday arrival callback is unavailable.");
            // Applied as a prefix so that onLoad can be replaced through its ref parameter before
            // the original uses it.
            hooks.Patch(change, new HarmonyMethod(typeof(BirthdayCinemaNative), "Travel"),
                null);
        }
        /// <summary>
        /// __runOriginal is false when another prefix skipped the original; in that case nothing is
        /// recorded. Example: PlayerBirthdaySurpriseCutscene sets _active, _intro and
        /// _awaitingArrival. Any other type starting with PlayerBirthday sets only _active and
        /// clears _awaitingArrival.
        /// </summary>
        private static void Begin(Cutscene __instance, Boolean __runOriginal)
        {
            if(!__runOriginal) return;
            String name = __instance.GetType().Name;
            _awaitingArrival = name == "PlayerBirthdaySurpriseCutscene";
            if(name.StartsWith("PlayerBirthday", StringComparison.Ordinal))
            {
                _active = __instance;
                // Forces BirthdayCameras to re-read the camera fields, even when the same instance
                // begins again.
                _birthdayCameras = null;
            }
            if(name == "PlayerBirthdaySurpriseCutscene") _intro = __instance;
        }
        /// <summary>
        /// Only acts when a non-guest host is loading BirthdayTavern during an active cutscene
        /// right after the surprise started. The callback is copied into a local because a ref
        /// parameter cannot be captured by an anonymous method. BirthdayHoldIntro may defer the
        /// continuation; if it returns false, the continuation runs at once.
        /// </summary>
        private static void Travel(String sceneToLoad, ref UnityAction onLoad)
        {
            BedRuntime runtime = BedRuntime.Instance;
            UnityAction continuation = onLoad;
            if(sceneToLoad == "BirthdayTavern" && continuation != null &&
                _intro != null && _awaitingArrival && Cutscene.Active &&
                runtime != null && !runtime.IsBirthdayGuest)
            {
                _awaitingArrival = false;
                onLoad = delegate
                {
                    if(!runtime.BirthdayHoldIntro(delegate { continuation(); })) continuation();
                };
            }
        }
        /// <summary>
        /// Gives an empty string when the image is missing, disabled, inactive in the hierarchy or
        /// has no sprite. Otherwise it gives the sprite name cut to 160 characters.
        /// </summary>
        private static String SpriteName(Image image)
        {
            return image == null || !image.enabled ||
                !image.gameObject.activeInHierarchy || image.sprite == null ? "" :
                BirthdayCinema.Limit(image.sprite.name, 160);
        }
        /// <summary>
        /// A cached key is only trusted for the same controller. On a miss, the index is rebuilt
        /// (subject to its one-second throttle) and the lookup is tried again. An unknown name
        /// yields "".
        /// </summary>
        private static String PortraitKey(DialogueController controller, String name)
        {
            if(name.Length == 0) return "";
            String key;
            if(_portraitsFor == controller && PortraitKeys.TryGetValue(name, out key))
                return key;
            UpdatePortraitIndex(controller);
            return PortraitKeys.TryGetValue(name, out key) ? key : "";
        }
        /// <summary>
        /// Switching to a new controller clears both maps and resets the timer, so the scan runs at
        /// once. Example: a scan at time 12.3 sets the next allowed scan to 13.3, so a call at 12.9
        /// returns early.
        /// </summary>
        private static void UpdatePortraitIndex(DialogueController controller)
        {
            if(_portraitsFor != controller)
            {
                _portraitsFor = controller;
                PortraitKeys.Clear();
                PortraitReferences.Clear();
                _nextPortraitRefresh = 0;
            }
            if(Time.unscaledTime < _nextPortraitRefresh) return;
            _nextPortraitRefresh = Time.unscaledTime + 1;
            foreach(AssetReferenceSprite reference in Portraits(controller))
            {
                // Every reference is indexed by key. Only references whose load handle is valid
                // and finished also get a sprite-name entry, because the name comes from the
                // loaded result.
                String key = BirthdayCinema.Limit(reference.RuntimeKey.ToString(), 256);
                PortraitReferences[key] = reference;
                AsyncOperationHandle handle = reference.OperationHandle;
                if(!handle.IsValid() || !handle.IsDone) continue;
                Sprite sprite = reference.OperationHandle.Result as Sprite;
                if(sprite != null) PortraitKeys[sprite.name] = key;
            }
        }
        private static Cutscene _camerasFor;
        private static Camera[] _birthdayCameras;
        /// <summary>
        /// Cached per _active instance. It reads the cinCam1 and cinCam2 fields, and either entry
        /// may be null, including both when _active is null.
        /// </summary>
        private static Camera[] BirthdayCameras()
        {
            if(_camerasFor == _active && _birthdayCameras != null) return _birthdayCameras;
            _camerasFor = _active;
            CinematicCamera first = Field<CinematicCamera>(_active, "cinCam1");
            CinematicCamera second = Field<CinematicCamera>(_active, "cinCam2");
            _birthdayCameras = new[] { first == null ? null : first.GetComponent<Camera>(),
                second == null ? null : second.GetComponent<Camera>() };
            return _birthdayCameras;
        }
        internal static BirthdayCinema Capture() { return Capture(false); }
        internal static BirthdayCinema CaptureWedding(Camera[] cameras = null)
        { return Capture(true, cameras); }
        /// <summary>
        /// Returns null when the matching native side is not Ready or there is no player camera.
        /// Dialogue only counts while the native panel is active in the hierarchy.
        /// </summary>
        private static BirthdayCinema Capture(Boolean wedding, Camera[] cameras = null)
        {
            if(!(wedding ? WeddingNative.Ready : BirthdayNative.Ready) ||
                Player.Instance == null || Player.Instance.Camera == null) return null;
            BirthdayCinema frame = new BirthdayCinema();
            DialogueController controller = DialogueController.Instance;
            GameObject panel = Field<GameObject>(controller, "_dialoguePanel");
            frame.Dialogue = controller != null && controller.DialogueOnGoing &&
                panel != null && panel.activeInHierarchy;
            frame.Watching = Cutscene.Active || frame.Dialogue;
            Camera camera = Player.Instance.Camera;
            // Each enabled, active candidate replaces the current pick if its depth is at least
            // the pick's, or if the pick is disabled. Example: player camera at depth 0, cinCam1
            // at depth 1, cinCam2 at depth 0 gives cinCam1, because cinCam2 is then compared with
            // depth 1.
            if(Cutscene.Active)
            {
                // Wedding callers pass their own cameras. With none, a wedding capture uses only
                // the player camera.
                Camera[] cameraOptions = cameras ??
                    (wedding ? null : BirthdayCameras());
                if(cameraOptions != null) foreach(Camera option in cameraOptions)
                    if(option != null && option.enabled && option.gameObject.activeInHierarchy &&
                        (!camera.enabled || option.depth >= camera.depth)) camera = option;
            }
            frame.CameraAt = camera.transform.position;
            frame.CameraEuler = camera.transform.eulerAngles;
            // Clamped to 0.1–100, so an orthographicSize of 0 becomes 0.1.
            frame.Zoom = Math.Max(.1f, Math.Min(100f, camera.orthographicSize));
            ScenePortalManager portal = ScenePortalManager.Instance;
            // The alpha of the portal's screen fade, clamped to 0–1, or 0 when there is no portal
            // or fade image.
            frame.Fade = portal == null || portal.screenFade == null ? 0 :
                Math.Max(0, Math.Min(1, portal.screenFade.color.a));
            if(frame.Dialogue)
            {
                TextMeshProUGUI body = Field<TextMeshProUGUI>(controller, "_bustTMP");
                TextMeshProUGUI name = Field<TextMeshProUGUI>(controller, "_nameTMP");
                GameObject nameplate = Field<GameObject>(controller, "_namePlate");
                frame.Text = BirthdayCinema.Limit(body == null ? "" : body.text, 2560);
                frame.Speaker = BirthdayCinema.Limit(name == null ? "" : name.text, 160);
                frame.Nameplate = nameplate != null && nameplate.activeSelf;
                frame.Bust = SpriteName(Field<Image>(controller, "_bust"));
                frame.Box = SpriteName(Field<Image>(controller, "_dialogueBox"));
                frame.Emote = SpriteName(Field<Image>(controller, "_bustEmoteImage"));
                // panel is non-null here, because frame.Dialogue requires it.
                RectTransform rect = panel.transform as RectTransform;
                if(rect != null)
                {
                    frame.PanelHeight = rect.sizeDelta.y;
                    frame.PanelScale = rect.localScale;
                }
                Image bustImage = Field<Image>(controller, "_bust");
                if(bustImage != null)
                {
                    frame.BustAt = bustImage.rectTransform.anchoredPosition;
                    frame.BustSize = bustImage.rectTransform.sizeDelta;
                }
                frame.BustKey = PortraitKey(controller, frame.Bust);
                frame.EmoteKey = PortraitKey(controller, frame.Emote);
                // Each entry is read as a tuple-like object whose Item1 holds the label text. At
                // most 8 are taken, and a missing label becomes "".
                System.Collections.IList options = Field<System.Collections.IList>(
                    controller, "_options");
                if(options != null) foreach(object current in options)
                {
                    if(frame.Options.Count >= 8) break;
                    TextMeshProUGUI label = Field<TextMeshProUGUI>(current, "Item1");
                    frame.Options.Add(BirthdayCinema.Limit(
                        label == null ? "" : label.text, 256));
                }
                // Selected is only set when it indexes a captured option. Example: index 9 with 8
                // captured options is left unset.
                if(SelectedOption != null)
                {
                    Int32 selected = (Int32)SelectedOption.GetValue(controller);
                    if(selected >= 0 && selected < frame.Options.Count)
                        frame.Selected = selected;
                }
            }
            // The cutscene fields are the lower-cased names ("ronald" and so on). Only actors that
            // are active and placed in BirthdayTavern are sent.
            if(!wedding && _active != null) foreach(String name in new[] { "Ronald",
                "Lucia", "Nathaniel" })
            {
                NPCAI actor = Field<NPCAI>(_active, name.ToLowerInvariant());
                if(actor == null || !actor.gameObject.activeInHierarchy ||
                    actor.Scene != "BirthdayTavern") continue;
                // With no animator, the default state gives hash 0, which the viewer treats as "do
                // not play".
                AnimatorStateInfo state = actor.animator == null ? default(AnimatorStateInfo) :
                    actor.animator.GetCurrentAnimatorStateInfo(0);
                Boolean glow = actor.animator != null && HasGlow(actor.animator) &&
                    actor.animator.GetBool("GlowSpell");
                frame.Extras.Add(new BirthdayExtra { Name = name,
                    At = actor.transform.position, Facing = (Byte)actor.FacingDirection,
                    Animation = state.fullPathHash, Time = state.normalizedTime,
                    Glow = glow });
            }
            return frame;
        }
        /// <summary>
        /// The birthday and wedding paths differ only in the readiness check; both feed the same
        /// viewer.
        /// </summary>
        internal static void Apply(BirthdayCinema frame)
        {
            if(!BirthdayNative.Ready) return;
            if(_viewer == null) _viewer = new BirthdayViewer();
            _viewer.Apply(frame);
        }
        internal static void ApplyWedding(BirthdayCinema frame)
        {
            if(!WeddingNative.Ready) return;
            if(_viewer == null) _viewer = new BirthdayViewer();
            _viewer.Apply(frame);
        }
        /// <summary>
        /// Must be called every frame while watching to move the camera toward the latest frame.
        /// </summary>
        internal static void Tick() { if(_viewer != null) _viewer.Tick(); }
        /// <summary>
        /// Dispose runs Exit first, which gives back input, camera and UI. Then every static cache
        /// is cleared so the next session starts fresh.
        /// </summary>
        internal static void Release()
        {
            if(_viewer != null)
            {
                _viewer.Dispose();
                _viewer = null;
            }
            _camerasFor = null;
            _active = null;
            _intro = null;
            _birthdayCameras = null;
            _awaitingArrival = false;
            _portraitsFor = null;
            PortraitKeys.Clear();
            PortraitReferences.Clear();
            GlowParameters.Clear();
            _nextPortraitRefresh = 0;
        }
        /// <summary>
        /// Owns the copied panel, the fade overlay, its own camera, the spawned NPC copies and the
        /// sprite caches. Enter and Exit bracket the time when player input and UI are taken over.
        /// </summary>
        private sealed class BirthdayViewer : IDisposable
        {
            /// <summary>
            /// Used as the key for both DisableInput and the pause object, so Exit releases exactly
            /// what Enter took.
            /// </summary>
            private const String InputOwner = "MelveLin.OnlineEventView";
            private GameObject _panel, _fadeRoot;
            private TextMeshProUGUI _body, _name;
            private GameObject _nameplate;
            private Image _bust, _box, _emote, _fade;
            private Camera _camera, _playerCamera;
            private Boolean _playerCameraEnabled, _hidUi, _watching;
            private Player _player;
            private UIHandler _ui;
            private WorldData _world;
            private CharacterData _character;
            /// <summary>
            /// The joined option labels currently built as rows. The rows are only rebuilt when
            /// this changes.
            /// </summary>
            private String _optionKey;
            /// <summary>
            /// The "from" values are the pose when the last frame arrived. The "target" values are
            /// that frame's pose; Tick blends between them.
            /// </summary>
            private Vector3 _cameraFrom, _cameraTarget, _rotationFrom, _rotationTarget;
            private Single _zoomFrom, _zoomTarget, _viewAt, _nextSpriteScan;
            private Boolean _spritesScanned;
            internal Boolean Watching { get { return _watching; } }
            /// <summary>
            /// Maps a transform in the source hierarchy to its counterpart in the clone by walking
            /// up to source, then back down by sibling index. This relies on the clone keeping the
            /// same child order. Example: source/child 1/child 0 maps to
            /// clone.GetChild(1).GetChild(0). A transform outside source gives null.
            /// </summary>
            private static Transform Match(Transform source, Transform child,
                Transform clone)
            {
                if(child == source) return clone;
                if(child == null || child.parent == null) return null;
                Transform parent = Match(source, child.parent, clone);
                return parent != null && child.GetSiblingIndex() < parent.childCount ?
                    parent.GetChild(child.GetSiblingIndex()) : null;
            }
            private static T Match<T>(GameObject source, T child, GameObject clone)
                where T : Component
            {
                if(child == null) return null;
                Transform match = Match(source.transform, child.transform, clone.transform);
                return match == null ? null : match.GetComponent<T>();
            }
            /// <summary>
            /// Removes every MonoBehaviour except graphics, layout and mask types, so the clone
            /// only draws. Each is disabled first because Destroy only takes effect at the end of
            /// the frame. Raycasts are switched off so the copy cannot take clicks.
            /// </summary>
            private static void Passive(GameObject root)
            {
                foreach(MonoBehaviour behavior in root.GetComponentsInChildren<MonoBehaviour>(true))
                    if(!(behavior is Graphic || behavior is LayoutGroup || behavior is LayoutElement ||
                        behavior is ContentSizeFitter || behavior is Mask ||
                        behavior is RectMask2D))
                    {
                        behavior.enabled = false;
                        Object.Destroy(behavior);
                    }
                foreach(Graphic graphic in root.GetComponentsInChildren<Graphic>(true))
                    graphic.raycastTarget = false;
            }
            /// <summary>
            /// The clone is made under an inactive staging object, so its components do not wake up
            /// before Passive strips them. Staging is destroyed in finally, after the panel and
            /// fade have been moved to the native panel's parent.
            /// </summary>
            private void CreatePanel()
            {
                DialogueController controller = DialogueController.Instance;
                GameObject source = BirthdayCinemaNative.Field<GameObject>(controller,
                    "_dialoguePanel");
                if(source == null) throw new InvalidOperationException(
                    "Native event dialogue is unavailable.");
                GameObject staging = new GameObject("MelveLin Event UI staging");
                staging.SetActive(false);
                staging.transform.SetParent(source.transform.parent, false);
                try
                {
                    _panel = Object.Instantiate(source, staging.transform, false);
                    _panel.name = "MelveLin Birthday Dialogue (read only)";
                    _panel.SetActive(false);
                    _body = Match(source, BirthdayCinemaNative.Field<TextMeshProUGUI>(controller,
                        "_bustTMP"), _panel);
                    _name = Match(source, BirthdayCinemaNative.Field<TextMeshProUGUI>(controller,
                        "_nameTMP"), _panel);
                    _bust = Match(source, BirthdayCinemaNative.Field<Image>(controller, "_bust"),
                        _panel);
                    _box = Match(source, BirthdayCinemaNative.Field<Image>(controller,
                        "_dialogueBox"), _panel);
                    _emote = Match(source, BirthdayCinemaNative.Field<Image>(controller,
                        "_bustEmoteImage"), _panel);
                    GameObject plate = BirthdayCinemaNative.Field<GameObject>(controller,
                        "_namePlate");
                    Transform plateClone = plate == null ? null : Match(source.transform,
                        plate.transform, _panel.transform);
                    _nameplate = plateClone == null ? null : plateClone.gameObject;
                    if(_body == null || _name == null) throw new InvalidOperationException(
                        "Native event text is unavailable.");
                    // Clears any children copied from the native text object. Option rows built by
                    // Apply are later placed under this same transform.
                    for(Int32 i = _body.transform.childCount - 1; i >= 0; i--)
                    {
                        GameObject child = _body.transform.GetChild(i).gameObject;
                        child.SetActive(false);
                        Object.Destroy(child);
                    }
                    Passive(_panel);
                    _panel.transform.SetParent(source.transform.parent, false);
                    // The fade overlay is only made when a dialogue box was found. It stretches
                    // over the whole parent, starts clear and hidden, and ignores raycasts.
                    if(_box != null)
                    {
                        _fadeRoot = new GameObject("MelveLin Event Fade",
                            typeof(RectTransform));
                        _fadeRoot.transform.SetParent(source.transform.parent, false);
                        RectTransform fadeTransform = (RectTransform)_fadeRoot.transform;
                        fadeTransform.anchorMin = Vector2.zero;
                        fadeTransform.anchorMax = Vector2.one;
                        fadeTransform.offsetMin = fadeTransform.offsetMax = Vector2.zero;
                        _fade = _fadeRoot.AddComponent<Image>();
                        _fade.raycastTarget = false;
                        _fade.color = Color.clear;
                        _fadeRoot.SetActive(false);
                    }
                }
                finally { Object.Destroy(staging); }
            }
            /// <summary>
            /// An empty name disables the image. A matching sprite already shown is kept. Otherwise
            /// the addressable load for the key is tried; at most 64 distinct loads are started,
            /// and each is cached. After that, a name lookup is used, refreshed at most once a
            /// second by scanning all loaded sprites whose names were requested. A default handle,
            /// left when no reference matched, is not valid and gives nothing. With no sprite
            /// found, the object is deactivated.
            /// </summary>
            private void ShowSprite(Image image, String name, String key = "")
            {
                if(image == null) return;
                if(name.Length == 0)
                {
                    image.enabled = false;
                    return;
                }
                if(image.sprite != null && image.sprite.name == name)
                {
                    image.gameObject.SetActive(true);
                    image.enabled = true;
                    return;
                }
                Sprite sprite = null;
                if(key.Length > 0)
                {
                    AsyncOperationHandle<Sprite> load;
                    if(!_portraitLoads.TryGetValue(key, out load) && _portraitLoads.Count < 64)
                    {
                        UpdatePortraitIndex(DialogueController.Instance);
                        AssetReferenceSprite reference;
                        if(PortraitReferences.TryGetValue(key, out reference))
                            _portraitLoads[key] = load = Addressables.LoadAssetAsync<Sprite>(
                                reference.RuntimeKey);
                    }
                    if(load.IsValid() && load.IsDone &&
                        load.Status == AsyncOperationStatus.Succeeded) sprite = load.Result;
                }
                if(sprite == null && (!_sprites.TryGetValue(name, out sprite) || sprite == null))
                {
                    if(!_spritesScanned || Time.unscaledTime >= _nextSpriteScan)
                    {
                        _spritesScanned = true;
                        _nextSpriteScan = Time.unscaledTime + 1;
                        foreach(Sprite loaded in Resources.FindObjectsOfTypeAll<Sprite>())
                            if(loaded != null && _spriteRequests.Contains(loaded.name))
                                _sprites[loaded.name] = loaded;
                    }
                    _sprites.TryGetValue(name, out sprite);
                }
                image.gameObject.SetActive(sprite != null);
                image.sprite = sprite;
                image.enabled = sprite != null;
            }
            /// <summary>
            /// Does nothing while already watching, and throws before changing anything if the
            /// player, camera or save is missing. It remembers the world, character and player so
            /// Exit can tell whether the session changed. The new camera copies the player camera
            /// one depth above it. UI is hidden only if it was visible, and the player camera is
            /// disabled last.
            /// </summary>
            private void Enter()
            {
                if(_watching) return;
                _player = Player.Instance;
                GameSave save = GameSave.Instance;
                if(_player == null || _player.Camera == null || save == null)
                    throw new InvalidOperationException("Event camera is unavailable.");
                _world = save.CurrentWorld;
                _character = GameSave.CurrentCharacter;
                _ui = UIHandler.Instance;
                _playerCamera = _player.Camera;
                _playerCameraEnabled = _playerCamera.enabled;
                GameObject cinematic = new GameObject("MelveLin Birthday Camera");
                cinematic.SetActive(false);
                _camera = cinematic.AddComponent<Camera>();
                _camera.CopyFrom(_playerCamera);
                _camera.depth = _playerCamera.depth + 1;
                _watching = true;
                PlayerInput.DisableInput(InputOwner);
                _player.AddPauseObject(InputOwner);
                if(_ui != null && !_ui.IsUIHidden)
                {
                    _hidUi = true;
                    _ui.HideAllUI(false, true);
                }
                cinematic.SetActive(true);
                _playerCamera.enabled = false;
            }
            /// <summary>
            /// Panel and fade are hidden even when not watching. The player camera and UI are only
            /// restored if the same world, character and player are still current, and UI stays
            /// hidden while a local cutscene runs.
            /// </summary>
            private void Exit()
            {
                if(_panel != null) _panel.SetActive(false);
                if(_fadeRoot != null) _fadeRoot.SetActive(false);
                if(!_watching) return;
                _watching = false;
                PlayerInput.EnableInput(InputOwner);
                if(_player != null) _player.RemovePauseObject(InputOwner);
                if(_camera != null) Object.Destroy(_camera.gameObject);
                _camera = null;
                GameSave save = GameSave.Instance;
                Boolean unchanged = save != null && ReferenceEquals(save.CurrentWorld, _world) &&
                    ReferenceEquals(GameSave.CurrentCharacter, _character) &&
                    Player.Instance == _player;
                if(unchanged && _playerCamera != null)
                    _playerCamera.enabled = _playerCameraEnabled;
                if(unchanged && _hidUi && _ui != null && UIHandler.Instance == _ui &&
                    !Cutscene.Active) _ui.ShowAllUI(false);
                _hidUi = false;
            }
            /// <summary>
            /// A frame that is not watching first syncs actors, which removes every copy missing
            /// from the frame, and then exits. A running local cutscene or dialogue aborts with an
            /// exception.
            /// </summary>
            internal void Apply(BirthdayCinema frame)
            {
                if(!frame.Watching)
                {
                    Actors(frame);
                    Exit();
                    return;
                }
                if(Cutscene.Active || (DialogueController.Instance != null &&
                    DialogueController.Instance.DialogueOnGoing))
                    throw new InvalidOperationException(
                        "Your own event interrupted birthday viewing.");
                Actors(frame);
                Boolean entered = !_watching;
                Enter();
                if(_panel == null) CreatePanel();
                // The first frame after entering snaps the camera (from equals target). Later
                // frames ease from the camera's current pose.
                _cameraFrom = entered ? frame.CameraAt : _camera.transform.position;
                _rotationFrom = entered ? frame.CameraEuler : _camera.transform.eulerAngles;
                _zoomFrom = entered ? frame.Zoom : _camera.orthographicSize;
                _cameraTarget = frame.CameraAt;
                _rotationTarget = frame.CameraEuler;
                _zoomTarget = frame.Zoom;
                _viewAt = Time.unscaledTime;
                Tick();
                if(_fade != null)
                {
                    // Kept as the last sibling so the fade covers the other UI under the same
                    // parent; the panel is raised above it below.
                    _fadeRoot.SetActive(frame.Fade > 0);
                    _fade.color = new Color(0, 0, 0, frame.Fade);
                    _fadeRoot.transform.SetAsLastSibling();
                }
                _panel.SetActive(frame.Dialogue);
                if(!frame.Dialogue) return;
                _panel.transform.SetAsLastSibling();
                // Only the height comes from the frame; the width stays as copied from the native
                // panel.
                _panel.transform.localScale = frame.PanelScale;
                ((RectTransform)_panel.transform).sizeDelta = new Vector2(
                    ((RectTransform)_panel.transform).sizeDelta.x, frame.PanelHeight);
                _body.text = frame.Text;
                _name.text = frame.Speaker;
                if(_nameplate != null) _nameplate.SetActive(frame.Nameplate);
                // The request set is capped at 256 names and limits which sprites the scan in
                // ShowSprite keeps.
                foreach(String sprite in new[] { frame.Bust, frame.Box, frame.Emote })
                    if(sprite.Length > 0 && _spriteRequests.Count < 256)
                        _spriteRequests.Add(sprite);
                ShowSprite(_bust, frame.Bust, frame.BustKey);
                ShowSprite(_box, frame.Box);
                ShowSprite(_emote, frame.Emote, frame.EmoteKey);
                if(_bust != null)
                {
                    _bust.rectTransform.anchoredPosition = frame.BustAt;
                    _bust.rectTransform.sizeDelta = frame.BustSize;
                }
                String key = String.Join("\x001F", frame.Options.ToArray());
                if(_optionKey != key)
                {
                    foreach(GameObject option in _options)
                    {
                        option.SetActive(false);
                        Object.Destroy(option);
                    }
                    _options.Clear();
                    _optionKey = key;
                    GameObject prefab = BirthdayCinemaNative.Field<GameObject>(
                        DialogueController.Instance, "_optionPrefab");
                    if(prefab != null) foreach(String label in frame.Options)
                    {
                        // The panel is inactive while each row is instantiated under it, so the
                        // row's behaviours do not wake before Passive removes them.
                        _panel.SetActive(false);
                        GameObject option = Object.Instantiate(prefab, _body.transform, false);
                        Passive(option);
                        TextMeshProUGUI text = option.GetComponentInChildren<TextMeshProUGUI>(true);
                        if(text != null) text.text = label;
                        _options.Add(option);
                        _panel.SetActive(true);
                    }
                }
                // Colours are read from the live controller's fields on every frame. The selected
                // row gets the highlight colour, and its first child Image is the only one
                // enabled.
                if(BirthdayCinemaNative.OptionNormal != null &&
                    BirthdayCinemaNative.OptionHighlight != null)
                    for(Int32 i = 0; i < _options.Count; i++)
                    {
                        TextMeshProUGUI text = _options[i].GetComponentInChildren<TextMeshProUGUI>(true);
                        if(text != null) text.color = (Color)(i == frame.Selected ?
                            BirthdayCinemaNative.OptionHighlight :
                            BirthdayCinemaNative.OptionNormal).GetValue(
                            DialogueController.Instance);
                        Image marker = _options[i].GetComponentInChildren<Image>(true);
                        if(marker != null) marker.enabled = i == frame.Selected;
                    }
            }
            /// <summary>
            /// fraction is the time since the frame arrived divided by 0.1 s, clamped to 0–1.
            /// Example: 0.05 s gives 0.5, halfway. LerpAngle takes the shorter way round, so 350 to
            /// 10 passes through 0.
            /// </summary>
            internal void Tick()
            {
                if(!_watching || _camera == null) return;
                Single fraction = Math.Max(0, Math.Min(1, (Time.unscaledTime - _viewAt) / .1f));
                _camera.transform.position = Vector3.Lerp(_cameraFrom, _cameraTarget, fraction);
                _camera.transform.eulerAngles = new Vector3(Mathf.LerpAngle(_rotationFrom.x,
                    _rotationTarget.x, fraction), Mathf.LerpAngle(_rotationFrom.y,
                    _rotationTarget.y, fraction), Mathf.LerpAngle(_rotationFrom.z,
                    _rotationTarget.z, fraction));
                _camera.orthographicSize = _zoomFrom + (_zoomTarget - _zoomFrom) * fraction;
            }
            /// <summary>
            /// The keys are copied to a list so entries can be removed while looping. Copies whose
            /// names are no longer in the frame are destroyed.
            /// </summary>
            private void Actors(BirthdayCinema frame)
            {
                foreach(String name in new List<String>(_extras.Keys))
                    if(!frame.Extras.Exists(delegate(BirthdayExtra n) { return n.Name == name; }))
                    {
                        if(_extras[name] != null) Object.Destroy(_extras[name].gameObject);
                        _extras.Remove(name);
                    }
                foreach(BirthdayExtra extra in frame.Extras)
                {
                    NPCAI actor;
                    // A missing copy is spawned from the NPC manager's prefab list by exact object
                    // name. If no prefab matches, this extra is skipped and tried again on the
                    // next frame.
                    if(!_extras.TryGetValue(extra.Name, out actor) || actor == null)
                    {
                        NPCManager manager = NPCManager.Instance;
                        System.Collections.IEnumerable prefabs =
                            BirthdayCinemaNative.Field<System.Collections.IEnumerable>(
                            manager, "_npcPrefabs");
                        NPCAI prefab = null;
                        if(prefabs != null) foreach(object candidate in prefabs)
                        {
                            NPCAI option = candidate as NPCAI;
                            if(option != null && option.name == extra.Name)
                            {
                                prefab = option;
                                break;
                            }
                        }
                        if(prefab == null) continue;
                        actor = Object.Instantiate(prefab, extra.At, Quaternion.identity);
                        _extras[extra.Name] = actor;
                        // The copy is marked temporary and cannot be interacted with, turn in
                        // quests or watch the player.
                        actor.Scene = "BirthdayTavern";
                        actor.temporary = true;
                        actor.CanTurnInQuests = false;
                        actor.watchingPlayer = false;
                        actor.canInteract = false;
                        actor.GetSeasonalControllers();
                        actor.LoadSeasonAnimators();
                    }
                    actor.transform.position = extra.At;
                    actor.FacingDirection = (Direction)extra.Facing;
                    actor.canInteract = false;
                    if(actor.animator != null)
                    {
                        AnimatorStateInfo state = actor.animator.GetCurrentAnimatorStateInfo(0);
                        // A hash of 0 means no state was captured. The animation is only replayed
                        // when the state differs or the time drifts by more than 0.25. Example:
                        // local 0.4 against remote 0.7 replays at 0.7, but 0.5 against 0.6 is left
                        // alone. HasState stops unknown hashes from being played.
                        if(extra.Animation != 0 && (state.fullPathHash != extra.Animation ||
                            Math.Abs(state.normalizedTime - extra.Time) > .25F) &&
                            actor.animator.HasState(0, extra.Animation))
                            actor.animator.Play(extra.Animation, 0, extra.Time);
                        if(HasGlow(actor.animator) &&
                            actor.animator.GetBool("GlowSpell") != extra.Glow)
                            actor.animator.SetBool("GlowSpell", extra.Glow);
                    }
                }
            }
            /// <summary>
            /// Exit runs first so that input, camera and UI are handed back before the objects are
            /// destroyed. Addressable handles started by ShowSprite are released.
            /// </summary>
            public void Dispose()
            {
                Exit();
                if(_panel != null) Object.Destroy(_panel);
                if(_fadeRoot != null) Object.Destroy(_fadeRoot);
                foreach(NPCAI actor in _extras.Values)
                    if(actor != null) Object.Destroy(actor.gameObject);
                _extras.Clear();
                _sprites.Clear();
                foreach(AsyncOperationHandle<Sprite> handle in _portraitLoads.Values)
                    if(handle.IsValid()) Addressables.Release(handle);
                _portraitLoads.Clear();
            }
            /// <summary>
            /// Spawned NPC copies keyed by extra name. An entry may hold a destroyed object, which
            /// Actors treats as missing.
            /// </summary>
            private readonly Dictionary<String, NPCAI> _extras = new Dictionary<String, NPCAI>();
            /// <summary>
            /// Sprites found by the name scan, keyed by sprite name.
            /// </summary>
            private readonly Dictionary<String, Sprite> _sprites = new Dictionary<String, Sprite>();
            private readonly HashSet<String> _spriteRequests = new HashSet<String>();
            private readonly Dictionary<String, AsyncOperationHandle<Sprite>> _portraitLoads =
                new Dictionary<String, AsyncOperationHandle<Sprite>>();
            private readonly List<GameObject> _options = new List<GameObject>();
        }
        /// <summary>
        /// Lazily yields every sprite reference held by the "_npc" fields. Each field is expected
        /// to be a dictionary whose values are collections. Other shapes and items are skipped, and
        /// a null controller yields nothing.
        /// </summary>
        private static IEnumerable<AssetReferenceSprite> Portraits(DialogueController controller)
        {
            if(controller == null) yield break;
            foreach(FieldInfo field in PortraitFields)
            {
                System.Collections.IDictionary group = field.GetValue(controller) as
                    System.Collections.IDictionary;
                if(group == null) continue;
                foreach(object enumerable in group.Values)
                {
                    System.Collections.IEnumerable values = enumerable as
                        System.Collections.IEnumerable;
                    if(values == null) continue;
                    foreach(object value in values)
                    {
                        AssetReferenceSprite reference = value as AssetReferenceSprite;
                        if(reference != null) yield return reference;
                    }
                }
            }
        }
    }
}
