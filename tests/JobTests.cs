/*
 * Drives the mod through one shared running session, typing the same console commands and colon
 * directives a player would, then checking printed output, inventory counts, registered content
 * and player state. Every fact except the self-test begins with Reset, so each starts with default
 * settings, an empty bag and full health at a chosen spot. The session outlives each fact, so no
 * fact can rely on what another left behind. Grind and Smoke turn the mortar and pipe jobs into
 * reusable steps, and RuleTests calls Grind too. The self-test fact runs the start as a separate
 * dotnet process, so it never touches the shared session.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static HerbSmokingTests.World;

namespace HerbSmokingTests;

/// <summary>One test a job of the mod, driven as a player drives the start.</summary>
public class JobTests
{
    [Fact]
    public void Load_BindsSettingsTextsCommandsPatchesAndContent()
    {
        Reset();
        // The path is relative to the working directory. The World session deletes this same file
        // before its first start, so what is read here was written during this run.
        string cfg = File.ReadAllText(Path.Combine("BepInEx", "config", "local.valheim.herbsmoking.cfg"));
        foreach (string section in new[] { "[World]", "[Development]", "[Effects]", "[Mortar]", "[Recipes]", "[Visuals]" }) Assert.Contains(section, cfg);
        Assert.Contains("Skog duration seconds = 300", cfg);
        // The range text shows the duration setting was bound with bounds 1 to 86400.
        Assert.Contains("From 1 to 86400", cfg);
        Assert.Equal("Runed Pipe", Localization.instance.Localize("$herbsmoking_pipe"));
        foreach (string command in new[] { "herb_give", "herb_setup", "herb_test", "herb_validate", "herb_pose_trace", "herb_spawn_bush", "herb_retrofit", "herb_bush_count", "herb_grow" })
            Assert.True(Terminal.commands.ContainsKey(command), command);
        // Looking the method up by name and asking Harmony for its patch info shows that at least
        // one prefix is attached to Pickable.RPC_Pick.
        Assert.NotEmpty(HarmonyLib.Harmony.GetPatchInfo(AccessToolsMethod(typeof(Pickable), "RPC_Pick")).Prefixes);
        // Eleven items carry the HerbSmoking_ prefix, the same count the herb_validate output
        // reports.
        Assert.Equal(11, ObjectDB.instance.m_items.Count(i => i.name.StartsWith("HerbSmoking_")));
    }

    private static System.Reflection.MethodBase AccessToolsMethod(Type type, string name) => HarmonyLib.AccessTools.Method(type, name);

    [Fact]
    public void ItemsAndRecipes_ValidateAndLiveCost()
    {
        Reset();
        // herb_validate is run twice, so it can be repeated, and both its PASS line and its item
        // count line must appear.
        Assert.Contains("PASS herb_validate", Run("herb_validate"));
        Assert.Contains("Items: all 11 registered.", Run("herb_validate"));
        // Single fails if the pipe has no recipe or more than one. The recipe object is held so
        // the check below sees a change made to this same instance.
        Recipe pipe = ObjectDB.instance.m_recipes.Single(r => r.m_item?.name == "HerbSmoking_WoodenPipe");
        Assert.Equal("piece_workbench", pipe.m_craftingStation.name);
        // Settings change through ':config Section | Key | Value'. The resin amount on the recipe
        // fetched earlier must become 7, so cost changes reach an existing recipe without a
        // restart.
        Run(":config Recipes | Pipe resin cost | 7");
        Assert.Equal(7, pipe.m_resources.Single(r => r.m_resItem.name == "Resin").m_amount);
        // The seed prefab's shared name token localizes to Skog Seeds, which ties seed_black to
        // the Skog herb.
        Assert.Equal("Skog Seeds", Localization.instance.Localize(ObjectDB.instance.GetItemPrefab("HerbSmoking_SeedBlack").GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
        // A dropped ground herb's motes stay on the herb, not at the attach point.
        Vector3 anchor = ObjectDB.instance.GetItemPrefab("HerbSmoking_CuredBlack").GetComponentInChildren<ValheimHerbSmoking.HerbMoteCloud>(true).transform.localPosition;
        // A zero camera offset leaves the prefab's local anchor as the only expected position. The
        // item is given, dragged from the open inventory to screen point 1900,1000, and given half
        // a second before the check.
        Run(":config Visuals | Bud particle camera offset | 0", "herb_give ground_black", ":inventory open", ":drag HerbSmoking_CuredBlack 1900 1000", ":inventory close", ":wait 0.5");
        // Single fails unless exactly one mote cloud sits under a CuredBlack item drop.
        Transform cloud = UnityEngine.Object.FindObjectsOfType<ValheimHerbSmoking.HerbMoteCloud>().Single(c => c.GetComponentInParent<ItemDrop>()?.name.StartsWith("HerbSmoking_CuredBlack") == true).transform;
        // The cloud must lie within a millimetre of the anchor transformed by its parent.
        Assert.InRange(Vector3.Distance(cloud.position, cloud.parent.TransformPoint(anchor)), 0f, 0.001f);
    }

    [Fact]
    public void HerbBush_PicksTwoBudsAndRegrows()
    {
        // The player starts at x 100, z 0 and then stands at 100,3, and the search keeps only a
        // grown Myr bush within 5 units of them.
        Reset(100f, 0f);
        Run("herb_spawn_bush myr", ":goto 100 3");
        var bush = UnityEngine.Object.FindObjectsOfType<Pickable>().Single(p => p.name.StartsWith("HerbSmoking_PlantMyr_Grown") && Vector3.Distance(p.transform.position, LocalPlayer.transform.position) < 5f);
        Assert.NotEmpty(ValheimHerbSmoking.BudAssets.FindBushBudMeshes(bush.gameObject));
        // At least one renderer of the Myr bush uses the swamp foliage texture.
        Assert.Contains(bush.GetComponentsInChildren<Renderer>(true), r => r.sharedMaterial?.mainTexture?.name == "HerbFoliage_swamp_d");
        Assert.NotEmpty(bush.GetComponentsInChildren<ValheimHerbSmoking.HerbMoteCloud>(true));
        // One pick of a grown bush gives exactly two RawSwamp, and a second pick at once adds
        // nothing.
        Run(":pick");
        Assert.Equal(2, Count("HerbSmoking_RawSwamp"));
        Run(":pick");
        Assert.Equal(2, Count("HerbSmoking_RawSwamp"));
        // After 21000 waited the bush still gives nothing. After 700 more, 21700 in all, a pick
        // takes the count from 2 to 4, so the regrow time falls within that window.
        Run(":wait 21000", ":pick");
        Assert.Equal(2, Count("HerbSmoking_RawSwamp"));
        Run(":wait 700", ":pick");
        Assert.Equal(4, Count("HerbSmoking_RawSwamp"));
    }

    [Fact]
    public void Cultivation_SeedGrowsInItsBiomeOnly()
    {
        Reset(1500f, 300f);
        // Two seeds are given so one is left after the first planting. The Cultivator comes from
        // the game's ObjectDB.
        Run("herb_give seed_black 2");
        LocalPlayer.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Cultivator"), 1);
        // Tilling and then placing the sapling costs one seed, leaving 1.
        Run(":use Cultivator", ":build cultivate", ":build HerbSmoking_PlantSkog");
        Assert.Equal(1, Count("HerbSmoking_SeedBlack"));
        // herb_grow 10 reports that it forced one plant, and exactly one grown Skog pickable must
        // then stand within 5 units.
        Assert.Contains("Forced 1", Run("herb_grow 10"));
        Assert.Single(UnityEngine.Object.FindObjectsOfType<Pickable>(), p => p.name.StartsWith("HerbSmoking_PlantSkog_Grown") && Vector3.Distance(p.transform.position, LocalPlayer.transform.position) < 5f);
        // Meadows soil: the sapling stays put past its grow time.
        Run(":goto 200 300", ":build cultivate", ":build HerbSmoking_PlantSkog", ":wait 6000");
        // Exactly one Plant, the unmatured sapling, is within 5 units after 6000 waited.
        Assert.Single(UnityEngine.Object.FindObjectsOfType<Plant>(), p => Vector3.Distance(p.transform.position, LocalPlayer.transform.position) < 5f);
    }

    [Fact]
    public void WildHerbs_RetrofitOncePerZoneAndCount()
    {
        Reset();
        // With a chance of 1, one waited at 1500,-1500 lets that zone place its wild herbs before
        // counting.
        Run(":config World | Wild plant chance | 1", ":goto 1500 -1500", ":wait 1");
        string first = Run("herb_bush_count");
        // [1-9] needs a first digit that is not zero, meaning at least one Black Forest bush.
        Assert.Matches(@"Black Forest [1-9]", first);
        Run("herb_retrofit", ":wait 2");
        // Retrofitting a zone that already has herbs must leave the count unchanged, so no zone is
        // filled twice.
        Assert.Equal(first, Run("herb_bush_count"));
        Run(":config World | Wild plant chance | 0", ":goto 5500 0", ":wait 1");
        Assert.Contains("Mistlands 0", Run("herb_bush_count"));
        // With the chance at 0, the zone at 5500,0 gets no Mistlands herbs, and the game's
        // vegetation entry for them is disabled.
        Assert.False(ZoneSystem.instance.m_vegetation.Single(v => v.m_prefab.name == "HerbSmoking_PlantMist_Wild").m_enable);
        // Zones seen while wild herbs were off are retrofitted once they are on.
        Run(":config World | Wild plant chance | 1", "herb_retrofit", ":wait 2");
        Assert.Matches(@"Mistlands [1-9]", Run("herb_bush_count"));
    }

    [Fact]
    public void Mortar_LoadGrindAndCollect()
    {
        Reset();
        // The mortar is given and used, then a raw bud is dragged onto screen point 111,237, after
        // which the tooltip shows the bud in the slot.
        Run("herb_give mortar", "herb_give raw_black 2", ":use HerbSmoking_MortarAndPestle", ":inventory open", ":drag HerbSmoking_RawBlack 111 237");
        Assert.Contains("Slot: Skog Buds", Run(":tooltip HerbSmoking_MortarAndPestle"));
        // Clicking that point leaves both buds in the bag and attaches the pestle model to the
        // player.
        Run(":click 111 237");
        Assert.Equal(2, Count("HerbSmoking_RawBlack"));
        Assert.NotNull(LocalPlayer.transform.Find("AuthoredPestle"));
        // A right-click on the bud then loads one, dropping the count to 1.
        Run(":rightclick HerbSmoking_RawBlack");
        Assert.Equal(1, Count("HerbSmoking_RawBlack"));
        Assert.Contains("Slot: Skog Buds", Run(":tooltip HerbSmoking_MortarAndPestle"));
        // Closing the inventory and pressing attack starts grinding. 60 moves are too few to
        // finish, and Escape prints a paused message.
        Run(":inventory close", ":press attack");
        Grind(60);
        Assert.Contains("paused", Run(":key Escape"));
        Run(":inventory open");
        // Once grinding has started, neither a shift right-click on the mortar nor a click on the
        // slot gives the bud back, and the bag still holds 1.
        Assert.Contains("already been ground", Run(":rightclick HerbSmoking_MortarAndPestle shift"));
        Assert.Contains("already been ground", Run(":click 111 237"));
        Assert.Equal(1, Count("HerbSmoking_RawBlack"));
        Run(":inventory close", ":press attack");
        // Resuming needs another attack press. 100 moves in all still give nothing, and up to 200
        // more finish the bud into 2 cured buds and 1 seed, emptying the slot.
        Grind(40);
        Assert.Equal(0, Count("HerbSmoking_CuredBlack"));
        Grind(200);
        Assert.Equal(2, Count("HerbSmoking_CuredBlack"));
        Assert.Equal(1, Count("HerbSmoking_SeedBlack"));
        Assert.Contains("Slot: Empty", Run(":tooltip HerbSmoking_MortarAndPestle"));
    }

    /// <summary>
    /// Circles the pestle until the bud is used up: each move is tangent to the ring at the
    /// cursor's angle, 30 units long times speed. Returns what the moves printed.
    /// </summary>
    internal static string Grind(int moves, float speed = 1f)
    {
        // The loop ends after the requested moves, or as soon as the mortar's custom data loses
        // the slot key, so no move is sent after a finish or a ruin. Item throws if there is no
        // mortar in the bag.
        string output = "";
        for (int i = 0; i < moves && Item("HerbSmoking_MortarAndPestle").m_customData.ContainsKey(ValheimHerbSmoking.MortarRegistry.SlotKey); i++)
        {
            // Each step advances the angle by 30 times speed over 106 radians, about 0.283 at
            // speed 1, so one turn takes about 22 moves. The first move, at minus a quarter turn,
            // is (30/11, 0), about (2.73, 0) at speed 1.
            float angle = -Mathf.PI / 2f + i * 30f * speed / 106f;
            // Invariant formatting keeps a dot as the decimal separator whatever the culture.
            output += Run(FormattableString.Invariant($":mouse {-Mathf.Sin(angle) * 30f * speed / 11f} {-Mathf.Cos(angle) * 30f * speed / 11f} 1"));
        }
        return output;
    }

    [Fact]
    public void Pipe_LoadSmokeAndEject()
    {
        Reset();
        // Loading one CuredBlack and lighting the pipe forces walking and attaches the pipe model
        // within 0.1 waited.
        Run("herb_give cured_black 2", "herb_give pipe", ":use HerbSmoking_CuredBlack", ":use HerbSmoking_WoodenPipe", ":wait 0.1");
        Assert.True(LocalPlayer.GetWalk());
        Assert.NotNull(LocalPlayer.transform.Find("AuthoredPipe"));
        // After five more waited the smoke is over: walking is released, one of five uses is
        // spent, durability tracks uses at 4/5 = 0.8, the tooltip shows the same, and SkogSmoke is
        // active.
        Run(":wait 5");
        Assert.False(LocalPlayer.GetWalk());
        var pipe = Item("HerbSmoking_WoodenPipe");
        Assert.Equal(4, ValheimHerbSmoking.PipeRegistry.Uses(pipe));
        Assert.Equal(0.8f, pipe.GetDurabilityPercentage(), 3);
        Assert.Contains("4/5 uses (80%)", Run(":tooltip HerbSmoking_WoodenPipe"));
        Assert.True(LocalPlayer.GetSEMan().HaveStatusEffect("SkogSmoke".GetStableHashCode()));
        // After 3 more waited, the last bud tops the 4-use pipe back up to 5, leaving none in the
        // bag. Ejecting with a shift right-click then returns one bud, so the count is 1 and the
        // pipe is empty.
        Run(":wait 3", ":use HerbSmoking_CuredBlack", ":inventory open", ":rightclick HerbSmoking_WoodenPipe shift");
        Assert.Equal(1, Count("HerbSmoking_CuredBlack"));
        Assert.Equal(0, ValheimHerbSmoking.PipeRegistry.Uses(pipe));
    }

    [Fact]
    public void SmokeEffects_PoisonResistanceHealingAndReplacement()
    {
        Reset();
        Run(":hit poison 20");
        // This baseline is the damage from a 20 poison hit with no smoke. It is measured before a
        // second Reset restores full health.
        float plain = LocalPlayer.GetMaxHealth() - LocalPlayer.GetHealth();
        Reset();
        Smoke("cured_swamp");
        Run(":hit poison 20");
        // After smoking Myr, the same hit costs 0.75 of the baseline, which is 25% poison
        // resistance at default settings.
        Assert.Equal(plain * 0.75f, LocalPlayer.GetMaxHealth() - LocalPlayer.GetHealth(), 2);
        Smoke("cured_mist");
        // Smoking Mist replaces the Myr effect instead of adding to it.
        Assert.False(LocalPlayer.GetSEMan().HaveStatusEffect("MyrSmoke".GetStableHashCode()));
        float before = LocalPlayer.GetHealth();
        Run(":wait 10");
        // Over the 10 waited, health rises by exactly 2, to two decimal places.
        Assert.Equal(before + 2f, LocalPlayer.GetHealth(), 2);
    }

    internal static void Smoke(string herb)
    {
        // Any herb name other than the two listed loads CuredBlack, while the herb_give line still
        // uses the name given.
        var prefab = herb switch { "cured_swamp" => "HerbSmoking_CuredSwamp", "cured_mist" => "HerbSmoking_CuredMist", _ => "HerbSmoking_CuredBlack" };
        // A pipe is given only when the bag has none, so repeated calls reuse one pipe.
        if (Count("HerbSmoking_WoodenPipe") == 0) Run("herb_give pipe");
        // Seven waited outlasts the smoke, which in Pipe_LoadSmokeAndEject has ended by 5.1
        // seconds.
        Run($"herb_give {herb}", $":use {prefab}", ":use HerbSmoking_WoodenPipe", ":wait 7");
    }

    [Fact]
    public void Tooltips_EffectsFromSettingsAndNoCombatLines()
    {
        Reset();
        // The Myr healing setting changes after the items are given, so the tooltip must read the
        // setting when it is built.
        Run("herb_give cured_swamp", "herb_give cured_black", "herb_give pipe", ":config Effects | Myr healing per tick | 6");
        Assert.Contains("6 hp/tick", Run(":tooltip HerbSmoking_CuredSwamp"));
        Assert.Contains("Movement speed: <color=orange>+5%", Run(":tooltip HerbSmoking_CuredBlack"));
        string pipe = Run(":tooltip HerbSmoking_WoodenPipe");
        // The pipe tooltip shows its empty charge but none of the game's durability or handedness
        // lines. The mortar tooltip likewise leaves out handedness and damage.
        Assert.Contains("Empty", pipe);
        Assert.DoesNotContain("Durability", pipe);
        Assert.DoesNotContain("handed", pipe);
        // Run returns the output of both lines, so herb_give's own text is part of what is
        // searched.
        string mortar = Run("herb_give mortar", ":tooltip HerbSmoking_MortarAndPestle");
        Assert.Contains("Slot: Empty", mortar);
        Assert.DoesNotContain("handed", mortar);
        Assert.DoesNotContain("Damage", mortar);
    }

    [Fact]
    public void DebugCommands_RefusedWhenDisabled()
    {
        Reset();
        // With debug commands off, each gated command prints a refusal and does nothing, as the
        // pipe count of 0 shows. Retrofit and the self-test print a 'requires' notice instead.
        Run(":config Development | Enable debug console commands | false");
        Assert.Contains("disabled", Run("herb_give pipe"));
        Assert.Contains("disabled", Run("herb_setup"));
        Assert.Contains("disabled", Run("herb_spawn_bush"));
        Assert.Contains("disabled", Run("herb_grow"));
        Assert.Contains("requires enabled debug commands", Run("herb_retrofit"));
        Assert.Contains("requires", Run("herb_test"));
        Assert.Equal(0, Count("HerbSmoking_WoodenPipe"));
        Run(":config Development | Enable debug console commands | true");
        // Turning the setting back on takes effect at once.
        Assert.Contains("Gave 1", Run("herb_give pipe"));
        Assert.Contains("Pipe pose trace: True", Run("herb_pose_trace"));
        Run("herb_pose_trace");
    }

    [Fact]
    public void Checks_SelfTestFlagRunsAllChecks()
    {
        // The start assembly is expected beside the test binaries. A fresh temporary folder
        // becomes its working directory, so the only config it reads is one that enables debug
        // commands.
        string start = Path.Combine(AppContext.BaseDirectory, "HerbSmokingStart.dll");
        string folder = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "local.valheim.herbsmoking.cfg"), "[Development]\nEnable debug console commands = true\n");
        // Standard input carries one wait directive and is then closed to end input. Output is
        // read to its end before WaitForExit, so a full output pipe cannot stall the child.
        var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{start}\" -herbsmoking-selftest") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true });
        process.StandardInput.WriteLine(":wait 60");
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // The three PASS lines, with no FAIL anywhere, show that the self-test ran its checks.
        Assert.Contains("PASS herb_validate", output);
        Assert.Contains("PASS herb_test complete", output);
        Assert.Contains("PASS animated pipe", output);
        Assert.DoesNotContain("FAIL", output);
    }
}
