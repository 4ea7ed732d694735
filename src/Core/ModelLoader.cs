/*
 * Reads a JSON file from the Models folder beside the plugin assembly and turns its flat float
 * arrays into Unity meshes, with one submesh per submesh entry. Build does the conversion, and
 * each submesh gets a material copied from BaseMaterial. Load returns the top-level geometry as a
 * single Model. LoadParts builds one Model per part, plus that part's pivot and the file's
 * optional markers. Textures are cached by file name in a static dictionary, and the base material
 * is fetched the first time a material is made, so both are shared by every model loaded
 * afterwards.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace BuckshotRoulette.Core;

/// <summary>
/// Turns the JSON models shipped beside the plugin into Meshes, either as a single model or as named parts with their pivots and markers.
/// Materials are instances of a game prefab's MeshRenderer material with the colour, metallic, smoothness, emission and texture
/// given per submesh.
/// </summary>
internal static class ModelLoader
{
    /// <summary>
    /// A game prefab whose MeshRenderer material serves as the base for every model material; loaded once, cached here.
    /// </summary>
    private const string BaseMaterialSource = "Valuables/01 Tiny/Valuable Arctic Keycard";

    /// <summary>
    /// Filled on the first read of BaseMaterial; Unity's null check also treats a destroyed
    /// material as null, which makes the getter load it again.
    /// </summary>
    private static Material _baseMaterial;
    /// <summary>
    /// Keyed by the texture file name as written in the JSON and never cleared, so each file is
    /// decoded once and the same Texture2D is shared by every material that names it.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();

    /// <summary>
    /// The folder holding the plugin DLL, plus "Models".
    /// </summary>
    private static string ModelsDir =>
        Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Models");   // plugins/BuckshotRoulette/Models

    public static Material BaseMaterial
    {
        get
        {
            if (_baseMaterial == null)
            {
                GameObject source = Resources.Load<GameObject>(BaseMaterialSource);
                // Takes the first MeshRenderer, including inactive children, and keeps its
                // sharedMaterial, so the asset is referenced rather than instanced here.
                _baseMaterial = source.GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
            }

            return _baseMaterial;
        }
    }

    /// <summary>
    /// Mirrors the JSON layout: positions and normals are flat x,y,z triples and uvs are flat u,v
    /// pairs, one per vertex. Load uses the top-level arrays and LoadParts uses parts.
    /// </summary>
    private sealed class ModelData
    {
        public float[] positions;
        public float[] normals;
        public float[] uvs;
        public List<SubmeshData> submeshes;
        public List<PartData> parts;
        public Dictionary<string, float[]> markers;
    }

    private sealed class PartData
    {
        public string name;
        public float[] pivot;
        public float[] positions;
        public float[] normals;
        public float[] uvs;
        public List<SubmeshData> submeshes;
    }

    /// <summary>
    /// triangles index into the vertex arrays of the model or part that owns this submesh. color
    /// must hold at least three values, and a null emission means no glow.
    /// </summary>
    private sealed class SubmeshData
    {
        public string material;
        public float[] color;
        public float metallic;
        public float smoothness;
        public float[] emission;
        public string texture;
        public int[] triangles;
    }

    public sealed class Model
    {
        public Mesh Mesh;
        public Material[] Materials;
    }

    public sealed class Part
    {
        public string Name;
        public Vector3 Pivot;
        public Model Model;
    }

    public sealed class MultiPartModel
    {
        public List<Part> Parts = new List<Part>();
        public Dictionary<string, Vector3> Markers = new Dictionary<string, Vector3>();
    }

    private static ModelData Read(string name)
    {
        // The name is given without extension, so a model called "X" is read from Models/X.json.
        return JsonConvert.DeserializeObject<ModelData>(File.ReadAllText(Path.Combine(ModelsDir, name + ".json")));
    }

    public static Model Load(string name)
    {
        ModelData data = Read(name);
        return Build(name, data.positions, data.normals, data.uvs, data.submeshes);
    }

    public static Model Scaled(Model source, float scale)
    {
        // Scales the mesh itself rather than the transform, so colliders built from it match the visible size.
        Mesh mesh = Object.Instantiate(source.Mesh);
        mesh.name = source.Mesh.name + " Item Scale";
        Vector3[] vertices = mesh.vertices;
        for (int i = 0; i < vertices.Length; i++)
        {
            vertices[i] *= scale;
        }

        mesh.vertices = vertices;
        mesh.RecalculateBounds();
        return new Model { Mesh = mesh, Materials = source.Materials };
    }

    public static MultiPartModel LoadParts(string name)
    {
        ModelData data = Read(name);
        MultiPartModel model = new MultiPartModel();
        // Each part's mesh is named after the model and the part, and its pivot needs three
        // values.
        foreach (PartData part in data.parts)
        {
            model.Parts.Add(new Part
            {
                Name = part.name,
                Pivot = new Vector3(part.pivot[0], part.pivot[1], part.pivot[2]),
                Model = Build(name + " " + part.name, part.positions, part.normals, part.uvs, part.submeshes),
            });
        }

        if (data.markers != null)
        {
            foreach (KeyValuePair<string, float[]> entry in data.markers)
            {
                model.Markers[entry.Key] = new Vector3(entry.Value[0], entry.Value[1], entry.Value[2]);
            }
        }

        return model;
    }

    private static Model Build(string name, float[] positions, float[] normalValues, float[] uvValues, List<SubmeshData> submeshes)
    {
        // The vertex count comes from the positions array, so 9 floats give 3 vertices.
        // normalValues must hold at least as many triples.
        Vector3[] vertices = new Vector3[positions.Length / 3];
        Vector3[] normals = new Vector3[vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            vertices[i] = new Vector3(positions[i * 3], positions[(i * 3) + 1], positions[(i * 3) + 2]);
            normals[i] = new Vector3(normalValues[i * 3], normalValues[(i * 3) + 1], normalValues[(i * 3) + 2]);
        }

        // subMeshCount is set first so that SetTriangles can address submesh index i below.
        Mesh mesh = new Mesh { name = name, subMeshCount = submeshes.Count };
        // The 16-bit index format tops out at 65535 vertices, and this threshold leaves margin
        // below that.
        if (vertices.Length > 65000)
        {
            mesh.indexFormat = IndexFormat.UInt32;   // Beyond the 16-bit index limit
        }

        mesh.vertices = vertices;
        mesh.normals = normals;
        // UVs are optional; when present, the array needs two values per vertex.
        if (uvValues != null)
        {
            Vector2[] uvs = new Vector2[vertices.Length];
            for (int i = 0; i < uvs.Length; i++)
            {
                uvs[i] = new Vector2(uvValues[i * 2], uvValues[(i * 2) + 1]);
            }

            mesh.uv = uvs;
        }

        Material[] materials = new Material[submeshes.Count];
        for (int i = 0; i < submeshes.Count; i++)
        {
            // Vertices are assigned before this step because SetTriangles checks its indices
            // against the current vertex array.
            mesh.SetTriangles(submeshes[i].triangles, i);
            materials[i] = MakeMaterial(name + " " + submeshes[i].material, submeshes[i]);
        }

        mesh.RecalculateBounds();
        return new Model { Mesh = mesh, Materials = materials };
    }

    private static Material MakeMaterial(string name, SubmeshData sub)
    {
        // A copy of the base material, so the game asset itself is never mutated
        Material material = new Material(BaseMaterial) { name = name };
        // A null texture clears the main texture copied from the base, so only the colour shows.
        material.mainTexture = sub.texture == null ? null : LoadTexture(sub.texture);
        // The base material's normal and emission maps are cleared so its own detail does not show
        // through the model.
        material.SetTexture("_BumpMap", null);
        material.SetTexture("_EmissionMap", null);
        material.DisableKeyword("_NORMALMAP");

        material.SetColor("_Color", new Color(sub.color[0], sub.color[1], sub.color[2], 1f));
        material.SetFloat("_Metallic", sub.metallic);
        material.SetFloat("_Glossiness", sub.smoothness);
        if (sub.emission != null)
        {
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", new Color(sub.emission[0], sub.emission[1], sub.emission[2], 1f));
        }
        else
        {
            // Black emission keeps the copied base emission colour from glowing on submeshes that
            // give none.
            material.SetColor("_EmissionColor", Color.black);
        }

        return material;
    }

    private static Texture2D LoadTexture(string file)
    {
        if (Textures.TryGetValue(file, out Texture2D cached))
        {
            return cached;
        }

        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = file };
        // LoadImage replaces the 2x2 placeholder with the image's real size and pixels.
        ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(ModelsDir, file)));
        texture.filterMode = FilterMode.Point;   // The game's pixel style
        texture.wrapMode = TextureWrapMode.Clamp;
        Textures[file] = texture;
        return texture;
    }
}
