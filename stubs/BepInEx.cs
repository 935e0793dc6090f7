// Stand-in for BepInEx 5, the plug-in loader, which can't be had here: the plug-in attributes, BaseUnityPlugin
// with its Logger and Config, and Chainloader, which loads a plug-in's DLL as BepInEx does.
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx;

public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name) = (GUID, Name);

    public string GUID { get; }
    public string Name { get; }
}

public class BepInDependency : Attribute
{
    public BepInDependency(string DependencyGUID) { }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        var info = GetType().GetCustomAttribute<BepInPlugin>();
        Logger = new ManualLogSource(info.Name);
        Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
    }

    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}

public static class Chainloader
{
    /// <summary>Creates the DLL's plug-in class on a new game object and wakes it.</summary>
    public static void LoadPlugin(string path)
    {
        var type = Assembly.LoadFrom(path).GetTypes().First(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.IsDefined(typeof(BepInPlugin)));
        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent(type);
        manager.SendMessage("Awake");
    }
}
