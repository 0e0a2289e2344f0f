// Stand-in for the game engine's scene management (UnityEngine.SceneManagement); not the engine's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        readonly int _handle;
        internal Scene(int handle) { _handle = handle; }
        public int handle => _handle;
        public string name => SceneManager.NameOf(_handle);
        public int buildIndex => _handle > 0 ? SceneManager.s_build.IndexOf(name) : -1;
        public bool IsValid() => _handle != 0;
        public bool isLoaded => _handle != 0 && (SceneManager.s_loaded.Contains(_handle) || _handle == SceneManager.DontDestroyHandle);
        public int rootCount => GetRootGameObjects().Length;
        /// <summary>
        /// An unloaded scene gives an empty array in this stub, whereas Unity throws an
        /// ArgumentException for a scene that is not loaded.
        /// </summary>
        public GameObject[] GetRootGameObjects()
        {
            Scene self = this;
            return Lifecycle.Find(typeof(GameObject), true).Cast<GameObject>().Where(g => g.transform.parent == null && g.scene == self).ToArray();
        }
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }
        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
        public bool Equals(Scene o) => _handle == o._handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => _handle;
        public override string ToString() => name;
    }

    public static class SceneManager
    {
        internal const int DontDestroyHandle = -1;
        internal static readonly List<string> s_build = new List<string>();
        internal static readonly HashSet<int> s_loaded = new HashSet<int>();
        static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
        static int s_next = 1, s_active;

        static SceneManager() => Reset();
        internal static void Reset()
        {
            s_build.Clear(); s_loaded.Clear(); s_names.Clear(); s_next = 1;
            s_active = NewScene("SampleScene");
        }
        static int NewScene(string name)
        {
            int h = s_next++;
            s_names[h] = name; s_loaded.Add(h);
            // In this stub any scene name loads and joins the build list. Unity refuses to load a
            // scene that is missing from the build settings and logs an error.
            if (!s_build.Contains(name)) s_build.Add(name);
            return h;
        }
        internal static string NameOf(int handle) => handle == DontDestroyHandle ? "DontDestroyOnLoad" : s_names.TryGetValue(handle, out string n) ? n : null;
        internal static bool Known(string name) => s_build.Contains(name);
        internal static Scene DontDestroyScene => new Scene(DontDestroyHandle);
        internal static void SetBuild(string[] names) { s_build.Clear(); foreach (string n in names) if (!string.IsNullOrEmpty(n) && !s_build.Contains(n)) s_build.Add(n); }

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static int sceneCountInBuildSettings => s_build.Count;
        public static Scene GetActiveScene() => new Scene(s_active);

        /// <summary>
        /// Only the plain name matches in this stub; Unity also accepts the scene's path as shown
        /// in the build settings.
        /// </summary>
        public static Scene GetSceneByName(string name) => new Scene(s_loaded.FirstOrDefault(h => s_names[h] == name));
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded || scene.handle == DontDestroyHandle) return false;
            Scene old = GetActiveScene();
            s_active = scene.handle;
            if (old != scene) activeSceneChanged?.Invoke(old, scene);
            return true;
        }
        // Loads at once. Single: the other scenes are unloaded with their objects (DontDestroyOnLoad ones stay) and the new one is active.
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (int h in s_loaded.ToArray())
                {
                    foreach (GameObject root in new Scene(h).GetRootGameObjects()) Object.Destroy(root);
                    s_loaded.Remove(h);
                }
            Load(sceneName, mode == LoadSceneMode.Single);
        }
        // A new scene of that name is loaded (made active when asked; objects of the other scenes stay), then the events are raised.
        internal static void Load(string name, bool activate)
        {
            var scene = new Scene(NewScene(name));
            Scene old = GetActiveScene();
            if (activate) s_active = scene.handle;
            sceneLoaded?.Invoke(scene, activate ? LoadSceneMode.Single : LoadSceneMode.Additive);
            if (activate) activeSceneChanged?.Invoke(old, scene);
        }
    }

    public static class SceneUtility
    {
        /// <summary>
        /// The path is made from the name under a fixed Assets/Scenes folder, whereas Unity returns
        /// the scene asset's real project path.
        /// </summary>
        public static string GetScenePathByBuildIndex(int buildIndex) =>
            buildIndex >= 0 && buildIndex < SceneManager.s_build.Count ? "Assets/Scenes/" + SceneManager.s_build[buildIndex] + ".unity" : "";
    }
}
