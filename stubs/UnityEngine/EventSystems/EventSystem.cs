// Stand-in for the game engine's UnityEngine.EventSystems.EventSystem and raycaster base; not the engine's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.EventSystems
{
    // The first enabled event system is `current`. It keeps the selected object and tells the old and new
    // selections (ISelectHandler/IDeselectHandler) when it changes. Whether the pointer is over UI is the value the
    // host or a test set in StandIn.PointerOverGameObject: nothing is raycast.
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();
        GameObject m_Selected;
        bool m_Selecting;

        public static EventSystem current
        {
            get => s_Systems.Count > 0 ? s_Systems[0] : null;
            set { int i = s_Systems.IndexOf(value); if (i > 0) { s_Systems.RemoveAt(i); s_Systems.Insert(0, value); } }
        }

        public GameObject firstSelectedGameObject { get; set; }
        public GameObject currentSelectedGameObject => m_Selected;
        public bool alreadySelecting => m_Selecting;
        public bool sendNavigationEvents { get; set; } = true;
        public int pixelDragThreshold { get; set; } = 10;

        public bool IsPointerOverGameObject() => StandIn.PointerOverGameObject;
        public bool IsPointerOverGameObject(int pointerId) => StandIn.PointerOverGameObject;

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_Selecting) return;
            m_Selecting = true;
            try
            {
                if (selected == m_Selected) return;
                if (m_Selected != null)
                    foreach (IDeselectHandler h in m_Selected.GetComponents<IDeselectHandler>()) if (h is Behaviour b && b.isActiveAndEnabled) h.OnDeselect(pointer);
                m_Selected = selected;
                if (m_Selected != null)
                    foreach (ISelectHandler h in m_Selected.GetComponents<ISelectHandler>()) if (h is Behaviour b && b.isActiveAndEnabled) h.OnSelect(pointer);
            }
            finally { m_Selecting = false; }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_Systems.Contains(this)) s_Systems.Add(this);
        }
        protected override void OnDisable()
        {
            s_Systems.Remove(this);
            base.OnDisable();
        }

        // The per-frame tick: the current system drops a selection whose object is gone, and selects
        // firstSelectedGameObject when nothing is selected yet.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Update()
        {
            if (current != this) return;
            if (m_Selected is not null && m_Selected == null) m_Selected = null;
            if (m_Selected == null && firstSelectedGameObject != null && firstSelectedGameObject.activeInHierarchy)
                SetSelectedGameObject(firstSelectedGameObject);
        }

        public override string ToString() => "EventSystem selected: " + (m_Selected != null ? m_Selected.name : "none");
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public virtual Camera eventCamera => null;
    }
}
