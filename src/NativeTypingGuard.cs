/*
 * Suppresses game input while any guard is held, for example while text is being typed. Begin adds
 * the guard to a shared static set and disables input under one owner key. Harmony postfixes
 * installed by Install force button reads to false and GetAxis to zero while any guard is held,
 * and through the frame in which the last one ended. Install must be called for the filtering to
 * happen at all.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Wish;

namespace MelveLin
{
    internal sealed class NativeTypingGuard : IDisposable
    {
        /// <summary>
        /// Owner key passed to both DisableInput and EnableInput, so the two calls pair up.
        /// </summary>
        private const string Owner = "MelveLin.PropertyName.Typing";
        private static readonly HashSet<NativeTypingGuard> Held =
            new HashSet<NativeTypingGuard>();
        /// <summary>
        /// Last frame on which input stays filtered after an End. -1 means no such frame.
        /// </summary>
        private static int _releaseFrame = -1;
        private bool _disposed;

        internal static void Install(Harmony hooks)
        {
            foreach (string name in new[] { "GetButton", "GetButtonDown", "GetButtonUp" })
            {
                // Both the Button-based and the string-based overload of each button query are
                // patched with the same filter.
                hooks.Patch(AccessTools.Method(typeof(PlayerInput), name,
                    new[] { typeof(Button), typeof(bool) }), postfix: new HarmonyMethod(
                    typeof(NativeTypingGuard), nameof(FilterButton)));
                hooks.Patch(AccessTools.Method(typeof(PlayerInput), name,
                    new[] { typeof(string) }), postfix: new HarmonyMethod(
                    typeof(NativeTypingGuard), nameof(FilterButton)));
            }
            hooks.Patch(AccessTools.Method(typeof(PlayerInput), "GetAnyButtonDown",
                Type.EmptyTypes), postfix: new HarmonyMethod(
                typeof(NativeTypingGuard), nameof(FilterButton)));
            hooks.Patch(AccessTools.Method(typeof(PlayerInput), "GetAxis",
                new[] { typeof(string), typeof(bool) }), postfix: new HarmonyMethod(
                typeof(NativeTypingGuard), nameof(FilterAxis)));
        }

        /// <summary>
        /// For example, an End on frame 120 keeps input filtered through frame 120, and reads pass
        /// again on frame 121.
        /// </summary>
        private static bool Reserved { get { return Held.Count > 0 || Time.frameCount <= _releaseFrame; } }
        private static void FilterButton(ref bool __result) { if (Reserved) __result = false; }
        private static void FilterAxis(ref float __result) { if (Reserved) __result = 0f; }

        internal void Begin()
        {
            // A disposed guard cannot be begun again.
            if (_disposed) return;
            // The set counts a guard once even if Begin is called repeatedly, but DisableInput
            // runs on each call.
            Held.Add(this);
            PlayerInput.DisableInput(Owner);
        }

        internal void End()
        {
            // End without a matching Begin, or a second End, changes nothing.
            if (!Held.Remove(this)) return;
            // Input is re-enabled only when the last holder leaves. The release frame is updated
            // on every successful End.
            if (Held.Count == 0) PlayerInput.EnableInput(Owner);
            _releaseFrame = Time.frameCount;
        }

        public void Dispose() { End(); _disposed = true; }

        internal static void Shutdown()
        {
            // Shutdown re-enables input if any guard was still held, then forgets all guards and
            // the release frame.
            if (Held.Count > 0) PlayerInput.EnableInput(Owner);
            Held.Clear();
            _releaseFrame = -1;
        }
    }
}
