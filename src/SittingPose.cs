/*
 * Moves a player's drawn layers onto a seat anchor and bends the leg and pants meshes into a
 * seated shape, keeping what it needs to undo that. Apply first restores the previous frame. It
 * then shifts the animation layers and moves or hides the held item. Finally it swaps each leg
 * MeshFilter to a mesh from SittingGeometry.Bend, cached until the source mesh, sprite or facing
 * changes. RestoreFrame only undoes values that still equal what Apply set, so changes made since
 * by other code are kept. Release restores once, destroys the bent meshes and may put back the
 * facing the player had before.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Wish;

namespace MelveLin
{
    internal sealed class SittingPose : IDisposable
    {
        private readonly Player _player;
        private readonly PlayerAnimationLayers _layers;
        private readonly Direction _facing;
        private readonly Direction _seatedFacing;
        /// <summary>
        /// Holds the leg and pants parts found by reflection; the list stays empty for race 3.
        /// </summary>
        private readonly List<Part> _legs = new List<Part>();
        /// <summary>
        /// Holds each renderer hidden this frame, with its enabled state from before it was hidden.
        /// </summary>
        private readonly Dictionary<Renderer, bool> _held = new Dictionary<Renderer, bool>();
        private Renderer[] _renderers;
        private UseItem _item;
        private Transform _itemRoot;
        private Transform _shiftedItem;
        private Vector3 _itemBefore, _itemPlaced;
        private Direction _appliedFacing;
        private Vector3 _before, _placed;
        private bool _applied, _disposed;
        /// <summary>
        /// Original is the mesh the bend was made from and Seated is the bent mesh. Sprite, Side
        /// and North record what that bent mesh was built for.
        /// </summary>
        private sealed class Part
        {
            internal MeshGenerator Generator; internal MeshFilter Filter;
            internal Mesh Original, Seated; internal Sprite Sprite; internal int Side; internal bool North;
        }

        internal SittingPose(Player player, int side = 0, bool north = false)
        {
            _player = player; _layers = player.AnimationLayers; _facing = player.facingDirection;
            // North takes precedence, then a positive side gives Right, a negative side Left and
            // zero Down. For example, side -1 with north false gives Left.
            _seatedFacing = north ? Direction.North : side > 0 ? Direction.Right : side < 0 ? Direction.Left : Direction.Down;
            _appliedFacing = _seatedFacing;
            if (_layers == null) throw new InvalidOperationException("The player's appearance is not ready.");
            if (_layers.race != 3)
                foreach (var name in new[] { "_leg", "_pants" })
                {
                    // The private fields are read by reflection. A missing field, or a value that
                    // isn't a MeshGenerator, is skipped.
                    FieldInfo field = typeof(PlayerAnimationLayers).GetField(name,
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    MeshGenerator generator = field == null ? null : field.GetValue(_layers) as MeshGenerator;
                    if (generator == null) continue;
                    MeshFilter filter = generator.GetComponent<MeshFilter>();
                    if (filter != null) _legs.Add(new Part { Generator = generator, Filter = filter });
                }
        }

        internal void RestoreFrame()
        {
            if (!_applied) return;
            foreach (Part part in _legs)
                if (part.Filter != null && part.Filter.sharedMesh == part.Seated)
                    part.Filter.sharedMesh = part.Original;
            // The position is reset only if it is still within 1e-4 units of where Apply left it
            // (1e-8 squared).
            if (_layers != null &&
                (_layers.transform.localPosition - _placed).sqrMagnitude < 1e-8f)
                _layers.transform.localPosition = _before;
            foreach (var held in _held)
                if (held.Key != null) held.Key.enabled = held.Value;
            _held.Clear();
            if (_shiftedItem != null && (_shiftedItem.localPosition - _itemPlaced).sqrMagnitude < 1e-8f)
                _shiftedItem.localPosition = _itemBefore;
            _shiftedItem = null;
            _applied = false;
        }

        internal SittingFrame Begin(Vector3 anchor)
        {
            // WasApplied records whether the previous frame's changes were still in place before
            // this call.
            SittingFrame frame = new SittingFrame { Pose = this, Anchor = anchor, WasApplied = _applied };
            Apply(anchor);
            return frame;
        }

        internal void Apply(Vector3 anchor)
        {
            // Once disposed, or without a player or layers, Apply does nothing.
            if (_disposed || _player == null || _layers == null) return;
            RestoreFrame();
            _before = _layers.transform.localPosition;
            _applied = true;
            // The shift moves Graphics onto the anchor, and the layers move by the same world
            // offset.
            Vector3 shift = anchor - _player.Graphics.position;
            _layers.transform.position += shift;
            _appliedFacing = SittingActions.Facing(_player, _seatedFacing);
            int side = _appliedFacing == Direction.Right ? 1 : _appliedFacing == Direction.Left ? -1 : 0;
            bool north = _appliedFacing == Direction.North;
            UseItem currentItem = _player.UseItem;
            Transform itemTransform = _player.UseItemTransform;
            // A supported item is moved by the same shift only when it isn't under the layers,
            // since children already moved with them.
            if (itemTransform != null && SittingActions.Supported(currentItem))
            {
                if (!itemTransform.IsChildOf(_layers.transform))
                {
                    _shiftedItem = itemTransform;
                    _itemBefore = itemTransform.localPosition;
                    itemTransform.position += shift;
                    _itemPlaced = itemTransform.localPosition;
                }
            }
            else if (itemTransform != null)
            {
                // An unsupported item is hidden instead. Its renderer list is fetched again only
                // when the item or its transform changes.
                if (_renderers == null || itemTransform != _itemRoot || currentItem != _item)
                {
                    _renderers = itemTransform.GetComponentsInChildren<Renderer>(true);
                    _itemRoot = itemTransform;
                    _item = currentItem;
                }
                foreach (Renderer renderer in _renderers)
                    if (renderer != null)
                    {
                        _held[renderer] = renderer.enabled;
                        renderer.enabled = false;
                    }
            }
            // This is recorded after the shift so that RestoreFrame can tell whether anything else
            // has moved the layers since.
            _placed = _layers.transform.localPosition;
            foreach (Part part in _legs)
            {
                if (part.Filter == null || part.Generator == null || !part.Generator.gameObject.activeInHierarchy || part.Generator.sprite == null) continue;
                Mesh current = part.Filter.sharedMesh;
                // The loop skips parts with no mesh and parts already showing the bent mesh.
                if (current == null || current == part.Seated) continue;
                // The mesh is rebuilt when the source mesh, sprite, side or north flag differs,
                // and the old bent mesh is destroyed first.
                if (part.Seated == null || part.Original != current || part.Sprite != part.Generator.sprite || part.Side != side || part.North != north)
                {
                    if (part.Seated != null) UnityEngine.Object.Destroy(part.Seated);
                    part.Original = current; part.Sprite = part.Generator.sprite; part.Side = side; part.North = north;
                    part.Seated = SittingGeometry.Bend(current, side, north);
                }
                if (part.Seated != null) part.Filter.sharedMesh = part.Seated;
            }
        }

        public void Dispose() { Release(true); }
        internal void Release(bool restoreFacing)
        {
            if (_disposed) return;
            RestoreFrame(); _disposed = true;
            foreach (Part part in _legs)
                if (part.Seated != null) UnityEngine.Object.Destroy(part.Seated);
            // Facing is put back only if asked to and only if the player still faces the direction
            // this pose set.
            if (restoreFacing && _player != null && _player.facingDirection == _appliedFacing)
                _player.facingDirection = _facing;
        }
    }
}
