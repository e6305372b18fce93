/*
 * Small helpers for clip playback: a running byte budget, per-reaction cooldown timers, and a
 * random clip pick that avoids repeating the last one.
 */
using System;

namespace PeakReactionAudio.Core;

internal sealed class PcmBudget
{
    public long UsedBytes { get; private set; }
    /// <summary>
    /// Zero or negative sizes never fit; reservations only grow UsedBytes, up to 134217728 bytes in
    /// total.
    /// </summary>
    public bool CanFit(long bytes) => bytes > 0 && bytes <= 134217728L - UsedBytes;
    public bool Reserve(long bytes) { if (!CanFit(bytes)) return false; UsedBytes += bytes; return true; }
}

internal sealed class Cooldowns
{
    private readonly double[] _last = new double[ReactionIds.Count];
    public Cooldowns() => Reset();
    public bool Ready(ReactionId id, double now, double seconds) => now - _last[(int)id] >= seconds;
    public void Accepted(ReactionId id, double now) => _last[(int)id] = now;
    public void Reset()
    {
        // Negative infinity makes Ready true for any finite now and seconds after a reset.
        for (var i = 0; i < _last.Length; i++) _last[i] = double.NegativeInfinity;
    }
}

internal static class ClipChoice
{
    public static int Next(int count, int previous, Random random)
    {
        if (count <= 0) return -1;
        if (count == 1) return 0;
        if (previous < 0 || previous >= count) return random.Next(count);
        // Draws from count - 1 values and skips previous, so it never repeats: with count 4 and
        // previous 2, a draw of 2 returns 3.
        var value = random.Next(count - 1);
        return value < previous ? value : value + 1;
    }
}
