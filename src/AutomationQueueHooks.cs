/*
 * Reports crafting-queue changes and station metadata sends to every registered client. A prefix
 * and postfix on a CraftingTable nested method named "<Craft>b__…" that takes an ItemData record
 * the table's crafting bytes before and after, then pass both to each client's queued callback. A
 * prefix on AutomationMethods.StationSendMeta passes its first argument to each snapshot callback.
 * The first client installs the patches and the last one disposed removes them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Wish;

namespace MelveLin
{
    internal sealed class AutomationQueueHooks : IDisposable
    {
        private static readonly Harmony Hooks = new Harmony("local.welmebex.sunhaven.melvelin.craft.origins");
        private static readonly List<AutomationQueueHooks> Clients = new List<AutomationQueueHooks>();
        private readonly Action<CraftingTable, byte[], byte[]> _queued;
        private readonly Action<CraftingTable, byte[]> _snapshot;

        internal static MethodInfo QueueCallback()
        {
            // The first nested-type method whose name starts with "<Craft>b__" and whose only
            // parameter is an ItemData is used. If none exists, MissingMethodException reaches the
            // constructor.
            foreach (var type in typeof(CraftingTable).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                foreach (var method in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                var parameters = method.GetParameters();
                if (method.Name.StartsWith("<Craft>b__", StringComparison.Ordinal) && parameters.Length == 1 && parameters[0].ParameterType == typeof(ItemData)) return method;
            }
            throw new MissingMethodException("Native queued-craft callback is unavailable.");
        }

        internal AutomationQueueHooks(Action<CraftingTable, byte[], byte[]> queued, Action<CraftingTable, byte[]> snapshot)
        {
            _queued = queued; _snapshot = snapshot;
            if (Clients.Count == 0)
            {
                try
                {
                    Hooks.Patch(QueueCallback(), prefix: new HarmonyMethod(typeof(AutomationQueueHooks), "Before"), postfix: new HarmonyMethod(typeof(AutomationQueueHooks), "After"));
                    Hooks.Patch(AutomationMethods.StationSendMeta, prefix: new HarmonyMethod(typeof(AutomationQueueHooks), "Snapshot"));
                }
                catch { Hooks.UnpatchSelf(); throw; }
            }
            Clients.Add(this);
        }

        /// <summary>
        /// The search checks instance fields up to three levels below the start. A field whose type
        /// is nested in CraftingTable is searched further. The first field typed as a CraftingTable
        /// ends the search, even when its value is null.
        /// </summary>
        internal static CraftingTable Table(object instance, int depth)
        {
            if (instance == null || depth > 3) return null;
            foreach (var field in instance.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (typeof(CraftingTable).IsAssignableFrom(field.FieldType)) return field.GetValue(instance) as CraftingTable;
                if (field.FieldType.DeclaringType == typeof(CraftingTable)) { var table = Table(field.GetValue(instance), depth + 1); if (table != null) return table; }
            }
            return null;
        }

        private static void Before(object __instance, ref Capture __state)
        {
            // Harmony passes __state from this prefix to the postfix. An exception, or no table
            // being found, leaves it null, and the postfix then does nothing.
            try { var table = Table(__instance, 0); if (table != null) __state = new Capture { Table = table, Before = AutomationNative.CraftBytes(AutomationNative.Crafting(table)) }; }
            catch { }
        }

        private static void After(Capture __state)
        {
            if (__state == null) return;
            try
            {
                var after = AutomationNative.CraftBytes(AutomationNative.Crafting(__state.Table));
                // Every client receives the same before and after bytes. An exception in one
                // client stops the clients after it and is swallowed.
                foreach (var client in Clients) client._queued(__state.Table, __state.Before, after);
            }
            catch { }
        }

        private static void Snapshot(CraftingTable __instance, byte[] __0)
        {
            // Tables that AutomationCollection.Owns reports as owned are not passed on to clients.
            if (AutomationCollection.Owns(__instance)) return;
            try { foreach (var client in Clients) client._snapshot(__instance, __0); }
            catch { }
        }

        /// <summary>
        /// Remove returns false for a second Dispose, so the patches are removed only when the last
        /// registered client leaves.
        /// </summary>
        public void Dispose() { if (Clients.Remove(this) && Clients.Count == 0) Hooks.UnpatchSelf(); }

        internal sealed class Capture { internal CraftingTable Table; internal byte[] Before; }
    }
}
