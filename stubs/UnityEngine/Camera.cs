// Stand-in for the game engine's Camera (projection maths only, nothing rendered); not the engine's code.
using System;
using System.Linq;

namespace UnityEngine
{
    // Viewport coordinates run from (0,0) bottom-left to (1,1) top-right of the screen; z is the distance in front of the camera.
    public sealed class Camera : Behaviour
    {
        public Camera() { }
        // The main camera is the first enabled, active camera tagged "MainCamera".
        public static Camera main => Lifecycle.Find(typeof(Camera), false).Cast<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));

        // A new camera here is orthographic (size 5), as a 2D game's camera is.
        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float depth { get; set; } = -1f;
        public int cullingMask { get; set; } = -1;
        public float aspect => Screen.height > 0 ? Screen.width / (float)Screen.height : 1f;

        float HalfHeight(float distance) => orthographic ? orthographicSize : MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f) * distance;
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = HalfHeight(MathF.Max(local.z, 1e-6f));
            return new Vector3(0.5f + local.x / (2f * h * aspect), 0.5f + local.y / (2f * h), local.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float h = HalfHeight(position.z);
            var local = new Vector3((position.x - 0.5f) * 2f * h * aspect, (position.y - 0.5f) * 2f * h, position.z);
            return transform.position + transform.rotation * local;
        }
        public Vector3 WorldToScreenPoint(Vector3 position) { Vector3 v = WorldToViewportPoint(position); return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z); }
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(new Vector3(position.x / Screen.width, position.y / Screen.height, position.z));
        public Ray ScreenPointToRay(Vector3 position)
        {
            var v = new Vector3(position.x / Screen.width, position.y / Screen.height, nearClipPlane);
            if (orthographic) return new Ray(ViewportToWorldPoint(v), transform.forward);
            return new Ray(transform.position, ViewportToWorldPoint(new Vector3(v.x, v.y, 1f)) - transform.position);
        }
        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane; depth = other.depth; cullingMask = other.cullingMask;
            transform.position = other.transform.position; transform.rotation = other.transform.rotation;
        }
    }
}
