using System;
using System.IO;
using BepInEx;
using PSS;
using UnityEngine;
using Wish;

namespace MelveLin.Host;

/// <summary>
/// Does the loader's part: stands up the stand-in game (a scene with a player, the game's managers and its
/// item database), then loads the plug-in the way the loader does, and runs frames.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        string folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "melvelin-host");
        StartGame(folder);
        LoadPlugin();
        // Five seconds of game time at 60 frames a second.
        for (int frame = 0; frame < 300; frame++) StandIn.Step();
        Console.WriteLine("Host: ran 300 frames in scene '" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + "'.");
        return 0;
    }

    /// <summary>The stand-in game as the plug-in finds it: a farm scene, the managers (effects, mail, quests and the overnight updater among them) and prefabs, a whole player and a camera.</summary>
    public static Player StartGame(string folder)
    {
        StandIn.Reset();
        Directory.CreateDirectory(folder);
        Paths.SetConfigPath(Path.Combine(folder, "config"));
        SaveLoadingSystem.SaveRoot = Path.Combine(folder, "saves");
        StandIn.SetBuildScenes("MainMenu", "2playerfarm", "Town10", "Townhall", "EventCenter", "BirthdayTavern", "Tier3House");
        StandIn.LoadScene("2playerfarm");
        var game = new GameObject("Game");
        UnityEngine.Object.DontDestroyOnLoad(game);
        game.AddComponent<Database>();
        game.AddComponent<GameManager>();
        game.AddComponent<GameSave>().CurrentSave = new GameSaveData { fileName = "Host.save" };
        game.AddComponent<DayCycle>();
        game.AddComponent<TileManager>();
        game.AddComponent<ScenePortalManager>();
        ScenePortalManager.SetActiveScene(1, "2playerfarm");
        game.AddComponent<NPCManager>();
        game.AddComponent<UIHandler>();
        game.AddComponent<NotificationStack>();
        game.AddComponent<ItemInfoDatabase>();
        game.AddComponent<QuestTracker>();
        game.AddComponent<AudioManager>();
        game.AddComponent<ChatWindow>();
        new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
        game.AddComponent<SceneSettingsManager>();
        game.AddComponent<DialogueController>();
        game.AddComponent<ParticleManager>();
        game.AddComponent<MailManager>();
        game.AddComponent<QuestManager>();
        game.AddComponent<DecorationUpdater>();
        // The prefabs lie outside the scene: each is active itself, kept under a holder that shows nothing.
        var assets = new GameObject("Prefab assets");
        assets.SetActive(false);
        assets.transform.SetParent(game.transform, false);
        var selection = new GameObject("Selection");
        selection.transform.SetParent(assets.transform, false);
        // The selection sprite's material carries the blend properties of the game's sprite material.
        var material = new Material(Shader.Find("Sprites/Default"));
        foreach (string property in new[] { "_SrcBlend", "_DstBlend", "_ZWrite" }) material.SetFloat(property, 1f);
        selection.AddComponent<SpriteRenderer>().sharedMaterial = material;
        var icon = new GameObject("ItemIcon");
        icon.transform.SetParent(assets.transform, false);
        var prefabs = game.AddComponent<Prefabs>();
        prefabs.Selection = selection;
        prefabs.ItemIcon = icon.AddComponent<ItemIcon>();
        var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        camera.orthographic = true;
        var player = new GameObject("Player").AddComponent<Player>();
        var axe = ScriptableObject.CreateInstance<ItemData>();
        axe.id = 3000;
        axe.name = "Axe";
        Database.Register(axe);
        return player;
    }

    /// <summary>What the loader does: an object with the plug-in component, so its Awake runs.</summary>
    public static Plugin LoadPlugin()
    {
        var loader = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(loader);
        return loader.AddComponent<Plugin>();
    }
}
