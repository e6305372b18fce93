// Stand-in for Photon's client states (Photon.Realtime).
namespace Photon.Realtime;

public enum ClientState { Disconnected, Joined }
