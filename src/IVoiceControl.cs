/*
 * Abstracts the voice settings that reaction code reads and writes, including rebuilding the
 * recording.
 */
namespace PeakReactionAudio;

internal interface IVoiceControl
{
    bool TransmitEnabled { set; }
    bool VoiceDetection { get; set; }
    bool DspVoiceDetection { get; set; }
    void RecreateRecording(bool vanillaTransmit);
}
