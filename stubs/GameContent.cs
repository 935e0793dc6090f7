// Stand-in for R.E.P.O.'s own content, which can't be had here: one level with two valuable presets, a tiny donor
// and two small donors of different cost (the pricier one carries a light), and the game's managers.
using UnityEngine;

public static class GameContent
{
    /// <summary>Builds the level, its donors and the managers; returns the object holding the managers, not yet awake.</summary>
    public static GameObject Build()
    {
        var shader = new Shader("Standard", "_Color", "_MainTex", "_BumpMap", "_MetallicGlossMap", "_Metallic", "_Glossiness", "_GlossMapScale");
        var audio = ScriptableObject.CreateInstance<PhysAudio>();    // one vanilla audio preset, shared
        audio.destroy.Sounds = [new AudioClip { name = "vase_break" }];
        var prefabs = new GameObject("Vanilla Prefabs");
        prefabs.SetActive(false);

        PrefabRef Donor(string name, ValuableVolume.Type type, float value, bool light)
        {
            var go = new GameObject(name);
            go.transform.SetParent(prefabs.transform, false);
            var valuable = go.AddComponent<ValuableObject>();
            valuable.volumeType = type;
            valuable.valuePreset = ScriptableObject.CreateInstance<Value>();
            (valuable.valuePreset.valueMin, valuable.valuePreset.valueMax) = (value, value * 2f);
            valuable.physAttributePreset = ScriptableObject.CreateInstance<PhysAttribute>();
            valuable.audioPreset = audio;
            go.AddComponent<PhysGrabObject>();
            go.AddComponent<PhysGrabObjectImpactDetector>();
            go.AddComponent<RoomVolumeCheck>();
            go.AddComponent<Rigidbody>();
            var obj = new GameObject("Object");
            obj.transform.SetParent(go.transform, false);
            obj.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            obj.AddComponent<MeshRenderer>().sharedMaterial = new Material(shader) { name = name };
            if (light)
                obj.AddComponent<Light>();
            foreach (var holder in new[] { "Collider", "Collider Lid" })
            {
                var c = new GameObject(holder);
                c.transform.SetParent(go.transform, false);
                c.AddComponent<BoxCollider>().size = Vector3.one * 0.2f;
            }
            return new PrefabRef { ResourcePath = "Valuables/" + name, Prefab = go };
        }

        var generic = ScriptableObject.CreateInstance<LevelValuables>();
        generic.name = "Valuables - Generic";
        generic.tiny.Add(Donor("Valuable Ring", ValuableVolume.Type.Tiny, 300f, false));
        generic.small.Add(Donor("Valuable Lamp", ValuableVolume.Type.Small, 800f, true));
        generic.small.Add(Donor("Valuable Vase", ValuableVolume.Type.Small, 600f, false));
        var manor = ScriptableObject.CreateInstance<LevelValuables>();
        manor.name = "Valuables - Manor";
        manor.small.Add(generic.small[0]);
        var level = ScriptableObject.CreateInstance<Level>();
        level.name = "Level - Manor";
        level.ValuablePresets.AddRange([generic, manor]);

        var game = new GameObject("Game");
        game.AddComponent<RunManager>().levels.Add(level);
        game.AddComponent<ValuableDirector>();
        (LevelGenerator.Instance = game.AddComponent<LevelGenerator>()).Level = level;
        EnemyDirector.instance = game.AddComponent<EnemyDirector>();
        PlayerController.instance = new GameObject("Player").AddComponent<PlayerController>();
        return game;
    }
}
