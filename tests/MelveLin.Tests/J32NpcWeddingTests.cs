/*
 * Checks wedding ceremonies with an NPC spouse: Ann's own ceremony with Lynn, and Bob's ceremony
 * watched by Ann, with Bob's plug-in played by hand-sent BedPackets. Ready builds the shared
 * start: save flags for the marriage, scene indices, the event hall's cutscene set with Lynn, and
 * Bernard at his Town Hall desk with both players beside him. It returns Bob and hands out the
 * cutscene so tests can advance it with ContinueScene. Reach limits what Ann can interact with,
 * and AskBernard drives the dialogue with three F presses. Tests check Bob's packets, the notices
 * and the active scene, and call End in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Wish;
using Xunit;
using static MelveLin.Tests.J30CoopGiftTests;

namespace MelveLin.Tests;

// J32: a wedding ceremony with the NPC spouse; co-op guests are invited and watch.
public class J32NpcWeddingTests
{
    /// <summary>
    /// Reads the active scene when the packet is built, so a packet sent after a scene change
    /// carries the new index.
    /// </summary>
    static AutomationAnchor Here() => new AutomationAnchor { Scene = ScenePortalManager.ActiveSceneIndex };
    /// <summary>
    /// Keeps arrival order, so Last is the newest message of that kind and Single asserts there was
    /// exactly one.
    /// </summary>
    static List<string> Said(Peer bob, byte kind) => bob.Got.Where(p => p.Kind == kind).Select(p => p.Name).ToList();

    // Ann (host, married to Lynn) stands at Bernard's town hall desk with Bob beside her. The event hall holds the
    // native wedding set with Lynn among its villagers.
    static Peer Ready(out MarriageCutscene cutscene)
    {
        // This mask includes 256 and leaves out 128, unlike the Caps used for the player-to-player
        // weddings.
        Peer bob = Coop(32 | 64 | 8 | 512 | 256);
        GameSave.Instance.SetProgressBoolCharacter("Married", true);
        GameSave.Instance.SetProgressStringCharacter("MarriedWith", "Lynn");
        SceneSettingsManager scenes = SceneSettingsManager.Instance;
        // Scenes are keyed by the WeddingNative indices rather than by list position.
        scenes.sceneDictionary[WeddingNative.TownScene] = new SceneSettings { sceneName = "Town10" };
        scenes.sceneDictionary[WeddingNative.HallScene] = new SceneSettings { sceneName = "Townhall" };
        scenes.sceneDictionary[WeddingNative.Scene] = new SceneSettings { sceneName = "EventCenter" };
        Prefabs.Instance.WeddingHeart = new GameObject("Heart");
        StandIn.LoadScene("EventCenter");
        var set = new GameObject("Wedding");
        // Lynn is a child of the set and has both names set, so the cutscene can find her as its
        // spouse.
        var lynn = new GameObject("Lynn").AddComponent<NPCAI>(); lynn.NPCName = lynn.OriginalName = "Lynn";
        lynn.transform.SetParent(set.transform, false);
        cutscene = set.AddComponent<MarriageCutscene>();
        cutscene.Setup("Lynn", new Vector2(100, 105), new Vector2(102, 105));
        // Townhall is loaded and made active after the event hall is built, so Ann starts at the
        // desk while the ceremony set already exists.
        StandIn.LoadScene("Townhall");
        ScenePortalManager.SetActiveScene((short)WeddingNative.HallScene, "Townhall");
        var bernard = new GameObject("Bernard").AddComponent<NPCAI>();
        bernard.NPCName = bernard.OriginalName = "Bernard"; bernard.Scene = "Townhall";
        bernard.transform.position = WeddingNative.HallAt;
        // Ann stands one unit below Bernard and Bob one unit diagonally from him.
        Player.Instance.transform.position = WeddingNative.HallAt + new Vector3(0, -1, 0);
        bob.Player.transform.position = WeddingNative.HallAt + new Vector3(1, -1, 0);
        Run(2);
        return bob;
    }

    // Only the given one is within Ann's reach (not Bob either).
    static void Reach(IInteractable only) { Player.Instance.Interactions.Interactables.Clear(); if (only != null) Player.Instance.Interactions.AddInteractable(only); }

    // Ann talks to Bernard: Request Wedding Ceremony, then Yes to inviting guests.
    static void AskBernard()
    {
        Reach(GameObject.Find("Bernard").GetComponent<NPCAI>());
        // Each F takes the first option: open the talk, Request Wedding Ceremony, then Yes to
        // guests. The statue test presses DownArrow to take the second option instead.
        Press(KeyCode.F); Run(0.5f); Press(KeyCode.F); Run(0.5f); Press(KeyCode.F); Run(1);
    }

    [Fact]
    public void AnnAsksBernardForACeremonyWithLynnAndBobIsInvitedAndWatchesThePhasesInOrder()
    {
        Peer bob = Ready(out MarriageCutscene cutscene);
        try
        {
            AskBernard();
            Assert.Contains("Wedding: invitations sent to 1 guest. Waiting for Join / Decline responses.", Notices());
            // The kind-172 invitation carries a plan naming the spouse.
            BedPacket invite = bob.Got.Last(p => p.Kind == 172);
            Assert.Equal("Lynn", NpcWeddingPlan.Read(invite.Data).Spouse);

            // Bob joins; both travel to the event hall and Bob reports his arrival.
            bob.Send(new BedPacket { Kind = 173, World = invite.World, Id = invite.Id, Flag = true, Source = Here() });
            Run(4);
            Assert.Equal("EventCenter", ScenePortalManager.ActiveSceneName);
            // The arrival is sent only after the run, so Here() reports the event hall.
            bob.Send(new BedPacket { Kind = 175, World = invite.World, Id = invite.Id, Source = Here() });
            Run(2);
            // Ann says her vows: the kiss sends a heart, while her own kiss emote is held back.
            cutscene.ContinueScene(); Run(0.5f);
            Assert.NotEqual(5, Player.Instance.emote);
            Run(3);

            // Only kind-179 packets with data are decoded, and Distinct collapses repeats. The
            // array therefore shows the phases in their first-seen order.
            int[] phases = bob.Got.Where(p => p.Kind == 179 && p.Data is { Length: > 0 }).Select(p => NpcWeddingPlan.Read(p.Data).Phase).Distinct().ToArray();
            Assert.Equal(new[] { NpcWeddingPhase.Waiting, NpcWeddingPhase.Arriving, NpcWeddingPhase.Vows }, phases);
            // Exactly one kind-174 and one kind-176 packet reach Bob, however many phase updates
            // he gets.
            Assert.Equal(1, bob.Got.Count(p => p.Kind == 174));
            Assert.Equal(1, bob.Got.Count(p => p.Kind == 176));
            // Bob watches the ceremony as frames, up to the kiss and its heart.
            NpcWeddingFrame last = NpcWeddingFrame.Read(bob.Got.Last(p => p.Kind == 177).Data);
            Assert.Equal(1, last.Hearts);
            Assert.Equal(7, last.NpcState);
            Assert.Equal("The wedding ceremony is complete.", Said(bob, 178).Single());
            Assert.Contains("The wedding ceremony is complete.", Notices());
            // Ann ends back in Townhall, where she started.
            Assert.Equal("Townhall", ScenePortalManager.ActiveSceneName);
        }
        finally { End(); }
    }

    [Fact]
    public void AnnWatchesBobsCeremonyFromTheAudienceAsHisFramesArrive()
    {
        Peer bob = Ready(out _);
        try
        {
            string world = bob.Got.Last().World, id = Guid.NewGuid().ToString("N");
            // The kind-170 packet with Name "Lynn" and empty Data reports Bob's NPC marriage. The
            // kind-171 packet that follows invites Ann.
            bob.Send(new BedPacket { Kind = 170, World = world, Name = "Lynn", Data = new byte[0], Source = Here() });
            bob.Send(new BedPacket { Kind = 171, World = world, Id = id, Name = "Lynn", Slots = 1, Source = Here() });
            Run(1);
            Assert.Equal("Bob invites you to a wedding ceremony with Lynn. Attend as a spectator?", DialogueController.Instance.CurrentText);
            // Nothing is in reach, so F accepts the spectator question.
            Reach(null);
            Press(KeyCode.F); Run(5);
            Assert.Equal("EventCenter", ScenePortalManager.ActiveSceneName);
            Assert.Equal(WeddingAudience.At(0), Player.Instance.transform.position);
            bob.Send(new BedPacket { Kind = 175, World = world, Id = id, Source = Here() });
            Run(1);
            var frame = new NpcWeddingFrame { Cinema = new BirthdayCinema { Watching = true }, NpcAt = new Vector3(101.5f, 105, 0),
                PlayerAt = new Vector3(100.5f, 105, 0), Guests = ulong.MaxValue, Hearts = 1, Kiss = 1, NpcState = 7 };
            bob.Send(new BedPacket { Kind = 177, World = world, Id = id, Slots = 1, Data = frame.Encode(), Source = Here() });
            Run(0.5f);
            NPCAI spouse = GameObject.Find("MelveLin Ceremony Lynn").GetComponent<NPCAI>();
            // The ceremony copy of Lynn takes the frame's NpcAt (compared in 2D), and its
            // animation takes the frame's NpcState.
            Assert.Equal(new Vector2(101.5f, 105), (Vector2)spouse.transform.position);
            Assert.Equal(7, spouse.animation);
            Assert.Equal(2, GameObject.FindObjectsOfType<GameObject>().Count(g => g.name.StartsWith("Heart"))); // the prefab and the frame's heart

            // Kind 178 with Flag true ends Bob's ceremony and sends Ann back to Townhall.
            bob.Send(new BedPacket { Kind = 178, World = world, Id = id, Flag = true, Source = Here() });
            Run(3);
            Assert.Contains("The wedding ceremony is complete.", Notices());
            Assert.Equal("Townhall", ScenePortalManager.ActiveSceneName);
        }
        finally { End(); }
    }

    [Fact]
    public void BernardsStatueStartsTheFirstWeddingAndTheNativeCutsceneMarriesLynn()
    {
        Peer bob = Ready(out MarriageCutscene cutscene);
        try
        {
            // Engaged to Lynn for a day, not yet married; Ann stands by the statue in town.
            GameSave.Instance.SetProgressBoolCharacter("Married", false);
            GameSave.Instance.SetProgressStringCharacter("MarriedWith", "");
            var quest = ScriptableObject.CreateInstance<QuestAsset>(); quest.name = "LynnMarriageQuest";
            // The marriage quest is started with one day of progress, so the wedding is due at the
            // statue.
            Player.Instance.QuestList.StartQuest(quest).SetProgress("Days", 1);
            StandIn.LoadScene("Town10"); ScenePortalManager.SetActiveScene((short)WeddingNative.TownScene, "Town10");
            Player.Instance.transform.position = WeddingNative.TownAt;
            new GameObject("Town").AddComponent<SunHavenTownQuestManager>().Spawn(267, 300);
            // The statue Bernard is the temporary NPC whose OriginalName is Bernard, spawned by
            // the town quest manager.
            NPCAI statue = GameObject.FindObjectsOfType<NPCAI>().First(n => n.temporary && n.OriginalName == "Bernard");
            Reach(statue);
            Run(1);

            Press(KeyCode.F); Run(0.5f);
            Assert.Equal("Bernard: Are you ready for your wedding with Lynn?", DialogueController.Instance.CurrentText);
            Press(KeyCode.F); Run(0.5f);
            Press(KeyCode.DownArrow); Press(KeyCode.F); Run(0.5f); // no guests
            Assert.Contains("Wedding: starting a private ceremony.", Notices());
            Run(4);
            // A private ceremony sends Bob no kind-172 invitation.
            Assert.DoesNotContain(bob.Got, p => p.Kind == 172);
            Assert.Equal("EventCenter", ScenePortalManager.ActiveSceneName);
            // The temporary statue NPC is destroyed once the ceremony starts, and Unity's ==
            // reports it as null.
            Assert.True(statue == null);

            cutscene.ContinueScene(); Run(4);
            // The save records Lynn as spouse only after the cutscene is continued.
            Assert.Equal("Lynn", GameSave.Instance.GetProgressStringCharacter("MarriedWith"));
            Assert.Contains("The wedding ceremony is complete.", Notices());
        }
        finally { End(); }
    }

    [Fact]
    public void ACeremonyNeedsAnNpcMarriageAndBernardsDesk()
    {
        Peer bob = Ready(out _);
        try
        {
            string world = bob.Got.Last().World;
            // Bob is married to no NPC: his request is refused.
            bob.Send(new BedPacket { Kind = 170, World = world, Name = "", Data = new byte[0], Source = Here() });
            bob.Send(new BedPacket { Kind = 171, World = world, Id = Guid.NewGuid().ToString("N"), Name = "Lynn", Slots = 1, Source = Here() });
            Run(1);
            // The refusal comes back to Bob as kind-178 text.
            Assert.Equal("A valid NPC wedding or existing marriage is required for this ceremony.", Said(bob, 178).Last());
            // Married to Lynn, but away from Bernard's desk.
            bob.Send(new BedPacket { Kind = 170, World = world, Name = "Lynn", Data = new byte[0], Source = Here() });
            // Twenty units east of the desk is out of range for Bob's second request.
            bob.Player.transform.position = WeddingNative.HallAt + new Vector3(20, 0, 0);
            bob.Send(new BedPacket { Kind = 171, World = world, Id = Guid.NewGuid().ToString("N"), Name = "Lynn", Slots = 1, Source = Here() });
            Run(1);
            Assert.Equal("Talk to Bernard at his Town Hall desk.", Said(bob, 178).Last());

            // Unmarried, Ann is offered only the usual talk with Bernard.
            GameSave.Instance.SetProgressBoolCharacter("Married", false);
            // With Married cleared, the desk Bernard offers only Talk.
            Assert.Equal(new[] { "Talk" }, GameObject.Find("Bernard").GetComponent<NPCAI>().InteractionPoint.interactionText);
        }
        finally { End(); }
    }

    [Fact]
    public void WhenTheHostTurnsOffWeddingEventsTheInvitedGuestIsDroppedAndTheCeremonyGoesOn()
    {
        Peer bob = Ready(out MarriageCutscene cutscene);
        try
        {
            AskBernard();
            // Bob has exactly one invitation before the setting is switched off mid-wait.
            Assert.Single(bob.Got, p => p.Kind == 172);
            RuntimeHost.GetSettings(null).WeddingEventsEnabled = false;
            Run(4);
            // Bob is told once and gets no kind-174 packet, yet Ann still moves on to the event
            // hall.
            Assert.Equal("The host disabled wedding spectators.", Said(bob, 178).Single());
            Assert.DoesNotContain(bob.Got, p => p.Kind == 174);
            Assert.Equal("EventCenter", ScenePortalManager.ActiveSceneName);
            Run(1);
            cutscene.ContinueScene(); Run(3);
            Assert.Contains("The wedding ceremony is complete.", Notices());
        }
        finally { RuntimeHost.GetSettings(null).WeddingEventsEnabled = true; End(); }
    }

    [Fact]
    public void ALateGuestIsDroppedWhenTheVowsStart()
    {
        Peer bob = Ready(out MarriageCutscene cutscene);
        try
        {
            AskBernard();
            BedPacket invite = bob.Got.Last(p => p.Kind == 172);
            bob.Send(new BedPacket { Kind = 173, World = invite.World, Id = invite.Id, Flag = true, Source = Here() });
            // Bob never arrives; Ann waits for him up to a minute in the event hall.
            Run(59);
            // At 59 seconds Bob has been told nothing yet. After two more seconds, past the
            // minute, the late-guest message arrives.
            Assert.Empty(Said(bob, 178));
            Run(2);
            Assert.Equal("The ceremony started before you arrived.", Said(bob, 178).Single());
            // The dropped guest never receives a kind-176 packet.
            Assert.DoesNotContain(bob.Got, p => p.Kind == 176);
            cutscene.ContinueScene(); Run(3);
            Assert.Contains("The wedding ceremony is complete.", Notices());
        }
        finally { End(); }
    }
}
