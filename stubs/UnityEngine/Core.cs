// Stand-in for the game engine's Debug, Application, Screen, PlayerPrefs, QualitySettings, LayerMask and Resources; not the engine's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        static void Write(LogType type, object message)
        {
            string text = message is null ? "Null" : message.ToString();
            if (type == LogType.Log) Console.Out.WriteLine(text); else Console.Error.WriteLine("[" + type + "] " + text);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
    }

    public static class Application
    {
        /// <summary>
        /// A fixed folder under the system temp directory here, whereas in Unity this path is a
        /// per-application folder chosen by the platform.
        /// </summary>
        public static string persistentDataPath { get; internal set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "standin-persistent");
        public static bool isFocused { get; internal set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        // A level can be loaded when it is in the build settings' scene list.
        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneManager.Known(levelName);
        // Behaviours get OnApplicationFocus(bool) when the focus changes.
        internal static void SetFocus(bool f)
        {
            if (isFocused == f) return;
            isFocused = f;
            Lifecycle.Broadcast("OnApplicationFocus", f);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here, unlike Unity, where width and height report the current
        /// window or display size in pixels.
        /// </summary>
        internal static int s_width = 1920, s_height = 1080;
        public static int width => s_width;
        public static int height => s_height;
    }

    // Kept in memory for the life of the process.
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();
        public static void SetString(string key, string value) => s_values[key] = value;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => s_values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static void DeleteAll() => s_values.Clear();
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public struct LayerMask
    {
        int _mask;
        public int value { get => _mask; set => _mask = value; }
        public static implicit operator int(LayerMask m) => m._mask;
        public static implicit operator LayerMask(int i) => new LayerMask { _mask = i };
        internal static readonly string[] Names = new string[32];
        static LayerMask() { Names[0] = "Default"; Names[1] = "TransparentFX"; Names[2] = "Ignore Raycast"; Names[4] = "Water"; Names[5] = "UI"; }
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Lifecycle.All(typeof(T)).Cast<T>().ToArray();
    }

}
