/*
 * Runs an on-demand timing session over selected mod and game methods, toggled by Ctrl+F10, and
 * writes a text report off the main thread. PerformanceCaptureRuntime polls each frame. It starts
 * a PerformanceCapture with the methods resolved by PerformanceCaptureTargets, ticks it with frame
 * timing and a stop reason from Blocked, and on stop passes it to PerformanceReportWrite. The
 * world, character, player and scene recorded at start are read by Blocked, so a capture ends as
 * soon as any of them changes. Only one write may be pending, and a new capture cannot start until
 * Update has seen the previous write finish and reported it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Reflection;
using UnityEngine;
using Wish;

namespace MelveLin
{
    /// <summary>On-demand native-runtime method timing. Enabled only for deliberate diagnostic runs.</summary>
    [DefaultExecutionOrder(-32000)]
    public sealed class PerformanceCaptureRuntime : MonoBehaviour
    {
        SettingsState _settings;
        OverlayVisibility _visibility;
        Func<bool> _blocked;
        BepInEx.Logging.ManualLogSource _logger;
        PerformanceCapture _capture;
        /// <summary>
        /// Pending background write; while non-null, no new capture can start until Update has
        /// reported its outcome.
        /// </summary>
        PerformanceReportWrite _writing;
        /// <summary>
        /// Snapshot taken in StartCapture, compared by reference in Blocked and cleared in Export.
        /// </summary>
        object _world, _character;
        Player _player;
        int _scene;
        /// <summary>
        /// The header is composed at start, so the report keeps the start conditions; the End
        /// context is appended later at export.
        /// </summary>
        string _sceneName, _header;

        /// <summary>
        /// Must be called before Update does anything, because Update returns at once until
        /// settings are set; blocked is an extra caller-supplied pause check consulted by Blocked.
        /// </summary>
        internal void Initialize(SettingsState settings, OverlayVisibility visibility, Func<bool> blocked, BepInEx.Logging.ManualLogSource logger)
        {
            _settings = settings;
            _visibility = visibility;
            _blocked = blocked;
            _logger = logger;
        }

        /// <summary>
        /// True only on the frame F10 goes down while either Control key is held and the window has
        /// focus, so holding the keys toggles once.
        /// </summary>
        bool Pressed()
        {
            return Application.isFocused && Input.GetKeyDown(KeyCode.F10)
                && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));
        }

        /// <summary>
        /// Returns null when capturing may run, otherwise a readable stop reason. The checks run in
        /// order, so the player null check guards the later Sleeping and PassedOut reads, and the
        /// identity comparison applies only once a capture exists.
        /// </summary>
        string Blocked()
        {
            var player = Player.Instance;
            var save = GameSave.Instance;
            if (!Application.isFocused) return "game lost focus";
            if (player == null || !player.IsOwner || player.IsMainMenuPlayer || save == null || save.CurrentWorld == null || GameSave.CurrentCharacter == null) return "gameplay ended";
            if (GameManager.SceneTransitioning) return "scene transition";
            if (Cutscene.Active || Cutscene.WithinMultipartCutscene || player.Sleeping || player.PassedOut) return "cutscene or overnight transition";
            if (Time.timeScale <= 0 || GameplayGate.GameUiOpen || GameplayGate.TextInput || (_blocked != null && _blocked())) return "menu, text input or game pause";
            if (_capture != null && (player != _player || !ReferenceEquals(save.CurrentWorld, _world) || !ReferenceEquals(GameSave.CurrentCharacter, _character)
                || ScenePortalManager.ActiveSceneIndex != _scene || ScenePortalManager.ActiveSceneName != _sceneName)) return "scene, world or character changed";
            return null;
        }

        void Update()
        {
            if (_settings == null) return;
            try
            {
                // The write finishes on a worker thread; its outcome is logged and announced here
                // on the main thread, and clearing the field lets a new capture start.
                if (_writing != null && _writing.Done) { var wrote = _writing; _writing = null;
                    if (wrote.Error != null) { _logger.LogWarning("Performance capture export: " + wrote.Error); Notice("Performance capture could not be saved. See the BepInEx log."); }
                    else { _logger.LogInfo("Performance capture saved: " + wrote.Path); Notice("Performance capture saved. Monitoring is off."); }
                }
                var pressed = Pressed();
                if (_capture == null)
                {
                    // Starting needs a fresh press, no pending write and no blocking condition.
                    if (!pressed || _writing != null || Blocked() != null) return;
                    // Refuses to start while any mod action is bound to F10, since that press
                    // would also trigger the action.
                    foreach (HotkeyAction action in Enum.GetValues(typeof(HotkeyAction)))
                        if (action != HotkeyAction.None && _settings.KeyFor(action) == (int)KeyCode.F10)
                        {
                            Notice("F10 is assigned to a mod action. Rebind it before using Ctrl+F10 capture.");
                            return;
                        }
                    StartCapture(); return;
                }
                // While running, a blocking condition or a second press becomes the stop reason
                // passed to Tick; a block takes precedence over the press.
                var reason = Blocked();
                if (reason == null && pressed) reason = "stopped by player";
                // Tick receives a timestamp, the frame number and the unscaled frame time in
                // milliseconds, so 0.0166 s becomes 16.6 ms.
                _capture.Tick(PerformanceCapture.Seconds(), Time.frameCount, Time.unscaledDeltaTime * 1000d, reason);
                // Once Tick has ended the capture, Export hands it to the writer.
                if (!_capture.Running) Export();
            }
            catch (Exception e)
            {
                // Any exception, including a failed method resolution in StartCapture, disposes an
                // active capture without writing a report.
                if (_capture != null) { _capture.Dispose(); _capture = null; }
                _logger.LogWarning("Performance capture stopped safely: " + e);
                Notice("Currently unsupported performance capture. See the BepInEx log.");
            }
        }

        void StartCapture()
        {
            _world = GameSave.Instance.CurrentWorld;
            _character = GameSave.CurrentCharacter;
            _player = Player.Instance;
            _scene = ScenePortalManager.ActiveSceneIndex;
            _sceneName = ScenePortalManager.ActiveSceneName;
            // The header reads scene, screen, quality and settings state, so it is built here on
            // the main thread.
            _header = "Brivaria QoL 0.0.152 on-demand performance capture\nStarted UTC: " + DateTime.UtcNow.ToString("O")
                + "\nScene: " + _sceneName + " (" + _scene + ")"
                + "\nRequested sampling: 15 seconds, after 1-second warm-up; maximum 10000 frames.\nMultiplayer: "
                + GameManager.Multiplayer + "; screen: " + Screen.width + "x" + Screen.height + "; vSyncCount: "
                + QualitySettings.vSyncCount + "; targetFrameRate: " + Application.targetFrameRate
                + "\nSettings: AllowSitting=" + _settings.AllowSitting + "; hoverVisible=" + (_visibility != null && _visibility.IsVisible)
                + "; categories=" + _settings.EffectiveCategories + "; outline=" + _settings.OutlineHoverEnabled + "; totemRange=" + _settings.TotemRangeEnabled
                + "; actions=" + _settings.ActionsEnabled + "; automation=" + _settings.AutomationEnabled + "\n" + Context("Start");
            string[] names;
            // Resolve throws if a target is missing or ambiguous; that exception reaches Update's
            // handler before _capture is assigned.
            var methods = PerformanceCaptureTargets.Resolve(out names);
            _capture = new PerformanceCapture(methods, names);
            _capture.Start();
            _logger.LogInfo("Performance capture started manually: 1-second warm-up, then 15 seconds; Ctrl+F10 stops early.");
            Notice("Performance capture started: 15 seconds after warm-up. Ctrl+F10 stops early.");
        }

        /// <summary>
        /// Positions use two decimals in invariant culture, so 3.14159 prints as 3.14 in any
        /// locale; without a player the text shows 0.00,0.00 and pause=False.
        /// </summary>
        static string Context(string when)
        {
            var player = Player.Instance;
            var position = player == null ? Vector3.zero : player.transform.position;
            return when + " cache counts: decorations=" + SceneTargets.Decorations.Count + "; props=" + SceneTargets.Props.Count
                + "; scenery=" + SceneWorldReader.CachedCount + "; walkers=" + SceneTargets.Walkers.Count + "; stationaryNPCs=" + SceneTargets.Stationary.Count + "\n"
                + when + " player XY=" + position.x.ToString("F2", CultureInfo.InvariantCulture) + "," + position.y.ToString("F2", CultureInfo.InvariantCulture)
                + "; pause=" + (player != null && player.pause) + "; anySeatPresentations=" + SittingRuntime.HasPresentations + "; mouse=" + Input.mousePosition + "\n";
        }

        void Export()
        {
            // _capture is cleared first so Update stops ticking it; Queue accepts only a capture
            // that is no longer running.
            var capture = _capture; _capture = null;
            string body = _header + Context("End") + "Stopped UTC: " + DateTime.UtcNow.ToString("O") + "\n";
            _writing = PerformanceReportWrite.Queue(Path.Combine(BepInEx.Paths.ConfigPath, "MelveLin", "diagnostics", "performance"), capture, body);
            _world = _character = null; _player = null; _header = null;
        }

        void Notice(string text)
        {
            // Shows an in-game notice only during real gameplay; any failure is swallowed so a
            // notice can never interrupt capture handling.
            try { if (Player.Instance != null && !Player.Instance.IsMainMenuPlayer) GiftNative.Notice(text, 0); }
            catch { }
        }

        // Quit/load while recording still leaves one humanly recognisable measured session.
        void OnDisable()
        {
            // OnDestroy calls this again, but Export has already cleared _capture, so the second
            // call returns early.
            if (_capture == null) return;
            // If disposing or queueing throws, the capture is dropped and only the message is
            // logged.
            try { _capture.Dispose(); Export(); }
            catch (Exception e) { _capture = null; if (_logger != null) _logger.LogWarning("Performance capture cleanup: " + e.Message); }
        }
        void OnDestroy() { OnDisable(); }
    }

    /// <summary>Keep GC-heavy reflection resolution outside the existing capture object.</summary>
    internal static class PerformanceCaptureTargets
    {
        /// <summary>
        /// Each entry is "Type|Method|ParameterCount"; only PlayerInteractions comes from the game,
        /// the rest are MelveLin types.
        /// </summary>
        internal static readonly string[] Specifications = {
            "HoverRuntime|Update|0", "ObjectReader|TryRead|4", "ObjectPicker|Find|2", "SceneWorldReader|TryRead|5",
            "SceneTargets|Tick|0", "SittingRuntime|Tick|0", "SittingNative|Nearby|2", "SittingRuntime|Prioritize|0",
            "SittingRuntime|AfterFrame|0", "OutlineHoverRuntime|LateUpdate|0", "CharacterInteractionOutline|LateUpdate|0",
            "BedRuntime|Update|0", "BedRuntime|LateUpdate|0", "BedRuntime|TickIndoorSafe|0", "BedRuntime|TickNpcReturnSafe|0",
            "BedRuntime|TickHousingSafe|0", "BedRuntime|TickTimeOff|0", "BedRuntime|TickProperties|0", "PropertyNative|Tier|1",
            "SpouseReturnWalk|Tick|2", "SpouseReturnWalk|TickCore|2", "SpouseWalkTelemetry|Record|3", "AutomationRuntime|Update|0",
            "ActionRuntime|Update|0", "ActionRuntime|LateUpdate|0",
            "PlotPlannerRuntime|Update|0", "PlotBorderRuntime|LateUpdate|0", "PlayerInteractions|LateUpdate|0"
        };

        /// <summary>
        /// Builds parallel arrays in which result[i] is the method described by Specifications[i]
        /// and names[i] is its report label. Other types are looked up as MelveLin types in this
        /// assembly and throw if absent. Methods match on declared name and parameter count across
        /// instance, static, public and non-public members. A second match raises
        /// AmbiguousMatchException and no match raises MissingMethodException.
        /// </summary>
        internal static MethodInfo[] Resolve(out string[] names)
        {
            names = new string[Specifications.Length];
            var result = new MethodInfo[names.Length];
            for (int i = 0; i < result.Length; i++)
            {
                var parts = Specifications[i].Split(new[] { '|' });
                bool gameType = parts[0] == "PlayerInteractions";
                Type type = gameType ? typeof(Wish.PlayerInteractions)
                    : typeof(PerformanceCaptureRuntime).Assembly.GetType("MelveLin." + parts[0], true);
                foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (method.Name == parts[1] && method.GetParameters().Length == int.Parse(parts[2], CultureInfo.InvariantCulture)) {
                        if (result[i] != null) throw new AmbiguousMatchException(Specifications[i]);
                        result[i] = method;
                    }
                if (result[i] == null) throw new MissingMethodException(type.FullName, parts[1]);
                // Label example: "PlayerInteractions|LateUpdate|0" becomes "native
                // PlayerInteractions.LateUpdate", and "BedRuntime|Update|0" becomes
                // "BedRuntime.Update".
                names[i] = (gameType ? "native " : "") + parts[0] + "." + parts[1];
            }
            return result;
        }
    }

    /// <summary>Keeps the modest report build and file IO away from the frame callback.</summary>
    internal sealed class PerformanceReportWrite
    {
        /// <summary>
        /// Done is set last, in the finally block; because it is volatile, a main-thread reader
        /// that sees true also sees the Path or Error written before it.
        /// </summary>
        internal volatile bool Done;
        internal string Path, Error;

        /// <summary>
        /// Accepts only a stopped capture. The report is built and written on a thread-pool worker,
        /// Done is set on success or failure, and Error holds the exception message on failure.
        /// </summary>
        internal static PerformanceReportWrite Queue(string folder, PerformanceCapture capture, string header)
        {
            if (capture == null || capture.Running) throw new InvalidOperationException("Performance capture must stop before export.");
            var result = new PerformanceReportWrite();
            ThreadPool.QueueUserWorkItem(param => {
                try { string text = capture.Report(header); Directory.CreateDirectory(folder);
                    // A second short record must not replace the only one pending on disk.
                    result.Path = System.IO.Path.Combine(folder, "performance-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N") + ".txt");
                    // CreateNew fails rather than overwrite an existing file, FileShare.Read lets
                    // others read while it is written, and the text is UTF-8 without a byte-order
                    // mark.
                    using (var stream = new FileStream(result.Path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                    using (var writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.Write(text);
                } catch (Exception exception) { result.Error = exception.Message; }
                finally { result.Done = true; }
            });
            return result;
        }
    }
}
