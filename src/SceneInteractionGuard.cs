using System;
using System.Reflection;
using HarmonyLib;
using Wish;

namespace MelveLin
{
    /// <summary>
    /// Hides the native interaction prompts while a shared scene plays. The player's interactions
    /// report no first interactable for as long as BedRuntime.SuppressSceneInteractions holds, so
    /// the game shows no prompt and nothing can be interacted with; the list itself is untouched
    /// and the prompts come back on the first frame after the scene.
    /// </summary>
    internal static class SceneInteractionGuard
    {
        internal static void Install(Harmony hooks)
        {
            MethodInfo first = AccessTools.PropertyGetter(typeof(PlayerInteractions), "FirstInteractable");
            // Checked before patching, so a game build without the getter fails here and leaves no
            // patch behind.
            if (first == null) throw new MissingMethodException("Native interaction prompt bindings differ.");
            hooks.Patch(first, postfix: new HarmonyMethod(typeof(SceneInteractionGuard), nameof(HidePrompt)));
        }

        private static void HidePrompt(ref IInteractable __result)
        {
            if (__result == null) return;
            BedRuntime runtime = BedRuntime.Instance;
            // A failing check keeps the native prompt, so the guard never breaks interaction.
            try { if (runtime != null && runtime.SuppressSceneInteractions) __result = null; }
            catch (Exception) { }
        }
    }
}
