/*
 * Places a scarecrow whose item's Placeable carries a range sprite and a preview offset, then
 * hovers it. The test checks HoverRuntime's "Totem Range" child: its position, its scale, its
 * sprite, and the inner renderer's offset. Also shows the overlay gone when the setting is off or
 * the placed totem's range differs from the item's.
 */
using MelveLin;
using UnityEngine;
using Wish;
using Xunit;
using static MelveLin.Tests.J05HoverTooltipTests;

namespace MelveLin.Tests;

// J7: hovering a placed totem shows the game's placement-range sprite over it.
public class J07TotemRangeTests
{
    /// <summary>
    /// 96 pixels at 24 pixels per unit gives a sprite 4 world units square.
    /// </summary>
    static Sprite RangeSprite() => Sprite.Create(new Texture2D(96, 96), new Rect(0, 0, 96, 96), new Vector2(0.5f, 0.5f), 24f);

    // A scarecrow item whose placeable carries the range sprite, placed at sub-tile (24, 6).
    static Scarecrow PlaceTotem(Sprite range)
    {
        var placeable = new GameObject("Scarecrow Placeable").AddComponent<Placeable>();
        // The secondary preview sprite is the range image, and previewOffset moves the overlay.
        placeable._secondaryPreviewSprite = range;
        placeable.previewOffset = new Vector2(0.5f, 0.25f);
        placeable.Decoration = new GameObject("Scarecrow").AddComponent<Scarecrow>();
        var item = ScriptableObject.CreateInstance<ItemData>();
        item.id = 604; item.name = "Scarecrow"; item.useItem = placeable;
        PSS.Database.Register(item);
        return Place<Scarecrow>(604, new Vector3Int(24, 6, 0));
    }

    static Transform Overlay() => Object.FindObjectOfType<HoverRuntime>().transform.Find("Brivaria QoL Totem Range");

    [Fact]
    public void HoveringAPlacedTotemShowsItsRangeSpriteUntilTheMouseLeaves()
    {
        StartFarm();
        Sprite range = RangeSprite();
        PlaceTotem(range);
        PointAt(new Vector3Int(24, 6, 0));
        Frames(6);
        Transform overlay = Overlay();
        Assert.True(overlay.gameObject.activeSelf);
        // For sub-tile (24, 6): x is 24/6 + 0.5 = 4.5; y is 1 × 1.4142135 − 6 + 0.25 ≈ −4.336; z
        // is −6. The preview offset is added to the sub-tile's world point.
        Assert.Equal(new Vector3(24 / 6f + 0.5f, 6 / 6f * 1.4142135f - 6f + 0.25f, -6f), overlay.position);
        Assert.Equal(Vector3.one, overlay.localScale);
        var renderer = overlay.GetComponentInChildren<SpriteRenderer>();
        Assert.Same(range, renderer.sprite);
        // The inner renderer sits at the negated preview offset, cancelling it inside the moved
        // parent.
        Assert.Equal(new Vector3(-0.5f, -0.25f, 0f), renderer.transform.localPosition);

        PointAt(new Vector3Int(60, 6, 0));
        Frames(6);
        Assert.False(overlay.gameObject.activeSelf);
    }

    [Fact]
    public void TheSettingOffOrATotemWithAnotherRangeShowsNoRange()
    {
        StartFarm();
        Scarecrow totem = PlaceTotem(RangeSprite());
        PointAt(new Vector3Int(24, 6, 0));
        Frames(6);
        // One frame with the setting off is enough to hide the overlay.
        RuntimeHost.GetSettings(null).TotemRangeEnabled = false;
        Frames(1);
        Assert.False(Overlay().gameObject.activeSelf);

        // The item's sprite is for the item's own range; a totem that differs gets none.
        RuntimeHost.GetSettings(null).TotemRangeEnabled = true;
        // Changing only the placed totem's range is enough to keep the overlay hidden, with the
        // setting back on.
        totem.range = 3;
        Frames(6);
        Assert.False(Overlay().gameObject.activeSelf);
    }
}
