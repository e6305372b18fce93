// Stand-in for Unity's web requests for audio (UnityEngine.Networking): a file:// request reads and
// decodes the file at once with NAudio (WAV), NVorbis (OGG) or NLayer (MP3).
using System;
using System.Collections.Generic;
using NAudio.Wave;
using NLayer;
using NVorbis;

namespace UnityEngine.Networking;

public static class UnityWebRequestMultimedia
{
    public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri, audioType);
}

public sealed class UnityWebRequestAsyncOperation : AsyncOperation;

public sealed class UnityWebRequest(string uri, AudioType audioType) : IDisposable
{
    /// <summary>
    /// Unity's Result also has ConnectionError and ProtocolError; here any failure to open or
    /// decode the file is reported as DataProcessingError.
    /// </summary>
    public enum Result { InProgress, Success, DataProcessingError }

    internal AudioClip? Clip { get; private set; }
    public Result result { get; private set; }
    public string? error { get; private set; }

    public UnityWebRequestAsyncOperation SendWebRequest()
    {
        try { Clip = Decode(new Uri(uri).LocalPath); result = Result.Success; }
        catch (Exception ex) { error = ex.Message; result = Result.DataProcessingError; }
        return new UnityWebRequestAsyncOperation { isDone = true };
    }

    private AudioClip Decode(string path)
    {
        switch (audioType)
        {
            case AudioType.WAV:
                using (var wav = new WaveFileReader(path)) return ReadAll(wav.WaveFormat.Channels, wav.WaveFormat.SampleRate, wav.ToSampleProvider().Read);
            case AudioType.OGGVORBIS:
                using (var ogg = new VorbisReader(path)) return ReadAll(ogg.Channels, ogg.SampleRate, ogg.ReadSamples);
            case AudioType.MPEG:
                using (var mp3 = new MpegFile(path)) return ReadAll(mp3.Channels, mp3.SampleRate, mp3.ReadSamples);
            default:
                throw new NotSupportedException($"Audio type {audioType} is not supported.");
        }
    }

    private static AudioClip ReadAll(int channels, int frequency, Func<float[], int, int, int> read)
    {
        var samples = new List<float>();
        var buffer = new float[4096 * channels];
        for (int count; (count = read(buffer, 0, buffer.Length)) > 0;) samples.AddRange(buffer.AsSpan(0, count));
        return AudioClip.Decoded(samples.ToArray(), channels, frequency);
    }

    /// <summary>
    /// Dispose does nothing here, whereas Unity's releases the request's native resources.
    /// </summary>
    public void Dispose() { }
}

public static class DownloadHandlerAudioClip
{
    public static AudioClip GetContent(UnityWebRequest www) => www.Clip ?? throw new InvalidOperationException(www.error);
}
