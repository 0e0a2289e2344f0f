using System.Collections.Generic;
using System.IO;
using MelveLin;
using Mirror;
using UnityEngine;
using Wish;
using Xunit;
using static MelveLin.Tests.Play;

namespace MelveLin.Tests;

// J25: sitting on furniture.
public class J25SittingTests : System.IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test and disposes it afterwards, so the host started
    /// by the co-op test and the multiplayer flag are reset before the next test.
    /// </summary>
    public void Dispose() { NetworkServer.StopHost(); GameManager.Multiplayer = false; }

    // The host's player with sitting switched on, as the settings menu does.
    static Player Ready()
    {
        // The plug-in is started before AllowSitting is written, so every test begins from a
        // started state with sitting forced on.
        PluginStartTests.Start();
        RuntimeHost.GetSettings(null).AllowSitting = true;
        return Player.Instance;
    }

    // A placed decoration: a collider and a 24-pixel wide mesh of one square.
    internal static Decoration Furniture(int id, Vector3 at, float width = 24, string art = "chair")
    {
        // The id goes into the object name so that two pieces placed at the same spot, as in the
        // third test, can be told apart.
        var root = new GameObject("Furniture " + id);
        root.transform.position = at;
        root.AddComponent<BoxCollider2D>();
        Decoration decoration = root.AddComponent<Decoration>();
        decoration.id = id;
        var mesh = new GameObject("Mesh").AddComponent<MeshGenerator>();
        mesh.transform.SetParent(root.transform, false);
        // A blank 32x32 texture with its pivot at the bottom-left corner; only the sprite name set
        // from art varies between pieces.
        mesh.sprite = Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), Vector2.zero);
        mesh.sprite.name = art;
        // The bottom edge runs from x 0 to x width at height 0, and the top edge sits at y 30 with
        // z 30. With the default width of 24 the square spans 24 pixels across.
        mesh.Squares.Add(new Square { BotLeft = Vector3.zero, BotRight = new Vector3(width, 0, 0), TopLeft = new Vector3(0, 30, 30), TopRight = new Vector3(width, 30, 30) });
        return decoration;
    }

    [Fact]
    public void InteractSitsOnAChairFacingItsWayAndInteractStandsUp()
    {
        Player player = Ready();
        // The player stands half a unit to the right of the piece's origin, close enough for the
        // seat to be found within ten steps.
        Furniture(3791, new Vector3(5, 5, 0));
        player.transform.position = new Vector3(5.5f, 5, 0);
        // Ten frames let the game find the chair before the first prompt text is read.
        for (int i = 0; i < 10; i++) StandIn.Step();
        var prompt = player.Interactions.FirstInteractable;
        Assert.NotNull(prompt);
        Assert.Equal("Sit", prompt.InteractionPoint.interactionText[0]);

        // F is the interact key. Sitting pauses the player, turns them to face South, and the same
        // prompt then reads Stand up.
        Press(KeyCode.F);
        Assert.True(player.pause);
        Assert.True(player.facingDirection == Wish.Direction.South);
        Assert.Equal("Stand up", player.Interactions.FirstInteractable.InteractionPoint.interactionText[0]);

        // Twenty frames pass before each later press, so each press is read as a new interaction.
        for (int i = 0; i < 20; i++) StandIn.Step();
        Press(KeyCode.F);
        Assert.False(player.pause);

        // Escape stands up too, as the setting's text says.
        for (int i = 0; i < 20; i++) StandIn.Step();
        Press(KeyCode.F);
        Assert.True(player.pause);
        for (int i = 0; i < 20; i++) StandIn.Step();
        Press(KeyCode.Escape);
        Assert.False(player.pause);
    }

    [Fact]
    public void InCoOpASeatTheOtherPlayerTookIsNotOfferedAndCannotBeClaimedTwice()
    {
        Player host = Ready();
        Decoration chair = Furniture(3791, new Vector3(5, 5, 0));
        // The multiplayer flag is set before the host starts, and a NetworkGamePlayer with the
        // active scene index is attached to both bodies so that the two players count as being in
        // the same scene.
        GameManager.Multiplayer = true;
        NetworkServer.StartHost();
        host.gameObject.AddComponent<NetworkGamePlayer>().scene = ScenePortalManager.ActiveSceneIndex;
        NetworkServer.AddPlayerForConnection(NetworkServer.localConnection, host.gameObject);
        var body = new GameObject("Peer");
        Player other = body.AddComponent<Player>();
        // IsOwner false marks the peer's body as not controlled locally.
        other.IsOwner = false;
        body.AddComponent<NetworkGamePlayer>().scene = ScenePortalManager.ActiveSceneIndex;
        NetworkConnectionToClient peer = NetworkServer.AddRemoteConnection();
        var received = new List<BedPacket>();
        // Every BedPacket the host sends to the peer is collected here; the session id and the
        // claim answer are read from this list later.
        peer.RegisterPeerHandler<BedPacket>(p => received.Add(p));
        NetworkServer.AddPlayerForConnection(peer, body);
        for (int i = 0; i < 300; i++)
        {
            // The greeting is resent on every 60th step of the 300, which gives five greetings at
            // steps 0, 60, 120, 180 and 240. Its Slots is -1 and its Id is 32 characters long.
            if (i % 60 == 0) peer.SendAsPeer(new BedPacket { Kind = 1, Name = "0.0.152", Id = new string('a', 32), Flag = true, Slots = -1,
                Source = new AutomationAnchor { Scene = ScenePortalManager.ActiveSceneIndex } });
            StandIn.Step();
        }

        // The other player's plug-in claims the chair's seat from its approach.
        SittingNative.TryTarget(chair, out SittingTarget seat);
        // TryTarget gives the seat and its approach point, Reach. The peer is moved onto Reach so
        // that its position matches the point sent with the claim.
        other.transform.position = seat.Reach;
        var root = new MemoryStream();
        // The approach point is written with SittingSeat.WriteVector into Extra. Leaving the using
        // block closes the stream, and MemoryStream.ToArray still returns the bytes after that.
        using (var writer = new BinaryWriter(root)) SittingSeat.WriteVector(writer, seat.Reach);
        // The session comes from the last Kind 2 packet the host sent, and the claim repeats it in
        // World.
        string session = received.FindLast(p => p.Kind == 2).World;
        // The claim carries the seat's source and its encoded form in Data, together with a new
        // 32-character id.
        BedPacket claim = new BedPacket { Kind = 20, World = session, Id = new string('c', 32), Source = seat.Seat.Source, Slots = 0, Data = seat.Seat.Encode(), Extra = root.ToArray() };
        peer.SendAsPeer(claim);
        // The host's latest Kind 21 reply must carry Flag true before the host tries the same
        // seat.
        Assert.True(received.FindLast(p => p.Kind == 21).Flag);

        // The host walks up: the taken seat offers no Sit prompt, and Interact does not seat the host.
        host.transform.position = seat.Reach + new Vector3(0, -.5f, 0);
        // The host is half a unit below the approach point, within reach of the taken seat.
        for (int i = 0; i < 20; i++) StandIn.Step();
        Assert.Null(host.Interactions.FirstInteractable);
        Press(KeyCode.F);
        Assert.False(host.pause);
    }

    [Fact]
    public void UnlistedFurnitureOffersNoSeatASeatedPlayerEatsAndMovingStandsUp()
    {
        Player player = Ready();
        Furniture(99999, new Vector3(5, 5, 0));
        player.transform.position = new Vector3(5.5f, 5, 0);
        for (int i = 0; i < 10; i++) StandIn.Step();
        // Id 99999 is the unlisted piece, so after ten frames nothing at all is offered.
        Assert.Null(player.Interactions.FirstInteractable);

        // A listed chair is then placed at the same spot, and the player sits on it with F.
        Furniture(3791, new Vector3(5, 5, 0));
        var bread = ScriptableObject.CreateInstance<ItemData>();
        bread.id = 3100;
        bread.useItem = new GameObject("Bread").AddComponent<Food>();
        // Bread, id 3100, has a Food use item and is registered in the item database, so
        // SetUseItem can select it as the held item.
        PSS.Database.Register(bread);
        player.SetUseItem(3100, 0, true);
        for (int i = 0; i < 10; i++) StandIn.Step();
        Press(KeyCode.F);
        Assert.True(player.pause);

        // The right button eats while seated.
        StandIn.SetMouseButton(1, true); StandIn.Step();
        // Holding the right button for one step starts eating. Releasing it stops eating, and the
        // player stays seated throughout.
        Assert.True(((Food)player.UseItem).Eating);
        StandIn.SetMouseButton(1, false); StandIn.Step();
        Assert.False(((Food)player.UseItem).Eating);
        Assert.True(player.pause);

        for (int i = 0; i < 20; i++) StandIn.Step();
        // A single tap of the left arrow, after the wait, is enough to stand the player up.
        StandIn.SetKey(KeyCode.LeftArrow, true); StandIn.Step(); StandIn.SetKey(KeyCode.LeftArrow, false); StandIn.Step();
        Assert.False(player.pause);
    }
}
