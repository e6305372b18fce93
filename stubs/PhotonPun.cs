// Stand-in for Photon's networking state (Photon.Pun): the host says whether the game is in a room.
namespace Photon.Pun;

public static class PhotonNetwork
{
    public static bool InRoom { get; set; }
}
