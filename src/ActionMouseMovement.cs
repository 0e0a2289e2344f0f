/*
 * Makes the player walk toward the mouse while an action is held. Harmony patches
 * Player.HandleInput with a prefix and a finalizer, and PlayerInput.GetAxis with a postfix.
 * BeforeInput works out a direction once per HandleInput call and marks the call as inside.
 * ReadAxis then replaces Horizontal and Vertical reads only during that call, and AfterInput
 * clears the mark even if HandleInput throws. Only one instance can be attached at a time, through
 * the static _current, and Dispose detaches it. The first exception disables the feature for the
 * rest of the instance's life.
 */
using System;
using System.Reflection;
using EventSystems = UnityEngine.EventSystems;
using HarmonyLib;
using UnityEngine;
using Wish;

namespace MelveLin
{
    internal sealed class ActionMouseMovement : IDisposable
    {
        /// <summary>
        /// Static because the Harmony callbacks are static and need to reach the one attached
        /// instance.
        /// </summary>
        private static ActionMouseMovement _current;
        private readonly Harmony _harmony = new Harmony("local.welmebex.melvelin.actions.movement");
        private readonly SettingsState _settings;
        private readonly Func<bool> _available;
        private readonly Func<bool> _shortcutHeld;
        private readonly Action<Exception> _report;
        /// <summary>
        /// True only from BeforeInput to AfterInput of a HandleInput call in which TryAxes
        /// succeeded.
        /// </summary>
        private bool _inside;
        /// <summary>
        /// Set on the first exception from TryAxes and never cleared; it stops both the axis
        /// override and IsFollowing.
        /// </summary>
        private bool _failed;
        private Vector2 _axes;
        /// <summary>
        /// One-entry cache for HasSecondaryAction, keyed by the last UseItem type checked.
        /// </summary>
        private Type _secondaryType;
        private bool _secondarySupported;

        internal ActionMouseMovement(SettingsState settings, Func<bool> available,
            Func<bool> shortcutHeld, Action<Exception> report)
        {
            // Only one instance can be live, because every callback reads the single static
            // _current.
            if (_current != null) throw new InvalidOperationException("Action movement is already attached.");
            _settings = settings;
            _available = available;
            _shortcutHeld = shortcutHeld;
            _report = report;
            try
            {
                MethodInfo input = AccessTools.Method(typeof(Player), "HandleInput", Type.EmptyTypes, null);
                MethodInfo axis = AccessTools.Method(typeof(PlayerInput), "GetAxis", new Type[] {
                    typeof(string), typeof(bool) }, null);
                if (input == null || axis == null)
                    throw new MissingMethodException("Native player movement bindings differ.");
                // AfterInput is registered as a finalizer, so _inside is cleared even when
                // HandleInput throws. Returning __exception unchanged lets the original error
                // propagate.
                _harmony.Patch(input, new HarmonyMethod(
                    typeof(ActionMouseMovement), "BeforeInput"), null, null,
                    new HarmonyMethod(typeof(ActionMouseMovement), "AfterInput"));
                _harmony.Patch(axis, null, new HarmonyMethod(
                    typeof(ActionMouseMovement), "ReadAxis"));
                _current = this;
            }
            catch { _harmony.UnpatchSelf(); throw; }
        }

        private static void BeforeInput(Player __instance)
        {
            ActionMouseMovement current = _current;
            if (current == null) return;
            // Cleared before TryAxes runs, so its own GetAxis calls read the real keyboard input
            // rather than the override.
            current._inside = false;
            if (current._failed) return;
            try { current._inside = current.TryAxes(__instance, out current._axes); }
            catch (Exception error) { current._failed = true; current._report(error); }
        }

        private static Exception AfterInput(Exception __exception)
        {
            if (_current != null) _current._inside = false;
            return __exception;
        }

        private static void ReadAxis(string __0, bool __1, ref float __result)
        {
            ActionMouseMovement current = _current;
            // Calls whose second argument is true pass through unchanged; only the false-argument
            // reads inside HandleInput are replaced.
            if (current == null || !current._inside || __1) return;
            if (__0 == "Horizontal") __result = current._axes.x;
            else if (__0 == "Vertical") __result = current._axes.y;
        }

        /// <summary>
        /// Returns false, leaving the player's input untouched, unless movement is enabled for the
        /// held item's action, the pointer is not over UI, some use input is held and no real
        /// movement key is pressed. It returns true with zero axes when the mouse is within 0.22 of
        /// the player. Otherwise it scales y down by 1.3 and normalises the result. Example: an
        /// offset of (0.6, 1.3) becomes (0.6, 1.0), whose length is about 1.166, giving axes of
        /// about (0.51, 0.86).
        /// </summary>
        private bool TryAxes(Player player, out Vector2 axes)
        {
            axes = default(Vector2);
            if (!_settings.MoveWhileActing || !_settings.ActionsEnabled || !_available() ||
                !GameplayGate.CanControl(player, false) || !PlayerInput.AllowMovement ||
                player.Pathing || player.Camera == null || !player.CanUseUseItem ||
                !_settings.AllowsMovement(ActionFor(player.UseItem, player.Item))) return false;
            EventSystems.EventSystem events = EventSystems.EventSystem.current;
            if (events != null && events.IsPointerOverGameObject()) return false;
            // Counts as use input: the runtime's held shortcut, Use, RightSwing, or ShopModeGrab
            // when the item overrides a secondary-use method.
            if (!_shortcutHeld() && !PlayerInput.GetButton(Button.Use, false) &&
                !PlayerInput.GetButton("RightSwing") && (
                    !PlayerInput.GetButton(Button.ShopModeGrab, false) ||
                    !HasSecondaryAction(player.UseItem))) return false;
            // Real movement input above 0.05 on either axis takes precedence over following the
            // mouse.
            if (Math.Abs(PlayerInput.GetAxis("Horizontal", false)) > .05f ||
                Math.Abs(PlayerInput.GetAxis("Vertical", false)) > .05f) return false;
            Vector2 mouse = Utilities.MousePositionExact(.75f);
            Vector3 origin = player.transform.position;
            float x = mouse.x - origin.x, y = mouse.y - origin.y;
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsInfinity(x) || float.IsInfinity(y)) return false;
            // Returns true with zero axes, so the override holds the player still instead of
            // passing the raw keys through.
            if (x * x + y * y <= .22f * .22f) return true;
            y /= 1.3f;
            float length = (float)Math.Sqrt(x * x + y * y);
            axes = new Vector2(x / length, y / length);
            return true;
        }

        /// <summary>
        /// True when the given item is the player's current UseItem and the override would apply
        /// right now. FarmToolTargeting receives this method from ActionRuntime.
        /// </summary>
        internal bool IsFollowing(UseItem item)
        {
            Vector2 ignored;
            Player player = Player.Instance;
            return !_failed && player != null && ReferenceEquals(player.UseItem, item) &&
                TryAxes(player, out ignored);
        }

        /// <summary>
        /// True when the item's type has a public parameterless Use2, UseDown2 or UseUp2 that
        /// overrides a virtual first declared on UseItem. The result is cached per type.
        /// </summary>
        private bool HasSecondaryAction(UseItem item)
        {
            Type type = item.GetType();
            if (type == _secondaryType) return _secondarySupported;
            _secondaryType = type;
            _secondarySupported = false;
            foreach (string name in new string[] { "Use2", "UseDown2", "UseUp2" })
            {
                MethodInfo method = type.GetMethod(name, Type.EmptyTypes);
                if (method != null && method.DeclaringType != typeof(UseItem) &&
                    method.GetBaseDefinition().DeclaringType == typeof(UseItem))
                { _secondarySupported = true; break; }
            }
            return _secondarySupported;
        }

        /// <summary>
        /// Maps the held item to the action whose movement setting applies. FishingRod and
        /// unmatched items give None, and the Weapon id check is made before the Sword and CrossBow
        /// check.
        /// </summary>
        private static HotkeyAction ActionFor(UseItem item, int id)
        {
            if (item is Pickaxe) return HotkeyAction.Mine;
            if (item is Axe) return HotkeyAction.Axe;
            if (item is Hoe) return HotkeyAction.Hoe;
            if (item is WateringCan) return HotkeyAction.WateringCan;
            if (item is FishingRod) return HotkeyAction.None;
            if (item is Weapon && (id == 3000 || id == 30007)) return HotkeyAction.Scythe;
            if (item is Sword || item is CrossBow) return HotkeyAction.Attack;
            return HotkeyAction.None;
        }

        public void Dispose()
        {
            // Does nothing unless this is the attached instance, so a second Dispose does nothing.
            if (!ReferenceEquals(_current, this)) return;
            _inside = false;
            _current = null;
            _harmony.UnpatchSelf();
        }
    }
}
