// Stand-in for the game engine's 2D physics (colliders, bodies, overlap and cast queries over live colliders); not the engine's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyInterpolation2D { None, Interpolate, Extrapolate }
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }
    [Flags] public enum RigidbodyConstraints2D { None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezeRotation = 4, FreezePosition = 3, FreezeAll = 7 }
    public enum ForceMode2D { Force, Impulse }

    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public bool usedByEffector { get; set; }
        public PhysicsMaterial2D sharedMaterial { get; set; }
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
        public virtual Bounds bounds => Physics2D.WorldBounds(transform, new Bounds(offset, Vector3.zero));
        public virtual bool OverlapPoint(Vector2 point)
        {
            Bounds b = bounds;
            return point.x >= b.min.x && point.x <= b.max.x && point.y >= b.min.y && point.y <= b.max.y;
        }
        public bool IsTouching(Collider2D collider) => collider != null && Physics2D.Overlaps(bounds, collider.bounds);
        public int OverlapCollider(ContactFilter2D filter, Collider2D[] results)
        {
            Bounds b = bounds;
            return Physics2D.Fill(Physics2D.Query(filter, c => c != this && Physics2D.Overlaps(b, c.bounds)), results);
        }
        public ColliderDistance2D Distance(Collider2D collider)
        {
            Bounds a = bounds, b = collider.bounds;
            Vector2 pa = a.ClosestPoint(b.center), pb = b.ClosestPoint(pa);
            return new ColliderDistance2D { pointA = pa, pointB = pb, distance = Physics2D.Overlaps(a, b) ? 0f : Vector2.Distance(pa, pb), isValid = true };
        }
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        public float edgeRadius { get; set; }
        public bool autoTiling { get; set; }
        public override Bounds bounds => Physics2D.WorldBounds(transform, new Bounds(offset, new Vector3(size.x + 2 * edgeRadius, size.y + 2 * edgeRadius, 0f)));
    }

    public sealed class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;
        internal float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * MathF.Max(MathF.Abs(s.x), MathF.Abs(s.y)); } }
        public override Bounds bounds
        {
            get { float r = WorldRadius; return new Bounds(transform.TransformPoint(offset), new Vector3(2 * r, 2 * r, 0f)); }
        }
        public override bool OverlapPoint(Vector2 point) => Vector2.Distance(point, transform.TransformPoint(offset)) <= WorldRadius;
    }

    public sealed class CapsuleCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        public override Bounds bounds => Physics2D.WorldBounds(transform, new Bounds(offset, new Vector3(size.x, size.y, 0f)));
    }

    public sealed class PolygonCollider2D : Collider2D
    {
        Vector2[] _points = { new Vector2(-0.5f, -0.5f), new Vector2(-0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, -0.5f) };
        public Vector2[] points { get => (Vector2[])_points.Clone(); set => _points = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public int pathCount { get; set; } = 1;
        public Vector2[] GetPath(int index) => points;
        public void SetPath(int index, Vector2[] points) => this.points = points;
        public override Bounds bounds
        {
            get
            {
                if (_points.Length == 0) return new Bounds(transform.position, Vector3.zero);
                Vector3 first = transform.TransformPoint(_points[0] + offset);
                var b = new Bounds(first, Vector3.zero);
                foreach (Vector2 p in _points) b.Encapsulate(transform.TransformPoint(p + offset));
                return b;
            }
        }
    }

    public sealed class EdgeCollider2D : Collider2D
    {
        public Vector2[] points { get; set; } = { new Vector2(-0.5f, 0f), new Vector2(0.5f, 0f) };
        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.TransformPoint(points[0] + offset), Vector3.zero);
                foreach (Vector2 p in points) b.Encapsulate(transform.TransformPoint(p + offset));
                return b;
            }
        }
    }

    public sealed class PhysicsMaterial2D : Object
    {
        public float friction { get; set; } = 0.4f;
        public float bounciness { get; set; }
    }

    public struct ColliderDistance2D
    {
        public Vector2 pointA, pointB;
        public float distance;
        public bool isValid;
        public bool isOverlapped => distance <= 0f;
    }

    public sealed class Rigidbody2D : Component
    {
        public Vector2 position { get => transform.position; set => transform.position = new Vector3(value.x, value.y, transform.position.z); }
        public float rotation { get => transform.eulerAngles.z; set => transform.eulerAngles = new Vector3(0f, 0f, value); }
        public Vector2 velocity { get; set; }
        public float angularVelocity { get; set; }
        public bool simulated { get; set; } = true;
        public bool isKinematic { get => bodyType == RigidbodyType2D.Kinematic; set => bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic; }
        public RigidbodyType2D bodyType { get; set; }
        public RigidbodyInterpolation2D interpolation { get; set; }
        public RigidbodyConstraints2D constraints { get; set; }
        public bool freezeRotation { get => (constraints & RigidbodyConstraints2D.FreezeRotation) != 0; set => constraints = value ? constraints | RigidbodyConstraints2D.FreezeRotation : constraints & ~RigidbodyConstraints2D.FreezeRotation; }
        public float gravityScale { get; set; } = 1f;
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public bool useFullKinematicContacts { get; set; }
        public void MovePosition(Vector2 position) => this.position = position;
        public void MoveRotation(float angle) => rotation = angle;
        public void AddForce(Vector2 force) => AddForce(force, ForceMode2D.Force);
        public void AddForce(Vector2 force, ForceMode2D mode) => velocity += mode == ForceMode2D.Impulse ? force / mass : force / mass * Time.fixedDeltaTime;
        public bool IsSleeping() => velocity == Vector2.zero;
        public void Sleep() => velocity = Vector2.zero;
        public void WakeUp() { }
    }

    public struct ContactFilter2D
    {
        public bool useTriggers, useLayerMask, useDepth, useNormalAngle;
        public LayerMask layerMask;
        public float minDepth, maxDepth;
        public ContactFilter2D NoFilter() { useTriggers = true; useLayerMask = false; useDepth = false; return this; }
        public void SetLayerMask(LayerMask mask) { layerMask = mask; useLayerMask = true; }
        public void ClearLayerMask() => useLayerMask = false;
        public void SetDepth(float min, float max) { minDepth = min; maxDepth = max; useDepth = true; }
        internal bool Accepts(Collider2D c)
        {
            if (c.isTrigger && !useTriggers) return false;
            if (useLayerMask && ((1 << c.gameObject.layer) & layerMask.value) == 0) return false;
            float z = c.transform.position.z;
            if (useDepth && (z < minDepth || z > maxDepth)) return false;
            return true;
        }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; set; }
        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
        public Vector2 centroid { get; set; }
        public float distance { get; set; }
        public float fraction { get; set; }
        public Transform transform => collider?.transform;
        public Rigidbody2D rigidbody => collider?.attachedRigidbody;
        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public static class Physics2D
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1, IgnoreRaycastLayer = 4;
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesStartInColliders { get; set; } = true;
        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);
        public static bool autoSimulation { get; set; } = true;
        static readonly HashSet<(int, int)> s_ignored = new HashSet<(int, int)>();
        static readonly HashSet<(int, int)> s_ignoredLayers = new HashSet<(int, int)>();

        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            var b = new Bounds(t.TransformPoint(min), Vector3.zero);
            b.Encapsulate(t.TransformPoint(new Vector3(min.x, max.y, min.z)));
            b.Encapsulate(t.TransformPoint(new Vector3(max.x, min.y, min.z)));
            b.Encapsulate(t.TransformPoint(max));
            return b;
        }
        internal static bool Overlaps(Bounds a, Bounds b) => a.min.x <= b.max.x && a.max.x >= b.min.x && a.min.y <= b.max.y && a.max.y >= b.min.y;
        static ContactFilter2D Default(int layerMask = DefaultRaycastLayers) =>
            new ContactFilter2D { useTriggers = queriesHitTriggers, useLayerMask = true, layerMask = layerMask };
        internal static IEnumerable<Collider2D> Query(ContactFilter2D filter, Func<Collider2D, bool> test) =>
            Lifecycle.Find(typeof(Collider2D), false).Cast<Collider2D>().Where(c => c.isActiveAndEnabled && filter.Accepts(c) && test(c));
        internal static int Fill<T>(IEnumerable<T> found, T[] results)
        {
            int n = 0;
            foreach (T c in found) { if (n >= results.Length) break; results[n++] = c; }
            return n;
        }
        internal static int Fill<T>(IEnumerable<T> found, List<T> results) { results.Clear(); results.AddRange(found); return results.Count; }
        static Bounds Box(Vector2 point, Vector2 size, float angle)
        {
            var b = new Bounds(point, new Vector3(size.x, size.y, 0f));
            if (angle == 0f) return b;
            Quaternion q = Quaternion.Euler(0f, 0f, angle);
            var r = new Bounds(point + (Vector2)(q * new Vector3(-size.x / 2, -size.y / 2)), Vector3.zero);
            r.Encapsulate(point + (Vector2)(q * new Vector3(-size.x / 2, size.y / 2)));
            r.Encapsulate(point + (Vector2)(q * new Vector3(size.x / 2, -size.y / 2)));
            r.Encapsulate(point + (Vector2)(q * new Vector3(size.x / 2, size.y / 2)));
            return r;
        }
        static bool CircleHits(Collider2D c, Vector2 center, float radius)
        {
            if (c is CircleCollider2D cc) return Vector2.Distance(center, cc.transform.TransformPoint(cc.offset)) <= radius + cc.WorldRadius;
            Vector2 p = c.bounds.ClosestPoint(center);
            return Vector2.Distance(p, center) <= radius;
        }

        // overlap: point
        public static Collider2D OverlapPoint(Vector2 point, int layerMask = DefaultRaycastLayers) => Query(Default(layerMask), c => c.OverlapPoint(point)).FirstOrDefault();
        public static Collider2D[] OverlapPointAll(Vector2 point, int layerMask = DefaultRaycastLayers) => Query(Default(layerMask), c => c.OverlapPoint(point)).ToArray();
        public static int OverlapPointNonAlloc(Vector2 point, Collider2D[] results, int layerMask = DefaultRaycastLayers) => Fill(Query(Default(layerMask), c => c.OverlapPoint(point)), results);
        public static int OverlapPoint(Vector2 point, ContactFilter2D filter, Collider2D[] results) => Fill(Query(filter, c => c.OverlapPoint(point)), results);
        // overlap: circle
        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) => Query(Default(layerMask), c => CircleHits(c, point, radius)).FirstOrDefault();
        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) => Query(Default(layerMask), c => CircleHits(c, point, radius)).ToArray();
        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results, int layerMask = DefaultRaycastLayers) => Fill(Query(Default(layerMask), c => CircleHits(c, point, radius)), results);
        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D filter, Collider2D[] results) => Fill(Query(filter, c => CircleHits(c, point, radius)), results);
        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D filter, List<Collider2D> results) => Fill(Query(filter, c => CircleHits(c, point, radius)), results);
        // overlap: box
        public static Collider2D OverlapBox(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers) { Bounds b = Box(point, size, angle); return Query(Default(layerMask), c => Overlaps(b, c.bounds)).FirstOrDefault(); }
        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers) { Bounds b = Box(point, size, angle); return Query(Default(layerMask), c => Overlaps(b, c.bounds)).ToArray(); }
        public static int OverlapBoxNonAlloc(Vector2 point, Vector2 size, float angle, Collider2D[] results, int layerMask = DefaultRaycastLayers) { Bounds b = Box(point, size, angle); return Fill(Query(Default(layerMask), c => Overlaps(b, c.bounds)), results); }
        public static int OverlapBox(Vector2 point, Vector2 size, float angle, ContactFilter2D filter, Collider2D[] results) { Bounds b = Box(point, size, angle); return Fill(Query(filter, c => Overlaps(b, c.bounds)), results); }
        public static int OverlapBox(Vector2 point, Vector2 size, float angle, ContactFilter2D filter, List<Collider2D> results) { Bounds b = Box(point, size, angle); return Fill(Query(filter, c => Overlaps(b, c.bounds)), results); }
        public static Collider2D OverlapArea(Vector2 a, Vector2 b, int layerMask = DefaultRaycastLayers) => OverlapBox((a + b) / 2f, Vector2.Max(a, b) - Vector2.Min(a, b), 0f, layerMask);
        public static Collider2D[] OverlapAreaAll(Vector2 a, Vector2 b, int layerMask = DefaultRaycastLayers) => OverlapBoxAll((a + b) / 2f, Vector2.Max(a, b) - Vector2.Min(a, b), 0f, layerMask);

        // casts: a box (or a point) swept along a direction; hits sorted by distance.
        static IEnumerable<RaycastHit2D> Sweep(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance, ContactFilter2D filter)
        {
            Vector2 dir = direction.normalized;
            if (float.IsInfinity(distance) || distance > 1e6f) distance = 1e6f;
            Bounds box = Box(origin, size, angle);
            Vector2 half = (Vector2)box.extents;
            var hits = new List<RaycastHit2D>();
            foreach (Collider2D c in Query(filter, _ => true))
            {
                Bounds b = c.bounds;
                Vector2 min = (Vector2)b.min - half, max = (Vector2)b.max + half;
                float tmin = 0f, tmax = distance; Vector2 normal = -dir;
                bool hit = true;
                for (int axis = 0; axis < 2 && hit; axis++)
                {
                    float o = origin[axis], d = dir[axis];
                    if (MathF.Abs(d) < 1e-9f) { if (o < min[axis] || o > max[axis]) hit = false; continue; }
                    float t1 = (min[axis] - o) / d, t2 = (max[axis] - o) / d;
                    float near = MathF.Min(t1, t2), far = MathF.Max(t1, t2);
                    if (near > tmin) { tmin = near; normal = axis == 0 ? new Vector2(-MathF.Sign(d), 0) : new Vector2(0, -MathF.Sign(d)); }
                    tmax = MathF.Min(tmax, far);
                    if (tmin > tmax) hit = false;
                }
                if (!hit) continue;
                bool inside = origin.x >= min.x && origin.x <= max.x && origin.y >= min.y && origin.y <= max.y;
                if (inside && !queriesStartInColliders) continue;
                Vector2 centroid = origin + dir * tmin;
                hits.Add(new RaycastHit2D { collider = c, distance = tmin, fraction = distance > 0 ? tmin / distance : 0f, centroid = centroid, point = b.ClosestPoint(centroid), normal = inside ? -dir : normal });
            }
            return hits.OrderBy(h => h.distance);
        }
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction) => Raycast(origin, direction, float.PositiveInfinity);
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask = DefaultRaycastLayers) => Sweep(origin, Vector2.zero, 0f, direction, distance, Default(layerMask)).FirstOrDefault();
        public static int Raycast(Vector2 origin, Vector2 direction, ContactFilter2D filter, RaycastHit2D[] results, float distance = float.PositiveInfinity) => Fill(Sweep(origin, Vector2.zero, 0f, direction, distance, filter), results);
        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Sweep(origin, Vector2.zero, 0f, direction, distance, Default(layerMask)).ToArray();
        public static int RaycastNonAlloc(Vector2 origin, Vector2 direction, RaycastHit2D[] results, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Fill(Sweep(origin, Vector2.zero, 0f, direction, distance, Default(layerMask)), results);
        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask = DefaultRaycastLayers) => Raycast(start, end - start, (end - start).magnitude, layerMask);
        public static RaycastHit2D BoxCast(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Sweep(origin, size, angle, direction, distance, Default(layerMask)).FirstOrDefault();
        public static int BoxCast(Vector2 origin, Vector2 size, float angle, Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance = float.PositiveInfinity) => Fill(Sweep(origin, size, angle, direction, distance, contactFilter), results);
        public static int BoxCast(Vector2 origin, Vector2 size, float angle, Vector2 direction, ContactFilter2D contactFilter, List<RaycastHit2D> results, float distance = float.PositiveInfinity) => Fill(Sweep(origin, size, angle, direction, distance, contactFilter), results);
        public static RaycastHit2D[] BoxCastAll(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Sweep(origin, size, angle, direction, distance, Default(layerMask)).ToArray();
        public static int BoxCastNonAlloc(Vector2 origin, Vector2 size, float angle, Vector2 direction, RaycastHit2D[] results, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Fill(Sweep(origin, size, angle, direction, distance, Default(layerMask)), results);
        public static RaycastHit2D CircleCast(Vector2 origin, float radius, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Sweep(origin, new Vector2(radius * 2, radius * 2), 0f, direction, distance, Default(layerMask)).FirstOrDefault();
        public static RaycastHit2D GetRayIntersection(Ray ray, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Query(Default(layerMask), c => c.OverlapPoint(ray.origin)).Select(c => new RaycastHit2D { collider = c, point = ray.origin }).FirstOrDefault();

        static (int, int) Pair(Collider2D a, Collider2D b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); return x < y ? (x, y) : (y, x); }
        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2) => IgnoreCollision(collider1, collider2, true);
        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) s_ignored.Add(Pair(collider1, collider2)); else s_ignored.Remove(Pair(collider1, collider2));
        }
        public static bool GetIgnoreCollision(Collider2D collider1, Collider2D collider2) => collider1 != null && collider2 != null && s_ignored.Contains(Pair(collider1, collider2));
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            var p = layer1 < layer2 ? (layer1, layer2) : (layer2, layer1);
            if (ignore) s_ignoredLayers.Add(p); else s_ignoredLayers.Remove(p);
        }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => s_ignoredLayers.Contains(layer1 < layer2 ? (layer1, layer2) : (layer2, layer1));
        public static void SyncTransforms() { }

        // Moves simulated, non-static bodies by their velocity; there is no contact solving.
        public static bool Simulate(float step)
        {
            foreach (Rigidbody2D body in Lifecycle.Find(typeof(Rigidbody2D), false).Cast<Rigidbody2D>())
            {
                if (!body.simulated || body.bodyType == RigidbodyType2D.Static) continue;
                Vector2 v = body.velocity;
                if ((body.constraints & RigidbodyConstraints2D.FreezePositionX) != 0) v.x = 0;
                if ((body.constraints & RigidbodyConstraints2D.FreezePositionY) != 0) v.y = 0;
                if (v != Vector2.zero) body.position += v * step;
            }
            return true;
        }
        internal static void Reset() { s_ignored.Clear(); s_ignoredLayers.Clear(); s_touching.Clear(); queriesHitTriggers = true; queriesStartInColliders = true; }

        // Trigger messages: a collider with a simulated Rigidbody2D overlapping a trigger collider (bounds against bounds)
        // gets OnTriggerEnter2D once, and OnTriggerExit2D when they part or one is disabled; both sides are told.
        static readonly Dictionary<(Collider2D, Collider2D), bool> s_touching = new Dictionary<(Collider2D, Collider2D), bool>();
        internal static void UpdateTriggers()
        {
            var live = Lifecycle.Find(typeof(Collider2D), false).Cast<Collider2D>().Where(c => c.isActiveAndEnabled).ToArray();
            var triggers = live.Where(c => c.isTrigger).ToArray();
            var now = new HashSet<(Collider2D, Collider2D)>();
            foreach (Collider2D body in live)
            {
                Rigidbody2D rb = body.attachedRigidbody;
                if (rb == null || !rb.simulated) continue;
                Bounds bb = body.bounds;
                foreach (Collider2D t in triggers)
                    if (t != body && !GetIgnoreCollision(body, t) && Overlaps(bb, t.bounds)) now.Add((body, t));
            }
            foreach (var pair in s_touching.Keys.ToArray())
                if (!now.Contains(pair))
                {
                    s_touching.Remove(pair);
                    if (pair.Item1 != null && pair.Item2 != null) Tell(pair.Item1, pair.Item2, "OnTriggerExit2D");
                }
            foreach (var pair in now)
                if (!s_touching.ContainsKey(pair)) { s_touching[pair] = true; Tell(pair.Item1, pair.Item2, "OnTriggerEnter2D"); }
        }
        static void Tell(Collider2D a, Collider2D b, string message)
        {
            foreach (Component c in a.gameObject.GetComponents<MonoBehaviour>()) Lifecycle.SendMessage(c, message, b);
            foreach (Component c in b.gameObject.GetComponents<MonoBehaviour>()) Lifecycle.SendMessage(c, message, a);
        }
    }
}
