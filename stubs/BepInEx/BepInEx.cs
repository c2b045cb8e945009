/*
 * Stand-in for the BepInEx mod loader's plugin base: each plugin gets its config file and its log
 * from its BepInPlugin attribute.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
    }

    public string GUID { get; }
    public string Name { get; }
}

public static class Paths
{
    public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
        Config = new(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        Logger = new(info.Name);
    }

    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
}
