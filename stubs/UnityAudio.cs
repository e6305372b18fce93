// Stand-in for Unity's audio classes (UnityEngine): clips hold decoded samples or pull them from a
// reader callback; an AudioSource plays nothing itself, the host reads its clip as the audio thread would.
using System;

namespace UnityEngine;

public enum AudioType { UNKNOWN, WAV, OGGVORBIS, MPEG }

public sealed class AudioClip : Object
{
    public delegate void PCMReaderCallback(float[] data);

    private readonly float[]? _data;
    private readonly PCMReaderCallback? _reader;

    private AudioClip(int samples, int channels, int frequency, float[]? data, PCMReaderCallback? reader)
    {
        this.samples = samples;
        this.channels = channels;
        this.frequency = frequency;
        _data = data;
        _reader = reader;
    }

    /// <summary>Samples per channel.</summary>
    public int samples { get; }
    public int channels { get; }
    public int frequency { get; }

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) =>
        new(lengthSamples, channels, frequency, null, pcmreadercallback);

    internal static AudioClip Decoded(float[] interleaved, int channels, int frequency) =>
        new(interleaved.Length / channels, channels, frequency, interleaved, null);

    /// <summary>Interleaved samples from offsetSamples on; a streamed clip asks its reader callback.</summary>
    public bool GetData(float[] data, int offsetSamples)
    {
        if (_reader != null) _reader(data);
        else Array.Copy(_data!, offsetSamples * channels, data, 0, Math.Min(data.Length, _data!.Length - offsetSamples * channels));
        return true;
    }
}

public sealed class AudioSource : Behaviour
{
    public bool playOnAwake { get; set; }
    public bool loop { get; set; }
    public float spatialBlend { get; set; }
    public AudioClip? clip { get; set; }
    public bool isPlaying { get; private set; }
    public void Play() => isPlaying = true;
    public void Stop() => isPlaying = false;
}
