// Stand-in for the BepInEx mod loader's plug-in base (BepInEx): what a loaded plug-in gets from it,
// its metadata, its assembly's path, its config file and its log.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
{
    public string GUID { get; } = GUID;
    public string Name { get; } = Name;
    public string Version { get; } = Version;
}

public sealed class PluginInfo(string location)
{
    public string Location { get; } = location;
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    /// <summary>
    /// The config file lies at BepInEx/config/GUID.cfg under the working directory, the game's folder.
    /// </summary>
    protected BaseUnityPlugin()
    {
        var metadata = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException($"{GetType()} has no [BepInPlugin].");
        Info = new(GetType().Assembly.Location);
        Config = new(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        Logger = new(metadata.Name);
    }

    public PluginInfo Info { get; }
    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
}
