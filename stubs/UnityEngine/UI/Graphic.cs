// Stand-in for the game engine's UnityEngine.UI Graphic, MaskableGraphic, VertexHelper and canvas-update types; not the engine's code.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }

    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);
        Transform transform { get; }
        void LayoutComplete();
        void GraphicUpdateComplete();
        bool IsDestroyed();
    }

    // Collects the vertices and triangles a graphic describes; FillMesh writes them into a Mesh. Nothing is drawn.
    public class VertexHelper : System.IDisposable
    {
        readonly List<Vector3> m_Positions = new List<Vector3>();
        readonly List<Color32> m_Colors = new List<Color32>();
        readonly List<Vector2> m_Uv0 = new List<Vector2>();
        readonly List<int> m_Indices = new List<int>();

        public VertexHelper() { }
        public int currentVertCount => m_Positions.Count;
        public int currentIndexCount => m_Indices.Count;
        public void Clear() { m_Positions.Clear(); m_Colors.Clear(); m_Uv0.Clear(); m_Indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) { m_Positions.Add(position); m_Colors.Add(color); m_Uv0.Add(uv0); }
        public void AddTriangle(int idx0, int idx1, int idx2) { m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2); }
        public void PopulateUIVertex(ref Vector3 position, ref Color32 color, int i) { position = m_Positions[i]; color = m_Colors[i]; }
        /// <summary>
        /// Only positions, the first UV set and the triangles reach the mesh; the colours gathered
        /// by AddVert are dropped, while Unity's FillMesh also writes colours, normals, tangents
        /// and further UV sets.
        /// </summary>
        public void FillMesh(Mesh mesh)
        {
            mesh.Clear();
            mesh.vertices = m_Positions.ToArray();
            mesh.uv = m_Uv0.ToArray();
            mesh.triangles = m_Indices.ToArray();
            mesh.RecalculateBounds();
        }
        public void Dispose() => Clear();
    }

    // A UI element with a colour and a rectangle. Marking it dirty queues it in the CanvasUpdateRegistry; its
    // Rebuild(PreRender) runs OnPopulateMesh and hands the mesh to the CanvasRenderer when the geometry is dirty.
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour, ICanvasElement
    {
        Color m_Color = Color.white;
        Material m_Material;
        bool m_RaycastTarget = true;
        Vector4 m_RaycastPadding;
        CanvasRenderer m_CanvasRenderer;
        Mesh m_WorkerMesh;
        bool m_VertsDirty = true, m_MaterialDirty = true, m_LayoutDirty = true;

        protected Graphic() { }

        public virtual Color color { get => m_Color; set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); } }
        public virtual Material material { get => m_Material; set { if (m_Material == value) return; m_Material = value; SetMaterialDirty(); } }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public Vector4 raycastPadding { get => m_RaycastPadding; set => m_RaycastPadding = value; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => gameObject != null ? GetComponentInParent<Canvas>() : null;
        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (m_CanvasRenderer is null || m_CanvasRenderer == null)
                    m_CanvasRenderer = GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
                return m_CanvasRenderer;
            }
        }
        /// <summary>
        /// Each graphic gets its own worker mesh, dropped again when cloned; in Unity the worker
        /// mesh is one static mesh shared by all graphics.
        /// </summary>
        protected Mesh workerMesh => m_WorkerMesh ??= new Mesh { name = "Shared UI Mesh" };
        internal bool verticesDirty => m_VertsDirty;

        internal override void OnCloned(Object original) { base.OnCloned(original); m_WorkerMesh = null; m_VertsDirty = m_MaterialDirty = m_LayoutDirty = true; }

        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        /// <summary>
        /// The graphic queues itself for a layout rebuild here; Unity instead marks its layout
        /// through LayoutRebuilder.
        /// </summary>
        public virtual void SetLayoutDirty() { m_LayoutDirty = true; if (IsActive()) CanvasUpdateRegistry.RegisterCanvasElementForLayoutRebuild(this); }
        public virtual void SetVerticesDirty() { m_VertsDirty = true; if (IsActive()) CanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(this); }
        public virtual void SetMaterialDirty() { m_MaterialDirty = true; if (IsActive()) CanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(this); }
        public virtual void SetNativeSize() { }

        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update == CanvasUpdate.Layout) m_LayoutDirty = false;
            if (update != CanvasUpdate.PreRender) return;
            if (m_VertsDirty) { UpdateGeometry(); m_VertsDirty = false; }
            // The material flag is only cleared: nothing hands the material to the CanvasRenderer,
            // as Unity's UpdateMaterial does.
            m_MaterialDirty = false;
        }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }

        protected virtual void UpdateGeometry()
        {
            var vh = new VertexHelper();
            // No IMeshModifier components get to change the vertices between OnPopulateMesh and
            // FillMesh, unlike in Unity.
            OnPopulateMesh(vh);
            vh.FillMesh(workerMesh);
            canvasRenderer.SetMesh(workerMesh);
        }

        // The default geometry: one quad over the rectangle in this graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            RectTransform rt = rectTransform;
            if (rt == null) return;
            Rect r = rt.rect;
            Color32 c = color;
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        protected override void OnEnable() { base.OnEnable(); SetAllDirty(); }
        protected override void OnDisable() { CanvasUpdateRegistry.UnRegisterCanvasElementForRebuild(this); base.OnDisable(); }
    }

    public abstract class MaskableGraphic : Graphic
    {
        protected MaskableGraphic() { }
        public bool maskable { get; set; } = true;
    }

    public class GraphicRaycaster : BaseRaycaster
    {
        protected GraphicRaycaster() { }
        public bool ignoreReversedGraphics { get; set; } = true;
    }
}
