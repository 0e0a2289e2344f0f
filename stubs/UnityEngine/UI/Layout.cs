// Stand-in for the game engine's UnityEngine.UI layout and mask components; not the engine's code.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    // Layout groups hold their settings and, while enabled, arrange their children whenever the canvases update
    // (Canvas.willRenderCanvases, through the CanvasUpdateRegistry), outer groups first. Children that are inactive
    // or whose LayoutElement ignores layout are skipped.
    public abstract class LayoutGroup : EventSystems.UIBehaviour
    {
        static readonly List<LayoutGroup> s_Enabled = new List<LayoutGroup>();
        RectOffset m_Padding = new RectOffset();
        protected LayoutGroup() { }
        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;
        public RectTransform rectTransform => transform as RectTransform;

        protected List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                RectTransform rt = rectTransform;
                if (rt == null) return list;
                for (int i = 0; i < rt.childCount; i++)
                    if (rt.GetChild(i) is RectTransform child && child.gameObject.activeInHierarchy)
                    {
                        LayoutElement e = child.GetComponent<LayoutElement>();
                        if (e == null || !e.isActiveAndEnabled || !e.ignoreLayout) list.Add(child);
                    }
                return list;
            }
        }

        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        protected override void OnEnable() { base.OnEnable(); if (!s_Enabled.Contains(this)) s_Enabled.Add(this); _ = CanvasUpdateRegistry.instance; }
        protected override void OnDisable() { s_Enabled.Remove(this); base.OnDisable(); }

        /// <summary>
        /// Every enabled group is arranged on every canvas update, sorted by hierarchy depth,
        /// whether or not anything changed; Unity arranges only layouts marked dirty through
        /// LayoutRebuilder, after computing the min, preferred and flexible sizes, which no group
        /// here reports.
        /// </summary>
        internal static void ArrangeAll()
        {
            var groups = new List<LayoutGroup>(s_Enabled);
            groups.RemoveAll(g => g == null || !g.isActiveAndEnabled);
            groups.Sort((a, b) => Depth(a.transform).CompareTo(Depth(b.transform)));
            foreach (LayoutGroup g in groups) { g.SetLayoutHorizontal(); g.SetLayoutVertical(); }
        }
        static int Depth(Transform t) { int d = 0; for (Transform p = t.parent; p != null; p = p.parent) d++; return d; }

        // Where the block of children starts on an axis: the leading padding plus the alignment's share of the room left.
        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float required = requiredSpaceWithoutPadding + (axis == 0 ? m_Padding.horizontal : m_Padding.vertical);
            float available = axis == 0 ? rectTransform.rect.width : rectTransform.rect.height;
            int a = (int)childAlignment;
            float alignment = axis == 0 ? (a % 3) * 0.5f : (a / 3) * 0.5f;
            return (axis == 0 ? m_Padding.left : m_Padding.top) + (available - required) * alignment;
        }
        // Puts a child at pos (from the left or top edge) with the given size along the axis.
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
        {
            if (rect == null) return;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            Vector2 sizeDelta = rect.sizeDelta, anchored = rect.anchoredPosition;
            if (axis == 0) { sizeDelta.x = size; anchored.x = pos + size * rect.pivot.x; }
            else { sizeDelta.y = size; anchored.y = -pos - size * (1f - rect.pivot.y); }
            rect.sizeDelta = sizeDelta;
            rect.anchoredPosition = anchored;
        }
    }

    /// <summary>
    /// The grid only places its children; unlike Unity's, it reports no preferred size for a parent
    /// layout or a ContentSizeFitter to use.
    /// </summary>
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft = 0, UpperRight = 1, LowerLeft = 2, LowerRight = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }

        int m_ConstraintCount = 2;
        protected GridLayoutGroup() { }
        public Corner startCorner { get; set; }
        public Axis startAxis { get; set; }
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get => m_ConstraintCount; set => m_ConstraintCount = Mathf.Max(1, value); }

        public override void SetLayoutHorizontal() => Arrange(0);
        public override void SetLayoutVertical() => Arrange(1);

        // Cells fill along the start axis from the start corner; the column (or row) count comes from the
        // constraint or, when flexible, from how many cells fit the rectangle.
        void Arrange(int axis)
        {
            RectTransform rt = rectTransform;
            if (rt == null) return;
            List<RectTransform> children = rectChildren;
            int n = children.Count;
            if (n == 0) return;
            Rect r = rt.rect;
            int cellsX, cellsY;
            if (constraint == Constraint.FixedColumnCount) { cellsX = m_ConstraintCount; cellsY = Mathf.CeilToInt(n / (float)cellsX); }
            else if (constraint == Constraint.FixedRowCount) { cellsY = m_ConstraintCount; cellsX = Mathf.CeilToInt(n / (float)cellsY); }
            else
            {
                cellsX = cellSize.x + spacing.x <= 0f ? int.MaxValue : Mathf.Max(1, Mathf.FloorToInt((r.width - padding.horizontal + spacing.x + 0.001f) / (cellSize.x + spacing.x)));
                cellsY = cellSize.y + spacing.y <= 0f ? int.MaxValue : Mathf.Max(1, Mathf.FloorToInt((r.height - padding.vertical + spacing.y + 0.001f) / (cellSize.y + spacing.y)));
            }
            int cornerX = (int)startCorner % 2, cornerY = (int)startCorner / 2;
            int perMain, actualX, actualY;
            if (startAxis == Axis.Horizontal) { perMain = cellsX; actualX = Mathf.Clamp(cellsX, 1, n); actualY = Mathf.Clamp(cellsY, 1, Mathf.CeilToInt(n / (float)perMain)); }
            else { perMain = cellsY; actualY = Mathf.Clamp(cellsY, 1, n); actualX = Mathf.Clamp(cellsX, 1, Mathf.CeilToInt(n / (float)perMain)); }
            var required = new Vector2(actualX * cellSize.x + (actualX - 1) * spacing.x, actualY * cellSize.y + (actualY - 1) * spacing.y);
            var start = new Vector2(GetStartOffset(0, required.x), GetStartOffset(1, required.y));
            for (int i = 0; i < n; i++)
            {
                int x, y;
                if (startAxis == Axis.Horizontal) { x = i % perMain; y = i / perMain; } else { x = i / perMain; y = i % perMain; }
                if (cornerX == 1) x = actualX - 1 - x;
                if (cornerY == 1) y = actualY - 1 - y;
                if (axis == 0) SetChildAlongAxis(children[i], 0, start.x + (cellSize.x + spacing.x) * x, cellSize.x);
                else SetChildAlongAxis(children[i], 1, start.y + (cellSize.y + spacing.y) * y, cellSize.y);
            }
        }
    }

    /// <summary>
    /// Only the fit modes are held: nothing resizes the rectangle to its content, as Unity's
    /// ContentSizeFitter does.
    /// </summary>
    public class ContentSizeFitter : EventSystems.UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }
        protected ContentSizeFitter() { }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public class LayoutElement : EventSystems.UIBehaviour
    {
        protected LayoutElement() { }
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    /// <summary>
    /// Nothing is clipped: Unity's Mask hides children outside its graphic through the stencil
    /// buffer.
    /// </summary>
    public class Mask : EventSystems.UIBehaviour
    {
        protected Mask() { }
        public bool showMaskGraphic { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    /// <summary>
    /// Children are not clipped to the rectangle as in Unity, and the padding is only stored.
    /// </summary>
    public class RectMask2D : EventSystems.UIBehaviour
    {
        protected RectMask2D() { }
        public Vector4 padding { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }
}
