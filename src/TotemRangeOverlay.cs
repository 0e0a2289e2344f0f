/*
 * Draws one range sprite over a hovered scarecrow, reusing a placeable's secondary preview sprite.
 * Show checks the scarecrow and player state and picks a sprite source through Preview. On first
 * use it builds a hidden root with a child SpriteRenderer under the given parent, then positions
 * and activates it. Validate reruns Show for the last target, and Clear hides the overlay. An
 * exception in Show sets a permanent failed flag, hides the overlay and reports through the
 * callback; after that, or after Dispose, Show does nothing.
 */
using System;
using UnityEngine;
using Wish;

namespace MelveLin
{
    /// <summary>Replay the game's own placement-range sprite over one inspected plot scarecrow.</summary>
    internal sealed class TotemRangeOverlay : IDisposable
    {
        private readonly Transform _parent;
        private readonly Action<Exception> _report;
        private GameObject _root;
        private SpriteRenderer _renderer;
        private Scarecrow _target;
        /// <summary>
        /// Once set, Show returns at once for the lifetime of this object.
        /// </summary>
        private bool _failed;
        private bool _disposed;

        internal TotemRangeOverlay(Transform parent, Action<Exception> report)
        {
            _parent = parent;
            _report = report;
        }

        // A placed Scarecrow may lose its copied range sprite. Only an acquired equivalent
        // placeable with the same item and supported range is a safe source.
        private static Placeable Preview(Scarecrow target)
        {
            ItemData placed = ObjectNames.PlacedItem(target);
            // Prefers the placeable from the placed item data, but only when its exemplar
            // scarecrow has the same range. A range mismatch returns null without trying the
            // target's own placeable.
            if (placed != null && placed.id == target.id && placed.useItem != null)
            {
                Placeable placeable = placed.useItem as Placeable;
                Scarecrow exemplar = placeable == null ? null : placeable.Decoration as Scarecrow;
                if (exemplar == null || exemplar.range != target.range)
                {
                    return null;
                }
                if (placeable._secondaryPreviewSprite != null)
                {
                    return placeable;
                }
            }
            Placeable direct = target.placeable;
            if (direct == null || direct._secondaryPreviewSprite == null)
            {
                return null;
            }
            ItemData item = direct._itemData;
            // Accepts the target's own placeable when either ID is unknown (0 or less) or both IDs
            // agree. For example, item ID 5 on a target with ID 7 is rejected.
            return target.id <= 0 || item == null || item.id <= 0 || item.id == target.id ? direct : null;
        }

        /// <summary>Build and show one color-only range overlay above the tile scarecrow.</summary>
        internal void Show(Decoration hovered)
        {
            if (_failed || _disposed)
            {
                return;
            }
            try
            {
                Scarecrow scarecrow = hovered as Scarecrow;
                Player player = Player.Instance;
                // Any failed condition hides the overlay and forgets the target.
                if (scarecrow == null || scarecrow.range <= 0 || !ObjectPicker.IsUsable(scarecrow)
                    || player == null || !player.IsOwner || player.IsMainMenuPlayer
                    || player.Camera == null || !player.gameObject.activeInHierarchy || player.Dying
                    || player.Sleeping || OverlaySceneGate.Hidden
                    || MouseVisualManager.UsingController)
                {
                    Clear();
                    return;
                }

                Placeable placeable = Preview(scarecrow);
                if (placeable == null)
                {
                    Clear();
                    return;
                }
                // Built once and reused. The root stays inactive until it is positioned.
                if (_root == null)
                {
                    _root = new GameObject("Brivaria QoL Totem Range");
                    _root.SetActive(false);
                    _root.transform.SetParent(_parent, false);
                    GameObject spriteObject = new GameObject("Native placement range");
                    spriteObject.transform.SetParent(_root.transform, false);
                    _renderer = spriteObject.AddComponent<SpriteRenderer>();
                    // Sorts behind sprites at the default order 0 on the same sorting layer.
                    _renderer.sortingOrder = -1;
                    // Stay subordinate to the game's preview and read through its translucent fill.
                    _renderer.color = new Color(1f, 1f, 1f, 0.67f);
                    _root.transform.rotation = Quaternion.Euler(-45f, 0f, 0f);
                    _root.transform.localScale = Vector3.one;
                }

                Vector2 offset = placeable.previewOffset;
                Vector3Int tile = scarecrow.Position;
                // Example: tile (12, 6) with a zero offset gives (2, 6 / 6 × 1.4142135 − 6 =
                // −4.586, −6).
                Vector3 rootPosition = new Vector3(
                    tile.x / 6f + offset.x, tile.y / 6f * 1.4142135f - 6f + offset.y, -6f);
                Vector3 rendererPosition = new Vector3(-offset.x, -offset.y, 0f);
                // Transforms and the sprite are written only when their values change.
                if (_root.transform.position != rootPosition)
                {
                    _root.transform.position = rootPosition;
                }
                if (_renderer.transform.localPosition != rendererPosition)
                {
                    _renderer.transform.localPosition = rendererPosition;
                }
                if (_renderer.sprite != placeable._secondaryPreviewSprite)
                {
                    _renderer.sprite = placeable._secondaryPreviewSprite;
                }
                // Remembered so Validate can recheck the same scarecrow.
                _target = scarecrow;
                if (!_root.activeSelf)
                {
                    _root.SetActive(true);
                }
            }
            catch (Exception error)
            {
                // Hiding happens before reporting, so an exception inside the report callback
                // still leaves the overlay hidden.
                _failed = true;
                Clear();
                _report(error);
            }
        }

        /// <summary>Re-check the current scarecrow and hide the overlay when it no longer qualifies.</summary>
        internal void Validate()
        {
            if (_target != null)
            {
                Show(_target);
            }
            else
            {
                Clear();
            }
        }
        /// <summary>
        /// Only deactivates the root. The objects are kept for the next Show.
        /// </summary>
        internal void Clear()
        {
            _target = null;
            if (_root != null && _root.activeSelf)
            {
                _root.SetActive(false);
            }
        }

        /// <summary>
        /// Safe to call repeatedly. The first call hides and destroys the root, and later calls
        /// return at once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            Clear();
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
            }
            _root = null;
            _renderer = null;
        }
    }
}
