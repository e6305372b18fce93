/*
 * Turns per-frame character readings into one-shot reaction triggers. Each episode class keeps a
 * consumed or active flag so that a trigger fires once per episode. Each Reset seeds that flag
 * from the state at bind time, so binding in the middle of an episode does not fire.
 * RecoverySnapshot and LandingRule are stateless checks over values the caller passes in.
 */
namespace PeakReactionAudio.Core;

/// <summary>
/// Captures whether the player was dead or knocked out before a recovery,
/// so a revival can be told apart from regaining consciousness.
/// </summary>
internal readonly struct RecoverySnapshot
{
    private readonly bool _dead;
    private readonly bool _knockedOut;

    public RecoverySnapshot(bool dead, bool knockedOut)
    {
        _dead = dead;
        _knockedOut = knockedOut;
    }

    /// <summary>
    /// Exactly one post-incident snapshot may identify the recovery. Recovery
    /// unrelated to the captured incident is intentionally ignored.
    /// </summary>
    public ReactionId? Completed(bool conscious)
    {
        // Only a conscious result counts. Dead takes priority over knocked out, and if neither was
        // captured the result is null.
        if (!conscious) return null;
        if (_dead) return ReactionId.Revived;
        return _knockedOut ? ReactionId.RegainConsciousness : null;
    }
}

internal sealed class PrePassOutEpisode
{
    private float _previous;
    private bool _consumed;

    public void Reset(float progress)
    {
        _previous = progress;
        _consumed = true;
    }

    public void Recovered()
    {
        _previous = 0;
        _consumed = false;
    }

    public bool Observe(float progress, bool atRisk, bool conscious)
    {
        // The warning re-arms only when progress is back at zero while conscious, or through
        // Recovered. For example, progress going from 0.3 to 0.6 crosses 0.5 and fires once.
        // Dipping to 0.4 and rising again does not fire until progress has reached 0.
        if (progress <= 0 && conscious) _consumed = false;
        var crossed = !_consumed && conscious && atRisk && _previous < 0.5f && progress >= 0.5f;
        _previous = progress;
        if (crossed) _consumed = true;
        return crossed;
    }
}

internal sealed class ActivityEpisode
{
    public const float EndGap = 0.35f;
    private bool _active;
    private double _lastSeen = double.NegativeInfinity;

    public void Reset(double now, bool alreadyActive)
    {
        _active = alreadyActive;
        _lastSeen = alreadyActive ? now : double.NegativeInfinity;
    }

    public bool Seen(double now)
    {
        // A sighting starts a new episode when none is active or after a gap of at least EndGap.
        // With the last sighting at 1.0, a call at 1.3 continues the episode and a call at 1.4
        // starts another.
        var startsEpisode = !_active || (now - _lastSeen) >= EndGap;
        _active = true;
        _lastSeen = now;
        return startsEpisode;
    }
}

internal sealed class FallingEpisode
{
    public const float MinAirTime = 1.5f;
    public const float MinSlideSpeed = 1.0f;
    private bool _consumed;
    private double _descendingSince = double.NaN;

    public void Reset(bool alreadyFalling)
    {
        _consumed = alreadyFalling;
        _descendingSince = double.NaN;
    }

    public bool Observe(double now, bool eligible, bool stable, float airTime, float velocityY, bool exhaustedClimb = false)
    {
        if (stable) _consumed = false;
        // A wall slide needs only a downward speed of MinSlideSpeed. A free fall needs MinAirTime
        // in the air and a downward speed of at least 6.
        var persistentMotion = exhaustedClimb ? velocityY <= -MinSlideSpeed : airTime >= MinAirTime && velocityY <= -6f;
        if (!eligible || stable || !persistentMotion)
        {
            _descendingSince = double.NaN;
            return false;
        }
        if (double.IsNaN(_descendingSince)) _descendingSince = now;
        // The motion must persist for 0.20 s without a break. The fall stays consumed until the
        // character is stable again.
        if (_consumed || now - _descendingSince < 0.20f) return false;
        _consumed = true;
        return true;
    }
}

internal static class LandingRule
{
    public static bool Matches(bool conscious, float airTime, float velocityY) =>
        conscious && airTime >= 0.8f && velocityY <= -10f;
}
