/*
 * Adds a mortar-and-pestle item: Install hooks Harmony patches into Player, ItemDrop.ItemData and
 * InventoryGui, and the helpers map raw buds to products and turn mouse motion into grinding
 * progress. Each mortar keeps its loaded bud, progress and quality figures as strings in its own
 * m_customData under the keys below. PlayerReady attaches a MortarController to each player, and
 * the control, drop and right-click patches look that controller up to pass input and bud loading
 * on to it. While a mortar is held, combat input is swallowed so left-click drives grinding
 * instead of an attack.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ValheimHerbSmoking
{
    internal static class MortarRegistry
    {
        /// <summary>
        /// Keys into the mortar item's m_customData; Shift+right-click ejection clears all four
        /// together so no stale progress or quality outlives the bud.
        /// </summary>
        internal const string SlotKey    = "herbsmoking.mortar.slot.v1";
        internal const string ProgressKey= "herbsmoking.mortar.progress.v3";
        internal const string QualityPointsKey = "herbsmoking.mortar.quality_points.v3";
        internal const string QualityPossibleKey = "herbsmoking.mortar.quality_possible.v3";
        /// <summary>
        /// Read by BlockPlayerLook; while true the local player's mouse look is zeroed each call.
        /// </summary>
        internal static bool BlocksMouseLook;

        internal static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Player), "Awake"), postfix: new HarmonyMethod(typeof(MortarRegistry), nameof(PlayerReady)));
            harmony.Patch(AccessTools.Method(typeof(Player), "SetControls"), prefix: new HarmonyMethod(typeof(MortarRegistry), nameof(FilterControls)));
            harmony.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(int) }), postfix: new HarmonyMethod(typeof(MortarRegistry), nameof(Tooltip)));
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.OnDropOutside)), prefix: new HarmonyMethod(typeof(MortarRegistry), nameof(ReceiveInventoryDrop)));
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem), new[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i) }), prefix: new HarmonyMethod(typeof(MortarRegistry), nameof(ReceiveInventoryRightClick)));
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetMouseLook)), prefix: new HarmonyMethod(typeof(MortarRegistry), nameof(BlockPlayerLook)));
        }

        /// <summary>
        /// Identified by drop prefab name, so a null item or one without a drop prefab counts as
        /// not a mortar.
        /// </summary>
        internal static bool IsMortar(ItemDrop.ItemData item) => item?.m_dropPrefab?.name == "HerbSmoking_MortarAndPestle";
        /// <summary>
        /// A stored slot value counts only if RawToGround knows it, so an unrecognised name reads
        /// as empty; item itself must not be null.
        /// </summary>
        internal static string Contents(ItemDrop.ItemData item) => item.m_customData.TryGetValue(SlotKey, out string prefab) && RawToGround(prefab) != null ? prefab : null;

        /// <summary>
        /// Null for anything but the three raw buds, which callers use as the test for whether an
        /// item is a loadable bud.
        /// </summary>
        internal static string RawToGround(string raw) => raw switch
        {
            "HerbSmoking_RawBlack" => "HerbSmoking_CuredBlack",
            "HerbSmoking_RawSwamp" => "HerbSmoking_CuredSwamp",
            "HerbSmoking_RawMist"  => "HerbSmoking_CuredMist",
            _ => null
        };

        internal static string RawToSeed(string raw) => raw switch
        {
            "HerbSmoking_RawBlack" => "HerbSmoking_SeedBlack",
            "HerbSmoking_RawSwamp" => "HerbSmoking_SeedSwamp",
            "HerbSmoking_RawMist"  => "HerbSmoking_SeedMist",
            _ => null
        };

        /// <summary>
        /// Dot product of the movement direction with the unit tangent (radial rotated a quarter
        /// turn). With radial (10,0) the tangent is (0,1): movement (0,5) gives 1, (5,0) gives 0
        /// and (0,-5) gives -1. Near the centre or for tiny moves direction is unreliable, so 0 is
        /// returned.
        /// </summary>
        internal static float MovementCircularity(Vector2 radial, Vector2 movement)
        {
            if (radial.magnitude <= 8f || movement.magnitude <= 0.05f) return 0f;
            Vector2 tangent = new Vector2(-radial.y, radial.x).normalized;
            return Mathf.Clamp(Vector2.Dot(movement.normalized, tangent), -1f, 1f);
        }

        internal static float SeedChance(float quality, float threshold, float maximumChance)
        {
            // The threshold is clamped to 0..0.99 and then raised to at least 0.9, so a passed 0.5
            // behaves as 0.9. At or above it the full clamped maximumChance is returned, with no
            // scaling by quality.
            threshold = Mathf.Max(0.9f, Mathf.Clamp(threshold, 0f, 0.99f));
            if (quality < threshold) return 0f;
            return Mathf.Clamp01(maximumChance);
        }

        // Progress is intentionally a motion rate, not an elapsed timer. Holding
        // still cannot accumulate progress, so idling away from the mortar cannot
        // finish the same bud unattended. Circular work is what completes it.
        internal static float GrindingProgress(Vector2 radial, Vector2 movement)
        {
            if (radial.magnitude > 122f) return 0f; // only directly over the mortar itself
            float speed = movement.magnitude;
            if (speed <= 0.05f || speed > 80f) return 0f; // ignore tiny noise and large menu/window jumps
            float circularity = 0f;
            if (radial.magnitude > 8f) circularity = Mathf.Abs(MovementCircularity(radial, movement));
            // Direction is discarded by Abs, so either rotation sense counts. Speed 10 gives 0.11
            // when moving tangentially and 0.04 when moving straight in or out; the top accepted
            // speed of 80 yields at most 0.88 per call.
            return speed * (0.004f + 0.007f * circularity);
        }

        internal static string DisplayName(string prefabName)
        {
            // Falls back to the raw prefab name when ObjectDB is not ready or the prefab has no
            // ItemDrop.
            string name = ObjectDB.instance?.GetItemPrefab(prefabName)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name;
            return name == null ? prefabName : Localization.instance.Localize(name);
        }

        private static ItemDrop.ItemData Equipped(Player player)
        {
            // The right hand is checked first, so it wins if both hands hold a mortar.
            if (IsMortar(player.RightItem)) return player.RightItem;
            if (IsMortar(player.LeftItem)) return player.LeftItem;
            return null;
        }

        private static void PlayerReady(Player __instance)
        {
            // Postfix on Awake; the guards keep a second call from adding duplicate components.
            if (!__instance.GetComponent<MortarController>()) __instance.gameObject.AddComponent<MortarController>();
            if (!__instance.GetComponent<MortarPerformance>()) __instance.gameObject.AddComponent<MortarPerformance>();
        }

        private static void FilterControls(Player __instance, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
            ref bool jump, ref bool dodge, ref bool run)
        {
            ItemDrop.ItemData equipped = Equipped(__instance);
            MortarController controller = __instance.GetComponent<MortarController>();
            // With no mortar held the controller releases its buttons and every input passes
            // through untouched.
            if (equipped == null) { controller?.ReleaseButtons(); return; }
            // The controller sees the real attack value before it is cleared below for the game's
            // own handler.
            controller?.HandleControls(equipped, attack);
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
            // While grinding, movement actions are also suppressed and walking is forced.
            if (controller != null && controller.IsGrinding) { jump = dodge = run = false; controller.ForceWalk(); }
        }

        /// <summary>
        /// Runs after other postfixes so the combat lines it strips include any they appended.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Tooltip(ItemDrop.ItemData __instance, ref string __result)
        {
            if (!IsMortar(__instance)) return;
            string contents = Contents(__instance);
            __result += "\n\nSlot: " + (contents == null ? "Empty" : DisplayName(contents));
            __result += $"\nLeft-Click to grind herbs";
            __result += "\nRight click or drag and drop a bud\nover the mortar slot to load it.";
            __result += "\nShift + Right clicking to eject the bud before grinding.";
            __result = ItemRegistry.RemoveCombatTooltip(__result);
        }

        /// <summary>
        /// Prefix on dropping outside the grid: returning true leaves the normal world drop alone
        /// unless the inventory is open and the cursor is over the mortar slot.
        /// </summary>
        private static bool ReceiveInventoryDrop(InventoryGui __instance)
        {
            if (!InventoryGui.IsVisible()) return true;
            MortarController controller = ReferenceEquals(Player.m_localPlayer, null) ? null : Player.m_localPlayer.GetComponent<MortarController>();
            if (controller == null || !controller.MouseOverSlot()) return true;
            string raw = AccessTools.Field(typeof(InventoryGui), "m_dragItem").GetValue(__instance) is ItemDrop.ItemData dragged ? dragged.m_dropPrefab?.name : null;
            bool accepted = raw != null && controller.AcceptDraggedBud(raw);
            // The drag is cleared whether or not the bud was accepted, and returning false stops
            // the game dropping the item.
            AccessTools.Method(typeof(InventoryGui), "SetupDragItem").Invoke(__instance, new object[] { null, null, 0 });
            if (!accepted) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Only one herb bud fits in the mortar.");
            return false;
        }

        private static bool ReceiveInventoryRightClick(InventoryGrid grid, ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            // Only the local player's own inventory is handled; containers and other grids get the
            // normal behaviour.
            if (player == null || item == null || !ReferenceEquals(grid.GetInventory(), player.GetInventory())) return true;

            if (IsMortar(item) && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
            {
                string contents = Contents(item);
                if (contents == null) { player.Message(MessageHud.MessageType.Center, "The mortar is empty."); return false; }
                // Progress is stored as an invariant-culture string; a missing key parses as "0",
                // and an unparsable value fails TryParse and so does not block ejection.
                if (float.TryParse(item.m_customData.TryGetValue(ProgressKey, out string progress) ? progress : "0", NumberStyles.Float, CultureInfo.InvariantCulture, out float storedProgress) && storedProgress > 0.01f)
                {
                    player.Message(MessageHud.MessageType.Center, "This bud has already been ground. Finish it before removing it.");
                    return false;
                }
                GameObject prefab = ObjectDB.instance?.GetItemPrefab(contents);
                if (prefab == null || !player.GetInventory().CanAddItem(prefab, 1)) { player.Message(MessageHud.MessageType.Center, "Make room in your inventory first."); return false; }
                if (player.GetInventory().AddItem(prefab, 1))
                {
                    // The slot is cleared only after AddItem succeeds, so a failed add leaves the
                    // bud in the mortar; m_onChanged then refreshes the inventory.
                    item.m_customData.Remove(SlotKey); item.m_customData.Remove(ProgressKey); item.m_customData.Remove(QualityPointsKey); item.m_customData.Remove(QualityPossibleKey);
                    player.GetInventory().m_onChanged?.Invoke();
                    player.Message(MessageHud.MessageType.Center, "The bud was ejected from the mortar.");
                }
                return false;
            }

            // A plain right-click on a raw bud loads it only while a mortar is equipped; any other
            // item falls through to the game.
            if (RawToGround(item.m_dropPrefab?.name ?? "") == null || Equipped(player) == null) return true;
            MortarController controller = player.GetComponent<MortarController>();
            if (controller == null) return true;
            // Both outcomes return false so the game's own right-click action never runs on the
            // bud.
            if (controller.TryLoadInventoryBud(item)) return false;
            player.Message(MessageHud.MessageType.Center, "The mortar already contains a bud.");
            return false;
        }

        private static void BlockPlayerLook(Player __instance, ref Vector2 mouseLook)
        {
            // Other players are unaffected even while the flag is set.
            if (BlocksMouseLook && __instance == Player.m_localPlayer) mouseLook = Vector2.zero;
        }
    }
}
