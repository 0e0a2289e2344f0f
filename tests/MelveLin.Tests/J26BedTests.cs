using MelveLin;
using UnityEngine;
using Wish;
using Xunit;

namespace MelveLin.Tests;

// J26-J28: the beach hammock, shared beds and AFK bed rest.
public class J26BedTests
{
    static Player Ready()
    {
        PluginStartTests.Start();
        Player player = Player.Instance;
        new GameObject("Interactions").AddComponent<PlayerInteractions>().transform.SetParent(player.transform, false);
        new GameObject("Body").AddComponent<PlayerAnimationLayers>().transform.SetParent(player.transform, false);
        return player;
    }

    // A bed in the house; the player stands beside it, so the game lists it among the player's interactables.
    static Bed BedBeside(Player player, bool wide)
    {
        var bed = new GameObject("Bed").AddComponent<Bed>();
        bed.id = wide ? 1200 : 1201;
        bed.size = wide ? new Vector2Int(20, 12) : new Vector2Int(10, 12);
        bed.IsPrePlaced = true;
        bed.transform.position = new Vector3(4, 4, 0);
        player.transform.position = new Vector3(3, 4, 0);
        player.Interactions.AddInteractable(bed);
        return bed;
    }

    static void Click(int button)
    {
        StandIn.SetMouseButton(button, true); StandIn.Step();
        StandIn.SetMouseButton(button, false); StandIn.Step();
    }

    [Fact]
    public void RestAfkLiesThePlayerDownByDayAndEscapeGetsUp()
    {
        Player player = Ready();
        RuntimeHost.GetSettings(null).AfkBedRestEnabled = true;
        Bed bed = BedBeside(player, false);
        for (int i = 0; i < 5; i++) StandIn.Step();
        Assert.Equal(new[] { "Sleep", "Rest (AFK)" }, bed.InteractionPoint.interactionText);

        Click(1);
        for (int i = 0; i < 3; i++) StandIn.Step();
        Assert.True(player.pause && player.EyesClosed);
        Assert.Equal(bed.SleepingSpot, player.transform.position);
        Assert.Equal(6, DayCycle.Instance.Time.Hour);

        StandIn.SetKey(KeyCode.Escape, true); StandIn.Step(); StandIn.SetKey(KeyCode.Escape, false); StandIn.Step();
        Assert.False(player.pause || player.EyesClosed);
        Assert.Equal(new Vector3(3, 4, 0), player.transform.position);
    }
}
