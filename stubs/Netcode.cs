// Stand-in for Unity.Netcode: who is the server, and network object ids.
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager
    {
        public static NetworkManager Singleton;
        public bool IsServer;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public ulong NetworkObjectId;
    }
}
