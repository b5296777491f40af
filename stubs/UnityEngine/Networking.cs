// Stand-in for UnityEngine.Networking (UNet) (not the real engine): this machine is the server and has authority.
using System.Collections.Generic;

namespace UnityEngine.Networking;

public static class NetworkServer
{
    internal static readonly List<GameObject> s_Spawned = new();

    public static bool active => true;

    // Objects made network-visible with Spawn (stand-in record, cleared by World.Reset).
    public static IReadOnlyList<GameObject> spawned => s_Spawned;

    public static void Spawn(GameObject obj)
    {
        if (obj)
            s_Spawned.Add(obj);
    }
}

public sealed class NetworkIdentity : MonoBehaviour
{
    public bool localPlayerAuthority { get; set; }
}
