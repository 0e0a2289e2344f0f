/*
 * Rebuilds a chest's native slot grid as a larger fixed grid. The constructor measures the native
 * layout while the original slots still exist: the bounding box of every slot's corners in grid
 * space, one slot's size, and that box as anchor fractions of the grid. Build then destroys all
 * but one slot, clones that one capacity times into a new child area and lays them out in 15 rows
 * of 16 or 12 columns. It scales the tiles to fit the measured span plus a vertical extension and
 * snaps them to whole screen pixels on screen-space canvases. MeasureGrowth separately works out
 * how much room the panel has on screen above and below.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Wish;

namespace MelveLin {
    internal sealed class StashExpandedGrid {
        private readonly Rect _anchors;
        private readonly Vector2 _slotSize;
        private readonly Vector2 _span;

        /// <summary>
        /// native.Items must hold at least one entry and every entry needs a slot, because Items[0]
        /// and data.slot are read without checks.
        /// </summary>
        internal StashExpandedGrid(RectTransform grid, Inventory native) {
            Rect area = grid.rect;
            Vector3[] corners = new Vector3[4];
            Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            Vector2 max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            foreach (SlotItemData data in native.Items) {
                RectTransform rect = (RectTransform)data.slot.transform;
                rect.GetWorldCorners(corners);
                foreach (Vector3 world in corners) {
                    Vector2 local = grid.InverseTransformPoint(world);
                    min = Vector2.Min(min, local); max = Vector2.Max(max, local);
                }
            }
            _slotSize = ((RectTransform)native.Items[0].slot.transform).rect.size; _span = max - min;
            // Anchors are fractions of the grid rect; e.g. xMin -200, width 400 and min.x -150
            // give 0.125. On a zero-sized grid _anchors stays all zero, which makes Build throw.
            if (area.width > 0f && area.height > 0f)
                _anchors = Rect.MinMaxRect((min.x - area.xMin) / area.width, (min.y - area.yMin) / area.height,
                                           (max.x - area.xMin) / area.width, (max.y - area.yMin) / area.height);
        }

        /// <summary>
        /// Returns default, meaning no growth, for a world-space canvas or an unparented UI.
        /// Otherwise it converts the free screen space above the panel top and below its bottom
        /// into panel units for StashTabsLayout.ExpandedGrowth.
        /// </summary>
        internal static StashPanelGrowth MeasureGrowth(RectTransform panel, Transform ui, Vector2 restPosition,
                                                       RectTransform header) {
            Canvas canvas = panel.GetComponentInParent<Canvas>(true);
            if (canvas == null || ui.parent == null) return default(StashPanelGrowth);
            canvas = canvas.rootCanvas;
            if (canvas.renderMode == RenderMode.WorldSpace) return default(StashPanelGrowth);
            Camera camera = canvas.renderMode == RenderMode.ScreenSpaceCamera ? canvas.worldCamera : null;
            // The world offset from the UI's current local position to restPosition, added to
            // measured points so the result is as if the UI were already at rest.
            Vector3 settlement = ui.parent.TransformVector((Vector3)restPosition - ui.localPosition);
            Vector3 world = panel.TransformPoint(new Vector3(panel.rect.center.x, panel.rect.yMin, 0f)) + settlement;
            Vector2 low = RectTransformUtility.WorldToScreenPoint(camera, world),
                    high = RectTransformUtility.WorldToScreenPoint(camera, world + panel.TransformVector(Vector3.up));
            // Screen pixels covered by one panel-local unit upward; a flipped or collapsed mapping
            // gives 0 or less and means no growth.
            float pixelsPerCanvasUnit = high.y - low.y;
            if (pixelsPerCanvasUnit <= 0f) return default(StashPanelGrowth);
            float panelTop = low.y + panel.rect.height * pixelsPerCanvasUnit;
            // An active header that reaches above the panel raises the effective top, so the
            // growth above is measured from the header.
            if (header != null && header.gameObject.activeInHierarchy) {
                Vector3 headerTop = header.TransformPoint(new Vector3(header.rect.center.x, header.rect.yMax, 0f)) + settlement;
                panelTop = Mathf.Max(panelTop, RectTransformUtility.WorldToScreenPoint(camera, headerTop).y);
            }
            Rect screen = canvas.pixelRect;
            // Falls back to the full screen when the canvas reports no pixel height.
            if (screen.height <= 0f) screen = new Rect(0f, 0f, Screen.width, Screen.height);
            return StashTabsLayout.ExpandedGrowth(panel.rect.height, (screen.yMax - panelTop) / pixelsPerCanvasUnit,
                                                  (low.y - screen.yMin) / pixelsPerCanvasUnit);
        }

        internal void Build(RectTransform grid, int capacity, float extension) {
            // Any zero measurement from the constructor means the layout cannot be scaled, so it
            // fails before any slot is destroyed.
            if (_span.x <= 0f || _span.y <= 0f || _slotSize.x <= 0f || _slotSize.y <= 0f ||
                _anchors.width <= 0f || _anchors.height <= 0f) throw new InvalidOperationException("This chest's slot layout could not be expanded.");
            // 16 × 15 = 240 slots for a capacity of 240; any other capacity gets 12 columns, which
            // fills 180 slots.
            bool large = capacity == StashTabsData.LegacyExpandedCapacity;
            int expandedColumns = large ? StashTabsData.LegacyExpandedColumns : StashTabsData.ExpandedColumns;
            int rows = StashTabsData.ExpandedRows;
            Slot[] slots = grid.GetComponentsInChildren<Slot>(true);
            RectTransform template = (RectTransform)slots[0].transform;
            // Only the first slot survives as the template; the rest are removed at once so they
            // do not stay in the hierarchy until Destroy runs.
            for (int number = 1; number < slots.Length; number++) RemoveClone(slots[number].gameObject);
            LayoutGroup layout = grid.GetComponent<LayoutGroup>();
            // A layout group would override the manual anchoredPosition set below, so it is turned
            // off.
            if (layout != null) layout.enabled = false;
            RectTransform area = new GameObject("Expanded slots", typeof(RectTransform)).transform as RectTransform;
            area.gameObject.layer = grid.gameObject.layer; area.SetParent(grid, false);
            area.anchorMin = _anchors.min; area.anchorMax = _anchors.max;
            // The area covers the measured slot box, and both vertical edges are shifted by the
            // extension through GridAnchorShift.
            area.offsetMin = new Vector2(0f, StashTabsLayout.GridAnchorShift(0f, extension, extension, _anchors.yMin, false));
            area.offsetMax = new Vector2(0f, StashTabsLayout.GridAnchorShift(0f, extension, extension, _anchors.yMax, true));
            template.SetParent(area, false);
            float areaHeight = _span.y + extension;
            float scale = StashTabsLayout.ExpandedScale(_span.x, areaHeight, _slotSize.x, _slotSize.y,
                                                        expandedColumns, rows);
            Canvas canvas = area.GetComponentInParent<Canvas>(true);
            if (canvas != null) canvas = canvas.rootCanvas;
            Camera camera = canvas != null && canvas.renderMode == RenderMode.ScreenSpaceCamera ? canvas.worldCamera : null;
            bool pixelAligned = canvas != null && canvas.renderMode != RenderMode.WorldSpace;
            if (pixelAligned) {
                Vector2 screenTile = RectTransformUtility.WorldToScreenPoint(camera, area.TransformPoint(Vector3.zero));
                Vector2 screenNextColumn = RectTransformUtility.WorldToScreenPoint(camera, area.TransformPoint(Vector3.right * (_slotSize.x * scale)));
                float screenPixels = (screenNextColumn - screenTile).magnitude;
                // Floors the on-screen width of one tile to whole pixels, e.g. 37.6 px gives scale
                // × 37/37.6. The 1e-3 tolerance keeps a value like 37.9995 at 38 instead of 37.
                if (screenPixels >= 1f) scale *= Mathf.Floor(screenPixels + 1e-3f) / screenPixels;
            }
            Vector2 tile = _slotSize * scale;
            for (int number = 0; number < capacity; number++) {
                // The template becomes slot 0, so capacity ends up being the exact slot count.
                RectTransform picked = number == 0 ? template : UnityEngine.Object.Instantiate(template, area, false);
                picked.SetSiblingIndex(number);
                picked.anchorMin = picked.anchorMax = picked.pivot = new Vector2(0.5f, 0.5f);
                picked.sizeDelta = _slotSize; picked.localScale = new Vector3(scale, scale, 1f);
                Vector2 local = new Vector2(
                    StashTabsLayout.ExpandedPosition(_span.x, tile.x, number % expandedColumns, expandedColumns),
                    -StashTabsLayout.ExpandedPosition(areaHeight, tile.y, number / expandedColumns, rows));
                picked.anchoredPosition = pixelAligned ? AlignToPixels(area, camera, local, tile * 0.5f) : local;
                Selectable selectable = picked.GetComponent<Selectable>();
                // Clones carry the template's navigation, so automatic navigation is set to work
                // across the new grid.
                if (selectable != null) selectable.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            }
        }

        /// <summary>
        /// Rounds the tile's lower-left corner to whole screen pixels and maps it back, so edges
        /// fall on pixel boundaries. If the point cannot be mapped, the unaligned center is kept.
        /// </summary>
        private static Vector2 AlignToPixels(RectTransform area, Camera camera, Vector2 center, Vector2 halfTile) {
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(camera, area.TransformPoint(center - halfTile));
            screen = new Vector2(Mathf.Round(screen.x), Mathf.Round(screen.y));
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(area, screen, camera, out local)) return center;
            return local + halfTile;
        }

        internal static void RemoveClone(GameObject clone) {
            // Destroy takes effect later, so the clone is disabled and detached first to stop it
            // counting in this frame's child and sibling lookups.
            clone.SetActive(false); clone.transform.SetParent(null, false); UnityEngine.Object.Destroy(clone);
        }
    }
}
