/*
 * Unity component that turns hotkey presses into ActionRunner sessions and hosts the optional
 * hooks for mouse buttons, movement toward the mouse and farm targeting. Initialize must run
 * first; until it does, or while a standalone copy is loaded, Update and LateUpdate do nothing.
 * Update reads settings and keys and starts at most one session per frame, and LateUpdate ticks
 * the runner. OnDisable and OnEnable suspend and resume input, and OnDestroy disposes every hook.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using Wish;

namespace MelveLin
{
    /// <summary>
    /// A high execution order makes Update and LateUpdate run after scripts with lower order in
    /// each frame.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class ActionRuntime : MonoBehaviour
    {
        internal const string StandaloneGuid = "local.welmebex.sunhaven.quickactions";
        internal const string StandaloneMessage = "Remove the standalone Quick Actions DLL\nand restart to use the merged actions.";
        private readonly ActionRunner _runner = new ActionRunner();
        private ManualLogSource _logger;
        private SettingsState _settings;
        private SettingsPanel _panel;
        private MouseActionInput _mouseInput;
        private ActionMouseMovement _movement;
        private FarmToolTargeting _farmTargets;
        private HotkeyAction _activeAction;
        /// <summary>
        /// Key the active action was started with. HeldMovementAction compares it to the current
        /// binding, so rebinding stops movement.
        /// </summary>
        private int _activeBinding;
        private bool _inputActive;
        private bool _disposed;
        private bool _actionErrorLogged;
        private bool _standaloneLoaded;
        internal Func<bool> InputBlocked { get; set; }

        /// <summary>
        /// Each optional component is built in its own try, so one failing leaves the others
        /// working. Farm targeting is only built if movement was.
        /// </summary>
        internal void Initialize(SettingsState settings, SettingsPanel panel, ManualLogSource logger, bool standaloneLoaded)
        {
            _settings = settings; _panel = panel; _logger = logger; _standaloneLoaded = standaloneLoaded;
            // _inputActive stays false and Resume refuses to set it, so the runtime stays inert.
            if (standaloneLoaded)
            {
                panel.SetActionsUnavailable(StandaloneMessage);
                logger.LogWarning("Standalone Quick Actions is installed. Merged actions are inactive to avoid duplicate input. Remove QuickActions.dll from the active plugins and restart.");
                return;
            }
            _inputActive = true;
            try { _mouseInput = new MouseActionInput(() => _inputActive && MouseActionInput.ShouldReserve(_settings, _panel.BlocksActions)); }
            catch (Exception error) { logger.LogWarning("Mouse shortcuts are unavailable: " + error.Message); }
            try
            {
                _movement = new ActionMouseMovement(settings,
                    () => _inputActive && !_disposed && !_panel.BlocksActions, HeldMovementAction,
                    error => { logger.LogWarning("Move toward mouse disabled for this session: " + error.Message); });
            }
            catch (Exception error) { logger.LogWarning("Move toward mouse is unavailable: " + error.Message); }
            if (_movement != null)
            {
                try
                {
                    _farmTargets = new FarmToolTargeting(_movement.IsFollowing,
                        error => { logger.LogWarning("Farming target assistance disabled for this session: " + error.Message); });
                    // Reads Player.Instance.UseItem each time it is called, not once at setup.
                    _runner.WaitForTarget = () => _farmTargets.ShouldWait(Player.Instance.UseItem);
                }
                catch (Exception error) { logger.LogWarning("Farming target assistance is unavailable: " + error.Message); }
            }
            if (!ToolSession.BindingsAvailable) logger.LogWarning("Tool actions are unavailable: this game build's tool bindings differ.");
            if (!FishingFlow.BindingsAvailable) logger.LogWarning("Fishing is unavailable: this game build's fishing bindings differ.");
            if (!MountSession.BindingsAvailable) logger.LogWarning("Mount is unavailable: this game build's mount bindings differ.");
            logger.LogInfo("[Runtime] Quick Actions ready in the Brivaria QoL settings window.");
        }

        private void Update()
        {
            if (_settings == null || !_inputActive || _disposed) return;
            _panel.SetActionStatus(_runner.Status);
            // Stops repetition and skips new starts, while LateUpdate keeps ticking any action
            // already running.
            if (InputBlocked != null && InputBlocked()) { _runner.StopRepeating(); return; }
            // These conditions only end repetition; an action already in progress still finishes.
            if ((_panel.BlocksActions || !_settings.ActionsEnabled || !Application.isFocused ||
                 GameplayGate.GameUiOpen || GameplayGate.TextInput))
                _runner.StopRepeating();
            if (_panel.BlocksActions || !_settings.ActionsEnabled || _runner.Busy) return;
            // The first pressed, bound action in All order wins, and every path after a press
            // breaks, so at most one start happens per frame.
            foreach (HotkeyAction action in ActionCatalog.All)
            {
                int binding = _settings.KeyFor(action); KeyCode key = (KeyCode)binding;
                if (binding == 0 || !HotkeyInput.Pressed(binding)) continue;
                // A mouse binding needs the mouse hook; without it, scanning stops for this frame.
                if (HotkeyInput.IsMouseKey(key) && _mouseInput == null) break;
                if (!GameplayGate.CanAct(Player.Instance, key, action == HotkeyAction.Fishing)) break;
                try
                {
                    // Turns false if the action's key is rebound or actions are disabled while the
                    // session runs.
                    System.Func<bool> enabled = () => _inputActive && _settings.ActionsEnabled &&
                        !_panel.BlocksActions && _settings.KeyFor(action) == binding;
                    if (action == HotkeyAction.Mount)
                    {
                        if (!MountSession.Ready(Player.Instance, key)) break;
                        _runner.Start(new MountSession(Player.Instance, key, enabled), Time.unscaledTime, "Mount", null);
                        _activeAction = action; _activeBinding = binding;
                        _actionErrorLogged = false;
                    }
                    else
                    {
                        if (!ToolSession.Ready(Player.Instance, key, action)) break;
                        ToolSession session = new ToolSession(Player.Instance, key, action);
                        session.ShortcutEnabled = enabled;
                        // Fishing and Mount get no predicate. The others repeat while the key is
                        // held and the shortcut stays enabled.
                        Func<bool> repeat = !ActionCatalog.Repeats(action) ? null :
                            delegate { return session.ShortcutEnabled() && HotkeyInput.Held(binding); };
                        // _activeAction is only recorded when the runner actually accepted the
                        // session.
                        if (_runner.Start(session, Time.unscaledTime, ActionCatalog.Name(action), repeat))
                        { _activeAction = action; _activeBinding = binding; }
                        _actionErrorLogged = false;
                    }
                }
                catch (Exception error) { Fail(error); }
                break;
            }
        }

        private void LateUpdate()
        { if (!_inputActive || _disposed || !_runner.Busy) return; try { _runner.Tick(Time.frameCount, Time.unscaledTime); if (!_runner.Busy && _runner.Failed) _logger.LogDebug(_runner.Status); } catch (Exception error) { Fail(error); } }
        /// <summary>
        /// Passed to ActionMouseMovement as its shortcut-held check. True only for a repeating
        /// action whose tool is equipped, whose movement is allowed, and whose original key is
        /// still bound and held.
        /// </summary>
        private bool HeldMovementAction()
        {
            return _runner.ToolEquipped && _settings.AllowsMovement(_activeAction) &&
                ActionCatalog.Repeats(_activeAction) && _activeBinding != 0 &&
                _settings.KeyFor(_activeAction) == _activeBinding && HotkeyInput.Held(_activeBinding);
        }
        /// <summary>
        /// Only the first error is logged as a warning until the next start attempt resets the
        /// flag.
        /// </summary>
        private void Fail(Exception error) { Cancel("Currently unsupported action — cancelled safely. Other actions remain available."); if (!_actionErrorLogged) { _actionErrorLogged = true; _logger.LogWarning("Action: " + error); } }
        /// <summary>
        /// The runner's End calls Restore, which can throw; any failure is logged and the runner is
        /// already idle.
        /// </summary>
        internal void Cancel(string reason) { try { _runner.Cancel(reason); } catch (Exception error) { if (_logger != null) _logger.LogWarning("Could not restore the previous tool: " + error.Message); } }

        internal void Suspend() { _inputActive = false; Cancel("Action cancelled because the runtime was disabled."); }
        /// <summary>
        /// No effect before Initialize, after Shutdown, or when the standalone copy is loaded.
        /// </summary>
        internal void Resume() { if (!_disposed && !_standaloneLoaded && _settings != null) _inputActive = true; }

        /// <summary>
        /// Runs only once. Farm targeting holds the movement hook's IsFollowing, so it is disposed
        /// first. The mouse hook is cleared even if its Dispose throws.
        /// </summary>
        internal void Shutdown()
        {
            if (_disposed) return;
            _disposed = true; Suspend(); _runner.WaitForTarget = null;
            if (_farmTargets != null) { _farmTargets.Dispose(); _farmTargets = null; }
            if (_movement != null) { _movement.Dispose(); _movement = null; }
            if (_mouseInput != null) try { _mouseInput.Dispose(); }
                catch (Exception error) { _logger.LogWarning("Could not remove action input hooks: " + error.Message); }
                finally { _mouseInput = null; }
        }

        /// <summary>
        /// Unity may call this before Initialize, in which case Resume does nothing.
        /// </summary>
        private void OnEnable() { Resume(); }
        private void OnDisable() { Suspend(); }
        private void OnDestroy() { Shutdown(); }
    }
}
