// The start's game side: boots the stand-in world, loads the real plugin through the BepInEx
// loader, spawns the local player and turns input lines into the calls the game would make.
using System;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace HerbSmokingStart;

/// <summary>
/// Turns each input line into the calls the game would make, then advances the engine. It holds the
/// local player, the loaded plugin, and the input that Frame passes to the player every tick.
/// </summary>
public sealed class Session
{
    /// <summary>
    /// This is thirty frames a second. It is Frame's default dt and Wait's step for waits of up to
    /// 30 seconds.
    /// </summary>
    public const float FrameStep = 1f / 30f;
    public Player Player { get; private set; }
    public BaseUnityPlugin Plugin { get; private set; }
    /// <summary>
    /// These are the held controls for the next frames. Only the press command sets them, and it
    /// clears all four after its frames, so they never carry over into a later line.
    /// </summary>
    private bool attack, block, run, jump;
    /// <summary>
    /// The look delta that Frame gives the player. Only the mouse command sets it, and that command
    /// zeroes it again after its frames.
    /// </summary>
    private Vector2 mouse;

    public void Start()
    {
        // The loader orders the two plugin types by their dependencies. First throws if the herb
        // plugin was not among the plugins this call loaded.
        var plugins = Chainloader.LoadPlugins(typeof(Jotunn.Main), typeof(ValheimHerbSmoking.Plugin));
        Plugin = plugins.First(p => p is ValheimHerbSmoking.Plugin);
        ValheimWorld.Start();
        Player = ValheimWorld.SpawnPlayer(Vector3.zero);
        // One second at FrameStep runs 30 frames before the first input line is read.
        Wait(1f);
    }

    /// <summary>One frame as the game runs it: the player controller hands on the input, then the engine ticks.</summary>
    public void Frame(float dt = FrameStep)
    {
        Player.SetMouseLook(mouse);
        // Movement is always zero; only the attack, block, jump and run flags from the press
        // command vary.
        Player.SetControls(Vector3.zero, attack, attack, false, false, block, block, jump, false, run, false, false);
        // The tick comes after the controls are set, so this frame already acts on them.
        EngineLoop.RunFrame(dt);
    }

    public void Wait(float seconds)
    {
        // Long waits take coarser steps; what runs per frame only compares elapsed times.
        float step = seconds > 30f ? 0.5f : FrameStep;
        // Mathf.Min trims the last step so the summed dt equals seconds, and the 1e-4 margin stops
        // float drift from adding a near-zero extra frame. Wait(1.05) runs 31 frames, the last one
        // about 0.0167 s long, while Wait(45) runs 90 frames of 0.5 s.
        for (float done = 0f; done < seconds - 1e-4f; done += step) Frame(Mathf.Min(step, seconds - done));
    }

    private ItemDrop.ItemData Item(string name)
    {
        // An item matches on its drop prefab name or its localized display name; the first match
        // in inventory order wins.
        var item = Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab?.name == name || Localization.instance.Localize(i.m_shared.m_name) == name);
        if (item == null) Say($"No {name} in the inventory.");
        return item;
    }

    private static void Say(string text) => ValheimWorld.Output(text);

    /// <summary>Runs one input line; returns false on a line it does not know.</summary>
    public bool Execute(string line)
    {
        line = line.Trim();
        // Blank lines do nothing and run no frame.
        if (line.Length == 0) return true;
        if (line[0] != ':')
        {
            global::Console.instance.TryRunCommand(line, false, false);
            Frame();
            return true;
        }
        // word[0] is the command without the colon; repeated spaces are dropped.
        string[] word = line.Substring(1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // arg is the first word after the command. rest joins all words after the command with
        // single spaces, so use and tooltip accept names that contain spaces.
        string arg = word.Length > 1 ? word[1] : "", rest = string.Join(' ', word.Skip(1));
        // Numbers are read in invariant culture, so a decimal point is always a dot. A missing
        // word gives the fallback, and text that is not a number throws FormatException.
        float Number(int index, float fallback) => word.Length > index ? float.Parse(word[index], CultureInfo.InvariantCulture) : fallback;
        ItemDrop.ItemData item;
        switch (word[0])
        {
            // This returns before the trailing Frame, so ':wait 2' runs exactly 60 frames.
            case "wait": Wait(Number(1, 1f)); return true;
            case "use":
                if ((item = Item(rest)) != null) Player.UseItem(Player.GetInventory(), item, InventoryGui.IsVisible());
                break;
            case "inventory":
                if (arg == "open") InventoryGui.instance.Show(); else InventoryGui.instance.Hide();
                break;
            case "rightclick":
                if ((item = Item(arg)) == null) break;
                // Shift is held only for the right-click call and released right after it.
                Input.SetKey(KeyCode.LeftShift, word.Length > 2 && word[2] == "shift");
                InventoryGui.instance.OnRightClickItem(InventoryGui.instance.m_playerGrid, item, item.m_gridPos);
                Input.SetKey(KeyCode.LeftShift, false);
                break;
            case "drag":
                if ((item = Item(arg)) == null) break;
                InventoryGui.instance.BeginDrag(item, Player.GetInventory(), 1);
                Input.SetMousePosition(new Vector3(Number(2, 0f), Number(3, 0f), 0f));
                InventoryGui.instance.OnDropOutside();
                break;
            case "click":
                Input.SetMousePosition(new Vector3(Number(1, 0f), Number(2, 0f), 0f));
                // The mouse-down event counts y from the top, so the value is flipped. With a
                // screen height of 1080, ':click 100 200' queues y = 880.
                Event.QueueMouseDown(new Vector2(Number(1, 0f), Screen.height - Number(2, 0f)), 0);
                break;
            case "press":
                attack = arg == "attack"; block = arg == "block"; run = arg == "run"; jump = arg == "jump";
                // The count is the second word after press, truncated to an int. ':press attack 5'
                // holds attack for 5 frames, and the trailing Frame then runs one more with
                // everything released.
                for (int i = (int)Number(2, 1f); i > 0; i--) Frame();
                attack = block = run = jump = false;
                break;
            case "key":
                // Key names are matched ignoring case; an unknown name throws ArgumentException.
                var key = Enum.Parse<KeyCode>(arg, true);
                Input.SetKey(key, true); Frame(); Input.SetKey(key, false);
                break;
            case "mouse":
                mouse = new Vector2(Number(1, 0f), Number(2, 0f));
                Input.SetAxisRaw("Mouse X", mouse.x); Input.SetAxisRaw("Mouse Y", mouse.y);
                for (int i = (int)Number(3, 1f); i > 0; i--) Frame();
                mouse = Vector2.zero;
                Input.SetAxisRaw("Mouse X", 0f); Input.SetAxisRaw("Mouse Y", 0f);
                break;
            case "pick":
                // The nearest Pickable is searched for anywhere, but it is only picked if it lies
                // within 5 units of the player.
                var bush = UnityEngine.Object.FindObjectsOfType<Pickable>().OrderBy(p => Vector3.Distance(p.transform.position, Player.transform.position)).FirstOrDefault();
                if (bush && Vector3.Distance(bush.transform.position, Player.transform.position) < 5f) bush.Interact(Player, false, false);
                else Say("Nothing to pick nearby.");
                break;
            case "build":
                // Pieces come from the right-hand item's piece table; with nothing equipped, piece
                // stays null.
                var table = Player.RightItem?.m_shared.m_buildPieces;
                var piece = table?.m_pieces.FirstOrDefault(p => p.name == arg)?.GetComponent<Piece>();
                if (piece == null) Say($"The equipped tool cannot build {arg}.");
                else Player.TryPlacePiece(piece, Player.transform.position + Player.transform.forward * 2f);
                break;
            case "goto":
                float x = Number(1, 0f), z = Number(2, 0f);
                // The player is set onto the ground height at x, z.
                Player.transform.position = new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z);
                break;
            case "hit":
                float before = Player.GetHealth();
                var hit = new HitData();
                // The word right after hit is not read; the poison amount is the second word after
                // it, e.g. ':hit x 12'.
                hit.m_damage.m_poison = Number(2, 0f);
                Player.Damage(hit);
                Say($"Health {before:0.##} -> {Player.GetHealth():0.##}");
                break;
            case "tooltip":
                if ((item = Item(rest)) != null) Say(item.GetTooltip());
                break;
            case "inv":
                foreach (var i in Player.GetInventory().GetAllItems())
                    Say($"{i.m_dropPrefab?.name} x{i.m_stack} durability {i.m_durability:0.#}" + (i.m_equipped ? " (equipped)" : "") + string.Concat(i.m_customData.Select(d => $" {d.Key}={d.Value}")));
                break;
            case "status":
                Say($"Health {Player.GetHealth():0.##}/{Player.GetMaxHealth():0.##}, walk {Player.GetWalk()}, position {Player.transform.position}");
                foreach (var effect in Player.GetSEMan().GetStatusEffects())
                    Say($"{effect.name}: {Localization.instance.Localize(effect.m_name)} {effect.GetRemaningTime():0.#} s left");
                break;
            case "config":
                // The text after the first space is split on '|', so ':config General | Speed | 2'
                // gives three trimmed parts.
                string[] part = line.Substring(line.IndexOf(' ') + 1).Split('|').Select(p => p.Trim()).ToArray();
                if (part.Length != 3 || !Plugin.Config.SetSerializedValue(part[0], part[1], part[2])) Say("Usage: :config <section> | <key> | <value> (an existing setting)");
                break;
            // An unknown command returns false without a frame, and Program then prints it as
            // unknown input.
            default: return false;
        }
        // Every known ':' command except wait ends with one frame, even when it only printed a
        // message such as an item not found.
        Frame();
        return true;
    }
}
