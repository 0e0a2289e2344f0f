// Stand-in for the game engine's Canvas, CanvasGroup, CanvasRenderer and RectTransformUtility (layout maths only, nothing drawn); not the engine's code.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    [Flags] public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    // A root canvas in a screen-space mode places its RectTransform over the screen: in overlay mode one unit is one
    // screen pixel (times scaleFactor); in camera mode it sits planeDistance in front of worldCamera, filling its view.
    public sealed class Canvas : Behaviour
    {
        RenderMode _mode;
        float _scale = 1f;
        public Canvas() { }
        public static event Action willRenderCanvases;
        public RenderMode renderMode { get => _mode; set { _mode = value; Place(); } }
        public float scaleFactor { get => _scale; set { _scale = Mathf.Max(value, 1e-4f); Place(); } }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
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
        public Rect pixelRect
        {
            get
            {
                if (renderMode == RenderMode.ScreenSpaceCamera && worldCamera != null) return worldCamera.pixelRect;
                return new Rect(0f, 0f, Screen.width, Screen.height);
            }
        }
        public static void ForceUpdateCanvases() { PlaceAll(); willRenderCanvases?.Invoke(); }
        internal static void PlaceAll() { foreach (Canvas c in Lifecycle.Find(typeof(Canvas), false).Cast<Canvas>()) c.Place(); }
        void OnEnable() => Place();
        internal void Place()
        {
            if (gameObject == null || !isRootCanvas || !(transform is RectTransform rt)) return;
            if (_mode == RenderMode.WorldSpace) return;
            Vector2 screen = new Vector2(Screen.width, Screen.height);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.zero; rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = screen / _scale;
            Camera cam = worldCamera;
            if (_mode == RenderMode.ScreenSpaceCamera && cam != null)
            {
                float worldHeight = cam.orthographic ? 2f * cam.orthographicSize : 2f * planeDistance * MathF.Tan(cam.fieldOfView * Mathf.Deg2Rad / 2f);
                float s = worldHeight / (screen.y / _scale);
                rt.position = cam.transform.position + cam.transform.forward * planeDistance;
                rt.rotation = cam.transform.rotation;
                rt.localScale = new Vector3(s, s, s);
            }
            else
            {
                rt.position = new Vector3(screen.x / 2f, screen.y / 2f, 0f);
                rt.rotation = Quaternion.identity;
                rt.localScale = new Vector3(_scale, _scale, _scale);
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
        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => blocksRaycasts;
    }

    public sealed class CanvasRenderer : Component
    {
        Color _color = Color.white;
        Mesh _mesh;
        Material[] _materials = new Material[1];
        Texture _texture;
        public CanvasRenderer() { }
        public bool cullTransparentMesh { get; set; }
        public int materialCount { get => _materials.Length; set => Array.Resize(ref _materials, Math.Max(0, value)); }
        public void SetMesh(Mesh mesh) => _mesh = mesh;
        public void Clear() { _mesh = null; _texture = null; }
        public void SetColor(Color color) => _color = color;
        public Color GetColor() => _color;
        public void SetAlpha(float alpha) => _color.a = alpha;
        public float GetInheritedAlpha()
        {
            float a = _color.a;
            foreach (CanvasGroup g in GetComponentsInParent<CanvasGroup>()) { a *= g.alpha; if (g.ignoreParentGroups) break; }
            return a;
        }
        public void SetMaterial(Material material, int index) { if (index >= _materials.Length) materialCount = index + 1; _materials[index] = material; }
        public void SetMaterial(Material material, Texture texture) { SetMaterial(material, 0); _texture = texture; }
        public void SetTexture(Texture texture) => _texture = texture;
    }

    public static class RectTransformUtility
    {
        // Screen point -> world point on the plane of rect (overlay canvases: no camera, screen pixels are world units).
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector2.zero;
            if (rect == null) return false;
            if (cam == null) { worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z); return true; }
            Ray ray = cam.ScreenPointToRay(screenPoint);
            Vector3 normal = rect.rotation * Vector3.back;
            float denom = Vector3.Dot(ray.direction, normal);
            if (MathF.Abs(denom) < 1e-6f) return false;
            float t = Vector3.Dot(rect.position - ray.origin, normal) / denom;
            worldPoint = ray.GetPoint(t);
            return true;
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect) => RectangleContainsScreenPoint(rect, Input.mousePosition, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var corners = new Vector3[4];
            var b = new Bounds();
            bool first = true;
            foreach (RectTransform r in child.GetComponentsInChildren<RectTransform>())
            {
                r.GetWorldCorners(corners);
                foreach (Vector3 c in corners)
                {
                    Vector3 p = root.InverseTransformPoint(c);
                    if (first) { b = new Bounds(p, Vector3.zero); first = false; } else b.Encapsulate(p);
                }
            }
            return b;
        }
        public static Bounds CalculateRelativeRectTransformBounds(Transform trans) => CalculateRelativeRectTransformBounds(trans, trans);
    }
}
