// Stand-in for the Unity engine (UnityEngine): graphics data (textures, sprites, meshes, shaders, materials); nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;

namespace UnityEngine;

public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14, RGBAHalf = 17, RGBAFloat = 20 }
public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
public enum FilterMode { Point, Bilinear, Trilinear }

public class Texture : Object
{
    protected int m_Width, m_Height;
    public int width => m_Width;
    public int height => m_Height;
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public int anisoLevel { get; set; } = 1;
}

/// <summary>Pixels held in memory, row 0 at the bottom (index = y * width + x).</summary>
public sealed class Texture2D : Texture
{
    /// <summary>
    /// Pixels stay full-precision Colors whatever the format, so they read back exactly as set.
    /// Unity stores them in the texture format: RGBA32 rounds each channel to steps of 1/255, and
    /// RGB24 keeps no alpha.
    /// </summary>
    Color[] m_Pixels;
    TextureFormat m_Format;
    bool m_MipChain, m_Readable = true;
    static Texture2D s_white;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
    /// <summary>
    /// The linear flag is ignored here. In Unity it marks the data as linear rather than sRGB,
    /// which only affects sampling on the GPU.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) => Reinitialize(width, height, textureFormat, mipChain);

    public static Texture2D whiteTexture
    {
        get
        {
            if (s_white) return s_white;
            s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
            Array.Fill(s_white.m_Pixels, Color.white);
            return s_white;
        }
    }

    /// <summary>New size and format; the pixel contents start cleared.</summary>
    public bool Reinitialize(int width, int height) => Reinitialize(width, height, m_Format, m_MipChain);
    public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
    {
        if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
        (m_Width, m_Height, m_Format, m_MipChain, m_Pixels) = (width, height, format, hasMipMap, new Color[width * height]);
        return true;
    }

    Color[] Pixels => m_Readable ? m_Pixels : throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
    public Color[] GetPixels() => (Color[])Pixels.Clone();
    public void SetPixels(Color[] colors)
    {
        if (colors == null || colors.Length < m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
        Array.Copy(colors, Pixels, m_Pixels.Length);
    }
    public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) Pixels[y * m_Width + x] = color; }
    /// <summary>
    /// Only the readable flag changes here; no mipmaps are built. Unity's Apply uploads the pixels
    /// and, with updateMipmaps, recomputes the mip levels.
    /// </summary>
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) m_Readable = false; }
    internal void Load(int width, int height, Color[] pixels, bool readable)
    {
        Reinitialize(width, height, TextureFormat.RGBA32, m_MipChain);
        (m_Pixels, m_Readable) = (pixels, readable);
    }
}

public static class ImageConversion
{
    /// <summary>Decodes PNG (or JPG...) data with StbImageSharp and resizes the texture to it; false when the data is not an image.</summary>
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
    {
        if (tex is null) throw new NullReferenceException("The texture is null.");
        ImageResult image;
        // StbImageSharp also decodes formats such as BMP, TGA and GIF, so those succeed here.
        // Unity's LoadImage accepts PNG and JPG data.
        try { image = data == null || data.Length == 0 ? null : ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
        catch (Exception) { return false; }
        if (image == null || image.Width <= 0 || image.Height <= 0) return false;
        int w = image.Width, h = image.Height;
        var pixels = new Color[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int s = ((h - 1 - y) * w + x) * 4;
                pixels[y * w + x] = new Color(image.Data[s] / 255f, image.Data[s + 1] / 255f, image.Data[s + 2] / 255f, image.Data[s + 3] / 255f);
            }
        tex.Load(w, h, pixels, !markNonReadable);
        return true;
    }
}

public sealed class Sprite : Object
{
    Texture2D m_Texture;
    Rect m_Rect;
    Vector2 m_Pivot;
    Sprite() { }

    /// <summary>pivot is relative to the rect (0..1); null when the rect lies outside the texture.</summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
    {
        if (!texture || rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height || rect.width <= 0 || rect.height <= 0)
        {
            Debug.LogError("Could not create sprite: no texture, or the rect is outside it.");
            return null;
        }
        // pixelsPerUnit is ignored here. Unity uses it to size the sprite in world units.
        return new Sprite { m_Texture = texture, m_Rect = rect, m_Pivot = pivot };
    }
    public Texture2D texture => m_Texture;
    public Rect rect => m_Rect;
    public Rect textureRect => m_Rect;
    /// <summary>In pixels from the rect's bottom-left corner.</summary>
    public Vector2 pivot => Vector2.Scale(m_Pivot, m_Rect.size);
}

/// <summary>Vertex arrays, triangles and bounds; getters and setters copy, as Unity's do.</summary>
public sealed class Mesh : Object
{
    Vector3[] m_Vertices = Array.Empty<Vector3>(), m_Normals = Array.Empty<Vector3>();
    Vector4[] m_Tangents = Array.Empty<Vector4>();
    Vector2[] m_UV = Array.Empty<Vector2>();
    Color[] m_Colors = Array.Empty<Color>();
    int[] m_Triangles = Array.Empty<int>();
    static readonly Dictionary<PrimitiveType, Mesh> s_primitives = new();

    static T[] Copy<T>(T[] a) => a == null ? Array.Empty<T>() : (T[])a.Clone();
    public Vector3[] vertices { get => Copy(m_Vertices); set => m_Vertices = Copy(value); }
    public Vector3[] normals { get => Copy(m_Normals); set => m_Normals = Copy(value); }
    public Vector4[] tangents { get => Copy(m_Tangents); set => m_Tangents = Copy(value); }
    public Vector2[] uv { get => Copy(m_UV); set => m_UV = Copy(value); }
    public Color[] colors { get => Copy(m_Colors); set => m_Colors = Copy(value); }
    /// <summary>Setting the triangles recalculates the bounds, as in Unity.</summary>
    public int[] triangles { get => Copy(m_Triangles); set { m_Triangles = Copy(value); RecalculateBounds(); } }
    public int vertexCount => m_Vertices.Length;
    public Bounds bounds { get; set; }

    public void RecalculateBounds()
    {
        if (m_Vertices.Length == 0) { bounds = default; return; }
        var b = new Bounds(m_Vertices[0], Vector3.zero);
        foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
        bounds = b;
    }

    /// <summary>Area-weighted face normals summed per vertex (front faces wind clockwise).</summary>
    public void RecalculateNormals()
    {
        var n = new Vector3[m_Vertices.Length];
        for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
        {
            int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
            Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
            n[a] += face; n[b] += face; n[c] += face;
        }
        m_Normals = n.Select(v => v.normalized).ToArray();
    }

    /// <summary>Per-vertex tangents from the UV layout (w = handedness), made orthogonal to the normals.</summary>
    public void RecalculateTangents()
    {
        int count = m_Vertices.Length;
        Vector3[] tan = new Vector3[count], bitan = new Vector3[count];
        for (int i = 0; m_UV.Length == count && i + 2 < m_Triangles.Length; i += 3)
        {
            int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
            Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
            float s1 = m_UV[b].x - m_UV[a].x, t1 = m_UV[b].y - m_UV[a].y, s2 = m_UV[c].x - m_UV[a].x, t2 = m_UV[c].y - m_UV[a].y, det = s1 * t2 - s2 * t1, r = det == 0f ? 0f : 1f / det;
            Vector3 sdir = (e1 * t2 - e2 * t1) * r, tdir = (e2 * s1 - e1 * s2) * r;
            foreach (int k in new[] { a, b, c }) { tan[k] += sdir; bitan[k] += tdir; }
        }
        m_Tangents = new Vector4[count];
        for (int i = 0; i < count; i++)
        {
            Vector3 n = i < m_Normals.Length ? m_Normals[i] : Vector3.up, t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
            if (t == Vector3.zero) t = Vector3.Cross(n, Math.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            m_Tangents[i] = new Vector4(t.x, t.y, t.z, Vector3.Dot(Vector3.Cross(n, t), bitan[i]) < 0f ? -1f : 1f);
        }
    }

    /// <summary>The built-in meshes of GameObject.CreatePrimitive (shared, as Unity's are).</summary>
    internal static Mesh Primitive(PrimitiveType type)
    {
        if (s_primitives.TryGetValue(type, out Mesh cached) && cached) return cached;
        Vector2 Arc(int i, int steps, float y) { float a = Mathf.PI * i / steps; return new(0.5f * Mathf.Sin(a), y - 0.5f * Mathf.Cos(a)); }
        // These meshes have the same sizes as Unity's primitives but are coarser: 16 segments
        // around and 8 steps over each curve. Their vertex and triangle counts therefore differ
        // from Unity's.
        Mesh mesh = type switch
        {
            PrimitiveType.Sphere => Lathe(Enumerable.Range(0, 9).Select(i => Arc(i, 8, 0f))),
            PrimitiveType.Capsule => Lathe(Enumerable.Range(0, 5).Select(i => Arc(i, 8, -0.5f)).Concat(Enumerable.Range(4, 5).Select(i => Arc(i, 8, 0.5f)))),
            PrimitiveType.Cylinder => Lathe(new Vector2[] { new(0f, -1f), new(0.5f, -1f), new(0.5f, 1f), new(0f, 1f) }),
            PrimitiveType.Cube => Faces(1f, Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back),
            PrimitiveType.Plane => Faces(10f, Vector3.up),
            _ => Faces(1f, Vector3.back),
        };
        mesh.name = type.ToString();
        return s_primitives[type] = mesh;
    }

    /// <summary>A surface of revolution around Y from (radius, height) profile points, 16 segments.</summary>
    static Mesh Lathe(IEnumerable<Vector2> points)
    {
        const int seg = 16;
        Vector2[] profile = points.ToArray();
        var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
        for (int p = 0; p < profile.Length; p++)
            for (int s = 0; s <= seg; s++)
            {
                float a = 2f * Mathf.PI * s / seg;
                v.Add(new Vector3(profile[p].x * Mathf.Cos(a), profile[p].y, profile[p].x * Mathf.Sin(a)));
                uv.Add(new Vector2((float)s / seg, (float)p / (profile.Length - 1)));
                if (p > 0 && s < seg) { int b = v.Count - 1, d = b - seg - 1; t.AddRange(new[] { d, b, d + 1, d + 1, b, b + 1 }); }
            }
        return Finish(v, uv, t);
    }

    /// <summary>Square faces of the given size, one per outward normal, centred half a size out (one face: centred on the origin).</summary>
    static Mesh Faces(float size, params Vector3[] normals)
    {
        var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
        foreach (Vector3 n in normals)
        {
            Quaternion q = Quaternion.LookRotation(-n, Math.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up);
            Vector3 offset = normals.Length > 1 ? n * (size * 0.5f) : Vector3.zero;
            t.AddRange(new[] { 0, 1, 2, 0, 2, 3 }.Select(i => i + v.Count));
            foreach (Vector2 c in new Vector2[] { new(0f, 0f), new(0f, 1f), new(1f, 1f), new(1f, 0f) })
            {
                v.Add(offset + q * new Vector3((c.x - 0.5f) * size, (c.y - 0.5f) * size, 0f));
                uv.Add(c);
            }
        }
        return Finish(v, uv, t);
    }

    static Mesh Finish(List<Vector3> v, List<Vector2> uv, List<int> t)
    {
        var mesh = new Mesh { vertices = v.ToArray(), uv = uv.ToArray(), triangles = t.ToArray() };
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        return mesh;
    }
}

/// <summary>A shader is a name plus the properties it declares, with their default values.</summary>
public sealed class Shader : Object
{
    static Dictionary<string, Shader> s_builtin;
    internal readonly Dictionary<string, object> m_Defaults = new();

    /// <summary>Stand-in only: a shader declaring the given properties (defaults by Unity's naming conventions).</summary>
    public Shader(string name, params string[] properties)
    {
        this.name = name;
        foreach (string p in properties)
            m_Defaults[p] = p switch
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
    }
    public int renderQueue { get; set; } = 2000;

    /// <summary>Unity's built-in shaders by name; null for any other name.</summary>
    public static Shader Find(string name)
    {
        if (s_builtin == null)
        {
            s_builtin = new Dictionary<string, Shader>();
            void Add(string n, int queue, params string[] props) => s_builtin[n] = new Shader(n, props) { renderQueue = queue };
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
}

/// <summary>Keeps the values set on it; unset values read as the shader's defaults. Nothing is drawn, so shader keywords are not kept.</summary>
public class Material : Object
{
    Shader m_Shader;
    Dictionary<string, object> m_Values = new();
    int m_RenderQueue = -1;
    static Material s_default;

    public Material(Shader shader) => m_Shader = shader;
    public Material(Material source)
    {
        (m_Shader, m_RenderQueue, doubleSidedGI, name) = (source.m_Shader, source.m_RenderQueue, source.doubleSidedGI, source.name);
        m_Values = new Dictionary<string, object>(source.m_Values);
    }
    internal static Material Default => s_default ? s_default : s_default = new Material(Shader.Find("Standard")) { name = "Default-Material" };

    public Shader shader { get => m_Shader; set => m_Shader = value; }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : m_Shader ? m_Shader.renderQueue : 2000; set => m_RenderQueue = value; }
    public bool doubleSidedGI { get; set; }

    public void EnableKeyword(string keyword) { }
    public void DisableKeyword(string keyword) { }
    /// <summary>True for values set on this material and for the properties its shader declares.</summary>
    public bool HasProperty(string name) => m_Values.ContainsKey(name) || (m_Shader && m_Shader.m_Defaults.ContainsKey(name));

    object Value(string name) => m_Values.TryGetValue(name, out object v) ? v : m_Shader && m_Shader.m_Defaults.TryGetValue(name, out v) ? v : null;
    public void SetColor(string name, Color value) => m_Values[name] = value;
    public Color GetColor(string name) => Value(name) switch { Color c => c, Vector4 v => new Color(v.x, v.y, v.z, v.w), _ => default };
    public void SetFloat(string name, float value) => m_Values[name] = value;
    public float GetFloat(string name) => Value(name) is float f ? f : 0f;
    public void SetInt(string name, int value) => SetFloat(name, value);
    public int GetInt(string name) => (int)GetFloat(name);
    public void SetTexture(string name, Texture value) => m_Values[name] = value;
    public Texture GetTexture(string name) => Value(name) is Texture t && t ? t : null;
}

/// <summary>Per-renderer overrides of material values; nothing is drawn, so they are not kept.</summary>
public sealed class MaterialPropertyBlock
{
    public void SetColor(string name, Color value) { }
}
