/*
 * Recognises the native fridge, wardrobe and automatic collector by a Chest's private interact
 * text, read through reflection. It maps that label to a header icon item ID and a header term.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Wish;

namespace MelveLin
{
    /// <summary>
    /// Classifies only the native fridge, wardrobe, and collector instances.
    /// </summary>
    internal static class StashContainerAppearance
    {
        const string CollectorLabel = "Automatic Collector";
        /// <summary>
        /// This is null when the field does not exist, and NativeLabel then returns null for every
        /// chest.
        /// </summary>
        static readonly FieldInfo InteractText = typeof(Chest).GetField("interactText",
            BindingFlags.Instance | BindingFlags.NonPublic);

        internal static string NativeLabel(Chest chest)
        {
            return chest != null && InteractText != null ? InteractText.GetValue(chest) as string : null;
        }

        internal static int HeaderIcon(string nativeLabel)
        {
            // Any other label, including null, gives 0.
            switch (nativeLabel)
            {
                case "Fridge": return 10137;
                case "Wardrobe": return 10002;
                case CollectorLabel: return 10598;
                default: return 0;
            }
        }

        internal static string HeaderTerm(string nativeLabel)
        {
            // Only the collector label is replaced by a term; every other label, including null,
            // is returned as it is.
            return nativeLabel == CollectorLabel ? "AutomaticCollector.Name" : nativeLabel;
        }
    }
}
