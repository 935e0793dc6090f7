// Stand-in for BepInEx's configuration, which can't be had here: a ConfigFile reads the plug-in's .cfg file
// ("[Section]" and "Key = value" lines, "#" comments) and Bind gives the file's value, else the default.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly Dictionary<string, string> values = new();

    public ConfigFile(string path)
    {
        var section = "";
        foreach (var raw in File.Exists(path) ? File.ReadAllLines(path) : [])
        {
            var line = raw.Trim();
            var eq = line.IndexOf('=');
            if (line.StartsWith('['))
                section = line.Trim('[', ']');
            else if (eq > 0 && !line.StartsWith('#'))
                values[section + "." + line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => new()
    {
        Value = values.TryGetValue(section + "." + key, out var s)
            ? (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), s) : Convert.ChangeType(s, typeof(T)))
            : defaultValue,
    };
}

public class ConfigEntry<T>
{
    public T Value { get; set; }
}
