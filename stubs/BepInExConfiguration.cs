// Stand-in for BepInEx's config files (BepInEx.Configuration): values are read from the file where it
// holds them, and the file is written back with every bound entry so a player can see and edit them.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    private readonly string _path;
    private readonly Dictionary<(string Section, string Key), string> _saved = new();
    private readonly List<(string Section, string Key, string Description, string Value)> _bound = new();

    public ConfigFile(string path)
    {
        _path = path;
        if (!File.Exists(path)) return;
        var section = "";
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
            else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and var at) _saved[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
        var converter = TypeDescriptor.GetConverter(typeof(T));
        var value = defaultValue;
        // A value that does not parse keeps the default.
        if (_saved.TryGetValue((section, key), out var text))
            try { value = (T)converter.ConvertFromInvariantString(text)!; } catch (Exception) { }
        if (configDescription.AcceptableValues != null) value = (T)configDescription.AcceptableValues.Clamp(value!);
        _bound.Add((section, key, configDescription.Description, converter.ConvertToInvariantString(value)!));
        // Binding the same section and key again adds a second entry here, whereas BepInEx hands
        // back the entry already bound.
        Save();
        return new(value);
    }

    private void Save()
    {
        var text = new StringBuilder();
        foreach (var section in _bound.Select(entry => entry.Section).Distinct())
        {
            text.AppendLine($"[{section}]").AppendLine();
            foreach (var entry in _bound.Where(entry => entry.Section == section))
                text.AppendLine($"## {entry.Description}").AppendLine($"{entry.Key} = {entry.Value}").AppendLine();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, text.ToString());
    }
}

public sealed class ConfigEntry<T>(T value)
{
    /// <summary>
    /// Value is read-only here; in BepInEx it can be set, which raises SettingChanged and may save
    /// the file.
    /// </summary>
    public T Value { get; } = value;
}

public sealed class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
{
    public string Description { get; } = description;
    public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
}

public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
{
    public override object Clamp(object value) =>
        value is T v ? v.CompareTo(minValue) < 0 ? minValue : v.CompareTo(maxValue) > 0 ? maxValue : v : value;
}
