/*
 * Stand-in for Unity Netcode for GameObjects (Unity.Netcode), which can't be had here: there is no
 * network. Spawn gives the object an id in this process's table of spawned objects, and a
 * reference resolves through that table, as it would on a client.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        internal static readonly Dictionary<ulong, NetworkObject> Spawned = new Dictionary<ulong, NetworkObject>();

        internal ulong NetworkObjectId { get; private set; }

        public void Spawn(bool destroyWithScene = false)
        {
            NetworkObjectId = (ulong)Spawned.Count + 1;
            Spawned[NetworkObjectId] = this;
        }
    }

    public struct NetworkObjectReference
    {
        private readonly ulong _id;

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject.NetworkObjectId == 0)
            {
                throw new ArgumentException("Only a spawned NetworkObject can be referenced.");
            }
            _id = networkObject.NetworkObjectId;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);

        public bool TryGet(out NetworkObject networkObject) => NetworkObject.Spawned.TryGetValue(_id, out networkObject);
    }
}
