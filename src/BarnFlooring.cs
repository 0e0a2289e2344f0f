/*
 * Replaces a barn interior's floor artwork with a pattern taken from a floorpaper item, and puts
 * the native artwork back when the feature is off or the barn is left. BarnFlooringRuntime adds a
 * Harmony postfix to BarnInterior.Initialize and checks the barn's tier objects and floor sprite.
 * It then builds a BarnFlooringNative port and a session over that port, and Update keeps the
 * binding tied to one scene index and one world object while registering a prompt with the player.
 * BarnFlooringNative stores an item per barn in world progress ints and redraws the floor by
 * painting pattern colours into the opaque pixels of the original sprite, with BarnFlooringPixels
 * and BarnFlooringPattern finding how the floorpaper band repeats. Any exception caught by Guard
 * fails the runtime once: it clears the barn, removes its patch and event handler, and reports the
 * error.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Wish;

namespace MelveLin
{
    /// <summary>
    /// The static Harmony postfix reaches the single live instance through _current, so Initialize
    /// must run before any barn can be attached.
    /// </summary>
    internal sealed class BarnFlooringRuntime : MonoBehaviour
    {
        private readonly Harmony _hooks = new Harmony("local.example.sunhaven.melvelin.barnflooring");
        /// <summary>
        /// The barn's private array of tier root objects, read by reflection; if it can't be found,
        /// Initialize refuses to start.
        /// </summary>
        private static readonly FieldInfo TierRoots = AccessTools.Field(typeof(BarnInterior), "barnObjects");
        private static BarnFlooringRuntime _current;
        private SettingsState _settings;
        private Func<bool> _blocked;
        private Action<Exception> _error;
        private BarnInterior _interior;
        private BarnFlooringNative _native;
        private BarnFlooringSession _session;
        private BarnFlooringInteractable _prompt;
        private PlayerInteractions _interactions;
        /// <summary>
        /// The world object captured at attach time; a different CurrentWorld later makes Update
        /// clear the binding.
        /// </summary>
        private object _world;
        /// <summary>
        /// Scene index and barn number of the bound barn, both -1 while nothing is bound.
        /// </summary>
        private int _area = -1;
        private int _number = -1;
        /// <summary>
        /// Unscaled time before which Update skips the periodic session tick.
        /// </summary>
        private float _next;
        private bool _failed, _registered, _suspended;

        /// <summary>
        /// OnDisable and OnEnable set and clear _suspended, but _failed is never reset, so a failed
        /// runtime stays inactive.
        /// </summary>
        internal bool Active { get { return !_failed && !_suspended && _settings != null && _settings.BarnFlooringEnabled; } }
        internal bool Bound
        {
            get
            {
                return _area == ScenePortalManager.ActiveSceneIndex && _interior != null &&
                    _interior.gameObject.activeInHierarchy;
            }
        }
        /// <summary>
        /// Every condition is checked at the moment of the call: a local, idle player holding
        /// floorpaper; no UI, text input, cutscene or pause; the blocked callback not set; and the
        /// same world and scene that Attach captured.
        /// </summary>
        internal bool CanEdit
        {
            get
            {
                Player player = Player.Instance; GameSave save = SingletonBehaviour<GameSave>.Instance;
                return Active && _native != null && _native.Alive && player != null && player.IsOwner &&
                    !player.IsMainMenuPlayer && player.Grounded && !player.pause && !player.Sleeping &&
                    !player.Dying && !player.PassedOut && !player.Petting && !player.Mounted && !player.InMineCart &&
                    player.Graphics != null && player.ItemData is FloorpaperData &&
                    Application.isFocused && PlayerInput.AllowInput && !GameplayGate.GameUiOpen &&
                    !GameplayGate.TextInput &&
                    !Cutscene.Active && !Cutscene.WithinMultipartCutscene && Time.timeScale > 0f &&
                    (_blocked == null || !_blocked()) && save != null && save.CurrentWorld != null &&
                    ReferenceEquals(save.CurrentWorld, _world) && Bound;
            }
        }
        internal Vector3 PromptAt
        {
            get
            {
                Player player = Player.Instance;
                return player == null ? Vector3.zero : player.Graphics.position + new Vector3(1f, 0.702f, -0.712f);
            }
        }

        /// <summary>
        /// Any failure during setup goes through Guard, so it marks the runtime failed instead of
        /// throwing to the caller.
        /// </summary>
        internal void Initialize(SettingsState settings, Func<bool> blocked, Action<Exception> error)
        {
            _settings = settings; _blocked = blocked; _error = error;
            Guard(delegate
            {
                // A second runtime is refused while another one holds _current, because the static
                // postfix forwards to only one.
                if (_current != null || TierRoots == null) { throw new InvalidOperationException("Native barn flooring targets are unavailable."); }
                // Postfix on the parameterless Initialize, so Attach runs after the barn's own
                // Initialize has finished.
                _hooks.Patch(typeof(BarnInterior).GetMethod("Initialize", Type.EmptyTypes), null,
                    new HarmonyMethod(typeof(BarnFlooringRuntime), "Initialized"));
                _current = this; GameSave.onSetProgressIntWorld += Progress;
                // The prompt lives on a child object, so it is parented to the runtime and can be
                // moved to the player each frame.
                GameObject marker = new GameObject("MelveLin.BarnFlooringPrompt"); marker.transform.SetParent(transform, false);
                _prompt = marker.AddComponent<BarnFlooringInteractable>(); _prompt.Runtime = this;
            });
        }

        /// <summary>
        /// Harmony fills __instance with the barn being initialized by matching the parameter name.
        /// </summary>
        private static void Initialized(BarnInterior __instance)
        {
            BarnFlooringRuntime owner = _current;
            if (owner != null) { owner.Guard(delegate { owner.Attach(__instance); }); }
        }

        /// <summary>
        /// A barn whose scene name gives no number is ignored silently. A tier layout other than
        /// three roots with exactly one active, or a floor sprite of the wrong size or import
        /// settings, throws instead and so fails the runtime.
        /// </summary>
        private void Attach(BarnInterior interior)
        {
            int number; MeshGenerator floor;
            if (interior == null || !BarnFlooringData.Number(interior.gameObject.scene.name, out number)) { return; }
            GameObject[] roots = TierRoots.GetValue(interior) as GameObject[];
            if (roots == null || roots.Length != 3) { throw new InvalidOperationException("Unknown Sun Haven barn tier layout."); }
            int visible = 0;
            for (int index = 0; index < roots.Length; index++) { if (roots[index] != null && roots[index].activeSelf) { visible++; } }
            if (visible != 1) { throw new InvalidOperationException("The barn tier is not ready."); }
            // The tier-3 floor path is used whichever tier root is the active one.
            Transform layer = interior.transform.Find("PermanentObjects/floortier3/Graphics");
            floor = layer == null ? null : layer.GetComponent<MeshGenerator>();
            if (floor == null || !BarnFlooringNative.Size(floor.sprite, BarnFlooringPixels.Width, BarnFlooringPixels.Height)) { throw new InvalidOperationException("Unknown Sun Haven barn floor artwork."); }
            // Clear runs first so the previous session and native art are disposed before the new
            // barn is bound.
            Clear(); _interior = interior; _number = number; _area = ScenePortalManager.ActiveSceneIndex;
            GameSave save = SingletonBehaviour<GameSave>.Instance; _world = save == null ? null : save.CurrentWorld;
            // Ticks once straight away rather than waiting for the 0.2 second throttle in Update.
            _native = new BarnFlooringNative(this, floor, number); _session = new BarnFlooringSession(_native); _session.Tick();
        }
        private void Progress(string key, int value)
        {
            Guard(delegate
            {
                // When BarnFlooringData.Removed yields a barn number for this change, that barn's
                // stored key is zeroed, and the write happens only if the key isn't already 0.
                int removed; if (BarnFlooringData.Removed(key, value, out removed))
                {
                    GameSave save = SingletonBehaviour<GameSave>.Instance;
                    if (save != null && save.CurrentWorld != null && save.GetProgressIntWorld(BarnFlooringData.Key(removed)) != 0) { save.SetProgressIntWorld(BarnFlooringData.Key(removed), 0, true); }
                }
                // A change to the bound barn's own key ticks the session at once instead of
                // waiting for the throttle.
                if (_session != null && key == BarnFlooringData.Key(_number)) { _session.Tick(); }
            });
        }
        private void Update()
        {
            if (_failed || _session == null) { return; }
            try
            {
                GameSave save = SingletonBehaviour<GameSave>.Instance;
                // Drops the binding as soon as the barn object is gone, the save is missing,
                // another world is loaded or the scene index changes. After that _session is null
                // and Update does nothing until the next Attach.
                if (_interior == null || save == null || !ReferenceEquals(_world, save.CurrentWorld) ||
                    _area != ScenePortalManager.ActiveSceneIndex)
                {
                    Clear(); return;
                }
                // While inactive, the prompt is withdrawn but the session still ticks on every
                // frame, without the throttle.
                if (!Active) { Unregister(); _session.Tick(); return; }
                // For example, a tick at 10.0s sets _next to 10.2s, so earlier frames skip it;
                // unscaled time keeps this running while timeScale is 0.
                if (Time.unscaledTime >= _next) { _next = Time.unscaledTime + 0.2f; _session.Tick(); }
                Player player = Player.Instance;
                if (!CanEdit || player.Graphics == null || player.Interactions == null) { Unregister(); return; }
                // Re-registers when the player's interactions object has changed or no longer
                // lists the prompt, removing the prompt from the old object first.
                if (_interactions != player.Interactions || !player.Interactions.interactionCount.ContainsKey(_prompt))
                {
                    Unregister(); _interactions = player.Interactions; _interactions.AddInteractable(_prompt); _registered = true;
                }
                _prompt.transform.position = player.transform.position;
            }
            catch (Exception error) { Fail(error); }
        }
        /// <summary>
        /// type is the index into the prompt's action labels: 0 selects and 1 resets, and any other
        /// value does nothing. CanEdit is checked again at the moment of use.
        /// </summary>
        internal void Use(int type)
        {
            Guard(delegate { if (CanEdit && _session != null) { if (type == 0) { _session.Select(); } else if (type == 1) { _session.Reset(); } } });
        }
        /// <summary>
        /// Does nothing once the runtime has failed; any exception becomes a single call to Fail
        /// instead of reaching the game.
        /// </summary>
        internal void Guard(Action action)
        {
            if (_failed) { return; } try { action(); } catch (Exception error) { Fail(error); }
        }
        /// <summary>
        /// Only the first error is handled and reported.
        /// </summary>
        private void Fail(Exception error)
        {
            if (_failed) { return; } _failed = true;
            // Clear can itself throw, so the unpatching, the unsubscription and the report sit in
            // finally and happen either way.
            try { Clear(); }
            finally
            {
                _hooks.UnpatchSelf(); if (_current == this) { _current = null; } GameSave.onSetProgressIntWorld -= Progress;
                if (_error != null) { _error(error); }
            }
        }
        /// <summary>
        /// Removes the prompt only when this runtime registered it, and resets the flags even when
        /// nothing was registered.
        /// </summary>
        private void Unregister()
        {
            if (_registered && _interactions != null && _prompt != null) { _interactions.RemoveInteractable(_prompt); } _registered = false; _interactions = null;
        }
        /// <summary>
        /// The session is disposed before the native port, and then every binding field returns to
        /// its unbound value.
        /// </summary>
        internal void Clear()
        {
            Unregister(); if (_session != null) { _session.Dispose(); } _session = null; if (_native != null) { _native.Dispose(); }
            _native = null; _interior = null; _world = null; _area = _number = -1; _next = 0f;
        }
        /// <summary>
        /// Update doesn't run while the component is disabled, so the session is ticked here once
        /// after suspending.
        /// </summary>
        private void OnDisable() { _suspended = true; Unregister(); if (_session != null) { _session.Tick(); } }
        private void OnEnable() { _suspended = false; }
        /// <summary>
        /// Tears down like Fail but reports no error, and also destroys the prompt object.
        /// </summary>
        private void OnDestroy()
        {
            Clear(); GameSave.onSetProgressIntWorld -= Progress;
            _hooks.UnpatchSelf(); if (_current == this) { _current = null; }
            if (_prompt != null) { Destroy(_prompt.gameObject); }
        }
    }
    public sealed class BarnFlooringInteractable : MonoBehaviour, IInteractable
    {
        internal BarnFlooringRuntime Runtime;
        /// <summary>
        /// The index of each label is the type that Interact passes on to Use, so reordering the
        /// labels swaps the actions.
        /// </summary>
        private readonly List<string> _actions = new List<string> { "Set Flooring", "Restore Barn Floor" };
        public InteractionInfo InteractionPoint
        {
            get
            {
                // Without a runtime, the prompt reports its own position and can't be used.
                return new InteractionInfo { transform = transform, interactionPoint = Runtime == null ? transform.position : Runtime.PromptAt, canInteract = Runtime != null && Runtime.CanEdit, interactionText = _actions };
            }
        }
        public void Interact(int type) { if (Runtime != null) { Runtime.Use(type); } }
        public void EndInteract(int type) { }
        public void Target() { }
        public void UnTarget() { }
    }

    /// <summary>
    /// Port between the session and the live floor: it reads and writes the stored item, loads
    /// floorpaper data and swaps the floor sprite, keeping the original sprite so it can be put
    /// back.
    /// </summary>
    internal sealed class BarnFlooringNative : IBarnFlooringPort, IDisposable
    {
        private readonly BarnFlooringRuntime _owner;
        private readonly MeshGenerator _floor;
        /// <summary>
        /// The floor's sprite at attach time, also the source of the opacity mask.
        /// </summary>
        private readonly Sprite _original;
        private readonly string _key;
        /// <summary>
        /// Art created by Apply; this object destroys it when it is replaced or released.
        /// </summary>
        private Sprite _ownedSprite;
        private Texture2D _ownedTexture;
        /// <summary>
        /// Pixels of the original sprite, read on the first Apply and dropped on Dispose.
        /// </summary>
        private uint[] _mask;
        private bool _disposed;
        internal BarnFlooringNative(BarnFlooringRuntime owner, MeshGenerator floor, int number)
        { _owner = owner; _floor = floor; _original = floor.sprite; _key = BarnFlooringData.Key(number); }
        public object World { get { GameSave save = SingletonBehaviour<GameSave>.Instance; return save == null ? null : save.CurrentWorld; } }
        /// <summary>
        /// Also requires the runtime's Bound, so a port stops being alive once the scene or barn
        /// object changes.
        /// </summary>
        public bool Alive { get { return !_disposed && _owner.Bound && _floor != null && _floor.gameObject.activeInHierarchy && _original != null; } }
        public bool Enabled { get { return _owner.Active; } }
        public bool CanEdit { get { return _owner.CanEdit; } }
        public int HeldItem { get { Player player = Player.Instance; return player != null && player.ItemData is FloorpaperData ? player.Item : 0; } }
        /// <summary>
        /// Returns 0 when no world is loaded, the same value Progress writes for a removed barn.
        /// </summary>
        public int Read() { GameSave save = SingletonBehaviour<GameSave>.Instance; return save == null || save.CurrentWorld == null ? 0 : save.GetProgressIntWorld(_key); }
        public void Write(int item) { SingletonBehaviour<GameSave>.Instance.SetProgressIntWorld(_key, item, true); }
        /// <summary>
        /// Both callbacks run inside Guard, so a failure in either fails the runtime; a null result
        /// is handled like a missing item.
        /// </summary>
        public void Load(int item, Action<object> ready, Action missing)
        { PSS.Database.GetData(item, delegate(FloorpaperData data) { _owner.Guard(delegate { if (data == null) { missing(); return; } ready(data); }); }, delegate { _owner.Guard(missing); }); }
        /// <summary>
        /// Returns false without touching the floor when the port is not alive or the item's tier-1
        /// sprite is absent or the wrong size. Errors while building the new art are rethrown after
        /// the floor has been put back.
        /// </summary>
        public bool Apply(object art)
        {
            FloorpaperData data = art as FloorpaperData; if (!Alive || data == null || data.floorpaperTier1 == null || !Size(data.floorpaperTier1, BarnFlooringPixels.SourceWidth, BarnFlooringPixels.SourceHeight)) { return false; }
            if (_mask == null) { _mask = ReadSprite(_original); }
            uint[] pixels = BarnFlooringPixels.Compose(_mask, ReadSprite(data.floorpaperTier1));
            Texture2D texture = null; Sprite sprite = null;
            try
            {
                texture = new Texture2D(BarnFlooringPixels.Width, BarnFlooringPixels.Height, TextureFormat.RGBA32, false) { name = "MelveLin.BarnFloor", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                Color32[] converted = new Color32[pixels.Length];
                for (int index = 0; index < pixels.Length; index++)
                {
                    // Unpacks the layout that ReadSprite packs: red in the low byte, alpha in the
                    // high byte.
                    uint value = pixels[index]; converted[index] = new Color32((byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24));
                }
                // The second argument discards the CPU copy of the pixels after upload.
                texture.SetPixels32(converted); texture.Apply(false, true);
                // A zero pivot and the original pixels per unit keep the new sprite at the same
                // place and scale as the one it replaces.
                sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), Vector2.zero, _original.pixelsPerUnit, 0u, SpriteMeshType.FullRect);
                sprite.name = "MelveLin.BarnFloor"; _floor.SetSpriteAndRegenerate(sprite);
                // The previously owned art is destroyed only after the floor already shows the new
                // sprite.
                ReleaseArt(); _ownedTexture = texture; _ownedSprite = sprite; return true;
            }
            catch
            {
                // Falls back to whatever was shown before this call: the last owned sprite if
                // there is one, otherwise the original.
                if (_floor != null) { _floor.SetSpriteAndRegenerate(_ownedSprite != null ? _ownedSprite : _original); }
                if (sprite != null) { UnityEngine.Object.Destroy(sprite); }
                if (texture != null) { UnityEngine.Object.Destroy(texture); }
                throw;
            }
        }
        /// <summary>
        /// Accepts only sprites with exactly this rect size, 24 pixels per unit, a zero pivot and
        /// no atlas rotation, which are the assumptions the pixel indexing relies on.
        /// </summary>
        internal static bool Size(Sprite sprite, int width, int height)
        { return sprite != null && sprite.rect.width == width && sprite.rect.height == height && sprite.pixelsPerUnit == 24f && sprite.pivot == Vector2.zero && sprite.packingRotation == SpritePackingRotation.None; }
        /// <summary>
        /// Reads through a blit into a render texture, so the source texture need not be
        /// CPU-readable.
        /// </summary>
        private static uint[] ReadSprite(Sprite sprite)
        {
            // Trimmed sprites are refused because the mask and the pattern indexing need every
            // pixel of the rect.
            Rect rect = sprite.textureRect; if (rect.width != sprite.rect.width || rect.height != sprite.rect.height) { throw new InvalidOperationException("Trimmed floor atlases are unsupported."); }
            RenderTexture previous = RenderTexture.active, temporary = null; Texture2D readable = null;
            try
            {
                temporary = RenderTexture.GetTemporary(sprite.texture.width, sprite.texture.height, 0, RenderTextureFormat.ARGB32);
                // The whole texture is blitted at its own size, so the sprite's textureRect
                // addresses the same pixels in the render texture.
                Graphics.Blit(sprite.texture, temporary); RenderTexture.active = temporary;
                readable = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGBA32, false);
                readable.ReadPixels(rect, 0, 0, false); readable.Apply(false, false);
                Color32[] source = readable.GetPixels32(); uint[] result = new uint[source.Length];
                for (int index = 0; index < source.Length; index++)
                { Color32 value = source[index]; result[index] = value.r | ((uint)value.g << 8) | ((uint)value.b << 16) | ((uint)value.a << 24); }
                return result;
            }
            finally
            {
                // Restores the previously active render texture even if reading throws.
                RenderTexture.active = previous; if (temporary != null) { RenderTexture.ReleaseTemporary(temporary); }
                if (readable != null) { UnityEngine.Object.Destroy(readable); }
            }
        }
        public void Restore()
        {
            // Puts the original back only while the floor still shows this port's sprite, so a
            // sprite set elsewhere is left alone; the owned art is released either way.
            if (_floor != null && _ownedSprite != null && _floor.sprite == _ownedSprite) { _floor.SetSpriteAndRegenerate(_original); }
            ReleaseArt();
        }
        private void ReleaseArt()
        {
            if (_ownedSprite != null) { UnityEngine.Object.Destroy(_ownedSprite); } if (_ownedTexture != null) { UnityEngine.Object.Destroy(_ownedTexture); }
            _ownedSprite = null; _ownedTexture = null;
        }
        /// <summary>
        /// Can be called more than once; afterwards Alive is false and Apply refuses.
        /// </summary>
        public void Dispose() { if (_disposed) { return; } Restore(); _disposed = true; _mask = null; }
    }

    internal static class BarnFlooringPixels
    {
        /// <summary>
        /// Floor size is Width by Height and floorpaper size is SourceWidth by SourceHeight. Only
        /// source rows PatternBottom up to SourceHeight, 120 rows, form the pattern band.
        /// </summary>
        internal const int Width = 792, Height = 288, SourceWidth = 288, SourceHeight = 144, PatternBottom = 24, PatternHeight = 120;
        /// <summary>
        /// The original's alpha acts as a mask: fully transparent pixels are copied unchanged, and
        /// every other pixel keeps its alpha but takes the pattern's red, green and blue.
        /// </summary>
        internal static uint[] Compose(uint[] original, uint[] source)
        {
            if (original == null || original.Length != Width * Height || source == null || source.Length != SourceWidth * SourceHeight) { throw new ArgumentException("Unsupported barn flooring dimensions."); }
            // The band must be fully opaque; rows below PatternBottom are not checked.
            for (int y = PatternBottom; y < SourceHeight; y++) { for (int x = 0; x < SourceWidth; x++) { if ((source[y * SourceWidth + x] >> 24) != 255u) { throw new ArgumentException("The flooring pattern has unsupported transparent pixels."); } } }
            BarnFlooringPattern pattern = BarnFlooringPattern.Find(source);
            // With no lattice pattern the fill falls back to per-axis periods; when a pattern is
            // found, both stay 0 and are unused.
            int patternWidth = pattern == null ? Period(source, true) : 0, patternHeight = pattern == null ? Period(source, false) : 0;
            uint[] result = new uint[original.Length];
            for (int y = 0; y < Height; y++) { for (int x = 0; x < Width; x++)
            {
                int index = y * Width + x; uint alpha = original[index] & 0xff000000u;
                // Fallback example: with periods 48 and 40, output pixel (300, 130) reads band
                // column 300 % 48 = 12 and source row 24 + 130 % 40 = 34.
                result[index] = alpha == 0u ? original[index] : alpha | ((pattern == null ? source[(PatternBottom + y % patternHeight) * SourceWidth + x % patternWidth] : pattern.Sample(x, y)) & 0x00ffffffu);
            } }
            return result;
        }
        /// <summary>
        /// Finds the smallest shift along one axis at which the band matches itself wherever both
        /// pixels lie inside it; if no shift up to half the size matches, the full width or height
        /// becomes the period.
        /// </summary>
        private static int Period(uint[] source, bool horizontal)
        {
            int limit = horizontal ? SourceWidth : PatternHeight;
            // That is, up to 144 columns horizontally or 60 rows vertically.
            for (int distance = 1; distance <= limit / 2; distance++)
            {
                bool repeats = true;
                for (int y = 0; y < PatternHeight && repeats; y++) { for (int x = 0; x < SourceWidth; x++)
                {
                    int otherX = horizontal ? x + distance : x, otherY = horizontal ? y : y + distance;
                    if (otherX < SourceWidth && otherY < PatternHeight && source[(y + PatternBottom) * SourceWidth + x] != source[(otherY + PatternBottom) * SourceWidth + otherX]) { repeats = false; break; }
                } }
                if (repeats) { return distance; }
            }
            return limit;
        }
    }

    /// <summary>
    /// Models the band as a repeat along two lattice vectors u and v, with one colour for each
    /// position modulo that lattice.
    /// </summary>
    internal sealed class BarnFlooringPattern
    {
        private readonly Shift _u, _v;
        private readonly int _area;
        /// <summary>
        /// Keys come from Key. Build ensures all _area keys are present, so the lookup in Sample
        /// can't miss.
        /// </summary>
        private readonly Dictionary<long, uint> _colors;

        private BarnFlooringPattern(Shift u, Shift v, int area, Dictionary<long, uint> colors)
        { _u = u; _v = v; _area = area; _colors = colors; }
        internal uint Sample(int x, int y) { return _colors[Key(_u, _v, _area, x, y)]; }

        /// <summary>
        /// First tries a plain rectangular repeat, using the smallest horizontal and vertical
        /// shifts at which the band matches itself.
        /// </summary>
        internal static BarnFlooringPattern Find(uint[] source)
        {
            int width = 0, height = 0;
            // The bounds of 264 columns and 96 rows keep at least 24 columns or rows of overlap in
            // Matches.
            for (int candidate = 1; candidate <= BarnFlooringPixels.SourceWidth - 24; candidate++) { if (Matches(source, candidate, 0)) { width = candidate; break; } }
            for (int candidate = 1; candidate <= 96; candidate++) { if (Matches(source, 0, candidate)) { height = candidate; break; } }
            BarnFlooringPattern pattern;
            if (width > 0 && height > 0 && Build(source, new Shift(width, 0), new Shift(0, height), out pattern)) { return pattern; }
            List<Shift> vectors = new List<Shift>();
            // If the rectangle fails, collects every matching shift within those bounds. Only y >
            // 0, or y = 0 with x > 0, is kept, so a shift and its negative are never both listed.
            for (int y = 0; y <= 96; y++) { for (int x = -(BarnFlooringPixels.SourceWidth - 24); x <= BarnFlooringPixels.SourceWidth - 24; x++)
            { if ((x > 0 || y > 0) && Matches(source, x, y)) { vectors.Add(new Shift(x, y)); } } }
            // Sorted by squared length, then x, then y, so pairs of short vectors are tried before
            // longer ones.
            vectors.Sort(delegate(Shift a, Shift b)
            {
                int byLength = (a.X * a.X + a.Y * a.Y).CompareTo(b.X * b.X + b.Y * b.Y);
                if (byLength != 0) { return byLength; } int result = a.X.CompareTo(b.X); return result == 0 ? a.Y.CompareTo(b.Y) : result;
            });
            // Collinear pairs fail in Build because their area is 0; a null result makes Compose
            // fall back to per-axis periods.
            for (int first = 0; first < vectors.Count; first++) { for (int second = first + 1; second < vectors.Count; second++) { if (Build(source, vectors[first], vectors[second], out pattern)) { return pattern; } } }
            return null;
        }

        /// <summary>
        /// True when the band equals itself shifted by (dx, dy) over the overlapping pixels;
        /// callers pass dy of 0 or more.
        /// </summary>
        private static bool Matches(uint[] source, int dx, int dy)
        {
            int x0 = Math.Max(0, -dx), x1 = Math.Min(BarnFlooringPixels.SourceWidth, BarnFlooringPixels.SourceWidth - dx);
            for (int y = 0; y < BarnFlooringPixels.PatternHeight - dy; y++) { for (int x = x0; x < x1; x++)
            { if (source[(y + BarnFlooringPixels.PatternBottom) * BarnFlooringPixels.SourceWidth + x] != source[(y + BarnFlooringPixels.PatternBottom + dy) * BarnFlooringPixels.SourceWidth + x + dx]) { return false; } } }
            return true;
        }

        /// <summary>
        /// Fails when the vectors are collinear, enclose more residues than the band has pixels,
        /// give one residue two colours, or leave a residue unseen in the band.
        /// </summary>
        private static bool Build(uint[] source, Shift u, Shift v, out BarnFlooringPattern pattern)
        {
            pattern = null;
            // area is the absolute determinant of u and v, which is the number of distinct
            // residues.
            int area = Math.Abs(u.X * v.Y - u.Y * v.X);
            if (area == 0 || area > BarnFlooringPixels.SourceWidth * BarnFlooringPixels.PatternHeight) { return false; }
            Dictionary<long, uint> colors = new Dictionary<long, uint>();
            for (int y = 0; y < BarnFlooringPixels.PatternHeight; y++) { for (int x = 0; x < BarnFlooringPixels.SourceWidth; x++)
            {
                long key = Key(u, v, area, x, y); uint color = source[(y + BarnFlooringPixels.PatternBottom) * BarnFlooringPixels.SourceWidth + x], observed;
                if (colors.TryGetValue(key, out observed)) { if (observed != color) { return false; } }
                else { colors.Add(key, color); }
            } }
            // A residue that is never seen would make Sample throw, so the band must cover every
            // residue.
            if (colors.Count != area) { return false; }
            pattern = new BarnFlooringPattern(u, v, area, colors);
            return true;
        }
        /// <summary>
        /// Multiplies (x, y) by the adjugate of the matrix with columns u and v and reduces modulo
        /// area, so two points share a key exactly when they differ by an integer combination of u
        /// and v. For example, u = (48, 0) and v = (0, 40) give an area of 1920, and x = 50 and x =
        /// 2 at the same y both give pointX 80.
        /// </summary>
        private static long Key(Shift u, Shift v, int area, int x, int y)
        {
            int pointX = (v.Y * x - v.X * y) % area, pointY = (-u.Y * x + u.X * y) % area;
            // C# % keeps the sign of the dividend, so negative results are moved into the range 0
            // to area - 1.
            if (pointX < 0) { pointX += area; } if (pointY < 0) { pointY += area; }
            // pointX takes the high 32 bits and pointY the low 32; the uint cast stops pointY from
            // sign-extending.
            return ((long)pointX << 32) | (uint)pointY;
        }
        private struct Shift { internal int X, Y; internal Shift(int x, int y) { X = x; Y = y; } }
    }
}
