using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace PiggyBank;

/// <summary>
/// Reads the "piggybank" asset bundle shipped at the root of the plugin folder: meshes, textures and sounds
/// for the piggy bank and its coins.
/// </summary>
internal static class AssetLoader
{
    /// <summary>
    /// Stays null until Load succeeds. Mesh, Texture and Clips dereference it, so they must only
    /// run after Load.
    /// </summary>
    private static AssetBundle? _bundle;

    internal static void Load(string pluginDir)
    {
        var path = Path.Combine(pluginDir, "piggybank");
        if (!File.Exists(path))
            throw new FileNotFoundException("Asset bundle not found. Reinstall the mod.", path);
        _bundle = AssetBundle.LoadFromFile(path);
        if (_bundle == null)
            throw new InvalidDataException($"Could not load the asset bundle {path}. It may be corrupt or built for a different Unity version.");
    }

    internal static Mesh Mesh(string name) => Get<Mesh>(name);
    internal static Texture2D Texture(string name) => Get<Texture2D>(name);

    /// <summary>All sounds named <c>prefix_N</c> in the bundle (e.g. rattle_0..rattle_5).</summary>
    internal static AudioClip[] Clips(string prefix)
    {
        // The pattern is anchored, and the suffix must be digits only. So "rattle" matches
        // "Rattle_3" but not "rattle_heavy_0", which keeps the light and heavy rattle sets apart.
        var re = new Regex("^" + Regex.Escape(prefix) + @"_\d+$", RegexOptions.IgnoreCase);
        var list = new List<AudioClip>();
        foreach (var clip in _bundle!.LoadAllAssets<AudioClip>())
            if (re.IsMatch(clip.name))
                list.Add(clip);
        // An empty set throws instead of returning an empty array, so a missing sound fails the
        // build.
        if (list.Count == 0)
            throw new FileNotFoundException($"No sounds named {prefix}_N in the asset bundle.");
        return list.ToArray();
    }

    private static T Get<T>(string name) where T : UnityEngine.Object
    {
        // A name that is absent or of another asset type throws here rather than returning null.
        var asset = _bundle!.LoadAsset<T>(name);
        if (asset == null)
            throw new FileNotFoundException($"{typeof(T).Name} \"{name}\" is missing from the asset bundle.");
        return asset;
    }
}
