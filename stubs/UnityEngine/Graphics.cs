// Stand-in for the Unity engine (UnityEngine): graphics data (textures, sprites, meshes, shaders, materials); nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CullMode { Off, Front, Back }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, RG16 = 62, R8 = 63 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        protected int m_Width, m_Height;
        public virtual int width { get => m_Width; set => throw new NotSupportedException("Use Reinitialize to resize a texture."); }
        public virtual int height { get => m_Height; set => throw new NotSupportedException("Use Reinitialize to resize a texture."); }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public virtual bool isReadable => true;
    }

    /// <summary>Pixels held in memory, row 0 at the bottom (index = y * width + x).</summary>
    public sealed class Texture2D : Texture
    {
        Color[] m_Pixels;
        TextureFormat m_Format;
        bool m_MipChain, m_Linear, m_Readable = true;
        static Texture2D s_white, s_black;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Linear = linear;
            Reinitialize(width, height, textureFormat, mipChain);
        }

        public TextureFormat format => m_Format;
        public int mipmapCount => m_MipChain ? 1 + (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(m_Width, m_Height)))) : 1;
        public override bool isReadable => m_Readable;
        public static Texture2D whiteTexture => s_white ? s_white : s_white = Filled("UnityWhite", Color.white);
        public static Texture2D blackTexture => s_black ? s_black : s_black = Filled("UnityBlack", Color.black);
        static Texture2D Filled(string name, Color c) { var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name }; Array.Fill(t.m_Pixels, c); return t; }

        public bool Reinitialize(int width, int height) => Reinitialize(width, height, m_Format, m_MipChain);
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            m_Width = width; m_Height = height; m_Format = format; m_MipChain = hasMipMap;
            m_Pixels = new Color[width * height];
            return true;
        }
        public bool Resize(int width, int height) => Reinitialize(width, height);
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) => Reinitialize(width, height, format, hasMipMap);

        void Readable() { if (!m_Readable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts."); }
        public Color[] GetPixels() { Readable(); return (Color[])m_Pixels.Clone(); }
        public Color[] GetPixels(int miplevel) => GetPixels();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Readable();
            var block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) Array.Copy(m_Pixels, (y + j) * m_Width + x, block, j * blockWidth, blockWidth);
            return block;
        }
        public Color32[] GetPixels32() => GetPixels().Select(c => (Color32)c).ToArray();
        public void SetPixels(Color[] colors)
        {
            Readable();
            if (colors == null || colors.Length < m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, m_Pixels, m_Pixels.Length);
        }
        public void SetPixels(Color[] colors, int miplevel) { if (miplevel == 0) SetPixels(colors); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            Readable();
            for (int j = 0; j < blockHeight; j++) Array.Copy(colors, j * blockWidth, m_Pixels, (y + j) * m_Width + x, blockWidth);
        }
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        public Color GetPixel(int x, int y)
        {
            Readable();
            x = Wrap(x, m_Width); y = Wrap(y, m_Height);
            return m_Pixels[y * m_Width + x];
        }
        int Wrap(int i, int n) => wrapMode == TextureWrapMode.Repeat ? ((i % n) + n) % n : Math.Clamp(i, 0, n - 1);
        public void SetPixel(int x, int y, Color color) { Readable(); if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) m_Pixels[y * m_Width + x] = color; }
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * m_Width - 0.5f, fy = v * m_Height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            return Color.LerpUnclamped(Color.LerpUnclamped(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx), Color.LerpUnclamped(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx), ty);
        }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) m_Readable = false; }
        internal void LoadPixels(int width, int height, Color[] pixels, bool readable)
        {
            Reinitialize(width, height, TextureFormat.RGBA32, m_MipChain);
            m_Pixels = pixels;
            m_Readable = readable;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG (or JPG...) data with StbImageSharp, resizing the texture; false when the data is not an image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex is null) throw new NullReferenceException("The texture is null.");
            if (data == null || data.Length == 0) return false;
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null || image.Width <= 0 || image.Height <= 0) return false;
            int w = image.Width, h = image.Height;
            byte[] d = image.Data;
            var pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = ((h - 1 - y) * w + x) * 4;
                    pixels[y * w + x] = new Color(d[s] / 255f, d[s + 1] / 255f, d[s + 2] / 255f, d[s + 3] / 255f);
                }
            tex.LoadPixels(w, h, pixels, !markNonReadable);
            return true;
        }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Sprite : Object
    {
        Texture2D m_Texture;
        Rect m_Rect;
        Vector2 m_Pivot;
        float m_PixelsPerUnit;
        Sprite() { }

        /// <summary>pivot is relative to the rect (0..1); null when the rect lies outside the texture.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (!texture) { Debug.LogError("Sprite.Create: texture is null"); return null; }
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height || rect.width <= 0 || rect.height <= 0)
            {
                Debug.LogError("Could not create sprite: the rect is outside the texture.");
                return null;
            }
            return new Sprite { m_Texture = texture, m_Rect = rect, m_Pivot = pivot, m_PixelsPerUnit = pixelsPerUnit };
        }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit);

        public Texture2D texture => m_Texture;
        public Rect rect => m_Rect;
        public Rect textureRect => m_Rect;
        public Vector2 textureRectOffset => Vector2.zero;
        /// <summary>In pixels, from the rect's bottom-left corner.</summary>
        public Vector2 pivot => Vector2.Scale(m_Pivot, m_Rect.size);
        public float pixelsPerUnit => m_PixelsPerUnit;
        public Bounds bounds { get { Vector2 size = m_Rect.size / m_PixelsPerUnit; return new Bounds(Vector2.Scale(new Vector2(0.5f, 0.5f) - m_Pivot, size), size); } }
    }

    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    /// <summary>Vertex arrays, sub-mesh index lists and bounds. Getters and setters copy, as Unity's do.</summary>
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = Array.Empty<Vector3>(), m_Normals = Array.Empty<Vector3>();
        Vector4[] m_Tangents = Array.Empty<Vector4>();
        Vector2[] m_UV = Array.Empty<Vector2>(), m_UV2 = Array.Empty<Vector2>();
        Color[] m_Colors = Array.Empty<Color>();
        List<int[]> m_SubMeshes = new() { Array.Empty<int>() };
        Bounds m_Bounds;
        static readonly Dictionary<PrimitiveType, Mesh> s_primitives = new();

        public Mesh() { }

        static T[] Copy<T>(T[] a) => a == null ? Array.Empty<T>() : (T[])a.Clone();
        public Vector3[] vertices { get => Copy(m_Vertices); set => m_Vertices = Copy(value); }
        public Vector3[] normals { get => Copy(m_Normals); set => m_Normals = Copy(value); }
        public Vector4[] tangents { get => Copy(m_Tangents); set => m_Tangents = Copy(value); }
        public Vector2[] uv { get => Copy(m_UV); set => m_UV = Copy(value); }
        public Vector2[] uv2 { get => Copy(m_UV2); set => m_UV2 = Copy(value); }
        public Color[] colors { get => Copy(m_Colors); set => m_Colors = Copy(value); }
        public Color32[] colors32 { get => m_Colors.Select(c => (Color32)c).ToArray(); set => m_Colors = value?.Select(c => (Color)c).ToArray() ?? Array.Empty<Color>(); }
        /// <summary>All sub-meshes' triangles; setting makes one sub-mesh and recalculates the bounds.</summary>
        public int[] triangles { get => m_SubMeshes.SelectMany(s => s).ToArray(); set { m_SubMeshes = new() { Copy(value) }; RecalculateBounds(); } }
        public int vertexCount => m_Vertices.Length;
        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set { while (m_SubMeshes.Count < value) m_SubMeshes.Add(Array.Empty<int>()); if (value >= 0 && m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value); }
        }
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
        public bool isReadable => true;

        public int[] GetTriangles(int submesh) => Copy(m_SubMeshes[submesh]);
        public int[] GetIndices(int submesh) => GetTriangles(submesh);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh >= m_SubMeshes.Count) subMeshCount = submesh + 1;
            m_SubMeshes[submesh] = Copy(triangles);
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true) => SetTriangles(indices, submesh, calculateBounds);
        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        public void SetTangents(List<Vector4> inTangents) => m_Tangents = inTangents.ToArray();
        public void SetColors(List<Color> inColors) => m_Colors = inColors.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_UV = uvs.ToArray(); else if (channel == 1) m_UV2 = uvs.ToArray(); }
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_Vertices); }
        public void Clear(bool keepVertexLayout = true)
        {
            m_Vertices = Array.Empty<Vector3>(); m_Normals = Array.Empty<Vector3>(); m_Tangents = Array.Empty<Vector4>();
            m_UV = Array.Empty<Vector2>(); m_UV2 = Array.Empty<Vector2>(); m_Colors = Array.Empty<Color>();
            m_SubMeshes = new() { Array.Empty<int>() }; m_Bounds = default;
        }
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Optimize() { }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Area-weighted face normals summed per vertex (front faces wind clockwise).</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (int[] tris in m_SubMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 face = Vector3.Cross(m_Vertices[tris[i + 1]] - m_Vertices[tris[i]], m_Vertices[tris[i + 2]] - m_Vertices[tris[i]]);
                    n[tris[i]] += face; n[tris[i + 1]] += face; n[tris[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        /// <summary>Per-vertex tangents from the UV layout (w = handedness), orthogonalised against the normals.</summary>
        public void RecalculateTangents()
        {
            int count = m_Vertices.Length;
            var tan1 = new Vector3[count];
            var tan2 = new Vector3[count];
            bool hasUV = m_UV.Length == count;
            foreach (int[] tris in m_SubMeshes)
                for (int i = 0; hasUV && i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
                    float s1 = m_UV[b].x - m_UV[a].x, t1 = m_UV[b].y - m_UV[a].y, s2 = m_UV[c].x - m_UV[a].x, t2 = m_UV[c].y - m_UV[a].y;
                    float det = s1 * t2 - s2 * t1, r = det == 0f ? 0f : 1f / det;
                    Vector3 sdir = (e1 * t2 - e2 * t1) * r, tdir = (e2 * s1 - e1 * s2) * r;
                    tan1[a] += sdir; tan1[b] += sdir; tan1[c] += sdir;
                    tan2[a] += tdir; tan2[b] += tdir; tan2[c] += tdir;
                }
            var result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 n = i < m_Normals.Length ? m_Normals[i] : Vector3.up;
                Vector3 t = (tan1[i] - n * Vector3.Dot(n, tan1[i])).normalized;
                if (t == Vector3.zero) { t = Vector3.Cross(n, Vector3.up); if (t.sqrMagnitude < 1e-6f) t = Vector3.Cross(n, Vector3.right); t = t.normalized; }
                result[i] = new Vector4(t.x, t.y, t.z, Vector3.Dot(Vector3.Cross(n, t), tan2[i]) < 0f ? -1f : 1f);
            }
            m_Tangents = result;
        }

        /// <summary>The built-in meshes of GameObject.CreatePrimitive (shared, as Unity's are).</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (s_primitives.TryGetValue(type, out Mesh cached) && cached) return cached;
            Mesh mesh = type switch
            {
                PrimitiveType.Sphere => Lathe(Enumerable.Range(0, 11).Select(i => { float a = Mathf.PI * i / 10f; return new Vector2(0.5f * Mathf.Sin(a), -0.5f * Mathf.Cos(a)); }).ToArray()),
                PrimitiveType.Capsule => Lathe(Enumerable.Range(0, 12).Select(i => { float a = Mathf.PI * (i < 6 ? i : i - 1) / 10f; return new Vector2(0.5f * Mathf.Sin(a), -0.5f * Mathf.Cos(a) + (i < 6 ? -0.5f : 0.5f)); }).ToArray()),
                PrimitiveType.Cylinder => Lathe(new[] { new Vector2(0f, -1f), new Vector2(0.5f, -1f), new Vector2(0.5f, 1f), new Vector2(0f, 1f) }),
                PrimitiveType.Cube => Box(),
                PrimitiveType.Plane => Quad(10f, Vector3.up),
                _ => Quad(1f, Vector3.back),
            };
            mesh.name = type.ToString();
            return s_primitives[type] = mesh;
        }

        /// <summary>A surface of revolution around Y from a (radius, height) profile, 16 segments.</summary>
        static Mesh Lathe(Vector2[] profile)
        {
            const int seg = 16;
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int p = 0; p < profile.Length; p++)
                for (int s = 0; s <= seg; s++)
                {
                    float a = 2f * Mathf.PI * s / seg;
                    v.Add(new Vector3(profile[p].x * Mathf.Cos(a), profile[p].y, profile[p].x * Mathf.Sin(a)));
                    uv.Add(new Vector2((float)s / seg, (float)p / (profile.Length - 1)));
                }
            for (int p = 0; p + 1 < profile.Length; p++)
                for (int s = 0; s < seg; s++)
                {
                    int a = p * (seg + 1) + s, b = a + seg + 1;
                    t.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                }
            return Finish(v.ToArray(), uv.ToArray(), t.ToArray());
        }

        static Mesh Box()
        {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                Quaternion q = Quaternion.LookRotation(-n, Mathf.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up);
                int start = v.Count;
                foreach (Vector2 c in new[] { new Vector2(-0.5f, -0.5f), new Vector2(-0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, -0.5f) })
                { v.Add(n * 0.5f + q * new Vector3(c.x, c.y, 0f)); uv.Add(c + new Vector2(0.5f, 0.5f)); }
                t.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            return Finish(v.ToArray(), uv.ToArray(), t.ToArray());
        }

        static Mesh Quad(float size, Vector3 normal)
        {
            Quaternion q = Quaternion.LookRotation(-normal, Mathf.Abs(normal.y) > 0.5f ? Vector3.forward : Vector3.up);
            var c = new[] { new Vector2(-0.5f, -0.5f), new Vector2(-0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, -0.5f) };
            return Finish(c.Select(p => q * new Vector3(p.x * size, p.y * size, 0f)).ToArray(), c.Select(p => p + new Vector2(0.5f, 0.5f)).ToArray(), new[] { 0, 1, 2, 0, 2, 3 });
        }

        static Mesh Finish(Vector3[] v, Vector2[] uv, int[] t)
        {
            var mesh = new Mesh { vertices = v, uv = uv, triangles = t };
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            return mesh;
        }
    }

    /// <summary>A shader is a name plus the properties it declares (with their default values).</summary>
    public sealed class Shader : Object
    {
        static Dictionary<string, Shader> s_builtin;
        static readonly Dictionary<string, int> s_ids = new();
        static readonly List<string> s_names = new();
        internal readonly Dictionary<string, object> m_Defaults = new();

        /// <summary>Stand-in only: a shader that declares the given properties.</summary>
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            foreach (string p in properties) m_Defaults[p] = DefaultFor(p);
        }

        public int renderQueue { get; set; } = 2000;
        public bool isSupported => true;
        public int maximumLOD { get; set; } = -1;

        public static Shader Find(string name)
        {
            if (s_builtin == null)
            {
                s_builtin = new Dictionary<string, Shader>();
                void Add(string n, int queue, params string[] props) => s_builtin[n] = new Shader(n, props) { renderQueue = queue, hideFlags = HideFlags.DontUnloadUnusedAsset };
                Add("Standard", 2000, "_Color", "_MainTex", "_Cutoff", "_BumpMap", "_BumpScale", "_MetallicGlossMap", "_Metallic", "_Glossiness", "_GlossMapScale", "_EmissionColor", "_EmissionMap",
                    "_OcclusionMap", "_OcclusionStrength", "_ParallaxMap", "_Parallax", "_Cull", "_SrcBlend", "_DstBlend", "_ZWrite", "_SpecularHighlights", "_GlossyReflections", "_Mode");
                Add("Sprites/Default", 3000, "_MainTex", "_Color", "_RendererColor");
                Add("Unlit/Color", 2000, "_Color");
                Add("Unlit/Texture", 2000, "_MainTex");
                Add("Unlit/Transparent", 3000, "_MainTex");
                Add("UI/Default", 3000, "_MainTex", "_Color");
            }
            return name != null && s_builtin.TryGetValue(name, out Shader s) ? s : null;
        }

        internal static object DefaultFor(string p) => p switch
        {
            "_EmissionColor" => Color.black,
            "_Glossiness" or "_Cutoff" => 0.5f,
            "_BumpScale" or "_GlossMapScale" or "_OcclusionStrength" or "_SpecularHighlights" or "_GlossyReflections" or "_SrcBlend" or "_ZWrite" => 1f,
            "_Parallax" => 0.02f,
            "_Cull" => 2f,
            _ when p.EndsWith("Color", StringComparison.Ordinal) => Color.white,
            _ when p.EndsWith("Tex", StringComparison.Ordinal) || p.EndsWith("Map", StringComparison.Ordinal) => null,
            _ => 0f,
        };
        internal bool Declares(string property) => m_Defaults.ContainsKey(property);
        public int GetPropertyCount() => m_Defaults.Count;
        public string GetPropertyName(int propertyIndex) => m_Defaults.Keys.ElementAt(propertyIndex);
        public int FindPropertyIndex(string propertyName) => m_Defaults.Keys.ToList().IndexOf(propertyName);

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) { id = s_names.Count + 1; s_ids[name] = id; s_names.Add(name); }
            return id;
        }
        internal static string IdToName(int id) => id > 0 && id <= s_names.Count ? s_names[id - 1] : "";
    }

    /// <summary>Keeps the values and keywords set on it; unset values read as the shader's defaults.</summary>
    public class Material : Object
    {
        Shader m_Shader;
        Dictionary<string, object> m_Values = new();
        List<string> m_Keywords = new();
        int m_RenderQueue = -1;
        static Material s_default;

        public Material(Shader shader) => m_Shader = shader;
        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            m_Values = new Dictionary<string, object>(source.m_Values);
            m_Keywords = new List<string>(source.m_Keywords);
            m_RenderQueue = source.m_RenderQueue;
            doubleSidedGI = source.doubleSidedGI;
            enableInstancing = source.enableInstancing;
            name = source.name;
        }
        internal static Material Default => s_default ? s_default : s_default = new Material(Shader.Find("Standard")) { name = "Default-Material" };

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : m_Shader ? m_Shader.renderQueue : 2000; set => m_RenderQueue = value; }
        public bool doubleSidedGI { get; set; }
        public bool enableInstancing { get; set; }
        public string[] shaderKeywords { get => m_Keywords.ToArray(); set => m_Keywords = new List<string>(value ?? Array.Empty<string>()); }

        public void EnableKeyword(string keyword) { if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        public bool HasProperty(string name) => m_Values.ContainsKey(name) || (m_Shader && m_Shader.Declares(name));
        public bool HasProperty(int nameID) => HasProperty(Shader.IdToName(nameID));
        public bool HasColor(string name) => HasProperty(name) && Value(name) is Color;
        public bool HasFloat(string name) => HasProperty(name) && Value(name) is float;
        public bool HasTexture(string name) => HasProperty(name) && Value(name) is null or Texture;
        public string[] GetTexturePropertyNames() => m_Values.Keys.Concat(m_Shader ? m_Shader.m_Defaults.Keys : Enumerable.Empty<string>()).Distinct().Where(HasTexture).ToArray();
        public void CopyPropertiesFromMaterial(Material mat) { m_Values = new Dictionary<string, object>(mat.m_Values); m_Keywords = new List<string>(mat.m_Keywords); }

        object Value(string name) => m_Values.TryGetValue(name, out object v) ? v : m_Shader && m_Shader.m_Defaults.TryGetValue(name, out v) ? v : null;
        public void SetColor(string name, Color value) => m_Values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.IdToName(nameID), value);
        public Color GetColor(string name) => Value(name) switch { Color c => c, Vector4 v => v, float f => new Color(f, f, f, f), _ => default };
        public Color GetColor(int nameID) => GetColor(Shader.IdToName(nameID));
        public void SetFloat(string name, float value) => m_Values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.IdToName(nameID), value);
        public float GetFloat(string name) => Value(name) is float f ? f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.IdToName(nameID));
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetInteger(string name, int value) => SetFloat(name, value);
        public int GetInteger(string name) => (int)GetFloat(name);
        public void SetVector(string name, Vector4 value) => m_Values[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.IdToName(nameID), value);
        public Vector4 GetVector(string name) => Value(name) switch { Vector4 v => v, Color c => c, _ => default };
        public Vector4 GetVector(int nameID) => GetVector(Shader.IdToName(nameID));
        public void SetTexture(string name, Texture value) => m_Values[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.IdToName(nameID), value);
        public Texture GetTexture(string name) => Value(name) as Texture is { } t && t ? t : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.IdToName(nameID));
        public void SetTextureOffset(string name, Vector2 value) { Vector4 st = ST(name); m_Values[name + "_ST"] = new Vector4(st.x, st.y, value.x, value.y); }
        public void SetTextureScale(string name, Vector2 value) { Vector4 st = ST(name); m_Values[name + "_ST"] = new Vector4(value.x, value.y, st.z, st.w); }
        public Vector2 GetTextureOffset(string name) { Vector4 st = ST(name); return new Vector2(st.z, st.w); }
        public Vector2 GetTextureScale(string name) { Vector4 st = ST(name); return new Vector2(st.x, st.y); }
        Vector4 ST(string name) => m_Values.TryGetValue(name + "_ST", out object v) && v is Vector4 st ? st : new Vector4(1f, 1f, 0f, 0f);
    }

    /// <summary>Per-renderer overrides of material values.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, object> m_Values = new();
        public bool isEmpty => m_Values.Count == 0;
        public void Clear() => m_Values.Clear();
        public bool HasProperty(string name) => m_Values.ContainsKey(name);
        public void SetColor(string name, Color value) => m_Values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.IdToName(nameID), value);
        public void SetFloat(string name, float value) => m_Values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.IdToName(nameID), value);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetVector(string name, Vector4 value) => m_Values[name] = value;
        public void SetTexture(string name, Texture value) => m_Values[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.IdToName(nameID), value);
        public Color GetColor(string name) => m_Values.TryGetValue(name, out object v) ? v switch { Color c => c, Vector4 w => w, _ => default } : default;
        public Color GetColor(int nameID) => GetColor(Shader.IdToName(nameID));
        public float GetFloat(string name) => m_Values.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public Vector4 GetVector(string name) => m_Values.TryGetValue(name, out object v) && v is Vector4 w ? w : default;
        public Texture GetTexture(string name) => m_Values.TryGetValue(name, out object v) ? v as Texture : null;
    }
}
