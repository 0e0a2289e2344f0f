/*
 * Moves a sort button into the strip of four chest transfer buttons, centred between the second
 * and third, and pushes the two pairs apart to make room for it. The constructor records the
 * transfer buttons' positions and every layout property of the sort button, including its parent
 * and sibling index. Place computes the new layout from those saved positions, so calling it again
 * does not move anything further. Dispose puts the transfer buttons and the sort button back as
 * they were recorded.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace MelveLin
{
    internal sealed class StashSortPlacement : IDisposable
    {
        private readonly RectTransform _sort;
        private readonly RectTransform _rail;
        private readonly RectTransform _originalParent;
        private readonly RectTransform[] _transfers;
        private readonly Vector2[] _positions;
        private readonly Vector2 _anchorMin;
        private readonly Vector2 _anchorMax;
        private readonly Vector2 _pivot;
        private readonly Vector2 _size;
        private readonly Vector3 _position;
        private readonly Vector3 _scale;
        private readonly Quaternion _rotation;
        private readonly int _sibling;

        /// <summary>
        /// The Button casts assume RectTransforms, and construction fails when the four transfer
        /// buttons do not share one RectTransform parent.
        /// </summary>
        internal StashSortPlacement(Button sort, Button sameToChest, Button sameToInventory, Button allToChest, Button allToInventory)
        {
            _sort = (RectTransform)sort.transform;
            _transfers = new[] {
                (RectTransform)sameToChest.transform,
                (RectTransform)sameToInventory.transform,
                (RectTransform)allToChest.transform,
                (RectTransform)allToInventory.transform
            };
            _rail = _transfers[0].parent as RectTransform;
            _positions = new Vector2[_transfers.Length];
            for (var i = 0; i < _transfers.Length; i++)
            {
                // The check runs for each button, so any one outside the strip stops construction.
                if (_rail == null || _transfers[i].parent != _rail) throw new InvalidOperationException("The native chest transfer strip is unavailable.");
                _positions[i] = _transfers[i].anchoredPosition;
            }
            _originalParent = _sort.parent as RectTransform;
            _sibling = _sort.GetSiblingIndex();
            _anchorMin = _sort.anchorMin;
            _anchorMax = _sort.anchorMax;
            _pivot = _sort.pivot;
            _size = _sort.sizeDelta;
            _position = _sort.anchoredPosition3D;
            _scale = _sort.localScale;
            _rotation = _sort.localRotation;
        }

        internal void Place()
        {
            var same = _transfers[1];
            var all = _transfers[2];
            var scale = Mathf.Abs(same.localScale.y);
            // The same button's bottom edge in strip space is its saved y plus its rect's yMin
            // times scale, for example -40 + (-15 × 1) = -55.
            var sameBottom = _positions[1].y + same.rect.yMin * scale;
            var allTop = _positions[2].y + all.rect.yMax * Mathf.Abs(all.localScale.y);
            var size = same.rect.size;
            // Slot height uses the same button's scale, while the all button's top edge uses its
            // own scale.
            var slotHeight = size.y * scale;
            var y = StashTabsLayout.SortPosition(sameBottom, allTop, slotHeight, out var shift);
            // The first two buttons move by shift and the last two by minus shift, always starting
            // from the saved positions.
            for (var i = 0; i < _transfers.Length; i++) _transfers[i].anchoredPosition = _positions[i] + new Vector2(0f, i < 2 ? shift : -shift);
            // Passing false keeps local values, so the layout copied next is read in strip space.
            _sort.SetParent(_rail, false);
            _sort.anchorMin = same.anchorMin;
            _sort.anchorMax = same.anchorMax;
            // With a centred pivot, the anchored position places the button's middle; x is halfway
            // between the second and third buttons, so saved x values of 10 and 30 give 20.
            _sort.pivot = new Vector2(.5f, .5f);
            _sort.localScale = same.localScale;
            _sort.localRotation = same.localRotation;
            // Sizing after copying the anchors makes the button match the same button's rect size
            // under those anchors.
            _sort.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x);
            _sort.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.y);
            _sort.anchoredPosition = new Vector2((_positions[1].x + _positions[2].x) / 2f, y);
        }

        public void Dispose()
        {
            // Transfer buttons are reset even when the sort button or its first parent is gone.
            for (var i = 0; i < _transfers.Length; i++) if (_transfers[i] != null) _transfers[i].anchoredPosition = _positions[i];
            if (_sort == null || _originalParent == null) return;
            _sort.SetParent(_originalParent, false);
            // The sibling index is set after reparenting so the button returns to its first draw
            // order.
            _sort.SetSiblingIndex(_sibling);
            _sort.anchorMin = _anchorMin;
            _sort.anchorMax = _anchorMax;
            _sort.pivot = _pivot;
            _sort.sizeDelta = _size;
            _sort.anchoredPosition3D = _position;
            _sort.localRotation = _rotation;
            _sort.localScale = _scale;
        }
    }
}
