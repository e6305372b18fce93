/*
 * Runs the plug-in end to end through a GameHost: each test goes through Load, which rewrites the
 * shared config file and the per-reaction clip folders, loads the plug-in and waits for it to be
 * ready. The test then acts, steps frames and checks log counts, signal peaks, recorder state or
 * installed Harmony patches. Because the config file and folders are shared between tests, Load
 * resets both first, so earlier settings and clips do not carry over.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using NAudio.Wave;
using PeakReactionAudio.Core;
using PeakReactionAudio.Example;
using Photon.Pun;
using Xunit;

namespace PeakReactionAudio.Tests;

/// <summary>Each job through the plug-in as the example's host loads it, on the stand-in game world.</summary>
public class PluginTests
{
    /// <summary>
    /// Resolved against the current directory, and named after Plugin.Guid, so the plug-in reads
    /// and writes this same file.
    /// </summary>
    private static readonly string ConfigPath = Path.GetFullPath(Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg"));
    /// <summary>
    /// One folder per reaction, named by the enum member's name under the test binary's directory.
    /// </summary>
    private static string Folder(object id) => Path.Combine(AppContext.BaseDirectory, id.ToString()!);

    private static void WriteTone(string path, int rate, float seconds)
    {
        // A 440 Hz sine at amplitude 0.5; for example 44100 Hz × 0.4 s gives 17640 samples.
        var samples = Enumerable.Range(0, (int)(rate * seconds)).Select(i => 0.5f * MathF.Sin(2 * MathF.PI * 440 * i / rate)).ToArray();
        // 16-bit mono PCM, so the float samples are scaled to short values when written.
        using var writer = new WaveFileWriter(path, new WaveFormat(rate, 16, 1));
        writer.WriteSamples(samples, 0, samples.Length);
    }

    /// <summary>Writes the config file and the clips (a tone per reaction unless given), then loads the plug-in.</summary>
    private static GameHost Load(string config = "", bool shortSamples = false, float seconds = 0.4f, Action? clips = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        // An empty string leaves every setting to the plug-in's defaults, which the first test
        // expects to find written back.
        File.WriteAllText(ConfigPath, config);
        foreach (var id in Enum.GetValues<ReactionId>())
        {
            // Deleting first removes clips left behind by an earlier test.
            if (Directory.Exists(Folder(id))) Directory.Delete(Folder(id), true);
            Directory.CreateDirectory(Folder(id));
            // When a callback is given, the folders stay empty except for whatever that callback
            // writes.
            if (clips == null) WriteTone(Path.Combine(Folder(id), "tone.wav"), 44100, seconds);
        }
        // Runs before the host exists, so the plug-in's scan finds these files on load.
        clips?.Invoke();
        var host = new GameHost(shortSamples);
        host.LoadPlugin();
        // Fails the test if the host is not ready within 30 seconds.
        Assert.True(host.WaitReady(TimeSpan.FromSeconds(30)));
        return host;
    }

    /// <summary>
    /// Method names whose patch owners start with Plugin.Guid, sorted so they can be compared with
    /// an ordered array; the result is empty once the hooks are removed.
    /// </summary>
    private static string[] Patched() => Harmony.GetAllPatchedMethods()
        .Where(method => Harmony.GetPatchInfo(method)!.Owners.Any(owner => owner.StartsWith(Plugin.Guid)))
        .Select(method => method.Name).Order().ToArray();

    [Fact]
    public void LoadingWritesEverySettingAndInstallsTheHooks()
    {
        using var host = Load();
        var text = File.ReadAllText(ConfigPath);
        foreach (var setting in new[] { "[General]", "Enabled = True", "MasterVolume = 0.5", "CooldownSeconds = 3", "DebugLogging = False" })
            Assert.Contains(setting, text);
        foreach (var id in Enum.GetNames<ReactionId>()) Assert.Contains($"[Event.{id}]", text);
        // Four General settings plus two lines per reaction section; a line is counted when it
        // contains " = ".
        Assert.Equal(4 + 2 * ReactionIds.Count, text.Split('\n').Count(line => line.Contains(" = ")));
        Assert.Equal(["HandleLife", "Land", "PushToTalk", "Reach", "ReviveCharacter", "StartProc", "StopRecording", "TargetCanBeHelped", "UnPassOutDone"], Patched());
    }

    [Fact]
    public void TheScanTakesWavOggAndMp3AndSkipsLongOrBrokenFiles()
    {
        using var host = Load(clips: () =>
        {
            WriteTone(Path.Combine(Folder(ReactionId.PrePassOut), "tone.wav"), 22050, 0.4f);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "clip.ogg"), Path.Combine(Folder(ReactionId.PullPlayer), "clip.ogg"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "clip.mp3"), Path.Combine(Folder(ReactionId.BeingPulled), "clip.mp3"));
            // At 8000 Hz a 61 s tone stays small on disk yet passes the 60-second limit, so the
            // file is rejected.
            WriteTone(Path.Combine(Folder(ReactionId.Falling), "long.wav"), 8000, 61f);
            File.WriteAllText(Path.Combine(Folder(ReactionId.HardLanding), "broken.wav"), "not audio");
        });
        // Each count line must appear exactly once; the rejected Falling and HardLanding clips
        // leave those reactions with zero files.
        foreach (var (id, count) in new[] { (ReactionId.PrePassOut, 1), (ReactionId.PullPlayer, 1), (ReactionId.BeingPulled, 1), (ReactionId.Falling, 0), (ReactionId.HardLanding, 0) })
            Assert.Equal(1, host.Logged($"{id}: {count} valid audio file(s)."));
        Assert.Equal(1, host.Logged("long.wav: Invalid audio or duration exceeds 60 seconds."));
        Assert.Equal(1, host.Logged("Skipped audio " + Path.Combine(Folder(ReactionId.HardLanding), "broken.wav")));
        // The decoded clips carry their tone (amplitude 0.5 at master volume 0.5) into the voice.
        foreach (var word in new[] { "warn", "pull", "pulled" }) Assert.InRange(host.Act(word)!.VoicePeak, 0.2f, 0.3f);
    }

    [Fact]
    public void EachReactionReachesTheOutgoingVoice()
    {
        // Debug logging makes each reaction log a "queued" line.
        using var host = Load("[General]\nDebugLogging = true");
        foreach (var (word, id) in new[] { ("warn", ReactionId.PrePassOut), ("pull", ReactionId.PullPlayer), ("pulled", ReactionId.BeingPulled),
            ("fall", ReactionId.Falling), ("land", ReactionId.HardLanding), ("wake", ReactionId.RegainConsciousness), ("revive", ReactionId.Revived) })
        {
            Assert.InRange(host.Act(word)!.Reaction, 15, 25);
            Assert.Equal(1, host.Logged($"{id}: queued"));
        }
        // Seven lines in total means no reaction queued more than once.
        Assert.Equal(7, host.Logged(": queued"));
    }

    [Fact]
    public void ASixteenBitVoiceCarriesTheClip()
    {
        // The 16-bit voice path still yields about 0.5 × 0.5 = 0.25 at its peak.
        using var host = Load(shortSamples: true);
        Assert.InRange(host.Act("land")!.VoicePeak, 0.2f, 0.3f);
    }

    [Fact]
    public void TheMonitorPlaysTheClipAndNeverTheMicrophone()
    {
        using var host = Load();
        host.Microphone = 0.1f;
        host.VoiceHandler.pushToTalkHeld = true;
        // With the microphone at 0.1 and push-to-talk held for 20 frames, the monitor stays
        // silent.
        host.Frames(20);
        Assert.Equal(0f, host.Seen.MonitorPeak);
        var seen = host.Act("land")!;
        Assert.InRange(seen.MonitorPeak, 0.2f, 0.3f);
        // The voice carries the clip plus the microphone, about 0.25 + 0.1 = 0.35, while the
        // monitor carries only the clip.
        Assert.InRange(seen.VoicePeak, 0.3f, 0.4f);
    }

    [Fact]
    public void ADisabledEventStaysSilentAndTheCooldownHoldsBackARepeat()
    {
        // HardLanding is disabled, and the 30-second cooldown is long enough to block a second
        // fall within the test.
        using var host = Load("[General]\nCooldownSeconds = 30\n[Event.HardLanding]\nEnabled = false");
        Assert.Equal(0, host.Act("land")!.Reaction);
        Assert.True(host.Act("fall")!.Reaction > 0);
        // The repeat falls inside the cooldown, so nothing plays.
        Assert.Equal(0, host.Act("fall")!.Reaction);
    }

    [Fact]
    public void AGhostOnlyRevivesAndNothingPlaysOutsideARoom()
    {
        using var host = Load();
        // A ghost plays revive but not land.
        host.Local.IsGhost = true;
        Assert.Equal(0, host.Act("land")!.Reaction);
        Assert.True(host.Act("revive")!.Reaction > 0);
        host.Local.IsGhost = false;
        PhotonNetwork.InRoom = false;
        Assert.Equal(0, host.Act("fall")!.Reaction);
    }

    [Fact]
    public void DestroyingThePluginRestoresTheRecorderAndRemovesTheHooks()
    {
        // A 3-second clip keeps playing while the recorder state is checked.
        using var host = Load(seconds: 3f);
        host.Act("land");
        Assert.True(host.Recorder.TransmitEnabled);
        // During the clip, transmission is forced on and both voice detection flags are off.
        Assert.False(host.Recorder.VoiceDetection || host.Dsp.VAD);
        host.Quit();
        Assert.False(host.Recorder.TransmitEnabled);
        Assert.True(host.Recorder.VoiceDetection && host.Dsp.VAD);
        Assert.Empty(Patched());
        var sent = host.Seen.Sent;
        host.Frames(5);
        // An unchanged sent value across five frames shows nothing is transmitted after quitting.
        Assert.Equal(sent, host.Seen.Sent);
    }

    [Fact]
    public void ARecorderRestartUnbindsAndTheNextPushToTalkBindsTheNewVoice()
    {
        using var host = Load();
        host.Recorder.RecordingEnabled = false;
        // Turning recording off removes the AudioSource from the plug-in's object.
        Assert.Null(host.PluginObject!.GetComponent<UnityEngine.AudioSource>());
        host.Recorder.RecordingEnabled = true;
        host.Frames(2);
        // A second bind line shows the voice was bound again after recording restarted.
        Assert.Equal(2, host.Logged("Bound LocalVoiceAudio"));
        Assert.True(host.Act("land")!.Reaction > 0);
    }
}
