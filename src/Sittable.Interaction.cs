/*
 * Turns scene entities into sit targets and finds them again from saved seat snapshots. Nearby
 * collects candidate entities around a point with a physics overlap. TryTarget checks an entity
 * against its sitting profile and its mesh squares, then computes the seat anchor and approach
 * point and wraps them in a SittingSeat identity. Valid re-runs TryTarget to confirm that a held
 * target still resolves to the same place. Find rebuilds a target from a snapshot, first near its
 * approach point and then by matching the stored origin among SceneTargets.Props; both static
 * buffers are shared by every call.
 */
using System;
using System.Collections.Generic;
using QFSW.QC;
using Mirror;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine;
using Wish;
using MelveLin;

namespace MelveLin {
sealed class SittingTarget {
  internal Entity Source;
  internal MeshGenerator Mesh;
  internal Sprite Sprite;
  internal Vector3 Anchor;
  internal Vector3 Reach;
  internal int Variation;
  internal int Slot;
  internal SittingSeat Seat;
  internal int Side;
  internal bool North;
  /// <summary>
  /// North takes precedence over Side; otherwise a positive Side faces East, a negative one West,
  /// and zero faces South.
  /// </summary>
  internal Direction Facing {
    get { return North ? Direction.North : Side > 0 ? Direction.East : Side < 0 ? Direction.West : Direction.South; }
  }
}

static class SittingNative {
  /// <summary>
  /// OverlapCircleNonAlloc fills at most this many entries, so colliders beyond 64 in range are
  /// silently ignored.
  /// </summary>
  static readonly Collider2D[] NearbyColliders = new Collider2D[64];
  static readonly List<Entity> NearbySeats = new List<Entity>(64);
  internal const float PixelUnit = .0294627828f;

  internal static void Nearby(Vector3 point, List<Entity> sources) {
    sources.Clear();
    int count = Physics2D.OverlapCircleNonAlloc(new Vector2(point.x, point.y), 2, NearbyColliders);
    for (int i = 0; i < count; i++) {
      Collider2D collider = NearbyColliders[i];
      // Clearing the slot stops the shared buffer from holding collider references between calls.
      NearbyColliders[i] = null;
      if (collider == null || !collider.gameObject.activeInHierarchy) continue;
      // A Decoration parent is preferred over a plain Entity, and the Contains check keeps one
      // entry when several colliders belong to the same entity.
      Entity source = collider.GetComponentInParent<Decoration>();
      if (source == null) source = collider.GetComponentInParent<Entity>();
      if (source != null && !sources.Contains(source)) sources.Add(source);
    }
  }

  internal static bool TryTarget(Entity source, out SittingTarget target) {
    return TryTarget(source, 0, out target);
  }

  internal static bool TryTarget(Entity source, int slot, out SittingTarget target) {
    target = null;
    if (source == null || !source.gameObject.activeInHierarchy) return false;
    // Entities under a Canvas are UI and never count as seats.
    if (source.GetComponentInParent<Canvas>() != null) return false;
    Decoration decoration = source as Decoration;
    RotatableDecoration rotatable = source as RotatableDecoration;
    // Decorations look up their profile by id, rotatable flag and variation. Other sources must be
    // exactly of type Entity, and their profile is looked up later by sprite name.
    SittingProfile profile = decoration == null ? null : SittingCatalog.Placed(decoration.id, rotatable != null, decoration.variation);
    if (decoration != null && profile == null) return false;
    if (decoration == null && source.GetType() != typeof(Entity)) return false;
    MeshGenerator mesh = source.GetComponentInChildren<MeshGenerator>();
    if (mesh == null || mesh.sprite == null || !mesh.gameObject.activeInHierarchy) return false;
    if (decoration == null) profile = SittingCatalog.Public(mesh.sprite.name);
    // The slot must lie in the range [0, Seats) and the mesh needs at least one square.
    if (profile == null || slot < 0 || slot >= profile.Seats || mesh.Squares == null || mesh.Squares.Count == 0) return false;
    if (profile.Art != null && profile.Art != mesh.sprite.name) return false;
    // Id 50436 is accepted in only one exact shape: not rotatable, size 20 by 6, a single square
    // with these fixed corners, and a transform that moves each layout axis by exactly itself.
    if (decoration != null && decoration.id == 50436) {
      if (rotatable != null || decoration.Size.x != 20 || decoration.Size.y != 6) return false;
      if (mesh.Squares.Count != 1) return false;
      Square square = mesh.Squares[0];
      if (square.BotLeft.sqrMagnitude > .0001f || (square.BotRight - new Vector3(81, 0, 0)).sqrMagnitude > .0001f ||
          (square.TopLeft - new Vector3(0, 38, 38)).sqrMagnitude > .0001f || (square.TopRight - new Vector3(81, 38, 38)).sqrMagnitude > .0001f) return false;
      Vector3 couchBase = mesh.transform.TransformPoint(Vector3.zero);
      foreach (Vector3 axis in SittingCouchLayout.Axes) {
        if ((mesh.transform.TransformPoint(axis) - couchBase - axis).sqrMagnitude > .0001f) return false;
      }
    }
    // This is the horizontal extent of all squares in mesh-local pixels. It must be positive and
    // at most 240 wide.
    float left = float.MaxValue, right = float.MinValue;
    foreach (Square item in mesh.Squares) {
      left = Mathf.Min(left, Mathf.Min(item.BotLeft.x, item.TopLeft.x));
      right = Mathf.Max(right, Mathf.Max(item.BotRight.x, item.TopRight.x));
    }
    if (right <= left || right - left > 240f) return false;
    if (decoration != null && decoration.id == 50436 &&
        (Mathf.Abs(left) > .01f || Mathf.Abs(right - 81) > .01f)) return false;
    // A layout demands an exact width match within .01 and the same axis check as above.
    if (profile.Layout != null) {
      if (Mathf.Abs(right - left - profile.Layout.Width) > .01f) return false;
      Vector3 couchBase = mesh.transform.TransformPoint(Vector3.zero);
      foreach (Vector3 axis in SittingCouchLayout.Axes) {
        if ((mesh.transform.TransformPoint(axis) - couchBase - axis).sqrMagnitude > .0001f) return false;
      }
    }
    // The seat x is a fraction of the width: with left 0, right 81 and X .5 it is 40.5. The depth
    // defaults to profile.Y and is replaced by the interpolated z of the first square that covers
    // (x, Y).
    float x = Mathf.Lerp(left, right, profile.X), deepZ = profile.Y;
    foreach (Square item in mesh.Squares) {
      if (x < item.BotLeft.x || x > item.BotRight.x || profile.Y < item.BotLeft.y || profile.Y > item.TopLeft.y || item.TopLeft.y <= item.BotLeft.y) continue;
      deepZ = Mathf.Lerp(item.BotLeft.z, item.TopLeft.z, (profile.Y - item.BotLeft.y) / (item.TopLeft.y - item.BotLeft.y));
      break;
    }
    // The pixel point is mapped into mesh space by dividing x by 24 and lowering y and z by the
    // depth times PixelUnit, then transformed to world space.
    Vector3 seat = mesh.transform.TransformPoint(new Vector3(x / 24, profile.Y / 24 * 1.41421354f - deepZ * PixelUnit, -deepZ * PixelUnit));
    float approachDepth = profile.North ? .012f : -.004f;
    if (profile.Layout != null && profile.Side != 0) {
      approachDepth -= SideCushionClearance(profile, mesh, x, deepZ) * PixelUnit;
    }
    // The center lies below the seat, shifted by equal y and z amounts, with approachDepth applied
    // to both.
    Vector3 center = seat - new Vector3(0, .50086725f, -.50086725f) + new Vector3(0, approachDepth, approachDepth);
    Vector3 origin = source.transform.position;
    // By default the approach point is level with the entity origin at the seat x.
    Vector3 approach = new Vector3(seat.x, origin.y, origin.z);
    // && binds tighter than ||. North seats, and front-facing layout seats with a nonzero
    // ApproachY, are approached from a point in front of the mesh.
    if (profile.North || profile.Layout != null && profile.Side == 0 && profile.ApproachY != 0) {
      Vector3 front = mesh.transform.TransformPoint(new Vector3(x / 24, profile.ApproachY, 0));
      approach = new Vector3(front.x, front.y, origin.z);
    } else if (profile.Side != 0) {
      // Without a layout, side seats push 4 pixels past the edge: right 81 gives (81+4)/24 ≈ 3.54
      // local units.
      float pushed = profile.Layout != null ? profile.Layout.ApproachX : (profile.Side > 0 ? right + 4 : left - 4) / 24;
      Vector3 side = mesh.transform.TransformPoint(new Vector3(pushed, 0, 0));
      approach = new Vector3(side.x, seat.y, origin.z);
    }
    // The identity keys the source by scene and origin rounded to thousandths; plain entities use
    // item 0.
    SittingSeat identity = new SittingSeat {
      Source = new AutomationAnchor { Scene = ScenePortalManager.ActiveSceneIndex,
        X = Mathf.RoundToInt(origin.x * 1000), Y = Mathf.RoundToInt(origin.y * 1000),
        Z = Mathf.RoundToInt(origin.z * 1000), Item = decoration == null ? 0 : decoration.id },
      Art = mesh.sprite.name, Variation = decoration == null ? 0 : decoration.variation,
      Spaces = profile.Seats, Width = right - left, Center = center, Reach = approach
    };
    target = new SittingTarget { Source = source, Mesh = mesh, Sprite = mesh.sprite,
      Anchor = identity.Spot(slot), Reach = identity.Approach(slot),
      Variation = identity.Variation, Slot = slot, Seat = identity, Side = profile.Side, North = profile.North };
    return true;
  }

  /// <summary>
  /// For every layout slot, this samples the squares in a 17-pixel band below the slot's y and
  /// keeps the largest amount by which the surface rises above the pad depth. Results at or below
  /// .001 return 0.
  /// </summary>
  static float SideCushionClearance(SittingProfile profile, MeshGenerator mesh, float x, float depth) {
    float clearance = 0;
    for (int slot = 0; slot < profile.Seats; slot++) {
      Vector3 offset = profile.Layout.Offset(slot, false);
      float sampleX = x + offset.x * 24, sampleY = profile.Y + (offset.y - offset.z) / .0589255653f;
      float pad = depth - offset.z / PixelUnit;
      foreach (Square square in mesh.Squares) {
        if (sampleX < square.BotLeft.x || sampleX > square.BotRight.x || square.TopLeft.y <= square.BotLeft.y) continue;
        float lo = Mathf.Max(square.BotLeft.y, sampleY - 17), hi = Mathf.Min(square.TopLeft.y, sampleY);
        if (lo > hi) continue;
        float slope = (square.TopLeft.z - square.BotLeft.z) / (square.TopLeft.y - square.BotLeft.y);
        float loZ = lo - square.BotLeft.z - (lo - square.BotLeft.y) * slope;
        float hiZ = hi - square.BotLeft.z - (hi - square.BotLeft.y) * slope;
        clearance = Mathf.Max(clearance, sampleY - pad - Mathf.Min(loZ, hiZ));
      }
    }
    return clearance > .001f ? clearance : 0;
  }

  /// <summary>
  /// Needs the same mesh, sprite and variation, and an anchor within 0.05 units (.0025 squared).
  /// </summary>
  internal static bool Valid(SittingTarget target) {
    SittingTarget now;
    return target != null && TryTarget(target.Source, target.Slot, out now) && now.Mesh == target.Mesh && now.Sprite == target.Sprite &&
      now.Variation == target.Variation && (now.Anchor - target.Anchor).sqrMagnitude < .0025f;
  }

  /// <summary>
  /// Returns the squared planar distance to Reach, ignoring z, so callers compare it against
  /// squared thresholds.
  /// </summary>
  internal static float Distance(Player player, SittingTarget target) {
    Vector3 delta = player.transform.position - target.Reach; return delta.x * delta.x + delta.y * delta.y;
  }

  internal static bool Find(SittingSeat seat, int slot, out SittingTarget target) {
    target = null;
    if (seat.Source.Scene != ScenePortalManager.ActiveSceneIndex) return false;
    // Probe only the snapshot's reachable spot; never walk the world.
    Nearby(seat.Approach(slot), NearbySeats);
    SittingTarget found;
    foreach (Entity source in NearbySeats) if (TryTarget(source, slot, out found) && found.Seat.Same(seat)) { target = found; return true; }
    // The fallback matches props whose position equals the stored thousandths origin within .01 on
    // every axis.
    foreach (Entity source in SceneTargets.Props) {
      if (source == null) continue;
      Vector3 point = source.transform.position;
      if (Mathf.Abs(point.x - seat.Source.X / 1000f) > .01f || Mathf.Abs(point.y - seat.Source.Y / 1000f) > .01f ||
          Mathf.Abs(point.z - seat.Source.Z / 1000f) > .01f) continue;
      if (TryTarget(source, slot, out found) && found.Seat.Same(seat)) { target = found; return true; }
    }
    return false;
  }
}
}
