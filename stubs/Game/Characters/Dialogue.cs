// Stand-in for the game's dialogue system (DialogueController, dialogue trees, localisation helpers); not the game's code.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Wish
{
    public delegate string StringFunction();

    public class Response
    {
        public StringFunction responseText;
        public UnityAction action;
        public bool enabled = true;
    }

    public class DialogueNode
    {
        public List<string> dialogueText = new List<string>();
        public Dictionary<int, Response> responses = new Dictionary<int, Response>();
    }

    public enum DialogueDataType { Default, OneLiner, Romance, Married }

    public static class LocalizeText
    {
        static readonly Dictionary<string, string> Terms = new Dictionary<string, string>();
        // Host/test helper: registers a translated term.
        public static void SetTerm(string key, string text) { if (key != null) Terms[key] = text; }
        public static string TranslateText(string key, string defaultText)
        {
            return key != null && Terms.TryGetValue(key, out string text) && !string.IsNullOrEmpty(text) ? text : defaultText;
        }
    }

    // Replaces the text tokens of dialogue lines.
    public static class DialogueHelper
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Replace(string text)
        {
            if (text == null) return null;
            Player p = Player.Instance;
            string playerName = GameSave.CurrentCharacter != null ? GameSave.CurrentCharacter.characterName : p != null ? p.name : "";
            return text.Replace("XX", playerName).Replace("{playerName}", playerName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ReplaceParent(string text)
        {
            return text == null ? null : text.Replace("{parent}", "Mom");
        }
    }

    // Shows one dialogue node at a time: pages of text, then the responses as options.
    public class DialogueController : MonoBehaviour
    {
        public static DialogueController Instance { get; private set; }

        private GameObject _dialoguePanel;
        private TextMeshProUGUI _bustTMP;
        private TextMeshProUGUI _nameTMP;
        private GameObject _namePlate;
        private Image _bust;
        private Image _dialogueBox;
        private Image _bustEmoteImage;
        private GameObject _datingButton;
        private GameObject _optionPrefab;
        private List<(TextMeshProUGUI, Response)> _options = new List<(TextMeshProUGUI, Response)>();
        private int _optionIndex;
        private Color _optionNormalColor = Color.white;
        private Color _optionHighlightColor = new Color(1f, 0.85f, 0.25f, 1f);
        private Coroutine _dialogueRoutine;
        private DialogueNode _current;
        private UnityAction _onComplete;
        private int _page;
        private int _shownFrame = -1;
        private bool _scrolling;
        private string _defaultName = "";
        private readonly Queue<(DialogueNode, UnityAction)> _queue = new Queue<(DialogueNode, UnityAction)>();

        public bool DialogueOnGoing { get; private set; }
        // Host/test helpers: what is shown.
        public DialogueNode CurrentNode => _current;
        public string CurrentText => _bustTMP != null ? _bustTMP.text : null;
        // Whether the dialogue showed this frame, so it took the frame's keys.
        internal bool ShownThisFrame => DialogueOnGoing || _shownFrame == Time.frameCount;

        void Awake()
        {
            Instance = this;
            // The dialogue box is drawn on its own screen canvas.
            _dialoguePanel = Child("DialoguePanel", Child("Canvas", transform).AddComponent<Canvas>().transform);
            _dialoguePanel.SetActive(false);
            _dialogueBox = Child("DialogueBox", _dialoguePanel.transform).AddComponent<Image>();
            _bustTMP = Child("Text", _dialoguePanel.transform).AddComponent<TextMeshProUGUI>();
            _bustTMP.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            _namePlate = Child("NamePlate", _dialoguePanel.transform);
            _nameTMP = Child("Name", _namePlate.transform).AddComponent<TextMeshProUGUI>();
            _bust = Child("Bust", _dialoguePanel.transform).AddComponent<Image>();
            _bustEmoteImage = Child("BustEmote", _bust.transform).AddComponent<Image>();
            _datingButton = Child("DatingButton", _dialoguePanel.transform);
            // A prefab lies outside the scene: it is active itself, kept under a holder that shows nothing.
            GameObject prefabs = Child("Prefabs", transform);
            prefabs.SetActive(false);
            _optionPrefab = Child("OptionPrefab", prefabs.transform);
            _optionPrefab.AddComponent<TextMeshProUGUI>();
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        static GameObject Child(string name, Transform parent)
        {
            GameObject o = new GameObject(name, typeof(RectTransform));
            o.transform.SetParent(parent, false);
            return o;
        }

        void Update()
        {
            if (!DialogueOnGoing) return;
            _shownFrame = Time.frameCount;
            if (PlayerInput.GetButtonDown(Button.DpadUp, true)) Previous();
            else if (PlayerInput.GetButtonDown(Button.DpadDown, true)) Next();
            else if (PlayerInput.GetButtonDown(Button.Interact, true) || PlayerInput.GetButtonDown(Button.A, true) || PlayerInput.GetButtonDown(Button.Use, true)) Continue();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PushDialogue(DialogueNode dialogue, UnityAction onComplete = null, bool ignoreDialogueOnGoing = false, bool replace = false)
        {
            if (dialogue == null) return;
            if (DialogueOnGoing && !ignoreDialogueOnGoing && !replace) { _queue.Enqueue((dialogue, onComplete)); return; }
            _current = dialogue;
            _onComplete = onComplete;
            _page = 0;
            DialogueOnGoing = true;
            _dialoguePanel.SetActive(true);
            ShowPage();
        }

        void ShowPage()
        {
            ClearOptions();
            string text = _current.dialogueText != null && _page < _current.dialogueText.Count ? DialogueHelper.Replace(_current.dialogueText[_page]) : "";
            _bustTMP.text = "";
            _scrolling = true;
            if (_dialogueRoutine != null) StopCoroutine(_dialogueRoutine);
            _dialogueRoutine = StartCoroutine(Scroll(text));
        }

        IEnumerator Scroll(string text)
        {
            for (int i = 1; i <= text.Length && _scrolling; i += 4)
            {
                _bustTMP.text = text.Substring(0, i);
                yield return null;
            }
            _bustTMP.text = text;
            FinishScroll();
        }

        bool LastPage => _current == null || _current.dialogueText == null || _page >= _current.dialogueText.Count - 1;

        void ShowOptions()
        {
            ClearOptions();
            if (!LastPage || _current.responses == null) return;
            foreach (KeyValuePair<int, Response> r in _current.responses)
            {
                if (r.Value == null || !r.Value.enabled) continue;
                GameObject o = Instantiate(_optionPrefab, _dialoguePanel.transform, false);
                o.SetActive(true);
                TextMeshProUGUI label = o.GetComponent<TextMeshProUGUI>();
                label.text = r.Value.responseText != null ? r.Value.responseText() : "";
                _options.Add((label, r.Value));
            }
            _optionIndex = 0;
            Highlight();
        }

        void ClearOptions()
        {
            foreach ((TextMeshProUGUI label, Response _) in _options) if (label != null) Destroy(label.gameObject);
            _options.Clear();
            _optionIndex = 0;
        }

        void Highlight()
        {
            for (int i = 0; i < _options.Count; i++) _options[i].Item1.color = i == _optionIndex ? _optionHighlightColor : _optionNormalColor;
        }

        // Shows the whole page at once.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FinishScroll()
        {
            if (!_scrolling) return;
            _scrolling = false;
            // The page's routine stays the dialogue's own until the dialogue ends.
            if (_dialogueRoutine != null) StopCoroutine(_dialogueRoutine);
            if (_current != null && _current.dialogueText != null && _page < _current.dialogueText.Count) _bustTMP.text = DialogueHelper.Replace(_current.dialogueText[_page]);
            ShowOptions();
        }

        // Moves the option selection down.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Next()
        {
            if (_options.Count == 0) return;
            _optionIndex = (_optionIndex + 1) % _options.Count;
            Highlight();
        }

        // Moves the option selection up.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Previous()
        {
            if (_options.Count == 0) return;
            _optionIndex = (_optionIndex + _options.Count - 1) % _options.Count;
            Highlight();
        }

        // Finishes the page, turns it, picks the selected option, or ends the dialogue.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Continue()
        {
            if (!DialogueOnGoing) return;
            if (_scrolling) { FinishScroll(); return; }
            if (!LastPage) { _page++; ShowPage(); return; }
            if (_options.Count > 0)
            {
                Response chosen = _options[_optionIndex].Item2;
                DialogueNode before = _current;
                chosen.action?.Invoke();
                if (_current != before) return;
            }
            End(true);
        }

        void End(bool complete)
        {
            ClearOptions();
            if (_dialogueRoutine != null) { StopCoroutine(_dialogueRoutine); _dialogueRoutine = null; }
            _scrolling = false;
            _current = null;
            DialogueOnGoing = false;
            _dialoguePanel.SetActive(false);
            UnityAction done = _onComplete;
            _onComplete = null;
            if (complete) done?.Invoke();
            if (!DialogueOnGoing && _queue.Count > 0) { var next = _queue.Dequeue(); PushDialogue(next.Item1, next.Item2); }
        }

        public void CancelDialogue(bool animate = true, UnityAction onCancel = null, bool keepQueue = false)
        {
            if (!keepQueue) _queue.Clear();
            bool was = DialogueOnGoing;
            if (was) End(false);
            onCancel?.Invoke();
        }

        public void SetDefaultBox(string npcName)
        {
            _defaultName = npcName ?? "";
            _nameTMP.text = _defaultName;
            _namePlate.SetActive(_defaultName.Length > 0);
            _bust.sprite = null;
            _bust.gameObject.SetActive(false);
        }

        public void SetDialogueBustVisuals(Sprite bust, Vector2 bustOffset, string npcName, bool dating, bool married, bool flip, bool hideName, bool showBust)
        {
            _bust.sprite = bust;
            _bust.gameObject.SetActive(showBust && bust != null);
            _bust.rectTransform.anchoredPosition = bustOffset;
            _nameTMP.text = npcName ?? "";
            _namePlate.SetActive(!hideName && !string.IsNullOrEmpty(npcName));
            _datingButton.SetActive(dating);
        }
    }

    // An NPC's dialogue: named nodes, talked through the DialogueController.
    public class LocalizedDialogueTree
    {
        private readonly Dictionary<string, DialogueNode> _nodes = new Dictionary<string, DialogueNode>();
        private readonly Dictionary<DialogueDataType, Dictionary<string, DialogueNode>> _sources = new Dictionary<DialogueDataType, Dictionary<string, DialogueNode>>();

        public NPCAI npc;
        public string questToTurnIn;
        public bool readyToTurnInQuest;
        public UnityAction OnEnd;

        // Ending the tree's dialogue ends the NPC's talk.
        public LocalizedDialogueTree(NPCAI npc = null) { this.npc = npc; OnEnd = () => { if (this.npc != null) this.npc.EndInteract(0); }; }

        public DialogueNode this[string key]
        {
            get => _nodes.TryGetValue(key, out DialogueNode node) ? node : null;
            set => _nodes[key] = value;
        }

        public bool ContainsKey(string key) => key != null && _nodes.ContainsKey(key);

        // Host/test helper: gives the nodes that ParseTextAsset reads for a data type.
        public void SetSource(DialogueDataType type, Dictionary<string, DialogueNode> nodes) { _sources[type] = nodes; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ParseTextAsset(DialogueDataType type)
        {
            if (!_sources.TryGetValue(type, out var nodes) || nodes == null) return;
            foreach (KeyValuePair<string, DialogueNode> n in nodes) _nodes[n.Key] = n.Value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Talk(string key, bool ignoreDialogueOnGoing, UnityAction onComplete)
        {
            DialogueNode node = this[key];
            DialogueController controller = DialogueController.Instance;
            if (node == null || controller == null) { onComplete?.Invoke(); End(); return; }
            if (npc != null) controller.SetDialogueBustVisuals(npc.Bust, npc._bustOffset, npc.NPCName, false, false, false, false, true);
            controller.PushDialogue(node, () => { onComplete?.Invoke(); End(); }, ignoreDialogueOnGoing, false);
        }

        void End() { OnEnd?.Invoke(); }

        public void CompleteQuest(Quest quest)
        {
            string name = quest != null ? quest.name : questToTurnIn;
            Player p = Player.Instance;
            if (p != null && p.QuestList != null && name != null) p.QuestList.CompleteQuest(name);
            QuestNotReadyToTurnIn();
        }

        public void QuestNotReadyToTurnIn()
        {
            readyToTurnInQuest = false;
            questToTurnIn = null;
        }
    }
}
