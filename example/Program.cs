// The host's part, as R.E.P.O. and BepInEx would play it, so that each of PiggyBank's jobs can be run and seen.
// Run it from example/: the plug-in reads its settings from BepInEx/config/PiggyBank.cfg here.
using BepInEx;
using PiggyBank;
using REPOLib.Modules;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

// Fixes the seed so that random draws, such as the starting worth chosen in ValuableObject.Start,
// come out the same on every run.
Random.InitState(7);
var game = GameContent.Build();

Console.WriteLine("== BepInEx loads the plug-in");
// Valuables.RegisterValuable walks RunManager.instance.levels, which stays null until the run
// manager's Awake below sets it. So the plug-in's valuables can reach the level's presets only
// from that call on.
Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "PiggyBank.dll"));

Console.WriteLine("\n== The run manager wakes");
game.SendMessage("Awake");

Console.WriteLine("\n== The valuable director sets up the level's spawns");
// ValuableDirector.SetupHost has an empty body, so the counts printed below come from the
// plug-in's SpawnWeight in the .cfg. The tests show that many copies in the generic preset and
// none elsewhere.
game.GetComponent<ValuableDirector>().SetupHost();
var presets = LevelGenerator.Instance.Level.ValuablePresets;
foreach (var preset in presets)
    Console.WriteLine($"{preset.name}: the piggy bank stands {preset.small.Count(IsPiggy)} times among {preset.small.Count} small valuables");

Console.WriteLine("\n== A piggy bank spawns and is hit");
Time.frameCount = 1;
// SpawnValuable gives null on a client; SemiFunc.isMasterClient starts out true, so a copy of the
// prefab is made.
var piggy = Valuables.SpawnValuable(presets.SelectMany(p => p.small).First(IsPiggy), new Vector3(4f, 1f, 2f), Quaternion.identity);
piggy.SendMessage("Start");
var valuable = piggy.GetComponent<ValuableObject>();
var detector = piggy.GetComponent<PhysGrabObjectImpactDetector>();
Console.WriteLine($"{piggy.name} at {piggy.transform.position}, worth ${valuable.dollarValueCurrent}");
// A light break, level 0, only takes 150 off the worth and leaves the piggy whole.
detector.BreakRPC(150f, piggy.transform.position, 0, true);
Console.WriteLine($"Light break: worth ${valuable.dollarValueCurrent}, still whole: {piggy != null}");
Time.frameCount = 2;
// A heavy, value-losing break smashes the piggy. The tests show the coins sharing a quarter of the
// worth it had before this hit's 400 is taken.
detector.BreakRPC(400f, piggy.transform.position, detector.breakLevelHeavy, true);
// Unity's == reports a destroyed object as null.
Console.WriteLine($"Heavy break: still whole: {piggy != null}");

Console.WriteLine("\n== The smash");
var coins = Object.FindObjectsOfType<ValuableObject>().Where(v => v.name.StartsWith("Piggy Bank Coin")).ToArray();
foreach (var coin in coins)
{
    // Start turns each coin's nonzero dollarValueOverride into its dollarValueCurrent.
    coin.gameObject.SendMessage("Start");
    Console.WriteLine($"Coin worth ${coin.dollarValueCurrent} at {coin.transform.position}, thrown at {coin.GetComponent<Rigidbody>().velocity}");
}
Console.WriteLine($"{coins.Length} coins, ${coins.Sum(c => c.dollarValueCurrent)} in all");
Console.WriteLine($"Enemies sent to investigate {EnemyDirector.instance.investigatePoint} within {EnemyDirector.instance.investigateRadius} m");

Console.WriteLine("\n== The host presses F8 (the DebugKey that BepInEx/config/PiggyBank.cfg sets)");
Time.frameCount = 3;
Input.keyDown = KeyCode.F8;
// PlayerController's own Update is empty, so any spawn here comes from the plug-in, and only when
// the .cfg's DebugKey is F8.
PlayerController.instance.gameObject.SendMessage("Update");
var spawned = Object.FindObjectsOfType<PiggyBankObject>();
Console.WriteLine(spawned.Length == 0 ? "Nothing spawned." : $"A piggy bank stands at {spawned[0].transform.position}");

static bool IsPiggy(PrefabRef r) => r.Prefab.GetComponent<PiggyBankObject>() != null;
