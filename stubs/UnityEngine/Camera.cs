// Stand-in for the game engine's Camera (projection maths only, nothing rendered); not the engine's code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Camera : Behaviour
    {
        readonly List<(CameraEvent, CommandBuffer)> _buffers = new List<(CameraEvent, CommandBuffer)>();
        public Camera() { }
        // The main camera is the first enabled, active camera tagged "MainCamera".
        public static Camera main => Lifecycle.Find(typeof(Camera), false).Cast<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));
        public static Camera current => null;
        public static Camera[] allCameras => Lifecycle.Find(typeof(Camera), false).Cast<Camera>().Where(c => c.isActiveAndEnabled).ToArray();

        // A new camera here is orthographic (size 5), as a 2D project's camera is.
        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; } = -1f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public Rect pixelRect
        {
            get { Rect r = rect; float w = FullWidth, h = FullHeight; return new Rect(r.x * w, r.y * h, r.width * w, r.height * h); }
            set { float w = FullWidth, h = FullHeight; rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h); }
        }
        float FullWidth => targetTexture != null ? targetTexture.width : Screen.width;
        float FullHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => _aspect ?? (pixelRect.height > 0 ? pixelRect.width / pixelRect.height : 1f); set => _aspect = value; }
        float? _aspect;

        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (_projection.HasValue) return _projection.Value;
                if (orthographic) return Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane);
                float f = 1f / MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
                var m = new Matrix4x4 { m00 = f / aspect, m11 = f, m22 = -(farClipPlane + nearClipPlane) / (farClipPlane - nearClipPlane), m23 = -2f * farClipPlane * nearClipPlane / (farClipPlane - nearClipPlane), m32 = -1f };
                return m;
            }
            set => _projection = value;
        }
        Matrix4x4? _projection;

        // Viewport: (0,0) bottom-left to (1,1) top-right of this camera's rect; z is the distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfH = orthographic ? orthographicSize : MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f) * MathF.Max(local.z, 1e-6f);
            return new Vector3(0.5f + local.x / (2f * halfH * aspect), 0.5f + local.y / (2f * halfH), local.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float halfH = orthographic ? orthographicSize : MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f) * position.z;
            var local = new Vector3((position.x - 0.5f) * 2f * halfH * aspect, (position.y - 0.5f) * 2f * halfH, position.z);
            return transform.position + transform.rotation * local;
        }
        public Vector3 ViewportToScreenPoint(Vector3 p) { Rect r = pixelRect; return new Vector3(r.x + p.x * r.width, r.y + p.y * r.height, p.z); }
        public Vector3 ScreenToViewportPoint(Vector3 p) { Rect r = pixelRect; return new Vector3((p.x - r.x) / r.width, (p.y - r.y) / r.height, p.z); }
        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
        public Ray ViewportPointToRay(Vector3 p)
        {
            if (orthographic) return new Ray(ViewportToWorldPoint(new Vector3(p.x, p.y, nearClipPlane)), transform.forward);
            Vector3 origin = transform.position;
            return new Ray(origin, ViewportToWorldPoint(new Vector3(p.x, p.y, 1f)) - origin);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
        public Ray ScreenPointToRay(Vector2 position) => ScreenPointToRay((Vector3)position);

        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; depth = other.depth; cullingMask = other.cullingMask;
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; targetTexture = other.targetTexture; rect = other.rect;
            _aspect = other._aspect; _projection = other._projection;
            transform.position = other.transform.position; transform.rotation = other.transform.rotation;
        }
        public void Render() { foreach (var (_, b) in _buffers) b.Execute(); }
    }
}
