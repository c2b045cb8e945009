/*
 * Stand-in for the game's saves, the running game, its language and its preferences, all held in
 * memory: the example and the tests add and delete characters and worlds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public enum FileSource { Local }

public sealed class PlayerProfile
{
    private readonly string filename;
    private readonly long playerId;
    public FileSource m_fileSource;

    public PlayerProfile(string filename, long playerId)
    {
        this.filename = filename;
        this.playerId = playerId;
    }

    public string GetFilename() => filename;
    public long GetPlayerID() => playerId;
}

public sealed class World
{
    public string m_name;
    public long m_uid;
    public SaveDataError m_dataError;

    public World(string name, long uid)
    {
        m_name = name;
        m_uid = uid;
    }

    public enum SaveDataError { NoError, Corrupt }
}

public static class SaveSystem
{
    public static readonly List<PlayerProfile> Profiles = new();
    public static readonly List<World> Worlds = new();

    public static List<PlayerProfile> GetAllPlayerProfiles() => new(Profiles);
    public static List<World> GetWorldList() => new(Worlds);
}

/// <summary>
/// The main scene's game: on Start the profile given to SetProfile, found among the saves, becomes
/// the player's.
/// </summary>
public sealed class Game : MonoBehaviour
{
    private static string profileName;
    private PlayerProfile profile;

    public static Game instance { get; private set; }

    public static void SetProfile(string filename, FileSource fileSource) => profileName = filename;

    private void Start()
    {
        profile = SaveSystem.GetAllPlayerProfiles().Find(candidate => candidate.GetFilename() == profileName);
        instance = this;
    }

    private void OnDisable() => instance = null;

    public PlayerProfile GetPlayerProfile() => profile;

    /// <summary>
    /// Quits to the main menu.
    /// </summary>
    public void Logout() => Scenes.Load("start");
}

public sealed class Localization
{
    private string language = "English";

    public static Localization instance { get; } = new();
    public static event Action OnLanguageChange;

    public string GetSelectedLanguage() => language;

    public void SetLanguage(string language)
    {
        this.language = language;
        OnLanguageChange?.Invoke();
    }
}

public static class PlatformPrefs
{
    private static readonly Dictionary<string, string> values = new();

    public static void SetString(string key, string value) => values[key] = value;
    public static void SetBool(string key, bool value) => values[key] = value.ToString();
    public static bool GetBool(string key, bool defaultValue) => values.TryGetValue(key, out string value) ? bool.Parse(value) : defaultValue;
    public static void DeleteAll() => values.Clear();
}
