/*
 * Builds one shared ground-item mesh from an embedded OBJ resource and three strain materials,
 * then swaps an item prefab's visuals for that mesh. It also renders an inventory icon from the
 * mesh and attaches a mote effect. Load is lazy and runs once, guarded by the static mesh, and
 * ReplaceItem calls it first, so the materials picked by For are set by the time they are read.
 * LoadObj triangulates faces into unshared vertices and moves the pivot to the bottom centre of
 * the model.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Jotunn.Managers;

namespace ValheimHerbSmoking
{
  internal static class GroundHerbAssets
  {
    /// <summary>
    /// The mesh doubles as the loaded flag; all three materials are assigned in the same Load call
    /// that sets it.
    /// </summary>
    private static Mesh? mesh;
    private static Material? skog, myr, mist;

    /// <summary>
    /// Copies the embedded resource "HerbAssets." + name into a byte array, or throws if the
    /// assembly has no such resource.
    /// </summary>
    private static byte[] Resource(string name)
    {
      using Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("HerbAssets." + name) ?? throw new InvalidOperationException("Missing ground-herb asset " + name);
      using MemoryStream memory = new();
      stream.CopyTo(memory);
      return memory.ToArray();
    }

    private static Texture2D Texture(string name)
    {
      // The 2x2 size is a placeholder, because LoadImage resizes the texture to the PNG's own
      // dimensions.
      Texture2D texture = new(2, 2, TextureFormat.RGBA32, true, false) { name = name };
      texture.wrapMode = TextureWrapMode.Repeat;
      texture.filterMode = FilterMode.Point;
      texture.anisoLevel = 1;
      if (!ImageConversion.LoadImage(texture, Resource(name))) throw new InvalidDataException("Invalid ground-herb texture " + name);
      texture.wrapMode = TextureWrapMode.Repeat;
      texture.filterMode = FilterMode.Point;
      texture.anisoLevel = 1;
      return texture;
    }

    internal static void Load()
    {
      // Unity's Object truthiness makes every later call return here once the mesh exists.
      if (mesh) return;
      mesh = LoadObj(System.Text.Encoding.UTF8.GetString(Resource("ground_herb.obj")));
      // The template is the first Standard-shader material found on the Tankard prefab's mesh
      // renderers, inactive ones included; First throws if there is none.
      Material template = PrefabManager.Instance.GetPrefab("Tankard").GetComponentsInChildren<MeshRenderer>(true).SelectMany(renderer => renderer.sharedMaterials).First(material => material && material.shader && material.shader.name == "Standard");
      skog = MakeMaterial(template, "Ground Skog herb", Texture("ground_herb_darkforest.png"));
      myr = MakeMaterial(template, "Ground Myr herb", Texture("ground_herb_swamp.png"));
      mist = MakeMaterial(template, "Ground Mist herb", Texture("ground_herb_mist.png"));
      Plugin.Log.LogInfo($"Ground herb asset ready: {mesh.vertexCount} render vertices, {mesh.triangles.Length / 3} triangles, 32x32 double-sided materials.");
    }
    private static Material MakeMaterial(Material template, string name, Texture2D albedo)
    {
      // Each material is a copy of the template with its own albedo, so the template itself is
      // left untouched.
      Material material = new(template) { name = name, mainTexture = albedo, color = Color.white, doubleSidedGI = true };
      material.SetColor("_Color", Color.white);
      // The emission map reuses the albedo with a grey emission colour, so each texel emits a
      // dimmed copy of its own colour.
      material.SetTexture("_EmissionMap", albedo);
      material.SetColor("_EmissionColor", new Color(0.55f, 0.55f, 0.55f, 1));
      material.EnableKeyword("_EMISSION");
      // Culling off draws both faces of every triangle, which is the double-sided look reported in
      // the Load log.
      material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
      material.SetFloat("_Metallic", 0f);
      material.SetFloat("_Glossiness", 0.08f);
      material.SetFloat("_GlossMapScale", 0f);
      material.SetFloat("_SpecularHighlights", 0f);
      material.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
      material.SetFloat("_GlossyReflections", 0f);
      material.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
      material.SetTexture("_BumpMap", null);
      material.DisableKeyword("_NORMALMAP");
      material.SetTexture("_MetallicGlossMap", null);
      material.DisableKeyword("_METALLICGLOSSMAP");
      return material;
    }
    /// <summary>
    /// A name containing "Swamp" gets myr, "Mist" gets mist, and any other name gets skog; Swamp is
    /// tested first, so a name with both gets myr.
    /// </summary>
    private static Material For(string itemName) => itemName.Contains("Swamp") ? myr! : itemName.Contains("Mist") ? mist! : skog!;

    internal static void ReplaceItem(string itemName, GameObject prefab)
    {
      Load();
      // Falls back to the prefab root when there is no "attach" child; the old renderers are only
      // disabled, not removed.
      Transform attach = prefab.transform.Find("attach") ?? prefab.transform;
      foreach (Renderer oldRenderer in attach.GetComponentsInChildren<Renderer>(true)) oldRenderer.enabled = false;
      GameObject visual = new("AuthoredGroundHerb");
      visual.transform.SetParent(attach, false);
      visual.transform.localScale = Vector3.one * 1.5f;
      visual.AddComponent<MeshFilter>().sharedMesh = mesh;
      MeshRenderer renderer = visual.AddComponent<MeshRenderer>();
      renderer.sharedMaterial = For(itemName);

      // Icon rendering is skipped in batch mode, leaving the existing icons in place.
      if (!Application.isBatchMode)
      {
        Material groundMaterial = renderer.sharedMaterial;
        // For the snapshot the renderer briefly uses an unlit material with the same texture; the
        // ground material is restored and the temporary one destroyed afterwards.
        Shader unlit = Shader.Find("Unlit/Texture") ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("UI/Default")!;
        Material? iconMaterial = null;
        if (unlit)
        {
          iconMaterial = new Material(unlit) { name = itemName + " ground-herb icon", mainTexture = groundMaterial.mainTexture, color = Color.white };
          renderer.sharedMaterial = iconMaterial;
        }
        Sprite? image = RenderManager.Instance.Render(new RenderManager.RenderRequest(visual)
        {
          Rotation = Quaternion.Euler(28f, 135f, -8f),
          Width = 256,
          Height = 256,
          DistanceMultiplier = 0.78f,
          ParticleSimulationTime = -1f
        });
        // The icon array is replaced with a single shadowed sprite only when the render returned
        // one.
        if (image) prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new Sprite[] { IconStyling.AddSoftShadow(image, 8, 3) };
        renderer.sharedMaterial = groundMaterial;
        if (iconMaterial) UnityEngine.Object.Destroy(iconMaterial);
      }

      GameObject motes = new("GroundHerbEffects");
      motes.transform.SetParent(attach, false);
      // The visual sits at the attach origin with scale 1.5, so the mesh bounds centre times 1.5
      // is the herb's centre in attach space.
      motes.transform.localPosition = mesh!.bounds.center * 1.5f;
      motes.AddComponent<HerbMoteCloud>().Configure(itemName);
    }
    /// <summary>
    /// Reads only v, vn, vt and f records; any other OBJ keyword is ignored.
    /// </summary>
    private static Mesh LoadObj(string obj)
    {
      List<Vector3> p = new(), n = new(), p2 = new(), n2 = new();
      List<Vector2> u = new(), u2 = new();
      List<int> t = new();
      CultureInfo culture = CultureInfo.InvariantCulture;
      // OBJ indices are 1-based, and negative ones count back from the end: with 10 entries, "3"
      // maps to 2 and "-1" maps to 9.
      int Index(string value, int count) { int one = int.Parse(value, culture); return one < 0 ? count + one : one - 1; }
      foreach (string row in obj.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
      {
        string line = row.Trim(); if (line.Length == 0 || line[0] == '#') continue;
        string[] q = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (q[0] == "v") p.Add(new Vector3(float.Parse(q[1], culture), float.Parse(q[2], culture), float.Parse(q[3], culture)));
        else if (q[0] == "vn") n.Add(new Vector3(float.Parse(q[1], culture), float.Parse(q[2], culture), float.Parse(q[3], culture)).normalized);
        else if (q[0] == "vt") u.Add(new Vector2(float.Parse(q[1], culture), float.Parse(q[2], culture)));
        else if (q[0] == "f")
        {
          List<(Vector3 position, Vector2 uv, Vector3 normal)> corner = new();
          for (int k = 1; k < q.Length; k++)
          {
            string[] part = q[k].Split('/');
            Vector3 position = p[Index(part[0], p.Count)];
            // A corner without a UV gets (0,0), and one without a normal gets straight up.
            Vector2 uv = part.Length > 1 && part[1].Length > 0 ? u[Index(part[1], u.Count)] : Vector2.zero;
            Vector3 normal = part.Length > 2 && part[2].Length > 0 ? n[Index(part[2], n.Count)] : Vector3.up;
            corner.Add((position, uv, normal));
          }
          // Fan triangulation: a quad with corners 0,1,2,3 becomes (0,1,2) and (0,2,3). Every
          // corner becomes its own vertex, so each triangle index equals its running count.
          for (int k = 1; k + 1 < corner.Count; k++)
          {
            foreach (var vertex in new[] { corner[0], corner[k], corner[k + 1] })
            {
              p2.Add(vertex.position); u2.Add(vertex.uv); n2.Add(vertex.normal); t.Add(t.Count);
            }
          }
        }
      }
      // Bounds come from all declared positions; Aggregate throws if the file has no v lines.
      Vector3 min = p.Aggregate(Vector3.Min), max = p.Aggregate(Vector3.Max);
      Vector3 pivot = new((min.x + max.x) * 0.5f, min.y, (min.z + max.z) * 0.5f);
      // Example: pivot (50,2,50) moves the vertex (150,2,50) to (100,0,0), and scaling by 0.01
      // gives (1,0,0), so the model's base rests at the origin.
      for (int i = 0; i < p2.Count; i++) p2[i] = (p2[i] - pivot) * 0.01f;
      Mesh result = new() { name = "Authored grounded herb", vertices = p2.ToArray(), normals = n2.ToArray(), uv = u2.ToArray(), triangles = t.ToArray() };
      result.RecalculateTangents(); result.RecalculateBounds();
      return result;
    }
  }
}
