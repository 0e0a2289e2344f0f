// Stand-in for the game's input layer (PlayerInput, Button); not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Wish
{
    public enum Button { Use, UseTool1, Use1_Sunhaven, Item1, Tool2, Action, Interact, SecondaryInteract, Inventory, Escape, ShopModeGrab, A, B, DpadUp, DpadDown }

    public class PlayerInput
    {
        // One plain table: game button -> key and/or mouse button (-1 = none).
        static readonly Dictionary<Button, (KeyCode key, int mouse)> ButtonMap = new Dictionary<Button, (KeyCode, int)>
        {
            { Button.Use, (KeyCode.None, 0) }, { Button.UseTool1, (KeyCode.None, 0) }, { Button.Use1_Sunhaven, (KeyCode.None, 0) },
            { Button.Item1, (KeyCode.Alpha1, -1) }, { Button.Tool2, (KeyCode.None, 1) }, { Button.Action, (KeyCode.None, 1) },
            { Button.Interact, (KeyCode.F, -1) }, { Button.SecondaryInteract, (KeyCode.None, 1) }, { Button.Inventory, (KeyCode.Tab, -1) },
            { Button.Escape, (KeyCode.Escape, -1) }, { Button.ShopModeGrab, (KeyCode.LeftShift, -1) },
            { Button.A, (KeyCode.Return, -1) }, { Button.B, (KeyCode.Backspace, -1) },
            { Button.DpadUp, (KeyCode.UpArrow, -1) }, { Button.DpadDown, (KeyCode.DownArrow, -1) },
        };
        // Named actions reached by string.
        static readonly Dictionary<string, (KeyCode key, int mouse)> NameMap = new Dictionary<string, (KeyCode, int)>
        {
            { "Swing", (KeyCode.None, 0) }, { "RightSwing", (KeyCode.None, 1) }, { "Use2", (KeyCode.None, 1) }, { "Pickup", (KeyCode.E, -1) },
        };
        static readonly HashSet<string> _inputDisablers = new HashSet<string>();

        public static Dictionary<Button, string> DisabledButtons = new Dictionary<Button, string>();
        public static bool AllowChangeActionBarItem = true;
        public static bool AllowMovement = true;
        public static bool AllowInput => _inputDisablers.Count == 0;

        public static void DisableInput(string source) { if (source != null) _inputDisablers.Add(source); }
        public static void EnableInput(string source) { if (source != null) _inputDisablers.Remove(source); }

        static bool Read((KeyCode key, int mouse) m, int phase)
        {
            bool k = m.key != KeyCode.None && (phase == 0 ? Input.GetKey(m.key) : phase == 1 ? Input.GetKeyDown(m.key) : Input.GetKeyUp(m.key));
            bool b = m.mouse >= 0 && (phase == 0 ? Input.GetMouseButton(m.mouse) : phase == 1 ? Input.GetMouseButtonDown(m.mouse) : Input.GetMouseButtonUp(m.mouse));
            return k || b;
        }
        static bool Query(Button button, bool ignoreAllowInput, int phase)
        {
            if (!ignoreAllowInput && (!AllowInput || DisabledButtons.ContainsKey(button))) return false;
            return ButtonMap.TryGetValue(button, out var m) && Read(m, phase);
        }
        static bool Query(string name, int phase)
        {
            if (!AllowInput || name == null) return false;
            if (NameMap.TryGetValue(name, out var m)) return Read(m, phase);
            return Enum.TryParse(name, out Button b) && Query(b, false, phase);
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetButton(Button button, bool ignoreAllowInput = false) => Query(button, ignoreAllowInput, 0);
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetButtonDown(Button button, bool ignoreAllowInput = false) => Query(button, ignoreAllowInput, 1);
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetButtonUp(Button button, bool ignoreAllowInput = false) => Query(button, ignoreAllowInput, 2);
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetButton(string button) => Query(button, 0);
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetButtonDown(string button) => Query(button, 1);
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetButtonUp(string button) => Query(button, 2);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetAnyButtonDown()
        {
            if (!AllowInput) return false;
            foreach (Button b in ButtonMap.Keys) if (Query(b, false, 1)) return true;
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetAxis(string axis, bool ignoreAllowInput = false)
        {
            if (!ignoreAllowInput && (!AllowInput || !AllowMovement)) return 0f;
            return axis == "Horizontal" || axis == "Vertical" ? Input.GetAxisRaw(axis) : 0f;
        }
    }
}
