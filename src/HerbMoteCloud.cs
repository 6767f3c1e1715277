/*
 * Animates a small cloud of glowing motes around a floating bud. Configure builds one child object
 * per mote. So does Awake, on a copy that already carries a serialized tint. All clouds share one
 * octahedron mesh, and each cloud uses its own copy of a material cached per tint. Each Update
 * pins the cloud to its anchor on the parent, nudges it toward the camera and counter-scales it
 * against the parent's scale. It then advances every mote's age, velocity and position, and
 * respawns motes whose life has ended. The strongest pulse among the motes sets the colour and
 * emission of the cloud's material, so all motes brighten together.
 */
using UnityEngine;

namespace ValheimHerbSmoking;

/// <summary>
/// Unlit motes attached to each floating bud. Small glowing particles drift
/// outward from the bud, pulse in size and brightness, and respawn when their
/// lifetime runs out.
/// </summary>
internal sealed class HerbMoteCloud : MonoBehaviour
{
    /// <summary>
    /// Base materials keyed by the stable hash of the tint's RGB hex string, so clouds of the same
    /// herb family share one shader setup; each cloud still copies its material before changing
    /// colours.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, Material> Materials =
        new System.Collections.Generic.Dictionary<int, Material>();

    /// <summary>
    /// One octahedron mesh, created by the first cloud that initializes and shared by every mote of
    /// every cloud.
    /// </summary>
    private static Mesh sharedMoteMesh;

    /// <summary>
    /// Alpha stays zero until Configure runs; Awake treats a nonzero alpha as the sign that this
    /// component was copied from a configured bud.
    /// </summary>
    [SerializeField] private Color configuredColor = Color.clear;

    private Mote[] motes = System.Array.Empty<Mote>();
    /// <summary>
    /// Per-cloud copy of the cached material; Update rewrites its colours every frame, which is why
    /// the shared one is not used directly. Destroyed on reconfigure and in OnDestroy.
    /// </summary>
    private Material material;
    private Color baseColor;
    private Color brightColor;
    /// <summary>
    /// Set only at the end of InitializeRuntime; Update does nothing before then, and Awake skips
    /// rebuilding once it is set.
    /// </summary>
    private bool configured;
    /// <summary>
    /// Recreated with a fixed seed on every initialization, so every cloud draws the same sequence
    /// of directions, lifetimes and sizes.
    /// </summary>
    private System.Random random;
    private float radiusMin;
    private float radiusMax;
    private float sizeMin;
    private float sizeMax;
    /// <summary>Serialized with the tint, so a copied or instantiated bud keeps its anchor.</summary>
    [SerializeField] private Vector3 localAnchor;
    /// <summary>
    /// Floor for both spawn radius bounds, so a configured radius of zero or less still spawns
    /// motes slightly off the centre.
    /// </summary>
    private const float MinimumRadius = 0.015f;

    /// <summary>The unique tint associated with an herb family.</summary>
    internal static Color ColorFor(string itemName)
    {
        // Matched by substring and checked in order, so a name containing both Swamp and Mist gets
        // the swamp tint; any other name gets the green tint.
        if (itemName.Contains("Swamp")) return new Color(0.78f, 0.25f, 1.0f, 1.0f);
        if (itemName.Contains("Mist")) return new Color(0.20f, 0.88f, 1.0f, 1.0f);
        return new Color(0.32f, 1.0f, 0.16f, 1.0f);
    }

    internal void Configure(string itemName)
    {
        configuredColor = ColorFor(itemName);
        // Captures the anchor before Update starts overwriting the world position each frame;
        // after that, localPosition no longer equals the anchor.
        localAnchor = transform.localPosition;
        InitializeRuntime();
    }

    private void Awake()
    {
        // Rebuilds a copy made by Instantiate from its serialized tint and anchor; a fresh
        // component with the clear default waits for Configure instead.
        if (configuredColor.a > 0.0f && !configured) InitializeRuntime();
    }

    private void InitializeRuntime()
    {
        Color tint = configuredColor;
        // Settings are read once here, so later changes take effect only on the next Configure.
        // The count is at least one, and sizeMax never falls below sizeMin.
        int count = Mathf.Max(1, Plugin.Settings.BudParticleCount.Value);
        float radius = Plugin.Settings.BudParticleRadius.Value;
        baseColor = tint; baseColor.a = 0.6f;
        // Bright colour is the tint moved 48% of the way to white; for the green tint (0.32, 1,
        // 0.16) that gives about (0.65, 1, 0.56).
        brightColor = Color.Lerp(tint, Color.white, 0.48f); brightColor.a = 0.78f;
        radiusMin = MinimumRadius;
        radiusMax = Mathf.Max(MinimumRadius, radius);
        sizeMin = Mathf.Max(0.0001f, Plugin.Settings.BudParticleMinimumSize.Value);
        sizeMax = Mathf.Max(sizeMin, Plugin.Settings.BudParticleMaximumSize.Value);
        random = new System.Random(9137);
        // Reconfiguring destroys the previous per-cloud copy before making a new one.
        if (material != null) Destroy(material);
        material = new Material(GetRuntimeMaterial(tint));
        Mesh moteMesh = sharedMoteMesh ? sharedMoteMesh : (sharedMoteMesh = CreateMoteMesh());
        motes = new Mote[count];
        for (int i = 0; i < motes.Length; i++)
        {
            // Children are found by name first, so reconfiguring, or rebuilding a copied bud,
            // reuses existing motes instead of adding more; names run Mote_00, Mote_01 and so on.
            string childName = $"Mote_{i:00}";
            Transform existing = transform.Find(childName);
            GameObject mote = existing != null ? existing.gameObject : new GameObject(childName);
            if (existing == null) mote.transform.SetParent(transform, false);
            MeshFilter filter = mote.GetComponent<MeshFilter>() ?? mote.AddComponent<MeshFilter>();
            filter.sharedMesh = moteMesh;
            MeshRenderer renderer = mote.GetComponent<MeshRenderer>() ?? mote.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.enabled = true;
            mote.SetActive(true);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Duty stays 1, so the respawn threshold Life / Duty equals Life.
            Mote state = new Mote { Node = mote.transform, Duty = 1.0f };
            motes[i] = state;
            // The first placement gives each mote a random age and applies its transform at once,
            // so the cloud is neither empty nor in step on its first frame.
            ResetMote(state, initial: true);
            ApplyMoteTransform(state, Time.time);
        }
        configured = true;
    }

    private void OnDestroy()
    {
        if (material != null) Destroy(material);
    }

    /// <summary>
    /// Builds an octahedron: six unit vertices on the axes and eight triangles, four meeting at the
    /// top vertex and four at the bottom. White vertex colours let the material colour alone tint
    /// it.
    /// </summary>
    private static Mesh CreateMoteMesh()
    {
        Mesh mesh = new Mesh { name = "Herb discovery mote" };
        mesh.vertices = new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        mesh.normals = new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        mesh.triangles = new[] { 2, 0, 4, 2, 4, 1, 2, 1, 5, 2, 5, 0, 3, 4, 0, 3, 1, 4, 3, 5, 1, 3, 0, 5 };
        mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white, Color.white, Color.white };
        mesh.RecalculateBounds();
        return mesh;
    }

    private void ResetMote(Mote mote, bool initial)
    {
        // Random point in the unit cube, normalized to a direction.
        Vector3 direction = new Vector3((float)random.NextDouble() * 2.0f - 1.0f,
            (float)random.NextDouble() * 2.0f - 1.0f,
            (float)random.NextDouble() * 2.0f - 1.0f).normalized;
        // Folds the vertical part upward and squeezes it into -0.15 to 0.5 before renormalizing,
        // so most motes leave sideways or upward; e.g. y = -0.8 becomes 0.8 * 0.65 - 0.15 = 0.37.
        direction.y = Mathf.Abs(direction.y) * 0.65f - 0.15f;
        direction.Normalize();
        mote.Position = direction * Mathf.Lerp(radiusMin, radiusMax, (float)random.NextDouble());
        // Starting velocity is outward at 0.055 to 0.11 units per second plus a small lift; Update
        // then eases it toward its own target.
        mote.Velocity = direction * Mathf.Lerp(0.055f, 0.11f, (float)random.NextDouble()) +
            Vector3.up * 0.022f;
        mote.Life = Mathf.Lerp(5.3125f, 8.125f, (float)random.NextDouble());
        // Only the first spawn gets a random age within its life, which staggers respawns; later
        // respawns start at zero and fade in.
        mote.Age = initial ? (float)random.NextDouble() * mote.Life / mote.Duty : 0.0f;
        mote.Size = Mathf.Lerp(sizeMin, sizeMax, (float)random.NextDouble());
        // Phase offsets both the wander path and the pulse, so motes neither move nor flash in
        // step.
        mote.Phase = (float)random.NextDouble() * Mathf.PI * 2.0f;
    }

    private void Update()
    {
        if (!configured) return;
        // Without a parent the cloud keeps its own transform, and only the motes animate.
        if (transform.parent)
        {
            // A world item's broad root may carry decorative world scale. Only
            // the particles need counter-scaling, not their orbital anchor.
            Vector3 itemScale = transform.parent.lossyScale;
            // Inverse of the parent's world scale, clamped away from zero: a parent scaled 2 gives
            // 0.5 here, so motes keep their configured world size.
            transform.localScale = new Vector3(1.0f / Mathf.Max(Mathf.Abs(itemScale.x), 0.0001f),
                1.0f / Mathf.Max(Mathf.Abs(itemScale.y), 0.0001f),
                1.0f / Mathf.Max(Mathf.Abs(itemScale.z), 0.0001f));
            Camera camera = GameCamera.instance
                ? GameCamera.instance.GetComponent<Camera>()
                : Camera.main;
            Vector3 centre = transform.parent.TransformPoint(localAnchor);
            // Camera forward points away from the camera, so subtracting it moves the cloud toward
            // the viewer by the configured offset.
            transform.position = camera
                ? centre - camera.transform.forward * Plugin.Settings.BudParticleCameraOffset.Value
                : centre;
        }
        float time = Time.time;
        float delta = Time.deltaTime;
        float brightest = 0.0f;
        foreach (Mote mote in motes)
        {
            mote.Age += delta;
            // Respawn happens before this frame's motion, so a reset mote moves from its new
            // position at age zero.
            if (mote.Age >= mote.Life / mote.Duty) ResetMote(mote, false);
            float pulseClock = time * 0.72f + mote.Phase;
            // Each mote drifts away from the bud, then wanders inside its shell.
            Vector3 wander = new Vector3(Mathf.Sin(pulseClock * 1.13f),
                0.25f + Mathf.Sin(pulseClock * 0.67f + 1.4f) * 0.2f,
                Mathf.Cos(pulseClock * 0.91f + 0.6f)) * 0.018f;
            // Target velocity is 0.045 outward from the centre, plus the wander scaled by 4.5 and
            // a small upward lift. A mote almost at the centre, where normalizing is unreliable,
            // uses straight up instead.
            Vector3 desired = (mote.Position.sqrMagnitude > 0.001f
                ? mote.Position.normalized * 0.045f : Vector3.up * 0.045f) + wander * 4.5f +
                Vector3.up * 0.018f;
            // Closes 0.72 of the gap per second; at 60 frames per second that is about 1.2% per
            // frame, so turns are gradual.
            mote.Velocity = Vector3.Lerp(mote.Velocity, desired, delta * 0.72f);
            mote.Position += mote.Velocity * delta;
            float amount = ApplyMoteTransform(mote, time);
            brightest = Mathf.Max(brightest, amount);
        }

        // Only the brightest mote's pulse drives the material, so the whole cloud brightens as
        // one.
        Color active = Color.Lerp(baseColor, brightColor, brightest * 0.32f);
        active.a = Mathf.Lerp(0.5f, 0.76f, brightest);
        // The property checks let either fallback shader work; an absent property is simply not
        // set.
        if (material.HasProperty("_Color")) material.SetColor("_Color", active);
        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.Lerp(baseColor, brightColor, brightest * 0.5f) * Mathf.Lerp(1.8f, 3.2f, brightest));
    }

    private float ApplyMoteTransform(Mote mote, float time)
    {
        // Age runs from 0 to 1, and the envelope fades in over the first 12% of life and out over
        // the last 22%. At age 0.06, Clamp01(0.06 / 0.12) = 0.5 and SmoothStep gives 0.5, so the
        // mote is at half size.
        float age = mote.Age / mote.Life;
        float envelope = Mathf.SmoothStep(0.0f, 1.0f, Mathf.Clamp01(age / 0.12f)) *
            Mathf.SmoothStep(0.0f, 1.0f, Mathf.Clamp01((1.0f - age) / 0.22f));
        // Raising the 0-to-1 sine to the 3.2 power keeps it near zero for most of the cycle, with
        // short sharp peaks; the returned value feeds the cloud brightness in Update.
        float pulse = Mathf.Pow((Mathf.Sin(time * 2.1f + mote.Phase) + 1.0f) * 0.5f, 3.2f);
        float size = mote.Size * envelope * Mathf.Lerp(0.82f, 1.22f, pulse);
        mote.Node.localPosition = mote.Position;
        mote.Node.localScale = Vector3.one * size;
        return pulse;
    }

    private static Material GetRuntimeMaterial(Color color)
    {
        // Only the RGB hex string is hashed, so alpha does not affect the key.
        int key = ColorUtility.ToHtmlStringRGB(color).GetStableHashCode();
        // Unity's bool check also rejects a cached material that has since been destroyed; a new
        // one is then built and stored in its place.
        if (Materials.TryGetValue(key, out Material material) && material) return material;
        // Throws rather than returning null when neither shader exists, and InitializeRuntime does
        // not catch it.
        Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
        if (!shader) throw new System.InvalidOperationException("No unlit shader available for herb motes.");
        // Queue 3000 is Unity's transparent queue, so motes draw after opaque geometry.
        material = new Material(shader) { name = "Herb bud motes " + ColorUtility.ToHtmlStringRGB(color), renderQueue = 3000 };
        if (material.HasProperty("_RendererColor")) material.SetColor("_RendererColor", Color.white);
        Plugin.Log.LogInfo($"Herb motes use consistent shader '{shader.name}' for {color}.");
        if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
        if (material.HasProperty("_Color")) material.SetColor("_Color", new Color(color.r, color.g, color.b, 0.6f));
        if (material.HasProperty("_EmissionColor"))
        {
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", new Color(color.r, color.g, color.b, 1.0f) * 2.2f);
        }
        // One with OneMinusSrcAlpha is premultiplied-alpha blending; depth writes are turned off
        // below, so overlapping motes do not hide each other.
        if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
        if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
        material.DisableKeyword("_ALPHATEST_ON");
        material.EnableKeyword("_ALPHABLEND_ON");
        Materials[key] = material;
        return material;
    }

    /// <summary>
    /// A class rather than a struct: the foreach in Update and the helper methods change its fields
    /// in place, which works only on a reference.
    /// </summary>
    private sealed class Mote
    {
        internal Transform Node;
        internal Vector3 Position;
        internal Vector3 Velocity;
        internal float Age;
        internal float Life;
        internal float Size;
        internal float Phase;
        internal float Duty = 1.0f;
    }
}
