/*
 * Tests beds and the beach hammock through simulated input. The cases are resting AFK by day,
 * sleeping by night with the end-of-day summary, and the hammock's Sleep Options dialogue. In
 * co-op, the tests cover pillow grants in a shared wide bed, refusal of a full single bed, and a
 * resting player carried through the other player's night. BedBeside adds a bed straight to the
 * player's interactables, and HammockBeside builds the hammock and places the player at its
 * approach. Co-op reuses J30's Open to host the game and join one peer whose received packets are
 * read from its Got list.
 */
using System.Linq;
using MelveLin;
using UnityEngine;
using Wish;
using Xunit;
using Peer = MelveLin.Tests.J30CoopGiftTests.Peer;
using static MelveLin.Tests.Play;

namespace MelveLin.Tests;

// J26-J28: the beach hammock, shared beds and AFK bed rest.
public class J26BedTests : System.IDisposable
{
    /// <summary>
    /// End also clears J30's static peer list, which Run keeps greeting, so no peer from one test
    /// carries into the next.
    /// </summary>
    public void Dispose() => J30CoopGiftTests.End();

    // Co-op: the host opens her game and one peer, with every bed feature, joins beside her (J30's co-op setup).
    static Peer CoOp(Player host) => J30CoopGiftTests.Open(-1, host.transform.position + new Vector3(1, 0, 0));

    /// <summary>
    /// Reads the session id from the last Kind 2 packet sent to the peer; bed requests repeat it in
    /// World.
    /// </summary>
    static string Session(Peer peer) => peer.Got.FindLast(p => p.Kind == 2).World;

    static Player Ready()
    {
        PluginStartTests.Start();
        return Player.Instance;
    }

    // A bed in the house; the player stands beside it, so the game lists it among the player's interactables.
    static Bed BedBeside(Player player, bool wide)
    {
        // A wide bed gets id 1200 and is 20x12, while a single bed gets id 1201 and is 10x12. Both
        // are pre-placed at (4,4).
        var bed = new GameObject("Bed").AddComponent<Bed>();
        bed.id = wide ? 1200 : 1201;
        bed.size = wide ? new Vector2Int(20, 12) : new Vector2Int(10, 12);
        bed.IsPrePlaced = true;
        bed.transform.position = new Vector3(4, 4, 0);
        // The player stands one unit left of the bed, at (3,4). The first test expects the player
        // to be back at exactly this spot after getting up.
        player.transform.position = new Vector3(3, 4, 0);
        // The bed is added to the interactables directly, so no reach scan is needed before its
        // options are read.
        player.Interactions.AddInteractable(bed);
        return bed;
    }

    /// <summary>
    /// Presses and releases a mouse button over two steps. Button 1 is the right button, which
    /// triggers a bed's second action.
    /// </summary>
    static void Click(int button)
    {
        StandIn.SetMouseButton(button, true); StandIn.Step();
        StandIn.SetMouseButton(button, false); StandIn.Step();
    }

    [Fact]
    public void RestAfkLiesThePlayerDownByDayEscapeGetsUpAndFSleepsOneNight()
    {
        Player player = Ready();
        RuntimeHost.GetSettings(null).AfkBedRestEnabled = true;
        Bed bed = BedBeside(player, false);
        for (int i = 0; i < 5; i++) StandIn.Step();
        Assert.Equal(new[] { "Sleep", "Rest (AFK)" }, bed.InteractionPoint.interactionText);

        // A right click picks Rest (AFK). After three more steps the player is paused with eyes
        // closed at the bed's sleeping spot, and the clock still reads hour 6, so this is the
        // daytime case.
        Click(1);
        for (int i = 0; i < 3; i++) StandIn.Step();
        Assert.True(player.pause && player.EyesClosed);
        Assert.Equal(bed.SleepingSpot, player.transform.position);
        Assert.Equal(6, DayCycle.Instance.Time.Hour);

        // Escape ends the rest and returns the player to the spot they stood on before lying down,
        // (3,4).
        Press(KeyCode.Escape);
        Assert.False(player.pause || player.EyesClosed);
        Assert.Equal(new Vector3(3, 4, 0), player.transform.position);

        // At night F sleeps; in the morning F closes the summary, and only closes it: the player is up, one night later.
        DayCycle.Instance.Time = new System.DateTime(1, 1, 1, 22, 0, 0);
        // The day is read once the clock is at 22:00, so the single night's advance is measured
        // from here.
        int day = DayCycle.Day;
        Press(KeyCode.F);
        // At night the first F press sleeps and opens the summary. The second press closes the
        // summary, and the day count rises by exactly one.
        Assert.True(player.Sleeping && UIHandler.Instance.IsEndofDayScreenOpen);
        Press(KeyCode.F);
        Assert.False(player.Sleeping || UIHandler.Instance.IsEndofDayScreenOpen);
        Assert.Equal(day + 1, DayCycle.Day);
    }

    // A beach hammock (20x6, its one 81-pixel square) with the player at its approach.
    static Decoration HammockBeside(Player player)
    {
        var root = new GameObject("Hammock");
        root.transform.position = new Vector3(5, 5, 0);
        root.AddComponent<BoxCollider2D>();
        Decoration hammock = root.AddComponent<Decoration>();
        // Id 50436 with a size of 20x6. The 81x38 sprite below is named as the game's beach
        // furniture art.
        hammock.id = 50436;
        hammock.size = new Vector2Int(20, 6);
        var mesh = new GameObject("Mesh").AddComponent<MeshGenerator>();
        mesh.transform.SetParent(root.transform, false);
        mesh.sprite = Sprite.Create(new Texture2D(81, 38), new Rect(0, 0, 81, 38), Vector2.zero);
        mesh.sprite.name = "beach_furniture_set_9";
        mesh.Squares.Add(new Square { BotLeft = Vector3.zero, BotRight = new Vector3(81, 0, 0), TopLeft = new Vector3(0, 38, 38), TopRight = new Vector3(81, 38, 38) });
        // 40.5 is half of the 81-pixel width, and dividing by 24 turns it into world units. The
        // player therefore stands 1.6875 units right of the hammock's origin, at x 6.6875.
        player.transform.position = new Vector3(5 + 40.5f / 24, 5, 0);
        return hammock;
    }

    [Fact]
    public void HammockSleepOptionsSleepSkipsTheDayFromSixPm()
    {
        Player player = Ready();
        RuntimeHost.GetSettings(null).AllowSitting = true;
        HammockBeside(player);
        // 20:00 is past 6 PM, so the hammock offers Sleep Options alongside Sit.
        DayCycle.Instance.Time = new System.DateTime(1, 1, 1, 20, 0, 0);
        for (int i = 0; i < 10; i++) StandIn.Step();
        Assert.Equal(new[] { "Sit", "Sleep Options" }, player.Interactions.FirstInteractable.InteractionPoint.interactionText);

        // The right click opens Sleep Options, and forty frames let the dialogue show its text.
        Click(1);
        for (int i = 0; i < 40; i++) StandIn.Step();
        Assert.StartsWith("Sleep Options", DialogueController.Instance.CurrentText);
        int day = DayCycle.Day;
        // Return takes the first choice, Sleep, which skips to the next day within five frames.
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
        // Asking for sleep directly, with the clock left at its daytime value, posts the 6 PM
        // notice instead of sleeping.
        BedRuntime.Instance.RequestHammock(hammock, false);
        Assert.Contains(NotificationStack.Instance.Notifications, n => n.Text == "Sleep is available from 6 PM. Choose Rest AFK during the day.");

        Click(1);
        for (int i = 0; i < 40; i++) StandIn.Step();
        // The disabled Sleep choice is not offered: the first choice is Rest AFK.
        Assert.Equal(2, DialogueController.Instance.CurrentNode.responses.Values.Count(r => r.enabled));
        int day = DayCycle.Day;
        // Return takes Rest AFK, the first enabled choice. The player lies down facing Right, eyes
        // closed but not asleep, and the day count is unchanged.
        Press(KeyCode.Return);
        for (int i = 0; i < 5; i++) StandIn.Step();
        Assert.True(player.pause && player.EyesClosed && !player.Sleeping);
        Assert.True(player.facingDirection == Wish.Direction.Right);
        Assert.Equal(day, DayCycle.Day);

        // Moving gets up: Escape or moving is the way out of AFK rest in a hammock too.
        Press(KeyCode.Escape);
        Assert.False(player.pause);
    }

    [Fact]
    public void TwoPlayersShareAWideBedOnePerPillowAndTheRemoteSleeperIsPinnedAndShown()
    {
        Player host = Ready();
        // Shared beds are on, the wide bed is used, and 1:00 on day 2 is a time when sleep is
        // allowed.
        RuntimeHost.GetSettings(null).SharedBedsEnabled = true;
        Bed bed = BedBeside(host, true);
        DayCycle.Instance.Time = new System.DateTime(1, 1, 2, 1, 0, 0);
        Peer peer = CoOp(host);
        // The peer is given a Graphics child so that SetGraphicsActive has an object to hide or
        // keep shown.
        peer.Player.Graphics = new GameObject("Graphics").transform;
        peer.Player.Graphics.SetParent(peer.Player.transform, false);
        // The geometry of the wide bed supplies the pillow spots Spot(0) and Spot(1) and the
        // encoded form sent in requests.
        BedGeometry geometry = BedNative.Geometry(bed, true);

        // The host picks Sleep in the wide bed's Sleep Options from the right-hand side and takes the right pillow.
        host.transform.position = geometry.Center + new Vector3(.3f, -1, 0);
        // The host stands 0.3 right of centre and one unit below it, so F opens Sleep Options for
        // the right-hand side.
        Press(KeyCode.F);
        for (int i = 0; i < 20; i++) StandIn.Step();
        Assert.StartsWith("Sleep Options", DialogueController.Instance.CurrentText);
        Press(KeyCode.Return);
        for (int i = 0; i < 5; i++) StandIn.Step();
        Assert.True(host.Sleeping);
        Assert.Equal(geometry.Spot(1), host.transform.position);

        // The peer asks for the same pillow and is given the other; its sleeping avatar is pinned there and kept shown.
        peer.Player.transform.position = geometry.Spot(0) + new Vector3(.5f, 0, 0);
        // A Kind 3 request for pillow 1, which the host already holds, carrying the session, the
        // bed's anchor and the encoded geometry.
        peer.Send(new BedPacket { Kind = 3, World = Session(peer), Id = new string('b', 32), Source = BedNative.Anchor(bed),
            Slots = 1, Flag = true, Name = "", Data = geometry.Encode() });
        // The Kind 4 reply grants the request (Flag true) but moves the peer to pillow 0.
        BedPacket grant = peer.Got.FindLast(p => p.Kind == 4);
        Assert.True(grant.Flag);
        Assert.Equal(0, grant.Slots);
        // Sleep is marked on both the Player and its NetworkGamePlayer. After one step the peer's
        // body is moved from half a unit off onto Spot(0) exactly.
        peer.Player.Sleeping = true;
        peer.Player.GetComponent<NetworkGamePlayer>().sleeping = true;
        StandIn.Step();
        Assert.Equal(geometry.Spot(0), peer.Player.transform.position);
        // Asking to hide the sleeper's graphics leaves them active, because the host keeps the
        // pillow-pinned sleeper shown.
        peer.Player.SetGraphicsActive(false);
        Assert.True(peer.Player.Graphics.gameObject.activeSelf);
    }

    [Fact]
    public void InCoOpTheRestingPlayerJoinsSleepOnceTheOtherSleepsSkipsTheSummaryAndKeepsResting()
    {
        Player host = Ready();
        RuntimeHost.GetSettings(null).AfkBedRestEnabled = true;
        Bed bed = BedBeside(host, false);
        DayCycle.Instance.Time = new System.DateTime(1, 1, 2, 1, 0, 0);
        Peer peer = CoOp(host);
        // A right click starts AFK rest at 1:00, which pauses the host without sleeping.
        Click(1);
        StandIn.Step();
        Assert.True(host.pause && !host.Sleeping);

        // The other player goes to sleep in their own bed.
        peer.Player.Sleeping = true;
        peer.Player.GetComponent<NetworkGamePlayer>().sleeping = true;
        int day = DayCycle.Day;
        // Run(8) steps 480 frames while the peer keeps greeting. The other player's sleep advances
        // the day with no summary shown, and the host stays resting at the sleeping spot.
        J30CoopGiftTests.Run(8);
        Assert.Equal(day + 1, DayCycle.Day);
        Assert.False(UIHandler.Instance.IsEndofDayScreenOpen);
        Assert.True(host.pause && host.EyesClosed && !host.Sleeping);
        Assert.Equal(bed.SleepingSpot, host.transform.position);

        // Moving gets up.
        Press(KeyCode.RightArrow);
        // A single tap of the right arrow is enough to end the rest.
        Assert.False(host.pause || host.EyesClosed);
    }

    [Fact]
    public void ASingleBedTakesOneSleeperAndRefusesTheSecond()
    {
        Player host = Ready();
        RuntimeHost.GetSettings(null).SharedBedsEnabled = true;
        Bed bed = BedBeside(host, false);
        DayCycle.Instance.Time = new System.DateTime(1, 1, 2, 1, 0, 0);
        Peer peer = CoOp(host);
        // At night F puts the host straight to sleep in the single bed, at its sleeping spot.
        Press(KeyCode.F);
        Assert.True(host.Sleeping);
        Assert.Equal(bed.SleepingSpot, host.transform.position);

        BedGeometry geometry = BedNative.Geometry(bed, true);
        // A single bed has exactly one space, so the peer's request for slot 0 clashes with the
        // host.
        Assert.Equal(1, geometry.Spaces);
        peer.Player.transform.position = bed.SleepingSpot;
        peer.Send(new BedPacket { Kind = 3, World = Session(peer), Id = new string('b', 32), Source = BedNative.Anchor(bed),
            Slots = 0, Flag = true, Name = "", Data = geometry.Encode() });
        // The Kind 4 reply refuses the request with Flag false and gives the reason in Name.
        BedPacket answer = peer.Got.FindLast(p => p.Kind == 4);
        Assert.False(answer.Flag);
        Assert.Equal("This single bed is occupied. Use another bed.", answer.Name);
    }
}
