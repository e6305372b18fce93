/*
 * Unit tests check the plug-in's core rules on hand-picked inputs: the clamp helper, the bus that
 * mixes reaction clips over the microphone, PCM downmixing and resampling, the memory budget,
 * cooldowns and clip choice, the episode detectors that decide when a reaction fires, and the
 * transmit gate and detection override. Each expected value can be traced by hand from the numbers
 * given.
 */
using System;
using System.Linq;
using PeakReactionAudio.Core;
using Xunit;

// The plug-in tests share Harmony patches and the stand-ins' statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeakReactionAudio.Tests;

public class LimitsTests
{
    [Fact]
    public void ClampKeepsTheRangeAndFallsBackOnNonFiniteValues()
    {
        Assert.Equal(1f, Limits.Clamp(5f, 0f, 1f, 0.5f));
        Assert.Equal(0f, Limits.Clamp(-1f, 0f, 1f, 0.5f));
        Assert.Equal(0.3f, Limits.Clamp(0.3f, 0f, 1f, 0.5f));
        // NaN fails float.IsFinite, so the fallback 0.5 is returned instead of a clamped value.
        Assert.Equal(0.5f, Limits.Clamp(float.NaN, 0f, 1f, 0.5f));
        Assert.Equal(0.5f, Limits.Clamp(float.PositiveInfinity, 0f, 1f, 0.5f));
    }
}

public class MixBusTests
{
    private static float[] Constant(int length, float value) => Enumerable.Repeat(value, length).ToArray();

    [Fact]
    public void AReactionPlaysOnceAtATimeAndFreesItsSlotAtTheEnd()
    {
        var bus = new MixBus(1000);
        // An empty clip is refused, and so is a second start of Falling while it plays; another
        // reaction gets its own slot.
        Assert.False(bus.TryStart(ReactionId.Falling, [], 1f));
        Assert.True(bus.TryStart(ReactionId.Falling, Constant(10, 0.5f), 1f));
        Assert.False(bus.TryStart(ReactionId.Falling, Constant(10, 0.5f), 1f));
        Assert.True(bus.TryStart(ReactionId.Revived, Constant(20, 0.5f), 1f));
        Assert.Equal(2, bus.ActiveCount);

        // Ten mono samples use up the 10-sample Falling clip, which then leaves, while Revived
        // still has 10 of its 20 samples.
        bus.Render(new float[10], 1, false, 1f);
        Assert.False(bus.IsActive(ReactionId.Falling));
        Assert.True(bus.IsActive(ReactionId.Revived));
        Assert.Equal(1, bus.ActiveCount);

        bus.Clear();
        Assert.Equal(0, bus.ActiveCount);
        Assert.True(bus.TryStart(ReactionId.Falling, Constant(10, 0.5f), 1f));
    }

    [Fact]
    public void AnIdleBusPassesTheMicrophoneOnlyWhenAllowed()
    {
        var bus = new MixBus(48000);
        var buffer = Constant(8, 3f);
        bus.Render(buffer, 2, true, 1f);
        Assert.All(buffer, sample => Assert.Equal(3f, sample));
        bus.Render(buffer, 2, false, 1f);
        Assert.All(buffer, sample => Assert.Equal(0f, sample));
        // Three samples cannot split into two-channel frames, so the buffer is rejected.
        Assert.Throws<ArgumentException>(() => bus.Render(new float[3], 2, true, 1f));
    }

    [Fact]
    public void ClipsFadeAtTheirEdgesShareTheGainAndFillEveryChannel()
    {
        // At 1000 Hz the fade-in is 5 samples and the fade-out 20.
        var bus = new MixBus(1000);
        bus.TryStart(ReactionId.Falling, Constant(100, 0.5f), 1f);
        bus.TryStart(ReactionId.Revived, Constant(100, 0.5f), 0.5f);
        var buffer = new float[200];
        bus.Render(buffer, 2, false, 1f);

        // The clips sum to 0.5 × 1 + 0.5 × 0.5 = 0.75, which with two clips playing is expected
        // times 1/√2. Index 100 is frame 50, clear of both fades; frame 0 gets 1/5 of that level
        // and frame 99 (index 198) gets 1/20.
        var share = 1f / MathF.Sqrt(2f);
        Assert.Equal(0.75f * share, buffer[100], 5);
        Assert.Equal(0.75f * share * 0.2f, buffer[0], 5);
        Assert.Equal(0.75f * share / 20f, buffer[198], 5);
        for (var frame = 0; frame < 100; frame++) Assert.Equal(buffer[frame * 2], buffer[frame * 2 + 1]);
        Assert.Equal(0, bus.ActiveCount);
    }

    [Fact]
    public void ALoudMixIsScaledWholeAndTheMicrophoneIsClamped()
    {
        var bus = new MixBus(1000);
        bus.TryStart(ReactionId.Falling, Constant(100, 0.5f), 1f);
        var buffer = Constant(100, 3f);
        bus.Render(buffer, 1, true, 1f);
        // The microphone is clamped to 1, so the mix peaks at 1.5 and is scaled down to 0.98.
        Assert.Equal(0.98f, buffer.Max(), 5);
        // Sample 0 is the clamped microphone 1 plus the clip's 0.5 at 1/5 fade-in, so 1.1, scaled
        // by the same 0.98/1.5 as the peak.
        Assert.Equal((1f + 0.1f) * 0.98f / 1.5f, buffer[0], 5);
    }
}

public class PcmTests
{
    [Fact]
    public void DownmixAveragesClampedChannelsAndRefusesRaggedInput()
    {
        // Frame 0 averages 1 and 0.5 to 0.75; frame 1 clamps 3 to 1 and averages it with -1 to 0.
        Assert.Equal([0.75f, 0f], Pcm.Downmix([1f, 0.5f, 3f, -1f], 2));
        Assert.Throws<ArgumentException>(() => Pcm.Downmix([1f, 0.5f, 3f], 2));
        Assert.Throws<ArgumentException>(() => Pcm.Downmix([], 1));
    }

    [Fact]
    public void ResampleScalesTheLengthAndKeepsTheLevelToTheEdges()
    {
        var mono = Enumerable.Repeat(0.5f, 1000).ToArray();
        // Equal rates return the same array; 1000 × 48000 / 44100 ≈ 1088.4 samples, kept as 1088.
        Assert.Same(mono, Pcm.Resample(mono, 44100, 44100));
        var output = Pcm.Resample(mono, 44100, 48000);
        Assert.Equal(1088, output.Length);
        Assert.All(output, sample => Assert.Equal(0.5f, sample, 3));
        Assert.Throws<ArgumentException>(() => Pcm.Resample(mono, 0, 48000));
    }

    [Fact]
    public void DownsamplingFiltersToneAboveTheNewNyquist()
    {
        var tone = Enumerable.Range(0, 4800).Select(i => MathF.Sin(2 * MathF.PI * 15000 * i / 48000f)).ToArray();
        var output = Pcm.Resample(tone, 48000, 16000);
        // 15 kHz lies above the 8 kHz Nyquist of 16 kHz output, so away from the 50 samples at
        // each end no sample may reach 0.1.
        Assert.True(output.Skip(50).SkipLast(50).Max(MathF.Abs) < 0.1f);
    }
}

public class BudgetCooldownAndChoiceTests
{
    [Fact]
    public void TheBudgetHoldsAt128MiBAndRefusesEmptyRequests()
    {
        var budget = new PcmBudget();
        Assert.False(budget.Reserve(0));
        Assert.False(budget.Reserve(-1));
        // 128 MiB is 134217728 bytes; after all but 4 bytes are reserved, a 5-byte request fails
        // and leaves UsedBytes unchanged.
        Assert.True(budget.Reserve(128L * 1024 * 1024 - 4));
        Assert.True(budget.CanFit(4));
        Assert.False(budget.Reserve(5));
        Assert.Equal(128L * 1024 * 1024 - 4, budget.UsedBytes);
    }

    [Fact]
    public void EachReactionWaitsOutItsOwnCooldown()
    {
        var cooldowns = new Cooldowns();
        Assert.True(cooldowns.Ready(ReactionId.Falling, 0, 3));
        cooldowns.Accepted(ReactionId.Falling, 10);
        // Accepted at 10 with a 3 s cooldown, Falling still waits at 12.9 and is ready at exactly
        // 13; Revived keeps its own clock.
        Assert.False(cooldowns.Ready(ReactionId.Falling, 12.9, 3));
        Assert.True(cooldowns.Ready(ReactionId.Falling, 13, 3));
        Assert.True(cooldowns.Ready(ReactionId.Revived, 10, 3));
        cooldowns.Reset();
        Assert.True(cooldowns.Ready(ReactionId.Falling, 10, 3));
    }

    [Fact]
    public void TheNextClipNeverRepeatsThePreviousOne()
    {
        var random = new Random(7);
        // No clips give -1, and a single clip is picked even though it was the last one.
        Assert.Equal(-1, ClipChoice.Next(0, -1, random));
        Assert.Equal(0, ClipChoice.Next(1, 0, random));
        // With three clips and 2 played last, only 0 and 1 come up; a previous index of 5, out of
        // range, leaves all three open.
        var picks = Enumerable.Range(0, 200).Select(_ => ClipChoice.Next(3, 2, random)).ToHashSet();
        Assert.Equal([0, 1], picks.Order());
        var free = Enumerable.Range(0, 200).Select(_ => ClipChoice.Next(3, 5, random)).ToHashSet();
        Assert.Equal([0, 1, 2], free.Order());
    }
}

public class ReactionRuleTests
{
    [Fact]
    public void RecoveryTellsARevivalFromWakingUp()
    {
        // A false argument gives nothing; otherwise the first flag picks Revived over
        // RegainConsciousness, and a cleared second flag gives nothing.
        Assert.Null(new RecoverySnapshot(true, true).Completed(false));
        Assert.Equal(ReactionId.Revived, new RecoverySnapshot(true, true).Completed(true));
        Assert.Equal(ReactionId.RegainConsciousness, new RecoverySnapshot(false, true).Completed(true));
        Assert.Null(new RecoverySnapshot(false, false).Completed(true));
    }

    [Fact]
    public void ThePassOutWarningFiresOnceAnUpwardCrossingAndRearmsAtZero()
    {
        var warning = new PrePassOutEpisode();
        warning.Reset(0.4f);
        // After Reset at 0.4 even 0.6 stays silent until the value has been at zero. Then only a
        // reading with both flags set fires: 0.52 after 0.4 does, once. After that, only Recovered
        // lets 0.5 fire again.
        Assert.False(warning.Observe(0.6f, true, true));
        Assert.False(warning.Observe(0f, true, true));
        Assert.False(warning.Observe(0.48f, true, true));
        Assert.False(warning.Observe(0.52f, false, true));
        Assert.False(warning.Observe(0.4f, true, false));
        Assert.True(warning.Observe(0.52f, true, true));
        Assert.False(warning.Observe(0.4f, true, true));
        Assert.False(warning.Observe(0.6f, true, true));
        warning.Recovered();
        Assert.True(warning.Observe(0.5f, true, true));
    }

    [Fact]
    public void AnActivityGapOfEndGapStartsANewEpisode()
    {
        var episode = new ActivityEpisode();
        episode.Reset(10, true);
        // With Reset's flag true, sightings 0.2 and 0.3 s after the previous one give false and
        // one 0.35 s after gives true; with it false, the first sighting does.
        Assert.False(episode.Seen(10.2));
        Assert.False(episode.Seen(10.5));
        Assert.True(episode.Seen(10.85));
        episode.Reset(20, false);
        Assert.True(episode.Seen(20));
    }

    [Fact]
    public void AFallFiresAfterItLastsAndOnlyOnceUntilStable()
    {
        var fall = new FallingEpisode();
        fall.Reset(false);
        // Air time 1.4 at -8 and a speed of -5 start no wait. From 2 s, at 1.5 and -6, the fall is
        // expected at 2.25 but not at 2.19, and not again at 3.
        Assert.False(fall.Observe(0, true, false, 1.4f, -8f));
        Assert.False(fall.Observe(1, true, false, 1.5f, -5f));
        Assert.False(fall.Observe(2, true, false, 1.5f, -6f));
        Assert.False(fall.Observe(2.19, true, false, 1.7f, -6f));
        Assert.True(fall.Observe(2.25, true, false, 1.7f, -6f));
        Assert.False(fall.Observe(3, true, false, 2.5f, -6f));
        Assert.False(fall.Observe(4, true, true, 0f, 0f));
        // An exhausted climb slides at 1 m/s without air time; leaving eligibility restarts the wait.
        Assert.False(fall.Observe(5, true, false, 0f, -1f, exhaustedClimb: true));
        Assert.False(fall.Observe(5.1, false, false, 0f, -1f, exhaustedClimb: true));
        Assert.False(fall.Observe(5.2, true, false, 0f, -1f, exhaustedClimb: true));
        // The ineligible reading at 5.1 puts the report 0.25 s after 5.2 instead of after 5.
        Assert.True(fall.Observe(5.45, true, false, 0f, -1f, exhaustedClimb: true));

        // After Reset with true, readings like those that fired before give no report.
        fall.Reset(true);
        Assert.False(fall.Observe(6, true, false, 2f, -8f));
        Assert.False(fall.Observe(7, true, false, 3f, -8f));
    }

    /// <summary>
    /// The rows mark the edges: 0.8 s of air time at -10 counts, but 0.79 s, -9.9, or an
    /// unconscious landing does not.
    /// </summary>
    [Theory]
    [InlineData(true, 0.8f, -10f, true)]
    [InlineData(false, 2f, -20f, false)]
    [InlineData(true, 0.79f, -20f, false)]
    [InlineData(true, 2f, -9.9f, false)]
    public void AHardLandingNeedsAirTimeImpactAndConsciousness(bool conscious, float airTime, float velocityY, bool hard) =>
        Assert.Equal(hard, LandingRule.Matches(conscious, airTime, velocityY));
}

public class TransmissionTests
{
    /// <summary>
    /// The rows fit MicrophoneAllowed as microphone and allowed, and TransmitEnabled as allowed and
    /// either microphone or effect.
    /// </summary>
    [Theory]
    [InlineData(true, true, false, true, true)]
    [InlineData(false, true, true, false, true)]
    [InlineData(false, true, false, false, false)]
    [InlineData(true, false, true, false, false)]
    public void AnEffectKeepsTransmittingOnlyWhileCommunicationIsAllowed(bool microphone, bool allowed, bool effect, bool microphoneAllowed, bool transmit)
    {
        var gate = new TransmissionGate(microphone, allowed, effect);
        Assert.Equal(microphoneAllowed, gate.MicrophoneAllowed);
        Assert.Equal(transmit, gate.TransmitEnabled);
    }

    [Fact]
    public void TheDetectionOverrideRestoresTheFirstSavedSettingsOnce()
    {
        var detection = new DetectionOverride();
        // A second Enter keeps the first saved pair, true and false, and once it has been released
        // there is nothing left to restore.
        Assert.False(detection.Release(out _, out _));
        detection.Enter(true, false);
        detection.Enter(false, true);
        Assert.True(detection.Release(out var voiceDetection, out var dspVad));
        Assert.True(voiceDetection);
        Assert.False(dspVad);
        Assert.False(detection.Release(out _, out _));
    }
}
