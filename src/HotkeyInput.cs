/*
 * Turns integer key codes into Unity input queries, with 0 meaning unassigned. Codes in the mouse
 * range are sent to the mouse-button API at index key minus Mouse0, so Mouse2 becomes button 2.
 * All other codes go to the keyboard API.
 */
using System;
using UnityEngine;

namespace MelveLin
{
    internal static class HotkeyInput
    {
        // Unity maps mouse buttons 0..6 to these fixed KeyCodes.
        internal static bool IsMouseKey(KeyCode key)
        {
            return key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6;
        }

        internal static bool IsKeyboardKey(KeyCode key)
        {
            // Accepts only defined enum members that come before Mouse0, so None and any undefined
            // number in that range are rejected.
            return key != KeyCode.None && key < KeyCode.Mouse0 && Enum.IsDefined(typeof(KeyCode), key);
        }

        internal static bool IsActionKey(KeyCode key)
        {
            return IsKeyboardKey(key) || IsMouseKey(key);
        }

        internal static bool Pressed(int key)
        {
            // Pressed is true only on the first frame of a press. A key of 0 returns false without
            // querying input.
            return IsMouseKey((KeyCode)key)
                ? Input.GetMouseButtonDown(key - (int)KeyCode.Mouse0)
                : key != 0 && Input.GetKeyDown((KeyCode)key);
        }

        internal static bool Held(int key)
        {
            return IsMouseKey((KeyCode)key)
                ? Input.GetMouseButton(key - (int)KeyCode.Mouse0)
                : key != 0 && Input.GetKey((KeyCode)key);
        }

        internal static bool MouseHeldOrReleased(int key)
        {
            // Reports a mouse key as active while it is held and also on the frame it is released.
            // Non-mouse keys always give false.
            if (!IsMouseKey((KeyCode)key))
                return false;
            int button = key - (int)KeyCode.Mouse0;
            return Input.GetMouseButton(button) || Input.GetMouseButtonUp(button);
        }

        internal static bool AnyMouseHeld()
        {
            // Seven checks, matching buttons Mouse0 through Mouse6.
            for (int i = 0; i < 7; i++)
                if (Input.GetMouseButton(i))
                    return true;
            return false;
        }

        internal static string Label(int key)
        {
            if (key == 0)
                return "Unassigned";
            if (key == (int)KeyCode.Mouse0)
                return "Left Mouse";
            if (key == (int)KeyCode.Mouse1)
                return "Right Mouse";
            if (key == (int)KeyCode.Mouse2)
                return "Middle Mouse";
            if (IsMouseKey((KeyCode)key))
                return "Mouse " + (key - (int)KeyCode.Mouse0 + 1);
            return ((KeyCode)key).ToString();
        }
    }
}
