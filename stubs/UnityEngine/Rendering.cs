// Stand-in for UnityEngine's rendering data (Mesh, Material, Shader, textures, renderers, Camera, Light, curves, Canvas): data only, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;
namespace UnityEngine;

/// <summary>
/// Imitates Unity's rendering objects as plain data. Meshes, shaders and materials keep their
/// values in managed arrays and dictionaries, and renderers hand out copies of shared materials.
/// Curves and gradients evaluate on the CPU, and nothing is drawn or uploaded to a GPU.
/// </summary>
public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGBAHalf = 17, RFloat = 18, RGBAFloat = 20, R8 = 63 }
public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum LightType { Spot, Directional, Point, Area }

public sealed class Mesh : Object
{
    Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
    Vector2[] m_UV = new Vector2[0];
    Color[] m_Colors = new Color[0];
    List<int[]> m_Sub = new() { new int[0] };
    Bounds m_Bounds;
    public IndexFormat indexFormat { get; set; }
    /// <summary>
    /// Always true here, whereas a Unity mesh imported without read/write access reports false.
    /// </summary>
    public bool isReadable => true;
    public int vertexCount => m_Vertices.Length;
    public Vector3[] vertices { get => m_Vertices.ToArray(); set => m_Vertices = value?.ToArray() ?? new Vector3[0]; }
    public Vector3[] normals { get => m_Normals.ToArray(); set => m_Normals = value?.ToArray() ?? new Vector3[0]; }
    public Vector2[] uv { get => m_UV.ToArray(); set => m_UV = value?.ToArray() ?? new Vector2[0]; }
    public Color[] colors { get => m_Colors.ToArray(); set => m_Colors = value?.ToArray() ?? new Color[0]; }
    public int[] triangles
    {
        get => m_Sub.SelectMany(s => s).ToArray();
        // No index is checked against vertexCount here, while Unity refuses triangles that
        // reference vertices out of bounds.
        set { m_Sub = new List<int[]> { value.ToArray() }; RecalculateBounds(); }
    }
    public int subMeshCount
    {
        get => m_Sub.Count;
        set { while (m_Sub.Count < value) m_Sub.Add(new int[0]); if (m_Sub.Count > value) m_Sub.RemoveRange(value, m_Sub.Count - value); }
    }
    public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
    public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
    {
        m_Sub[submesh] = triangles.Select(i => i + baseVertex).ToArray();
        if (calculateBounds) RecalculateBounds();
    }
    public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetTriangles(triangles.ToArray(), submesh, calculateBounds, baseVertex);
    public int[] GetTriangles(int submesh) => m_Sub[submesh].ToArray();
    public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
    public void SetVertices(Vector3[] v) => vertices = v;
    public void SetNormals(List<Vector3> n) => normals = n.ToArray();
    public void SetNormals(Vector3[] n) => normals = n;
    public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs.ToArray());
    /// <summary>
    /// Only channel 0 is kept and other channels are dropped, unlike Unity, which stores several UV
    /// channels.
    /// </summary>
    public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = uvs; }
    public void RecalculateBounds()
    {
        if (m_Vertices.Length == 0) { m_Bounds = default; return; }
        var b = new Bounds(m_Vertices[0], Vector3.zero);
        foreach (var v in m_Vertices) b.Encapsulate(v);
        m_Bounds = b;
    }
}

public sealed class Shader : Object
{
    static readonly Dictionary<string, int> s_Ids = new();
    static readonly List<string> s_Names = new();
    static Dictionary<string, Shader> s_Shaders;
    internal (string name, ShaderPropertyType type, object value)[] m_Props;
    public int renderQueue { get; private set; }
    /// <summary>
    /// Always true here, whatever the shader.
    /// </summary>
    public bool isSupported => true;
    public static int PropertyToID(string name)
    {
        if (!s_Ids.TryGetValue(name, out var id)) { s_Ids[name] = id = s_Names.Count; s_Names.Add(name); }
        return id;
    }
    internal static string NameOf(int id) => id >= 0 && id < s_Names.Count ? s_Names[id] : null;
    static Shader Make(string name, int queue, params (string, ShaderPropertyType, object)[] props) => new() { name = name, renderQueue = queue, m_Props = props };
    /// <summary>The shaders the game ships: Standard, Sprites/Default, Legacy Shaders/Particles/Alpha Blended, Unlit/Transparent.</summary>
    public static Shader Find(string name)
    {
        const ShaderPropertyType C = ShaderPropertyType.Color, F = ShaderPropertyType.Float, R = ShaderPropertyType.Range, T = ShaderPropertyType.Texture, V = ShaderPropertyType.Vector;
        s_Shaders ??= new[]
        {
            Make("Standard", 2000, ("_Color", C, Color.white), ("_MainTex", T, null), ("_Cutoff", R, 0.5f), ("_Glossiness", R, 0.5f), ("_GlossMapScale", R, 1f),
                ("_SmoothnessTextureChannel", F, 0f), ("_Metallic", R, 0f), ("_MetallicGlossMap", T, null), ("_SpecularHighlights", F, 1f), ("_GlossyReflections", F, 1f),
                ("_BumpScale", F, 1f), ("_BumpMap", T, null), ("_Parallax", R, 0.02f), ("_ParallaxMap", T, null), ("_OcclusionStrength", R, 1f), ("_OcclusionMap", T, null),
                ("_EmissionColor", C, Color.black), ("_EmissionMap", T, null), ("_DetailMask", T, null), ("_DetailAlbedoMap", T, null), ("_DetailNormalMapScale", F, 1f),
                ("_DetailNormalMap", T, null), ("_UVSec", F, 0f), ("_Mode", F, 0f), ("_SrcBlend", F, 1f), ("_DstBlend", F, 0f), ("_ZWrite", F, 1f)),
            Make("Sprites/Default", 3000, ("_MainTex", T, null), ("_Color", C, Color.white), ("PixelSnap", F, 0f), ("_RendererColor", C, Color.white), ("_Flip", V, new Vector4(1, 1, 1, 1)),
                ("_AlphaTex", T, null), ("_EnableExternalAlpha", F, 0f)),
            Make("Legacy Shaders/Particles/Alpha Blended", 3000, ("_TintColor", C, new Color(0.5f, 0.5f, 0.5f, 0.5f)), ("_MainTex", T, null), ("_InvFade", R, 1f)),
            Make("Unlit/Transparent", 3000, ("_MainTex", T, null)),
        }.ToDictionary(s => s.name);
        return s_Shaders.TryGetValue(name, out var shader) ? shader : null;
    }
    public int GetPropertyCount() => m_Props.Length;
    public string GetPropertyName(int index) => m_Props[index].name;
    public ShaderPropertyType GetPropertyType(int index) => m_Props[index].type;
    public int FindPropertyIndex(string name) => Array.FindIndex(m_Props, p => p.name == name);
}

public class Material : Object
{
    Shader m_Shader;
    Dictionary<int, object> m_Values = new();
    List<string> m_Keywords = new();
    int m_RenderQueue = -1;
    public Material(Shader shader) => m_Shader = shader;
    public Material(Material source)
    {
        m_Shader = source.m_Shader;
        m_Values = new Dictionary<int, object>(source.m_Values);
        m_Keywords = source.m_Keywords.ToList();
        m_RenderQueue = source.m_RenderQueue;
        name = source.name;
    }
    public Shader shader { get => m_Shader; set => m_Shader = value; }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : m_Shader?.renderQueue ?? 2000; set => m_RenderQueue = value; }
    public string[] shaderKeywords { get => m_Keywords.ToArray(); set => m_Keywords = value?.Distinct().ToList() ?? new List<string>(); }
    public void EnableKeyword(string keyword) { if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword); }
    public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
    public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
    public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
    public bool HasProperty(int id) => m_Values.ContainsKey(id) || (m_Shader != null && m_Shader.FindPropertyIndex(Shader.NameOf(id)) >= 0);
    object Get(int id)
    {
        if (m_Values.TryGetValue(id, out var v)) return v;
        var i = m_Shader?.FindPropertyIndex(Shader.NameOf(id)) ?? -1;
        return i >= 0 ? m_Shader.m_Props[i].value : null;
    }
    public void SetColor(string name, Color value) => m_Values[Shader.PropertyToID(name)] = value;
    public void SetColor(int id, Color value) => m_Values[id] = value;
    public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
    public Color GetColor(int id) => Get(id) switch { Color c => c, Vector4 v => v, _ => default };
    public void SetFloat(string name, float value) => m_Values[Shader.PropertyToID(name)] = value;
    public void SetFloat(int id, float value) => m_Values[id] = value;
    public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
    public float GetFloat(int id) => Get(id) is float f ? f : 0f;
    public void SetInt(string name, int value) => SetFloat(name, value);
    public void SetTexture(string name, Texture value) => m_Values[Shader.PropertyToID(name)] = value;
    public void SetTexture(int id, Texture value) => m_Values[id] = value;
    public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
    public Texture GetTexture(int id) => Get(id) as Texture;
    internal override Object CloneAsset() => new Material(this);
}

public sealed class MaterialPropertyBlock
{
    internal Dictionary<int, object> m_Values = new();
    public bool isEmpty => m_Values.Count == 0;
    public void Clear() => m_Values.Clear();
    public void SetColor(string name, Color value) => m_Values[Shader.PropertyToID(name)] = value;
    public void SetColor(int id, Color value) => m_Values[id] = value;
    public void SetFloat(string name, float value) => m_Values[Shader.PropertyToID(name)] = value;
    public void SetFloat(int id, float value) => m_Values[id] = value;
    public void SetTexture(string name, Texture value) => m_Values[Shader.PropertyToID(name)] = value;
    public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
    public Color GetColor(int id) => m_Values.TryGetValue(id, out var v) && v is Color c ? c : default;
    public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
    public float GetFloat(int id) => m_Values.TryGetValue(id, out var v) && v is float f ? f : 0f;
}

public class Texture : Object
{
    internal int m_Width, m_Height;
    public virtual int width { get => m_Width; set => m_Width = value; }
    public virtual int height { get => m_Height; set => m_Height = value; }
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
}

public sealed class Texture2D : Texture
{
    Color[] m_Pixels;
    public TextureFormat format { get; private set; }
    public bool isReadable { get; private set; } = true;
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        m_Width = width; m_Height = height; format = textureFormat;
        m_Pixels = new Color[width * height];
    }
    public void SetPixel(int x, int y, Color color) => m_Pixels[Mathf.Clamp(y, 0, m_Height - 1) * m_Width + Mathf.Clamp(x, 0, m_Width - 1)] = color;
    public Color GetPixel(int x, int y) => m_Pixels[Mathf.Clamp(y, 0, m_Height - 1) * m_Width + Mathf.Clamp(x, 0, m_Width - 1)];
    public void SetPixels(Color[] colors) { if (colors.Length != m_Pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available in the source array."); m_Pixels = colors.ToArray(); }
    public Color[] GetPixels() => m_Pixels.ToArray();
    public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
    public Color32[] GetPixels32() => m_Pixels.Select(c => (Color32)c).ToArray();
    /// <summary>
    /// Only marks the texture unreadable when asked; unlike in Unity, nothing is uploaded and
    /// mipmaps are not built.
    /// </summary>
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
    public bool Reinitialize(int width, int height)
    {
        m_Width = width; m_Height = height; m_Pixels = new Color[width * height];
        return true;
    }
}

public static class ImageConversion
{
    /// <summary>Reads a PNG's size from its header; the pixels are not decoded.</summary>
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
    {
        byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
        // Only PNG data passes here, while Unity also loads JPG. Unity decodes the pixels, which
        // here stay at their default after Reinitialize.
        if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(sig)) return false;
        int Be(int o) => data[o] << 24 | data[o + 1] << 16 | data[o + 2] << 8 | data[o + 3];
        tex.Reinitialize(Be(16), Be(20));
        tex.Apply(true, markNonReadable);
        return true;
    }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Vector2 pivot { get; private set; }
    public float pixelsPerUnit { get; private set; }
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        => new() { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
}

public class Renderer : Component
{
    bool m_Enabled = true;
    Material[] m_Materials = new Material[0];
    [NonSerialized] HashSet<Material> m_Owned = new();
    [NonSerialized] Dictionary<int, MaterialPropertyBlock> m_Blocks = new();
    public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
    public bool receiveShadows = true;
    public int sortingOrder;
    /// <summary>
    /// Only enabled and live here, whereas Unity's isVisible means some camera currently sees the
    /// renderer.
    /// </summary>
    public bool isVisible => m_Enabled && m_Live;
    public Material sharedMaterial
    {
        get => m_Materials.Length > 0 ? m_Materials[0] : null;
        set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
    }
    public Material[] sharedMaterials { get => m_Materials.ToArray(); set => m_Materials = value?.ToArray() ?? new Material[0]; }
    Material Own(int i)
    {
        var m = m_Materials[i];
        if (m == null || m_Owned.Contains(m)) return m;
        var copy = new Material(m) { name = m.name + " (Instance)" };
        m_Owned.Add(copy);
        return m_Materials[i] = copy;
    }
    /// <summary>The first access gives this renderer its own copies of its shared materials, as Unity does.</summary>
    public Material material { get => m_Materials.Length > 0 ? Own(0) : null; set { sharedMaterial = value; m_Owned.Add(value); } }
    public Material[] materials
    {
        get { for (var i = 0; i < m_Materials.Length; i++) Own(i); return m_Materials.ToArray(); }
        set { m_Materials = value?.ToArray() ?? new Material[0]; foreach (var m in m_Materials) m_Owned.Add(m); }
    }
    public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
    public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
    {
        if (properties == null) m_Blocks.Remove(materialIndex);
        else m_Blocks[materialIndex] = new MaterialPropertyBlock { m_Values = new Dictionary<int, object>(properties.m_Values) };
    }
    public bool HasPropertyBlock() => m_Blocks.Count > 0;
    public void GetPropertyBlock(MaterialPropertyBlock dest) => GetPropertyBlock(dest, -1);
    public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
    {
        dest.m_Values = m_Blocks.TryGetValue(materialIndex, out var b) ? new Dictionary<int, object>(b.m_Values) : new Dictionary<int, object>();
    }
    internal virtual Bounds MeshBounds() => new(Vector3.zero, Vector3.zero);
    /// <summary>
    /// The setter ignores its value, whereas Unity lets a set localBounds replace the mesh's
    /// bounds.
    /// </summary>
    public Bounds localBounds { get => MeshBounds(); set { } }
    public Bounds bounds => Physics.WorldBounds(transform, MeshBounds());
}

public class MeshRenderer : Renderer
{
    internal override Bounds MeshBounds() { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : base.MeshBounds(); }
}

public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh;
    public Transform[] bones = new Transform[0];
    public Transform rootBone;
    internal override Bounds MeshBounds() => sharedMesh != null ? sharedMesh.bounds : base.MeshBounds();
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh;
    [NonSerialized] Mesh m_Owned;
    public Mesh mesh
    {
        get
        {
            if (sharedMesh != null && sharedMesh != m_Owned) { m_Owned = Instantiate(sharedMesh); m_Owned.name = sharedMesh.name + " Instance"; sharedMesh = m_Owned; }
            return sharedMesh;
        }
        set { sharedMesh = m_Owned = value; }
    }
}

public sealed class Light : Behaviour
{
    public LightType type = LightType.Point;
    public Color color = Color.white;
    public float intensity = 1f, range = 10f, spotAngle = 30f;
}

public sealed class Camera : Behaviour
{
    public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
    public int cullingMask = -1;
    /// <summary>The enabled camera tagged MainCamera.</summary>
    public static Camera main => EngineHost.Live<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
}

public struct Keyframe
{
    public float time, value, inTangent, outTangent;
    public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
    public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
}
[Serializable]
public class AnimationCurve
{
    public Keyframe[] keys = new Keyframe[0];
    public AnimationCurve() { }
    public AnimationCurve(params Keyframe[] keys) => this.keys = keys.OrderBy(k => k.time).ToArray();
    public int length => keys.Length;
    /// <summary>Hermite interpolation between keys with their tangents; clamped outside.</summary>
    public float Evaluate(float time)
    {
        if (keys.Length == 0) return 0f;
        if (time <= keys[0].time) return keys[0].value;
        if (time >= keys[keys.Length - 1].time) return keys[keys.Length - 1].value;
        var i = 0;
        while (keys[i + 1].time < time) i++;
        Keyframe a = keys[i], b = keys[i + 1];
        float dt = b.time - a.time, s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
        return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
    }
    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
    {
        var slope = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
        return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
    }
}

public struct GradientColorKey
{
    public Color color;
    public float time;
    public GradientColorKey(Color col, float time) { color = col; this.time = time; }
}
public struct GradientAlphaKey
{
    public float alpha, time;
    public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
}
public enum GradientMode { Blend, Fixed }
[Serializable]
public class Gradient
{
    public GradientColorKey[] colorKeys = { new(Color.white, 0f), new(Color.white, 1f) };
    public GradientAlphaKey[] alphaKeys = { new(1f, 0f), new(1f, 1f) };
    public GradientMode mode;
    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
    {
        this.colorKeys = colorKeys.OrderBy(k => k.time).ToArray();
        this.alphaKeys = alphaKeys.OrderBy(k => k.time).ToArray();
    }
    static T Blend<T>(IList<(float t, T v)> keys, float time, Func<T, T, float, T> lerp, GradientMode mode)
    {
        if (time <= keys[0].t) return keys[0].v;
        for (var i = 1; i < keys.Count; i++)
            if (time <= keys[i].t) return mode == GradientMode.Fixed ? keys[i].v : lerp(keys[i - 1].v, keys[i].v, (time - keys[i - 1].t) / (keys[i].t - keys[i - 1].t));
        return keys[keys.Count - 1].v;
    }
    public Color Evaluate(float time)
    {
        var c = Blend(colorKeys.Select(k => (k.time, k.color)).ToList(), time, Color.Lerp, mode);
        c.a = Blend(alphaKeys.Select(k => (k.time, k.alpha)).ToList(), time, Mathf.Lerp, mode);
        return c;
    }
}

public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
public sealed class Canvas : Behaviour
{
    public RenderMode renderMode;
    public int sortingOrder;
    public bool overrideSorting;
    public float scaleFactor = 1f;
    public Camera worldCamera;
}
public sealed class CanvasGroup : Behaviour
{
    public float alpha = 1f;
    public bool interactable = true, blocksRaycasts = true, ignoreParentGroups;
}
public sealed class CanvasRenderer : Component { }
