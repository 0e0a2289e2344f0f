/*
 * Draws a single silhouette outline around the character the local player is targeting, in place
 * of the game's own interaction outline. Each LateUpdate, CharacterInteractionOutline decides
 * whether a Player or a particular kind of temporary NPC should be outlined. It hides the native
 * outline object and passes the target and the native outline material to a CharacterOutline.
 * CharacterOutline tracks the target's sprite mesh generators and, whenever anything changed,
 * renders their alpha into one render texture through a command buffer. It shows that texture on a
 * camera-facing quad that uses a copy of the native material. Clear drops the tracked target, and
 * Dispose frees the generated objects on teardown.
 */
using System;
using Wish;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace MelveLin
{
    // Unions the alpha footprint of every native character sprite into a single
    // mask so overlapping back arms and accessories never multiply the silhouette.
    internal sealed class CharacterOutline : IDisposable
    {
        /// <summary>
        /// Sets the mask resolution: one world unit becomes 24 mask pixels, so the 2-pixel padding
        /// in Compose is 1/12 of a unit.
        /// </summary>
        private const float PixelsPerUnit = 24f;
        private readonly Transform _parent;
        /// <summary>
        /// This is the root currently tracked; when Draw sees a different root, it drops all parts
        /// and rebuilds them.
        /// </summary>
        private Transform _target;
        /// <summary>
        /// This is the unscaled time after which Draw rescans the hierarchy for added or removed
        /// generators.
        /// </summary>
        private float _refresh;
        private readonly List<Part> _parts = new List<Part>();
        /// <summary>
        /// This flag is set whenever a part appears, disappears or changes visibility, mesh, sprite
        /// or transform, or the material changes. Draw calls Compose only while it is set.
        /// </summary>
        private bool _dirty = true;
        private GameObject _visual;
        private Mesh _quad;
        private Material _maskMaterial;
        private Material _outlineMaterial;
        private Material _nativeMaterial;
        private RenderTexture _mask;
        private CommandBuffer _commands;
        private MaterialPropertyBlock _properties;

        /// <summary>
        /// Holds the cached state of one sprite mesh generator, which Draw compares with the live
        /// values each frame to decide whether the mask is stale.
        /// </summary>
        private sealed class Part
        {
            internal MeshGenerator Source;
            internal Renderer Renderer;
            internal MeshFilter Filter;
            internal Mesh Mesh;
            internal Sprite Sprite;
            /// <summary>
            /// This matrix maps the generator into the camera-aligned, root-centred space in which
            /// the mask is drawn.
            /// </summary>
            internal Matrix4x4 Matrix;
            internal bool Dirty = true;
            internal bool Visible;

            /// <summary>
            /// Subscribed to the generator's OnMeshGenerated, so a regenerated mesh forces the next
            /// Compose even when the mesh reference and matrix are unchanged.
            /// </summary>
            internal void Changed()
            {
                Dirty = true;
            }
        }

        internal CharacterOutline(Transform parent)
        {
            _parent = parent;
        }

        /// <summary>
        /// These are the recognised character kinds; Graphics resolves each one to its drawing
        /// root.
        /// </summary>
        internal static bool IsCharacter(Component target)
        {
            return target is Player || target is NPCAI || target is NPCInteractable;
        }

        /// <summary>
        /// A player uses its animation layers, an NPCAI its Graphics transform, and anything else
        /// its own transform. The result is null for a player without animation layers.
        /// </summary>
        internal static Transform Graphics(Component target)
        {
            var player = target as Player;
            if (player != null)
            {
                return player.AnimationLayers == null ? null : player.AnimationLayers.transform;
            }

            var npc = target as NPCAI;
            if (npc != null)
            {
                return npc.Graphics;
            }

            return target == null ? null : target.transform;
        }

        private void Refresh(Transform root)
        {
            // Includes inactive children, so generators that are switched on later are already
            // tracked; Draw filters them by activeInHierarchy.
            MeshGenerator[] generators = root.GetComponentsInChildren<MeshGenerator>(true);
            HashSet<MeshGenerator> eligible = new HashSet<MeshGenerator>(generators);
            var layers = root.GetComponent<PlayerAnimationLayers>();
            if (layers != null)
            {
                // These private overlay generators are read by reflection and left out of the
                // union. An absent field is skipped.
                string[] overlays = new string[] { "_mouth", "_eye", "_eyeGlow", "_hatGlow", "_wingGlow", "_hairGlow" };
                for (int i = 0; i < overlays.Length; i++)
                {
                    string name = overlays[i];
                    var field = typeof(PlayerAnimationLayers).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
                    if (field != null)
                    {
                        eligible.Remove(field.GetValue(layers) as MeshGenerator);
                    }
                }
            }
            // Walks backwards so RemoveAt does not shift entries still to be checked. Destroyed or
            // no longer eligible sources are unsubscribed before they are removed.
            for (int removeIndex = _parts.Count - 1; removeIndex >= 0; removeIndex--)
            {
                if (_parts[removeIndex].Source == null || !eligible.Contains(_parts[removeIndex].Source))
                {
                    Release(_parts[removeIndex]);
                    _parts.RemoveAt(removeIndex);
                    _dirty = true;
                }
            }
            // A linear search for each generator keeps parts unique by source, so a rescan never
            // subscribes the same generator twice.
            foreach (MeshGenerator g in generators)
            {
                if (g == null || !eligible.Contains(g))
                {
                    continue;
                }
                bool found = false;
                foreach (Part p in _parts)
                {
                    if (p.Source == g)
                    {
                        found = true;
                        break;
                    }
                }
                if (found)
                {
                    continue;
                }
                Part part = new Part();
                part.Source = g;
                part.Renderer = g.GetComponent<Renderer>();
                part.Filter = g.GetComponent<MeshFilter>();
                g.OnMeshGenerated += part.Changed;
                _parts.Add(part);
                _dirty = true;
            }
            // Limits rescans to four per second; Draw rescans sooner only when the root changes.
            _refresh = Time.unscaledTime + 0.25f;
        }

        /// <summary>
        /// Returns true only when the silhouette is shown. A missing root, material or camera, or
        /// an inactive root, clears all parts. No visible part, or an implausible extent, only
        /// hides the quad and keeps the parts cached.
        /// </summary>
        internal bool Draw(Component target, Material material)
        {
            Transform root = Graphics(target);
            Player player = Player.Instance;
            Camera camera = player == null ? null : player.Camera;
            if (root == null || material == null || camera == null || !root.gameObject.activeInHierarchy)
            {
                Clear();
                return false;
            }
            if (_target != root)
            {
                Clear();
                _target = root;
                Refresh(root);
            }
            else if (Time.unscaledTime >= _refresh)
            {
                Refresh(root);
            }

            // Builds a local space centred on the root and aligned with the camera, so the mask
            // and quad face the viewer; the z scale of -1 flips the depth axis of that space.
            Matrix4x4 clip = Matrix4x4.TRS(root.position, camera.transform.rotation, Vector3.one);
            Matrix4x4 projection = Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * clip.inverse;
            bool any = false;
            var min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            var max = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
            foreach (Part part in _parts)
            {
                MeshGenerator g = part.Source;
                Mesh mesh = part.Filter == null ? null : part.Filter.sharedMesh;
                // A part counts only if it would actually render a non-empty mesh with a textured
                // sprite. A change in this flag marks the mask stale, because the union changes.
                bool ready = g != null &&
                    g.gameObject.activeInHierarchy &&
                    part.Renderer != null &&
                    part.Renderer.enabled &&
                    !part.Renderer.forceRenderingOff &&
                    g.sprite != null &&
                    g.sprite.texture != null &&
                    mesh != null &&
                    mesh.vertexCount > 0;
                if (ready != part.Visible)
                {
                    part.Visible = ready;
                    _dirty = true;
                }
                if (!ready)
                {
                    continue;
                }
                Matrix4x4 matrix = projection * g.transform.localToWorldMatrix;
                // Any change is detected here, but the cached values are overwritten either way,
                // so the next frame compares against this one.
                if (part.Dirty || part.Mesh != mesh || part.Sprite != g.sprite || !Same(part.Matrix, matrix))
                {
                    _dirty = true;
                }
                part.Mesh = mesh;
                part.Sprite = g.sprite;
                part.Matrix = matrix;
                part.Dirty = false;
                any = true;
                Bounds b = mesh.bounds;
                // Transforms all 8 corners of the mesh bounds, with bits 0, 1 and 2 of i choosing
                // max over min for x, y and z, so the union box still holds under rotation.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 point = matrix.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z));
                    min = Vector3.Min(min, point);
                    max = Vector3.Max(max, point);
                }
            }
            if (!any)
            {
                Hide();
                return false;
            }
            // Corners that are NaN or infinite, or a span over 40 units (960 mask pixels), hide
            // the quad instead of allocating an oversized texture.
            if (!Finite(min) || !Finite(max) || max.x - min.x > 40f || max.y - min.y > 40f)
            {
                Hide();
                return false;
            }
            EnsureVisual(material);
            // A lost or never-created render texture forces a redraw even when nothing else
            // changed.
            if (_mask == null || !_mask.IsCreated())
            {
                _dirty = true;
            }
            if (_dirty)
            {
                Compose(min, max);
            }
            // Sets the quad slightly below and toward negative z from the root. A localScale of 1
            // keeps quad units equal to mask-space units.
            _visual.transform.position = root.position + new Vector3(0f, -0.005f, -0.005f);
            _visual.transform.rotation = camera.transform.rotation;
            _visual.transform.localScale = Vector3.one;
            _visual.SetActive(true);
            return true;
        }

        /// <summary>
        /// Compares all 16 elements with a tolerance, so floating-point jitter under 0.00001 does
        /// not trigger a redraw.
        /// </summary>
        private static bool Same(Matrix4x4 a, Matrix4x4 b)
        {
            for (int i = 0; i < 16; i++)
            {
                if (Mathf.Abs(a[i] - b[i]) > 0.00001f)
                {
                    return false;
                }
            }
            return true;
        }

        private static bool Finite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
                !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }

        /// <summary>
        /// The first call builds the shared objects; after that, only a different native material
        /// replaces the outline copy. It throws if the Sprites/Default shader is missing, and the
        /// caller treats that as a permanent failure.
        /// </summary>
        private void EnsureVisual(Material native)
        {
            if (_visual == null)
            {
                Shader spriteShader = Shader.Find("Sprites/Default");
                if (spriteShader == null)
                {
                    throw new InvalidOperationException("Native sprite mask shader unavailable.");
                }
                _maskMaterial = new Material(spriteShader);
                _maskMaterial.hideFlags = HideFlags.HideAndDontSave;
                // A white tint keeps each sprite's alpha unchanged in the mask; _MainTex is
                // supplied for each part through the property block.
                _maskMaterial.SetColor("_Color", Color.white);
                _maskMaterial.SetColor("_RendererColor", Color.white);
                _visual = new GameObject("MelveLin Character Silhouette");
                _visual.hideFlags = HideFlags.HideAndDontSave;
                _visual.SetActive(false);
                _visual.transform.SetParent(_parent, false);
                _quad = new Mesh();
                _quad.name = "MelveLin Character Silhouette";
                _quad.hideFlags = HideFlags.HideAndDontSave;
                _visual.AddComponent<MeshFilter>().sharedMesh = _quad;
                MeshRenderer renderer = _visual.AddComponent<MeshRenderer>();
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                _commands = new CommandBuffer();
                _commands.name = "MelveLin Character Alpha Union";
                _properties = new MaterialPropertyBlock();
            }
            if (_nativeMaterial != native)
            {
                if (_outlineMaterial != null)
                {
                    UnityEngine.Object.Destroy(_outlineMaterial);
                }
                // Copies the native material and resets its texture scale and offset, so the
                // mask's 0..1 UV range maps straight onto the quad.
                _outlineMaterial = new Material(native);
                _outlineMaterial.hideFlags = HideFlags.HideAndDontSave;
                _outlineMaterial.mainTextureScale = Vector2.one;
                _outlineMaterial.mainTextureOffset = Vector2.zero;
                _visual.GetComponent<MeshRenderer>().sharedMaterial = _outlineMaterial;
                _nativeMaterial = native;
                _dirty = true;
            }
        }

        /// <summary>
        /// Builds a pixel-aligned rectangle with 2 pixels of padding, rounded up to powers of two
        /// of at least 16. Example: min.x -0.5 and max.x 0.5 give left floor(-12)-2 = -14 and width
        /// ceil(12+14)+2 = 28, which rounds to 32 pixels. In units, left is -0.583 and right is
        /// -0.583+1.333 = 0.75.
        /// </summary>
        private void Compose(Vector3 min, Vector3 max)
        {
            float left = Mathf.Floor(min.x * PixelsPerUnit) - 2f;
            float bottom = Mathf.Floor(min.y * PixelsPerUnit) - 2f;
            int width = Mathf.NextPowerOfTwo(Math.Max(16, Mathf.CeilToInt(max.x * PixelsPerUnit - left) + 2));
            int height = Mathf.NextPowerOfTwo(Math.Max(16, Mathf.CeilToInt(max.y * PixelsPerUnit - bottom) + 2));
            // Reuses the texture while its size is unchanged; otherwise it releases and recreates
            // it, throwing if creation fails.
            if (_mask == null || _mask.width != width || _mask.height != height || !_mask.IsCreated())
            {
                ReleaseMask();
                _mask = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                _mask.name = "MelveLin Character Alpha Union";
                _mask.hideFlags = HideFlags.HideAndDontSave;
                _mask.filterMode = FilterMode.Point;
                _mask.wrapMode = TextureWrapMode.Clamp;
                _mask.useMipMap = false;
                _mask.autoGenerateMips = false;
                if (!_mask.Create())
                {
                    throw new InvalidOperationException("Character mask creation failed.");
                }
            }
            left = left / PixelsPerUnit;
            bottom = bottom / PixelsPerUnit;
            float right = left + width / PixelsPerUnit;
            float top = bottom + height / PixelsPerUnit;
            _commands.Clear();
            _commands.SetRenderTarget(_mask);
            _commands.ClearRenderTarget(false, true, Color.clear);
            // The ortho depth range covers the farthest part on either side of the plane plus one
            // unit, so no part is clipped.
            float depth = Math.Max(Math.Abs(min.z), Math.Abs(max.z)) + 1f;
            _commands.SetViewProjectionMatrices(Matrix4x4.identity, Matrix4x4.Ortho(left, right, bottom, top, -depth, depth));
            // Draws every visible part with its cached mesh and matrix into the same transparent
            // target, so overlapping alpha lands on the same pixels instead of stacking outlines.
            foreach (Part part in _parts)
            {
                if (!part.Visible)
                {
                    continue;
                }
                _properties.Clear();
                _properties.SetTexture("_MainTex", part.Sprite.texture);
                _commands.DrawMesh(part.Mesh, part.Matrix, _maskMaterial, 0, 0, _properties);
            }
            // Restores the previously active render texture after execution, even if execution
            // throws.
            RenderTexture previous = RenderTexture.active;
            try
            {
                UnityEngine.Graphics.ExecuteCommandBuffer(_commands);
            }
            finally
            {
                RenderTexture.active = previous;
            }
            _outlineMaterial.mainTexture = _mask;
            _quad.Clear();
            // The quad covers exactly the mask rectangle in the same space, with matching UV
            // corners, so each mask pixel appears where its sprite was drawn.
            _quad.vertices = new Vector3[]
            {
                new Vector3(left, bottom, 0f),
                new Vector3(left, top, 0f),
                new Vector3(right, top, 0f),
                new Vector3(right, bottom, 0f)
            };
            _quad.uv = new Vector2[]
            {
                new Vector2(0f, 0f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f),
                new Vector2(1f, 0f)
            };
            _quad.triangles = new int[] { 0, 1, 2, 0, 2, 3 };
            _quad.RecalculateBounds();
            // The flag is cleared only after a full rebuild; an exception above leaves the mask
            // marked stale.
            _dirty = false;
        }

        private void Hide()
        {
            if (_visual != null)
            {
                _visual.SetActive(false);
            }
        }

        /// <summary>
        /// Unsubscribes all parts and forgets the root, so the next Draw rebuilds from scratch. The
        /// shared objects and the mask are kept.
        /// </summary>
        internal void Clear()
        {
            foreach (Part part in _parts)
            {
                Release(part);
            }
            _parts.Clear();
            _target = null;
            _dirty = true;
            Hide();
        }

        private static void Release(Part part)
        {
            // ReferenceEquals tests the reference itself, bypassing any overloaded equality, so
            // the handler is removed whenever a source reference is still held.
            if (!ReferenceEquals(part.Source, null))
            {
                part.Source.OnMeshGenerated -= part.Changed;
            }
        }

        private void ReleaseMask()
        {
            if (_mask != null)
            {
                _mask.Release();
                UnityEngine.Object.Destroy(_mask);
                _mask = null;
            }
        }

        /// <summary>
        /// Clears the parts, then destroys every object this instance created. _nativeMaterial is
        /// only forgotten, because it was passed in rather than created here.
        /// </summary>
        public void Dispose()
        {
            Clear();
            ReleaseMask();
            if (_commands != null) _commands.Release();
            _commands = null;
            if (_quad != null) UnityEngine.Object.Destroy(_quad);
            if (_maskMaterial != null) UnityEngine.Object.Destroy(_maskMaterial);
            if (_outlineMaterial != null) UnityEngine.Object.Destroy(_outlineMaterial);
            if (_visual != null) UnityEngine.Object.Destroy(_visual);
            _visual = null;
            _nativeMaterial = null;
        }

        /// <summary>
        /// Returns the smallest area that ScreenHover.TryHit reports across the player's active
        /// renderers. It returns false, with area left at float.MaxValue, when nothing hits or the
        /// root is missing or inactive.
        /// </summary>
        internal static bool Hit(Player player, Camera camera, out float area)
        {
            area = float.MaxValue;
            Transform root = Graphics(player);
            if (root == null || !root.gameObject.activeInHierarchy)
            {
                return false;
            }
            bool any = false;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(false))
            {
                float current;
                if (ScreenHover.TryHit(camera, renderer, out current))
                {
                    area = Math.Min(area, current);
                    any = true;
                }
            }
            return any;
        }
    }

    /// <summary>
    /// Execution order 12005 makes LateUpdate run after components with lower order values in the
    /// same frame.
    /// </summary>
    [DefaultExecutionOrder(12005)]
    public sealed class CharacterInteractionOutline : MonoBehaviour
    {
        private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// These private PlayerInteractions fields hold the native outline material and the native
        /// outline generator. If either field is absent, LateUpdate throws once it finds a target,
        /// which disables the feature.
        /// </summary>
        private static readonly FieldInfo MaterialField = typeof(PlayerInteractions).GetField("shader", Hidden);
        private static readonly FieldInfo OutlineField = typeof(PlayerInteractions).GetField("outline", Hidden);
        private CharacterOutline _outline;
        private Component _target;
        /// <summary>
        /// Once an exception sets this flag, LateUpdate does nothing for the rest of the
        /// component's life.
        /// </summary>
        private bool _failed;

        /// <summary>
        /// Holds the character currently outlined by this component, or null.
        /// </summary>
        internal static Component Current { get; private set; }

        private void LateUpdate()
        {
            if (_failed)
            {
                return;
            }
            try
            {
                Player local = Player.Instance;
                BedRuntime runtime = BedRuntime.Instance;
                if (local == null || !local.IsOwner || local.IsMainMenuPlayer)
                {
                    Clear();
                    return;
                }
                // While the player gift UI is open, the native outline of a targeted player is
                // still hidden, but no replacement is drawn.
                if (runtime != null && runtime.PlayerGiftUiOpen)
                {
                    PlayerInteractions ui = local.Interactions;
                    IInteractable shownInteractable = ui == null ? null : ui.FirstInteractable;
                    Transform shown = shownInteractable == null ? null : shownInteractable.InteractionPoint.transform;
                    if (shown != null && shown.GetComponent<Player>() != null && OutlineField != null)
                    {
                        MeshGenerator generator = OutlineField.GetValue(ui) as MeshGenerator;
                        if (generator != null)
                        {
                            generator.gameObject.SetActive(false);
                        }
                    }
                    Clear();
                    return;
                }
                // An open UI, text entry, a cutscene, a scene transition or prompt suppression
                // removes the outline.
                if (GameplayGate.GameUiOpen ||
                    GameplayGate.TextInput ||
                    SittingRuntime.HideSittingPrompts ||
                    (runtime != null && (runtime.SuppressSceneInteractions || runtime.HideRestPrompts)) ||
                    Cutscene.Active || GameManager.SceneTransitioning)
                {
                    Clear();
                    return;
                }
                PlayerInteractions interactions = local.Interactions;
                IInteractable interactable = interactions == null ? null : interactions.FirstInteractable;
                Transform candidate = interactable == null ? null : interactable.InteractionPoint.transform;
                Player player = candidate == null ? null : candidate.GetComponent<Player>();
                // Any targeted player other than the local one is eligible; an NPC is eligible
                // only when it is temporary and its name starts with the given prefix, compared
                // ordinally.
                Component target = player;
                if (player == null && candidate != null)
                {
                    NPCAI npc = candidate.GetComponent<NPCAI>();
                    if (npc != null && npc.temporary && npc.name != null && npc.name.StartsWith("MelveLin Goodnight ", StringComparison.Ordinal))
                    {
                        target = npc;
                    }
                }
                // The local player is never outlined, and a player without animation layers has no
                // drawing root.
                if (target == null || target == local || player != null && player.AnimationLayers == null)
                {
                    Clear();
                    return;
                }
                if (MaterialField == null || OutlineField == null)
                {
                    throw new MissingFieldException("Native character outline bindings changed.");
                }
                if (_outline == null)
                {
                    _outline = new CharacterOutline(transform);
                }
                _target = target;
                // Deactivates the native outline generator every frame so it cannot reappear
                // alongside this silhouette.
                MeshGenerator suppressed = OutlineField.GetValue(interactions) as MeshGenerator;
                if (suppressed != null)
                {
                    suppressed.gameObject.SetActive(false);
                }
                // Current follows Draw's result, so it is null while the quad is hidden.
                Current = _outline.Draw(target, MaterialField.GetValue(interactions) as Material) ? target : null;
            }
            catch (Exception exception)
            {
                // Any exception disables the feature permanently and logs a single warning instead
                // of throwing every frame.
                _failed = true;
                Clear();
                Debug.LogWarning("Character outlines unavailable: " + exception);
            }
        }

        private void Clear()
        {
            if (_outline != null)
            {
                _outline.Clear();
            }
            // Current is static, so it is reset only while it still points at this component's
            // target.
            if (Current == _target)
            {
                Current = null;
            }
            _target = null;
        }

        private void OnDisable()
        {
            Clear();
        }

        /// <summary>
        /// Clears first, then Dispose destroys the created objects along with the component.
        /// </summary>
        private void OnDestroy()
        {
            Clear();
            if (_outline != null)
            {
                _outline.Dispose();
            }
        }
    }
}
