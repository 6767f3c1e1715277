/*
 * Loads a pipe mesh, bone animation frames and materials from embedded resources, then builds pipe
 * objects and drives how their herb charge looks. Load fills the static Mesh, Frames, Wood, Herb
 * and Rune fields that Create, Sample and ReplaceItem read, so it must run before them.
 * ReplaceItem hides an item prefab's renderers under its attach transform, hangs a fresh pipe
 * there and renders the item icon from it. PipeDropVisual then refreshes a dropped pipe's charge
 * visual every frame from PipeRegistry.
 */
using Jotunn.Managers; using System;
using System.Collections.Generic; using System.IO; using System.Linq;
using UnityEngine;
namespace ValheimHerbSmoking
{
 internal static class PipeAssets
  {
  internal static string[] Bones=Array.Empty<string>();
  internal static Pose[][] Frames=Array.Empty<Pose[]>();
  internal static int Fps;
  internal static Mesh Mesh=null;
  internal static Material Wood=null;
  internal static Material Herb=null;
  internal static Texture2D Rune=null;
  /// <summary>
  /// Load skips its work when this holds; if the data has zero frames it stays false and Load
  /// parses everything again on each call.
  /// </summary>
  internal static bool Ready=>Mesh!=null && Frames.Length>0;
  /// <summary>
  /// Resource names carry a "HerbAssets." prefix; a missing one throws rather than returning null.
  /// </summary>
  internal static byte[] Resource(string name)
   {
    using Stream s=typeof(Plugin).Assembly.GetManifestResourceStream("HerbAssets."+name) ?? throw new InvalidOperationException("Missing pipe asset "+name);
    using MemoryStream m=new(); s.CopyTo(m); return m.ToArray();
   }
  /// <summary>
  /// Reads x, y, z floats in that order, matching the binary layout.
  /// </summary>
  static Vector3 Point(BinaryReader r)=>new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
  internal static Texture2D Texture(string name,bool linear=false)
   {
    // The 2x2 size is replaced by the image's own size in LoadImage; linear is passed for data
    // maps (normal, metallic, roughness, height) so they skip sRGB conversion.
    Texture2D t=new(2,2,TextureFormat.RGBA32,true,linear){name=name};
    if(!ImageConversion.LoadImage(t,Resource(name))) throw new InvalidOperationException("Invalid texture "+name);
    t.wrapMode=TextureWrapMode.Clamp; t.filterMode=FilterMode.Trilinear; t.anisoLevel=4; return t;
   }
  internal static void Load()
   {
    if(Ready) return;
    using BinaryReader r=new(new MemoryStream(Resource("pipe.bin")));
    // The header check throws before any static field is assigned.
    if(r.ReadInt32()!=0x48535034) throw new InvalidDataException("Pipe data version");
    int vertexCount=r.ReadInt32(),faceCount=r.ReadInt32();
    Vector3[] vertices=new Vector3[vertexCount];
    for(int i=0;i<vertexCount;i++) vertices[i]=Point(r);
    // smooth sums the unit normals of every face touching a vertex; normalizing later gives an
    // averaged, smooth normal.
    int[][] faces=new int[faceCount][]; Vector2[][] uv=new Vector2[faceCount][]; Vector3[] smooth=new Vector3[vertexCount];
    for(int i=0;i<faceCount;i++)
     {
      faces[i]=new[]{r.ReadInt32(),r.ReadInt32(),r.ReadInt32()};
      uv[i]=new[]{new Vector2(r.ReadSingle(),r.ReadSingle()),new Vector2(r.ReadSingle(),r.ReadSingle()),new Vector2(r.ReadSingle(),r.ReadSingle())};
      int[] face=faces[i]; Vector3 faceNormal=Vector3.Cross(vertices[face[2]]-vertices[face[0]],vertices[face[1]]-vertices[face[0]]).normalized;
      foreach(int item in face) smooth[item]+=faceNormal;
     }
    // Vertices are unwelded, three per face, so each face keeps its own UVs at shared positions;
    // 100 faces give 300 vertices with indices 0 to 299.
    Vector3[] p=new Vector3[faceCount*3],n=new Vector3[faceCount*3]; Vector2[] u=new Vector2[faceCount*3]; int[] indices=new int[faceCount*3];
    // Swaps the second and third corners, reversing each triangle's winding to match the face
    // normal's cross-product order.
    int[] order={0,2,1};
    for(int f=0;f<faceCount;f++)
     {
      for(int i=0;i<3;i++)
       {
        int slot=f*3+i,vertex=faces[f][order[i]];
        p[slot]=vertices[vertex]; n[slot]=smooth[vertex].normalized; u[slot]=uv[f][order[i]]; indices[slot]=slot;
       }
     }
    // With Unity's default 16-bit index format, faceCount*3 must stay within 65535.
    Mesh=new Mesh{name="Authored wooden pipe",vertices=p,normals=n,uv=u,triangles=indices};
    Mesh.RecalculateBounds(); Mesh.RecalculateTangents();
    int bones=r.ReadInt32(),frames=r.ReadInt32(); Fps=r.ReadInt32();
    Bones=new string[bones];
    // Each bone name is a length-prefixed UTF-8 string.
    for(int i=0;i<bones;i++) Bones[i]=System.Text.Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
    Frames=new Pose[frames][];
    for(int f=0;f<frames;f++)
     {
      // Each frame stores bones+4 poses, all read the same way; Sample's index selects one entry
      // in this row.
      Frames[f]=new Pose[bones+4];
      for(int i=0;i<bones+4;i++) Frames[f][i]=new Pose{P=Point(r),Q=new Quaternion(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle())};
     }
    // Borrows the first non-particle material from the Tankard prefab so the pipe uses the game's
    // shader; First throws if none exists.
    Material source=PrefabManager.Instance.GetPrefab("Tankard").GetComponentsInChildren<MeshRenderer>(true)
      .SelectMany(renderer=>renderer.sharedMaterials).First(m=>m && m.shader && !m.shader.name.Contains("Particles"));
    Shader shader=source.shader; Plugin.Log.LogInfo("Pipe material shader: "+shader.name);
    Wood=new Material(source){name="Pipe authored wood",mainTexture=Texture("pipe_albedo.png"),color=Color.white};
    Wood.SetFloat("_Metallic",0f); Wood.SetFloat("_Glossiness",.22f);
    Texture2D normal=Texture("pipe_normal.png",true); Color[] nc=normal.GetPixels();
    // Keeps green, moves red into alpha and sets R and B to 1, the packed layout Unity's normal
    // unpacking reads.
    for(int i=0;i<nc.Length;i++) nc[i]=new Color(1,nc[i].g,1,nc[i].r);
    normal.SetPixels(nc); normal.Apply(); Wood.SetTexture("_BumpMap",normal); Wood.SetFloat("_BumpScale",.8f); Wood.EnableKeyword("_NORMALMAP");
    Texture2D metallic=Texture("pipe_metallic.png",true), roughness=Texture("pipe_roughness.png",true);
    Color[] metal=metallic.GetPixels(),gloss=roughness.GetPixels();
    if(metal.Length!=gloss.Length) throw new InvalidDataException("Pipe metallic and roughness map dimensions differ");
    // Metallic goes to red and smoothness to alpha as 1 minus roughness; roughness 0.3 becomes
    // alpha 0.7.
    for(int i=0;i<metal.Length;i++) metal[i]=new Color(metal[i].r,0,0,1-gloss[i].r);
    metallic.SetPixels(metal); metallic.Apply(); Wood.SetTexture("_MetallicGlossMap",metallic);
    Wood.SetFloat("_Metallic",1f); Wood.SetFloat("_GlossMapScale",1f); Wood.EnableKeyword("_METALLICGLOSSMAP");
    Wood.SetTexture("_ParallaxMap",Texture("pipe_height.png",true)); Wood.SetFloat("_Parallax",.012f); Wood.EnableKeyword("_PARALLAXMAP");
    Texture2D lamp=Texture("pipe_emissive.png"); Wood.SetTexture("_EmissionMap",lamp); Wood.SetColor("_EmissionColor",Color.white*1.4f); Wood.EnableKeyword("_EMISSION");
    // Emission is enabled but black, so SetCharge's property blocks can light each renderer
    // without touching the shared material.
    Herb=new Material(source){name="Ground herb ember",color=new Color(.2f,.25f,.075f)}; Herb.mainTexture=null; Herb.SetTexture("_BumpMap",null); Herb.DisableKeyword("_NORMALMAP"); Herb.SetFloat("_Metallic",0); Herb.SetFloat("_Glossiness",.05f); Herb.EnableKeyword("_EMISSION"); Herb.SetColor("_EmissionColor",Color.black);
    Rune=Texture("rune.png");
    Plugin.Log.LogInfo($"Pipe assets ready: {faceCount} triangles; {bones} bones; {frames} frames at {Fps} fps.");
   }
  internal static Pose Sample(int index,float seconds)
   {
    // Fps 30 at 0.51 s gives 15.3, blending frames 15 and 16 by 0.3; times past the end hold the
    // last frame.
    float value=Mathf.Clamp(seconds*Fps,0,Frames.Length-1); int start=(int)value,end=Mathf.Min(start+1,Frames.Length-1);
    return new Pose{P=Vector3.Lerp(Frames[start][index].P,Frames[end][index].P,value-start),Q=Quaternion.Slerp(Frames[start][index].Q,Frames[end][index].Q,value-start)};
   }
  internal static GameObject Create(Transform parent)
   {
    GameObject pipe=new("AuthoredPipe"); pipe.transform.SetParent(parent,false);
    MeshFilter f=pipe.AddComponent<MeshFilter>(); f.sharedMesh=Mesh; MeshRenderer r=pipe.AddComponent<MeshRenderer>(); r.sharedMaterial=Wood;
    // SetCharge finds this holder by the name "HerbCharge".
    GameObject herb=new("HerbCharge"); herb.transform.SetParent(pipe.transform,false); herb.transform.localPosition=new(.00119f,.0454f,.099f);
    for(int i=0;i<7;i++)
     {
      GameObject dot=GameObject.CreatePrimitive(PrimitiveType.Sphere); dot.name="GroundHerb"; UnityEngine.Object.Destroy(dot.GetComponent<Collider>()); dot.transform.SetParent(herb.transform,false);
      // 2.39996 rad is the golden angle, spreading the seven dots around the bowl without
      // clustering.
      float angle=i*2.39996f; dot.transform.localPosition=new(Mathf.Cos(angle)*.009f,Mathf.Sin(angle)*.005f,Mathf.Sin(angle)*.008f); dot.transform.localScale=new(.015f,.009f,.013f);
      dot.GetComponent<Renderer>().sharedMaterial=Herb;
     }
    return pipe;
   }
  internal static void SetCharge(GameObject pipe,bool charged,bool lit,float pulse=1)
   {
    Transform herb=pipe.transform.Find("HerbCharge"); herb.gameObject.SetActive(charged);
    if(!charged) return;
    // The block overrides colour per renderer; unlit restores Herb's base green with black
    // emission, lit scales the orange glow by pulse.
    MaterialPropertyBlock block=new MaterialPropertyBlock(); block.SetColor("_EmissionColor",lit?new Color(2.4f,.38f,.025f)*pulse:Color.black); block.SetColor("_Color",lit?new Color(.22f,.09f,.025f):new Color(.2f,.25f,.075f));
    foreach(Renderer r in herb.GetComponentsInChildren<Renderer>()) r.SetPropertyBlock(block);
   }
  internal static void ReplaceItem(GameObject prefab)
   {
    Transform attach=prefab.transform.Find("attach"); if(!attach) throw new InvalidOperationException("Pipe clone has no attach transform");
    // Hides the item's own meshes, including inactive ones, so only the new pipe shows.
    foreach(Renderer r in attach.GetComponentsInChildren<Renderer>(true)) r.enabled=false;
    GameObject visual=Create(attach); SetCharge(visual,false,false); prefab.AddComponent<PipeDropVisual>();
    // Icon rendering is skipped in batch mode.
    if(!Application.isBatchMode)
     {
      Sprite icon=RenderManager.Instance.Render(new RenderManager.RenderRequest(visual){Rotation=Quaternion.Euler(20,60,45),Width=256,Height=256, DistanceMultiplier=1.08f, ParticleSimulationTime=-1});
      // Replaces the whole icon list with one soft-shadowed sprite.
      if(icon) prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons=new[]{IconStyling.AddSoftShadow(icon,8,3)};
     }
   }
  internal struct Pose { internal Vector3 P; internal Quaternion Q; }
 }
 internal sealed class PipeDropVisual:MonoBehaviour
  { private ItemDrop drop; private GameObject visual;
   private void Start(){ drop=GetComponent<ItemDrop>(); visual=GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name=="AuthoredPipe")?.gameObject; }
   /// <summary>
   /// A dropped pipe shows its charge when the registry has one for the item, but is never shown
   /// lit.
   /// </summary>
   private void Update(){ if(drop && visual) PipeAssets.SetCharge(visual,PipeRegistry.Charge(drop.m_itemData)!=null,false); }
  }
}
