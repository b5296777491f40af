// Stand-in for UnityEngine.Networking (UNet) (not the real engine): this machine is the server and has authority.

namespace UnityEngine.Networking;

public static class NetworkServer
{
    public static bool active => true;

    public static void Spawn(GameObject obj) { }
}

public sealed class NetworkIdentity : MonoBehaviour
{
    public bool localPlayerAuthority { get; set; }
}
