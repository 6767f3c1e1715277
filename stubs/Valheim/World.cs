// Stand-in for the game's (Valheim's) world: zones, biomes, cultivated ground, pickables and growing plants.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The world in 64 m zones; the zones around the local player are loaded.</summary>
public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }

    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance { get; private set; }
    public int m_activeArea = 2;
    public float m_waterLevel = 30f;
    public float m_groundHeight = 32f;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public Dictionary<Vector2i, ZoneData> m_zones = new Dictionary<Vector2i, ZoneData>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public class ZoneData
    {
        public GameObject m_root;
        public float m_ttl;
    }

    /// <summary>What a vegetation kind needs to be placed in a newly generated zone.</summary>
    [Serializable]
    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min;
        public float m_max = 10f;
        public Heightmap.Biome m_biome;
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f;
        public float m_maxTilt = 90f;
        public int m_groupSizeMin = 1, m_groupSizeMax = 1;
        public float m_groupRadius;

        public ZoneVegetation Clone() => (ZoneVegetation)MemberwiseClone();
    }

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2i id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    /// <summary>Flat ground above the water.</summary>
    public float GetGroundHeight(Vector3 point) => m_groundHeight;

    /// <summary>This is an existing world: every zone was generated before.</summary>
    public bool IsZoneGenerated(Vector2i zoneID) => true;
    public bool IsZoneLoaded(Vector2i zoneID) => m_zones.ContainsKey(zoneID);
    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));

    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());

    /// <summary>
    /// Zones are only ever added here and never unloaded, and m_ttl is never counted down, whereas
    /// the game unloads zones that stay outside the active area too long.
    /// </summary>
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Vector2i centre = GetZone(player.transform.position);
        for (int y = -m_activeArea; y <= m_activeArea; y++)
            for (int x = -m_activeArea; x <= m_activeArea; x++)
            {
                var zone = new Vector2i(centre.x + x, centre.y + y);
                if (!m_zones.ContainsKey(zone) && SpawnZone(zone, SpawnMode.Full, out GameObject root))
                    m_zones[zone] = new ZoneData { m_root = root };
            }
    }

    /// <summary>Loads a zone: its root object with the zone's heightmap (generated zones get no new vegetation).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnZone(Vector2i zoneID, SpawnMode mode, out GameObject root)
    {
        // Unlike the game, which builds the zone's terrain and spawns its contents, this stub only
        // makes a root with an empty Heightmap at the fixed ground height and always returns true.
        root = new GameObject("Zone " + zoneID.x + "_" + zoneID.y);
        root.transform.position = GetZonePos(zoneID) + Vector3.up * m_groundHeight;
        root.AddComponent<Heightmap>();
        return true;
    }
}

/// <summary>The terrain of one zone: its biome and where its ground is cultivated.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512, All = Meadows | Swamp | Mountain | BlackForest | Plains | AshLands | DeepNorth | Ocean | Mistlands
    }

    private static readonly Dictionary<Vector2i, Heightmap> s_heightmaps = new Dictionary<Vector2i, Heightmap>();
    private readonly List<Vector3> m_cultivated = new List<Vector3>(); // x, z and radius
    private Vector2i m_zone;

    private void Awake()
    {
        m_zone = ZoneSystem.GetZone(transform.position);
        s_heightmaps[m_zone] = this;
    }

    private void OnDestroy()
    {
        if (s_heightmaps.TryGetValue(m_zone, out Heightmap heightmap) && heightmap == this) s_heightmaps.Remove(m_zone);
    }

    /// <summary>Biomes in rings around the world centre.</summary>
    public static Biome FindBiome(Vector3 point)
    {
        // Here the biome depends only on distance from the world centre, in fixed 1000 m rings,
        // whereas the game's world generator also uses noise. So 1500 m from the centre is always
        // BlackForest here.
        float distance = new Vector2(point.x, point.z).magnitude;
        return distance < 1000f ? Biome.Meadows : distance < 2000f ? Biome.BlackForest : distance < 3000f ? Biome.Swamp
            : distance < 4000f ? Biome.Mountain : distance < 5000f ? Biome.Plains : Biome.Mistlands;
    }

    /// <summary>The heightmap of the loaded zone at point, or null.</summary>
    public static Heightmap FindHeightmap(Vector3 point) =>
        s_heightmaps.TryGetValue(ZoneSystem.GetZone(point), out Heightmap heightmap) && heightmap != null ? heightmap : null;

    /// <summary>
    /// Here cultivated ground is a list of circles tested by distance in the XZ plane, unlike the
    /// game, which paints cultivation into the terrain. A point exactly on a circle's rim counts as
    /// cultivated.
    /// </summary>
    public bool IsCultivated(Vector3 point)
    {
        foreach (Vector3 c in m_cultivated)
            if ((point.x - c.x) * (point.x - c.x) + (point.z - c.y) * (point.z - c.y) <= c.z * c.z) return true;
        return false;
    }

    public void Cultivate(Vector3 center, float radius) => m_cultivated.Add(new Vector3(center.x, center.z, radius));

    /// <summary>Cultivates a round area on every loaded heightmap it touches (its zone and the neighbours it reaches into).</summary>
    public static void CultivateArea(Vector3 center, float radius)
    {
        var done = new HashSet<Heightmap>();
        for (int corner = 0; corner < 5; corner++)
        {
            Vector3 point = corner == 4 ? center : center + new Vector3(corner % 2 == 0 ? radius : -radius, 0f, corner < 2 ? radius : -radius);
            Heightmap heightmap = FindHeightmap(point);
            if (heightmap != null && done.Add(heightmap)) heightmap.Cultivate(center, radius);
        }
    }
}

/// <summary>A terrain change placed like a piece (the Cultivator's "cultivate"): applies itself and goes.</summary>
public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public bool m_cultivate;
        public float m_paintRadius = 2f;
    }

    public Settings m_settings = new Settings();

    private void Awake()
    {
        if (m_settings.m_cultivate) Heightmap.CultivateArea(transform.position, m_settings.m_paintRadius);
        Destroy(gameObject);
    }
}

/// <summary>Something to pick (a bush); it hides its picked part until it respawns.</summary>
public class Pickable : MonoBehaviour
{
    public GameObject m_hideWhenPicked;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public bool m_dontScale;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public float m_spawnOffset = 0.5f;
    public Skills.SkillType m_pickRaiseSkill;
    private ZNetView m_nview;
    private bool m_picked;
    private float m_nextRespawnCheck;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) SetPicked(m_nview.GetZDO().GetBool("picked"));
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        // The game sends a Pick RPC to the owner, but this stub calls RPC_Pick directly. So a pick
        // only happens where this instance owns the object.
        if (m_nview == null || !m_nview.IsValid() || m_picked || repeat) return false;
        RPC_Pick(0L, 0);
        return true;
    }

    /// <summary>The owner's pick: gives m_amount + bonus of the item (and the extra drops), then hides the picked part.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Pick(long sender, int bonus)
    {
        if (m_nview == null || !m_nview.IsOwner() || m_picked) return;
        Give(m_itemPrefab, m_amount + bonus);
        foreach (GameObject extra in m_extraDrops.GetDropList()) Give(extra, 1);
        SetPicked(true);
        if (m_respawnTimeMinutes <= 0f) ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>Into the local player's inventory when it fits, else dropped on the ground here.</summary>
    private void Give(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return;
        Player player = Player.m_localPlayer;
        if (player != null && player.GetInventory().CanAddItem(prefab, amount))
        {
            for (int left = amount; left > 0;)
            {
                int stack = Mathf.Min(left, drop.m_itemData.m_shared.m_maxStackSize);
                player.GetInventory().AddItem(prefab, stack);
                left -= stack;
            }
            player.Message(MessageHud.MessageType.TopLeft, "$msg_added " + drop.m_itemData.m_shared.m_name, amount, drop.m_itemData.GetIcon());
            return;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        ItemDrop.DropItem(item, amount, transform.position + Vector3.up * m_spawnOffset, Quaternion.identity);
    }

    private void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_nview != null && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set("picked", picked);
            if (picked) m_nview.GetZDO().Set("picked_time", ZNet.instance.GetTime().Ticks);
        }
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
    }

    private void Update()
    {
        if (!m_picked || m_respawnTimeMinutes <= 0f || m_nview == null || !m_nview.IsOwner() || Time.time < m_nextRespawnCheck) return;
        m_nextRespawnCheck = Time.time + 5f;
        long pickedTime = m_nview.GetZDO().GetLong("picked_time");
        if ((ZNet.instance.GetTime().Ticks - pickedTime) / (double)TimeSpan.TicksPerSecond > m_respawnTimeMinutes * 60f) SetPicked(false);
    }
}

/// <summary>A planted sapling that grows into one of its grown prefabs in its biome (on cultivated ground).</summary>
public class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome, NotCultivated }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public bool m_needCultivatedGround;
    public bool m_destroyIfCantGrow;
    public Heightmap.Biome m_biome;
    private ZNetView m_nview;
    private Status m_status;
    private float m_updateTime;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsOwner()) return;
        if (m_nview.GetZDO().GetLong("plantTime") == 0L) m_nview.GetZDO().Set("plantTime", ZNet.instance.GetTime().Ticks);
        m_updateTime = Time.time + 10f;
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsOwner() || Time.time < m_updateTime) return;
        m_updateTime = Time.time + 10f;
        m_status = CheckStatus();
        if (m_status != Status.Healthy)
        {
            if (m_destroyIfCantGrow) ZNetScene.instance.Destroy(gameObject);
        }
        else if (TimeSincePlanted() > GetGrowTime()) Grow();
    }

    private Status CheckStatus()
    {
        if ((Heightmap.FindBiome(transform.position) & m_biome) == 0) return Status.WrongBiome;
        if (!m_needCultivatedGround) return Status.Healthy;
        Heightmap heightmap = Heightmap.FindHeightmap(transform.position);
        return heightmap != null && heightmap.IsCultivated(transform.position) ? Status.Healthy : Status.NotCultivated;
    }

    public double TimeSincePlanted() =>
        (ZNet.instance.GetTime().Ticks - m_nview.GetZDO().GetLong("plantTime", ZNet.instance.GetTime().Ticks)) / (double)TimeSpan.TicksPerSecond;

    /// <summary>This plant's own grow time, between m_growTime and m_growTimeMax.</summary>
    public float GetGrowTime()
    {
        var random = new System.Random((int)m_nview.GetZDO().m_uid.ID);
        return Mathf.Lerp(m_growTime, m_growTimeMax, (float)random.NextDouble());
    }

    /// <summary>Replaces the plant by one of its grown prefabs at once.</summary>
    private void Grow()
    {
        if (m_grownPrefabs.Length == 0 || m_nview == null || !m_nview.IsValid()) return;
        var random = new System.Random((int)m_nview.GetZDO().m_uid.ID);
        Instantiate(m_grownPrefabs[random.Next(m_grownPrefabs.Length)], transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}
