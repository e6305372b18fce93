using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;

namespace PeakReactionAudio.Example;

/// <summary>What the host saw over some frames: voice frames sent, those carrying reaction audio, peaks.</summary>
public sealed class Tally
{
    public int Sent, Reaction;
    public float VoicePeak, MonitorPeak;
    public override string ToString() =>
        $"{Sent} voice frames sent, {Reaction} with reaction audio (peak {VoicePeak:F3}); monitor peak {MonitorPeak:F3}";
}

/// <summary>
/// Does the mod loader's and the game's part on the stand-ins: builds the game world, loads the
/// plug-in as BepInEx does, plays 20 ms frames and acts out the game events.
/// </summary>
public sealed class GameHost : IDisposable
{
    public const int Rate = 48000, FrameSize = 960;
    private readonly List<GameObject> _world = new();
    private readonly TextWriter _console = Console.Out;
    private readonly List<string> _log = new();

    public GameHost(bool shortSamples = false)
    {
        Console.SetOut(new LogTap(_console, _log));
        PhotonNetwork.InRoom = true;
        var connection = Spawn("Voice connection").AddComponent<VoiceConnection>();
        connection.ClientState = ClientState.Joined;
        Local = SpawnCharacter("Local character", true);
        Remote = SpawnCharacter("Remote character", false);
        Character.localCharacter = Local;
        Recorder = Local.gameObject.AddComponent<Recorder>();
        Dsp = Local.gameObject.AddComponent<WebRtcAudioDsp>();
        Recorder.VoiceDetection = Dsp.VAD = true;
        var info = new VoiceInfo(Rate, 1, FrameSize);
        Recorder.Setup(connection, shortSamples ? new LocalVoiceAudio<short>(info) : new LocalVoiceAudio<float>(info));
        VoiceHandler = Local.gameObject.AddComponent<CharacterVoiceHandler>();
        VoiceHandler.Initialized = true;
    }

    public Character Local { get; }
    public Character Remote { get; }
    public Recorder Recorder { get; }
    public WebRtcAudioDsp Dsp { get; }
    public CharacterVoiceHandler VoiceHandler { get; }
    public GameObject? PluginObject { get; private set; }
    /// <summary>The level of every microphone sample pushed.</summary>
    public float Microphone { get; set; }
    public Tally Seen { get; private set; } = new();

    /// <summary>How many lines written to the console so far contain the text.</summary>
    public int Logged(string text) { lock (_log) return _log.Count(line => line.Contains(text)); }

    /// <summary>As BepInEx does: a GameObject given the plug-in's component, whose Awake runs at once.</summary>
    public void LoadPlugin() => (PluginObject = Spawn("BepInEx_Manager")).AddComponent<Plugin>();

    public void Quit()
    {
        if (PluginObject != null) UnityEngine.Object.Destroy(PluginObject);
        PluginObject = null;
    }

    /// <summary>Plays frames until the clips are scanned and prepared at the voice's rate; false at the cap.</summary>
    public bool WaitReady(TimeSpan cap)
    {
        var clock = Stopwatch.StartNew();
        while (Logged($"Reaction PCM prepared: {Rate} Hz") == 0)
        {
            if (clock.Elapsed > cap) return false;
            Frame();
            Thread.Sleep(1);
        }
        return true;
    }

    /// <summary>One 20 ms frame: the game's loop, one microphone frame pushed, one monitor frame read.</summary>
    public void Frame()
    {
        PlayerLoop.RunFrame();
        var sent = Recorder.Voice switch
        {
            LocalVoiceAudio<float> voice => voice.PushDataAsync(Enumerable.Repeat(Microphone, FrameSize).ToArray()),
            LocalVoiceAudio<short> voice => voice.PushDataAsync(Enumerable.Repeat((short)(Microphone * 32768f), FrameSize).ToArray())
                ?.Select(sample => sample / 32768f).ToArray(),
            _ => null,
        };
        if (sent != null)
        {
            Seen.Sent++;
            if (sent.Any(sample => Math.Abs(sample - Microphone) > 1e-3f))
            {
                Seen.Reaction++;
                Seen.VoicePeak = Math.Max(Seen.VoicePeak, sent.Max(Math.Abs));
            }
        }
        var monitor = PluginObject?.GetComponent<AudioSource>();
        if (monitor is { isPlaying: true, clip: { } clip })
        {
            var read = new float[FrameSize];
            clip.GetData(read, 0);
            Seen.MonitorPeak = Math.Max(Seen.MonitorPeak, read.Max(Math.Abs));
        }
    }

    public void Frames(int count) { for (var i = 0; i < count; i++) Frame(); }

    /// <summary>Acts out one event word, then plays two seconds; null for an unknown word.</summary>
    public Tally? Act(string word)
    {
        Seen = new();
        var data = Local.data;
        switch (word)
        {
            case "warn":
                Local.refs.afflictions.shouldPassOut = true;
                for (var progress = 0f; progress < 0.6f; progress += 0.02f) { data.passOutValue = progress; Frame(); }
                data.passOutValue = 0f;
                Local.refs.afflictions.shouldPassOut = false;
                break;
            case "pull": Reach(Local, Remote); break;
            case "pulled": Reach(Remote, Local); break;
            case "fall": Airborne(2f, -8f); break;
            case "land": Airborne(1.2f, -12f); break;
            case "wake":
                data.passedOut = data.fullyPassedOut = true;
                data.fullyConscious = false;
                Frames(10);
                Local.UnPassOutDone();
                break;
            case "revive":
                data.dead = true;
                data.fullyConscious = false;
                Frames(10);
                Local.ReviveCharacter();
                break;
            default: return null;
        }
        Frames(100);
        return Seen;
    }

    private void Reach(Character helper, Character target)
    {
        target.data.isClimbing = true;
        for (var i = 0; i < 10; i++) { helper.GetComponent<CharacterGrabbing>()!.Reach(); Frame(); }
        target.data.isClimbing = false;
    }

    private void Airborne(float seconds, float velocityY)
    {
        var data = Local.data;
        data.isGrounded = false;
        data.avarageVelocity = data.avarageLastFrameVelocity = new Vector3(0f, velocityY, 0f);
        for (data.sinceGrounded = 0f; data.sinceGrounded < seconds; data.sinceGrounded += (float)PlayerLoop.FrameSeconds) Frame();
        Local.GetComponent<CharacterMovement>()!.Land();
        data.avarageVelocity = data.avarageLastFrameVelocity = default;
    }

    private GameObject Spawn(string name)
    {
        var gameObject = new GameObject(name);
        _world.Add(gameObject);
        return gameObject;
    }

    private Character SpawnCharacter(string name, bool local)
    {
        var character = Spawn(name).AddComponent<Character>();
        character.IsLocal = local;
        character.data.fullyConscious = character.data.isGrounded = true;
        character.gameObject.AddComponent<CharacterMovement>();
        character.gameObject.AddComponent<CharacterGrabbing>();
        return character;
    }

    /// <summary>Destroys the whole world, the plug-in first, and gives the console back.</summary>
    public void Dispose()
    {
        Quit();
        foreach (var gameObject in _world) UnityEngine.Object.Destroy(gameObject);
        Character.localCharacter = null;
        PhotonNetwork.InRoom = false;
        Console.SetOut(_console);
    }

    /// <summary>Keeps the lines written to the console, where the mod loader's log goes.</summary>
    private sealed class LogTap(TextWriter inner, List<string> lines) : TextWriter
    {
        public override Encoding Encoding => inner.Encoding;
        public override void WriteLine(string? value)
        {
            lock (lines) lines.Add(value ?? "");
            inner.WriteLine(value);
        }
    }
}
