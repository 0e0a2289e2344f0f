using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Wish;
using Xunit;
using static MelveLin.Tests.Play;

namespace MelveLin.Tests;

// J37: the extra dialogue of the spouse the dialogue code names (Lynn).
public class J37SpouseDialogueTests
{
    // A night in bed married to the spouse: what is said at bedtime; then the player gets up.
    static string Bedtime(string spouse)
    {
        GameSave.Instance.SetProgressStringCharacter("MarriedWith", spouse);
        new GameObject("Bed").AddComponent<Bed>().Interact(0);
        for (int i = 0; i < 120; i++) StandIn.Step();
        string line = DialogueController.Instance.CurrentText;
        DialogueController.Instance.CancelDialogue();
        Player.Instance.FinishSleeping();
        return line;
    }

    // The player marries the NPC at the game's wedding, standing where they are: the vows are said and it completes.
    static void Wed(string npc)
    {
        Vector2 at = Player.Instance.transform.position;
        var wedding = new GameObject("Wedding").AddComponent<MarriageCutscene>();
        wedding.Setup(npc, at, at + Vector2.right);
        wedding.Initialize();
        wedding.ContinueScene();
        Run(2);
    }

    [Fact]
    public void MarriedToLynnBedtimeGivesHerExtraOneLinersAndOtherSpousesKeepTheirs()
    {
        PluginStartTests.Start();
        GameSave save = GameSave.Instance;
        Wed("Lynn");

        string line = Bedtime("Lynn");
        // The night is remembered in the rotation, so the next nights move on through her lines.
        Assert.NotEmpty(save.GetProgressStringCharacter("MelveLin.Lynn.Dialogue.v1"));
        Assert.Contains(line, LynnDialogueCatalog.Bedtime.Select(l => DialogueHelper.Replace(l.Text)));

        Assert.Equal("Goodnight.", Bedtime("Anne"));
    }

    // The game's dialogue for an NPC: a greeting "00" with its own reply.
    static void Greeting(NPCAI npc, string line)
    {
        npc.dialogueTree = new LocalizedDialogueTree(npc);
        npc.dialogueTree.SetSource(DialogueDataType.Default, new Dictionary<string, DialogueNode>
        {
            ["00"] = new DialogueNode { dialogueText = { line }, responses = { [0] = new Response { responseText = () => "Goodbye." } } },
        });
    }

    static string[] Options() => DialogueController.Instance.CurrentNode.responses.Values.Select(r => r.responseText()).ToArray();

    // Married to Lynn, who stands beside the player with her greeting; her four gift quests are in the game.
    static NPCAI MarriedToLynn()
    {
        NPCAI lynn = J35SpouseTimeOffTests.Ready();
        Wed("Lynn");
        Greeting(lynn, "Hi, love.");
        QuestManager quests = QuestManager.Instance;
        for (int n = 1; n <= 4; n++)
        {
            var gift = ScriptableObject.CreateInstance<QuestAsset>();
            gift.name = "LynnMarriageGiftQuest" + n; gift.npcToTurnInTo = "Lynn";
            gift.farewellMessages.Add(new FarewellMessage { farewellText = "Thank you, Lynn." });
            quests.AddQuest(gift);
        }
        foreach (LynnLine line in LynnDialogueCatalog.Morning) J05HoverTooltipTests.Item(line.Item, "Gift " + line.Item);
        return lynn;
    }

    // The player holds Lynn's gift quest n, ready to turn in, and talks to her: what she says.
    static string TalkWithGiftQuest(NPCAI lynn, int n)
    {
        string quest = "LynnMarriageGiftQuest" + n;
        Player.Instance.QuestList.StartQuest(QuestManager.Instance.GetQuest(quest));
        lynn.dialogueTree.questToTurnIn = quest;
        lynn.dialogueTree.readyToTurnInQuest = true;
        Press(KeyCode.F);
        Run(1);
        return DialogueController.Instance.CurrentText;
    }

    // Takes the first reply until the dialogue ends.
    static void Answer() { for (int i = 0; i < 6 && DialogueController.Instance.DialogueOnGoing; i++) { Press(KeyCode.F); Run(0.5f); } }

    [Fact]
    public void MarriedToLynnHerGiftQuestGreetingGivesARotatingLineAndItsGift()
    {
        NPCAI lynn = MarriedToLynn();
        Player player = Player.Instance;
        string first = TalkWithGiftQuest(lynn, 1);
        LynnLine picked = LynnDialogueCatalog.Morning.Single(l => l.Text == first);
        Answer();
        Assert.Equal(picked.Amount, player.Inventory.GetAmount(picked.Item));
        Assert.False(player.QuestList.HasQuest("LynnMarriageGiftQuest1"));

        // Her next gift comes with another of her lines.
        string second = TalkWithGiftQuest(lynn, 2);
        Assert.NotEqual(first, second);
        Assert.Contains(second, LynnDialogueCatalog.Morning.Select(l => l.Text));
    }

    [Fact]
    public void AGiftQuestWhoseGiftSheAlreadyGaveIsClearedWithoutASecondGift()
    {
        NPCAI lynn = MarriedToLynn();
        string line = TalkWithGiftQuest(lynn, 1);
        LynnLine picked = LynnDialogueCatalog.Morning.Single(l => l.Text == line);
        Answer();
        // The same quest turns up again, with the same progress.
        Assert.Equal("I've already given you this gift, my love.", TalkWithGiftQuest(lynn, 1));
        Answer();
        Assert.Equal(picked.Amount, Player.Instance.Inventory.GetAmount(picked.Item));
        Assert.False(Player.Instance.QuestList.HasQuest("LynnMarriageGiftQuest1"));
    }

    static NPCAI Npc(string name, Vector3 at)
    {
        NPCAI npc = new GameObject(name).AddComponent<NPCAI>();
        npc.transform.position = at;
        Greeting(npc, "Hello, farmer.");
        return npc;
    }

    static string[] Talk(NPCAI npc)
    {
        Player.Instance.Interactions.AddInteractable(npc);
        Press(KeyCode.F);
        J30CoopGiftTests.Run(1);
        Player.Instance.Interactions.RemoveInteractable(npc);
        return Options();
    }

    [Fact]
    public void WithBobMarriedToLynnAnnTalkingToHerMayAskAboutHisLifeAndOtherNpcsKeepTheirGreeting()
    {
        J30CoopGiftTests.Peer bob = J30CoopGiftTests.Coop(int.MaxValue, 10);
        try
        {
            // Bob's plug-in tells the host he is married to Lynn.
            bob.Send(new BedPacket { Kind = 207, World = bob.Got.Last(p => p.Kind == 2).World, Name = "Lynn" });
            J30CoopGiftTests.Run(3);
            Vector3 at = Player.Instance.transform.position;
            NPCAI lynn = Npc("Lynn", at + new Vector3(1, 0, 0)), anne = Npc("Anne", at + new Vector3(-1, 0, 0));

            Assert.Equal(new[] { "Goodbye.", "How's life with Bob?" }, Talk(lynn));
            Press(KeyCode.DownArrow);
            Press(KeyCode.F);
            J30CoopGiftTests.Run(1);
            Assert.Contains(DialogueController.Instance.CurrentText, LynnDialogueCatalog.Visitor.Select(l => l.Text.Replace("{spouseName}", "Bob")));
            Assert.Equal(new[] { "See you, Lynn.", "Let's talk about something else." }, Options());
            Press(KeyCode.F);

            Assert.Equal(new[] { "Goodbye." }, Talk(anne));
            Assert.Equal("Hello, farmer.", DialogueController.Instance.CurrentText);
        }
        finally { J30CoopGiftTests.End(); }
    }
}
