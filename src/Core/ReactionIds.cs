using System;

namespace PeakReactionAudio.Core;

internal static class ReactionIds
{
    /// <summary>
    /// The number of ReactionId members; the enum's values run from zero to Count minus one.
    /// </summary>
    public static readonly int Count = Enum.GetValues<ReactionId>().Length;
}
