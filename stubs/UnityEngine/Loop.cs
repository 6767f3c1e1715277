// Stand-in for the Unity engine (UnityEngine): the frame loop on a simulated clock, messages, coroutines, Time, Debug and Application.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

/// <summary>The message methods Unity finds on a type (the most derived one, private ones too), cached per type.</summary>
internal sealed class Messages
{
    static readonly Dictionary<Type, Messages> s_cache = new();
    public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnDisable, OnDestroy;
    public int Order;
    public bool Loops;

    public static Messages For(Type type)
    {
        if (s_cache.TryGetValue(type, out Messages m)) return m;
        MethodInfo Find(string name)
        {
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                if (t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) is { } found) return found;
            return null;
        }
        m = new Messages
        {
            Awake = Find("Awake"), OnEnable = Find("OnEnable"), Start = Find("Start"), Update = Find("Update"), LateUpdate = Find("LateUpdate"),
            FixedUpdate = Find("FixedUpdate"), OnGUI = Find("OnGUI"), OnDisable = Find("OnDisable"), OnDestroy = Find("OnDestroy"),
            Order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
        };
        m.Loops = m.Start != null || m.Update != null || m.LateUpdate != null || m.FixedUpdate != null || m.OnGUI != null;
        return s_cache[type] = m;
    }
}

/// <summary>The host's handle on the engine (stand-in only; Unity's player loop has no such class).</summary>
public static class EngineLoop
{
    internal static readonly List<Object> s_objects = new();
    internal static readonly List<Component> s_loopers = new();
    internal static readonly List<(Object obj, float due)> s_pendingDestroy = new();
    internal static readonly List<Coroutine> s_coroutines = new();
    internal static int s_suspend;

    /// <summary>
    /// One frame of the given simulated length: Start (first time), FixedUpdate (once), Update, coroutines, LateUpdate,
    /// each in [DefaultExecutionOrder] order for enabled components on active objects; then OnGUI once; then due Destroys.
    /// </summary>
    public static void RunFrame(float deltaTime)
    {
        Time.Advance(deltaTime);
        Component[] list = s_loopers.Where(c => !c.m_destroyed).OrderBy(c => c.m_msg.Order).ThenBy(c => c.GetInstanceID()).ToArray();
        foreach (Component c in list) EnsureStarted(c);
        // FixedUpdate runs exactly once per frame whatever deltaTime is. Unity runs it zero or
        // more times per frame, in steps of Time.fixedDeltaTime.
        Phase(list, m => m.FixedUpdate);
        Phase(list, m => m.Update);
        foreach (Coroutine co in s_coroutines.ToArray()) if (co.Ready) co.Step();
        s_coroutines.RemoveAll(co => co.m_done);
        Phase(list, m => m.LateUpdate);
        // Each frame gives OnGUI a single event, either a queued click or a Repaint. Unity calls
        // OnGUI several times a frame, with a Layout event before the Repaint and one more call
        // per input event.
        Event.current = Event.Next();
        foreach (Component c in list) if (c.m_msg.OnGUI != null && c.m_live && !c.m_destroyed) Send(c, c.m_msg.OnGUI);
        Event.current = null;
        for (int i = 0; i < s_pendingDestroy.Count;)
        {
            var (obj, due) = s_pendingDestroy[i];
            if (due <= Time.time) { s_pendingDestroy.RemoveAt(i); DestroyNow(obj); } else i++;
        }
        Input.EndFrame();
        s_objects.RemoveAll(o => o.m_destroyed);
        s_loopers.RemoveAll(c => c.m_destroyed);
    }

    static void EnsureStarted(Component c)
    {
        if (c.m_started || !c.m_live || c.m_destroyed) return;
        c.m_started = true;
        Send(c, c.m_msg.Start);
    }

    static void Phase(Component[] list, Func<Messages, MethodInfo> message)
    {
        foreach (Component c in list)
        {
            MethodInfo m = message(c.m_msg);
            if (m == null || !c.m_live || c.m_destroyed) continue;
            EnsureStarted(c);
            if (c.m_live && !c.m_destroyed) Send(c, m);
        }
    }

    /// <summary>Invokes a message by reflection, so Harmony patches on it take effect; exceptions are logged, as Unity does.</summary>
    internal static void Send(Object target, MethodInfo m)
    {
        if (m == null) return;
        try { if (m.Invoke(target, null) is IEnumerator routine && target is MonoBehaviour mb && !mb.m_destroyed) mb.StartCoroutine(routine); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
    }

    /// <summary>A new instance through its parameterless constructor (field initialisers run), registered as an object.</summary>
    internal static object Create(Type type)
    {
        ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        object o = ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
        (o as Object)?.Register();
        return o;
    }

    internal static void Track(Component c) { c.m_msg = Messages.For(c.GetType()); if (c.m_msg.Loops) s_loopers.Add(c); }
    internal static void Wake(ScriptableObject so) { Messages m = Messages.For(so.GetType()); Send(so, m.Awake); Send(so, m.OnEnable); }

    /// <summary>Brings a component in line with its object: Awake on first activation, OnEnable / OnDisable on changes.</summary>
    internal static void Refresh(Component c)
    {
        if (s_suspend > 0 || c.m_destroyed || c.m_gameObject is null) return;
        bool active = c.m_gameObject.activeInHierarchy;
        if (active && !c.m_awoken)
        {
            c.m_awoken = true;
            Send(c, c.m_msg.Awake);
            if (c.m_destroyed || !c.m_gameObject.activeInHierarchy) return;
        }
        bool want = active && c.m_awoken && (c is not Behaviour b || b.enabled);
        if (want && !c.m_live) { c.m_live = true; Send(c, c.m_msg.OnEnable); }
        else if (!want && c.m_live) { c.m_live = false; Send(c, c.m_msg.OnDisable); }
        if (!active && c is MonoBehaviour mb) mb.StopAllCoroutines();
    }

    internal static void RefreshTree(GameObject go)
    {
        if (s_suspend > 0 || go.m_destroyed) return;
        foreach (Component c in go.m_components.ToArray()) Refresh(c);
        foreach (Transform child in go.m_transform.m_children.ToArray()) RefreshTree(child.gameObject);
    }

    /// <summary>OnDisable then OnDestroy (for components that woke), children included; the object then equals null.</summary>
    internal static void DestroyNow(Object obj)
    {
        if (obj is null || obj.m_destroyed) return;
        switch (obj)
        {
            case GameObject go:
                var all = new List<GameObject>();
                void Gather(GameObject g) { all.Add(g); foreach (Transform child in g.m_transform.m_children) Gather(child.gameObject); }
                Gather(go);
                foreach (Component c in all.SelectMany(g => g.m_components).ToArray()) if (c.m_live) { c.m_live = false; Send(c, c.m_msg.OnDisable); }
                foreach (Component c in all.SelectMany(g => g.m_components).ToArray()) Kill(c);
                foreach (GameObject g in all) g.m_destroyed = true;
                go.m_transform.m_parent?.m_children.Remove(go.m_transform);
                go.m_transform.m_parent = null;
                break;
            case Transform:
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                break;
            case Component c:
                if (c.m_live) { c.m_live = false; Send(c, c.m_msg.OnDisable); }
                Kill(c);
                c.m_gameObject.m_components.Remove(c);
                break;
            case ScriptableObject so:
                Messages m = Messages.For(so.GetType());
                Send(so, m.OnDisable);
                Send(so, m.OnDestroy);
                so.m_destroyed = true;
                break;
            default:
                obj.m_destroyed = true;
                break;
        }
    }

    static void Kill(Component c)
    {
        if (c.m_destroyed) return;
        if (c is MonoBehaviour mb) mb.StopAllCoroutines();
        if (c.m_awoken) Send(c, c.m_msg.OnDestroy);
        c.m_destroyed = true;
    }
}

public class YieldInstruction { }
public sealed class WaitForSeconds : YieldInstruction { internal readonly float m_Seconds; public WaitForSeconds(float seconds) => m_Seconds = seconds; }

/// <summary>A running coroutine: a stack of enumerators (a yielded IEnumerator runs nested) and what it waits for.</summary>
public sealed class Coroutine : YieldInstruction
{
    internal readonly MonoBehaviour m_owner;
    internal readonly IEnumerator m_routine;
    readonly Stack<IEnumerator> m_stack = new();
    internal bool m_done;
    float m_until;
    Coroutine m_waitFor;
    int m_frame;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_routine = routine; m_stack.Push(routine); }

    internal bool Ready
    {
        get
        {
            if (!m_done && m_owner.m_destroyed) m_done = true;
            return !m_done && m_frame != Time.frameCount && Time.time >= m_until && (m_waitFor == null || m_waitFor.m_done);
        }
    }

    /// <summary>Runs the routine up to its next wait: null (a frame), WaitForSeconds, a Coroutine, or a nested IEnumerator.</summary>
    internal void Step()
    {
        m_frame = Time.frameCount;
        m_until = 0f;
        m_waitFor = null;
        while (!m_done)
        {
            IEnumerator top = m_stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); m_done = true; return; }
            if (!more) { m_stack.Pop(); m_done = m_stack.Count == 0; continue; }
            switch (top.Current)
            {
                case WaitForSeconds w: m_until = Time.time + w.m_Seconds; return;
                case Coroutine c when !c.m_done: m_waitFor = c; return;
                case Coroutine: continue;
                case IEnumerator nested: m_stack.Push(nested); continue;
                default: return;
            }
        }
    }
}

/// <summary>The simulated clock; only EngineLoop.RunFrame moves it.</summary>
public static class Time
{
    static double s_time, s_unscaled;
    public static float time => (float)s_time;
    public static double timeAsDouble => s_time;
    public static float unscaledTime => (float)s_unscaled;
    public static float deltaTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    public static float timeScale { get; set; } = 1f;
    public static int frameCount { get; private set; }

    internal static void Advance(float dt)
    {
        unscaledDeltaTime = dt;
        // Unity caps Time.deltaTime at Time.maximumDeltaTime. This stub applies timeScale to the
        // host's length with no cap, so one long step moves Time.time by the whole amount.
        deltaTime = dt * timeScale;
        s_time += deltaTime;
        s_unscaled += dt;
        frameCount++;
    }
}

/// <summary>Log lines go to standard output.</summary>
public static class Debug
{
    public static void Log(object message) => Write("", message);
    public static void LogWarning(object message) => Write("Warning: ", message);
    public static void LogError(object message) => Write("Error: ", message);
    public static void LogException(Exception exception) => Write("Exception: ", exception);
    static void Write(string prefix, object message) => System.Console.WriteLine(prefix + (message ?? "Null"));
}

public static class Application
{
    /// <summary>
    /// All three values are fixed here. Unity reports isBatchMode as true in a -batchmode run,
    /// isPlaying as false in the editor outside play mode, and version as the version set in the
    /// player settings.
    /// </summary>
    public static bool isBatchMode => false;
    public static bool isPlaying => true;
    public static string version => "1.0";
}
