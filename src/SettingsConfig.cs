/*
 * Maps the mod's settings to BepInEx config entries and converts between those entries and a
 * SettingsState. The constructor binds the entries with automatic saving suspended. It also runs
 * one-time migrations keyed on an internal SettingsVersion marker and a legacy quick-actions
 * import, then writes the file once if anything migrated. Load validates raw entry values into a
 * fresh SettingsState and collects rejected shortcuts in BindingWarning. Save writes a state back
 * to the entries with a single file write and restores the previous values in memory if that
 * throws. SaveMenuState persists only the window position and open state.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace MelveLin
{
    /// <summary>
    /// Holds one ConfigEntry per setting. The array fields line up by index with CategoryValues,
    /// ActionCatalog.All, ActionCatalog.Planner, ActionCatalog.Automation and the fixed menu-name
    /// list, and Load, Save and the constructor all rely on those positions matching.
    /// </summary>
    internal sealed class SettingsConfig
    {
        /// <summary>
        /// Kept so SaveMenuState and Save can switch SaveOnConfigSet off around their batches of
        /// assignments and then call Save once.
        /// </summary>
        private readonly ConfigFile _config;
        private readonly ConfigEntry<KeyCode> _menuKey;
        private readonly ConfigEntry<KeyCode> _toggleKey;
        /// <summary>
        /// Index i holds the switch for CategoryValues[i], keyed in the file by CategoryLabels[i].
        /// </summary>
        private readonly ConfigEntry<bool>[] _categories;
        /// <summary>
        /// Stored as a plain int bitmask; Load casts it to SceneGroup and Save casts it back.
        /// </summary>
        private readonly ConfigEntry<int> _sceneGroups;
        private readonly ConfigEntry<int> _theme;
        /// <summary>
        /// Indexes 0 to 5 are X, Y, Width, Height, FontScale and Opacity, in the order of menuNames
        /// in the constructor. Load, Save and SaveMenuState address them only by these positions.
        /// </summary>
        private readonly ConfigEntry<float>[] _menu;
        private readonly ConfigEntry<bool> _walls;
        private readonly ConfigEntry<bool> _floors;
        private readonly ConfigEntry<bool> _furniture;
        private readonly ConfigEntry<string> _disabledCrops;
        private readonly ConfigEntry<bool> _actionsEnabled, _automationEnabled, _automationAllowStations, _automationTransferNotices, _automationHostOnlyLinks;
        /// <summary>
        /// Parallel to ActionCatalog.Automation.
        /// </summary>
        private readonly ConfigEntry<KeyCode>[] _automationKeys;
        private readonly ConfigEntry<bool> _showOnStartup, _rememberMenuPosition, _menuWasOpen, _plannerEnabled;
        private readonly ConfigEntry<string> _plannerBorderColor, _plannerPointColor;
        private readonly ConfigEntry<float> _plannerPreviewOpacity;
        /// <summary>
        /// Parallel to ActionCatalog.Planner.
        /// </summary>
        private readonly ConfigEntry<KeyCode>[] _plannerKeys;
        private readonly ConfigEntry<bool> _borderEnabled, _outlineHoverEnabled, _sharedBedsEnabled, _afkBedRestEnabled, _goodnightPreviewEnabled, _storagePickupEnabled, _chestTabsEnabled, _transferSimilarAndAffinity;
        private readonly ConfigEntry<bool> _hardwareStoreSearchEnabled;
        private readonly ConfigEntry<bool> _unreadChatBadgeEnabled;
        private readonly ConfigEntry<bool> _unreadChatSoundEnabled;
        private readonly ConfigEntry<int> _unreadChatVolume;
        private readonly ConfigEntry<bool> _mapFastTravelEnabled;
        private readonly ConfigEntry<bool> _barnFlooringEnabled;
        private readonly ConfigEntry<bool> _allowSitting;
        private readonly ConfigEntry<bool> _npcSettingsEnabled;
        private readonly ConfigEntry<bool> _onlineEventsSyncEnabled; private readonly ConfigEntry<bool> _birthdayEventsEnabled; private readonly ConfigEntry<bool> _weddingEventsEnabled;
        private readonly ConfigEntry<bool> _playerInteractionEnabled;
        private readonly ConfigEntry<bool> _playerGiftsEnabled;
        private readonly ConfigEntry<bool> _playerMarriageEnabled;
        private readonly ConfigEntry<bool> _goldGiftingEnabled;
        private readonly ConfigEntry<int> _goodnightRole;
        private readonly ConfigEntry<bool> _totemRangeEnabled;
        private readonly ConfigEntry<bool> _moveWhileActing;
        private readonly ConfigEntry<int> _movementActions;
        private readonly ConfigEntry<string> _mouseBorderColor, _toolBorderColor;
        private readonly ConfigEntry<bool> _splitterEnabled;
        private readonly ConfigEntry<int> _splitPercent;
        private readonly ConfigEntry<StackSplitMode> _splitMode;
        private readonly ConfigEntry<int> _splitCount;
        /// <summary>
        /// Parallel to ActionCatalog.All; each entry lives in its own "Actions.&lt;action&gt;"
        /// section.
        /// </summary>
        private readonly ConfigEntry<KeyCode>[] _actionKeys;
        /// <summary>
        /// Set once in the constructor from the legacy quick-actions import.
        /// </summary>
        internal string ImportWarning { get; private set; }
        /// <summary>
        /// Rebuilt by every Load. It stays null when every shortcut bound, otherwise it holds one
        /// "&lt;name&gt; shortcut cleared: &lt;error&gt;" message per failed shortcut, joined by
        /// spaces.
        /// </summary>
        internal string BindingWarning { get; private set; }

        /// <summary>
        /// A null legacyQuickActionsPath skips the import, and so does an import flag already set
        /// in the file; either way QuickActionsImport is built with a null path.
        /// </summary>
        internal SettingsConfig(ConfigFile config, string legacyQuickActionsPath = null)
        {
            // The caller's SaveOnConfigSet value is captured so the finally block can restore it
            // even if a Bind throws.
            _config = config; bool autoSave = config.SaveOnConfigSet; bool migrated = false;
            try
            {
            // With auto-save off, each Bind and each migration assignment below changes only
            // memory, so a config needing several migrations is written once at the end instead of
            // once per Value set.
            config.SaveOnConfigSet = false;
            _menuKey = config.Bind("Controls", "SettingsKey", KeyCode.Insert, "Open or close the Brivaria QoL settings menu.");
            _toggleKey = config.Bind("Controls", "ToggleKey", KeyCode.Backslash, "Toggle this mod's tooltip. None disables the hotkey.");
            _borderEnabled = config.Bind("Overlay", "ToggleBorder", false, "Show a native hover border on farmable land, plots and crops at any visible distance, alongside the normal tool marker. Visual only; does not extend tool reach.");
            _mouseBorderColor = config.Bind("Accessibility", "MouseBorderColor", "#FFFFFFFF", "Hover border RGBA tint. White preserves native colors.");
            _outlineHoverEnabled = config.Bind("Accessibility", "OutlineHover", false, "Show the native outline on compatible hovered world objects. Visual only; independent of name filters and Toggle Border. Hidden with the tooltip overlay.");
            _totemRangeEnabled = config.Bind("Accessibility", "ShowTotemRange", true, "Show the native placement range when hovering a placed totem or scarecrow. Independent of Toggle Border and name filters; hidden with the tooltip overlay.");
            _moveWhileActing = config.Bind("Accessibility", "MoveWhileActing", false, "Move toward the cursor while holding a supported normal primary/secondary action or Quick Actions shortcut. Excludes Fishing/Mount. Movement keys take priority; requires Enable Action.");
            // A bitmask of movement actions. Load and Save both AND it with AllMovementActions, so
            // unknown bits never reach the state or the file.
            _movementActions = config.Bind("Accessibility", "MovementActions", ActionCatalog.AllMovementActions, "Actions allowed to move toward the cursor: Mine=1, Axe=2, Hoe=4, WateringCan=8, Scythe=16, Attack=32. Add chosen values; all=63, none=0. Edit the checkboxes in Accessibility.");
            _toolBorderColor = config.Bind("Accessibility", "ToolBorderColor", "#FFFFFFFF", "Equipped tool border RGBA tint while Toggle Border is on. White preserves native colors.");
            // SettingsVersion 0 introduced customization; 1 migrates the original mistaken default only.
            var settingsVersion = config.Bind("Internal", "SettingsVersion", 0, "Settings migration marker. Leave this value unchanged.");
            // Only a toggle key still at F8 under a marker below 1 is reset. A user who had chosen
            // any other key keeps it, and from marker 1 on, F8 is left alone.
            if (settingsVersion.Value < 1 && _toggleKey.Value == KeyCode.F8) _toggleKey.Value = KeyCode.Backslash;
            // Markers 0 and 1 date from before Objects was split into two categories and Others
            // and Environment were introduced.
            bool predatesCategorySplit = settingsVersion.Value < 2;
            // Any marker below 5 counts as a migration. The marker is raised to 5 after binding,
            // and the file is saved once.
            migrated = settingsVersion.Value < 5;
            // The && short-circuits, so the legacy General entry is only bound for markers below
            // 5. When that legacy value is false, every category except Interior is forced off in
            // the loop.
            bool legacyGeneralOff = settingsVersion.Value < 5 && !config.Bind("Category groups", "General", true, "Legacy General gate, migrated once to the independent category switches.").Value;
            // For marker 2 or later the || short-circuits to true without binding the legacy key.
            // For older configs the legacy Objects value seeds both object categories.
            bool migrateObjectAlias = !predatesCategorySplit || config.Bind("Categories", "Objects", true, "Legacy setting used once to initialize the two object categories. Use their separate checkboxes now.").Value;
            _categories = new ConfigEntry<bool>[CategoryValues.Length];
            for (int i = 0; i < _categories.Length; i++)
            {
                TooltipCategory category = CategoryValues[i];
                // Crops, Trees, Interior and Npcs default on, and Houses, Others and Environment
                // default off. Bind uses this initial value only when the key is not yet in the
                // file, so an existing saved choice wins.
                bool initial = (category & (TooltipCategory.Crops | TooltipCategory.Trees | TooltipCategory.Interior | TooltipCategory.Npcs)) != 0;
                // Categories sharing bits with Objects take the alias value instead. For example,
                // a marker-1 file with Categories.Objects=false starts both object categories off.
                if ((category & TooltipCategory.Objects) != 0) initial = migrateObjectAlias;
                // The label doubles as the config key, so renaming an entry in CategoryLabels
                // would orphan the saved value under the old key.
                _categories[i] = config.Bind("Categories", CategoryLabels[i], initial, "Show " + CategoryLabels[i].ToLowerInvariant() + " tooltips.");
                // Ever-present names under the old aggregate were both on; keep the renamed categories consistent.
                if (predatesCategorySplit && (category == TooltipCategory.Environment || category == TooltipCategory.Others)) _categories[i].Value = false;
                // This runs after the pre-split rule, so both can apply to one file. For example,
                // a marker-1 config with General=false ends with only Interior on, whatever the
                // category entries held.
                if (legacyGeneralOff && category != TooltipCategory.Interior) _categories[i].Value = false;
            }
            _walls = config.Bind("Interior", "Walls", true, "Show walls when Interior is enabled.");
            _floors = config.Bind("Interior", "Floors", true, "Show floors when Interior is enabled.");
            _furniture = config.Bind("Interior", "Furniture", true, "Show indoor furniture when Interior is enabled.");

            _disabledCrops = config.Bind("Crops", "DisabledSeedIds", string.Empty, "Crop types hidden by their individual toggles. Comma-separated native seed IDs; edited through the settings menu.");
            // Holds SceneGroup bits; the default 0 leaves every group off.
            _sceneGroups = config.Bind("Details", "SceneryGroups", 0, "Subcategory switches edited in Others and Environment. All start off; saved choices are preserved.");
            _theme = config.Bind("Menu", "Theme", 0, "0: REFramework-style gray, 1: Dear ImGui dark, 2: Dear ImGui light.");
            _showOnStartup = config.Bind("Menu", "ShowOnStartup", true, "Open settings once when the title screen is ready, so the menu hotkey can be rebound without Insert.");
            _rememberMenuPosition = config.Bind("Menu", "RememberLastUsedSettings", true, "Remember whether the mod window was open or closed and its position between launches. These save automatically; feature edits still use Save settings.");
            // The default copies ShowOnStartup's value only when LastOpen is first created; after
            // that the two entries are independent.
            _menuWasOpen = config.Bind("Menu", "LastOpen", _showOnStartup.Value, "Last open/closed menu state. Restored when RememberLastUsedSettings is enabled; otherwise ShowOnStartup applies.");
            // These two arrays are parallel, and their order defines the _menu indexes used
            // everywhere else.
            string[] menuNames = { "X", "Y", "Width", "Height", "FontScale", "Opacity" };
            float[] menuDefaults = { 18f, 20f, 360f, 560f, 1f, 0.96f };
            _menu = new ConfigEntry<float>[menuNames.Length];
            for (int i = 0; i < menuNames.Length; i++) _menu[i] = config.Bind("Menu", menuNames[i], menuDefaults[i], "Settings window " + menuNames[i] + ". Updated by Save settings.");
            var actionsImported = config.Bind("Internal", "QuickActionsImported", false, "Standalone action settings have been considered once. Leave unchanged.");
            // Once the import flag is true the path is dropped, so the legacy file is read at most
            // once per config.
            string legacyPath = actionsImported.Value ? null : legacyQuickActionsPath;
            // The import's Enabled and Keys serve only as Bind defaults below, so they affect only
            // entries not already present in the file.
            var actionImport = new QuickActionsImport(legacyPath);
            ImportWarning = actionImport.Warning;
            _actionsEnabled = config.Bind("Actions", "Enabled", actionImport.Enabled, "Enable all assigned quick actions.");
            _goodnightPreviewEnabled = config.Bind("Miscellaneous", "GoodnightPreview", false, "Optional repeatable bedside kiss preview on your own double bed using both actual co-op characters. Both confirm; no sleeping, NPC marriage progress or day skip. Escape cancels.");
            _goodnightRole = config.Bind("Miscellaneous", "GoodnightRole", 0, "Your role for a new preview: 0=choose first, 1=Wife (gives kiss), 2=Husband (receives kiss). Your selected partner confirms the complementary role per preview; saved Partners roles take priority.");
            _afkBedRestEnabled = config.Bind("Miscellaneous", "AfkBedRest", false, "Enable AFK Rest under Cuddle Options on a double bed, or the secondary action on a single bed, at any hour. In co-op, join native sleep when everyone else sleeps, bypass your summary and stay resting next morning. AFK rest alone does not start nights. Move or press Escape to get up; natural midnight rules still apply.");
            _sharedBedsEnabled = config.Bind("Miscellaneous", "SharedBeds", false, "Align players with the pillows of wide beds. Two players per wide bed, one per single bed. Enable on every player with the same mod version; normal sleep/day progression remains native.");
            _storagePickupEnabled = config.Bind("Miscellaneous", "StoragePickup", false, "Enable Ctrl+Shift+P to pack supported placed storage into a free hotbar slot. Contents remain in the original world transfer record. Select the packed slot and place normally; one carried container per player. Same release required on every player, with host enabled. Existing packed storage can be restored when this toggle is off.");
            _chestTabsEnabled = config.Bind("Chest Tabs", "Enabled", true, "Show tabs in supported storage. In co-op, the host controls this setting and everyone needs a compatible build. Turning this off preserves saved tabs.");
            _transferSimilarAndAffinity = config.Bind("Chest Tabs", "TransferSimilarAndAffinity", true, "Use affinity tabs and similar stacks together when pressing the chest's incoming SAME button.");
            _hardwareStoreSearchEnabled = config.Bind("Miscellaneous", "HardwareStoreSearch", false, "Show a name search in the Hardware Store. Filters its current items locally; clear the search to show everything. Works when joining an unmodded host.");
            _unreadChatBadgeEnabled = config.Bind("Miscellaneous", "UnreadChatBadge", true, "Show the local unread count for multiplayer chat. Open chat to clear it.");
            _unreadChatSoundEnabled = config.Bind("Miscellaneous", "UnreadChatSound", true, "Play the game's Chat Bubble sound for each new unread message.");
            _unreadChatVolume = config.Bind("Miscellaneous", "UnreadChatVolume", 60, "Volume of the unread message sound. 0 mutes the badge sound.");
            _mapFastTravelEnabled = config.Bind("Miscellaneous", "MapFastTravel", false, "Add Fast Travel below Back in a selected map location. Costs 500 gold per trip using the game's normal wallet, including shared money. Only your player moves; locked regions remain locked.");
            _barnFlooringEnabled = config.Bind("Building Modifications", "BarnFlooring", false, "Allow flooring changes in Sun Haven barns, levels 1-3. Hold flooring and use Set Flooring or Restore Barn Floor. Each barn retains its choice through upgrades and world saves. Vanilla players see the original floor; native barn metadata and collision are unchanged.");
            _allowSitting = config.Bind("Miscellaneous", "AllowSitting", false, "Sit on supported front-facing chairs, stools and public benches using your own appearance. All four sitting directions are supported on 137 compatible rotatable chair/stool entries. Supported couches and sofas have 2-4 shared seats based on usable cushion space; small couch armchairs have one. Espresso Cushioned Couch has four seats in all directions. Equipped food and fishing rods work while seated with normal use controls. Sit dismounts first. Interact, move or Escape to stand; the prompt hides after 2 seconds. The wide brown town bench has 4 shared seats. Co-op requires the same mod version on host and players.");
            _onlineEventsSyncEnabled = config.Bind("Miscellaneous", "OnlineEventsSync", true, "Host policy: allow invitations to supported co-op story events. Applies to everyone in this session; each guest can Join or Decline.");
            _birthdayEventsEnabled = config.Bind("Miscellaneous", "BirthdayEvents", true, "Host policy: enable birthday invitations, shared dialogue and cutscene viewing. Only the celebrant chooses responses.");
            _weddingEventsEnabled = config.Bind("Miscellaneous", "WeddingEvents", true, "Host policy: invite other players to player weddings as spectators. Guests choose Join or Decline. Only the couple controls vows and receives rings.");
            _npcSettingsEnabled = config.Bind("NPC Settings", "Enabled", true, "Host policy: enable spouse time-off plans, indoor activities, shared return walks and custom Lynn dialogue. Disabling restores normal NPC behavior and retains saved plans.");
            _playerInteractionEnabled = config.Bind("Player Interaction", "Enabled", true, "Allow nearby player interaction prompts. Disabling keeps individual interaction preferences saved.");
            _playerMarriageEnabled = config.Bind("Player Interaction", "AllowMarriage", true, "Allow proposals to your accepted player partner using one vanilla Engagement Ring. Recipient must accept. Wedding ceremony comes later.");
            _playerGiftsEnabled = config.Bind("Player Interaction", "AllowGifting", true, "Allow gifts while Player Interaction is enabled. One item type with a selected quantity per recipient per in-game day. Full inventories receive gifts by native mail.");
            _goldGiftingEnabled = config.Bind("Player Interaction", "GoldGifting", false, "Show Give Gold when interacting with a compatible player in Split Money multiplayer.");
            _automationEnabled = config.Bind("Automation Chest", "Enabled", true, "Automatically collect linked stations into storage. Native player collection bonuses apply. Multiplayer requires the same Brivaria QoL version on every player, including the host.");
            _automationHostOnlyLinks = config.Bind("Automation Chest", "HostOnlyLinks", false, "Permission to Link: false = Everyone, true = Host Only. The host's choice controls the session. Existing links/transfers and Auto/Manual collection remain available; destination ownership is retained.");
            _automationTransferNotices = config.Bind("Automation Chest", "TransferNotifications", true, "Show accumulating pickup-style notices when items you queued reach storage. Turning this off keeps automation running and leaves link/mode feedback available.");
            _automationAllowStations = config.Bind("Automation Chest", "AllowCraftingStationTransfers", false, "Allow placeable items, including chests, furniture and crafting stations, to be collected into output storage. Off leaves placeables at their source for manual collection. This legacy key name is retained to preserve existing choices.");
            _automationKeys = new ConfigEntry<KeyCode>[ActionCatalog.Automation.Length];
            // Index 0 is bound as LinkStorageKey and every other index as UnlinkStationKey. Each
            // starts as None.
            for (int i = 0; i < _automationKeys.Length; i++) _automationKeys[i] = config.Bind("Automation Chest", i == 0 ? "LinkStorageKey" : "UnlinkStationKey", KeyCode.None, ActionCatalog.Name(ActionCatalog.Automation[i]) + ". Keyboard or mouse; starts unassigned.");
            _splitterEnabled = config.Bind("Stack Splitter", "Enabled", true, "Each Alt + right-click takes the chosen amount onto an empty cursor or adds it to a compatible cursor stack, up to its stack limit.");
            _splitPercent = config.Bind("Stack Splitter", "Percent", 25, "Percentage taken, 1 to 99. Rounded down, at least one item; leaves at least one in the stack.");
            _splitMode = config.Bind("Stack Splitter", "Mode", StackSplitMode.Percentage, "Percentage or FixedAmount. Each mode remembers its own amount.");
            _splitCount = config.Bind("Stack Splitter", "ItemCount", 25, "Fixed item count, at least 1. If the stack has this many or fewer, pick up the whole stack.");
            _plannerEnabled = config.Bind("Plot Planner", "Enabled", true, "Enable the visual Plot Planner. Both shortcuts start unassigned. Independent of tooltip visibility and Toggle Border.");
            _plannerBorderColor = config.Bind("Plot Planner", "BorderColor", "#FFFFFFFF", "Planner border RGBA tint. White preserves native colors.");
            _plannerPointColor = config.Bind("Plot Planner", "PointColor", "#FFCC40FF", "Accent RGBA tint for confirmed plan points, including the starting tile.");
            _plannerPreviewOpacity = config.Bind("Plot Planner", "PreviewOpacity", 0.4f, "Preview opacity multiplier, 0.1 to 1. Confirmed points retain their accent opacity; finishing restores the saved plot color opacity.");
            _plannerKeys = new ConfigEntry<KeyCode>[ActionCatalog.Planner.Length];
            // The PlannerPoint action maps to StartAddPointKey and every other planner action to
            // ClearResetKey.
            for (int i = 0; i < _plannerKeys.Length; i++) _plannerKeys[i] = config.Bind("Plot Planner", ActionCatalog.Planner[i] == HotkeyAction.PlannerPoint ? "StartAddPointKey" : "ClearResetKey", KeyCode.None, ActionCatalog.Name(ActionCatalog.Planner[i]) + ". Keyboard or mouse button; None is unassigned.");
            _actionKeys = new ConfigEntry<KeyCode>[ActionCatalog.All.Length];
            // The section name is "Actions." plus the action's enum name, and the default key
            // comes from the import result for that action.
            for (int i = 0; i < _actionKeys.Length; i++) _actionKeys[i] = config.Bind("Actions." + ActionCatalog.All[i], "Key", actionImport.Keys[ActionCatalog.All[i]], "Shortcut for " + ActionCatalog.Name(ActionCatalog.All[i]) + ". Keyboard or mouse button; None is unassigned.");
            // The marker is raised only after every Bind above has succeeded. If anything throws
            // earlier, the marker stays low and the migrations run again on the next construction.
            if (migrated) settingsVersion.Value = 5;
            // The flag is set only when a legacy path was supplied. Setting migrated here forces
            // the one save, so the import is not repeated next launch.
            if (!actionsImported.Value && legacyQuickActionsPath != null) { actionsImported.Value = true; migrated = true; }
            }
            finally { config.SaveOnConfigSet = autoSave; }
            // One write covers all migrations. If the caller had auto-save off, the migrated
            // values stay in memory until a later Save.
            if (autoSave && migrated) config.Save();
        }

        /// <summary>
        /// Builds a new SettingsState from the current entry values without writing anything.
        /// Out-of-range or unusable values are replaced or clamped here, not in the file.
        /// </summary>
        internal SettingsState Load()
        {
            BindingWarning = null;
            // Only keyboard keys are accepted for the menu, and anything else falls back to Insert
            // so the menu always has a hotkey. An unusable toggle key simply becomes None.
            KeyCode menu = IsKeyboardKey(_menuKey.Value) ? _menuKey.Value : KeyCode.Insert;
            KeyCode toggle = IsKeyboardKey(_toggleKey.Value) ? _toggleKey.Value : KeyCode.None;
            // If both resolve to the same key the toggle is dropped. For example, Insert for both
            // leaves the menu on Insert and no toggle hotkey.
            if (toggle == menu) toggle = KeyCode.None;
            TooltipCategory categories = TooltipCategory.None;
            // Each enabled category entry ORs its CategoryValues bit into the mask.
            for (int i = 0; i < _categories.Length; i++) if (_categories[i].Value) categories |= CategoryValues[i];
            InteriorSection sections = (_walls.Value ? InteriorSection.Walls : InteriorSection.None) |
                (_floors.Value ? InteriorSection.Floors : InteriorSection.None) |
                (_furniture.Value ? InteriorSection.Furniture : InteriorSection.None);
            // Key codes cross into SettingsState as ints, and the disabled crop list goes in as
            // the raw comma-separated string.
            var state = new SettingsState((int)menu, (int)toggle, categories, sections, _disabledCrops.Value);
            state.ActionsEnabled = _actionsEnabled.Value;
            state.GoodnightPreviewEnabled = _goodnightPreviewEnabled.Value;
            // Only 1 and 2 are kept; any other stored value becomes 0. A file holding 3 or -1
            // therefore loads as 0.
            state.GoodnightRole = _goodnightRole.Value >= 1 && _goodnightRole.Value <= 2 ? _goodnightRole.Value : 0;
            state.AfkBedRestEnabled = _afkBedRestEnabled.Value;
            state.SharedBedsEnabled = _sharedBedsEnabled.Value;
            state.StoragePickupEnabled = _storagePickupEnabled.Value;
            state.ChestTabsEnabled = _chestTabsEnabled.Value;
            state.TransferSimilarAndAffinity = _transferSimilarAndAffinity.Value;
            state.HardwareStoreSearchEnabled = _hardwareStoreSearchEnabled.Value;
            state.UnreadChatBadgeEnabled = _unreadChatBadgeEnabled.Value;
            state.UnreadChatSoundEnabled = _unreadChatSoundEnabled.Value;
            state.SetUnreadChatVolume(_unreadChatVolume.Value);
            state.MapFastTravelEnabled = _mapFastTravelEnabled.Value;
            state.BarnFlooringEnabled = _barnFlooringEnabled.Value;
            state.AllowSitting = _allowSitting.Value;
            state.OnlineEventsSyncEnabled = _onlineEventsSyncEnabled.Value;
            state.BirthdayEventsEnabled = _birthdayEventsEnabled.Value;
            state.WeddingEventsEnabled = _weddingEventsEnabled.Value;
            state.NpcSettingsEnabled = _npcSettingsEnabled.Value;
            state.PlayerInteractionEnabled = _playerInteractionEnabled.Value;
            state.PlayerMarriageEnabled = _playerMarriageEnabled.Value;
            state.PlayerGiftsEnabled = _playerGiftsEnabled.Value;
            state.GoldGiftingEnabled = _goldGiftingEnabled.Value;
            state.AutomationEnabled = _automationEnabled.Value;
            state.AutomationHostOnlyLinks = _automationHostOnlyLinks.Value;
            state.AutomationAllowStations = _automationAllowStations.Value;
            state.AutomationTransferNotices = _automationTransferNotices.Value;
            state.ShowOnStartup = _showOnStartup.Value;
            state.RememberMenuPosition = _rememberMenuPosition.Value;
            state.MenuWasOpen = _menuWasOpen.Value;
            // Only the planner point tint passes an explicit second argument,
            // DefaultPlannerPointTint, to Parse; the three other tints use the one-argument form.
            state.PlannerPointTint = BorderTint.Parse(_plannerPointColor.Value, SettingsState.DefaultPlannerPointTint);
            // Opacity goes through a setter rather than a direct assignment, like the unread
            // volume and the splitter values below.
            state.SetPlannerPreviewOpacity(_plannerPreviewOpacity.Value);
            state.PlannerEnabled = _plannerEnabled.Value;
            state.PlannerBorderTint = BorderTint.Parse(_plannerBorderColor.Value);
            state.BorderEnabled = _borderEnabled.Value;
            state.TotemRangeEnabled = _totemRangeEnabled.Value;
            state.OutlineHoverEnabled = _outlineHoverEnabled.Value;
            state.MoveWhileActing = _moveWhileActing.Value;
            // If AllMovementActions is 63, as the entry's description lists, a saved 71 loads as 7
            // because the 64 bit is dropped.
            state.MovementActions = _movementActions.Value & ActionCatalog.AllMovementActions;
            state.MouseBorderTint = BorderTint.Parse(_mouseBorderColor.Value);
            state.ToolBorderTint = BorderTint.Parse(_toolBorderColor.Value);
            state.SplitterEnabled = _splitterEnabled.Value; state.SetSplitPercent(_splitPercent.Value);
            state.SetSplitMode(_splitMode.Value); state.SetSplitCount(_splitCount.Value);
            // Action keys bind first, then planner keys, then automation keys. Each key is first
            // checked with HotkeyInput.IsActionKey and replaced by None if unusable. It is then
            // offered to the state inside a capture opened for that action.
            for (int i = 0; i < _actionKeys.Length; i++)
            {
                KeyCode key = HotkeyInput.IsActionKey(_actionKeys[i].Value) ? _actionKeys[i].Value : KeyCode.None;
                state.BeginCapture(ActionCatalog.All[i]);
                string error;
                // When TryBind fails, its error is appended after a space. Two failures give
                // "<first> shortcut cleared: <error> <second> shortcut cleared: <error>".
                if (!state.TryBind((int)key, out error)) BindingWarning = (BindingWarning == null ? string.Empty : BindingWarning + " ") + ActionCatalog.Name(ActionCatalog.All[i]) + " shortcut cleared: " + error;
            }
            for (int i = 0; i < _plannerKeys.Length; i++)
            {
                KeyCode key = HotkeyInput.IsActionKey(_plannerKeys[i].Value) ? _plannerKeys[i].Value : KeyCode.None;
                state.BeginCapture(ActionCatalog.Planner[i]); string error;
                if (!state.TryBind((int)key, out error)) BindingWarning = (BindingWarning == null ? string.Empty : BindingWarning + " ") + ActionCatalog.Name(ActionCatalog.Planner[i]) + " shortcut cleared: " + error;
            }
            // Ends the capture that was left open for the last planner action.
            state.CancelCapture();
            for (int i = 0; i < _automationKeys.Length; i++)
            {
                KeyCode key = HotkeyInput.IsActionKey(_automationKeys[i].Value) ? _automationKeys[i].Value : KeyCode.None;
                state.BeginCapture(ActionCatalog.Automation[i]); string error;
                if (!state.TryBind((int)key, out error)) BindingWarning = (BindingWarning ?? string.Empty) + " " + ActionCatalog.Name(ActionCatalog.Automation[i]) + " shortcut cleared: " + error;
            }
            // Ends the capture left open for the last automation action.
            state.CancelCapture();
            // Every group is cleared first, and then only the saved bits are set. The int is cast
            // unchecked, so any stored bits are passed to SetSceneGroup as they are.
            state.SetSceneGroup(SceneGroup.All, false);
            state.SetSceneGroup((SceneGroup)_sceneGroups.Value, true);
            // X and Y come from the file only while RememberMenuPosition is on, otherwise from
            // MenuPreferences.Default. Width, height, font scale, opacity and theme are always
            // read from the file.
            state.SetMenu(new MenuPreferences { X = state.RememberMenuPosition ? _menu[0].Value : MenuPreferences.Default.X, Y = state.RememberMenuPosition ? _menu[1].Value : MenuPreferences.Default.Y, Width = _menu[2].Value, Height = _menu[3].Value, FontScale = _menu[4].Value, Opacity = _menu[5].Value, Theme = _theme.Value });
            // MarkSaved is called after every setter has run, on the fully built state.
            state.MarkSaved(); return state;
        }
        /// <summary>
        /// The order fixes both the bit behind each category entry and its index in _categories; it
        /// must stay parallel to CategoryLabels.
        /// </summary>
        internal static readonly TooltipCategory[] CategoryValues = { TooltipCategory.Crops, TooltipCategory.Trees, TooltipCategory.InteractableObjects, TooltipCategory.DecorativeObjects, TooltipCategory.Interior, TooltipCategory.Npcs, TooltipCategory.Houses, TooltipCategory.Others, TooltipCategory.Environment };
        /// <summary>
        /// These strings are config keys and also feed each entry's description text.
        /// </summary>
        internal static readonly string[] CategoryLabels = { "Crops", "Trees", "Interactable Objects", "Decorative Objects", "Interior", "NPCs", "Houses", "Others", "Environment" };
        /// <summary>
        /// Accepts only defined keyboard codes below Mouse0. Mouse and higher codes are rejected,
        /// as is None, and so is any integer outside the KeyCode enum that a hand-edited file might
        /// contain.
        /// </summary>
        internal static bool IsKeyboardKey(KeyCode key) { return key != KeyCode.None && key < KeyCode.Mouse0 && Enum.IsDefined(typeof(KeyCode), key); }

        /// <summary>
        /// Persists just X, Y and the open state, separately from Save, so moving the window does
        /// not write the feature settings.
        /// </summary>
        internal void SaveMenuState(SettingsState state)
        {
            // Both the state's current choice and the stored entry must be on. Turning remembering
            // on in the menu therefore takes effect here only after Save has written that flag.
            if (!state.RememberMenuPosition || !_rememberMenuPosition.Value) return;
            float x = state.Menu.X, y = state.Menu.Y;
            // Values are compared exactly. When nothing differs, the state is still marked
            // position-saved but no file write happens.
            if (_menu[0].Value == x && _menu[1].Value == y && _menuWasOpen.Value == state.MenuWasOpen)
            {
                state.MarkPositionSaved();
                return;
            }
            // The previous values are kept so the catch can put them back in memory if Save
            // throws. Because finally runs after catch, auto-save is still off during that
            // rollback, so the rollback itself triggers no writes.
            bool autoSave = _config.SaveOnConfigSet, oldOpen = _menuWasOpen.Value; float ox = _menu[0].Value, oy = _menu[1].Value;
            try
            {
                // All three assignments happen with auto-save off, then one Save writes them
                // together. MarkPositionSaved runs only if that write returns normally.
                _config.SaveOnConfigSet = false; _menu[0].Value = x; _menu[1].Value = y; _menuWasOpen.Value = state.MenuWasOpen; _config.Save();
                state.MarkPositionSaved();
            }
            catch { _menu[0].Value = ox; _menu[1].Value = oy; _menuWasOpen.Value = oldOpen; throw; }
            finally { _config.SaveOnConfigSet = autoSave; }
        }

        /// <summary>
        /// Writes every setting from the state to its entry and then saves the file once. Any
        /// exception restores all entries to the snapshot taken first and is rethrown.
        /// </summary>
        internal void Save(SettingsState state)
        {
            // Snapshot of every entry starts here. Arrays are copied with ConvertAll so the
            // rollback has values, not the live entries.
            bool saveConfig = _config.SaveOnConfigSet; KeyCode oldMenu = _menuKey.Value; KeyCode oldToggle = _toggleKey.Value;
            KeyCode[] oldActions = Array.ConvertAll(_actionKeys, entry => entry.Value);
            bool oldActionsEnabled = _actionsEnabled.Value, oldGoodnight = _goodnightPreviewEnabled.Value;
            int oldGoodnightRole = _goodnightRole.Value;
            bool oldAfkBedRest = _afkBedRestEnabled.Value, oldSharedBeds = _sharedBedsEnabled.Value;
            bool oldStoragePickup = _storagePickupEnabled.Value;
            bool oldChestTabs = _chestTabsEnabled.Value;
            bool oldTransferSimilar = _transferSimilarAndAffinity.Value;
            bool oldHardwareSearch = _hardwareStoreSearchEnabled.Value;
            bool oldUnreadChat = _unreadChatBadgeEnabled.Value;
            bool oldUnreadChatSound = _unreadChatSoundEnabled.Value;
            int oldUnreadChatVolume = _unreadChatVolume.Value;
            bool oldMapFastTravel = _mapFastTravelEnabled.Value;
            bool oldBarnFlooring = _barnFlooringEnabled.Value;
            bool oldAllowSitting = _allowSitting.Value;
            bool oldOnlineEventsSync = _onlineEventsSyncEnabled.Value; bool oldBirthdayEvents = _birthdayEventsEnabled.Value; bool oldWeddingEvents = _weddingEventsEnabled.Value;
            bool oldNpcSettings = _npcSettingsEnabled.Value;
            bool oldPlayerInteraction = _playerInteractionEnabled.Value;
            bool oldPlayerMarriage = _playerMarriageEnabled.Value;
            bool oldPlayerGifts = _playerGiftsEnabled.Value;
            bool oldGoldGifting = _goldGiftingEnabled.Value;
            bool oldAutomation = _automationEnabled.Value, oldAutomationHost = _automationHostOnlyLinks.Value, oldAutomationStations = _automationAllowStations.Value, oldAutomationTransferNotices = _automationTransferNotices.Value; KeyCode[] oldAutomationKeys = Array.ConvertAll(_automationKeys, entry => entry.Value);
            bool oldShowStartup = _showOnStartup.Value, oldRememberMenu = _rememberMenuPosition.Value, oldMenuWasOpen = _menuWasOpen.Value, oldPlannerEnabled = _plannerEnabled.Value;
            string oldPlannerPointColor = _plannerPointColor.Value, oldPlannerBorderColor = _plannerBorderColor.Value; float oldPlannerPreviewOpacity = _plannerPreviewOpacity.Value;
            KeyCode[] oldPlannerKeys = Array.ConvertAll(_plannerKeys, entry => entry.Value); bool oldBorder = _borderEnabled.Value; bool oldTotemRange = _totemRangeEnabled.Value; bool oldOutlineHover = _outlineHoverEnabled.Value; bool oldMoveWhileActing = _moveWhileActing.Value; int oldMovementActions = _movementActions.Value; string oldMouseBorder = _mouseBorderColor.Value, oldToolBorder = _toolBorderColor.Value; bool oldSplitter = _splitterEnabled.Value; int oldSplitPercent = _splitPercent.Value; StackSplitMode oldSplitMode = _splitMode.Value; int oldSplitCount = _splitCount.Value;
            // The old category mask is read by running Load, which also builds a whole
            // SettingsState and recomputes BindingWarning. The rollback later rewrites each
            // category entry from this mask's bits.
            TooltipCategory oldCategories = Load().Categories; bool oldWalls = _walls.Value, oldFloors = _floors.Value, oldFurniture = _furniture.Value; int oldSceneGroups = _sceneGroups.Value, oldTheme = _theme.Value; float[] oldMenuValues = Array.ConvertAll(_menu, entry => entry.Value);
            string oldCrops = _disabledCrops.Value;
            try
            {
            // Auto-save is switched off before the first assignment, so none of the writes below
            // touch the file until the single Save.
            _config.SaveOnConfigSet = false; _menuKey.Value = (KeyCode)state.SettingsKey; _toggleKey.Value = (KeyCode)state.ToggleKey;
            _actionsEnabled.Value = state.ActionsEnabled;
            _goodnightPreviewEnabled.Value = state.GoodnightPreviewEnabled;
            // Written as held by the state; range checking of this value happens on the next Load.
            _goodnightRole.Value = state.GoodnightRole;
            _afkBedRestEnabled.Value = state.AfkBedRestEnabled;
            _sharedBedsEnabled.Value = state.SharedBedsEnabled;
            _storagePickupEnabled.Value = state.StoragePickupEnabled;
            _chestTabsEnabled.Value = state.ChestTabsEnabled;
            _transferSimilarAndAffinity.Value = state.TransferSimilarAndAffinity;
            _hardwareStoreSearchEnabled.Value = state.HardwareStoreSearchEnabled;
            _unreadChatBadgeEnabled.Value = state.UnreadChatBadgeEnabled;
            _unreadChatSoundEnabled.Value = state.UnreadChatSoundEnabled;
            _unreadChatVolume.Value = state.UnreadChatVolume;
            _mapFastTravelEnabled.Value = state.MapFastTravelEnabled;
            _barnFlooringEnabled.Value = state.BarnFlooringEnabled;
            _allowSitting.Value = state.AllowSitting;
            _onlineEventsSyncEnabled.Value = state.OnlineEventsSyncEnabled; _birthdayEventsEnabled.Value = state.BirthdayEventsEnabled; _weddingEventsEnabled.Value = state.WeddingEventsEnabled;
            _npcSettingsEnabled.Value = state.NpcSettingsEnabled;
            _playerInteractionEnabled.Value = state.PlayerInteractionEnabled;
            _playerMarriageEnabled.Value = state.PlayerMarriageEnabled;
            _playerGiftsEnabled.Value = state.PlayerGiftsEnabled;
            _goldGiftingEnabled.Value = state.GoldGiftingEnabled;
            _automationEnabled.Value = state.AutomationEnabled; _automationHostOnlyLinks.Value = state.AutomationHostOnlyLinks; _automationAllowStations.Value = state.AutomationAllowStations; _automationTransferNotices.Value = state.AutomationTransferNotices; for (int i = 0; i < _automationKeys.Length; i++) _automationKeys[i].Value = (KeyCode)state.KeyFor(ActionCatalog.Automation[i]);
            _showOnStartup.Value = state.ShowOnStartup;
            // LastOpen is written only while remembering is on, so the last remembered open state
            // survives a period with remembering off.
            _rememberMenuPosition.Value = state.RememberMenuPosition; if (state.RememberMenuPosition) _menuWasOpen.Value = state.MenuWasOpen;
            // Tints are stored as Hex strings, and Load turns them back into tints with
            // BorderTint.Parse.
            _plannerPointColor.Value = state.PlannerPointTint.Hex(); _plannerPreviewOpacity.Value = state.PlannerPreviewOpacity; _plannerEnabled.Value = state.PlannerEnabled; _plannerBorderColor.Value = state.PlannerBorderTint.Hex(); for (int i = 0; i < _plannerKeys.Length; i++) _plannerKeys[i].Value = (KeyCode)state.KeyFor(ActionCatalog.Planner[i]);
            // MovementActions is masked again here, so bits outside AllMovementActions never reach
            // the file.
            _borderEnabled.Value = state.BorderEnabled; _totemRangeEnabled.Value = state.TotemRangeEnabled; _outlineHoverEnabled.Value = state.OutlineHoverEnabled; _moveWhileActing.Value = state.MoveWhileActing; _movementActions.Value = state.MovementActions & ActionCatalog.AllMovementActions; _mouseBorderColor.Value = state.MouseBorderTint.Hex(); _toolBorderColor.Value = state.ToolBorderTint.Hex(); _splitterEnabled.Value = state.SplitterEnabled; _splitPercent.Value = state.SplitPercent; _splitMode.Value = state.SplitMode; _splitCount.Value = state.SplitCount;
            for (int i = 0; i < _actionKeys.Length; i++) _actionKeys[i].Value = (KeyCode)state.KeyFor(ActionCatalog.All[i]);
            // Each category entry becomes true exactly when the state includes its CategoryValues
            // bit.
            for (int i = 0; i < _categories.Length; i++) _categories[i].Value = state.Includes(CategoryValues[i]);
            _sceneGroups.Value = (int)state.SceneGroups; _theme.Value = state.Menu.Theme;
            // This order must match the _menu indexes X, Y, Width, Height, FontScale, Opacity.
            float[] values = { state.Menu.X, state.Menu.Y, state.Menu.Width, state.Menu.Height, state.Menu.FontScale, state.Menu.Opacity };
            for (int i = 0; i < _menu.Length; i++) _menu[i].Value = values[i];
            _walls.Value = state.IncludesInterior(InteriorSection.Walls); _floors.Value = state.IncludesInterior(InteriorSection.Floors); _furniture.Value = state.IncludesInterior(InteriorSection.Furniture);
            // Stored back as the comma-separated ID string that Load hands to the SettingsState
            // constructor.
            _disabledCrops.Value = state.DisabledCropIds();
            // Once every entry is assigned, a single write follows. MarkSaved runs only after that
            // write returns, so a failed write leaves the state unsaved and the entries rolled
            // back.
            _config.Save(); state.MarkSaved();
            }
            catch { _menuKey.Value = oldMenu; _toggleKey.Value = oldToggle; _actionsEnabled.Value = oldActionsEnabled; _goodnightPreviewEnabled.Value = oldGoodnight; _goodnightRole.Value = oldGoodnightRole; _afkBedRestEnabled.Value = oldAfkBedRest; _sharedBedsEnabled.Value = oldSharedBeds; _storagePickupEnabled.Value = oldStoragePickup; _chestTabsEnabled.Value = oldChestTabs; _transferSimilarAndAffinity.Value = oldTransferSimilar; _hardwareStoreSearchEnabled.Value = oldHardwareSearch; _unreadChatBadgeEnabled.Value = oldUnreadChat; _unreadChatSoundEnabled.Value = oldUnreadChatSound; _unreadChatVolume.Value = oldUnreadChatVolume; _mapFastTravelEnabled.Value = oldMapFastTravel; _barnFlooringEnabled.Value = oldBarnFlooring; _allowSitting.Value = oldAllowSitting; _onlineEventsSyncEnabled.Value = oldOnlineEventsSync; _birthdayEventsEnabled.Value = oldBirthdayEvents; _weddingEventsEnabled.Value = oldWeddingEvents; _npcSettingsEnabled.Value = oldNpcSettings; _playerInteractionEnabled.Value = oldPlayerInteraction; _playerMarriageEnabled.Value = oldPlayerMarriage; _playerGiftsEnabled.Value = oldPlayerGifts; _goldGiftingEnabled.Value = oldGoldGifting; _automationEnabled.Value = oldAutomation; _automationHostOnlyLinks.Value = oldAutomationHost; _automationAllowStations.Value = oldAutomationStations; _automationTransferNotices.Value = oldAutomationTransferNotices; for (int i = 0; i < _automationKeys.Length; i++) _automationKeys[i].Value = oldAutomationKeys[i]; _showOnStartup.Value = oldShowStartup; _rememberMenuPosition.Value = oldRememberMenu; _menuWasOpen.Value = oldMenuWasOpen; _plannerPointColor.Value = oldPlannerPointColor; _plannerPreviewOpacity.Value = oldPlannerPreviewOpacity; _plannerEnabled.Value = oldPlannerEnabled; _plannerBorderColor.Value = oldPlannerBorderColor; for (int i = 0; i < _plannerKeys.Length; i++) _plannerKeys[i].Value = oldPlannerKeys[i]; _borderEnabled.Value = oldBorder; _totemRangeEnabled.Value = oldTotemRange; _outlineHoverEnabled.Value = oldOutlineHover; _moveWhileActing.Value = oldMoveWhileActing; _movementActions.Value = oldMovementActions; _mouseBorderColor.Value = oldMouseBorder; _toolBorderColor.Value = oldToolBorder; _splitterEnabled.Value = oldSplitter; _splitPercent.Value = oldSplitPercent; _splitMode.Value = oldSplitMode; _splitCount.Value = oldSplitCount; for (int i = 0; i < _actionKeys.Length; i++) _actionKeys[i].Value = oldActions[i]; for (int i = 0; i < _categories.Length; i++) _categories[i].Value = (oldCategories & CategoryValues[i]) != 0; _sceneGroups.Value = oldSceneGroups; _theme.Value = oldTheme; for (int i = 0; i < _menu.Length; i++) _menu[i].Value = oldMenuValues[i]; _walls.Value = oldWalls; _floors.Value = oldFloors; _furniture.Value = oldFurniture; _disabledCrops.Value = oldCrops; throw; }
            finally { _config.SaveOnConfigSet = saveConfig; }
        }
    }
}
