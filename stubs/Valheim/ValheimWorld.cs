// Stand-in for the game's (Valheim's) start of a local world: the vanilla prefabs, built in code, and the game's singletons.
using System;
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

/// <summary>The host's handle on the stand-in game: starts a local world and spawns its player.</summary>
public static class ValheimWorld
{
    /// <summary>Raised by Start once ObjectDB and ZNetScene hold the vanilla prefabs and every singleton exists.</summary>
    public static event Action PrefabsLoaded;

    /// <summary>Where console lines, centre messages and logs are written.</summary>
    public static Action<string> Output = line => System.Console.WriteLine(line);

    /// <summary>The inactive container holding the vanilla prefabs.</summary>
    public static GameObject Prefabs { get; private set; }

    private static Mesh s_itemMesh, s_berryMesh, s_bushMesh;

    /// <summary>Builds the vanilla prefabs and starts the world's singletons, then raises PrefabsLoaded.</summary>
    public static void Start()
    {
        if (ObjectDB.instance != null) return;
        Prefabs = new GameObject("_VanillaPrefabs");
        // Inactive so the prefabs never Awake and take no ZDO; the game keeps its prefabs as
        // assets outside the scene.
        Prefabs.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(Prefabs);
        s_itemMesh = Cube("item", 0.2f);
        s_berryMesh = Cube("berry", 0.06f);
        s_bushMesh = Cube("bush", 1.2f);

        var items = new List<GameObject>();
        GameObject Add(GameObject item) { items.Add(item); return item; }
        GameObject resin = Add(Item("Resin", "Resin", "Sticky tree sap.", ItemType.Material, 50, 0.3f));
        Add(Item("Ooze", "Ooze", "A foul, slimy lump.", ItemType.Material, 50, 0.3f));
        GameObject carrotSeeds = Add(Item("CarrotSeeds", "Carrot seeds", "Plant them in cultivated ground.", ItemType.Material, 100, 0.1f));
        Add(Item("TurnipSeeds", "Turnip seeds", "Plant them in cultivated ground.", ItemType.Material, 100, 0.1f));
        Add(Item("OnionSeeds", "Onion seeds", "Plant them in cultivated ground.", ItemType.Material, 100, 0.1f));
        GameObject fineWood = Add(Item("FineWood", "Fine wood", "Fine-grained birch and oak wood.", ItemType.Material, 50, 0.5f));
        Add(Item("SurtlingCore", "Surtling core", "A burning core.", ItemType.Material, 20, 1f));
        GameObject stone = Add(Item("Stone", "Stone", "A piece of stone.", ItemType.Material, 50, 2f));
        Add(Item("BlackCore", "Black core", "A dark, pulsing core.", ItemType.Material, 20, 1f));
        GameObject blueberries = Add(Item("Blueberries", "Blueberries", "Juicy berries.", ItemType.Consumable, 50, 0.1f));
        GameObject carrot = Add(Item("Carrot", "Carrot", "A crunchy root.", ItemType.Consumable, 50, 0.3f));
        var meads = new List<(GameObject from, GameObject to)>();
        foreach ((string id, string english) in new[] { ("HealthMinor", "Minor healing"), ("StaminaMinor", "Minor stamina") })
        {
            GameObject mead = Add(Item("Mead" + id, english + " mead", "A fermented drink.", ItemType.Consumable, 10, 1f));
            meads.Add((Add(Item("MeadBase" + id, "Mead base: " + english, "Ferment it in a fermenter.", ItemType.Material, 10, 1f)), mead));
        }
        GameObject tankard = Add(Item("Tankard", "Tankard", "A wooden tankard.", ItemType.OneHandedWeapon, 1, 1f));
        GameObject hoe = Add(Item("Hoe", "Hoe", "Levels and paves the ground.", ItemType.Tool, 1, 5f));
        Tool(hoe, "_HoePieceTable");
        GameObject cultivator = Add(Item("Cultivator", "Cultivator", "Cultivates the ground and plants seeds.", ItemType.Tool, 1, 5f));
        PieceTable cultivatorTable = Tool(cultivator, "_CultivatorPieceTable");

        // Scene prefabs.
        GameObject bush = Prefab("BlueberryBush", true);
        Pickable bushPick = bush.AddComponent<Pickable>();
        bushPick.m_itemPrefab = blueberries;
        bushPick.m_amount = 1;
        bushPick.m_respawnTimeMinutes = 300f;
        bushPick.m_pickRaiseSkill = Skills.SkillType.Farming;
        var foliageMaterial = new Material(Shader.Find("Standard")) { name = "Bush01" };
        foliageMaterial.SetTexture("_MainTex", new Texture2D(4, 4) { name = "Bush01_d" });
        Visual(bush.transform, "bush", s_bushMesh, foliageMaterial, new Vector3(0f, 0.6f, 0f));
        GameObject berries = Child(bush.transform, "Berrys");
        var berryMaterial = new Material(Shader.Find("Standard")) { name = "Berries", color = new Color(0.2f, 0.3f, 0.9f) };
        for (int i = 0; i < 5; i++)
            Visual(berries.transform, "berry" + i, s_berryMesh, berryMaterial, Quaternion.Euler(0f, i * 72f, 0f) * new Vector3(0.45f, 0.5f + 0.1f * (i % 3), 0f));
        bushPick.m_hideWhenPicked = berries;

        GameObject carrotPlant = Prefab("Pickable_Carrot", true);
        Pickable carrotPick = carrotPlant.AddComponent<Pickable>();
        carrotPick.m_itemPrefab = carrot;
        carrotPick.m_pickRaiseSkill = Skills.SkillType.Farming;
        Visual(carrotPlant.transform, "carrot", s_itemMesh, Mat(carrot.name), Vector3.up * 0.1f);

        GameObject sapling = Prefab("sapling_carrot", true);
        Piece saplingPiece = Piece(sapling, "$piece_sapling_carrot", "Carrot sapling", (carrotSeeds, 1));
        saplingPiece.m_cultivatedGroundOnly = true;
        Plant plant = sapling.AddComponent<Plant>();
        plant.m_name = "$piece_sapling_carrot";
        plant.m_growTime = 4000f;
        plant.m_growTimeMax = 5000f;
        plant.m_biome = Heightmap.Biome.Meadows;
        plant.m_needCultivatedGround = true;
        plant.m_grownPrefabs = new[] { carrotPlant };
        Visual(sapling.transform, "sapling", s_itemMesh, Mat("sapling"), Vector3.up * 0.1f);

        GameObject cultivate = Prefab("cultivate", false);
        Piece(cultivate, "$piece_cultivate", "Cultivate");
        cultivate.AddComponent<TerrainOp>().m_settings.m_cultivate = true;
        cultivatorTable.m_pieces.Add(cultivate);
        cultivatorTable.m_pieces.Add(sapling);

        GameObject fermenter = Prefab("fermenter", true);
        Piece(fermenter, "$piece_fermenter", "Fermenter", (fineWood, 30), (resin, 10));
        Fermenter barrel = fermenter.AddComponent<Fermenter>();
        barrel.m_name = "$piece_fermenter";
        foreach ((GameObject from, GameObject to) in meads)
            barrel.m_conversion.Add(new Fermenter.ItemConversion { m_from = from.GetComponent<ItemDrop>(), m_to = to.GetComponent<ItemDrop>(), m_producedItems = 6 });

        GameObject workbench = Prefab("piece_workbench", true);
        Piece(workbench, "$piece_workbench", "Workbench", (fineWood, 10));
        workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";

        GameObject player = BuildPlayer();

        // The game's singletons.
        Singleton<ZNet>("_ZNet");
        ZoneSystem zones = Singleton<ZoneSystem>("_ZoneSystem");
        zones.m_vegetation.Add(new ZoneSystem.ZoneVegetation
        {
            m_name = "BlueberryBush", m_prefab = bush, m_biome = Heightmap.Biome.BlackForest, m_min = 2f, m_max = 6f,
            m_minAltitude = 1f, m_maxTilt = 25f, m_groupSizeMin = 2, m_groupSizeMax = 5, m_groupRadius = 4f,
        });
        Singleton<Console>("_Console");
        Singleton<MessageHud>("_MessageHud");
        Singleton<InventoryGui>("_InventoryGui");
        Singleton<Hud>("_Hud");
        Singleton<GameCamera>("_GameCamera").gameObject.AddComponent<Camera>();

        ObjectDB db = Singleton<ObjectDB>("_ObjectDB");
        db.m_items.AddRange(items);
        StatusEffect encumbered = ScriptableObject.CreateInstance<StatusEffect>();
        encumbered.name = "Encumbered";
        encumbered.m_name = "$se_encumbered_name";
        encumbered.m_startMessage = "$se_encumbered_start";
        encumbered.m_startMessageType = MessageHud.MessageType.Center;
        db.m_StatusEffects.Add(encumbered);
        db.m_recipes.Add(Recipe(hoe, workbench, (fineWood, 5), (stone, 2)));
        db.m_recipes.Add(Recipe(cultivator, workbench, (fineWood, 5), (stone, 5)));
        db.UpdateRegisters();

        ZNetScene scene = Singleton<ZNetScene>("_ZNetScene");
        scene.m_prefabs.AddRange(items);
        scene.m_prefabs.AddRange(new[] { bush, carrotPlant, sapling, fermenter, workbench, player });
        scene.m_nonNetViewPrefabs.Add(cultivate);
        // This stub's ZNetScene does not index its lists in Awake, so they are indexed here.
        foreach (GameObject prefab in scene.m_prefabs) scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in scene.m_nonNetViewPrefabs) scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;

        PrefabsLoaded?.Invoke();
    }

    /// <summary>Instantiates the "Player" prefab on the ground at position and makes it the local player.</summary>
    public static Player SpawnPlayer(Vector3 position)
    {
        if (ZoneSystem.instance != null) position.y = ZoneSystem.instance.GetGroundHeight(position);
        GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity);
        go.name = "Player";
        Player player = go.GetComponent<Player>();
        Player.m_localPlayer = player;
        return player;
    }

    /// <summary>Runs one engine frame of dt seconds.</summary>
    public static void Frame(float dt) => EngineLoop.RunFrame(dt);

    private static T Singleton<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

    private static GameObject Child(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    private static GameObject Prefab(string name, bool networked)
    {
        GameObject go = Child(Prefabs.transform, name);
        if (networked) go.AddComponent<ZNetView>();
        return go;
    }

    private static Material Mat(string name)
    {
        int hash = name.GetStableHashCode();
        return new Material(Shader.Find("Standard")) { name = name, color = Color.HSVToRGB((hash & 0xffff) / 65535f, 0.55f, 0.85f) };
    }

    private static GameObject Visual(Transform parent, string name, Mesh mesh, Material material, Vector3 position)
    {
        GameObject go = Child(parent, name);
        go.transform.localPosition = position;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
        return go;
    }

    private static Mesh Cube(string name, float size)
    {
        float h = size / 2f;
        var vertices = new Vector3[8];
        for (int i = 0; i < 8; i++) vertices[i] = new Vector3((i & 1) == 0 ? -h : h, (i & 2) == 0 ? -h : h, (i & 4) == 0 ? -h : h);
        var mesh = new Mesh
        {
            name = name,
            vertices = vertices,
            triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 },
        };
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>An item prefab: ZNetView, ItemDrop with its shared data and icon, and an "attach" model.</summary>
    private static GameObject Item(string name, string english, string description, ItemType type, int maxStack, float weight)
    {
        GameObject go = Prefab(name, true);
        string token = "item_" + name.ToLowerInvariant();
        Localization.instance.AddWord(token, english);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "$" + token;
        shared.m_description = description;
        shared.m_itemType = type;
        shared.m_maxStackSize = maxStack;
        shared.m_weight = weight;
        shared.m_icons = new[] { Icon(name) };
        bool weapon = type == ItemType.OneHandedWeapon || type == ItemType.Tool;
        shared.m_animationState = weapon ? ItemDrop.ItemData.AnimationState.OneHanded : ItemDrop.ItemData.AnimationState.Unarmed;
        if (!weapon) shared.m_attackForce = shared.m_backstabBonus = shared.m_blockPower = 0f;
        drop.m_itemData.m_dropPrefab = go;
        Visual(go.transform, "attach", s_itemMesh, Mat(name), Vector3.zero);
        return go;
    }

    /// <summary>Makes a one-handed build tool holding a piece table of its own.</summary>
    private static PieceTable Tool(GameObject item, string tableName)
    {
        ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_useDurability = true;
        shared.m_maxDurability = 100f;
        shared.m_skillType = Skills.SkillType.Farming;
        shared.m_damages.m_blunt = 4f;
        return shared.m_buildPieces = Child(Prefabs.transform, tableName).AddComponent<PieceTable>();
    }

    /// <summary>A small plain icon of a colour of its own.</summary>
    private static Sprite Icon(string name)
    {
        var texture = new Texture2D(8, 8, TextureFormat.RGBA32, false) { name = name + "_icon" };
        var pixels = new Color[64];
        Color colour = Mat(name).color;
        for (int i = 0; i < pixels.Length; i++) pixels[i] = colour;
        texture.SetPixels(pixels);
        texture.Apply();
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    private static Piece Piece(GameObject go, string token, string english, params (GameObject item, int amount)[] costs)
    {
        Localization.instance.AddWord(token.Substring(1), english);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_description = english;
        piece.m_icon = Icon(go.name);
        piece.m_resources = Array.ConvertAll(costs, c => new Piece.Requirement { m_resItem = c.item.GetComponent<ItemDrop>(), m_amount = c.amount });
        return piece;
    }

    private static Recipe Recipe(GameObject item, GameObject station, params (GameObject item, int amount)[] costs)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item.name;
        recipe.m_item = item.GetComponent<ItemDrop>();
        recipe.m_craftingStation = station.GetComponent<CraftingStation>();
        recipe.m_resources = Array.ConvertAll(costs, c => new Piece.Requirement { m_resItem = c.item.GetComponent<ItemDrop>(), m_amount = c.amount });
        return recipe;
    }

    /// <summary>The player prefab: ZNetView, VisEquipment, Player, and a "Visual" with the 41-bone skeleton.</summary>
    private static GameObject BuildPlayer()
    {
        GameObject go = Prefab("Player", true);
        VisEquipment equipment = go.AddComponent<VisEquipment>();
        Player player = go.AddComponent<Player>();
        GameObject visual = Child(go.transform, "Visual");
        visual.AddComponent<Animator>();
        visual.AddComponent<CharacterAnimEvent>();
        Transform armature = Child(visual.transform, "Armature").transform;
        var bones = new Dictionary<string, Transform>();
        Transform Bone(string name, string parent, float x, float y, float z)
        {
            Transform bone = Child(parent == null ? armature : bones[parent], name).transform;
            bone.localPosition = new Vector3(x, y, z);
            return bones[name] = bone;
        }
        Bone("Hips", null, 0f, 1f, 0f);
        Bone("Spine", "Hips", 0f, 0.1f, 0f);
        Bone("Spine1", "Spine", 0f, 0.15f, 0f);
        Bone("Spine2", "Spine1", 0f, 0.15f, 0f);
        Bone("Neck", "Spine2", 0f, 0.2f, 0f);
        Bone("Head", "Neck", 0f, 0.2f, 0f);
        Bone("Jaw", "Head", 0f, -0.05f, 0.06f);
        foreach ((string side, float sign) in new[] { ("Left", -1f), ("Right", 1f) })
        {
            Bone(side + "Shoulder", "Spine2", sign * 0.05f, 0.15f, 0f);
            Bone(side + "Arm", side + "Shoulder", sign * 0.12f, 0f, 0f);
            Bone(side + "ForeArm", side + "Arm", sign * 0.28f, 0f, 0f);
            Bone(side + "Hand", side + "ForeArm", sign * 0.25f, 0f, 0f);
            foreach ((string finger, float forward, float along) in new[] { ("Thumb", 0.03f, 0.03f), ("Index", 0.02f, 0.08f), ("Middle", 0f, 0.08f) })
            {
                Bone(side + "Hand" + finger + "1", side + "Hand", sign * along, 0f, forward);
                Bone(side + "Hand" + finger + "2", side + "Hand" + finger + "1", sign * 0.03f, 0f, 0f);
                Bone(side + "Hand" + finger + "3", side + "Hand" + finger + "2", sign * 0.02f, 0f, 0f);
            }
        }
        foreach ((string side, float sign) in new[] { ("Left", -1f), ("Right", 1f) })
        {
            Bone(side + "UpLeg", "Hips", sign * 0.1f, -0.05f, 0f);
            Bone(side + "Leg", side + "UpLeg", 0f, -0.45f, 0f);
            Bone(side + "Foot", side + "Leg", 0f, -0.43f, 0f);
            Bone(side + "ToeBase", side + "Foot", 0f, -0.05f, 0.12f);
        }
        Transform eye = Child(bones["Head"], "EyePos").transform;
        eye.localPosition = new Vector3(0f, 0.08f, 0.1f);
        player.m_head = bones["Head"];
        player.m_eye = eye;
        equipment.m_rightHand = bones["RightHand"];
        equipment.m_leftHand = bones["LeftHand"];
        return go;
    }
}
