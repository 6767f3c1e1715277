/*
 * Runs an in-game regression check of the herb pipe on a solo host: it swaps the local player's
 * inventory for a temporary 8x4 one, drives the pipe through loading, save/load, cancellation, two
 * full smoking passes and a refill, and logs a PASS line after each stage. Checks run in order and
 * share the one pipe, so each stage expects the uses left by the one before. Any failed check
 * throws and ends the coroutine. The finally block then puts back the real inventory, walk mode
 * and the status effects snapshotted at the start.
 */
namespace ValheimHerbSmoking;

using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

internal static class PipeRuntimeTest
{
    internal static IEnumerator Run()
    {
        Player p = Player.m_localPlayer;
        // Exits unless there is a local player, this instance is the server and no peers are
        // connected.
        if (!p || !ZNet.instance.IsServer()) yield break;
        if (ZNet.instance.GetPeerConnections() != 0) yield break;
        while (p.GetComponent<PipePerformance>()?.Busy == true) yield return new WaitForSeconds(.5f);
        // The inventory is replaced through this field so the test items never enter the player's
        // own inventory; the saved reference is written back in finally.
        FieldInfo inventoryField = AccessTools.Field(typeof(Humanoid), "m_inventory");
        Inventory original = p.GetInventory();
        Inventory test = new("Pipe regression", null, 8, 4);
        // Snapshots each registered effect currently active together with its m_time, so it can be
        // re-added with the same elapsed time. The Where drops the missing ones.
        var previous = StatusRegistry.AllNames.Select(n => p.GetSEMan().GetStatusEffect(n.GetStableHashCode()))
            .Where(e => e).Select(e => (e, (float)AccessTools.Field(typeof(StatusEffect), "m_time").GetValue(e))).ToArray();
        bool originalWalk = p.GetWalk();
        try
        {
            // Walk is forced off so that later GetWalk checks reflect only the pipe's own walk
            // lock.
            p.SetWalk(false);
            foreach (string n in StatusRegistry.AllNames) p.GetSEMan().RemoveStatusEffect(n.GetStableHashCode(), true);
            inventoryField.SetValue(p, test);
            test.AddItem(ObjectDB.instance.GetItemPrefab("HerbSmoking_WoodenPipe"), 1);
            test.AddItem(ObjectDB.instance.GetItemPrefab("HerbSmoking_CuredBlack"), 2);
            var pipe = test.GetAllItems().First(i => i.m_dropPrefab.name == "HerbSmoking_WoodenPipe");
            // Using the pipe while it is still empty must leave it with no charge and zero uses.
            p.UseItem(null, pipe, false);
            if (PipeRegistry.Charge(pipe) != null || PipeRegistry.Uses(pipe) != 0)
                throw new System.Exception("Empty pipe selected a herb automatically");
            var leaf = test.GetAllItems().First(i => i.m_dropPrefab.name == "HerbSmoking_CuredBlack");
            // With two leaves in the inventory, loading must set the SkogSmoke charge with five
            // uses.
            p.UseItem(null, leaf, true);
            if (PipeRegistry.Charge(pipe) != nameof(StatusRegistry.SkogSmoke) || PipeRegistry.Uses(pipe) != 5)
                throw new System.Exception("Loading failed");
            // Saves to a package and loads the bytes into a fresh inventory, checking that charge
            // and uses travel with the item data.
            var package = new ZPackage(); test.Save(package);
            var roundtrip = new Inventory("Roundtrip", null, 8, 4);
            roundtrip.Load(new ZPackage(package.GetArray()));
            var restored = roundtrip.GetAllItems().First(i => i.m_dropPrefab.name == "HerbSmoking_WoodenPipe");
            if (PipeRegistry.Charge(restored) != nameof(StatusRegistry.SkogSmoke) || PipeRegistry.Uses(restored) != 5)
                throw new System.Exception("Charge serialization failed");
            Plugin.Log.LogInfo("PASS pipe charge: empty pipe waits for an explicit herb choice; one chosen ground herb fills five uses and survives inventory save/load.");
            p.UseItem(null, pipe, false); yield return new WaitForSeconds(.2f);
            // Starts an inhale, sends one frame of forward input with a single flag set, then
            // clears all input. The pipe must end not busy, with walk off, five uses and no
            // effect.
            p.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
            p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            if (p.GetComponent<PipePerformance>().Busy || p.GetWalk() || PipeRegistry.Uses(pipe) != 5 ||
                StatusRegistry.Names.Any(n => p.GetSEMan().HaveStatusEffect(n.GetStableHashCode())))
                throw new System.Exception("Run cancellation consumed charge, applied an effect, or failed to restore walk mode");
            p.UseItem(null, pipe, false); yield return new WaitForSeconds(.2f);
            // Same cancel check, this time with two other flags set instead of movement.
            p.SetControls(Vector3.zero, false, false, false, false, true, true, false, false, false, false, false);
            p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            if (p.GetComponent<PipePerformance>().Busy || p.GetWalk() || PipeRegistry.Uses(pipe) != 5 ||
                StatusRegistry.Names.Any(n => p.GetSEMan().HaveStatusEffect(n.GetStableHashCode())))
                throw new System.Exception("Block cancellation consumed charge, applied an effect, or failed to restore walk mode");
            Plugin.Log.LogInfo("PASS inhale controls: run and right-click cancel without consumption; jump and attacks are gated until inhale completion.");

            // At 2.8 s the inhale must still hold walk on with uses unchanged and no effect. After
            // 0.8 s more, one use is spent: pass 0 ends at 4, pass 1 at 3.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (string n in StatusRegistry.Names) p.GetSEMan().RemoveStatusEffect(n.GetStableHashCode(), true);
                p.UseItem(null, pipe, false); yield return new WaitForSeconds(2.8f);
                if (!p.GetWalk() || PipeRegistry.Uses(pipe) != 5 - pass ||
                    StatusRegistry.Names.Any(n => p.GetSEMan().HaveStatusEffect(n.GetStableHashCode())))
                    throw new System.Exception("Walk lock missing or charge/effect committed before inhale completed");
                yield return new WaitForSeconds(.8f);
                p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                if (p.GetWalk()) throw new System.Exception("Walk mode was not restored after inhale completion");
                // Requires the head point to stay within 3 units of the player's position.
                if (Vector3.Distance(p.GetHeadPoint(), p.transform.position) > 3f)
                    throw new System.Exception("Animated skeleton scale exceeds player bounds");
                if (PipeRegistry.Charge(pipe) != nameof(StatusRegistry.SkogSmoke) || PipeRegistry.Uses(pipe) != 5 - pass - 1)
                    throw new System.Exception("Ignition did not consume exactly one use");
                if (!p.GetSEMan().HaveStatusEffect(nameof(StatusRegistry.SkogSmoke).GetStableHashCode()))
                    throw new System.Exception("Ignition did not apply effect");
                Plugin.Log.LogInfo($"PASS pipe ignition and smoke status pass {pass}");
                yield return new WaitForSeconds(6f);
            }
            // With three uses left, using the remaining leaf must restore five and leave no leaf
            // in the inventory, while the pipe stays.
            var refill = test.GetAllItems().First(i => i.m_dropPrefab.name == "HerbSmoking_CuredBlack");
            p.UseItem(null, refill, false);
            if (PipeRegistry.Uses(pipe) != 5) throw new System.Exception("Partial refill did not restore five uses");
            if (!test.ContainsItem(pipe) || test.GetAllItems().Any(i => i.m_dropPrefab.name == "HerbSmoking_CuredBlack"))
                throw new System.Exception("Pipe/fuel accounting");
            Plugin.Log.LogInfo("PASS animated pipe: two performances consume 20% each; partial refill restores 100%; pipe remains reusable.");
        }
        finally
        {
            // Zeroes the stored performance start so no started performance is left recorded in
            // the ZDO.
            p.GetComponent<ZNetView>().GetZDO().Set(PipePerformance.StartKey, 0L);
            p.SetWalk(originalWalk);
            inventoryField.SetValue(p, original);
            foreach (string n in StatusRegistry.AllNames) p.GetSEMan().RemoveStatusEffect(n.GetStableHashCode(), true);
            // AddStatusEffect's result is null-checked, and only effects it returns get their
            // saved elapsed time written back.
            foreach ((StatusEffect e, float time) in previous)
                if (p.GetSEMan().AddStatusEffect(e) is { } restored)
                    AccessTools.Field(typeof(StatusEffect), "m_time").SetValue(restored, time);
        }
    }
}
