using Jotunn.Managers;
using UnityEngine;

namespace ValheimHerbSmoking;

/// <summary>Dresses a seed cloned from a vanilla seed in its strain colour and gives it its own icon.</summary>
internal static class SeedAssets
{
    internal static void StyleItem(string name, GameObject prefab)
    {
        Color tint = HerbMoteCloud.ColorFor(name);
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            // The clone shares its materials with the donor seed, so tinted copies replace them
            // and the donor keeps its own.
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                if (!materials[i]) continue;
                Material copy = new(materials[i]) { name = materials[i].name + "_" + name };
                Color original = copy.HasProperty("_Color") ? copy.color : Color.white;
                Color tinted = Color.Lerp(original, tint, 0.55f);
                tinted.a = original.a;
                copy.color = tinted;
                materials[i] = copy;
            }
            renderer.sharedMaterials = materials;
        }

        // Icon rendering is skipped in batch mode, which has no graphics to render with.
        if (Application.isBatchMode) return;
        Transform attach = prefab.transform.Find("attach") ?? prefab.transform;
        Sprite icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(attach.gameObject)
        {
            Rotation = Quaternion.Euler(22f, 40f, -12f),
            Width = 256,
            Height = 256,
            DistanceMultiplier = 0.9f,
            ParticleSimulationTime = -1f
        });
        // The new array goes to the clone's own shared data; the donor's icons stay as they are.
        if (icon) prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { IconStyling.AddSoftShadow(icon, 8, 3) };
    }
}
