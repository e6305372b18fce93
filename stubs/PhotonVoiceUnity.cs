// Stand-in for Photon Voice's Unity components (Photon.Voice.Unity): the Recorder holds the outgoing
// voice that the host sets up; the voice connection and the WebRTC DSP hold only their state.
using System;
using System.Runtime.CompilerServices;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Voice.Unity;

public class VoiceConnection : MonoBehaviour
{
    public ClientState ClientState { get; set; }
}

public class WebRtcAudioDsp : MonoBehaviour
{
    public bool VAD { get; set; }

    /// <summary>Called when a new voice starts; no audio processing is stood in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartProc() { }
}

public class Recorder : MonoBehaviour
{
    private LocalVoice? voice;
    private VoiceConnection? voiceConnection;
    /// <summary>The voice last dropped; a new one takes its sample type and VoiceInfo.</summary>
    private LocalVoice? _stopped;
    private bool _transmit;

    /// <summary>The host's part: the connection and the voice that recording starts with.</summary>
    public void Setup(VoiceConnection connection, LocalVoice firstVoice)
    {
        voiceConnection = connection;
        voice = firstVoice;
        voice.TransmitEnabled = _transmit;
    }

    /// <summary>The current voice, for the host to push microphone frames through.</summary>
    public LocalVoice? Voice => voice;

    public bool RecordingEnabled
    {
        get => voice != null;
        set
        {
            if (!value) StopRecording();
            else if (voice == null && _stopped != null)
            {
                voice = (LocalVoice)Activator.CreateInstance(_stopped.GetType(), _stopped.Info)!;
                voice.TransmitEnabled = _transmit;
                GetComponent<WebRtcAudioDsp>()?.StartProc();
            }
        }
    }

    public bool TransmitEnabled
    {
        get => _transmit;
        set { _transmit = value; if (voice != null) voice.TransmitEnabled = value; }
    }

    public bool VoiceDetection { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopRecording()
    {
        _stopped = voice ?? _stopped;
        voice = null;
    }
}
