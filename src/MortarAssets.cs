/*
 * Loads a mortar-and-pestle pose set and two meshes from an embedded binary resource, builds their
 * materials from a game tankard material plus repacked textures, and uses the result in two ways.
 * MortarAssets keeps the loaded data in static fields, so Load must run before Create, Sample or
 * ReplaceItem; Ready reports whether it finished. ReplaceItem swaps an item prefab's visuals for
 * the authored meshes and renders an inventory icon. MortarPerformance, on a player, blends arm
 * and spine bones toward a pose sampled from a 2D cursor each LateUpdate, places both meshes in
 * the hands, and restores the native pose on the next Update or FixedUpdate. The owner publishes
 * the active flag and cursor through the player's ZDO for other clients.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace ValheimHerbSmoking
{
    internal static class MortarAssets
    {
        /// <summary>
        /// Frames is assigned only at the very end of Load, so a load that throws partway leaves
        /// Ready false and a later call starts over.
        /// </summary>
        internal static bool Ready { get { return Frames.Length == 9; } }
        internal static void Load()
        {
            if (Ready) return;
            // Layout read in order: header int, bone count, length-prefixed UTF-8 bone names, 9
            // frames of poses, then two meshes of vertices followed by per-triangle indices and
            // UVs.
            using (BinaryReader reader = new BinaryReader(new MemoryStream(PipeAssets.Resource("mortar.bin"))))
            {
                Vector3 Vec() { return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }
                // Any other header value stops the load with an exception before any field is
                // replaced except none; Frames stays empty.
                if (reader.ReadInt32() != 0x48534D31) throw new InvalidDataException("Mortar pose data version");
                int bones = reader.ReadInt32(); Bones = new string[bones];
                for (int b = 0; b < bones; b++) Bones[b] = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
                PipeAssets.Pose[][] frames = new PipeAssets.Pose[9][];
                // Each frame holds one local pose per bone plus two extra poses: index bones is
                // the mortar relative to the left hand, index bones + 1 the pestle relative to the
                // right hand. Quaternions are read as x, y, z, w.
                for (int f = 0; f < 9; f++) { frames[f] = new PipeAssets.Pose[bones + 2]; for (int b = 0; b < bones + 2; b++) frames[f][b] = new PipeAssets.Pose { P = Vec(), Q = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()) }; }
                meshes = new Mesh[2];
                for (int m = 0; m < 2; m++)
                {
                    int vertices = reader.ReadInt32(), triangles = reader.ReadInt32(); Vector3[] source = new Vector3[vertices]; for (int v = 0; v < vertices; v++) source[v] = Vec();
                    // Vertices are not shared between triangles: each triangle gets its own three
                    // output vertices, and refs remembers which source vertex each came from so
                    // the smoothed normal can be copied back.
                    Vector3[] verts = new Vector3[triangles * 3], normals = new Vector3[triangles * 3]; Vector2[] uv = new Vector2[triangles * 3]; int[] tris = new int[triangles * 3], refs = new int[triangles * 3];
                    // order swaps the second and third corner of every triangle, reversing the
                    // stored winding.
                    Vector3[] smooth = new Vector3[vertices]; int[] order = new[] { 0, 2, 1 };
                    for (int t = 0; t < triangles; t++)
                    {
                        int[] src = { reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32() };
                        Vector2[] coords = new Vector2[3]; for (int c = 0; c < 3; c++) coords[c] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                        // The cross product uses the swapped corner order so the face normal
                        // agrees with the reversed winding; each face adds a unit normal, so faces
                        // count equally regardless of area.
                        Vector3 face = Vector3.Cross(source[src[2]] - source[src[0]], source[src[1]] - source[src[0]]).normalized;
                        foreach (int id in src) smooth[id] += face;
                        for (int c = 0; c < 3; c++) { int d = t * 3 + c, id = src[order[c]]; verts[d] = source[id]; uv[d] = coords[order[c]]; tris[d] = d; refs[d] = id; }
                    }
                    for (int v = 0; v < vertices; v++) smooth[v] = smooth[v].normalized;
                    // Every output copy of a source vertex receives the same averaged normal,
                    // giving smooth shading while UVs stay per-triangle.
                    for (int v = 0; v < verts.Length; v++) normals[v] = smooth[refs[v]];
                    meshes[m] = new Mesh { name = m == 0 ? "Authored mortar" : "Authored pestle", vertices = verts, uv = uv, normals = normals, triangles = tris };
                    meshes[m].RecalculateBounds(); meshes[m].RecalculateTangents();
                }
                // The base material is a copy of the first renderer material on the Tankard prefab
                // whose shader is not a particle shader, so the authored meshes use the game's own
                // shader.
                material = new Material(PrefabManager.Instance.GetPrefab("Tankard").GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials).First(m => m && m.shader && !m.shader.name.Contains("Particles")))
                { name = "Mortar original 64px material", mainTexture = PipeAssets.Texture("mortar_albedo.png", false), color = Color.white };
                // All optional maps are switched off first, then only the normal and metallic maps
                // prepared below are re-enabled.
                foreach (string keyword in new[] { "_NORMALMAP", "_METALLICGLOSSMAP", "_EMISSION", "_PARALLAXMAP" }) material.DisableKeyword(keyword);
                Texture2D normal = PipeAssets.Texture("mortar_normal.png", true); Color[] nc = normal.GetPixels();
                // Repacks the normal map so X sits in alpha and Y in green, the layout Unity's
                // packed normal unpacking reads; red and blue are filled with 1.
                for (int i = 0; i < nc.Length; i++) nc[i] = new Color(1, nc[i].g, 1, nc[i].r);
                normal.SetPixels(nc); normal.Apply(); material.SetTexture("_BumpMap", normal); material.SetFloat("_BumpScale", 0.65f); material.EnableKeyword("_NORMALMAP");
                Texture2D metallic = PipeAssets.Texture("mortar_metallic_roughness.png", true); Color[] mc = metallic.GetPixels();
                // Metallic comes from the blue channel and smoothness is 1 minus green, stored in
                // red and alpha as _MetallicGlossMap expects. A pixel with g = 0.3, b = 1 becomes
                // metallic 1, smoothness 0.7.
                for (int i = 0; i < mc.Length; i++) mc[i] = new Color(mc[i].b, 0, 0, 1 - mc[i].g);
                metallic.SetPixels(mc); metallic.Apply(); material.SetTexture("_MetallicGlossMap", metallic); material.SetFloat("_Metallic", 1); material.SetFloat("_GlossMapScale", 0.65f); material.EnableKeyword("_METALLICGLOSSMAP"); material.SetColor("_EmissionColor", Color.black);
                // The pestle material copies the finished mortar material, keeping the normal map,
                // then drops the metallic map for a non-metal wood look.
                pestleMaterial = new Material(material) { name = "Pestle carved wood 64px", mainTexture = PipeAssets.Texture("pestle_wood_albedo.png", false), color = Color.white };
                pestleMaterial.SetTexture("_MetallicGlossMap", null); pestleMaterial.SetFloat("_Metallic", 0); pestleMaterial.SetFloat("_Glossiness", 0.16f); pestleMaterial.DisableKeyword("_METALLICGLOSSMAP");
                Frames = frames;
                Plugin.Log.LogInfo("Mortar blendspace ready: " + bones + " bones, 9 poses, two authored meshes.");
            }
        }
        /// <summary>
        /// Maps a cursor to two neighbouring rim frames among 1..8, the fraction between them, and
        /// the distance from the centre clamped to 0..1.
        /// </summary>
        internal static void Weights(Vector2 cursor, out int a, out int b, out float along, out float radius)
        {
            radius = Mathf.Clamp01(cursor.magnitude);
            // Divides the angle of the negated cursor into 45-degree sectors and wraps to [0, 8).
            // Cursor (-1, 0) gives 0, so frames 1 and 2 with along 0; cursor (0, -1) gives 2, so
            // frames 3 and 4.
            float angle = Mathf.Repeat(Mathf.Atan2(-cursor.y, -cursor.x) / (Mathf.PI * 0.25f), 8);
            // Sector 7 wraps so frame 8 blends back into frame 1.
            a = 1 + Mathf.FloorToInt(angle); b = a == 8 ? 1 : a + 1; along = angle - Mathf.Floor(angle);
        }
        /// <summary>
        /// index is a bone index, or Bones.Length / Bones.Length + 1 for the hand-relative mortar
        /// and pestle poses.
        /// </summary>
        internal static PipeAssets.Pose Sample(int index, Vector2 cursor)
        {
            Weights(cursor, out int a, out int b, out float along, out float radius);
            PipeAssets.Pose angular = Blend(Frames[a][index], Frames[b][index], along);
            // Blends the two rim frames by the angle fraction, then from the centre frame 0 toward
            // that result by radius, so a zero cursor yields frame 0 whatever sector it lands in.
            // Cursor (-0.5, -0.5) gives frame 2 mixed in by 0.707.
            return Blend(Frames[0][index], angular, radius);
        }
        internal static PipeAssets.Pose Blend(PipeAssets.Pose a, PipeAssets.Pose b, float t)
        { return new PipeAssets.Pose { P = Vector3.Lerp(a.P, b.P, t), Q = Quaternion.Slerp(a.Q, b.Q, t) }; }
        /// <summary>
        /// Builds a hand's pose in the space of the Spine bone's parent by chaining local poses
        /// down the arm, then applies that hand's extra mortar or pestle pose. Positions are not
        /// scaled. Every chain name must be in Bones.
        /// </summary>
        private static PipeAssets.Pose FrameModelPose(int frame, bool rightHand)
        {
            string[] chain = rightHand ? new[] { "Spine", "Spine1", "Spine2", "RightShoulder", "RightArm", "RightForeArm", "RightHand" } : new[] { "Spine", "Spine1", "Spine2", "LeftShoulder", "LeftArm", "LeftForeArm", "LeftHand" };
            PipeAssets.Pose root = new PipeAssets.Pose { P = Vector3.zero, Q = Quaternion.identity };
            foreach (string name in chain)
            {
                PipeAssets.Pose local = Frames[frame][Array.IndexOf(Bones, name)];
                root.P += root.Q * local.P; root.Q = root.Q * local.Q;
            }
            PipeAssets.Pose relative = Frames[frame][Bones.Length + (rightHand ? 1 : 0)];
            return new PipeAssets.Pose { P = root.P + root.Q * relative.P, Q = root.Q * relative.Q };
        }
        /// <summary>
        /// model 0 is the mortar, 1 the pestle; both share the loaded mesh and material instances.
        /// </summary>
        internal static GameObject Create(int model, Transform parent)
        {
            GameObject holder = new GameObject(model == 0 ? "AuthoredMortar" : "AuthoredPestle"); holder.transform.SetParent(parent, false);
            holder.AddComponent<MeshFilter>().sharedMesh = meshes[model];
            holder.AddComponent<MeshRenderer>().sharedMaterial = model == 0 ? material : pestleMaterial;
            return holder;
        }
        internal static string[] Bones = Array.Empty<string>();
        internal static PipeAssets.Pose[][] Frames = Array.Empty<PipeAssets.Pose[]>();
        private static Mesh[] meshes = Array.Empty<Mesh>();
        private static Material material = null;
        private static Material pestleMaterial = null;
        internal static void ReplaceItem(GameObject prefab)
        {
            // Original renderers are disabled rather than removed, and the authored pair is
            // parented under attach with fixed offsets.
            Transform attach = prefab.transform.Find("attach"); if (!attach) throw new InvalidOperationException("Mortar clone has no attach transform");
            foreach (Renderer renderer in attach.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            GameObject root = new GameObject("AuthoredMortarAndPestle"); root.transform.SetParent(attach, false);
            GameObject mortar = Create(0, root.transform), pestle = Create(1, root.transform);
            mortar.transform.localPosition = new Vector3(0, -0.015f, 0);
            pestle.transform.localPosition = new Vector3(0.015f, 0.055f, 0);
            pestle.transform.localRotation = Quaternion.Euler(18, 12, -52);
            // Skipped in batch mode, where no icon rendering is needed.
            if (!Application.isBatchMode)
            {
                GameObject iconRoot = new GameObject("MortarIconRender"); GameObject iconMortar = Create(0, iconRoot.transform), iconPestle = Create(1, iconRoot.transform);
                // Poses the icon props as frame 1 holds them, so the icon matches the in-hand
                // arrangement.
                PipeAssets.Pose mortarPose = FrameModelPose(1, false), pestlePose = FrameModelPose(1, true);
                iconMortar.transform.SetLocalPositionAndRotation(mortarPose.P, mortarPose.Q); iconPestle.transform.SetLocalPositionAndRotation(pestlePose.P, pestlePose.Q);
                Sprite icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(iconRoot) { Rotation = Quaternion.Euler(18, 10, -3), Width = 256, Height = 256, DistanceMultiplier = 0.74f, ParticleSimulationTime = -1 });
                // The temporary render root is destroyed right after rendering; only the sprite is
                // kept.
                UnityEngine.Object.Destroy(iconRoot);
                if (icon) { prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { IconStyling.AddSoftShadow(icon, 15, 4) }; Plugin.Log.LogInfo("Generated authored mortar and pestle inventory icon."); } else Plugin.Log.LogError("Failed to generate authored mortar and pestle inventory icon.");
            }
        }
    }

    /// <summary>
    /// Runs its callbacks after scripts with a lower execution order, so the bones it writes in
    /// LateUpdate win over theirs.
    /// </summary>
    [DefaultExecutionOrder(15500)]
    internal sealed class MortarPerformance : MonoBehaviour
    {
        /// <summary>
        /// Private VisEquipment fields holding the spawned hand-item objects, read by reflection so
        /// their renderers can be hidden.
        /// </summary>
        private static readonly FieldInfo RightVisual = AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
        private static readonly FieldInfo LeftVisual = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
        private Player player; private ZNetView view; private MortarController controller;
        private Transform[] bones = Array.Empty<Transform>();
        /// <summary>
        /// native and nativeWorld hold each bone's pose as captured before this frame's override,
        /// used both to blend from and to restore.
        /// </summary>
        private PipeAssets.Pose[] native = Array.Empty<PipeAssets.Pose>();
        private Quaternion[] nativeWorld = Array.Empty<Quaternion>();
        private GameObject mortarVisual, pestleVisual;
        /// <summary>
        /// Maps each hidden renderer to its forceRenderingOff value before hiding.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Renderer, bool> hidden = new System.Collections.Generic.Dictionary<Renderer, bool>();
        private bool applied, wasEquipped;
        private const string ActiveKey = "herbsmoking.mortar.pose.active", CursorXKey = "herbsmoking.mortar.pose.x", CursorYKey = "herbsmoking.mortar.pose.y";
        private float weight, syncTime;
        private Vector2 cursor;

        private void Awake() { player = GetComponent<Player>(); view = GetComponent<ZNetView>(); controller = GetComponent<MortarController>(); }

        private void FixedUpdate() { RestorePose(); }

        private void Update() { RestorePose(); }

        /// <summary>
        /// Puts bones back to their captured local pose once per override, so the next frame's
        /// animation and physics start from the unmodified rig instead of the blended one.
        /// </summary>
        private void RestorePose()
        {
            if (!applied) return;
            for (int i = 0; i < bones.Length; i++) if (bones[i]) { bones[i].localPosition = native[i].P; bones[i].localRotation = native[i].Q; }
            applied = false;
        }

        private bool EnsureRig()
        {
            // Reuses the cached lookup while it matches the bone list and no transform has been
            // destroyed.
            if (bones.Length == MortarAssets.Bones.Length && bones.All(t => t)) return true;
            Transform[] all = GetComponentsInChildren<Transform>(true);
            // Takes the first child transform, inactive included, whose name matches; a missing
            // name leaves a null entry and makes the method return false.
            bones = MortarAssets.Bones.Select(name => all.FirstOrDefault(t => t.name == name)).ToArray();
            native = new PipeAssets.Pose[bones.Length]; nativeWorld = new Quaternion[bones.Length];
            return bones.All(t => t);
        }

        private void LateUpdate()
        {
            if (!MortarAssets.Ready || !view || view.GetZDO() == null) return;
            ZDO zdo = view.GetZDO();
            bool local = view.IsOwner();
            bool active;
            Vector2 synced;
            if (local)
            {
                active = (MortarRegistry.IsMortar(player.RightItem) || MortarRegistry.IsMortar(player.LeftItem)) && !player.IsDead() && !player.IsSwimming();
                synced = active && controller && controller.IsGrinding ? controller.PoseCursor : Vector2.zero;
                syncTime -= Time.unscaledDeltaTime;
                // Writes on every change of the active state, and while active at most every 0.05
                // unscaled seconds.
                if (active != wasEquipped || (active && syncTime <= 0)) { zdo.Set(ActiveKey, active); zdo.Set(CursorXKey, synced.x); zdo.Set(CursorYKey, synced.y); wasEquipped = active; syncTime = 0.05f; }
            }
            else
            {
                // Remote players never show the pose while dead, whatever the stored flag says.
                active = zdo.GetBool(ActiveKey, false) && !player.IsDead();
                synced = new Vector2(zdo.GetFloat(CursorXKey, 0), zdo.GetFloat(CursorYKey, 0));
            }
            PipePerformance installedPipe = GetComponent<PipePerformance>();
            // A pipe performance that suppresses equipped poses overrides the mortar pose locally
            // on every client.
            if (installedPipe && installedPipe.SuppressesEquippedPose) active = false;
            // Reaches full weight from zero in 0.22 seconds, and eases out the same way.
            weight = Mathf.MoveTowards(weight, active ? 1 : 0, Time.unscaledDeltaTime / 0.22f);
            // Frame-rate independent smoothing: at 60 fps the cursor closes about a third of the
            // remaining gap each frame.
            cursor = Vector2.Lerp(cursor, synced, 1 - Mathf.Exp(-Time.unscaledDeltaTime * 24));
            // At zero weight nothing is captured, so the bones keep the animator's pose untouched.
            if (weight <= 0) { RestoreItems(); DestroyVisuals(); return; }
            if (!EnsureRig()) return;
            // Captures the pose the animation produced this frame, before any override.
            for (int i = 0; i < bones.Length; i++) { native[i] = new PipeAssets.Pose { P = bones[i].localPosition, Q = bones[i].localRotation }; nativeWorld[i] = bones[i].rotation; }
            applied = true;
            float influence = Mathf.SmoothStep(0, 1, weight);
            for (int i = 0; i < bones.Length; i++)
            {
                Transform bone = bones[i];
                PipeAssets.Pose target = MortarAssets.Sample(i, cursor);
                Vector3 ps = bone.parent.lossyScale, cs = transform.lossyScale;
                // Authored positions are in the character root's scale; dividing by the parent's
                // world scale turns them into the parent's local units.
                Vector3 convert = new Vector3(cs.x / ps.x, cs.y / ps.y, cs.z / ps.z);
                Vector3 authoredPosition = Vector3.Scale(target.P, convert);
                Quaternion authoredRotation = target.Q;
                if (MortarAssets.Bones[i].StartsWith("Spine", StringComparison.Ordinal))
                {
                    // Preserve the native character root while retaining only the authored pose deltas.
                    PipeAssets.Pose t0 = MortarAssets.Frames[0][i];
                    // For spine bones the offset from the centre frame is added on top of the
                    // native pose instead of replacing it.
                    authoredPosition = native[i].P + Vector3.Scale(target.P - t0.P, convert);
                    authoredRotation = native[i].Q * (Quaternion.Inverse(t0.Q) * target.Q);
                }
                bone.localPosition = Vector3.Lerp(native[i].P, authoredPosition, influence);
                // Blends in world space; the parent's rotation is read after earlier array entries
                // were posed, so a parent listed before its child is already blended.
                bone.rotation = Quaternion.Slerp(nativeWorld[i], bone.parent.rotation * authoredRotation, influence);
            }
            // While fading out, props are removed at once and only the bones ease back.
            if (active)
            {
                HideItems();
                if (!mortarVisual) mortarVisual = MortarAssets.Create(0, transform);
                if (!pestleVisual) pestleVisual = MortarAssets.Create(1, transform);
                PipeAssets.Pose mortarHand = MortarAssets.Sample(MortarAssets.Bones.Length, cursor);
                PipeAssets.Pose pestleHand = MortarAssets.Sample(MortarAssets.Bones.Length + 1, cursor);
                Place(mortarVisual.transform, bones[Array.IndexOf(MortarAssets.Bones, "LeftHand")], mortarHand);
                Place(pestleVisual.transform, bones[Array.IndexOf(MortarAssets.Bones, "RightHand")], pestleHand);
            }
            else { RestoreItems(); DestroyVisuals(); }
        }

        private void Place(Transform target, Transform hand, PipeAssets.Pose pose)
        { target.position = hand.position + hand.rotation * Vector3.Scale(pose.P, transform.lossyScale); target.rotation = hand.rotation * pose.Q; }
        private void HideItems()
        {
            VisEquipment visual = GetComponentInChildren<VisEquipment>(); if (!visual) return;
            foreach (FieldInfo field in new[] { RightVisual, LeftVisual })
            {
                GameObject item = field.GetValue(visual) as GameObject; if (!item) continue;
                // The original flag is stored only the first time a renderer is seen, so hiding
                // every frame keeps the value to restore.
                foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true)) { if (!hidden.ContainsKey(renderer)) hidden.Add(renderer, renderer.forceRenderingOff); renderer.forceRenderingOff = true; }
            }
        }
        private void RestoreItems()
        { foreach (KeyValuePair<Renderer, bool> pair in hidden) if (pair.Key) pair.Key.forceRenderingOff = pair.Value; hidden.Clear(); }
        private void DestroyVisuals()
        { if (mortarVisual) UnityEngine.Object.Destroy(mortarVisual); if (pestleVisual) UnityEngine.Object.Destroy(pestleVisual); mortarVisual = pestleVisual = null; }
        /// <summary>
        /// Resets all state so re-enabling starts from the native pose, and the owner publishes
        /// inactive so other clients drop the pose too.
        /// </summary>
        private void OnDisable() { RestorePose(); RestoreItems(); DestroyVisuals(); weight = 0; cursor = Vector2.zero; wasEquipped = false; if (view && view.IsOwner() && view.GetZDO() != null) { view.GetZDO().Set(ActiveKey, false); } }
    }
}
