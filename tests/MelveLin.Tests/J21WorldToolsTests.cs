using System.Collections.Generic;
using System.Linq;
using MelveLin;
using UnityEngine;
using UnityEngine.EventSystems;
using PSS;
using Wish;
using Xunit;

namespace MelveLin.Tests;

// J21: the Hardware Store's search box.
public class J21StoreSearchTests
{
    static Shop OpenHardwareStore(params string[] names)
    {
        var table = ScriptableObject.CreateInstance<MerchantTable>();
        table.name = "HouseCustomizationMerchantTable";
        for (int i = 0; i < names.Length; i++)
        {
            var item = ScriptableObject.CreateInstance<ItemData>();
            item.id = 7000 + i; item.name = names[i];
            Database.Register(item);
            table.items.Add(item.id);
        }
        var shop = new GameObject("Hardware Store").AddComponent<Shop>();
        shop.Setup("CustomizationShop", table);
        shop.Interact(0);
        StandIn.Step(); StandIn.Step();
        return shop;
    }

    static string[] Shown(Shop shop) =>
        shop.UI.GetComponentsInChildren<BuyableItem>().Where(r => r.gameObject.activeInHierarchy).Select(r => r.itemNameTMP.text).ToArray();

    [Fact]
    public void TypingFiltersTheStockAndHoldsGameKeysAndClearShowsAll()
    {
        PluginStartTests.Start();
        RuntimeHost.GetSettings(null).HardwareStoreSearchEnabled = true;
        var events = new GameObject("EventSystem").AddComponent<EventSystem>();
        Shop shop = OpenHardwareStore("Oak Table", "Oak Chair", "Pine Bed");
        PropertyNameField search = shop.UI.GetComponentInChildren<PropertyNameField>();

        events.SetSelectedGameObject(search.gameObject);
        StandIn.TypeText("oak");
        StandIn.SetKey(KeyCode.Tab, true);
        StandIn.Step();
        Assert.False(PlayerInput.GetButtonDown(Wish.Button.Inventory));
        Assert.Equal(new[] { "Oak Table", "Oak Chair" }, Shown(shop));
        Assert.Contains(shop.UI.GetComponentsInChildren<TMPro.TMP_Text>(), t => t.text == "2 / 3 items");

        shop.UI.GetComponentsInChildren<UnityEngine.UI.Button>().First(b => b.name == "Clear").onClick.Invoke();
        Assert.Equal(3, Shown(shop).Length);
        StandIn.SetKey(KeyCode.Tab, false);
    }

    sealed class Item : IHardwareSearchItem
    {
        public string Name { get; set; }
        public bool Visible { get; set; } = true;
        public void Show(bool visible) => Visible = visible;
    }

    [Fact]
    public void FilterCountsOnlyWhatTheGameShowsAndRestoresOnlyWhatItHid()
    {
        var gameHidden = new Item { Name = "Oak Door", Visible = false };
        var items = new List<IHardwareSearchItem> { new Item { Name = "Oak Table" }, new Item { Name = "Pine Bed" }, gameHidden };
        var filter = new HardwareSearchFilter();
        filter.Apply(items, "oak");
        Assert.Equal((1, 2), (filter.Shown, filter.Total));
        filter.Apply(items, "/[/");
        Assert.Equal(0, filter.Shown);
        filter.Restore();
        Assert.True(items[1].Visible);
        Assert.False(gameHidden.Visible);
        Assert.False(HardwareSearchFilter.IsHardwareStore("CustomizationShop", "FarmingMerchantTable"));
        Assert.Equal(340f, HardwareSearchFilter.Height(7, 3, 100f, 10f, 20));
    }
}
