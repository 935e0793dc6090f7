using HarmonyLib;
using UnityEngine;

namespace PiggyBank;

/// <summary>Builds and registers the piggy bank prefabs once the run manager has woken up.</summary>
[HarmonyPatch(typeof(RunManager), "Awake")]
internal static class RunManagerAwakePatch
{
    /// <summary>
    /// This runs on every RunManager.Awake. EnsureBuilt lets only the first call build.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix() => PiggyBuilder.EnsureBuilt();
}

[HarmonyPatch(typeof(PlayerController), "Update")]
internal static class PlayerUpdatePatch
{
    [HarmonyPostfix]
    private static void Postfix() => Plugin.DebugTick();
}
