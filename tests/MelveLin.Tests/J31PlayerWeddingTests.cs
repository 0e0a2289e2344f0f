/*
 * Drives a co-op wedding between the local player Ann and remote peers, with each peer's plug-in
 * played by hand-built BedPacket replies and Cara as a guest. The helpers build on each other in a
 * fixed order: Partner forms the partnership, Engage adds a ring and a proposal, Venue prepares
 * the next day's scenes and positions, AskBernard returns the invitation, and Answer and Arrive
 * send that invitation's World and Id back as the peers' replies. Each test creates peers with
 * Coop or Join, lets time pass with Run, presses keys with Press, and calls End in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Wish;
using Xunit;
using static MelveLin.Tests.J30CoopGiftTests;

namespace MelveLin.Tests;

// J31: marrying another player.
public class J31PlayerWeddingTests
{
    /// <summary>
    /// The flags are OR'd into one capability mask, which every peer in this class is created with.
    /// </summary>
    const int Caps = 8 | 32 | 64 | 128 | 512; // partners, gifts, marriage, weddings

    // Ann asks Bob to be her partner (as the Partners tab does); his plug-in accepts.
    static void Partner(Peer bob)
    {
        // The request goes straight through the runtime rather than the UI. The half-second run
        // lets the kind-42 offer reach Bob before its World and Id are echoed back.
        BedRuntime.Instance.RequestLifePartner(bob.Owner, 1);
        Run(0.5f);
        // Last takes the newest offer, so a repeated Partner replies to the latest one. It throws
        // if no offer arrived.
        BedPacket offer = bob.Got.Last(p => p.Kind == 42);
        bob.Send(new BedPacket { Kind = 43, World = offer.World, Id = offer.Id, Flag = true });
        Run(1);
    }

    /// <summary>
    /// Only enabled responses are listed, in the dictionary's value order. Choose turns a position
    /// in this list into a number of arrow presses.
    /// </summary>
    static string[] Options() => DialogueController.Instance.CurrentNode.responses.Values.Where(r => r.enabled).Select(r => r.responseText()).ToArray();

    // Picks an option of the open dialogue with the arrow keys and F.
    static void Choose(string label)
    {
        // Assumes the cursor starts on the first option. For options {"Yes", "No"} and label "No",
        // the index is 1, so Choose presses DownArrow once and then F.
        int index = Array.IndexOf(Options(), label);
        Assert.True(index >= 0, label + " is not offered");
        for (; index > 0; index--) Press(KeyCode.DownArrow);
        Press(KeyCode.F);
    }

    // Ann, Bob's partner, carries an Engagement Ring and proposes to him through the interaction menu; his plug-in accepts.
    static void Engage(Peer bob)
    {
        Partner(bob);
        // The ring goes into slot 3, which the first test later expects to be empty once the
        // proposal is accepted.
        Player.Instance.PlayerInventory.AddItemToSpecificSlot(new NormalItem(MarriageNative.Ring), 1, 3);
        Press(KeyCode.F); Run(1);
        Choose("Propose"); Run(1);
        BedPacket ask = bob.Got.Last(p => p.Kind == 111);
        // Bob's acceptance copies World, Id and Data from the newest kind-111 packet, so the reply
        // matches that exact proposal.
        bob.Send(new BedPacket { Kind = 112, World = ask.World, Id = ask.Id, Data = ask.Data, Flag = true });
        Run(3);
    }

    // The game around a wedding: its scene list, Bernard among the NPCs, the event room with the wedding set. The next
    // day Ann is at the dragon statue, the others nearby.
    static void Venue(params Peer[] others)
    {
        SceneSettingsManager scenes = SceneSettingsManager.Instance;
        // Scene indices 0 to 6 are filled in by array position, so reordering this list changes
        // which index resolves to which scene name.
        string[] build = { "MainMenu", "2playerfarm", "Town10", "Townhall", "EventCenter", "BirthdayTavern", "Tier3House" };
        for (int i = 0; i < build.Length; i++) scenes.sceneDictionary[i] = new SceneSettings { sceneName = build[i] };
        var bernard = new GameObject("Bernard").AddComponent<NPCAI>(); bernard.NPCName = "Bernard";
        NPCManager.Instance.AddPrefab(bernard);
        Prefabs.Instance.WeddingHeart = new GameObject("Heart");
        // The event room and its MarriageCutscene set are created before the day advances and Ann
        // moves to town.
        StandIn.LoadScene("EventCenter");
        new GameObject("Wedding").AddComponent<MarriageCutscene>().Setup("", new Vector2(100.7f, 105.7f), new Vector2(102.3f, 105.7f));

        // One day is added to match the "tomorrow" in the engagement notice and quest text.
        DayCycle.Instance.Time = DayCycle.Instance.Time.AddDays(1);
        ScenePortalManager.Instance.ChangeScene(WeddingNative.TownAt, "Town10", null, null, null);
        for (int i = 0; i < others.Length; i++)
        {
            // Peers line up one unit apart, starting three units east of the statue spot: the
            // first at +3 and the second at +4. The first test shows +3 counts as near, while +20
            // does not.
            others[i].Player.transform.position = WeddingNative.TownAt + new Vector3(3 + i, 0, 0);
        }
        Run(3);
    }

    // Ann talks to Bernard, starts the wedding and answers whether to invite guests; gives the invitation Bob receives.
    static BedPacket AskBernard(Peer bob, string guests)
    {
        Press(KeyCode.F); Run(1);
        Assert.StartsWith("Bernard: Are you and Bob ready for your wedding?", DialogueController.Instance.CurrentText);
        Choose("Start our wedding"); Run(1);
        Choose(guests); Run(1);
        // The invitation is the newest kind-131 packet Bob got. Its World and Id key every later
        // Answer.
        return bob.Got.Last(p => p.Kind == 131);
    }

    /// <summary>
    /// Each reply copies the invitation's World and Id, puts the phase in Slots, and reports the
    /// sender in the wedding scene through Source. For example, Answer(bob, invite, 135, 2) sends
    /// kind 135 with Slots 2 and Flag true.
    /// </summary>
    static void Answer(Peer peer, BedPacket invite, byte kind, int phase = 0, bool flag = true) =>
        peer.Send(new BedPacket { Kind = kind, World = invite.World, Id = invite.Id, Slots = phase, Flag = flag, Source = new AutomationAnchor { Scene = WeddingNative.Scene } });

    // The partner starts the wedding and the guests join; all arrive in the event room.
    static void Arrive(BedPacket invite, params Peer[] peers)
    {
        // Every peer first sends kind 132. After three seconds the scene must already be
        // EventCenter, and only then does each peer send kind 134.
        foreach (Peer peer in peers) Answer(peer, invite, 132);
        Run(3);
        Assert.Equal("EventCenter", ScenePortalManager.ActiveSceneName);
        foreach (Peer peer in peers) Answer(peer, invite, 134);
        Run(2);
    }

    [Fact]
    public void AnAcceptedProposalLeadsToBernardsCeremonyWithAGuestAndGivesTheRing()
    {
        Peer bob = Coop(Caps);
        try
        {
            Player ann = Player.Instance;
            // Registering item 6116 gives the reward a name for the final notice and the inventory
            // check.
            ItemInfoDatabase.Instance.allItemSellInfos[6116] = new ItemSellInfo { name = "Diamond Ring", stackSize = 1 };
            Engage(bob);
            Assert.Contains("You are now engaged to Bob! Meet Bernard at the dragon statue tomorrow for your wedding.", Notices());
            Assert.Equal(0, ann.PlayerInventory.Items[3].amount);
            // Single fails if the wedding tracker is missing or appears twice. The same reference
            // is checked again after the ceremony.
            QuestTrackingDescription task = ann.QuestList.GetComponentsInChildren<QuestTrackingDescription>().Single(d => d.name == "MelveLin Wedding Task");
            Assert.Equal("Wedding with Bob", task.questName.text);
            Assert.Equal("- Meet Bernard at the dragon statue tomorrow.", task.questDescription.text);

            // The next day Ann asks Bernard for the wedding and invites guests; Bob starts it and Cara joins.
            Venue(bob);
            // Cara stands four units west of the statue, so she is nearby but is not part of the
            // couple.
            Peer cara = Join("Cara", Caps, WeddingNative.TownAt + new Vector3(-4, 0, 0));
            BedPacket invite = AskBernard(bob, "Yes");
            Assert.Contains("Wedding: invitations sent to 1 guest. Waiting for Join / Decline responses.", Notices());
            // The guest's invitation must carry the same Id as Bob's, so both answer the same
            // wedding.
            Assert.Contains(cara.Got, p => p.Kind == 131 && p.Id == invite.Id);
            // Bob, starting it away from the statue, is told to come back; once there, his start counts.
            Vector3 venue = bob.Player.transform.position;
            // Twenty units east puts Bob out of range. His first kind-132 start is answered with a
            // kind-137 message instead of being counted.
            bob.Player.transform.position += new Vector3(20, 0, 0);
            Answer(bob, invite, 132); Run(1);
            Assert.Contains(bob.Got, p => p.Kind == 137 && p.Name == "Both partners must stand near Bernard at the dragon statue.");
            bob.Player.transform.position = venue;
            Arrive(invite, bob, cara);
            Assert.StartsWith("Today we celebrate Ann and Bob", DialogueController.Instance.CurrentText);
            Assert.Equal("- Celebrate your wedding with your partner.", task.questDescription.text);

            // Escape asks before leaving; No keeps the ceremony going.
            Press(KeyCode.Escape);
            GameObject exit = GameObject.Find("MelveLin Wedding Exit Confirmation");
            Assert.Contains(exit.GetComponentsInChildren<TextMeshProUGUI>(), t => t.text == "Cancel the wedding ceremony?");
            // Return on the initially selected choice keeps the ceremony. The cancel test presses
            // UpArrow first to reach the other choice. The following assertion accepts the dialog
            // being either destroyed or only hidden.
            Press(KeyCode.Return);
            Assert.False(exit != null && exit.activeSelf);

            // The vows: each partner answers their own question; then Bernard pronounces them married.
            Press(KeyCode.F); Answer(bob, invite, 135, 2); Run(1);
            Assert.Equal(new[] { "I do.", "Not yet" }, Options());
            Press(KeyCode.F); Run(1);
            Answer(bob, invite, 135, 4); Run(1);
            Assert.StartsWith("Ann and Bob, I now pronounce you married!", DialogueController.Instance.CurrentText);
            Press(KeyCode.F); Answer(bob, invite, 135, 5);
            // Six seconds covers phase 5, the end of the ceremony and the return to town.
            Run(6);

            // Back in town, married, with the Diamond Ring; the guest watched to the end.
            Assert.Equal("Town10", ScenePortalManager.ActiveSceneName);
            Assert.Contains("You are now married to Bob! You received a Diamond Ring.", Notices());
            Assert.Contains(ann.PlayerInventory.Items, s => s.item != null && s.item.ID() == 6116 && s.amount == 1);
            // Cara's packet must decode to a plan in phase 7 that still lists her, which shows she
            // stayed to the end.
            Assert.Contains(cara.Got, p => p.Kind == 136 && WeddingPlan.Read(p.Data) is var plan && plan.Phase == 7 && plan.For(cara.Owner) != null);
            Assert.Contains(bob.Got, p => p.Kind == 139);
            // Unity's overloaded == treats a destroyed component as null, so this checks that the
            // tracker was removed.
            Assert.True(task == null);

            // Married, Ann may ask Bernard at his Town Hall desk for another ceremony.
            ScenePortalManager.Instance.ChangeScene(WeddingNative.HallAt, "Townhall", null, null, null);
            // This Bernard is placed one unit east of Ann's arrival spot and added to her
            // interactables directly, so F reaches him.
            var desk = new GameObject("Bernard").AddComponent<NPCAI>(); desk.NPCName = "Bernard"; desk.Scene = "Townhall";
            desk.transform.position = WeddingNative.HallAt + new Vector3(1, 0, 0);
            Run(1);
            ann.Interactions.AddInteractable(desk);
            Assert.Contains("Request Wedding Ceremony", desk.InteractionPoint.interactionText);
            Press(KeyCode.F); Run(1);
            Assert.Equal("Bernard: Would you and Bob like a wedding ceremony now?", DialogueController.Instance.CurrentText);
            Choose("Request Wedding Ceremony"); Run(1);
            Choose("No"); Run(1);
            // Declining guests still sends Bob a kind-131 invitation, and its plan is marked
            // Repeat.
            Assert.Contains(bob.Got, p => p.Kind == 131 && WeddingPlan.Read(p.Data).Repeat);
        }
        finally { End(); }
    }

    [Fact]
    public void ProposeIsOfferedOnlyToThePartnerAndNeedsAnEngagementRing()
    {
        Peer bob = Coop(Caps);
        try
        {
            // Before the partnership exists, the menu for Bob does not include Propose.
            Assert.Equal(new[] { "Give Gift", "Close" }, MenuFor(bob));
            Partner(bob);
            Press(KeyCode.F); Run(1);
            Choose("Propose"); Run(1);
            // Without a ring, choosing Propose only shows a notice and sends no kind-111 packet.
            Assert.Contains("Carry a vanilla Engagement Ring to propose to your partner.", Notices());
            Assert.DoesNotContain(bob.Got, p => p.Kind == 111);
        }
        finally { End(); }
    }

    [Fact]
    public void DecliningThePartnersProposalClosesItWithoutUsingTheRing()
    {
        Peer bob = Coop(Caps);
        try
        {
            Partner(bob);
            // Bob's plug-in proposes to Ann.
            BedPacket pairing = bob.Got.Last(p => p.Kind == 44);
            // Bob's proposal uses the World name from the newest kind-90 packet, the pair decoded
            // from the kind-44 packet, and the current date and scene. It is encoded as the Data
            // of a kind-110 packet.
            var proposal = new Engagement { Id = Guid.NewGuid().ToString("N"), World = bob.Got.Last(p => p.Kind == 90).Name, Proposer = bob.Owner,
                Pair = LifePair.Decode(pairing.Data), Day = DayCycle.Instance.Time.Date.Ticks, Scene = ScenePortalManager.ActiveSceneIndex };
            bob.Send(new BedPacket { Kind = 110, World = pairing.World, Id = proposal.Id, Data = proposal.Encode() });
            Run(1);
            Assert.Equal("Bob is proposing to you with an Engagement Ring.\nWill you accept?", DialogueController.Instance.CurrentText);
            Choose("Decline"); Run(1);
            Assert.Contains(bob.Got, p => p.Kind == 116 && p.Id == proposal.Id && p.Name == "Proposal declined. The Engagement Ring was not used.");
            Assert.Contains("Proposal declined. The Engagement Ring was not used.", Notices());
            // The pair is still partners and the ring was not used, so Propose stays on the menu.
            Assert.Contains("Propose", MenuFor(bob));
        }
        finally { End(); }
    }

    [Fact]
    public void APartnerDecliningToStartClosesTheWeddingAndOnlyGuestsWhoJoinedAreTold()
    {
        Peer bob = Coop(Caps);
        try
        {
            Engage(bob);
            Venue(bob);
            Peer cara = Join("Cara", Caps, WeddingNative.TownAt + new Vector3(-4, 0, 0));
            BedPacket invite = AskBernard(bob, "Yes");
            // Cara declines with Flag false before Bob does. This is why she must not get the
            // kind-137 message that Bob receives.
            Answer(cara, invite, 132, flag: false);
            Answer(bob, invite, 132, flag: false);
            Run(1);
            Assert.Contains("Your partner chose not to start the wedding yet.", Notices());
            Assert.Contains(bob.Got, p => p.Kind == 137 && p.Id == invite.Id);
            Assert.DoesNotContain(cara.Got, p => p.Kind == 137);
            Assert.Equal("Town10", ScenePortalManager.ActiveSceneName);
            // A declined start leaves the wedding available, so Ann can ask Bernard again.
            Assert.True(BedRuntime.Instance.WeddingAvailable);
        }
        finally { End(); }
    }

    [Fact]
    public void LeavingTheCeremonyAfterConfirmingCancelsItAndTakesAnnBack()
    {
        Peer bob = Coop(Caps);
        try
        {
            Engage(bob);
            Venue(bob);
            // With "No" there are no guests, so only Bob arrives.
            BedPacket invite = AskBernard(bob, "No");
            Arrive(invite, bob);
            Press(KeyCode.Escape);
            // UpArrow moves to the confirming choice, unlike the plain Return in the first test.
            Press(KeyCode.UpArrow); Press(KeyCode.Return);
            Run(2);
            Assert.Equal("Town10", ScenePortalManager.ActiveSceneName);
            Assert.Contains(bob.Got, p => p.Kind == 137 && p.Name == "The wedding was cancelled. Your relationship is unchanged; try again with Bernard.");
            Assert.True(BedRuntime.Instance.WeddingAvailable);
        }
        finally { End(); }
    }

    [Fact]
    public void AnInvitedPlayerJoinsAndWatchesTheOtherCouplesCeremonyFromTheAudience()
    {
        Peer bob = Coop(Caps);
        try
        {
            Peer cara = Join("Cara", Caps, Player.Instance.transform.position + new Vector3(2, 0, 0));
            Run(3);
            // Bob and Cara become partners and get engaged through their plug-ins.
            string session = bob.Got.Last().World, pair = Guid.NewGuid().ToString("N");
            // Bob's kind-41 request names Cara and is keyed by a fresh pair Id, which Cara's
            // kind-43 reply accepts.
            bob.Send(new BedPacket { Kind = 41, World = session, Id = pair, Name = cara.Owner, Slots = 2 });
            cara.Send(new BedPacket { Kind = 43, World = session, Id = pair, Flag = true });
            var engagement = new Engagement { Id = Guid.NewGuid().ToString("N"), World = bob.Got.Last(p => p.Kind == 90).Name, Proposer = bob.Owner,
                Pair = LifePair.Decode(bob.Got.Last(p => p.Kind == 44).Data), Day = DayCycle.Instance.Time.Date.Ticks, Scene = ScenePortalManager.ActiveSceneIndex };
            // The same encoded engagement goes out as kinds 110, 112 and 114, from Bob, Cara and
            // Bob, in that order.
            foreach ((Peer from, byte kind) in new[] { (bob, (byte)110), (cara, (byte)112), (bob, (byte)114) })
                from.Send(new BedPacket { Kind = kind, World = session, Id = engagement.Id, Data = engagement.Encode(), Flag = true });

            // The next day Bob asks Bernard for a wedding with guests; Ann joins and is seated in the audience.
            Venue(bob, cara);
            // Bob's plug-in sends the kind-130 request itself, so Ann only receives the spectator
            // question.
            bob.Send(new BedPacket { Kind = 130, World = session, Id = engagement.Id, Data = engagement.Encode(), Slots = 1 });
            Run(1);
            Assert.Equal("Cara and Bob invite you to their wedding. Attend as a spectator?", DialogueController.Instance.CurrentText);
            Choose("Join"); Run(0.5f);
            // Ann is a guest here, so the invitation used for the replies is taken from Cara's
            // packets.
            BedPacket invite = cara.Got.Last(p => p.Kind == 131);
            Arrive(invite, cara, bob);
            // Ann, the one joining guest, is placed at audience seat 0.
            Assert.Equal(WeddingAudience.At(0), Player.Instance.transform.position);
            Assert.StartsWith("Today we celebrate Cara and Bob", DialogueController.Instance.CurrentText);
            // A spectator is offered no dialogue options.
            Assert.Empty(Options());

            // Both partners report each of the phases 2 to 5, one second apart.
            foreach (int phase in new[] { 2, 3, 4, 5 }) { Answer(bob, invite, 135, phase); Answer(cara, invite, 135, phase); Run(1); }
            Run(5);
            Assert.Equal("Town10", ScenePortalManager.ActiveSceneName);
            Assert.Contains("The wedding is complete. Congratulations to the newlyweds!", Notices());
        }
        finally { End(); }
    }
}
