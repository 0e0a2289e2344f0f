// Stand-in for the game's placed world objects (Decoration and its kinds, and the data they keep); not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MemoryPack;
using UnityEngine;

namespace Wish
{
    // Something placed on the world's tile grid of a scene, kept in the save by position.
    public class Decoration : Entity
    {
        public int id;
        public string decorationName = "";
        public int variation;
        public int sceneID;
        public byte[] meta;
        public Placeable placeable;
        public bool placeableAsRug, placeableInWater, placeableOnTables, placeableOnWalls;
        // Footprint in tiles, per variation (variations past the list use `size`).
        public Vector2Int size = new Vector2Int(1, 1);
        public List<Vector2Int> variationSizes = new List<Vector2Int>();
        [SerializeField] private bool _isPrePlaced;

        public bool Placed { get; internal set; }
        public bool IsPrePlaced { get => _isPrePlaced; set => _isPrePlaced = value; }
        public Vector3Int Position { get; internal set; }
        public Vector2Int Size => VariationSize(variation);
        public virtual bool Breakable => !IsPrePlaced;

        public Vector2Int VariationSize(int variation)
            => variation >= 0 && variation < variationSizes.Count ? variationSizes[variation] : size;

        // Called once the object sits in the world at its position.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnPlaced() { Placed = true; }

        internal void PlaceAt(Vector3Int position, int scene, int variation, byte[] meta)
        {
            Position = position; sceneID = scene; this.variation = variation;
            // Six sub-tiles to a tile; world y runs √2 longer than tile y; z is the height.
            transform.position = new Vector3(position.x / 6f, position.y / 6f * 1.41421354f, position.z / 6f);
            if (meta != null) ReceiveMeta(meta);
        }

        // Applies saved bytes to the object's own state; kinds with state override it.
        internal virtual void ReceiveMeta(byte[] bytes) { meta = bytes; }

        // Game hours since the calendar's start: each day has 24, each season 28 days, each year 4 seasons.
        private static float TimeFromDate(DateTime date)
        {
            int days = (date.Year - 1) * 112 + (date.Month - 1) * 28 + (date.Day - 1);
            return days * 24f + date.Hour + date.Minute / 60f + date.Second / 3600f;
        }
        internal static float Now => DayCycle.Instance != null ? TimeFromDate(DayCycle.Instance.Time) : 0f;
    }

    public class RotatableDecoration : Decoration { public int rotation; }
    public class Floor : Decoration { }
    public class Wall : Decoration { }
    public class Table : Decoration { }
    public class Sign : Decoration { public string text = ""; }
    public class Building : Decoration { }
    public class Shed : Building { }
    public class Minecart : Decoration { }
    public class Cart : Decoration { }
    public class DecorativeTree : Decoration { }
    public class BeeHiveBox : Decoration { public int honey; }

    // A world object that can be broken down with a tool; Dying while it breaks.
    public class DestructibleDecoration : Decoration
    {
        public float health = 3f;
        public bool Dying { get; protected set; }
        public void Hit(float damage) { if (Dying) return; health -= damage; if (health <= 0f) Dying = true; }
    }
    public class Rock : DestructibleDecoration { }
    public class Wood : DestructibleDecoration { }

    [MemoryPackable]
    public partial class TreeData
    {
        public int stage;
        public bool fallen;
        public float health = 5f;
    }

    public class Tree : DestructibleDecoration
    {
        public TreeData data = new TreeData();
        public bool FallingOver { get; protected set; }
        public void Fell() { FallingOver = true; data.fallen = true; }
        internal override void ReceiveMeta(byte[] bytes)
        {
            base.ReceiveMeta(bytes);
            if (bytes != null && bytes.Length > 0) data = MemoryPackSerializer.Deserialize<TreeData>(bytes) ?? data;
        }
    }
    // A fruit tree: not a Tree (the plug-in tells the two apart), with the same growth data.
    public class ForageTree : Decoration
    {
        public TreeData data = new TreeData();
        internal override void ReceiveMeta(byte[] bytes)
        {
            base.ReceiveMeta(bytes);
            if (bytes != null && bytes.Length > 0) data = MemoryPackSerializer.Deserialize<TreeData>(bytes) ?? data;
        }
    }

    [MemoryPackable]
    public partial class CropData
    {
        public int seedId;
        public int stage;
        public bool watered, dead, stolen;
        public int daysGrown;
    }

    public class Crop : Decoration
    {
        public CropData data = new CropData();
        public SeedData SeedData { get; set; }
        public ItemData _cropItem;
        internal override void ReceiveMeta(byte[] bytes)
        {
            base.ReceiveMeta(bytes);
            if (bytes != null && bytes.Length > 0) data = MemoryPackSerializer.Deserialize<CropData>(bytes) ?? data;
            if (data != null && data.seedId != 0) SeedData = PSS.Database.Peek<SeedData>(data.seedId);
            if (SeedData != null && SeedData.cropId != 0) _cropItem = PSS.Database.Peek<ItemData>(SeedData.cropId);
        }
    }

    // A totem that guards the crops within `range` tiles.
    public class Scarecrow : Decoration
    {
        public int range = 8;
    }
}
