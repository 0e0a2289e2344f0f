// The stand-in engine's own driving helpers for a host program or a test; not engine API and not the engine's code.
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // Helpers of this stand-in (not engine API): a host or a test drives frames, input, screen and scenes through these.
    public static class StandIn
    {
        // Runs one frame: time advances, input rolls over, then Start (once), FixedUpdate, Update, coroutines,
        // LateUpdate, the canvas update (Canvas.willRenderCanvases), OnGUI (one call per event of the frame) and end-of-frame coroutines, in DefaultExecutionOrder order.
        public static void Step(float deltaSeconds = 1f / 60f) => Lifecycle.Step(deltaSeconds);

        // Destroys every object and resets time, input, scenes, screen (1920x1080), GUI state, addressables and PlayerPrefs.
        public static void Reset()
        {
            Lifecycle.Reset();
            Time.Reset();
            Input.Reset();
            SceneManager.Reset();
            Physics2D.Reset();
            GUI.Reset();
            AddressableAssets.Addressables.Reset();
            PlayerPrefs.DeleteAll();
            Screen.s_width = 1920; Screen.s_height = 1080;
            PointerOverGameObject = false;
            Application.isFocused = true;
        }

        // Holds or releases a key; GetKeyDown/GetKeyUp report the change during the next frame only.
        public static void SetKey(KeyCode key, bool held) => Input.SetKey(key, held);
        // Holds or releases mouse button 0 (left), 1 (right) or 2 (middle); same as SetKey(KeyCode.Mouse0 + button, held).
        public static void SetMouseButton(int button, bool held) => Input.SetKey(KeyCode.Mouse0 + button, held);
        // The mouse in screen pixels, origin bottom-left, y up (what Input.mousePosition reports).
        public static Vector3 MousePosition { get => Input.s_mouse; set => Input.s_mouse = value; }
        // The scroll that Input.mouseScrollDelta reports during the next frame (then it is zero again).
        public static Vector2 ScrollDelta { get => Input.PendingScroll; set => Input.PendingScroll = value; }
        // Text reported by Input.inputString during the next frame.
        public static void TypeText(string text) => Input.Type(text ?? "");
        public static void SetScreen(int width, int height) { Screen.s_width = width; Screen.s_height = height; Canvas.PlaceAll(); }
        // Makes a scene of that name active (objects stay), raising sceneLoaded and activeSceneChanged.
        public static void LoadScene(string name) => SceneManager.Load(name, true);
        // The scenes of the build settings, in build-index order (sceneCountInBuildSettings, SceneUtility paths); a loaded name is added if missing.
        public static void SetBuildScenes(params string[] names) => SceneManager.SetBuild(names ?? new string[0]);
        // Gives or takes the window focus: Application.isFocused, and OnApplicationFocus(bool) on active behaviours.
        public static void SetFocus(bool focused) => Application.SetFocus(focused);
        // What EventSystem.IsPointerOverGameObject reports.
        public static bool PointerOverGameObject { get; set; }
    }
}
