// Stand-in for the game engine's renderers, materials, shaders, meshes, GL, Graphics and command buffers (state kept, nothing drawn); not the engine's code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly List<string> s_names = new List<string>();
        Shader() { }
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_shaders.TryGetValue(name, out Shader s) || s == null) s_shaders[name] = s = new Shader { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) { id = s_names.Count + 1; s_ids[name] = id; s_names.Add(name); }
            return id;
        }
        internal static string IdToName(int id) => id > 0 && id <= s_names.Count ? s_names[id - 1] : "#" + id;
        public int renderQueue => (int)RenderQueue.Geometry;
        public static void EnableKeyword(string keyword) { }
        public static void DisableKeyword(string keyword) { }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        int _queue = -1;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; CopyPropertiesFromMaterial(source);
        }
        public Shader shader { get; set; }
        public int renderQueue { get => _queue >= 0 ? _queue : shader?.renderQueue ?? (int)RenderQueue.Geometry; set => _queue = value; }
        public int passCount => 1;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        T Get<T>(string n, T fallback) => _props.TryGetValue(n, out object v) && v is T t ? t : fallback;
        public bool HasProperty(string n) => _props.ContainsKey(n) || n == "_Color" || n == "_MainTex";
        public bool HasProperty(int id) => HasProperty(Shader.IdToName(id));
        public void SetColor(string n, Color v) => _props[n] = v;
        public void SetColor(int id, Color v) => SetColor(Shader.IdToName(id), v);
        public Color GetColor(string n) => Get(n, n == "_Color" ? Color.white : default(Color));
        public Color GetColor(int id) => GetColor(Shader.IdToName(id));
        public void SetFloat(string n, float v) => _props[n] = v;
        public void SetFloat(int id, float v) => SetFloat(Shader.IdToName(id), v);
        public float GetFloat(string n) => Get(n, 0f);
        public float GetFloat(int id) => GetFloat(Shader.IdToName(id));
        public void SetInt(string n, int v) => _props[n] = (float)v;
        public void SetInt(int id, int v) => SetInt(Shader.IdToName(id), v);
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetInteger(string n, int v) => SetInt(n, v);
        public void SetVector(string n, Vector4 v) => _props[n] = v;
        public void SetVector(int id, Vector4 v) => SetVector(Shader.IdToName(id), v);
        public void SetTexture(string n, Texture t) => _props[n] = t;
        public void SetTexture(int id, Texture t) => SetTexture(Shader.IdToName(id), t);
        public Texture GetTexture(string n) => Get<Texture>(n, null);
        public Texture GetTexture(int id) => GetTexture(Shader.IdToName(id));
        public void SetTextureOffset(string n, Vector2 v) => _props[n + "_ST.offset"] = v;
        public Vector2 GetTextureOffset(string n) => Get(n + "_ST.offset", Vector2.zero);
        public void SetTextureScale(string n, Vector2 v) => _props[n + "_ST.scale"] = v;
        public Vector2 GetTextureScale(string n) => Get(n + "_ST.scale", Vector2.one);
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public void SetOverrideTag(string tag, string value) => _tags[tag] = value;
        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, "");
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => _tags.TryGetValue(tag, out string v) ? v : defaultValue;
        public bool SetPass(int pass) => pass >= 0 && pass < passCount;
        public void CopyPropertiesFromMaterial(Material m)
        {
            _props.Clear(); foreach (var p in m._props) _props[p.Key] = p.Value;
            _keywords.Clear(); _keywords.UnionWith(m._keywords);
            _tags.Clear(); foreach (var t in m._tags) _tags[t.Key] = t.Value;
            _queue = m._queue;
        }
        internal override Object CloneShallow() => new Material(this);
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public bool isEmpty => _props.Count == 0;
        public void Clear() => _props.Clear();
        public void SetColor(string n, Color v) => _props[n] = v;
        public void SetColor(int id, Color v) => SetColor(Shader.IdToName(id), v);
        public Color GetColor(string n) => _props.TryGetValue(n, out object v) && v is Color c ? c : default;
        public Color GetColor(int id) => GetColor(Shader.IdToName(id));
        public bool HasColor(string n) => _props.TryGetValue(n, out object v) && v is Color;
        public bool HasColor(int id) => HasColor(Shader.IdToName(id));
        public void SetFloat(string n, float v) => _props[n] = v;
        public void SetFloat(int id, float v) => SetFloat(Shader.IdToName(id), v);
        public float GetFloat(string n) => _props.TryGetValue(n, out object v) && v is float f ? f : 0f;
        public float GetFloat(int id) => GetFloat(Shader.IdToName(id));
        public void SetVector(string n, Vector4 v) => _props[n] = v;
        public void SetVector(int id, Vector4 v) => SetVector(Shader.IdToName(id), v);
        public void SetTexture(string n, Texture t) => _props[n] = t;
        public void SetTexture(int id, Texture t) => SetTexture(Shader.IdToName(id), t);
        public Texture GetTexture(string n) => _props.TryGetValue(n, out object v) ? v as Texture : null;
        public Texture GetTexture(int id) => GetTexture(Shader.IdToName(id));
        internal void CopyTo(MaterialPropertyBlock other) { other._props.Clear(); foreach (var p in _props) other._props[p.Key] = p.Value; }
    }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set { _materials = value == null ? new Material[0] : new[] { value }; _instanced = false; } }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set { _materials = (Material[])(value ?? new Material[0]).Clone(); _instanced = false; } }
        // Like the engine, reading .material gives this renderer its own copy of the shared one.
        public Material material
        {
            get
            {
                if (_materials.Length == 0) return null;
                if (!_instanced) { _materials[0] = new Material(_materials[0]) { name = _materials[0].name + " (Instance)" }; _instanced = true; }
                return _materials[0];
            }
            set { sharedMaterial = value; _instanced = true; }
        }
        bool _instanced;
        public Material[] materials { get { _ = material; return sharedMaterials; } set => sharedMaterials = value; }
        public void GetPropertyBlock(MaterialPropertyBlock properties) => _block.CopyTo(properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) _block.Clear(); else properties.CopyTo(_block); }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public static class SortingLayer
    {
        internal static readonly List<string> Names = new List<string> { "Default" };
        public static string IDToName(int id) => id >= 0 && id < Names.Count ? Names[id] : "";
        public static int NameToID(string name) { int i = Names.IndexOf(name); if (i < 0) { Names.Add(name); i = Names.Count - 1; } return i; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        Vector2 _size = Vector2.one;
        Sprite _sprite;
        public Sprite sprite { get => _sprite; set { _sprite = value; if (value != null && drawMode == SpriteDrawMode.Simple) _size = value.bounds.size; } }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get => _size; set => _size = value; }
        public override Bounds bounds
        {
            get
            {
                if (_sprite == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = drawMode == SpriteDrawMode.Simple ? _sprite.bounds : new Bounds(Vector3.zero, new Vector3(_size.x, _size.y, 0f));
                if (drawMode == SpriteDrawMode.Simple && (flipX || flipY))
                    local.center = new Vector3(flipX ? -local.center.x : local.center.x, flipY ? -local.center.y : local.center.y, local.center.z);
                return Physics2D.WorldBounds(transform, local);
            }
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh _mesh;
        public Mesh sharedMesh { get => _mesh; set => _mesh = value; }
        public Mesh mesh { get => _mesh ??= new Mesh(); set => _mesh = value; }
    }

    public sealed class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                return m == null ? base.bounds : Physics2D.WorldBounds(transform, m.bounds);
            }
        }
    }

    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        Color[] _colors = new Color[0];
        Color32[] _colors32 = new Color32[0];
        int[] _triangles = new int[0];
        public Mesh() { }
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = (Color[])(value ?? new Color[0]).Clone(); }
        public Color32[] colors32 { get => (Color32[])_colors32.Clone(); set => _colors32 = (Color32[])(value ?? new Color32[0]).Clone(); }
        public int[] triangles { get => (int[])_triangles.Clone(); set => _triangles = (int[])(value ?? new int[0]).Clone(); }
        public int vertexCount => _vertices.Length;
        public Bounds bounds { get; set; }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void SetTriangles(int[] t, int submesh) => triangles = t;
        public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(_vertices); }
        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            _vertices = new Vector3[0]; _normals = new Vector3[0]; _uv = new Vector2[0]; _colors = new Color[0]; _colors32 = new Color32[0]; _triangles = new int[0];
            bounds = default;
        }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds(); b.SetMinMax(min, max); bounds = b;
        }
        internal override Object CloneShallow()
        {
            var m = new Mesh { _vertices = _vertices, _normals = _normals, _uv = _uv, _colors = _colors, _colors32 = _colors32, _triangles = _triangles, bounds = bounds };
            return m;
        }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest, Vector2.one, Vector2.zero);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) => Blit(source, dest, Vector2.one, Vector2.zero);
        // Copies the source, point-sampled at uv * scale + offset, into the destination's kept pixels (or the active one when dest is null).
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            RenderTexture target = dest ?? RenderTexture.active;
            if (target == null || source == null) return;
            for (int y = 0; y < target.m_Height; y++)
                for (int x = 0; x < target.m_Width; x++)
                    target.m_Pixels[y * target.m_Width + x] = source.Sample((x + 0.5f) / target.m_Width * scale.x + offset.x, (y + 0.5f) / target.m_Height * scale.y + offset.y);
        }
        public static void ExecuteCommandBuffer(CommandBuffer buffer) { buffer?.Execute(); }
        public static void DrawTexture(Rect screenRect, Texture texture) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
    }

    // Immediate-mode drawing: calls are checked for pairing and otherwise draw nothing.
    public static class GL
    {
        public const int TRIANGLES = 4, TRIANGLE_STRIP = 5, QUADS = 7, LINES = 1, LINE_STRIP = 2;
        static int s_depth, s_mode = -1;
        static Matrix4x4 s_matrix = Matrix4x4.identity;
        static readonly Stack<Matrix4x4> s_stack = new Stack<Matrix4x4>();
        internal static int VerticesThisFrame;
        public static void PushMatrix() { s_stack.Push(s_matrix); s_depth++; }
        public static void PopMatrix() { if (s_stack.Count > 0) s_matrix = s_stack.Pop(); s_depth--; }
        public static void LoadPixelMatrix() => LoadPixelMatrix(0, Screen.width, 0, Screen.height);
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) => s_matrix = Matrix4x4.Ortho(left, right, bottom, top, -1, 100);
        public static void Viewport(Rect pixelRect) { }
        public static void Begin(int mode) => s_mode = mode;
        public static void End() => s_mode = -1;
        public static void Vertex3(float x, float y, float z) { if (s_mode >= 0) VerticesThisFrame++; }
        public static void Vertex(Vector3 v) => Vertex3(v.x, v.y, v.z);
        public static void Color(Color c) { }
        public static void TexCoord2(float x, float y) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public static void Flush() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CullMode { Off, Front, Back }
    public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeForwardOpaque = 4, AfterForwardOpaque, BeforeImageEffects = 18, AfterImageEffects = 17, AfterEverything = 21 }

    public struct RenderTargetIdentifier
    {
        internal readonly Texture Texture;
        public RenderTargetIdentifier(Texture tex) { Texture = tex; }
        public static implicit operator RenderTargetIdentifier(RenderTexture rt) => new RenderTargetIdentifier(rt);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
    }

    // Records its commands; executing one clears its render target's kept pixels and otherwise draws nothing.
    public class CommandBuffer : IDisposable
    {
        readonly List<(string op, object arg)> _commands = new List<(string, object)>();
        public string name { get; set; } = "";
        public void Clear() => _commands.Clear();
        public void Release() => _commands.Clear();
        public void Dispose() => Release();
        public void SetRenderTarget(RenderTargetIdentifier rt) => _commands.Add(("target", rt.Texture));
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => _commands.Add(("clear", clearColor ? (object)backgroundColor : null));
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth) => ClearRenderTarget(clearDepth, clearColor, backgroundColor);
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => _commands.Add(("viewproj", (view, proj)));
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) => DrawMesh(mesh, matrix, material, 0, -1, null);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex) => DrawMesh(mesh, matrix, material, submeshIndex, -1, null);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) => DrawMesh(mesh, matrix, material, submeshIndex, shaderPass, null);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) => _commands.Add(("mesh", mesh));
        public void Blit(Texture source, RenderTargetIdentifier dest) => _commands.Add(("blit", (source, dest.Texture)));
        internal int Count => _commands.Count;
        internal void Execute()
        {
            Texture target = null;
            foreach (var (op, arg) in _commands)
            {
                if (op == "target") target = arg as Texture;
                else if (op == "clear" && arg is Color c && target != null) { Color32 c32 = c; for (int i = 0; i < target.m_Pixels.Length; i++) target.m_Pixels[i] = c32; }
                else if (op == "blit" && arg is ValueTuple<Texture, Texture> b && b.Item2 is RenderTexture rt) Graphics.Blit(b.Item1, rt);
            }
        }
    }
}
