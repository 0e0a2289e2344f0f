/*
 * Adds Partners and Properties tabs to an existing settings screen by cloning that screen's own
 * rows, buttons and tab button, then stripping the copies of game behaviour. A Harmony postfix on
 * SettingsUI.Start attaches one component per screen. Build copies the original panel and button
 * arrays, inserts the new panels right after the Audio tab, re-spaces the whole tab strip and
 * ring-links tab navigation, and records enough for Restore to undo all of it. Update polls four
 * times a second; while a panel is visible, Refresh or RefreshProperties reads a snapshot from
 * BedRuntime and rebuilds dropdown options only when a key string built from that snapshot
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Wish;

namespace MelveLin
{
    /// <summary>
    /// Lives on the SettingsUI's own GameObject. Attach adds it, and Restore removes everything it
    /// built and puts the screen's arrays back.
    /// </summary>
    public sealed class LifeSettingsNative : MonoBehaviour
    {
        private SettingsUI _ui;
        /// <summary>
        /// Shallow copies of ui.panels and ui.buttons taken before any insertion. Restore assigns
        /// these back, so they must be captured before Build changes the arrays.
        /// </summary>
        private Transform[] _originalPanels;
        private Image[] _originalButtons;
        /// <summary>
        /// Root of the Partners page. BuildProperties points it at the Properties page for a while
        /// so the row helpers parent into that page, then sets it back.
        /// </summary>
        private GameObject _panel;
        private GameObject _tab;
        /// <summary>
        /// Created at runtime from a crop of a loaded sprite. Restore destroys both this and
        /// _relationshipTexture.
        /// </summary>
        private Sprite _relationshipSprite;
        private Texture2D _relationshipTexture;
        private TMP_Dropdown _partners;
        private TMP_Dropdown _roles;
        private TMP_Text _status;
        /// <summary>
        /// Template label whose font, material, style, maximum size, alignment and margin are
        /// copied onto every cloned row label.
        /// </summary>
        private TMP_Text _rowStyle;
        private TMP_Text _requestLabel;
        private Toggle _sharedBeds;
        private Toggle _afkRest;
        private UnityEngine.UI.Button _send;
        private UnityEngine.UI.Button _decline;
        private UnityEngine.UI.Button _save;
        private UnityEngine.UI.Button _end;
        private UnityEngine.UI.Button _keep;
        /// <summary>
        /// Owner id picked in the Partners dropdown. It is null when unset, and it is "" when the
        /// placeholder entry is picked; Send treats both as no choice.
        /// </summary>
        private string _selected;
        /// <summary>
        /// Roster key from the last rebuild. When the new key matches it, the dropdown options are
        /// left alone, so polling does not reset the list.
        /// </summary>
        private string _rosterKey;
        /// <summary>
        /// Character seen on the last Refresh. When it changes, the player choice, the role and the
        /// roster key are all reset.
        /// </summary>
        private string _character;
        /// <summary>
        /// Pair id armed by the first End partnership click. A second click ends the pair only
        /// while this still equals the current PairId; it is cleared whenever the panel is hidden.
        /// </summary>
        private string _endingPair;
        /// <summary>
        /// 0 means no role chosen; 1 and 2 are the Wife and Husband options, matching the dropdown
        /// indices.
        /// </summary>
        private int _role;
        private bool _built;
        /// <summary>
        /// Set once Restore starts and never cleared, so repeated Restore calls return at once and
        /// OnDisable skips saving during teardown.
        /// </summary>
        private bool _restoring;
        /// <summary>
        /// Unscaled time at which Update next polls.
        /// </summary>
        private float _next;
        private GameObject _propertyPanel;
        private GameObject _propertyTab;
        private TMP_Dropdown _propertyHomes;
        private TMP_Dropdown _propertyAccess;
        private TMP_Dropdown _propertyPlayers;
        private TMP_Dropdown _propertySpouseHome;
        private TMP_InputField _propertyName;
        private Toggle _propertyMode;
        private TMP_Text _propertyInfo;
        private Image _propertyIcon;
        /// <summary>
        /// Earliest time a missing Properties icon may be searched for again. Each attempt pushes
        /// it two seconds ahead.
        /// </summary>
        private float _nextPropertyIcon;
        private UnityEngine.UI.Button _propertyRename;
        private UnityEngine.UI.Button _propertySaveName;
        private UnityEngine.UI.Button _propertyPermission;
        private UnityEngine.UI.Button _propertyClear;
        private string _propertySpouseKey;
        private string _selectedProperty;
        private string _selectedPropertyPlayer;
        /// <summary>
        /// Key of the home list at the last rebuild of the Property dropdown.
        /// </summary>
        private string _propertyUiKey;
        /// <summary>
        /// Key of the selected property plus each player and their access flag, used to decide when
        /// the Player dropdown is rebuilt.
        /// </summary>
        private string _propertyPeopleKey;
        /// <summary>
        /// Id of the property whose label is in the name field. While editing that same id, polling
        /// does not overwrite the typed text.
        /// </summary>
        private string _propertyNameFor;
        /// <summary>
        /// True between a Rename click and the end of editing. Editing ends on a new selection,
        /// when the property stops being active, or when the saved name shows up in the record.
        /// </summary>
        private bool _propertyEditing;
        /// <summary>
        /// Cleaned name sent by the last save. Once the selected record's Name equals it, the
        /// rename is treated as done.
        /// </summary>
        private string _propertySubmitted;

        /// <summary>
        /// Static, so it spans every settings screen. It holds each component whose Build
        /// succeeded, letting Shutdown undo them all.
        /// </summary>
        private static readonly List<LifeSettingsNative> Instances = new List<LifeSettingsNative>();

        /// <summary>
        /// Installs the typing guard first, then patches the non-public Start so each settings
        /// screen created later gets a component. Throws before patching if Start is not found. The
        /// scan that follows covers screens that already exist, including inactive ones.
        /// </summary>
        internal static void Install(Harmony hooks)
        {
            NativeTypingGuard.Install(hooks);
            MethodInfo start = typeof(SettingsUI).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic);
            if (start == null) throw new MissingMethodException("Native settings tabs are unavailable.");
            hooks.Patch(start, postfix: new HarmonyMethod(typeof(LifeSettingsNative), "Attach"));
            // The true argument includes inactive objects, so screens that are already created but
            // hidden are found too.
            foreach (SettingsUI ui in FindObjectsOfType<SettingsUI>(true)) Attach(ui);
        }

        /// <summary>
        /// Harmony postfix; the parameter is named __instance so Harmony passes the patched object.
        /// The duplicate check lets both the patch and the initial scan call this safely. If Build
        /// throws, the half-built component is restored and destroyed and the error only logged, so
        /// the screen keeps its original tabs.
        /// </summary>
        private static void Attach(SettingsUI __instance)
        {
            if (__instance == null || __instance.GetComponent<LifeSettingsNative>() != null) return;
            LifeSettingsNative component = __instance.gameObject.AddComponent<LifeSettingsNative>();
            try
            {
                component.Build(__instance);
                // Registered only after Build succeeds; failed components never reach the list.
                Instances.Add(component);
            }
            catch (Exception error)
            {
                component.Restore();
                UnityEngine.Object.Destroy(component);
                Debug.LogWarning("Brivaria QoL settings: " + error);
            }
        }

        internal static void Shutdown()
        {
            // Iterates a copy because Restore removes each component from Instances during the
            // loop.
            foreach (LifeSettingsNative component in new List<LifeSettingsNative>(Instances))
            {
                if (component != null)
                {
                    component.Restore();
                    UnityEngine.Object.Destroy(component);
                }
            }
            // Also drops entries whose objects were already destroyed and so failed the null check
            // above.
            Instances.Clear();
            NativeTypingGuard.Shutdown();
        }

        /// <summary>
        /// Strips a cloned hierarchy down to plain UI. It removes every MonoBehaviour except Unity
        /// UI components, components named UISoundElement, the button inspector and UIButton. It
        /// gives toggles and buttons empty events, detaches toggles from groups and empties
        /// explicit navigation overrides. This stops copied logic and links from acting on the
        /// original widgets.
        /// </summary>
        private static void Clean(GameObject root)
        {
            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
                if (!(behaviour is UIBehaviour) && behaviour.GetType().Name != "UISoundElement" && !(behaviour is SunHavenButtonInspector) && !(behaviour is UIButton))
                {
                    // Destroy takes effect only at the end of the frame, so the behaviour is
                    // disabled first to keep it from running until then.
                    behaviour.enabled = false;
                    UnityEngine.Object.Destroy(behaviour);
                }
            foreach (Toggle toggle in root.GetComponentsInChildren<Toggle>(true))
            {
                toggle.onValueChanged = new Toggle.ToggleEvent();
                // Without this, a cloned toggle would stay in the original's group and switch the
                // original rows off.
                toggle.group = null;
            }
            foreach (UnityEngine.UI.Button button in root.GetComponentsInChildren<UnityEngine.UI.Button>(true))
            {
                button.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
                // Automatic navigation drops any explicit neighbour links copied from the
                // template.
                button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
                SunHavenButtonInspector inspector = button.GetComponent<SunHavenButtonInspector>();
                if (inspector != null)
                {
                    // The inspector's override lists are cleared in place.
                    inspector.selectOverridesOnUp.Clear();
                    inspector.selectOverridesOnDown.Clear();
                    inspector.selectOverridesOnLeft.Clear();
                    inspector.selectOverridesOnRight.Clear();
                }
                SunHavenButton navigation = button as SunHavenButton;
                if (navigation != null)
                {
                    // On the navigation button subclass, the override lists are replaced with new
                    // empty lists.
                    navigation.selectOverridesOnUp = new List<Selectable>();
                    navigation.selectOverridesOnDown = new List<Selectable>();
                    navigation.selectOverridesOnLeft = new List<Selectable>();
                    navigation.selectOverridesOnRight = new List<Selectable>();
                }
            }
            // Runs after all listeners and navigation on the clone have been reset.
            NativeButtonBounds.Apply(root);
        }

        /// <summary>
        /// Reparents without keeping world position and pins the rect to the parent's top-left
        /// corner by its own top-left. So x runs right and y is given as a positive distance down;
        /// for example, y 42 puts the top edge 42 units below the parent's top. Scale is reset so
        /// width and height are the drawn size.
        /// </summary>
        private static RectTransform Place(Transform transform, Transform parent, float x, float y, float width, float height)
        {
            transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            rect.localScale = Vector3.one;
            return rect;
        }

        /// <summary>
        /// Copies source under parent in local space and then runs Clean on the copy. Every widget
        /// this class builds comes through here.
        /// </summary>
        internal static GameObject Clone(GameObject source, Transform parent)
        {
            GameObject clone = UnityEngine.Object.Instantiate(source, parent, false);
            Clean(clone);
            return clone;
        }

        /// <summary>
        /// Checks the layout, then builds the hidden Partners page from rows copied from the
        /// existing pages and inserts it and its tab after Audio. It then tries to add Properties,
        /// re-spaces all tab buttons and links them in a navigation ring. If anything here throws,
        /// Attach calls Restore, which puts back the copied arrays and destroys what was created.
        /// </summary>
        private void Build(SettingsUI ui)
        {
            // Panels and buttons are indexed in parallel, so their lengths must match; at least
            // three tabs are required.
            if (ui.panels == null || ui.buttons == null || ui.panels.Length != ui.buttons.Length || ui.panels.Length < 3)
                throw new InvalidOperationException("Native tab layout changed.");
            Transform active = ui.panels[0];
            // Remembers the last active panel so it can be shown again at the end of Build.
            foreach (Transform panel in ui.panels) if (panel.gameObject.activeSelf) active = panel;
            _ui = ui;
            _originalPanels = (Transform[])ui.panels.Clone();
            _originalButtons = (Image[])ui.buttons.Clone();
            int audio = -1;
            for (int i = 0; i < ui.panels.Length; i++)
                if (ui.panels[i].name.IndexOf("Audio", StringComparison.OrdinalIgnoreCase) >= 0) audio = i;
            if (audio < 0) throw new InvalidOperationException("Native Audio tab was not found.");
            Transform language = null, keybinds = null, toggleRow = null;
            UnityEngine.UI.Button buttonTemplate = null;
            // Searches every page for template rows by exact name. A later page's match overwrites
            // an earlier one, and the first button found anywhere becomes the button template.
            foreach (Transform page in ui.panels)
            {
                foreach (RectTransform rect in page.GetComponentsInChildren<RectTransform>(true))
                {
                    if (rect.name == "Setting_Language") language = rect;
                    else if (rect.name == "Setting_Keybinds") keybinds = rect;
                    else if (rect.name == "Setting_Bosses") toggleRow = rect;
                }
                if (buttonTemplate == null) buttonTemplate = page.GetComponentInChildren<UnityEngine.UI.Button>(true);
            }
            Transform prototypeDescription = language == null ? null : language.Find("DescriptionTMP");
            TMP_Text prototypeText = prototypeDescription == null ? null : prototypeDescription.GetComponent<TMP_Text>();
            Transform separator = language == null ? null : language.Find("SeparatorImage");
            if (language == null || prototypeText == null || separator == null || buttonTemplate == null || keybinds == null || toggleRow == null)
                throw new InvalidOperationException("Native partner rows are unavailable.");

            _panel = new GameObject("Partners", typeof(RectTransform));
            // Built inactive so the page stays hidden until its tab is chosen.
            _panel.SetActive(false);
            // Copies the Audio page's anchors, pivot, position and size, so the new page covers
            // the same area.
            RectTransform source = (RectTransform)ui.panels[audio];
            RectTransform rootRect = (RectTransform)_panel.transform;
            rootRect.SetParent(source.parent, false);
            rootRect.anchorMin = source.anchorMin;
            rootRect.anchorMax = source.anchorMax;
            rootRect.pivot = source.pivot;
            rootRect.anchoredPosition = source.anchoredPosition;
            rootRect.sizeDelta = source.sizeDelta;
            Image panelImage = source.GetComponent<Image>();
            if (panelImage != null)
            {
                Image copy = _panel.AddComponent<Image>();
                copy.sprite = panelImage.sprite;
                copy.type = panelImage.type;
                copy.color = panelImage.color;
                copy.raycastTarget = panelImage.raycastTarget;
            }
            _rowStyle = prototypeText;
            // All positions inside the page are top-left based, as Place defines them, and
            // measured in panel units.
            _status = Text(prototypeText, "Select a partner.", 12f, 6f, 436f, 30f);
            Separator(separator, 36f);
            _partners = Row(language, "Partner", 42f);
            _roles = Row(language, "Your role", 66f);
            // Option indices equal the values stored in _role: 0 is the placeholder, 1 is Wife and
            // 2 is Husband.
            _roles.options = new List<TMP_Dropdown.OptionData> { new TMP_Dropdown.OptionData("Choose a role"), new TMP_Dropdown.OptionData("Wife"), new TMP_Dropdown.OptionData("Husband") };
            _roles.SetValueWithoutNotify(0);
            // The event is replaced so listeners carried over from the template row cannot fire.
            _roles.onValueChanged = new TMP_Dropdown.DropdownEvent();
            _roles.onValueChanged.AddListener(role => { _role = role; Refresh(); });
            _partners.onValueChanged = new TMP_Dropdown.DropdownEvent();
            // The index maps into _choices, which is kept in step with the options. Picking the
            // placeholder sets _selected to "", which Send treats as no player.
            _partners.onValueChanged.AddListener(index => { _selected = index >= 0 && index < _choices.Count ? _choices[index] : null; Refresh(); });
            // The Keybinds row supplies a label and a button at the same x as the other rows.
            GameObject form = FormRow(keybinds, "Request", 90f);
            _send = form.GetComponentInChildren<UnityEngine.UI.Button>(true);
            _requestLabel = form.transform.Find("DescriptionTMP").GetComponent<TMP_Text>();
            if (_send == null) throw new InvalidOperationException("Native request button is unavailable.");
            SetButtonLabel(_send, "Send request");
            _send.onClick.AddListener(() => {
                BedRuntime runtime = BedRuntime.Instance;
                if (runtime == null) return;
                LifeUi life = runtime.GetLifeUi();
                // One button does two jobs: it accepts an incoming request when one can be
                // answered, and otherwise sends a request for the chosen player and role.
                if (life.CanAnswer) runtime.AnswerLife(true); else runtime.RequestLifePartner(_selected, _role);
                Refresh();
            });
            // Same button for declining an incoming request and cancelling one's own; Refresh
            // switches the label between the two.
            _decline = Button(buttonTemplate, "Decline", 245.3f, 90f, 100f, () => {
                if (BedRuntime.Instance != null) BedRuntime.Instance.AnswerLife(false);
                Refresh();
            });
            // Two-step confirmation. The first click stores the current PairId, say "P1", and
            // Refresh shows the warning. A second click while PairId is still "P1" clears the
            // stored id and ends the pair. If the pair changed between the clicks, the second
            // click just arms the new id.
            _end = Button(buttonTemplate, "End partnership", 133.3f, 90f, 124f, () => {
                BedRuntime runtime = BedRuntime.Instance;
                if (runtime == null) return;
                LifeUi life = runtime.GetLifeUi();
                if (!life.CanEnd) return;
                if (_endingPair == life.PairId)
                {
                    string pairId = _endingPair;
                    _endingPair = null;
                    runtime.EndLifePartner(pairId);
                }
                else _endingPair = life.PairId;
                Refresh();
            });
            // Disarms the pending end without any runtime call.
            _keep = Button(buttonTemplate, "Keep partner", 269.3f, 90f, 100f, () => { _endingPair = null; Refresh(); });
            // Stretches the End label over the whole button with 4 units of side padding, on one
            // line, so a label too long for the button is cut with an ellipsis instead of
            // wrapping.
            foreach (TMP_Text text in _end.GetComponentsInChildren<TMP_Text>(true))
            {
                text.enableWordWrapping = false;
                text.overflowMode = TextOverflowModes.Ellipsis;
                text.alignment = TextAlignmentOptions.Midline;
                RectTransform rect = text.rectTransform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = new Vector2(4f, 0f);
                rect.offsetMax = new Vector2(-4f, 0f);
            }
            // The shared flag chooses which preference setter the toggle calls.
            _sharedBeds = BedToggle(toggleRow, "Shared beds", 42f, true);
            _afkRest = BedToggle(toggleRow, "AFK bed rest", 66f, false);
            // Explicit save, not closing, so SavePreferences refreshes afterwards.
            _save = Button(buttonTemplate, "Save settings", 133.3f, 126f, 100f, () => SavePreferences(false));

            // The tab button is a cleaned clone of the Audio tab under the same parent.
            _tab = Clone(ui.buttons[audio].gameObject, ui.buttons[audio].transform.parent);
            _tab.name = "PartnersButton";
            foreach (TMP_Text text in _tab.GetComponentsInChildren<TMP_Text>(true)) text.text = "Partners";
            SetRelationshipIcon();
            UnityEngine.UI.Button tabButton = _tab.GetComponent<UnityEngine.UI.Button>();
            if (tabButton == null) throw new InvalidOperationException("Native tab button is unavailable.");
            tabButton.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
            // Shows the page and refreshes at once rather than waiting for the next poll.
            tabButton.onClick.AddListener(() => { ui.EnablePanel(_panel.transform); Refresh(); });

            // Inserted at the same index in both arrays so panels and buttons stay parallel.
            List<Transform> panels = new List<Transform>(ui.panels);
            panels.Insert(audio + 1, _panel.transform);
            ui.panels = panels.ToArray();
            List<Image> buttons = new List<Image>(ui.buttons);
            buttons.Insert(audio + 1, _tab.GetComponent<Image>());
            ui.buttons = buttons.ToArray();
            // Snapshot after the Partners insertion. If Properties fails, the arrays go back to
            // this point and Partners stays.
            Transform[] committedPanels = ui.panels;
            Image[] committedButtons = ui.buttons;
            // audio + 2 places Properties directly after Partners.
            try { BuildProperties(ui, language, toggleRow, buttonTemplate, audio + 2); }
            catch (Exception error)
            {
                ui.panels = committedPanels;
                ui.buttons = committedButtons;
                if (_propertyPanel != null) UnityEngine.Object.Destroy(_propertyPanel);
                if (_propertyTab != null) UnityEngine.Object.Destroy(_propertyTab);
                _propertyPanel = _propertyTab = null;
                Debug.LogWarning("Properties settings: " + error);
            }
            // Records each original button's position and size, indexed like _originalButtons, for
            // Restore.
            for (int i = 0; i < _originalButtons.Length; i++)
            {
                RectTransform rect = (RectTransform)_originalButtons[i].transform;
                _positions.Add(rect.anchoredPosition);
                _sizes.Add(rect.sizeDelta);
            }
            // Re-spaces all tabs at the first button's width, centred where the originals were.
            // For example, originals at x 0, 100, 200 with width 80 give centre 100 and gap 20.
            // With 5 buttons the strip spans 5×80 + 4×20 = 480, so left is −140 and the centres
            // fall at −100, 0, 100, 200 and 300.
            float centre = (_positions[0].x + _positions[_positions.Count - 1].x) / 2f;
            float gap = _positions.Count > 1 ? Math.Max(2f, _positions[1].x - _positions[0].x - _sizes[0].x) : 8f;
            float width = _sizes[0].x;
            float left = centre - (width * ui.buttons.Length + gap * (ui.buttons.Length - 1)) / 2f;
            for (int i = 0; i < ui.buttons.Length; i++)
            {
                RectTransform rect = (RectTransform)ui.buttons[i].transform;
                rect.sizeDelta = _sizes[0];
                rect.anchoredPosition = new Vector2(left + width / 2f + i * (width + gap), _positions[0].y);
            }
            // Links each tab button to its neighbours in a ring and keeps the old override lists
            // for Restore.
            for (int i = 0; i < ui.buttons.Length; i++)
            {
                SunHavenButton item = ui.buttons[i].GetComponent<SunHavenButton>();
                if (item == null) continue;
                _navigation.Add(new TabNavigation { Button = item, Left = item.selectOverridesOnLeft, Right = item.selectOverridesOnRight });
                // Adding Length before the modulo avoids a negative index; with 5 buttons, the
                // left neighbour of index 0 is index 4.
                item.selectOverridesOnLeft = new List<Selectable> { ui.buttons[(i + ui.buttons.Length - 1) % ui.buttons.Length].GetComponent<UnityEngine.UI.Button>() };
                item.selectOverridesOnRight = new List<Selectable> { ui.buttons[(i + 1) % ui.buttons.Length].GetComponent<UnityEngine.UI.Button>() };
            }
            // Puts the Partners tab right after Audio in the hierarchy order as well.
            _tab.transform.SetSiblingIndex(ui.buttons[audio].transform.GetSiblingIndex() + 1);
            // Set only here, so Update, LateUpdate, Refresh and OnDisable do nothing for a
            // component whose build did not finish.
            _built = true;
            ui.EnablePanel(active);
        }

        /// <summary>
        /// Clones a template label into the current page at the given rect. It uses a fixed size
        /// taken from the template's auto-size maximum, wraps from the top-left with an ellipsis on
        /// overflow, and does not catch clicks.
        /// </summary>
        private TMP_Text Text(TMP_Text source, string value, float x, float y, float width, float height)
        {
            GameObject clone = Clone(source.gameObject, _panel.transform);
            Place(clone.transform, _panel.transform, x, y, width, height);
            TMP_Text text = clone.GetComponent<TMP_Text>();
            text.text = value;
            text.raycastTarget = false;
            text.alignment = TextAlignmentOptions.TopLeft;
            text.enableWordWrapping = true;
            text.enableAutoSizing = false;
            text.fontSize = source.fontSizeMax;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.margin = Vector4.zero;
            clone.SetActive(true);
            return text;
        }

        /// <summary>
        /// Clones a whole setting row into the current page. The row keeps its original left edge,
        /// computed in the space of its group's parent, while y is set by the caller. For example,
        /// group x 10, row x 200, pivot 0.5 and width 400 give 10 + 200 − 200 = 10. The label is
        /// then styled like _rowStyle.
        /// </summary>
        private GameObject FormRow(Transform source, string title, float y)
        {
            GameObject form = Clone(source.gameObject, _panel.transform);
            form.name = "Partners_" + title;
            RectTransform rect = (RectTransform)source;
            RectTransform group = (RectTransform)source.parent;
            float x = group.anchoredPosition.x + rect.anchoredPosition.x - rect.pivot.x * rect.sizeDelta.x;
            Place(form.transform, _panel.transform, x, y, rect.sizeDelta.x, rect.sizeDelta.y);
            TMP_Text label = form.transform.Find("DescriptionTMP").GetComponent<TMP_Text>();
            label.text = title;
            Transform separator = form.transform.Find("SeparatorImage");
            // The separator inside the row stops catching clicks.
            if (separator != null) separator.GetComponent<Graphic>().raycastTarget = false;
            label.font = _rowStyle.font;
            label.fontSharedMaterial = _rowStyle.fontSharedMaterial;
            label.fontStyle = _rowStyle.fontStyle;
            label.fontSize = _rowStyle.fontSizeMax;
            label.enableAutoSizing = false;
            label.alignment = _rowStyle.alignment;
            label.margin = _rowStyle.margin;
            label.raycastTarget = false;
            form.SetActive(true);
            return form;
        }

        /// <summary>
        /// Builds a row and clears its dropdown's options and events; single-line caption and item
        /// text end with an ellipsis.
        /// </summary>
        private TMP_Dropdown Row(Transform source, string title, float y)
        {
            GameObject form = FormRow(source, title, y);
            TMP_Dropdown dropdown = form.GetComponentInChildren<TMP_Dropdown>(true);
            if (dropdown == null) throw new InvalidOperationException("Native dropdown row is unavailable.");
            dropdown.onValueChanged = new TMP_Dropdown.DropdownEvent();
            dropdown.options = new List<TMP_Dropdown.OptionData>();
            dropdown.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            NativeDropdownInput.Prepare(dropdown);
            if (dropdown.captionText != null) { dropdown.captionText.enableWordWrapping = false; dropdown.captionText.overflowMode = TextOverflowModes.Ellipsis; }
            if (dropdown.itemText != null) { dropdown.itemText.enableWordWrapping = false; dropdown.itemText.overflowMode = TextOverflowModes.Ellipsis; }
            form.SetActive(true);
            return dropdown;
        }

        /// <summary>
        /// Null whenever no BedRuntime exists, and every caller checks for that.
        /// </summary>
        private static BedPreferences Preferences => BedRuntime.Instance == null ? null : BedRuntime.Instance.Preferences;

        /// <summary>
        /// Builds a toggle row with its separator hidden. The shared flag picks whether changes go
        /// to SetSharedBeds or to SetAfkRest.
        /// </summary>
        private Toggle BedToggle(Transform source, string title, float y, bool shared)
        {
            GameObject form = FormRow(source, title, y);
            form.transform.Find("SeparatorImage").gameObject.SetActive(false);
            Toggle toggle = form.GetComponentInChildren<Toggle>(true);
            if (toggle == null) throw new InvalidOperationException("Native bed toggle is unavailable.");
            toggle.onValueChanged = new Toggle.ToggleEvent();
            toggle.onValueChanged.AddListener(enabled =>
            {
                BedPreferences preferences = Preferences;
                if (preferences == null) return;
                if (shared) preferences.SetSharedBeds(enabled); else preferences.SetAfkRest(enabled);
            });
            return toggle;
        }

        private static void SetButtonLabel(UnityEngine.UI.Button button, string value)
        {
            foreach (TMP_Text text in button.GetComponentsInChildren<TMP_Text>(true)) text.text = value;
        }

        /// <summary>
        /// Runs when the settings screen's object is disabled. It clears any pending end
        /// confirmation, then saves pending changes in closing mode. It is skipped before Build
        /// finishes and during Restore.
        /// </summary>
        private void OnDisable()
        {
            _endingPair = null;
            if (!_built || _restoring) return;
            SavePreferences(true);
        }

        /// <summary>
        /// In closing mode it calls SaveNativeChanges and skips the refresh; otherwise it calls
        /// Save and then refreshes so the Save button's state updates. A failure is logged and
        /// reported as a notification; any error while sending the notification is swallowed.
        /// </summary>
        private void SavePreferences(bool closing)
        {
            try
            {
                BedPreferences preferences = Preferences;
                if (preferences != null)
                {
                    if (closing) preferences.SaveNativeChanges(); else preferences.Save();
                }
                if (!closing) Refresh();
            }
            catch (Exception error)
            {
                Debug.LogWarning("Partners: settings save failed: " + error.Message);
                try { NotificationStack stack = SingletonBehaviour<NotificationStack>.Instance; if (stack != null) stack.SendNotification("Partners: Settings save failed. Your changes are still pending.", 0, 0, false, false); } catch { }
            }
        }

        /// <summary>
        /// Copies a separator line at x 11 with its original size; it does not catch clicks.
        /// </summary>
        private void Separator(Transform source, float y)
        {
            GameObject clone = Clone(source.gameObject, _panel.transform);
            Vector2 size = ((RectTransform)source).sizeDelta;
            Place(clone.transform, _panel.transform, 11f, y, size.x, size.y);
            clone.GetComponent<Image>().raycastTarget = false;
            clone.SetActive(true);
        }

        /// <summary>
        /// Takes the tab's first child image, hides it, and looks for a loaded sprite named
        /// tabs_active_2 with an exact 41×45 rect. It crops a 31×24 region from that sprite's
        /// sheet, makes the crop's background colour transparent, and sets the result as the icon.
        /// On any failure the icon stays hidden and a warning is logged.
        /// </summary>
        private void SetRelationshipIcon()
        {
            Image icon = null;
            foreach (Image image in _tab.GetComponentsInChildren<Image>(true))
                if (image.transform != _tab.transform) { icon = image; break; }
            if (icon == null) return;
            icon.enabled = false;
            try
            {
                Sprite source = null;
                foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>())
                    if (sprite.name == "tabs_active_2" && sprite.rect.width == 41f && sprite.rect.height == 45f) { source = sprite; break; }
                // Packed sprites with rotation are rejected because the crop reads the sheet in
                // plain texture coordinates.
                if (source == null || (source.packed && source.packingRotation != SpritePackingRotation.None)) throw new InvalidOperationException("Native Relationships tab icon is unavailable.");
                Rect r = source.textureRect;
                Texture2D sheet = source.texture;
                RenderTexture old = RenderTexture.active;
                // Temporary 31×24 buffer; the finally below releases it and restores the active
                // render texture.
                RenderTexture buffer = RenderTexture.GetTemporary(31, 24, 0, RenderTextureFormat.ARGB32);
                try
                {
                    // Blit scale and offset are in UV units, so pixel sizes and offsets are
                    // divided by the sheet's width and height. The crop starts 5 pixels right of
                    // and 15 pixels above the texture rect's origin.
                    Graphics.Blit(sheet, buffer, new Vector2(31f / sheet.width, 24f / sheet.height), new Vector2((r.x + 5f) / sheet.width, (r.y + 15f) / sheet.height));
                    RenderTexture.active = buffer;
                    _relationshipTexture = new Texture2D(31, 24, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                    _relationshipTexture.ReadPixels(new Rect(0f, 0f, 31f, 24f), 0, 0);
                    // GetPixels32 starts at the bottom-left, so pixels[0] is that corner. Every
                    // pixel with its RGB becomes transparent, whatever its alpha was.
                    Color32[] pixels = _relationshipTexture.GetPixels32(); Color32 background = pixels[0];
                    for (int i = 0; i < pixels.Length; i++) if (pixels[i].r == background.r && pixels[i].g == background.g && pixels[i].b == background.b) pixels[i].a = 0;
                    // Apply with true as the second argument makes the texture no longer readable
                    // and frees its CPU copy.
                    _relationshipTexture.SetPixels32(pixels); _relationshipTexture.filterMode = FilterMode.Point; _relationshipTexture.Apply(false, true);
                }
                finally { RenderTexture.active = old; RenderTexture.ReleaseTemporary(buffer); }
                // 24 pixels per unit with a centred pivot. The image rect below is set to half of
                // 31×24.
                _relationshipSprite = Sprite.Create(_relationshipTexture, new Rect(0f, 0f, 31f, 24f), new Vector2(0.5f, 0.5f), 24f, 0, SpriteMeshType.FullRect);
                _relationshipSprite.hideFlags = HideFlags.HideAndDontSave;
                icon.sprite = _relationshipSprite;
                icon.overrideSprite = null; icon.preserveAspect = true;
                icon.rectTransform.sizeDelta = new Vector2(15.5f, 12f);
                icon.raycastTarget = false; icon.enabled = true;
            }
            catch (Exception error) { Debug.LogWarning("Partners icon: " + error.Message); }
        }

        /// <summary>
        /// Clones the template button into the current page at 22 units high. It gives the button a
        /// fresh click event holding only the given action and sets every text under it to the
        /// label.
        /// </summary>
        private UnityEngine.UI.Button Button(UnityEngine.UI.Button source, string label, float x, float y, float width, UnityEngine.Events.UnityAction click)
        {
            GameObject clone = Clone(source.gameObject, _panel.transform);
            Place(clone.transform, _panel.transform, x, y, width, 22f);
            UnityEngine.UI.Button button = clone.GetComponent<UnityEngine.UI.Button>();
            button.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
            button.onClick.AddListener(click);
            foreach (TMP_Text text in clone.GetComponentsInChildren<TMP_Text>(true)) text.text = label;
            clone.SetActive(true);
            return button;
        }

        /// <summary>
        /// Uses unscaled time so polling goes on while game time is paused. The pending end is
        /// cleared on every frame the Partners page is hidden. Visible pages refresh every 0.25
        /// seconds, and a missing Properties icon is retried no more than every two seconds while
        /// its tab is shown.
        /// </summary>
        private void Update()
        {
            if (!_built) return;
            if (_panel == null || !_panel.activeInHierarchy) _endingPair = null;
            if (Time.unscaledTime >= _next)
            {
                _next = Time.unscaledTime + 0.25f;
                if (_panel != null && _panel.activeInHierarchy) Refresh();
                if (_propertyPanel != null && _propertyPanel.activeInHierarchy) RefreshProperties();
                if (_propertyTab != null && _propertyTab.activeInHierarchy && (_propertyIcon == null || !_propertyIcon.enabled) && Time.unscaledTime >= _nextPropertyIcon) SetPropertyIcon();
            }
        }

        private void LateUpdate()
        {
            if (!_built) return;
            // Clears tooltips for both pages every frame once built; the Properties page may be
            // null here.
            NativeSettingsTooltips.ClearStale(_panel);
            NativeSettingsTooltips.ClearStale(_propertyPanel);
        }

        /// <summary>
        /// Brings the Partners page in line with BedPreferences and a LifeUi snapshot. Without a
        /// runtime, a stub snapshot with only a status message is used. Buttons are shown by state:
        /// End when paired, Keep only while confirming, Send when not paired, and Decline when not
        /// paired and cancelling is allowed.
        /// </summary>
        private void Refresh()
        {
            if (!_built) return;
            BedPreferences preferences = Preferences;
            // Both toggles can only be changed while preferences exist; Save is enabled only while
            // they are dirty.
            _sharedBeds.interactable = _afkRest.interactable = preferences != null;
            _save.interactable = preferences != null && preferences.IsDirty;
            if (preferences != null)
            {
                _sharedBeds.SetIsOnWithoutNotify(preferences.SharedBeds);
                _afkRest.SetIsOnWithoutNotify(preferences.AfkRest);
            }
            BedRuntime runtime = BedRuntime.Instance;
            LifeUi ui = runtime == null
                ? new LifeUi { Status = "Load a character to manage partnerships." }
                : runtime.GetLifeUi();
            _status.text = ui.Status;
            if (_character != ui.Character)
            {
                _character = ui.Character;
                _selected = null;
                _role = 0;
                _rosterKey = null;
            }
            // The confirmation is dropped when the pair changed, ending is no longer allowed, or
            // the page is hidden.
            if (_endingPair != ui.PairId || !ui.CanEnd || !_panel.activeInHierarchy) _endingPair = null;
            bool confirming = _endingPair != null;
            if (confirming) _status.text = "End partnership with " + ui.Partner + "?\nThis also ends your player engagement or marriage. Rings are not refunded.";
            _end.gameObject.SetActive(ui.Paired);
            _end.interactable = ui.CanEnd;
            SetButtonLabel(_end, confirming ? "Confirm end" : "End partnership");
            _keep.gameObject.SetActive(confirming);
            _send.gameObject.SetActive(!ui.Paired);
            _requestLabel.text = ui.Paired ? "Partnership" : "Request";
            // A player who has a partner name but no pair yet is also treated as bound.
            bool bound = ui.Paired || !string.IsNullOrEmpty(ui.Partner);
            string key = bound ? "bound:" + ui.Partner : "available";
            // The key joins the state and each row's owner, name and NetId, for example
            // "available|o1:Ann:3|o2:Bo:4". Any change to it rebuilds the options.
            foreach (LifePlayerRow row in ui.Players) key += "|" + row.Owner + ":" + row.Name + ":" + row.NetId;
            if (key != _rosterKey)
            {
                _rosterKey = key;
                _choices.Clear();
                List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>();
                if (bound)
                {
                    // When bound, the list holds just the partner's name, with "" as its choice.
                    _choices.Add("");
                    options.Add(new TMP_Dropdown.OptionData(ui.Partner));
                }
                else
                {
                    _choices.Add("");
                    options.Add(new TMP_Dropdown.OptionData("Select a player"));
                    foreach (LifePlayerRow row in ui.Players)
                    {
                        _choices.Add(row.Owner);
                        // Repeated names get the NetId appended; two "Ann" rows with NetIds 3 and
                        // 4 show as "Ann (Player 3)" and "Ann (Player 4)".
                        bool duplicate = Array.FindAll(ui.Players, other => other.Name == row.Name).Length > 1;
                        options.Add(new TMP_Dropdown.OptionData(row.Name + (duplicate ? " (Player " + row.NetId + ")" : "")));
                    }
                }
                // A player who left the roster is no longer selected.
                if (!bound && !_choices.Contains(_selected ?? "")) _selected = null;
                _partners.options = options;
                int index = _choices.IndexOf(_selected ?? "");
                // A missing selection, index −1, falls back to the placeholder at index 0.
                _partners.SetValueWithoutNotify(Math.Max(0, index));
                _partners.RefreshShownValue();
            }
            // When bound, the shown role comes from OwnRole: Wife shows 1 and anything else shows
            // 2. Otherwise the chosen _role is shown.
            _roles.SetValueWithoutNotify(bound ? ui.OwnRole == "Wife" ? 1 : 2 : _role);
            _roles.RefreshShownValue();
            _partners.interactable = _roles.interactable = ui.CanRequest;
            // && binds tighter than ||. Send is enabled when answering, or when requesting with a
            // non-empty player and role 1 or 2.
            _send.interactable = ui.CanAnswer || ui.CanRequest && !string.IsNullOrEmpty(_selected) && _role >= 1 && _role <= 2;
            foreach (TMP_Text text in _send.GetComponentsInChildren<TMP_Text>(true)) text.text = ui.CanAnswer ? "Accept" : "Send request";
            foreach (TMP_Text text in _decline.GetComponentsInChildren<TMP_Text>(true)) text.text = ui.CanAnswer ? "Decline" : "Cancel request";
            _decline.gameObject.SetActive(!ui.Paired && ui.CanCancel);
        }

        /// <summary>
        /// Undoes Build. It puts back the original arrays and button rects, shows the first
        /// original page if one of the added pages was open, restores the tab navigation lists, and
        /// destroys the created sprite, texture, pages and tabs. The _restoring flag makes every
        /// later call return at once, including the one from OnDestroy after Attach or Shutdown
        /// destroys the component.
        /// </summary>
        private void Restore()
        {
            if (_restoring) return;
            _restoring = true;
            if (_ui != null && _originalPanels != null && _originalButtons != null)
            {
                bool wasOpen = (_panel != null && _panel.activeSelf) || (_propertyPanel != null && _propertyPanel.activeSelf);
                _ui.panels = _originalPanels;
                _ui.buttons = _originalButtons;
                // _positions is filled only when Build reaches the layout step, so an earlier
                // failure restores no rects.
                for (int i = 0; i < _positions.Count; i++)
                    if (_originalButtons[i] != null)
                    {
                        RectTransform rect = (RectTransform)_originalButtons[i].transform;
                        rect.anchoredPosition = _positions[i];
                        rect.sizeDelta = _sizes[i];
                    }
                // The screen would otherwise be left showing a page that is about to be destroyed.
                if (wasOpen) _ui.EnablePanel(_originalPanels[0]);
            }
            foreach (TabNavigation item in _navigation)
                if (item.Button != null) { item.Button.selectOverridesOnLeft = item.Left; item.Button.selectOverridesOnRight = item.Right; }
            _navigation.Clear();
            if (_relationshipSprite != null) UnityEngine.Object.Destroy(_relationshipSprite);
            if (_relationshipTexture != null) UnityEngine.Object.Destroy(_relationshipTexture);
            if (_panel != null) UnityEngine.Object.Destroy(_panel);
            if (_tab != null) UnityEngine.Object.Destroy(_tab);
            Instances.Remove(this);
            _built = false;
            if (_propertyPanel != null) UnityEngine.Object.Destroy(_propertyPanel);
            if (_propertyTab != null) UnityEngine.Object.Destroy(_propertyTab);
        }

        private void OnDestroy() { Restore(); }

        /// <summary>
        /// Builds the Properties page with the same row helpers by pointing _panel at it. The
        /// finally always points _panel back at Partners, even on a throw, so Build's catch can
        /// destroy the Properties objects and keep Partners intact.
        /// </summary>
        private void BuildProperties(SettingsUI ui, Transform language, Transform toggleSource, UnityEngine.UI.Button buttonTemplate, int index)
        {
            GameObject relationshipRoot = _panel;
            try
            {
            _propertyPanel = new GameObject("Properties", typeof(RectTransform));
            _propertyPanel.SetActive(false);
            RectTransform source = (RectTransform)_panel.transform;
            RectTransform rootRect = (RectTransform)_propertyPanel.transform;
            rootRect.SetParent(source.parent, false);
            rootRect.anchorMin = source.anchorMin; rootRect.anchorMax = source.anchorMax;
            rootRect.pivot = source.pivot; rootRect.anchoredPosition = source.anchoredPosition; rootRect.sizeDelta = source.sizeDelta;
            Image image = _panel.GetComponent<Image>();
            if (image != null) { Image copy = _propertyPanel.AddComponent<Image>(); copy.sprite = image.sprite; copy.type = image.type; copy.color = image.color; }
            _panel = _propertyPanel;
            // The mode row comes from the toggle row and is re-laid: the label is 390 wide and the
            // toggle sits at x 400.
            GameObject mode = FormRow(toggleSource, "Privacy and Ownership Mode", 6f);
            Place(mode.transform, _panel.transform, 12f, 6f, 436f, 30f);
            mode.transform.Find("SeparatorImage").gameObject.SetActive(false);
            TMP_Text modeLabel = mode.transform.Find("DescriptionTMP").GetComponent<TMP_Text>();
            Place(modeLabel.transform, mode.transform, 0f, 0f, 390f, 30f);
            modeLabel.alignment = TextAlignmentOptions.MidlineLeft;
            _propertyMode = mode.GetComponentInChildren<Toggle>(true);
            Vector2 modeSize = ((RectTransform)_propertyMode.transform).sizeDelta;
            Place(_propertyMode.transform, mode.transform, 400f, 8f, modeSize.x, modeSize.y);
            // Clean has already replaced this toggle's event with an empty one, so only this
            // listener runs.
            _propertyMode.onValueChanged.AddListener(enabled => { if (BedRuntime.Instance != null) BedRuntime.Instance.SetPropertyMode(enabled); });
            _propertyInfo = Text(_rowStyle, "Load a character.", 245.3f, 138f, 208f, 36f);
            Transform separator = language.Find("SeparatorImage"); Separator(separator, 36f);
            _propertyHomes = Row(language, "Property", 42f);
            // Choosing another property maps the index through _propertyIds and resets any rename
            // in progress.
            _propertyHomes.onValueChanged.AddListener(choice => { _selectedProperty = choice >= 0 && choice < _propertyIds.Count ? _propertyIds[choice] : null; _propertyNameFor = null; _propertyEditing = false; _propertySubmitted = null; _propertyName.DeactivateInputField(false); RefreshProperties(); });
            // Moved 220 units right, onto the same line as the Property row.
            _propertyAccess = PropertyRightRow(language, "Access", 42f);
            _propertyAccess.options = new List<TMP_Dropdown.OptionData> { new TMP_Dropdown.OptionData("Locked"), new TMP_Dropdown.OptionData("Open") };
            // Index 0 is Locked, so the locked flag is value == 0; this edit passes kind 1.
            _propertyAccess.onValueChanged.AddListener(value => { BedRuntime runtime = BedRuntime.Instance; if (runtime != null) runtime.EditProperty(_selectedProperty, 1, null, value == 0); });
            GameObject nameForm = FormRow(language, "Name", 66f);
            // The name field is built from the Name row's dropdown and the button template's
            // image, then placed over the row at x 133.3.
            _propertyName = NativeNameInput.Create(nameForm.GetComponentInChildren<TMP_Dropdown>(true), buttonTemplate.GetComponent<Image>());
            Place(_propertyName.transform, _panel.transform, 133.3f, 66f, 320f, 22f);
            _propertyPlayers = Row(language, "Player", 114f);
            _propertyPlayers.onValueChanged.AddListener(choice => { _selectedPropertyPlayer = choice >= 0 && choice < _propertyPlayerIds.Count ? _propertyPlayerIds[choice] : null; RefreshProperties(); });
            // Editing starts only while Rename is enabled. Any earlier submitted name is cleared,
            // so only a save made in this edit can end it.
            _propertyRename = Button(buttonTemplate, "Rename", 133.3f, 90f, 100f, () => { if (!_propertyRename.interactable) return; _propertyEditing = true; _propertySubmitted = null; NativeNameInput.BeginRename(_propertyName); });
            _propertySaveName = Button(buttonTemplate, "Save name", 245.3f, 90f, 100f, () => SavePropertyName());
            // Passes kind 3 if the chosen player is already in the property's Allowed list and
            // kind 2 otherwise. This matches the Revoke and Grant labels that RefreshProperties
            // sets.
            _propertyPermission = Button(buttonTemplate, "Grant access", 245.3f, 114f, 100f, () => { BedRuntime runtime = BedRuntime.Instance; if (runtime == null) return; PropertyRecord property = Array.Find(runtime.GetPropertyUi().Homes, p => p.Id == _selectedProperty); bool revoke = property != null && property.Allowed.Exists(p => p.Owner == _selectedPropertyPlayer); runtime.EditProperty(_selectedProperty, revoke ? 3 : 2, _selectedPropertyPlayer, false); });
            // Clear passes is sent as kind 4 with no player.
            _propertyClear = Button(buttonTemplate, "Clear passes", 353.3f, 114f, 100f, () => { if (BedRuntime.Instance != null) BedRuntime.Instance.EditProperty(_selectedProperty, 4, null, false); });
            _propertySpouseHome = Row(language, "NPC spouse home", 138f);
            // Index 0 is the empty-home option, whose id is "", so choosing it also calls the
            // runtime.
            _propertySpouseHome.onValueChanged.AddListener(choice => { if (BedRuntime.Instance != null && choice >= 0 && choice < _propertySpouseIds.Count) BedRuntime.Instance.ChooseNpcSpouseHome(_propertySpouseIds[choice]); });
            _propertyName.onSubmit.AddListener(_ => SavePropertyName());
            // Cloned from the Partners tab, which is already cleaned and labelled, and placed
            // under the same parent. Its child images are hidden until SetPropertyIcon finds a
            // sprite.
            _propertyTab = Clone(_tab, ui.buttons[index - 1].transform.parent);
            _propertyTab.name = "PropertiesButton";
            foreach (Image child in _propertyTab.GetComponentsInChildren<Image>(true)) if (child.transform != _propertyTab.transform) child.enabled = false;
            // Auto-sizing is off and the text uses its maximum size, as the Partners tab does.
            foreach (TMP_Text text in _propertyTab.GetComponentsInChildren<TMP_Text>(true)) { text.text = "Properties"; text.enableAutoSizing = false; text.fontSize = text.fontSizeMax; }
            SetPropertyIcon();
            UnityEngine.UI.Button button = _propertyTab.GetComponent<UnityEngine.UI.Button>();
            button.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
            button.onClick.AddListener(() => { ui.EnablePanel(_propertyPanel.transform); RefreshProperties(); });
            // Inserted at the same index in both arrays, just after Partners.
            List<Transform> panels = new List<Transform>(ui.panels); panels.Insert(index, _propertyPanel.transform); ui.panels = panels.ToArray();
            List<Image> buttons = new List<Image>(ui.buttons); buttons.Insert(index, _propertyTab.GetComponent<Image>()); ui.buttons = buttons.ToArray();
            _propertyTab.transform.SetSiblingIndex(_tab.transform.GetSiblingIndex() + 1);
            }
            finally { _panel = relationshipRoot; }
        }

        /// <summary>
        /// Throttled to one attempt every two seconds. It finds the tab's first child image, then
        /// uses the first sprite that matches the preferred name and size. If there is none, it
        /// uses the last fallback match. If neither is loaded, the icon stays hidden and Update
        /// tries again later.
        /// </summary>
        private void SetPropertyIcon()
        {
            _nextPropertyIcon = Time.unscaledTime + 2f;
            if (_propertyTab == null) return;
            if (_propertyIcon == null)
                foreach (Image image in _propertyTab.GetComponentsInChildren<Image>(true))
                    if (image.transform != _propertyTab.transform) { _propertyIcon = image; break; }
            if (_propertyIcon == null) return;
            Sprite fallback = null;
            Sprite sprite = null;
            foreach (Sprite source in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (source.name == "Mini_Map_Buidlings_0" && source.rect.width == 23f && source.rect.height == 26f) { sprite = source; break; }
                if (source.name == "map_POI_18" && source.rect.width == 16f && source.rect.height == 13f) fallback = source;
            }
            if (sprite == null) sprite = fallback;
            if (sprite == null) return;
            _propertyIcon.sprite = sprite;
            _propertyIcon.overrideSprite = null;
            _propertyIcon.type = Image.Type.Simple;
            _propertyIcon.color = Color.white;
            _propertyIcon.preserveAspect = true;
            _propertyIcon.rectTransform.sizeDelta = new Vector2(15f, 15.5f);
            _propertyIcon.raycastTarget = false;
            _propertyIcon.enabled = true;
        }

        /// <summary>
        /// Saves only while a rename is in progress and the field is enabled; a name that is empty
        /// after cleaning is ignored. The submitted name is stored so RefreshProperties can end
        /// editing once the record shows it. This edit passes kind 0.
        /// </summary>
        private void SavePropertyName()
        {
            BedRuntime runtime = BedRuntime.Instance;
            if (runtime == null || _propertyName == null || !_propertyName.interactable || !_propertyEditing) return;
            string name = PropertyRecord.Clean(_propertyName.text);
            if (name.Length == 0) return;
            _propertySubmitted = name;
            runtime.EditProperty(_selectedProperty, 0, name, false);
        }

        /// <summary>
        /// A dropdown row shifted 220 units right with its separator hidden, so it can share a line
        /// with another row.
        /// </summary>
        private TMP_Dropdown PropertyRightRow(Transform source, string label, float y)
        {
            TMP_Dropdown dropdown = Row(source, label, y);
            RectTransform row = (RectTransform)dropdown.transform.parent;
            row.anchoredPosition += new Vector2(220f, 0f);
            Transform separator = row.Find("SeparatorImage");
            if (separator != null) separator.gameObject.SetActive(false);
            return dropdown;
        }

        /// <summary>
        /// Brings the Properties page in line with a PropertyUi snapshot, or with a stub holding
        /// only a status message when there is no runtime. The mode toggle can be changed only by
        /// the host once ready. Each dropdown is rebuilt only when its key changes.
        /// </summary>
        private void RefreshProperties()
        {
            if (_propertyPanel == null) return;
            BedRuntime runtime = BedRuntime.Instance;
            PropertyUi ui = runtime == null ? new PropertyUi { Status = "Load a world to manage your properties." } : runtime.GetPropertyUi();
            _propertyInfo.text = ui.HousingStatus; _propertyMode.SetIsOnWithoutNotify(ui.Enabled); _propertyMode.interactable = ui.Ready && ui.IsHost;
            string key = "";
            // The key joins "id:label|" for every home, so a rename or an added home rebuilds the
            // list.
            foreach (PropertyRecord home in ui.Homes) key += home.Id + ":" + home.Label + "|";
            if (key != _propertyUiKey)
            {
                _propertyUiKey = key; _propertyIds.Clear(); List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>();
                foreach (PropertyRecord home in ui.Homes) { _propertyIds.Add(home.Id); options.Add(new TMP_Dropdown.OptionData(home.Label)); }
                // With no homes, one placeholder option is shown and _selectedProperty becomes
                // null.
                if (options.Count == 0) options.Add(new TMP_Dropdown.OptionData("No owned properties")); _propertyHomes.options = options;
                // A selection that no longer exists falls back to the first home.
                int index = _propertyIds.IndexOf(_selectedProperty); if (index < 0) index = 0; _selectedProperty = _propertyIds.Count > 0 ? _propertyIds[index] : null;
                _propertyHomes.SetValueWithoutNotify(index); _propertyHomes.RefreshShownValue();
            }
            PropertyRecord selected = Array.Find(ui.Homes, p => p.Id == _selectedProperty);
            // Editing controls work only when the system is ready and enabled and a home is
            // selected.
            bool active = ui.Ready && ui.Enabled && selected != null;
            // Editing ends when the page is not active or the selection changed since the field
            // was filled.
            if (!active || selected.Id != _propertyNameFor) { _propertyEditing = false; _propertySubmitted = null; _propertyName.DeactivateInputField(false); }
            // Editing also ends once the record's Name equals the submitted name, which means the
            // rename took effect.
            if (selected != null && _propertySubmitted != null && selected.Name == _propertySubmitted) { _propertyEditing = false; _propertySubmitted = null; _propertyName.DeactivateInputField(false); }
            _propertyHomes.interactable = ui.Ready && ui.Homes.Length > 0;
            _propertyName.interactable = active && _propertyEditing;
            _propertyAccess.interactable = _propertyClear.interactable = _propertyRename.interactable = active;
            if (selected != null)
            {
                // The field is refilled unless the same property is being edited, so typed text
                // survives polling.
                if (!_propertyEditing || _propertyNameFor != selected.Id) { _propertyName.SetTextWithoutNotify(selected.Label); _propertyNameFor = selected.Id; }
                _propertyAccess.SetValueWithoutNotify(selected.Locked ? 0 : 1); _propertyAccess.RefreshShownValue();
            }
            else _propertyName.SetTextWithoutNotify("");
            _propertySaveName.interactable = active && _propertyEditing && PropertyRecord.Clean(_propertyName.text).Length > 0;
            string peopleKey = _selectedProperty ?? "";
            // Includes each player's allowed flag, so the "(Allowed)" suffix updates when access
            // changes.
            foreach (PropertyPerson person in ui.Players) peopleKey += "|" + person.Owner + ":" + person.Name + ":" + (selected != null && selected.Allowed.Exists(p => p.Owner == person.Owner));
            if (peopleKey != _propertyPeopleKey)
            {
                _propertyPeopleKey = peopleKey; _propertyPlayerIds.Clear(); List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>();
                foreach (PropertyPerson person in ui.Players) { _propertyPlayerIds.Add(person.Owner); bool allowed = selected != null && selected.Allowed.Exists(p => p.Owner == person.Owner); options.Add(new TMP_Dropdown.OptionData(person.Name + (allowed ? " (Allowed)" : ""))); }
                if (options.Count == 0) options.Add(new TMP_Dropdown.OptionData("No players")); _propertyPlayers.options = options;
                // A player who is gone falls back to the first entry, or to null when the list is
                // empty.
                int index = _propertyPlayerIds.IndexOf(_selectedPropertyPlayer); if (index < 0) index = 0; _selectedPropertyPlayer = _propertyPlayerIds.Count > 0 ? _propertyPlayerIds[index] : null;
                _propertyPlayers.SetValueWithoutNotify(index); _propertyPlayers.RefreshShownValue();
            }
            _propertyPlayers.interactable = _propertyPermission.interactable = active && !string.IsNullOrEmpty(_selectedPropertyPlayer);
            // The permission button's label follows whether the chosen player is already allowed.
            bool granted = selected != null && selected.Allowed.Exists(p => p.Owner == _selectedPropertyPlayer);
            SetButtonLabel(_propertyPermission, granted ? "Revoke access" : "Grant access");
            string spouseKey = "";
            foreach (PropertyRecord home in ui.NpcHomes) spouseKey += "|" + home.Id + ":" + home.Label;
            if (spouseKey != _propertySpouseKey)
            {
                _propertySpouseKey = spouseKey; _propertySpouseIds.Clear(); _propertySpouseIds.Add("");
                // Index 0 is the empty-home option, labelled by PropertyHousingUi.EmptyHome from
                // the home count, with id "".
                List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData> { new TMP_Dropdown.OptionData(PropertyHousingUi.EmptyHome(ui.NpcHomes.Length)) };
                foreach (PropertyRecord home in ui.NpcHomes) { _propertySpouseIds.Add(home.Id); options.Add(new TMP_Dropdown.OptionData(home.Label)); }
                _propertySpouseHome.options = options;
            }
            // An NpcHome that is not in the list gives −1 and shows the empty option at index 0.
            _propertySpouseHome.SetValueWithoutNotify(Math.Max(0, _propertySpouseIds.IndexOf(ui.NpcHome))); _propertySpouseHome.RefreshShownValue(); _propertySpouseHome.interactable = ui.HousingReady && ui.NpcHomes.Length > 0;
        }

        /// <summary>
        /// Parallel to _originalButtons; both are filled in Build and read back in Restore.
        /// </summary>
        private readonly List<Vector2> _positions = new List<Vector2>();
        private readonly List<Vector2> _sizes = new List<Vector2>();
        /// <summary>
        /// One entry for each tab button that had the navigation component, holding its override
        /// lists from before Build.
        /// </summary>
        private readonly List<TabNavigation> _navigation = new List<TabNavigation>();
        /// <summary>
        /// Parallel to the Partners dropdown options; index 0 is always "".
        /// </summary>
        private readonly List<string> _choices = new List<string>();
        /// <summary>
        /// Parallel to the Property options when any homes exist. The placeholder shown with no
        /// homes has no id, and the range check in the listener handles it.
        /// </summary>
        private readonly List<string> _propertyIds = new List<string>();
        private readonly List<string> _propertyPlayerIds = new List<string>();
        /// <summary>
        /// Parallel to the spouse-home options; index 0 is always "", for the empty option.
        /// </summary>
        private readonly List<string> _propertySpouseIds = new List<string>();
        /// <summary>
        /// The left and right override lists of one tab button as they were before Build, which
        /// Restore assigns back.
        /// </summary>
        private sealed class TabNavigation
        {
            internal SunHavenButton Button;
            internal List<Selectable> Left;
            internal List<Selectable> Right;
        }
    }
}
