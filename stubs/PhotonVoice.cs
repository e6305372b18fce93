// Stand-in for Photon Voice's outgoing voice streams (Photon.Voice): no encoding or network; the host
// pushes microphone frames, post-processors run in order, and frames sent while transmitting are counted.
using System;
using System.Collections.Generic;

namespace Photon.Voice;

public sealed class VoiceInfo(int samplingRate, int channels, int frameSize)
{
    public int SamplingRate { get; } = samplingRate;
    public int Channels { get; } = channels;
    /// <summary>Samples in one frame buffer, all channels together.</summary>
    public int FrameSize { get; } = frameSize;
}

public abstract class LocalVoice(VoiceInfo info)
{
    public VoiceInfo Info { get; } = info;
    public bool TransmitEnabled { get; set; }
    public int FramesSent { get; protected set; }
    public long FramesSentBytes { get; protected set; }
}

public interface IProcessor<T> : IDisposable
{
    T[] Process(T[] buf);
}

public class LocalVoiceAudio<T>(VoiceInfo info) : LocalVoice(info)
{
    private readonly List<IProcessor<T>> _postProcessors = new();

    public void AddPostProcessor(params IProcessor<T>[] processors) => _postProcessors.AddRange(processors);

    /// <summary>
    /// Runs the post-processors in order, a null result dropping the frame, and returns the frame as
    /// sent, or null when nothing was sent.
    /// </summary>
    public T[]? PushDataAsync(T[] buf)
    {
        T[]? frame = buf;
        foreach (var processor in _postProcessors)
            if ((frame = processor.Process(frame)) == null) return null;
        if (!TransmitEnabled) return null;
        FramesSent++;
        FramesSentBytes += Buffer.ByteLength(frame);
        return frame;
    }
}
