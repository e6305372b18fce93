using System;

namespace PeakReactionAudio.Core;

internal static class Limits
{
    /// <summary>
    /// Limits value to [min, max]; NaN or an infinity gives fallback instead.
    /// </summary>
    public static float Clamp(float value, float min, float max, float fallback) =>
        float.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
}
