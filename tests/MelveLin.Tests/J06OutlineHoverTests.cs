/*
 * Checks the game-style outline drawn around what the mouse hovers. OutlineHoverRuntime keeps
 * named children: one copies a placed object's sprite mesh, and a silhouette covers characters.
 * Frames switch these on or off as the target changes. Tests cover a chest, an NPC, and a remote
 * player listed on BedRuntime's roster, along with the setting and the tooltip toggle.
 */
using System.Reflection;
using MelveLin;
using UnityEngine;
using Wish;
using Xunit;
using static MelveLin.Tests.J05HoverTooltipTests;
using static MelveLin.Tests.Play;

namespace MelveLin.Tests;

// J6: the hovered object or NPC gets the game's outline.
public class J06OutlineHoverTests
{
    // Outline Hover switched on.
    static SettingsState Outlines()
    {
        // Every test starts from a fresh farm with Outline Hover on.
        StartFarm();
        SettingsState settings = RuntimeHost.GetSettings(null);
        settings.OutlineHoverEnabled = true;
        return settings;
    }

    static Sprite Art() => Sprite.Create(new Texture2D(24, 24), new Rect(0, 0, 24, 24), new Vector2(0.5f, 0.5f), 24f);

    // A sprite mesh under `parent`, as the game draws objects and characters.
    static MeshGenerator Mesh(Transform parent)
    {
        // The mesh sits on a child object. Its one square spans the 24 by 24 sprite, and the
        // filter and renderer exist before GenerateMesh builds the mesh.
        var body = new GameObject("Body");
        body.transform.SetParent(parent, false);
        var mesh = body.AddComponent<MeshGenerator>();
        mesh.sprite = Art();
        mesh.Squares.Add(new Square { BotRight = new Vector3(24f, 0f, 0f), TopLeft = new Vector3(0f, 24f, 0f), TopRight = new Vector3(24f, 24f, 0f) });
        body.AddComponent<MeshFilter>();
        body.AddComponent<MeshRenderer>();
        mesh.GenerateMesh();
        return mesh;
    }

    /// <summary>
    /// Finds a named child of the runtime; null until that outline has been made.
    /// </summary>
    static Transform Outline(string name) => Object.FindObjectOfType<OutlineHoverRuntime>().transform.Find(name);

    [Fact]
    public void TheHoveredChestGetsTheOutlineUntilTheMouseLeaves()
    {
        Outlines();
        Chest chest = Place<Chest>(700, new Vector3Int(12, 6, 0));
        MeshGenerator source = Mesh(chest.transform);
        PointAt(new Vector3Int(12, 6, 0));
        Frames(6);
        Transform outline = Outline("Brivaria QoL Outline Hover");
        Assert.True(outline.gameObject.activeSelf);
        // Same instance, not equal: the outline reuses the source's sprite and Squares list
        // instead of copying them.
        Assert.Same(source.sprite, outline.GetComponent<MeshGenerator>().sprite);
        Assert.Same(source.Squares, outline.GetComponent<MeshGenerator>().Squares);

        // Sub-tile (60, 6) is far from the chest, so the outline goes off.
        PointAt(new Vector3Int(60, 6, 0));
        Frames(6);
        Assert.False(outline.gameObject.activeSelf);
    }

    [Fact]
    public void AnNpcIsOutlinedAndTheSettingOrAHiddenTooltipRemovesTheOutline()
    {
        SettingsState settings = Outlines();
        var npc = new GameObject("Anne");
        // The NPC gets both a SpriteRenderer and a sprite mesh, as the game's characters have.
        npc.transform.position = new Vector3(-3f, -2f, 0f);
        npc.AddComponent<SpriteRenderer>().sprite = Art();
        Mesh(npc.transform);
        NPCManager.Instance.AddNPC(npc.AddComponent<NPCAI>());
        PointAt(new Vector3(-3f, -2f, 0f));
        Frames(6);
        Transform silhouette = Outline("MelveLin Character Silhouette");
        Assert.True(silhouette.gameObject.activeSelf);

        // One frame clears the silhouette after the setting goes off; turning it back on brings it
        // back within six.
        settings.OutlineHoverEnabled = false;
        Frames(1);
        Assert.False(silhouette.gameObject.activeSelf);
        settings.OutlineHoverEnabled = true;
        Frames(6);
        Assert.True(silhouette.gameObject.activeSelf);

        // Hiding the tooltip takes the silhouette down at once, with no frame run, and it stays
        // down while hidden.
        Press(KeyCode.Backslash);
        Assert.False(silhouette.gameObject.activeSelf);
        Frames(6);
        Assert.False(silhouette.gameObject.activeSelf);
    }

    [Fact]
    public void AnotherPlayerOnThePartnershipRosterUnderTheMouseIsOutlined()
    {
        Outlines();
        var other = new GameObject("Other Player");
        other.transform.position = new Vector3(3f, -2f, 0f);
        var remote = other.AddComponent<Player>();
        remote.IsOwner = false;
        // The remote player's sprite and mesh go under its AnimationLayers object, where the
        // outline looks for a player's body.
        GameObject layers = remote.AnimationLayers.gameObject;
        layers.AddComponent<SpriteRenderer>().sprite = Art();
        Mesh(layers.transform);
        var net = other.AddComponent<NetworkGamePlayer>();
        net.player = remote;
        // The player is marked as being in the current scene.
        net.scene = ScenePortalManager.ActiveSceneIndex;
        Mirror.NetworkServer.StartHost();
        try
        {
            // Adding the player to a remote connection gives it the NetworkIdentity netId the
            // roster row refers to.
            Mirror.NetworkServer.AddPlayerForConnection(Mirror.NetworkServer.AddRemoteConnection(), other);
            Frames(1);
            // The roster the host's partnership packet gives every player (not sent here).
            var roster = (System.Collections.Generic.List<LifePlayerRow>)typeof(BedRuntime)
                .GetField("_lifeRoster", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(BedRuntime.Instance);
            // The roster is a private list, so the row is added through reflection and matched to
            // the player by NetId.
            roster.Add(new LifePlayerRow { Owner = "peer", Name = "Bo", NetId = other.GetComponent<Mirror.NetworkIdentity>().netId });

            PointAt(new Vector3(3f, -2f, 0f));
            Frames(6);
            Assert.True(Outline("MelveLin Character Silhouette").gameObject.activeSelf);
            // Moving the pointer off the player takes the silhouette away.
            PointAt(new Vector3(-6f, 4f, 0f));
            Frames(6);
            Assert.False(Outline("MelveLin Character Silhouette").gameObject.activeSelf);
        }
        finally { Mirror.NetworkServer.StopHost(); }
    }
}
