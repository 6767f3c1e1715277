// Stand-in for the game's (Valheim's) interface: console, localization, messages, HUD, camera, cursor and inventory window.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

/// <summary>A console that runs registered commands; its lines go to ValheimWorld.Output.</summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_cheat;

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    /// <summary>A console command; creating one registers it.</summary>
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat, OnlyServer;
        private readonly ConsoleEvent m_action;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            // Only the command, description, action, cheat and server-only flags and options
            // fetcher are kept here; the network, secret, dev-build, refresh, remote and
            // admin-only arguments are ignored, unlike the game.
            Command = command.ToLower();
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            OnlyServer = onlyServer;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        /// <summary>
        /// Only the cheat flag decides here, and OnlyServer is never checked; the game's check also
        /// refuses server-only commands when not running as the server.
        /// </summary>
        public bool IsValid(Terminal context, bool skipAllowedCheck = false) => skipAllowedCheck || !IsCheat || m_cheat;
        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    public virtual void AddString(string text) => ValheimWorld.Output?.Invoke(text);

    /// <summary>Runs "name arg1 arg2 ..." as the console does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0].ToLower(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return;
        }
        if (!command.IsValid(this, skipAllowedCheck))
        {
            if (!silentFail) AddString("'" + args[0] + "' is a cheat command; cheats are not enabled.");
            return;
        }
        try { command.RunAction(args); }
        catch (Exception e) { AddString("Exception in command " + args[0] + ": " + e); }
    }
}

/// <summary>The game's console (F5).</summary>
public class Console : Terminal
{
    public static Console instance { get; private set; }
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>Translates "$token" words (English here).</summary>
public class Localization
{
    private static Localization s_instance;
    private static readonly Regex s_word = new Regex(@"\$([A-Za-z0-9_]+)");
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => s_instance ??= new Localization();

    public Localization()
    {
        // Only these few English words are known here; the game loads full translation tables for
        // the chosen language.
        foreach (string pair in new[]
        {
            "item_onehanded=One-handed", "item_twohanded=Two-handed", "item_durability=Durability", "item_weight=Weight",
            "item_knockback=Knockback", "item_backstab=Backstab", "item_blockpower=Block power", "item_deflection=Parry force",
            "item_parrybonus=Parry bonus", "item_damage=Damage", "msg_added=Added", "msg_dropped=Dropped",
            "msg_missingrequirement=Missing requirements", "msg_needcultivated=Needs cultivated ground", "msg_wrongbiome=Wrong biome",
            "msg_cantbuild=The equipped tool cannot build that", "msg_cantuse=You can't use that", "msg_youdied=You died",
            "se_encumbered_name=Encumbered", "se_encumbered_start=You are over-encumbered",
        })
        {
            int split = pair.IndexOf('=');
            AddWord(pair.Substring(0, split), pair.Substring(split + 1));
        }
    }

    /// <summary>Adds a word; the key is the token without its '$'.</summary>
    public void AddWord(string key, string value) => m_translations[key] = value;

    public bool TryTranslate(string word, out string translated) => m_translations.TryGetValue(word.TrimStart('$'), out translated);

    /// <summary>Replaces every known "$token"; unknown tokens are left as they are.</summary>
    public string Localize(string text) => string.IsNullOrEmpty(text) ? text
        : s_word.Replace(text, match => m_translations.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
}

/// <summary>Messages on screen, written to ValheimWorld.Output.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance { get; private set; }
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string line = Localization.instance.Localize(text);
        // The game queues top-left messages and shows center messages on screen; here each message
        // becomes one output line at once.
        if (type == MessageType.TopLeft) ValheimWorld.Output?.Invoke("[topleft] " + line + (amount > 0 ? " x" + amount : ""));
        else ValheimWorld.Output?.Invoke("[center] " + line);
    }
}

/// <summary>The heads-up display (nothing is drawn).</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }
    public Image[] m_foodIcons = new Image[0];
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>The camera behind the local player's head, looking where the player looks.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }
    public float m_distance = 4f;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Vector3 look = player.GetLookDir();
        transform.position = player.GetHeadPoint() - look * m_distance + Vector3.up * 0.5f;
        transform.rotation = Quaternion.LookRotation(look);
    }
}

/// <summary>The game's cursor state.</summary>
public static class ZCursor
{
    private static bool s_requested = true;
    public static CursorLockMode LockState { get; set; } = CursorLockMode.None;
    public static bool IsRequested => s_requested;
    public static void Show() => s_requested = true;
    public static void Hide() => s_requested = false;
}

/// <summary>The inventory window: the player's grid, right-click use, dragging an item out to drop it.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }
    public InventoryGrid m_playerGrid;
    private bool m_visible;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;

    private void Awake()
    {
        instance = this;
        var grid = new GameObject("PlayerGrid");
        grid.transform.SetParent(transform, false);
        m_playerGrid = grid.AddComponent<InventoryGrid>();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update() => UpdateGrid();

    private void UpdateGrid()
    {
        if (Player.m_localPlayer != null) m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, m_dragItem);
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show()
    {
        m_visible = true;
        UpdateGrid();
    }

    public void Hide()
    {
        m_visible = false;
        SetupDragItem(null, null, 0);
    }

    /// <summary>Right-clicking an item uses it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer != null) Player.m_localPlayer.UseItem(grid.GetInventory(), item, true);
    }

    /// <summary>Releasing a dragged item outside the window drops it into the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDropOutside()
    {
        if (m_dragItem != null && m_dragInventory != null && m_dragInventory.ContainsItem(m_dragItem) && Player.m_localPlayer != null)
            Player.m_localPlayer.DropItem(m_dragInventory, m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 0);
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    /// <summary>The host's way to pick up an item with the mouse (the game's drag start).</summary>
    public void BeginDrag(ItemDrop.ItemData item, Inventory inventory, int amount) => SetupDragItem(item, inventory, amount);
}

/// <summary>One inventory's grid in the inventory window.</summary>
public class InventoryGrid : MonoBehaviour
{
    private Inventory m_inventory;
    public Inventory GetInventory() => m_inventory;
    /// <summary>
    /// Only the inventory is kept; player and dragItem are ignored and no slots are drawn, whereas
    /// the game builds and refreshes an element for each slot.
    /// </summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem) => m_inventory = inventory;
}
