/*
 * Names the seven reactions; per-reaction arrays elsewhere are indexed by casting these values to
 * int.
 */
namespace PeakReactionAudio.Core;

internal enum ReactionId { PrePassOut, PullPlayer, BeingPulled, Falling, HardLanding, RegainConsciousness, Revived }
