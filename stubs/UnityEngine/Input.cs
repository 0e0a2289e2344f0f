// Stand-in for the game engine's Input, KeyCode and Time; not the engine's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5,
        JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_pressed = new HashSet<KeyCode>(), s_released = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();
        static string s_typed = "", s_inputString = "";
        static Vector2 s_scroll, s_frameScroll;
        internal static Vector3 s_mouse;
        internal static readonly List<KeyCode> FrameKeyDowns = new List<KeyCode>();

        internal static void SetKey(KeyCode key, bool held)
        {
            if (held && s_held.Add(key)) s_pressed.Add(key);
            else if (!held && s_held.Remove(key)) s_released.Add(key);
        }
        internal static void Type(string text) => s_typed += text;
        internal static Vector2 PendingScroll { get => s_scroll; set => s_scroll = value; }
        // Rolls the state set since the last frame into this frame's "down" and "up".
        internal static void BeginFrame()
        {
            s_down.Clear(); s_up.Clear(); FrameKeyDowns.Clear();
            s_down.UnionWith(s_pressed); s_up.UnionWith(s_released);
            foreach (KeyCode k in s_pressed) FrameKeyDowns.Add(k);
            s_pressed.Clear(); s_released.Clear();
            s_inputString = s_typed; s_typed = "";
            s_frameScroll = s_scroll; s_scroll = Vector2.zero;
        }
        internal static void Reset()
        {
            s_held.Clear(); s_pressed.Clear(); s_released.Clear(); s_down.Clear(); s_up.Clear(); FrameKeyDowns.Clear();
            s_typed = s_inputString = ""; s_scroll = s_frameScroll = Vector2.zero; s_mouse = Vector3.zero;
        }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static bool anyKey => s_held.Count > 0;
        public static string inputString => s_inputString;
        public static Vector3 mousePosition => s_mouse;
        public static Vector2 mouseScrollDelta => s_frameScroll;
        // The two movement axes from the held keys: WASD or the arrows.
        public static float GetAxisRaw(string axisName) => axisName switch
        {
            "Horizontal" => (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1f : 0f) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1f : 0f),
            "Vertical" => (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1f : 0f) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1f : 0f),
            _ => 0f
        };
    }


    public static class Time
    {
        static float s_time, s_unscaled, s_dt, s_udt;
        static int s_frames;
        public static float time => s_time;
        public static float unscaledTime => s_unscaled;
        public static float deltaTime => s_dt;
        public static float unscaledDeltaTime => s_udt;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => s_frames;
        // Real time passes with the frame step here, as the unscaled time does.
        public static float realtimeSinceStartup => s_unscaled;
        /// <summary>
        /// The value is widened from the float clock, so it has float precision, while Unity keeps
        /// this time as a double.
        /// </summary>
        public static double unscaledTimeAsDouble => s_unscaled;

        internal static void Advance(float dt)
        {
            s_frames++;
            s_udt = dt; s_unscaled += dt;
            s_dt = MathF.Min(dt, maximumDeltaTime) * timeScale; s_time += s_dt;
        }
        // A new game in the same process: the clocks go on from where they were, as they do in one run of the engine.
        internal static void Reset()
        {
            s_dt = s_udt = 0f; timeScale = 1f; fixedDeltaTime = 0.02f;
        }
    }
}
