// Stand-in for the game's world manager (GameManager: decorations on the sub-tile grid) and NetworkWorld; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Wish
{
    // Keeps the decorations of the active scene on the sub-tile grid (6 sub-tiles per tile) and
    // mirrors them into the save. Prefabs to place by item id are registered by the host or a test.
    public class GameManager : SingletonBehaviour<GameManager>
    {
        public static bool Multiplayer;
        public static bool Host = true;
        public static bool SceneTransitioning;
        // Raised with (position, size, scene) when a decoration is placed or removed.
        public static Action<Vector3Int, Vector2Int, short> onDecorationCreated;
        public static Action<Vector3Int, Vector2Int, short> onDecorationDeleted;

        private static readonly Dictionary<int, Decoration> prefabs = new Dictionary<int, Decoration>();
        // Sub-tile -> the decoration covering it (several sub-tiles share one).
        private readonly Dictionary<Vector3Int, Decoration> _subTiles = new Dictionary<Vector3Int, Decoration>();
        private readonly HashSet<Vector2Int> _water = new HashSet<Vector2Int>();
        private readonly HashSet<Vector2Int> _farmable = new HashSet<Vector2Int>();

        // Host/test helper: the prefab that placing item `id` copies.
        public static void RegisterDecorationPrefab(int id, Decoration prefab) => prefabs[id] = prefab;
        internal static Decoration PrefabFor(int id) => prefabs.TryGetValue(id, out Decoration p) ? p : null;

        // Host/test helper: marks tiles as water or farmable ground.
        public void SetWater(Vector2Int tile, bool water) { if (water) _water.Add(tile); else _water.Remove(tile); }
        public void SetFarmable(Vector2Int tile, bool farmable) { if (farmable) _farmable.Add(tile); else _farmable.Remove(tile); }

        // The height (z, world units) to draw something at this point: that of the highest decoration placed there.
        public float Depth(Vector2 position, bool ignoreDecorations)
        {
            if (ignoreDecorations) return 0f;
            int x = Mathf.FloorToInt(position.x * 6f), y = Mathf.FloorToInt(position.y / 1.41421354f * 6f);
            for (int z = sbyte.MaxValue; z >= sbyte.MinValue; z--)
                if (_subTiles.TryGetValue(new Vector3Int(x, y, z), out Decoration d) && d != null) return z / 6f;
            return 0f;
        }

        public bool HasWater(Vector2Int tile) => _water.Contains(tile);
        public bool IsFarmableDataTile(Vector2Int tile) => _farmable.Contains(tile);

        // The decoration that covers this sub-tile: at its height z, else the highest one there.
        public Decoration GetObjectSubTile(Vector3Int position)
        {
            if (_subTiles.TryGetValue(position, out Decoration d) && d != null) return d;
            for (int z = sbyte.MaxValue; z >= sbyte.MinValue; z--)
                if (_subTiles.TryGetValue(new Vector3Int(position.x, position.y, z), out d) && d != null) return d;
            return null;
        }

        private IEnumerable<Vector3Int> Cells(Vector3Int origin, Vector2Int size)
        {
            for (int x = 0; x < Math.Max(1, size.x); x++)
                for (int y = 0; y < Math.Max(1, size.y); y++)
                    yield return new Vector3Int(origin.x + x, origin.y + y, origin.z);
        }

        // Whether the footprint is blocked; `valid` is set to the opposite. `position` is the spot checked.
        public bool InvalidDecorationPlacement(ref Vector3Int position, Decoration decoration, int variation, bool ignoreSelf, bool ignorePlayer, ref bool valid, bool checkSubTiles)
        {
            bool blocked = decoration == null;
            if (!blocked)
                foreach (Vector3Int cell in Cells(position, decoration.VariationSize(variation)))
                    if (_subTiles.TryGetValue(cell, out Decoration there) && there != null && !(ignoreSelf && there == decoration)) { blocked = true; break; }
            valid = !blocked;
            return blocked;
        }

        // Places a copy of the prefab; returns it, or null when the spot is taken. `height` is the z it sits at.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Decoration SetDecorationSubTile(Vector3Int position, Decoration decoration, byte variation, out int height, bool sendToNetwork = true, bool saveToWorld = true, bool playSound = true, bool fromPlayer = true)
        {
            height = position.z;
            bool valid = false;
            if (decoration == null || InvalidDecorationPlacement(ref position, decoration, variation, false, false, ref valid, true)) return null;
            Decoration placed = Instantiate(decoration);
            int scene = ScenePortalManager.ActiveSceneIndex;
            placed.PlaceAt(position, scene, variation, null);
            Vector2Int size = placed.VariationSize(variation);
            foreach (Vector3Int cell in Cells(position, size)) _subTiles[cell] = placed;
            if (saveToWorld && GameSave.Instance != null)
                GameSave.Instance.AddDecorationToSave(position, scene, placed.id, variation, placed.meta);
            placed.OnPlaced();
            onDecorationCreated?.Invoke(position, size, (short)scene);
            return placed;
        }

        // Places item `id` from its registered prefab, in the active scene or only in the save for another scene.
        public void SetDecorationSubTile(Vector3Int position, int id, int scene, byte[] meta, bool sendToNetwork, bool saveToWorld, bool playSound, bool fromPlayer, bool replace, byte variation, bool notify, Action<Decoration> onPlaced)
        {
            if (scene != ScenePortalManager.ActiveSceneIndex || !prefabs.TryGetValue(id, out Decoration prefab))
            {
                if (saveToWorld && GameSave.Instance != null) GameSave.Instance.AddDecorationToSave(position, scene, id, variation, meta);
                onPlaced?.Invoke(null);
                return;
            }
            if (replace) DeleteObjectSubTile(position, prefab.VariationSize(variation), scene, false, false, false, null);
            Decoration placed = SetDecorationSubTile(position, prefab, variation, out _, sendToNetwork, saveToWorld, playSound, fromPlayer);
            if (placed != null && meta != null)
            {
                placed.ReceiveMeta(meta);
                GameSave.Instance?.SavedDecoration(position, scene)?.Let(d => d.meta = meta);
            }
            onPlaced?.Invoke(placed);
        }

        // A placement that came from another player: into the save, and into the world when its scene is loaded.
        public static void SetDecorationFromRPC(Vector3Int position, byte variation, int id, int scene, byte[] meta)
        {
            if (Instance != null) Instance.SetDecorationSubTile(position, id, scene, meta, false, true, false, false, false, variation, false, null);
            else GameSave.Instance?.AddDecorationToSave(position, scene, id, variation, meta);
        }

        // Removes what covers the footprint (or the given decoration) from the world and the save.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeleteObjectSubTile(Vector3Int position, Vector2Int size, int scene, bool sendToNetwork, bool dropItem, bool playSound, Decoration decoration)
        {
            Decoration target = decoration != null ? decoration : (scene == ScenePortalManager.ActiveSceneIndex ? GetObjectSubTile(position) : null);
            Vector3Int origin = target != null ? target.Position : position;
            if (target != null)
            {
                var cells = new List<Vector3Int>();
                foreach (KeyValuePair<Vector3Int, Decoration> pair in _subTiles) if (pair.Value == target) cells.Add(pair.Key);
                foreach (Vector3Int c in cells) _subTiles.Remove(c);
                size = target.Size;
                if (dropItem) Pickup.Spawn(target.transform.position.x, target.transform.position.y, 0f, new NormalItem(target.id), 1, true, 0.5f, Pickup.BounceAnimation.Normal, 1f, 0.25f, false);
                Destroy(target.gameObject);
            }
            GameSave.Instance?.RemoveDecorationFromSave(origin, scene);
            if (sendToNetwork && NetworkWorld.Instance != null) NetworkWorld.Instance.Send(origin, size, (short)scene);
            onDecorationDeleted?.Invoke(origin, size, (short)scene);
        }

        public void DeleteDecorationFromRPC(Vector3Int position, Vector2Int size, int scene)
            => DeleteObjectSubTile(position, size, scene, false, false, false, null);

        // New state bytes for the decoration at `position` of `scene`: into the save, and into the live object.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateDecorationMetaFromRPC(Vector3Int position, int scene, byte[] meta)
        {
            DecorationPositionData saved = GameSave.Instance?.SavedDecoration(position, scene);
            if (saved != null) saved.meta = meta;
            if (scene != ScenePortalManager.ActiveSceneIndex) return;
            Decoration live = GetObjectSubTile(position);
            if (live != null && live.Position == position) live.ReceiveMeta(meta);
        }

        // Builds the active scene's decorations from the save (after a scene change).
        public void LoadSceneDecorations(int scene)
        {
            foreach (Decoration d in new HashSet<Decoration>(_subTiles.Values)) if (d != null) Destroy(d.gameObject);
            _subTiles.Clear();
            var map = GameSave.Instance?.SceneDecorations(scene, false);
            if (map == null) return;
            foreach (DecorationPositionData data in new List<DecorationPositionData>(map.Values))
            {
                if (!prefabs.TryGetValue(data.id, out Decoration prefab)) continue;
                var position = new Vector3Int(data.x, data.y, data.z);
                Decoration placed = Instantiate(prefab);
                placed.PlaceAt(position, scene, data.variation, data.meta);
                foreach (Vector3Int cell in Cells(position, placed.VariationSize(data.variation))) _subTiles[cell] = placed;
                placed.OnPlaced();
            }
        }
    }

    internal static class ObjectExtensions
    {
        internal static void Let<T>(this T value, Action<T> action) where T : class { if (value != null) action(value); }
    }

    // The session-wide world sync: removals and placements that travel between players.
    public class NetworkWorld : SingletonBehaviour<NetworkWorld>
    {
        public int SentDeletions { get; private set; }
        internal void Send(Vector3Int position, Vector2Int size, short scene) => DeleteDecoration(position, size, scene);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DeleteDecoration(Vector3Int position, Vector2Int size, short scene)
        {
            SentDeletions++;
        }
    }
}
