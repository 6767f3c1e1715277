// Stand-in for Jotunn's managers (Jotunn.Managers): keep the mods' content and put it into the game's databases.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>Prefabs by name; clones live under an inactive container so they never run.</summary>
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();

        /// <summary>Raised once ObjectDB and ZNetScene hold the vanilla prefabs.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> customPrefabs = new();
        private readonly HashSet<GameObject> added = new();
        private GameObject container;

        internal static void RaiseVanillaPrefabsAvailable() => Main.InvokeSafe(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));

        internal GameObject GetContainer()
        {
            if (container == null)
            {
                container = new GameObject("JotunnPrefabs");
                container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(container);
            }
            return container;
        }

        /// <summary>A custom prefab, else a vanilla scene prefab, else a vanilla item, by exact name.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (customPrefabs.TryGetValue(name, out GameObject custom) && custom != null) return custom;
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return found == null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : found;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = GetPrefab(baseName);
            if (original == null) Main.Log.LogWarning($"Cannot clone {name}: base prefab {baseName} not found.");
            return CreateClonedPrefab(name, original);
        }

        /// <summary>A copy of the original under the inactive container (so no Awake runs), named name.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject original)
        {
            if (original == null) return null;
            GameObject clone = UnityEngine.Object.Instantiate(original, GetContainer().transform);
            clone.name = name;
            customPrefabs[name] = clone;
            return clone;
        }

        public void AddPrefab(CustomPrefab customPrefab) => AddPrefab(customPrefab?.Prefab);

        /// <summary>Puts the prefab into ZNetScene (at once when the vanilla prefabs are there already).</summary>
        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null || !added.Add(prefab)) return;
            customPrefabs[prefab.name] = prefab;
            Main.Register(() =>
            {
                ZNetScene scene = ZNetScene.instance;
                if (scene == null) return;
                if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
                scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            });
        }
    }

    /// <summary>Custom items, recipes and status effects, put into ObjectDB.</summary>
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new();

        /// <summary>Raised after the custom items, recipes and effects were put into ObjectDB.</summary>
        public static event Action OnItemsRegistered;

        private readonly HashSet<string> itemNames = new();
        private readonly HashSet<object> added = new();

        internal static void RaiseItemsRegistered() => Main.InvokeSafe(OnItemsRegistered, nameof(OnItemsRegistered));

        /// <summary>Adds the item to ObjectDB and ZNetScene, and its recipe if it has one.</summary>
        public bool AddItem(CustomItem customItem)
        {
            GameObject prefab = customItem?.ItemPrefab;
            if (prefab == null || customItem.ItemDrop == null || !itemNames.Add(prefab.name))
            {
                Main.Log.LogWarning($"Custom item {prefab?.name} is invalid or was already added.");
                return false;
            }
            PrefabManager.Instance.AddPrefab(prefab);
            AddOnce(prefab, db => db.m_items);
            if (customItem.Recipe != null) AddRecipe(customItem.Recipe);
            return true;
        }

        public bool AddRecipe(CustomRecipe customRecipe) => AddOnce(customRecipe?.Recipe, db => db.m_recipes);

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect) => AddOnce(customStatusEffect?.StatusEffect, db => db.m_StatusEffects);

        private bool AddOnce<T>(T thing, Func<ObjectDB, List<T>> list) where T : UnityEngine.Object
        {
            if (thing == null || !added.Add(thing)) return false;
            Main.Register(() =>
            {
                if (ObjectDB.instance != null && !list(ObjectDB.instance).Contains(thing)) list(ObjectDB.instance).Add(thing);
            });
            return true;
        }
    }

    /// <summary>Custom building pieces, put into their piece table and ZNetScene.</summary>
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new();

        private readonly HashSet<string> pieceNames = new();

        public bool AddPiece(CustomPiece customPiece)
        {
            GameObject prefab = customPiece?.PiecePrefab;
            if (prefab == null || customPiece.Piece == null || !pieceNames.Add(prefab.name))
            {
                Main.Log.LogWarning($"Custom piece {prefab?.name} is invalid or was already added.");
                return false;
            }
            PrefabManager.Instance.AddPrefab(prefab);
            Main.Register(() =>
            {
                PieceTable table = FindPieceTable(customPiece.PieceTable);
                if (table == null) Main.Log.LogWarning($"Piece table {customPiece.PieceTable} not found for {prefab.name}.");
                else if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
            });
            return true;
        }

        /// <summary>The table held by the tool item named name (e.g. "Cultivator"), or a PieceTable prefab or table of that name.</summary>
        private static PieceTable FindPieceTable(string name)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            PieceTable table = prefab != null ? prefab.GetComponent<PieceTable>() : null;
            if (table != null) return table;
            IEnumerable<GameObject> tools = prefab != null ? new[] { prefab } : ObjectDB.instance != null ? ObjectDB.instance.m_items : Enumerable.Empty<GameObject>();
            foreach (GameObject tool in tools)
            {
                ItemDrop drop = tool != null ? tool.GetComponent<ItemDrop>() : null;
                table = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (table != null && (tool == prefab || table.name == name)) return table;
            }
            return null;
        }
    }

    /// <summary>Custom vegetation, put into ZoneSystem's vegetation list (its prefab into ZNetScene).</summary>
    public class ZoneManager
    {
        public static ZoneManager Instance { get; } = new();

        public void AddCustomVegetation(CustomVegetation customVegetation)
        {
            if (customVegetation?.Prefab == null) return;
            PrefabManager.Instance.AddPrefab(customVegetation.Prefab);
            Main.Register(() =>
            {
                List<ZoneSystem.ZoneVegetation> list = ZoneSystem.instance != null ? ZoneSystem.instance.m_vegetation : null;
                if (list != null && !list.Contains(customVegetation.Vegetation)) list.Add(customVegetation.Vegetation);
            });
        }
    }

    /// <summary>Custom console commands, put into the game console's command table.</summary>
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new();

        public void AddConsoleCommand(ConsoleCommand command) => Main.Register(() =>
        {
            if (Terminal.commands.ContainsKey(command.Name.ToLower())) return;
            new Terminal.ConsoleCommand(command.Name, command.Help,
                args => command.Run(args.Args.Skip(1).ToArray(), args.Context), command.IsCheat);
        });
    }

    /// <summary>Mods' translations; the English words go into the game's Localization.</summary>
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new();

        private readonly CustomLocalization localization = new();

        public CustomLocalization GetLocalization() => localization;

        /// <summary>Adds the English words to Localization.instance once it exists (keys without their leading '$').</summary>
        internal void ApplyTranslations()
        {
            if (Localization.instance == null || !localization.Translations.TryGetValue("English", out Dictionary<string, string> words)) return;
            foreach (KeyValuePair<string, string> word in words)
                Localization.instance.AddWord(word.Key.StartsWith("$") ? word.Key.Substring(1) : word.Key, word.Value);
        }
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new();

        /// <summary>True on the host of a local world (a server), the only admin there is.</summary>
        public bool PlayerIsAdmin => ZNet.instance != null && ZNet.instance.IsServer();
    }

    /// <summary>
    /// Renderer stand-in: nothing is drawn. Render gives a blank (transparent) sprite of the
    /// requested size, so icon code gets a distinct, well-formed sprite to work on.
    /// </summary>
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new();

        public Sprite Render(RenderRequest renderRequest)
        {
            GameObject target = renderRequest?.Target;
            if (target == null) return null;
            int width = Mathf.Max(1, renderRequest.Width), height = Mathf.Max(1, renderRequest.Height);
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = target.name + " render" };
            texture.SetPixels(new Color[width * height]);
            texture.Apply();
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f));
            sprite.name = target.name;
            return sprite;
        }

        public class RenderRequest
        {
            public RenderRequest(GameObject target) => Target = target;

            public GameObject Target { get; set; }
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public float DistanceMultiplier { get; set; } = 1f;
            public float ParticleSimulationTime { get; set; } = 5f;
        }
    }
}
