using UnityEngine;
using Wish;
using Xunit;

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
}
