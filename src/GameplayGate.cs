/*
 * Decides whether gameplay input may currently drive the local player. CanAct builds on
 * CanControl, and CanControl combines GameUiOpen and TextInput with checks on the player,
 * cutscenes, window focus and pointer position. CanAct also refuses while any mouse, Action or
 * Tool2 button is already held, except the mouse button the caller names. SeatedFishing is a
 * shared hook that any feature can set. It lets a paused player still count as controllable, but
 * only for callers that opt in.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Wish;
using Button = Wish.Button;

namespace MelveLin
{
    internal static class GameplayGate
    {
        // Lets a feature nominate a seated activity that stays controllable
        // while the player is paused.
        internal static System.Func<Player, bool> SeatedFishing;

        /// <summary>
        /// True while an inventory, overlay or end-of-day screen is open, when a UI was open
        /// earlier this frame, when item use is suppressed, or during a scene transition. The
        /// instance checks are skipped while no handler exists.
        /// </summary>
        internal static bool GameUiOpen
        {
            get
            {
                var ui = UIHandler.Instance;
                return UIHandler.InventoryOpen ||
                    (ui != null &&
                     (ui.InventoryUiActiveInHierarchy || ui.AnotherUIOpen ||
                      ui.IsEndofDayScreenOpen)) ||
                    UIHandler.UIWasOpenThisFrame || UIHandler.SuppressItemUseInput ||
                    GameManager.SceneTransitioning;
            }
        }

        internal static bool TextInput
        {
            get
            {
                // When an immediate-mode GUI control holds keyboard focus, that counts as typing
                // before any event-system lookup runs.
                if (GUIUtility.keyboardControl != 0) return true;
                EventSystem current = EventSystem.current;
                GameObject go = current != null ? current.currentSelectedGameObject : null;
                if (go == null || !go.activeInHierarchy) return false;
                InputField input = go.GetComponent<InputField>();
                if (input != null && input.isFocused) return true;
                // These field types are found by name and their isFocused is read by reflection,
                // so no compile-time reference is needed. A component without that property counts
                // as not focused.
                Component tm = go.GetComponent("TMP_InputField") ??
                               go.GetComponent("PropertyNameField");
                if (tm == null) return false;
                var prop = tm.GetType().GetProperty("isFocused");
                return prop != null && (bool)prop.GetValue(tm, null);
            }
        }

        /// <summary>
        /// Every condition must hold. A paused player passes only when allowSeatedFishing is set
        /// and the hook exists and returns true. The pointer must lie strictly inside the window;
        /// on a 1920x1080 screen, x = 1920 already fails.
        /// </summary>
        internal static bool CanControl(Player player, bool allowSeatedFishing = false)
        {
            Vector3 mouse = Input.mousePosition;
            return player != null &&
                   player == Player.Instance && player.IsOwner &&
                   !player.IsMainMenuPlayer &&
                   Application.isFocused && !GameUiOpen && !TextInput &&
                   PlayerInput.AllowInput && PlayerInput.AllowChangeActionBarItem &&
                   !PlayerInput.DisabledButtons.ContainsKey(Button.Action) &&
                   !PlayerInput.DisabledButtons.ContainsKey(Button.Inventory) &&
                   (!player.pause ||
                    (allowSeatedFishing && SeatedFishing != null && SeatedFishing(player))) &&
                   !player.Sleeping && !player.Dying && !player.Petting &&
                   !player.InMineCart && !Cutscene.Active &&
                   !Cutscene.WithinMultipartCutscene &&
                   !MouseVisualManager.UsingController &&
                   Time.timeScale > 0f &&
                   mouse.x >= 0f && mouse.y >= 0f &&
                   mouse.x < Screen.width && mouse.y < Screen.height;
        }

        internal static bool CanAct(Player player, KeyCode actionKey = KeyCode.None,
            bool allowSeatedFishing = false)
        {
            // actionKey exempts only its own button. With Mouse0, a held left button passes but a
            // held right button still blocks. With KeyCode.None, any held mouse, Action or Tool2
            // button blocks.
            return CanControl(player, allowSeatedFishing) &&
                   (actionKey == KeyCode.Mouse0 || !Input.GetMouseButton(0)) &&
                   (actionKey == KeyCode.Mouse1 || !Input.GetMouseButton(1)) &&
                   !PlayerInput.GetButton(Button.Action, false) &&
                   !PlayerInput.GetButton(Button.Tool2, false);
        }
    }
}
