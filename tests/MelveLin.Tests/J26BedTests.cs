using System.Linq;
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

    // A beach hammock (20x6, its one 81-pixel square) with the player at its approach.
    static Decoration HammockBeside(Player player)
    {
        var root = new GameObject("Hammock");
        root.transform.position = new Vector3(5, 5, 0);
        root.AddComponent<BoxCollider2D>();
        Decoration hammock = root.AddComponent<Decoration>();
        hammock.id = 50436;
        hammock.size = new Vector2Int(20, 6);
        var mesh = new GameObject("Mesh").AddComponent<MeshGenerator>();
        mesh.transform.SetParent(root.transform, false);
        mesh.sprite = Sprite.Create(new Texture2D(81, 38), new Rect(0, 0, 81, 38), Vector2.zero);
        mesh.sprite.name = "beach_furniture_set_9";
        mesh.Squares.Add(new Square { BotLeft = Vector3.zero, BotRight = new Vector3(81, 0, 0), TopLeft = new Vector3(0, 38, 38), TopRight = new Vector3(81, 38, 38) });
        new GameObject("Dialogue").AddComponent<DialogueController>();
        player.transform.position = new Vector3(5 + 40.5f / 24, 5, 0);
        return hammock;
    }

    static void Press(KeyCode key)
    {
        StandIn.SetKey(key, true); StandIn.Step();
        StandIn.SetKey(key, false); StandIn.Step();
    }

    [Fact]
    public void HammockSleepOptionsSleepSkipsTheDayFromSixPm()
    {
        Player player = Ready();
        RuntimeHost.GetSettings(null).AllowSitting = true;
        HammockBeside(player);
        DayCycle.Instance.Time = new System.DateTime(1, 1, 1, 20, 0, 0);
        for (int i = 0; i < 10; i++) StandIn.Step();
        Assert.Equal(new[] { "Sit", "Sleep Options" }, player.Interactions.FirstInteractable.InteractionPoint.interactionText);

        Click(1);
        for (int i = 0; i < 40; i++) StandIn.Step();
        Assert.StartsWith("Sleep Options", DialogueController.Instance.CurrentText);
        int day = DayCycle.Day;
        Press(KeyCode.Return);
        for (int i = 0; i < 5; i++) StandIn.Step();
        Assert.True(player.Sleeping);
        Assert.Equal(day + 1, DayCycle.Day);
    }

    [Fact]
    public void ByDayTheHammockRefusesSleepButRestAfkLiesDownWithoutSkippingTheDay()
    {
        Player player = Ready();
        RuntimeHost.GetSettings(null).AllowSitting = true;
        Decoration hammock = HammockBeside(player);
        for (int i = 0; i < 10; i++) StandIn.Step();
        BedRuntime.Instance.RequestHammock(hammock, false);
        Assert.Contains(NotificationStack.Instance.Notifications, n => n.Text == "Sleep is available from 6 PM. Choose Rest AFK during the day.");

        Click(1);
        for (int i = 0; i < 40; i++) StandIn.Step();
        // The disabled Sleep choice is not offered: the first choice is Rest AFK.
        Assert.Equal(2, DialogueController.Instance.CurrentNode.responses.Values.Count(r => r.enabled));
        int day = DayCycle.Day;
        Press(KeyCode.Return);
        for (int i = 0; i < 5; i++) StandIn.Step();
        Assert.True(player.pause && player.EyesClosed && !player.Sleeping);
        Assert.True(player.facingDirection == Wish.Direction.Right);
        Assert.Equal(day, DayCycle.Day);

        // Moving gets up: Escape or moving is the way out of AFK rest in a hammock too.
        StandIn.SetKey(KeyCode.Escape, true); StandIn.Step(); StandIn.SetKey(KeyCode.Escape, false); StandIn.Step();
        Assert.False(player.pause);
    }
}
