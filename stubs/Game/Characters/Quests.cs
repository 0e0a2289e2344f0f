// Stand-in for the game's quests (QuestAsset, Quest, QuestList, QuestManager, QuestTracker); not the game's code.
using System.Collections.Generic;
using PSS;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Wish
{
    public class FarewellMessage
    {
        public string farewellText;
        public string keyFarewellText;
    }

    public class QuestProgressRequirement
    {
        public string progressName;
        public float amount;
    }

    public class QuestAsset : ScriptableObject
    {
        public string npcToTurnInTo;
        public List<SerializedItemDataAmount> giveItemsOnComplete2 = new List<SerializedItemDataAmount>();
        public List<SerializedItemDataAmount> choiceRewards2 = new List<SerializedItemDataAmount>();
        public List<SerializedItemDataAmount> guaranteeRewards2 = new List<SerializedItemDataAmount>();
        public List<SerializedItemDataAmount> itemRequirements = new List<SerializedItemDataAmount>();
        public List<QuestProgressRequirement> questProgressRequirements = new List<QuestProgressRequirement>();
        public List<SerializedItemDataAmount> killRequirements = new List<SerializedItemDataAmount>();
        public List<FarewellMessage> farewellMessages = new List<FarewellMessage>();
    }

    // A quest the player holds: its asset and its named progress values.
    public class Quest
    {
        public string name;
        public QuestAsset questAsset;
        private readonly Dictionary<string, float> _progress = new Dictionary<string, float>();

        public Quest(QuestAsset asset) { questAsset = asset; name = asset != null ? asset.name : null; }

        public float GetProgress(string progressName) => progressName != null && _progress.TryGetValue(progressName, out float v) ? v : 0f;
        // Host/test helper: sets a progress value.
        public void SetProgress(string progressName, float value) { if (progressName != null) _progress[progressName] = value; }

        // Complete when every progress requirement has reached its amount.
        public bool CheckForCompletion(Player player)
        {
            if (questAsset == null) return false;
            foreach (QuestProgressRequirement r in questAsset.questProgressRequirements)
                if (r != null && GetProgress(r.progressName) < r.amount) return false;
            return true;
        }
    }

    public class QuestManager : MonoBehaviour
    {
        public static QuestManager Instance { get; private set; }
        private readonly Dictionary<string, QuestAsset> _quests = new Dictionary<string, QuestAsset>();

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        // Host/test helper: registers a quest asset under its name.
        public void AddQuest(QuestAsset asset) { if (asset != null) _quests[asset.name] = asset; }
        public QuestAsset GetQuest(string questName) => questName != null && _quests.TryGetValue(questName, out QuestAsset q) ? q : null;
    }

    public class QuestTrackingDescription : MonoBehaviour
    {
        public TextMeshProUGUI questName;
        public TextMeshProUGUI questDescription;
        public Image questImage;
    }

    // The player's quest log and the tracking panel that lists it.
    public class QuestList : MonoBehaviour
    {
        public List<Quest> questLog = new List<Quest>();
        public Dictionary<string, Sprite> questSprites = new Dictionary<string, Sprite>();
        private QuestTrackingDescription questTrackingDescriptionPrefab;
        private RectTransform questTrackingPanel;
        private float yPosition = 40f;
        private readonly List<QuestTrackingDescription> _descriptions = new List<QuestTrackingDescription>();

        void Awake()
        {
            GameObject panel = new GameObject("QuestTrackingPanel", typeof(RectTransform));
            panel.transform.SetParent(transform, false);
            questTrackingPanel = (RectTransform)panel.transform;
            // The description prefab is an active asset outside the panel: here it sits under a hidden holder.
            GameObject holder = new GameObject("Prefabs"); holder.transform.SetParent(transform, false); holder.SetActive(false);
            GameObject prefab = new GameObject("QuestTrackingDescription", typeof(RectTransform));
            prefab.transform.SetParent(holder.transform, false);
            questTrackingDescriptionPrefab = prefab.AddComponent<QuestTrackingDescription>();
            GameObject title = new GameObject("Name", typeof(RectTransform)); title.transform.SetParent(prefab.transform, false);
            questTrackingDescriptionPrefab.questName = title.AddComponent<TextMeshProUGUI>();
            GameObject frame = new GameObject("DescriptionFrame", typeof(RectTransform)); frame.transform.SetParent(prefab.transform, false);
            GameObject body = new GameObject("Description", typeof(RectTransform)); body.transform.SetParent(frame.transform, false);
            questTrackingDescriptionPrefab.questDescription = body.AddComponent<TextMeshProUGUI>();
            GameObject image = new GameObject("Image", typeof(RectTransform)); image.transform.SetParent(prefab.transform, false);
            questTrackingDescriptionPrefab.questImage = image.AddComponent<Image>();
        }

        public bool HasQuest(string questName) => GetQuest(questName) != null;
        public Quest GetQuest(string questName) => questName == null ? null : questLog.Find(q => q != null && q.name == questName);

        // Host/test helper: gives the player a quest.
        public Quest StartQuest(QuestAsset asset)
        {
            if (asset == null || HasQuest(asset.name)) return GetQuest(asset?.name);
            Quest quest = new Quest(asset);
            questLog.Add(quest);
            RefreshTracking();
            return quest;
        }

        public void AbandonQuest(string questName)
        {
            if (questLog.RemoveAll(q => q != null && q.name == questName) > 0) RefreshTracking();
        }

        // Removes the quest; its completion items go to the player's inventory.
        public void CompleteQuest(string questName)
        {
            Quest quest = GetQuest(questName);
            if (quest == null) return;
            questLog.Remove(quest);
            Player p = GetComponentInParent<Player>();
            if (p != null && quest.questAsset != null) foreach (SerializedItemDataAmount reward in quest.questAsset.giveItemsOnComplete2) GiveReward(p, reward);
            RefreshTracking();
        }

        static void GiveReward(Player player, SerializedItemDataAmount reward)
        {
            if (reward == null || reward.amount <= 0 || player.Inventory == null || !Database.ValidID(reward.id)) return;
            player.Inventory.AddItem(reward.id, reward.amount, true);
        }

        void RefreshTracking()
        {
            foreach (QuestTrackingDescription d in _descriptions) if (d != null) Destroy(d.gameObject);
            _descriptions.Clear();
            foreach (Quest q in questLog)
            {
                QuestTrackingDescription d = Instantiate(questTrackingDescriptionPrefab, questTrackingPanel);
                d.questName.text = q.name;
                _descriptions.Add(d);
            }
            ResizeQuestTrackingPanel();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ResizeQuestTrackingPanel()
        {
            float y = yPosition;
            foreach (QuestTrackingDescription d in _descriptions)
            {
                RectTransform rt = d.transform as RectTransform;
                float h = 40f;
                if (rt != null) { rt.sizeDelta = new Vector2(130f, h); rt.anchoredPosition = new Vector2(67f, y + h / 2f); }
                y += h;
            }
            questTrackingPanel.sizeDelta = new Vector2(questTrackingPanel.sizeDelta.x, y + 6f);
        }
    }

    public class QuestTracker : SingletonBehaviour<QuestTracker>
    {
        public GameObject unvisibleImage;
        private bool _visible = true;
        private bool _tempVisible;

        public bool Visible => _visible || _tempVisible;

        // Host/test helper: the player's tracker setting.
        public void SetVisible(bool visible) { _visible = visible; }
        public void SetTempVisible(bool visible) { _tempVisible = visible; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (unvisibleImage != null) unvisibleImage.SetActive(!Visible);
        }
    }

    public static class CameraBounds
    {
        public static bool BoundedRight;
    }
}
