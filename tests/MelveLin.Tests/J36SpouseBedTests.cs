/*
 * Tests the bed's "Sleep with spouse" choice. Ready sets up a married player at night beside a
 * bed, and each test then drives the bed dialogue with key presses. Without Lynn's prefab
 * registered, the choice posts a notice and the player stays awake. With the prefab registered, a
 * goodnight copy of her appears, speaks, and is still by the bed once the player sleeps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Wish;
using Xunit;
using static MelveLin.Tests.Play;

namespace MelveLin.Tests;

// J36: sleeping with the NPC spouse.
public class J36SpouseBedTests
{

    // Married to Lynn, at night, beside a double bed.
    static Player Ready(out Bed bed)
    {
        // Start loads a fresh world in a new temporary folder and closes the settings window, so
        // no state carries over between tests.
        PluginStartTests.Start();
        Player player = Player.Instance;
        GameSave.Instance.SetProgressBoolCharacter("Married", true);
        GameSave.Instance.SetProgressStringCharacter("MarriedWith", "Lynn");
        DayCycle.Instance.Time = new DateTime(1, 1, 1, 21, 0, 0);
        bed = new GameObject("Bed").AddComponent<Bed>();
        bed.id = 1200; bed.size = new Vector2Int(20, 12); bed.IsPrePlaced = true;
        bed.transform.position = new Vector3(4, 4, 0);
        player.transform.position = new Vector3(3, 4, 0);
        // Registering the bed directly lets the F press reach it without any trigger contact.
        player.Interactions.AddInteractable(bed);
        // One second is 60 engine steps.
        Run(1);
        return player;
    }

    [Fact]
    public void SleepWithSpouseSaysSoWhenTheSpouseIsNotReachable()
    {
        Player player = Ready(out Bed bed);
        Assert.Equal(new[] { "Sleep Options", "AFK Rest" }, bed.InteractionPoint.interactionText);

        Press(KeyCode.F); Run(0.5f);
        Assert.Equal(new[] { "Sleep", "Sleep with spouse", "Cancel" },
            DialogueController.Instance.CurrentNode.responses.Values.Select(r => r.responseText()).ToArray());
        // DownArrow moves from "Sleep" to the second response, "Sleep with spouse".
        Press(KeyCode.DownArrow); Press(KeyCode.F); Run(0.5f);
        Assert.Contains("Your spouse's native character is unavailable. Try again after the room finishes loading.", Notices());
        Assert.False(player.Sleeping);
    }

    [Fact]
    public void SleepWithSpouseBringsHerToTheBedsideToSayGoodnightAndSheStays()
    {
        Player player = Ready(out Bed bed);
        var manager = new GameObject("NPCs").AddComponent<NPCManager>();
        var lynn = new GameObject("Lynn").AddComponent<NPCAI>();
        // Inactive, like a prefab; the spouse found later goes by a different name, so it is not
        // this object.
        lynn.gameObject.SetActive(false);
        // The game's list of NPC prefabs holds Lynn's.
        ((List<NPCAI>)typeof(NPCManager).GetField("_npcPrefabs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager)).Add(lynn);

        Press(KeyCode.F); Run(0.5f);
        Press(KeyCode.DownArrow); Press(KeyCode.F); Run(1);
        GameObject spouse = GameObject.Find("MelveLin Goodnight Lynn");
        Assert.NotNull(spouse);
        Assert.True(DialogueController.Instance.DialogueOnGoing);
        Assert.StartsWith("Going to sleep used to be a little lonely", DialogueController.Instance.CurrentText);

        // F closes the goodnight line, and the next four seconds (240 steps) give sleep time to
        // start.
        Press(KeyCode.F); Run(4);
        Assert.True(player.Sleeping);
        // The null check comes first because Unity's == treats a destroyed object as null.
        Assert.True(spouse != null && (spouse.transform.position - bed.transform.position).magnitude < 1.5f);
    }
}
