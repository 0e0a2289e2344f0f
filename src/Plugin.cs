/*
 * Registers the mod with BepInEx and, on load, logs its version, sets up compatibility checks and
 * the storage pickup catalog, then starts the shared runtime host.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Wish;

namespace MelveLin
{
    internal sealed class PropertyPerson
    {
        internal string Owner;
        internal string Name;
    }

    /// <summary>
    /// The process filter limits loading to the game's executable; the soft dependencies only order
    /// loading after those plugins when they are present.
    /// </summary>
    [BepInPlugin(PluginGuid, "Brivaria QoL", Version), BepInProcess("Sun Haven.exe"),
     BepInDependency("com.modauthor.sunhaven.qolfixes", BepInDependency.DependencyFlags.SoftDependency),
     BepInDependency("local.welmebex.sunhaven.quickactions", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "local.welmebex.sunhaven.croppeek", Version = "0.0.152";
        public const string ReleaseStage = "Early Access";

        private void Awake()
        {
            Logger.LogInfo("Brivaria QoL " + Version + " (" + ReleaseStage + ") loaded. Starting shared tooltip/action/inventory runtime.");
            FruitCounts.InitializeCompatibility();
            Logger.LogInfo(FruitCounts.CompatibilityStatus);
            try
            {
                // The catalog lives under the BepInEx config folder at
                // MelveLin/storage-pickup/catalog.bin.
                string configDir = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "MelveLin");
                string pickupDir = System.IO.Path.Combine(configDir, "storage-pickup");
                StoragePickupNative.Initialize(System.IO.Path.Combine(pickupDir, "catalog.bin"));
            }
            catch (System.Exception error)
            {
                // A storage failure is only logged, so the rest of the runtime still starts.
                Logger.LogWarning("Storage pickup unavailable: " + error.Message);
                Logger.LogDebug(error);
            }
            RuntimeHost.Start(Config, Logger);
        }
        /// <summary>
        /// Tells the runtime host that this bootstrap object is gone.
        /// </summary>
        private void OnDestroy() { RuntimeHost.NotifyBootstrapDestroyed(); }
    }
}
