// Stand-in for the game engine's legacy UnityEngine.UI.InputField; not the engine's code.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    // Holds its text; it is focused from selection (or ActivateInputField) until deselected.
    public class InputField : Selectable
    {
        bool m_Focused;
        protected InputField() { }
        public string text { get; set; } = "";
        public bool isFocused => m_Focused;
        public void ActivateInputField() { if (IsActive() && IsInteractable()) m_Focused = true; }
        public void DeactivateInputField() => m_Focused = false;
        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); }
        protected override void OnDisable() { m_Focused = false; base.OnDisable(); }
    }
}
