/*
 * Entry point of the mod. Awake builds the config, audio library, controller and voice runtime,
 * then installs the patches. Start begins loading audio and preparing rates. Each Update binds the
 * controller to the current local character and ticks it.
 */
using System;
using System.Collections;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using PeakReactionAudio.Core;

namespace PeakReactionAudio;

[BepInPlugin(Guid, Name, Version)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "com.github.sylaria.PeakReactionAudio";
    public const string Name = "PeakReactionAudio";
    public const string Version = "0.1.0";

    internal static Plugin? Instance { get; private set; }
    internal ModConfig? Options { get; private set; }
    internal ReactionController Controller { get; private set; } = null!;
    internal VoiceRuntime? Voice { get; private set; }
    internal ManualLogSource Log => Logger;
    private AudioLibrary? _library;
    private PatchInstaller? _patches;
    private bool _running;

    private void Awake()
    {
        Instance = this;
        Options = new(Config);
        _library = new(Logger);
        Controller = new(this);
        // A voice setup failure is logged and leaves Voice null; hooks and Update then skip voice
        // work.
        try { Voice = new(this, _library); }
        catch (Exception ex) { Logger.LogError($"Voice integration unavailable; reaction audio cannot start: {ex}"); }
        _patches = new(this);
        _patches.Install();
        Logger.LogInfo($"{Name} {Version} loaded. {ReactionIds.Count} reactions; all cooldowns default to 3 seconds.");
    }

    /// <summary>
    /// Rate preparation starts alongside loading but waits for the library's Ready flag.
    /// </summary>
    private void Start() { StartCoroutine(LoadAudio()); StartCoroutine(_library!.PrepareRequestedRates()); }
    /// <summary>
    /// Steps the loader by hand because C# does not allow yield inside a try that has a catch. An
    /// exception stops loading and leaves Ready false, so rate preparation never begins.
    /// </summary>
    private IEnumerator LoadAudio() { var loader = _library!.Load(Path.GetDirectoryName(Info.Location)); while (true) { object? current; try { if (!loader.MoveNext()) break; current = loader.Current; } catch (Exception ex) { Logger.LogError($"Audio loading stopped: {ex}"); break; } yield return current; } (loader as IDisposable)?.Dispose(); }

    private void Update()
    {
        var enabled = Options!.Enabled.Value;
        var local = enabled ? Character.localCharacter : null;
        // Rebinds only when the local character changes or the Enabled setting flips; when
        // disabled, null is bound.
        if (local != Controller.Character || enabled != _running)
        {
            Controller.Bind(local);
            _running = enabled;
        }
        Voice?.Update(local);
        if (!enabled || local == null) return;
        // Any Tick exception is treated as a Falling detection failure and disables only that
        // reaction.
        try { Controller.Tick(); }
        catch (Exception ex) { Controller.Disable(ReactionId.Falling); Logger.LogError($"Falling detection disabled: {ex}"); }
    }

    /// <summary>
    /// Resetting _running makes the next Update rebind after the plugin is re-enabled.
    /// </summary>
    private void OnDisable() { Voice?.Unbind(true); Controller?.Bind(null); _running = false; }
    private void OnDestroy()
    {
        try { Voice?.Dispose(); }
        finally
        {
            _patches?.Dispose();
            // Clears the static instance only while it still points to this plugin.
            if (Instance == this) Instance = null;
        }
    }
}
