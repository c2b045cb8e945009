using System;
using System.IO;
using BepInEx;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DalveFen;

/// <summary>
/// Loads the plugin once per run, as the example does, into a temporary game folder, and plays
/// the example's commands; Reset gives each test a fresh game at its main menu.
/// </summary>
internal static class Play
{
    internal static readonly StringWriter Log = new();
    internal static readonly QuickJoin Plugin = Load();
    internal static readonly string LoadLog = Log.ToString();

    internal static string Stored => Path.Combine(Paths.ConfigPath, "calvetro.dalvefen");
    internal static bool Prompting => ZNet.instance && ZNet.instance.m_passwordDialog.gameObject.activeSelf;

    private static QuickJoin Load()
    {
        Console.SetOut(Log);
        return Program.Load(Directory.CreateTempSubdirectory("dalvefen").FullName);
    }

    internal static void Reset()
    {
        _ = Plugin;
        Directory.CreateDirectory(Paths.ConfigPath);
        SaveSystem.Profiles.Clear();
        SaveSystem.Worlds.Clear();
        GameServer.StopAll();
        PlatformPrefs.DeleteAll();
        FejdStartup.ServerPassword = null;
        Localization.instance.SetLanguage("English");
        if (Directory.Exists(Stored))
            Directory.Delete(Stored, true);
        File.Delete(Stored);
        Settings("");
        Log.GetStringBuilder().Clear();
    }

    /// <summary>
    /// Writes the cfg, reloads it and loads the main menu again.
    /// </summary>
    internal static void Settings(string lines)
    {
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "calvetro.dalvefen.cfg"), "[General]\n" + lines);
        Plugin.Config.Reload();
        Scenes.Load("start");
        Scenes.Update();
    }

    internal static void Run(params string[] lines)
    {
        foreach (string line in lines)
            Program.Run(line);
    }
}
