/*
 * Runs the plug-in against the game that GameContent builds and checks what it leaves behind.
 * Host's static constructor builds the game, sends console output to a StringWriter, loads
 * PiggyBank.dll and wakes the run manager, once for every test class. The tests then read that
 * log, the registered prefabs and presets, and the objects left in the scene after breaks,
 * destroys, setup passes and key presses. Settings shared through static state, such as
 * Plugin.SpawnWeight or SemiFunc.isMasterClient, are set back after use, and the spawning tests
 * call Host.Clear first so coins from one test are not counted by the next.
 */
using REPOLib.Modules;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PiggyBank.Tests;

// The stand-in game with the plug-in loaded and the run manager woken, shared: the plug-in's state is static.
internal static class Host
{
    /// <summary>
    /// Static initializers run in textual order before the static constructor's body, so Log exists
    /// and Game is built before the console is redirected and the plug-in loads.
    /// </summary>
    internal static readonly StringWriter Log = new();
    internal static readonly GameObject Game = GameContent.Build();

    static Host()
    {
        // Redirected before loading so the plug-in's load messages, which ManualLogSource writes
        // to the console, land in Log where BuildTests look for them.
        Console.SetOut(Log);
        BepInEx.Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "PiggyBank.dll"));
        Game.SendMessage("Awake");
    }

    internal static LevelValuables Preset(int i) => LevelGenerator.Instance.Level.ValuablePresets[i];

    /// <summary>
    /// Also puts the master flag back, since a smash test plays a client, and destroys every
    /// valuable found, coins and piggies alike.
    /// </summary>
    internal static void Clear()
    {
        SemiFunc.isMasterClient = true;
        foreach (var v in Object.FindObjectsOfType<ValuableObject>())
            Object.DestroyImmediate(v.gameObject);
    }

    /// <summary>
    /// Clears first so Coins() afterwards sees only this piggy's coins, and sets the worth directly
    /// instead of leaving it to Start's random draw.
    /// </summary>
    internal static PhysGrabObjectImpactDetector SpawnPiggy(float value)
    {
        Clear();
        // PiggyRef is filled in only when the plug-in registers the piggy on load, which Host's
        // constructor has done by now.
        var pig = Valuables.SpawnValuable(PiggyBuilder.PiggyRef!, Vector3.one, Quaternion.identity);
        pig.GetComponent<ValuableObject>().dollarValueCurrent = value;
        return pig.GetComponent<PhysGrabObjectImpactDetector>();
    }

    internal static ValuableObject[] Coins() =>
        Object.FindObjectsOfType<ValuableObject>().Where(v => v.name.StartsWith("Piggy Bank Coin")).ToArray();
}

public class BuildTests
{
    [Fact]
    public void LoadingTheGameBuildsAndRegistersBothPrefabs()
    {
        var log = Host.Log.ToString();
        Assert.Contains("[Info: PiggyBank] PiggyBank loaded.", log);
        // The ring is the only tiny donor here, so it is the only candidate for the coin.
        Assert.Contains("Piggy donor: Valuable Vase, coin donor: Valuable Ring", log);    // the lamp's light costs more
        Assert.Contains(PiggyBuilder.PiggyRef, Host.Preset(0).small);
        // The coin's registered network prefab reference points at the very object held in
        // CoinPrefab.
        Assert.Same(PiggyBuilder.CoinPrefab, PiggyBuilder.CoinRef!.Prefab);

        var piggy = PiggyBuilder.PiggyPrefab!;
        Assert.NotNull(piggy.GetComponent<PiggyBankObject>());
        var filter = Assert.Single(piggy.GetComponentsInChildren<MeshFilter>(true));
        // The piggy keeps a single mesh, on a child named Object as the donors have, scaled up
        // twice.
        Assert.Equal(("piggy", "Object", Vector3.one * 2f), (filter.sharedMesh.name, filter.transform.parent.name, filter.transform.localScale));
        var mat = Assert.Single(piggy.GetComponentsInChildren<Renderer>(true)).sharedMaterial;
        Assert.Equal(("piggy_albedo", "piggy_normal", "piggy_mask"),
            (mat.GetTexture("_MainTex").name, mat.GetTexture("_BumpMap").name, mat.GetTexture("_MetallicGlossMap").name));
        // The donor's two collider holders give way to one box; the next test shows the donor
        // itself still has both.
        var box = (BoxCollider)Assert.Single(piggy.GetComponentsInChildren<Collider>(true));
        Assert.Equal(new Vector3(0.64f, 0.56f, 0.88f), box.size);
        // The room volume check is sized to match the box collider.
        Assert.Equal(box.size, piggy.GetComponent<RoomVolumeCheck>().currentSize);
        var coinBox = (BoxCollider)Assert.Single(PiggyBuilder.CoinPrefab!.GetComponentsInChildren<Collider>(true));
        Assert.Equal(0.025f, coinBox.size.y);    // the coin is at least 2.5 cm thick

        var valuable = piggy.GetComponent<ValuableObject>();
        Assert.Equal((1000f, 3000f), (valuable.valuePreset.valueMin, valuable.valuePreset.valueMax));
        Assert.Equal((80f, 30f), (valuable.durabilityPreset.fragility, valuable.durabilityPreset.durability));
        Assert.Equal(["crash_0", "crash_1"], valuable.audioPreset.destroy.Sounds.Select(s => s.name));
    }

    [Fact]
    public void DonorsAndTheirPresetsAreLeftUntouched()
    {
        // The piggy is built from the vase, yet the vase keeps its own mesh, both colliders, a
        // mass of 0 and its vase_break sound.
        var donor = Host.Preset(0).small.First(r => r.Prefab.name == "Valuable Vase").Prefab;
        Assert.Equal("Valuable Vase", Assert.Single(donor.GetComponentsInChildren<MeshFilter>(true)).sharedMesh.name);
        Assert.Equal(2, donor.GetComponentsInChildren<BoxCollider>(true).Length);
        var vanilla = donor.GetComponent<ValuableObject>();
        Assert.Equal(0f, vanilla.physAttributePreset.mass);
        Assert.Equal("vase_break", Assert.Single(vanilla.audioPreset.destroy.Sounds).name);
        var coinAudio = PiggyBuilder.CoinPrefab!.GetComponent<ValuableObject>().audioPreset;
        Assert.Equal("coin_0", coinAudio.destroy.Sounds[0].name);
        // GameContent gives all donors one shared audio preset, so the piggy's and the coin's
        // destroy sounds must be separate objects for the coin's coin_0 not to show up on the
        // piggy.
        Assert.NotSame(coinAudio.destroy, PiggyBuilder.PiggyPrefab!.GetComponent<ValuableObject>().audioPreset.destroy);
    }

    [Fact]
    public void TheAssetLoaderNamesWhatIsMissing()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var bundle = Path.Combine(dir, "piggybank");
        try
        {
            // With no piggybank file in the folder, loading fails with FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => AssetLoader.Load(dir));
            File.WriteAllText(bundle, "not a bundle");
            Assert.Throws<InvalidDataException>(() => AssetLoader.Load(dir));
            // A readable bundle holding a coin mesh and a rattle_heavy_0 clip but no piggy mesh,
            // so the lookups below fail with messages that name what is missing.
            File.WriteAllText(bundle, "placeholder-assetbundle 1\nMesh coin 1 1 1\nAudioClip rattle_heavy_0\n");
            AssetLoader.Load(dir);
            Assert.Contains("\"piggy\"", Assert.Throws<FileNotFoundException>(() => AssetLoader.Mesh("piggy")).Message);
            // rattle_heavy_0 does not count for Clips("rattle"), and the error names the pattern
            // rattle_N.
            Assert.Contains("rattle_N", Assert.Throws<FileNotFoundException>(() => AssetLoader.Clips("rattle")).Message);
        }
        finally
        {
            // AssetLoader keeps what it last loaded, so the plug-in's own folder is loaded again
            // for the tests that follow.
            AssetLoader.Load(Plugin.PluginDir);
        }
    }
}

public class SpawnWeightTests
{
    [Fact]
    public void SetupHostPutsThePiggyInOnePresetSpawnWeightTimes()
    {
        // Matches by resource path, not by reference, so copies of the piggy's reference are
        // counted too.
        int Count(int i) => Host.Preset(i).small.Count(r => r.ResourcePath == PiggyBuilder.PiggyRef!.ResourcePath);
        var director = Host.Game.GetComponent<ValuableDirector>();
        // A piggy placed in the second preset beforehand is taken out by SetupHost, which leaves
        // it only in the generic preset, 3 times for a weight of 3.
        Host.Preset(1).small.Add(PiggyBuilder.PiggyRef!);
        Plugin.SpawnWeight.Value = 3;
        director.SetupHost();
        Assert.Equal((3, 0), (Count(0), Count(1)));

        // A weight of 0 takes the piggy out of every preset.
        Plugin.SpawnWeight.Value = 0;
        director.SetupHost();
        Assert.Equal((0, 0), (Count(0), Count(1)));

        Host.Preset(0).name = "Valuables - Wizard";    // no generic preset: the first one gets it
        Plugin.SpawnWeight.Value = 1;
        director.SetupHost();
        // The name is put back before the assert so that a failure cannot leave the preset renamed
        // for later tests.
        Host.Preset(0).name = "Valuables - Generic";
        Assert.Equal((1, 0), (Count(0), Count(1)));
    }
}

public class SmashTests
{
    [Fact]
    public void AHeavyBreakSmashesThePiggyAtItsValueBeforeTheHit()
    {
        var detector = Host.SpawnPiggy(2000f);
        Time.frameCount++;
        // A light break takes 400, leaving 2000 - 400 = 1600 and the piggy whole.
        detector.BreakRPC(400f, default, 0, true);
        Assert.True(detector.gameObject != null);
        Time.frameCount++;
        detector.BreakRPC(600f, default, detector.breakLevelHeavy, true);
        Assert.True(detector.gameObject == null);
        // Coins are paid from the worth before this hit, not from the $1000 left after its 600 is
        // taken.
        Assert.Equal(400, Host.Coins().Sum(c => c.dollarValueOverride));    // 25% of $1600
    }

    [Fact]
    public void DestroyingThePiggySpillsItsBonusAsCoinsAndDrawsEnemies()
    {
        var detector = Host.SpawnPiggy(2000f);
        // Destroying the piggy outright also spills coins: a quarter of $2000 gives the $500
        // checked below, spread over 4 to 8 coins.
        detector.DestroyObject(true);
        var coins = Host.Coins();
        Assert.InRange(coins.Length, 4, 8);
        Assert.Equal(500, coins.Sum(c => c.dollarValueOverride));
        Assert.All(coins, c =>
        {
            var (v, away) = (c.GetComponent<Rigidbody>().velocity, c.transform.position - Vector3.one);
            // Each coin flies upward and away from the piggy's spawn point Vector3.one, which
            // means its horizontal velocity has a positive dot product with its horizontal offset
            // from that point.
            Assert.True(v.y > 0f && v.x * away.x + v.z * away.z > 0f, "thrown outward and up");
        });
        // Enemies are sent to the piggy's position with a radius of 15.
        Assert.Equal((Vector3.one, 15f), (EnemyDirector.instance.investigatePoint, EnemyDirector.instance.investigateRadius));
    }

    [Fact]
    public void OnlyAHeavyValueLosingBreakOnTheMasterSmashesAWholePiggyAboveTheMap()
    {
        var detector = Host.SpawnPiggy(2000f);
        // None of these four breaks smashes the piggy: a medium break, a heavy break that loses no
        // value, a heavy break with HeavyHitsSmash off, and a heavy break on a client.
        detector.BreakRPC(10f, default, 1, true);
        detector.BreakRPC(0f, default, detector.breakLevelHeavy, false);
        Plugin.HeavyHitsSmash.Value = false;
        detector.BreakRPC(10f, default, detector.breakLevelHeavy, true);
        Plugin.HeavyHitsSmash.Value = true;
        SemiFunc.isMasterClient = false;
        // The radius is zeroed first so that any call to SetInvestigate would show up in the
        // assert below.
        EnemyDirector.instance.investigateRadius = 0f;
        detector.BreakRPC(10f, default, detector.breakLevelHeavy, true);
        Assert.True(detector.gameObject != null);
        detector.DestroyObject(true);
        // The master flag is restored before the asserts so that a failure cannot leave later
        // tests running as a client.
        SemiFunc.isMasterClient = true;
        Assert.Empty(Host.Coins());
        Assert.Equal(0f, EnemyDirector.instance.investigateRadius);

        detector = Host.SpawnPiggy(2000f);
        // A piggy already marked smashed spills nothing more when it is destroyed.
        detector.GetComponent<PiggyBankObject>().smashed = true;
        detector.DestroyObject(true);
        Assert.Empty(Host.Coins());
        detector = Host.SpawnPiggy(2000f);
        // A piggy at y = -41 spills nothing when destroyed, which the test's name puts as not
        // above the map.
        detector.transform.localPosition = new Vector3(0f, -41f, 0f);
        detector.DestroyObject(true);
        Assert.Empty(Host.Coins());
    }

    [Fact]
    public void SplitAddsUpToTheTotalInTensWhileCoinsAreWorthFiftyOrMore()
    {
        // 1000 split into 7 adds up exactly; every part but the last is a multiple of 10, and the
        // last takes whatever is left over.
        var large = PiggySmash.Split(1000, 7);
        Assert.Equal(1000, large.Sum());
        Assert.All(large[..^1], v => Assert.Equal(0, v % 10));
        // When the coins would be worth less than 50, there is no rounding to tens: 9 split into 9
        // gives nine 1s.
        Assert.All(PiggySmash.Split(9, 9), v => Assert.Equal(1, v));
        Assert.Equal([5], PiggySmash.Split(5, 1));
    }
}

public class DebugSpawnTests
{
    [Fact]
    public void TheDebugKeySpawnsAPiggyInFrontOfThePlayer()
    {
        Host.Clear();
        // Both the configured key and the simulated key press are set here, and both are reset to
        // None afterwards so that later Update calls spawn nothing.
        Plugin.DebugKey.Value = Input.keyDown = KeyCode.F8;
        PlayerController.instance.gameObject.SendMessage("Update");
        Plugin.DebugKey.Value = Input.keyDown = KeyCode.None;
        // The player object sits at the origin, and the piggy appears at 0.5 up and 1.5 along z
        // from it.
        Assert.Equal(new Vector3(0f, 0.5f, 1.5f), Assert.Single(Object.FindObjectsOfType<PiggyBankObject>()).transform.position);
    }

    [Fact]
    public void TheDebugKeyLeftAtNoneSpawnsNothing()
    {
        Host.Clear();
        // Relies on both DebugKey and Input.keyDown being None, as the other debug test leaves
        // them.
        PlayerController.instance.gameObject.SendMessage("Update");
        Assert.Empty(Object.FindObjectsOfType<PiggyBankObject>());
    }
}
