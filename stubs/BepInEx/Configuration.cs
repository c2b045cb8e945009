/*
 * Stand-in for BepInEx's config file: a [Section] line, then Key = value lines. A bound entry takes
 * the file's value where the file has one, else its default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    private readonly string path;
    private readonly List<(string section, string key, Action<string> set)> entries = new();

    public ConfigFile(string path)
    {
        this.path = path;
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        ConfigEntry<T> entry = new();
        entries.Add((section, key, text => entry.Value = text is null ? defaultValue : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)));
        Reload();
        return entry;
    }

    /// <summary>
    /// Reads the file again into every bound entry.
    /// </summary>
    public void Reload()
    {
        Dictionary<(string, string), string> values = new();
        string section = null;
        foreach (string raw in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
        {
            string line = raw.Trim();
            int equals = line.IndexOf('=');
            if (line.StartsWith("[") && line.EndsWith("]"))
                section = line.Substring(1, line.Length - 2);
            else if (equals > 0 && !line.StartsWith("#"))
                values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
        }
        foreach ((string section, string key, Action<string> set) entry in entries)
            entry.set(values.TryGetValue((entry.section, entry.key), out string value) ? value : null);
    }
}

public sealed class ConfigEntry<T>
{
    public T Value { get; set; }
}
