/*
 * Finds the farm tile under the local player's mouse and marks it with a copy of the game's
 * selection prefab, and can also tint the selection sprite of the held tool or seeds. TryGetTile
 * projects the mouse onto a tile through TryProjectTile, then checks what occupies the sub-tile
 * under the cursor. Show creates the marker under the parent on first use and then positions and
 * tints it. Two RendererTint instances each remember one renderer's original colour, so Restore
 * and HideMouse can undo the tool and mouse tints separately. Dispose hides both tints and
 * destroys the marker.
 */
using System;
using System.Reflection;
using UnityEngine;
using Wish;

namespace MelveLin
{
    internal sealed class NativePlotBorder : IDisposable
    {
        private readonly Transform _parent;
        /// <summary>
        /// Optional material that replaces the marker's shared material once, when the marker is
        /// first instantiated in Show.
        /// </summary>
        private readonly Material _ownedStyleMaterial;
        /// <summary>
        /// Multiplies the marker's x scale, and its y scale together with the 1.41421354 stretch.
        /// </summary>
        private readonly float _markerScale;
        /// <summary>
        /// Created lazily by Show. It stays null until the prefab is available, and is set back to
        /// null by Dispose.
        /// </summary>
        private GameObject _fallback;
        private SpriteRenderer _fallbackRenderer;
        /// <summary>
        /// The mouse marker and the tool sprite keep separate tint state, so restoring one never
        /// undoes the other.
        /// </summary>
        private readonly RendererTint _mouseTint = new RendererTint();
        private readonly RendererTint _toolTint = new RendererTint();
        /// <summary>
        /// Reflection handle for Tool's non-public _selection field. If the lookup finds nothing it
        /// is null, and TintTool then tints no tool.
        /// </summary>
        private static readonly FieldInfo ToolSelection =
            typeof(Tool).GetField("_selection",
                BindingFlags.Instance | BindingFlags.NonPublic);

        internal NativePlotBorder(Transform parent, Material styleMaterial = null,
            float markerScale = 1f)
        {
            _parent = parent;
            _ownedStyleMaterial = styleMaterial;
            _markerScale = markerScale;
        }

        /// <summary>
        /// True when the tile is farmable, already farm, hoed or watered, or holds an active crop.
        /// Any non-crop decoration under the cursor makes it false, even on farmable ground.
        /// </summary>
        internal static bool TryGetTile(Player player, out Vector2Int tile)
        {
            Vector2 mouse;
            if (!TryProjectTile(player, out tile, out mouse)) return false;

            // TryProjectTile has already returned false when this instance is null, so game is not
            // checked again.
            GameManager game = SingletonBehaviour<GameManager>.Instance;
            TileManager tiles = SingletonBehaviour<TileManager>.Instance;
            if (tiles == null) return false;

            // Sub-tiles are six per tile. For example, mouse (10.4, 3.9) gives tile (10, 3) and
            // sub-tile (62, 23).
            Vector3Int subTile = new Vector3Int(Mathf.FloorToInt(mouse.x * 6f),
                Mathf.FloorToInt(mouse.y * 6f), 0);
            Decoration occupant = game.GetObjectSubTile(subTile);
            if (occupant != null && !(occupant is Crop)) return false;

            return game.IsFarmableDataTile(tile) || tiles.IsFarmOrHoedOrWatered(tile) ||
                   (occupant is Crop && occupant.gameObject.activeInHierarchy);
        }

        internal static bool TryProjectTile(Player player, out Vector2Int tile)
        {
            Vector2 mouse;
            return TryProjectTile(player, out tile, out mouse);
        }

        private static bool TryProjectTile(Player player, out Vector2Int tile,
            out Vector2 mouse)
        {
            // Both outs are set first, so every early return leaves them at their defaults.
            tile = default(Vector2Int);
            mouse = default(Vector2);
            // Rejects any state without a usable local player view: no owning player or camera,
            // dying, sleeping, a scene transition, controller input, or a cutscene.
            if (player == null || !player.IsOwner || player.IsMainMenuPlayer ||
                player.Camera == null || !player.gameObject.activeInHierarchy ||
                player.Dying || player.Sleeping || GameManager.SceneTransitioning ||
                MouseVisualManager.UsingController || Cutscene.Active ||
                Cutscene.WithinMultipartCutscene) return false;
            if (SingletonBehaviour<GameManager>.Instance == null) return false;

            mouse = Utilities.MousePositionFloat(0.75f);
            // Non-finite coordinates and magnitudes above one million are refused, which keeps the
            // FloorToInt results within int range.
            if (float.IsNaN(mouse.x) || float.IsNaN(mouse.y) ||
                float.IsInfinity(mouse.x) || float.IsInfinity(mouse.y) ||
                Math.Abs(mouse.x) > 1000000f || Math.Abs(mouse.y) > 1000000f)
                return false;

            // Flooring, not truncation, so -0.2 maps to tile -1 rather than 0.
            tile = new Vector2Int(Mathf.FloorToInt(mouse.x), Mathf.FloorToInt(mouse.y));
            return true;
        }

        internal void TintTool(Player player, BorderTint tint)
        {
            // Undoes the previous tool tint first, since the held item and its renderer may have
            // changed since the last call.
            Restore();
            UseItem item = player.UseItem;
            Tool tool = item as Tool;
            Seeds seeds = item as Seeds;
            // Tools expose their selection only through the reflected private field, while Seeds
            // expose _selection directly. Any other item yields null, and nothing is tinted.
            GameObject selection = tool != null && ToolSelection != null ?
                ToolSelection.GetValue(tool) as GameObject :
                seeds != null ? seeds._selection : null;
            if (selection != null && item.isActiveAndEnabled)
            {
                SpriteRenderer renderer =
                    selection.GetComponent<SpriteRenderer>();
                _toolTint.Apply(renderer, tint);
            }
        }

        internal void Show(Vector2Int tile, BorderTint tint)
        {
            if (_fallback == null)
            {
                Prefabs prefabs = SingletonBehaviour<Prefabs>.Instance;
                // Returns quietly while the prefab is not yet available, so later calls can retry
                // creating the marker.
                if (prefabs == null || prefabs.Selection == null) return;
                // A prefab without a sprite renderer throws here, before anything is instantiated.
                if (prefabs.Selection.GetComponent<SpriteRenderer>() == null)
                    throw new InvalidOperationException(
                        "The native plot selection prefab has no sprite renderer.");
                _fallback = UnityEngine.Object.Instantiate(prefabs.Selection, _parent);
                _fallback.name = "Brivaria QoL Native Plot Selection";
                _fallbackRenderer = _fallback.GetComponent<SpriteRenderer>();
                if (_ownedStyleMaterial != null)
                    _fallbackRenderer.sharedMaterial = _ownedStyleMaterial;
            }
            // The tile centre's y is stretched by 1.41421354, the same factor used for the
            // marker's y scale. For example, tile (3, 4) centres at (3.5, 6.364).
            Vector3 center = new Vector3(tile.x + 0.5f,
                (tile.y + 0.5f) * 1.41421354f, 0.0f);
            float depth = SingletonBehaviour<GameManager>.Instance
                .Depth((Vector2)center, false);
            // The depth from GameManager.Depth, less 0.25, is added to both y and z.
            _fallback.transform.position = center +
                new Vector3(0.0f, depth - 0.25f, depth - 0.25f);
            _fallback.transform.rotation = Quaternion.identity;
            _fallback.transform.localScale = new Vector3(_markerScale,
                1.41421354f * _markerScale, 1.0f);
            // Sets the drawn size to 1.25 units, which applies to sliced or tiled sprites, before
            // the transform scale.
            _fallbackRenderer.size = Vector2.one * 1.25f;
            _fallback.SetActive(true);
            // Reapplied on every Show. Apply restores the previous tint first, so tints never
            // stack.
            _mouseTint.Apply(_fallbackRenderer, tint);
        }

        internal void TintMouse(BorderTint tint)
        {
            // Before the first Show the renderer is null, so Apply only restores and returns.
            _mouseTint.Apply(_fallbackRenderer, tint);
        }

        private static Color Tint(Color native, BorderTint tint)
        {
            // Multiplies each channel. For example, white tinted by (1, 0.5, 0.5, 1) becomes (1,
            // 0.5, 0.5, 1).
            return new Color(native.r * tint.R, native.g * tint.G,
                native.b * tint.B, native.a * tint.A);
        }

        internal void Restore()
        {
            // Only the tool tint is undone here. The mouse marker keeps its tint until HideMouse.
            _toolTint.Restore();
        }

        internal void HideMouse()
        {
            _mouseTint.Restore();
            if (_fallback != null) _fallback.SetActive(false);
        }

        internal void Hide()
        {
            Restore();
            HideMouse();
        }

        public void Dispose()
        {
            Hide();
            // Hide runs first so both renderers get their colours back before the marker is
            // destroyed.
            if (_fallback != null) UnityEngine.Object.Destroy(_fallback);
            _fallback = null;
            _fallbackRenderer = null;
        }

        /// <summary>
        /// Tints one renderer at a time and remembers exactly what it changed, so Restore can put
        /// it back.
        /// </summary>
        private sealed class RendererTint
        {
            private static readonly int ColorProperty = Shader.PropertyToID("_Color");
            private SpriteRenderer _renderer;
            private MaterialPropertyBlock _original;
            private MaterialPropertyBlock _applied;
            private Color _originalVertexColor;
            /// <summary>
            /// Records which path Apply took, so Restore undoes the matching change.
            /// </summary>
            private bool _materialColor;

            internal void Apply(SpriteRenderer renderer, BorderTint tint)
            {
                Restore();
                // A null renderer or the native tint leaves nothing recorded, so the next Restore
                // does nothing.
                if (renderer == null || tint.Same(BorderTint.Native)) return;
                _renderer = renderer;
                Material material = renderer.sharedMaterial;
                _materialColor = material != null &&
                    material.HasProperty(ColorProperty);
                if (_materialColor)
                {
                    // The two property blocks are allocated once and reused on every later Apply.
                    if (_original == null)
                    {
                        _original = new MaterialPropertyBlock();
                        _applied = new MaterialPropertyBlock();
                    }
                    // Both blocks are read from the renderer. _original is kept for Restore, and
                    // _applied keeps the other overrides while its colour is replaced.
                    renderer.GetPropertyBlock(_original);
                    renderer.GetPropertyBlock(_applied);
                    // An existing per-renderer colour override takes precedence over the
                    // material's colour as the base to tint.
                    Color native = _original.HasColor(ColorProperty) ?
                        _original.GetColor(ColorProperty) :
                        material.GetColor(ColorProperty);
                    _applied.SetColor(ColorProperty, Tint(native, tint));
                    renderer.SetPropertyBlock(_applied);
                }
                else
                {
                    // Materials without _Color are tinted through the sprite's vertex colour
                    // instead.
                    _originalVertexColor = renderer.color;
                    renderer.color = Tint(_originalVertexColor, tint);
                }
            }

            internal void Restore()
            {
                if (_renderer != null)
                {
                    if (_materialColor)
                        _renderer.SetPropertyBlock(_original.isEmpty ? null : _original);
                    else
                        _renderer.color = _originalVertexColor;
                }
                // Cleared so that a repeated Restore does nothing.
                _renderer = null;
            }
        }
    }
}
