/*
 * Plays a networked pipe-smoking performance on a player. The owner writes a two-hand flag, a
 * strain name and a start stamp in network-time ticks into the character's ZDO, and every client's
 * LateUpdate turns that stamp into elapsed seconds to drive the same visual. Until the head pose
 * ends, each LateUpdate saves the game's bone pose, overrides spine, head and right-arm bones (and
 * optionally the left arm) with sampled clip data, and then places the pipe, ember light and smoke
 * sockets. Update and FixedUpdate put the saved local pose back. Setting the stamp to zero ends
 * the performance on every client.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace ValheimHerbSmoking;
/// <summary>
/// The high execution order runs this LateUpdate after scripts with a lower order, so the bone
/// override is written after their LateUpdate work for the frame.
/// </summary>
[DefaultExecutionOrder(15000)]
internal sealed class PipePerformance : MonoBehaviour
{
    /// <summary>
    /// ZDO key for the network-time tick count at which the performance began; zero means idle, and
    /// a client that sees a new nonzero value builds its own visual.
    /// </summary>
    internal const string StartKey = "herbsmoking.performance.start";
    /// <summary>
    /// Times are in seconds; InhaleStart is about 1.167 s.
    /// </summary>
    private const float AuthoredDuration = 4f, InhaleStart = 70f/60f, BlendOutDuration=.45f;
    /// <summary>
    /// About 3.333 s; it bounds the control lock and is when the owner consumes the charge.
    /// </summary>
    internal const float InhaleEnd = 200f/60f;
    /// <summary>
    /// 4.45 s equals AuthoredDuration plus BlendOutDuration, so a body bone's unblend weight is
    /// exactly 1 when the clip ends and 0 here.
    /// </summary>
    private const float PoseEnd = 267f / 60f;
    /// <summary>
    /// Head-region bones end later, at 4.55 s = 4 + 0.55; at ReuseDelay, about 6.7 s, the stamp is
    /// cleared and the visual is torn down.
    /// </summary>
    private const float HeadBlendOutDuration = .55f, HeadPoseEnd = 273f / 60f, ReuseDelay = 402f / 60f;
    private const string TwoHandKey = "herbsmoking.performance.twohand", StrainKey = "herbsmoking.performance.strain";
    /// <summary>
    /// Read from the ZDO in StartVisual, so it matches the owner's equipment on every client.
    /// </summary>
    private bool twoHanded;
    /// <summary>
    /// Private game fields read by reflection: the IK look direction, used for tracing, and the
    /// hand item instances.
    /// </summary>
    private static readonly FieldInfo LookDirection=AccessTools.Field(typeof(CharacterAnimEvent),"m_headLookDir"),RightItem=AccessTools.Field(typeof(VisEquipment),"m_rightItemInstance"),LeftItem=AccessTools.Field(typeof(VisEquipment),"m_leftItemInstance");
    internal static bool TraceEnabled;
    private int traceFrame=-1;
    private Player player;
    private ZNetView view;
    private Transform[] bones=Array.Empty<Transform>();
    private GameObject pipe,fxRoot;
    private ParticleSystem bowlSmoke,mouthSmoke;
    private Light emberLight;
    private AudioSource inhaleAudio;
    private string effectName="";
    private ItemDrop.ItemData sourceItem;
    /// <summary>
    /// Stamp of the visual currently built on this client; it is compared with the ZDO stamp to
    /// detect a new performance and is 0 when nothing is shown.
    /// </summary>
    private long activeStart;
    /// <summary>
    /// poseApplied marks that LateUpdate overwrote bones and RestorePose must undo it; forcedWalk
    /// makes sure originalWalk is captured only once.
    /// </summary>
    private bool ignited,committed,inhaleCracklePlayed,forcedWalk,originalWalk,poseApplied;
    /// <summary>
    /// Maps each hidden renderer to its forceRenderingOff value from before hiding, so restoring
    /// returns its original value.
    /// </summary>
    private readonly Dictionary<Renderer,bool> hiddenRightRenderers=new();
    private int diagnosticStage=-1;
    /// <summary>
    /// Per-bone local pose and world rotation captured each LateUpdate before the override; the
    /// arrays are reallocated only when the bone count changes.
    /// </summary>
    private PipeAssets.Pose[] savedPose=Array.Empty<PipeAssets.Pose>();
    private Quaternion[] savedWorldRotation=Array.Empty<Quaternion>();

    private void TracePose(float elapsed, string phase)
    {
        // Logs only for the local player, in the 3.8–6.5 s window around the clip end and
        // blend-out.
        if(!TraceEnabled || player!=Player.m_localPlayer || elapsed<3.8f || elapsed>AuthoredDuration+2.5f) return;
        // The native phase logs at most once per frame.
        if(phase=="native") { if(Time.frameCount==traceFrame) return; traceFrame=Time.frameCount; }
        Animator animator=GetComponentInChildren<Animator>();
        var visual=animator.GetComponent<CharacterAnimEvent>();
        Transform head=bones[Array.IndexOf(PipeAssets.Bones,"Head")],chest=bones[Array.IndexOf(PipeAssets.Bones,"Spine2")];
        Plugin.Log.LogInfo($"PIPE_POSE frame={Time.frameCount} t={elapsed:F4} {phase} mode={animator.updateMode} look={player.GetLookDir().ToString("F3")} ikLook={LookDirection.GetValue(visual)} head={head.rotation.ToString("F5")} spine={chest.rotation.ToString("F5")}");
    }
    private static bool UsesAuthoredLeftArm(ItemDrop.ItemData item)=>item!=null && item.m_dropPrefab && item.m_dropPrefab.name.StartsWith("VMIDI_",StringComparison.Ordinal);
    private bool AnimatesLeft(string name)=>twoHanded && (name=="LeftShoulder"||name=="LeftArm"||name=="LeftForeArm"||name.StartsWith("LeftHand",StringComparison.Ordinal));
    internal static bool AnimatesBone(string name)=>name.StartsWith("Spine",StringComparison.Ordinal)||name=="Neck"||name=="Head"||name=="Jaw"||name=="RightShoulder"||name=="RightArm"||name=="RightForeArm"||name.StartsWith("RightHand",StringComparison.Ordinal);
    /// <summary>
    /// True while a visual runs locally or any start stamp is set, including one this client has
    /// not picked up yet.
    /// </summary>
    internal bool Busy=>activeStart!=0 || view && view.GetZDO()!=null && view.GetZDO().GetLong(StartKey)!=0;
    /// <summary>
    /// True only during the 4 s authored clip, measured from the shared stamp so every client
    /// agrees.
    /// </summary>
    internal bool SuppressesEquippedPose
    {
        get
        {
            if(!view || view.GetZDO()==null || ZNet.instance==null)return false;
            long start=view.GetZDO().GetLong(StartKey);if(start==0)return false;
            // Converts ticks to seconds; for example, 25,000,000 ticks after the stamp give 2.5 s.
            float elapsed=(ZNet.instance.GetTime().Ticks-start)/(float)TimeSpan.TicksPerSecond;
            return elapsed>=0&&elapsed<AuthoredDuration;
        }
    }
    /// <summary>
    /// Locks only the local player, from the stamp until InhaleEnd; a stamp in the future gives a
    /// negative elapsed and does not lock.
    /// </summary>
    private bool ControlsLocked
    {
        get
        {
            if(player!=Player.m_localPlayer || !view || view.GetZDO()==null || ZNet.instance==null) return false;
            long start=view.GetZDO().GetLong(StartKey); if(start==0) return false;
            float elapsed=(ZNet.instance.GetTime().Ticks-start)/(float)TimeSpan.TicksPerSecond;
            return elapsed>=0 && elapsed<InhaleEnd;
        }
    }
    internal static bool RestrictsControls(Player candidate)
    {
        var performance=candidate.GetComponent<PipePerformance>();
        if(!performance) return false;
        bool locked=performance.ControlsLocked;
        // Because this runs as the lock check, the first query after the lock ends also gives back
        // the walk setting that ForceWalk overrode.
        if(!locked) performance.RestoreWalk();
        return locked;
    }
    internal static void ForceWalk(Player candidate)
    {
        var performance=candidate.GetComponent<PipePerformance>();
        if(!performance||!performance.ControlsLocked)return;
        // Saves the player's own walk flag on the first forced frame only; later calls would
        // record the forced value instead.
        if(!performance.forcedWalk){performance.originalWalk=candidate.GetWalk();performance.forcedWalk=true;}
        candidate.SetWalk(true);
    }
    internal static void CancelForInput(Player candidate)
    {
        var performance=candidate.GetComponent<PipePerformance>();
        // Only the ZDO owner clears the stamp; other clients then tear down in their own
        // LateUpdate when they see zero.
        if(!performance||!performance.ControlsLocked||!performance.view.IsOwner())return;
        performance.view.GetZDO().Set(StartKey,0L);
        performance.StopVisual();
    }
    private void RestoreWalk() { if(!forcedWalk) return; player.SetWalk(originalWalk); forcedWalk=false; }
    private void Awake()
    {
        player=GetComponent<Player>();
        view=GetComponent<ZNetView>();
    }
    internal void Begin(ItemDrop.ItemData item,string strain)
    {
        // When the rig or assets are not ready, nothing is written to the ZDO.
        if(!EnsureRig()) { player.Message(MessageHud.MessageType.Center,"Pipe animation cannot find the player skeleton."); return; }
        sourceItem=item;
        effectName=strain;
        // Two-handed mode and the strain are written before the start stamp, so clients that react
        // to the stamp already read the matching left-arm setting and smoke.
        view.GetZDO().Set(TwoHandKey,UsesAuthoredLeftArm(player.LeftItem)||UsesAuthoredLeftArm(player.RightItem));
        view.GetZDO().Set(StrainKey,strain);
        view.GetZDO().Set(StartKey,ZNet.instance.GetTime().Ticks);
    }
    /// <summary>
    /// Resolves the PipeAssets.Bones names to transforms under this player, keeping the array
    /// parallel to the names so index i means the same bone in Sample and in the loops.
    /// </summary>
    private bool EnsureRig()
    {
        if(!PipeAssets.Ready)return false;
        // The cached array is reused while every entry is alive; a destroyed transform triggers a
        // new search.
        if(bones.Length==PipeAssets.Bones.Length && bones.All(b=>b))return true;
        var all=GetComponentsInChildren<Transform>(true);
        // Takes the first descendant with each name, inactive ones included; a missing name leaves
        // null and the method returns false.
        bones=PipeAssets.Bones.Select(n=>all.FirstOrDefault(t=>t.name==n)!).ToArray();
        return bones.All(b=>b);
    }
    private void StartVisual(long stamp,float elapsed)
    {
        if(TraceEnabled && player==Player.m_localPlayer)
        {
            string eyePath="";
            for(Transform t=player.m_eye;t;t=t.parent)eyePath=t.name+"/"+eyePath;
            Plugin.Log.LogInfo("PIPE_POSE eyePath="+eyePath);
        }
        diagnosticStage=-1;
        // Late joiners skip one-shot effects already past; joining at 2 s marks the pipe as
        // ignited so no ignition burst plays, but the crackle can still start.
        activeStart=stamp; ignited=elapsed>=5f/6f; committed=false; inhaleCracklePlayed=elapsed>=InhaleEnd;
        // Remote clients take these from the ZDO, where Begin wrote them before the stamp.
        twoHanded=view.GetZDO().GetBool(TwoHandKey);
        effectName=view.GetZDO().GetString(StrainKey);
        pipe=PipeAssets.Create(transform);
        PipeAssets.SetCharge(pipe,true,ignited,1);
        var lightObject=new GameObject("PipeEmberLight");lightObject.transform.SetParent(pipe.transform,false);
        emberLight=lightObject.AddComponent<Light>();emberLight.color=new(1,.24f,.035f);emberLight.range=.55f;emberLight.intensity=0;emberLight.shadows=LightShadows.None;
        fxRoot=new GameObject("PipePerformanceFX");
        bowlSmoke=PipeVfx.Smoke(fxRoot.transform,false,effectName);mouthSmoke=PipeVfx.Smoke(fxRoot.transform,true,effectName);
    }
    private static bool IsLongBlendBone(string name)=>name.StartsWith("Spine",StringComparison.Ordinal)||name=="Neck"||name=="Head"||name=="Jaw";
    /// <summary>
    /// Socket offsets are scaled by the character's world scale and then rotated into the anchor's
    /// frame.
    /// </summary>
    private Vector3 SocketPosition(Transform anchor,PipeAssets.Pose pose)=>anchor.position+anchor.rotation*Vector3.Scale(pose.P,transform.lossyScale);
    private void Place(Transform target,Transform anchor,PipeAssets.Pose pose) { target.position=SocketPosition(anchor,pose); target.rotation=anchor.rotation*pose.Q; }
    private void HideRightItem()
    {
        var equipment=GetComponentInChildren<VisEquipment>();if(!equipment)return;
        HideItem(RightItem.GetValue(equipment) as GameObject);
    }
    private void HideItem(GameObject item)
    {
        if(!item)return;
        foreach(var renderer in item.GetComponentsInChildren<Renderer>(true))
        {
            // ContainsKey keeps the first recorded value; HideRightItem runs every frame, and
            // recording again would store true.
            if(!hiddenRightRenderers.ContainsKey(renderer))hiddenRightRenderers.Add(renderer,renderer.forceRenderingOff);
            renderer.forceRenderingOff=true;
        }
    }
    private void RestoreRightItem()
    {
        // Renderers destroyed in the meantime are skipped.
        foreach(var saved in hiddenRightRenderers)if(saved.Key)saved.Key.forceRenderingOff=saved.Value;
        hiddenRightRenderers.Clear();
    }
    /// <summary>
    /// Restoring here means code running in Update or FixedUpdate does not see the previous frame's
    /// override.
    /// </summary>
    private void FixedUpdate() { RestorePose(); }
    private void Update() { RestorePose(); }
    private void RestorePose()
    {
        // Runs at most once per applied override, however many Update and FixedUpdate calls
        // follow.
        if(!poseApplied)return;
        for(int i=0;i<bones.Length;i++)
            if(bones[i] && (AnimatesBone(PipeAssets.Bones[i])||AnimatesLeft(PipeAssets.Bones[i])))
            { bones[i].localPosition=savedPose[i].P; bones[i].localRotation=savedPose[i].Q; }
        poseApplied=false;
    }
    private void LateUpdate()
    {
        if(!view || view.GetZDO()==null || !PipeAssets.Ready)return;
        // A zero stamp means idle, so a visual that is still built is torn down here; this is how
        // a cancel by the owner reaches other clients.
        long start=view.GetZDO().GetLong(StartKey);if(start==0){if(activeStart!=0)StopVisual();return;}
        float elapsed=(ZNet.instance.GetTime().Ticks-start)/(float)TimeSpan.TicksPerSecond;
        // Stamps in the future or older than 10 s are treated as stale, and the owner also clears
        // them.
        if(elapsed<0 || elapsed>10){if(view.IsOwner())view.GetZDO().Set(StartKey,0L);StopVisual();return;}
        // A changed stamp means a new performance, so the old visual is torn down before the new
        // one is built.
        if(activeStart!=start)
        {
            StopVisual();
            if(!EnsureRig())return;
            StartVisual(start,elapsed);
        }
        // Only the owner checks for interruption (death, attack, dodge, swimming, or the pipe item
        // leaving the inventory) and cancels it for everyone by clearing the stamp.
        if(view.IsOwner() && (player.IsDead()||player.InAttack()||player.InDodge()||player.IsSwimming()||sourceItem!=null&&!player.GetInventory().ContainsItem(sourceItem)))
        {
            view.GetZDO().Set(StartKey,0L);StopVisual();return;
        }
        TracePose(elapsed,"native");
        if(elapsed<=HeadPoseEnd)
        {
            if(savedPose.Length!=bones.Length)
            {
                savedPose=new PipeAssets.Pose[bones.Length];
                savedWorldRotation=new Quaternion[bones.Length];
            }
            for(int i=0;i<bones.Length;i++)
            {
                // The capture runs after the game's animation for this frame, so RestorePose
                // brings back the game's pose and not the previous override.
                savedPose[i]=new PipeAssets.Pose{P=bones[i].localPosition,Q=bones[i].localRotation};
                savedWorldRotation[i]=bones[i].rotation;
            }
            poseApplied=true;
            for(int i=0;i<bones.Length;i++)
            {
                string name=PipeAssets.Bones[i];
                bool left=AnimatesLeft(name);
                if(!AnimatesBone(name)&&!left)continue;
                bool headRegion=IsLongBlendBone(name);
                float boneEnd=headRegion?HeadPoseEnd:PoseEnd;
                // The left arm holds the clip's first frame instead of following the timeline.
                var sampled=PipeAssets.Sample(i,left?0:elapsed);
                Vector3 parentScale=bones[i].parent.lossyScale,rigScale=transform.lossyScale;
                // The per-axis ratio of character scale to parent scale converts authored offsets
                // into the parent's local units; a character at scale 1 under a parent scaled 0.01
                // multiplies offsets by 100.
                Vector3 scale=new(rigScale.x/parentScale.x,rigScale.y/parentScale.y,rigScale.z/parentScale.z);
                // Blend-in weight: the right side reaches full weight at 0.25 s and the left at
                // 0.35 s; at 0.125 s the right side weight is 0.5.
                float ramp=Mathf.SmoothStep(0,1,elapsed/(left?.35f:.25f));
                float blendOutDuration=headRegion?HeadBlendOutDuration:BlendOutDuration;
                // unblend stays 1 until 4 s, then smoothsteps to 0 at the bone's end; a body bone
                // at 4.225 s gives (4.45−4.225)/0.45 = 0.5, so its weight is 0.5.
                float unblend=elapsed<=AuthoredDuration?1:elapsed>=boneEnd?0:Mathf.SmoothStep(0,1,(boneEnd-elapsed)/blendOutDuration);
                float blend=ramp*unblend;
                var animatedPosition=Vector3.Scale(sampled.P,scale);
                var animatedRotation=sampled.Q;
                if(name.StartsWith("Spine",StringComparison.Ordinal))
                {
                    // Preserve the live upright chest and add only the authored sparse curve delta.
                    var firstFrame=PipeAssets.Sample(i,0);
                    animatedPosition=savedPose[i].P+Vector3.Scale(sampled.P-firstFrame.P,scale);
                    animatedRotation=savedPose[i].Q*(Quaternion.Inverse(firstFrame.Q)*sampled.Q);
                }
                bones[i].localPosition=Vector3.Lerp(savedPose[i].P,animatedPosition,blend);
                // After the clip, rotation blends in world space from the captured world rotation,
                // so at zero weight the bone keeps its game-animated orientation whatever was
                // already written to its parent.
                if(elapsed>AuthoredDuration)bones[i].rotation=Quaternion.Slerp(savedWorldRotation[i],bones[i].parent.rotation*animatedRotation,blend);
                else bones[i].localRotation=Quaternion.Slerp(savedPose[i].Q,animatedRotation,blend);
            }
            // The right-hand item stays hidden until 4.45 s and is shown again after that.
            if(elapsed<=PoseEnd)HideRightItem();else RestoreRightItem();
        }
        else RestoreRightItem();
        TracePose(elapsed,"output");
        // Self-test logging happens once per whole second of elapsed, and only with the
        // command-line flag.
        int stage=(int)elapsed;
        if(stage!=diagnosticStage && Environment.GetCommandLineArgs().Contains("-herbsmoking-selftest"))
        {
            diagnosticStage=stage;
            var renderer=GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault();
            Plugin.Log.LogInfo($"PIPE_DIAG t={elapsed:F2} head={player.GetHeadPoint()-transform.position} eye={player.m_eye.position-transform.position} cameraDistance={(GameCamera.instance?Vector3.Distance(GameCamera.instance.transform.position,transform.position):-1)} bodyEnabled={renderer?.enabled} bodyActive={renderer?.gameObject.activeInHierarchy} bodyBounds={renderer?.bounds}");
        }
        // Sample indices past the bones address sockets: the pipe at Bones.Length, then the ember
        // light, bowl smoke and mouth smoke.
        int pipeIndex=PipeAssets.Bones.Length;
        Transform hand=bones[Array.IndexOf(PipeAssets.Bones,"RightHand")];
        Place(pipe.transform,hand,PipeAssets.Sample(pipeIndex,elapsed));
        // The pipe is hidden from 4 s on, though its sockets keep updating.
        pipe.SetActive(elapsed<AuthoredDuration);
        Place(emberLight.transform,pipe.transform,PipeAssets.Sample(pipeIndex+1,elapsed));
        emberLight.transform.position+=pipe.transform.up*.025f;
        // The prop hierarchy's root flip also parented and rolled the smoke components 180 degrees.
        // Keep their authored socket position, but orient both emitters back toward the bowl.
        var bowlSocket=PipeAssets.Sample(pipeIndex+2,elapsed);
        Place(bowlSmoke.transform,pipe.transform,bowlSocket);
        bowlSmoke.transform.rotation=Quaternion.LookRotation(-bowlSmoke.transform.forward);
        Place(mouthSmoke.transform,bones[Array.IndexOf(PipeAssets.Bones,"Head")],PipeAssets.Sample(pipeIndex+3,elapsed));
        mouthSmoke.transform.rotation=Quaternion.LookRotation(-mouthSmoke.transform.forward);
        // The ignition burst fires once at 5/6 s, about 0.833 s, at the ember light's position.
        if(!ignited && elapsed>=5f/6f){ignited=true;PipeVfx.Ignite(SocketPosition(pipe.transform,PipeAssets.Sample(pipeIndex+1,elapsed))+pipe.transform.up*.025f);}
        if(!inhaleCracklePlayed && elapsed>=InhaleStart && elapsed<InhaleEnd){inhaleCracklePlayed=true;inhaleAudio=PipeVfx.InhaleCrackle(pipe);}
        if(inhaleAudio)
        {
            // The crackle is stopped and its component removed at InhaleEnd.
            if(elapsed>=InhaleEnd){inhaleAudio.Stop();Destroy(inhaleAudio);inhaleAudio=null;}
            else
            {
                // One earned crackle per charge: swell with the inhale, then leave quietly as draw becomes breath.
                float audible=Mathf.SmoothStep(0,1,Mathf.InverseLerp(InhaleStart,InhaleEnd-.12f,elapsed));
                float fade=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(InhaleEnd-.12f,InhaleEnd,elapsed));
                // Volume rises from 0.045 to 0.17 across the inhale and fades to 0 over the last
                // 0.12 s.
                inhaleAudio.volume=(0.045f+0.125f*audible)*fade;
            }
        }
        // The commit runs once, on the owner only, at InhaleEnd.
        if(view.IsOwner() && !committed && elapsed>=InhaleEnd)
        {
            // Ends the performance without consuming anything if the item's charge no longer
            // matches the strain.
            if(sourceItem==null || PipeRegistry.Charge(sourceItem)!=effectName){view.GetZDO().Set(StartKey,0L);StopVisual();return;}
            var effect=ObjectDB.instance.GetStatusEffect(effectName.GetStableHashCode());
            // Goes ahead when the player already has the effect or it can be added; otherwise the
            // performance ends unconsumed.
            if(effect==null || (player.GetSEMan().GetStatusEffect(effect.NameHash())==null && !effect.CanAdd(player))){view.GetZDO().Set(StartKey,0L);StopVisual();return;}
            // Any earlier failure aborts before changing the dried material.
            PipeRegistry.Consume(sourceItem);player.GetInventory().m_onChanged?.Invoke();
            StatusRegistry.Apply(player.GetSEMan(),effect);committed=true;
        }
        // Gaussian flare that peaks at 1 at InhaleStart; 0.28 s later it is e^-1 ≈ 0.37. At the
        // peak the charge glow is 2.5, the light 0.25 and the bowl smoke rate 175.
        float flare=Mathf.Exp(-Mathf.Pow((elapsed-InhaleStart)/.28f,2));
        PipeAssets.SetCharge(pipe,true,ignited,1+flare*1.5f);
        emberLight.intensity=ignited&&elapsed<AuthoredDuration?.18f+flare*.07f:0;
        var bowlEmission=bowlSmoke.emission;bowlEmission.rateOverTime=ignited&&elapsed<AuthoredDuration?105+flare*70:0;
        // Mouth smoke ramps to 65 per second between 3.5 and 3.8 s, then fades starting at 6.1 s.
        var mouthEmission=mouthSmoke.emission;mouthEmission.rateOverTime=elapsed>=3.5f&&elapsed<7.5f?65*Mathf.SmoothStep(0,1,(elapsed-3.5f)/.3f)*(1-Mathf.SmoothStep(0,1,(elapsed-6.1f)/1.4f)):0;
        // At about 6.7 s the owner clears the stamp, and each client tears down its own visual.
        if(elapsed>=ReuseDelay){if(view.IsOwner())view.GetZDO().Set(StartKey,0L);StopVisual();}
    }
    /// <summary>
    /// Undoes the pose override, the hidden item and the forced walk; particles stop emitting, and
    /// their root is destroyed 5 s later so live particles can finish. The one-shot flags are reset
    /// so the next stamp starts fresh.
    /// </summary>
    private void StopVisual()
    {
        RestorePose();RestoreRightItem();RestoreWalk();
        if(pipe)Destroy(pipe);
        if(fxRoot)
        {
            foreach(var fx in fxRoot.GetComponentsInChildren<ParticleSystem>())fx.Stop(true,ParticleSystemStopBehavior.StopEmitting);
            Destroy(fxRoot,5);
        }
        pipe=fxRoot=null;emberLight=null;inhaleAudio=null;activeStart=0;ignited=committed=inhaleCracklePlayed=false;
    }
    /// <summary>
    /// Disabling ends the performance for everyone when this client owns the ZDO.
    /// </summary>
    private void OnDisable()
    {
        if(view && view.IsOwner() && view.GetZDO()!=null)view.GetZDO().Set(StartKey,0L);
        StopVisual();
    }
}
