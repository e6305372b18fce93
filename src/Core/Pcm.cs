/*
 * Converts decoded PCM to mono at a target rate: Downmix averages interleaved channels into one,
 * and Resample changes the rate of that mono signal with a windowed-sinc filter. Both clamp
 * samples to [-1, 1].
 */
using System;

namespace PeakReactionAudio.Core;

internal static class Pcm
{
    /// <summary>
    /// Each output frame is the mean of its clamped channel samples; stereo 0.4 and 1.6 give (0.4 +
    /// 1.0) / 2 = 0.7.
    /// </summary>
    public static float[] Downmix(float[] input, int channels)
    {
        if (channels <= 0 || input.Length == 0 || input.Length % channels != 0) throw new ArgumentException("Invalid PCM shape.");
        var frames = input.Length / channels;
        var result = new float[frames];
        for (var i = 0; i < frames; i++)
        {
            double sum = 0;
            for (var ch = 0; ch < channels; ch++) sum += Limits.Clamp(input[i * channels + ch], -1f, 1f, 0f);
            result[i] = (float)(sum / channels);
        }
        return result;
    }
    public static float[] Resample(float[] mono, int sourceRate, int targetRate)
    {
        if (sourceRate <= 0 || targetRate <= 0 || mono.Length == 0) throw new ArgumentException("Invalid sample rate.");
        // Equal rates return the input array itself, not a copy.
        if (sourceRate == targetRate) return mono;
        var outputLength = checked((int)Math.Max(1, Math.Round(mono.Length * (double)targetRate / sourceRate)));
        var output = new float[outputLength];
        // Input position advanced per output sample; 44100 to 48000 gives about 0.919.
        var step = (double)sourceRate / targetRate;
        // Band-limit when downsampling to avoid aliasing.
        var cutoff = Math.Min(1, (double)targetRate / sourceRate) * 0.94;
        for (var i = 0; i < outputLength; i++)
        {
            var position = i * step;
            double value = 0, norm = 0;
            var center = (int)position;
            // Up to 48 taps around the position, each weighted by a sinc times a Hann window of
            // half-width 24.
            for (var tap = center - 23; tap <= center + 24; tap++)
            {
                if (tap < 0 || tap >= mono.Length) continue;
                var x = position - tap;
                if (Math.Abs(x) >= 24) continue;
                var px = Math.PI * x * cutoff;
                var sinc = Math.Abs(px) < 1e-10 ? 1 : Math.Sin(px) / px;
                var weight = cutoff * sinc * (0.5 + 0.5 * Math.Cos(Math.PI * x / 24.0));
                value += mono[tap] * weight;
                norm += weight;
            }
            // Dividing by the weight sum keeps unit gain near the ends, where taps outside the
            // input are skipped.
            output[i] = Limits.Clamp((float)(Math.Abs(norm) > 1e-10 ? value / norm : 0), -1, 1, 0);
        }
        return output;
    }
}
