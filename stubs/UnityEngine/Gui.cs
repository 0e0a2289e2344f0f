// Stand-in for the game engine's immediate-mode GUI (GUI, GUIStyle, GUIContent, GUIUtility, Event; nothing drawn); not the engine's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }

    // One input or repaint event; mousePosition is in GUI coordinates (origin top-left, y down).
    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool shift { get; private set; }
        public bool control { get; private set; }
        public bool alt { get; private set; }
        public void Use() => type = EventType.Used;

        static Event Make(EventType t)
        {
            Vector3 m = Input.mousePosition;
            return new Event
            {
                type = t, mousePosition = new Vector2(m.x, Screen.height - m.y),
                shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift),
                control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl),
                alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)
            };
        }
        // The events of one frame: a layout pass, then one event per key or button that went down or up and per scroll, then a repaint.
        internal static List<Event> FrameEvents()
        {
            // Only layout, mouse down and up, key down, scroll and repaint events are made here,
            // while Unity's GUI also delivers KeyUp, MouseMove and MouseDrag events.
            var list = new List<Event> { Make(EventType.Layout) };
            for (int b = 0; b < 7; b++)
            {
                if (Input.GetMouseButtonDown(b)) { Event e = Make(EventType.MouseDown); e.button = b; list.Add(e); }
                if (Input.GetMouseButtonUp(b)) { Event e = Make(EventType.MouseUp); e.button = b; list.Add(e); }
            }
            foreach (KeyCode k in Input.FrameKeyDowns)
                if (k < KeyCode.Mouse0 || k > KeyCode.Mouse6) { Event e = Make(EventType.KeyDown); e.keyCode = k; list.Add(e); }
            foreach (char c in Input.inputString) { Event e = Make(EventType.KeyDown); e.character = c; list.Add(e); }
            Vector2 scroll = Input.mouseScrollDelta;
            if (scroll != Vector2.zero) { Event e = Make(EventType.ScrollWheel); e.delta = new Vector2(scroll.x, -scroll.y); list.Add(e); }
            list.Add(Make(EventType.Repaint));
            return list;
        }
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
    }

    public sealed class Font : Object
    {
        Font() { }
        public string[] fontNames { get; private set; } = new string[0];
        public int fontSize { get; private set; }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => CreateDynamicFontFromOSFont(new[] { fontname }, size);
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font { name = fontnames.Length > 0 ? fontnames[0] : "", fontNames = fontnames, fontSize = size };
    }

    public sealed class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public sealed class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        /// <summary>
        /// Each read gives a fresh GUIContent here, whereas Unity's GUIContent.none is one shared
        /// static instance, so changes to it do not carry over in this stub.
        /// </summary>
        public static GUIContent none => new GUIContent("");
        public string text { get; set; } = "";
    }

    // Text measuring here is an estimate from the font size: 0.55 em a character (0.6 bold), 1.25 em a line.
    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
        }
        /// <summary>
        /// Each read gives a new style here, whereas Unity caches a single GUIStyle.none and hands
        /// back that same instance every time.
        /// </summary>
        public static GUIStyle none => new GUIStyle();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        float Em => fontSize > 0 ? fontSize : 13f;
        public float lineHeight => MathF.Round(Em * 1.25f);
        static string Plain(string text, bool rich)
        {
            // Everything from '<' to the next '>' is dropped here, while Unity's rich text removes
            // only the tags it knows, such as b, i, size and color, and leaves unknown tags
            // visible.
            if (string.IsNullOrEmpty(text) || !rich) return text ?? "";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '<') { int close = text.IndexOf('>', i); if (close > i) { i = close; continue; } }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }
        float Width(string line) => MathF.Ceiling(line.Length * Em * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.6f : 0.55f));
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Plain(content?.text, richText).Split('\n');
            float w = 0f; foreach (string l in lines) w = MathF.Max(w, Width(l));
            return new Vector2(w + padding.horizontal, lines.Length * lineHeight + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            string[] lines = Plain(content?.text, richText).Split('\n');
            float inner = MathF.Max(1f, width - padding.horizontal);
            int count = 0;
            foreach (string l in lines) count += wordWrap ? Math.Max(1, (int)MathF.Ceiling(Width(l) / inner)) : 1;
            return count * lineHeight + padding.vertical;
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUISkin() { }
        /// <summary>
        /// Only box, label and button exist on this skin, whereas Unity's GUISkin also carries
        /// textField, toggle, window, scrollbar and other styles.
        /// </summary>
        public GUIStyle box { get; set; } = new GUIStyle { padding = new RectOffset(4, 4, 4, 4), alignment = TextAnchor.UpperCenter };
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true, normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle button { get; set; } = new GUIStyle { padding = new RectOffset(6, 6, 3, 3), alignment = TextAnchor.MiddleCenter };
    }

    // Draws nothing; a button reports a click when the left mouse button went down this frame inside its rectangle.
    public static class GUI
    {
        static GUISkin s_skin;
        public static GUISkin skin { get => s_skin ??= new GUISkin { name = "DefaultSkin" }; set => s_skin = value; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        internal static void Reset() { s_skin = null; color = backgroundColor = contentColor = Color.white; depth = 0; matrix = Matrix4x4.identity; }

        /// <summary>
        /// The click is reported as the button goes down here, whereas Unity's GUI.Button takes the
        /// control on mouse-down and returns true only when the button is released over it.
        /// </summary>
        static bool Clicked(Rect position)
        {
            Event e = Event.current;
            if (e == null || e.type != EventType.MouseDown || e.button != 0) return false;
            if (!position.Contains(matrix.inverse.MultiplyPoint3x4(e.mousePosition))) return false;
            e.Use();
            return true;
        }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Box(Rect position, string text) { }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }
        public static bool Button(Rect position, string text, GUIStyle style) => Clicked(position);
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
    }
}
