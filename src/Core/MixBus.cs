/*
 * Mixes at most one playing clip per reaction into an interleaved output buffer, optionally on top
 * of microphone samples already in it. TryStart fills a reaction's slot, Render advances every
 * filled slot one sample per frame and frees it at its end, and Clear empties every slot. All
 * three take the same lock, so starts and renders on different threads don't interleave. The
 * active count is kept beside the slots so ActiveCount can be read without the lock.
 */
using System;
using System.Threading;

namespace PeakReactionAudio.Core;

internal sealed class MixBus
{
    /// <summary>
    /// Playback state for one reaction; a null Samples array marks the slot as free.
    /// </summary>
    private sealed class Slot
    {
        public float[]? Samples;
        public int Cursor;
        public float Gain;
    }

    private readonly int _sampleRate;
    /// <summary>
    /// One slot per ReactionId value, indexed by the enum.
    /// </summary>
    private readonly Slot[] _slots = new Slot[ReactionIds.Count];
    private int _active;
    private readonly object _sync = new();
    public MixBus(int sampleRate)
    {
        _sampleRate = sampleRate;
        for (var i = 0; i < _slots.Length; i++) _slots[i] = new Slot();
    }

    public int ActiveCount => Volatile.Read(ref _active);
    public bool IsActive(ReactionId id) { lock (_sync) return _slots[(int)id].Samples != null; }
    /// <summary>
    /// Returns false for an empty clip or when this reaction is already playing; a busy slot is
    /// neither restarted nor queued.
    /// </summary>
    public bool TryStart(ReactionId id, float[] samples, float gain)
    {
        if (samples.Length == 0) return false;
        lock (_sync)
        {
            var s = _slots[(int)id];
            if (s.Samples != null) return false;
            s.Samples = samples; s.Cursor = 0; s.Gain = gain;
            Volatile.Write(ref _active, _active + 1);
            return true;
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            foreach (var s in _slots) { s.Samples = null; s.Cursor = 0; }
            Volatile.Write(ref _active, 0);
        }
    }

    /// <summary>
    /// The buffer is read and written: on entry it holds microphone samples, on return the mix.
    /// </summary>
    public void Render(float[] buffer, int channels, bool microphoneAllowed, float masterGain)
    {
        if (channels <= 0 || buffer.Length % channels != 0) throw new ArgumentException("Invalid output shape.");
        lock (_sync)
        {
            var count = _active;
            if (count == 0)
            {
                if (!microphoneAllowed) Array.Clear(buffer, 0, buffer.Length);
                return;
            }

            // Gain is divided by the square root of the clips active at the start of the call, so
            // four clips at masterGain 1 give 0.5.
            var inputGain = masterGain / (float)Math.Sqrt(count);
            // At 48000 Hz this gives a 240-sample fade-in and a 960-sample fade-out.
            var ramp = Math.Max(1, _sampleRate / 200);
            var release = Math.Max(1, _sampleRate / 50);
            var peak = 0f;
            for (var frame = 0; frame < buffer.Length / channels; frame++)
            {
                float mixed = 0f;
                foreach (var slot in _slots)
                {
                    var s = slot.Samples;
                    if (s == null) continue;
                    var cursor = slot.Cursor;
                    // Edge is the smaller of the fade-in and fade-out ratios, capped at 1, so the
                    // first sample plays at 1/ramp and the last at 1/release and clips start and
                    // end without a jump.
                    var edge = Math.Min(1f, Math.Min((cursor + 1f) / ramp, (float)(s.Length - cursor) / release));
                    mixed += s[cursor] * slot.Gain * edge;
                    if (++slot.Cursor == s.Length) { slot.Samples = null; _active--; }
                }
                mixed *= inputGain;
                for (var ch = 0; ch < channels; ch++)
                {
                    var index = frame * channels + ch;
                    // Microphone samples are clamped to [-1, 1]; without permission they are
                    // dropped and the buffer holds only the mix.
                    var microphone = microphoneAllowed ? Limits.Clamp(buffer[index], -1f, 1f, 0f) : 0f;
                    buffer[index] = microphone + mixed;
                    peak = Math.Max(peak, Math.Abs(buffer[index]));
                }
            }
            // If any sample exceeds 0.98, the whole buffer is scaled down uniformly; a peak of
            // 1.96 halves every sample.
            if (peak > 0.98f)
            {
                var scale = 0.98f / peak;
                for (var i = 0; i < buffer.Length; i++) buffer[i] *= scale;
            }
            Volatile.Write(ref _active, _active);
        }
    }
}
