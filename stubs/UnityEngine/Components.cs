// Stand-in for the Unity engine (UnityEngine): built-in components (renderers, colliders, lights, cameras, canvases, animators) and fonts; they keep their settings, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

public class Renderer : Component
{
    Material[] m_Materials = Array.Empty<Material>();
    [NonSerialized] readonly HashSet<Material> m_Owned = new();

    public bool enabled { get; set; } = true;
    public bool forceRenderingOff { get; set; }
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;
    public Material sharedMaterial
    {
        get => m_Materials.Length > 0 ? m_Materials[0] : null;
        set { m_Materials = m_Materials.Length == 0 ? new Material[1] : (Material[])m_Materials.Clone(); m_Materials[0] = value; }
    }
    public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); }
    /// <summary>Gives this renderer its own copies of its materials on first use, as Unity does.</summary>
    public Material[] materials
    {
        get
        {
            for (int i = 0; i < m_Materials.Length; i++)
                if (m_Materials[i] && !m_Owned.Contains(m_Materials[i]))
                    m_Owned.Add(m_Materials[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" });
            return (Material[])m_Materials.Clone();
        }
        set => sharedMaterials = value;
    }
    public Material material { get { Material[] m = materials; return m.Length > 0 ? m[0] : null; } set => sharedMaterial = value; }

    /// <summary>Nothing is drawn, so per-renderer overrides are not kept.</summary>
    public void SetPropertyBlock(MaterialPropertyBlock properties) { }

    /// <summary>World-space box around the mesh bounds.</summary>
    public Bounds bounds
    {
        get
        {
            if (LocalBounds() is not Bounds local) return new Bounds(transform.position, Vector3.zero);
            var b = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1))));
            return b;
        }
    }
    internal virtual Bounds? LocalBounds() { MeshFilter f = GetComponent<MeshFilter>(); return f && f.sharedMesh ? f.sharedMesh.bounds : null; }
}

public class MeshRenderer : Renderer { }

public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
    public Transform[] bones { get; set; } = Array.Empty<Transform>();
    internal override Bounds? LocalBounds() => sharedMesh ? sharedMesh.bounds : null;
}

public sealed class MeshFilter : Component
{
    Mesh m_Mesh;
    [NonSerialized] bool m_Owned;
    public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_Owned = false; } }
    /// <summary>The first read gives this filter its own copy of the shared mesh.</summary>
    public Mesh mesh
    {
        get
        {
            if (m_Mesh && !m_Owned) { string n = m_Mesh.name; m_Mesh = Object.Instantiate(m_Mesh); m_Mesh.name = n + " Instance"; m_Owned = true; }
            return m_Mesh;
        }
        set { m_Mesh = value; m_Owned = true; }
    }
}

public class Collider : Component { public bool enabled { get; set; } = true; public bool isTrigger { get; set; } }
public class BoxCollider : Collider { public Vector3 center { get; set; } public Vector3 size { get; set; } = Vector3.one; }
public class SphereCollider : Collider { public Vector3 center { get; set; } public float radius { get; set; } = 0.5f; }
public class CapsuleCollider : Collider { public Vector3 center { get; set; } public float radius { get; set; } = 0.5f; public float height { get; set; } = 2f; }
public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } }

public enum LightType { Spot, Directional, Point }
public enum LightShadows { None, Hard, Soft }

public sealed class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
    public LightShadows shadows { get; set; }
}

public sealed class Camera : Behaviour
{
    static readonly List<Camera> s_enabled = new();
    public float fieldOfView { get; set; } = 60f;
    /// <summary>The first enabled camera tagged "MainCamera".</summary>
    public static Camera main => s_enabled.Find(c => c && c.gameObject.CompareTag("MainCamera"));
    void OnEnable() => s_enabled.Add(this);
    void OnDisable() => s_enabled.Remove(this);
    /// <summary>Perspective projection to screen pixels (origin bottom-left); z is the distance in front of the camera.</summary>
    public Vector3 WorldToScreenPoint(Vector3 position)
    {
        Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
        // The viewport is the whole Screen size here. Unity uses the camera's pixel rect, so the
        // two differ for a camera with a partial viewport rect.
        float h = v.z * (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), aspect = (float)Screen.width / Screen.height;
        return new Vector3((v.x / (h * aspect) + 1f) * 0.5f * Screen.width, (v.y / h + 1f) * 0.5f * Screen.height, v.z);
    }
}

public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

[RequireComponent(typeof(RectTransform))]
public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public Camera worldCamera { get; set; }
}

public static class RectTransformUtility
{
    /// <summary>Screen point of a world point; without a camera (overlay canvas) world x/y are screen pixels.</summary>
    public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : cam.WorldToScreenPoint(worldPoint);
}

public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }

/// <summary>Keeps its settings; no animation is played.</summary>
public sealed class Animator : Behaviour
{
    public AnimatorUpdateMode updateMode { get; set; }
    public float speed { get; set; } = 1f;
}

public sealed class Font : Object
{
    public Font() { }
    public Font(string name) => this.name = name;
}
