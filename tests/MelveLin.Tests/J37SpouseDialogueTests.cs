using System.Linq;
using UnityEngine;
using Wish;
using Xunit;

namespace MelveLin.Tests;

// J37: the extra dialogue of the spouse the dialogue code names (Lynn).
public class J37SpouseDialogueTests
{
    static string Bedtime(string spouse)
    {
        var night = new GameObject("Night").AddComponent<MarriageOvernightCutscene>();
        night.SetSpouse(spouse);
        night.Begin();
        for (int i = 0; i < 120; i++) StandIn.Step();
        return night.LastLine;
    }

    [Fact]
    public void MarriedToLynnBedtimeGivesHerExtraOneLinersAndOtherSpousesKeepTheirs()
    {
        PluginStartTests.Start();
        new GameObject("Dialogue").AddComponent<DialogueController>();
        GameSave save = GameSave.Instance;
        save.SetProgressBoolCharacter("Married", true);
        save.SetProgressStringCharacter("MarriedWith", "Lynn");
        save.SetProgressBoolCharacter("MarriedToLynn", true);
        for (int i = 0; i < 120; i++) StandIn.Step();

        string line = Bedtime("Lynn"); 
        // The night is remembered in the rotation, so the next nights move on through her lines.
        Assert.NotEmpty(save.GetProgressStringCharacter("MelveLin.Lynn.Dialogue.v1"));
        Assert.Contains(line, LynnDialogueCatalog.Bedtime.Select(l => l.Text));
        Assert.Equal(DialogueHelper.Replace(line), DialogueController.Instance.CurrentText);

        DialogueController.Instance.CancelDialogue();
        Assert.Equal("Goodnight.", Bedtime("Anne"));
    }
}
