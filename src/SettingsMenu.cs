/*
 * Draws the mod's settings window each frame through the DearGui bindings to Dear ImGui. It reads
 * every option from a shared SettingsState and writes the user's edits straight back to it. Draw
 * picks and pushes a colour theme, clamps and restores the window geometry, then lays out
 * collapsible sections. Each widget returns the new value, which replaces the stored one. Options
 * owned by a host come from optional delegate fields, which fall back to local state when null.
 * Key capture and unlinking are handed back through callbacks, and the bottom bar saves through
 * SettingsConfig or reverts the state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace MelveLin;

internal sealed partial class SettingsMenu
{
    /// <summary>
    /// Style colour slots that the gray theme overrides, paired by position with GrayColors; both
    /// arrays hold twelve entries, and PushTheme walks them together, so an entry added to one must
    /// be added to the other at the same index.
    /// </summary>
    static readonly int[] GrayIndices =
    {
        2, 7, 8, 9, 10, 11, 12, 18, 21, 24, 25, 26
    };

    /// <summary>
    /// Colours pushed over the dark base style when Theme is 0, in the same order as GrayIndices;
    /// two adjacent slots share Rgb(51, 53, 54).
    /// </summary>
    static readonly DearGui.Vec4[] GrayColors =
    {
        Rgb(27, 26, 29),
        Rgb(53, 54, 61),
        Rgb(75, 77, 82),
        Rgb(90, 92, 98),
        Rgb(100, 100, 100),
        Rgb(139, 139, 139),
        Rgb(80, 80, 80),
        Rgb(180, 183, 187),
        Rgb(51, 53, 54),
        Rgb(51, 53, 54),
        Rgb(72, 74, 76),
        Rgb(90, 92, 94)
    };

    /// <summary>
    /// Shared settings model: Draw reads every widget's value from it and writes every change back
    /// to it in the same frame.
    /// </summary>
    private readonly SettingsState _state;
    /// <summary>
    /// Used only by the Save settings button, which persists the current state.
    /// </summary>
    private readonly SettingsConfig _config;
    /// <summary>
    /// Called when a binding button is clicked, to start listening for a new key for that action;
    /// the state's Capturing value then drives the button labels and status text.
    /// </summary>
    private readonly Action<HotkeyAction> _capture;
    /// <summary>
    /// Fixed UTF-8 buffer that ImGui edits in place for the crop search box; ImGui keeps it
    /// NUL-terminated, so at most 127 bytes of text fit.
    /// </summary>
    private readonly byte[] _search = new byte[128];
    /// <summary>
    /// Decoded copy of _search, refreshed only on frames where the input box reports an edit, so
    /// the crop filter does not re-decode the buffer every frame.
    /// </summary>
    private string _searchText = string.Empty;
    /// <summary>
    /// Geometry the state held at the end of the previous Draw; comparing against it detects
    /// changes made outside the window, such as Revert or the reset button, so they can be forced
    /// onto the ImGui window.
    /// </summary>
    private MenuPreferences _lastMenu;
    /// <summary>
    /// False until the first Draw completes, which forces the stored position and size onto the
    /// window on the first frame.
    /// </summary>
    private bool _positioned;
    /// <summary>
    /// Messages shown at the top of the options list; the sorted dictionary makes them appear in
    /// key order, and a key can hold only one message.
    /// </summary>
    internal readonly SortedDictionary<string, string> FeatureWarnings =
        new SortedDictionary<string, string>();
    /// <summary>
    /// Status line shown at the bottom when no key is being captured; it stays until replaced, and
    /// when null a default reminder to save is shown.
    /// </summary>
    internal string Message;
    internal string ActionStatus;
    /// <summary>
    /// Each *Unavailable field, when not null, is printed at the top of its section above the
    /// enable checkbox.
    /// </summary>
    internal string ActionsUnavailable;
    internal string SplitterUnavailable;
    internal string PlannerUnavailable;
    internal string AutomationUnavailable;
    /// <summary>
    /// The delegates below are optional; when null, Draw substitutes values built from local state
    /// so the sections still work without a host connection.
    /// </summary>
    internal Func<AutomationLinkRow[]> AutomationLinks;
    internal Func<AutomationPermission> AutomationPermissions;
    internal Func<OnlineEventsUi> OnlineEventsSettings;
    internal Func<NpcSettingsUi> NpcSettingsOptions;
    internal Action<string> UnlinkAutomation;
    /// <summary>
    /// Static table of item rectangles keyed by label, shared by every instance and filled only by
    /// Record when UI_VERIFY is defined.
    /// </summary>
    internal static readonly Dictionary<string, DearGui.Vec4> ItemRects =
        new Dictionary<string, DearGui.Vec4>();

    internal SettingsMenu(
        SettingsState state,
        SettingsConfig config,
        Action<HotkeyAction> capture)
    {
        _state = state;
        _config = config;
        _capture = capture;
    }

    /// <summary>
    /// Reset to false at the start of every Draw and set true only while the Crops header is
    /// expanded, so the owner can tell whether the crop catalog was shown this frame.
    /// </summary>
    internal bool RequestsCropCatalog { get; private set; }

    /// <summary>
    /// open is ImGui's close flag passed by reference: the title-bar close button clears it.
    /// screenWidth and screenHeight bound the window so it stays on screen.
    /// </summary>
    internal void Draw(ref byte open, int screenWidth, int screenHeight)
    {
        RequestsCropCatalog = false;
        // Working copy of the menu preferences; sliders and buttons below change it and push it
        // back with SetMenu.
        var menu = _state.Menu;
        // The base style is rebuilt every frame, so theme buttons below take effect on the next
        // Draw call; Theme 2 is light, anything else starts from dark.
        if (menu.Theme == 2) DearGui.igStyleColorsLight(IntPtr.Zero);
        else DearGui.igStyleColorsDark(IntPtr.Zero);
        // Number of colours pushed, which must be popped after igEnd to keep ImGui's style stack
        // balanced.
        var themeColors = PushTheme(menu.Theme);
        // Limits leave a 4-pixel margin on each side but never go below the 240 by 220 minimum; on
        // a 1920 by 1080 screen a stored width of 2000 becomes 1912.
        float maxWidth = Math.Max(240, screenWidth - 8);
        float maxHeight = Math.Max(220, screenHeight - 8);
        float width = Math.Min(menu.Width, maxWidth);
        float height = Math.Min(menu.Height, maxHeight);
        // Clamps the left edge so the whole window stays inside the margin: a 360-wide window
        // stored at X 1800 on a 1920-wide screen moves to 1556. On a screen too small for the
        // window the Max pins it at 4.
        float x = Math.Max(4f, Math.Min(menu.X, screenWidth - width - 4f));
        float y = Math.Max(4f, Math.Min(menu.Y, screenHeight - height - 4f));
        // Forces geometry on the first frame, when the stored preferences changed since last
        // frame, or when clamping altered them; otherwise ImGui keeps control so dragging and
        // resizing are not overridden every frame.
        bool reposition = !_positioned ||
            menu.X != _lastMenu.X || menu.Y != _lastMenu.Y ||
            menu.Width != _lastMenu.Width || menu.Height != _lastMenu.Height ||
            x != menu.X || y != menu.Y || width != menu.Width || height != menu.Height;
        if (reposition)
        {
            // Condition 1 applies the position and size unconditionally for this frame only.
            DearGui.igSetNextWindowPos(new DearGui.Vec2(x, y),
                1, default(DearGui.Vec2));
            DearGui.igSetNextWindowSize(new DearGui.Vec2(width, height),
                1);
        }
        // Keeps manual resizing within the same minimum and screen-derived maximum used for
        // clamping.
        DearGui.igSetNextWindowSizeConstraints(
            new DearGui.Vec2(240f, 220f),
            new DearGui.Vec2(maxWidth, maxHeight),
            IntPtr.Zero, IntPtr.Zero);
        // Opacity comes from the transparency slider, so it stays between 0.3 and 1.
        DearGui.igSetNextWindowBgAlpha(menu.Opacity);
        // Text after ### is the window's ID, so the displayed title can change without losing the
        // window's saved identity. igBegin returns zero when the window is collapsed or clipped.
        bool visible = DearGui.igBegin(
            DearGui.Utf8("Brivaria QoL [v0.0.152] Early Access###MelveLinSettings"),
            ref open, 0) != 0;
        DearGui.Vec2 pos, size;
        // Reads back the geometry ImGui settled on after the user's drag or resize, so the state
        // follows the window rather than the other way round.
        DearGui.igGetWindowPos(out pos);
        DearGui.igGetWindowSize(out size);
        menu.X = pos.X;
        menu.Y = pos.Y;
        // A collapsed window reports only its title-bar height, so the size is saved only while
        // expanded; otherwise collapsing would shrink the stored height.
        if (DearGui.igIsWindowCollapsed() == 0)
        {
            menu.Width = size.X;
            menu.Height = size.Y;
        }
        _state.SetMenu(menu);
        // Records the state's copy after SetMenu, so next frame's comparison sees only changes
        // made elsewhere.
        _lastMenu = _state.Menu;
        _positioned = true;

        if (visible)
        {
            Text("Menu key: " + KeyLabel(_state.SettingsKey));
            // A negative height makes the scrolling child stop that many pixels above the window
            // bottom, reserving room for the status lines and Save/Revert row; at FontScale 1.25
            // it leaves 97.5 pixels.
            DearGui.igBeginChild_Str(DearGui.Utf8("Options"),
                new DearGui.Vec2(0f, -78f * menu.FontScale), 0, 0);
            if (FeatureWarnings.Count > 0)
            {
                // Wrap position 0 wraps text at the right edge of the region; every push here is
                // paired with a pop.
                DearGui.igPushTextWrapPos(0f);
                foreach (var warning in FeatureWarnings) Text(warning.Value);
                DearGui.igPopTextWrapPos();
            }
            // Condition 4 makes the Configuration header start expanded only the first time it is
            // shown; afterwards the user's open or closed choice is kept.
            DearGui.igSetNextItemOpen(1, 4);
            if (Header("Configuration"))
            {
                DearGui.igIndent(12f);
                // Show on startup is greyed out while the window remembers its last state, since
                // the remembered open/closed state takes over.
                DearGui.igBeginDisabled((byte)(_state.RememberMenuPosition ? 1 : 0));
                _state.ShowOnStartup = Check("Show on startup", _state.ShowOnStartup);
                DearGui.igEndDisabled();
                // The display text breaks onto two lines on narrow windows; the
                // ###RememberMenuPosition suffix keeps the checkbox ID the same in both layouts.
                _state.RememberMenuPosition = Check("Remember last used settings",
                    _state.RememberMenuPosition,
                    (menu.Width < 330f * menu.FontScale
                        ? "Remember last\nused settings"
                        : "Remember last used settings") + "###RememberMenuPosition");
                DearGui.igPushTextWrapPos(0f);
                Text("Remember open/closed state and window position automatically. "
                    + "When disabled, Show on startup applies; use Save settings for "
                    + "feature changes.");
                DearGui.igPopTextWrapPos();
                Binding("Settings menu", HotkeyAction.Settings, _state.SettingsKey);
                float panelScale = menu.FontScale;
                // The slider shows transparency as a percentage while the state stores opacity:
                // opacity 0.75 shows as 25, and the 0 to 70 range keeps opacity at 0.3 or above.
                float transparency = (1f - menu.Opacity) * 100f;
                // Below 360 pixels per unit of font scale, each slider's label is drawn on its own
                // line and the slider keeps only its ### ID, so the control gets the full width.
                bool vertical = menu.Width < 360f * menu.FontScale;
                if (vertical) Text("Transparency");
                if (DearGui.igSliderFloat(DearGui.Utf8((vertical ? "" :
                    "Transparency") + "###MenuTransparency"),
                    ref transparency, 0f, 70f, DearGui.Utf8("%.0f%%"), 0) != 0)
                {
                    // Converts back, so sliding to 40 stores opacity 0.6.
                    menu.Opacity = 1f - transparency / 100f;
                    _state.SetMenu(menu);
                }
                if (vertical) Text("Font size scale");
                // Font scale is limited to 0.8 to 1.6; every width threshold in this file is
                // multiplied by it, so layouts switch at the same relative width.
                if (DearGui.igSliderFloat(DearGui.Utf8((vertical ? "" :
                    "Font size scale") + "###MenuFontScale"),
                    ref panelScale, 0.8f, 1.6f, DearGui.Utf8("%.2fx"), 0) != 0)
                {
                    menu.FontScale = panelScale;
                    _state.SetMenu(menu);
                }
                if (Header("Window style"))
                {
                    // Theme values are 0 gray, 1 dark and 2 light; only 0 pushes the extra gray
                    // colours.
                    if (Button("Gray theme"))
                    {
                        menu.Theme = 0;
                        _state.SetMenu(menu);
                    }
                    DearGui.igSameLine(0f, -1f);
                    if (Button("Dark"))
                    {
                        menu.Theme = 1;
                        _state.SetMenu(menu);
                    }
                    DearGui.igSameLine(0f, -1f);
                    if (Button("Light"))
                    {
                        menu.Theme = 2;
                        _state.SetMenu(menu);
                    }
                    // Puts back the default geometry; because it changes the stored preferences,
                    // next frame's comparison with _lastMenu forces it onto the window.
                    if (Button("Reset window size and position"))
                    {
                        menu.X = 18f;
                        menu.Y = 20f;
                        menu.Width = 360f;
                        menu.Height = 560f;
                        _state.SetMenu(menu);
                    }
                    Text("Drag the title to move.\nDrag an edge or bottom corner to resize.");
                }
                DearGui.igUnindent(12f);
            }
            if (Header("Tool Tip Overlay"))
            {
                DearGui.igIndent(12f);
                DearGui.igPushTextWrapPos(0f);
                Text("Show names and useful details for hovered objects. "
                    + "Choose the categories and highlights below.");
                DearGui.igPopTextWrapPos();
                // Binding draws the label, a button showing the current key that starts capture,
                // and, for shortcut actions, an Unassign button.
                Binding("Tooltip on / off", HotkeyAction.Tooltips,
                    _state.ToggleKey);
                if (Header("Accessibility"))
                {
                    DearGui.igIndent(12f);
                    DearGui.igPushTextWrapPos(0f);
                    // Three display variants by width, all sharing the ###OutlineHoverEnabled ID
                    // so the checkbox keeps its state as the text reflows.
                    _state.OutlineHoverEnabled = Check(
                        "Show Highlight/Outline Objects or NPC",
                        _state.OutlineHoverEnabled,
                        (menu.Width < 330f * menu.FontScale
                            ? "Show Highlight/\nOutline Objects\nor NPC"
                            : menu.Width < 430f * menu.FontScale
                                ? "Show Highlight/Outline\nObjects or NPC"
                                : "Show Highlight/Outline Objects or NPC")
                            + "###OutlineHoverEnabled");
                    Text("Show native outlines on compatible hovered objects.");
                    _state.TotemRangeEnabled = Check("Show totem range",
                        _state.TotemRangeEnabled);
                    Text("Show a totem or scarecrow's range when hovered.");
                    _state.BorderEnabled = Check("Show Tile Border",
                        _state.BorderEnabled);
                    Text("Highlight hovered farm tiles alongside the normal "
                        + "tool marker.");
                    // BorderColor returns the incoming tint unless the user picked a new colour
                    // this frame, so assigning its result every frame leaves untouched tints as
                    // they are.
                    _state.MouseBorderTint = BorderColor("Mouse border color",
                        _state.MouseBorderTint);
                    _state.ToolBorderTint = BorderColor("Tool border color",
                        _state.ToolBorderTint);
                    Text("Click a color square to change its tint.");
                    if (Button("Reset native colors"))
                    {
                        // Both tints are reset together to BorderTint.Native in one chained
                        // assignment.
                        _state.MouseBorderTint = _state.ToolBorderTint =
                            BorderTint.Native;
                    }
                    DearGui.igPopTextWrapPos();
                    DearGui.igUnindent(12f);
                }
                if (Header("Crops"))
                {
                    Category("All crops", TooltipCategory.Crops);
                    // Marks that the catalog was shown this frame, so the owner knows the crop
                    // list is in use.
                    RequestsCropCatalog = true;
                    // ImGui edits _search in place and returns non-zero only on frames where the
                    // text changed.
                    if (DearGui.igInputText(DearGui.Utf8("Search crops"),
                        _search, new UIntPtr((uint)_search.Length),
                        0, IntPtr.Zero,
                        IntPtr.Zero) != 0)
                    {
                        // Decodes up to the first NUL; if none is found the whole buffer is
                        // decoded.
                        int nul = Array.IndexOf(_search, (byte)0);
                        _searchText = Encoding.UTF8.GetString(_search, 0,
                            nul < 0 ? _search.Length : nul);
                    }
                    DearGui.igIndent(12f);
                    // An empty search matches every crop, since IndexOf with an empty string
                    // returns 0. Matching ignores case, so typing "tom" finds "Tomato".
                    foreach (var crop in CropCatalog.Snapshot())
                    {
                        if (crop.Name.IndexOf(_searchText,
                            StringComparison.CurrentCultureIgnoreCase) >= 0)
                        {
                            // The ##Crop plus seed ID suffix gives each checkbox a unique ID even
                            // if two crops share a name, while only the name is displayed.
                            _state.SetCrop(crop.SeedId, Check(
                                crop.Name + "##Crop" + crop.SeedId,
                                _state.IncludesCrop(crop.SeedId)));
                        }
                    }
                    // Catalog status, when present, is shown under the list.
                    if (CropCatalog.Status != null) Text(CropCatalog.Status);
                    DearGui.igUnindent(12f);
                }
                if (Header("Interior"))
                {
                    Category("All interior", TooltipCategory.Interior);
                    Interior("Walls", InteriorSection.Walls);
                    Interior("Floors", InteriorSection.Floors);
                    Interior("Furniture", InteriorSection.Furniture);
                }
                if (Header("Trees"))
                {
                    Category("All trees", TooltipCategory.Trees);
                }
                if (Header("Interactable Objects"))
                {
                    Category("All interactable objects", TooltipCategory.InteractableObjects);
                }
                if (Header("Decorative Objects"))
                {
                    Category("All decorative objects", TooltipCategory.DecorativeObjects);
                }
                if (Header("NPCs"))
                {
                    Category("All NPCs", TooltipCategory.Npcs);
                }
                if (Header("Houses"))
                {
                    Category("All houses", TooltipCategory.Houses);
                }
                if (Header("Others"))
                {
                    Category("All others", TooltipCategory.Others);
                    // Group and Interior toggle sub-parts of a category through the same
                    // read-then-write pattern as Category.
                    Group("Sun Haven Mines entrance",
                        SceneGroup.MineEntrance);
                    Group("Lamp posts", SceneGroup.LampPosts);
                    Group("Other scenery", SceneGroup.Other);
                }
                if (Header("Environment"))
                {
                    Category("All environment", TooltipCategory.Environment);
                    Group("Ground, terrain and map layers",
                        SceneGroup.Ground);
                    Group("Water and waterfalls", SceneGroup.Water);
                    Group("Grass, foliage and decorative trees",
                        SceneGroup.Vegetation);
                    Group("Cliffs", SceneGroup.Cliffs);
                    Group("Quarry and rocks", SceneGroup.Rocks);
                    Group("Decals", SceneGroup.Decals);
                    Group("Light rays", SceneGroup.Lighting);
                }
                DearGui.igUnindent(12f);
            }
            if (Header("Quick Actions"))
            {
                DearGui.igIndent(12f);
                DearGui.igPushTextWrapPos(0f);
                // Shown above the toggle when the owner has reported why actions cannot run.
                if (ActionsUnavailable != null) Text(ActionsUnavailable);
                _state.ActionsEnabled = Check("Enable Action", _state.ActionsEnabled);
                Text("Use tools and mounts from your hotbar or backpack with shortcuts. "
                    + "Your previous selection is restored afterward.");
                // Every action in ActionCatalog.All gets a binding row; the movement list below
                // shows only the actions that repeat.
                foreach (HotkeyAction action in ActionCatalog.All)
                {
                    Binding(ActionCatalog.Name(action), action, _state.KeyFor(action));
                }
                if (Header("Movement actions"))
                {
                    _state.MoveWhileActing = Check("Move toward mouse",
                        _state.MoveWhileActing);
                    Text("Follow your cursor while holding an enabled action; "
                        + "release to stop. Requires Enable Action; movement keys take priority.");
                    foreach (HotkeyAction action in ActionCatalog.All)
                    {
                        if (!ActionCatalog.Repeats(action)) continue;
                        // The ##Move suffix keeps these checkboxes' IDs apart from other widgets
                        // that use the same action name.
                        _state.SetMovementAction(action, Check(
                            ActionCatalog.Name(action) + "##Move" + action,
                            _state.AllowsMovement(action)));
                    }
                }
                if (Header("Using shortcuts"))
                {
                    Text("Tools: hold to repeat, release to stop.\n"
                        + "Fishing: hold to charge, release to cast; press again to hook or reel.\n"
                        + "Mount: tap to cycle carried mounts, or ride/dismount with one mount.");
                }
                if (Header("Last action"))
                {
                    // Falls back to a default line until an action status has been reported.
                    Text(ActionStatus ?? "No action requested yet.");
                }
                DearGui.igPopTextWrapPos();
                DearGui.igUnindent(12f);
            }
            if (Header("Stack Splitter"))
            {
                DearGui.igIndent(12f);
                DearGui.igPushTextWrapPos(0f);
                if (SplitterUnavailable != null) Text(SplitterUnavailable);
                _state.SplitterEnabled = Check("Enable Stack Splitter", _state.SplitterEnabled);
                Text("Alt + right-click to split a stack in your bag or storage. "
                    + "Hold to repeat; release or move off to stop.");
                // Each radio button is drawn selected when it matches the current mode; clicking
                // switches the mode through SetSplitMode, so only one is ever active.
                if (DearGui.igRadioButton_Bool(DearGui.Utf8("Percentage"),
                    _state.SplitMode == StackSplitMode.Percentage ? (byte)1 : (byte)0) != 0)
                    _state.SetSplitMode(StackSplitMode.Percentage);
                if (DearGui.igRadioButton_Bool(DearGui.Utf8("Fixed items"),
                    _state.SplitMode == StackSplitMode.FixedAmount ? (byte)1 : (byte)0) != 0)
                    _state.SetSplitMode(StackSplitMode.FixedAmount);
                if (_state.SplitMode == StackSplitMode.Percentage)
                {
                    Text("Split amount");
                    int percent = _state.SplitPercent;
                    // Flag 16 keeps typed or dragged values clamped to 1 to 99, so a split always
                    // takes at least one item and leaves one.
                    if (DearGui.igSliderInt(DearGui.Utf8("##SplitPercent"), ref percent,
                        1, 99,
                        DearGui.Utf8("%d%%"), 16) != 0)
                        _state.SetSplitPercent(percent);
                    if (Button("25%")) _state.SetSplitPercent(25);
                    DearGui.igSameLine(0f, -1f);
                    if (Button("50%")) _state.SetSplitPercent(50);
                    // Worked example for the current setting: at 30 percent it reads take 30,
                    // leave 70.
                    Text("100 items: take " + _state.SplitPercent + ", leave "
                        + (100 - _state.SplitPercent) + ".");
                    Text("Always leaves at least one item behind.");
                }
                else
                {
                    Text("Number of items");
                    int count = _state.SplitCount;
                    // Step 0 hides the plus and minus buttons, so the count is typed directly; any
                    // limits are applied by SetSplitCount.
                    if (DearGui.igInputInt(DearGui.Utf8("##SplitCount"), ref count, 0, 0,
                        0) != 0)
                        _state.SetSplitCount(count);
                    if (Button("25 items")) _state.SetSplitCount(25);
                    DearGui.igSameLine(0f, -1f);
                    if (Button("50 items")) _state.SetSplitCount(50);
                    Text("Take up to " + _state.SplitCount + " items.");
                    Text("Takes what's available from a smaller stack.");
                }
                DearGui.igPopTextWrapPos();
                DearGui.igUnindent(12f);
            }
            if (Header("Plot Planner"))
            {
                DearGui.igIndent(12f);
                DearGui.igPushTextWrapPos(0f);
                if (PlannerUnavailable != null) Text(PlannerUnavailable);
                _state.PlannerEnabled = Check("Enable Plot Planner",
                    _state.PlannerEnabled);
                foreach (HotkeyAction action in ActionCatalog.Planner)
                {
                    Binding(ActionCatalog.Name(action), action,
                        _state.KeyFor(action));
                }
                Text("Plan farm plots with a tile outline and live dimensions. "
                    + "Point at each corner and press Start/Add Point; press the "
                    + "last point again to finish.");
                _state.PlannerBorderTint = BorderColor("Plot border color",
                    _state.PlannerBorderTint);
                // Plot and point colours reset to different defaults: the plot border to
                // BorderTint.Native, the point accent to SettingsState.DefaultPlannerPointTint.
                if (Button("Reset plot color"))
                    _state.PlannerBorderTint = BorderTint.Native;
                _state.PlannerPointTint = BorderColor("Point accent color",
                    _state.PlannerPointTint);
                if (Button("Reset point color"))
                    _state.PlannerPointTint = SettingsState.DefaultPlannerPointTint;
                Text("Preview opacity");
                DearGui.igSetNextItemWidth(-1f);
                // Stored as a fraction, shown as a percentage from 10 to 100: a stored 0.5 shows
                // as 50.
                float previewOpacity = _state.PlannerPreviewOpacity * 100f;
                if (DearGui.igSliderFloat(DearGui.Utf8("##PlannerPreviewOpacity"),
                    ref previewOpacity, 10f, 100f, DearGui.Utf8("%.0f%%"),
                    0) != 0)
                    _state.SetPlannerPreviewOpacity(previewOpacity / 100f);
                DearGui.igPopTextWrapPos();
                DearGui.igUnindent(12f);
            }
            if (Header("Automation Chest"))
            {
                DearGui.igIndent(12f);
                DearGui.igPushTextWrapPos(0f);
                if (AutomationUnavailable != null) Text(AutomationUnavailable);
                _state.AutomationEnabled = Check("Enable automation",
                    _state.AutomationEnabled);
                Text("Permission to Link");
                // Without a permission provider the player is treated as in control, with the
                // host-only choice taken from local state.
                var permission = AutomationPermissions == null ? new AutomationPermission
                {
                    CanEdit = true,
                    Known = true,
                    HostOnly = _state.AutomationHostOnlyLinks
                } : AutomationPermissions();
                bool canEdit = permission != null && permission.CanEdit;
                bool known = permission != null && permission.Known;
                // An editor sees its own stored choice; everyone else sees the value reported by
                // the provider, and a null permission counts as not host-only.
                bool hostOnly = canEdit
                    ? _state.AutomationHostOnlyLinks
                    : (permission != null && permission.HostOnly);
                // Both radio buttons are disabled unless the player can edit and the permission is
                // known; when it is unknown, neither button is drawn selected.
                DearGui.igBeginDisabled((byte)(canEdit && known ? 0 : 1));
                if (DearGui.igRadioButton_Bool(DearGui.Utf8("Everyone##AutomationLinkPermission"),
                    known && !hostOnly ? (byte)1 : (byte)0) != 0)
                    if (canEdit && known) _state.AutomationHostOnlyLinks = false;
                // On narrow windows the second radio button drops to its own line.
                if (_state.Menu.Width >= 360f * _state.Menu.FontScale) DearGui.igSameLine(0f, -1f);
                if (DearGui.igRadioButton_Bool(DearGui.Utf8("Host Only##AutomationLinkPermission"),
                    known && hostOnly ? (byte)1 : (byte)0) != 0)
                    if (canEdit && known) _state.AutomationHostOnlyLinks = true;
                DearGui.igEndDisabled();
                // Explains why the choice is locked: either the host owns it or its value has not
                // arrived yet.
                if (!canEdit)
                    Text(known ? "Host controls this permission."
                        : "Waiting for host permission.");
                _state.AutomationTransferNotices = Check("Transfer notices",
                    _state.AutomationTransferNotices);
                Text("Placeable items");
                _state.AutomationAllowStations = Check("Allow transfers",
                    _state.AutomationAllowStations);
                foreach (HotkeyAction action in ActionCatalog.Automation)
                {
                    Binding(ActionCatalog.Name(action), action,
                        _state.KeyFor(action));
                }
                Text("Link a crafting station to storage to collect finished "
                    + "items automatically. Press Link on each; right-click a "
                    + "linked station to choose Auto or Manual.");
                DearGui.igSeparator();
                Text("Linked stations (saved with world)");
                // Null means no world is loaded, which is reported apart from an empty list.
                var links = AutomationLinks == null ? null : AutomationLinks();
                if (links == null)
                {
                    Text("Load a world to view links.");
                }
                else if (links.Length == 0)
                {
                    Text("No linked stations.");
                }
                else
                {
                    foreach (var row in links)
                    {
                        Text(row.Station + " linked to " + row.Storage);
                        Text(row.Details);
                        // The Unlink button is disabled when the row cannot be unlinked or no
                        // unlink callback is set. The ID suffix from row.Id keeps each row's
                        // button separate.
                        DearGui.igBeginDisabled((byte)(
                            row.CanUnlink && UnlinkAutomation != null ? 0 : 1));
                        // The callback is checked again before the call, since the button's result
                        // alone does not guarantee it exists.
                        if (Button("Unlink##Automation-" + row.Id)
                            && UnlinkAutomation != null)
                            UnlinkAutomation(row.Id);
                        DearGui.igEndDisabled();
                        DearGui.igSeparator();
                    }
                }
                DearGui.igPopTextWrapPos();
                DearGui.igUnindent(12f);
            }
            if (Header("Player Interaction"))
            {
                DearGui.igIndent(12f);
                DearGui.igPushTextWrapPos(0f);

                _state.PlayerInteractionEnabled = Check(
                    "Allow Player Interaction", _state.PlayerInteractionEnabled,
                    (_state.Menu.Width < 360f * _state.Menu.FontScale
                        ? "Allow Player\nInteraction" : "Allow Player Interaction")
                        + "###PlayerInteractionEnabled");

                DearGui.igSeparator();
                // Gifting, gold gifting and marriage are greyed out while player interaction is
                // off; their stored values are kept meanwhile.
                DearGui.igBeginDisabled((byte)(_state.PlayerInteractionEnabled ? 0 : 1));
                _state.PlayerGiftsEnabled = Check(
                    "Allow Gifting", _state.PlayerGiftsEnabled);
                Text("Give each player one gift per day; full inventories receive it by mail.");
                if (Header("Gold Gifting"))
                {
                    DearGui.igIndent(12f);
                    _state.GoldGiftingEnabled = Check(
                        "Enable Gold Gifting", _state.GoldGiftingEnabled,
                        (_state.Menu.Width < 360f * _state.Menu.FontScale
                            ? "Enable Gold\nGifting" : "Enable Gold Gifting")
                            + "###GoldGiftingEnabled");
                    Text("Give gold to nearby players in Split Money multiplayer.");
                    DearGui.igUnindent(12f);
                }
                DearGui.igSeparator();
                _state.PlayerMarriageEnabled = Check(
                    "Allow Marriage", _state.PlayerMarriageEnabled);
                Text("Propose to your selected partner with an Engagement Ring, then arrange your wedding with Bernard.");
                DearGui.igEndDisabled();

                DearGui.igSeparator();
                // Without a provider, the local event settings are shown and treated as editable
                // and known.
                var onlineEvents = OnlineEventsSettings == null
                    ? new OnlineEventsUi
                    {
                        CanEdit = true,
                        Known = true,
                        Enabled = _state.OnlineEventsSyncEnabled,
                        Birthdays = _state.BirthdayEventsEnabled,
                        Weddings = _state.WeddingEventsEnabled
                    }
                    : OnlineEventsSettings();
                // Editing needs both a known and an editable state; a null result counts as
                // neither.
                bool canEditEvents = onlineEvents != null &&
                    onlineEvents.Known && onlineEvents.CanEdit;
                DearGui.igBeginDisabled((byte)(canEditEvents ? 0 : 1));
                // The checkboxes are always drawn, but their results are written back only when
                // editable, so a client cannot overwrite the host's values locally.
                bool syncEnabled = Check(
                    "Online Events Sync", onlineEvents != null && onlineEvents.Enabled);
                bool birthdaysEnabled = Check(
                    "Birthdays", onlineEvents != null && onlineEvents.Birthdays);
                bool weddingsEnabled = Check(
                    "Weddings", onlineEvents != null && onlineEvents.Weddings);
                DearGui.igEndDisabled();
                if (canEditEvents)
                {
                    _state.OnlineEventsSyncEnabled = syncEnabled;
                    _state.BirthdayEventsEnabled = birthdaysEnabled;
                    _state.WeddingEventsEnabled = weddingsEnabled;
                }
                // Three messages: settings not yet received, this player controls them, or the
                // host controls them.
                Text(onlineEvents == null || !onlineEvents.Known
                    ? "Waiting for the host's event settings."
                    : onlineEvents.CanEdit
                        ? "Host settings apply to everyone."
                        : "Event settings are controlled by the host.");
                Text("Invite players to birthdays and weddings with a shared camera and dialogue. "
                    + "Guests choose Join or Decline; the celebrant or couple controls responses.");
                DearGui.igPopTextWrapPos();
                DearGui.igUnindent(12f);
            }
            if (Header("NPC Settings"))
            {
                DearGui.igIndent(12f);
                DearGui.igPushTextWrapPos(0f);
                // Same fallback as the online events: without a provider, the local flag is shown
                // and editable.
                var settings = NpcSettingsOptions == null ? new NpcSettingsUi
                {
                    CanEdit = true,
                    Known = true,
                    Enabled = _state.NpcSettingsEnabled
                } : NpcSettingsOptions();
                bool canEdit = settings != null && settings.Known && settings.CanEdit;
                DearGui.igBeginDisabled((byte)(canEdit ? 0 : 1));
                bool enabled = Check("Enable NPC Settings",
                    settings != null && settings.Enabled,
                    (menu.Width < 340f * menu.FontScale ? "Enable NPC\nSettings"
                        : "Enable NPC Settings") + "###NpcSettingsEnabled");
                DearGui.igEndDisabled();
                // The checkbox result is stored only when editable; otherwise the value shown is
                // the provider's and is discarded.
                if (canEdit) _state.NpcSettingsEnabled = enabled;
                Text("Allows NPC to have life in your farm");
                Text("Give your spouse days off to explore their assigned home and use supported native activities. Includes shared return walks and extra Lynn conversations.");
                Text(settings == null || !settings.Known
                    ? "Waiting for the host's NPC settings."
                    : settings.CanEdit
                        ? "Host controls this for everyone; saved plans are kept when disabled."
                        : "Controlled by the host; saved plans are kept when disabled.");
                if (Header("Spouse setup"))
                {
                    Text("Assign a home in Game Settings > Properties. Talk normally with E; F switches Spend time off / Work tomorrow, starting tomorrow until changed.");
                    Text("Supports the 25 married NPCs and up to 8 players using the same mod version. Sitting and resting depend on the NPC's available native animations.");
                }
                DearGui.igPopTextWrapPos();
                DearGui.igUnindent(12f);
            }
            if (Header("Building Modifications"))
            {
                DearGui.igIndent(12f);
                DearGui.igPushTextWrapPos(0f);
                if (Header("Barns"))
                {
                    // The ### suffix keeps the same ID whether or not the display text is split
                    // over two lines.
                    _state.BarnFlooringEnabled = Check(
                        "Allow flooring changes",
                        _state.BarnFlooringEnabled,
                        (menu.Width < 340f * menu.FontScale
                            ? "Allow flooring\nchanges"
                            : "Allow flooring changes")
                            + "###BarnFlooringEnabled");
                    Text("Change flooring in Sun Haven barns, levels 1-3. Each barn keeps its choice after upgrading and saving.");
                    Text("Hold a flooring item: Set Flooring applies it; Restore Barn Floor returns the original. Flooring is reusable.");
                    Text("Vanilla players see the original floor. Turn this off to show the original locally without forgetting saved choices.");
                }
                DearGui.igPopTextWrapPos();
                DearGui.igUnindent(12f);
            }
            if (Header("Chest Tabs"))
            {
                DearGui.igIndent(12f);
                DearGui.igPushTextWrapPos(0f);
                _state.ChestTabsEnabled = Check(
                    "Enable Chest Tabs", _state.ChestTabsEnabled,
                    (menu.Width < 330f * menu.FontScale
                        ? "Enable Chest\nTabs" : "Enable Chest Tabs")
                        + "###ChestTabsEnabled");
                Text("Add up to eight tabs to a chest, fridge or wardrobe. In co-op, the host controls this setting and everyone needs the same build.");
                Text("Turning this off keeps items in extra tabs and expanded slots saved until you turn it back on.");
                // This checkbox wraps below 500 pixels per unit of scale, a wider threshold than
                // the others because its label is longer.
                _state.TransferSimilarAndAffinity = Check(
                    "Transfer Similar and Affinities",
                    _state.TransferSimilarAndAffinity,
                    (menu.Width < 500f * menu.FontScale
                        ? "Transfer Similar\nand Affinities"
                        : "Transfer Similar and Affinities")
                        + "###TransferSimilarAndAffinity");
                Text("The incoming SAME button sends items to matching affinity tabs and moves other similar stacks into the open tab.");
                if (Header("Moveable Chest"))
                {
                    DearGui.igIndent(12f);
                    _state.StoragePickupEnabled = Check(
                        "Move storage with contents",
                        _state.StoragePickupEnabled,
                        (menu.Width < 400f * menu.FontScale
                            ? "Move storage\nwith contents"
                            : "Move storage with contents")
                            + "###StoragePickupEnabled");
                    Text("Right-click supported storage and left-click a valid spot to move it. Escape or right-click cancels. Ctrl+Shift+P packs nearby storage into a free hotbar slot.");
                    Text("Moving or packing a supported chest keeps its items and tabs together. In co-op, enable storage movement on the host and each player who uses it.");
                    DearGui.igUnindent(12f);
                }
                DearGui.igPopTextWrapPos();
                DearGui.igUnindent(12f);
            }
            if (Header("Miscellaneous"))
            {
                DearGui.igIndent(12f);
                DearGui.igPushTextWrapPos(0f);
                if (Header("Map Fast Travel"))
                {
                    DearGui.igIndent(12f);
                    // A two-button radio pair over one bool: each button is selected when the flag
                    // matches it, and clicking sets the flag.
                    if (DearGui.igRadioButton_Bool(
                        DearGui.Utf8("Disabled###MapTravelDisabled"),
                        _state.MapFastTravelEnabled ? (byte)0 : (byte)1) != 0)
                        _state.MapFastTravelEnabled = false;
                    if (menu.Width >= 330f * menu.FontScale)
                        DearGui.igSameLine(0f, -1f);
                    if (DearGui.igRadioButton_Bool(
                        DearGui.Utf8("Enabled###MapTravelEnabled"),
                        _state.MapFastTravelEnabled ? (byte)1 : (byte)0) != 0)
                        _state.MapFastTravelEnabled = true;
                    Text("Travel from a selected map location for 500 gold. Buildings use "
                        + "their outdoor entrance; only your player moves. Uses the "
                        + "normal wallet, including shared gold.");
                    DearGui.igUnindent(12f);
                }
                if (Header("Hardware Store"))
                {
                    DearGui.igIndent(12f);
                    _state.HardwareStoreSearchEnabled = Check(
                        "Enable search", _state.HardwareStoreSearchEnabled);
                    Text("Find items by name in the Hardware Store. Works on your client, "
                        + "including with an unmodded host.");
                    DearGui.igUnindent(12f);
                }
                if (Header("Chat Bubbles"))
                {
                    DearGui.igIndent(12f);
                    // Computed once so both chat checkboxes wrap at the same width.
                    bool wrapChatToggles = menu.Width < 330f * menu.FontScale;
                    _state.UnreadChatBadgeEnabled = Check(
                        "Enable Chat Bubbles",
                        _state.UnreadChatBadgeEnabled,
                        (wrapChatToggles ? "Enable Chat\nBubbles"
                            : "Enable Chat Bubbles") + "###UnreadChatBadgeEnabled");
                    _state.UnreadChatSoundEnabled = Check(
                        "Enable Sound Notification",
                        _state.UnreadChatSoundEnabled,
                        (wrapChatToggles ? "Enable Sound\nNotification"
                            : "Enable Sound Notification") + "###UnreadChatSoundEnabled");
                    // The volume slider is greyed out while sound notifications are off; its
                    // stored value is kept.
                    DearGui.igBeginDisabled((byte)(
                        _state.UnreadChatSoundEnabled ? 0 : 1));
                    Text("Sound volume");
                    int chatVolume = _state.UnreadChatVolume;
                    DearGui.igSetNextItemWidth(-1f);
                    // Volume is limited to 0 to 100 percent, and the result goes through
                    // SetUnreadChatVolume.
                    if (DearGui.igSliderInt(DearGui.Utf8("##UnreadChatVolume"),
                        ref chatVolume, 0, 100, DearGui.Utf8("%d%%"),
                        0) != 0)
                        _state.SetUnreadChatVolume(chatVolume);
                    DearGui.igEndDisabled();
                    Text("Click the envelope or open chat to clear the count.");
                    DearGui.igUnindent(12f);
                }
                if (Header("Sitting"))
                {
                    DearGui.igIndent(12f);
                    _state.AllowSitting = Check(
                        "Allow Sitting", _state.AllowSitting);
                    Text("Sit on compatible chairs, couches and benches with your "
                        + "own appearance, and eat or fish while seated. Move or "
                        + "press Escape to stand.");
                    DearGui.igUnindent(12f);
                }
                if (Header("Shared Beds"))
                {
                    DearGui.igIndent(12f);
                    _state.SharedBedsEnabled = Check(
                        "Shared beds", _state.SharedBedsEnabled);
                    Text("Share a wide bed using separate pillows. Enable on every player.");
                    DearGui.igUnindent(12f);
                }
                if (Header("AFK Bed Rest"))
                {
                    DearGui.igIndent(12f);
                    _state.AfkBedRestEnabled = Check(
                        "AFK bed rest", _state.AfkBedRestEnabled);
                    Text("Use AFK Rest at a bed at any hour; move or press Escape to get up. In co-op, you join sleep when everyone else sleeps and remain resting in the morning.");
                    DearGui.igUnindent(12f);
                }
                if (Header("Related game settings"))
                {
                    Text("Partners: choose a partner and roles in Game Settings > Partners.");
                    Text("Properties: enable privacy, claim homes and manage visitor access in Game Settings > Properties.");
                }
                DearGui.igPopTextWrapPos();
                DearGui.igUnindent(12f);
            }
            // Ends the scrolling options region; everything below stays pinned in the space
            // reserved by the negative child height.
            DearGui.igEndChild();
            DearGui.igSeparator();
            // While capturing, the status explains the keys: shortcut actions also accept mouse
            // buttons, and Delete clears the binding being edited.
            string status = _state.Capturing == HotkeyAction.None
                ? Message ?? "Save to keep changes after restarting."
                : ActionCatalog.IsShortcut(_state.Capturing)
                    ? "Press a key or mouse button. Esc cancels.\nDelete clears this shortcut."
                    : "Press a key. Esc cancels.\nDelete clears the tooltip shortcut.";
            Text(status);
            Text(_state.IsDirty ? "Unsaved changes" : "Settings saved");
            // Save and Revert are both enabled only when there are unsaved changes and no key is
            // being captured.
            DearGui.igBeginDisabled((byte)(_state.Capturing == HotkeyAction.None && _state.IsDirty ? 0 : 1));
            if (Button("Save settings"))
            {
                // A failed save is reported in the status line instead of propagating; the
                // in-memory state stays as edited.
                try
                {
                    _config.Save(_state);
                    Message = "Settings saved.";
                }
                catch (Exception)
                {
                    Message = "Save failed. Session choices remain active.";
                }
            }
            DearGui.igSameLine(0f, -1f);
            if (Button("Revert"))
            {
                // Reloads the saved settings into the state; the window geometry follows on the
                // next frame through the _lastMenu comparison.
                _state.Revert();
                Message = "Restored saved settings.";
            }
            DearGui.igEndDisabled();
        }
        else
        {
            // When the window is collapsed or clipped, any key capture in progress is cancelled so
            // it does not keep waiting for a key while hidden.
            _state.CancelCapture();
        }

        // igEnd must be called whether or not igBegin returned visible, then the theme colours
        // pushed before igBegin are popped.
        DearGui.igEnd();
        if (themeColors != 0) DearGui.igPopStyleColor(themeColors);
    }

    /// <summary>
    /// Pushes the gray overrides only for theme 0 and returns how many were pushed, so Draw pops
    /// exactly that many.
    /// </summary>
    private static int PushTheme(int theme)
    {
        if (theme != 0) return 0;
        for (int i = 0; i < GrayIndices.Length; i++)
            DearGui.igPushStyleColor_Vec4(GrayIndices[i], GrayColors[i]);
        return GrayIndices.Length;
    }

    /// <summary>
    /// Converts 0 to 255 channel values into ImGui's 0 to 1 floats with full opacity; Rgb(27, 26,
    /// 29) gives about (0.106, 0.102, 0.114, 1).
    /// </summary>
    private static DearGui.Vec4 Rgb(int r, int g, int b)
    {
        return new DearGui.Vec4(r / 255f, g / 255f, b / 255f, 1f);
    }

    /// <summary>
    /// The label is also the header's ID, so its open or closed state is remembered under that
    /// text.
    /// </summary>
    internal static bool Header(string label)
    {
        return DearGui.igCollapsingHeader_TreeNodeFlags(DearGui.Utf8(label),
            0) != 0;
    }

    /// <summary>
    /// display, when given, replaces label as the shown text and ID, which lets callers add line
    /// breaks and a ### ID. The result is the checkbox's value after this frame's click, so callers
    /// assign it back every frame.
    /// </summary>
    internal static bool Check(string label, bool value, string display = null)
    {
        byte current = value ? (byte)1 : (byte)0;
        DearGui.igCheckbox(DearGui.Utf8(display ?? label), ref current);
        return current != 0;
    }

    /// <summary>
    /// Size zero lets ImGui fit the button to its label; the result is true only on the frame it is
    /// clicked.
    /// </summary>
    internal static bool Button(string label)
    {
        return DearGui.igButton(DearGui.Utf8(label),
            new DearGui.Vec2(0f, 0f)) != 0;
    }

    /// <summary>
    /// A colour square followed by its label. Clicking the square opens ImGui's colour picker
    /// with an alpha bar; the picked colour comes back quantised by BorderTint, and an untouched
    /// square returns current. Flags: NoInputs (32) leaves only the square, AlphaBar (65536) and
    /// AlphaPreviewHalf (262144) show the tint's opacity.
    /// </summary>
    internal static BorderTint BorderColor(string label, BorderTint current)
    {
        var color = new DearGui.Vec4(current.R, current.G, current.B, current.A);
        if (DearGui.igColorEdit4(DearGui.Utf8(label), ref color,
            32 | 65536 | 262144) == 0) return current;
        return new BorderTint(color.X, color.Y, color.Z, color.W);
    }

    /// <summary>
    /// Draws the text as given, without format processing, so percent signs in messages are printed
    /// literally.
    /// </summary>
    private static void Text(string text)
    {
        DearGui.igTextUnformatted(DearGui.Utf8(text), IntPtr.Zero);
    }

    /// <summary>
    /// Category, Interior and Group each show a checkbox for the current inclusion and store
    /// whatever it returns.
    /// </summary>
    private void Category(string label, TooltipCategory category)
    {
        _state.SetCategory(category, Check(label, _state.Includes(category)));
    }

    private void Interior(string label, InteriorSection section)
    {
        _state.SetInterior(section, Check(label, _state.IncludesInterior(section)));
    }

    private void Group(string label, SceneGroup group)
    {
        _state.SetSceneGroup(group, Check(label, _state.IncludesSceneGroup(group)));
    }

    /// <summary>
    /// Draws one binding row: the label, a button that starts capture, and for shortcut actions an
    /// Unassign button.
    /// </summary>
    private void Binding(string label, HotkeyAction action, int key)
    {
        Text(label);
        // Planner point and clear buttons always go on their own line under the label.
        bool overlayAction = action == HotkeyAction.PlannerPoint
            || action == HotkeyAction.PlannerClear;
        // On wide enough windows the key button is aligned in a column: at FontScale 1.2 the row
        // needs 348 pixels and actions start at x 132, others at 180.
        if (!overlayAction && _state.Menu.Width >= 290f * _state.Menu.FontScale)
            DearGui.igSameLine((ActionCatalog.IsAction(action) ? 110 : 150)
                * _state.Menu.FontScale, -1f);
        // While this action is being captured the button shows a prompt instead of the key. The ##
        // plus action suffix keeps the ID the same as the label changes.
        if (Button((_state.Capturing == action
            ? ActionCatalog.IsShortcut(action) ? "Key / mouse..." : "Press a key..."
            : KeyLabel(key)) + "##" + action)) _capture(action);
        if (ActionCatalog.IsShortcut(action))
        {
            if (_state.Menu.Width >= 350f * _state.Menu.FontScale)
                DearGui.igSameLine(0f, -1f);
            // Unassign is disabled when nothing is bound (key 0) or while any capture is in
            // progress.
            DearGui.igBeginDisabled((byte)(key != 0 && _state.Capturing == HotkeyAction.None ? 0 : 1));
            if (Button("Unassign##" + action))
            {
                _state.Unassign(action);
                // The message notes the change lasts only for this session, since it is not saved
                // until Save settings is used.
                Message = label + " unassigned for this session.";
            }
            DearGui.igEndDisabled();
        }
    }

    private static string KeyLabel(int key)
    {
        // Backslash gets its own label here; every other key is named by HotkeyInput.Label.
        return key == (int)KeyCode.Backslash ? @"\ (Backslash)" : HotkeyInput.Label(key);
    }

    /// <summary>
    /// Conditional: calls to Record and ClearTrace are removed at compile time unless UI_VERIFY is
    /// defined.
    /// </summary>
    [Conditional("UI_VERIFY")]
    private static void Record(string label)
    {
        DearGui.Vec2 min, max;
        DearGui.igGetItemRectMin(out min);
        DearGui.igGetItemRectMax(out max);
        // Stores the previous item's screen rectangle as min X, min Y, max X, max Y; a repeated
        // label overwrites the earlier entry.
        ItemRects[label] = new DearGui.Vec4(min.X, min.Y, max.X, max.Y);
    }

    [Conditional("UI_VERIFY")]
    private static void ClearTrace()
    {
        // Empties the static rectangle table shared by all instances.
        ItemRects.Clear();
    }
}
