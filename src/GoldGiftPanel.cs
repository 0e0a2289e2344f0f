/*
 * Builds a modal in-game sheet for giving gold to another player, plus a helper that changes the
 * local coin balance when each player keeps separate money. GoldGiftNative reports the balance and
 * applies a signed delta only if the result stays within 0..int.MaxValue, rolling the coins back
 * if the persist callback throws. GoldGiftPanel borrows the dialogue box's font and canvas, builds
 * its widgets under the root canvas, and pauses the player and locks input until Dispose. It moves
 * through Amount, Review, Sending and Status steps. The owner calls Tick every frame with the
 * current balance, supplies the confirm callback that starts a send, and calls ShowStatus with the
 * result.
 */
using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using PSS;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using Wish;
using Button = UnityEngine.UI.Button;

namespace MelveLin
{
    /// <summary>
    /// With shared money or outside multiplayer, the balance reads as 0 and no delta can apply.
    /// </summary>
    internal static class GoldGiftNative
    {
        /// <summary>
        /// Item id passed to Database.GetData to fetch the coin icon beside the amount field.
        /// </summary>
        internal const int CoinItem = 60000;
        internal static bool SplitMoney => GameManager.Multiplayer && !LobbySettings.SharedMoney;
        internal static int Balance => SplitMoney ? GameSave.Coins : 0;
        /// <summary>
        /// Sums in long so a large delta cannot wrap; e.g. balance 2,000,000,000 plus 500,000,000
        /// gives 2,500,000,000, which is over int.MaxValue and is refused.
        /// </summary>
        internal static bool CanApply(int delta)
        {
            if (!SplitMoney) return false;
            long amount = (long)Balance + delta;
            return amount >= 0 && amount <= int.MaxValue;
        }
        /// <summary>
        /// Re-checks the delta here and throws if the balance no longer allows it. Coins are
        /// written before persist runs, so persist sees the new value; if persist throws, the old
        /// value is restored and the error rethrown.
        /// </summary>
        internal static void Apply(int delta, Action persist, bool playSound = false)
        {
            if (!CanApply(delta)) throw new InvalidOperationException("Gold balance changed.");
            WorldData world = SingletonBehaviour<GameSave>.Instance.CurrentSave.worldData;
            int old = world.coins;
            world.coins = checked(old + delta);
            try { persist(); }
            catch { world.coins = old; throw; }
            // The change is already committed at this point, so failures in the change event or
            // the sound are only logged, never rethrown.
            try
            {
                if (GlobalEvents.OnCoinsChanged != null) GlobalEvents.OnCoinsChanged();
                if (playSound && AudioManager.Instance != null && Player.Instance != null)
                {
                    Prefabs prefabs = SingletonBehaviour<Prefabs>.Instance;
                    if (prefabs != null && prefabs.addMoneySound != null)
                        AudioManager.Instance.PlayOneShot(prefabs.addMoneySound,
                            Player.Instance.GraphicsPosition, 0.5f, 0.1f, 1f, 1f, 7.5f, 15f, 8);
                }
            }
            catch (Exception error) { Debug.LogWarning("Gold gift display: " + error.Message); }
        }
    }

    /// <summary>
    /// Owns one on-screen gift sheet from construction to Dispose; the constructor takes a pause
    /// and an input lock that only Dispose releases.
    /// </summary>
    internal sealed class GoldGiftPanel : IDisposable
    {
        /// <summary>
        /// Amount and Review show the send button; Sending waits for ShowStatus, and Status shows
        /// the result.
        /// </summary>
        enum Step { Amount, Review, Sending, Status }

        /// <summary>
        /// One key for both the pause and the input lock, so Dispose releases exactly what the
        /// constructor took.
        /// </summary>
        const string InputOwner = "MelveLin.GoldGifting.Panel";
        const int Width = 380;
        const int Height = 248;

        /// <summary>
        /// Private members read by reflection; the two dialogue fields are required, while the map
        /// button and action bar fields are checked for null where used.
        /// </summary>
        static readonly FieldInfo DialogueBoxField = AccessTools.Field(typeof(DialogueController), "_dialogueBox");
        static readonly FieldInfo BustTextField = AccessTools.Field(typeof(DialogueController), "_bustTMP");
        static readonly FieldInfo MapFrame = AccessTools.Field(typeof(Map), "nelvariMapButton");
        static readonly FieldInfo ActionBar = AccessTools.Field(typeof(UIHandler), "_actionBar");
        static readonly Color Gold = Tint(0xf8ce77), Paper = Tint(0xffedcf), Muted = Tint(0xebbe9d), Rim = Tint(0xcd914e);
        /// <summary>
        /// Sprites matched by name and size in FindButtonFrames and cached across panels; a button
        /// without one falls back to flat plates.
        /// </summary>
        const string RedFrameName = "map_selection_button_normal-hover&selected-push_0";
        const string BrownFrameName = "button_keybinds_normal-hover-push_0";
        static Sprite _redFrame, _brownFrame;

        readonly Player _player;
        readonly string _recipient;
        readonly Func<int, string> _confirm;
        readonly Action _close;
        readonly GameObject _selectionBefore;
        /// <summary>
        /// Dialogue bust text whose font and material every label copies.
        /// </summary>
        readonly TMPro.TextMeshProUGUI _style;
        readonly RectTransform _canvasRect;
        /// <summary>
        /// HUD rects the card must stay above; entries may be null.
        /// </summary>
        readonly RectTransform[] _hud;
        /// <summary>
        /// Clicks in the frame the panel opened on are ignored.
        /// </summary>
        readonly int _openedFrame;
        GameObject _root;
        GameObject _edit;
        RectTransform _card;
        /// <summary>
        /// Reused corner buffer so Resize allocates nothing per frame.
        /// </summary>
        readonly Vector3[] _hudCorners = new Vector3[4];
        PropertyNameField _amount;
        TMPro.TextMeshProUGUI _balance, _error, _message, _backText, _sendText;
        Button _back, _send;
        Step _step;
        /// <summary>
        /// Last balance shown, and the amount frozen when entering Review.
        /// </summary>
        int _available, _reviewAmount;
        /// <summary>
        /// True only while the pause and lock are held, so Dispose releases them once.
        /// </summary>
        bool _inputLocked;

        // Fail before pausing. A stale game assembly is unusable, not inert.
        internal static void CheckBindings()
        {
            if (DialogueBoxField == null || BustTextField == null) throw new MissingMemberException("Native gold gift UI styling is unavailable.");
        }
        /// <summary>
        /// Goes false once Dispose clears _root, so Tick, button handlers and ShowStatus stop
        /// acting.
        /// </summary>
        internal bool Open => _root != null && _root.activeInHierarchy;
        internal bool Composing => _step == Step.Amount || _step == Step.Review;
        /// <summary>
        /// Reports whether typed keys currently belong to the amount field.
        /// </summary>
        internal bool OwnsTyping => _amount != null && _amount.isFocused;

        /// <summary>
        /// Every required native piece is resolved before any object is created, so a missing
        /// dialogue box, font or event system throws with nothing to clean up. After the root
        /// exists, any failure runs Dispose, which destroys it and releases the lock if taken.
        /// </summary>
        internal GoldGiftPanel(string recipient, int balance, Func<int, string> confirm, Action close)
        {
            DialogueController dialogue = DialogueController.Instance;
            Image dialogueBox = dialogue == null ? null : DialogueBoxField.GetValue(dialogue) as Image;
            _style = dialogue == null ? null : BustTextField.GetValue(dialogue) as TMPro.TextMeshProUGUI;
            Canvas dialogueCanvas = dialogueBox == null ? null : dialogueBox.GetComponentInParent<Canvas>(true);
            EventSystem events = EventSystem.current;
            if (dialogueCanvas == null || _style == null || _style.font == null || events == null)
                throw new InvalidOperationException("The native gold gift panel is unavailable.");

            _player = Player.Instance;
            _recipient = recipient;
            _confirm = confirm;
            _close = close;
            // Remembered so Dispose can hand focus back.
            _selectionBefore = events.currentSelectedGameObject;
            _canvasRect = (RectTransform)dialogueCanvas.rootCanvas.transform;
            UIHandler ui = UIHandler.Instance;
            _hud = HudRects(ui);
            _openedFrame = Time.frameCount;
            _root = new GameObject("MelveLin Give Gold", typeof(RectTransform));
            // The root stays inactive while children are built and is shown only after the input
            // lock is taken.
            _root.SetActive(false);
            try
            {
                _root.layer = _canvasRect.gameObject.layer;
                var root = (RectTransform)_root.transform;
                root.SetParent(_canvasRect, false);
                Stretch(root);
                Canvas canvas = _root.AddComponent<Canvas>();
                canvas.overrideSorting = true;
                canvas.sortingLayerID = dialogueCanvas.sortingLayerID;
                // Overrides sorting so the sheet draws above the dialogue canvas's own content on
                // the same sorting layer.
                canvas.sortingOrder = 30010;
                _root.AddComponent<GraphicRaycaster>();
                // Full-screen overlay with raycasting on, so clicks outside the card land here
                // instead of on UI beneath.
                Fill(root, new Color(0f, 0f, 0f, 0.06f), true);

                _card = Child(root, "Gold gift panel");
                // Anchored at bottom centre with a bottom pivot; Resize sets its height above the
                // bottom and its scale.
                _card.anchorMin = _card.anchorMax = new Vector2(0.5f, 0f);
                _card.pivot = new Vector2(0.5f, 0f);
                _card.sizeDelta = new Vector2(Width, Height);
                // Layers are added back to front: shadow, rim, bevel, interior, divider; later
                // children draw over earlier ones.
                Chamfered(_card, "Frame shadow",
                    new GoldGiftLayout.Box(0, 0, Width, Height), 3, Tint(0x321618));
                Chamfered(_card, "Gold frame", GoldGiftLayout.Rim, 2, Rim);
                Fill(At(_card, "Inner bevel", GoldGiftLayout.Bevel), Tint(0x9b5c38));
                Fill(At(_card, "Panel interior", GoldGiftLayout.Interior), Tint(0x4f1e2b));
                Fill(At(_card, "Divider", GoldGiftLayout.Divider), Tint(0x97604e));

                Label(_card, "Give Gold", GoldGiftLayout.Title, 36, Paper, TextAlignmentOptions.BaselineLeft);
                Label(_card, "To " + recipient, GoldGiftLayout.Recipient, 25, Muted, TextAlignmentOptions.BaselineLeft);
                Label(_card, "Available", GoldGiftLayout.Available, 20, Muted, TextAlignmentOptions.BaselineRight);
                _balance = Label(_card, "", GoldGiftLayout.Balance, 26, Gold, TextAlignmentOptions.BaselineRight);

                // Groups the amount widgets so Show can hide them outside the Amount step.
                _edit = Child(_card, "Amount entry").gameObject;
                var edit = (RectTransform)_edit.transform;
                Stretch(edit);
                Label(edit, "Amount", GoldGiftLayout.Amount, 23, Paper, TextAlignmentOptions.BaselineLeft);
                BuildAmount(edit);

                _error = Label(_card, "", GoldGiftLayout.Error, 21, Tint(0xffbd9b), TextAlignmentOptions.BaselineLeft);
                _message = Label(_card, "", GoldGiftLayout.Message, 25, Paper, TextAlignmentOptions.MidlineLeft);
                _message.enableWordWrapping = true;
                // Must run before MakeButton, which reads the cached sprites.
                FindButtonFrames(ui);
                _back = MakeButton("Cancel", GoldGiftLayout.Secondary,
                    _brownFrame, new Color32(0x65, 0x3e, 0x35, 255), Back, out _backText);
                _send = MakeButton("Review", GoldGiftLayout.Primary,
                    _redFrame, new Color32(0x91, 0x30, 0x21, 255), Advance, out _sendText);
                // Set before the pause and lock calls so a throw between them still releases both
                // through Dispose.
                _inputLocked = true;
                _player.AddPauseObject(InputOwner);
                PlayerInput.DisableInput(InputOwner);
                _root.SetActive(true);
                // SetBalance fills _available before Show validates the default amount against it.
                SetBalance(balance);
                Show(Step.Amount);
                Resize();
                _back.Select();
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Tries the map button's sprite first, then scans all loaded sprites for the names with
        /// exact 69×22 and 100×22 rects, stopping once both are found. Once both are cached, later
        /// panels skip the scan.
        /// </summary>
        static void FindButtonFrames(UIHandler ui)
        {
            if (_redFrame == null && ui != null && ui.map != null && MapFrame != null)
            {
                var mapButton = MapFrame.GetValue(ui.map) as Button;
                Image mapButtonImage = mapButton == null ? null : mapButton.GetComponent<Image>();
                if (mapButtonImage != null && mapButtonImage.sprite != null && mapButtonImage.sprite.name == RedFrameName)
                    _redFrame = mapButtonImage.sprite;
            }
            if (_redFrame != null && _brownFrame != null) return;
            foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (sprite.name == RedFrameName && sprite.rect.width == 69 && sprite.rect.height == 22)
                    _redFrame = sprite;
                if (sprite.name == BrownFrameName && sprite.rect.width == 100 && sprite.rect.height == 22)
                    _brownFrame = sprite;
                if (_redFrame != null && _brownFrame != null) return;
            }
        }
        /// <summary>
        /// Returns the action bar and, when the UI has a spell selection handler, its four spell
        /// widgets; Resize skips null or inactive entries.
        /// </summary>
        static RectTransform[] HudRects(UIHandler ui)
        {
            if (ui == null) return new RectTransform[0];
            var bar = ActionBar == null ? null : ActionBar.GetValue(ui) as RectTransform;
            SpellSelectionHandler handler = ui.GetComponent<SpellSelectionHandler>();
            if (handler == null) return new[] { bar };
            return new[] { bar,
                WidgetRect(handler.spell1), WidgetRect(handler.spell2),
                WidgetRect(handler.spell3), WidgetRect(handler.spell4) };
        }
        static RectTransform WidgetRect(GameObject widget)
        {
            return widget == null ? null : widget.transform as RectTransform;
        }

        /// <summary>
        /// Builds the input from plain objects: a rim image that is also the field's target
        /// graphic, a masked viewport for the text, and a coin icon hidden until item data supplies
        /// a sprite.
        /// </summary>
        void BuildAmount(RectTransform parent)
        {
            var frame = At(parent, "Gold amount", GoldGiftLayout.Field);
            Image bg = Fill(frame, Rim, true);
            Fill(At(frame, "Amount background", GoldGiftLayout.FieldInterior), Tint(0x32161f));
            Image coin = At(frame, "Native coin icon", GoldGiftLayout.Coin).gameObject.AddComponent<Image>();
            coin.preserveAspect = true;
            coin.raycastTarget = false;
            coin.enabled = false;
            // Unity's null test on coin is also true for a destroyed image, so a callback arriving
            // after the panel is gone does nothing.
            Database.GetData(GoldGiftNative.CoinItem, (ItemData data) => {
                if (coin != null && data != null && data.icon != null)
                { coin.sprite = data.icon; coin.enabled = true; }
            });
            RectTransform viewport = At(frame, "Amount viewport", GoldGiftLayout.Viewport);
            viewport.gameObject.AddComponent<RectMask2D>();
            TMPro.TextMeshProUGUI text = Label(viewport, "1", GoldGiftLayout.Value,
                30, Paper, TextAlignmentOptions.MidlineLeft);
            Label(frame, "gold", GoldGiftLayout.Unit, 22, Muted, TextAlignmentOptions.BaselineRight);
            _amount = frame.gameObject.AddComponent<PropertyNameField>();
            _amount.targetGraphic = bg;
            _amount.textViewport = viewport;
            _amount.textComponent = text;
            // Ten digits can still exceed int.MaxValue; e.g. 9999999999 fails parsing in
            // ValidateAmount and shows the minimum message.
            _amount.characterLimit = 10;
            _amount.contentType = TMPro.TMP_InputField.ContentType.IntegerNumber;
            _amount.lineType = TMPro.TMP_InputField.LineType.SingleLine;
            _amount.richText = false;
            _amount.SetTextWithoutNotify("1");
            // Every edit re-validates, updating the error line and the send button.
            _amount.onValueChanged.AddListener(delegate { ValidateAmount(); });
        }

        Button MakeButton(string text, GoldGiftLayout.Box box, Sprite sprite,
            Color fill, Action action, out TMPro.TextMeshProUGUI label)
        {
            RectTransform rect = At(_card, text, box);
            // With a sprite the image is white so the frame shows untinted; without one, a rim
            // plate with an inset face of the given colour stands in.
            Image bg = Fill(rect, sprite == null ? Rim : Color.white, true);
            if (sprite != null)
            {
                // The native 22 px frames are sliced, not stretched.
                bg.sprite = sprite; bg.type = Image.Type.Sliced;
            }
            else Fill(At(rect, "Button face", new GoldGiftLayout.Box(2, 2, box.Width - 4, box.Height - 4)), fill);
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = bg;
            ColorBlock colors = button.colors;
            colors.highlightedColor = new Color(1f, 0.95f, 0.77f);
            colors.selectedColor = new Color(1f, 0.95f, 0.77f);
            colors.pressedColor = new Color(0.87f, 0.75f, 0.62f);
            button.colors = colors;
            // The command that opened this sheet can release on the newly active button.
            button.onClick.AddListener(delegate {
                // Open also blocks clicks that arrive after Dispose.
                if (Open && Time.frameCount != _openedFrame) action();
            });
            label = Label(rect, text, GoldGiftLayout.ButtonCaption, 24, Paper, TextAlignmentOptions.Baseline);
            return button;
        }

        /// <summary>
        /// Escape closes through the owner's callback rather than disposing directly, and a changed
        /// balance refreshes the display and validation.
        /// </summary>
        internal void Tick(int balance)
        {
            if (!Open) return;
            if (Input.GetKeyDown(KeyCode.Escape)) { _close(); return; }
            Resize();
            if (balance != _available) SetBalance(balance);
        }

        // Keep the action and spell bars visible; layout resolves each frame.
        void Resize()
        {
            // reserved ends as the height above the canvas bottom of the highest visible HUD
            // corner; e.g. a bar whose top corner maps to 60 above area.yMin gives 60. Place turns
            // the canvas size and this reserve into the card's bottom offset and scale.
            Rect area = _canvasRect.rect;
            float reserved = 0f;
            foreach (RectTransform rect in _hud)
            {
                if (rect == null || !rect.gameObject.activeInHierarchy) continue;
                rect.GetWorldCorners(_hudCorners);
                foreach (Vector3 corner in _hudCorners)
                    reserved = Mathf.Max(reserved,
                        _canvasRect.InverseTransformPoint(corner).y - area.yMin);
            }
            float bottom, scale;
            GoldGiftLayout.Place(area.width, area.height, reserved, out bottom, out scale);
            _card.anchoredPosition = new Vector2(0f, bottom);
            // Scale is only written when it differs.
            if (_card.localScale.x != scale) _card.localScale = new Vector3(scale, scale, 1f);
        }

        /// <summary>
        /// In Review the frozen amount is re-checked, so a balance drop disables Yes; in Sending
        /// and Status only the display changes.
        /// </summary>
        void SetBalance(int balance)
        {
            _available = balance;
            SetLine(_balance, AmountLabel(balance), 26f);
            if (_step == Step.Amount) ValidateAmount();
            if (_step == Step.Review) _send.interactable = _reviewAmount <= _available;
        }

        /// <summary>
        /// NumberStyles.None rejects signs, spaces and separators, so "-5" or "1,000" is invalid,
        /// and zero fails the positive check. Returns the amount when 1 ≤ amount ≤ available, else
        /// 0; e.g. with 500 available, "200" returns 200 and "600" shows the not-enough message and
        /// returns 0.
        /// </summary>
        int ValidateAmount()
        {
            int amount;
            bool valid = int.TryParse(_amount.text, NumberStyles.None,
                CultureInfo.InvariantCulture, out amount) && amount > 0;
            SetLine(_error, !valid ? "Enter at least 1 gold." :
                amount > _available ? "You don't have enough gold." : "", 21f);
            bool ok = valid && amount <= _available;
            _send.interactable = ok;
            return ok ? amount : 0;
        }

        /// <summary>
        /// From Amount it freezes the validated amount and asks for confirmation. From Review it
        /// calls the owner's confirm: a non-null string is an error shown back on the Amount step,
        /// and null means the send started.
        /// </summary>
        void Advance()
        {
            if (_step == Step.Amount)
            {
                _reviewAmount = ValidateAmount();
                if (_reviewAmount == 0) return;
                _message.text = "Give " + _recipient + " " + AmountLabel(_reviewAmount) + "?";
                Show(Step.Review);
                _back.Select();
                return;
            }
            if (_step != Step.Review) return;
            string error = _confirm(_reviewAmount);
            if (error != null)
            {
                // The error is set after Show because Show clears the error line.
                Show(Step.Amount); SetLine(_error, error, 21f);
                _back.Select();
            }
            else
            {
                _message.text = "Sending " + AmountLabel(_reviewAmount) + " to " + _recipient + "…";
                Show(Step.Sending);
                _back.Select();
            }
        }

        /// <summary>
        /// Only Review steps back; from Amount, Sending or Status the back button closes through
        /// the owner's callback.
        /// </summary>
        void Back()
        {
            if (_step != Step.Review) { _close(); return; }
            Show(Step.Amount); _back.Select();
        }

        /// <summary>
        /// Ignored unless a send is pending, so a late or repeated result after closing or
        /// finishing does nothing.
        /// </summary>
        internal void ShowStatus(string message, int balance)
        {
            if (!Open || _step != Step.Sending) return;
            _message.text = message; SetBalance(balance); Show(Step.Status);
            _back.Select();
        }

        /// <summary>
        /// Sets visibility, captions, interactivity and navigation for a step in one place. In
        /// Amount the send button is first disabled, then the closing ValidateAmount decides its
        /// state from the current text.
        /// </summary>
        void Show(Step step)
        {
            _step = step;
            _edit.SetActive(step == Step.Amount);
            _message.gameObject.SetActive(step != Step.Amount);
            _error.text = "";
            _send.gameObject.SetActive(Composing);
            _send.interactable = step == Step.Review && _reviewAmount <= _available;
            SetLine(_sendText, step == Step.Review ? "Yes" : "Review", 24f);
            SetLine(_backText, step == Step.Status ? "Done" :
                step == Step.Sending ? "Close" : step == Step.Review ? "Back" : "Cancel", 24f);
            // Explicit links: Back reaches the send button only while composing, and both buttons
            // reach the field only in Amount.
            _back.navigation = new Navigation {
                mode = Navigation.Mode.Explicit, selectOnRight = Composing ? _send : null,
                selectOnUp = step == Step.Amount ? _amount : null };
            _send.navigation = new Navigation {
                mode = Navigation.Mode.Explicit, selectOnLeft = _back,
                selectOnUp = step == Step.Amount ? _amount : null };
            _amount.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnDown = _send };
            if (step == Step.Amount) ValidateAmount();
        }

        /// <summary>
        /// Uses the player's culture for grouping; e.g. 12345 shows as "12,345 gold" under en-US.
        /// </summary>
        static string AmountLabel(int amount) { return amount.ToString("N0", CultureInfo.CurrentCulture) + " gold"; }

        /// <summary>
        /// The box is sized by At before SetLine measures it, and labels ignore raycasts so clicks
        /// reach the buttons and field.
        /// </summary>
        TMPro.TextMeshProUGUI Label(RectTransform parent, string value, GoldGiftLayout.Box box,
            float size, Color color, TextAlignmentOptions alignment = TextAlignmentOptions.BaselineLeft)
        {
            var label = At(parent, "Label", box).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            label.font = _style.font;
            label.fontSharedMaterial = _style.fontSharedMaterial;
            label.enableAutoSizing = false;
            label.enableWordWrapping = false;
            label.overflowMode = TMPro.TextOverflowModes.Overflow;
            label.alignment = alignment;
            label.color = color;
            label.richText = false;
            label.raycastTarget = false;
            SetLine(label, value, size);
            return label;
        }

        // Native single-line labels overflow visibly when a word is longer
        // than its box. Shrink only when necessary.
        static void SetLine(TMPro.TextMeshProUGUI label, string value, float size)
        {
            label.fontSize = size; label.text = value;
            // Empty text needs no measuring and keeps the requested size.
            if (value.Length == 0) return;
            // Keeps a 3 px margin; e.g. a 100 px box gives 97, and text preferring 194 px at size
            // 24 is set to 24 × 97 / 194 = 12.
            float available = label.rectTransform.rect.width - 3f;
            float preferred = label.GetPreferredValues(value,
                float.PositiveInfinity, float.PositiveInfinity).x;
            // The positive check skips a zero-width rect, which would otherwise scale the font to
            // zero or below.
            if (preferred > available && available > 0f) label.fontSize = size * available / preferred;
        }

        static Image Fill(RectTransform rect, Color color, bool raycast = false)
        {
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = color; image.raycastTarget = raycast;
            return image;
        }

        /// <summary>
        /// Unpacks 0xRRGGBB; each byte cast keeps only the low eight bits of its shift.
        /// </summary>
        static Color Tint(int rgb)
        { return new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255); }

        // Draw a bevel as two overlapping axis-aligned plates: the union is
        // its octagon and never needs a rotated or unevenly scaled panel.
        static void Chamfered(RectTransform parent, string name, GoldGiftLayout.Box box, int corner, Color color)
        {
            // For the 380×248 shadow with corner 3, the plates are 374×248 at x 3 and 380×242 at y
            // 3.
            Fill(At(parent, name, new GoldGiftLayout.Box(box.X + corner, box.Y, box.Width - 2 * corner, box.Height)), color);
            Fill(At(parent, name, new GoldGiftLayout.Box(box.X, box.Y + corner, box.Width, box.Height - 2 * corner)), color);
        }

        static RectTransform Child(RectTransform parent, string name)
        {
            var gameObject = new GameObject(name, typeof(RectTransform));
            // Children share the parent's layer so they render and raycast with it.
            gameObject.layer = parent.gameObject.layer;
            var rect = (RectTransform)gameObject.transform;
            rect.SetParent(parent, false);
            return rect;
        }
        static RectTransform At(RectTransform parent, string name, GoldGiftLayout.Box box)
        {
            RectTransform rect = Child(parent, name);
            // Boxes are measured from the top-left with y growing downward, so y is negated; e.g.
            // Box(2, 2, …) sits 2 px right of and 2 px below the parent's top-left corner.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(box.X, -box.Y);
            rect.sizeDelta = new Vector2(box.Width, box.Height);
            return rect;
        }
        static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// A second call finds _root null and the lock flag false and does nothing more. Focus is
        /// read before destroying to tell whether the panel held the selection; only then, and only
        /// for the same player, is the earlier selection restored or cleared.
        /// </summary>
        public void Dispose()
        {
            GameObject root = _root;
            _root = null;
            EventSystem events = EventSystem.current;
            GameObject focused = events == null ? null : events.currentSelectedGameObject;
            bool owned = root != null && focused != null && focused.transform.IsChildOf(root.transform);
            // Deactivated at once because Destroy only takes effect later in the frame.
            if (root != null) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
            if (_inputLocked)
            { PlayerInput.EnableInput(InputOwner); if (_player != null) _player.RemovePauseObject(InputOwner); _inputLocked = false; }
            if (owned && _player == Player.Instance)
                events.SetSelectedGameObject(_selectionBefore != null && _selectionBefore.activeInHierarchy ? _selectionBefore : null);
        }
    }
}
