// Stand-in for the TextMesh Pro text components (TMPro.TMP_Text, TextMeshProUGUI) shipped with the game engine; not that package's code.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200
    }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public class TMP_FontAsset : ScriptableObject { }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public int lineNumber;
        public bool isVisible;
        public float pointSize;
        public float origin;
        public float xAdvance;
    }
    public struct TMP_LineInfo
    {
        public int characterCount;
        public int visibleCharacterCount;
        public int firstCharacterIndex;
        public int lastCharacterIndex;
        public float width;
        public float lineHeight;
    }

    // What the last layout of a text produced: every character (with its line) and every line.
    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int spaceCount;
        public int wordCount;
        public int lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];
        public TMP_TextInfo() { }
        public TMP_TextInfo(TMP_Text textComponent) { this.textComponent = textComponent; }
        public void Clear() { characterCount = spaceCount = wordCount = lineCount = 0; }
    }

    // Holds its text and settings and lays the text out with plain metrics: each character advances half the font
    // size (a quarter for a space, a tenth more when bold), a line is 1.2 font sizes tall, words wrap at the
    // rectangle's width (less the margins) when word wrapping is on. With rich text on, tags are not counted.
    // ForceMeshUpdate (or a PreRender rebuild) fills textInfo; nothing is drawn.
    public abstract class TMP_Text : MaskableGraphic
    {
        const float Advance = 0.5f, SpaceAdvance = 0.25f, LineHeight = 1.2f;
        static readonly Regex s_Tag = new Regex("<[^<>]*>");

        string m_text = "";
        TMP_FontAsset m_fontAsset;
        Material m_sharedMaterial;
        float m_fontSize = 36f, m_fontSizeBase = 36f, m_fontSizeMin = 18f, m_fontSizeMax = 72f;
        bool m_enableAutoSizing, m_enableWordWrapping = true, m_isRichText = true;
        FontStyles m_fontStyle;
        TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        TextOverflowModes m_overflowMode;
        Vector4 m_margin;
        TMP_TextInfo m_textInfo;

        protected TMP_Text() { m_textInfo = new TMP_TextInfo(this); }

        internal override void OnCloned(UnityEngine.Object original) { base.OnCloned(original); m_textInfo = new TMP_TextInfo(this); havePropertiesChanged = true; }

        public bool havePropertiesChanged { get; set; } = true;
        void Changed() { havePropertiesChanged = true; SetVerticesDirty(); }

        public virtual string text { get => m_text; set { value ??= ""; if (m_text == value) return; m_text = value; Changed(); } }
        public void SetText(string sourceText) => text = sourceText;
        public TMP_FontAsset font { get => m_fontAsset; set { if (m_fontAsset == value) return; m_fontAsset = value; Changed(); } }
        public virtual Material fontSharedMaterial { get => m_sharedMaterial; set { if (m_sharedMaterial == value) return; m_sharedMaterial = value; SetMaterialDirty(); } }
        public float fontSize { get => m_fontSize; set { if (m_fontSize == value) return; m_fontSize = m_fontSizeBase = value; Changed(); } }
        public float fontSizeMin { get => m_fontSizeMin; set { m_fontSizeMin = value; Changed(); } }
        public float fontSizeMax { get => m_fontSizeMax; set { m_fontSizeMax = value; Changed(); } }
        public bool enableAutoSizing { get => m_enableAutoSizing; set { if (m_enableAutoSizing == value) return; m_enableAutoSizing = value; if (!value) m_fontSize = m_fontSizeBase; Changed(); } }
        public FontStyles fontStyle { get => m_fontStyle; set { m_fontStyle = value; Changed(); } }
        /// <summary>
        /// Stored but never read by the layout: every line starts at origin 0, so each alignment
        /// behaves as left-aligned here, whereas TextMesh Pro shifts each line by its alignment.
        /// </summary>
        public TextAlignmentOptions alignment { get => m_textAlignment; set { m_textAlignment = value; Changed(); } }
        public bool enableWordWrapping { get => m_enableWordWrapping; set { m_enableWordWrapping = value; Changed(); } }
        /// <summary>
        /// Stored but never read by the layout, so text that overflows is still counted in full; in
        /// TextMesh Pro, modes such as Ellipsis, Truncate and Page change which characters are
        /// shown.
        /// </summary>
        public TextOverflowModes overflowMode { get => m_overflowMode; set { m_overflowMode = value; Changed(); } }
        public bool richText { get => m_isRichText; set { m_isRichText = value; Changed(); } }
        public virtual Vector4 margin { get => m_margin; set { m_margin = value; Changed(); } }
        public TMP_TextInfo textInfo => m_textInfo;
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;

        // The text as laid out: rich-text tags dropped (when on) and case styles applied.
        string Parsed(string source)
        {
            source ??= "";
            // Every run of text in angle brackets is removed, including runs that are not real
            // tags; TextMesh Pro shows an unrecognized tag as literal text.
            if (m_isRichText) source = s_Tag.Replace(source.Replace("<br>", "\n"), "");
            if ((m_fontStyle & FontStyles.UpperCase) != 0 || (m_fontStyle & FontStyles.SmallCaps) != 0) source = source.ToUpperInvariant();
            else if ((m_fontStyle & FontStyles.LowerCase) != 0) source = source.ToLowerInvariant();
            return source;
        }
        float AdvanceOf(char c, float size)
        {
            float a = (c == ' ' || c == '\t' ? SpaceAdvance : Advance) * size;
            return (m_fontStyle & FontStyles.Bold) != 0 ? a * 1.1f : a;
        }

        // Lays the characters out in lines no wider than maxWidth; returns the line number of each character and
        // the width of each line.
        List<float> Layout(string chars, float size, float maxWidth, int[] lineOf)
        {
            var widths = new List<float> { 0f };
            bool wrap = m_enableWordWrapping && !float.IsInfinity(maxWidth) && maxWidth > 0f;
            int line = 0, lineStart = 0, lastSpace = -1;
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                lineOf[i] = line;
                if (c == '\n') { line++; widths.Add(0f); lineStart = i + 1; lastSpace = -1; continue; }
                float a = AdvanceOf(c, size);
                if (wrap && c != ' ' && widths[line] + a > maxWidth && i > lineStart)
                {
                    // Break after the last space on this line, or before this character when there is none.
                    int from = lastSpace >= lineStart ? lastSpace + 1 : i;
                    line++; widths.Add(0f); lineStart = from; lastSpace = -1;
                    float moved = 0f;
                    for (int j = from; j < i; j++) { lineOf[j] = line; moved += AdvanceOf(chars[j], size); }
                    widths[line - 1] -= moved;
                    widths[line] = moved;
                    lineOf[i] = line;
                }
                if (c == ' ') lastSpace = i;
                widths[line] += a;
            }
            return widths;
        }

        Vector2 Measure(string source, float size, float width, float height)
        {
            string chars = Parsed(source);
            if (chars.Length == 0) return new Vector2(m_margin.x + m_margin.z, m_margin.y + m_margin.w);
            List<float> widths = Layout(chars, size, width - m_margin.x - m_margin.z, new int[chars.Length]);
            float w = 0f;
            foreach (float lw in widths) w = Mathf.Max(w, lw);
            return new Vector2(w + m_margin.x + m_margin.z, widths.Count * size * LineHeight + m_margin.y + m_margin.w);
        }
        float RectWidth() { RectTransform rt = rectTransform; return rt != null && rt.rect.width > 0f ? rt.rect.width : float.PositiveInfinity; }
        float RectHeight() { RectTransform rt = rectTransform; return rt != null && rt.rect.height > 0f ? rt.rect.height : float.PositiveInfinity; }

        public Vector2 GetPreferredValues() => Measure(m_text, m_fontSize, float.PositiveInfinity, float.PositiveInfinity);
        public Vector2 GetPreferredValues(float width, float height) => Measure(m_text, m_fontSize, width, height);
        public Vector2 GetPreferredValues(string text) => Measure(text, m_fontSize, float.PositiveInfinity, float.PositiveInfinity);
        public Vector2 GetPreferredValues(string text, float width, float height) => Measure(text, m_fontSize, width, height);

        // Size of the text as laid out in its rectangle, without margins.
        public Vector2 GetRenderedValues() => GetRenderedValues(true);
        public Vector2 GetRenderedValues(bool onlyVisibleCharacters)
        {
            // onlyVisibleCharacters is ignored: the width comes from whole line widths, spaces
            // included, and the height is the sum of the line heights, rather than the bounds of
            // the drawn glyphs that TextMesh Pro uses.
            if (havePropertiesChanged) ForceMeshUpdate();
            float w = 0f, h = 0f;
            for (int i = 0; i < m_textInfo.lineCount; i++) { w = Mathf.Max(w, m_textInfo.lineInfo[i].width); h += m_textInfo.lineInfo[i].lineHeight; }
            return new Vector2(w, h);
        }

        // Lays the text out in the rectangle now and fills textInfo. With auto sizing, the largest size between
        // fontSizeMin and fontSizeMax (whole steps) at which the text fits the rectangle is used.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // Both arguments are ignored in this stub, so an inactive object is laid out too; in
            // TextMesh Pro, ignoreActiveState is what lets an inactive object update, and
            // forceTextReparsing forces the text to be parsed again.
            float width = RectWidth();
            if (m_enableAutoSizing)
            {
                float height = RectHeight(), size = m_fontSizeMax;
                while (size > m_fontSizeMin)
                {
                    Vector2 need = Measure(m_text, size, width, height);
                    if (need.y <= height && (m_enableWordWrapping || need.x <= width)) break;
                    size = Mathf.Max(m_fontSizeMin, size - 1f);
                }
                m_fontSize = size;
            }
            string chars = Parsed(m_text);
            var lineOf = new int[chars.Length];
            List<float> widths = chars.Length == 0 ? new List<float>() : Layout(chars, m_fontSize, width - m_margin.x - m_margin.z, lineOf);
            TMP_TextInfo info = m_textInfo;
            info.Clear();
            info.characterCount = chars.Length;
            info.lineCount = widths.Count;
            info.characterInfo = new TMP_CharacterInfo[chars.Length];
            info.lineInfo = new TMP_LineInfo[widths.Count];
            for (int l = 0; l < widths.Count; l++)
                info.lineInfo[l] = new TMP_LineInfo { width = widths[l], lineHeight = m_fontSize * LineHeight, firstCharacterIndex = -1, lastCharacterIndex = -1 };
            float x = 0f; int prevLine = -1; bool inWord = false;
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                int l = lineOf[i];
                if (l != prevLine) { x = 0f; prevLine = l; }
                float a = c == '\n' ? 0f : AdvanceOf(c, m_fontSize);
                bool visible = !char.IsWhiteSpace(c) && !char.IsControl(c);
                info.characterInfo[i] = new TMP_CharacterInfo { character = c, index = i, lineNumber = l, isVisible = visible, pointSize = m_fontSize, origin = x, xAdvance = x + a };
                x += a;
                ref TMP_LineInfo li = ref info.lineInfo[l];
                if (li.firstCharacterIndex < 0) li.firstCharacterIndex = i;
                li.lastCharacterIndex = i;
                li.characterCount++;
                if (visible) li.visibleCharacterCount++;
                if (c == ' ') info.spaceCount++;
                bool letter = char.IsLetterOrDigit(c);
                if (letter && !inWord) info.wordCount++;
                inWord = letter;
            }
            havePropertiesChanged = false;
        }

        public override void Rebuild(CanvasUpdate update)
        {
            if (update == CanvasUpdate.PreRender && havePropertiesChanged) ForceMeshUpdate();
            base.Rebuild(update);
        }
        // The text's glyphs are not turned into geometry.
        protected override void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public class TextMeshProUGUI : TMP_Text
    {
        protected TextMeshProUGUI() { }
    }
}
