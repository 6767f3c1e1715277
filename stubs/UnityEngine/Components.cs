// Stand-in for the Unity engine (UnityEngine): built-in components (renderers, colliders, lights, cameras, canvases, animators, UI); they keep their settings, nothing is drawn or simulated.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_Materials = Array.Empty<Material>();
        [NonSerialized] readonly HashSet<Material> m_Owned = new();
        [NonSerialized] MaterialPropertyBlock m_Block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public bool isVisible => false;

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
                    {
                        var copy = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
                        m_Owned.Add(copy);
                        m_Materials[i] = copy;
                    }
                return (Material[])m_Materials.Clone();
            }
            set => sharedMaterials = value;
        }
        public Material material { get { Material[] m = materials; return m.Length > 0 ? m[0] : null; } set => sharedMaterial = value; }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty) { m_Block = null; return; }
            m_Block = new MaterialPropertyBlock { m_Values = new Dictionary<string, object>(properties.m_Values) };
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (m_Block != null) foreach (var kv in m_Block.m_Values) properties.m_Values[kv.Key] = kv.Value;
        }
        public bool HasPropertyBlock() => m_Block != null;

        /// <summary>World-space box around the mesh bounds.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds? local = LocalMeshBounds();
                if (local == null) return new Bounds(transform.position, Vector3.zero);
                Vector3 c = local.Value.center, e = local.Value.extents;
                var b = new Bounds(transform.TransformPoint(c - e), Vector3.zero);
                for (int i = 1; i < 8; i++) b.Encapsulate(transform.TransformPoint(c + Vector3.Scale(e, new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1))));
                return b;
            }
        }
        internal virtual Bounds? LocalMeshBounds() { MeshFilter f = GetComponent<MeshFilter>(); return f && f.sharedMesh ? f.sharedMesh.bounds : null; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        Bounds? m_LocalBounds;
        public Bounds localBounds { get => m_LocalBounds ?? (sharedMesh ? sharedMesh.bounds : default); set => m_LocalBounds = value; }
        internal override Bounds? LocalMeshBounds() => m_LocalBounds ?? (sharedMesh ? sharedMesh.bounds : null);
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

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Bounds bounds => new(transform.position, Vector3.zero);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
    }
    public class BoxCollider : Collider { public Vector3 center { get; set; } public Vector3 size { get; set; } = Vector3.one; }
    public class SphereCollider : Collider { public Vector3 center { get; set; } public float radius { get; set; } = 0.5f; }
    public class CapsuleCollider : Collider { public Vector3 center { get; set; } public float radius { get; set; } = 0.5f; public float height { get; set; } = 2f; public int direction { get; set; } = 1; }
    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } public bool convex { get; set; } }

    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

    /// <summary>Keeps its state; forces change the velocity, nothing integrates it.</summary>
    public sealed class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            velocity += mode switch { ForceMode.Impulse => force / mass, ForceMode.VelocityChange => force, ForceMode.Acceleration => force * Time.fixedDeltaTime, _ => force / mass * Time.fixedDeltaTime };
        }
        public void Sleep() { velocity = Vector3.zero; angularVelocity = Vector3.zero; }
        public void WakeUp() { }
        public bool IsSleeping() => velocity == Vector3.zero && angularVelocity == Vector3.zero;
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> s_enabled = new();
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = new(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => (float)pixelWidth / pixelHeight;

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main => s_enabled.FirstOrDefault(c => c && c.CompareTag("MainCamera"));
        public static Camera current => null;
        public static Camera[] allCameras => s_enabled.Where(c => c).ToArray();
        public static int allCamerasCount => allCameras.Length;
        void OnEnable() => s_enabled.Add(this);
        void OnDisable() => s_enabled.Remove(this);

        float HalfHeight(float z) => orthographic ? orthographicSize : z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        /// <summary>Screen pixels (origin bottom-left); z is the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = HalfHeight(v.z);
            return new Vector3((v.x / (h * aspect) + 1f) * 0.5f, (v.y / h + 1f) * 0.5f, v.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float h = HalfHeight(position.z);
            var v = new Vector3((position.x / pixelWidth * 2f - 1f) * h * aspect, (position.y / pixelHeight * 2f - 1f) * h, position.z);
            return transform.position + transform.rotation * v;
        }
        public Ray ScreenPointToRay(Vector3 pos)
        {
            if (orthographic) return new Ray(ScreenToWorldPoint(new Vector3(pos.x, pos.y, 0f)), transform.forward);
            return new Ray(transform.position, ScreenToWorldPoint(new Vector3(pos.x, pos.y, 1f)) - transform.position);
        }
        public void Render() { }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float planeDistance { get; set; } = 100f;
        public bool isRootCanvas => rootCanvas == this;
        public Canvas rootCanvas => GetComponentsInParent<Canvas>(true).LastOrDefault();
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public static class RectTransformUtility
    {
        /// <summary>Screen point of a world point; without a camera (overlay canvas) the world x/y are screen pixels.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam = null)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            Vector2 a = WorldToScreenPoint(cam, corners[0]), b = WorldToScreenPoint(cam, corners[2]);
            return screenPoint.x >= Math.Min(a.x, b.x) && screenPoint.x <= Math.Max(a.x, b.x) && screenPoint.y >= Math.Min(a.y, b.y) && screenPoint.y <= Math.Max(a.y, b.y);
        }
    }

    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public class RuntimeAnimatorController : Object { }

    /// <summary>Keeps its parameters; no animation is played.</summary>
    public sealed class Animator : Behaviour
    {
        [NonSerialized] readonly Dictionary<int, float> m_Params = new();
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool isHuman => false;

        /// <summary>CRC-32 of the UTF-8 name, as Unity hashes parameter names.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }
        float Get(int id) => m_Params.TryGetValue(id, out float v) ? v : 0f;
        public void SetFloat(string name, float value) => m_Params[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => m_Params[id] = value;
        public float GetFloat(string name) => Get(StringToHash(name));
        public float GetFloat(int id) => Get(id);
        public void SetBool(string name, bool value) => m_Params[StringToHash(name)] = value ? 1f : 0f;
        public void SetBool(int id, bool value) => m_Params[id] = value ? 1f : 0f;
        public bool GetBool(string name) => Get(StringToHash(name)) != 0f;
        public bool GetBool(int id) => Get(id) != 0f;
        public void SetInteger(string name, int value) => m_Params[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => m_Params[id] = value;
        public int GetInteger(string name) => (int)Get(StringToHash(name));
        public int GetInteger(int id) => (int)Get(id);
        public void SetTrigger(string name) => SetBool(name, true);
        public void SetTrigger(int id) => SetBool(id, true);
        public void ResetTrigger(string name) => SetBool(name, false);
        public void ResetTrigger(int id) => SetBool(id, false);
        public void Rebind() => m_Params.Clear();
        public void Update(float deltaTime) { }
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) => this.name = name;
        public int fontSize { get; set; } = 16;
        public bool dynamic => true;
        public static string[] GetOSInstalledFontNames() => Array.Empty<string>();
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new(fontname) { fontSize = size };
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] Material m_Material;
        [SerializeField] bool m_RaycastTarget = true;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual Material material { get => m_Material; set => m_Material = value; }
        public bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>(true);
        public virtual Texture mainTexture => null;
        public virtual void SetAllDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { Color c = m_Color; c.a = alpha; m_Color = c; }
    }

    public abstract class MaskableGraphic : Graphic { [SerializeField] bool m_Maskable = true; public bool maskable { get => m_Maskable; set => m_Maskable = value; } }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        [SerializeField] Sprite m_Sprite;
        [SerializeField] Type m_Type;
        [SerializeField] float m_FillAmount = 1f;
        [SerializeField] bool m_PreserveAspect;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Sprite overrideSprite { get => m_Sprite; set => m_Sprite = value; }
        public Type type { get => m_Type; set => m_Type = value; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public bool preserveAspect { get => m_PreserveAspect; set => m_PreserveAspect = value; }
        public override Texture mainTexture => m_Sprite ? m_Sprite.texture : null;
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;
        [SerializeField] Rect m_UVRect = new(0f, 0f, 1f, 1f);
        public Texture texture { get => m_Texture; set => m_Texture = value; }
        public Rect uvRect { get => m_UVRect; set => m_UVRect = value; }
        public override Texture mainTexture => m_Texture;
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] string m_Text = "";
        [SerializeField] Font m_Font;
        [SerializeField] int m_FontSize = 14;
        [SerializeField] FontStyle m_FontStyle;
        [SerializeField] TextAnchor m_Alignment;
        [SerializeField] bool m_RichText = true;
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get => m_Font; set => m_Font = value; }
        public int fontSize { get => m_FontSize; set => m_FontSize = value; }
        public FontStyle fontStyle { get => m_FontStyle; set => m_FontStyle = value; }
        public TextAnchor alignment { get => m_Alignment; set => m_Alignment = value; }
        public bool supportRichText { get => m_RichText; set => m_RichText = value; }
    }
}
