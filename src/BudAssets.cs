/*
 * Builds one shared bud mesh from an embedded binary resource and three biome materials copied
 * from a material on the Tankard prefab, then uses them to dress game prefabs. Load does the work
 * once and caches it in static fields. ReplaceBushBerries and ReplaceItem both call Load first, so
 * either can run first. ReplaceBushBerries swaps berry cluster meshes on a bush for rescaled bud
 * copies, and FindBushBudMeshes later finds those copies by their name prefix. ReplaceItem hides
 * an item's own renderers, hangs the bud beneath it, renders an inventory icon from it and adds a
 * mote cloud.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
namespace ValheimHerbSmoking;

/// <summary>Shared authored bud mesh and per-biome materials.</summary>
internal static class BudAssets
{
    /// <summary>
    /// Unwelded render mesh shared by every item bud; bushes get scaled copies of it instead.
    /// </summary>
    private static Mesh mesh;
    /// <summary>
    /// Material chosen by For for any item name matching neither the swamp nor the mist test.
    /// </summary>
    private static Material darkForest;
    private static Material swamp;
    private static Material mistlands;
    /// <summary>
    /// Load assigns mistlands last of all the cached assets, so once it and the mesh are set, the
    /// whole load has completed and later calls return at once.
    /// </summary>
    private static bool Ready => mesh != null && mistlands != null;

    /// <summary>
    /// Reads an embedded resource named with the "HerbAssets." prefix into a byte array, throwing
    /// InvalidOperationException when no such resource exists.
    /// </summary>
    private static byte[] Resource(string name)
    {
        using Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("HerbAssets." + name) ?? throw new InvalidOperationException("Missing bud asset " + name);
        using MemoryStream buffer = new();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// The 2x2 size is only a placeholder, because LoadImage resizes the texture to the decoded
    /// image. Mipmaps are enabled, and linear is passed for data maps (normal, metallic, roughness,
    /// occlusion) so they skip sRGB conversion, while the albedo maps stay in colour space.
    /// </summary>
    private static Texture2D Texture(string name, bool linear = false)
    {
        Texture2D texture = new(2, 2, TextureFormat.RGBA32, true, linear) { name = name };
        if (!ImageConversion.LoadImage(texture, Resource(name))) throw new InvalidDataException("Invalid bud texture " + name);
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.filterMode = FilterMode.Trilinear;
        texture.anisoLevel = 4;
        return texture;
    }

    internal static void Load()
    {
        if (Ready) return;
        using (BinaryReader reader = new(new MemoryStream(Resource("bud.bin"))))
        {
            // Expected layout: this header value, vertex count, triangle count, three floats per
            // vertex, then per triangle three vertex indices and three UV pairs.
            if (reader.ReadInt32() != 826561858) throw new InvalidDataException("Bud data version");
            int vertexCount = reader.ReadInt32(), triangleCount = reader.ReadInt32();
            Vector3[] authoredVertices = new Vector3[vertexCount];
            for (int i = 0; i < vertexCount; i++) authoredVertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            // Every triangle corner gets its own render vertex so each keeps its own UV.
            Vector3[] vertices = new Vector3[triangleCount * 3], normals = new Vector3[triangleCount * 3];
            Vector3[] surfaceNormals = new Vector3[vertexCount];
            Vector2[] uv = new Vector2[triangleCount * 3];
            int[] triangles = new int[triangleCount * 3], sourceVertices = new int[triangleCount * 3];
            // Identity corner order, so each triangle keeps the winding it was authored with.
            int[] order = { 0, 1, 2 };
            for (int index = 0; index < triangleCount; index++)
            {
                int[] source = { reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32() };
                Vector2[] coordinates = { new(reader.ReadSingle(), reader.ReadSingle()), new(reader.ReadSingle(), reader.ReadSingle()), new(reader.ReadSingle(), reader.ReadSingle()) };
                // The cross product is normalized, so every face adds a unit vector to each of its
                // corners regardless of area.
                Vector3 normal = Vector3.Cross(authoredVertices[source[1]] - authoredVertices[source[0]], authoredVertices[source[2]] - authoredVertices[source[0]]).normalized;
                for (int corner = 0; corner < 3; corner++) surfaceNormals[source[corner]] += normal;
                for (int corner = 0; corner < 3; corner++)
                {
                    int destination = index * 3 + corner;
                    sourceVertices[destination] = source[order[corner]];
                    vertices[destination] = authoredVertices[sourceVertices[destination]];
                    uv[destination] = coordinates[order[corner]];
                    // Because corners are never shared, the index buffer is simply 0, 1, 2 and so
                    // on up to triangleCount * 3 - 1.
                    triangles[destination] = destination;
                }
            }
            // Authored vertices that sit at the same rounded position pool their face normals, so
            // seams split for UVs still shade smoothly. For example, x = 0.1 and x = 0.100001 both
            // round to 10000 in PositionKey and share one normal.
            Dictionary<(int, int, int), Vector3> normalByPosition = new();
            for (int i = 0; i < authoredVertices.Length; i++)
            {
                var key = PositionKey(authoredVertices[i]);
                normalByPosition[key] = normalByPosition.TryGetValue(key, out Vector3 current) ? current + surfaceNormals[i] : surfaceNormals[i];
            }
            // Each render corner looks up the pooled normal through its source vertex and
            // normalizes it; a corner with no contributing faces would get a zero normal.
            for (int i = 0; i < normals.Length; i++) normals[i] = normalByPosition[PositionKey(authoredVertices[sourceVertices[i]])].normalized;
            mesh = new Mesh { name = "Authored herb bud", vertices = vertices, normals = normals, uv = uv, triangles = triangles };
            // Tangents are recalculated after normals and UVs are assigned, because the normal map
            // needs them.
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
        }

        // Takes the first non-particle material found on any Tankard renderer, including inactive
        // ones, as the shader template; First throws if there is none.
        Material template = PrefabManager.Instance.GetPrefab("Tankard")
            .GetComponentsInChildren<MeshRenderer>(true)
            .SelectMany(renderer => renderer.sharedMaterials)
            .First(material => material && material.shader && !material.shader.name.Contains("Particles"));
        darkForest = MakeMaterial(template, "Black Forest bud", Texture("bud_darkforest.png"));
        swamp = MakeMaterial(template, "Swamp bud", Texture("bud_swamp.png"));
        mistlands = MakeMaterial(template, "Mistlands bud", Texture("bud_misty.png"));
        Plugin.Log.LogInfo($"Bud assets ready: {mesh.vertexCount} render vertices; {mesh.triangles.Length / 3} triangles; shader {template.shader.name}.");
    }

    /// <summary>
    /// Each call copies the template and loads its own normal, metallic, roughness and occlusion
    /// textures, so the three biome materials share no texture objects apart from what the template
    /// already carried.
    /// </summary>
    private static Material MakeMaterial(Material template, string name, Texture2D albedo)
    {
        Material material = new(template) { name = name, mainTexture = albedo, color = Color.white };
        material.SetColor("_Color", Color.white);
        // Keep the bud self-lit by its own albedo so lighting cannot hide it.
        material.SetTexture("_EmissionMap", albedo);
        // Emission reuses the albedo at 55% grey, so the bud stays visible in dark scenes at a
        // little over half its texture brightness.
        material.SetColor("_EmissionColor", new Color(0.55f, 0.55f, 0.55f, 1f));
        material.EnableKeyword("_EMISSION");
        material.SetTexture("_ParallaxMap", null);
        material.DisableKeyword("_PARALLAXMAP");
        material.SetFloat("_SpecularHighlights", 0f);
        material.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
        material.SetFloat("_GlossyReflections", 0f);
        material.EnableKeyword("_GLOSSYREFLECTIONS_OFF");

        // Repack the normal map with X in alpha and Y in green.
        Texture2D normal = Texture("bud_normal.png", true);
        Color[] normalPixels = normal.GetPixels();
        // Red and blue are set to 1, green keeps Y and alpha takes X from the source red channel,
        // matching the normal-map layout that reads X from alpha and Y from green.
        for (int i = 0; i < normalPixels.Length; i++) normalPixels[i] = new Color(1f, normalPixels[i].g, 1f, normalPixels[i].r);
        normal.SetPixels(normalPixels);
        // Regenerates mipmaps from the repacked pixels and keeps the texture readable.
        normal.Apply(true, false);
        material.SetTexture("_BumpMap", normal);
        material.SetFloat("_BumpScale", 0.25f);
        material.EnableKeyword("_NORMALMAP");

        // Metallic goes in red and smoothness (inverted roughness) in alpha.
        Texture2D metallic = Texture("bud_metallic.png", true);
        Texture2D roughness = Texture("bud_roughness.png", true);
        Color[] metallicPixels = metallic.GetPixels(), roughnessPixels = roughness.GetPixels();
        // When the two maps differ in size, the metallic texture is used as loaded with no
        // smoothness packed in.
        if (metallicPixels.Length == roughnessPixels.Length)
        {
            // Smoothness is one minus roughness; for example, a roughness of 0.8 becomes alpha
            // 0.2.
            for (int i = 0; i < metallicPixels.Length; i++) metallicPixels[i] = new Color(metallicPixels[i].r, 0f, 0f, 1f - roughnessPixels[i].r);
            metallic.SetPixels(metallicPixels);
            metallic.Apply();
        }
        // Deliberately non-metallic and low-gloss so Valheim's reflections
        // cannot turn the bud into a mirror-like surface.
        material.SetTexture("_MetallicGlossMap", metallic);
        material.SetFloat("_Metallic", 0f);
        material.SetFloat("_Glossiness", 0.05f);
        // With the gloss map enabled, smoothness comes from map alpha times this scale, so the 0.2
        // above renders as 0.13.
        material.SetFloat("_GlossMapScale", 0.65f);
        material.EnableKeyword("_METALLICGLOSSMAP");
        material.SetTexture("_OcclusionMap", Texture("bud_ao.png", true));
        material.SetFloat("_OcclusionStrength", 1f);
        material.EnableKeyword("_OCCLUSIONMAP");
        return material;
    }
    /// <summary>
    /// Swamp is tested before Mist, so a name containing both gets the swamp material.
    /// </summary>
    private static Material For(string itemName) => itemName.Contains("Swamp") ? swamp : itemName.Contains("Mist") ? mistlands : darkForest;
    internal static void ReplaceBushBerries(string itemName, GameObject prefab)
    {
        Load();
        // Matches cluster transforms named Berrys in any letter case, inactive ones included.
        Transform[] berries = prefab.GetComponentsInChildren<Transform>(true).Where(transform => string.Equals(transform.name, "Berrys", StringComparison.OrdinalIgnoreCase)).ToArray();
        int replaced = 0;
        foreach (Transform cluster in berries)
        {
            // The filter list is copied with ToArray before any sharedMesh is reassigned below.
            foreach (MeshFilter filter in cluster.GetComponentsInChildren<MeshFilter>(true).Where(f => f && f.sharedMesh != null).ToArray())
            {
                // Meshes already carrying the HerbBushBud_ prefix are skipped, so running this
                // twice on a prefab does not rescale a bud a second time.
                if (filter.sharedMesh != null && !filter.sharedMesh.name.StartsWith("HerbBushBud_", StringComparison.Ordinal))
                {
                    var target = filter.sharedMesh.bounds;
                    var source = mesh.bounds;
                    // Berrybush geometry is replicated by cluster child objects, so scale each
                    // source mesh to its own footprint instead of using one translation point.
                    float scale = 1.9f * Mathf.Max(target.size.x, Mathf.Max(target.size.y, target.size.z)) / Mathf.Max(source.size.x, Mathf.Max(source.size.y, source.size.z));
                    Mesh instance = UnityEngine.Object.Instantiate(mesh);
                    instance.name = "HerbBushBud_" + filter.sharedMesh.name;
                    // Vertices are moved so the bud's bounds centre lands on the berry mesh's
                    // centre before scaling is applied around it.
                    instance.vertices = mesh.vertices.Select(vertex => (vertex - source.center) * scale + target.center).ToArray();
                    instance.RecalculateBounds();
                    filter.sharedMesh = instance;
                }
                if (filter.GetComponent<MeshRenderer>() is { } renderer)
                {
                    renderer.sharedMaterial = For(itemName);
                    renderer.enabled = true;
                }
                // Counts every filter visited, including ones already converted earlier, so the
                // logged total can exceed the number of meshes newly swapped.
                replaced++;
            }
        }
        Plugin.Log.LogInfo($"Replaced {replaced} vanilla berry meshes with {itemName} bud meshes on {prefab.name}.");
    }
    /// <summary>
    /// Runs the same Berrys cluster search but keeps only filters whose mesh has the HerbBushBud_
    /// prefix. Distinct drops filters reached twice through nested clusters.
    /// </summary>
    internal static MeshFilter[] FindBushBudMeshes(GameObject prefab) => prefab.GetComponentsInChildren<Transform>(true).Where(transform => string.Equals(transform.name, "Berrys", StringComparison.OrdinalIgnoreCase)).SelectMany(cluster => cluster.GetComponentsInChildren<MeshFilter>(true)).Where(filter => filter && filter.sharedMesh != null && filter.sharedMesh.name.StartsWith("HerbBushBud_", StringComparison.Ordinal)).Distinct().ToArray();
    internal static void ReplaceItem(string itemName, GameObject prefab)
    {
        Load();
        // Uses the child named attach when present, otherwise the prefab root.
        Transform attach = prefab.transform.Find("attach") ?? prefab.transform;

        // Hide the original loose visuals; the authored bud replaces them.
        foreach (Renderer oldRenderer in attach.GetComponentsInChildren<Renderer>(true))
            oldRenderer.enabled = false;

        // Created after the hide loop, so the new bud renderer is not among those disabled.
        GameObject child = new("AuthoredBud");
        child.transform.SetParent(attach, false);
        child.transform.localScale = Vector3.one * 10.125f;
        child.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = child.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = For(itemName);

        // Render the inventory icon from the bud mesh with an unlit copy of its texture.
        if (!Application.isBatchMode)
        {
            child.transform.localScale = Vector3.one * 6.75f;
            Material coloured = renderer.sharedMaterial;
            // Tries each unlit shader in turn; if none is found, the icon is rendered with the lit
            // biome material and a warning is logged.
            Shader iconShader = Shader.Find("Unlit/Texture") ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("UI/Default");
            Material icon = null;
            if (iconShader)
            {
                icon = new Material(iconShader) { name = itemName + " neutral icon", mainTexture = coloured.mainTexture, color = Color.white };
                renderer.sharedMaterial = icon;
            }
            Sprite sprite = RenderManager.Instance.Render(new RenderManager.RenderRequest(child)
            {
                Rotation = Quaternion.Euler(24f, 45f, -18f),
                Width = 256,
                Height = 256,
                DistanceMultiplier = .68f,
                ParticleSimulationTime = -1f,
            });
            if (sprite)
            {
                // Replaces the whole icon list with a single sprite carrying a soft shadow.
                prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { IconStyling.AddSoftShadow(sprite, 8, 3) };
            }
            renderer.sharedMaterial = coloured;
            if (icon) UnityEngine.Object.Destroy(icon);
            else Plugin.Log.LogWarning("No unlit shader was available for neutral bud icon rendering.");

            child.transform.localScale = Vector3.one * 10.125f;
        }

        // Give the loose object its own motes, centred on the bud.
        GameObject motes = new("DroppedBudMotes");
        motes.transform.SetParent(attach, false);
        // The bud child sits at the local origin with no rotation, so the mesh's bounds centre
        // scaled by 10.125 gives the bud's centre in attach space.
        motes.transform.localPosition = child.transform.localPosition + Vector3.Scale(mesh.bounds.center, child.transform.localScale);
        motes.AddComponent<HerbMoteCloud>().Configure(itemName);
    }
    /// <summary>
    /// Rounds each coordinate to 0.00001 units so nearly identical positions produce the same
    /// dictionary key.
    /// </summary>
    internal static (int, int, int) PositionKey(Vector3 v) => (Mathf.RoundToInt(v.x * 100000), Mathf.RoundToInt(v.y * 100000), Mathf.RoundToInt(v.z * 100000));
}
