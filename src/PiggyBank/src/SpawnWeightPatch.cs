using HarmonyLib;
using System.Linq;

namespace PiggyBank;

/// <summary>
/// Right before vanilla picks its spawns, removes the piggy bank from every preset's "small" list and adds it
/// back to the generic preset (or the first one) as many times as the spawn weight.
/// </summary>
[HarmonyPatch(typeof(ValuableDirector), "SetupHost")]
internal static class SpawnWeightPatch
{
    [HarmonyPrefix]
    private static void Prefix()
    {
        var piggy = PiggyBuilder.PiggyRef;
        var level = LevelGenerator.Instance != null ? LevelGenerator.Instance.Level : null;
        if (piggy == null || level == null || level.ValuablePresets == null)
            return;

        // Entries are matched by ResourcePath, so copies added for earlier levels or at
        // registration are cleared before re-adding.
        foreach (var preset in level.ValuablePresets)
            if (preset != null)
                preset.small.RemoveAll(r => r != null && r.ResourcePath == piggy.ResourcePath);

        var weight = Plugin.SpawnWeight.Value;
        // A weight of zero or less leaves the piggy bank out of every preset.
        if (weight <= 0)
            return;
        var target = level.ValuablePresets.FirstOrDefault(p => p != null && p.name == "Valuables - Generic")
                     ?? level.ValuablePresets.FirstOrDefault(p => p != null);
        if (target == null)
            return;
        // Each copy is one more entry in the small list. A weight of 3 adds three entries.
        for (var i = 0; i < weight; i++)
            target.small.Add(piggy);
    }
}
