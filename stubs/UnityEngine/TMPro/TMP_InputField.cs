// Stand-in for the TextMesh Pro input field (TMPro.TMP_InputField, TMP_SelectionCaret) shipped with the game engine; not that package's code.
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_SelectionCaret : MaskableGraphic
    {
        protected TMP_SelectionCaret() { }
        // The caret's mesh is set by its input field, not populated here.
        protected override void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    // Holds its text (cut to characterLimit, filtered by contentType and lineType). Setting text raises
    // onValueChanged when it changes (SetTextWithoutNotify does not). Selecting it (or ActivateInputField) focuses
    // it; while focused, LateUpdate types the frame's Input.inputString into it (backspace deletes, Return submits
    // a single-line field: onSubmit, then the field is deactivated; Escape deactivates), and deactivating raises
    // onEndEdit. The label shows the text, the placeholder shows while it is empty. A LatePreRender rebuild puts
    // a one-unit-wide caret quad after the last typed character into m_Mesh and hands it to the caret's
    // CanvasRenderer (nothing is drawn).
    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler, ICanvasElement
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        protected Mesh m_Mesh;
        TMP_Text m_TextComponent;
        Graphic m_Placeholder;
        RectTransform m_TextViewport;
        string m_Text = "", m_OriginalText = "";
        int m_CharacterLimit, m_CaretPosition;
        ContentType m_ContentType;
        LineType m_LineType;
        bool m_RichText = true, m_AllowInput;
        CanvasRenderer m_CachedInputRenderer;
        SubmitEvent m_OnEndEdit = new SubmitEvent(), m_OnSubmit = new SubmitEvent();
        OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        SelectionEvent m_OnSelect = new SelectionEvent(), m_OnDeselect = new SelectionEvent();

        protected TMP_InputField() { }

        // An Instantiate copy is not focused and has no caret mesh yet.
        internal override void OnCloned(UnityEngine.Object original) { base.OnCloned(original); m_Mesh = null; m_AllowInput = false; }

        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public RectTransform textViewport { get => m_TextViewport; set => m_TextViewport = value; }
        public int characterLimit { get => m_CharacterLimit; set { m_CharacterLimit = Math.Max(0, value); SetText(m_Text, true); } }
        /// <summary>
        /// Setting a content type changes only the filter in this stub. TMP also forces a single
        /// line for every content type except Standard and Autocorrected.
        /// </summary>
        public ContentType contentType { get => m_ContentType; set { m_ContentType = value; SetText(m_Text, true); } }
        public LineType lineType { get => m_LineType; set { m_LineType = value; SetText(m_Text, true); } }
        public bool richText { get => m_RichText; set { m_RichText = value; if (m_TextComponent != null) m_TextComponent.richText = value; } }
        public bool readOnly { get; set; }
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public bool multiLine => m_LineType != LineType.SingleLine;
        public bool isFocused => m_AllowInput;
        public int caretPosition { get => m_CaretPosition; set => m_CaretPosition = Mathf.Clamp(value, 0, m_Text.Length); }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public SelectionEvent onSelect { get => m_OnSelect; set => m_OnSelect = value; }
        public SelectionEvent onDeselect { get => m_OnDeselect; set => m_OnDeselect = value; }

        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        void SetText(string value, bool sendCallback)
        {
            value = Filter(value ?? "");
            if (value == m_Text) return;
            m_Text = value;
            m_CaretPosition = Mathf.Clamp(m_CaretPosition, 0, m_Text.Length);
            UpdateLabel();
            if (sendCallback) m_OnValueChanged?.Invoke(m_Text);
        }

        // Keeps the characters the content and line type allow, up to the character limit.
        string Filter(string value)
        {
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (m_CharacterLimit > 0 && sb.Length >= m_CharacterLimit) break;
                if (Allowed(sb, c)) sb.Append(c);
            }
            return sb.ToString();
        }
        bool Allowed(StringBuilder sb, char c)
        {
            if ((c == '\n' || c == '\r' || c == '\t') && m_LineType == LineType.SingleLine) return false;
            if (c == '\r') return false;
            // In this stub Name and EmailAddress fall to the default and accept every character.
            // TMP limits each of them to the characters it allows for names and for addresses.
            switch (m_ContentType)
            {
                case ContentType.IntegerNumber: return char.IsDigit(c) || c == '-' && sb.Length == 0;
                case ContentType.DecimalNumber: return char.IsDigit(c) || c == '-' && sb.Length == 0 || c == '.' && sb.ToString().IndexOf('.') < 0;
                case ContentType.Pin: return char.IsDigit(c);
                case ContentType.Alphanumeric: return char.IsLetterOrDigit(c);
                default: return true;
            }
        }

        // The label ends in a zero-width space, so even an empty field lays out one character for its caret.
        void UpdateLabel()
        {
            if (m_TextComponent != null)
                m_TextComponent.text = (m_ContentType == ContentType.Password || m_ContentType == ContentType.Pin ? new string('*', m_Text.Length) : m_Text) + "\u200B";
            if (m_Placeholder != null) m_Placeholder.enabled = m_Text.Length == 0;
        }

        /// <summary>
        /// This stub gives focus at once. TMP only marks the field and activates it during its next
        /// LateUpdate.
        /// </summary>
        public void ActivateInputField()
        {
            if (m_TextComponent == null || !IsActive() || !IsInteractable() || m_AllowInput) return;
            m_AllowInput = true;
            m_OriginalText = m_Text;
            m_CaretPosition = m_Text.Length;
        }
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_AllowInput) return;
            m_AllowInput = false;
            if (clearSelection) m_CaretPosition = m_Text.Length;
            if (m_Mesh != null) { m_Mesh.Clear(); if (m_CachedInputRenderer != null) m_CachedInputRenderer.SetMesh(m_Mesh); }
            m_OnEndEdit?.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            m_OnSelect?.Invoke(m_Text);
            ActivateInputField();
        }
        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            m_OnDeselect?.Invoke(m_Text);
        }
        /// <summary>
        /// The caret stays where it is in this stub. TMP also moves the caret of an already focused
        /// field to the clicked character.
        /// </summary>
        public override void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            base.OnPointerDown(eventData);
        }
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }
        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (IsActive() && IsInteractable() && !m_AllowInput) ActivateInputField();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            m_Text ??= "";
            EnsureCaret();
            UpdateLabel();
        }
        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }

        // The caret lives on its own object beside the text, laid over the text's rectangle.
        void EnsureCaret()
        {
            if (m_CachedInputRenderer != null || m_TextComponent == null || m_TextComponent.transform.parent == null) return;
            var go = new GameObject(transform.name + " Input Caret", typeof(RectTransform));
            go.layer = gameObject.layer;
            go.transform.SetParent(m_TextComponent.transform.parent, false);
            go.transform.SetAsFirstSibling();
            TMP_SelectionCaret caret = go.AddComponent<TMP_SelectionCaret>();
            caret.raycastTarget = false;
            go.AddComponent<LayoutElement>().ignoreLayout = true;
            RectTransform c = (RectTransform)go.transform, t = m_TextComponent.rectTransform;
            c.anchorMin = t.anchorMin; c.anchorMax = t.anchorMax; c.pivot = t.pivot;
            c.anchoredPosition = t.anchoredPosition; c.sizeDelta = t.sizeDelta;
            m_CachedInputRenderer = caret.canvasRenderer;
        }

        // Types this frame's characters into the focused field, then rebuilds the caret.
        protected virtual void LateUpdate()
        {
            if (!m_AllowInput) return;
            if (!IsActive() || !IsInteractable()) { DeactivateInputField(); return; }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (restoreOriginalTextOnEscape) SetText(m_OriginalText, true);
                DeactivateInputField();
                return;
            }
            // This stub types from Input.inputString, reading backspace and Return as characters.
            // TMP processes the frame's keyboard events instead, so arrow keys, Delete, selection
            // and clipboard shortcuts do nothing here.
            string typed = Input.inputString;
            if (!readOnly && !string.IsNullOrEmpty(typed))
            {
                var sb = new StringBuilder(m_Text);
                int caret = Mathf.Clamp(m_CaretPosition, 0, sb.Length);
                foreach (char c in typed)
                {
                    if (c == '\b') { if (caret > 0) sb.Remove(--caret, 1); continue; }
                    if ((c == '\n' || c == '\r') && m_LineType != LineType.MultiLineNewline)
                    {
                        SetText(sb.ToString(), true);
                        m_OnSubmit?.Invoke(m_Text);
                        DeactivateInputField();
                        return;
                    }
                    if (char.IsControl(c) && c != '\n') continue;
                    int before = sb.Length;
                    sb.Insert(caret, c);
                    string kept = Filter(sb.ToString());
                    if (kept.Length > before) caret++;
                    sb.Clear().Append(kept);
                }
                m_CaretPosition = caret;
                SetText(sb.ToString(), true);
                m_CaretPosition = Mathf.Clamp(caret, 0, m_Text.Length);
            }
            Rebuild(CanvasUpdate.LatePreRender);
        }

        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update == CanvasUpdate.LatePreRender) UpdateGeometry();
        }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }

        void UpdateGeometry()
        {
            if (m_TextComponent == null) return;
            m_Mesh ??= new Mesh { name = "TMP Input Caret" };
            m_Mesh.Clear();
            if (m_AllowInput)
            {
                if (m_TextComponent.havePropertiesChanged) m_TextComponent.ForceMeshUpdate();
                TMP_TextInfo info = m_TextComponent.textInfo;
                RectTransform tr = m_TextComponent.rectTransform;
                Rect r = tr != null ? tr.rect : default;
                Vector4 margin = m_TextComponent.margin;
                // In this stub the caret is a quad of fixed height, 1.2 times the font size, that
                // never blinks, and no selection highlight is drawn. TMP blinks the caret at
                // caretBlinkRate, sizes it from the text's metrics and highlights selected text.
                float height = m_TextComponent.fontSize * 1.2f, x = 0f;
                int line = 0;
                int index = Mathf.Min(m_CaretPosition, info.characterCount) - 1;
                if (index >= 0) { x = info.characterInfo[index].xAdvance; line = info.characterInfo[index].lineNumber; if (info.characterInfo[index].character == '\n') { x = 0f; line++; } }
                float left = r.xMin + margin.x + x, top = r.yMax - margin.y - line * height;
                Vector3[] v = { new Vector3(left, top - height), new Vector3(left, top), new Vector3(left + 1f, top), new Vector3(left + 1f, top - height) };
                if (m_CachedInputRenderer != null && tr != null)
                    for (int i = 0; i < v.Length; i++) v[i] = m_CachedInputRenderer.transform.InverseTransformPoint(tr.TransformPoint(v[i]));
                m_Mesh.vertices = v;
                m_Mesh.triangles = new[] { 0, 1, 2, 2, 3, 0 };
                m_Mesh.RecalculateBounds();
            }
            if (m_CachedInputRenderer != null) m_CachedInputRenderer.SetMesh(m_Mesh);
        }
    }
}
