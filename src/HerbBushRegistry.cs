/*
 * Creates the herb bush prefab by cloning the game's BlueberryBush, then retextures its foliage,
 * swaps its berries for buds and makes its Pickable yield the raw herb. Foliage textures are built
 * per strain from a shared diffuse and alpha mask. They are cached on first use, so every prefab
 * of a strain shares one texture. The harvest visual is the child named "Berrys", found by the
 * same lookup both when binding what hides on pick and when EnhanceBushEffects rebuilds mote
 * emitters under the bud meshes.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace ValheimHerbSmoking
{
  /// <summary>
  /// The herb bush is cloned from Valheim's own Blueberry bush, with herb foliage,
  /// herb buds and herb harvest settings applied on top.
  /// </summary>
  internal static class HerbBushRegistry
  {
    internal const string PrefabName = "HerbSmoking_HerbBush";
    /// <summary>
    /// Stays null if Register finds no source prefab.
    /// </summary>
    internal static GameObject? BushPrefab { get; private set; }
    /// <summary>
    /// Per-strain caches, filled lazily by GetTexture.
    /// </summary>
    private static Texture2D? blackFoliage, swampFoliage, mistFoliage;

    internal static void Register()
    {
      // Tries Jotunn's prefab lookup first and the live ZNetScene second.
      GameObject? source = PrefabManager.Instance.GetPrefab("BlueberryBush") ?? ZNetScene.instance?.GetPrefab("BlueberryBush");
      if (source == null) { Plugin.Log.LogError("Missing vanilla BlueberryBush source prefab."); return; }
      BushPrefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, source);
      ApplyAuthoredFoliage(BushPrefab, "HerbSmoking_RawBlack");
      BudAssets.ReplaceBushBerries("HerbSmoking_RawBlack", BushPrefab);
      Pickable? pickable = BushPrefab.GetComponent<Pickable>();
      BindHarvestVisual(BushPrefab);
      GameObject? item = PrefabManager.Instance.GetPrefab("HerbSmoking_RawBlack");
      // If the Pickable or the raw item is missing, the harvest settings are skipped but the
      // prefab is still registered.
      if (pickable != null && item != null)
      {
        pickable.m_itemPrefab = item;
        // Each pick gives exactly two raw items, unaffected by scaling; with the extra drops
        // emptied, nothing else drops, and 360 minutes means regrowth takes six hours.
        pickable.m_amount = 2;
        pickable.m_dontScale = true;
        pickable.m_pickRaiseSkill = Skills.SkillType.None;
        pickable.m_extraDrops = new DropTable();
        pickable.m_overrideName = item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        pickable.m_respawnTimeMinutes = 360f;
      }
      PrefabManager.Instance.AddPrefab(new CustomPrefab(BushPrefab, false));
      Plugin.Log.LogInfo("Registered authored herb bush from vanilla BlueberryBush; foliage diffuse is the only material override.");
    }

    internal static void ApplyAuthoredFoliage(GameObject prefab, string rawItemName)
    {
      Texture2D albedo = GetTexture(rawItemName);
      int replaced = 0;
      // A slot is replaced when its _MainTex is Bush01_d or already a HerbFoliage_ texture, so
      // running this again on a converted prefab changes the strain. Each slot gets a new
      // material, so the source materials stay unchanged.
      foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
      {
        Material[] materials = renderer.sharedMaterials;
        bool changed = false;
        for (int i = 0; i < materials.Length; i++)
        {
          Material? material = materials[i];
          Texture? texture = material != null && material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
          if (texture == null) continue;
          if (string.Equals(texture.name, "Bush01_d", StringComparison.OrdinalIgnoreCase) || texture.name.StartsWith("HerbFoliage_", StringComparison.OrdinalIgnoreCase))
          {
            Material replacement = new(material!) { name = material!.name + "_HerbFoliage" };
            replacement.SetTexture("_MainTex", albedo);
            materials[i] = replacement;
            replaced++;
            changed = true;
          }
        }
        // sharedMaterials returns a copy of the array, so changes only take effect when it is
        // assigned back.
        if (changed) renderer.sharedMaterials = materials;
      }
      if (replaced == 0) Plugin.Log.LogWarning("No Bush01_d material slots found on " + prefab.name + ".");
      else Plugin.Log.LogInfo($"Applied authored {albedo.width}x{albedo.height} HerbFoliage_d to {replaced} vanilla foliage material slots on {prefab.name}.");
    }

    private static Texture2D GetTexture(string rawItemName)
    {
      // Same name rule as the ground items: Swamp, then Mist, otherwise black.
      if (rawItemName.Contains("Swamp")) return swampFoliage ?? (swampFoliage = LoadTexture("swamp"));
      if (rawItemName.Contains("Mist")) return mistFoliage ?? (mistFoliage = LoadTexture("mist"));
      return blackFoliage ?? (blackFoliage = LoadTexture("black"));
    }

    private static Texture2D LoadTexture(string strain)
    {
      Texture2D diffuse = LoadSource("herb_foliage_" + strain + "_d.png", false);
      Texture2D alphaSource = LoadSource("herb_foliage_a.png", true);
      // Diffuse and mask are combined pixel by pixel, so both must have the same size.
      if (diffuse.width != alphaSource.width || diffuse.height != alphaSource.height) throw new InvalidDataException("Herb foliage diffuse and alpha dimensions differ.");
      Color[] colors = diffuse.GetPixels();
      Color[] alphas = alphaSource.GetPixels();
      Color strainTint = strain == "swamp" ? new Color(0.72f, 0.48f, 0.82f) : strain == "mist" ? new Color(0.68f, 0.94f, 1f) : new Color(0.76f, 0.78f, 0.48f);
      for (int i = 0; i < colors.Length; i++)
      {
        Color color = colors[i];
        // Alpha is the mean of the mask's RGB: a mask texel of (0.9, 0.6, 0.3) gives 0.6.
        color.a = (alphas[i].r + alphas[i].g + alphas[i].b) / 3f;
        if (strain == "black" && color.a > 0.1f)
        {
          // Move the Bush01 palette one step toward the toned reference (HSV hue 103).
          Color.RGBToHSV(color, out float hue, out float saturation, out float value);
          // Example: hue 108 degrees becomes 106.6, saturation 0.5 becomes 0.39, and value 0.6
          // becomes 0.703.
          hue = Mathf.LerpAngle(hue * 360f, 103f, 0.28f) / 360f;
          saturation *= 0.78f;
          value = Mathf.Clamp01(value * 1.13f + 0.025f);
          color = Color.HSVToRGB(hue, saturation, value);
          // HSVToRGB returns opaque colours, so the mask alpha has to be written again.
          color.a = (alphas[i].r + alphas[i].g + alphas[i].b) / 3f;
        }
        float maxChannel = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
        // Bright, mostly opaque texels are pulled toward the strain tint by up to 22%: a brightest
        // channel of 0.71 gives 0.5 × 0.22 = 11%, and 0.9 or above gives the full 22%. The tint
        // keeps the texel's alpha.
        if (color.a > 0.35f && maxChannel > 0.52f)
        {
          color = Color.Lerp(color, new Color(strainTint.r, strainTint.g, strainTint.b, color.a), Mathf.InverseLerp(0.52f, 0.9f, maxChannel) * 0.22f);
        }
        colors[i] = color;
      }
      Texture2D result = new(diffuse.width, diffuse.height, TextureFormat.RGBA32, true, false) { name = "HerbFoliage_" + strain + "_d" };
      result.SetPixels(colors);
      // Builds mipmaps and keeps the pixels readable; the two source textures are destroyed once
      // they are copied.
      result.Apply(true, false);
      UnityEngine.Object.DestroyImmediate(diffuse);
      UnityEngine.Object.DestroyImmediate(alphaSource);
      result.wrapMode = TextureWrapMode.Repeat;
      result.filterMode = FilterMode.Point;
      result.anisoLevel = 1;
      return result;
    }

    internal static void EnhanceBushEffects(GameObject bush, string rawItemName, bool enlargeWildBush)
    {
      Plugin.Log.LogInfo("Creating discovery motes for " + bush.name + " (" + rawItemName + ").");
      // Multiplies whatever scale the bush already has.
      if (enlargeWildBush) bush.transform.localScale *= 1.12f;

      // Remove any previous compositor so reloading never accumulates hidden emitters.
      Transform? visual = FindHarvestVisual(bush)?.transform;
      // The matches are copied into an array first and destroyed deepest first, and the truthiness
      // check skips any that are already destroyed.
      if (visual != null)
        foreach (Transform transform in visual.GetComponentsInChildren<Transform>(true).Where(transform => transform != visual && (transform.name == "HerbDiscoveryMotes" || transform.name == "BudLocalMotes")).OrderByDescending(transform => HierarchyDepth(transform)).ToArray())
          if (transform) UnityEngine.Object.DestroyImmediate(transform.gameObject);

      Color discoveryColor = HerbMoteCloud.ColorFor(rawItemName);
      int emitters = 0;
      // Emitters are added only when a harvest visual exists. Each bud gets a child placed at its
      // mesh bounds centre in the bud's local space.
      if (visual != null)
      foreach (MeshFilter bud in BudAssets.FindBushBudMeshes(bush))
      {
        Bounds bounds = bud.sharedMesh.bounds;
        GameObject local = new("BudLocalMotes");
        local.transform.SetParent(bud.transform, false);
        local.transform.localPosition = bounds.center;
        local.AddComponent<HerbMoteCloud>().Configure(rawItemName);
        emitters++;
      }
      Plugin.Log.LogInfo($"Discovery motes ready for {bush.name}: animated transform cloud, color={discoveryColor}, lifetime=5.3125-8.125s, global count=0, particles per bud=6.25 average, local bud emitters={emitters}.");
    }

    /// <summary>
    /// Counts the steps up to the root, so a root transform has depth 0.
    /// </summary>
    private static int HierarchyDepth(Transform transform)
    {
      int depth = 0;
      while (transform.parent != null) { transform = transform.parent; depth++; }
      return depth;
    }

    internal static void BindHarvestVisual(GameObject prefab)
    {
      Pickable? pickable = prefab.GetComponent<Pickable>();
      GameObject? visual = FindHarvestVisual(prefab);
      // Binding hideWhenPicked makes the Pickable hide the Berrys child after a harvest.
      if (pickable != null && visual != null) pickable.m_hideWhenPicked = visual;
      else Plugin.Log.LogWarning("Could not bind the harvest visual on " + prefab.name + ".");
    }

    /// <summary>
    /// Finds the first transform named Berrys, ignoring case and including inactive objects; this
    /// can be the prefab root itself.
    /// </summary>
    private static GameObject? FindHarvestVisual(GameObject prefab)
      => prefab.GetComponentsInChildren<Transform>(true).FirstOrDefault(transform => string.Equals(transform.name, "Berrys", StringComparison.OrdinalIgnoreCase))?.gameObject;

    private static Texture2D LoadSource(string name, bool linear)
    {
      using Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("HerbAssets." + name) ?? throw new InvalidOperationException("Missing herb foliage resource " + name);
      using MemoryStream memory = new();
      stream.CopyTo(memory);
      // No mipmaps; the linear flag is set only for the alpha mask, so its values are read
      // unconverted.
      Texture2D texture = new(2, 2, TextureFormat.RGBA32, false, linear) { name = name };
      // Passing false keeps the pixels readable for the later GetPixels calls.
      if (!ImageConversion.LoadImage(texture, memory.ToArray(), false)) throw new InvalidDataException("Invalid herb foliage resource " + name);
      return texture;
    }
  }
}
