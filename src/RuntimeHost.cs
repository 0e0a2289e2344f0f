using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MelveLin
{
    /// <summary>
    /// Starts the shared runtime on an object of its own that survives scene loads, and holds the
    /// session's tooltip visibility and settings. The plug-in's own object may be destroyed without
    /// stopping the runtime.
    /// </summary>
    internal static class RuntimeHost
    {
        static ManualLogSource _logger;
        static GameObject _parent;
        static HoverRuntime _runtime;
        static OverlayVisibility _visibility;
        static SettingsState _settings;

        internal static void Start(ConfigFile config, ManualLogSource logger)
        {
            _logger = logger;
            _visibility = null;
            _settings = null;
            StashUpdateRecovery.Install(logger, Path.Combine(Paths.ConfigPath, "MelveLin", "chest-tabs-recovery"));
            _runtime = new GameObject("MelveLin HoverRuntime").AddComponent<HoverRuntime>();
            AttachToProtectedParent();
            _runtime.Initialize(config, logger);
            SceneManager.activeSceneChanged -= ActiveSceneChanged;
            SceneManager.activeSceneChanged += ActiveSceneChanged;
        }

        static void ActiveSceneChanged(Scene previous, Scene next)
        {
            if (_runtime != null) _runtime.OnActiveSceneChanged(next.name);
        }

        /// <summary>The config value seeds the session's visibility once.</summary>
        internal static OverlayVisibility GetVisibility(bool initial)
        {
            if (_visibility == null) _visibility = new OverlayVisibility(initial);
            return _visibility;
        }

        internal static SettingsState GetSettings(SettingsState loaded)
        {
            if (_settings == null) _settings = loaded;
            return _settings;
        }

        /// <summary>Puts the runtime back under its object if something moved it.</summary>
        internal static void AttachToProtectedParent()
        {
            if (_runtime == null) return;
            if (_parent == null)
            {
                _parent = new GameObject("MelveLin Runtime");
                Object.DontDestroyOnLoad(_parent);
            }
            if (_runtime.transform.parent != _parent.transform) _runtime.transform.SetParent(_parent.transform, false);
        }

        internal static void NotifyRuntimeDestroyed(HoverRuntime runtime)
        {
            if (runtime == _runtime) _runtime = null;
        }

        internal static void NotifyBootstrapDestroyed()
        {
            if (_logger != null) _logger.LogDebug("Plug-in object destroyed; the shared runtime keeps running.");
        }
    }
}
