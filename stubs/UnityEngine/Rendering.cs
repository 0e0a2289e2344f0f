// Stand-in for the game engine's renderers, materials, shaders, meshes, GL, Graphics and command buffers (state kept, nothing drawn); not the engine's code.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Any shader name is found (the game's shaders are art, absent here); property names get stable ids.
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly List<string> s_names = new List<string>();
        Shader() { }
        /// <summary>
        /// Unity returns null for a name that matches no shader it has.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_shaders.TryGetValue(name, out Shader s) || s == null) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) { id = s_names.Count + 1; s_ids[name] = id; s_names.Add(name); }
            return id;
        }
        internal static string IdToName(int id) => id > 0 && id <= s_names.Count ? s_names[id - 1] : "#" + id;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var p in source._props) _props[p.Key] = p.Value;
            _keywords.UnionWith(source._keywords);
            foreach (var t in source._tags) _tags[t.Key] = t.Value;
        }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = (int)RenderQueue.Geometry;
        public Texture mainTexture { get => _props.TryGetValue("_MainTex", out object t) ? t as Texture : null; set => _props["_MainTex"] = value; }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        // A property exists once set (and _Color / _MainTex always, as every sprite shader has them).
        public bool HasProperty(string n) => _props.ContainsKey(n) || n == "_Color" || n == "_MainTex";
        public bool HasProperty(int id) => HasProperty(Shader.IdToName(id));
        public void SetColor(string n, Color v) => _props[n] = v;
        public Color GetColor(string n) => _props.TryGetValue(n, out object v) && v is Color c ? c : n == "_Color" ? Color.white : default;
        public Color GetColor(int id) => GetColor(Shader.IdToName(id));
        public void SetFloat(string n, float v) => _props[n] = v;
        public void SetInt(string n, int v) => _props[n] = (float)v;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public void SetOverrideTag(string tag, string value) => _tags[tag] = value;
        public bool SetPass(int pass) => pass == 0;
        internal override Object CloneShallow() => new Material(this);
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public bool isEmpty => _props.Count == 0;
        public void Clear() => _props.Clear();
        public void SetColor(int id, Color v) => _props[Shader.IdToName(id)] = v;
        public void SetColor(string n, Color v) => _props[n] = v;
        public Color GetColor(int id) => _props.TryGetValue(Shader.IdToName(id), out object v) && v is Color c ? c : default;
        public bool HasColor(int id) => _props.TryGetValue(Shader.IdToName(id), out object v) && v is Color;
        public void SetTexture(int id, Texture t) => _props[Shader.IdToName(id)] = t;
        public void SetTexture(string n, Texture t) => _props[n] = t;
        internal void CopyTo(MaterialPropertyBlock other) { other._props.Clear(); foreach (var p in _props) other._props[p.Key] = p.Value; }
    }

    public class Renderer : Component
    {
        readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public void GetPropertyBlock(MaterialPropertyBlock properties) => _block.CopyTo(properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) _block.Clear(); else properties.CopyTo(_block); }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    // Bounds come from the sprite's rectangle, pivot and pixels per unit, through the transform.
    public sealed class SpriteRenderer : Renderer
    {
        Sprite _sprite;
        public Sprite sprite { get => _sprite; set { _sprite = value; if (value != null) size = value.bounds.size; } }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
        public override Bounds bounds
        {
            get
            {
                if (_sprite == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = _sprite.bounds;
                local.center = new Vector3(flipX ? -local.center.x : local.center.x, flipY ? -local.center.y : local.center.y, local.center.z);
                return Physics2D.WorldBounds(transform, local);
            }
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Unity's getter duplicates an assigned shared mesh on first access so that edits stay
        /// with this filter, whereas this stub returns the shared mesh itself and creates a new one
        /// only when there is none.
        /// </summary>
        public Mesh mesh { get => sharedMesh ??= new Mesh(); set => sharedMesh = value; }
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

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        int[] _triangles = new int[0];
        public Mesh() { }
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public int[] triangles { get => (int[])_triangles.Clone(); set => _triangles = (int[])(value ?? new int[0]).Clone(); }
        public int vertexCount => _vertices.Length;
        public Bounds bounds { get; set; }
        public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(_vertices); }
        public void SetVertices(List<Vector3> v) => _vertices = v.ToArray();
        /// <summary>
        /// The submesh index is ignored and the whole triangle list is replaced, unlike Unity,
        /// which sets only that submesh. Bounds are also not recalculated here, whereas Unity's
        /// SetTriangles recalculates them by default.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => _triangles = t.ToArray();
        public void SetTriangles(int[] t, int submesh) => triangles = t;
        public void Clear() { _vertices = new Vector3[0]; _normals = new Vector3[0]; _uv = new Vector2[0]; _triangles = new int[0]; bounds = default; }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds(); b.SetMinMax(min, max); bounds = b;
        }
        internal override Object CloneShallow() => new Mesh { _vertices = _vertices, _normals = _normals, _uv = _uv, _triangles = _triangles, bounds = bounds };
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        // Copies the source, point-sampled at uv * scale + offset, into the destination's kept pixels (or the active one when dest is null).
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // When dest is null, this stub writes into RenderTexture.active, whereas Unity blits
            // to the screen unless the main camera renders to a texture.
            RenderTexture target = dest ?? RenderTexture.active;
            if (target == null || source == null) return;
            for (int y = 0; y < target.m_Height; y++)
                for (int x = 0; x < target.m_Width; x++)
                    target.m_Pixels[y * target.m_Width + x] = source.Sample((x + 0.5f) / target.m_Width * scale.x + offset.x, (y + 0.5f) / target.m_Height * scale.y + offset.y);
        }
        public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer?.Execute();
    }

    // Immediate-mode drawing: the matrix stack is kept and nothing is drawn.
    public static class GL
    {
        public const int TRIANGLES = 4;
        static Matrix4x4 s_matrix = Matrix4x4.identity;
        static readonly Stack<Matrix4x4> s_stack = new Stack<Matrix4x4>();
        public static void PushMatrix() => s_stack.Push(s_matrix);
        public static void PopMatrix() { if (s_stack.Count > 0) s_matrix = s_stack.Pop(); }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) => s_matrix = Matrix4x4.Ortho(left, right, bottom, top, -1, 100);
        public static void Viewport(Rect pixelRect) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Vertex3(float x, float y, float z) { }
        public static void Color(Color c) { }
        public static void TexCoord2(float x, float y) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum RenderQueue { Geometry = 2000, Transparent = 3000 }
    public enum ShadowCastingMode { Off, On }

    public struct RenderTargetIdentifier
    {
        internal readonly Texture Texture;
        public RenderTargetIdentifier(Texture tex) { Texture = tex; }
        public static implicit operator RenderTargetIdentifier(RenderTexture rt) => new RenderTargetIdentifier(rt);
    }

    // Records its commands; executing it clears its render target's kept pixels and otherwise draws nothing.
    public class CommandBuffer
    {
        readonly List<(string op, object arg)> _commands = new List<(string, object)>();
        public CommandBuffer() { }
        public string name { get; set; } = "";
        public void Clear() => _commands.Clear();
        public void Release() => _commands.Clear();
        public void SetRenderTarget(RenderTargetIdentifier rt) => _commands.Add(("target", rt.Texture));
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => _commands.Add(("clear", clearColor ? (object)backgroundColor : null));
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => _commands.Add(("viewproj", (view, proj)));
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) => _commands.Add(("mesh", mesh));
        internal void Execute()
        {
            Texture target = null;
            foreach (var (op, arg) in _commands)
            {
                if (op == "target") target = arg as Texture;
                else if (op == "clear" && arg is Color c && target != null) { Color32 c32 = c; for (int i = 0; i < target.m_Pixels.Length; i++) target.m_Pixels[i] = c32; }
            }
        }
    }
}
