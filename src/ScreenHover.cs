/*
 * Tests whether the mouse is over world-space bounds. BeginRead stores the camera ray through the
 * mouse in static fields, which MayHit later reads, so BeginRead must run before any test in a
 * frame. MayHit is a ray-versus-box slab test. TryHitBounds projects the box's eight corners to
 * the screen, checks that the mouse lies in the enclosing rectangle and returns that rectangle's
 * pixel area. TryHit adds visibility and culling-mask checks on a renderer first.
 */
using UnityEngine;

namespace MelveLin
{
    internal static class ScreenHover
    {
        private static Vector3 _rayOrigin;
        private static Vector3 _rayDirection;

        internal static void BeginRead(Camera camera)
        {
            Ray ray = camera.ScreenPointToRay(Input.mousePosition);
            _rayOrigin = ray.origin;
            _rayDirection = ray.direction;
        }

        internal static bool MayHit(Bounds bounds)
        {
            Vector3 min = bounds.min, max = bounds.max;
            float near = 0f, far = float.MaxValue;
            return Axis(_rayOrigin.x, _rayDirection.x, min.x, max.x, ref near, ref far) &&
                Axis(_rayOrigin.y, _rayDirection.y, min.y, max.y, ref near, ref far) &&
                Axis(_rayOrigin.z, _rayDirection.z, min.z, max.z, ref near, ref far);
        }

        /// <summary>
        /// Narrows the [near, far] parameter interval to this axis's slab. near starts at 0 in
        /// MayHit, so boxes entirely behind the ray origin fail. Example: origin 0, direction 1,
        /// slab 2 to 4 gives near 2, far 4. A direction within 1e-7 of zero is treated as parallel,
        /// and the origin must then lie inside the slab.
        /// </summary>
        private static bool Axis(float origin, float direction, float min, float max, ref float near, ref float far)
        {
            if (direction > -0.0000001f && direction < 0.0000001f)
                return origin >= min && origin <= max;
            float first = (min - origin) / direction, second = (max - origin) / direction;
            near = Mathf.Max(near, Mathf.Min(first, second));
            far = Mathf.Min(far, Mathf.Max(first, second));
            return near <= far;
        }

        internal static bool TryHit(Camera camera, Renderer renderer, out float area)
        {
            area = 0f;
            // Rejects disabled, forced-off, inactive renderers and ones on layers the camera's
            // culling mask excludes.
            if (renderer == null || !renderer.enabled || renderer.forceRenderingOff ||
                !renderer.gameObject.activeInHierarchy ||
                (camera.cullingMask & (1 << renderer.gameObject.layer)) == 0)
                return false;

            return TryHitBounds(camera, renderer.bounds, out area);
        }

        internal static bool TryHitBounds(Camera camera, Bounds bounds, out float area)
        {
            area = 0f;
            if (!MayHit(bounds)) return false;

            float left = float.MaxValue, bottom = float.MaxValue, right = float.MinValue, top = float.MinValue;
            Vector3 min = bounds.min, max = bounds.max;
            // Bits 0, 1 and 2 of n pick min or max on x, y and z, covering all eight corners of
            // the box.
            for (int n = 0; n < 8; n++)
            {
                Vector3 point = camera.WorldToScreenPoint(new Vector3(
                    (n & 1) == 0 ? min.x : max.x,
                    (n & 2) == 0 ? min.y : max.y,
                    (n & 4) == 0 ? min.z : max.z));
                // A corner at or behind the camera plane gives no usable screen position, so the
                // whole box is rejected.
                if (point.z <= 0f) return false;
                left = Mathf.Min(left, point.x);
                bottom = Mathf.Min(bottom, point.y);
                right = Mathf.Max(right, point.x);
                top = Mathf.Max(top, point.y);
            }
            Rect shape = Rect.MinMaxRect(left, bottom, right, top);
            Vector3 mouse = Input.mousePosition;
            if (shape.width <= 0f || shape.height <= 0f || !shape.Contains(new Vector2(mouse.x, mouse.y)))
                return false;
            // Area is in squared pixels; callers use it to prefer the smallest, most specific
            // target under the cursor.
            area = shape.width * shape.height;
            return true;
        }
    }
}
