// Stand-in for the Unity engine (UnityEngine): objects, GameObjects, components and the Transform hierarchy; nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
public enum FindObjectsSortMode { None, InstanceID }

[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
[AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) => this.order = order; public int order { get; } }
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    public Type m_Type0, m_Type1;
    public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
    public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) => m_Type1 = requiredComponent2;
}

/// <summary>Base of everything the engine owns. A destroyed object equals null and converts to false.</summary>
public class Object
{
    static int s_nextId;
    int m_id;
    internal bool m_destroyed;
    string m_name;

    public Object() => Register();
    internal void Register() { if (m_id == 0) { m_id = ++s_nextId; EngineLoop.s_objects.Add(this); } }

    public virtual string name { get => m_name ?? ""; set => m_name = value ?? ""; }
    public int GetInstanceID() => m_id;

    static bool IsNull(Object o) => o is null || o.m_destroyed;
    public static bool operator ==(Object x, Object y) { bool xn = IsNull(x), yn = IsNull(y); return xn || yn ? xn && yn : ReferenceEquals(x, y); }
    public static bool operator !=(Object x, Object y) => !(x == y);
    public static implicit operator bool(Object exists) => !IsNull(exists);
    public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
    public override int GetHashCode() => m_id;
    public override string ToString() => name + " (" + GetType().FullName + ")";

    /// <summary>Destroyed at the end of the frame, or after t seconds of simulated time.</summary>
    public static void Destroy(Object obj, float t = 0f) { if (!IsNull(obj)) EngineLoop.s_pendingDestroy.Add((obj, Time.time + Math.Max(0f, t))); }
    public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);
    /// <summary>
    /// DontDestroyOnLoad does nothing in this stub. In Unity it moves the object to a scene that is
    /// kept when other scenes load.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }

    public static Object Instantiate(Object original) => Cloner.Clone(original, null, true, null, null);
    public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false, null, null);
    public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, false, position, rotation);
    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Clone(original, parent, false, position, rotation);
    public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);

    /// <summary>GameObjects and components that are active in the hierarchy, in creation order.</summary>
    static IEnumerable<T> Scene<T>() => EngineLoop.s_objects.Where(o => !o.m_destroyed && (o is GameObject g ? g.activeInHierarchy : o is Component c && c.gameObject.activeInHierarchy)).OfType<T>();
    public static T[] FindObjectsOfType<T>() where T : Object => Scene<T>().ToArray();
    public static T FindObjectOfType<T>() where T : Object => Scene<T>().FirstOrDefault();
    /// <summary>
    /// The sort mode is ignored in this stub, and results always come in creation order. Unity
    /// sorts by instance ID when InstanceID is asked for.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Scene<T>().ToArray();
}

public static class Resources
{
    /// <summary>Every live object of the type, inactive ones and assets included.</summary>
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => EngineLoop.s_objects.Where(o => !o.m_destroyed).OfType<T>().ToArray();
}

public sealed class GameObject : Object
{
    internal readonly List<Component> m_components = new();
    internal Transform m_transform;
    internal bool m_activeSelf = true;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) { this.name = name; Attach(m_transform = new Transform()); }
    public GameObject(string name, params Type[] components) : this(name) { foreach (Type t in components) AddComponent(t); }

    public Transform transform => m_transform;
    public GameObject gameObject => this;
    /// <summary>
    /// Any int is stored in this stub. Unity only takes layers 0 to 31 and logs an error for any
    /// other value.
    /// </summary>
    public int layer { get; set; }
    /// <summary>
    /// Any string is accepted as a tag in this stub, and CompareTag is a plain string compare.
    /// Unity throws a UnityException when the tag is not defined in the tag manager.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    public bool CompareTag(string tag) => this.tag == tag;
    public bool activeInHierarchy => m_activeSelf && (m_transform.m_parent is null || m_transform.m_parent.gameObject.activeInHierarchy);
    public void SetActive(bool value) { if (m_activeSelf != value) { m_activeSelf = value; EngineLoop.RefreshTree(this); } }

    internal void Attach(Component c) { c.m_gameObject = this; m_components.Add(c); EngineLoop.Track(c); }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    /// <summary>Adds required components first; Awake and OnEnable run at once if the object is active in the hierarchy.</summary>
    public Component AddComponent(Type componentType)
    {
        if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract || componentType == typeof(Transform))
        {
            Debug.LogError($"AddComponent: cannot add '{componentType}' to '{name}'.");
            return null;
        }
        if (componentType == typeof(RectTransform)) return EnsureRectTransform();
        foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            foreach (Type t in new[] { req.m_Type0, req.m_Type1 })
                if (t != null && !t.IsAbstract && GetComponent(t) == null) AddComponent(t);
        var c = (Component)EngineLoop.Create(componentType);
        Attach(c);
        EngineLoop.Refresh(c);
        return c;
    }

    /// <summary>UI components need a RectTransform: the plain Transform is swapped for one in place.</summary>
    internal RectTransform EnsureRectTransform()
    {
        if (m_transform is RectTransform rt) return rt;
        Transform old = m_transform;
        rt = (RectTransform)EngineLoop.Create(typeof(RectTransform));
        rt.m_gameObject = this;
        rt.m_pos = old.m_pos; rt.m_rot = old.m_rot; rt.m_scale = old.m_scale; rt.m_parent = old.m_parent;
        if (old.m_parent is not null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
        rt.m_children.AddRange(old.m_children);
        foreach (Transform child in rt.m_children) child.m_parent = rt;
        m_components[0] = m_transform = rt;
        old.m_destroyed = true;
        return rt;
    }

    public T GetComponent<T>() { foreach (Component c in m_components) if (c is T t) return t; return default; }
    public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
    public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    /// <summary>This object and its descendants, depth first; inactive ones only when asked.</summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var list = new List<T>(); Collect(this, includeInactive, list); return list.ToArray(); }
    static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
    {
        if (!includeInactive && !go.activeInHierarchy) return;
        list.AddRange(go.m_components.OfType<T>());
        foreach (Transform child in go.m_transform.m_children) Collect(child.gameObject, includeInactive, list);
    }
    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (Transform t = m_transform; t is not null; t = t.m_parent)
            if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is T found && found != null) return found;
        return default;
    }

    /// <summary>A primitive with a built-in mesh, a MeshRenderer with the default material and a collider.</summary>
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
        go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
        switch (type)
        {
            case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
            case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
            case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
            default: go.AddComponent<MeshCollider>().sharedMesh = Mesh.Primitive(type); break;
        }
        return go;
    }
}

public class Component : Object
{
    internal GameObject m_gameObject;
    internal Messages m_msg;
    internal bool m_awoken, m_live, m_started;

    public GameObject gameObject => m_gameObject;
    public Transform transform => m_gameObject?.m_transform;
    /// <summary>A component's name is its GameObject's name (setting it renames the object, as in Unity).</summary>
    public override string name { get => m_gameObject?.name ?? base.name; set { if (m_gameObject is null) base.name = value; else m_gameObject.name = value; } }
    public T GetComponent<T>() => m_gameObject.GetComponent<T>();
    public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
    public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    bool m_Enabled = true;
    public bool enabled { get => m_Enabled; set { if (m_Enabled != value) { m_Enabled = value; EngineLoop.Refresh(this); } } }
    public bool isActiveAndEnabled => m_Enabled && m_live;
}

public class MonoBehaviour : Behaviour
{
    /// <summary>Runs the first step at once, then once per frame after Update.</summary>
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine == null) throw new NullReferenceException("routine is null");
        if (!gameObject.activeInHierarchy) { Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!"); return null; }
        var co = new Coroutine(this, routine);
        EngineLoop.s_coroutines.Add(co);
        co.Step();
        return co;
    }
    public void StopCoroutine(Coroutine routine) { if (routine != null) routine.m_done = true; }
    public void StopCoroutine(IEnumerator routine) { foreach (Coroutine co in EngineLoop.s_coroutines) if (ReferenceEquals(co.m_owner, this) && co.m_routine == routine) co.m_done = true; }
    public void StopAllCoroutines() { foreach (Coroutine co in EngineLoop.s_coroutines) if (ReferenceEquals(co.m_owner, this)) co.m_done = true; }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type) { var so = (ScriptableObject)EngineLoop.Create(type); EngineLoop.Wake(so); return so; }
}

/// <summary>Position, rotation and scale in a parent/child hierarchy; world values are worked out through the parents.</summary>
public class Transform : Component, IEnumerable
{
    internal Vector3 m_pos;
    internal Quaternion m_rot = Quaternion.identity;
    internal Vector3 m_scale = Vector3.one;
    internal Transform m_parent;
    internal readonly List<Transform> m_children = new();
    internal Transform() { }

    public Vector3 localPosition { get => m_pos; set => m_pos = value; }
    public Quaternion localRotation { get => m_rot; set => m_rot = value; }
    public Vector3 localScale { get => m_scale; set => m_scale = value; }
    public Vector3 position { get => m_parent is null ? m_pos : m_parent.TransformPoint(m_pos); set => m_pos = m_parent is null ? value : m_parent.InverseTransformPoint(value); }
    public Quaternion rotation { get => m_parent is null ? m_rot : m_parent.rotation * m_rot; set => m_rot = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    /// <summary>Diagonal of the world rotation-scale matrix seen from the world rotation, as Unity reports it.</summary>
    public Vector3 lossyScale
    {
        get
        {
            if (m_parent is null) return m_scale;
            Quaternion r = rotation;
            return new(Vector3.Dot(r * Vector3.right, TransformVector(Vector3.right)), Vector3.Dot(r * Vector3.up, TransformVector(Vector3.up)), Vector3.Dot(r * Vector3.forward, TransformVector(Vector3.forward)));
        }
    }
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 right => rotation * Vector3.right;

    public Vector3 TransformPoint(Vector3 position) { Vector3 p = m_pos + m_rot * Vector3.Scale(m_scale, position); return m_parent is null ? p : m_parent.TransformPoint(p); }
    internal Vector3 TransformVector(Vector3 vector) { Vector3 v = m_rot * Vector3.Scale(m_scale, vector); return m_parent is null ? v : m_parent.TransformVector(v); }
    public Vector3 InverseTransformPoint(Vector3 position)
    {
        Vector3 p = Quaternion.Inverse(m_rot) * ((m_parent is null ? position : m_parent.InverseTransformPoint(position)) - m_pos);
        return new(Div(p.x, m_scale.x), Div(p.y, m_scale.y), Div(p.z, m_scale.z));
    }
    static float Div(float a, float b) => b == 0f ? 0f : a / b;
    public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { m_pos = localPosition; m_rot = localRotation; }

    public Transform parent { get => m_parent; set => SetParent(value, true); }
    public void SetParent(Transform p) => SetParent(p, true);
    /// <summary>Keeps the world pose when asked; Awake / OnEnable / OnDisable follow a change of activeInHierarchy.</summary>
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (parent is not null && parent.m_destroyed) parent = null;
        if (ReferenceEquals(parent, m_parent)) return;
        for (Transform t = parent; t is not null; t = t.m_parent) if (ReferenceEquals(t, this)) { Debug.LogError($"Cannot parent '{name}' under its own child."); return; }
        Vector3 wp = position, ws = lossyScale;
        Quaternion wr = rotation;
        bool wasActive = gameObject.activeInHierarchy;
        m_parent?.m_children.Remove(this);
        m_parent = parent;
        parent?.m_children.Add(this);
        if (worldPositionStays)
        {
            position = wp; rotation = wr;
            Vector3 ps = parent is null ? Vector3.one : parent.lossyScale;
            m_scale = new(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
        }
        if (gameObject.activeInHierarchy != wasActive) EngineLoop.RefreshTree(gameObject);
    }
    public Transform root { get { Transform t = this; while (t.m_parent is not null) t = t.m_parent; return t; } }
    /// <summary>A direct child by name, or a "a/b/c" path one level per segment.</summary>
    public Transform Find(string n)
    {
        Transform t = this;
        foreach (string part in n.Split('/')) if ((t = t.m_children.FirstOrDefault(c => c.name == part)) is null) return null;
        return t;
    }
    public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
}

public sealed class RectTransform : Transform
{
    public Vector2 sizeDelta { get; set; } = new(100f, 100f);
    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
    /// <summary>
    /// This stub has no anchors, so the rect size is always sizeDelta. In Unity sizeDelta adds to
    /// the anchored area, so the two only match when anchorMin equals anchorMax.
    /// </summary>
    public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    /// <summary>Bottom-left, top-left, top-right, bottom-right of the rect, in world space.</summary>
    public void GetWorldCorners(Vector3[] fourCornersArray)
    {
        Rect r = rect;
        fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
        fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
    }
}

public class UnityException : Exception { public UnityException(string message) : base(message) { } }
