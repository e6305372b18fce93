/*
 * Derives the microphone and transmission flags, and saves and restores two voice-detection
 * settings around an override.
 */
namespace PeakReactionAudio.Core;

internal readonly struct TransmissionGate
{
    public TransmissionGate(bool requestedMicrophone, bool communicationAllowed, bool hasEffect)
    {
        MicrophoneAllowed = requestedMicrophone && communicationAllowed;
        // Transmission can stay on for an effect alone while the microphone is off, but without
        // communication permission both are off.
        TransmitEnabled = communicationAllowed && (requestedMicrophone || hasEffect);
    }
    public bool MicrophoneAllowed { get; }
    public bool TransmitEnabled { get; }
}

internal sealed class DetectionOverride
{
    private bool _voiceDetection;
    private bool _dspVad;
    public bool Active { get; private set; }

    /// <summary>
    /// Only the first Enter records settings; later calls while active keep the originals.
    /// </summary>
    public void Enter(bool voiceDetection, bool dspVad)
    {
        if (Active) return;
        _voiceDetection = voiceDetection;
        _dspVad = dspVad;
        Active = true;
    }
    public bool Release(out bool voiceDetection, out bool dspVad)
    {
        // The stored values are written out even when nothing is active; only the return value
        // tells whether they came from an Enter.
        voiceDetection = _voiceDetection;
        dspVad = _dspVad;
        if (!Active) return false;
        Active = false;
        return true;
    }
}
