/*
 * Turns game callbacks into reaction sounds and mixes them into the local player's Photon voice
 * stream. ReactionController runs each callback through the Core episode rules, then Emit gates on
 * state, config and cooldown before asking the voice runtime to play. VoiceRuntime binds to the
 * local Recorder's LocalVoice on push-to-talk updates, using reflection. It creates a VoiceSession
 * that attaches a float or short post-processor plus a local monitor bus. VoiceSession.ApplyGate
 * starts queued clips, suspends voice detection while clips play, and sets transmission. Close
 * restores the vanilla transmit state.
 */
using System;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.Unity;
using PeakReactionAudio.Core;
using UnityEngine;

namespace PeakReactionAudio;

/// <summary>
/// Bridges fully verified vanilla game state to local audio events.
/// </summary>
internal sealed class ReactionController
{
    private readonly Plugin _plugin;
    private readonly Cooldowns _cooldowns = new();
    private readonly PrePassOutEpisode _warning = new();
    private readonly ActivityEpisode _pulling = new();
    private readonly ActivityEpisode _pulled = new();
    private readonly FallingEpisode _fall = new();
    /// <summary>
    /// This array is indexed by (int)ReactionId and has seven entries, so every id must map to 0
    /// through 6. Disable turns entries off, and no code here turns them back on.
    /// </summary>
    private readonly bool[] _available = [true, true, true, true, true, true, true];

    public ReactionController(Plugin plugin)
    {
        _plugin = plugin;
    }

    public Character? Character { get; private set; }

    private ModConfig Options => _plugin.Options;

    public void Bind(Character? character)
    {
        Character = character;
        var now = Time.unscaledTimeAsDouble;
        // Binding resets cooldowns and seeds every episode from the character's current state, so
        // a character bound mid-warning, mid-grab or mid-fall does not trigger at once.
        _cooldowns.Reset();
        // Reset marks the warning consumed. It therefore cannot fire until pass-out progress
        // returns to 0 while conscious, or until Recovered re-arms it.
        _warning.Reset(character?.data.passOutValue ?? 0f);
        // A grab within the last EndGap is treated as an ongoing pull, so the next Helping call
        // continues that episode instead of starting one.
        var grabbing = character != null && character.data.sinceGrabFriend < ActivityEpisode.EndGap;
        _pulling.Reset(now, grabbing);
        _pulled.Reset(now, grabbing);
        // Mirrors the exhausted wall-slide test in Tick, with a downward speed of at least
        // FallingEpisode.MinSlideSpeed.
        var sliding = character != null && character.data.isClimbing && character.data.outOfStaminaFor > 0f && character.data.avarageVelocity.y <= -FallingEpisode.MinSlideSpeed;
        _fall.Reset(character != null && !character.data.isGrounded && (sliding || character.data.sinceGrounded >= FallingEpisode.MinAirTime));
    }

    public void Disable(params ReactionId[] ids)
    {
        foreach (var id in ids) _available[(int)id] = false;
    }

    public bool Available(ReactionId id) => _available[(int)id];
    /// <summary>
    /// Only the bound character counts, and only while it is local. Events for any other character
    /// are ignored.
    /// </summary>
    private bool Local([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] Character? character) =>
        character != null && ReferenceEquals(character, Character) && character.IsLocal;
    private bool Conscious(Character? character) => Local(character) && character!.data.fullyConscious && !character.IsGhost;

    public void Tick()
    {
        if (!_available[(int)ReactionId.Falling]) return;
        var character = Character;
        if (character == null) return;
        var exhaustedClimb = character.data.isClimbing && character.data.outOfStaminaFor > 0f;
        var velocityY = character.data.avarageVelocity.y;
        // Climbing while out of stamina is not treated as stable, so a wall slide can count as a
        // fall. Being grounded, or any other climb, is stable and re-arms the fall episode.
        var stable = character.data.isGrounded || character.data.isClimbingAnything && !exhaustedClimb;
        // A carried, ghost, non-local or not fully conscious character is ineligible. This
        // restarts the 0.20 s persistence timer but does not re-arm the episode.
        var eligible = Conscious(character) && !stable && !character.data.isCarried;
        if (_fall.Observe(Time.unscaledTimeAsDouble, eligible, stable, character.data.sinceGrounded, velocityY, exhaustedClimb))
        {
            Debug(ReactionId.Falling,
                "detected " + (exhaustedClimb ? "wall slide" : "free fall") + ": " +
                $"air={character.data.sinceGrounded:F2}s, vy={velocityY:F2}, " +
                $"stamina={character.data.currentStamina:F3}+{character.data.extraStamina:F3}");
            Emit(ReactionId.Falling);
        }
    }

    public void LifeUpdated(Character character)
    {
        if (!Local(character)) return;
        // Being petrified does not count as being at risk of passing out.
        var atRisk = character.refs.afflictions.shouldPassOut && !character.data.shouldPetrify;
        if (_warning.Observe(character.data.passOutValue, atRisk, Conscious(character))) Emit(ReactionId.PrePassOut);
    }

    public void Helping(bool helping, bool beingHelped)
    {
        var now = Time.unscaledTimeAsDouble;
        // Both flags can be true in the same call. Each one feeds its own episode, so both
        // reactions can be emitted together.
        if (helping && _pulling.Seen(now)) Emit(ReactionId.PullPlayer);
        if (beingHelped && _pulled.Seen(now)) Emit(ReactionId.BeingPulled);
    }

    public void Landed(Character character, float airTime, float velocityY, bool wasConscious)
    {
        // wasConscious comes from the caller rather than the current state, so the landing is
        // judged on consciousness before impact.
        if (!Local(character) || character.data.isCarried || character.IsGhost) return;
        if (LandingRule.Matches(wasConscious, airTime, velocityY)) Emit(ReactionId.HardLanding);
    }

    public void Recovered(Character character, RecoverySnapshot before)
    {
        // When the snapshot yields a recovery, the pre-pass-out warning is re-armed before the
        // reaction is emitted.
        var reaction = before.Completed(Local(character) && character.data.fullyConscious);
        if (reaction == null) return;
        _warning.Recovered();
        Emit(reaction.Value);
    }

    private void Emit(ReactionId id)
    {
        var character = Character;
        // Checks run in order: local and conscious, ghost, availability, the global switch, the
        // per-event switch, cooldown, voice integration, then playback. A ghost passes only for
        // Revived.
        if (character == null || !Local(character) || !character.data.fullyConscious ||
            character.IsGhost && id != ReactionId.Revived || !_available[(int)id] || !Options.Enabled.Value) return;
        var options = Options.Events[(int)id];
        if (!options.Enabled.Value) return;
        var now = Time.unscaledTimeAsDouble;
        if (!_cooldowns.Ready(id, now, ModConfig.Safe(Options.Cooldown, 3f)))
        {
            Debug(id, "cooldown");
            return;
        }
        if (_plugin.Voice == null)
        {
            Debug(id, "voice integration unavailable");
            return;
        }

        if (!_plugin.Voice.TryPlay(id, ModConfig.Safe(options.Volume, 1f), out var selected, out var reason))
        {
            Debug(id, reason);
            return;
        }
        // The cooldown is recorded only after TryPlay succeeds, so a blocked or failed play does
        // not use up the cooldown.
        _cooldowns.Accepted(id, now);
        // reason can be non-empty even on success, for example when only the local monitor will
        // play the clip.
        Debug(id, "queued " + selected!.Path + (string.IsNullOrEmpty(reason) ? string.Empty : " (" + reason + ")"));
    }

    private void Debug(ReactionId id, string message)
    {
        if (Options.Debug.Value)
            _plugin.Log.LogInfo(id + ": " + message);
    }
}

/// <summary>
/// Mixes reaction clips into Photon's outgoing voice frames.
/// The atomic fields below keep diagnostic reads and fail-closed shutdown safe.
/// </summary>
internal abstract class VoiceProcessor : IDisposable
{
    /// <summary>
    /// These flags are ints so that Volatile can read and write them, with 0 meaning false and 1
    /// meaning true.
    /// </summary>
    private int _microphoneAllowed;
    private int _faulted;

    protected readonly float[] Work;
    protected readonly int Channels;
    public float MasterGain { get; set; } = 0.5f;

    public VoiceProcessor(int rate, int channels, int frameSize)
    {
        Bus = new MixBus(rate);
        Channels = channels;
        // Work is sized once from the frame size. A later buffer of a different length throws
        // inside Process, which faults the processor.
        Work = new float[frameSize];
    }

    public MixBus Bus { get; }
    public int MixedFrames => Volatile.Read(ref _mixedFrames);
    public int MicBlockedFrames => Volatile.Read(ref _micBlockedFrames);

    protected void CountMixedFrame(bool microphoneAllowed)
    {
        Interlocked.Increment(ref _mixedFrames);
        if (!microphoneAllowed) Interlocked.Increment(ref _micBlockedFrames);
    }
    public bool MicrophoneAllowed
    {
        get => Volatile.Read(ref _microphoneAllowed) != 0;
        set => Volatile.Write(ref _microphoneAllowed, value ? 1 : 0);
    }
    public bool Faulted => Volatile.Read(ref _faulted) != 0;
    protected void Fault() => Volatile.Write(ref _faulted, 1);
    protected bool Stopped => Volatile.Read(ref _stopped) != 0;
    /// <summary>
    /// After Stop, Process returns null for every frame, and any active clips on the bus are
    /// cleared.
    /// </summary>
    public void Stop()
    {
        Interlocked.Exchange(ref _stopped, 1);
        Bus.Clear();
    }
    public void Dispose() => Stop();

    private int _stopped;
    private int _mixedFrames;
    private int _micBlockedFrames;
    public abstract void Attach(LocalVoice voice);
}

/// <summary>Float-sample post-processor for float voice streams.</summary>
internal sealed class FloatVoiceProcessor : VoiceProcessor, IProcessor<float>
{
    public FloatVoiceProcessor(int rate, int channels, int frameSize) : base(rate, channels, frameSize) { }

    public float[]? Process(float[] buffer)
    {
        if (Stopped || Faulted) return null;
        var microphoneAllowed = MicrophoneAllowed;
        // When no clip is active the frame passes through unchanged. If the microphone is not
        // allowed, the frame is zeroed instead, so only silence is sent.
        if (Bus.ActiveCount == 0)
        {
            if (!microphoneAllowed) Array.Clear(buffer, 0, buffer.Length);
            return buffer;
        }

        try
        {
            if (buffer.Length != Work.Length)
                throw new InvalidOperationException("Voice frame size changed without rebinding.");
            Array.Copy(buffer, Work, buffer.Length);
            // The bus mixes active clips into Work. The microphoneAllowed flag and MasterGain are
            // passed so the bus can decide how to treat the microphone samples.
            Bus.Render(Work, Channels, microphoneAllowed, MasterGain);
            Array.Copy(Work, buffer, buffer.Length);
            CountMixedFrame(microphoneAllowed);
        }
        catch
        {
            // Any exception marks the processor faulted permanently. Later frames return null, and
            // VoiceRuntime.Update escalates the fault to Fail.
            Fault();
            return null;
        }
        // Stop can happen while a frame is being mixed, so the flag is checked again before the
        // buffer is returned.
        return Stopped ? null : buffer;
    }

    public override void Attach(LocalVoice voice) => ((LocalVoiceAudio<float>)voice).AddPostProcessor(this);
}

/// <summary>Short-sample post-processor for 16-bit voice streams.</summary>
internal sealed class ShortVoiceProcessor : VoiceProcessor, IProcessor<short>
{
    public ShortVoiceProcessor(int rate, int channels, int frameSize) : base(rate, channels, frameSize) { }

    public short[]? Process(short[] buffer)
    {
        if (Stopped || Faulted) return null;
        var microphoneAllowed = MicrophoneAllowed;
        if (Bus.ActiveCount == 0)
        {
            if (!microphoneAllowed) Array.Clear(buffer, 0, buffer.Length);
            return buffer;
        }

        try
        {
            if (buffer.Length != Work.Length)
                throw new InvalidOperationException("Voice frame size changed without rebinding.");
            // 16-bit samples are scaled to floats by dividing by 32768. For example, 16384 becomes
            // 0.5 and -32768 becomes -1.0.
            for (var i = 0; i < buffer.Length; i++) Work[i] = buffer[i] / 32768f;
            Bus.Render(Work, Channels, microphoneAllowed, MasterGain);
            for (var i = 0; i < buffer.Length; i++)
                buffer[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, (int)Math.Round(Work[i] * 32768f)));
            CountMixedFrame(microphoneAllowed);
        }
        catch
        {
            Fault();
            return null;
        }
        return Stopped ? null : buffer;
    }

    public override void Attach(LocalVoice voice) => ((LocalVoiceAudio<short>)voice).AddPostProcessor(this);
}

internal sealed class VoiceRuntime : IDisposable
{
    /// <summary>
    /// These private fields are resolved once when the type initializes. A missing field throws
    /// MissingFieldException there, which surfaces as a TypeInitializationException on first use of
    /// VoiceRuntime.
    /// </summary>
    private static readonly FieldInfo VoiceField = Field(typeof(Recorder), "voice");
    private static readonly FieldInfo ConnectionField = Field(typeof(Recorder), "voiceConnection");
    private static readonly FieldInfo PermissionField = Field(typeof(CharacterVoiceHandler), "m_allowedToCommunicate");
    private static readonly FieldInfo PlayerDataField = Field(typeof(CharacterVoiceHandler), "m_characterData");

    private static FieldInfo Field(Type type, string name) =>
        AccessTools.Field(type, name) ?? throw new MissingFieldException(type.FullName, name);

    private readonly Plugin _plugin;
    private readonly AudioLibrary _library;
    private VoiceSession? _session;
    private RecorderControl? _control;
    private LocalMonitor? _monitor;
    private bool _failed;
    private int _loggedMixedFrames;
    private double _nextSendLog;

    public VoiceRuntime(Plugin plugin, AudioLibrary library)
    {
        _plugin = plugin;
        _library = library;
    }

    public void Update(Character? character)
    {
        if (_session == null) return;
        try
        {
            // The session is dropped and recording recreated when the feature is off, the room is
            // left, or the recorder no longer belongs to this character.
            if (character == null || !_plugin.Options.Enabled.Value || !PhotonNetwork.InRoom ||
                _control!.Recorder == null || _control.Recorder.GetComponentInParent<Character>() != character)
            {
                Unbind();
            }
            else if (!ReferenceEquals(_control.CurrentVoice, _session.Voice))
            {
                // The recorder holds a different voice object, so the old one is not recreated.
                Unbind(false);
            }
            else
            {
                // A processor fault disables the whole voice integration through Fail. A monitor
                // fault only drops the local monitor.
                if (_session.Processor.Faulted) throw new InvalidOperationException("Voice audio callback failed.");
                if (_monitor?.Faulted == true)
                {
                    _monitor.Dispose();
                    _monitor = null;
                    _plugin.Log.LogWarning("Local monitor disabled after an audio callback error; voice transmission continues.");
                }
            }
            LogSendProgress();
        }
        catch (Exception ex)
        {
            Fail(ex);
        }
    }

    public void OnPushToTalk(CharacterVoiceHandler handler, bool requested)
    {
        if (_failed) return;
        var character = handler.GetComponentInParent<Character>();
        if (character == null || !character.IsLocal || !handler.Initialized) return;
        // Before unbinding for a disabled feature or an empty room, playback is cleared and the
        // gate is applied once. This makes transmit and voice detection return to their vanilla
        // values.
        if (!_plugin.Options.Enabled.Value || !PhotonNetwork.InRoom)
        {
            if (ReferenceEquals(_control?.Handler, handler))
            {
                _session!.ClearPlayback();
                _session.ApplyGate(requested, _control!.Allowed);
                Unbind();
            }
            return;
        }

        var recorder = handler.GetComponent<Recorder>();
        if (recorder == null || !recorder.RecordingEnabled) return;
        var voice = VoiceField.GetValue(recorder) as LocalVoice;
        // Only float and 16-bit audio voices are supported. Other voice types are left alone.
        if (voice is not LocalVoiceAudio<float> && voice is not LocalVoiceAudio<short>) return;

        if (!ReferenceEquals(_session?.Voice, voice))
        {
            // Recording is recreated only when the previous control belonged to a different
            // recorder. On the same recorder, the voice has already been replaced.
            Unbind(_control != null && !ReferenceEquals(_control.Recorder, recorder));
            _control = new RecorderControl(recorder, handler, voice);
            _session = new VoiceSession(voice, _control, requested, _control.Allowed);
            _loggedMixedFrames = 0;
            _nextSendLog = 0;
            try
            {
                // Failure to create the monitor is logged but not fatal. ApplyGate is then told
                // there is no local monitor.
                _monitor = new LocalMonitor(_plugin.gameObject, _session.LocalBus, _session.SampleRate);
            }
            catch (Exception ex)
            {
                _plugin.Log.LogWarning("Local monitor unavailable; voice transmission continues: " + ex.Message);
            }
            // Clips must be prepared at the session's sample rate. TryPlay refuses to play until
            // the library reports that rate as prepared.
            _library.RequestRate(_session.SampleRate);
            _plugin.Log.LogInfo($"Bound {voice.GetType().Name}: {_session.SampleRate} Hz, {voice.Info.Channels} channel(s); {_control.State}.");
        }

        _session!.Processor.MasterGain = ModConfig.Safe(_plugin.Options.MasterVolume, 0.5f);
        _monitor?.SetGain(_session.Processor.MasterGain);
        // This is where queued clips actually start. The network-ready and monitor flags decide
        // which buses receive them.
        _session.ApplyGate(requested, _control!.Allowed, _control.Ready, _monitor != null);
    }

    /// <summary>
    /// Reports SDK transmit counters without reading Recorder.VoiceDetector.Detected.
    /// </summary>
    private void LogSendProgress()
    {
        var session = _session;
        if (session == null || !_plugin.Options.Debug.Value) return;
        var mixed = session.Processor.MixedFrames;
        // Progress is logged at most once per second, and only when the mixed-frame count has
        // changed since the last log line.
        if (mixed == _loggedMixedFrames || Time.unscaledTimeAsDouble < _nextSendLog) return;
        _loggedMixedFrames = mixed;
        _nextSendLog = Time.unscaledTimeAsDouble + 1;
        _plugin.Log.LogInfo($"VoiceSend: mixedFrames={mixed}, micBlockedFrames={session.Processor.MicBlockedFrames}; " +
            $"sdkSentFrames={session.Voice.FramesSent}, sdkSentBytes={session.Voice.FramesSentBytes}; " +
            $"transmit={session.Voice.TransmitEnabled}, {_control!.State}. SDK totals include normal voice/EOS; receiver delivery unverified.");
    }

    public bool TryPlay(ReactionId id, float volume, out AudioAsset? selected, out string reason)
    {
        selected = null;
        reason = "";
        try
        {
            if (_failed) { reason = "voice integration stopped after an error"; return false; }
            if (_session == null) { reason = "no local voice session"; return false; }
            var rateReady = _library.IsPrepared(_session.SampleRate);
            // Playback needs the game room, PCM prepared at the session rate, and the handler's
            // permission. The permission check also excludes blocked players.
            if (!PhotonNetwork.InRoom || !rateReady || !_control!.Allowed)
            {
                reason = $"playback blocked: gameRoom={PhotonNetwork.InRoom}, pcmReady={rateReady}, {_control!.State}";
                return false;
            }

            var asset = _library.Select(id, _session.SampleRate);
            if (asset == null) { reason = $"no clip prepared at {_session.SampleRate} Hz"; return false; }
            var pcm = asset.Variants[_session.SampleRate];
            // RequestPlay only queues the clip. It reaches a bus on the next ApplyGate call made
            // from OnPushToTalk.
            if (!_session.RequestPlay(id, pcm, volume)) { reason = "same event already pending/playing, or processor stopped"; return false; }
            if (!_control.Ready) reason = "local monitor only; network voice is not joined";
            _library.Accepted(id, asset);
            selected = asset;
            return true;
        }
        catch (Exception ex)
        {
            reason = ex.Message;
            // Any exception here disables the voice integration for the rest of the runtime's
            // life.
            Fail(ex);
            return false;
        }
    }

    public void Unbind(bool recreateRecording = true)
    {
        var session = _session;
        var control = _control;
        var monitor = _monitor;
        // The fields are cleared before Close runs, so a throwing Close or a later call cannot
        // reach a half-closed session. The monitor is disposed in finally either way.
        _session = null;
        _control = null;
        _monitor = null;
        try
        {
            // Recording is recreated only while the recorder still holds this session's voice.
            session?.Close(recreateRecording && ReferenceEquals(control!.CurrentVoice, session.Voice));
        }
        finally
        {
            monitor?.Dispose();
        }
    }

    public void RecorderStopping(Recorder recorder)
    {
        // The recorder is stopping, so the transmit state is restored without recreating
        // recording.
        if (ReferenceEquals(_control?.Recorder, recorder)) Unbind(false);
    }

    public void DspChanged(WebRtcAudioDsp dsp)
    {
        if (ReferenceEquals(_control?.Dsp, dsp)) Unbind();
    }

    public void Fail(Exception ex)
    {
        // This runs only once. After it, OnPushToTalk and TryPlay refuse to work, and no code here
        // clears _failed.
        if (_failed) return;
        _failed = true;
        _plugin.Log.LogError($"Reaction voice disabled: {ex}");
        try { Unbind(); } catch (Exception cleanup) { _plugin.Log.LogError($"Recording retirement error: {cleanup}"); }
    }

    public void Dispose() => Unbind();

    /// <summary>
    /// Wraps the Unity Recorder and the game's voice handler for one bound voice.
    /// </summary>
    private sealed class RecorderControl : IVoiceControl
    {
        private readonly LocalVoice _voice;

        public RecorderControl(Recorder recorder, CharacterVoiceHandler handler, LocalVoice voice)
        {
            Recorder = recorder;
            Handler = handler;
            _voice = voice;
            Dsp = recorder.GetComponent<WebRtcAudioDsp>();
        }

        public Recorder Recorder { get; }
        public CharacterVoiceHandler Handler { get; }
        public WebRtcAudioDsp? Dsp { get; }
        /// <summary>
        /// The voice is read from the recorder on every access, so a replaced voice shows up
        /// immediately.
        /// </summary>
        public LocalVoice? CurrentVoice => Recorder == null ? null : VoiceField.GetValue(Recorder) as LocalVoice;

        /// <summary>
        /// Network voice counts as ready only when the recorder is recording, the handler is
        /// initialized, and the voice connection's client state is Joined.
        /// </summary>
        public bool Ready => Recorder != null && Recorder.RecordingEnabled && Handler.Initialized &&
            ConnectionField.GetValue(Recorder) is VoiceConnection connection && connection != null &&
            connection.ClientState == ClientState.Joined;

        /// <summary>
        /// Permission read from the game's voice handler; blocked players are not allowed.
        /// </summary>
        public bool Allowed => PermissionField.GetValue(Handler) is bool allowed && allowed &&
            (PlayerDataField.GetValue(Handler) is not CharacterData data || !data.isBlocked);

        public string State
        {
            get
            {
                var text = $"recording={Recorder.RecordingEnabled}, initialized={Handler.Initialized}, ";
                var conn = ConnectionField.GetValue(Recorder) as VoiceConnection;
                text += $"voiceRoom={(conn != null ? conn.ClientState.ToString() : "unavailable")}, allowed={Allowed}";
                return text;
            }
        }

        public bool TransmitEnabled
        {
            // The setter is ignored once the recorder's voice is no longer the one this control
            // was built for.
            set { if (ReferenceEquals(CurrentVoice, _voice)) Recorder.TransmitEnabled = value; }
        }

        public bool VoiceDetection
        {
            get => Recorder != null && Recorder.VoiceDetection;
            set { if (Recorder != null) Recorder.VoiceDetection = value; }
        }

        public bool DspVoiceDetection
        {
            get => Dsp != null && Dsp.VAD;
            set { if (Dsp != null) Dsp.VAD = value; }
        }

        /// <summary>
        /// Toggling RecordingEnabled off and back on, with the vanilla transmit value set in
        /// between, rebuilds recording. The earlier enabled state is then restored.
        /// </summary>
        public void RecreateRecording(bool vanillaTransmit)
        {
            if (!ReferenceEquals(CurrentVoice, _voice)) return;
            var enabled = Recorder.RecordingEnabled;
            Recorder.RecordingEnabled = false;
            Recorder.TransmitEnabled = vanillaTransmit;
            Recorder.RecordingEnabled = enabled;
        }
    }
}

internal sealed class VoiceSession
{
    private readonly IVoiceControl _control;
    private bool _vanillaTransmit;
    private readonly DetectionOverride _detection = new();
    /// <summary>
    /// There is one pending slot per reaction id, so each id can have at most one queued clip. The
    /// gains array parallels the pending array.
    /// </summary>
    private readonly float[]?[] _pending = new float[ReactionIds.Count][];
    private readonly float[] _gains = new float[ReactionIds.Count];

    public VoiceSession(LocalVoice voice, IVoiceControl control, bool microphoneRequested, bool allowed)
    {
        Voice = voice;
        _control = control;
        Processor = voice is LocalVoiceAudio<float>
            ? new FloatVoiceProcessor(voice.Info.SamplingRate, voice.Info.Channels, voice.Info.FrameSize)
            : new ShortVoiceProcessor(voice.Info.SamplingRate, voice.Info.Channels, voice.Info.FrameSize);
        LocalBus = new MixBus(voice.Info.SamplingRate);
        _vanillaTransmit = microphoneRequested && allowed;
        Processor.MicrophoneAllowed = _vanillaTransmit;
        // The processor is attached only after its microphone gate has been set.
        Processor.Attach(voice);
    }

    public LocalVoice Voice { get; }
    public VoiceProcessor Processor { get; }
    public MixBus LocalBus { get; }
    public int SampleRate => Voice.Info.SamplingRate;
    public bool Closed { get; private set; }

    /// <summary>
    /// An id is busy while it is queued or active on either the network bus or the local bus.
    /// </summary>
    public bool Busy(ReactionId id) => _pending[(int)id] != null || Processor.Bus.IsActive(id) || LocalBus.IsActive(id);

    public bool RequestPlay(ReactionId id, float[] pcm, float gain)
    {
        // A clip is rejected when the session is closed, the processor is faulted, the PCM is
        // empty, or the same id is busy.
        if (Closed || Processor.Faulted || pcm.Length == 0 || Busy(id)) return false;
        _pending[(int)id] = pcm;
        _gains[(int)id] = gain;
        return true;
    }

    public void ApplyGate(bool microphoneRequested, bool allowed, bool networkReady = true, bool localMonitorReady = true)
    {
        if (Closed) return;
        _vanillaTransmit = microphoneRequested && allowed;
        Processor.MicrophoneAllowed = _vanillaTransmit;
        if (!allowed)
        {
            ClearPlayback();
        }
        else
        {
            // Without a joined voice connection, network clips are cleared and queued clips start
            // only on the local monitor. Every pending slot is emptied, even when neither bus
            // takes the clip.
            if (!networkReady) Processor.Bus.Clear();
            for (var i = 0; i < _pending.Length; i++)
            {
                var pcm = _pending[i];
                if (pcm == null) continue;
                var id = (ReactionId)i;
                if (networkReady) Processor.Bus.TryStart(id, pcm, _gains[i]);
                if (localMonitorReady) LocalBus.TryStart(id, pcm, _gains[i]);
                _pending[i] = null;
            }
        }

        // While a network clip plays, the current Recorder and DSP voice-detection settings are
        // given to _detection and both are switched off. They are restored from _detection once no
        // network clip is active.
        if (Processor.Bus.ActiveCount > 0)
        {
            _detection.Enter(_control.VoiceDetection, _control.DspVoiceDetection);
            _control.VoiceDetection = false;
            _control.DspVoiceDetection = false;
        }
        else RestoreDetection();

        // Transmission follows TransmissionGate, which is given the microphone request, the
        // permission, and whether a network clip is active.
        _control.TransmitEnabled = new TransmissionGate(microphoneRequested, allowed, Processor.Bus.ActiveCount > 0).TransmitEnabled;
    }

    public void ClearPlayback()
    {
        Array.Clear(_pending, 0, _pending.Length);
        Processor.Bus.Clear();
        LocalBus.Clear();
    }

    private void RestoreDetection()
    {
        if (_detection.Release(out var vad, out var dsp))
        {
            _control.VoiceDetection = vad;
            _control.DspVoiceDetection = dsp;
        }
    }

    public void Close(bool recreateRecording)
    {
        if (Closed) return;
        Closed = true;
        // Stopping the processor first makes the callback return null before playback is cleared.
        // Calling Close again has no effect.
        Processor.Stop();
        ClearPlayback();
        Voice.TransmitEnabled = false;
        try
        {
            RestoreDetection();
        }
        finally
        {
            // This runs in finally, so the vanilla transmit state is restored even if restoring
            // voice detection throws.
            if (recreateRecording) _control.RecreateRecording(_vanillaTransmit);
            else _control.TransmitEnabled = _vanillaTransmit;
        }
    }
}
