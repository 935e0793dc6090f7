// Stand-in for REPOLib's modules (the R.E.P.O. modding library), which can't be had here: registers valuables into
// the levels' presets and network prefabs by id, and spawns a registered prefab on the master client.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules;

public static class Valuables
{
    /// <summary>Adds the prefab to the list of its size in each level preset that is named.</summary>
    public static PrefabRef RegisterValuable(GameObject prefab, List<string> presetNames)
    {
        var prefabRef = new PrefabRef { ResourcePath = "Valuables/" + prefab.name, Prefab = prefab };
        var tiny = prefab.GetComponent<ValuableObject>().volumeType == ValuableVolume.Type.Tiny;
        foreach (var level in RunManager.instance.levels)
            foreach (var preset in level.ValuablePresets)
                if (presetNames.Contains(preset.name))
                    (tiny ? preset.tiny : preset.small).Add(prefabRef);
        return prefabRef;
    }

    public static GameObject SpawnValuable(PrefabRef prefabRef, Vector3 position, Quaternion rotation) =>
        SemiFunc.IsMasterClientOrSingleplayer() ? Object.Instantiate(prefabRef.Prefab, position, rotation) : null;
}

public static class NetworkPrefabs
{
    public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab) =>
        new() { ResourcePath = prefabId, Prefab = prefab };
}
