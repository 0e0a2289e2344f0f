using System;
using System.Reflection;
using Wish;
using UnityEngine;

namespace MelveLin
{
    /// <summary>
    /// Cached MethodInfo handles for game methods that the automation code invokes.
    /// They are resolved once; Required throws MissingMethodException if a method
    /// with the expected name and parameter types is not found on the given type.
    /// </summary>
    internal static class AutomationMethods
    {
        private static MethodInfo Required(Type type, string name, params Type[] parameters)
        {
            // Exact parameter types select one overload; with no types given, the empty array
            // matches only a parameterless method.
            MethodInfo m = type.GetMethod(name,
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                null, parameters, null);
            if (m == null)
                throw new MissingMethodException(type.FullName, name);
            return m;
        }

        /// <summary>
        /// Initializers run in order on first use of this class; if any lookup throws, that access
        /// raises TypeInitializationException and the class stays unusable afterwards.
        /// </summary>
        internal static readonly MethodInfo StationInteract =
            Required(typeof(CraftingTable), "Interact", typeof(int));
        internal static readonly MethodInfo StorageInteract =
            Required(typeof(Chest), "Interact", typeof(int));
        /// <summary>
        /// A property getter is found by its accessor name, so this resolves the Breakable getter.
        /// </summary>
        internal static readonly MethodInfo StationBreakable =
            Required(typeof(CraftingTable), "get_Breakable");
        internal static readonly MethodInfo StorageBreakable =
            Required(typeof(Chest), "get_Breakable");
        /// <summary>
        /// Types must match the signature exactly and in order, or lookup fails at load.
        /// </summary>
        internal static readonly MethodInfo DeleteDecoration =
            Required(typeof(GameManager), "DeleteObjectSubTile",
                typeof(Vector3Int), typeof(Vector2Int), typeof(int),
                typeof(bool), typeof(bool), typeof(bool), typeof(Decoration));
        internal static readonly MethodInfo SpawnPickup =
            Required(typeof(Pickup), "Spawn",
                typeof(float), typeof(float), typeof(float), typeof(Item), typeof(int),
                typeof(bool), typeof(float), typeof(Pickup.BounceAnimation),
                typeof(float), typeof(float), typeof(bool));
        // CraftingTable.SendNewMeta — the game's packet encoder.
        internal static readonly MethodInfo StationSendMeta =
            Required(typeof(CraftingTable), "SendNewMeta", typeof(byte[]));
        // CraftingTable.OpenRoutine — collects ready crafting results (no args).
        internal static readonly MethodInfo StationCollect =
            Required(typeof(CraftingTable), "OpenRoutine");
        // CraftingTable.ResetBubbles — clears the station's readiness indicators.
        internal static readonly MethodInfo StationResetBubbles =
            Required(typeof(CraftingTable), "ResetBubbles");
        // CraftingTable.SetCraftingQueueImages — rebuilds the station UI's queue/result slots.
        internal static readonly MethodInfo StationQueueImages =
            Required(typeof(CraftingTable), "SetCraftingQueueImages");
    }
}
