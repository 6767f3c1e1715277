// Stand-in for the game's (Valheim's) network and object-store types: a local server with no peers.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine (two interleaved multiply-xor accumulators).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = 5381;
            for (int i = 0; i < str.Length; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i + 1 >= str.Length) break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

/// <summary>A zone or grid coordinate (value equality).</summary>
[Serializable]
public record struct Vector2i
{
    public int x, y;
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>A world object's id (value equality).</summary>
public readonly record struct ZDOID(long UserID, uint ID)
{
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>One saved world object: its prefab, position, owner and named values.</summary>
public class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private Vector3 m_position;
    private long m_owner;
    private bool m_destroyed;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID uid, Vector3 position, int prefab) { m_uid = uid; m_position = position; m_prefab = prefab; }

    public int GetPrefab() => m_prefab;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public bool IsValid() => !m_destroyed;
    internal void MarkDestroyed() => m_destroyed = true;

    public void Set(string name, int value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, long value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, float value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, bool value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, string value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, Vector3 value) => m_values[name.GetStableHashCode()] = value;

    private T Get<T>(string name, T defaultValue) =>
        m_values.TryGetValue(name.GetStableHashCode(), out object value) && value is T typed ? typed : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
}

/// <summary>The world's object store (the host's copy holds every saved object).</summary>
public class ZDOMan
{
    private const long SessionID = 1L;
    public static ZDOMan instance { get; private set; }
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan() => instance = this;

    /// <summary>
    /// The session id is fixed at 1 here, so every ZDO this store creates is owned by the local
    /// session. The game generates a new random id for each session.
    /// </summary>
    public static long GetSessionID() => SessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(SessionID, m_nextUid++), position, prefabHash);
        zdo.SetOwner(SessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        zdo.MarkDestroyed();
        m_objectsByID.Remove(zdo.m_uid);
    }
}

/// <summary>The network session: a server with no peers whose clock follows the engine's Time.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }
    private static readonly DateTime s_worldStart = new DateTime(2000, 1, 1);

    private void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null) new ZDOMan();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// This stub is always the server and never has peers. In the game, IsServer is false on a
    /// client, and GetPeerConnections counts the peers that are actually connected.
    /// </summary>
    public bool IsServer() => true;
    public int GetPeerConnections() => 0;
    public int GetWorldSeed() => 12345;
    public DateTime GetTime() => s_worldStart.AddTicks((long)(Time.timeAsDouble * TimeSpan.TicksPerSecond));
}

/// <summary>Ties a scene object to its ZDO. Objects kept under an inactive container never Awake and get none.</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName(gameObject.name).GetStableHashCode());
    }

    /// <summary>The prefab name of an instance: its name without "(Clone)".</summary>
    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public string GetPrefabName() => GetPrefabName(gameObject.name);
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ResetZDO() => m_zdo = null;
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

/// <summary>The networked prefabs by name, and the way world objects are destroyed (with their ZDO).</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null) return prefab;
        // Prefabs added to the list only are registered on first lookup.
        prefab = m_prefabs.Find(p => p != null && p.name.GetStableHashCode() == hash)
            ?? m_nonNetViewPrefabs.Find(p => p != null && p.name.GetStableHashCode() == hash);
        if (prefab != null) m_namedPrefabs[hash] = prefab;
        return prefab;
    }

    /// <summary>Destroys a world object and removes its saved ZDO.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDOMan.instance?.DestroyZDO(view.GetZDO());
            view.ResetZDO();
        }
        UnityEngine.Object.Destroy(go);
    }
}

/// <summary>A byte package for saving and sending data.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_writer.Flush();
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] data) { m_writer.Write(data.Length); m_writer.Write(data); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(Vector2i v) { m_writer.Write(v.x); m_writer.Write(v.y); }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector2i ReadVector2i() => new Vector2i(ReadInt(), ReadInt());

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
}
