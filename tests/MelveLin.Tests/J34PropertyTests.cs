using System.Linq;
using MelveLin;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Wish;
using Xunit;
using Button = UnityEngine.UI.Button;

namespace MelveLin.Tests;

// J34: player properties. The reading of houses from the game: their door, number and tier.
public class J34PropertyTests
{
    static PlayerHouse Place(PlayerHouse prefab, int x)
    {
        var house = (PlayerHouse)GameManager.Instance.SetDecorationSubTile(new Vector3Int(x, 10, 0), prefab, 0, out _);
        new GameObject("Door").AddComponent<ScenePortalSpot>().transform.SetParent(house.transform, false);
        return house;
    }

    [Fact]
    public void HousesAreNumberedByPlaceInTheSceneAndTheirTierIsReadFromTheItemName()
    {
        PluginStartTests.Start();
        var prefab = new GameObject("House").AddComponent<PlayerHouse>();
        prefab.id = 7100;
        ItemInfoDatabase.Instance.allItemSellInfos[7100] = new ItemSellInfo { name = "Tier 3 House" };
        PlayerHouse east = Place(prefab, 40), west = Place(prefab, 10);
        // The prefab is an asset, not a house in the scene.
        Object.DestroyImmediate(prefab.gameObject);

        PropertyDoor door = PropertyNative.Door(PropertyNative.Portal(east));
        Assert.Equal(1, door.Record.Kind);
        Assert.Equal(1, door.Record.Number);
        Assert.Equal(0, PropertyNative.Door(PropertyNative.Portal(west)).Record.Number);
        Assert.Equal(3, PropertyNative.Tier(door.Record));

        // A portal outside any house or shed is no property door.
        Assert.Null(PropertyNative.Door(new GameObject("Gate").AddComponent<ScenePortalSpot>()));
    }

    static void Run(float seconds) => J30CoopGiftTests.Run(seconds);

    // Game Settings, opened on its Properties tab.
    static (SettingsUI, Transform) OpenProperties()
    {
        SettingsUI settings = J29PartnerTests.SettingsScreen();
        StandIn.Step();
        J29PartnerTests.Click(settings.buttons.First(b => b.name == "PropertiesButton").GetComponent<Button>());
        Run(0.5f);
        return (settings, settings.panels.First(p => p.name == "Properties"));
    }

    static Button Labelled(Transform tab, string label) =>
        tab.GetComponentsInChildren<Button>(true).First(b => b.GetComponentInChildren<TMP_Text>(true)?.text == label);

    // Bob's plug-in asks the host to let him in at the house's door: "entered", or the reason he is refused.
    static string BobEnters(J30CoopGiftTests.Peer bob, PlayerHouse house)
    {
        bob.Player.transform.position = house.GetComponentInChildren<ScenePortalSpot>().transform.position + new Vector3(1, 0, 0);
        string id = System.Guid.NewGuid().ToString("N");
        bob.Send(new BedPacket { Kind = 55, World = bob.Got.Last(p => p.Kind == 50).World, Id = id, Source = AutomationNative.Anchor(house) });
        Run(1);
        BedPacket reply = bob.Got.Last(p => p.Id == id);
        return reply.Kind == 56 ? "entered" : reply.Name;
    }

    // Ann, the host, has a house; she turns privacy on in the Properties tab, claims the house at its door, and comes
    // back to the tab.
    static (PlayerHouse, Transform) AnnOwnsAHouse()
    {
        var (house, door) = J34PropertyKnockTests.ClaimHouse();
        var (settings, tab) = OpenProperties();
        tab.GetComponentInChildren<Toggle>(true).isOn = true;
        Run(1);
        settings.gameObject.SetActive(false);
        Assert.DoesNotContain(BedRuntime.Instance.GetPropertyUi().Homes, h => h.Owner != "");
        J34PropertyKnockTests.ClaimAtDoor(door);
        Assert.Equal("You now own Ann's House.", BedRuntime.Instance.GetPropertyUi().Status);
        settings.gameObject.SetActive(true);
        Run(0.5f);
        return (house, tab);
    }

    static void Rename(Transform tab, string name)
    {
        J29PartnerTests.Click(Labelled(tab, "Rename"));
        StandIn.TypeText(name + "\n");
        Run(1);
    }

    [Fact]
    public void AnnRenamesHerHouseOpensItToVisitorsAndHoveringItShowsItsName()
    {
        J30CoopGiftTests.Peer bob = J30CoopGiftTests.Coop(int.MaxValue, 10);
        try
        {
            var (house, tab) = AnnOwnsAHouse();
            // She renames it and sets its access to Open; Bob then walks in.
            Rename(tab, "Sea Cottage");
            TMP_Dropdown[] rows = tab.GetComponentsInChildren<TMP_Dropdown>(true);
            Assert.Equal("Sea Cottage", rows[0].options.Single().text);
            rows.First(d => d.options.Count == 2 && d.options[0].text == "Locked").value = 1;
            Run(1);
            Assert.Equal("entered", BobEnters(bob, house));

            // With house tooltips on, hovering the house names it and its owner.
            tab.root.gameObject.SetActive(false);
            RuntimeHost.GetSettings(null).SetCategory(TooltipCategory.Houses, true);
            J05HoverTooltipTests.PointAt(house.Position);
            Run(0.5f);
            Assert.Equal("Sea Cottage", J05HoverTooltipTests.Chip("_objectName"));
            Assert.Equal("Owned by Ann", J05HoverTooltipTests.Chip("_details"));
        }
        finally { J30CoopGiftTests.End(); }
    }

    [Fact]
    public void OnlyTheOwnerChangesAHouseAndAPlayerSheGrantsAccessEntersItLocked()
    {
        J30CoopGiftTests.Peer bob = J30CoopGiftTests.Coop(int.MaxValue, 10);
        try
        {
            var (house, tab) = AnnOwnsAHouse();
            // Tags and spaces are cut from a new name.
            Rename(tab, "  <Den>  ");
            PropertyRecord home = BedRuntime.Instance.GetPropertyUi().Homes.Single();
            Assert.Equal("Den", home.Label);

            // Bob may not rename Ann's house.
            bob.Send(new BedPacket { Kind = 57, World = bob.Got.Last(p => p.Kind == 50).World, Id = home.Id, Slots = 0, Name = "Bob's now" });
            Run(1);
            Assert.Equal("Only this property's owner can change its settings.", bob.Got.Last(p => p.Kind == 58).Name);

            // Ann grants Bob access to her locked house, then revokes it.
            Assert.Equal("This door is locked. Knock to request entry.", BobEnters(bob, house));
            J29PartnerTests.Click(Labelled(tab, "Grant access"));
            Run(1);
            Assert.Equal("entered", BobEnters(bob, house));
            J29PartnerTests.Click(Labelled(tab, "Revoke access"));
            Run(1);
            Assert.Equal("This door is locked. Knock to request entry.", BobEnters(bob, house));
        }
        finally { J30CoopGiftTests.End(); }
    }
}
