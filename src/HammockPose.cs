/*
 * Poses a player lying in a hammock by reclining and moving the animation-layer transform onto a
 * point on the hammock mesh, and by hiding the renderers of the held item. Apply first undoes any
 * earlier pose through RestoreFrame, so repeated calls never stack rotations, then records the
 * untouched values needed to undo this one. Dispose restores the pose and makes later Apply calls
 * do nothing.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Wish;

namespace MelveLin;

internal sealed class HammockPose : IDisposable
{
    private readonly Player _player;
    private readonly PlayerAnimationLayers _layers;
    private readonly Dictionary<Renderer, bool> _held = new Dictionary<Renderer, bool>();
    private Transform _item;
    private Renderer[] _renderers;
    private Vector3 _before;
    private Vector3 _placed;
    private Quaternion _rotation;
    private Quaternion _appliedRotation;
    private bool _applied;
    private bool _disposed;
    /// <summary>
    /// A 90° turn about the unit axis halfway between +Y and +Z.
    /// </summary>
    private static readonly Quaternion Recline = Quaternion.AngleAxis(90f, new Vector3(0f, 0.70710677f, 0.70710677f));

    internal HammockPose(Player player) { _player = player; _layers = player.AnimationLayers; }
    /// <summary>
    /// Converts a fixed local point on the target's mesh into world space.
    /// </summary>
    internal static Vector3 Anchor(SittingTarget target)
    { float side = 0.53033006f; return target.Mesh.transform.TransformPoint(new Vector3(2.3958333f, side - .012f, -side - .012f)); }

    internal void RestoreFrame()
    {
        if (!_applied) return; _applied = false;
        if (_layers != null)
        {
            // Values are put back only while they are still where Apply left them, within a small
            // tolerance, so a position or rotation set by other code in between is not
            // overwritten.
            if ((_layers.transform.localPosition - _placed).sqrMagnitude < 1e-8f)
                _layers.transform.localPosition = _before;
            if (Quaternion.Angle(_layers.transform.rotation, _appliedRotation) < 1e-3f) _layers.transform.rotation = _rotation;
        }
        // Each hidden renderer gets its recorded enabled state back, skipping any that were
        // destroyed.
        foreach (var value in _held) if (value.Key != null) value.Key.enabled = value.Value;
        _held.Clear();
    }

    internal void Apply(SittingTarget target)
    {
        if (_disposed || _player == null || _layers == null || _player.Graphics == null) return;
        RestoreFrame(); _before = _layers.transform.localPosition; _rotation = _layers.transform.rotation; _applied = true;
        // The layers' offset from the graphics root is rotated along with the body, so it keeps
        // that relative placement around the anchor.
        Vector3 offset = _layers.transform.position - _player.Graphics.position;
        _layers.transform.rotation = Recline * _rotation; _appliedRotation = _layers.transform.rotation;
        _layers.transform.position = Anchor(target) + Recline * offset;
        _placed = _layers.transform.localPosition;
        Transform item = _player.UseItemTransform;
        // The renderer list, inactive children included, is cached per held item and fetched again
        // only when the item changes.
        if (item != _item || _renderers == null) { _item = item; _renderers = item == null ? new Renderer[0] : item.GetComponentsInChildren<Renderer>(true); }
        foreach (Renderer renderer in _renderers) if (renderer != null) { _held[renderer] = renderer.enabled; renderer.enabled = false; }
    }

    public void Dispose() { if (_disposed) return; RestoreFrame(); _disposed = true; }
}
