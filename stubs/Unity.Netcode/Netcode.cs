/*
 * Stand-in for Unity's Netcode, which can't be had here. There is no network: the session is
 * hosted or joined on this machine, and a reference hands its object straight on.
 */
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager
    {
        public static NetworkManager Singleton { get; set; }
        public bool IsHost { get; set; }
    }

    public class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; private set; }

        public void Spawn(bool destroyWithScene = false) { IsSpawned = true; }

        public void Despawn(bool destroy = true)
        {
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }
    }

    public struct NetworkObjectReference
    {
        readonly NetworkObject networkObject;

        public NetworkObjectReference(NetworkObject networkObject) { this.networkObject = networkObject; }

        public bool TryGet(out NetworkObject networkObject)
        {
            networkObject = this.networkObject;
            return networkObject != null;
        }
    }
}
