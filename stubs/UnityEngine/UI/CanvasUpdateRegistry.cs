// Stand-in for the game engine's UnityEngine.UI.CanvasUpdateRegistry; not the engine's code.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    // Elements marked dirty wait here until the canvases are about to render (Canvas.willRenderCanvases, raised by
    // Canvas.ForceUpdateCanvases): then the layout groups arrange their children, the layout elements run Prelayout,
    // Layout and PostLayout, and the graphic ones PreRender and LatePreRender, each element once.
    public class CanvasUpdateRegistry
    {
        static CanvasUpdateRegistry s_Instance;
        readonly List<ICanvasElement> m_Layout = new List<ICanvasElement>(), m_Graphic = new List<ICanvasElement>();
        bool m_Performing;

        protected CanvasUpdateRegistry() { Canvas.willRenderCanvases += PerformUpdate; }
        public static CanvasUpdateRegistry instance => s_Instance ??= new CanvasUpdateRegistry();

        public static void RegisterCanvasElementForLayoutRebuild(ICanvasElement element) => TryRegisterCanvasElementForLayoutRebuild(element);
        public static bool TryRegisterCanvasElementForLayoutRebuild(ICanvasElement element)
        {
            if (element == null || instance.m_Layout.Contains(element)) return false;
            instance.m_Layout.Add(element); return true;
        }
        public static void RegisterCanvasElementForGraphicRebuild(ICanvasElement element) => TryRegisterCanvasElementForGraphicRebuild(element);
        public static bool TryRegisterCanvasElementForGraphicRebuild(ICanvasElement element)
        {
            if (element == null || instance.m_Performing || instance.m_Graphic.Contains(element)) return false;
            instance.m_Graphic.Add(element); return true;
        }
        public static void UnRegisterCanvasElementForRebuild(ICanvasElement element)
        {
            if (instance.m_Performing) return;
            instance.m_Layout.Remove(element); instance.m_Graphic.Remove(element);
        }
        /// <summary>
        /// Both queries read the one flag, which stays set for the whole update, so each is true
        /// during the layout and the graphic passes alike; Unity keeps separate layout and graphic
        /// flags.
        /// </summary>
        public static bool IsRebuildingLayout() => instance.m_Performing;
        public static bool IsRebuildingGraphics() => instance.m_Performing;

        static bool Alive(ICanvasElement e) => e != null && !e.IsDestroyed() && (!(e is Behaviour b) || b.isActiveAndEnabled);

        void PerformUpdate()
        {
            if (m_Performing) return;
            m_Performing = true;
            try
            {
                LayoutGroup.ArrangeAll();
                ICanvasElement[] layout = m_Layout.ToArray(); m_Layout.Clear();
                // Layout elements run in the order they were queued, with no sort by hierarchy
                // depth, which Unity applies so parents rebuild before children.
                for (int u = (int)CanvasUpdate.Prelayout; u <= (int)CanvasUpdate.PostLayout; u++)
                    foreach (ICanvasElement e in layout) if (Alive(e)) Run(e, (CanvasUpdate)u);
                foreach (ICanvasElement e in layout) if (Alive(e)) e.LayoutComplete();
                ICanvasElement[] graphic = m_Graphic.ToArray(); m_Graphic.Clear();
                for (int u = (int)CanvasUpdate.PreRender; u <= (int)CanvasUpdate.LatePreRender; u++)
                    foreach (ICanvasElement e in graphic) if (Alive(e)) Run(e, (CanvasUpdate)u);
                foreach (ICanvasElement e in graphic) if (Alive(e)) e.GraphicUpdateComplete();
            }
            finally { m_Performing = false; }
        }
        static void Run(ICanvasElement e, CanvasUpdate u)
        {
            try { e.Rebuild(u); } catch (System.Exception ex) { Debug.LogException(ex); }
        }
    }
}
