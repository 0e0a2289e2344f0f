// Stand-in for the game engine's 2D physics (colliders, bodies, overlap and cast queries over live colliders); not the engine's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyInterpolation2D { None, Interpolate, Extrapolate }

    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
        public virtual Bounds bounds => Physics2D.WorldBounds(transform, new Bounds(offset, Vector3.zero));
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        public override Bounds bounds => Physics2D.WorldBounds(transform, new Bounds(offset, new Vector3(size.x, size.y, 0f)));
    }

    public sealed class Rigidbody2D : Component
    {
        public Vector2 position { get => transform.position; set => transform.position = new Vector3(value.x, value.y, transform.position.z); }
        public Vector2 velocity { get; set; }
        public bool simulated { get; set; } = true;
        public RigidbodyInterpolation2D interpolation { get; set; }
    }

    public struct ContactFilter2D
    {
        public bool useTriggers, useLayerMask;
        public LayerMask layerMask;
        internal bool Accepts(Collider2D c) =>
            (useTriggers || !c.isTrigger) && (!useLayerMask || ((1 << c.gameObject.layer) & layerMask.value) != 0);
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; set; }
        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
        public float distance { get; set; }
    }

    public static class Physics2D
    {
        public const int DefaultRaycastLayers = -5;
        public static bool queriesHitTriggers { get; set; } = true;
        static readonly HashSet<(int, int)> s_ignored = new HashSet<(int, int)>();

        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            var b = new Bounds(t.TransformPoint(min), Vector3.zero);
            b.Encapsulate(t.TransformPoint(new Vector3(min.x, max.y, min.z)));
            b.Encapsulate(t.TransformPoint(new Vector3(max.x, min.y, min.z)));
            b.Encapsulate(t.TransformPoint(max));
            return b;
        }
        /// <summary>
        /// Shapes are compared only as axis-aligned bounding boxes in this stub, unlike Unity,
        /// which tests the colliders' actual outlines.
        /// </summary>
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
        /// <summary>
        /// For a nonzero angle, the box is widened to the axis-aligned bounds of its rotated
        /// corners, whereas Unity tests the rotated box itself.
        /// </summary>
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
        /// <summary>
        /// The circle is tested against the collider's bounding box, so a circle near a box corner
        /// can count as a hit where Unity, which uses the real shape, would not report one.
        /// </summary>
        static bool CircleHits(Collider2D c, Vector2 center, float radius)
        {
            Vector2 p = c.bounds.ClosestPoint(center);
            return Vector2.Distance(p, center) <= radius;
        }

        // overlap: circle
        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results, int layerMask = DefaultRaycastLayers) => Fill(Query(Default(layerMask), c => CircleHits(c, point, radius)), results);
        public static int OverlapBoxNonAlloc(Vector2 point, Vector2 size, float angle, Collider2D[] results, int layerMask = DefaultRaycastLayers) { Bounds b = Box(point, size, angle); return Fill(Query(Default(layerMask), c => Overlaps(b, c.bounds)), results); }
        public static int OverlapBox(Vector2 point, Vector2 size, float angle, ContactFilter2D filter, Collider2D[] results) { Bounds b = Box(point, size, angle); return Fill(Query(filter, c => Overlaps(b, c.bounds)), results); }

        // casts: a box (or a point) swept along a direction; hits sorted by distance.
        static IEnumerable<RaycastHit2D> Sweep(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance, ContactFilter2D filter)
        {
            Vector2 dir = direction.normalized;
            // Casts are capped at 1e6 units in this stub, whereas Unity accepts an infinite
            // distance.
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
                                Vector2 centroid = origin + dir * tmin;
                hits.Add(new RaycastHit2D { collider = c, distance = tmin, point = b.ClosestPoint(centroid), normal = inside ? -dir : normal });
            }
            return hits.OrderBy(h => h.distance);
        }
        public static int BoxCast(Vector2 origin, Vector2 size, float angle, Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance = float.PositiveInfinity) => Fill(Sweep(origin, size, angle, direction, distance, contactFilter), results);
        public static int BoxCastNonAlloc(Vector2 origin, Vector2 size, float angle, Vector2 direction, RaycastHit2D[] results, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Fill(Sweep(origin, size, angle, direction, distance, Default(layerMask)), results);

        static (int, int) Pair(Collider2D a, Collider2D b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); return x < y ? (x, y) : (y, x); }
        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) s_ignored.Add(Pair(collider1, collider2)); else s_ignored.Remove(Pair(collider1, collider2));
        }
        public static bool GetIgnoreCollision(Collider2D collider1, Collider2D collider2) => collider1 != null && collider2 != null && s_ignored.Contains(Pair(collider1, collider2));

        // Moves simulated bodies by their velocity; there is no contact solving.
        internal static void Simulate(float step)
        {
            foreach (Rigidbody2D body in Lifecycle.Find(typeof(Rigidbody2D), false).Cast<Rigidbody2D>())
            {
                if (body.simulated && body.velocity != Vector2.zero) body.position += body.velocity * step;
            }
        }
        internal static void Reset() { s_ignored.Clear(); s_touching.Clear(); queriesHitTriggers = true; }

        // Trigger messages: a collider with a simulated Rigidbody2D overlapping a trigger collider (bounds against bounds)
        // gets OnTriggerEnter2D once, and OnTriggerExit2D when they part or one is disabled; both sides are told.
        static readonly Dictionary<(Collider2D, Collider2D), bool> s_touching = new Dictionary<(Collider2D, Collider2D), bool>();
        /// <summary>
        /// Only enter and exit are sent in this stub, unlike Unity, which also sends
        /// OnTriggerStay2D on every step that the pair stays overlapped.
        /// </summary>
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
