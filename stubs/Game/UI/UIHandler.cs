// Stand-in for the game's HUD and window handling (UIHandler, interactables, tooltips, notifications, settings); not the game's code.
using System.Collections.Generic;
using PSS;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Wish
{
    public enum UIMoveType { MoveItem, MoveStack, MoveHalf, QuickMove }

    // A window opened through UIHandler.OpenUI; told when it is closed.
    public interface IExternalUIHandler { internal void ExternalUIClosed() { } }

    public interface IInteractable
    {
        InteractionInfo InteractionPoint { get; }
        void Interact(int interactType);
        void EndInteract(int interactType);
    }

    public class InteractionInfo
    {
        public Transform transform;
        public Vector3 interactionPoint;
        public bool canInteract = true;
        public List<string> interactionText = new List<string>();
    }

    // The day's summary: experience gained per profession.
    public class UIEndOfDayScreen : MonoBehaviour
    {
        public readonly Dictionary<ProfessionType, float> Experience = new Dictionary<ProfessionType, float>();
        public void RegisterXP(ProfessionType profession, float amount)
        {
            Experience.TryGetValue(profession, out float v);
            Experience[profession] = v + amount;
        }
    }

    // Opens and closes the inventory, external windows (chests, shops) and the overnight summary.
    public class UIHandler : MonoBehaviour
    {
        public static UIHandler Instance { get; private set; }
        public static bool InventoryOpen { get; private set; }
        public static bool UIWasOpenThisFrame { get; private set; }
        public static bool SuppressItemUseInput;
        public static UnityAction OnInventoryClosed;

        private RectTransform _actionBar;
        private GameObject externalUI;
        private IExternalUIHandler _externalHandler;
        private GameObject _inventoryPanel;
        private bool _uiHidden;
        private int _lastOpenFrame = -1;
        private readonly List<GameObject> _hiddenByHideAll = new List<GameObject>();

        public GameObject itemIconsPanel;
        public Map map;
        public UIEndOfDayScreen endOfDayScreen;

        public bool AnotherUIOpen => externalUI != null;
        public bool IsUIHidden => _uiHidden;
        public bool IsEndofDayScreenOpen => endOfDayScreen != null && endOfDayScreen.gameObject.activeSelf;
        public bool InventoryUiActiveInHierarchy => _inventoryPanel != null && _inventoryPanel.activeInHierarchy;
        public GameObject ExternalUI => externalUI;

        void Awake()
        {
            Instance = this;
            _actionBar = (RectTransform)Panel("ActionBar").transform;
            _inventoryPanel = Panel("Inventory");
            _inventoryPanel.SetActive(false);
            itemIconsPanel = Panel("ItemIcons");
            endOfDayScreen = Panel("EndOfDayScreen").AddComponent<UIEndOfDayScreen>();
            endOfDayScreen.gameObject.SetActive(false);
            if (map == null) map = GetComponentInChildren<Map>(true);
        }

        GameObject Panel(string name)
        {
            GameObject o = new GameObject(name, typeof(RectTransform));
            o.transform.SetParent(transform, false);
            return o;
        }

        void OnDestroy() { if (Instance == this) { Instance = null; InventoryOpen = UIWasOpenThisFrame = false; } }

        void Update()
        {
            UIWasOpenThisFrame = InventoryOpen || AnotherUIOpen || IsEndofDayScreenOpen || _lastOpenFrame == Time.frameCount;
            if (IsEndofDayScreenOpen) HandleOvernightUI();
            else if (PlayerInput.GetButtonDown(Button.Inventory, false))
            {
                if (InventoryOpen) CloseInventory(); else if (!AnotherUIOpen) OpenInventory(0, false, false);
            }
            else if (PlayerInput.GetButtonDown(Button.Escape, true))
            {
                if (AnotherUIOpen) CloseExternalUI(externalUI, true);
                else if (InventoryOpen) CloseInventory();
            }
        }

        public void OpenInventory(int page, bool playSound, bool giftMode)
        {
            _inventoryPanel.SetActive(true);
            InventoryOpen = true;
            _lastOpenFrame = Time.frameCount;
        }

        public void CloseInventory()
        {
            if (!InventoryOpen) return;
            _inventoryPanel.SetActive(false);
            InventoryOpen = false;
            if (AnotherUIOpen) CloseExternalUI(externalUI, false);
            OnInventoryClosed?.Invoke();
        }

        // Shows an external window under parent; the inventory opens beside it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OpenUI(GameObject ui, Transform parent, bool openInventory, bool playSound, IExternalUIHandler handler)
        {
            if (ui == null) return;
            if (externalUI != null && externalUI != ui) CloseExternalUI(externalUI, false);
            externalUI = ui;
            _externalHandler = handler;
            if (parent != null) ui.transform.SetParent(parent, false);
            ui.SetActive(true);
            if (openInventory) OpenInventory(0, playSound, false);
            _lastOpenFrame = Time.frameCount;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CloseExternalUI(GameObject ui, bool closeInventory)
        {
            if (ui == null || ui != externalUI) return;
            IExternalUIHandler handler = _externalHandler;
            externalUI = null;
            _externalHandler = null;
            ui.SetActive(false);
            handler?.ExternalUIClosed();
            if (closeInventory && InventoryOpen) CloseInventory();
        }

        public void HideAllUI(bool hidePlayerUI, bool hideActionBar)
        {
            _uiHidden = true;
            if (hideActionBar && _actionBar != null) _actionBar.gameObject.SetActive(false);
        }

        public void ShowAllUI(bool showActionBarOnly)
        {
            _uiHidden = false;
            if (_actionBar != null) _actionBar.gameObject.SetActive(true);
        }

        public void ShowActionBar(bool show) { if (_actionBar != null) _actionBar.gameObject.SetActive(show); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowOvernightUI()
        {
            endOfDayScreen.Experience.Clear();
            endOfDayScreen.gameObject.SetActive(true);
        }

        // While the summary shows, a press of Interact/Use/Escape finishes the night.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleOvernightUI()
        {
            if (PlayerInput.GetButtonDown(Button.Interact, true) || PlayerInput.GetButtonDown(Button.Use, true) || PlayerInput.GetButtonDown(Button.Escape, true))
            {
                if (Player.Instance != null) Player.Instance.CompleteOvernight = true;
                CompleteOvernightUI();
            }
        }

        public void CompleteOvernightUI()
        {
            endOfDayScreen.gameObject.SetActive(false);
            if (Player.Instance != null && Player.Instance.Sleeping) Player.Instance.FinishSleeping();
        }
    }

    // A hover-tooltip source: pointing at it shows its text in the Tooltip.
    public class Popup : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public string text;
        public string keyText;
        public string Text => LocalizeText.TranslateText(keyText, text);

        public void OnPointerEnter(PointerEventData eventData) { if (Tooltip.Instance != null) Tooltip.Instance.EnableTooltip(this); }
        public void OnPointerExit(PointerEventData eventData) { if (Tooltip.Instance != null) Tooltip.Instance.DisableTooltip(this); }
        void OnDisable() { if (Tooltip.Instance != null) Tooltip.Instance.DisableTooltip(this); }
    }

    public class Tooltip : MonoBehaviour
    {
        public static Tooltip Instance { get; private set; }
        private TextMeshProUGUI _title;
        private TextMeshProUGUI _body;
        public MonoBehaviour CurrentIcon { get; private set; }
        public int Width { get; private set; }

        void Awake()
        {
            Instance = this;
            GameObject t = new GameObject("Title", typeof(RectTransform)); t.transform.SetParent(transform, false); _title = t.AddComponent<TextMeshProUGUI>();
            GameObject b = new GameObject("Body", typeof(RectTransform)); b.transform.SetParent(transform, false); _body = b.AddComponent<TextMeshProUGUI>();
            gameObject.SetActive(false);
        }
        void OnDestroy() { if (Instance == this) Instance = null; }

        public void EnableTooltip(MonoBehaviour icon)
        {
            if (icon == null) return;
            CurrentIcon = icon;
            if (icon is Popup p) SetText(p.Text, "", 0);
            gameObject.SetActive(true);
        }

        public void DisableTooltip(MonoBehaviour icon)
        {
            if (icon != CurrentIcon) return;
            CurrentIcon = null;
            gameObject.SetActive(false);
        }

        public void SetText(string title, string description, int width)
        {
            _title.text = title ?? "";
            _body.text = description ?? "";
            Width = width;
        }
    }

    // One toast: icon, text and amount; gone after its duration.
    public class Notification : MonoBehaviour
    {
        private GameObject notificationImageGameObject;
        private Image notificationImage;
        private TextMeshProUGUI notificationTextTMP;
        private TextMeshProUGUI amountTMP;
        private float _until;
        public float duration = 4f;

        public string Text => notificationTextTMP != null ? notificationTextTMP.text : null;

        void Awake()
        {
            notificationImageGameObject = new GameObject("Image", typeof(RectTransform));
            notificationImageGameObject.transform.SetParent(transform, false);
            notificationImage = notificationImageGameObject.AddComponent<Image>();
            GameObject t = new GameObject("Text", typeof(RectTransform)); t.transform.SetParent(transform, false); notificationTextTMP = t.AddComponent<TextMeshProUGUI>();
            GameObject a = new GameObject("Amount", typeof(RectTransform)); a.transform.SetParent(transform, false); amountTMP = a.AddComponent<TextMeshProUGUI>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupNotification(Transform parent, string text, Sprite sprite, int id, float amount)
        {
            if (parent != null) transform.SetParent(parent, false);
            notificationTextTMP.text = text ?? "";
            notificationImage.sprite = sprite;
            notificationImageGameObject.SetActive(sprite != null);
            amountTMP.text = amount > 0 ? amount.ToString("0") : "";
            _until = Time.time + duration;
        }

        void Update() { if (Time.time >= _until) Destroy(gameObject); }
    }

    public class NotificationStack : SingletonBehaviour<NotificationStack>
    {
        public float duration = 4f;
        public List<Notification> Notifications { get; } = new List<Notification>();

        public void SendNotification(string text) { SendNotification(text, 0, 0, false, false); }

        public void SendNotification(string text, int id, int amount, bool unique, bool error)
        {
            Notifications.RemoveAll(n => n == null);
            if (unique && Notifications.Exists(n => n.Text == text)) return;
            GameObject o = new GameObject("Notification", typeof(RectTransform));
            Notification n = o.AddComponent<Notification>();
            Sprite icon = null;
            if (id > 0) Database.GetData<ItemData>(id, d => icon = d.icon);
            n.duration = duration;
            n.SetupNotification(transform, text, icon, id, amount);
            Notifications.Add(n);
        }
    }

    public class MainMenuController : MonoBehaviour
    {
        public static MainMenuController Instance { get; private set; }
        public Image BlackOut;
        public GameObject homeMenu;
        void Awake()
        {
            Instance = this;
            if (homeMenu == null) { homeMenu = new GameObject("HomeMenu", typeof(RectTransform)); homeMenu.transform.SetParent(transform, false); }
            if (BlackOut == null) { GameObject b = new GameObject("BlackOut", typeof(RectTransform)); b.transform.SetParent(transform, false); BlackOut = b.AddComponent<Image>(); b.SetActive(false); }
        }
        void OnDestroy() { if (Instance == this) Instance = null; }
    }

    // The settings window: one tab button per panel.
    public class SettingsUI : MonoBehaviour
    {
        public Image[] buttons;
        public Transform[] panels;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() { if (panels != null && panels.Length > 0) EnablePanel(panels[0]); }

        public void EnablePanel(Transform panel)
        {
            if (panels == null) return;
            foreach (Transform p in panels) if (p != null) p.gameObject.SetActive(p == panel);
        }
    }

    public class PlaySettings
    {
        // Game seconds per real second: 60, the rate the stand-in clock runs at (DayCycle: a game minute a second).
        public float daySpeed = 60f;
    }

    public static class PlaySettingsManager
    {
        public static PlaySettings PlaySettings = new PlaySettings();
    }

    public class UIButton : MonoBehaviour
    {
        public Sprite defaultImage;
        public Sprite pressedImage;
    }

    // A button with explicit navigation overrides.
    public class SunHavenButton : UnityEngine.UI.Button
    {
        public List<Selectable> selectOverridesOnUp = new List<Selectable>();
        public List<Selectable> selectOverridesOnDown = new List<Selectable>();
        public List<Selectable> selectOverridesOnLeft = new List<Selectable>();
        public List<Selectable> selectOverridesOnRight = new List<Selectable>();
    }

    public class SunHavenButtonInspector : MonoBehaviour
    {
        public List<Selectable> selectOverridesOnUp = new List<Selectable>();
        public List<Selectable> selectOverridesOnDown = new List<Selectable>();
        public List<Selectable> selectOverridesOnLeft = new List<Selectable>();
        public List<Selectable> selectOverridesOnRight = new List<Selectable>();
    }

    public class SunHavenInputField : TMP_InputField { }

    public static class MouseVisualManager
    {
        public static bool UsingController;
        public static Vector2 mousePosition => Input.mousePosition;
    }

    public class SpellSelectionHandler : MonoBehaviour
    {
        public GameObject spell1, spell2, spell3, spell4;
    }

    public class Prefabs : SingletonBehaviour<Prefabs>
    {
        public AudioClip addMoneySound;
        public AudioClip pickupItemSound;
        public AudioClip sortItems;
        public ItemIcon ItemIcon;
        public GameObject Selection;
        public GameObject WeddingHeart;
    }

    // Plays sounds (nothing is heard: a play is recorded).
    public class AudioManager : MonoBehaviour
    {
        public static AudioManager Instance { get; private set; }
        public readonly List<AudioClip> Played = new List<AudioClip>();
        public readonly List<float> Volumes = new List<float>();
        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        public void PlayAudio(AudioClip clip, float volume, float pitchVariance, float minPitch, float maxPitch)
        {
            if (clip != null) { Played.Add(clip); Volumes.Add(volume); }
        }

        public void PlayOneShot(AudioClip clip, Vector3 position, float volume, float pitchVariance, float minPitch, float maxPitch, float minDistance, float maxDistance, int priority)
        {
            if (clip != null) { Played.Add(clip); Volumes.Add(volume); }
        }
    }

    public class ParticleManager : MonoBehaviour
    {
        public static ParticleManager Instance { get; private set; }
        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        // Spawns a copy of the effect at the position.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject InstantiateAnimation(GameObject prefab, Vector3 position)
        {
            if (prefab == null) return null;
            GameObject o = Instantiate(prefab);
            o.transform.position = position;
            return o;
        }
    }
}
