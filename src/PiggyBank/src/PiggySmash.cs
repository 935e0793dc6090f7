/*
 * Turns a piggy bank's destruction into a burst of coins. Each BreakRPC on a piggy bank records
 * its value and the frame first. On the master client, a heavy break that loses value is then
 * escalated to DestroyObject. The DestroyObject prefix sets the smashed flag and calls
 * PiggySmash.Run. Run takes the pre-break value, alerts enemies, splits the configured bonus into
 * coins, spawns them next to the piggy bank and throws them outward through a coroutine on the
 * plugin instance.
 */
using HarmonyLib;
using System;
using System.Collections;
using UnityEngine;

namespace PiggyBank;

/// <summary>Marks the valuable as a piggy bank and remembers its value right before a break.</summary>
public class PiggyBankObject : MonoBehaviour
{
    /// <summary>
    /// Set before PiggySmash.Run, so later breaks or destroy calls on the same object do nothing.
    /// </summary>
    internal bool smashed;
    /// <summary>
    /// A value of -1 means nothing has been recorded; ValueAtSmash then falls back to the current
    /// value.
    /// </summary>
    internal float valueBeforeHit = -1f;
    internal int hitFrame = -1;

    internal ValuableObject? Valuable => GetComponent<ValuableObject>();

    /// <summary>Value the valuable had before a break in this frame, otherwise its current value.</summary>
    internal float ValueAtSmash()
    {
        var v = Valuable;
        if (hitFrame == Time.frameCount && valueBeforeHit >= 0f)
            return valueBeforeHit;
        return v != null ? v.dollarValueCurrent : 0f;
    }
}

/// <summary>Records the value before each break; on the master client a heavy break destroys the piggy bank.</summary>
[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "BreakRPC")]
internal static class BreakPatch
{
    [HarmonyPrefix]
    private static void Prefix(PhysGrabObjectImpactDetector __instance)
    {
        var pig = __instance.GetComponent<PiggyBankObject>();
        if (pig == null)
            return;
        var valuable = pig.Valuable;
        if (valuable == null)
            return;
        // Recorded on every machine that runs the RPC, not only the master, and overwritten by
        // each break.
        pig.valueBeforeHit = valuable.dollarValueCurrent;
        pig.hitFrame = Time.frameCount;
    }

    [HarmonyPostfix]
    private static void Postfix(PhysGrabObjectImpactDetector __instance, int breakLevel, bool _loseValue)
    {
        // Requires the config switch, a break that loses value, and master-client or singleplayer
        // authority.
        if (!Plugin.HeavyHitsSmash.Value || !_loseValue || !SemiFunc.IsMasterClientOrSingleplayer())
            return;
        var pig = __instance.GetComponent<PiggyBankObject>();
        if (pig == null || pig.smashed)
            return;
        // Only heavy breaks smash the piggy bank.
        if (breakLevel == __instance.breakLevelHeavy)
            __instance.DestroyObject(true);
    }
}

/// <summary>Smashes the piggy bank once when its object is destroyed, on the master client only.</summary>
[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "DestroyObject")]
internal static class DestroyPatch
{
    [HarmonyPrefix]
    private static void Prefix(PhysGrabObjectImpactDetector __instance)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;
        var pig = __instance.GetComponent<PiggyBankObject>();
        if (pig == null || pig.smashed)
            return;
        // Skips objects whose destruction is disabled or whose grab object is already dead, so no
        // coins spawn for them.
        if (__instance.destroyDisable || (__instance.physGrabObject != null && __instance.physGrabObject.dead))
            return;
        // Flagged before Run, so a re-entrant destroy cannot smash the piggy bank twice.
        pig.smashed = true;
        PiggySmash.Run(pig);
    }
}

internal static class PiggySmash
{
    internal static void Run(PiggyBankObject pig)
    {
        var pos = pig.transform.position;
        var grab = pig.GetComponent<PhysGrabObject>();
        // The physics centre point is used where available instead of the transform's origin.
        if (grab != null)
            pos = grab.centerPoint;

        // A piggy bank that fell off the map spawns no coins.
        if (pos.y < -40f)
            return;

        var value = pig.ValueAtSmash();
        var percent = Plugin.CoinBonusPercent.Value;
        // For example, a value of 1000 with a bonus of 25 percent gives a coin total of 250.
        var total = Mathf.RoundToInt(value * percent / 100f);

        var noise = Plugin.NoiseRadius.Value;
        // Enemies are alerted even when no coins follow, but never for a piggy bank that fell
        // below the map.
        if (noise > 0f && EnemyDirector.instance != null)
            EnemyDirector.instance.SetInvestigate(pos, noise, false);

        if (total <= 0 || PiggyBuilder.CoinRef == null)
            return;

        int min = Mathf.Min(Plugin.MinCoins.Value, Plugin.MaxCoins.Value);
        int max = Mathf.Max(Plugin.MinCoins.Value, Plugin.MaxCoins.Value);
        // The upper bound of Random.Range is exclusive for ints, hence max + 1. The count is
        // capped at the total so each coin can hold at least 1: a total of 5 with a 3–8 range
        // gives at most 5 coins.
        var count = Mathf.Min(UnityEngine.Random.Range(min, max + 1), total);
        var values = Split(total, count);

        Plugin.Log.LogInfo($"Piggy bank smashed at ${Mathf.RoundToInt(value)} -> {count} coins worth ${total} in total.");

        for (var i = 0; i < count; i++)
        {
            var scale = Plugin.PiggyScale.Value;
            var offset = UnityEngine.Random.insideUnitSphere * 0.12f * scale;
            // Forces the offset upward by at least 5 cm times the scale, so coins spawn above the
            // break point.
            offset.y = Mathf.Abs(offset.y) + 0.05f * scale;
            var coin = REPOLib.Modules.Valuables.SpawnValuable(
                PiggyBuilder.CoinRef, pos + offset, UnityEngine.Random.rotation);
            // A failed spawn is skipped, and its share of the total is not reassigned.
            if (coin == null)
                continue;
            coin.GetComponent<ValuableObject>().dollarValueOverride = values[i];
            // Started on the plugin instance because this static class has no MonoBehaviour of its
            // own to run a coroutine on.
            Plugin.Instance!.StartCoroutine(Scatter(coin, offset));
        }
    }

    private static IEnumerator Scatter(GameObject coin, Vector3 offset)
    {
        // Give the coin's physics a couple of steps to settle before throwing it.
        yield return new WaitForFixedUpdate();
        yield return new WaitForFixedUpdate();
        // The coin may have been destroyed during the wait.
        if (coin == null)
            yield break;
        var rb = coin.GetComponent<Rigidbody>();
        if (rb == null || rb.isKinematic)
            yield break;

        // The throw follows the coin's horizontal spawn offset, with a random direction when that
        // offset is almost vertical.
        var outward = new Vector3(offset.x, 0f, offset.z);
        if (outward.sqrMagnitude < 0.0001f)
            outward = UnityEngine.Random.insideUnitSphere;
        outward.y = 0f;
        rb.velocity = outward.normalized * UnityEngine.Random.Range(1.2f, 3.2f)
                    + Vector3.up * UnityEngine.Random.Range(1.2f, 3f);
        rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 12f;
    }

    /// <summary>Splits <paramref name="total"/> dollars into <paramref name="count"/> coins, tens of dollars while the total is large enough.</summary>
    internal static int[] Split(int total, int count)
    {
        var result = new int[count];
        if (count <= 1)
        {
            result[0] = total;
            return result;
        }
        // Shares are rounded to tens when the average is at least 50: a total of 250 over 5 coins
        // gives step 10, and a total of 40 over 5 gives step 1.
        int step = total / count >= 50 ? 10 : 1;
        var weights = new float[count];
        float weightSum = 0f;
        for (var i = 0; i < count; i++)
        {
            weights[i] = UnityEngine.Random.Range(0.5f, 1.5f);
            weightSum += weights[i];
        }
        int remaining = total;
        for (var i = 0; i < count - 1; i++)
        {
            // With a total of 250, a weight sum of 5 and a weight of 1.2, the raw share is 60,
            // which rounds to 6 steps of 10 for a share of 60.
            var share = Mathf.RoundToInt(total * weights[i] / weightSum / step) * step;
            // The upper bound reserves 1 for each coin still to come, and the lower bound gives
            // this coin at least 1.
            share = Mathf.Clamp(share, 1, remaining - (count - 1 - i));
            result[i] = share;
            remaining -= share;
        }
        // The last coin takes the remainder, unrounded, so the shares always add up to the total
        // exactly.
        result[count - 1] = remaining;
        return result;
    }
}
