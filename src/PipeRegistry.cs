/*
 * Keeps a pipe's load in the item's custom data as a strain name plus a use count, and uses
 * Harmony patches to show that load in the durability bar and tooltips. Ground herbs are used to
 * refill a pipe, and Shift + right-click unloads a full pipe. While a pipe performance is running,
 * attack, jump, block and other inputs are held back. An overdose counts as encumbered for callers
 * of IsEncumbered, but stat updates and the native encumbered status effect ignore it. Install
 * must run once to apply all of these patches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValheimHerbSmoking;

internal static class PipeRegistry
{
    internal const string ChargeKey = "herbsmoking.charge.v1";
    internal const string UsesKey = "herbsmoking.uses.v1";
    internal const int Capacity = 5;

    /// <summary>
    /// Accepts only the three known strain names. Any other stored value counts as no charge.
    /// </summary>
    static string StoredStrain(ItemDrop.ItemData item) => item.m_customData.TryGetValue(ChargeKey, out string strain) && (strain == "SkogSmoke" || strain == "MyrSmoke" || strain == "MistSmoke") ? strain : null;
    /// <summary>
    /// With no valid strain the pipe has 0 uses. A valid strain with no uses entry counts as full
    /// (Capacity). A value that does not parse counts as 0, and a parsed value is clamped, so a
    /// stored "7" reads as 5 and "-2" reads as 0.
    /// </summary>
    internal static int Uses(ItemDrop.ItemData item) => StoredStrain(item) == null ? 0 : item.m_customData.TryGetValue(UsesKey, out string value) ? (int.TryParse(value, out int uses) ? Math.Max(0, Math.Min(Capacity, uses)) : 0) : Capacity;
    internal static string Charge(ItemDrop.ItemData item) => Uses(item) <= 0 ? null : StoredStrain(item);
    /// <summary>
    /// Durability mirrors uses at 20 per use, so 3 uses gives 60. Reaching zero also removes the
    /// strain, so later reads of Uses return 0.
    /// </summary>
    internal static void SetUses(ItemDrop.ItemData item, int uses) { uses = Math.Max(0, Math.Min(Capacity, uses)); item.m_customData[UsesKey] = uses.ToString(); item.m_durability = uses * 20f; if (uses == 0) item.m_customData.Remove(ChargeKey); }
    /// <summary>
    /// Consuming from an empty pipe stays at 0 because SetUses clamps the value.
    /// </summary>
    internal static void Consume(ItemDrop.ItemData item) => SetUses(item, Uses(item) - 1);

    /// <summary>
    /// This postfix replaces the durability fraction for pipes only. For example, 3 uses gives 3/5
    /// = 0.6.
    /// </summary>
    static void ChargeBar(ItemDrop.ItemData __instance, ref float __result) { if (__instance.m_dropPrefab?.name == "HerbSmoking_WoodenPipe") { __result = Uses(__instance) / (float)Capacity; } }

    /// <summary>
    /// These two mappings are inverses of each other, so a strain added to one must also be added
    /// to the other.
    /// </summary>
    static string GroundStrain(ItemDrop.ItemData item) => item.m_dropPrefab?.name switch { "HerbSmoking_CuredMist" => "MistSmoke", "HerbSmoking_CuredSwamp" => "MyrSmoke", "HerbSmoking_CuredBlack" => "SkogSmoke", _ => null };
    internal static string StrainGroundItem(string strain) => strain switch { "SkogSmoke" => "HerbSmoking_CuredBlack", "MyrSmoke" => "HerbSmoking_CuredSwamp", "MistSmoke" => "HerbSmoking_CuredMist", _ => null };

    /// <summary>
    /// One ground item is removed before the pipe changes, so a failed removal leaves the pipe
    /// untouched. A partly used pipe is reset to full and takes the new strain.
    /// </summary>
    static bool Refill(Inventory inventory, ItemDrop.ItemData pipe, ItemDrop.ItemData ground)
    {
        string strain = GroundStrain(ground);
        if (strain == null || !inventory.RemoveOneItem(ground)) return false;
        pipe.m_customData[ChargeKey] = strain;
        SetUses(pipe, Capacity);
        inventory.m_onChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Looks first at the right hand, then the left hand, then the first matching pipe in the
    /// inventory. Full pipes are skipped, so a ground herb is never spent on one.
    /// </summary>
    static ItemDrop.ItemData RefillablePipe(Humanoid player, Inventory inventory)
    {
        if (player.RightItem != null && player.RightItem.m_dropPrefab?.name == "HerbSmoking_WoodenPipe" && Uses(player.RightItem) < Capacity) return player.RightItem;
        if (player.LeftItem != null && player.LeftItem.m_dropPrefab?.name == "HerbSmoking_WoodenPipe" && Uses(player.LeftItem) < Capacity) return player.LeftItem;
        return inventory.GetAllItems().Find(item => item.m_dropPrefab?.name == "HerbSmoking_WoodenPipe" && Uses(item) < Capacity);
    }

    public static void Install(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDurabilityPercentage)), postfix: new HarmonyMethod(typeof(PipeRegistry), nameof(ChargeBar)));
        harmony.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(int) }), postfix: new HarmonyMethod(typeof(PipeRegistry), nameof(Tooltip)));
        harmony.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) }), postfix: new HarmonyMethod(typeof(PipeRegistry), nameof(FinalTooltip)));
        harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UseItem)), prefix: new HarmonyMethod(typeof(PipeRegistry), nameof(UseHerb)));
        harmony.Patch(AccessTools.Method(typeof(InventoryGui), "OnRightClickItem", new[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i) }), prefix: new HarmonyMethod(typeof(PipeRegistry), nameof(EjectFullPipe)));
        harmony.Patch(AccessTools.Method(typeof(Player), "Awake"), postfix: new HarmonyMethod(typeof(PipeRegistry), nameof(PlayerReady)));
        harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetControls)), prefix: new HarmonyMethod(typeof(PipeRegistry), nameof(FilterControls)));
        harmony.Patch(AccessTools.Method(typeof(Humanoid), "StartAttack"), prefix: new HarmonyMethod(typeof(PipeRegistry), nameof(AllowAttack)));
        harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.Jump)), prefix: new HarmonyMethod(typeof(PipeRegistry), nameof(AllowJump)));
        harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.IsBlocking)), postfix: new HarmonyMethod(typeof(PipeRegistry), nameof(FilterBlocking)));
        harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.IsEncumbered)), postfix: new HarmonyMethod(typeof(PipeRegistry), nameof(FilterEncumbered)));
        // A transpiler rewrites the UpdateStats body instead of wrapping it, so overdose
        // encumbrance stays out of the stats calculation.
        harmony.Patch(AccessTools.Method(typeof(Player), "UpdateStats"), transpiler: new HarmonyMethod(typeof(PipeRegistry), nameof(KeepOverdoseOutOfStats)));
        // This targets the five-parameter AddStatusEffect overload that takes a name hash.
        harmony.Patch(AccessTools.Method(typeof(SEMan), nameof(SEMan.AddStatusEffect), new[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) }),
            prefix: new HarmonyMethod(typeof(PipeRegistry), nameof(BlockNativeEncumberedEffect)));
    }

    /// <summary>
    /// Priority.Last makes this postfix run after other postfixes, so the combat lines are stripped
    /// from the finished text. An item matches by either its drop prefab name or its shared name
    /// token.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    static void FinalTooltip(ItemDrop.ItemData __0, ref string __result)
    {
        string prefab = __0?.m_dropPrefab?.name;
        string name = __0?.m_shared?.m_name;
        if (prefab == "HerbSmoking_WoodenPipe" || prefab == "HerbSmoking_MortarAndPestle" || name == "$herbsmoking_pipe" || name == "$herbsmoking_mortar")
            __result = ItemRegistry.RemoveCombatTooltip(__result);
    }

    [HarmonyPriority(Priority.Last)]
    static void Tooltip(ItemDrop.ItemData __instance, ref string __result)
    {
        string prefab = __instance.m_dropPrefab?.name;
        if (prefab == "HerbSmoking_CuredBlack")
        {
            Config settings = Plugin.Settings;
            // Configured multipliers are shown as percentages. For example, 0.25 is shown as +25%.
            __result += $"\n\nStamina regeneration: <color=orange>+{settings.SkogStaminaRegen.Value * 100f:0}%</color>\nMovement speed: <color=orange>+{settings.SkogMovementSpeed.Value * 100f:0}%</color>";
        }
        else if (prefab == "HerbSmoking_CuredSwamp")
        {
            Config settings = Plugin.Settings;
            __result += $"\n\nHealing: <color=orange>{settings.MyrHealthRegen.Value:0.#} hp/tick</color>\nPoison resistance: <color=orange>+{settings.MyrPoisonResistance.Value * 100f:0}%</color>";
        }
        else if (prefab == "HerbSmoking_CuredMist")
        {
            Config settings = Plugin.Settings;
            __result += $"\n\nEitr regeneration: <color=orange>+{settings.MistEitrRegen.Value * 100f:0}%</color>\nHealing: <color=orange>{settings.MistHealthRegen.Value:0.#} hp/tick</color>\nStamina regeneration: <color=orange>+{settings.MistStaminaRegen.Value * 100f:0}%</color>";
        }
        else if (prefab == "HerbSmoking_WoodenPipe")
        {
            int uses = Uses(__instance);
            string strain = Charge(__instance);
            string strainName = strain switch
            {
                "SkogSmoke" => "Skog",
                "MyrSmoke" => "Myr",
                "MistSmoke" => "Veilweed",
                _ => "None"
            };
            // The percentage shown uses the same 20-per-use scale as durability, so 4 uses shows
            // 80%.
            __result += "\n\n" + (strain == null ? "Empty" : $"Loaded — {uses}/{Capacity} uses ({uses * 20}%).\nStrain: {strainName}");
            __result += "\nRight-Click to smoke";
            __result += "\nRight-click ground herb to insert it.";
            __result += "\nShift + Right clicking to eject material if 100%.";
            __result = ItemRegistry.RemoveCombatTooltip(__result);
        }
    }

    /// <summary>
    /// Returning true lets the game's own right-click handling run, and returning false suppresses
    /// it. This only takes over for pipes clicked with Shift held inside the local player's own
    /// inventory.
    /// </summary>
    static bool EjectFullPipe(InventoryGrid grid, ItemDrop.ItemData item)
    {
        if (item?.m_dropPrefab?.name != "HerbSmoking_WoodenPipe" || !(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))) return true;
        Player player = Player.m_localPlayer;
        if (player == null || grid.GetInventory() != player.GetInventory()) return true;
        // Only a pipe with all 5 uses can be unloaded, so exactly one whole ground herb is
        // returned.
        if (Uses(item) != Capacity)
        {
            player.Message(MessageHud.MessageType.Center, "Only a completely full pipe can be unloaded.");
            return false;
        }
        string strain = StoredStrain(item);
        string groundId = strain == null ? null : StrainGroundItem(strain);
        GameObject ground = groundId == null ? null : ObjectDB.instance?.GetItemPrefab(groundId);
        if (ground == null)
        {
            player.Message(MessageHud.MessageType.Center, "The pipe contains no recoverable material.");
            return false;
        }

        Inventory inventory = player.GetInventory();
        // Space is checked before adding. The pipe is cleared only after AddItem succeeds, so the
        // herb cannot be lost.
        if (!inventory.CanAddItem(ground, 1))
        {
            player.Message(MessageHud.MessageType.Center, "Make room in your inventory first.");
            return false;
        }
        if (!inventory.AddItem(ground, 1)) return false;
        SetUses(item, 0);
        inventory.m_onChanged?.Invoke();
        player.Message(MessageHud.MessageType.Center, "The ground herb was ejected from the pipe.");
        return false;
    }

    /// <summary>
    /// The check keeps a Player to a single PipePerformance component.
    /// </summary>
    static void PlayerReady(Player __instance)
    {
        if (!__instance.GetComponent<PipePerformance>())
            __instance.gameObject.AddComponent<PipePerformance>();
    }

    /// <summary>
    /// The ref parameters change the inputs before the original SetControls uses them.
    /// </summary>
    static void FilterControls(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool dodge, ref bool run)
    {
        if (!PipePerformance.RestrictsControls(__instance)) return;
        // Walk is the only active alternative a loaded pipe permits.
        if (run || block || blockHold) { PipePerformance.CancelForInput(__instance); return; }
        PipePerformance.ForceWalk(__instance);
        attack = attackHold = secondaryAttack = secondaryAttackHold = jump = dodge = false;
    }

    /// <summary>
    /// A prefix that returns false skips StartAttack, or Jump on the next line, while controls are
    /// restricted.
    /// </summary>
    static bool AllowAttack(Humanoid __instance) => !(__instance is Player player && PipePerformance.RestrictsControls(player));
    static bool AllowJump(Character __instance) => !(__instance is Player player && PipePerformance.RestrictsControls(player));
    static void FilterBlocking(Humanoid __instance, ref bool __result) { if (__instance is Player player && PipePerformance.RestrictsControls(player)) __result = false; }
    /// <summary>
    /// This only ever turns false into true. Real encumbrance is never cleared.
    /// </summary>
    static void FilterEncumbered(Player __instance, ref bool __result) { if (!__result && StatusRegistry.IsOverdosed(__instance.GetSEMan())) __result = true; }
    /// <summary>
    /// Compares inventory weight with carry capacity directly, so overdose has no effect on the
    /// result.
    /// </summary>
    static bool ActualInventoryEncumbrance(Player player) => player.GetInventory().GetTotalWeight() > player.GetMaxCarryWeight();

    static IEnumerable<CodeInstruction> KeepOverdoseOutOfStats(IEnumerable<CodeInstruction> instructions)
    {
        // Every call to Character.IsEncumbered in UpdateStats is replaced. The Player already on
        // the stack becomes the argument to the static method, which is why the opcode changes to
        // a plain call.
        MethodInfo isEncumbered = AccessTools.Method(typeof(Character), nameof(Character.IsEncumbered));
        MethodInfo actual = AccessTools.Method(typeof(PipeRegistry), nameof(ActualInventoryEncumbrance));
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(isEncumbered))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = actual;
            }
            yield return instruction;
        }
    }

    static bool BlockNativeEncumberedEffect(SEMan __instance, int nameHash, ref StatusEffect __result)
    {
        // Only the native encumbered effect is blocked, and only while overdosed. Skipping the
        // original leaves the result null.
        if (nameHash != SEMan.s_statusEffectEncumbered || !StatusRegistry.IsOverdosed(__instance)) return true;
        __result = null;
        return false;
    }

    /// <summary>
    /// Returns true only for items that are neither a ground herb nor a pipe. For those two kinds
    /// it always returns false, so the game's default item use never runs.
    /// </summary>
    static bool UseHerb(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return true;
        string groundStrain = GroundStrain(item);
        if (groundStrain == null && item.m_dropPrefab?.name != "HerbSmoking_WoodenPipe") return true;
        // Only the local, living owner of the network view may act. Any other caller is silently
        // refused.
        if (__instance != Player.m_localPlayer || __instance.IsDead() || !__instance.GetComponent<ZNetView>().IsOwner()) return false;
        inventory ??= __instance.GetInventory();
        // A null inventory falls back to the player's own inventory. The item must actually be in
        // that inventory.
        if (inventory != __instance.GetInventory() || !inventory.ContainsItem(item)) return false;

        Player player = Player.m_localPlayer;
        PipePerformance performance = player.GetComponent<PipePerformance>();
        // Refilling also waits on asset readiness and on no performance being in progress.
        if (!PipeAssets.Ready || performance == null || performance.Busy)
        {
            player.Message(MessageHud.MessageType.Center, "The pipe is not ready yet.");
            return false;
        }
        if (groundStrain != null)
        {
            ItemDrop.ItemData pipe = RefillablePipe(__instance, inventory);
            if (pipe == null)
            {
                player.Message(MessageHud.MessageType.Center, "No pipe needs refilling.");
                return false;
            }
            if (Refill(inventory, pipe, item))
                player.Message(MessageHud.MessageType.Center, "Pipe loaded with " + PipeStrainName(groundStrain) + ": 5 uses (100%).");
            return false;
        }

        string strain = Charge(item);
        if (strain == null)
        {
            player.Message(MessageHud.MessageType.Center, "The pipe is empty. Open your inventory and use the ground herb you want to load.");
            return false;
        }
        // Smoking is refused during an attack, a dodge or swimming.
        if (player.InAttack() || player.InDodge() || player.IsSwimming())
        {
            player.Message(MessageHud.MessageType.Center, "You cannot smoke the pipe right now.");
            return false;
        }
        // Begin receives the pipe and its current strain. This prefix does not change the use
        // count itself.
        performance.Begin(item, strain);
        return false;
    }

    /// <summary>
    /// Any strain other than the two named ones falls through to the Skog label.
    /// </summary>
    static string PipeStrainName(string strain) => strain switch
    {
        "MistSmoke" => "Ground Veilweed",
        "MyrSmoke" => "Ground Myr Herb",
        _ => "Ground Skog Herb"
    };
}
