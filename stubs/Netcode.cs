// Stand-in for Netcode for GameObjects. With no RPC code generation, a [ServerRpc] method runs where it is called.
using Netcode.Transports.Facepunch;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode;

public class NetworkManager : MonoBehaviour
{
    public const ulong ServerClientId = 0;
    const byte Connect = 0, Approved = 1, List = 2, Disconnect = 3;

    // SteamIds by client id: the host's clients, or a client's host.
    readonly Dictionary<ulong, ulong> peers = new();
    readonly List<NetworkVariableBase> lists = new();
    ulong nextClientId;

    public ulong LocalClientId { get; private set; }
    public bool IsServer { get; private set; }
    public bool IsClient { get; private set; }
    public bool IsHost => IsServer && IsClient;
    public bool IsListening { get; private set; }
    public NetworkConfig NetworkConfig { get; } = new();
    public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback { get; set; }
    public event Action<ulong> OnClientConnectedCallback, OnClientDisconnectCallback;

    /// <summary>
    /// Returns nothing here; Netcode's StartHost and StartClient return whether they started.
    /// </summary>
    public void StartHost()
    {
        IsServer = IsClient = IsListening = true;
        LocalClientId = ServerClientId;
        nextClientId = 1;
        Approve(ServerClientId, NetworkConfig.ConnectionData);
        Spawn();
    }

    public void StartClient()
    {
        IsClient = IsListening = true;
        peers[ServerClientId] = GetComponent<FacepunchTransport>().targetSteamId;
        Broadcast(Connect, NetworkConfig.ConnectionData);
    }

    public void Shutdown()
    {
        if (!IsListening) return;
        IsListening = false;
        if (IsServer) OnClientDisconnectCallback?.Invoke(ServerClientId);
        Broadcast(Disconnect);
        Despawn();
    }

    internal void Receive(ulong sender, byte[] packet)
    {
        var fromHost = IsClient && !IsServer;
        switch (packet[0])
        {
            case Connect when IsServer:
                var clientId = nextClientId++;
                if (!Approve(clientId, packet[1..])) return;
                peers[clientId] = sender;
                Send(sender, Approved, BitConverter.GetBytes(clientId));
                lists.ForEach(Broadcast);
                OnClientConnectedCallback?.Invoke(clientId);
                break;
            case Approved when fromHost:
                LocalClientId = BitConverter.ToUInt64(packet, 1);
                Spawn();
                break;
            case List when fromHost:
                lists[packet[1]].Read(packet[2..]);
                break;
            case Disconnect when peers.ContainsValue(sender):
                clientId = peers.First(pair => pair.Value == sender).Key;
                peers.Remove(clientId);
                OnClientDisconnectCallback?.Invoke(IsServer ? clientId : LocalClientId);
                if (!IsServer) Shutdown();
                break;
        }
    }

    internal void Broadcast(NetworkVariableBase list) => Broadcast(List, [(byte)lists.IndexOf(list), .. list.Write()]);

    void Broadcast(byte message, byte[] body = null) => peers.Values.ToList().ForEach(steamId => Send(steamId, message, body));

    bool Approve(ulong clientId, byte[] payload)
    {
        var response = new ConnectionApprovalResponse();
        // Only Approved is read and a refused client gets no reply at all, while Netcode also
        // honours Pending and sends Reason as it disconnects the client; with no callback every
        // joining client is refused here, where Netcode approves everyone unless connection
        // approval is turned on.
        ConnectionApprovalCallback?.Invoke(new ConnectionApprovalRequest(clientId, payload), response);
        return response.Approved;
    }

    void Spawn()
    {
        foreach (var behaviour in Active<NetworkBehaviour>().ToList())
        {
            behaviour.NetworkManager = this;
            // Only public fields are scanned for lists, unlike Netcode, which also finds
            // non-public NetworkVariable fields.
            lists.AddRange(behaviour.GetType().GetFields().Select(field => field.GetValue(behaviour)).OfType<NetworkVariableBase>());
            behaviour.OnNetworkSpawn();
        }
        lists.ForEach(list => list.Manager = this);
        OnClientConnectedCallback?.Invoke(LocalClientId);
    }

    void Despawn()
    {
        foreach (var behaviour in Active<NetworkBehaviour>().Where(behaviour => behaviour.NetworkManager == this).ToList())
        {
            behaviour.OnNetworkDespawn();
            behaviour.NetworkManager = null;
        }
        if (!IsServer) lists.ForEach(list => list.Read([]));
        lists.Clear();
        peers.Clear();
        IsServer = IsClient = false;
    }

    void Send(ulong steamId, byte message, byte[] body = null) => GetComponent<FacepunchTransport>().Send(steamId, [message, .. body ?? []]);

    public record struct ConnectionApprovalRequest(ulong ClientNetworkId, byte[] Payload);

    public class ConnectionApprovalResponse
    {
        public bool Approved, CreatePlayerObject, Pending;
        public string Reason;
    }
}

public class NetworkConfig
{
    public byte[] ConnectionData = [];
}

public abstract class NetworkBehaviour : MonoBehaviour
{
    public NetworkManager NetworkManager { get; internal set; }
    public bool IsServer => NetworkManager?.IsServer == true;
    public bool IsClient => NetworkManager?.IsClient == true;
    public bool IsHost => NetworkManager?.IsHost == true;
    public bool IsSpawned => NetworkManager != null;

    public virtual void OnNetworkSpawn() { }
    public virtual void OnNetworkDespawn() { }
}

public abstract class NetworkVariableBase
{
    internal NetworkManager Manager;

    internal abstract byte[] Write();
    internal abstract void Read(byte[] state);
}

public struct NetworkListEvent<T> { }

public class NetworkList<T> : NetworkVariableBase where T : struct, INetworkSerializable
{
    readonly List<T> items = new();

    public event Action<NetworkListEvent<T>> OnListChanged;

    public int Count => items.Count;

    public T this[int index]
    {
        get => items[index];
        set => Change(() => items[index] = value);
    }

    public void Add(T item) => Change(() => items.Add(item));
    public void RemoveAt(int index) => Change(() => items.RemoveAt(index));
    public void Clear() => Change(items.Clear);

    void Change(Action change)
    {
        if (Manager?.IsServer == false) throw new InvalidOperationException("Client is not allowed to write to this NetworkList");
        change();
        // Listeners get an empty event; Netcode's carries the change type, index and value.
        OnListChanged?.Invoke(default);
        Manager?.Broadcast(this);
    }

    internal override byte[] Write()
    {
        var stream = new MemoryStream();
        items.ForEach(item => item.NetworkSerialize(new BufferSerializer<IReaderWriter> { Writer = new BinaryWriter(stream) }));
        return stream.ToArray();
    }

    internal override void Read(byte[] state)
    {
        var serializer = new BufferSerializer<IReaderWriter> { Reader = new BinaryReader(new MemoryStream(state)) };
        items.Clear();
        while (serializer.Reader.BaseStream.Position < state.Length)
        {
            var item = default(T);
            item.NetworkSerialize(serializer);
            items.Add(item);
        }
        OnListChanged?.Invoke(default);
    }
}

public interface INetworkSerializable
{
    void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
}

public interface IReaderWriter { }

public struct BufferSerializer<T> where T : IReaderWriter
{
    internal BinaryReader Reader;
    internal BinaryWriter Writer;

    public void SerializeValue(ref ulong value) => value = ulong.Parse(Serialize(value.ToString()));
    public void SerializeValue(ref FixedString64Bytes value) => value = Serialize(value.ToString());
    public void SerializeValue<E>(ref E value) where E : unmanaged, Enum => value = Enum.Parse<E>(Serialize(value.ToString()));

    string Serialize(string value)
    {
        if (Reader != null) return Reader.ReadString();
        Writer.Write(value);
        return value;
    }
}

public class ServerRpcAttribute : Attribute
{
    public bool RequireOwnership { get; set; }
}

public record struct ServerRpcParams(ServerRpcReceiveParams Receive);

public record struct ServerRpcReceiveParams(ulong SenderClientId);
