/*
 * Hosts an in-game hover tooltip and wires up a set of feature components that live on the same
 * GameObject. Initialize binds the config entries, builds the shared settings and the settings
 * panel, then adds each feature with that settings object, a predicate that says when it must
 * stand down, and an error callback that usually marks the feature unavailable and logs. Each
 * frame, Update drives the panel, the splitter and the toggle hotkey, checks every reason to hide
 * the tooltip, and reads the hovered object at most every 0.08 s into cached text. OnGUI later
 * draws that text, or a planner or automation overlay, as a box beside the cursor. Scene changes,
 * enable and disable, focus loss and destruction are passed on to the components. Nothing runs in
 * Update until Initialize has been called.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Wish;

namespace MelveLin
{
    /// <summary>
    /// Unity runs the event functions of components with a lower execution order first, so at
    /// -10000 this one runs before scripts left at the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public sealed class HoverRuntime : MonoBehaviour
    {
        ManualLogSource _logger;
        ConfigEntry<bool> _overlayEnabled;
        OverlayVisibility _visibility;
        SettingsState _settings;
        SettingsPanel _settingsPanel;
        ActionRuntime _actions;
        StackSplitter _splitter;
        PlotBorderRuntime _plotBorder;
        PlotPlannerRuntime _planner;
        TotemRangeOverlay _totemRange;
        OutlineHoverRuntime _outlineHover;
        StoragePickupRuntime _storagePickup;
        HardwareStoreSearch _hardwareSearch;
        MapFastTravel _mapTravel;
        BarnFlooringRuntime _barnFlooring;
        ChatNotifications _chatNotifications;
        AutomationRuntime _automation;
        BedRuntime _beds;
        ModVersionBanner _versionBanner;
        SittingRuntime _sitting;
        ConfigEntry<float> _scale;
        ConfigEntry<int> _fontSize;
        /// <summary>
        /// Cached tooltip text. Update writes it and OnGUI reads it, and a null or empty name means
        /// there is nothing to draw.
        /// </summary>
        string _objectName;
        string _details;
        /// <summary>
        /// Set when the hovered decoration is a Scarecrow with details, so that OnGUI wraps those
        /// details instead of drawing one wide line.
        /// </summary>
        bool _totemDetails;
        /// <summary>
        /// Unscaled time before which Update skips a new read. ClearTooltip sets it to 0, so the
        /// next frame that passes the gates reads at once.
        /// </summary>
        float _nextReadTime;
        /// <summary>
        /// Set after the first read failure so that a failure repeating every frame logs only once.
        /// It is reset after any successful read.
        /// </summary>
        bool _readErrorLogged;
        GUIStyle _panelStyle;
        GUIStyle _nameStyle;
        GUIStyle _detailsStyle;
        /// <summary>
        /// Background texture and a reusable pixel buffer, plus the size last drawn into them. The
        /// sizes start at 0, and a drawn box is always at least 1 wide and 20 high, so the first
        /// draw always fills the texture.
        /// </summary>
        Texture2D _background;
        Color[] _backgroundPixels;
        float _backgroundWidth;
        float _backgroundHeight;
        /// <summary>
        /// Font size the current label styles were built for. EnsureStyles rebuilds them when the
        /// config value differs.
        /// </summary>
        int _styledFontSize;
        ConfigEntry<bool> _diagnostics;
        float _nextHeartbeat;
        bool _firstObjectLogged;
        /// <summary>
        /// Logged at most once per session, because nothing resets this flag.
        /// </summary>
        bool _menuErrorLogged;
        /// <summary>
        /// Short state text shown in the diagnostics heartbeat.
        /// </summary>
        string _status = "starting";

        /// <summary>
        /// Order matters here. The settings panel must exist before the features, because their
        /// lambdas read it. The lambdas read fields lazily when called, which is why some of them
        /// null-check fields assigned later. Beds and automation must exist before the panel is
        /// handed their method groups.
        /// </summary>
        internal void Initialize(ConfigFile config, ManualLogSource logger)
        {
            _logger = logger;
            // Only the starting visibility comes from config. ToggleOverlay changes visibility for
            // the session without writing it back.
            _overlayEnabled = config.Bind(
                "General",
                "Enabled",
                true,
                "Initial tooltip visibility when the game starts. The hotkey changes visibility only for this session.");
            _visibility = RuntimeHost.GetVisibility(_overlayEnabled.Value);
            // The second argument is a separate cfg file inside the BepInEx config folder. Any
            // import warning is logged, and the loaded settings become the shared object given to
            // every feature.
            SettingsConfig settingsConfig = new SettingsConfig(
                config,
                Path.Combine(Paths.ConfigPath, "local.welmebex.sunhaven.quickactions.cfg"));
            if (settingsConfig.ImportWarning != null) logger.LogWarning(settingsConfig.ImportWarning);
            _settings = RuntimeHost.GetSettings(settingsConfig.Load());
            _settingsPanel = new SettingsPanel(_settings, settingsConfig);
            // The banner is only added, never initialized here. OnDestroy removes it.
            _versionBanner = gameObject.AddComponent<ModVersionBanner>();
            _chatNotifications = gameObject.AddComponent<ChatNotifications>();
            // Unlike most features, a chat badge error is only logged and does not mark the
            // feature unavailable.
            _chatNotifications.Initialize(
                _settings,
                () => _settingsPanel.BlocksActions,
                delegate (Exception error)
                {
                    _logger.LogWarning("Unread chat badge: " + error.Message);
                    _logger.LogDebug(error);
                });
            PerformanceCaptureRuntime performanceCapture =
                gameObject.AddComponent<PerformanceCaptureRuntime>();
            performanceCapture.Initialize(
                _settings,
                _visibility,
                () => _settingsPanel.BlocksActions,
                logger);
            // From here on, most features follow the same pattern: a BlocksActions predicate,
            // evaluated whenever the feature asks, plus an error callback that names the feature
            // on the panel as unavailable and logs the message, with full details at Debug level.
            _sitting = gameObject.AddComponent<SittingRuntime>();
            _sitting.Initialize(
                _settings,
                () => _settingsPanel.BlocksActions,
                delegate (Exception error)
                {
                    _settingsPanel.SetFeatureUnavailable("Sitting");
                    _logger.LogWarning("Sitting prototype stopped for this session: " + error.Message);
                    _logger.LogDebug(error);
                });
            _beds = gameObject.AddComponent<BedRuntime>();
            // Beds get a fourth callback that saves the shared settings to the cfg file and shows
            // a "Settings saved." notice.
            _beds.Initialize(
                _settings,
                () => _settingsPanel.BlocksActions,
                delegate (Exception error)
                {
                    _settingsPanel.SetFeatureUnavailable("Shared beds and player interactions");
                    _logger.LogWarning("Bed sharing unavailable this session: " + error.Message);
                    _logger.LogDebug(error);
                },
                delegate
                {
                    settingsConfig.Save(_settings);
                    _settingsPanel.SetConfigurationNotice("Settings saved.");
                });
            _automation = gameObject.AddComponent<AutomationRuntime>();
            // Automation also stands down while the pointer is over a uGUI element. The last
            // delegate logs each reported stage at Debug level.
            _automation.Initialize(
                _settings,
                () => _settingsPanel.BlocksActions ||
                    (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()),
                delegate (Exception error)
                {
                    _settingsPanel.SetFeatureUnavailable("Automation Chest");
                    // Automation errors also call SetAutomationUnavailable on the panel, on top of
                    // the generic unavailable flag.
                    _settingsPanel.SetAutomationUnavailable();
                    _logger.LogWarning("Automation Chest stopped for this session: " + error.Message);
                    _logger.LogDebug(error);
                },
                delegate (string stage) { _logger.LogDebug("[Automation] " + stage); });
            _storagePickup = gameObject.AddComponent<StoragePickupRuntime>();
            _storagePickup.Initialize(
                _settings,
                () => _settingsPanel.BlocksActions,
                delegate (Exception error)
                {
                    _settingsPanel.SetFeatureUnavailable("Storage pickup");
                    _logger.LogWarning("Storage pickup stopped: " + error.Message);
                    _logger.LogDebug(error);
                });
            // Stash tabs are kept only in a local variable. Their errors are logged with the
            // innermost exception's message.
            StashTabsRuntime stashTabs = gameObject.AddComponent<StashTabsRuntime>();
            stashTabs.Initialize(
                _settings,
                delegate (Exception error)
                {
                    _logger.LogWarning("Stash Tabs: " + error.GetBaseException().Message);
                    _logger.LogDebug(error);
                });
            _hardwareSearch = gameObject.AddComponent<HardwareStoreSearch>();
            _hardwareSearch.Initialize(
                _settings,
                delegate (Exception error)
                {
                    _settingsPanel.SetFeatureUnavailable("Hardware Store search");
                    _logger.LogWarning("Hardware Store search stopped: " + error.Message);
                    _logger.LogDebug(error);
                });
            _mapTravel = gameObject.AddComponent<MapFastTravel>();
            // Map travel and barn flooring also stand down while the bed runtime asks for scene
            // interactions to be suppressed.
            _mapTravel.Initialize(
                _settings,
                () => _settingsPanel.BlocksActions ||
                    (BedRuntime.Instance != null && BedRuntime.Instance.SuppressSceneInteractions),
                delegate (Exception error)
                {
                    _logger.LogWarning("Map fast travel: " + error.Message);
                    _logger.LogDebug(error);
                });
            _barnFlooring = gameObject.AddComponent<BarnFlooringRuntime>();
            _barnFlooring.Initialize(
                _settings,
                () => _settingsPanel.BlocksActions ||
                    (BedRuntime.Instance != null && BedRuntime.Instance.SuppressSceneInteractions),
                delegate (Exception error)
                {
                    _settingsPanel.SetFeatureUnavailable("Barn flooring");
                    _logger.LogWarning("Barn flooring stopped: " + error.Message);
                    _logger.LogDebug(error);
                });
            // The panel gets method groups rather than data, so it asks beds and automation for
            // their UI content whenever it needs it.
            _settingsPanel.SetOnlineEvents(_beds.GetOnlineEventsUi);
            _settingsPanel.SetNpcSettings(_beds.GetNpcSettingsUi);
            _settingsPanel.SetAutomationLinks(
                _automation.GetLinks,
                _automation.UnlinkFromMenu,
                _automation.GetLinkPermission);
            _outlineHover = gameObject.AddComponent<OutlineHoverRuntime>();
            // Outline Hover has the widest predicate. It stops when the overlay is hidden, the
            // panel blocks, the pointer is over the chat badge, the window is unfocused, game UI
            // or a text field is active, or the pointer is over uGUI.
            _outlineHover.Initialize(
                _settings,
                () => !_visibility.IsVisible || _settingsPanel.BlocksActions ||
                    _chatNotifications.PointerOver || !Application.isFocused || HasBlockingGameUi() ||
                    HasTextInputFocus() ||
                    (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()),
                delegate (Exception error)
                {
                    _settingsPanel.SetFeatureUnavailable("Outline Hover");
                    _logger.LogWarning("Outline Hover stopped for this session: " + error.Message);
                    _logger.LogDebug(error);
                });

            // Totem range is a plain object rather than a component. It is built under this
            // transform and released through Dispose in OnDestroy.
            _totemRange = new TotemRangeOverlay(transform, delegate (Exception error)
            {
                _settingsPanel.SetFeatureUnavailable("Totem range");
                _logger.LogWarning("Totem hover range stopped for this session: " + error.Message);
                _logger.LogDebug(error);
            });

            _planner = gameObject.AddComponent<PlotPlannerRuntime>();
            // The planner also stands down while automation is cancelling a mouse action. The null
            // check keeps the predicate working if it is ever called before automation exists.
            _planner.Initialize(
                _settings,
                () => _settingsPanel.BlocksActions ||
                    (_automation != null && _automation.CancellingMouse) ||
                    (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()),
                delegate (Exception error)
                {
                    _settingsPanel.SetFeatureUnavailable("Plot Planner");
                    _settingsPanel.SetPlannerUnavailable();
                    _logger.LogWarning("Plot Planner stopped for this session: " + error.Message);
                    _logger.LogDebug(error);
                });
            _plotBorder = gameObject.AddComponent<PlotBorderRuntime>();
            // Plot borders also receive the visibility object, alongside a predicate much like
            // Outline Hover's, but without the visibility and focus checks.
            _plotBorder.Initialize(
                _settings,
                _visibility,
                () => _settingsPanel.BlocksActions || _chatNotifications.PointerOver ||
                    HasBlockingGameUi() ||
                    HasTextInputFocus() ||
                    (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()),
                delegate (Exception error)
                {
                    _settingsPanel.SetFeatureUnavailable("Plot borders");
                    _logger.LogWarning("Native plot border stopped for this session: " + error.Message);
                    _logger.LogDebug(error);
                });
            // This runs after the panel exists, so the user sees the cleared-shortcut notice as
            // well as the log warning.
            if (settingsConfig.BindingWarning != null)
            {
                logger.LogWarning(settingsConfig.BindingWarning);
                _settingsPanel.SetConfigurationNotice(
                    "Conflicting shortcuts were cleared.\nChoose new bindings in their feature sections.");
            }
            _actions = gameObject.AddComponent<ActionRuntime>();
            // InputBlocked is assigned before Initialize so that it is already in place when the
            // action runtime starts.
            _actions.InputBlocked = delegate
            {
                return _automation != null && _automation.CancellingMouse;
            };
            // The last argument is true when Chainloader lists a plugin with that GUID.
            _actions.Initialize(
                _settings,
                _settingsPanel,
                logger,
                Chainloader.PluginInfos.ContainsKey("local.welmebex.sunhaven.quickactions"));
            // If the StackSplitter constructor throws, the error takes the same path as its
            // runtime errors. _splitter then stays null, and every later use checks for that.
            try { _splitter = new StackSplitter(_settings, delegate { return _settingsPanel.BlocksActions; }, SplitterError); }
            catch (Exception error) { SplitterError(error); }
            // BepInEx keeps Scale within 0.75–2.0 and FontSize within 12–28, so OnGUI can divide
            // by the scale without a zero check.
            _scale = config.Bind(
                "Display",
                "Scale",
                1f,
                new ConfigDescription(
                    "Tooltip scale.",
                    new AcceptableValueRange<float>(0.75f, 2.0f)));
            _fontSize = config.Bind(
                "Display",
                "FontSize",
                16,
                new ConfigDescription(
                    "Object name font size, before scaling.",
                    new AcceptableValueRange<int>(12, 28)));
            _diagnostics = config.Bind(
                "Diagnostics",
                "Enabled",
                true,
                "Record scene changes, the first object found, and runtime status. Periodic status uses Debug level.");
            // The first heartbeat comes 15 s after startup, and later ones every 30 s.
            _nextHeartbeat = Time.unscaledTime + 15.0f;
            // The keys are stored as ints. Casting them to KeyCode prints their names, with 0
            // shown as None.
            _logger.LogInfo(
                "[Runtime] Overlay initialized; toggle: " +
                (KeyCode)_settings.ToggleKey +
                "; settings: " + (KeyCode)_settings.SettingsKey +
                "; enabled: " + _visibility.IsVisible);
        }

        void Update()
        {
            // Unity calls Update on a component as soon as it is added, possibly before Initialize
            // has run. The config entry stays null until then.
            if (_overlayEnabled == null)
            {
                return;
            }

            RuntimeHost.AttachToProtectedParent();
            if (_diagnostics.Value && Time.unscaledTime >= _nextHeartbeat)
            {
                _nextHeartbeat = Time.unscaledTime + 30.0f;
                _logger.LogDebug(
                    "[Runtime] Alive in '" + SceneManager.GetActiveScene().name +
                    "'; state: " + _status +
                    "; cached targets: " + ObjectReader.CachedObjectCount);
            }

            // Capturing the state before the panel updates means the frame on which the panel
            // closes still returns early and clears the tooltip.
            bool wasOpen = _settingsPanel.IsOpen;
            // The arguments are: keys are accepted only when no text field has focus, whether game
            // UI is open, and whether the startup menu should open, which needs an unhandled
            // startup and a ready menu.
            _settingsPanel.Update(
                !HasTextInputFocus(),
                GameplayGate.GameUiOpen,
                !_settings.StartupMenuHandled && SettingsStartup.Ready);
            if (_splitter != null) _splitter.Tick();
            if (_settingsPanel.LastError != null && !_menuErrorLogged)
            {
                _menuErrorLogged = true;
                _logger.LogWarning("Settings UI: " + _settingsPanel.LastError);
            }
            // While the menu is open, and on the frame it closes, the crop catalog loads only if
            // the panel asks for it, and all hover visuals are cleared.
            if (_settingsPanel.IsOpen || wasOpen)
            {
                if (_settingsPanel.RequestsCropCatalog) CropCatalogLoader.Tick();
                _status = "settings menu open";
                ClearTooltip();
                return;
            }
            // A ToggleKey of 0 is KeyCode.None, meaning unbound, so the hotkey check is skipped.
            if (Application.isFocused && _settings.ToggleKey != 0 &&
                Input.GetKeyDown((KeyCode)_settings.ToggleKey) && !HasTextInputFocus())
            {
                ToggleOverlay();
            }

            Vector3 mousePosition = Input.mousePosition;
            // Totem range and outline visuals are allowed only when there is no EventSystem, or
            // the pointer is not over one of its UI elements.
            bool totemRange = _settings.TotemRangeEnabled &&
                (EventSystem.current == null || !EventSystem.current.IsPointerOverGameObject());
            bool outlineHover = _settings.OutlineHoverEnabled &&
                (EventSystem.current == null || !EventSystem.current.IsPointerOverGameObject());
            // Any one of these conditions hides everything. The status only tells the toggle apart
            // from all other causes. A cursor outside the window, for example x = -5, counts as
            // unfocused.
            if (!_visibility.IsVisible ||
                ((_settings.EffectiveCategories == TooltipCategory.None && !totemRange && !outlineHover) ||
                !Application.isFocused ||
                mousePosition.x < 0.0f || mousePosition.y < 0.0f ||
                mousePosition.x >= Screen.width || mousePosition.y >= Screen.height ||
                _chatNotifications.PointerOver ||
                HasBlockingGameUi() ||
                HasTextInputFocus() ||
                OverlaySceneGate.Hidden))
            {
                _status = !_visibility.IsVisible ? "hidden by toggle" : "unfocused or game UI open";
                ClearTooltip();
                return;
            }

            string objectName;
            string details;
            bool found;

            try
            {
                // Targets update every frame, ahead of the throttle, so cached hover data stays
                // current even on frames that skip the read.
                ObjectReader.UpdateTargets();
                // Totem range is visual feedback, not tooltip content, so it
                // tracks the cursor every frame independent of the read cadence.
                if (totemRange) _totemRange.Validate();
                else _totemRange.Clear();
                // Returning keeps the previous text for OnGUI. With a 0.08 s interval at 60 fps, a
                // new read happens about every fifth frame.
                if (Time.unscaledTime < _nextReadTime)
                {
                    return;
                }

                _nextReadTime = Time.unscaledTime + 0.08f;

                found = ObjectReader.TryRead(_settings, out objectName, out details);
                // HoveredDecoration and HoveredSource are read after TryRead, so they describe the
                // same hover as the returned text.
                _totemRange.Show(totemRange ? ObjectReader.HoveredDecoration : null);
                Player bedPlayer = outlineHover && _beds != null ? _beds.PlayerForOutline() : null;
                // A bed player, when present, takes precedence over the hovered object for the
                // outline.
                _outlineHover.ShowTarget(outlineHover ? bedPlayer ?? ObjectReader.HoveredSource : null);
                if (found)
                {
                    string bedTitle, bedDetails;
                    // A bed property match replaces both the title and the details for the hovered
                    // source.
                    if (_beds != null && _beds.TryReadProperty(
                        ObjectReader.HoveredSource, out bedTitle, out bedDetails))
                    {
                        objectName = bedTitle;
                        details = bedDetails;
                    }
                    // The name style neither wraps nor uses rich text, so line breaks are
                    // flattened to spaces to keep the title on one line.
                    _objectName = objectName.Replace('\n', ' ').Replace('\r', ' ');
                    _details = details;
                    _totemDetails = ObjectReader.HoveredDecoration is Scarecrow &&
                        !string.IsNullOrEmpty(details);
                    if (_diagnostics.Value && !_firstObjectLogged)
                    {
                        _firstObjectLogged = true;
                        _logger.LogDebug(
                            "[Runtime] First object detected in '" +
                            SceneManager.GetActiveScene().name + "'.");
                    }
                }
                else
                {
                    _objectName = null;
                    _details = null;
                    _totemDetails = false;
                }

                _status = ObjectReader.LastStatus;
                // A successful read re-arms warning logging for any later failure.
                _readErrorLogged = false;
            }
            catch (Exception error)
            {
                // On a read failure, every hover visual is cleared so nothing stale stays on
                // screen.
                _objectName = null;
                _details = null;
                _totemDetails = false;
                _totemRange.Clear();
                _outlineHover.Clear();
                _status = "object read error";
                if (!_readErrorLogged)
                {
                    _logger.LogWarning("Could not read the hovered object: " + error.Message);
                    _logger.LogDebug(error);
                    _readErrorLogged = true;
                }
            }
        }

        /// <summary>
        /// Clearing right after the flip means a tooltip cached before hiding does not reappear
        /// when the overlay is shown again.
        /// </summary>
        void ToggleOverlay()
        {
            _visibility.Toggle();
            ClearTooltip();
            _status = _visibility.IsVisible ? "waiting for hovered object" : "hidden by toggle";
        }

        /// <summary>
        /// Each component is reset on a scene change, cancelling any action in progress. The object
        /// cache is invalidated and the first object found in the new scene will be logged again.
        /// The null checks allow a call before Initialize.
        /// </summary>
        internal void OnActiveSceneChanged(string sceneName)
        {
            if (_sitting != null) _sitting.Clear();
            if (_automation != null) _automation.Suspend();
            if (_planner != null) _planner.Clear();
            if (_plotBorder != null) _plotBorder.Clear();
            if (_splitter != null) _splitter.ClearGesture();
            if (_actions != null) _actions.Cancel("Action cancelled by a scene change.");
            if (_settingsPanel != null) _settingsPanel.SceneChanged();
            ClearTooltip();
            ObjectReader.InvalidateCache();
            _firstObjectLogged = false;
            if (_diagnostics != null && _diagnostics.Value)
                _logger.LogDebug("[Runtime] Active scene: '" + sceneName + "'.");
        }

        /// <summary>
        /// Inventory is checked through a static flag. The other game screens need the UIHandler
        /// instance, which may be null.
        /// </summary>
        static bool HasBlockingGameUi()
        {
            UIHandler handler = UIHandler.Instance;
            return UIHandler.InventoryOpen ||
                (handler != null && (handler.AnotherUIOpen || handler.IsEndofDayScreenOpen));
        }

        /// <summary>
        /// Resetting the read time makes the next eligible frame read at once instead of waiting up
        /// to 0.08 s.
        /// </summary>
        void ClearTooltip()
        {
            if (_totemRange != null) _totemRange.Clear();
            if (_outlineHover != null) _outlineHover.Clear();
            _objectName = null;
            _details = null;
            _totemDetails = false;
            _nextReadTime = 0.0f;
        }

        /// <summary>
        /// Any IMGUI control holding keyboard focus counts as text input, including controls drawn
        /// by the settings panel.
        /// </summary>
        static bool HasTextInputFocus()
        {
            if (GUIUtility.keyboardControl != 0)
            {
                return true;
            }

            EventSystem eventSystem = EventSystem.current;
            GameObject selected = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            if (selected == null || !selected.activeInHierarchy)
            {
                return false;
            }

            // Only a focused field counts. A field that is selected but not focused lets the
            // hotkeys through.
            InputField unityInput = selected.GetComponent<InputField>();
            if (unityInput != null && unityInput.isFocused)
            {
                return true;
            }

            // These components are looked up by type name and their isFocused property is read
            // through reflection, so the code needs no compile-time reference to those types. A
            // missing property counts as not focused.
            Component textInput = selected.GetComponent("TMP_InputField") ??
                selected.GetComponent("PropertyNameField");
            if (textInput == null)
            {
                return false;
            }

            PropertyInfo focused = textInput.GetType().GetProperty("isFocused");
            return focused != null && (bool)focused.GetValue(textInput, null);
        }

        /// <summary>
        /// The panel draws first. While it is open, no tooltip or overlay is drawn.
        /// </summary>
        void OnGUI()
        {
            if (_settingsPanel != null)
            {
                _settingsPanel.Draw();
                if (_settingsPanel.IsOpen) return;
            }

            if (OverlaySceneGate.Hidden)
            {
                ClearTooltip();
                return;
            }

            // Planner and remote interaction overlays share this surface with
            // the informational chip; every light GUI mode deliberately
            // suppresses the simultaneous hover tooltip.
            bool plannerOverlay = _planner != null && _planner.HasOverlay;
            // The automation overlay wins, unless the planner also has an overlay and automation
            // has no interaction overlay. For example, planner overlay true, automation HasOverlay
            // true and HasInteractionOverlay false gives the planner's title and details.
            bool interactionOverlay = _automation != null && _automation.HasOverlay &&
                (!plannerOverlay || _automation.HasInteractionOverlay);
            if (interactionOverlay) plannerOverlay = false;
            string title = interactionOverlay ? _automation.Title :
                plannerOverlay ? _planner.Title : _objectName;
            string details = interactionOverlay ? _automation.Details :
                plannerOverlay ? _planner.Details : _details;
            // Planner and automation overlays still draw while the tooltip is hidden by the
            // toggle. Only plain hover text obeys visibility.
            if (_visibility == null || (!plannerOverlay && !interactionOverlay && !_visibility.IsVisible) ||
                string.IsNullOrEmpty(title) ||
                !Application.isFocused)
            {
                return;
            }

            EnsureStyles();
            // All layout happens in unscaled GUI units. A 1920×1080 screen at scale 1.5 gives a
            // logical space of 1280×720.
            float uiScale = _scale.Value;
            float scaledWidth = Screen.width / uiScale;
            float scaledHeight = Screen.height / uiScale;
            float nameHeight = _nameStyle.lineHeight;
            bool hasDetails = !string.IsNullOrEmpty(details);
            bool wrapDetails = interactionOverlay || (!plannerOverlay && _totemDetails);
            _detailsStyle.wordWrap = wrapDetails;
            GUIContent detailsContent = hasDetails ? new GUIContent(details) : GUIContent.none;
            float detailWidth = hasDetails ? _detailsStyle.CalcSize(detailsContent).x : 0.0f;
            // Wrapped details are capped at 400 units wide. Unwrapped details keep their natural
            // width, up to the screen limit below.
            if (wrapDetails) detailWidth = Mathf.Min(detailWidth, 400.0f);
            float contentWidth = Mathf.Max(
                _nameStyle.CalcSize(new GUIContent(title)).x,
                detailWidth);
            // The 24 units are 12 of padding on each side, matching the label offsets used when
            // drawing.
            float width = contentWidth + 24.0f;
            // Keeps at least 8 units clear on each edge. Mathf.Max stops the width from going to
            // zero or below on a tiny window.
            float availableWidth = Mathf.Max(1.0f, scaledWidth - 16.0f);
            float clampedWidth = Mathf.Min(width, availableWidth);
            float detailsHeight = hasDetails
                ? _detailsStyle.CalcHeight(detailsContent, Mathf.Max(1.0f, clampedWidth - 24.0f))
                : 0.0f;
            // Without details, the 20 units are 10 above and 10 below the name. With details, the
            // 26 units add a 4-unit gap before the details and 12 below them.
            float height = nameHeight + detailsHeight + (hasDetails ? 26.0f : 20.0f);
            // The texture is redrawn only when the size changes, so a steady tooltip does not
            // rebuild its pixels every GUI event.
            if (_backgroundWidth != clampedWidth || _backgroundHeight != height)
            {
                TooltipBackground.Update(_background, _backgroundPixels, clampedWidth, height);
                _backgroundWidth = clampedWidth;
                _backgroundHeight = height;
            }
            Vector3 mousePosition = Input.mousePosition;
            float x = mousePosition.x / uiScale + 18.0f;
            // Input.mousePosition counts y from the bottom, but IMGUI counts from the top, hence
            // the flip before offsetting 18 units down.
            float y = (Screen.height - mousePosition.y) / uiScale + 18.0f;

            // The box flips to the left of the cursor when it would cross the right margin.
            // Example: logical width 1280, box width 300, cursor at 1200 gives 1218 + 300 > 1272,
            // so x becomes 1200 − 300 − 12 = 888.
            if (x + clampedWidth > scaledWidth - 8.0f)
            {
                x = mousePosition.x / uiScale - clampedWidth - 12.0f;
            }

            if (y + height > scaledHeight - 8.0f)
            {
                y = (Screen.height - mousePosition.y) / uiScale - height - 12.0f;
            }

            // The final clamp keeps the box on screen even after a flip. The inner Max keeps the
            // range valid when the box is wider or taller than the screen.
            x = Mathf.Clamp(x, 8.0f, Mathf.Max(8.0f, scaledWidth - clampedWidth - 8.0f));
            y = Mathf.Clamp(y, 8.0f, Mathf.Max(8.0f, scaledHeight - height - 8.0f));

            // IMGUI is event-driven. Draw above every cursor-changing effect
            // and never alter widget metrics due to ambient GUI color state.
            Matrix4x4 savedMatrix = GUI.matrix;
            int savedDepth = GUI.depth;
            Color savedColor = GUI.color;
            Color savedBackground = GUI.backgroundColor;
            try
            {
                // The scale matrix turns the logical coordinates above into screen pixels, and all
                // GUI state is restored in finally for any other OnGUI code.
                GUI.matrix = Matrix4x4.Scale(new Vector3(uiScale, uiScale, 1.0f));
                GUI.depth = -10000;
                GUI.color = Color.white;
                GUI.backgroundColor = Color.white;
                GUI.Box(new Rect(x, y, clampedWidth, height), GUIContent.none, _panelStyle);
                GUI.Label(new Rect(x + 12.0f, y + 10.0f, clampedWidth - 24.0f, nameHeight), title, _nameStyle);
                if (hasDetails)
                {
                    GUI.Label(
                        new Rect(x + 12.0f, y + 14.0f + nameHeight, clampedWidth - 24.0f, detailsHeight),
                        details,
                        _detailsStyle);
                }
            }
            finally
            {
                GUI.matrix = savedMatrix;
                GUI.depth = savedDepth;
                GUI.color = savedColor;
                GUI.backgroundColor = savedBackground;
            }
        }

        /// <summary>
        /// Textures and styles are built lazily because GUI.skin can only be read inside OnGUI. The
        /// background is built once, and the text styles again whenever FontSize changes.
        /// </summary>
        void EnsureStyles()
        {
            if (_background == null)
            {
                _background = TooltipBackground.Create();
                // A single buffer of Width × Height = 8192 colors is reused for every background update.
                _backgroundPixels = new Color[TooltipBackground.Width * TooltipBackground.Height];
                _panelStyle = new GUIStyle(GUIStyle.none);
                _panelStyle.normal.background = _background;
                int border = 6;
                // A 6-pixel border makes IMGUI stretch only the middle of the texture, so the
                // corners keep their shape at any box size.
                _panelStyle.border = new RectOffset(border, border, border, border);
            }

            if (_nameStyle != null && _styledFontSize == _fontSize.Value) return;
            _styledFontSize = _fontSize.Value;
            _nameStyle = new GUIStyle(GUI.skin.label);
            _nameStyle.fontSize = _styledFontSize;
            _nameStyle.fontStyle = FontStyle.Bold;
            _nameStyle.normal.textColor = new Color(1.0f, 0.94f, 0.79f);
            _nameStyle.richText = false;
            _nameStyle.wordWrap = false;
            _nameStyle.clipping = TextClipping.Clip;
            _nameStyle.padding = new RectOffset();
            _nameStyle.margin = new RectOffset();

            _detailsStyle = new GUIStyle(_nameStyle);
            _detailsStyle.fontStyle = FontStyle.Normal;
            // Details are two points smaller than the name, but never below 11. FontSize 12 gives
            // 11, and 16 gives 14.
            _detailsStyle.fontSize = Mathf.Max(11, _styledFontSize - 2);
            _detailsStyle.normal.textColor = new Color(0.88f, 0.89f, 0.94f);
        }

        /// <summary>
        /// The nested finally blocks make sure that even if a feature's Shutdown throws, the
        /// splitter, the panel and the texture are still released and RuntimeHost is still
        /// notified.
        /// </summary>
        void OnDestroy()
        {
            try
            {
                // Features that have a Shutdown method are shut down before their component is
                // destroyed.
                if (_planner != null)
                {
                    _planner.Shutdown();
                    Destroy(_planner);
                }
                if (_versionBanner != null) Destroy(_versionBanner);
                if (_chatNotifications != null) Destroy(_chatNotifications);
                if (_sitting != null) { _sitting.Shutdown(); Destroy(_sitting); }
                if (_actions != null) { _actions.Shutdown(); Destroy(_actions); }
                if (_plotBorder != null) { _plotBorder.Shutdown(); Destroy(_plotBorder); }
                if (_totemRange != null) _totemRange.Dispose();
                if (_outlineHover != null) { _outlineHover.Shutdown(); Destroy(_outlineHover); }
                if (_beds != null) { _beds.Shutdown(); Destroy(_beds); }
                if (_storagePickup != null) Destroy(_storagePickup);
                if (_hardwareSearch != null) Destroy(_hardwareSearch);
                if (_mapTravel != null) Destroy(_mapTravel);
                if (_barnFlooring != null) Destroy(_barnFlooring);
                if (_automation != null)
                {
                    _automation.Shutdown();
                    Destroy(_automation);
                }
            }
            finally
            {
                try
                {
                    if (_splitter != null) _splitter.Dispose();
                    if (_settingsPanel != null) _settingsPanel.Dispose();

                    if (_background != null)
                    {
                        Destroy(_background);
                    }
                }
                finally
                {
                    RuntimeHost.NotifyRuntimeDestroyed(this);
                }
            }
        }

        /// <summary>
        /// Feature components are disabled, while the splitter and actions are suspended and the
        /// panel gets the same reset as a scene change. Hover visuals are cleared so nothing stays
        /// drawn while the runtime is off.
        /// </summary>
        void OnDisable()
        {
            if (_sitting != null) _sitting.enabled = false;
            if (_hardwareSearch != null) _hardwareSearch.enabled = false;
            if (_mapTravel != null) _mapTravel.enabled = false;
            if (_barnFlooring != null) _barnFlooring.enabled = false;
            if (_chatNotifications != null) _chatNotifications.enabled = false;
            if (_automation != null) _automation.enabled = false;
            if (_outlineHover != null)
            {
                _outlineHover.Clear();
                _outlineHover.enabled = false;
            }
            if (_totemRange != null) _totemRange.Clear();
            if (_planner != null) _planner.enabled = false;
            if (_plotBorder != null) _plotBorder.enabled = false;
            if (_splitter != null) _splitter.Suspend();
            if (_actions != null) _actions.Suspend();
            if (_settingsPanel != null) _settingsPanel.SceneChanged();
        }

        /// <summary>
        /// Unity calls OnEnable right after AddComponent, before Initialize, so every field can
        /// still be null here.
        /// </summary>
        void OnEnable()
        {
            if (_sitting != null) _sitting.enabled = true;
            if (_hardwareSearch != null) _hardwareSearch.enabled = true;
            if (_mapTravel != null) _mapTravel.enabled = true;
            if (_barnFlooring != null) _barnFlooring.enabled = true;
            if (_chatNotifications != null) _chatNotifications.enabled = true;
            if (_automation != null) _automation.enabled = true;
            if (_outlineHover != null) _outlineHover.enabled = true;
            if (_planner != null) _planner.enabled = true;
            if (_plotBorder != null) _plotBorder.enabled = true;
            if (_actions != null) _actions.Resume();
            if (_splitter != null) _splitter.Resume();
        }

        /// <summary>
        /// Used both as the splitter's error callback and by the catch around its constructor. It
        /// flags the feature on the panel and logs the error.
        /// </summary>
        void SplitterError(Exception error)
        {
            _settingsPanel.SetFeatureUnavailable("Stack Splitter");
            _settingsPanel.SetSplitterUnavailable();
            _logger.LogWarning("Stack Splitter stopped for this session: " + error.Message);
            _logger.LogDebug(error);
        }
        /// <summary>
        /// When the window loses focus, the hover visuals are cleared and the settings panel is
        /// closed. Regaining focus does nothing here.
        /// </summary>
        void OnApplicationFocus(bool focused)
        {
            if (!focused)
            {
                if (_totemRange != null) _totemRange.Clear();
                if (_outlineHover != null) _outlineHover.Clear();
            }
            if (!focused && _settingsPanel != null) _settingsPanel.Close();
        }
    }
}
