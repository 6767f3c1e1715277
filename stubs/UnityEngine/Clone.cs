// Stand-in for the Unity engine (UnityEngine): Object.Instantiate, copying objects the way Unity's serializer does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

/// <summary>
/// Copies as Unity does: public and [SerializeField] fields of scripts (all fields of the engine's own types),
/// [Serializable] plain classes, arrays, lists and dictionaries deep; references into the copied hierarchy
/// point at the copies, other objects (meshes, materials, prefabs...) stay shared. Other fields keep what
/// a fresh instance has.
/// </summary>
internal static class Cloner
{
    const BindingFlags DeclaredFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    static readonly Dictionary<Type, FieldInfo[]> s_fields = new();

    internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
    {
        if (original is null || original.m_destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
        if (original is not GameObject && original is not Component) return CloneAsset(original);
        GameObject source = original as GameObject ?? ((Component)original).gameObject, root;
        var map = new Dictionary<Object, Object>();
        var pairs = new List<(Component from, Component to)>();
        EngineLoop.s_suspend++;
        try
        {
            root = CloneTree(source, map, pairs);
            root.name = source.name + "(Clone)";
            foreach (var (from, to) in pairs) CopyFields(from, to, map, 0);
            Transform st = source.transform, rt = root.transform;
            if (position.HasValue) { rt.SetParent(parent, false); rt.position = position.Value; rt.rotation = rotation.Value; }
            else if (worldSpace) { rt.m_pos = st.position; rt.m_rot = st.rotation; rt.SetParent(parent, true); }
            else rt.SetParent(parent, false);
        }
        finally { EngineLoop.s_suspend--; }
        EngineLoop.RefreshTree(root);
        return original is GameObject ? root : map[original];
    }

    /// <summary>New objects and components (constructed, no messages yet) mirroring the source hierarchy.</summary>
    static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
    {
        var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, m_activeSelf = src.m_activeSelf };
        map[src] = go;
        Transform st = src.m_transform, t = st is RectTransform ? go.EnsureRectTransform() : go.m_transform;
        t.m_pos = st.m_pos; t.m_rot = st.m_rot; t.m_scale = st.m_scale;
        map[st] = t;
        if (st is RectTransform) pairs.Add((st, t));
        foreach (Component c in src.m_components)
        {
            if (c is Transform || c.m_destroyed) continue;
            var copy = (Component)EngineLoop.Create(c.GetType());
            go.Attach(copy);
            map[c] = copy;
            pairs.Add((c, copy));
        }
        foreach (Transform child in st.m_children)
        {
            Transform ct = CloneTree(child.gameObject, map, pairs).m_transform;
            ct.m_parent = t;
            t.m_children.Add(ct);
        }
        return go;
    }

    /// <summary>Meshes, materials, textures, ScriptableObjects...: a field copy named "(Clone)".</summary>
    static Object CloneAsset(Object original)
    {
        var copy = (Object)EngineLoop.Create(original.GetType());
        CopyFields(original, copy, null, 0);
        copy.name = original.name + "(Clone)";
        if (copy is ScriptableObject so) EngineLoop.Wake(so);
        return copy;
    }

    static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
    {
        foreach (FieldInfo f in SerializedFields(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map, depth));
    }

    static FieldInfo[] SerializedFields(Type type)
    {
        if (s_fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
        var list = new List<FieldInfo>();
        for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Transform) && t != typeof(ScriptableObject); t = t.BaseType)
        {
            bool engine = t.Assembly == typeof(Object).Assembly && (t.Namespace?.StartsWith("UnityEngine", StringComparison.Ordinal) ?? false);
            foreach (FieldInfo f in t.GetFields(DeclaredFields))
                if (!f.IsLiteral && !f.IsDefined(typeof(NonSerializedAttribute), false) && !typeof(Delegate).IsAssignableFrom(f.FieldType) &&
                    (engine || (!f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && Serializable(f.FieldType))))
                    list.Add(f);
        }
        return s_fields[type] = list.ToArray();
    }

    static bool Serializable(Type t)
    {
        // Every struct field counts as serialized here and is copied whole, hidden fields
        // included. Unity serializes only its built-in value types, enums and structs marked
        // [Serializable], and within those only their serialized fields.
        if (t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
        if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
        // Dictionary fields count as serialized here, and CopyValue copies their values while the
        // keys stay shared. Unity's serializer skips dictionaries, so a Unity clone keeps the
        // dictionary of a fresh instance.
        return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>) || Plain(t);
    }

    static bool Plain(Type t) => t.IsClass && !t.IsAbstract && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t) &&
        !(t.Namespace?.StartsWith("System", StringComparison.Ordinal) ?? false);

    static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
    {
        switch (value)
        {
            case null: return null;
            case Object o: return o.m_destroyed ? null : map != null && map.TryGetValue(o, out Object copy) ? copy : o;
            case string: return value;
        }
        Type t = value.GetType();
        if (t.IsValueType) return value;
        if (value is Array array)
        {
            if (t.GetElementType().IsValueType) return array.Clone();
            var copy = Array.CreateInstance(t.GetElementType(), array.Length);
            for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
            return copy;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var list = (IList)Activator.CreateInstance(t);
            foreach (object item in (IList)value) list.Add(CopyValue(item, map, depth + 1));
            return list;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
        {
            var dict = (IDictionary)Activator.CreateInstance(t, t.GetProperty("Comparer").GetValue(value));
            foreach (DictionaryEntry e in (IDictionary)value) dict[e.Key] = CopyValue(e.Value, map, depth + 1);
            return dict;
        }
        if (!Plain(t)) return value;
        if (depth >= 10) return null; // Unity's serialization depth limit
        object plain = EngineLoop.Create(t);
        CopyFields(value, plain, map, depth + 1);
        return plain;
    }
}
