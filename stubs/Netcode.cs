// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): one peer's network state and its named messages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public List<ulong> ConnectedClientsIds { get; } = new List<ulong>();
        public CustomMessagingManager CustomMessagingManager { get; } = new CustomMessagingManager();
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public NetworkPrefabHandler PrefabHandler { get; } = new NetworkPrefabHandler();

        public void SetSingleton()
        {
            Singleton = this;
        }

        /// <summary>Host side: this peer becomes the host, with the given other clients connected.</summary>
        public void StartHost(params ulong[] otherClients)
        {
            IsServer = IsHost = IsClient = IsConnectedClient = IsListening = true;
            LocalClientId = ServerClientId;
            ConnectedClientsIds.Clear();
            ConnectedClientsIds.Add(ServerClientId);
            ConnectedClientsIds.AddRange(otherClients);
        }

        /// <summary>Host side: this peer becomes a client connected to a host.</summary>
        public void StartClient(ulong clientId)
        {
            IsServer = IsHost = false;
            IsClient = IsConnectedClient = IsListening = true;
            LocalClientId = clientId;
            ConnectedClientsIds.Clear();
        }
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkPrefabHandler
    {
        /// <summary>Host side: the prefabs added so far.</summary>
        public List<GameObject> Prefabs { get; } = new List<GameObject>();

        public void AddNetworkPrefab(GameObject prefab)
        {
            Prefabs.Add(prefab);
        }
    }

    public class NetworkObject : Component
    {
        private static ulong nextId = 1;

        /// <summary>
        /// In this stub the hash stays at 0, whereas Netcode gives each network prefab its own
        /// hash.
        /// </summary>
        internal uint GlobalObjectIdHash = 0;

        public ulong NetworkObjectId { get; private set; }

        public bool IsSpawned { get; private set; }

        /// <summary>
        /// In this stub there is no server check and destroyWithScene is ignored; Netcode throws
        /// when a client tries to spawn an object.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            NetworkObjectId = nextId++;
            IsSpawned = true;
            NetworkManager.Singleton.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
        }

        public void Despawn(bool destroy = true)
        {
            IsSpawned = false;
            NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            if (destroy)
                Destroy(gameObject);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
    }

    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        /// <summary>Host side: messages sent to other peers, as (name, client id, bytes).</summary>
        public List<(string Name, ulong ClientId, byte[] Bytes)> Outbox { get; } = new List<(string, ulong, byte[])>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            handlers[name] = callback;
        }

        /// <summary>
        /// In this stub networkDelivery is ignored; in Netcode it picks the transport's delivery
        /// mode.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientId == NetworkManager.Singleton.LocalClientId)
                Receive(name, clientId, messageStream.ToArray());
            else
                Outbox.Add((name, clientId, messageStream.ToArray()));
        }

        public void SendNamedMessageToAll(string name, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (ulong clientId in NetworkManager.Singleton.ConnectedClientsIds.ToList())
                SendNamedMessage(name, clientId, messageStream, networkDelivery);
        }

        /// <summary>Host side: hands the bytes to the named handler as if another peer sent them.</summary>
        public void Receive(string name, ulong senderClientId, byte[] bytes)
        {
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler))
                handler(senderClientId, new FastBufferReader(bytes));
        }
    }

    public class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;

        /// <summary>
        /// In this stub size and allocator are ignored and the stream grows as needed, whereas
        /// Netcode's writer has a fixed capacity and its safe writes throw when that capacity would
        /// overflow.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator)
        {
            writer = new BinaryWriter(stream);
        }

        public void WriteValueSafe(in bool value) => writer.Write(value);

        public void WriteValueSafe(in int value) => writer.Write(value);

        public void WriteValueSafe(in ulong value) => writer.Write(value);

        /// <summary>
        /// In this stub oneByteChars is ignored and BinaryWriter writes its own length-prefixed
        /// UTF-8 form rather than Netcode's layout, so only this stub's reader reads the bytes
        /// back.
        /// </summary>
        public void WriteValueSafe(string value, bool oneByteChars = false) => writer.Write(value);

        public byte[] ToArray()
        {
            writer.Flush();
            return stream.ToArray();
        }

        public void Dispose()
        {
            writer.Dispose();
        }
    }

    public class FastBufferReader
    {
        private readonly BinaryReader reader;

        public FastBufferReader(byte[] bytes)
        {
            reader = new BinaryReader(new MemoryStream(bytes));
        }

        public void ReadValueSafe(out bool value) => value = reader.ReadBoolean();

        public void ReadValueSafe(out int value) => value = reader.ReadInt32();

        public void ReadValueSafe(out ulong value) => value = reader.ReadUInt64();

        public void ReadValueSafe(out string value, bool oneByteChars = false) => value = reader.ReadString();
    }
}
