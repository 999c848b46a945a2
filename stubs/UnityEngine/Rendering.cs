/*
 * Plain stand-in for the Unity engine, which can't be had here. This file covers rendering: Mesh,
 * MeshFilter, Renderer, MeshRenderer, MaterialPropertyBlock, Shader, Material, Texture, Texture2D
 * and RenderTexture (pixels kept in memory, 8 bits a channel, row 0 at the bottom), Graphics.Blit,
 * ImageConversion (decoding through StbImageSharp) and SystemInfo with its graphics device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine;

public static class SystemInfo
{
    /// <summary>The setter is stand-in only.</summary>
    public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Direct3D11;
}

public sealed class Mesh : Object
{
    Vector3[] v = new Vector3[0], n = new Vector3[0];
    Vector2[] uvs = new Vector2[0];
    int[] tris = new int[0];
    Color[] cols = new Color[0];
    static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
    public Vector3[] vertices { get => Copy(v); set => v = Copy(value); }
    public Vector3[] normals { get => Copy(n); set => n = Copy(value); }
    public Vector2[] uv { get => Copy(uvs); set => uvs = Copy(value); }
    public int[] triangles { get => Copy(tris); set { tris = Copy(value); RecalculateBounds(); } }
    public Color[] colors { get => Copy(cols); set => cols = Copy(value); }
    public Color32[] colors32 { get => cols.Select(c => (Color32)c).ToArray(); set => cols = Copy(value).Select(c => (Color)c).ToArray(); }
    public int vertexCount => v.Length;
    public Bounds bounds { get; set; }
    public void RecalculateBounds()
    {
        var b = new Bounds(v.FirstOrDefault(), Vector3.zero);
        foreach (var p in v) b.Encapsulate(p);
        bounds = b;
    }
    /// <summary>Area-weighted vertex normals from the triangles.</summary>
    public void RecalculateNormals()
    {
        n = new Vector3[v.Length];
        for (int i = 0; i + 2 < tris.Length; i += 3)
        {
            int a = tris[i], b = tris[i + 1], c = tris[i + 2];
            var f = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
            n[a] += f; n[b] += f; n[c] += f;
        }
        n = n.Select(s => s.normalized).ToArray();
    }
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
    /// <summary>
    /// In Unity, reading mesh gives this filter its own copy of the shared mesh; this stub hands
    /// back the shared mesh itself, so changes made through it reach every user of that mesh.
    /// </summary>
    public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
}

public class Renderer : Component
{
    Material[] mats = new Material[0];
    int[] blockIds = new int[0];
    object[] blockValues = new object[0];
    public bool enabled { get; set; } = true;
    public bool forceRenderingOff { get; set; }
    public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? new Material[0]).Clone(); }
    public Material sharedMaterial { get => mats.FirstOrDefault(); set => mats = new[] { value }.Concat(mats.Skip(1)).ToArray(); }
    /// <summary>
    /// In Unity, reading material gives this renderer its own copy of the first shared material;
    /// this stub returns the shared material itself, so changing it changes every renderer that
    /// shares it.
    /// </summary>
    public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    /// <summary>World box around the MeshFilter's mesh bounds; a zero-size box at the position without a mesh.</summary>
    public Bounds bounds
    {
        get
        {
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            var world = new Bounds(transform.position, Vector3.zero);
            if (mesh == null) return world;
            Bounds b = mesh.bounds;
            var m = transform.localToWorldMatrix;
            for (int i = 0; i < 8; i++)
            {
                var p = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3(i % 2 * 2 - 1, i / 2 % 2 * 2 - 1, i / 4 * 2 - 1)));
                if (i == 0) world = new Bounds(p, Vector3.zero); else world.Encapsulate(p);
            }
            return world;
        }
    }
    public void GetPropertyBlock(MaterialPropertyBlock properties)
    {
        properties.values.Clear();
        for (int i = 0; i < blockIds.Length; i++) properties.values[blockIds[i]] = blockValues[i];
    }
    public void SetPropertyBlock(MaterialPropertyBlock properties)
    {
        blockIds = properties?.values.Keys.ToArray() ?? new int[0];
        blockValues = properties?.values.Values.ToArray() ?? new object[0];
    }
}

public class MeshRenderer : Renderer { }

public sealed class MaterialPropertyBlock
{
    internal readonly Dictionary<int, object> values = new();
    public bool isEmpty => values.Count == 0;
    public void Clear() => values.Clear();
    public void SetColor(int id, Color value) => values[id] = value;
    public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
    public Color GetColor(int id) => values.TryGetValue(id, out var v) && v is Color c ? c : default;
    public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
    public void SetFloat(int id, float value) => values[id] = value;
    public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
    public float GetFloat(int id) => values.TryGetValue(id, out var v) && v is float f ? f : 0f;
    public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
}

public sealed class Shader : Object
{
    static readonly Dictionary<string, int> ids = new();
    static readonly List<string> idNames = new();
    static readonly Dictionary<string, Shader> shaders = new();
    readonly int[] properties;
    /// <summary>Stand-in only: a shader with a name and the properties it has.</summary>
    public Shader(string name, params string[] propertyNames)
    {
        this.name = name;
        properties = (propertyNames ?? new string[0]).Select(PropertyToID).ToArray();
        lock (ids) shaders[name] = this;
    }
    /// <summary>The shader last made with this name, or null.</summary>
    public static Shader Find(string name) { lock (ids) return shaders.TryGetValue(name, out var s) && s != null ? s : null; }
    public static int PropertyToID(string name)
    {
        lock (ids)
        {
            if (!ids.TryGetValue(name, out int id)) { ids[name] = id = idNames.Count; idNames.Add(name); }
            return id;
        }
    }
    /// <summary>Stand-in only: the name PropertyToID gave this id, or null.</summary>
    public static string PropertyIDToName(int id) { lock (ids) return id >= 0 && id < idNames.Count ? idNames[id] : null; }
    /// <summary>Stand-in only: whether the shader was made with this property.</summary>
    public bool HasProperty(int id) => properties.Contains(id);
    public bool HasProperty(string name) => HasProperty(PropertyToID(name));
}

public class Material : Object
{
    readonly Dictionary<(char, int), object> values = new();
    List<string> keywords = new();
    public Shader shader { get; set; }
    public Material(Shader shader) { this.shader = shader; }
    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        values = new Dictionary<(char, int), object>(source.values);
        keywords = new List<string>(source.keywords);
    }
    static int ID(string n) => Shader.PropertyToID(n);
    T Get<T>(char kind, int id, T fallback) => values.TryGetValue((kind, id), out var v) ? (T)v : fallback;
    public bool HasProperty(int id) => shader != null && shader.HasProperty(id);
    public bool HasProperty(string n) => HasProperty(ID(n));
    /// <summary>Unset values read as clear, 0, null, scale one and offset zero.</summary>
    public Color GetColor(int id) => Get('c', id, default(Color));
    public Color GetColor(string n) => GetColor(ID(n));
    public void SetColor(int id, Color value) => values[('c', id)] = value;
    public void SetColor(string n, Color value) => SetColor(ID(n), value);
    public float GetFloat(int id) => Get('f', id, 0f);
    public float GetFloat(string n) => GetFloat(ID(n));
    public void SetFloat(int id, float value) => values[('f', id)] = value;
    public void SetFloat(string n, float value) => SetFloat(ID(n), value);
    public Texture GetTexture(int id) => Get<Texture>('t', id, null);
    public Texture GetTexture(string n) => GetTexture(ID(n));
    public void SetTexture(int id, Texture value) => values[('t', id)] = value;
    public void SetTexture(string n, Texture value) => SetTexture(ID(n), value);
    public Vector2 GetTextureScale(int id) => Get('s', id, Vector2.one);
    public Vector2 GetTextureScale(string n) => GetTextureScale(ID(n));
    public void SetTextureScale(int id, Vector2 value) => values[('s', id)] = value;
    public void SetTextureScale(string n, Vector2 value) => SetTextureScale(ID(n), value);
    public Vector2 GetTextureOffset(int id) => Get('o', id, Vector2.zero);
    public Vector2 GetTextureOffset(string n) => GetTextureOffset(ID(n));
    public void SetTextureOffset(int id, Vector2 value) => values[('o', id)] = value;
    public void SetTextureOffset(string n, Vector2 value) => SetTextureOffset(ID(n), value);
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = new List<string>(value ?? new string[0]); }
    public void EnableKeyword(string k) { if (!keywords.Contains(k)) keywords.Add(k); }
    public void DisableKeyword(string k) => keywords.Remove(k);
    public bool IsKeywordEnabled(string k) => keywords.Contains(k);
}

public enum TextureWrapMode { Repeat, Clamp, Mirror }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }
public enum RenderTextureFormat { ARGB32, Default = 7 }
public enum RenderTextureReadWrite { Default, Linear, sRGB }

public class Texture : Object
{
    internal int w, h;
    internal Color[] px;
    internal bool opaque;
    public int width => w;
    public int height => h;
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public int anisoLevel { get; set; } = 1;
    public virtual bool isReadable => true;
    internal void Allocate(int width, int height, Color[] pixels = null)
    {
        if (width <= 0 || height <= 0) throw new ArgumentException("Texture size must be positive.");
        w = width; h = height; px = pixels ?? new Color[w * h];
    }
    internal Color Quantize(Color c) { c = (Color32)c; if (opaque) c.a = 1f; return c; }
    static int Wrap(int i, int n, TextureWrapMode mode)
    {
        if (mode == TextureWrapMode.Clamp) return Mathf.Clamp(i, 0, n - 1);
        int k = (i % (2 * n) + 2 * n) % (2 * n);
        return mode == TextureWrapMode.Repeat ? k % n : k < n ? k : 2 * n - 1 - k;
    }
    internal Color At(int x, int y, TextureWrapMode mode) => px[Wrap(y, h, mode) * w + Wrap(x, w, mode)];
    /// <summary>Bilinear between texel centres.</summary>
    internal Color Sample(float u, float v, TextureWrapMode mode)
    {
        float fx = u * w - 0.5f, fy = v * h - 0.5f;
        int x = (int)Math.Floor(fx), y = (int)Math.Floor(fy);
        return Color.Lerp(Color.Lerp(At(x, y, mode), At(x + 1, y, mode), fx - x), Color.Lerp(At(x, y + 1, mode), At(x + 1, y + 1, mode), fx - x), fy - y);
    }
}

public sealed class Texture2D : Texture
{
    bool readable = true;
    public TextureFormat format { get; private set; }
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
    /// <summary>
    /// mipChain and linear are ignored: no mipmaps are kept and no colour space is recorded,
    /// whereas Unity builds a mip chain and marks the texture as linear.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
    {
        Allocate(width, height);
        format = textureFormat;
        opaque = format == TextureFormat.RGB24 || format == TextureFormat.DXT1;
    }
    public override bool isReadable => readable;
    /// <summary>The CPU pixels; throws once Apply made the texture unreadable.</summary>
    Color[] Pixels => readable ? px : throw new UnityException("Texture is not readable");
    public bool Reinitialize(int width, int height) { Allocate(width, height); return true; }
    public bool Resize(int width, int height) => Reinitialize(width, height);
    public Color[] GetPixels() => (Color[])Pixels.Clone();
    public Color32[] GetPixels32() => Pixels.Select(c => (Color32)c).ToArray();
    public void SetPixels(Color[] colors)
    {
        if (colors == null || colors.Length != Pixels.Length) throw new ArgumentException("Array size must match the texture size.");
        for (int i = 0; i < px.Length; i++) px[i] = Quantize(colors[i]);
    }
    public void SetPixels32(Color32[] colors) => SetPixels(colors?.Select(c => (Color)c).ToArray());
    public Color GetPixel(int x, int y) => Pixels == null ? default : At(x, y, wrapMode);
    public void SetPixel(int x, int y, Color color) { if (Pixels != null && x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = Quantize(color); }
    public Color GetPixelBilinear(float u, float v) => Pixels == null ? default : Sample(u, v, wrapMode);
    /// <summary>Copies a block of RenderTexture.active (origin bottom-left) to (destX, destY).</summary>
    public void ReadPixels(Rect source, int destX, int destY)
    {
        var src = RenderTexture.active;
        if (Pixels == null || src == null) throw new UnityException("ReadPixels needs an active RenderTexture in this stand-in.");
        for (int j = 0; j < (int)source.height; j++)
            for (int i = 0; i < (int)source.width; i++)
            {
                int x = destX + i, y = destY + j, u = (int)source.x + i, v = (int)source.y + j;
                if (x < w && y < h && u >= 0 && v >= 0 && u < src.w && v < src.h) px[y * w + x] = Quantize(src.px[v * src.w + u]);
            }
    }
    /// <summary>makeNoLongerReadable drops the CPU side; Graphics.Blit still reads the pixels as the GPU copy.</summary>
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) => readable &= !makeNoLongerReadable;
    internal void Load(int width, int height, Color[] pixels, bool keepReadable)
    {
        Allocate(width, height, pixels);
        if (opaque) { format = TextureFormat.RGBA32; opaque = false; }
        readable = keepReadable;
    }
}

public sealed class RenderTexture : Texture
{
    public static RenderTexture active { get; set; }
    public RenderTexture(int width, int height, int depth) => Allocate(width, height);
    /// <summary>
    /// Unity keeps a pool and may hand back a released texture; this stub makes a new texture on
    /// every call and ignores format and readWrite, and ReleaseTemporary below does nothing.
    /// </summary>
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default,
        RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) => new RenderTexture(width, height, depthBuffer);
    public static void ReleaseTemporary(RenderTexture temp) { }
}

public static class Graphics
{
    /// <summary>Resamples source into dest bilinearly at texel centres, clamped at the edges, readable or not.</summary>
    public static void Blit(Texture source, RenderTexture dest)
    {
        // Unity samples through the GPU copy with the source's own filter and wrap modes and sees
        // SetPixels changes only after Apply. This stub reads the CPU pixels directly, always
        // bilinear and always clamped, so pixels that were set but not applied already show up
        // here.
        for (int y = 0; y < dest.h; y++)
            for (int x = 0; x < dest.w; x++)
                dest.px[y * dest.w + x] = dest.Quantize(source.Sample((x + 0.5f) / dest.w, (y + 0.5f) / dest.h, TextureWrapMode.Clamp));
    }
}

public static class ImageConversion
{
    public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
    /// <summary>Decodes PNG and the other formats StbImageSharp reads, bottom row first; false on bad data.</summary>
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
    {
        try
        {
            var image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            int w = image.Width, h = image.Height;
            var d = image.Data;
            var pixels = new Color[w * h];
            for (int i = 0; i < pixels.Length; i++)
            {
                int s = ((h - 1 - i / w) * w + i % w) * 4;
                pixels[i] = new Color32(d[s], d[s + 1], d[s + 2], d[s + 3]);
            }
            tex.Load(w, h, pixels, !markNonReadable);
            return true;
        }
        catch (Exception) { return false; }
    }
}
