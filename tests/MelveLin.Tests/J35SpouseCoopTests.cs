using System;
using System.Linq;
using UnityEngine;
using Wish;
using Xunit;
using static MelveLin.Tests.J30CoopGiftTests;

namespace MelveLin.Tests;

// J35 in co-op: the host runs the spouse's day at her home and her walk back for every player.
public class J35SpouseCoopTests
{
    // What Bob's plug-in advertises in its hello: spouse plans (2048), shared walks back (4096) and indoor
    // activity (245760). The host runs either only while every player has its bits.
    const int Caps = 2048 | 4096 | 245760;
    static readonly Vector2 Spot = J35SpouseTimeOffTests.Spot;

    static NpcIndoorState Indoor(Peer bob) => bob.Got.Where(p => p.Kind == 213 && !p.Flag).Select(p => NpcIndoorState.Decode(p.Data)).LastOrDefault();

    // The host's game session, as its state packets tell Bob.
    static string Session(Peer bob) => bob.Got.Last(p => p.Kind == 2).World;

    [Fact]
    public void AGuestEnteringHerHomeOnHerDayOffIsShownWhatTheHostHasHerDo()
    {
        J35SpouseTimeOffTests.DayOff(out _, out Decoration couch);
        // Ann opens her game; Bob joins on the farm (scene 0; her house is scene 1).
        Peer bob = Open(Caps, Vector3.zero);
        bob.Area = 0;
        try
        {
            Run(2);
            // Bob walks in by the door.
            bob.Area = 1; bob.Net.scene = 1; bob.Player.transform.position = Spot + new Vector2(0, -2);
            Run(15);
            // The host tells his plug-in where she is and what she does: she sits on her couch.
            NpcIndoorState she = Indoor(bob);
            Assert.Equal("Lynn", she.Move.Name);
            Assert.Equal("Tier3House0", she.Move.SceneName);
            Assert.True(she.Performing);
            Assert.True(Vector2.Distance(she.Furniture.Visual, couch.transform.position) < 1f);
        }
        finally { End(); }
    }

    [Fact]
    public void TheWalkBackAfterANightAtHerHomeIsSharedWithTheGuest()
    {
        J35SpouseTimeOffTests.DayOff(out _, out _);
        Peer bob = Open(Caps, Spot + new Vector2(0, -2));
        try
        {
            // Bob has gone to bed; Ann spends the night with her in her home.
            bob.Player.Sleeping = true;
            J35SpouseTimeOffTests.Night();
            bob.Player.Sleeping = false;
            // In the morning Ann gets up; the host shares her walk back to her place with Bob.
            Run(3);
            NpcReturnState walk = bob.Got.Where(p => p.Kind == 203 && !p.Flag).Select(p => NpcReturnState.Decode(p.Data)).Last();
            Assert.Equal("Lynn", walk.Name);
            Assert.Equal(NpcReturnPhase.Walking, walk.Phase);
            Run(10);
            walk = bob.Got.Where(p => p.Kind == 203 && !p.Flag).Select(p => NpcReturnState.Decode(p.Data)).Last();
            Assert.Equal(NpcReturnPhase.Arrived, walk.Phase);
            Assert.True(Vector2.Distance(walk.At, Spot) < 0.3f);
        }
        finally { End(); }
    }

    [Fact]
    public void OnlyAGuestInHerHomeAndBesideHerMayTalkToHer()
    {
        J35SpouseTimeOffTests.DayOff(out _, out _);
        Peer bob = Open(Caps, Vector3.zero);
        bob.Area = 0;
        try
        {
            Run(1);
            string id = Indoor(bob).Move.Id;
            // His plug-in says it shows her and asks to talk.
            void Talk() { bob.Send(new BedPacket { Kind = 215, World = Session(bob), Id = id, Flag = true }); bob.Send(new BedPacket { Kind = 216, World = Session(bob), Id = id, Flag = true }); Run(0.5f); }
            // From the farm his plug-in asks to talk with her: the host ignores it.
            Talk();
            Assert.Equal("", Indoor(bob).Move.Talker);
            // In the house, beside her, she turns to him.
            bob.Area = 1; bob.Net.scene = 1; bob.Player.transform.position = Indoor(bob).Move.At + new Vector2(1, 0);
            Run(1.2f);
            Talk();
            Assert.Equal(bob.Owner, Indoor(bob).Move.Talker);
        }
        finally { End(); }
    }

    [Fact]
    public void AWalkBackStartedWithoutANightTogetherIsRefusedWithItsReason()
    {
        J35SpouseTimeOffTests.Ready();
        Peer bob = Open(Caps, Vector3.zero);
        try
        {
            string id = Guid.NewGuid().ToString("N");
            bob.Send(new BedPacket { Kind = 200, World = Session(bob), Id = id, Data = new byte[0] });
            Run(0.5f);
            Assert.Contains(bob.Got, p => p.Kind == 203 && p.Flag && p.Id == id);
            Assert.Contains(bob.Got, p => p.Kind == 58 && p.Name == "Currently unsupported shared spouse return. Sleep together again after all players finish connecting.");
        }
        finally { End(); }
    }
}
