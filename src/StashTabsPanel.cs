/*
 * Overlays a tab strip on the native chest window. It has one colored button per stash tab, an add
 * button, a settings button, a search field with a help icon and an issue line, and a settings
 * editor for the selected tab that is built on first use. Tab data, selection, search state and
 * panel growth come from the session, and clicks, search text and saved edits go back to it.
 * Refresh re-lays out the tabs and stretches the panel after data changes. Art is borrowed from
 * native sprites matched by name and size, with fallbacks. Dispose puts back the panel offsets,
 * frame, header icon and title and the hidden crafting toggle, and destroys everything it created.
 */
using HarmonyLib;
using QFSW.QC;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Wish;
using Button = UnityEngine.UI.Button;
using I2.Loc;

namespace MelveLin
{
    /// <summary>
    /// Owns every object it adds under the chest panel. Call Dispose to put the chest window back
    /// as it was before the constructor ran.
    /// </summary>
    internal sealed class StashTabsPanel : IDisposable
    {
        /// <summary>
        /// PlaceFooter centers shorter footer elements vertically inside the band from 5 to 23
        /// units above the panel bottom.
        /// </summary>
        private const float FooterBottom = 5f;
        private const float FooterHeight = 18f;
        private const float FooterFont = 10.5f;
        private const float TabFont = 10.5f;
        /// <summary>
        /// Floor for the proportional shrink in FitTabName. A name that still does not fit at this
        /// size is cut with an ellipsis.
        /// </summary>
        private const float MinimumTabFont = 8f;
        /// <summary>
        /// Top offset of the sort row in the editor. The fallback sort list opens 21 units below
        /// it.
        /// </summary>
        private const float SortTop = 73f;
        /// <summary>
        /// The editor form is this tall. The Editor*Top values below are offsets from its top edge,
        /// measured downward as Place expects.
        /// </summary>
        private const float EditorHeight = 246f;
        private const float EditorCraftingTop = 139f;
        private const float EditorExpansionTop = 159f;
        private const float EditorAutoSortTop = 179f;
        private const float EditorButtonsTop = 205f;
        private const float EditorHintTop = 225f;
        /// <summary>
        /// Prefix of the native map button sprites. FindSprites takes suffix "0" as the normal tab
        /// art and suffix "2" as the pressed art.
        /// </summary>
        private const string MapButtonArt = "map_selection_button_normal-hover&selected-push_";
        /// <summary>
        /// Accepted only at 12 by 14 pixels, as IsQuestHelp checks.
        /// </summary>
        private const string QuestHelpArt = "icon_quest-book_closed_hover";
        private const string AffinityDropIcon = "Affinity item icon";
        /// <summary>
        /// Order matters: BuildDropdown and BuildSortPicker cast the list index straight to
        /// StashSort.
        /// </summary>
        private static readonly string[] SortLabels = { "Game default", "Name (A–Z)", "Name (Z–A)", "Rarity (highest first)", "Rarity (lowest first)", "Added date (oldest first)", "Added date (newest first)" };
        /// <summary>
        /// Reflected non-public fields. Either may be null, and FindSprites then skips that lookup
        /// path.
        /// </summary>
        private static readonly FieldInfo MapButton = AccessTools.Field(typeof(Map), "nelvariMapButton");
        private static readonly FieldInfo QuestBook = AccessTools.Field(typeof(QuestTracker), "unvisibleImage");
        /// <summary>
        /// Static cache shared by every panel instance. FindSprites fills it, and later instances
        /// skip the searches already satisfied.
        /// </summary>
        private static Sprite _tab, _pressed, _primary, _secondary, _questHelp;
        /// <summary>
        /// Indexed by a tab's Color value and parallel to ColorNodes. Index 8 holds no color, and
        /// it has no node in ColorNodes.
        /// </summary>
        private static readonly Color[] TabColors = { new Color32(117, 62, 38, 255), new Color32(156, 44, 37, 255), new Color32(168, 76, 24, 255), new Color32(139, 106, 23, 255), new Color32(54, 109, 64, 255), new Color32(47, 91, 132, 255), new Color32(97, 62, 133, 255), new Color32(155, 62, 102, 255), default(Color), new Color32(127, 121, 118, 255), new Color32(56, 47, 49, 255) };
        private static readonly string[] ColorNodes = { "BrownColor", "RedColor", "OrangeColor", "YellowColor", "GreenColor", "BlueColor", "PurpleColor", "PinkColor", null, "GrayColor", "BlackColor" };
        /// <summary>
        /// Used in place of the tab color when a search is active and the tab does not match.
        /// </summary>
        private static readonly Color UnmatchedFace = new Color32(86, 86, 86, 255);
        private static readonly Color UnmatchedArt = new Color32(159, 159, 159, 255);

        /// <summary>
        /// The pieces of one tab button that Refresh, SetTabIcon and RefreshTabFaces recolor or
        /// resize.
        /// </summary>
        private sealed class TabButton { internal Button Button; internal TextMeshProUGUI Label; internal Image Face, FaceEdge, AffinityIcon; }

        private readonly StashTabsSession _session;
        private readonly TextMeshProUGUI _style;
        private readonly RectTransform _root, _panel;
        /// <summary>
        /// Native offsets captured before any growth. Refresh adds growth to them, and Dispose
        /// writes them back.
        /// </summary>
        private readonly Vector2 _panelBottom, _panelTop;
        private readonly Vector2 _headerPosition;
        private readonly RectTransform _header;
        private readonly Image _panelFrame;
        /// <summary>
        /// Native frame settings kept so that SetExpandedFrame(false) and Dispose can restore them
        /// exactly.
        /// </summary>
        private readonly Sprite _nativeFrameArt;
        private readonly Image.Type _nativeFrameType;
        private readonly float _nativeFramePixels;
        /// <summary>
        /// Nine-sliced copy of the native frame art, created on the first expansion and destroyed
        /// in Dispose.
        /// </summary>
        private Sprite _expandedFrameArt;
        private bool _usingExpandedFrame;
        private readonly Image _headerImage;
        private readonly Sprite _originalHeaderSprite;
        private readonly bool _originalHeaderAspect;
        /// <summary>
        /// Set only when the async header icon load was applied, so Dispose restores the sprite
        /// only in that case.
        /// </summary>
        private bool _headerIconChanged;
        private Localize _headerLocalizer;
        /// <summary>
        /// Non-null only after SetContainerTitle replaced the title. Dispose uses this to decide
        /// whether to restore it.
        /// </summary>
        private string _originalHeaderTitle, _originalHeaderTerm;
        private readonly GameObject _chestUi;
        private readonly Button _add, _settings;
        private readonly List<TabButton> _tabs = new List<TabButton>();
        private readonly PropertyNameField _searchInput;
        private readonly StashSearchHelp _searchHelp;
        private TextMeshProUGUI _searchIssueLabel;
        private ItemNameQueryIssue _searchIssue;
        /// <summary>
        /// Panel width minus 26. StashTabsLayout derives every tab and footer position from it.
        /// </summary>
        private readonly float _width;
        /// <summary>
        /// Parallel to ColorNodes. An entry is null when no native swatch sprite was found.
        /// </summary>
        private readonly Sprite[] _palette;
        private RectTransform _editor, _affinityPicker, _sortPicker;
        private Sprite _settingsSeamArt;
        private float EditorWidth => _width + 14f;
        private GameObject _legacyCrafting;
        private Toggle _craftingToggle, _expansionToggle, _autoSortToggle;
        private Button _delete;
        private PropertyNameField _name;
        private TMP_Dropdown _affinityDropdown, _sortDropdown;
        private Sprite _dropdownFrame;
        /// <summary>
        /// Per-affinity-option arrays: the picker toggles, the loaded icon sprites, and flags that
        /// keep each icon request to one.
        /// </summary>
        private readonly Toggle[] _affinityChoices = new Toggle[StashAffinityOption.Choices.Length];
        private readonly Sprite[] _affinityIcons = new Sprite[StashAffinityOption.Choices.Length];
        private readonly bool[] _requestedIcons = new bool[StashAffinityOption.Choices.Length];
        private Image _colorSample, _draftIcon;
        private TextMeshProUGUI _affinityText, _sortText, _deleteHint;
        /// <summary>
        /// Draft values edited in the open editor. They reach the session only through SaveEditor.
        /// </summary>
        private StashAffinity _draftAffinities;
        private StashSort _draftSort;
        private int _draftColor;
        private RectTransform _savingRow, _savingShield;
        private CanvasGroup _savingGroup;
        /// <summary>
        /// The CanvasGroup's interactable state before saving, and whether this panel added that
        /// group and must remove it.
        /// </summary>
        private bool _previousInteractable, _ownsSavingGroup;

        /// <summary>
        /// Captures native layout and art before anything is changed. Then it checks the layout and
        /// finds sprites, and only after that builds objects under a new root.
        /// </summary>
        internal StashTabsPanel(StashTabsSession session, GameObject ui, RectTransform panel, Image title, TextMeshProUGUI style, RectTransform header)
        {
            _session = session;
            _chestUi = ui;
            _style = style;
            _panel = panel;
            _panelBottom = panel.offsetMin;
            _panelTop = panel.offsetMax;
            _panelFrame = panel.GetComponent<Image>();
            _nativeFrameArt = _panelFrame.overrideSprite;
            _nativeFrameType = _panelFrame.type;
            _nativeFramePixels = _panelFrame.pixelsPerUnitMultiplier;
            _header = header;
            if (_header != null)
            {
                _headerPosition = _header.anchoredPosition;
                _headerImage = _header.GetComponent<Image>();
                if (_headerImage != null)
                {
                    _originalHeaderSprite = _headerImage.sprite;
                    _originalHeaderAspect = _headerImage.preserveAspect;
                }
            }
            // The panel must be at least 247 wide (221 plus the 26 margin) and 286 tall. These
            // checks and the sprite lookups run before any object is created, so throwing here
            // leaves the native window untouched.
            _width = panel.rect.width - 26f;
            if (_width < 221f || panel.rect.height < 286f || style == null || style.font == null) throw new InvalidOperationException("This chest does not have the supported native UI layout.");
            FindSprites(title.sprite);
            _palette = FindPalette(ui);
            _root = Child(panel, "MelveLin Stash Tabs");
            Stretch(_root);
            try
            {
                // One button is made for each possible tab up front. Refresh shows only as many as
                // the data holds.
                for (int i = 0; i < StashTabsData.MaxCount; i++)
                {
                    // Copied to a local so that each click lambda captures its own index, not the
                    // shared loop variable.
                    int index = i;
                    TextMeshProUGUI label;
                    StashTabButton button = (StashTabButton)MakeButton(_root, "Stash tab", _tab, TabFont, () => _session.Select(index), out label, true);
                    RectTransform rect = (RectTransform)button.transform;
                    // Both color layers are moved to the front of the child list. They then draw
                    // above the button sprite but beneath the label content, with the edge layer
                    // first.
                    Image face = AddColor(Child(rect, "Tab face")), faceEdge = AddColor(Child(rect, "Tab face edges"));
                    face.transform.SetAsFirstSibling();
                    faceEdge.transform.SetAsFirstSibling();
                    RectTransform content = Child(rect, "Tab content");
                    Stretch(content);
                    label.rectTransform.SetParent(content, false);
                    Image icon = Child(content, "Affinity icon").gameObject.AddComponent<Image>();
                    RectTransform iconRect = icon.rectTransform;
                    // The icon is 8 by 8, anchored at the right middle and inset 4 from the right
                    // edge. SetTabIcon reserves 12 units for it.
                    iconRect.anchorMin = iconRect.anchorMax = new Vector2(1f, 0.5f);
                    iconRect.pivot = new Vector2(1f, 0.5f);
                    iconRect.sizeDelta = new Vector2(8f, 8f);
                    iconRect.anchoredPosition = new Vector2(-4f, 0f);
                    icon.preserveAspect = true;
                    icon.raycastTarget = false;
                    // The button receives its layers and pressed art so it can show its own
                    // pressed and selected look.
                    button.SetMapStates(face.rectTransform, faceEdge.rectTransform, content, _pressed);
                    _tabs.Add(new TabButton { Button = button, Label = label, Face = face, FaceEdge = faceEdge, AffinityIcon = icon });
                }
                _add = MakeButton(_root, "+", _secondary, 11f, _session.Add, out _, false);
                _settings = MakeButton(_root, "Tab Settings", _secondary, FooterFont, ShowEditor, out _, false);
                // Drawn unsliced, so FooterButtonWidth can size the button from its sprite's
                // aspect at footer height.
                _settings.image.type = Image.Type.Simple;
                float settingsWidth = FooterButtonWidth(_settings);
                PlaceFooter((RectTransform)_settings.transform, 13f, settingsWidth, FooterHeight);
                RectTransform searchField = Child(_root, "Search items");
                // The search field starts 6 units past the settings button, and StashTabsLayout
                // fits its width into the rest of the row.
                PlaceFooter(searchField, 13f + settingsWidth + 6f, StashTabsLayout.SearchWidth(_width, settingsWidth), FooterHeight);
                _searchInput = MakeInput(searchField, 96, "Search items...", true);
                // Restores the session's existing search text without firing onValueChanged, which
                // would call Search again.
                _searchInput.SetTextWithoutNotify(_session.SearchText);
                _searchInput.onValueChanged.AddListener(_session.Search);
                _searchHelp = AddSearchHelp();
                SetSearchIssue(_session.SearchIssue);
                // The add button is 18 wide and as tall as a tab, placed 28 units below the top.
                // Its right edge lines up with the panel's content edge at 13 + _width.
                Place(_add, 13f + _width - FooterHeight, 28f, FooterHeight, StashTabsLayout.TabHeight(_width));
                HideLegacyCraftingToggle();
                SetContainerHeader(title);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns at once when the issue is unchanged. The message label is created only on the
        /// first change.
        /// </summary>
        internal void SetSearchIssue(ItemNameQueryIssue issue)
        {
            if (_searchIssue == issue) return;
            _searchIssue = issue;
            if (_searchIssueLabel == null)
            {
                // Anchored along the bottom edge of the search field, hanging from 1 to 14 units
                // below it.
                _searchIssueLabel = Label((RectTransform)_searchInput.transform, "", 9.5f, TextAlignmentOptions.TopLeft);
                RectTransform rect = _searchIssueLabel.rectTransform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = new Vector2(1f, 0f);
                rect.offsetMin = new Vector2(4f, -14f);
                rect.offsetMax = new Vector2(0f, -1f);
            }
            switch (issue)
            {
                case ItemNameQueryIssue.IncompleteQuote: _searchIssueLabel.text = "Close the quoted search term."; break;
                case ItemNameQueryIssue.IncompleteRegex: _searchIssueLabel.text = "Enter a pattern between / and /."; break;
                case ItemNameQueryIssue.InvalidRegex: _searchIssueLabel.text = "Invalid search pattern."; break;
                case ItemNameQueryIssue.InvalidSellPrice: _searchIssueLabel.text = "Use 'sell price: <200'."; break;
                case ItemNameQueryIssue.InvalidAttribute: _searchIssueLabel.text = "Use 'damage: >10' or 'affinity: Currency'."; break;
                case ItemNameQueryIssue.RegexTooSlow: _searchIssueLabel.text = "Pattern too slow. Try a simpler one."; break;
            }
            // None hides the label. Any other issue shows it with the text set above.
            _searchIssueLabel.gameObject.SetActive(issue != ItemNameQueryIssue.None);
        }

        /// <summary>
        /// Only chest types with a nonzero header icon get a custom title and icon. The icon
        /// arrives through an async database callback.
        /// </summary>
        private void SetContainerHeader(Image title)
        {
            string family = StashContainerAppearance.NativeLabel(_session.Chest);
            int icon = StashContainerAppearance.HeaderIcon(family);
            if (icon == 0) return;
            SetContainerTitle(title, family);
            if (_headerImage == null) return;
            PSS.Database.GetData<ItemData>(icon, data =>
            {
                // The callback may run after Dispose or while the window is closed. An inactive or
                // destroyed root makes it do nothing.
                if (_root == null || !_root.gameObject.activeInHierarchy || _headerImage == null || data == null || data.icon == null) return;
                _headerImage.sprite = data.icon;
                _headerImage.preserveAspect = true;
                _headerIconChanged = true;
            }, null);
        }

        /// <summary>
        /// Leaves the title alone when it is hidden or holds an input field. Otherwise it replaces
        /// the text only if the text, or the localization term when present, is still the default
        /// "Chest".
        /// </summary>
        private void SetContainerTitle(Image title, string family)
        {
            if (!_style.gameObject.activeSelf ||
                title.GetComponentInChildren<SunHavenInputField>(true) != null) return;
            Localize localizer = _style.GetComponent<Localize>();
            string current = localizer == null ? _style.text : localizer.Term;
            if (current != "Chest") return;
            // The original text and localizer are kept so Dispose can put them back. Dispose
            // checks _originalHeaderTitle to know a change was made.
            _originalHeaderTitle = _style.text;
            _headerLocalizer = localizer;
            _style.text = family;
            if (localizer != null)
            {
                _originalHeaderTerm = localizer.Term;
                string term = StashContainerAppearance.HeaderTerm(family);
                // Falls back to the "-" term when the family's header term has no localization
                // data, so the localizer does not keep the old term.
                localizer.SetTerm(LocalizationManager.GetTermData(term) != null ? term : "-");
            }
        }

        /// <summary>
        /// Looks first for each swatch's sprite under the chest UI's ChestColorButtons. Only if one
        /// is missing does it scan all loaded sprites.
        /// </summary>
        private static Sprite[] FindPalette(GameObject ui)
        {
            Sprite[] sprites = new Sprite[ColorNodes.Length];
            bool missing = false;
            for (int i = 0; i < ColorNodes.Length; i++)
            {
                // The white slot has no swatch and stays null in both passes.
                if (i == StashTabsData.WhiteColor) continue;
                Transform node = ui.transform.Find("ChestColorButtons/" + ColorNodes[i]);
                Image image = node == null ? null : node.GetComponent<Image>();
                sprites[i] = image == null ? null : image.sprite;
                missing |= sprites[i] == null;
            }
            if (!missing) return sprites;
            Sprite[] found = Resources.FindObjectsOfTypeAll<Sprite>();
            for (int i = 0; i < found.Length; i++)
            {
                Sprite art = found[i];
                // The fallback accepts only 14 by 14 sprites named colors_positioned_ followed by
                // an index. For example, colors_positioned_3 fills slot 3, and only if that slot
                // is still empty.
                if (art.rect.width != 14f || art.rect.height != 14f || !art.name.StartsWith("colors_positioned_", StringComparison.Ordinal)) continue;
                int index;
                if (!int.TryParse(art.name.Substring("colors_positioned_".Length), out index) || index < 0 || index >= sprites.Length || index == StashTabsData.WhiteColor) continue;
                if (sprites[index] == null) sprites[index] = art;
            }
            return sprites;
        }

        /// <summary>
        /// Fills the static sprite cache. It reads the quest book and map button through reflection
        /// first, scans all loaded sprites for whatever is still missing, and finally falls back to
        /// the chest title sprite.
        /// </summary>
        private static void FindSprites(Sprite title)
        {
            if (_questHelp == null && QuestBook != null)
            {
                QuestTracker tracker = QuestTracker.Instance;
                GameObject book = tracker == null ? null : QuestBook.GetValue(tracker) as GameObject;
                Image questImage = book == null ? null : book.GetComponent<Image>();
                if (questImage != null && IsQuestHelp(questImage.sprite))
                    _questHelp = questImage.sprite;
            }
            UIHandler handler = UIHandler.Instance;
            // The tab art is taken from the map button only when its default sprite has the
            // expected name with suffix "0".
            if (_pressed == null && handler != null && handler.map != null && MapButton != null)
            {
                Button nelvari = MapButton.GetValue(handler.map) as Button;
                UIButton nelvariButton = nelvari == null ? null : nelvari.GetComponent<UIButton>();
                if (nelvariButton != null && nelvariButton.defaultImage != null && nelvariButton.defaultImage.name == MapButtonArt + "0")
                {
                    _tab = nelvariButton.defaultImage;
                    _pressed = nelvariButton.pressedImage;
                }
            }
            // _primary is assigned only by this scan, so the scan runs even when the map button
            // already supplied the tab art.
            if (_tab == null || _pressed == null || _primary == null || _secondary == null)
            {
                Sprite[] sprites = Resources.FindObjectsOfTypeAll<Sprite>();
                for (int i = 0; i < sprites.Length; i++)
                {
                    Sprite art = sprites[i];
                    // Map button frames are 69 by 22: frame 0 becomes both the tab and primary
                    // art, and frame 2 the pressed art.
                    if (art.rect.width == 69f && art.rect.height == 22f)
                    {
                        if (art.name == MapButtonArt + "0") _tab = _primary = art;
                        if (art.name == MapButtonArt + "2") _pressed = art;
                    }
                    if (art.name == "button_keybinds_normal-hover-push_0" && art.rect.width == 100f) _secondary = art;
                    if (_questHelp == null && IsQuestHelp(art)) _questHelp = art;
                }
            }
            // Thrown only after the scan, because the title sprite is the last fallback for tab
            // and secondary art.
            if (title == null) throw new InvalidOperationException("The native chest title sprite is unavailable.");
            if (_tab == null) _tab = title;
            if (_primary == null) _primary = _tab;
            if (_secondary == null) _secondary = title;
        }

        private static bool IsQuestHelp(Sprite art) =>
            art != null && art.name == QuestHelpArt && art.rect.width == 12f && art.rect.height == 14f;

        /// <summary>
        /// Re-lays out the panel from the session's current data. Call it after tabs are added,
        /// removed or edited, or after growth changes.
        /// </summary>
        internal void Refresh()
        {
            // _settings is null only if construction did not finish.
            if (_settings == null) return;
            int count = _session.Data.Tabs.Count;
            float width = StashTabsLayout.TabWidth(_width);
            StashPanelGrowth growth = _session.PanelGrowth;
            // Growth moves the bottom edge down by Below and the top edge up by Above. For
            // example, Above 40 and Below 0 raises the top and the header by 40 and leaves the
            // bottom alone.
            _panel.offsetMin = _panelBottom - new Vector2(0f, growth.Below);
            _panel.offsetMax = _panelTop + new Vector2(0f, growth.Above);
            if (_header != null)
                _header.anchoredPosition = _headerPosition + new Vector2(0f, growth.Above);
            SetExpandedFrame(growth.Height > 0);
            // The slot lift depends on the visible tab count, because StashTabsLayout stacks tabs
            // in rows that take space from the grid.
            _session.SetGridLayout(StashTabsLayout.SlotLift(_width, count), growth);
            for (int i = 0; i < _tabs.Count; i++)
            {
                TabButton tab = _tabs[i];
                tab.Button.gameObject.SetActive(i < count);
                if (i >= count) continue;
                StashTab stashTab = _session.Data.Tabs[i];
                Place(tab.Button, StashTabsLayout.TabX(_width, i), StashTabsLayout.TabY(_width, i), width, StashTabsLayout.TabHeight(_width));
                // IndexOf returns a negative value for an affinity set without a single matching
                // option. AffinityIcon turns that into no icon.
                SetTabIcon(i, AffinityIcon(StashAffinityOption.IndexOf(stashTab.Affinities)));
            }
            RefreshTabFaces();
            // Add is disabled once all MaxCount buttons are in use.
            _add.interactable = count < StashTabsData.MaxCount;
            UpdateDeleteButton();
        }

        /// <summary>
        /// Swaps between the native frame and a nine-sliced copy that can stretch when the panel
        /// grows. It does nothing if the requested state is already active.
        /// </summary>
        private void SetExpandedFrame(bool expanded)
        {
            if (_usingExpandedFrame == expanded) return;
            if (expanded)
            {
                Sprite art = _nativeFrameArt;
                // Slicing is done only for the exact unpacked native brown chest art at 267 by
                // 290. Otherwise the method returns without recording the change, so a later call
                // tries again.
                if (art == null || art.packed || art.name != "bg_chest_color_1_brown" || art.rect.width != 267f || art.rect.height != 290f)
                    return;
                if (_expandedFrameArt == null)
                {
                    Canvas canvas = _panelFrame.canvas;
                    float pixelsPerUnit = canvas == null ? 100f : canvas.referencePixelsPerUnit;
                    // Border order is left, bottom, right, top: 16, 24, 16, 35 pixels. The pixels
                    // per unit comes from the canvas reference, or 100 without a canvas, and the 1
                    // multiplier below keeps the borders at their source size.
                    _expandedFrameArt = Sprite.Create(art.texture, art.textureRect, new Vector2(.5f, .5f), pixelsPerUnit, 0, SpriteMeshType.FullRect, new Vector4(16f, 24f, 16f, 35f));
                }
                _panelFrame.overrideSprite = _expandedFrameArt;
                _panelFrame.type = Image.Type.Sliced;
                _panelFrame.pixelsPerUnitMultiplier = 1f;
            }
            else
            {
                // Clears the override when the native look came from the base sprite, so the Image
                // falls back to it as it did before.
                _panelFrame.overrideSprite = _nativeFrameArt == _panelFrame.sprite ? null : _nativeFrameArt;
                _panelFrame.type = _nativeFrameType;
                _panelFrame.pixelsPerUnitMultiplier = _nativeFramePixels;
            }
            _usingExpandedFrame = expanded;
        }

        /// <summary>
        /// Returns the cached icon for an option, or null while it loads. The first call starts the
        /// load, and the callback pushes the icon to every tab, the draft icon and the dropdown
        /// entry using that option.
        /// </summary>
        private Sprite AffinityIcon(int option)
        {
            if (option < 0) return null;
            if (!_requestedIcons[option])
            {
                // Marked before the request and never cleared, so each option is requested at most
                // once per panel, even when the load returns nothing.
                _requestedIcons[option] = true;
                StashAffinityOption choice = StashAffinityOption.Choices[option];
                int id = choice.IconItem;
                PSS.Database.GetData<ItemData>(id, data =>
                {
                    if (_root == null || !_root.gameObject.activeInHierarchy || data == null || data.icon == null)
                        return;
                    _affinityIcons[option] = data.icon;
                    for (int i = 0; i < _session.Data.Tabs.Count; i++)
                        if (StashAffinityOption.IndexOf(_session.Data.Tabs[i].Affinities) == option)
                            SetTabIcon(i, data.icon);
                    if (_draftIcon != null && StashAffinityOption.IndexOf(_draftAffinities) == option)
                        SetDraftIcon(data.icon);
                    SetAffinityDropdownIcon(option, data.icon);
                }, null);
            }
            return _affinityIcons[option];
        }

        /// <summary>
        /// Sets the affinity icon and fits the name into what is left. An icon reserves 12 units on
        /// the right (8 for the icon plus its 4 inset); without one, 3.5 units are reserved.
        /// </summary>
        private void SetTabIcon(int index, Sprite icon)
        {
            TabButton tab = _tabs[index];
            tab.AffinityIcon.sprite = icon;
            tab.AffinityIcon.gameObject.SetActive(icon != null);
            float reserved = icon != null ? 12f : 3.5f;
            tab.Label.rectTransform.offsetMin = new Vector2(3.5f, 0.5f);
            tab.Label.rectTransform.offsetMax = new Vector2(-reserved, 0.5f);
            // The name gets the tab width minus the right reservation and the 3.5 left inset.
            FitTabName(tab.Label, _session.Data.Tabs[index].Name, StashTabsLayout.TabWidth(_width) - reserved - 3.5f);
        }

        /// <summary>
        /// Recolors each visible tab for the current search. Non-matching tabs turn gray, matching
        /// tabs are brightened by 30 percent, and the rest keep their color.
        /// </summary>
        internal void RefreshTabFaces()
        {
            for (int i = 0; i < _session.Data.Tabs.Count; i++)
            {
                TabButton tab = _tabs[i];
                bool match = _session.HighlightTab(i), unmatched = _session.SearchActive && !match;
                Color face = TabColors[_session.Data.Tabs[i].Color];
                if (unmatched) face = UnmatchedFace;
                else if (match) face = new Color(
                    Mathf.Clamp01(face.r * 1.3f),
                    Mathf.Clamp01(face.g * 1.3f),
                    Mathf.Clamp01(face.b * 1.3f),
                    1f);
                tab.Face.color = tab.FaceEdge.color = face;
                // Non-matching tabs also dim the button sprite and affinity icon, not just the
                // face.
                tab.Button.image.color = tab.AffinityIcon.color = unmatched ? UnmatchedArt : Color.white;
                // Rec. 709 weights on the color values. For example, the yellow (139, 106, 23)
                // gives about 0.42, which is below 0.63, so it gets the light text.
                float luminance = face.r * 0.2126f + face.g * 0.7152f + face.b * 0.0722f;
                tab.Label.color = luminance >= 0.63f
                    ? new Color32(49, 26, 15, 255)
                    : new Color32(255, 247, 219, 255);
            }
        }

        /// <summary>
        /// Shrinks the font in proportion to the overflow, but not below MinimumTabFont. If the
        /// name still overflows, it drops whole text elements from the end and adds an ellipsis.
        /// </summary>
        private static void FitTabName(TextMeshProUGUI label, string name, float width)
        {
            label.fontSize = TabFont;
            float fullWidth = label.GetPreferredValues(name, float.PositiveInfinity, float.PositiveInfinity).x;
            // For example, a name measuring 80 in a width of 60 gives 10.5 × 60 / 80 = 7.875,
            // which is clamped to 8. That can still overflow and lead to truncation.
            if (fullWidth > width) label.fontSize = Math.Max(MinimumTabFont, TabFont * width / fullWidth);
            string fitted = name;
            if (label.GetPreferredValues(fitted, float.PositiveInfinity, float.PositiveInfinity).x > width)
            {
                // Cutting at text element starts never splits a surrogate pair or a base character
                // from its combining marks.
                int[] glyphBounds = StringInfo.ParseCombiningCharacters(name);
                // Stops at i = 1, so at least the first text element plus the ellipsis remains
                // even if that is still too wide.
                for (int i = glyphBounds.Length - 1; i > 0; i--)
                {
                    fitted = name.Substring(0, glyphBounds[i]) + "…";
                    if (label.GetPreferredValues(fitted, float.PositiveInfinity, float.PositiveInfinity).x <= width) break;
                }
            }
            label.text = fitted;
        }

        /// <summary>
        /// Built on the first ShowEditor and reused after that. It prefers controls cloned from a
        /// native dropdown, and builds button-and-list pickers when none is found.
        /// </summary>
        private void BuildEditor(Image chestFrame)
        {
            _editor = Child(_root, "Stash tab settings");
            Stretch(_editor);
            _editor.gameObject.SetActive(false);
            // A 40 percent black scrim the size of the panel sits behind the form and blocks
            // clicks to the chest.
            Image scrim = _editor.gameObject.AddComponent<Image>();
            scrim.color = new Color(0f, 0f, 0f, 0.4f);
            RectTransform form = BuildSettingsFrame(_editor, "Settings frame", chestFrame);
            float editorWidth = EditorWidth;
            form.sizeDelta = new Vector2(editorWidth, EditorHeight);
            PutLabel(form, "Tab Settings", 10f, 7f, editorWidth - 20f, 14f, 11f, TextAlignmentOptions.Midline);

            PutLabel(form, "Name", 14f, 27f, 40f, FooterHeight, 10f, TextAlignmentOptions.MidlineLeft);
            RectTransform nameField = Child(form, "Tab name");
            Place(nameField, 54f, 27f, editorWidth - 68f, FooterHeight);
            _name = MakeInput(nameField, StashTabsData.MaxName);

            TMP_Dropdown nativeDropdown = FindDropdown();
            List<string> affinityLabels = new List<string> { "None" };
            foreach (StashAffinityOption choice in StashAffinityOption.Choices) affinityLabels.Add(choice.Label);
            PutLabel(form, "Affinity", 14f, 50f, 40f, FooterHeight, 10f, TextAlignmentOptions.MidlineLeft);
            // Dropdown index 0 is "None", and index k maps to Choices[k - 1].
            // SetAffinityDropdownIcon uses the same offset of one.
            _affinityDropdown = BuildDropdown(form, nativeDropdown, "Affinity", 48f, affinityLabels, index =>
                _draftAffinities = index == 0 ? StashAffinity.None : StashAffinityOption.Choices[index - 1].Category);
            if (_affinityDropdown != null)
                PrepareAffinityDropdownIcons();
            else
            {
                Button affinity = MakeButton(form, "None", _secondary, 10f, ShowAffinities, out _affinityText, false);
                Place(affinity, 54f, 50f, editorWidth - 68f, FooterHeight);
                RectTransform icon = Child((RectTransform)affinity.transform, "Affinity icon");
                Place(icon, 7f, 3.5f, 10f, 10f);
                _draftIcon = icon.gameObject.AddComponent<Image>();
                _draftIcon.preserveAspect = true;
                _draftIcon.raycastTarget = false;
                _affinityText.alignment = TextAlignmentOptions.MidlineLeft;
            }

            PutLabel(form, "Sort", 14f, 75f, 40f, FooterHeight, 10f, TextAlignmentOptions.MidlineLeft);
            _sortDropdown = BuildDropdown(form, nativeDropdown, "Sort", SortTop, SortLabels, index => _draftSort = (StashSort)index);
            if (_sortDropdown != null) _sortDropdown.interactable = _session.CanConfigureSort;

            PutLabel(form, "Color", 14f, 99f, 40f, 15f, 10f, TextAlignmentOptions.MidlineLeft);
            RectTransform swatchHost = Child(form, "Selected tab color");
            Place(swatchHost, 54f, 99f, 15f, 15f);
            AddColor(swatchHost).color = new Color32(243, 203, 116, 255);
            RectTransform fillRect = Child(swatchHost, "Color fill");
            Stretch(fillRect);
            fillRect.offsetMin = new Vector2(1f, 1f); fillRect.offsetMax = new Vector2(-1f, -1f);
            _colorSample = AddColor(fillRect);
            // Spreads the swatches over the form width less 28 in TabColors.Length - 1 slots,
            // which leaves one slot out for the skipped color. For example, an editor width of 235
            // gives a pitch of about 20.7.
            float pitch = (editorWidth - 28f) / (TabColors.Length - 1);
            // slot counts only the swatches actually placed, so a skipped color leaves no gap.
            for (int i = 0, slot = 0; i < TabColors.Length; i++)
            {
                if (i == StashTabsData.WhiteColor) continue;
                int index = i;
                // Without a native swatch sprite, the button uses the secondary art with a colored
                // square inset 3 units.
                Button swatch = MakeButton(form, "", _palette[i] ?? _secondary,
                    8f, () => { _draftColor = index; UpdateDraft(); }, out _, false);
                if (_palette[i] != null) swatch.image.type = Image.Type.Simple;
                else
                {
                    RectTransform colorRect = Child((RectTransform)swatch.transform, "Swatch color"); Stretch(colorRect);
                    colorRect.offsetMin = new Vector2(3f, 3f); colorRect.offsetMax = new Vector2(-3f, -3f);
                    AddColor(colorRect).color = TabColors[i];
                }
                // Each 15-unit swatch is centered in its pitch slot.
                Place(swatch, 14f + slot * pitch + (pitch - 15f) / 2f, 117f, 15f, 15f);
                slot++;
            }

            Toggle nativeCrafting = FindCraftingToggle();
            _craftingToggle = BuildToggle(form, "Use for crafting", EditorCraftingTop, nativeCrafting);
            _expansionToggle = BuildToggle(form, "Use Expanded Chest", EditorExpansionTop, nativeCrafting);
            _expansionToggle.interactable = _session.CanExpand;
            _autoSortToggle = BuildToggle(form, "Auto Sort", EditorAutoSortTop, nativeCrafting);
            _autoSortToggle.interactable = _session.CanConfigureSort;
            Button cancel = MakeButton(form, "Cancel", _secondary, 10.5f, HideEditor, out _, false);
            Button save = MakeButton(form, "Save", _primary, 10.5f, SaveEditor, out _, false);
            _delete = MakeButton(form, "Delete Tab", _secondary, 10.5f, DeleteTab, out _, false);
            // Three equal buttons with 4-unit gaps from x = 14. The last one ends at 22 + 3 ×
            // width, which equals the editor width minus 14.
            float buttonWidth = (editorWidth - 36f) / 3f;
            Place(cancel, 14f, EditorButtonsTop, buttonWidth, FooterHeight);
            Place(_delete, 18f + buttonWidth, EditorButtonsTop, buttonWidth, FooterHeight);
            Place(save, 22f + buttonWidth * 2f, EditorButtonsTop, buttonWidth, FooterHeight);
            _deleteHint = Label(form, "", 9f, TextAlignmentOptions.Midline);
            Place(_deleteHint.rectTransform, 14f, EditorHintTop, editorWidth - 28f, 12f);

            if (_affinityDropdown == null) BuildAffinityPicker(chestFrame, nativeCrafting);
            if (_sortDropdown == null) BuildSortPicker(form);
        }

        /// <summary>
        /// Copies the native frame's sprite, slicing and tint. For the exact brown chest art it
        /// also adds a seam strip under the title.
        /// </summary>
        private RectTransform BuildSettingsFrame(RectTransform parent, string name, Image nativeFrame)
        {
            RectTransform frame = Child(parent, name);
            frame.anchorMin = frame.anchorMax = new Vector2(.5f, .5f);
            Sprite art = _nativeFrameArt;
            Image background = frame.gameObject.AddComponent<Image>();
            background.sprite = art;
            background.type = _nativeFrameType;
            background.color = nativeFrame.color;
            background.pixelsPerUnitMultiplier = _nativeFramePixels;
            if (art == null || art.packed || art.name != "bg_chest_color_1_brown" || art.rect.width != 267f || art.rect.height != 290f)
                return frame;
            if (_settingsSeamArt == null)
            {
                Rect source = art.textureRect;
                // A 2-pixel-high strip taken from 100 pixels above the bottom of the art's texture
                // rect, created once and destroyed in Dispose.
                _settingsSeamArt = Sprite.Create(art.texture, new Rect(source.x, source.y + 100f, source.width, 2f), new Vector2(.5f, .5f), art.pixelsPerUnit, 0, SpriteMeshType.FullRect);
            }
            RectTransform seam = Child(frame, "Header seam");
            // The anchors use fractions of the 290-pixel art height, which puts the seam between
            // 27 and 35 units from the top at that scale.
            seam.anchorMin = new Vector2(0f, 1f - 35f / art.rect.height);
            seam.anchorMax = new Vector2(1f, 1f - 27f / art.rect.height);
            seam.offsetMin = seam.offsetMax = Vector2.zero;
            Image seamImage = AddColor(seam);
            seamImage.sprite = _settingsSeamArt;
            seamImage.color = background.color;
            return frame;
        }

        /// <summary>
        /// Picks the first loaded dropdown under an ancestor named Setting_Language that has a
        /// template, caption and item text and is not one of ours. It returns null when none
        /// qualifies.
        /// </summary>
        private TMP_Dropdown FindDropdown()
        {
            TMP_Dropdown[] dropdowns = Resources.FindObjectsOfTypeAll<TMP_Dropdown>();
            for (int i = 0; i < dropdowns.Length; i++)
            {
                TMP_Dropdown candidate = dropdowns[i];
                if (candidate.template == null || candidate.captionText == null || candidate.itemText == null || candidate.transform.IsChildOf(_root)) continue;
                for (Transform parent = candidate.transform.parent; parent != null; parent = parent.parent)
                    if (parent.name == "Setting_Language") return candidate;
            }
            return null;
        }

        /// <summary>
        /// Clones the native dropdown into the form with new options and a new listener. It returns
        /// null without a source, so callers build their own picker instead.
        /// </summary>
        private TMP_Dropdown BuildDropdown(RectTransform form, TMP_Dropdown source, string label, float top, IEnumerable<string> choices, Action<int> select)
        {
            if (source == null) return null;
            GameObject instance = LifeSettingsNative.Clone(source.gameObject, form);
            instance.name = label + " dropdown";
            RectTransform rect = (RectTransform)instance.transform;
            TMP_Dropdown dropdown = instance.GetComponent<TMP_Dropdown>();
            // When the frame can be sliced, the dropdown matches the width of the other editor
            // rows. Otherwise it keeps the source's width.
            float width = SliceDropdownFrame(dropdown.targetGraphic as Image) ? EditorWidth - 68f : ((RectTransform)source.transform).rect.width;
            Place(rect, 54f, top, width, 22f);
            rect.localScale = Vector3.one;
            // A new event object drops any listeners the clone carried over from the source
            // dropdown.
            dropdown.onValueChanged = new TMP_Dropdown.DropdownEvent();
            dropdown.options = new List<TMP_Dropdown.OptionData>();
            foreach (string choice in choices) dropdown.options.Add(new TMP_Dropdown.OptionData(choice));
            dropdown.RefreshShownValue();
            dropdown.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            NativeDropdownInput.Prepare(dropdown);
            RectTransform template = dropdown.template;
            template.anchorMin = new Vector2(0f, template.anchorMin.y);
            template.anchorMax = new Vector2(1f, template.anchorMax.y);
            // The popup list is stretched to the dropdown's width and limited to 112 units in
            // height.
            template.anchoredPosition = new Vector2(0f, template.anchoredPosition.y); template.sizeDelta = new Vector2(0f, Mathf.Min(112f, template.sizeDelta.y));
            // Any choice also ends editing of the name field, so focus leaves it.
            dropdown.onValueChanged.AddListener(index => { select(index); _name.DeactivateInputField(); });
            instance.SetActive(true);
            return dropdown;
        }

        /// <summary>
        /// Adds icon slots to the dropdown caption and items, applies icons already loaded, and
        /// requests the rest. Their callbacks fill them in later.
        /// </summary>
        private void PrepareAffinityDropdownIcons()
        {
            _affinityDropdown.captionImage = AddAffinityDropdownIcon(_affinityDropdown.captionText, 8f);
            _affinityDropdown.itemImage = AddAffinityDropdownIcon(_affinityDropdown.itemText, 20f);
            for (int i = 0; i < StashAffinityOption.Choices.Length; i++)
                if (_affinityIcons[i] != null) SetAffinityDropdownIcon(i, _affinityIcons[i]);
                else AffinityIcon(i);
        }

        /// <summary>
        /// Places a 12-unit icon at the given left offset and pushes the label to start 5 units
        /// after it. The icon stays disabled until a sprite is assigned.
        /// </summary>
        private static Image AddAffinityDropdownIcon(TMP_Text label, float left)
        {
            RectTransform rect = Child((RectTransform)label.transform.parent, AffinityDropIcon);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, .5f);
            rect.pivot = new Vector2(0f, .5f);
            rect.anchoredPosition = new Vector2(left, 0f);
            rect.sizeDelta = new Vector2(12f, 12f);
            Image image = rect.gameObject.AddComponent<Image>();
            image.preserveAspect = true;
            image.raycastTarget = false;
            image.enabled = false;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            Vector2 offset = label.rectTransform.offsetMin;
            offset.x = left + 12f + 5f;
            label.rectTransform.offsetMin = offset;
            return image;
        }

        /// <summary>
        /// Sets the option's sprite, which sits at dropdown index option + 1 because "None" comes
        /// first, and refreshes the caption when that option is selected.
        /// </summary>
        private void SetAffinityDropdownIcon(int option, Sprite sprite)
        {
            if (_affinityDropdown == null) return;
            int dropdownIndex = option + 1;
            TMP_Dropdown.OptionData choice = _affinityDropdown.options[dropdownIndex];
            choice.image = sprite;
            if (_affinityDropdown.value == dropdownIndex) _affinityDropdown.RefreshShownValue();
            // The item list exists only while the dropdown is open, so an icon loaded then is also
            // patched into the matching "Item N: label" row.
            Transform list = _affinityDropdown.template.parent.Find("Dropdown List");
            ScrollRect scroll = list == null ? null : list.GetComponentInChildren<ScrollRect>();
            if (scroll == null || scroll.content == null) return;
            Transform itemRoot = scroll.content.Find("Item " + dropdownIndex + ": " + choice.text);
            if (itemRoot == null) return;
            Image itemIcon = itemRoot.Find(AffinityDropIcon).GetComponent<Image>();
            itemIcon.sprite = sprite;
            itemIcon.enabled = true;
        }

        /// <summary>
        /// Replaces the cloned frame with a copy sliced 12 on the left and 20 on the right, so it
        /// can widen without stretching its ends. It does this only for the exact unpacked 100 by
        /// 22 native art, and otherwise returns false.
        /// </summary>
        private bool SliceDropdownFrame(Image image)
        {
            Sprite art = image == null ? null : image.sprite;
            if (art == null || art.name != "button_resolution+language_normal-hover-push_0" || art.packed || art.rect.width != 100f || art.rect.height != 22f) return false;
            Canvas canvas = image.GetComponentInParent<Canvas>(true);
            float pixelsPerUnit = canvas == null ? 100f : canvas.referencePixelsPerUnit;
            // Created once, shared by both dropdowns, and destroyed in Dispose.
            if (_dropdownFrame == null) _dropdownFrame = Sprite.Create(art.texture, art.textureRect, new Vector2(.5f, .5f), pixelsPerUnit, 0, SpriteMeshType.FullRect, new Vector4(12f, 0f, 20f, 0f));
            image.sprite = _dropdownFrame;
            image.type = Image.Type.Sliced;
            image.pixelsPerUnitMultiplier = 1f;
            return true;
        }

        /// <summary>
        /// Fallback sort control: a button that toggles a hidden list with one 16-unit row per
        /// SortLabels entry, opening 21 units below the sort row.
        /// </summary>
        private void BuildSortPicker(RectTransform form)
        {
            float width = EditorWidth - 68f;
            Button dropdown = MakeButton(form, "", _secondary, 10f, () =>
            {
                _name.DeactivateInputField();
                _sortPicker.gameObject.SetActive(!_sortPicker.gameObject.activeSelf);
            }, out _sortText, false);
            dropdown.interactable = _session.CanConfigureSort;
            Place(dropdown, 54f, 75f, width, FooterHeight);
            _sortPicker = Child(form, "Sort choices");
            Place(_sortPicker, 54f, SortTop + 21f, width, 16f * SortLabels.Length);
            _sortPicker.gameObject.SetActive(false);
            for (int i = 0; i < SortLabels.Length; i++)
            {
                StashSort mode = (StashSort)i;
                Button option = MakeButton(_sortPicker,
                    SortLabels[i], _secondary, 10f, () =>
                    {
                        _draftSort = mode;
                        _sortPicker.gameObject.SetActive(false);
                        UpdateDraft();
                        // Selection goes back to the sort button so keyboard or pad navigation
                        // continues from there.
                        if (EventSystem.current != null)
                            EventSystem.current.SetSelectedGameObject(dropdown.gameObject);
                    }, out _, false);
                Place(option, 0f, i * 16f, width, 16f);
            }
        }

        /// <summary>
        /// Fallback affinity control: a full overlay over the editor with its own scrim, holding a
        /// three-column grid of toggles and a Done button.
        /// </summary>
        private void BuildAffinityPicker(Image art, Toggle toggleArt)
        {
            _affinityPicker = Child(_editor, "Affinity choices");
            Stretch(_affinityPicker);
            _affinityPicker.gameObject.SetActive(false);
            Image scrim = _affinityPicker.gameObject.AddComponent<Image>();
            scrim.color = new Color(0f, 0f, 0f, 0.4f);
            RectTransform form = BuildSettingsFrame(_affinityPicker, "Affinity frame", art);
            // Rows are the option count divided by 3, rounded up. For example, 7 options give 3
            // rows and a form height of 30 + 63 + 2 = 95, plus 29 for Done.
            int rows = (_affinityChoices.Length + 3 - 1)
                / 3;
            float formHeight = 30f
                + rows * 21f + 2f;
            float formWidth = EditorWidth;
            form.sizeDelta = new Vector2(formWidth, formHeight + 29f);
            PutLabel(form, "Affinities", 10f, 8f, formWidth - 20f, 15f, 11f, TextAlignmentOptions.Midline);
            ToggleGroup group = form.gameObject.AddComponent<ToggleGroup>();
            // The toggle group keeps at most one option on, and allowSwitchOff lets the last one
            // be turned off.
            group.allowSwitchOff = true;
            float pitch = (formWidth - 26f) / 3f;
            for (int i = 0; i < _affinityChoices.Length; i++)
            {
                StashAffinityOption option = StashAffinityOption.Choices[i];
                Toggle choice = BuildToggle(form, option.Label, 30f + i / 3 * 21f, toggleArt,
                    13f + i % 3 * pitch, pitch, 9.5f);
                TextMeshProUGUI choiceLabel = choice.GetComponentInChildren<TextMeshProUGUI>(true);
                choiceLabel.fontSizeMin = 7f;
                choiceLabel.fontSizeMax = 9.5f;
                choiceLabel.enableAutoSizing = true;
                choiceLabel.overflowMode = TextOverflowModes.Ellipsis;
                choice.group = group;
                choice.onValueChanged.AddListener(on =>
                {
                    // Turning an option on replaces the whole draft with its category. Turning it
                    // off clears only that category's bits.
                    if (on) _draftAffinities = option.Category;
                    else _draftAffinities &= ~option.Category;
                });
                _affinityChoices[i] = choice;
            }
            Button done = MakeButton(form, "Done", _primary, 10.5f, () => { _affinityPicker.gameObject.SetActive(false); UpdateDraft(); }, out _, false);
            Place(done, (formWidth - 76f) * .5f, formHeight, 76f, FooterHeight);
        }

        /// <summary>
        /// Syncs the toggles from the draft without notifying, so their listeners do not rewrite
        /// the draft while the picker opens.
        /// </summary>
        private void ShowAffinities()
        {
            _name.DeactivateInputField();
            for (int i = 0; i < _affinityChoices.Length; i++)
                _affinityChoices[i].SetIsOnWithoutNotify((_draftAffinities & StashAffinityOption.Choices[i].Category) != 0);
            _affinityPicker.gameObject.SetActive(true);
        }

        /// <summary>
        /// Pushes the draft values into whichever controls exist: dropdowns are set without notify,
        /// and the fallback labels are rewritten.
        /// </summary>
        private void UpdateDraft()
        {
            int affinity = StashAffinityOption.IndexOf(_draftAffinities);
            if (_affinityText != null)
            {
                _affinityText.text = affinity < 0 ? "None" : StashAffinityOption.Choices[affinity].Label;
                SetDraftIcon(AffinityIcon(affinity));
            }
            else _affinityDropdown.SetValueWithoutNotify(affinity + 1);
            if (_sortDropdown != null) _sortDropdown.SetValueWithoutNotify((int)_draftSort);
            else _sortText.text = SortLabels[(int)_draftSort] + "  ▾";
            _colorSample.color = TabColors[_draftColor];
            UpdateDeleteButton();
        }

        private void SetDraftIcon(Sprite icon)
        {
            _draftIcon.sprite = icon;
            _draftIcon.gameObject.SetActive(icon != null);
            // The text starts 21 units in when an icon is shown (10-unit icon at 7) and 7 units in
            // when none is shown.
            _affinityText.rectTransform.offsetMin = new Vector2(icon != null ? 21f : 7f, 0f);
        }

        /// <summary>
        /// Does nothing unless the session reports it is available. It builds the editor if needed,
        /// closes search help and search input, and loads the draft from the selected tab.
        /// </summary>
        private void ShowEditor()
        {
            if (!_session.Available()) return;
            if (_editor == null) BuildEditor(_panel.GetComponent<Image>());
            _searchHelp.Hide();
            _searchInput.DeactivateInputField();
            StashTab tab = _session.Data.Tabs[_session.Selected];
            _draftAffinities = tab.Affinities;
            _draftSort = tab.Sort;
            _draftColor = tab.Color;
            _name.SetTextWithoutNotify(tab.Name);
            // The crafting flag comes from the session, not from the tab. The other two toggles
            // come from the selected tab.
            _craftingToggle.SetIsOnWithoutNotify(_session.AllowsCrafting);
            _expansionToggle.SetIsOnWithoutNotify(tab.Expanded);
            _autoSortToggle.SetIsOnWithoutNotify(tab.AutoSort);
            _editor.gameObject.SetActive(true);
            UpdateDraft();
        }

        internal void EditNewTab() => ShowEditor();

        /// <summary>
        /// The editor closes only when the session accepts the edit. On rejection it stays open
        /// with the draft intact.
        /// </summary>
        private void SaveEditor()
        {
            if (_session.Edit(_name.text, _draftColor, _draftAffinities, _draftSort, _craftingToggle.isOn, _expansionToggle.isOn, _autoSortToggle.isOn)) HideEditor();
        }

        /// <summary>
        /// If the session refuses deletion, the editor stays open and the delete button and hint
        /// are recomputed.
        /// </summary>
        private void DeleteTab()
        {
            if (_session.DeleteSelected()) HideEditor();
            else UpdateDeleteButton();
        }

        private void UpdateDeleteButton()
        {
            if (_delete == null) return;
            bool available = _session.CanDeleteSelected;
            _delete.interactable = available;
            // The hint is shown only when deletion is unavailable and the selected tab is not the
            // first.
            _deleteHint.text = available || _session.Selected == 0 ? "" : "Empty this tab to delete it";
        }

        /// <summary>
        /// Decoration images ignore raycasts, so they never take clicks from the controls beneath
        /// them.
        /// </summary>
        private static Image AddColor(RectTransform rect)
        {
            Image image = rect.gameObject.AddComponent<Image>();
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Builds a row with a 12-unit checkbox and a label. The row's clear background is the
        /// raycast target, so a click on the label also flips the toggle.
        /// </summary>
        private Toggle BuildToggle(RectTransform form, string label, float top, Toggle template,
            float x = 14f, float width = 150f, float font = FooterFont)
        {
            RectTransform row = Child(form, label);
            Place(row, x, top, width, FooterHeight);
            Image background = row.gameObject.AddComponent<Image>();
            background.color = Color.clear;
            Toggle toggle = row.gameObject.AddComponent<Toggle>();
            RectTransform box = Child(row, "Crafting checkbox");
            Place(box, 0f, 3f, 12f, 12f);
            Image boxImage = AddColor(box);
            RectTransform mark = Child(box, "Checked");
            Stretch(mark);
            Image markImage = AddColor(mark);
            // The box and check art come from the native toggle when one was found. Otherwise the
            // first palette sprite is used, or a flat color, with a smaller tinted check mark.
            if (template != null)
            {
                boxImage.sprite = ((Image)template.targetGraphic).sprite;
                markImage.sprite = ((Image)template.graphic).sprite;
            }
            else
            {
                boxImage.sprite = _palette[0];
                if (boxImage.sprite == null) boxImage.color = new Color32(243, 203, 116, 255);
                mark.offsetMin = new Vector2(3f, 3f);
                mark.offsetMax = new Vector2(-3f, -3f);
                markImage.color = new Color32(247, 203, 103, 255);
            }
            toggle.targetGraphic = boxImage;
            toggle.graphic = markImage;
            toggle.toggleTransition = Toggle.ToggleTransition.None;
            PutLabel(row, label, 17f, 0f, width - 17f, FooterHeight, font, TextAlignmentOptions.MidlineLeft);
            return toggle;
        }

        /// <summary>
        /// Prefers the chest's own crafting exclusion toggle and then the crafting UI's
        /// nearby-chests toggle. Each is taken only if both its box and check have sprites.
        /// </summary>
        private Toggle FindCraftingToggle()
        {
            Toggle[] toggles = _chestUi.GetComponentsInChildren<Toggle>(true);
            for (int i = 0; i < toggles.Length; i++)
                if (toggles[i].name == "ChestCraftingExclusionButton" && HasCraftingArt(toggles[i]))
                    return toggles[i];
            CraftingUI[] crafting = Resources.FindObjectsOfTypeAll<CraftingUI>();
            for (int i = 0; i < crafting.Length; i++)
                if (HasCraftingArt(crafting[i].sortUseNearbyChests))
                    return crafting[i].sortUseNearbyChests;
            return null;
        }

        private static bool HasCraftingArt(Toggle toggle)
        {
            if (toggle == null) return false;
            Image box = toggle.targetGraphic as Image, mark = toggle.graphic as Image;
            return box != null && box.sprite != null && mark != null && mark.sprite != null;
        }

        /// <summary>
        /// Hides the first active native crafting exclusion toggle and remembers it, so Dispose
        /// reactivates only what was hidden here.
        /// </summary>
        private void HideLegacyCraftingToggle()
        {
            Toggle[] toggles = _chestUi.GetComponentsInChildren<Toggle>(true);
            for (int i = 0; i < toggles.Length; i++)
            {
                if (toggles[i].name != "ChestCraftingExclusionButton" || !toggles[i].gameObject.activeSelf) continue;
                _legacyCrafting = toggles[i].gameObject;
                _legacyCrafting.SetActive(false);
                break;
            }
        }

        /// <summary>
        /// Closes the pickers and dropdown popups even when the editor itself is already closed. It
        /// then returns selection to the settings button, but only while the chest window is
        /// active.
        /// </summary>
        internal void HideEditor()
        {
            if (_affinityDropdown != null) _affinityDropdown.Hide();
            if (_sortDropdown != null) _sortDropdown.Hide();
            if (_affinityPicker != null) _affinityPicker.gameObject.SetActive(false);
            if (_sortPicker != null) _sortPicker.gameObject.SetActive(false);
            if (_editor == null || !_editor.gameObject.activeSelf) return;
            _editor.gameObject.SetActive(false);
            EventSystem current = EventSystem.current;
            if (current != null && _chestUi.activeInHierarchy) current.SetSelectedGameObject(_settings.gameObject);
        }

        private PropertyNameField MakeInput(RectTransform field, int limit, string hint = null, bool isSearch = false)
        {
            // The field stays inactive while its parts are attached, so the input component
            // enables only after its viewport and text are assigned.
            field.gameObject.SetActive(false);
            Image background = field.gameObject.AddComponent<Image>();
            background.sprite = _secondary;
            background.type = Image.Type.Sliced;
            RectTransform viewport = Child(field, "Text viewport");
            Stretch(viewport);
            // The search field is inset 3 units vertically and other inputs 1 unit. Both are inset
            // 7 units horizontally, and the RectMask2D clips text inside that.
            float verticalInset = isSearch ? 3f : 1f;
            viewport.offsetMin = new Vector2(7f, verticalInset);
            viewport.offsetMax = new Vector2(-7f, -verticalInset);
            viewport.gameObject.AddComponent<RectMask2D>();
            TextMeshProUGUI text = Label(viewport, "", 10f, TextAlignmentOptions.MidlineLeft);
            PropertyNameField input = isSearch ? field.gameObject.AddComponent<StashSearchInput>() : field.gameObject.AddComponent<PropertyNameField>();
            input.targetGraphic = background;
            input.textViewport = viewport;
            input.textComponent = text;
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.characterLimit = limit;
            // Rich text is off, so typed tags show as literal text.
            input.richText = false;
            if (hint != null)
            {
                TextMeshProUGUI prompt = Label(viewport, hint, 10.5f, TextAlignmentOptions.MidlineLeft);
                prompt.color = new Color32(229, 211, 172, 255);
                input.placeholder = prompt;
            }
            input.SetTextWithoutNotify("");
            field.gameObject.SetActive(true);
            return input;
        }

        /// <summary>
        /// Places the help icon in the footer at the quest icon's 12 by 14 size. Without that
        /// sprite it shows a "?" over a transparent image.
        /// </summary>
        private StashSearchHelp AddSearchHelp()
        {
            RectTransform rect = Child(_root, "Search help");
            PlaceFooter(rect, StashTabsLayout.SearchHelpX(_width), 12f, 14f);
            Image image = rect.gameObject.AddComponent<Image>();
            image.sprite = _questHelp;
            image.preserveAspect = true;
            if (_questHelp == null)
            {
                image.color = Color.clear;
                // Keeps the renderer from culling the fully transparent image.
                image.canvasRenderer.cullTransparentMesh = false;
                Label(rect, "?", 11f, TextAlignmentOptions.Midline);
            }
            return rect.gameObject.AddComponent<StashSearchHelp>();
        }

        /// <summary>
        /// Creates an image button with a centered label. A sprite with borders is drawn sliced,
        /// and mapTab makes it a StashTabButton.
        /// </summary>
        private Button MakeButton(RectTransform parent, string text, Sprite sprite, float size, UnityAction click, out TextMeshProUGUI label, bool mapTab = false)
        {
            RectTransform container = Child(parent, text);
            Image image = container.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.type = sprite.border.sqrMagnitude > 0 ? Image.Type.Sliced : Image.Type.Simple;
            Button button = mapTab ? container.gameObject.AddComponent<StashTabButton>() : container.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(click);
            label = Label(container, text, size, TextAlignmentOptions.Midline);
            label.rectTransform.offsetMin = new Vector2(1.5f, 0f);
            label.rectTransform.offsetMax = new Vector2(-1.5f, 1.5f);
            return button;
        }

        private void PutLabel(RectTransform parent, string value, float x, float y, float width, float height, float size, TextAlignmentOptions align)
        {
            TextMeshProUGUI text = Label(parent, value, size, align);
            Place(text.rectTransform, x, y, width, height);
        }

        /// <summary>
        /// Copies the font and material from the native title style so added text matches the chest
        /// UI. Labels stretch over their parent and ignore raycasts.
        /// </summary>
        private TextMeshProUGUI Label(RectTransform parent, string text, float size, TextAlignmentOptions align)
        {
            RectTransform rect = Child(parent, "Label");
            Stretch(rect);
            TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            label.font = _style.font;
            label.fontSharedMaterial = _style.fontSharedMaterial;
            label.fontSize = size;
            label.enableAutoSizing = false;
            label.overflowMode = TextOverflowModes.Overflow;
            label.text = text;
            label.alignment = align;
            label.enableWordWrapping = false;
            label.richText = false;
            label.color = new Color32(255, 247, 219, 255);
            label.raycastTarget = false;
            return label;
        }

        /// <summary>
        /// New children take the parent's layer and keep local layout because worldPositionStays is
        /// false.
        /// </summary>
        private static RectTransform Child(RectTransform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            return rect;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        private static void Place(Button button, float x, float y, float width, float height)
        {
            Place((RectTransform)button.transform, x, y, width, height);
        }

        private static float FooterButtonWidth(Button button)
        {
            Rect rect = button.image.sprite.rect;
            return StashTabsLayout.SpriteWidth(rect.width, rect.height, FooterHeight);
        }

        /// <summary>
        /// Anchors to the bottom-left and centers the height in the footer band. For example, the
        /// 14-unit help icon sits at y = 5 + (18 - 14) / 2 = 7.
        /// </summary>
        private static void PlaceFooter(RectTransform rect, float x, float width, float height = FooterHeight)
        {
            rect.anchorMin = rect.anchorMax = Vector2.zero; rect.pivot = Vector2.zero;
            rect.anchoredPosition = new Vector2(x, FooterBottom + (FooterHeight - height) * .5f);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Anchors to the top-left corner with y measured downward, so a y of 27 places the top
        /// edge 27 units below the parent's top.
        /// </summary>
        private static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f); rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// While saving, it shows a status row under the panel, lays a clear shield over the chest
        /// UI, disables its CanvasGroup and clears any selection inside it. Calling it with false
        /// hides these and restores the group.
        /// </summary>
        internal void SetSaving(bool saving)
        {
            if (!saving)
            {
                if (_savingRow != null) _savingRow.gameObject.SetActive(false);
                if (_savingShield != null) _savingShield.gameObject.SetActive(false);
                if (_savingGroup != null)
                {
                    _savingGroup.interactable = _previousInteractable;
                    // The group is destroyed only if this panel added it. A native group keeps its
                    // earlier interactable value.
                    if (_ownsSavingGroup) UnityEngine.Object.Destroy(_savingGroup);
                    _savingGroup = null;
                }
                return;
            }
            _searchHelp.Hide();

            if (_savingRow == null)
            {
                _savingRow = Child(_panel, "Chest saving status");
                _savingRow.anchorMin = _savingRow.anchorMax = new Vector2(1f, 0f);
                // The top-right pivot with a -4 offset hangs the row just below the panel's
                // bottom-right corner.
                _savingRow.pivot = new Vector2(1f, 1f);
                _savingRow.anchoredPosition = new Vector2(-2f, -4f);

                TextMeshProUGUI text = Label(_savingRow, "Saving Chest", 10.5f, TextAlignmentOptions.MidlineLeft);
                float textWidth = text.GetPreferredValues("Saving Chest", float.PositiveInfinity, float.PositiveInfinity).x;
                // The row is the text width plus 14 units for the 10-unit spinner drawn at x = 5.
                _savingRow.sizeDelta = new Vector2(textWidth + 14f, 14f);
                text.rectTransform.offsetMin = new Vector2(14f, 0f);

                RectTransform spinner = Child(_savingRow, "Saving spinner");
                spinner.anchorMin = spinner.anchorMax = new Vector2(0f, 0.5f);
                spinner.sizeDelta = Vector2.one * 10f;
                spinner.anchoredPosition = new Vector2(5f, 0f);
                spinner.gameObject.AddComponent<StashSavingSpinner>().raycastTarget = false;
            }

            if (_savingShield == null)
            {
                _savingShield = Child((RectTransform)_chestUi.transform, "Chest saving input shield");
                Stretch(_savingShield);
                Image shield = _savingShield.gameObject.AddComponent<Image>();
                shield.color = Color.clear;
                shield.canvasRenderer.cullTransparentMesh = false;
            }
            // Moved last on every call so the shield stays above anything added to the chest UI
            // since.
            _savingShield.SetAsLastSibling();
            _savingShield.gameObject.SetActive(true);
            _savingRow.gameObject.SetActive(true);

            // The prior interactable state is captured only when the group is first acquired, so a
            // repeated SetSaving(true) does not record false.
            if (_savingGroup == null)
            {
                _savingGroup = _chestUi.GetComponent<CanvasGroup>();
                _ownsSavingGroup = _savingGroup == null;
                if (_ownsSavingGroup) _savingGroup = _chestUi.AddComponent<CanvasGroup>();
                _previousInteractable = _savingGroup.interactable;
            }
            _savingGroup.interactable = false;

            var current = EventSystem.current;
            var selected = current == null ? null : current.currentSelectedGameObject;
            // Clears a selection inside the chest UI so keyboard or pad input cannot act on it
            // during the save.
            if (selected != null && selected.transform.IsChildOf(_chestUi.transform)) current.SetSelectedGameObject(null);
        }

        /// <summary>
        /// Also called from the constructor's catch, so each step checks for parts that were never
        /// built. Saving state is undone first so the CanvasGroup is restored before its overlays
        /// are destroyed.
        /// </summary>
        public void Dispose()
        {
            SetSaving(false);
            if (_savingRow != null) UnityEngine.Object.Destroy(_savingRow.gameObject);
            if (_savingShield != null) UnityEngine.Object.Destroy(_savingShield.gameObject);
            if (_searchInput != null) _searchInput.DeactivateInputField(false);
            if (_panel != null)
            {
                _panel.offsetMin = _panelBottom;
                _panel.offsetMax = _panelTop;
                // Offsets are restored before the frame is unsliced, returning the panel to its
                // native size and art together.
                SetExpandedFrame(false);
            }
            if (_header != null) _header.anchoredPosition = _headerPosition;
            if (_headerIconChanged && _headerImage != null)
            {
                _headerImage.sprite = _originalHeaderSprite;
                _headerImage.preserveAspect = _originalHeaderAspect;
            }
            if (_originalHeaderTitle != null && _style != null)
            {
                _style.text = _originalHeaderTitle;
                if (_headerLocalizer != null)
                    _headerLocalizer.SetTerm(_originalHeaderTerm);
            }
            if (_legacyCrafting != null) _legacyCrafting.SetActive(true);
            if (_settingsSeamArt != null) UnityEngine.Object.Destroy(_settingsSeamArt);
            if (_expandedFrameArt != null) UnityEngine.Object.Destroy(_expandedFrameArt);
            if (_root != null)
            {
                // Deactivated before Destroy, which takes effect only at frame end. Pending icon
                // callbacks check activeInHierarchy and then stop touching the panel.
                _root.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(_root.gameObject);
            }
            if (_dropdownFrame != null) UnityEngine.Object.Destroy(_dropdownFrame);
        }
    }
}
