using MelveLin;
using UnityEngine;
using Wish;
using Xunit;

namespace MelveLin.Tests;

// J25: sitting on furniture.
public class J25SittingTests
{
    // The host's player made whole (interactions, body layers) and sitting switched on, as the settings menu does.
    static Player Ready()
    {
        PluginStartTests.Start();
        RuntimeHost.GetSettings(null).AllowSitting = true;
        Player player = Player.Instance;
        new GameObject("Interactions").AddComponent<PlayerInteractions>().transform.SetParent(player.transform, false);
        new GameObject("Body").AddComponent<PlayerAnimationLayers>().transform.SetParent(player.transform, false);
        return player;
    }

    // A placed decoration: a collider and a 24-pixel wide mesh of one square.
    static Decoration Furniture(int id, Vector3 at, float width = 24, string art = "chair")
    {
        var root = new GameObject("Furniture " + id);
        root.transform.position = at;
        root.AddComponent<BoxCollider2D>();
        Decoration decoration = root.AddComponent<Decoration>();
        decoration.id = id;
        var mesh = new GameObject("Mesh").AddComponent<MeshGenerator>();
        mesh.transform.SetParent(root.transform, false);
        mesh.sprite = Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), Vector2.zero);
        mesh.sprite.name = art;
        mesh.Squares.Add(new Square { BotLeft = Vector3.zero, BotRight = new Vector3(width, 0, 0), TopLeft = new Vector3(0, 30, 30), TopRight = new Vector3(width, 30, 30) });
        return decoration;
    }

    static void Press(KeyCode key)
    {
        StandIn.SetKey(key, true); StandIn.Step();
        StandIn.SetKey(key, false); StandIn.Step();
    }

    [Fact]
    public void InteractSitsOnAChairFacingItsWayAndInteractStandsUp()
    {
        Player player = Ready();
        Furniture(3791, new Vector3(5, 5, 0));
        player.transform.position = new Vector3(5.5f, 5, 0);
        for (int i = 0; i < 10; i++) StandIn.Step();
        var prompt = player.Interactions.FirstInteractable;
        Assert.NotNull(prompt);
        Assert.Equal("Sit", prompt.InteractionPoint.interactionText[0]);

        Press(KeyCode.F);
        Assert.True(player.pause);
        Assert.True(player.facingDirection == Wish.Direction.South);
        Assert.Equal("Stand up", player.Interactions.FirstInteractable.InteractionPoint.interactionText[0]);

        for (int i = 0; i < 20; i++) StandIn.Step();
        Press(KeyCode.F);
        Assert.False(player.pause);
    }
}
