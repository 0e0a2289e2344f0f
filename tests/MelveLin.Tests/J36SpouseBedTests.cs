using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Wish;
using Xunit;

namespace MelveLin.Tests;

// J36: sleeping with the NPC spouse.
public class J36SpouseBedTests
{
    static void Run(float seconds) { for (int i = 0; i < seconds * 60; i++) StandIn.Step(); }
    static void Press(KeyCode key) { StandIn.SetKey(key, true); StandIn.Step(); StandIn.SetKey(key, false); StandIn.Step(); }
    static IEnumerable<string> Notices() => NotificationStack.Instance.Notifications.Where(n => n != null).Select(n => n.Text);

    [Fact]
    public void SleepWithSpouseSaysSoWhenTheSpouseIsNotReachable()
    {
        PluginStartTests.Start();
        RuntimeHost.GetSettings(null).StartupMenuHandled = true;
        Player player = Player.Instance;
        new GameObject("Interactions").AddComponent<PlayerInteractions>().transform.SetParent(player.transform, false);
        new GameObject("Body").AddComponent<PlayerAnimationLayers>().transform.SetParent(player.transform, false);
        new GameObject("Dialogue").AddComponent<DialogueController>();
        // Married to Lynn, at night, beside a double bed.
        GameSave.Instance.SetProgressBoolCharacter("Married", true);
        GameSave.Instance.SetProgressStringCharacter("MarriedWith", "Lynn");
        DayCycle.Instance.Time = new DateTime(1, 1, 1, 21, 0, 0);
        var bed = new GameObject("Bed").AddComponent<Bed>();
        bed.id = 1200; bed.size = new Vector2Int(20, 12); bed.IsPrePlaced = true;
        bed.transform.position = new Vector3(4, 4, 0);
        player.transform.position = new Vector3(3, 4, 0);
        player.Interactions.AddInteractable(bed);
        Run(1);
        Assert.Equal(new[] { "Sleep Options", "AFK Rest" }, bed.InteractionPoint.interactionText);

        Press(KeyCode.F); Run(0.5f);
        Assert.Equal(new[] { "Sleep", "Sleep with spouse", "Cancel" },
            DialogueController.Instance.CurrentNode.responses.Values.Select(r => r.responseText()).ToArray());
        Press(KeyCode.DownArrow); Press(KeyCode.F); Run(0.5f);
        Assert.Contains("Your spouse's native character is unavailable. Try again after the room finishes loading.", Notices());
        Assert.False(player.Sleeping);
    }
}
