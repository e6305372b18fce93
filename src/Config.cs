/*
 * Binds the BepInEx settings: a master switch, effects volume, a shared cooldown and debug
 * logging, plus an enable flag and a volume for each reaction, each reaction under its own
 * section.
 */
using System;
using BepInEx.Configuration;
using PeakReactionAudio.Core;

namespace PeakReactionAudio;

internal sealed class EventOptions
{
    public EventOptions(ConfigFile config, ReactionId id)
    {
        // The section is "Event." plus the enum name, so renaming a ReactionId moves its settings
        // to a new section.
        var section = "Event." + id;
        Enabled = config.Bind(section, "Enabled", true, "Enable this event. Restart after editing the config file.");
        // Gain from 0 to 2; the default of 1 leaves the clip level unchanged.
        Volume = config.Bind(section, "Volume", 1f, new ConfigDescription("Event gain.", new AcceptableValueRange<float>(0f, 2f)));
    }
    public ConfigEntry<bool> Enabled { get; }
    public ConfigEntry<float> Volume { get; }
}

internal sealed class ModConfig
{
    public ModConfig(ConfigFile config)
    {
        Enabled = config.Bind("General", "Enabled", true, "Enable reactions. Restart after editing config files.");
        MasterVolume = config.Bind("General", "MasterVolume", 0.5f, new ConfigDescription("Gain of the effects bus; microphone gain is unchanged.", new AcceptableValueRange<float>(0f, 2f)));
        Cooldown = config.Bind("General", "CooldownSeconds", 3f, new ConfigDescription("Cooldown duration for all events. Each event counts separately.", new AcceptableValueRange<float>(0f, 300f)));
        Debug = config.Bind("General", "DebugLogging", false, "Log event IDs and skip reasons; never microphone samples.");
        // Sized by ReactionIds.Count and indexed by (int)id, so every enum value must lie below
        // that count or the loop throws.
        Events = new EventOptions[ReactionIds.Count];
        foreach (ReactionId id in Enum.GetValues(typeof(ReactionId))) Events[(int)id] = new(config, id);
    }
    /// <summary>
    /// Clamps any float entry to 0 to 300, using fallback when the value is NaN or infinite, per
    /// Limits.Clamp.
    /// </summary>
    public static float Safe(ConfigEntry<float> entry, float fallback) => Limits.Clamp(entry.Value, 0f, 300f, fallback);
    public ConfigEntry<bool> Enabled { get; }
    public ConfigEntry<float> MasterVolume { get; }
    public ConfigEntry<float> Cooldown { get; }
    public ConfigEntry<bool> Debug { get; }
    public EventOptions[] Events { get; }
}
