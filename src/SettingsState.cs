/*
 * Keeps the live value of every settings option next to a snapshot of those values as of the last
 * save, so a settings screen can edit them, tell whether anything is unsaved, and roll back. Field
 * initializers and the constructor set the defaults and parse a comma list of disabled crop ids.
 * The constructor then calls MarkSaved, so a new object starts with nothing unsaved. Setter
 * methods clamp numbers and mask flag values to their known bits. BeginCapture and TryBind assign
 * hotkeys one action at a time and refuse keys already in use. IsDirty compares live values with
 * the snapshot, MarkSaved copies live values into it, Revert copies them back, and
 * MarkPositionSaved commits only the window position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QFSW.QC;
using UnityEngine;
using UnityEngine.UI;

namespace MelveLin
{
    // Holds all settings state and window geometry. Pure data/logic - no IMGUI calls.
    internal sealed class SettingsState
    {
        /// <summary>
        /// Starting unread-chat volume on the same 0 to 100 scale that SetUnreadChatVolume clamps
        /// to.
        /// </summary>
        internal const int DefaultUnreadChatVolume = 60;
        /// <summary>
        /// Each _saved field mirrors one live setting as of the last MarkSaved call. IsDirty
        /// compares against these fields and Revert copies them back. MenuWasOpen,
        /// StartupMenuHandled and Capturing have no mirror, so changing them never makes IsDirty
        /// true and Revert leaves them as they are.
        /// </summary>
        private bool _savedRememberMenuPosition;
        private BorderTint _savedPlannerPointTint;
        private float _savedPlannerPreviewOpacity;
        private bool _savedPlannerEnabled;
        private BorderTint _savedPlannerBorderTint;
        internal bool BorderEnabled;
        private bool _savedTotemRangeEnabled;
        internal bool OutlineHoverEnabled;
        private bool _savedOutlineHoverEnabled;
        internal bool MoveWhileActing;
        private int _savedMovementActions;
        private bool _savedMoveWhileActing;
        private BorderTint _savedMouseBorderTint;
        private BorderTint _savedToolBorderTint;
        private bool _savedBorderEnabled;
        internal bool StartupMenuHandled;
        internal bool GoodnightPreviewEnabled;
        internal int GoodnightRole;
        private bool _savedGoodnightPreviewEnabled;
        private int _savedGoodnightRole;
        internal bool AfkBedRestEnabled;
        private bool _savedAfkBedRestEnabled;
        internal bool SharedBedsEnabled;
        private bool _savedSharedBedsEnabled;
        internal bool StoragePickupEnabled;
        private bool _savedStoragePickupEnabled;
        private bool _savedChestTabsEnabled;
        private bool _savedTransferSimilarAndAffinity;
        internal bool HardwareStoreSearchEnabled;
        private bool _savedHardwareStoreSearchEnabled;
        private bool _savedUnreadChatBadgeEnabled;
        private bool _savedUnreadChatSoundEnabled;
        private int _savedUnreadChatVolume;
        internal bool MapFastTravelEnabled;
        private bool _savedMapFastTravelEnabled;
        internal bool BarnFlooringEnabled;
        private bool _savedBarnFlooringEnabled;
        internal bool AllowSitting;
        private bool _savedAllowSitting;
        private bool _savedOnlineEventsSyncEnabled;
        private bool _savedNpcSettingsEnabled;
        private bool _savedPlayerInteractionEnabled;
        private bool _savedPlayerMarriageEnabled;
        private bool _savedPlayerGiftsEnabled;
        internal bool GoldGiftingEnabled;
        private bool _savedGoldGiftingEnabled;
        private bool _savedBirthdayEventsEnabled;
        private bool _savedWeddingEventsEnabled;
        private bool _savedAutomationEnabled;
        internal bool AutomationHostOnlyLinks;
        private bool _savedAutomationHostOnlyLinks;
        private bool _savedAutomationTransferNotices;
        internal bool AutomationAllowStations;
        private bool _savedAutomationAllowStations;
        private bool _savedSplitterEnabled;
        private int _savedSplitPercent;
        private StackSplitMode _savedSplitMode;
        private int _savedSplitCount;
        private bool _savedActionsEnabled;
        private bool _savedShowOnStartup;
        private SceneGroup _savedSceneGroups;
        private MenuPreferences _savedMenu;
        private InteriorSection _savedInteriorSections;
        private int _savedSettingsKey;
        private int _savedToggleKey;
        private TooltipCategory _savedCategories;
        /// <summary>
        /// Changed only by TryBind or Revert, so a new key always passes the conflict checks first.
        /// Key 0 means no key is bound.
        /// </summary>
        internal int SettingsKey { get; private set; }
        internal int ToggleKey { get; private set; }
        internal TooltipCategory Categories { get; private set; }
        internal HotkeyAction Capturing { get; private set; }
        internal InteriorSection InteriorSections { get; private set; }
        /// <summary>
        /// Returns Categories unchanged; it is a separate read point from the raw mask.
        /// </summary>
        internal TooltipCategory EffectiveCategories
        {
            get { return Categories; }
        }
        internal SceneGroup SceneGroups { get; private set; }
        internal MenuPreferences Menu { get; private set; }
        internal bool OpenOnStartup
        {
            // When the menu position is remembered, the last open or closed state decides whether
            // the menu opens at startup. Otherwise the ShowOnStartup choice decides.
            get { return RememberMenuPosition ? MenuWasOpen : ShowOnStartup; }
        }
        /// <summary>
        /// Builds a new BorderTint on each read. It seeds PlannerPointTint and can be used to reset
        /// that value.
        /// </summary>
        internal static BorderTint DefaultPlannerPointTint
        {
            get { return new BorderTint(1f, 0.8f, 0.25f, 1f); }
        }
        internal float PlannerPreviewOpacity { get; private set; }

        internal void SetPlannerPreviewOpacity(float value)
        {
            // Limit clamps to 0.1..1 and turns NaN or infinity into 0.4, the constructor's
            // default. For example, 1.5 becomes 1, 0.05 becomes 0.1, and NaN becomes 0.4.
            PlannerPreviewOpacity = Limit(value, 0.1f, 1f, 0.4f);
        }

        internal bool AllowsMovement(HotkeyAction action)
        {
            // Tests the action's bit in the MovementActions mask. Any nonzero overlap counts as
            // allowed.
            return 0 != (MovementActions & ActionCatalog.MovementBit(action));
        }

        internal void SetMovementAction(HotkeyAction action, bool enabled)
        {
            int bit = ActionCatalog.MovementBit(action);
            // Sets or clears only this action's bit and leaves the others as they are. Masking
            // with AllMovementActions then drops any bit outside the known movement set.
            int actions = enabled ? MovementActions | bit : MovementActions & ~bit;
            MovementActions = actions & ActionCatalog.AllMovementActions;
        }
        internal int SplitPercent { get; private set; }
        internal StackSplitMode SplitMode { get; private set; }
        internal int SplitCount { get; private set; }

        /// <summary>
        /// Uses every interior section and an empty crop list. "".Split yields one empty entry,
        /// which fails to parse, so no crop starts disabled.
        /// </summary>
        internal SettingsState(int settingsKey, int toggleKey, TooltipCategory categories)
            : this(settingsKey, toggleKey, categories, InteriorSection.All, string.Empty)
        {
        }

        /// <summary>
        /// These initializers run before either constructor body, so the MarkSaved call at the end
        /// of construction records them as the saved state.
        /// </summary>
        internal bool ShowOnStartup = true;
        internal bool RememberMenuPosition = true;
        internal bool MenuWasOpen = true;
        internal bool PlannerEnabled = true;
        internal BorderTint PlannerBorderTint = BorderTint.Native;
        internal BorderTint PlannerPointTint = DefaultPlannerPointTint;
        internal bool TotemRangeEnabled = true;
        internal int MovementActions = ActionCatalog.AllMovementActions;
        internal BorderTint MouseBorderTint = BorderTint.Native;
        internal BorderTint ToolBorderTint = BorderTint.Native;
        internal bool ChestTabsEnabled = true;
        internal bool TransferSimilarAndAffinity = true;
        internal bool UnreadChatBadgeEnabled = true;
        internal bool UnreadChatSoundEnabled = true;
        internal int UnreadChatVolume = DefaultUnreadChatVolume;
        internal bool OnlineEventsSyncEnabled = true;
        internal bool NpcSettingsEnabled = true;
        internal bool PlayerInteractionEnabled = true;
        internal bool PlayerMarriageEnabled = true;
        internal bool PlayerGiftsEnabled = true;
        internal bool BirthdayEventsEnabled = true;
        internal bool WeddingEventsEnabled = true;
        internal bool ActionsEnabled = true;
        internal bool AutomationEnabled = true;
        internal bool AutomationTransferNotices = true;
        internal bool SplitterEnabled = true;
        /// <summary>
        /// Maps each shortcut action to its key, with 0 meaning unassigned. The constructor adds
        /// one entry per shortcut. KeyFor, IsDirty, MarkSaved and Revert index this map directly
        /// and expect those entries to exist.
        /// </summary>
        private readonly Dictionary<HotkeyAction, int> _actionKeys = new Dictionary<HotkeyAction, int>();
        private readonly Dictionary<HotkeyAction, int> _savedActionKeys = new Dictionary<HotkeyAction, int>();
        /// <summary>
        /// Crops are on by default, so only the seed ids switched off are stored. Ids are always
        /// positive.
        /// </summary>
        private readonly HashSet<int> _disabledCrops = new HashSet<int>();
        private readonly HashSet<int> _savedDisabledCrops = new HashSet<int>();

        internal SettingsState(
            int settingsKey, int toggleKey, TooltipCategory categories,
            InteriorSection interiorSections, string disabledCrops)
        {
            SettingsKey = settingsKey;
            ToggleKey = toggleKey;
            // Masking with All drops any stray bits in the incoming value, as the Set methods do
            // later.
            Categories = categories & TooltipCategory.All;
            SceneGroups = SceneGroup.None;
            Menu = MenuPreferences.Default;
            PlannerPreviewOpacity = 0.4f;
            SplitPercent = 25;
            SplitCount = 25;
            InteriorSections = interiorSections & InteriorSection.All;
            // Gives every shortcut an unbound entry, so later reads of _actionKeys and
            // _savedActionKeys by shortcut never miss.
            foreach (HotkeyAction action in ActionCatalog.Shortcuts)
            {
                _actionKeys[action] = 0;
            }
            // StringSplitOptions.None keeps empty pieces. Those pieces fail TryParse and are
            // skipped, as are zero, negative and non-numeric ids. For example, "12, 7,,-3,abc,7"
            // disables 12 and 7 only, because the HashSet absorbs the repeated 7.
            string[] cropIds = (disabledCrops ?? string.Empty).Split(
                new char[] { ',' }, StringSplitOptions.None);
            for (int i = 0; i < cropIds.Length; i++)
            {
                int seedId;
                if (int.TryParse(
                    cropIds[i].Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out seedId) && 0 < seedId)
                {
                    _disabledCrops.Add(seedId);
                }
            }
            // Must come last. It records the defaults and parsed values as saved and fills
            // _savedActionKeys, which the IsDirty loop indexes.
            MarkSaved();
        }

        /// <summary>
        /// Returns true at the first live value that differs from its snapshot. Floats are compared
        /// exactly, tints and menu preferences through Same, and crops as sets, so order does not
        /// matter.
        /// </summary>
        internal bool IsDirty
        {
            get
            {
                if (StoragePickupEnabled != _savedStoragePickupEnabled) return true;
                if (ChestTabsEnabled != _savedChestTabsEnabled) return true;
                if (TransferSimilarAndAffinity != _savedTransferSimilarAndAffinity) return true;
                if (HardwareStoreSearchEnabled != _savedHardwareStoreSearchEnabled) return true;
                if (UnreadChatBadgeEnabled != _savedUnreadChatBadgeEnabled ||
                    UnreadChatSoundEnabled != _savedUnreadChatSoundEnabled ||
                    UnreadChatVolume != _savedUnreadChatVolume) return true;
                if (MapFastTravelEnabled != _savedMapFastTravelEnabled) return true;
                if (BarnFlooringEnabled != _savedBarnFlooringEnabled) return true;
                if (AllowSitting != _savedAllowSitting) return true;
                if (!PlannerPointTint.Same(_savedPlannerPointTint) ||
                    PlannerPreviewOpacity != _savedPlannerPreviewOpacity ||
                    PlannerEnabled != _savedPlannerEnabled ||
                    !PlannerBorderTint.Same(_savedPlannerBorderTint) ||
                    !MouseBorderTint.Same(_savedMouseBorderTint) ||
                    !ToolBorderTint.Same(_savedToolBorderTint) ||
                    NpcSettingsEnabled != _savedNpcSettingsEnabled || PlayerMarriageEnabled != _savedPlayerMarriageEnabled ||
                    PlayerInteractionEnabled != _savedPlayerInteractionEnabled ||
                    PlayerGiftsEnabled != _savedPlayerGiftsEnabled ||
                    GoldGiftingEnabled != _savedGoldGiftingEnabled ||
                    OnlineEventsSyncEnabled != _savedOnlineEventsSyncEnabled ||
                    WeddingEventsEnabled != _savedWeddingEventsEnabled || BirthdayEventsEnabled != _savedBirthdayEventsEnabled) return true;
                if (GoodnightPreviewEnabled != _savedGoodnightPreviewEnabled ||
                    GoodnightRole != _savedGoodnightRole) return true;
                if (AfkBedRestEnabled != _savedAfkBedRestEnabled ||
                    SharedBedsEnabled != _savedSharedBedsEnabled) return true;
                if (OutlineHoverEnabled != _savedOutlineHoverEnabled) return true;
                if (AutomationEnabled != _savedAutomationEnabled ||
                    AutomationHostOnlyLinks != _savedAutomationHostOnlyLinks ||
                    AutomationAllowStations != _savedAutomationAllowStations ||
                    AutomationTransferNotices != _savedAutomationTransferNotices) return true;
                if (TotemRangeEnabled != _savedTotemRangeEnabled ||
                    MovementActions != _savedMovementActions ||
                    MoveWhileActing != _savedMoveWhileActing ||
                    BorderEnabled != _savedBorderEnabled ||
                    ActionsEnabled != _savedActionsEnabled ||
                    ShowOnStartup != _savedShowOnStartup ||
                    RememberMenuPosition != _savedRememberMenuPosition ||
                    SplitterEnabled != _savedSplitterEnabled ||
                    SplitPercent != _savedSplitPercent ||
                    SplitMode != _savedSplitMode ||
                    SplitCount != _savedSplitCount) return true;
                // Each shortcut is looked up in both maps, which relies on MarkSaved having copied
                // every shortcut into _savedActionKeys.
                foreach (HotkeyAction action in ActionCatalog.Shortcuts)
                {
                    if (_actionKeys[action] != _savedActionKeys[action]) return true;
                }
                return SettingsKey != _savedSettingsKey ||
                    ToggleKey != _savedToggleKey ||
                    Categories != _savedCategories ||
                    SceneGroups != _savedSceneGroups ||
                    !Menu.Same(_savedMenu) ||
                    InteriorSections != _savedInteriorSections ||
                    !_disabledCrops.SetEquals(_savedDisabledCrops);
            }
        }

        /// <summary>
        /// Sets or clears the given bits, then keeps only bits inside SceneGroup.All.
        /// </summary>
        internal void SetSceneGroup(SceneGroup group, bool enabled)
        {
            int groups = enabled ? (int)SceneGroups | (int)group : (int)SceneGroups & ~(int)group;
            SceneGroups = (SceneGroup)(groups & (int)SceneGroup.All);
        }

        /// <summary>
        /// True if any bit of the given group is on, so a combined mask counts as included when
        /// even one of its bits is set.
        /// </summary>
        internal bool IncludesSceneGroup(SceneGroup group)
        {
            return 0 != (SceneGroups & group);
        }

        internal void SetSplitPercent(int value)
        {
            // Clamps to 1..99, so 0 becomes 1 and 150 becomes 99.
            SplitPercent = Math.Max(1, Math.Min(99, value));
        }

        internal void SetSplitMode(StackSplitMode value)
        {
            // Any value other than FixedAmount, including an undefined enum value, is stored as
            // Percentage.
            SplitMode = value == StackSplitMode.FixedAmount
                ? StackSplitMode.FixedAmount
                : StackSplitMode.Percentage;
        }

        internal void SetSplitCount(int value)
        {
            // At least 1 with no upper bound. For example, 0 or -5 becomes 1.
            SplitCount = Math.Max(1, value);
        }

        internal void SetUnreadChatVolume(int value)
        {
            // Clamps to 0..100. Assigning the public field directly skips this clamp.
            UnreadChatVolume = Math.Max(0, Math.Min(100, value));
        }

        /// <summary>
        /// Clamps each field of the incoming preferences, then stores them. Non-finite floats fall
        /// back to the listed defaults. For example, a Width of 100 becomes 240 and a FontScale of
        /// NaN becomes 1.
        /// </summary>
        internal void SetMenu(MenuPreferences value)
        {
            value.X = Limit(value.X, 0f, 20000f, 18f);
            value.Y = Limit(value.Y, 0f, 20000f, 20f);
            value.Width = Limit(value.Width, 240f, 20000f, 360f);
            value.Height = Limit(value.Height, 220f, 20000f, 560f);
            value.FontScale = Limit(value.FontScale, 0.8f, 1.6f, 1f);
            value.Opacity = Limit(value.Opacity, 0.3f, 1f, 0.96f);
            // Theme is an index clamped to 0..2. For example, -1 becomes 0 and 5 becomes 2.
            value.Theme = Math.Max(0, Math.Min(2, value.Theme));
            Menu = value;
        }

        /// <summary>
        /// Returns the fallback for NaN or positive or negative infinity, and otherwise clamps to
        /// the range. Math.Min and Math.Max alone would let NaN through.
        /// </summary>
        private static float Limit(float value, float min, float max, float fallback)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return fallback;
            }
            return Math.Max(min, Math.Min(max, value));
        }

        internal bool IncludesInterior(InteriorSection section)
        {
            return 0 != (InteriorSections & section);
        }

        /// <summary>
        /// Works like SetSceneGroup: it sets or clears the bits, then masks them to
        /// InteriorSection.All.
        /// </summary>
        internal void SetInterior(InteriorSection section, bool enabled)
        {
            int sections = enabled
                ? (int)InteriorSections | (int)section
                : (int)InteriorSections & ~(int)section;
            InteriorSections = (InteriorSection)(sections & (int)InteriorSection.All);
        }

        /// <summary>
        /// A crop counts as included unless it was disabled. Unknown ids, and zero or negative ids
        /// that can never enter the set, return true.
        /// </summary>
        internal bool IncludesCrop(int seedId)
        {
            return !_disabledCrops.Contains(seedId);
        }

        internal void SetCrop(int seedId, bool enabled)
        {
            // Ignores ids of zero or below, the same rule the constructor's parser applies. This
            // keeps the set and its text form in step.
            if (0 >= seedId)
            {
                return;
            }
            if (enabled)
            {
                _disabledCrops.Remove(seedId);
            }
            else
            {
                _disabledCrops.Add(seedId);
            }
        }

        /// <summary>
        /// Writes the ascending, comma-separated text form that the constructor parses back. For
        /// example, {30, 5, 12} becomes "5,12,30", and an empty set becomes an empty string.
        /// </summary>
        internal string DisabledCropIds()
        {
            List<int> seedIds = new List<int>(_disabledCrops);
            seedIds.Sort();
            return string.Join(",", seedIds.ConvertAll(delegate(int id)
            {
                return id.ToString(CultureInfo.InvariantCulture);
            }).ToArray());
        }

        internal bool Includes(TooltipCategory category)
        {
            return 0 != (Categories & category);
        }

        internal void SetCategory(TooltipCategory category, bool enabled)
        {
            // Sets or clears the category bits, then masks them to TooltipCategory.All.
            int next = enabled ? (int)Categories | (int)category : (int)Categories & ~(int)category;
            Categories = (TooltipCategory)(next & (int)TooltipCategory.All);
        }

        /// <summary>
        /// Only one action is captured at a time. A new call replaces the previous one, and the
        /// next TryBind applies to this action.
        /// </summary>
        internal void BeginCapture(HotkeyAction action)
        {
            Capturing = action;
        }

        internal void CancelCapture()
        {
            Capturing = HotkeyAction.None;
        }

        /// <summary>
        /// Tooltips and Settings read their own properties. Any other action is looked up in
        /// _actionKeys, which holds only ActionCatalog.Shortcuts entries, so an action outside that
        /// list throws KeyNotFoundException.
        /// </summary>
        internal int KeyFor(HotkeyAction action)
        {
            if (HotkeyAction.Tooltips == action)
            {
                return ToggleKey;
            }
            if (HotkeyAction.Settings == action)
            {
                return SettingsKey;
            }
            return _actionKeys[action];
        }

        /// <summary>
        /// Only shortcut actions can be cleared here, so the settings and tooltip keys cannot be
        /// unassigned this way. Clearing an action that is being captured also ends the capture.
        /// </summary>
        internal void Unassign(HotkeyAction action)
        {
            if (!ActionCatalog.IsShortcut(action))
            {
                return;
            }
            _actionKeys[action] = 0;
            if (Capturing == action)
            {
                CancelCapture();
            }
        }

        // Tries to take the captured key; returns false and sets the reason when held by another action.
        internal bool TryBind(int key, out string error)
        {
            error = null;
            // Returns false with a null error when no capture is in progress, so callers can tell
            // "nothing to bind" apart from a rejected key.
            if (HotkeyAction.None == Capturing)
            {
                return false;
            }
            // Key 0 means unbinding. The settings action must keep a key, but the other checks
            // skip key 0, so any other action may be left unbound.
            if (HotkeyAction.Settings == Capturing && 0 == key)
            {
                error = "The settings menu needs a hotkey.";
            }
            if (0 != key && HotkeyAction.Settings != Capturing && key == SettingsKey)
            {
                error = "That key opens the settings menu.";
            }
            if (0 != key && HotkeyAction.Tooltips != Capturing && key == ToggleKey)
            {
                error = "That key toggles the tooltip overlay.";
            }
            // The checks overwrite one another, so the reported reason comes from the last
            // conflict found. For example, a key bound to both the settings menu and a shortcut
            // reports the shortcut.
            foreach (HotkeyAction action in ActionCatalog.Shortcuts)
            {
                if (0 != key && action != Capturing && key == _actionKeys[action])
                {
                    error = "That key is already assigned to " + ActionCatalog.Name(action) + ".";
                }
            }
            // On a conflict, capture stays active so the next key press can be tried against the
            // same action.
            if (null != error)
            {
                return false;
            }
            // Settings and Tooltips keys live in properties rather than in the shortcut map, so
            // the captured action decides where the key is stored.
            if (HotkeyAction.Settings == Capturing)
            {
                SettingsKey = key;
            }
            else if (HotkeyAction.Tooltips == Capturing)
            {
                ToggleKey = key;
            }
            else
            {
                _actionKeys[Capturing] = key;
            }
            CancelCapture();
            return true;
        }

        /// <summary>
        /// Copies every tracked live value into its _saved mirror, after which IsDirty is false.
        /// </summary>
        internal void MarkSaved()
        {
            _savedRememberMenuPosition = RememberMenuPosition;
            _savedPlannerPointTint = PlannerPointTint;
            _savedPlannerPreviewOpacity = PlannerPreviewOpacity;
            _savedPlannerEnabled = PlannerEnabled;
            _savedPlannerBorderTint = PlannerBorderTint;
            _savedBorderEnabled = BorderEnabled;
            _savedTotemRangeEnabled = TotemRangeEnabled;
            _savedOutlineHoverEnabled = OutlineHoverEnabled;
            _savedMoveWhileActing = MoveWhileActing;
            _savedMovementActions = MovementActions;
            _savedMouseBorderTint = MouseBorderTint;
            _savedToolBorderTint = ToolBorderTint;
            _savedSplitterEnabled = SplitterEnabled;
            _savedSplitPercent = SplitPercent;
            _savedSplitMode = SplitMode;
            _savedSplitCount = SplitCount;
            _savedShowOnStartup = ShowOnStartup;
            _savedSettingsKey = SettingsKey;
            _savedActionsEnabled = ActionsEnabled;
            _savedGoodnightPreviewEnabled = GoodnightPreviewEnabled;
            _savedGoodnightRole = GoodnightRole;
            _savedAfkBedRestEnabled = AfkBedRestEnabled;
            _savedSharedBedsEnabled = SharedBedsEnabled;
            _savedStoragePickupEnabled = StoragePickupEnabled;
            _savedChestTabsEnabled = ChestTabsEnabled;
            _savedTransferSimilarAndAffinity = TransferSimilarAndAffinity;
            _savedHardwareStoreSearchEnabled = HardwareStoreSearchEnabled;
            _savedUnreadChatBadgeEnabled = UnreadChatBadgeEnabled;
            _savedUnreadChatSoundEnabled = UnreadChatSoundEnabled;
            _savedUnreadChatVolume = UnreadChatVolume;
            _savedMapFastTravelEnabled = MapFastTravelEnabled;
            _savedBarnFlooringEnabled = BarnFlooringEnabled;
            _savedAllowSitting = AllowSitting;
            _savedOnlineEventsSyncEnabled = OnlineEventsSyncEnabled;
            _savedBirthdayEventsEnabled = BirthdayEventsEnabled;
            _savedWeddingEventsEnabled = WeddingEventsEnabled;
            _savedNpcSettingsEnabled = NpcSettingsEnabled;
            _savedPlayerInteractionEnabled = PlayerInteractionEnabled;
            _savedPlayerMarriageEnabled = PlayerMarriageEnabled;
            _savedPlayerGiftsEnabled = PlayerGiftsEnabled;
            _savedGoldGiftingEnabled = GoldGiftingEnabled;
            _savedAutomationEnabled = AutomationEnabled;
            _savedAutomationHostOnlyLinks = AutomationHostOnlyLinks;
            _savedAutomationAllowStations = AutomationAllowStations;
            _savedAutomationTransferNotices = AutomationTransferNotices;
            foreach (HotkeyAction action in ActionCatalog.Shortcuts)
            {
                _savedActionKeys[action] = _actionKeys[action];
            }
            _savedToggleKey = ToggleKey;
            _savedCategories = Categories;
            _savedSceneGroups = SceneGroups;
            _savedMenu = Menu;
            _savedInteriorSections = InteriorSections;
            // Copies into the existing saved set rather than keeping a reference to the live one,
            // so later SetCrop calls cannot change the snapshot.
            _savedDisabledCrops.Clear();
            _savedDisabledCrops.UnionWith(_disabledCrops);
        }

        /// <summary>
        /// Assigns the saved values straight back without running the setters' clamps. It restores
        /// the crop set contents and ends any hotkey capture, so a pending binding cannot outlive
        /// the rollback.
        /// </summary>
        internal void Revert()
        {
            RememberMenuPosition = _savedRememberMenuPosition;
            PlannerPointTint = _savedPlannerPointTint;
            PlannerPreviewOpacity = _savedPlannerPreviewOpacity;
            PlannerEnabled = _savedPlannerEnabled;
            PlannerBorderTint = _savedPlannerBorderTint;
            BorderEnabled = _savedBorderEnabled;
            TotemRangeEnabled = _savedTotemRangeEnabled;
            OutlineHoverEnabled = _savedOutlineHoverEnabled;
            MoveWhileActing = _savedMoveWhileActing;
            MovementActions = _savedMovementActions;
            MouseBorderTint = _savedMouseBorderTint;
            ToolBorderTint = _savedToolBorderTint;
            SplitterEnabled = _savedSplitterEnabled;
            SplitPercent = _savedSplitPercent;
            SplitMode = _savedSplitMode;
            SplitCount = _savedSplitCount;
            ShowOnStartup = _savedShowOnStartup;
            SettingsKey = _savedSettingsKey;
            ActionsEnabled = _savedActionsEnabled;
            GoodnightPreviewEnabled = _savedGoodnightPreviewEnabled;
            GoodnightRole = _savedGoodnightRole;
            AfkBedRestEnabled = _savedAfkBedRestEnabled;
            SharedBedsEnabled = _savedSharedBedsEnabled;
            StoragePickupEnabled = _savedStoragePickupEnabled;
            ChestTabsEnabled = _savedChestTabsEnabled;
            TransferSimilarAndAffinity = _savedTransferSimilarAndAffinity;
            HardwareStoreSearchEnabled = _savedHardwareStoreSearchEnabled;
            UnreadChatBadgeEnabled = _savedUnreadChatBadgeEnabled;
            UnreadChatSoundEnabled = _savedUnreadChatSoundEnabled;
            UnreadChatVolume = _savedUnreadChatVolume;
            MapFastTravelEnabled = _savedMapFastTravelEnabled;
            BarnFlooringEnabled = _savedBarnFlooringEnabled;
            AllowSitting = _savedAllowSitting;
            OnlineEventsSyncEnabled = _savedOnlineEventsSyncEnabled;
            BirthdayEventsEnabled = _savedBirthdayEventsEnabled;
            WeddingEventsEnabled = _savedWeddingEventsEnabled;
            NpcSettingsEnabled = _savedNpcSettingsEnabled;
            PlayerInteractionEnabled = _savedPlayerInteractionEnabled;
            PlayerMarriageEnabled = _savedPlayerMarriageEnabled;
            PlayerGiftsEnabled = _savedPlayerGiftsEnabled;
            GoldGiftingEnabled = _savedGoldGiftingEnabled;
            AutomationEnabled = _savedAutomationEnabled;
            AutomationHostOnlyLinks = _savedAutomationHostOnlyLinks;
            AutomationAllowStations = _savedAutomationAllowStations;
            AutomationTransferNotices = _savedAutomationTransferNotices;
            foreach (HotkeyAction action in ActionCatalog.Shortcuts)
            {
                _actionKeys[action] = _savedActionKeys[action];
            }
            ToggleKey = _savedToggleKey;
            Categories = _savedCategories;
            SceneGroups = _savedSceneGroups;
            Menu = _savedMenu;
            InteriorSections = _savedInteriorSections;
            _disabledCrops.Clear();
            _disabledCrops.UnionWith(_savedDisabledCrops);
            CancelCapture();
        }

        /// <summary>
        /// Commits only the menu's X and Y to the snapshot. Any other menu change, and every other
        /// setting, keeps its saved value.
        /// </summary>
        internal void MarkPositionSaved()
        {
            _savedMenu.X = Menu.X;
            _savedMenu.Y = Menu.Y;
        }
    }
}
