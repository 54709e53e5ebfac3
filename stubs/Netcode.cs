// Stand-in for Unity Netcode: one peer and no transport; sent messages wait in an outbox, incoming ones are handed in.
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode;

public class NetworkManager
{
    public static NetworkManager Singleton;
    public NetworkManager() => Singleton = this;
    public bool IsServer, IsConnectedClient = true;
    public const ulong ServerClientId = 0;
    public ulong LocalClientId;
    public List<ulong> ConnectedClientsIds = new();
    public readonly CustomMessagingManager CustomMessagingManager = new();
    public readonly NetworkSpawnManager SpawnManager = new();
}

public class NetworkSpawnManager { public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new(); }

public class CustomMessagingManager
{
    private readonly Dictionary<string, Action<ulong, FastBufferReader>> handlers = new();
    public readonly List<(string name, ulong to, byte[] payload)> outbox = new();

    public void RegisterNamedMessageHandler(string name, Action<ulong, FastBufferReader> handler) => handlers[name] = handler;
    public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer) => outbox.Add((name, clientId, writer.ToArray()));
    public void Receive(string name, ulong sender, byte[] payload) => handlers.GetValueOrDefault(name)?.Invoke(sender, new FastBufferReader(payload));
}

public class FastBufferWriter(int size, Allocator allocator) : IDisposable
{
    private readonly List<byte> bytes = new();
    public void WriteValueSafe<T>(in T value) where T : unmanaged => bytes.AddRange(MemoryMarshal.AsBytes(new[] { value }.AsSpan()).ToArray());
    public byte[] ToArray() => bytes.ToArray();
    public void Dispose() { }
}

public class FastBufferReader(byte[] bytes)
{
    private int position;
    public void ReadValueSafe<T>(out T value) where T : unmanaged
    {
        value = MemoryMarshal.Read<T>(bytes.AsSpan(position));
        position += Marshal.SizeOf<T>();
    }
}

public class NetworkObject : Component
{
    public ulong NetworkObjectId, OwnerClientId;

    /// <summary>
    /// No check that the caller is the server, where Netcode's SpawnWithOwnership throws on a
    /// client; the id here is the lowest free one from 1.
    /// </summary>
    public void SpawnWithOwnership(ulong clientId)
    {
        var spawned = NetworkManager.Singleton.SpawnManager.SpawnedObjects;
        for (NetworkObjectId = 1; spawned.ContainsKey(NetworkObjectId); NetworkObjectId++) { }
        spawned[NetworkObjectId] = this;
        OwnerClientId = clientId;
    }
}

public class NetworkBehaviour : MonoBehaviour
{
    public NetworkObject NetworkObject => GetComponent<NetworkObject>();
    public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
    public bool IsOwner => NetworkObject.OwnerClientId == NetworkManager.Singleton.LocalClientId;
}
