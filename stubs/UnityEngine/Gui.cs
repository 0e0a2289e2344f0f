// Stand-in for the game engine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent, Event; nothing drawn); not the engine's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }
    public enum FocusType { Passive = 2, Keyboard = 1 }

    // One input or repaint event; mousePosition is in GUI coordinates (origin top-left, y down).
    public sealed class Event
    {
        public Event() { }
        public Event(Event other)
        {
            type = other.type; mousePosition = other.mousePosition; delta = other.delta; button = other.button; keyCode = other.keyCode;
            character = other.character; modifiers = other.modifiers; clickCount = other.clickCount;
        }
        public static Event current { get; set; }
        public EventType type { get; set; }
        public EventType rawType { get; private set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int clickCount { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;
        public void Use() => type = EventType.Used;

        static Event Make(EventType t, EventModifiers mods)
        {
            Vector3 m = Input.mousePosition;
            return new Event { type = t, rawType = t, mousePosition = new Vector2(m.x, Screen.height - m.y), modifiers = mods };
        }
        // The events of one frame: a layout pass, then one event per key or button that went down or up and per scroll, then a repaint.
        internal static List<Event> FrameEvents()
        {
            EventModifiers mods = (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? EventModifiers.Shift : 0)
                | (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ? EventModifiers.Control : 0)
                | (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) ? EventModifiers.Alt : 0);
            var list = new List<Event> { Make(EventType.Layout, mods) };
            for (int b = 0; b < 7; b++)
            {
                if (Input.GetMouseButtonDown(b)) { Event e = Make(EventType.MouseDown, mods); e.button = b; e.clickCount = 1; list.Add(e); }
                if (Input.GetMouseButtonUp(b)) { Event e = Make(EventType.MouseUp, mods); e.button = b; e.clickCount = 1; list.Add(e); }
            }
            foreach (KeyCode k in Input.FrameKeyDowns)
                if (k < KeyCode.Mouse0 || k > KeyCode.Mouse6) { Event e = Make(EventType.KeyDown, mods); e.keyCode = k; list.Add(e); }
            foreach (char c in Input.inputString) { Event e = Make(EventType.KeyDown, mods); e.character = c; list.Add(e); }
            Vector2 scroll = Input.mouseScrollDelta;
            if (scroll != Vector2.zero) { Event e = Make(EventType.ScrollWheel, mods); e.delta = new Vector2(scroll.x, -scroll.y); list.Add(e); }
            list.Add(Make(EventType.Repaint, mods));
            return list;
        }
    }

    public static class GUIUtility
    {
        static int s_nextId;
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        internal static void BeginEvent() => s_nextId = 0;
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivot) =>
            GUI.matrix = Matrix4x4.Translate(pivot) * Matrix4x4.Scale(new Vector3(scale.x, scale.y, 1f)) * Matrix4x4.Translate(-pivot) * GUI.matrix;
        public static void RotateAroundPivot(float angle, Vector2 pivot) =>
            GUI.matrix = Matrix4x4.Translate(pivot) * Matrix4x4.Rotate(Quaternion.Euler(0, 0, angle)) * Matrix4x4.Translate(-pivot) * GUI.matrix;
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public string[] fontNames { get; set; } = new string[0];
        public int fontSize { get; private set; }
        public Material material { get; set; }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontNames = new[] { fontname }, fontSize = size };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames.Length > 0 ? fontnames[0] : "") { fontNames = fontnames, fontSize = size };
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
        public Rect Add(Rect rect) => new Rect(rect.x - left, rect.y - top, rect.width + horizontal, rect.height + vertical);
        public Rect Remove(Rect rect) => new Rect(rect.x + left, rect.y + top, rect.width - horizontal, rect.height - vertical);
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
        public override string ToString() => $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})";
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        public Texture2D[] scaledBackgrounds { get; set; } = new Texture2D[0];
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor, scaledBackgrounds = scaledBackgrounds };
    }

    public sealed class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text; this.image = image; this.tooltip = tooltip; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
        public static GUIContent none => new GUIContent("");
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
        internal static GUIContent Temp(string t) => new GUIContent(t);
    }

    // Text measuring here is an estimate from the font size: 0.55 em a character, 1.25 em a line.
    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy(); overflow = other.overflow.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition; contentOffset = other.contentOffset;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }
        public static implicit operator GUIStyle(string str) => GUI.skin.GetStyle(str);
        public static GUIStyle none => new GUIStyle();
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        float Em => fontSize > 0 ? fontSize : 13f;
        public float lineHeight => MathF.Round(Em * 1.25f);
        static string Plain(string text, bool rich)
        {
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
            if (content?.image != null) w += content.image.width;
            float h = MathF.Max(lines.Length * lineHeight, content?.image != null ? content.image.height : 0f);
            return new Vector2(fixedWidth > 0 ? fixedWidth : w + padding.horizontal, fixedHeight > 0 ? fixedHeight : h + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            string[] lines = Plain(content?.text, richText).Split('\n');
            float inner = MathF.Max(1f, width - padding.horizontal);
            int count = 0;
            foreach (string l in lines) count += wordWrap ? Math.Max(1, (int)MathF.Ceiling(Width(l) / inner)) : 1;
            return count * lineHeight + padding.vertical;
        }
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
        public override string ToString() => "GUIStyle '" + name + "'";
    }

    public sealed class GUISettings
    {
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUISkin() { }
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle { name = "box", padding = new RectOffset(4, 4, 4, 4), alignment = TextAnchor.UpperCenter };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true, normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", padding = new RectOffset(6, 6, 3, 3), alignment = TextAnchor.MiddleCenter };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield", padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle textArea { get; set; } = new GUIStyle { name = "textarea", wordWrap = true };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle { name = "horizontalslider" };
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle { name = "horizontalsliderthumb" };
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { name = "verticalscrollbar" };
        public GUIStyle scrollView { get; set; } = new GUIStyle { name = "scrollview" };
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];
        public GUISettings settings { get; } = new GUISettings();
        public GUIStyle GetStyle(string styleName) => FindStyle(styleName) ?? new GUIStyle();
        public GUIStyle FindStyle(string styleName)
        {
            foreach (GUIStyle s in new[] { box, label, button, toggle, textField, textArea, window, horizontalSlider, horizontalSliderThumb, verticalScrollbar, scrollView })
                if (string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
            foreach (GUIStyle s in customStyles) if (string.Equals(s?.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }
    }

    // Draws nothing; a button reports a click when the left mouse button went down this frame inside its rectangle.
    public static class GUI
    {
        static GUISkin s_skin;
        public static GUISkin skin { get => s_skin ??= new GUISkin { name = "DefaultSkin" }; set => s_skin = value; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static string tooltip { get; set; } = "";
        internal static void Reset() { s_groups.Clear(); s_groupOffset = Vector2.zero; s_skin = null; color = backgroundColor = contentColor = Color.white; enabled = true; changed = false; depth = 0; matrix = Matrix4x4.identity; tooltip = ""; }

        internal static bool Clicked(Rect position)
        {
            Event e = Event.current;
            if (e == null || !enabled || e.type != EventType.MouseDown || e.button != 0) return false;
            Vector2 local = (Vector2)matrix.inverse.MultiplyPoint3x4(e.mousePosition) - s_groupOffset;
            if (!position.Contains(local)) return false;
            e.Use();
            return true;
        }
        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Label(Rect position, GUIContent content) { }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { }
        public static void Label(Rect position, Texture image) { }
        public static void Box(Rect position, string text) { }
        public static void Box(Rect position, string text, GUIStyle style) { }
        public static void Box(Rect position, GUIContent content) { }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }
        public static void Box(Rect position, Texture image) { }
        public static bool Button(Rect position, string text) => Clicked(position);
        public static bool Button(Rect position, string text, GUIStyle style) => Clicked(position);
        public static bool Button(Rect position, GUIContent content) => Clicked(position);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Clicked(position);
        public static bool Button(Rect position, Texture image) => Clicked(position);
        public static bool Button(Rect position, Texture image, GUIStyle style) => Clicked(position);
        public static bool Toggle(Rect position, bool value, string text) => Clicked(position) ? !value : value;
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Clicked(position) ? !value : value;
        public static bool Toggle(Rect position, bool value, GUIContent content) => Clicked(position) ? !value : value;
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style) => Clicked(position) ? !value : value;
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        internal static void BeginEvent() { s_groups.Clear(); s_groupOffset = Vector2.zero; }
        // Groups move the origin of the controls inside them.
        static readonly Stack<Vector2> s_groups = new Stack<Vector2>();
        static Vector2 s_groupOffset;
        public static void BeginGroup(Rect position) { s_groups.Push(s_groupOffset); s_groupOffset += position.position; }
        public static void BeginGroup(Rect position, GUIStyle style) => BeginGroup(position);
        public static void EndGroup() { if (s_groups.Count > 0) s_groupOffset = s_groups.Pop(); }
        public delegate void WindowFunction(int id);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) { func?.Invoke(id); return clientRect; }
    }

    public sealed class GUILayoutOption { internal GUILayoutOption() { } }

    // Lays nothing out; controls placed by layout report no clicks.
    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Box(string text, params GUILayoutOption[] options) { }
        public static bool Button(string text, params GUILayoutOption[] options) => false;
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => false;
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => value;
        public static void Space(float pixels) { }
    }
}
