/*
 * Adds the "herb_test" console command, which checks the mod's content and behaviour from inside a
 * running game. Validate mostly reads registrations in ObjectDB, ZNetScene and ZoneSystem, and
 * briefly writes the mortar prefab's slot data. Run swaps the local player's inventory for a
 * temporary one through reflection, clears smoke effects, and then tests inventory serialization,
 * smoke stacking and mortar maths. Its finally block restores the inventory and effects and
 * destroys drops spawned by the test. Both paths fail through Check, so the first failed condition
 * ends the run and its message becomes the FAIL line written by Report.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimHerbSmoking;

/// <summary>
/// Run gates itself on its own local-world checks, so IsCheat is false and the command stays
/// available without cheat mode.
/// </summary>
internal sealed class RuntimeTests : ConsoleCommand {
    /// <summary>
    /// Order matters: Run uses Items[6..8], the three cured herbs, as fuel for smoke tiers 0..2,
    /// and the roundtrip check expects every entry back from a saved inventory.
    /// </summary>
    internal static readonly string[] Items = ["HerbSmoking_RawBlack", "HerbSmoking_RawSwamp", "HerbSmoking_RawMist", "HerbSmoking_SeedBlack", "HerbSmoking_SeedSwamp", "HerbSmoking_SeedMist", "HerbSmoking_CuredBlack", "HerbSmoking_CuredSwamp", "HerbSmoking_CuredMist", "HerbSmoking_WoodenPipe", "HerbSmoking_MortarAndPestle"];
    public override string Name => "herb_test";
    public override string Help => "Runs isolated smoke, inventory and mortar persistence regression tests in a local test world.";
    public override bool IsCheat => false;
    /// <summary>
    /// Throws instead of returning false, so one failed condition aborts the surrounding try block
    /// and reaches its catch.
    /// </summary>
    static void Check(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
    /// <summary>
    /// Writes the same text to the in-game terminal and to the plugin log.
    /// </summary>
    static void Report(Terminal context, string text) { context.AddString(text); Plugin.Log.LogInfo(text); }

    /// <summary>Checks for the content, cost, effects and cultivation registry.</summary>
    internal static void Validate(Terminal context) {
        // Null dereferences from missing prefabs or components also land in the catch below, which
        // reports only the exception message.
        try {
            var db = ObjectDB.instance;
            foreach (var item in Items) {
                var prefab = db.GetItemPrefab(item);
                // If the prefab is null, Check throws here before the next line can dereference
                // it.
                Check(prefab != null && prefab.name == item && ZNetScene.instance.GetPrefab(item) == prefab, $"Item identity/network registration: {item}");
                // Each item's ItemData must point back to its own prefab, or saved items would not
                // rebuild from the right prefab.
                Check(prefab.GetComponent<ItemDrop>().m_itemData.m_dropPrefab == prefab, $"Drop identity: {item}");
            }
            // Every listed vanilla item must exist and keep a display-name token that does not
            // start with the mod's "$herbsmoking" prefix.
            foreach (var unchanged in new[]{"Resin","Ooze","CarrotSeeds","TurnipSeeds","OnionSeeds","Tankard","FineWood","SurtlingCore"}) {
                var prefab = db.GetItemPrefab(unchanged);
                Check(prefab?.name == unchanged && !prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name.StartsWith("$herbsmoking"), $"Vanilla item changed: {unchanged}");
            }
            foreach (var pair in new[]{("HerbSmoking_SeedBlack","CarrotSeeds"),("HerbSmoking_SeedSwamp","TurnipSeeds"),("HerbSmoking_SeedMist","OnionSeeds")}) {
                var seed = db.GetItemPrefab(pair.Item1).GetComponent<ItemDrop>().m_itemData;
                var donor = db.GetItemPrefab(pair.Item2).GetComponent<ItemDrop>().m_itemData;
                // Compares m_shared by reference, so a seed that reuses its donor's shared data
                // object fails even if the values look the same.
                Check(seed.m_dropPrefab.name == pair.Item1 && seed.m_shared != donor.m_shared, $"Seed must keep independent gameplay data: {pair.Item1}");
                Check(seed.m_shared.m_name.StartsWith("$herbsmoking_seed_") && donor.m_shared.m_name != seed.m_shared.m_name, $"Seed visual donor isolation: {pair.Item1}");
            }
            // Collects every recipe whose output is one of the mod's items. Exactly two may exist:
            // the pipe and the mortar.
            var recipeNames = db.m_recipes.Where(r => r.m_item != null && Items.Contains(r.m_item.name)).Select(r => r.m_item.name).ToArray();
            Check(recipeNames.Length == 2 && recipeNames.Contains("HerbSmoking_WoodenPipe") && recipeNames.Contains("HerbSmoking_MortarAndPestle"), "Only the Runed Pipe and Mortar and Pestle may have mod crafting recipes");
            // Single cannot throw here because the check above already proved exactly one pipe
            // recipe exists.
            var pipeRecipe = db.m_recipes.Single(r => r.m_item?.name == "HerbSmoking_WoodenPipe");
            Check(pipeRecipe.m_resources.Length == 3, "Runed Pipe must have exactly three crafting resources");
            // Each pipe cost must equal the current config value, so changing a config entry
            // without reapplying recipes fails this check.
            Check(pipeRecipe.m_resources.Any(r => r.m_resItem.name == "FineWood" && r.m_amount == Plugin.Settings.PipeFineWoodCost.Value), "Runed Pipe fine wood cost");
            Check(pipeRecipe.m_resources.Any(r => r.m_resItem.name == "SurtlingCore" && r.m_amount == Plugin.Settings.PipeSurtlingCoreCost.Value), "Runed Pipe surtling core cost");
            Check(pipeRecipe.m_resources.Any(r => r.m_resItem.name == "Resin" && r.m_amount == Plugin.Settings.PipeResinCost.Value), "Runed Pipe resin cost");
            // No fermenter conversion may take a mod item as input.
            Check(!ZNetScene.instance.GetPrefab("fermenter").GetComponent<Fermenter>().m_conversion.Any(c => c.m_from.name.StartsWith("HerbSmoking")), "Vanilla fermenter modified");
            // Each registry entry supplies the plant prefab, its biome, its seed and its raw crop,
            // which are cross-checked against each other below.
            foreach (var entry in PlantRegistry.Plants) {
                var grow = ZNetScene.instance.GetPrefab(entry.plant);
                var plant = grow.GetComponent<Plant>(); var piece = grow.GetComponent<Piece>();
                Check(plant.m_biome == entry.biome && plant.m_needCultivatedGround, $"Cultivation biome/ground: {entry.plant}");
                var seedIcon = db.GetItemPrefab(entry.seed).GetComponent<ItemDrop>().m_itemData.GetIcon();
                Check(piece.m_icon != null && piece.m_icon != seedIcon, $"Cultivator uses a dedicated strain bush icon: {entry.plant}");
                // The maximum growth time may equal but not be below the minimum. The plant must
                // not destroy itself when it cannot grow.
                Check(plant.m_growTime > 0f && plant.m_growTimeMax >= plant.m_growTime && !plant.m_destroyIfCantGrow, $"Cultivation growth timing and safe wrong-biome behavior: {entry.plant}");
                Check(plant.m_grownPrefabs.Length == 1 && plant.m_grownPrefabs[0].GetComponent<Pickable>().m_itemPrefab.name == entry.raw, $"Crop output: {entry.plant}");
                var requirements = piece.m_resources; Check(requirements.Length == 1 && requirements[0].m_resItem.name == entry.seed && requirements[0].m_amount == 1, $"Cultivator seed cost: {entry.plant}");
                Check(db.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Contains(grow), $"Cultivator table: {entry.plant}");
                // Exactly one vegetation entry named plant + "_Wild" may exist in that biome. A
                // second registration of the same entry would fail.
                Check(ZoneSystem.instance.m_vegetation.Count(v => v.m_prefab?.name == entry.plant + "_Wild" && v.m_biome == entry.biome) == 1, $"Wild vegetation: {entry.plant}");
            }
            var mortarItem = db.GetItemPrefab("HerbSmoking_MortarAndPestle").GetComponent<ItemDrop>().m_itemData;
            Sprite mortarIcon = mortarItem.GetIcon(), pipeIcon = db.GetItemPrefab("HerbSmoking_WoodenPipe").GetComponent<ItemDrop>().m_itemData.GetIcon();
            // Sprites are compared by reference against the Tankard's icon, so reusing that sprite
            // fails even though a sprite exists.
            Check(mortarIcon != null && mortarIcon != db.GetItemPrefab("Tankard").GetComponent<ItemDrop>().m_itemData.GetIcon(), "Mortar must use its authored discovery/inventory icon");
            Check(pipeIcon != null && pipeIcon != db.GetItemPrefab("Tankard").GetComponent<ItemDrop>().m_itemData.GetIcon(), "Pipe must use its authored discovery/inventory icon");
            // Each pair names a mod item and a vanilla item whose sprite it must not share.
            foreach (var iconPair in new[]{("HerbSmoking_RawBlack","Resin"),("HerbSmoking_RawSwamp","Ooze"),("HerbSmoking_RawMist","Resin"),("HerbSmoking_CuredBlack","Resin"),("HerbSmoking_CuredSwamp","Ooze"),("HerbSmoking_CuredMist","Resin"),("HerbSmoking_SeedBlack","CarrotSeeds"),("HerbSmoking_SeedSwamp","TurnipSeeds"),("HerbSmoking_SeedMist","OnionSeeds")}) {
                Sprite icon = db.GetItemPrefab(iconPair.Item1).GetComponent<ItemDrop>().m_itemData.GetIcon();
                Sprite vanilla = db.GetItemPrefab(iconPair.Item2).GetComponent<ItemDrop>().m_itemData.GetIcon();
                Check(icon != null && icon != vanilla, $"Authored discovery/inventory icon: {iconPair.Item1}");
            }
            var mortarRecipe = db.m_recipes.Single(r => r.m_item?.name == "HerbSmoking_MortarAndPestle");
            // These costs are fixed in the check rather than read from config, unlike the pipe
            // costs.
            Check(mortarRecipe.m_resources.Length == 2 && mortarRecipe.m_resources.Any(r => r.m_resItem.name == "Stone" && r.m_amount == 8) && mortarRecipe.m_resources.Any(r => r.m_resItem.name == "FineWood" && r.m_amount == 2), "Mortar recipe must be 8 Stone and 2 Fine Wood");
            Check(MortarAssets.Ready && MortarAssets.Bones.Length == 41, "Mortar authored pose data");
            // The names treat negative y as up, so "up" is (0,-1) and "down" is (0,1).
            Vector2 left=Vector2.left,upLeft=new(-1,-1),up=Vector2.down,upRight=new(1,-1),right=Vector2.right,downRight=new(1,1),down=Vector2.up,downLeft=new(-1,1);
            // Starts at left and goes round through up, right and down under that convention.
            // Diagonals are normalized so every probe has length 1. Octant k is compared with
            // Frames[k+1], and Frames[0] is the neutral pose.
            Vector2[] octants={left,upLeft.normalized,up,upRight.normalized,right,downRight.normalized,down,downLeft.normalized};
            // Runs to Bones.Length + 2, which is 43 indices, so Sample and every frame must accept
            // two indices past the bone list.
            for(int bone=0;bone<MortarAssets.Bones.Length+2;bone++) {
                // A zero direction must reproduce the neutral frame almost exactly.
                Check(Vector3.Distance(MortarAssets.Sample(bone,Vector2.zero).P,MortarAssets.Frames[0][bone].P)<0.00001f,$"Mortar neutral position {bone}");
                for(int octant=0;octant<8;octant++) { var sampled=MortarAssets.Sample(bone,octants[octant]);var expected=MortarAssets.Frames[octant+1][bone];
                    Check(Vector3.Distance(sampled.P,expected.P)<0.0001f && Quaternion.Angle(sampled.Q,expected.Q)<0.1f,$"Mortar directional sample {octant}/{bone}"); }
                // Two directions just above and just below left, the first octant, with y = ±1e-5.
                // Their samples must match within the same tolerances, so any seam in the blend at
                // that direction fails.
                var a=MortarAssets.Sample(bone,new Vector2(-1,1e-5f).normalized);var c=MortarAssets.Sample(bone,new Vector2(-1,-1e-5f).normalized);
                Check(Vector3.Distance(a.P,c.P)<0.0001f && Quaternion.Angle(a.Q,c.Q)<0.1f,$"Mortar circular blend continuity {bone}");
            }
            Check(mortarItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon, "Mortar must be a two-handed tool");
            // Writes to the prefab's own item data, and the next check then removes the key again.
            mortarItem.m_customData[MortarRegistry.SlotKey]="HerbSmoking_RawBlack";
            Check(MortarRegistry.Contents(mortarItem)=="HerbSmoking_RawBlack"&&MortarRegistry.RawToGround("HerbSmoking_RawBlack")=="HerbSmoking_CuredBlack","Mortar slot/refining mapping");
            mortarItem.m_customData.Remove(MortarRegistry.SlotKey);
            // Every smoke name must resolve, by its stable hash, to a SmokeEffect instance.
            foreach (var name in StatusRegistry.Names) Check(db.GetStatusEffect(name.GetStableHashCode()) is SmokeEffect, $"Smoke effect missing: {name}");
            Report(context, "PASS herb_validate: identities, vanilla isolation, mortar refining, cultivation costs, vegetation and effects.");
        } catch (Exception ex) { Report(context, "FAIL herb_validate: " + ex.Message); }
    }

    public override void Run(string[] args, Terminal context) {
        var player = Player.m_localPlayer;
        // Requires a local player, a host role, no connected peers and the debug setting, because
        // the test replaces live player state.
        if (player == null || !ZNet.instance.IsServer() || ZNet.instance.GetPeerConnections() != 0 || !Plugin.Settings.DebugCommands.Value) {
            context.AddString("herb_test requires a local world with no connected peers and enabled debug commands."); return;
        }
        // Reflection on Humanoid's private inventory field is used to swap the player's inventory
        // in and back out.
        var inventoryField = AccessTools.Field(typeof(Humanoid), "m_inventory");
        var original = player.GetInventory();
        var effects = player.GetSEMan();
        // Snapshots every active effect in AllNames with its elapsed m_time, so the finally block
        // can restore it with the same remaining time.
        var savedEffects = StatusRegistry.AllNames.Select(n => effects.GetStatusEffect(n.GetStableHashCode())).Where(e => e != null)
            .Select(e => (e, (float)AccessTools.Field(typeof(StatusEffect), "m_time").GetValue(e))).ToArray();
        // 8 x 4 gives 32 slots, enough for the eleven items granted below.
        var testInventory = new Inventory("Herb regression", null, 8, 4);
        // Records the instance IDs of existing drops, so the cleanup removes only drops spawned
        // during the test.
        var previousDrops = UnityEngine.Object.FindObjectsByType<ItemDrop>(UnityEngine.FindObjectsSortMode.None).Select(d => d.GetInstanceID()).ToHashSet();
        try {
            inventoryField.SetValue(player, testInventory);
            // Clears the smoke effects so tier and stacking checks start from none.
            foreach (var name in StatusRegistry.AllNames) effects.RemoveStatusEffect(name.GetStableHashCode(), true);
            var db = ObjectDB.instance;
            foreach (var item in Items) Check(testInventory.AddItem(db.GetItemPrefab(item), 2), $"Test grant: {item}");
            // Saves the inventory to bytes and loads them into a fresh inventory, the same path a
            // save and reload would take.
            var package = new ZPackage(); testInventory.Save(package);
            var loaded = new Inventory("Herb roundtrip", null, 8, 4); loaded.Load(new ZPackage(package.GetArray()));
            // The expected total per prefab is 1 for the pipe and the mortar and 2 for every other
            // item.
            Check(Items.All(n => loaded.GetAllItems().Where(i => i.m_dropPrefab.name == n).Sum(i => i.m_stack) == (n == "HerbSmoking_WoodenPipe" || n == "HerbSmoking_MortarAndPestle" ? 1 : 2)), "Inventory serialization roundtrip");
            Report(context, "PASS inventory: all eleven prefab identities and stacks survive serialization.");

            // Clears the inventory so GetAllItems()[0] below is the pipe.
            testInventory.RemoveAll(); Check(testInventory.AddItem(db.GetItemPrefab("HerbSmoking_WoodenPipe"), 1), "Pipe grant");
            var pipe = testInventory.GetAllItems()[0];
            player.UseItem(null, pipe, false); // empty pipe: no consumption and no effect
            Check(testInventory.ContainsItem(pipe) && !StatusRegistry.Names.Any(n => effects.HaveStatusEffect(n.GetStableHashCode())), "Empty pipe must not consume/apply");
            // Loop i = 0, 1, 2 pairs Items[6 + i] with Names[i]. The expectations below treat 0 as
            // Skog, 1 as Myr and 2 as Mist.
            for (int i = 0; i < 3; i++) {
                var fuel = Items[6 + i];
                Check(testInventory.AddItem(db.GetItemPrefab(fuel), 2), "Fuel grant");
                StatusRegistry.Apply(effects, db.GetStatusEffect(StatusRegistry.Names[i].GetStableHashCode()));
                // Advances the effect by 10 seconds so the time reset checked after the second
                // apply can be seen.
                var status = effects.GetStatusEffect(StatusRegistry.Names[i].GetStableHashCode()); Check(status != null, "Hotbar smoke application"); status.UpdateStatusEffect(10f);
                StatusRegistry.Apply(effects, db.GetStatusEffect(StatusRegistry.Names[i].GetStableHashCode()));
                Check(status == effects.GetStatusEffect(status.NameHash()), "Repeated smoke must reuse effect instance");
                Check((float)AccessTools.Field(typeof(StatusEffect), "m_time").GetValue(status) == 0, "Repeated smoke must reset time");
                // Exactly one tier may be active, so applying tier i must have removed the tier
                // applied in the previous pass.
                Check(StatusRegistry.Names.Count(n => effects.HaveStatusEffect(n.GetStableHashCode())) == 1, "Tier exclusion");
                Check(testInventory.ContainsItem(pipe), "Pipe remains reusable");
                var se = (SmokeEffect)status;
                var config = Plugin.Settings;
                // Regeneration values are 1 plus a config bonus. For i = 0, stamina is 1 +
                // SkogStaminaRegen, eitr is 1 and speed is SkogMovementSpeed. For i = 2, stamina
                // and eitr both take Mist bonuses.
                float expectedStamina = 1f + (i == 2 ? config.MistStaminaRegen.Value : i == 0 ? config.SkogStaminaRegen.Value : 0f);
                float expectedEitr = 1f + (i == 2 ? config.MistEitrRegen.Value : 0f);
                float expectedSpeed = i == 0 ? config.SkogMovementSpeed.Value : 0f;
                float expectedHealth = i == 2 ? config.MistHealthRegen.Value : i == 1 ? config.MyrHealthRegen.Value : 0f;
                Check(Math.Abs(se.m_staminaRegenMultiplier - expectedStamina) < 0.0001f, "Stamina regeneration bonus");
                Check(Math.Abs(se.m_eitrRegenMultiplier - expectedEitr) < 0.0001f, "Eitr regeneration bonus");
                // Health multiplier stays at 1 because tier healing comes as a fixed amount per
                // tick, checked two lines down.
                Check(Math.Abs(se.m_healthRegenMultiplier - 1f) < 0.0001f, "No unintended multiplicative health regeneration");
                Check(Math.Abs(se.m_speedModifier - expectedSpeed) < 0.0001f, "Movement-speed bonus");
                Check(Math.Abs(se.HealingPerTick - expectedHealth) < 0.0001f, "Fixed food-style healing per tick");
                float expectedDuration = i == 0 ? config.SkogDuration.Value : i == 1 ? config.MyrDuration.Value : config.MistDuration.Value;
                // Two applies must give exactly twice the configured duration. For example, 300
                // becomes 600, compared with exact float equality.
                Check(se.m_ttl == expectedDuration * 2f, "Repeated smoke adds one configured duration");
            }
            // Mist is active after the loop, so this checks that applying Skog removes it.
            StatusRegistry.Apply(effects, db.GetStatusEffect("SkogSmoke".GetStableHashCode()));
            Check(effects.HaveStatusEffect("SkogSmoke".GetStableHashCode()) && !effects.HaveStatusEffect("MistSmoke".GetStableHashCode()), "Lower tier replaces higher tier");
            // Four more applies on top of the first give five doses, so the ttl is 5 x
            // SkogDuration.
            for (int i = 1; i < 5; i++) StatusRegistry.Apply(effects, db.GetStatusEffect("SkogSmoke".GetStableHashCode()));
            var capped = (SmokeEffect)effects.GetStatusEffect("SkogSmoke".GetStableHashCode());
            Check(capped.Doses == 5 && capped.m_ttl == Plugin.Settings.SkogDuration.Value * 5f, "Smoke duration caps at five doses");
            // A sixth apply must leave doses at 5 and the ttl unchanged. `capped` still holds the
            // same instance, so its fields show the result.
            StatusRegistry.Apply(effects, db.GetStatusEffect("SkogSmoke".GetStableHashCode()));
            Check(capped.Doses == 5 && capped.m_ttl == Plugin.Settings.SkogDuration.Value * 5f, "Further smoking must refresh the capped positive effect without a penalty");
            Check(!StatusRegistry.IsOverdosed(effects), "Smoking must never apply an overdose penalty");
            Report(context, $"PASS smoke status: positive-only strain buffs, five-duration cap, penalty-free refresh, and tier exclusion.");

            // Two-handed mortar inventory state is owned by the item and must survive serialization.
            Check(testInventory.AddItem(db.GetItemPrefab("HerbSmoking_MortarAndPestle"), 1), "Mortar grant");
            // The inventory also holds the pipe and fuel at this point, so the mortar is looked up
            // by prefab name.
            var mortar = testInventory.GetAllItems().First(i => i.m_dropPrefab.name == "HerbSmoking_MortarAndPestle");
            // Stores the ingredient in the item's custom data, which must survive the save and
            // load below.
            mortar.m_customData[MortarRegistry.SlotKey] = "HerbSmoking_RawMist";
            var inventoryPackage = new ZPackage(); testInventory.Save(inventoryPackage);
            var mortarRoundtrip = new Inventory("Mortar roundtrip", null, 8, 4);
            mortarRoundtrip.Load(new ZPackage(inventoryPackage.GetArray()));
            var restoredMortar = mortarRoundtrip.GetAllItems().First(i => i.m_dropPrefab.name == "HerbSmoking_MortarAndPestle");
            Check(MortarRegistry.Contents(restoredMortar) == "HerbSmoking_RawMist", "Mortar ingredient slot serialization");
            Check(MortarRegistry.RawToGround("HerbSmoking_RawMist") == "HerbSmoking_CuredMist", "Mortar output mapping");
            Check(MortarRegistry.RawToSeed("HerbSmoking_RawBlack") == "HerbSmoking_SeedBlack" && MortarRegistry.RawToSeed("HerbSmoking_RawSwamp") == "HerbSmoking_SeedSwamp" && MortarRegistry.RawToSeed("HerbSmoking_RawMist") == "HerbSmoking_SeedMist", "Mortar bonus-seed mapping");
            // The cursor is 80 units along x from the centre. A move of (10,0) there is radial,
            // and a move of (0,10) is tangential.
            var mortarCenter = new Vector2(80f,0f);
            float eastProgress = MortarRegistry.GrindingProgress(mortarCenter,new Vector2(10f,0f));
            float circularProgress = MortarRegistry.GrindingProgress(mortarCenter,new Vector2(0f,10f));
            Check(eastProgress>0f,"Mortar must accept non-circular mouse movement");
            // Tangential motion must yield more than 2.5 times the radial progress.
            Check(circularProgress>eastProgress*2.5f,"Mortar must reward circular mouse movement");
            // A cursor at 123 units gives zero, so the accepted radius includes 80 but not 123.
            Check(MortarRegistry.GrindingProgress(new Vector2(123f,0f),new Vector2(0f,10f))==0f,"Mortar must ignore movement outside its UI circle");
            // The sign gives the turning direction: (0,10) at this point gives close to +1, and
            // (0,-10) gives close to -1.
            Check(MortarRegistry.MovementCircularity(mortarCenter,new Vector2(0,10))>0.99f && MortarRegistry.MovementCircularity(mortarCenter,new Vector2(0,-10))<-0.99f,"Mortar quality must preserve rotation direction");
            // With the other arguments fixed at 0.72 and 0.35, a value of 0.89 gives 0, and values
            // of 0.90 or 0.901 give close to 0.35. The threshold is therefore 0.90, inclusive.
            Check(MortarRegistry.SeedChance(0.89f,0.72f,0.35f)==0f && MortarRegistry.SeedChance(0.90f,0.72f,0.35f)>0.349f && MortarRegistry.SeedChance(0.901f,0.72f,0.35f)>0.349f,"Mortar seed reward requires quality of at least 90%");
            Report(context, "PASS mortar: ingredient slot survives inventory serialization and maps to the correct ground herb.");

            Report(context, "PASS herb_test complete (local regression; interactive UI and remote peers require separate tests).");
        } catch (Exception ex) { Report(context, "FAIL herb_test: " + ex); } finally {
            // Restores the player's real inventory; the test inventory and its items are dropped.
            inventoryField.SetValue(player, original);
            // Removes any smoke the test left behind before the snapshot is reapplied.
            foreach (var name in StatusRegistry.AllNames) effects.RemoveStatusEffect(name.GetStableHashCode(), true);
            foreach (var (status, time) in savedEffects) {
                // Re-adds each saved effect and restores its elapsed time. If AddStatusEffect
                // returns null, that effect is skipped.
                var restored = effects.AddStatusEffect(status, false); if (restored != null) AccessTools.Field(typeof(StatusEffect), "m_time").SetValue(restored, time);
            }
            // Destroys only mod drops that were not in the scene before the test began.
            foreach (var extra in UnityEngine.Object.FindObjectsByType<ItemDrop>(UnityEngine.FindObjectsSortMode.None))
                if (!previousDrops.Contains(extra.GetInstanceID()) && extra.m_itemData.m_dropPrefab?.name.StartsWith("HerbSmoking_") == true)
                    ZNetScene.instance.Destroy(extra.gameObject);
        }
    }
}
