// Stand-in for the BepInEx mod loader's plug-in base, attributes, paths and plug-in registry; not BepInEx's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Base of a plug-in. The constructor does the loader's part: it reads the attributes, makes
    /// Config ({ConfigPath}/{GUID}.cfg) and Logger (named after the plug-in), and registers Info, so Awake finds them ready.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute");
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
            Info = new PluginInfo(meta, this, GetType().Assembly.Location);
            Chainloader.PluginInfos[meta.GUID] = Info;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    /// <summary>The loaded plug-in: its metadata, its instance and the file it came from.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; }
        public BaseUnityPlugin Instance { get; }
        public string Location { get; }

        public PluginInfo(BepInPlugin metadata, BaseUnityPlugin instance, string location)
        {
            Metadata = metadata;
            Instance = instance;
            Location = location;
        }

        public override string ToString() => Metadata == null ? "?" : Metadata.Name + " " + Metadata.Version;
    }

    public static class Paths
    {
        /// <summary>Folder of the plug-ins' .cfg files. Defaults to BepInEx/config under the working directory.</summary>
        public static string ConfigPath { get; private set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");

        /// <summary>Stand-in helper for the host or a test: where the config files live.</summary>
        public static void SetConfigPath(string path) { ConfigPath = path; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plug-ins by GUID; a plug-in registers itself when it is made.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
