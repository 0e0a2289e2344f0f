using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Wish;
using Xunit;
using static MelveLin.Tests.Play;

namespace MelveLin.Tests;

// J35: spouse days off at an assigned home.
public class J35SpouseTimeOffTests
{
    static void RightClick() { StandIn.SetMouseButton(1, true); StandIn.Step(); StandIn.SetMouseButton(1, false); Run(1); }

    // Her place in the house: on its floor (NpcIndoorLayout).
    internal static readonly Vector2 Spot = new Vector2(104.5f, 61.51829f);

    // Married to Lynn, on a morning, with Lynn beside the player.
    internal static NPCAI Ready()
    {
        PluginStartTests.Start();
        RuntimeHost.GetSettings(null).NpcSettingsEnabled = true;
        Player player = Player.Instance;
        GameSave.Instance.SetProgressBoolCharacter("Married", true);
        GameSave.Instance.SetProgressStringCharacter("MarriedWith", "Lynn");
        DayCycle.Instance.Time = new DateTime(1, 1, 1, 9, 0, 0);
        // Lynn is in the game's NPC list; once married, her walk cycle takes her home at 6 to a tier-3 house.
        var body = new GameObject("Lynn");
        var married = ScriptableObject.CreateInstance<NPCPath>();
        married.worldProgressTokens.Add(new Progress { progressID = "LynnMarriedWalkPath" });
        married.paths.Add(new NPCPathDescription { hour = 6, path = { new PathDescription { location = Spot, sceneToLoadString = "Tier3House0" } } });
        body.AddComponent<NPCWalkCycle>().npcPaths.Add(married);
        var lynn = body.AddComponent<NPCAI>();
        new GameObject("NPCs").AddComponent<NPCManager>().AddNPC(lynn);
        lynn.transform.position = player.transform.position + new Vector3(1, 0, 0);
        // The game's prefab of Lynn: a body, a footprint and an animator that knows how she sits.
        var prefab = new GameObject("Lynn");
        prefab.SetActive(false);
        prefab.AddComponent<Rigidbody2D>(); prefab.AddComponent<BoxCollider2D>().size = new Vector2(0.75f, 0.5f);
        var sits = new RuntimeAnimatorController { layerNames = new[] { "Sitting" } };
        sits.animationClips = new[] { new AnimationClip { name = "Sitting.Lynn_SittingEastIdle" } };
        prefab.AddComponent<Animator>().runtimeAnimatorController = sits;
        ((List<NPCAI>)typeof(NPCManager).GetField("_npcPrefabs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(NPCManager.Instance)).Add(prefab.AddComponent<NPCAI>());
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

    // A tier-3 house stands where the player is; at its door she claims it and names it Lynn's home.
    static string AssignHome(NPCAI lynn)
    {
        BedRuntime runtime = BedRuntime.Instance;
        runtime.SetPropertyMode(true);
        Run(1);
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
        return home;
    }

    // The player walks into the house by its door, inside near her place.
    static void EnterHome()
    {
        StandIn.SetBuildScenes("Farm", "Tier3House0");
        SceneSettingsManager.Instance.sceneDictionary[1] = new SceneSettings { sceneName = "Tier3House0" };
        ScenePortalSpot door = UnityEngine.Object.FindObjectOfType<ScenePortalSpot>();
        door.targetScene = "Tier3House0"; door.targetPosition = Spot + new Vector2(0, -2);
        PlayerInteractions hands = Player.Instance.Interactions;
        hands.AddInteractable(door);
        Press(KeyCode.F); Run(2);
        hands.RemoveInteractable(door);
    }

    [Fact]
    public void WithATier3HomeAssignedTalkingToTheSpouseTogglesSpendTimeOffAndWorkTomorrow()
    {
        NPCAI lynn = Ready();
        AssignHome(lynn);
        Assert.Equal(new[] { "Talk", "Spend time off" }, lynn.InteractionPoint.interactionText);
        RightClick();
        Assert.Equal(new[] { "Talk", "Work tomorrow" }, lynn.InteractionPoint.interactionText);
        RightClick();
        Assert.Equal(new[] { "Talk", "Spend time off" }, lynn.InteractionPoint.interactionText);
    }

    // Asked on day 3 to spend time off, on day 4 she keeps to her home; the player goes in by its
    // door, and a couch stands beside her place. Returns her copy shown in the house.
    internal static NPCAI DayOff(out NPCAI lynn, out Decoration couch)
    {
        lynn = Ready();
        AssignHome(lynn);
        DayCycle.Instance.Time = new DateTime(1, 1, 3, 9, 0, 0);
        RightClick();
        Assert.Contains("Properties: Time off starts tomorrow and continues until changed.", Notices());
        DayCycle.Instance.Time = new DateTime(1, 1, 4, 9, 0, 0);
        Run(2);
        Player.Instance.Interactions.RemoveInteractable(lynn);
        EnterHome();
        couch = J25SittingTests.Furniture(10420, new Vector3(Spot.x + 8, Spot.y, 0), art: "furniture_directional_couch_side_0");
        Run(1);
        return GameObject.Find("MelveLin Goodnight Lynn").GetComponent<NPCAI>();
    }

    [Fact]
    public void OnTheDayOffTheSpouseStaysAtHerHomeAndSitsOnItsCouch()
    {
        NPCAI shown = DayOff(out NPCAI lynn, out Decoration couch);
        Assert.Equal("Tier3House0", lynn.Scene);
        Assert.Equal(Spot, (Vector2)lynn.transform.position);
        Assert.Equal("Tier3House0", ScenePortalManager.ActiveSceneName);
        Assert.False(shown.animator.GetBool("Sitting"));
        Run(15);
        // She has walked over and sits on it.
        Assert.True(shown.animator.GetBool("Sitting"));
        Assert.True(Vector2.Distance(shown.Graphics.position, couch.transform.position) < 1f);
    }

    [Fact]
    public void InTheWalkDiagnosticsF8TogglesTheOverlayAndF9SavesAReportInTheConfigFolder()
    {
        NPCAI shown = DayOff(out _, out _);
        Run(8);
        // She is on her way to the couch; her walk has its diagnostics view.
        var view = shown.GetComponent<SpouseWalkDebugView>();
        FieldInfo visible = typeof(SpouseWalkDebugView).GetField("_visible", BindingFlags.NonPublic | BindingFlags.Instance);
        Assert.False((bool)visible.GetValue(view));
        Press(KeyCode.F8);
        Assert.True((bool)visible.GetValue(view));
        string folder = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "MelveLin", "diagnostics");
        Press(KeyCode.F9);
        string report = Assert.Single(System.IO.Directory.GetFiles(folder, "spouse-navigation-*.txt"));
        Assert.Contains("Route points", System.IO.File.ReadAllText(report));
        Press(KeyCode.F8);
        Assert.False((bool)visible.GetValue(view));
    }

    // On her day off the player sleeps with her in the house's double bed; in the morning the player
    // gets up and walks off. Returns her bedside copy, still at the bed.
    static NPCAI NightAtHome()
    {
        DayOff(out _, out _);
        return Night();
    }

    internal static NPCAI Night()
    {
        Player player = Player.Instance;
        // In the evening the player goes to the house's double bed and sleeps with her.
        DayCycle.Instance.Time = new DateTime(1, 1, 4, 21, 0, 0);
        var bed = new GameObject("Bed").AddComponent<Bed>();
        bed.id = 1200; bed.size = new Vector2Int(20, 12); bed.IsPrePlaced = true;
        bed.transform.position = new Vector3(Spot.x + 3, Spot.y + 3, 0);
        player.transform.position = new Vector3(Spot.x + 2, Spot.y + 3, 0);
        player.Interactions.AddInteractable(bed);
        // Time passes as J30's co-op run has it: a guest's plug-in, if one is there, goes on saying hello.
        J30CoopGiftTests.Run(3);
        Press(KeyCode.F); J30CoopGiftTests.Run(0.5f);
        Press(KeyCode.DownArrow); Press(KeyCode.F); J30CoopGiftTests.Run(1);
        Press(KeyCode.F); J30CoopGiftTests.Run(4);
        Assert.True(player.Sleeping);
        // In the morning the player gets up and walks off.
        UIHandler.Instance.CompleteOvernightUI();
        J30CoopGiftTests.Run(1);
        player.transform.position = new Vector3(Spot.x - 2, Spot.y, 0);
        NPCAI shown = GameObject.Find("MelveLin Goodnight Lynn").GetComponent<NPCAI>();
        Assert.True(Vector2.Distance(shown.transform.position, Spot) > 3f);
        return shown;
    }

    [Fact]
    public void AfterANightTogetherAtHerHomeSheWalksBackToHerPlaceWhenThePlayerGetsUp()
    {
        NPCAI shown = NightAtHome();
        Vector2 last = shown.transform.position;
        for (int i = 0; i < 600 && shown != null; i++) { last = shown.transform.position; StandIn.Step(); }
        // At her place she is herself again: the bedside copy is gone.
        Assert.True(shown == null);
        Assert.True(Vector2.Distance(last, Spot) < 0.3f);
    }

    [Fact]
    public void WhenThePlayerLeavesTheHouseMidWalkSheKeepsWalkingWhileItIsUnloaded()
    {
        NPCAI shown = NightAtHome();
        Run(3);
        // On her way the player walks out of the house.
        ScenePortalManager.Instance.ChangeScene(Vector2.zero, "Farm", null, null, null);
        Run(1);
        Assert.Equal("Farm", ScenePortalManager.ActiveSceneName);
        Assert.True(shown != null);
        // She arrives at her place while the house is unloaded.
        Run(6);
        Assert.True(shown == null);
    }

    [Fact]
    public void AskedAtNightOrWithNoHomeRoutineTheSpousePlanIsRefusedWithItsReason()
    {
        NPCAI lynn = Ready();
        AssignHome(lynn);
        DayCycle.Instance.Time = new DateTime(1, 1, 2, 1, 0, 0);
        RightClick();
        Assert.Contains("Properties: Choose the spouse plan after waking up.", Notices());
        // By day, but her early-morning schedule no longer ends in a house.
        DayCycle.Instance.Time = new DateTime(1, 1, 2, 9, 0, 0);
        lynn.GetComponent<NPCWalkCycle>().npcPaths[0].paths[0].path[0].sceneToLoadString = "Town1";
        RightClick();
        Assert.Contains("Properties: Currently unsupported: this spouse's home routine.", Notices());
        Assert.Equal(new[] { "Talk", "Spend time off" }, lynn.InteractionPoint.interactionText);
    }

    [Fact]
    public void APlanTakesEffectTheNextDayAndTheBookRefusesBadDaysAndData()
    {
        var book = new SpouseTimeOffBook();
        var plan = new SpouseTimeOffPlan { Owner = Guid.NewGuid().ToString("N"), Spouse = "Lynn", Home = Guid.NewGuid().ToString("N") };
        book.Choose(plan, 3, true);
        Assert.Equal("Work tomorrow", plan.Label);
        Assert.False(book.Advance(3));
        Assert.False(plan.Active);
        Assert.True(book.Advance(4));
        Assert.True(SpouseTimeOffBook.Decode(book.Encode()).For(plan.Owner).Active);
        Assert.Throws<System.IO.InvalidDataException>(() => book.Choose(plan, 0, false));
        Assert.Throws<System.IO.InvalidDataException>(() => SpouseTimeOffBook.Decode(book.Encode().Append((byte)0).ToArray()));
    }

    [Fact]
    public void IndoorWalksAdvanceAlongTheRouteAndFurnitureIsJoinedByAFixedRoll()
    {
        // Two units at speed 2 take one second; the half second left over is handed back.
        var walk = new NpcReturnState { Phase = NpcReturnPhase.Walking, Home = new Vector2(2, 0), Route = new[] { new Vector2(2, 0) } };
        Assert.Equal(0.5, walk.Advance(1.5), 3);
        Assert.Equal(NpcReturnPhase.Arrived, walk.Phase);
        // Height counts 1/1.3; a talker holds her still.
        var up = new NpcReturnState { Phase = NpcReturnPhase.Walking, Speed = 1, Home = new Vector2(0, 1.3f), Route = new[] { new Vector2(0, 1.3f) } };
        up.Talker = Guid.NewGuid().ToString("N");
        Assert.Equal(0, up.Advance(1));
        up.Talker = "";
        Assert.Equal(0, up.Advance(1), 3);
        Assert.Equal(NpcReturnPhase.Arrived, up.Phase);
        // Choice 1 on day 4 rolls 5 (joins alone); on day 2 it rolls 71 (joins only her spouse).
        Assert.True(NpcFurniture.TryJoin(1, 4, false, false));
        Assert.False(NpcFurniture.TryJoin(1, 2, false, true));
        Assert.True(NpcFurniture.TryJoin(1, 2, true, false));
        Assert.True(NpcIndoorLayout.Contains(Spot));
        Assert.False(NpcIndoorLayout.Contains(new Vector2(100, 61.5f)));
    }
}
