/*
 * Stand-in for BepInEx's log source: each line goes to the console under the plugin's name.
 */
using System;

namespace BepInEx.Logging;

public sealed class ManualLogSource
{
    private readonly string name;

    public ManualLogSource(string name)
    {
        this.name = name;
    }

    public void LogError(object data) => Console.WriteLine($"[Error  :{name,10}] {data}");
}
