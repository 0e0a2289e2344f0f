using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Wish;
using Xunit;
using Peer = MelveLin.Tests.J30CoopGiftTests.Peer;
using static MelveLin.Tests.Play;

namespace MelveLin.Tests;

// J33: birthday invitations. Ann plays here; Bob is the co-op player on the other end.
public class J33BirthdayTests
{
    static void Run(float seconds) => J30CoopGiftTests.Run(seconds);
    static AutomationAnchor Tavern => new AutomationAnchor { Scene = BirthdayNative.Scene };

    // Bob, at the scene given, has his plug-in open a party (as it does when he picks "Invite players").
    static string Open(Peer bob, int scene)
    {
        string party = Guid.NewGuid().ToString("N");
        bob.Send(new BedPacket { Kind = 70, World = bob.Got.Last(p => p.Kind == 2).World, Id = party, Source = new AutomationAnchor { Scene = scene } });
        Run(1);
        return party;
    }

    // Ann, on her farm, is invited to Bob's party in the tavern and picks Join.
    static string Join(Peer bob)
    {
        string party = Open(bob, BirthdayNative.Scene);
        Assert.Equal("Bob invited you to their birthday party.", DialogueController.Instance.CurrentText);
        Press(KeyCode.F); Run(2);
        return party;
    }

    // Ann hosts, Bob (far enough off that F is not for him) joins.
    static Peer Coop() => J30CoopGiftTests.Coop(int.MaxValue, 10);
    static void Leave() => J30CoopGiftTests.End();

    [Fact]
    public void AnnJoinsBobsPartyIsTakenToTheTavernAndWatchesHisDialogueWithoutAnswering()
    {
        Peer bob = Coop();
        try
        {
            string party = Join(bob);
            string session = bob.Got.Last(p => p.Kind == 2).World;
            Assert.Equal("Ann is joining your party.", bob.Got.Last(p => p.Kind == 78).Name);
            Assert.Equal("BirthdayTavern", ScenePortalManager.ActiveSceneName);
            Assert.Equal(BirthdayNative.Arrival(0), Player.Instance.transform.position);

            // The tavern's party, as the scene sets it up; Bob's plug-in sends his party's state and his dialogue.
            var room = new GameObject("Party").AddComponent<PlayerBirthdayController>();
            room.npcsSurpriseGO = new GameObject("Surprise"); room.npcsPreCakeGO = new GameObject("PreCake");
            room.npcsDuringCakeGO = new GameObject("DuringCake"); room.npcsDuringPinataGO = new GameObject("DuringPinata");
            room.Initialize();
            bob.Send(new BedPacket { Kind = 75, World = session, Id = party, Slots = 1, Source = Tavern, Data = new BirthdayFrame { Groups = 4 }.Encode() });
            var view = new BirthdayCinema { Watching = true, Dialogue = true, Nameplate = true, Text = "Happy birthday, Bob!", Speaker = "Lucia", Selected = 0 };
            view.Options.Add("Thank you!"); view.Options.Add("Where is the cake?");
            bob.Send(new BedPacket { Kind = 81, World = session, Id = party, Slots = 1, Source = Tavern, Data = view.Encode() });
            Run(0.5f);
            Assert.True(room.npcsDuringCakeGO.activeSelf);
            Assert.False(room.npcsSurpriseGO.activeSelf);
            GameObject panel = GameObject.Find("MelveLin Birthday Dialogue (read only)");
            Assert.Equal(new[] { "Happy birthday, Bob!", "Thank you!", "Where is the cake?", "Lucia" },
                panel.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Select(t => t.text));

            // Only Bob answers: Ann's F neither picks an option nor moves the party on.
            Press(KeyCode.F); Run(0.5f);
            Assert.Equal(0, room.Stage);
            Assert.False(DialogueController.Instance.DialogueOnGoing);
            Assert.True(BirthdayCinemaNative.Watching);
        }
        finally { Leave(); }
    }

    [Fact]
    public void AnnsSurpriseWaitsForBobToJoinAndOnlyHerViewReachesHim()
    {
        Peer bob = Coop();
        try
        {
            string session = bob.Got.Last(p => p.Kind == 2).World;
            // Ann's birthday: the surprise takes her to the tavern and is held there while she is asked.
            new GameObject("Surprise").AddComponent<PlayerBirthdaySurpriseCutscene>().Begin();
            Run(2);
            Assert.Equal("Invite co-op players to your birthday party?", DialogueController.Instance.CurrentText);
            Press(KeyCode.F); Run(1);
            BedPacket invite = bob.Got.Single(p => p.Kind == 71);
            Assert.Equal("Ann", invite.Name);
            Assert.Equal("Waiting for invited players to join or decline.", DialogueController.Instance.CurrentText);

            // Bob joins and arrives: the surprise goes on, and he sees it through the scene's camera.
            bob.Send(new BedPacket { Kind = 72, World = session, Id = invite.Id, Flag = true });
            Run(1);
            Assert.Contains("Birthday: Bob is joining your party.", Notices());
            Assert.Equal(0, bob.Got.Single(p => p.Kind == 73).Slots);
            bob.Send(new BedPacket { Kind = 74, World = session, Id = invite.Id, Source = Tavern });
            Run(1);
            Assert.Equal("Surprise! Happy birthday!", DialogueController.Instance.CurrentText);
            BirthdayCinema seen = BirthdayCinema.Decode(bob.Got.Last(p => p.Kind == 81).Data);
            Assert.Equal("Surprise! Happy birthday!", seen.Text);
            Assert.Equal(new Vector3(271.38f, 327f, -10f), seen.CameraAt);
            Assert.Equal("Lucia", seen.Extras.Single().Name);

            // Bob, a guest, can neither put his own view on the party nor close it.
            var own = new BirthdayCinema { Watching = true, Dialogue = true, Text = "Bob's own words" };
            bob.Send(new BedPacket { Kind = 81, World = session, Id = invite.Id, Slots = 1000, Source = Tavern, Data = own.Encode() });
            bob.Send(new BedPacket { Kind = 77, World = session, Id = invite.Id });
            Run(1);
            Assert.DoesNotContain(bob.Got, p => p.Kind == 81 && BirthdayCinema.Decode(p.Data).Text == own.Text);
            Assert.DoesNotContain(bob.Got, p => p.Kind == 77);

            // Ann answers, the surprise ends, and Bob's view follows.
            Press(KeyCode.F); Run(1);
            Assert.False(Cutscene.Active);
            Assert.False(BirthdayCinema.Decode(bob.Got.Last(p => p.Kind == 81).Data).Watching);
        }
        finally { Leave(); }
    }

    [Fact]
    public void APartyOpenedOutsideTheTavernIsRefusedAndAnnCanDecline()
    {
        Peer bob = Coop();
        try
        {
            Open(bob, ScenePortalManager.ActiveSceneIndex);
            Assert.Equal("Enter your birthday party first.", bob.Got.Single(p => p.Kind == 77).Name);
            Assert.False(DialogueController.Instance.DialogueOnGoing);

            Open(bob, BirthdayNative.Scene);
            Assert.Equal(new[] { "Join", "Decline" }, DialogueController.Instance.CurrentNode.responses.Values.Select(r => r.responseText()));
            Press(KeyCode.DownArrow); Press(KeyCode.F); Run(1);
            Assert.Equal("Ann declined the invitation.", bob.Got.Last(p => p.Kind == 78).Name);
            Assert.DoesNotContain(bob.Got, p => p.Kind == 73);
            Assert.NotEqual("BirthdayTavern", ScenePortalManager.ActiveSceneName);
        }
        finally { Leave(); }
    }

    [Fact]
    public void AGuestWalkingOutOfTheTavernIsAskedAndTakenBackToWhereSheWas()
    {
        Peer bob = Coop();
        try
        {
            var home = new Vector3(3, 4, 0);
            Player.Instance.transform.position = home;
            Join(bob);
            var exit = new GameObject("Exit");
            exit.AddComponent<BoxCollider2D>().isTrigger = true;
            exit.transform.position = Player.Instance.transform.position;
            PlayerBirthdayExitEvent door = exit.AddComponent<PlayerBirthdayExitEvent>();
            Run(0.5f);
            Assert.Equal("Leave Bob's birthday party?", DialogueController.Instance.CurrentText);
            Press(KeyCode.F); Run(2);
            Assert.Equal("2playerfarm", ScenePortalManager.ActiveSceneName);
            Assert.Equal(home, Player.Instance.transform.position);
            Assert.False(door.Exited);
            Assert.Equal(8, bob.Got.Last(p => p.Kind == 79).Data.Length); // Bob's party lists only Bob again
        }
        finally { Leave(); }
    }
}
