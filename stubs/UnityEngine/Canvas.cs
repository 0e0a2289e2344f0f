// Stand-in for the game engine's Canvas, CanvasGroup, CanvasRenderer and RectTransformUtility (layout maths only, nothing drawn); not the engine's code.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    // A root canvas in a screen-space mode covers the screen: its RectTransform is centred on the screen, one unit a
    // pixel (overlay, or camera mode without a camera), or placed planeDistance in front of worldCamera, filling its view.
    // The frame step updates the canvases after LateUpdate (willRenderCanvases), as ForceUpdateCanvases does.
    public sealed class Canvas : Behaviour
    {
        RenderMode _mode;
        Camera _camera;
        public Canvas() { }
        public static event Action willRenderCanvases;
        public RenderMode renderMode { get => _mode; set { _mode = value; Place(); } }
        public Camera worldCamera { get => _camera; set { _camera = value; Place(); } }
        public float planeDistance { get; set; } = 100f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent) { Canvas c = t.GetComponent<Canvas>(); if (c != null) root = c; }
                return root;
            }
        }
        public Rect pixelRect => new Rect(0f, 0f, Screen.width, Screen.height);
        public static void ForceUpdateCanvases() { PlaceAll(); willRenderCanvases?.Invoke(); }
        internal static void PlaceAll() { foreach (Canvas c in Lifecycle.Find(typeof(Canvas), false).Cast<Canvas>()) c.Place(); }
        void OnEnable() => Place();
        void Place()
        {
            if (gameObject == null || _mode == RenderMode.WorldSpace || !isRootCanvas || !(transform is RectTransform rt)) return;
            var screen = new Vector2(Screen.width, Screen.height);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.zero; rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = screen;
            if (_mode == RenderMode.ScreenSpaceCamera && _camera != null)
            {
                float worldHeight = _camera.orthographic ? 2f * _camera.orthographicSize : 2f * planeDistance * MathF.Tan(_camera.fieldOfView * Mathf.Deg2Rad / 2f);
                float s = worldHeight / screen.y;
                rt.position = _camera.transform.position + _camera.transform.forward * planeDistance;
                rt.rotation = _camera.transform.rotation;
                rt.localScale = new Vector3(s, s, s);
            }
            else
            {
                rt.position = new Vector3(screen.x / 2f, screen.y / 2f, 0f);
                rt.rotation = Quaternion.identity;
                rt.localScale = Vector3.one;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public CanvasGroup() { }
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        Color _color = Color.white;
        public CanvasRenderer() { }
        public bool cullTransparentMesh { get; set; }
        public Mesh mesh { get; private set; }
        public void SetMesh(Mesh mesh) => this.mesh = mesh;
        public void SetColor(Color color) => _color = color;
        public Color GetColor() => _color;
        public void SetAlpha(float alpha) => _color.a = alpha;
    }

    public static class RectTransformUtility
    {
        // Screen point -> point on the plane of rect (no camera: overlay canvases, where screen pixels are world units).
        static bool ToWorld(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 world)
        {
            // With no camera the point keeps the screen x and y and takes the rect's z, with no
            // cast onto the rect's plane, so a rotated rect maps differently than in Unity, which
            // casts a forward ray from the screen point and intersects it with that plane.
            world = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
            if (cam == null) return true;
            Ray ray = cam.ScreenPointToRay(screenPoint);
            Vector3 normal = rect.rotation * Vector3.back;
            float denom = Vector3.Dot(ray.direction, normal);
            if (MathF.Abs(denom) < 1e-6f) return false;
            world = ray.GetPoint(Vector3.Dot(rect.position - ray.origin, normal) / denom);
            return true;
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null || !ToWorld(rect, screenPoint, cam, out Vector3 world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }
}
