// Stand-in for two extras of the mod loader's Harmony fork, handing on to Lib.Harmony; not that fork's code.
using System;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyLoaderExtras
    {
        /// <summary>Removes every patch this Harmony instance made.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);

        /// <summary>The fork's six-argument Patch; the IL manipulator is not supported and must be null.</summary>
        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix,
            HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator)
        {
            if (ilmanipulator != null) throw new NotSupportedException("IL manipulators are not supported by Lib.Harmony");
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }
    }
}
