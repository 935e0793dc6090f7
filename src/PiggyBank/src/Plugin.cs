/*
 * Loads the plug-in's settings and applies its Harmony patches once, then offers a debug spawn.
 * Awake stores this instance, the logger and the folder of the plug-in's DLL in static fields. It
 * binds every setting to the config file under the sections "Piggy Bank", "Coins" and "Debug", and
 * only then patches the assembly. Other code reads these static fields, so they hold null or ""
 * until Awake has run. DebugTick spawns a piggy bank from PiggyBuilder.PiggyRef through REPOLib
 * when all of its checks pass.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.IO;
using UnityEngine;

namespace PiggyBank;

/// <summary>Plugin entry point: binds the settings and applies the Harmony patches.</summary>
[BepInPlugin(Guid, "PiggyBank", "1.0.0")]
[BepInDependency("REPOLib")]
public class Plugin : BaseUnityPlugin
{
    internal const string Guid = "PiggyBank";

    /// <summary>
    /// The null! only silences the compiler: these fields stay null until Awake assigns them, so
    /// using one earlier throws a NullReferenceException.
    /// </summary>
    internal static ManualLogSource Log = null!;
    internal static Plugin? Instance;
    internal static string PluginDir = "";

    internal static ConfigEntry<float> PiggyScale = null!;
    internal static ConfigEntry<float> CoinScale = null!;
    internal static ConfigEntry<float> ValueMin = null!;
    internal static ConfigEntry<float> ValueMax = null!;
    internal static ConfigEntry<float> Fragility = null!;
    internal static ConfigEntry<float> Durability = null!;
    internal static ConfigEntry<bool> HeavyHitsSmash = null!;
    internal static ConfigEntry<float> CoinBonusPercent = null!;
    internal static ConfigEntry<float> NoiseRadius = null!;
    internal static ConfigEntry<int> MinCoins = null!;
    internal static ConfigEntry<int> MaxCoins = null!;
    internal static ConfigEntry<int> SpawnWeight = null!;
    internal static ConfigEntry<KeyCode> DebugKey = null!;

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        // GetDirectoryName can return null for a root path, hence the "!". Otherwise it gives the
        // folder that holds the plug-in's DLL: a DLL at plugins/PiggyBank/PiggyBank.dll gives
        // plugins/PiggyBank.
        PluginDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!;

        PiggyScale = Config.Bind("Piggy Bank", "PiggyScale", 1f, "Size of the piggy bank model.");
        ValueMin = Config.Bind("Piggy Bank", "ValueMin", 1500f, "Lowest value of a piggy bank, in dollars.");
        ValueMax = Config.Bind("Piggy Bank", "ValueMax", 3000f, "Highest value of a piggy bank, in dollars.");
        Fragility = Config.Bind("Piggy Bank", "Fragility", 80f, "How easily hits break it, 0-100 like the game's presets.");
        Durability = Config.Bind("Piggy Bank", "Durability", 30f, "How much value a break keeps, 0-100 like the game's presets.");
        HeavyHitsSmash = Config.Bind("Piggy Bank", "HeavyHitsSmash", true, "A heavy hit that breaks it smashes the piggy bank.");
        SpawnWeight = Config.Bind("Piggy Bank", "SpawnWeight", 2, "How often it stands in the generic spawn list (0 = never spawns).");
        NoiseRadius = Config.Bind("Piggy Bank", "NoiseRadius", 15f, "Radius in which the smash draws enemies (0 = silent).");
        CoinScale = Config.Bind("Coins", "CoinScale", 1f, "Size of the coin model.");
        CoinBonusPercent = Config.Bind("Coins", "CoinBonusPercent", 25f, "Total of the coins as a percentage of the piggy bank's value.");
        MinCoins = Config.Bind("Coins", "MinCoins", 4, "Fewest coins a smash drops.");
        MaxCoins = Config.Bind("Coins", "MaxCoins", 8, "Most coins a smash drops.");
        DebugKey = Config.Bind("Debug", "DebugKey", KeyCode.None, "For testing, host only: spawns a piggy bank in front of you (None = off).");

        // Patching comes after every Bind, so patched code that reads a setting finds a bound
        // entry rather than null. PatchAll applies each Harmony patch class found in this
        // assembly.
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo("PiggyBank loaded.");
    }

    /// <summary>Spawns a piggy bank in front of the local player when the debug key is pressed (host only).</summary>
    internal static void DebugTick()
    {
        var key = DebugKey.Value;
        // Any failed check ends the call. None switches the key off, and GetKeyDown is true only
        // in the frame the key goes down. Only the master client or a single-player game spawns,
        // and nothing spawns while PiggyBuilder.PiggyRef is null.
        if (key == KeyCode.None || !Input.GetKeyDown(key) || !SemiFunc.IsMasterClientOrSingleplayer() || PiggyBuilder.PiggyRef == null)
            return;
        var player = PlayerController.instance.transform;
        // The spot is 1.5 units ahead of the player and 0.5 up: a player at (0, 0, 0) facing +z
        // gives (0, 0.5, 1.5).
        var pos = player.position + player.forward * 1.5f + Vector3.up * 0.5f;
        REPOLib.Modules.Valuables.SpawnValuable(PiggyBuilder.PiggyRef, pos, Quaternion.identity);
        Log.LogInfo($"Debug: spawned a piggy bank at {pos}.");
    }
}
