/*
 * Installs Harmony patches on game and Photon Voice methods and forwards what they observe to the
 * plugin's ReactionController or VoiceRuntime. Patches are grouped, each group under its own
 * Harmony id, so a group that fails to resolve is rolled back alone and only the reactions it
 * feeds are disabled. The static Hooks callbacks run inside the game's own calls. Prefix and
 * postfix pairs pass state either through Harmony's __state or through static fields that the
 * Reach patches set and clear around one call. An exception from a reaction handler disables that
 * reaction and does not propagate into the game.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PeakReactionAudio.Core;

namespace PeakReactionAudio;

internal sealed class PatchInstaller : IDisposable
{
    private readonly Plugin _plugin;
    /// <summary>
    /// Holds only the groups that installed fully; Dispose unpatches these.
    /// </summary>
    private readonly List<Harmony> _groups = new();

    public PatchInstaller(Plugin plugin) => _plugin = plugin;

    public void Install()
    {
        Group("PrePassOut", new[] { ReactionId.PrePassOut }, h =>
        {
            Patch(h, typeof(Character), "HandleLife", post: nameof(Hooks.LifePostfix));
        });

        Group("Pull", new[] { ReactionId.PullPlayer, ReactionId.BeingPulled }, h =>
        {
            // Checks the reflected field first, so a missing field fails the group before any
            // method is patched.
            if (Hooks.GrabbingCharacter is null) throw new MissingFieldException("CharacterGrabbing.character");
            // The prefix, postfix and finalizer names must match methods on Hooks exactly, because
            // Callback resolves them by name.
            Patch(h, typeof(CharacterGrabbing), "Reach", pre: "ReachPrefix", post: "ReachPostfix", final: "ReachFinalizer");
            var helped = AccessTools.Method(typeof(CharacterGrabbing), "TargetCanBeHelped", new[] { typeof(Character), typeof(Character) })
                ?? throw new MissingMethodException("TargetCanBeHelped(Character, Character)");
            h.Patch(helped, postfix: Callback(nameof(Hooks.HelpedPostfix)));
        });

        Group("Landing", new[] { ReactionId.HardLanding }, h =>
        {
            if (Hooks.MovementCharacter is null) throw new MissingFieldException("CharacterMovement.character");
            Patch(h, typeof(CharacterMovement), "Land", pre: "LandPrefix", post: "LandPostfix");
        });

        Group("Recovery", new[] { ReactionId.RegainConsciousness, ReactionId.Revived }, h =>
        {
            Patch(h, typeof(Character), "UnPassOutDone", pre: "RecoverPrefix", post: "RecoverPostfix");
            Patch(h, typeof(Character), "ReviveCharacter", pre: "RecoverPrefix", post: "RecoverPostfix");
        });

        // Affects no reactions; voice: true reports a failure to VoiceRuntime.Fail as well.
        Group("Voice", Array.Empty<ReactionId>(), h =>
        {
            Patch(h, typeof(Photon.Voice.Unity.Recorder), "StopRecording", pre: nameof(Hooks.VoiceStopping));
            Patch(h, typeof(CharacterVoiceHandler), "PushToTalk", post: nameof(Hooks.PushToTalkPostfix));
        }, voice: true);

        // optional only changes the failure log from an error to a warning.
        Group("WebRTC", Array.Empty<ReactionId>(), h =>
        {
            Patch(h, typeof(Photon.Voice.Unity.WebRtcAudioDsp), "StartProc", post: nameof(Hooks.DspStarted));
        }, optional: true);
    }

    private void Group(string name, ReactionId[] affected, Action<Harmony> install, bool voice = false, bool optional = false)
    {
        var harmony = new Harmony(Plugin.Guid + "." + name);
        try { install(harmony); _groups.Add(harmony); }
        catch (Exception ex)
        {
            // Removes whatever this group had patched before the exception and leaves the other
            // groups in place.
            harmony.UnpatchAll(harmony.Id);
            _plugin.Controller.Disable(affected);
            if (optional) _plugin.Log.LogWarning($"Optional {name} hook unavailable: {ex.Message}");
            else _plugin.Log.LogError($"{name} hooks unavailable: {ex}");
            if (voice) _plugin.Voice?.Fail(ex);
        }
    }

    private static HarmonyMethod Callback(string name) => new(AccessTools.Method(typeof(Hooks), name));
    private static void Patch(Harmony h, Type type, string name, string? pre = null, string? post = null, string? final = null)
    {
        // Resolves by name alone. A null result becomes a MissingMethodException, which Group
        // catches.
        var method = AccessTools.Method(type, name) ?? throw new MissingMethodException(type.FullName, name);
        h.Patch(method, pre is null ? null : Callback(pre), post is null ? null : Callback(post), finalizer: final is null ? null : Callback(final));
    }

    public void Dispose() { foreach (var h in _groups) h.UnpatchAll(h.Id); _groups.Clear(); }
}

internal static class Hooks
{
    internal static readonly FieldInfo? GrabbingCharacter = AccessTools.Field(typeof(CharacterGrabbing), "character");
    internal static readonly FieldInfo? MovementCharacter = AccessTools.Field(typeof(CharacterMovement), "character");
    private static Character? _helper;
    private static bool _helping;
    private static bool _beingHelped;

    /// <summary>
    /// Captured in Land's prefix, before the original runs, so the postfix sees air time, vertical
    /// velocity and consciousness as they were beforehand. A null character gives zeros and false.
    /// </summary>
    internal readonly struct LandingSnapshot
    {
        public LandingSnapshot(Character? character)
        {
            Character = character;
            AirTime = character != null ? character.data.sinceGrounded : 0f;
            Velocity = character != null ? character.data.avarageLastFrameVelocity.y : 0f;
            Conscious = character != null && character.data.fullyConscious;
        }
        public Character? Character { get; }
        public float AirTime { get; }
        public float Velocity { get; }
        public bool Conscious { get; }
    }

    /// <summary>
    /// Null when there is no plugin instance or when its behaviour is inactive or disabled, which
    /// silences every hook.
    /// </summary>
    private static Plugin? Active => Plugin.Instance != null && Plugin.Instance.isActiveAndEnabled ? Plugin.Instance : null;

    private static void Event(ReactionId id, Action<ReactionController> action, ReactionId? also = null)
    {
        var plugin = Active;
        // Runs when either the reaction or its companion is still available. An exception disables
        // both.
        if (plugin == null || (!plugin.Controller.Available(id) && (also is not { } other || !plugin.Controller.Available(other)))) return;
        try { action(plugin.Controller); }
        catch (Exception ex) { plugin.Controller.Disable(id); if (also is not null) plugin.Controller.Disable(also.Value); plugin.Log.LogError($"{id} detection disabled: {ex}"); }
    }

    private static void Voice(Action<VoiceRuntime> action)
    {
        var runtime = Active?.Voice;
        if (runtime is null) return;
        try { action(runtime); }
        catch (Exception ex) { runtime.Fail(ex); }
    }

    public static void LifePostfix(Character __instance) => Event(ReactionId.PrePassOut, c => c.LifeUpdated(__instance));
    /// <summary>
    /// Runs first in Reach: it remembers the grabbing character and clears the flags. Because this
    /// sits inside Event, _helper stays null when both pull reactions are unavailable, and
    /// HelpedPostfix then does nothing.
    /// </summary>
    public static void ReachPrefix(CharacterGrabbing __instance) { Event(ReactionId.PullPlayer, _ =>
    {
        _helper = GrabbingCharacter?.GetValue(__instance) as Character;
        _helping = _beingHelped = false;
    }, ReactionId.BeingPulled); }
    public static void HelpedPostfix(Character target, Character helper, bool __result)
    {
        // Counts only successful help checks made for the grabbing character, and never for a
        // scoutmaster helper. The flags are ORed in, so several checks during one Reach add up.
        if (!__result || _helper == null || helper != _helper || helper.data.isScoutmaster) return;
        _helping |= helper.IsLocal;
        _beingHelped |= target.IsLocal;
    }
    public static void ReachPostfix() => Event(ReactionId.PullPlayer, c => c.Helping(_helping, _beingHelped), ReactionId.BeingPulled);
    /// <summary>
    /// Always runs, even when Reach throws, and clears the shared state so none of it leaks into
    /// the next call. Returning the exception unchanged lets it propagate.
    /// </summary>
    public static Exception? ReachFinalizer(Exception? __exception) { _helper = null; _helping = _beingHelped = false; return __exception; }
    public static void LandPrefix(CharacterMovement __instance, out LandingSnapshot __state) => __state = new(MovementCharacter?.GetValue(__instance) as Character);
    public static void LandPostfix(LandingSnapshot __state) { if (__state.Character != null) Event(ReactionId.HardLanding, r => r.Landed(__state.Character!, __state.AirTime, __state.Velocity, __state.Conscious)); }
    /// <summary>
    /// Records the dead and passed-out flags before UnPassOutDone or ReviveCharacter changes them;
    /// both patches share this prefix and postfix pair.
    /// </summary>
    public static void RecoverPrefix(Character __instance, out RecoverySnapshot __state) => __state = new(__instance.data.dead, __instance.data.passedOut || __instance.data.fullyPassedOut);
    public static void RecoverPostfix(Character __instance, RecoverySnapshot __state) => Event(ReactionId.RegainConsciousness, c => c.Recovered(__instance, __state), ReactionId.Revived);
    public static void VoiceStopping(Photon.Voice.Unity.Recorder __instance) => Voice(v => v.RecorderStopping(__instance));
    /// <summary>
    /// Reads transmitting after PushToTalk has run, so the updated state is passed on.
    /// </summary>
    public static void PushToTalkPostfix(CharacterVoiceHandler __instance) => Voice(v => v.OnPushToTalk(__instance, __instance.transmitting));
    public static void DspStarted(Photon.Voice.Unity.WebRtcAudioDsp __instance) => Voice(v => v.DspChanged(__instance));
}
