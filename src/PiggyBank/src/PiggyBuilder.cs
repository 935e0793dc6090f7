/*
 * Runs once per game session: the first RunManager wake calls EnsureBuilt, which loads the asset
 * bundle, picks the lowest-scoring vanilla small and tiny valuables as donors, clones them under a
 * hidden inactive holder, and swaps in the bundle's mesh, material, collider, presets and sounds.
 * The holder must exist before BuildPiggy and BuildCoin, because both instantiate under it. On
 * success the registration results land in PiggyRef and CoinRef. SpawnWeightPatch reads PiggyRef
 * to place the piggy bank, and PiggySmash reads CoinRef to spawn coins. Both leave the level
 * untouched while the references are null.
 */
using REPOLib.Modules;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace PiggyBank;

/// <summary>
/// Builds the piggy bank and coin prefabs at runtime and registers them with REPOLib.
///
/// Both prefabs are cloned from the cheapest vanilla valuable of their size and get the models,
/// textures and sounds from the asset bundle.
/// </summary>
internal static class PiggyBuilder
{
    internal const string PiggyName = "Valuable Piggy Bank";
    /// <summary>
    /// Network prefab id under which the coin is registered in Build.
    /// </summary>
    internal const string CoinId = "PiggyBank/Piggy Bank Coin";

    internal static GameObject? PiggyPrefab;    // registered by REPOLib
    internal static GameObject? CoinPrefab;     // registered by REPOLib
    /// <summary>
    /// Null until Build finishes; SpawnWeightPatch returns early while this is null.
    /// </summary>
    internal static PrefabRef? PiggyRef;
    /// <summary>
    /// Null until Build finishes; PiggySmash spawns no coins while this is null.
    /// </summary>
    internal static PrefabRef? CoinRef;

    private static bool _built;
    /// <summary>
    /// Inactive parent for the clones, so they stay inactive in the hierarchy and do not behave as
    /// live scene objects.
    /// </summary>
    private static Transform? _holder;
    /// <summary>
    /// Limits the shader property dump to the first material built, which is the piggy bank's.
    /// </summary>
    private static bool _loggedShader;

    internal static void EnsureBuilt()
    {
        if (_built)
            return;
        // Set before Build runs, so a build that throws or returns early is not retried on later
        // RunManager wakes.
        _built = true;
        try
        {
            Build();
        }
        catch (Exception e)
        {
            // Logged and swallowed so the exception does not escape the RunManager.Awake postfix;
            // the prefab references stay null.
            Plugin.Log.LogError("Failed to build the piggy bank: " + e);
        }
    }

    private static void Build()
    {
        // Throws if the bundle file is missing or unreadable; the exception is caught in
        // EnsureBuilt.
        AssetLoader.Load(Plugin.PluginDir);

        var pigDonor = FindDonor(ValuableVolume.Type.Small);
        var coinDonor = FindDonor(ValuableVolume.Type.Tiny);
        if (pigDonor == null || coinDonor == null)
        {
            Plugin.Log.LogError("Could not find vanilla valuables to base the piggy bank on. Is this a supported game version?");
            // Leaves every prefab and reference null, so both the spawn patch and the smash logic
            // do nothing.
            return;
        }
        Plugin.Log.LogInfo($"Piggy donor: {pigDonor.name}, coin donor: {coinDonor.name}");

        var holder = new GameObject("PiggyBank Prefabs");
        // Hidden, inactive and kept across scene loads, so the prefab clones survive level
        // changes.
        holder.hideFlags = HideFlags.HideAndDontSave;
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        _holder = holder.transform;

        PiggyPrefab = BuildPiggy(pigDonor);
        CoinPrefab = BuildCoin(coinDonor);

        // The piggy bank is registered as a valuable in the generic preset list, while the coin is
        // registered only as a network prefab under CoinId.
        PiggyRef = Valuables.RegisterValuable(PiggyPrefab, new List<string> { "Valuables - Generic" });
        CoinRef = NetworkPrefabs.RegisterNetworkPrefab(CoinId, CoinPrefab);

        // Reports whether each registration returned a non-null reference.
        Plugin.Log.LogInfo($"Registered piggy bank ({PiggyRef != null}) and coin ({CoinRef != null}).");
    }

    /// <summary>Cheapest vanilla valuable of the given size, for the least mesh/renderer baggage.</summary>
    private static GameObject? FindDonor(ValuableVolume.Type type)
    {
        GameObject? best = null;
        // Starts at int.MaxValue so that any qualifying candidate replaces the initial null.
        int bestCost = int.MaxValue;
        var levels = new List<Level>();
        levels.AddRange(RunManager.instance.levels);
        // Arena levels are scanned as well as normal levels.
        levels.AddRange(RunManager.instance.levelArena);
        foreach (var level in levels)
        {
            if (level == null || level.ValuablePresets == null)
                continue;
            foreach (var preset in level.ValuablePresets)
            {
                if (preset == null)
                    continue;
                var refs = type == ValuableVolume.Type.Tiny ? preset.tiny : preset.small;
                foreach (var r in refs)
                {
                    if (r == null || !r.IsValid())
                        continue;
                    var go = r.Prefab;
                    if (go == null)
                        continue;
                    var obj = go.GetComponent<ValuableObject>();
                    // A box collider is required because FitCollider later resizes one and throws
                    // without it.
                    if (obj == null || go.GetComponentInChildren<BoxCollider>(true) == null)
                        continue;
                    // Entries whose own volume type differs from the requested list's size are
                    // skipped.
                    if (obj.volumeType != type)
                        continue;
                    // Weighted complexity score, where lights and animators count heavily: 3
                    // behaviours and 2 renderers score 3*4+2=14, and one light adds 10. With the
                    // strict less-than below, ties keep the first prefab found.
                    int cost = go.GetComponentsInChildren<MonoBehaviour>(true).Length * 4
                             + go.GetComponentsInChildren<Renderer>(true).Length
                             + go.GetComponentsInChildren<Light>(true).Length * 10
                             + go.GetComponentsInChildren<Animator>(true).Length * 10;
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        best = go;
                    }
                }
            }
        }
        // Null when no level offers a qualifying prefab, which makes Build stop early.
        return best;
    }

    private static GameObject BuildPiggy(GameObject donor)
    {
        var go = UnityEngine.Object.Instantiate(donor, _holder);
        go.name = PiggyName;
        // Reset so that only the configured mesh scale decides the size.
        go.transform.localScale = Vector3.one;

        var valuable = go.GetComponent<ValuableObject>();
        var mesh = AssetLoader.Mesh("piggy");
        var mat = BuildMaterial(FirstMaterial(go), "piggy", "PiggyBank Ceramic", 0.35f, 0.75f);

        float scale = Plugin.PiggyScale.Value;
        ReplaceVisual(go, mesh, mat, scale);
        // The mesh child is scaled but the collider is not, so the bounds are scaled here: with
        // scale 2 and mesh size (0.3, 0.25, 0.4), the box becomes (0.6, 0.5, 0.8).
        FitCollider(go, new Bounds(mesh.bounds.center * scale, mesh.bounds.size * scale));

        valuable.volumeType = ValuableVolume.Type.Small;
        valuable.audioPresetPitch = 1f;
        valuable.debugVolume = false;

        var value = ScriptableObject.CreateInstance<Value>();
        value.name = "Value - Piggy Bank";
        // Reversed config values are reordered: a min of 800 and a max of 500 give a range of 500
        // to 800.
        value.valueMin = Mathf.Min(Plugin.ValueMin.Value, Plugin.ValueMax.Value);
        value.valueMax = Mathf.Max(Plugin.ValueMin.Value, Plugin.ValueMax.Value);
        valuable.valuePreset = value;

        var durability = ScriptableObject.CreateInstance<Durability>();
        durability.name = "Durability - Piggy Bank";
        durability.fragility = Plugin.Fragility.Value;
        durability.durability = Plugin.Durability.Value;
        valuable.durabilityPreset = durability;

        valuable.physAttributePreset = MakeMass(valuable.physAttributePreset, 1.2f, "PhysAttribute - Piggy Bank");

        valuable.particleColors = MakeGradient(new Color(0.96f, 0.86f, 0.84f), new Color(0.62f, 0.2f, 0.32f));

        // Works on a renamed copy of the donor's preset, or on a fresh one if the donor has none.
        var audio = CloneAudio(valuable.audioPreset, "PhysAudio - Piggy Bank");
        // Each call throws if nothing matches. The pattern is anchored, so "rattle" matches
        // rattle_0 but not rattle_heavy_0, which keeps the two sets apart.
        var rattle = AssetLoader.Clips("rattle");
        var rattleHeavy = AssetLoader.Clips("rattle_heavy");
        var crash = AssetLoader.Clips("crash");
        // Harder impacts and breaks switch to the heavy rattle and louder volumes; destruction
        // plays the crash at full volume.
        SetSound(audio.impactLight, rattle, 0.45f);
        SetSound(audio.impactMedium, rattle, 0.65f);
        SetSound(audio.impactHeavy, rattleHeavy, 0.85f);
        SetSound(audio.breakLight, rattle, 0.55f);
        SetSound(audio.breakMedium, rattleHeavy, 0.75f);
        SetSound(audio.breakHeavy, rattleHeavy, 0.9f);
        SetSound(audio.destroy, crash, 1f);
        valuable.audioPreset = audio;

        // This component is what the break and destroy patches look for when telling a piggy bank
        // apart from other valuables.
        go.AddComponent<PiggyBankObject>();
        return go;
    }

    private static GameObject BuildCoin(GameObject donor)
    {
        var go = UnityEngine.Object.Instantiate(donor, _holder);
        go.name = "Piggy Bank Coin";
        go.transform.localScale = Vector3.one;

        var valuable = go.GetComponent<ValuableObject>();
        var mesh = AssetLoader.Mesh("coin");
        var mat = BuildMaterial(FirstMaterial(go), "coin", "PiggyBank Coin", 0.6f, 0.7f);

        float scale = Plugin.CoinScale.Value;
        ReplaceVisual(go, mesh, mat, scale);
        var size = mesh.bounds.size;
        size.y = Mathf.Max(size.y, 0.025f);    // keep the coin's collider at least 2.5 cm thick
        // The thickness is raised before scaling: a mesh 0.005 thick at scale 1 gets a 0.025 box,
        // and at scale 2 a 0.05 box.
        FitCollider(go, new Bounds(mesh.bounds.center * scale, size * scale));

        valuable.volumeType = ValuableVolume.Type.Tiny;
        valuable.audioPresetPitch = 1f;
        valuable.debugVolume = false;

        var value = ScriptableObject.CreateInstance<Value>();
        value.name = "Value - Piggy Bank Coin";
        // Placeholder range only; PiggySmash sets each spawned coin's value through
        // dollarValueOverride.
        value.valueMin = 50f;
        value.valueMax = 100f;
        valuable.valuePreset = value;

        var durability = ScriptableObject.CreateInstance<Durability>();
        durability.name = "Durability - Piggy Bank Coin";
        durability.fragility = 25f;
        durability.durability = 100f;
        valuable.durabilityPreset = durability;

        valuable.physAttributePreset = MakeMass(valuable.physAttributePreset, 0.15f, "PhysAttribute - Piggy Bank Coin");
        valuable.particleColors = MakeGradient(new Color(1f, 0.85f, 0.4f), new Color(0.8f, 0.55f, 0.15f));

        var audio = CloneAudio(valuable.audioPreset, "PhysAudio - Piggy Bank Coin");
        var coins = AssetLoader.Clips("coin");
        SetSound(audio.impactLight, coins, 0.35f);
        SetSound(audio.impactMedium, coins, 0.5f);
        SetSound(audio.impactHeavy, coins, 0.65f);
        SetSound(audio.breakLight, coins, 0.4f);
        SetSound(audio.breakMedium, coins, 0.55f);
        SetSound(audio.breakHeavy, coins, 0.7f);
        SetSound(audio.destroy, coins, 0.7f);
        valuable.audioPreset = audio;

        // No PiggyBankObject is added, so coins never smash into more coins.
        return go;
    }

    /// <summary>New material on the donor's shader with the bundle's textures and the given metallic/smoothness.</summary>
    private static Material BuildMaterial(Material donorMat, string prefix, string name, float metallic, float smoothness)
    {
        // Reusing the donor's shader keeps the material compatible with the game's render
        // pipeline.
        var mat = new Material(donorMat.shader) { name = name };
        LogShader(mat);

        // Shaders name their texture slots differently, so every listed name that exists on the
        // shader receives the texture.
        SetTexture(mat, AssetLoader.Texture(prefix + "_albedo"), "_MainTex", "_BaseMap", "_BaseColorMap", "_Albedo");
        // The keyword is enabled only if the shader actually had a matching slot.
        if (SetTexture(mat, AssetLoader.Texture(prefix + "_normal"), "_BumpMap", "_NormalMap", "_NormalTex"))
            mat.EnableKeyword("_NORMALMAP");
        if (SetTexture(mat, AssetLoader.Texture(prefix + "_mask"), "_MetallicGlossMap"))
            mat.EnableKeyword("_METALLICGLOSSMAP");

        // A white tint leaves the albedo texture's colours unchanged.
        SetColor(mat, Color.white);
        SetFloat(mat, metallic, "_Metallic");
        SetFloat(mat, 1f, "_GlossMapScale");
        SetFloat(mat, smoothness, "_Glossiness", "_Smoothness");
        return mat;
    }

    private static Material FirstMaterial(GameObject go)
    {
        foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true))
            if (r.sharedMaterial != null)
                return r.sharedMaterial;
        // Used only when no mesh renderer in the donor has a material.
        return new Material(Shader.Find("Standard"));
    }

    /// <summary>Strips the donor's mesh renderers and adds one for the given mesh, under the "Object" child if there is one.</summary>
    private static void ReplaceVisual(GameObject go, Mesh mesh, Material mat, float scale)
    {
        // The new mesh goes under the "Object" child when one exists, otherwise under the root.
        var host = FindChildDeep(go.transform, "Object") ?? go.transform;

        foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true))
        {
            var mf = r.GetComponent<MeshFilter>();
            // Immediate destruction is used because the clone is queried again in the same frame
            // (FitCollider); deferred destruction would leave these renderers visible to those
            // queries.
            UnityEngine.Object.DestroyImmediate(r);
            if (mf != null)
                UnityEngine.Object.DestroyImmediate(mf);
        }
        foreach (var r in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            UnityEngine.Object.DestroyImmediate(r);

        var meshGo = new GameObject(mesh.name + " Mesh");
        // Passing false keeps the zeroed local position and rotation relative to the host.
        meshGo.transform.SetParent(host, false);
        meshGo.transform.localScale = Vector3.one * scale;
        // Copies the host's layer so rendering and physics layer rules treat the mesh like the
        // donor's visuals.
        meshGo.layer = host.gameObject.layer;
        meshGo.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = meshGo.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = mat;
        renderer.shadowCastingMode = ShadowCastingMode.On;
        renderer.receiveShadows = true;
    }

    /// <summary>Keeps exactly one non-trigger BoxCollider, fitted to the given bounds.</summary>
    private static void FitCollider(GameObject go, Bounds bounds)
    {
        // Triggers are ignored, and the first solid box collider found is the one that is kept.
        var collider = go.GetComponentsInChildren<Collider>(true)
            .Where(c => !c.isTrigger)
            .OfType<BoxCollider>()
            .FirstOrDefault();
        if (collider == null)
            throw new InvalidOperationException("Donor has no box collider");

        foreach (var other in go.GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger).ToArray())
        {
            if (other == collider)
                continue;
            // A childless child object holding at most two components (its Transform and the
            // collider) exists only for the collider, so the whole object is removed; otherwise
            // only the collider component is.
            bool staleHolder = other.gameObject != go && other.transform.childCount == 0 && other.GetComponents<Component>().Length <= 2;
            UnityEngine.Object.DestroyImmediate(staleHolder ? other.gameObject : other);
        }

        // Resets the collider's own transform so that center and size are read in the root's local
        // space.
        if (collider.gameObject != go)
        {
            collider.transform.localPosition = Vector3.zero;
            collider.transform.localRotation = Quaternion.identity;
            collider.transform.localScale = Vector3.one;
        }
        collider.center = bounds.center;
        collider.size = bounds.size;

        // Keeps the room overlap check's box in step with the new collider.
        var overlap = go.GetComponent<RoomVolumeCheck>();
        if (overlap != null)
        {
            overlap.CheckPosition = bounds.center;
            overlap.currentSize = bounds.size;
        }
    }

    private static Transform? FindChildDeep(Transform root, string name)
    {
        // GetComponentsInChildren includes the root itself, so it is excluded; the first matching
        // descendant wins.
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
            if (t != root && t.name == name)
                return t;
        return null;
    }

    private static PhysAttribute MakeMass(PhysAttribute donor, float mass, string name)
    {
        // A copy of the donor keeps its other physics settings; only the name and mass are
        // replaced.
        var attr = donor != null ? UnityEngine.Object.Instantiate(donor) : ScriptableObject.CreateInstance<PhysAttribute>();
        attr.name = name;
        attr.mass = mass;
        return attr;
    }

    private static PhysAudio CloneAudio(PhysAudio? donor, string name)
    {
        var audio = donor != null ? UnityEngine.Object.Instantiate(donor) : ScriptableObject.CreateInstance<PhysAudio>();
        audio.name = name;
        return audio;
    }

    private static void SetSound(Sound sound, AudioClip[] clips, float volume)
    {
        // Every sound in one call receives the same clip array instance.
        sound.Sounds = clips;
        sound.Volume = volume;
        sound.VolumeDefault = volume;
        sound.Pitch = 1f;
        sound.PitchDefault = 1f;
        sound.PitchRandom = 0.08f;
        sound.VolumeRandom = 0.1f;
    }

    private static Gradient MakeGradient(Color a, Color b)
    {
        var g = new Gradient();
        // Two colour keys blend from a to b; both alpha keys keep the gradient fully opaque.
        g.SetKeys(
            new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
        return g;
    }

    /// <summary>
    /// Returns whether any listed property existed, which lets the caller decide whether to enable
    /// a keyword.
    /// </summary>
    private static bool SetTexture(Material m, Texture tex, params string[] names)
    {
        bool any = false;
        foreach (var n in names)
            if (m.HasProperty(n))
            {
                m.SetTexture(n, tex);
                any = true;
            }
        return any;
    }

    private static void SetColor(Material m, Color c)
    {
        // Covers both the built-in and URP/HDRP naming of the tint property.
        foreach (var n in new[] { "_Color", "_BaseColor" })
            if (m.HasProperty(n))
                m.SetColor(n, c);
    }

    private static void SetFloat(Material m, float v, params string[] names)
    {
        foreach (var n in names)
            if (m.HasProperty(n))
                m.SetFloat(n, v);
    }

    private static void LogShader(Material m)
    {
        if (_loggedShader)
            return;
        _loggedShader = true;
        var props = new List<string>();
        for (var i = 0; i < m.shader.GetPropertyCount(); i++)
            props.Add(m.shader.GetPropertyName(i));
        Plugin.Log.LogDebug($"Donor shader {m.shader.name} properties: {string.Join(", ", props)}");
    }
}
