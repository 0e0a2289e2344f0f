// Stand-in for the game engine's textures, sprites and render textures (pixels kept in memory, nothing drawn); not the engine's code.
using System;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, R8 = 16, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum SpriteMeshType { FullRect, Tight }
    public enum SpritePackingRotation { None = 0, FlipHorizontal = 1, FlipVertical = 2, Rotate180 = 3, Any = 15 }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class Texture : Object
    {
        internal Color32[] m_Pixels = new Color32[0];
        internal int m_Width, m_Height;
        public virtual int width { get => m_Width; set => Resize(value, m_Height); }
        public virtual int height { get => m_Height; set => Resize(m_Width, value); }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        internal void Resize(int w, int h)
        {
            var old = m_Pixels; int ow = m_Width, oh = m_Height;
            m_Width = Math.Max(0, w); m_Height = Math.Max(0, h); m_Pixels = new Color32[m_Width * m_Height];
            for (int y = 0; y < Math.Min(oh, m_Height); y++) for (int x = 0; x < Math.Min(ow, m_Width); x++) m_Pixels[y * m_Width + x] = old[y * ow + x];
        }
        internal Color32 Sample(float u, float v)
        {
            if (m_Width == 0 || m_Height == 0) return default;
            int x = Math.Clamp((int)MathF.Floor(u * m_Width), 0, m_Width - 1), y = Math.Clamp((int)MathF.Floor(v * m_Height), 0, m_Height - 1);
            return m_Pixels[y * m_Width + x];
        }
        internal override Object CloneShallow() { var t = (Texture)base.CloneShallow(); t.m_Pixels = (Color32[])m_Pixels.Clone(); return t; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Resize(width, height); format = textureFormat;
            var blank = new Color32(205, 205, 205, 255); for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = blank;
        }
        public TextureFormat format { get; private set; }
        static Texture2D s_white, s_black, s_clear;
        static Texture2D Filled(ref Texture2D cache, Color32 c)
        {
            if (cache != null) return cache;
            cache = new Texture2D(4, 4, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            for (int i = 0; i < cache.m_Pixels.Length; i++) cache.m_Pixels[i] = c;
            return cache;
        }
        public static Texture2D whiteTexture => Filled(ref s_white, new Color32(255, 255, 255, 255));

        /// <summary>
        /// Coordinates outside the texture are always clamped, whatever wrapMode is; in Unity,
        /// out-of-range coordinates are clamped or repeated according to the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => m_Pixels.Length == 0 ? default : m_Pixels[Math.Clamp(y, 0, m_Height - 1) * m_Width + Math.Clamp(x, 0, m_Width - 1)];
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) m_Pixels[y * m_Width + x] = color; }
        public Color32[] GetPixels32() => (Color32[])m_Pixels.Clone();
        public void SetPixels(Color[] colors) { for (int i = 0; i < Math.Min(colors.Length, m_Pixels.Length); i++) m_Pixels[i] = colors[i]; }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, m_Pixels, Math.Min(colors.Length, m_Pixels.Length));
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public void LoadRawTextureData(byte[] data)
        {
            // The bytes are always read as RGBA, four per pixel, whatever the format is, and any
            // pixels left without data keep their old colour; Unity reads the bytes by the
            // texture's format and throws when too little data is given.
            for (int i = 0; i < m_Pixels.Length && i * 4 + 3 < data.Length; i++)
                m_Pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }
        /// <summary>
        /// These do nothing here: pixels are read straight from memory. In Unity, Apply uploads the
        /// changes to the GPU, and makeNoLongerReadable set to true frees the CPU copy, so later
        /// pixel reads fail.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) { Resize(width, height); this.format = format; return true; }
        // Copies from RenderTexture.active (its kept pixels) into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j;
                    // When no render texture is active, this reads transparent black; Unity reads
                    // from the screen's back buffer in that case.
                    Color32 c = rt != null && sx >= 0 && sy >= 0 && sx < rt.m_Width && sy < rt.m_Height ? rt.m_Pixels[sy * rt.m_Width + sx] : default;
                    SetPixel(destX + i, destY + j, c);
                }
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            Resize(width, height); this.depth = depth; this.format = format;
        }
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool useMipMap { get; set; }
        bool _created;
        internal bool m_Temporary;
        public bool Create() { _created = true; return true; }
        public bool IsCreated() => _created;
        public void Release() => _created = false;
        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // A new texture is made on every call; Unity reuses a matching texture from its pool
            // when one is free.
            var rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { m_Temporary = true };
            rt.Create();
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) { if (active == temp) active = null; temp.Release(); Object.Destroy(temp); } }
    }

    public sealed class Sprite : Object
    {
        Texture2D _texture;
        Rect _rect;
        Vector2 _pivot;
        float _ppu;
        Vector4 _border;
        Sprite() { }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border, false);
        // pivot is given relative to the rect (0..1); the sprite reports it in pixels.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { _texture = texture, _rect = rect, _pivot = Vector2.Scale(pivot, rect.size), _ppu = pixelsPerUnit, _border = border };
        }
        // A blank sprite of the given pixel size: the stand-in's placeholder for art that is not present.
        internal static Sprite Blank(string name, int width = 16, int height = 16)
        {
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < tex.m_Pixels.Length; i++) tex.m_Pixels[i] = default;
            return Create(tex, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, Vector4.zero, false);
        }
        public Texture2D texture => _texture;
        public Rect rect => _rect;
        public Rect textureRect => _rect;
        public Vector2 pivot => _pivot;
        public float pixelsPerUnit => _ppu;
        public Vector4 border => _border;
        public bool packed => false;
        public SpritePackingRotation packingRotation => SpritePackingRotation.None;
        public Bounds bounds
        {
            get
            {
                Vector2 size = _rect.size / _ppu, center = (_rect.size * 0.5f - _pivot) / _ppu;
                return new Bounds(center, new Vector3(size.x, size.y, 0.2f));
            }
        }
    }
}
