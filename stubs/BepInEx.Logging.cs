// Stand-in for BepInEx's logging, which can't be had here: a log source writes "[Level: Name] message" to the console.
using System;

namespace BepInEx.Logging;

public class ManualLogSource(string sourceName)
{
    public void LogInfo(object data) => Write("Info", data);
    public void LogError(object data) => Write("Error", data);
    public void LogDebug(object data) => Write("Debug", data);
    private void Write(string level, object data) => Console.WriteLine($"[{level}: {sourceName}] {data}");
}
