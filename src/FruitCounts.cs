using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;

namespace MelveLin
{
    /// <summary>
    /// Reports which of the plug-ins that Plugin declares as soft dependencies are loaded beside it.
    /// </summary>
    internal static class FruitCounts
    {
        internal static string CompatibilityStatus { get; private set; } = "Compatibility: not checked.";

        internal static void InitializeCompatibility()
        {
            var found = new List<string>();
            foreach (BepInDependency dependency in typeof(Plugin).GetCustomAttributes(typeof(BepInDependency), false))
                found.Add(dependency.DependencyGUID + (Chainloader.PluginInfos.ContainsKey(dependency.DependencyGUID) ? " loaded" : " not loaded"));
            CompatibilityStatus = "Compatibility: " + (found.Count == 0 ? "no soft dependencies." : string.Join("; ", found) + ".");
        }
    }
}
