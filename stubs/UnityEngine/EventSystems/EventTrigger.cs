// Stand-in for the game engine's UnityEngine.EventSystems.EventTrigger; not the engine's code.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    // Each handled event runs the callbacks of the entries whose eventID matches it, in list order.
    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler,
        IPointerClickHandler, ISelectHandler, IDeselectHandler, ISubmitHandler
    {
        [Serializable] public class TriggerEvent : UnityEvent<BaseEventData> { }

        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        List<Entry> m_Delegates;
        public List<Entry> triggers { get => m_Delegates ??= new List<Entry>(); set => m_Delegates = value; }

        protected EventTrigger() { }

        // An Instantiate copy gets its own entries with the persistent listeners only.
        internal override void OnCloned(Object original)
        {
            base.OnCloned(original);
            if (m_Delegates == null) return;
            var copy = new List<Entry>(m_Delegates.Count);
            foreach (Entry e in m_Delegates) copy.Add(e == null ? null : new Entry { eventID = e.eventID, callback = e.callback?.CopyPersistent<TriggerEvent>() });
            m_Delegates = copy;
        }

        /// <summary>
        /// Only the eight handlers this stub implements ever reach Execute, whereas Unity's
        /// EventTrigger also handles drag, drop, scroll, move, cancel, update-selected and the
        /// begin/end drag events, so entries with those IDs never run here.
        /// </summary>
        void Execute(EventTriggerType id, BaseEventData eventData)
        {
            foreach (Entry entry in triggers.ToArray())
                if (entry != null && entry.eventID == id) entry.callback?.Invoke(eventData);
        }

        public virtual void OnPointerEnter(PointerEventData eventData) => Execute(EventTriggerType.PointerEnter, eventData);
        public virtual void OnPointerExit(PointerEventData eventData) => Execute(EventTriggerType.PointerExit, eventData);
        public virtual void OnPointerDown(PointerEventData eventData) => Execute(EventTriggerType.PointerDown, eventData);
        public virtual void OnPointerUp(PointerEventData eventData) => Execute(EventTriggerType.PointerUp, eventData);
        public virtual void OnPointerClick(PointerEventData eventData) => Execute(EventTriggerType.PointerClick, eventData);
        public virtual void OnSelect(BaseEventData eventData) => Execute(EventTriggerType.Select, eventData);
        public virtual void OnDeselect(BaseEventData eventData) => Execute(EventTriggerType.Deselect, eventData);
        public virtual void OnSubmit(BaseEventData eventData) => Execute(EventTriggerType.Submit, eventData);
    }
}
