/*
 * Pins the rules the jobs depend on: MortarRegistry's progress and seed formulas, PipeRegistry's
 * reading of custom data, StatusRegistry's dose stacking, setting ranges, the harvest amount and
 * debug command arguments. The static formulas are called directly with chosen numbers. Everything
 * else runs through the shared session with Run after Reset, and the stroke tests reuse
 * JobTests.Grind. Most facts check refusals and edge cases as well as the expected outcome.
 */
using System;
using System.Linq;
using UnityEngine;
using ValheimHerbSmoking;
using Xunit;
using static HerbSmokingTests.World;

namespace HerbSmokingTests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void Mortar_ProgressSeedChanceAndRuinedGrind()
    {
        // Progress: nothing outside the circle or for window jumps; round strokes earn more than straight ones.
        Assert.Equal(0f, MortarRegistry.GrindingProgress(new Vector2(123f, 0f), new Vector2(0f, 10f)));
        // From (80,0), a jump of 81 earns nothing. A 20-unit move along the tangent earns 0.22,
        // while the same length pointing outward earns 0.08.
        Assert.Equal(0f, MortarRegistry.GrindingProgress(new Vector2(80f, 0f), new Vector2(0f, 81f)));
        Assert.Equal(0.22f, MortarRegistry.GrindingProgress(new Vector2(80f, 0f), new Vector2(0f, 20f)), 4);
        Assert.Equal(0.08f, MortarRegistry.GrindingProgress(new Vector2(80f, 0f), new Vector2(20f, 0f)), 4);
        // Seed chance: all or nothing at a threshold that never falls below 0.9.
        Assert.Equal(0f, MortarRegistry.SeedChance(0.89f, 0.5f, 1f));
        // The third argument is returned, capped at 1, once the first reaches the larger of the
        // second and 0.9. So 0.89 fails even against 0.5, 0.9 returns 0.35, and 3 becomes 1.
        Assert.Equal(0.35f, MortarRegistry.SeedChance(0.9f, 0.5f, 0.35f));
        Assert.Equal(1f, MortarRegistry.SeedChance(1f, 0.9f, 3f));

        // Back-and-forth strokes ruin the bud: it is used up and nothing comes out.
        Reset();
        Run("herb_give mortar", "herb_give raw_swamp", ":use HerbSmoking_MortarAndPestle", ":inventory open", ":rightclick HerbSmoking_RawSwamp", ":inventory close", ":press attack");
        string output = "";
        // Moves alternate between +2.7 and -2.7 in x, about the size of a Grind step at speed 1
        // but with no turn, until 'ruined' appears or 400 moves pass.
        for (int i = 0; i < 400 && !output.Contains("ruined"); i++) output += Run(i % 2 == 0 ? ":mouse 2.7 0 1" : ":mouse -2.7 0 1");
        Assert.Contains("ruined", output);
        // The ruined bud leaves no cured, raw or seed swamp item, and the mortar reports no
        // contents.
        Assert.Equal(0, Count("HerbSmoking_CuredSwamp") + Count("HerbSmoking_RawSwamp") + Count("HerbSmoking_SeedSwamp"));
        Assert.Null(MortarRegistry.Contents(Item("HerbSmoking_MortarAndPestle")));
    }

    [Theory]
    [InlineData(1.4f, 2, "Ground")]
    [InlineData(1.8f, 1, "Ground")]
    [InlineData(2f, 0, "ruined")]
    public void Mortar_StrokeSpeedDecidesQualityAndOutput(float speed, int ground, string message)
    {
        Reset();
        Run("herb_give mortar", "herb_give raw_black", ":use HerbSmoking_MortarAndPestle", ":inventory open", ":rightclick HerbSmoking_RawBlack", ":inventory close", ":press attack");
        // Faster circles lower the yield. Speed 1.4 still gives 2 and 1.8 gives 1, while at 2,
        // where each move is 60/11, about 5.45, the bud is ruined.
        Assert.Contains(message, JobTests.Grind(400, speed));
        Assert.Equal(ground, Count("HerbSmoking_CuredBlack"));
    }

    [Fact]
    public void Mortar_ControlsLimitedWhileGrindingAndEmptyMortarRefuses()
    {
        Reset();
        Run("herb_give mortar", ":use HerbSmoking_MortarAndPestle");
        // Attacking with an empty mortar only prints a refusal.
        Assert.Contains("The mortar is empty", Run(":press attack"));
        Run("herb_give raw_black", ":inventory open", ":rightclick HerbSmoking_RawBlack");
        // A second bud is given and right-clicked, and the occupied slot refuses it.
        Assert.Contains("already contains", Run("herb_give raw_black", ":rightclick HerbSmoking_RawBlack"));
        Run(":inventory close", ":press attack");
        // While grinding, the player is forced to walk, mouse look is blocked, and the block input
        // is ignored.
        Assert.True(LocalPlayer.GetWalk());
        Assert.True(MortarRegistry.BlocksMouseLook);
        Run(":press block");
        Assert.False(LocalPlayer.IsBlocking());
        JobTests.Grind(5);
        // Escape releases both walking and mouse look.
        Run(":key Escape");
        Assert.False(LocalPlayer.GetWalk());
        Assert.False(MortarRegistry.BlocksMouseLook);
        // A cancel keeps even a short start, so the bud stays locked in.
        Run(":inventory open");
        Assert.Contains("already been ground", Run(":rightclick HerbSmoking_MortarAndPestle shift"));
    }

    [Fact]
    public void Pipe_UsesParsingClampingRefillAndEject()
    {
        Reset();
        // Cloning the prefab's item data and clearing its custom data gives a pipe with no stored
        // state.
        var item = ObjectDB.instance.GetItemPrefab("HerbSmoking_WoodenPipe").GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_customData.Clear();
        Assert.Equal(0, PipeRegistry.Uses(item));
        item.m_customData[PipeRegistry.ChargeKey] = "MyrSmoke";
        // A known charge with no uses key counts as full, 5 uses.
        Assert.Equal(5, PipeRegistry.Uses(item));
        item.m_customData[PipeRegistry.UsesKey] = "9";
        // Stored uses are clamped: 9 reads as 5 and -2 as 0. At 0 the charge reads as null even
        // though its key is still set.
        Assert.Equal(5, PipeRegistry.Uses(item));
        item.m_customData[PipeRegistry.UsesKey] = "-2";
        Assert.Equal(0, PipeRegistry.Uses(item));
        Assert.Null(PipeRegistry.Charge(item));
        // Text that is not a number reads as 0, and an unknown charge name gives 0 uses even with
        // 3 stored.
        item.m_customData[PipeRegistry.UsesKey] = "x";
        Assert.Equal(0, PipeRegistry.Uses(item));
        item.m_customData[PipeRegistry.ChargeKey] = "Tobacco";
        item.m_customData[PipeRegistry.UsesKey] = "3";
        Assert.Equal(0, PipeRegistry.Uses(item));

        // With no pipe in the bag the herb is refused. After a pipe is given, the first use fills
        // it, taking the herbs from 3 to 2.
        Assert.Contains("No pipe needs refilling", Run("herb_give cured_mist 3", ":use HerbSmoking_CuredMist"));
        Run("herb_give pipe", ":use HerbSmoking_CuredMist");
        var pipe = Item("HerbSmoking_WoodenPipe");
        // A full pipe, in the bag or in the hand, takes no more herb.
        Assert.Contains("No pipe needs refilling", Run(":use HerbSmoking_CuredMist"));
        LocalPlayer.EquipItem(pipe);
        Assert.Contains("No pipe needs refilling", Run(":use HerbSmoking_CuredMist"));
        Assert.Equal(2, Count("HerbSmoking_CuredMist"));
        // One smoke spends a use. A pipe that is not full cannot be ejected, but one herb tops it
        // back up to 5.
        Run(":use HerbSmoking_WoodenPipe", ":wait 7");
        Assert.Equal(4, PipeRegistry.Uses(pipe));
        Run(":inventory open");
        Assert.Contains("Only a completely full pipe", Run(":rightclick HerbSmoking_WoodenPipe shift"));
        Run(":use HerbSmoking_CuredMist");
        Assert.Equal(5, PipeRegistry.Uses(pipe));
        Assert.Equal(1, Count("HerbSmoking_CuredMist"));
        // A full inventory keeps the charge in the pipe.
        LocalPlayer.GetInventory().RemoveItem(Item("HerbSmoking_CuredMist"));
        // The bag is filled with hoes until AddItem fails, so the eject has nowhere to put the
        // herb and the pipe keeps all 5 uses.
        while (LocalPlayer.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Hoe"), 1)) { }
        Assert.Contains("Make room", Run(":rightclick HerbSmoking_WoodenPipe shift"));
        Assert.Equal(5, PipeRegistry.Uses(pipe));
    }

    [Fact]
    public void Pipe_RunOrBlockCancelsWithoutCostAndControlsAreGated()
    {
        Reset();
        Run("herb_give cured_black", "herb_give pipe", ":use HerbSmoking_CuredBlack", ":use HerbSmoking_WoodenPipe", ":wait 0.5");
        // Half a second into smoking, a second use is refused, and pressing jump and then attack
        // starts no attack.
        Assert.Contains("not ready", Run(":use HerbSmoking_WoodenPipe"));
        Run(":press jump", ":press attack");
        Assert.False(LocalPlayer.InAttack());
        // Running cancels the smoke without spending a use, ends walking, and applies none of the
        // effects in StatusRegistry.Names. Blocking cancels in the same way.
        Run(":press run", ":wait 4");
        Assert.Equal(5, PipeRegistry.Uses(Item("HerbSmoking_WoodenPipe")));
        Assert.False(LocalPlayer.GetWalk());
        Assert.DoesNotContain(StatusRegistry.Names, n => LocalPlayer.GetSEMan().HaveStatusEffect(n.GetStableHashCode()));
        Run(":use HerbSmoking_WoodenPipe", ":wait 0.5", ":press block", ":wait 4");
        Assert.Equal(5, PipeRegistry.Uses(Item("HerbSmoking_WoodenPipe")));
    }

    [Fact]
    public void SmokeDoses_CapAtFiveRefreshAndReadSettingsWhenApplied()
    {
        Reset();
        var effects = LocalPlayer.GetSEMan();
        StatusEffect myr = ObjectDB.instance.GetStatusEffect("MyrSmoke".GetStableHashCode());
        StatusEffect skog = ObjectDB.instance.GetStatusEffect("SkogSmoke".GetStableHashCode());
        // Myr is applied before the settings change and Skog seven times after, so Skog's values
        // come from the new settings.
        StatusRegistry.Apply(effects, myr);
        Run(":config Effects | Skog duration seconds | 100", ":config Effects | Skog movement speed bonus | 0.2");
        for (int i = 0; i < 7; i++) StatusRegistry.Apply(effects, skog);
        var active = (SmokeEffect)effects.GetStatusEffect("SkogSmoke".GetStableHashCode());
        Assert.False(effects.HaveStatusEffect("MyrSmoke".GetStableHashCode()));
        // Doses stop at 5, and the time to live of 500 matches 5 doses of the 100-second duration.
        // Stamina regen keeps its 1.3, and Skog heals nothing.
        Assert.Equal(5, active.Doses);
        Assert.Equal(500f, active.m_ttl);
        Assert.Equal(0.2f, active.m_speedModifier, 4);
        Assert.Equal(1.3f, active.m_staminaRegenMultiplier, 4);
        Assert.Equal(0f, active.HealingPerTick);
        Run(":wait 2");
        // After 2 waited, the remaining time has dropped by 2, to one decimal place.
        Assert.Equal(2f, 500f - active.GetRemaningTime(), 1);
    }

    [Fact]
    public void Settings_RangesClampValues()
    {
        Reset();
        // Out-of-range values clamp to their bounds. Resin cost 0 becomes 1, a chance or
        // resistance of 3 becomes 1, and a duration of 0 becomes 1, while a seed threshold of 5 is
        // within its range and stays.
        Run(":config Recipes | Pipe resin cost | 0", ":config World | Wild plant chance | 3", ":config Effects | Myr duration seconds | 0", ":config Mortar | Seed quality threshold | 5", ":config Effects | Myr poison resistance | 3");
        Assert.Equal(1f, Plugin.Settings.MyrPoisonResistance.Value);
        Assert.Equal(1, Plugin.Settings.PipeResinCost.Value);
        Assert.Equal(1f, Plugin.Settings.WildChance.Value);
        Assert.Equal(1f, Plugin.Settings.MyrDuration.Value);
        Assert.Equal(5f, Plugin.Settings.GrindingSeedQuality.Value);
    }

    [Fact]
    public void Harvest_HerbBushesAlwaysGiveTwoOthersKeepTheirAmount()
    {
        Reset(300f, 0f);
        Run("herb_spawn_bush veilweed", "herb_spawn_bush", ":wait 0.2");
        var bushes = UnityEngine.Object.FindObjectsOfType<Pickable>().Where(p => Vector3.Distance(p.transform.position, LocalPlayer.transform.position) < 5f).ToArray();
        // The Mist bush near the player is picked directly with a bonus of 3.
        bushes.First(p => p.name.StartsWith("HerbSmoking_PlantMist")).RPC_Pick(0L, 3);
        // The herb bush gives 2 regardless of the bonus.
        Assert.Equal(2, Count("HerbSmoking_RawMist"));
        // A game BlueberryBush placed at the player keeps the usual rule: its amount plus the
        // bonus of 3.
        var berry = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("BlueberryBush"), LocalPlayer.transform.position, Quaternion.identity).GetComponent<Pickable>();
        berry.RPC_Pick(0L, 3);
        Assert.Equal(berry.m_amount + 3, Count("Blueberries"));
    }

    [Fact]
    public void DebugCommands_UsageAndArgumentRules()
    {
        Reset();
        Assert.Contains("Usage: herb_give", Run("herb_give"));
        Assert.Contains("Unknown herb item", Run("herb_give tobacco"));
        // A count of 99 is capped at 50, and an unreadable count falls back to 1.
        Run("herb_give raw_black 99", "herb_give raw_mist nine");
        Assert.Equal(50, Count("HerbSmoking_RawBlack"));
        Assert.Equal(1, Count("HerbSmoking_RawMist"));
        // An out-of-range count or an unknown bush name prints usage.
        Assert.Contains("Usage: herb_grow", Run("herb_grow 500"));
        Assert.Contains("Usage: herb_spawn_bush", Run("herb_spawn_bush tobacco"));
        for (int i = 0; i < 12; i++) LocalPlayer.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Hoe"), 1);
        // With twelve hoes in the bag, herb_setup refuses with its 'Empty at least 20' message.
        Assert.Contains("Empty at least 20", Run("herb_setup"));
    }
}
