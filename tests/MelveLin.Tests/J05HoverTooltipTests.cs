/*
 * Builds a small farm world for the hover tooltip and checks what it names. Helpers register items
 * by id, place decorations through GameManager as the game does, plant a carrot, and aim the mouse
 * at world points, sub-tiles or tile centres. Tests read the tooltip either from HoverRuntime's
 * private fields after frames run, or directly through ObjectReader.TryRead, which gives a reason
 * string when nothing is named. The helpers are internal static so other test classes reuse them.
 */
using System.Reflection;
using MelveLin;
using MemoryPack;
using PSS;
using UnityEngine;
using Wish;
using Xunit;
using static MelveLin.Tests.Play;

namespace MelveLin.Tests;

// J5: the hover tooltip names what is under the mouse, with its details.
public class J05HoverTooltipTests
{
    internal static void StartFarm()
    {
        PluginStartTests.Start();
        // A fresh game has no item names cached from an earlier test's database.
        ObjectReader.InvalidateCache();
        // Setting the camera at z -10 over the origin keeps WorldToScreenPoint in PointAt mapping
        // the farm's world coordinates onto the screen.
        Player.Instance.Camera.transform.position = new Vector3(0f, 0f, -10f);
    }

    internal static void Item(int id, string name, string help = "")
    {
        // Registering in Database lets the reader find the name and help text by id. Items may be
        // registered after placement, because the lookup happens when the tooltip reads.
        var item = ScriptableObject.CreateInstance<ItemData>();
        item.id = id; item.name = name; item.helpDescription = help;
        Database.Register(item);
    }

    // Places a copy of a fresh prefab at a sub-tile of the farm, as the game places an item.
    internal static T Place<T>(int id, Vector3Int at, object data = null) where T : Decoration
    {
        // Each call makes and registers a new prefab under the id. The data is serialized with
        // MemoryPack by its runtime type, and no data means null metadata.
        var prefab = new GameObject(typeof(T).Name).AddComponent<T>();
        prefab.id = id;
        GameManager.RegisterDecorationPrefab(id, prefab);
        byte[] meta = data == null ? null : MemoryPackSerializer.Serialize(data.GetType(), data);
        Decoration placed = null;
        // The callback captures the placed instance; if no callback fires, placed stays null and
        // the cast returns null.
        GameManager.Instance.SetDecorationSubTile(at, id, ScenePortalManager.ActiveSceneIndex, meta, false, true, false, false, false, 0, false, d => placed = d);
        return (T)placed;
    }

    internal static Crop PlantCarrot(Vector3Int at)
    {
        var seed = ScriptableObject.CreateInstance<SeedData>();
        // Seed 500 grows crop 501, so the tooltip names the crop "Carrot". With daysToGrow 4 and
        // daysGrown 1, the growth detail reads 3 days to mature.
        seed.id = 500; seed.name = "Carrot Seeds"; seed.cropId = 501; seed.daysToGrow = 4;
        Database.Register(seed);
        Item(501, "Carrot");
        return Place<Crop>(500, at, new CropData { seedId = 500, daysGrown = 1 });
    }

    /// <summary>
    /// Turns a world point into the screen position the mouse must sit at.
    /// </summary>
    internal static void PointAt(Vector3 world) => StandIn.MousePosition = Player.Instance.Camera.WorldToScreenPoint(world);

    // The sub-tile the tooltip picks under the mouse (six to a tile, a tile row √2 world units tall; the pointer sits 0.75 above what it names).
    internal static void PointAt(Vector3Int subTile) => PointAt(new Vector3(subTile.x / 6f, subTile.y / 6f * 1.41421354f + 0.75f, 0f));

    // The centre of a tile (rows √2 world units apart), with the pointer 0.75 above it.
    internal static void PointAtTile(int x, int y) => PointAt(new Vector3(x + 0.5f, (y + 0.5f) * 1.41421354f + 0.75f, 0f));

    /// <summary>
    /// Each Step runs one frame; the tooltip needs a few frames to pick up a new target.
    /// </summary>
    internal static void Frames(int count) { for (int i = 0; i < count; i++) StandIn.Step(); }

    /// <summary>
    /// Reads a private string field of the HoverRuntime through reflection; null means no chip is
    /// shown.
    /// </summary>
    internal static string Chip(string field) => (string)typeof(HoverRuntime).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)
        .GetValue(Object.FindObjectOfType<HoverRuntime>());

    static (string, string) Read()
    {
        // Calls the reader directly, with no frames, so a miss returns ObjectReader.LastStatus as
        // its reason.
        bool found = ObjectReader.TryRead(RuntimeHost.GetSettings(null), out string name, out string details);
        return found ? (name, details) : (null, ObjectReader.LastStatus);
    }

    static SpriteRenderer Visual(string name, Vector3 at, Transform parent = null)
    {
        var visual = new GameObject(name);
        if (parent != null) visual.transform.SetParent(parent, false);
        visual.transform.position = at;
        var renderer = visual.AddComponent<SpriteRenderer>();
        // A 24-pixel texture at 24 pixels per unit makes a one-unit sprite centred on the object's
        // position.
        renderer.sprite = Sprite.Create(new Texture2D(24, 24), new Rect(0, 0, 24, 24), new Vector2(0.5f, 0.5f), 24f);
        return renderer;
    }

    [Fact]
    public void HoveringACropShowsItsNameAndGrowthAndBackslashHidesAndShowsIt()
    {
        StartFarm();
        PlantCarrot(new Vector3Int(12, 6, 0));
        PointAt(new Vector3Int(12, 6, 0));
        Frames(6);
        Assert.Equal("Carrot", Chip("_objectName"));
        Assert.Equal("3 in-game days to mature", Chip("_details"));

        // Backslash hides the chip, and a second press brings it back.
        Press(KeyCode.Backslash);
        Frames(6);
        Assert.Null(Chip("_objectName"));
        Press(KeyCode.Backslash);
        Frames(6);
        Assert.Equal("Carrot", Chip("_objectName"));

        // A pointer off the window's edge shows nothing.
        StandIn.MousePosition = new Vector3(Screen.width, 10f, 0f);
        // Two frames are enough for the chip to clear.
        Frames(2);
        Assert.Null(Chip("_objectName"));
    }

    [Fact]
    public void PlacedTreesDestructiblesChestsAndTotemsAreNamedWithTheirDetails()
    {
        StartFarm();
        // Objects sit six sub-tiles, one tile, apart, so the pointer lands on only one at a time.
        Place<Wish.Tree>(600, new Vector3Int(0, 0, 0), new TreeData { stage = 3 });
        Item(600, "Oak Tree");
        Place<ForageTree>(601, new Vector3Int(6, 0, 0), new TreeData { stage = 3 });
        Item(601, "Apple Tree");
        Place<Rock>(602, new Vector3Int(12, 0, 0));
        Item(602, "Rock", "Breaks into <b>stone</b>.");
        Place<OneTimeChest>(603, new Vector3Int(18, 0, 0));
        Item(603, "Loot Chest", "Opens once.");
        Place<Scarecrow>(604, new Vector3Int(24, 0, 0));
        Item(604, "Scarecrow", "Guards crops\r\nin range.");

        PointAt(new Vector3Int(0, 0, 0));
        // TreeGrowth.Format's second argument separates a forage tree's growth text from a plain
        // tree's.
        Assert.Equal(("Oak Tree", TreeGrowth.Format(3, false, false)), Read());
        PointAt(new Vector3Int(6, 0, 0));
        Assert.Equal(("Apple Tree", TreeGrowth.Format(3, true, false)), Read());
        Assert.NotEqual(TreeGrowth.Format(3, false, false), TreeGrowth.Format(3, true, false));
        PointAt(new Vector3Int(12, 0, 0));
        // The reader strips the rich-text tag from the help text. It names the OneTimeChest
        // "Chest" over its item name and turns CRLF into LF.
        Assert.Equal(("Rock", "Breaks into stone."), Read());
        PointAt(new Vector3Int(18, 0, 0));
        Assert.Equal(("Chest", "Opens once."), Read());
        PointAt(new Vector3Int(24, 0, 0));
        Assert.Equal(("Scarecrow", "Guards crops\nin range."), Read());
    }

    // The scene's own objects: an NPC, a building, interior walls, floors and furniture, and scenery.
    static void BuildScene()
    {
        // The NPC is registered with NPCManager; the roof takes its name from its parent, "General
        // Store".
        var anne = Visual("Anne", new Vector3(-6f, -3f, 0f)).gameObject.AddComponent<NPCAI>();
        NPCManager.Instance.AddNPC(anne);
        Visual("Roof", new Vector3(-4f, -3f, 0f), new GameObject("General Store").transform);
        // Walls and floors are named by their component, giving "Interior Wall" and "Interior
        // Flooring", not by the object's own name.
        Visual("Wallpaper", new Vector3(-2f, -3f, 0f)).gameObject.AddComponent<Wall>();
        Visual("Planks", new Vector3(0f, -3f, 0f)).gameObject.AddComponent<Floor>();
        Visual("Oak Chair", new Vector3(2f, -3f, 0f));
        Visual("Waterfall", new Vector3(4f, -3f, 0f));
        // The scene walk takes its next pass two seconds after the last one.
        Frames(200);
    }

    /// <summary>
    /// Marks the current scene as an interior in the game's scene settings; the chair is read only
    /// after this.
    /// </summary>
    static void Inside(bool inside) => SceneSettingsManager.Instance.sceneDictionary[ScenePortalManager.ActiveSceneIndex] = new SceneSettings { interior = inside };

    [Fact]
    public void NpcsBuildingsInteriorsAndSceneryAreNamedFromTheScene()
    {
        StartFarm();
        SettingsState settings = RuntimeHost.GetSettings(null);
        // Houses and Environment, plus the Water scene group, must be on for the building and the
        // waterfall to be named.
        settings.SetCategory(TooltipCategory.Houses | TooltipCategory.Environment, true);
        settings.SetSceneGroup(SceneGroup.Water, true);
        BuildScene();
        PointAt(new Vector3(-6f, -3f, 0f));
        Assert.Equal(("Anne", null), Read());
        PointAt(new Vector3(-4f, -3f, 0f));
        Assert.Equal(("General Store", null), Read());
        PointAt(new Vector3(-2f, -3f, 0f));
        Assert.Equal(("Interior Wall", null), Read());
        PointAt(new Vector3(0f, -3f, 0f));
        Assert.Equal(("Interior Flooring", null), Read());
        PointAt(new Vector3(4f, -3f, 0f));
        Assert.Equal(("Waterfall", null), Read());
        Inside(true);
        PointAt(new Vector3(2f, -3f, 0f));
        Assert.Equal(("Oak Chair", null), Read());
    }

    [Fact]
    public void DisabledCategoriesCropTypesSectionsAndGroupsAndEmptyGroundShowNoChip()
    {
        StartFarm();
        SettingsState settings = RuntimeHost.GetSettings(null);
        PlantCarrot(new Vector3Int(12, 6, 0));
        BuildScene();
        PointAt(new Vector3Int(12, 6, 0));
        // Each disabled filter reports its own reason, checked here for the crop, its category,
        // NPCs, wall sections and scene groups.
        settings.SetCrop(500, false);
        Assert.Equal((null, "crop type disabled"), Read());
        settings.SetCrop(500, true);
        settings.SetCategory(TooltipCategory.Crops, false);
        Assert.Equal((null, "object category disabled"), Read());

        PointAt(new Vector3(-6f, -3f, 0f));
        settings.SetCategory(TooltipCategory.Npcs, false);
        Assert.Equal((null, "NPC category disabled"), Read());
        PointAt(new Vector3(-2f, -3f, 0f));
        settings.SetInterior(InteriorSection.Walls, false);
        Assert.Equal((null, "scene target category disabled"), Read());
        // Environment is on, but the water group is not.
        settings.SetCategory(TooltipCategory.Environment, true);
        PointAt(new Vector3(4f, -3f, 0f));
        Assert.Equal((null, "scene target category disabled"), Read());

        PointAt(new Vector3(6f, 4f, 0f));
        // A point with nothing under it gives the reader's no-target reason.
        Assert.Equal((null, "no object or NPC under mouse"), Read());
    }
}
