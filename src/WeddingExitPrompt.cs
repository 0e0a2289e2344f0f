/*
 * Shows a Yes/No confirmation over the game's dialogue by cloning the native dialogue panel and
 * option prefab, reached through private fields by reflection. Install must run first: it adds
 * Harmony prefixes that stop native dialogue from advancing while a prompt is open and on the
 * frame it closes. The constructor builds the overlay, hides the native panel and registers itself
 * as the single open prompt. The owner calls Tick each frame for keyboard and gamepad input, while
 * mouse input arrives through EventTriggers. Finish or Dispose tears it down and restores the
 * native state.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Wish;

namespace MelveLin;

internal sealed class WeddingExitPrompt : IDisposable
{
    private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// Private members of DialogueController, resolved once; Install refuses to run if any is
    /// missing.
    /// </summary>
    private static readonly FieldInfo Panel = typeof(DialogueController).GetField("_dialoguePanel", Hidden);
    private static readonly FieldInfo Body = typeof(DialogueController).GetField("_bustTMP", Hidden);
    private static readonly FieldInfo Option = typeof(DialogueController).GetField("_optionPrefab", Hidden);
    /// <summary>
    /// The prompt currently open, at most one; the constructor refuses a second and Dispose clears
    /// it.
    /// </summary>
    private static WeddingExitPrompt _current;
    /// <summary>
    /// Frame on which the current prompt closed, so the key press that closed it cannot also
    /// advance dialogue.
    /// </summary>
    private static int _closedFrame = -1;

    private readonly DialogueController _controller;
    private readonly Player _player;
    private readonly WorldData _world;
    private readonly CharacterData _character;
    private readonly Action<bool> _answer;
    /// <summary>
    /// Frame of construction; input on this frame is ignored so the press that opened the prompt
    /// does not answer it.
    /// </summary>
    private readonly int _openedFrame;
    private readonly Color _normal;
    private readonly Color _highlight;
    private readonly GameObject[] _choices = new GameObject[2];
    private readonly TextMeshProUGUI[] _labels = new TextMeshProUGUI[2];
    private GameObject _root;
    private GameObject _selectedBefore;
    /// <summary>
    /// Native panel's CanvasGroup and its values before hiding; _ownedGroup marks a group added
    /// here, which Dispose destroys.
    /// </summary>
    private CanvasGroup _sourceGroup;
    private bool _ownedGroup;
    private bool _interactable;
    private bool _raycasts;
    private bool _closed;
    private float _alpha;
    /// <summary>
    /// Index 0 is Yes and 1 is No; the prompt starts on No.
    /// </summary>
    private int _selected = 1;

    internal bool Open
    {
        get { return !_closed && _root != null; }
    }

    private static bool BlocksDialogue
    {
        get { return _current != null || Time.frameCount == _closedFrame; }
    }

    internal static void Install(Harmony hooks)
    {
        if (Panel == null || Body == null || Option == null)
        {
            throw new MissingMemberException("Native wedding confirmation artwork is unavailable.");
        }
        // Each of these parameterless methods gets the same prefix; a missing one aborts
        // installation with an exception.
        foreach (string name in new[] { "Next", "Continue", "FinishScroll", "Previous" })
        {
            MethodInfo method = typeof(DialogueController).GetMethod(name, Type.EmptyTypes);
            if (method == null)
            {
                throw new MissingMethodException("Native dialogue input: " + name);
            }
            hooks.Patch(method, prefix: new HarmonyMethod(typeof(WeddingExitPrompt), nameof(AllowDialogue)));
        }
    }

    /// <summary>
    /// Harmony skips the original method when a prefix returns false, so native dialogue input does
    /// nothing while BlocksDialogue holds.
    /// </summary>
    private static bool AllowDialogue()
    {
        return !BlocksDialogue;
    }

    /// <summary>
    /// Looks a field up by name on each call; returns null when it is missing or not a T.
    /// </summary>
    private static T Field<T>(DialogueController controller, string name) where T : class
    {
        FieldInfo field = typeof(DialogueController).GetField(name, Hidden);
        return field == null ? null : field.GetValue(controller) as T;
    }

    internal WeddingExitPrompt(string question, Action<bool> answer)
    {
        if (_current != null)
        {
            throw new InvalidOperationException("A wedding confirmation is already open.");
        }
        _controller = DialogueController.Instance;
        _player = Player.Instance;
        _answer = answer;
        _openedFrame = Time.frameCount;
        // Native option colours are used when present; otherwise white and a gold highlight.
        object normal = Field<object>(_controller, "_optionNormalColor");
        object highlight = Field<object>(_controller, "_optionHighlightColor");
        _normal = normal is Color ? (Color)normal : Color.white;
        _highlight = highlight is Color ? (Color)highlight : new Color(1f, 0.85f, 0.25f, 1f);
        // World, character, player and controller are captured so Dispose restores focus only if
        // the same session is still running.
        GameSave save = SingletonBehaviour<GameSave>.Instance;
        _world = save == null ? null : save.CurrentWorld;
        _character = GameSave.CurrentCharacter;
        GameObject panel = _controller == null ? null : Panel.GetValue(_controller) as GameObject;
        TextMeshProUGUI bodyText = _controller == null ? null : Body.GetValue(_controller) as TextMeshProUGUI;
        GameObject option = _controller == null ? null : Option.GetValue(_controller) as GameObject;
        if (panel == null || bodyText == null || option == null)
        {
            throw new InvalidOperationException("Native wedding confirmation is not ready.");
        }
        // Any failure while building tears down what was made and restores the native panel before
        // rethrowing.
        try
        {
            _root = new GameObject("MelveLin Wedding Exit Confirmation", typeof(RectTransform));
            _root.SetActive(false);
            _root.transform.SetParent(panel.transform.parent, false);
            RectTransform rootRect = (RectTransform)_root.transform;
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = rootRect.offsetMax = Vector2.zero;
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            // A separate canvas with a high sorting order draws above other UI; the raycaster
            // makes its elements clickable.
            canvas.sortingOrder = 30000;
            _root.AddComponent<GraphicRaycaster>();
            // A full-screen translucent image that catches pointer events so clicks do not reach
            // the UI underneath.
            GameObject shield = new GameObject("Input shield", typeof(RectTransform));
            shield.transform.SetParent(_root.transform, false);
            RectTransform shieldRect = (RectTransform)shield.transform;
            shieldRect.anchorMin = Vector2.zero;
            shieldRect.anchorMax = Vector2.one;
            shieldRect.offsetMin = shieldRect.offsetMax = Vector2.zero;
            Image blocker = shield.AddComponent<Image>();
            blocker.color = new Color(0f, 0f, 0f, 0.25f);
            blocker.raycastTarget = true;
            // The copy keeps the native layout and artwork; Passive strips its behaviour so it
            // cannot run native dialogue logic.
            GameObject clone = UnityEngine.Object.Instantiate(panel, _root.transform, false);
            Passive(clone);
            clone.transform.localScale = Vector3.one;
            // Match finds the clone's counterpart of the native text by its sibling-index path
            // from the panel.
            Transform textTransform = Match(panel.transform, bodyText.transform, clone.transform);
            TextMeshProUGUI questionText = textTransform == null ? null : textTransform.GetComponent<TextMeshProUGUI>();
            if (questionText == null)
            {
                throw new InvalidOperationException("Native wedding confirmation text is unavailable.");
            }
            // Backwards so removal does not shift indices; deactivated first because Destroy only
            // takes effect at the end of the frame.
            for (int i = questionText.transform.childCount - 1; i >= 0; i--)
            {
                GameObject child = questionText.transform.GetChild(i).gameObject;
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
            questionText.text = question;
            questionText.enabled = true;
            questionText.gameObject.SetActive(true);
            // Hides the clone's copies of these four native parts; each field is tried as a
            // Component and as a GameObject, since Field returns null for the wrong type.
            foreach (string nativeName in new[] { "_bust", "_bustEmoteImage", "_namePlate", "_datingButton" })
            {
                Component native = Field<Component>(_controller, nativeName);
                GameObject nativeObject = Field<GameObject>(_controller, nativeName);
                Transform nativeTransform = native != null ? native.transform : nativeObject == null ? null : nativeObject.transform;
                Transform clonedTransform = Match(panel.transform, nativeTransform, clone.transform);
                if (clonedTransform != null)
                {
                    clonedTransform.gameObject.SetActive(false);
                }
            }
            Image sourceBox = Field<Image>(_controller, "_dialogueBox");
            Transform clonedBox = sourceBox == null ? null : Match(panel.transform, sourceBox.transform, clone.transform);
            if (clonedBox != null)
            {
                clonedBox.gameObject.SetActive(true);
                clonedBox.GetComponent<Image>().enabled = true;
            }
            // The clone may carry hidden or inert values from the native group, so it is set fully
            // visible and active.
            CanvasGroup cloneGroup = clone.GetComponent<CanvasGroup>();
            if (cloneGroup != null)
            {
                cloneGroup.alpha = 1f;
                cloneGroup.interactable = true;
                cloneGroup.blocksRaycasts = true;
            }
            // Builds Yes then No from the native option prefab as children of the question text.
            for (int i = 0; i < 2; i++)
            {
                // Copied so each lambda captures its own index rather than the loop variable.
                int choice = i;
                GameObject instance = UnityEngine.Object.Instantiate(option, questionText.transform, false);
                Passive(instance);
                TextMeshProUGUI label = instance.GetComponentInChildren<TextMeshProUGUI>(true);
                if (label == null)
                {
                    throw new InvalidOperationException("Native Yes/No text is unavailable.");
                }
                label.text = i == 0 ? "Yes" : "No";
                label.raycastTarget = true;
                label.color = Color.white;
                // Option images are hidden, leaving only the text labels visible.
                foreach (Image image in instance.GetComponentsInChildren<Image>(true))
                {
                    image.enabled = false;
                }
                EventTrigger trigger = instance.GetComponent<EventTrigger>();
                if (trigger == null)
                {
                    trigger = instance.AddComponent<EventTrigger>();
                }
                EventTrigger.Entry click = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
                click.callback.AddListener(data =>
                {
                    PointerEventData pointer = data as PointerEventData;
                    // Left clicks answer; events that are not pointer data also count, while other
                    // mouse buttons do nothing.
                    if (pointer == null || pointer.button == PointerEventData.InputButton.Left)
                    {
                        Finish(choice == 0);
                    }
                });
                trigger.triggers.Add(click);
                EventTrigger.Entry hover = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
                hover.callback.AddListener(data => Select(choice));
                trigger.triggers.Add(hover);
                _choices[i] = instance;
                _labels[i] = label;
                instance.SetActive(true);
            }
            // Hides the native panel through a CanvasGroup, adding one if needed, after saving its
            // values for Dispose.
            _sourceGroup = panel.GetComponent<CanvasGroup>();
            _ownedGroup = _sourceGroup == null;
            if (_ownedGroup)
            {
                _sourceGroup = panel.AddComponent<CanvasGroup>();
            }
            _alpha = _sourceGroup.alpha;
            _interactable = _sourceGroup.interactable;
            _raycasts = _sourceGroup.blocksRaycasts;
            // Keep the native layout object active for child rectangles, but make it invisible and inert.
            _sourceGroup.alpha = 0f;
            _sourceGroup.interactable = false;
            _sourceGroup.blocksRaycasts = false;
            _selectedBefore = EventSystem.current == null ? null : EventSystem.current.currentSelectedGameObject;
            clone.SetActive(true);
            // Registered only after every step succeeded, so a failed build never leaves
            // BlocksDialogue on.
            _current = this;
            _root.SetActive(true);
            Select(1);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Maps a transform under source to the matching one under clone by repeating its sibling index
    /// at each level: child 2 of child 0 of source becomes clone.GetChild(0).GetChild(2). A null
    /// child, or one outside source, yields null.
    /// </summary>
    private static Transform Match(Transform source, Transform child, Transform clone)
    {
        if (child == null)
        {
            return null;
        }
        if (child == source)
        {
            return clone;
        }
        Transform parent = Match(source, child.parent, clone);
        // The count check guards against a clone hierarchy with fewer children.
        return parent != null && child.GetSiblingIndex() < parent.childCount ? parent.GetChild(child.GetSiblingIndex()) : null;
    }

    /// <summary>
    /// Makes a cloned hierarchy inert. Native EventTriggers are emptied and button listeners
    /// removed. Every other behaviour except graphics, layout and masks is disabled and destroyed,
    /// and no graphic catches raycasts.
    /// </summary>
    private static void Passive(GameObject root)
    {
        foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
        {
            EventTrigger native = behaviour as EventTrigger;
            if (native != null)
            {
                native.triggers.Clear();
            }
            else
            {
                UnityEngine.UI.Button button = behaviour as UnityEngine.UI.Button;
                if (button != null)
                {
                    button.onClick.RemoveAllListeners();
                }
                if (!(behaviour is Graphic || behaviour is LayoutGroup || behaviour is LayoutElement ||
                    behaviour is ContentSizeFitter || behaviour is UnityEngine.UI.Mask || behaviour is RectMask2D))
                {
                    behaviour.enabled = false;
                    UnityEngine.Object.Destroy(behaviour);
                }
            }
        }
        foreach (Graphic graphic in root.GetComponentsInChildren<Graphic>(true))
        {
            graphic.raycastTarget = false;
        }
    }

    /// <summary>
    /// Highlights the chosen label and gives it UI focus; choice must be 0 or 1.
    /// </summary>
    private void Select(int choice)
    {
        _selected = choice;
        for (int i = 0; i < 2; i++)
        {
            if (_labels[i] != null)
            {
                _labels[i].color = i == choice ? _highlight : _normal;
            }
        }
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(_choices[choice]);
        }
    }

    /// <summary>
    /// Per-frame keyboard and gamepad handler that does nothing once closed.
    /// </summary>
    internal void Tick()
    {
        if (!Open)
        {
            return;
        }
        _root.transform.SetAsLastSibling();
        if (Time.frameCount == _openedFrame || !Application.isFocused)
        {
            return;
        }
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Finish(false);
            return;
        }
        // With two choices, 1 - _selected toggles between Yes and No.
        if (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow) ||
            Input.GetKeyDown(KeyCode.Tab) || PlayerInput.GetButtonDown(Wish.Button.DpadUp, true) ||
            PlayerInput.GetButtonDown(Wish.Button.DpadDown, true))
        {
            Select(1 - _selected);
        }
        // A and B both confirm the highlighted choice; Escape is the only direct No.
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space) ||
            PlayerInput.GetButtonDown(Wish.Button.A, true) || PlayerInput.GetButtonDown(Wish.Button.B, true))
        {
            Finish(_selected == 0);
        }
    }

    /// <summary>
    /// Answers once: it is ignored after close and on the opening frame. Disposing before the
    /// callback lets the callback open a new prompt, since the constructor rejects one while
    /// _current is set.
    /// </summary>
    private void Finish(bool yes)
    {
        if (!Open || Time.frameCount == _openedFrame)
        {
            return;
        }
        Dispose();
        _answer.Invoke(yes);
    }

    /// <summary>
    /// Idempotent; it restores the native panel and, when the session is unchanged, the earlier UI
    /// selection.
    /// </summary>
    public void Dispose()
    {
        if (_closed)
        {
            return;
        }
        _closed = true;
        if (ReferenceEquals(_current, this))
        {
            _current = null;
            _closedFrame = Time.frameCount;
        }
        if (_root != null)
        {
            _root.SetActive(false);
            UnityEngine.Object.Destroy(_root);
            _root = null;
        }
        if (_sourceGroup != null)
        {
            _sourceGroup.alpha = _alpha;
            _sourceGroup.interactable = _interactable;
            _sourceGroup.blocksRaycasts = _raycasts;
            if (_ownedGroup)
            {
                UnityEngine.Object.Destroy(_sourceGroup);
            }
        }
        GameSave save = SingletonBehaviour<GameSave>.Instance;
        // Focus is touched only when player, controller, world and character are the same objects
        // as at opening; an inactive earlier selection becomes none.
        if (EventSystem.current != null && _player == Player.Instance && _controller == DialogueController.Instance &&
            save != null && ReferenceEquals(save.CurrentWorld, _world) && ReferenceEquals(GameSave.CurrentCharacter, _character))
        {
            EventSystem.current.SetSelectedGameObject(_selectedBefore != null && _selectedBefore.activeInHierarchy ? _selectedBefore : null);
        }
    }
}
