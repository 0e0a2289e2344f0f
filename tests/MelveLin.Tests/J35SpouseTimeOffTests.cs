using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Wish;
using Xunit;

namespace MelveLin.Tests;

// J35: spouse days off at an assigned home.
public class J35SpouseTimeOffTests
{
    static void Run(float seconds) { for (int i = 0; i < seconds * 60; i++) StandIn.Step(); }
    static void Press(KeyCode key) { StandIn.SetKey(key, true); StandIn.Step(); StandIn.SetKey(key, false); StandIn.Step(); }
    static IEnumerable<string> Notices() => NotificationStack.Instance.Notifications.Where(n => n != null).Select(n => n.Text);

    static void RightClick() { StandIn.SetMouseButton(1, true); StandIn.Step(); StandIn.SetMouseButton(1, false); Run(1); }

    // Married to Lynn, on a morning, with Lynn beside the player.
    internal static NPCAI Ready()
    {
        PluginStartTests.Start();
        RuntimeHost.GetSettings(null).StartupMenuHandled = true;
        RuntimeHost.GetSettings(null).NpcSettingsEnabled = true;
        Player player = Player.Instance;
        new GameObject("Interactions").AddComponent<PlayerInteractions>().transform.SetParent(player.transform, false);
        new GameObject("Dialogue").AddComponent<DialogueController>();
        GameSave.Instance.SetProgressBoolCharacter("Married", true);
        GameSave.Instance.SetProgressStringCharacter("MarriedWith", "Lynn");
        DayCycle.Instance.Time = new DateTime(1, 1, 1, 9, 0, 0);
        // Lynn is in the game's NPC list; once married, her walk cycle takes her home at 6 to a tier-3 house.
        var body = new GameObject("Lynn");
        var married = ScriptableObject.CreateInstance<NPCPath>();
        married.worldProgressTokens.Add(new Progress { progressID = "LynnMarriedWalkPath" });
        married.paths.Add(new NPCPathDescription { hour = 6, path = { new PathDescription { location = new Vector2(2, 3), sceneToLoadString = "Tier3House0" } } });
        body.AddComponent<NPCWalkCycle>().npcPaths.Add(married);
        var lynn = body.AddComponent<NPCAI>();
        new GameObject("NPCs").AddComponent<NPCManager>().AddNPC(lynn);
        lynn.transform.position = player.transform.position + new Vector3(1, 0, 0);
        player.Interactions.AddInteractable(lynn);
        Run(2);
        return lynn;
    }

    [Fact]
    public void TalkingToTheSpouseWithNoHomeAssignedAsksForATier3HomeFirst()
    {
        NPCAI lynn = Ready();
        Assert.Equal(new[] { "Talk", "Spend time off" }, lynn.InteractionPoint.interactionText);
        RightClick();
        Assert.Contains("Properties: Choose your spouse's Tier 3 home in Properties first (privacy enabled).", Notices());
    }

    [Fact]
    public void WithATier3HomeAssignedTalkingToTheSpouseTogglesSpendTimeOffAndWorkTomorrow()
    {
        NPCAI lynn = Ready();
        BedRuntime runtime = BedRuntime.Instance;
        runtime.SetPropertyMode(true);
        Run(1);
        // A tier-3 house stands where the player is; at its door she claims it.
        var prefab = new GameObject("House").AddComponent<PlayerHouse>();
        prefab.id = 7100;
        ItemInfoDatabase.Instance.allItemSellInfos[7100] = new ItemSellInfo { name = "Tier 3 House" };
        new GameObject("Door").AddComponent<ScenePortalSpot>().transform.SetParent(prefab.transform, false);
        Vector3 at = Player.Instance.transform.position;
        var house = GameManager.Instance.SetDecorationSubTile(new Vector3Int((int)(at.x * 6), (int)(at.y * 6 / 1.41421354f), 0), prefab, 0, out _);
        UnityEngine.Object.DestroyImmediate(prefab.gameObject);
        PlayerInteractions hands = Player.Instance.Interactions;
        ScenePortalSpot door = house.GetComponentInChildren<ScenePortalSpot>();
        hands.RemoveInteractable(lynn); hands.AddInteractable(door);
        Press(KeyCode.F); Run(0.5f);
        Press(KeyCode.F); Run(2);
        hands.RemoveInteractable(door); hands.AddInteractable(lynn);
        PropertyUi ui = runtime.GetPropertyUi();
        Assert.Equal("You now own Player's House.", ui.Status);
        string home = Assert.Single(ui.NpcHomes).Id;
        runtime.ChooseNpcSpouseHome(home);
        Run(2);
        Assert.Equal(home, runtime.GetPropertyUi().NpcHome);
        Assert.Equal(new[] { "Talk", "Spend time off" }, lynn.InteractionPoint.interactionText);
        RightClick();
        Assert.Equal(new[] { "Talk", "Work tomorrow" }, lynn.InteractionPoint.interactionText);
        RightClick();
        Assert.Equal(new[] { "Talk", "Spend time off" }, lynn.InteractionPoint.interactionText);
    }
}
