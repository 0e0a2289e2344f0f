// Stand-in for the game's shops (Shop, ShopUI, BuyableItem, MerchantTable); not the game's code.
using System.Collections;
using System.Collections.Generic;
using PSS;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace Wish
{
    // What a merchant sells: item ids with prices.
    public class MerchantTable : ScriptableObject
    {
        public List<int> items = new List<int>();
        public List<int> prices = new List<int>();
    }

    // One row of the shop: the item's name and its buy button.
    public class BuyableItem : MonoBehaviour
    {
        public TextMeshProUGUI itemNameTMP;
        public UnityEngine.UI.Button buyButton;
        public int itemId;
        public int price;
    }

    // The shop window; opening and closing follow its GameObject.
    public class ShopUI : MonoBehaviour, IExternalUIHandler
    {
        public bool IsOpen { get; private set; }

        void OnEnable() { if (!IsOpen) OpenUI(); }
        void OnDisable() { if (IsOpen) CloseUI(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OpenUI() { IsOpen = true; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CloseUI() { IsOpen = false; }
    }

    // A shop counter: interacting opens its ShopUI with one BuyableItem per table entry.
    public class Shop : MonoBehaviour, IInteractable
    {
        private string keyShopName;
        private MerchantTable merchantTable;
        private RectTransform _shopPanel;
        private BuyableItem _buyableItemPrefab;
        private ShopUI _ui;

        public ShopUI UI => _ui;

        void Awake()
        {
            GameObject ui = new GameObject("ShopUI", typeof(RectTransform));
            ui.transform.SetParent(transform, false);
            ui.SetActive(false);
            _ui = ui.AddComponent<ShopUI>();
            GameObject scroll = new GameObject("Scroll View", typeof(RectTransform));
            scroll.transform.SetParent(ui.transform, false);
            GameObject panel = new GameObject("ShopPanel", typeof(RectTransform));
            panel.transform.SetParent(scroll.transform, false);
            panel.AddComponent<UnityEngine.UI.GridLayoutGroup>();
            _shopPanel = (RectTransform)panel.transform;
            scroll.AddComponent<UnityEngine.UI.ScrollRect>().content = _shopPanel;
            GameObject prefab = new GameObject("BuyableItem", typeof(RectTransform));
            prefab.transform.SetParent(transform, false);
            prefab.SetActive(false);
            _buyableItemPrefab = prefab.AddComponent<BuyableItem>();
            GameObject label = new GameObject("Name", typeof(RectTransform)); label.transform.SetParent(prefab.transform, false);
            _buyableItemPrefab.itemNameTMP = label.AddComponent<TextMeshProUGUI>();
            _buyableItemPrefab.itemNameTMP.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            GameObject button = new GameObject("Buy", typeof(RectTransform)); button.transform.SetParent(prefab.transform, false);
            button.AddComponent<UnityEngine.UI.Image>().sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(.5f, .5f));
            _buyableItemPrefab.buyButton = button.AddComponent<UnityEngine.UI.Button>();
        }

        // Host/test helper: names the shop and gives its table.
        public void Setup(string shopKey, MerchantTable table) { keyShopName = shopKey; merchantTable = table; }

        public InteractionInfo InteractionPoint => new InteractionInfo { transform = transform, interactionPoint = transform.position, canInteract = true, interactionText = new List<string> { "Shop" } };

        public void Interact(int interactType)
        {
            if (UIHandler.Instance != null) UIHandler.Instance.OpenUI(_ui.gameObject, transform, true, true, _ui);
            else _ui.gameObject.SetActive(true);
            StartCoroutine(ResetShop());
        }

        public void EndInteract(int interactType)
        {
            if (UIHandler.Instance != null) UIHandler.Instance.CloseExternalUI(_ui.gameObject, true);
            else _ui.gameObject.SetActive(false);
        }

        // Rebuilds the rows from the table, one per frame step.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IEnumerator ResetShop()
        {
            for (int i = _shopPanel.childCount - 1; i >= 0; i--) Destroy(_shopPanel.GetChild(i).gameObject);
            yield return null;
            if (merchantTable == null) yield break;
            for (int i = 0; i < merchantTable.items.Count; i++)
            {
                BuyableItem row = Instantiate(_buyableItemPrefab, _shopPanel);
                row.gameObject.SetActive(true);
                row.itemId = merchantTable.items[i];
                row.price = i < merchantTable.prices.Count ? merchantTable.prices[i] : 0;
                row.itemNameTMP.text = ItemName(row.itemId);
            }
        }

        static string ItemName(int id) { string name = id.ToString(); Database.GetData<ItemData>(id, d => name = d.UnformattedDisplayName); return name; }
    }
}
