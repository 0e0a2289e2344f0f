/*
 * Reads the right-stick gamepad controls for picking up, packing and moving storage chests from
 * Rewired player 0. Read is called per frame with flags for the current carry state: the flags
 * decide which buttons are consulted, and the result marks itself Available only when a gamepad
 * with a pressable right stick is active.
 */
using Mirror;
using UnityEngine;
using Wish;

namespace MelveLin
{
    internal struct StorageControllerInput
    {
        internal bool Available, StickPressed, Pack, Confirm, Cancel, ReservePickup, UsingItem;
        /// <summary>
        /// Every field stays false unless Rewired is ready, player 0 exists and the last active
        /// joystick maps to a gamepad template with a clickable right stick.
        /// </summary>
        internal static StorageControllerInput Read(bool moving, bool releasing, bool cancelling)
        {
            StorageControllerInput input = new StorageControllerInput();
            if (!Rewired.ReInput.isReady) return input;
            Rewired.Player player = Rewired.ReInput.players.GetPlayer(0);
            if (player == null) return input;
            Rewired.Controller active = player.controllers.GetLastActiveController(Rewired.ControllerType.Joystick);
            Rewired.IGamepadTemplate gamepad = active == null ? null : active.GetTemplate<Rewired.IGamepadTemplate>();
            Rewired.IControllerTemplateThumbStick right = gamepad == null ? null : gamepad.rightStick;
            if (right == null || right.press == null) return input;
            input.Available = true; input.StickPressed = right.press.justPressed;
            // Pack requires a right-stick click on this frame with the left trigger at least
            // halfway down (value 0.5 or more).
            input.Pack = input.StickPressed && gamepad.leftTrigger != null && gamepad.leftTrigger.value >= 0.5f;
            Rewired.IControllerTemplateButton cancel = moving || cancelling ? gamepad.b : null;
            if (cancel != null)
            {
                input.Cancel = moving && cancel.justPressed;
                // Cancel fires only while moving, on the frame B is pressed. ReservePickup also
                // holds while cancelling as long as B is held, or on the frame it is released.
                input.ReservePickup = input.Cancel || cancelling && (cancel.value || cancel.justReleased);
            }
            input.Confirm = moving && player.GetButtonDown("Swing");
            if (releasing && !moving)
                input.UsingItem = HeldOrReleased(player, "Swing") || HeldOrReleased(player, "RightSwing") || HeldOrReleased(player, "Use2");
            return input;
        }
        private static bool HeldOrReleased(Rewired.Player player, string action)
        {
            return player.GetButton(action) || player.GetButtonUp(action);
        }
    }
}
