using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using MelveLin;
using UnityEngine;
using Wish;
using Xunit;

// The engine and game stand-ins are process-wide, as the game is: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveLin.Tests;

// The start: Plugin.Awake, as the loader runs it, brings up every feature and its patches.
public class PluginStartTests
{
    // A world as the loader leaves it after one frame: the settings window has opened by itself.
    internal static void Load()
    {
        string folder = Path.Combine(Path.GetTempPath(), "melvelin-tests-" + Guid.NewGuid().ToString("N"));
        Host.Program.StartGame(folder);
        Host.Program.LoadPlugin();
        StandIn.Step();
    }

    // ...and the player has closed it.
    internal static void Start() { Load(); Play.Press(KeyCode.Insert); }

    [Fact]
    public void AwakeStartsEveryFeatureAndInstallsItsPatches()
    {
        Start();
        Type[] features =
        {
            typeof(HoverRuntime), typeof(ModVersionBanner), typeof(ChatNotifications), typeof(PerformanceCaptureRuntime),
            typeof(SittingRuntime), typeof(BedRuntime), typeof(AutomationRuntime), typeof(StoragePickupRuntime),
            typeof(StashTabsRuntime), typeof(HardwareStoreSearch), typeof(MapFastTravel), typeof(BarnFlooringRuntime),
            typeof(OutlineHoverRuntime), typeof(PlotPlannerRuntime), typeof(PlotBorderRuntime), typeof(ActionRuntime),
            typeof(CharacterInteractionOutline),
        };
        foreach (Type feature in features)
            Assert.True(UnityEngine.Object.FindObjectOfType(feature) != null, feature.Name + " is missing");

        string[] patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToArray();
        string[] expected =
        {
            // J10, J11, J12: actions, moving while acting, the stack splitter.
            "PlayerInput.GetButtonDown", "PlayerInput.GetAxis", "Player.HandleInput", "ItemIcon.ClickIcon", "ItemIcon.LateUpdate",
            // J13-J17: chest tabs, affinity routing, crafting from tabs, the recovery copy.
            "Chest.Interact", "Chest.EndInteract", "Chest.SaveMeta", "UIHandler.CloseExternalUI", "GameSave.SaveGame",
            "ItemIcon.MoveBetweenActionBar", "DecorationUpdater.AddItem", "CraftingTable.get_allInventories", "CraftingTable.Craft",
            "GameSave.LoadGame", "SaveLoadingSystem.WriteCharacterToFile",
            // J18: moveable storage.
            "Database.ValidID", "Player.SetUseItem", "Placeable.PlaceDecoration", "Inventory.CanAcceptItem", "Pickup.Spawn",
            "NetworkWorld.DeleteDecoration", "NormalItem.SellPrice",
            // J19, J20: links and collection.
            "CraftingTable.Interact", "CraftingTable.get_Breakable", "GameManager.DeleteObjectSubTile", "Notification.SetupNotification",
            // J21-J23: store search, fast travel, barn flooring.
            "UIHandler.OpenUI", "ShopUI.OpenUI", "Shop.ResetShop", "Map.OpenLocation", "BarnInterior.Initialize",
            // J25-J29: sitting, beds, rest, partners.
            "FishingRod.Action", "CatenaryLineRenderer.UpdateLine", "Player.StartSleep", "Bed.OnTriggerExit2D", "Bed.Interact",
            "DayCycle.DayEnd", "UIHandler.ShowOvernightUI", "SettingsUI.Start", "PlayerAnimationLayers.LateUpdate",
            // J30-J33: gifts, weddings, birthdays.
            "PlayerInventory.GiveGift", "MailManager.GetMail", "MarriageCutscene.Initialize", "Cutscene.Begin", "QuestTracker.Update",
            "SunHavenTownQuestManager.SpawnBernardWedding", "PlayerBirthdayController.Initialize", "ScenePortalManager.ChangeScene",
            // J34-J37: properties, spouse days off and bedtime, dialogue.
            "ScenePortalSpot.InteractWithPortal", "Decoration.OnPlaced", "PlayerHouse.SetSpouse", "NPCManager.SetNPCPath",
            "AI.HandleAI", "NPCAI.Interact", "ScenePortalManager.UnloadScene", "LocalizedDialogueTree.Talk",
            "MarriageOvernightCutscene.PickOneLiner", "DialogueController.PushDialogue",
        };
        foreach (string method in expected)
            Assert.Contains(method, patched);
    }
}

// The player's input and the passing of time, as the job tests give them.
internal static class Play
{
    internal static void Run(float seconds) { for (int i = 0; i < seconds * 60; i++) StandIn.Step(); }
    internal static void Press(KeyCode key) { StandIn.SetKey(key, true); StandIn.Step(); StandIn.SetKey(key, false); StandIn.Step(); }
    internal static IEnumerable<string> Notices() => NotificationStack.Instance.Notifications.Where(n => n != null).Select(n => n.Text);
}
