// Stand-in for the TextMesh Pro dropdown (TMPro.TMP_Dropdown) shipped with the game engine; not that package's code.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    // Holds its options and the chosen value (kept within the options). Setting value raises onValueChanged when
    // it changes (SetValueWithoutNotify does not) and shows the chosen option in the caption. Show() builds a list
    // from the template with one toggle per option; clicking one chooses it and Hide() removes the list.
    public class TMP_Dropdown : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public OptionData(Sprite image) { this.image = image; }
            public OptionData(string text, Sprite image) { this.text = text; this.image = image; }
            public string text { get; set; }
            public Sprite image { get; set; }
        }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        List<OptionData> m_Options = new List<OptionData>();
        int m_Value;
        DropdownEvent m_OnValueChanged = new DropdownEvent();
        GameObject m_Dropdown;
        readonly List<Toggle> m_Items = new List<Toggle>();

        protected TMP_Dropdown() { }

        // An Instantiate copy has its own options and no open list.
        internal override void OnCloned(UnityEngine.Object original)
        {
            base.OnCloned(original);
            m_Options = m_Options.ConvertAll(o => o == null ? null : new OptionData(o.text, o.image));
            m_Dropdown = null; m_Items.Clear();
        }

        public RectTransform template { get; set; }
        public TMP_Text captionText { get; set; }
        public Image captionImage { get; set; }
        public TMP_Text itemText { get; set; }
        public Image itemImage { get; set; }
        public List<OptionData> options { get => m_Options; set { m_Options = value ?? new List<OptionData>(); RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public int value { get => m_Value; set => SetValue(value, true); }
        public void SetValueWithoutNotify(int input) => SetValue(input, false);
        public bool IsExpanded => m_Dropdown != null;

        void SetValue(int input, bool sendCallback)
        {
            input = m_Options.Count == 0 ? 0 : Mathf.Clamp(input, 0, m_Options.Count - 1);
            if (input == m_Value && m_Options.Count > 0) { RefreshShownValue(); return; }
            m_Value = input;
            RefreshShownValue();
            if (sendCallback) m_OnValueChanged?.Invoke(m_Value);
        }

        public void RefreshShownValue()
        {
            OptionData data = m_Value >= 0 && m_Value < m_Options.Count ? m_Options[m_Value] : null;
            if (captionText != null) captionText.text = data != null && data.text != null ? data.text : "";
            if (captionImage != null) { captionImage.sprite = data?.image; captionImage.enabled = captionImage.sprite != null; }
        }

        public void AddOptions(List<OptionData> options) { m_Options.AddRange(options); RefreshShownValue(); }
        public void AddOptions(List<string> options) { foreach (string s in options) m_Options.Add(new OptionData(s)); RefreshShownValue(); }
        public void AddOptions(List<Sprite> options) { foreach (Sprite s in options) m_Options.Add(new OptionData(s)); RefreshShownValue(); }
        public void ClearOptions() { m_Options.Clear(); m_Value = 0; RefreshShownValue(); }

        /// <summary>
        /// Unlike TMP, this stub's list is an unplaced copy of the template with no blocker to
        /// close it on an outside click. Each item's label is its first TMP_Text child, and
        /// itemText, itemImage and the option images go unused.
        /// </summary>
        public void Show()
        {
            if (!IsActive() || !IsInteractable() || m_Dropdown != null || template == null) return;
            Toggle source = template.GetComponentInChildren<Toggle>(true);
            if (source == null) return;
            GameObject list = Instantiate(template.gameObject, template.parent, false);
            list.name = "Dropdown List";
            Toggle proto = list.GetComponentInChildren<Toggle>(true);
            proto.gameObject.SetActive(false);
            for (int i = 0; i < m_Options.Count; i++)
            {
                OptionData data = m_Options[i];
                Toggle item = Instantiate(proto, proto.transform.parent, false);
                item.name = "Item " + i + (data.text != null ? ": " + data.text : "");
                item.gameObject.SetActive(true);
                TMP_Text label = item.GetComponentInChildren<TMP_Text>(true);
                if (label != null) label.text = data.text ?? "";
                item.SetIsOnWithoutNotify(i == m_Value);
                int index = i;
                item.onValueChanged.AddListener(on => { if (on) OnSelectItem(index); });
                m_Items.Add(item);
            }
            list.SetActive(true);
            m_Dropdown = list;
        }
        void OnSelectItem(int index)
        {
            value = index;
            Hide();
        }
        /// <summary>
        /// This stub destroys the list at once; TMP fades it out and destroys it after a short
        /// delay.
        /// </summary>
        public void Hide()
        {
            if (m_Dropdown != null) Destroy(m_Dropdown);
            m_Dropdown = null;
            m_Items.Clear();
            if (IsActive()) Select();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsExpanded) Hide(); else Show();
        }
        public virtual void OnSubmit(BaseEventData eventData) => Show();

        protected override void OnDisable()
        {
            if (m_Dropdown != null) { Destroy(m_Dropdown); m_Dropdown = null; m_Items.Clear(); }
            base.OnDisable();
        }
    }
}
