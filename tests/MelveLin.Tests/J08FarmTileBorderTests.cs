using System.Reflection;
using MelveLin;
using UnityEngine;
using Wish;
using Xunit;
using static MelveLin.Tests.J05HoverTooltipTests;
using static MelveLin.Tests.Play;

namespace MelveLin.Tests;

// J8: the farm tile under the mouse is outlined at any distance and the held tool's marker tinted.
public class J08FarmTileBorderTests
{
    static readonly BorderTint Red = new BorderTint(1f, 0f, 0f, 1f);

    // The game's selection prefab, a player holding a hoe, and the border on with red tints.
    static SettingsState Farm()
    {
        StartFarm();
        var hoe = ScriptableObject.CreateInstance<ItemData>();
        hoe.id = 3001; hoe.name = "Hoe"; hoe.useItem = new GameObject("Hoe").AddComponent<Hoe>();
        PSS.Database.Register(hoe);
        Player.Instance.SetUseItem(3001, 0, true);
        SettingsState settings = RuntimeHost.GetSettings(null);
        settings.BorderEnabled = true;
        settings.MouseBorderTint = Red;
        settings.ToolBorderTint = Red;
        return settings;
    }

    static Transform Marker() => Object.FindObjectOfType<PlotBorderRuntime>().transform.Find("Brivaria QoL Native Plot Selection");

    // The marker the held tool draws at its target (a private field of the tool, as the plug-in reads it).
    static SpriteRenderer ToolMarker() => ((GameObject)typeof(Tool).GetField("_selection", BindingFlags.NonPublic | BindingFlags.Instance)
        .GetValue(Player.Instance.UseItem)).GetComponent<SpriteRenderer>();

    [Fact]
    public void AFarmableTileFarFromThePlayerIsOutlinedAndTheToolMarkerTinted()
    {
        Farm();
        GameManager.Instance.SetFarmable(new Vector2Int(6, 2), true);
        PointAtTile(6, 2);
        Frames(1);
        Transform marker = Marker();
        Assert.True(marker.gameObject.activeSelf);
        Assert.Equal(new Vector3(6.5f, 2.5f * 1.41421354f - 0.25f, -0.25f), marker.position);
        // The game's selection material has a colour, so the marker is tinted through its renderer's property block.
        var block = new MaterialPropertyBlock();
        marker.GetComponent<SpriteRenderer>().GetPropertyBlock(block);
        Assert.Equal(Color.red, block.GetColor(Shader.PropertyToID("_Color")));
        Assert.Equal(Color.red, ToolMarker().color);

        // Off the farm plot the marker goes; the tool keeps its tint.
        PointAtTile(1, 2);
        Frames(1);
        Assert.False(marker.gameObject.activeSelf);
        Assert.Equal(Color.red, ToolMarker().color);
    }

    [Fact]
    public void HoedTilesAndCropsAreOutlinedOtherObjectsAndTheTogglesHideIt()
    {
        SettingsState settings = Farm();
        TileManager.Instance.SetTile(new Vector2Int(2, 1), 2);
        PointAtTile(2, 1);
        Frames(1);
        Assert.True(Marker().gameObject.activeSelf);

        PlantCarrot(new Vector3Int(30, 12, 0));
        PointAt(new Vector3Int(30, 12, 0));
        Frames(1);
        Assert.True(Marker().gameObject.activeSelf);

        // The tooltip toggle hides the border and restores the tool's own colour.
        Press(KeyCode.Backslash);
        Assert.False(Marker().gameObject.activeSelf);
        Assert.Equal(Color.white, ToolMarker().color);
        Press(KeyCode.Backslash);
        Assert.True(Marker().gameObject.activeSelf);
        settings.BorderEnabled = false;
        Frames(1);
        Assert.False(Marker().gameObject.activeSelf);

        // A placed object other than a crop on a farmable tile is not a plot.
        settings.BorderEnabled = true;
        GameManager.Instance.SetFarmable(new Vector2Int(4, 0), true);
        Place<Rock>(602, new Vector3Int(24, 0, 0));
        PointAt(new Vector3Int(24, 0, 0));
        Frames(1);
        Assert.False(Marker().gameObject.activeSelf);
    }
}
