// Stand-in for the parts of R.E.P.O. (the game) that PiggyBank calls; the game can't be had here. Each class keeps
// only the members that the plug-in, the example and the tests use; patched methods are never inlined.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public List<Level> levels = new();
    public List<Level> levelArena = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;
}

public class Level : ScriptableObject
{
    public List<LevelValuables> ValuablePresets = new();
}

public class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny = new(), small = new();
}

public class PrefabRef
{
    public string ResourcePath;
    public GameObject Prefab;
    public bool IsValid() => !string.IsNullOrEmpty(ResourcePath);
}

public class ValuableVolume
{
    public enum Type { Tiny, Small }
}

public class ValuableObject : MonoBehaviour
{
    public ValuableVolume.Type volumeType;
    public Value valuePreset;
    public Durability durabilityPreset;
    public PhysAttribute physAttributePreset;
    public PhysAudio audioPreset;
    public float audioPresetPitch = 1f;
    public Gradient particleColors;
    public bool debugVolume;
    public float dollarValueCurrent;
    public int dollarValueOverride;

    private void Start() => dollarValueCurrent = dollarValueOverride != 0
        ? dollarValueOverride
        : Mathf.RoundToInt(Random.Range(valuePreset.valueMin, valuePreset.valueMax));
}

public class Value : ScriptableObject { public float valueMin, valueMax; }
public class Durability : ScriptableObject { public float fragility, durability; }
public class PhysAttribute : ScriptableObject { public float mass; }

public class PhysAudio : ScriptableObject
{
    public Sound impactLight = new(), impactMedium = new(), impactHeavy = new(),
        breakLight = new(), breakMedium = new(), breakHeavy = new(), destroy = new();
}

[System.Serializable]
public class Sound
{
    public AudioClip[] Sounds;
    public float Volume, VolumeDefault, VolumeRandom, Pitch, PitchDefault, PitchRandom;
}

public class RoomVolumeCheck : MonoBehaviour
{
    public Vector3 CheckPosition, currentSize;
}

public class PhysGrabObject : MonoBehaviour
{
    public bool dead;
    public Vector3 centerPoint => transform.position;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public int breakLevelHeavy = 2;    // break levels: 0 light, 1 medium, 2 heavy
    public bool destroyDisable;
    public PhysGrabObject physGrabObject => GetComponent<PhysGrabObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakRPC(float valueLost, Vector3 _contactPoint, int breakLevel, bool _loseValue)
    {
        if (_loseValue)
            GetComponent<ValuableObject>().dollarValueCurrent -= valueLost;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObject(bool effects = true)
    {
        physGrabObject.dead = true;
        DestroyImmediate(gameObject);
    }
}

public static class SemiFunc
{
    public static bool isMasterClient = true;    // single player; the host sets false to play a client

    public static bool IsMasterClientOrSingleplayer() => isMasterClient;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public Vector3 investigatePoint;
    public float investigateRadius;

    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly) =>
        (investigatePoint, investigateRadius) = (position, radius);
}

public class ValuableDirector : MonoBehaviour
{
    // The game picks the level's valuables from its presets here; that pick is not rebuilt.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupHost() { }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public Level Level;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    // The player's own update (movement, camera) is not rebuilt.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}
