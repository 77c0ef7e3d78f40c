using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Netcode.Transports.Facepunch;
using Steamworks;
using Steamworks.Data;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Replicated roster entry. The field order in NetworkSerialize is the wire layout, so reads and
/// writes must match on every peer.
/// </summary>
public struct LobbyPlayerData : INetworkSerializable, IEquatable<LobbyPlayerData>
{
    public ulong SteamId;
    public ulong ClientId;
    public FixedString64Bytes SteamName;
    public Team Team;

    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        serializer.SerializeValue(ref SteamId);
        serializer.SerializeValue(ref ClientId);
        serializer.SerializeValue(ref SteamName);
        serializer.SerializeValue(ref Team);
    }

    /// <summary>
    /// Identity is SteamId alone. ClientId, name and team are ignored, so an entry with a switched
    /// team still equals its old value.
    /// </summary>
    public bool Equals(LobbyPlayerData other)
    {
        return SteamId == other.SteamId;
    }
}

public class LobbyManager : NetworkBehaviour
{
    public static LobbyManager Instance { get; private set; }
    public Lobby CurrentLobby { get; private set; }

    [SerializeField]
    private GameObject networkManagerPrefab;

    private NetworkManager networkManager;
    private Dictionary<ulong, ulong> clientIdToSteamId = new Dictionary<ulong, ulong>();
    /// <summary>
    /// Created in Awake, which runs before the object spawns; Netcode needs network lists to exist
    /// before spawn to track them.
    /// </summary>
    public NetworkList<LobbyPlayerData> LobbyPlayers;

    private const string HostAddressKey = "HostAddress";
    private const string LobbyCodeKey = "LobbyCode";
    private const string LobbyPasswordKey = "LobbyPassword";

    private void Awake()
    {
        // A second copy that arrives with a reloaded scene destroys itself, so this instance and
        // its roster survive.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
        }
        else
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            LobbyPlayers = new NetworkList<LobbyPlayerData>();
        }
    }

    private void OnEnable()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnDisable()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        // The Steam events are static and would keep calling into this object after it is
        // disabled.
        UnsubscribeFromNetworkEvents();
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Events are subscribed to only in the LobbyScene.
        if (scene.name == "LobbyScene")
        {
            InitializeNetworkManager();
        }
    }

    private void InitializeNetworkManager()
    {
        // Reuses an existing NetworkManager, so returning to LobbyScene does not create a second
        // one. The prefab is instantiated only when none is found.
        networkManager = FindFirstObjectByType<NetworkManager>();
        if (networkManager == null)
        {
            networkManager = Instantiate(networkManagerPrefab).GetComponent<NetworkManager>();
        }

        // Unsubscribe first to prevent any accidental double subscriptions.
        UnsubscribeFromNetworkEvents();
        SubscribeToNetworkEvents();
    }

    private void SubscribeToNetworkEvents()
    {
        // Without a NetworkManager nothing is subscribed, not even the Steam events.
        if (networkManager == null) return;
        SteamMatchmaking.OnLobbyCreated += OnLobbyCreated;
        SteamMatchmaking.OnLobbyEntered += OnLobbyEntered;
        SteamFriends.OnGameLobbyJoinRequested += OnGameLobbyJoinRequested;
        networkManager.ConnectionApprovalCallback += ApprovalCheck;
    }

    private void UnsubscribeFromNetworkEvents()
    {
        // This mirrors the guard in SubscribeToNetworkEvents, so the Steam handlers are removed
        // only when they could have been added.
        if (networkManager == null) return;
        SteamMatchmaking.OnLobbyCreated -= OnLobbyCreated;
        SteamMatchmaking.OnLobbyEntered -= OnLobbyEntered;
        SteamFriends.OnGameLobbyJoinRequested -= OnGameLobbyJoinRequested;
        networkManager.ConnectionApprovalCallback -= ApprovalCheck;
    }

    public override void OnNetworkSpawn()
    {
        if (IsServer)
        {
            // On a host, IsServer and IsClient are both true, so only these server handlers are
            // attached and the client-only handler is skipped.
            networkManager.OnClientConnectedCallback += HandleClientConnected;
            networkManager.OnClientDisconnectCallback += HandleClientDisconnect;
        }

        if (IsClient && !IsServer)
        {
            networkManager.OnClientDisconnectCallback += HandleClientDisconnect_ClientSide;
        }
    }

    public override void OnNetworkDespawn()
    {
        if (IsServer)
        {
            networkManager.OnClientConnectedCallback -= HandleClientConnected;
            networkManager.OnClientDisconnectCallback -= HandleClientDisconnect;
        }

        // This also runs on a host. Removing a delegate that was never added does nothing.
        if (IsClient)
        {
            networkManager.OnClientDisconnectCallback -= HandleClientDisconnect_ClientSide;
        }
    }

    private void ApprovalCheck(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        ulong steamId;

        // The host is the only one who doesn't pass a payload.
        if (request.ClientNetworkId == networkManager.LocalClientId)
        {
            // This is the Host. We know our own SteamID locally and must use it directly.
            steamId = SteamClient.SteamId;
            Debug.Log("ApprovalCheck: Approving HOST connection.");
        }
        else
        {
            // This is a remote client. The payload MUST contain their SteamID.
            var requestPayload = request.Payload;
            // At least 8 bytes are required, and only the first 8 are read. They must match the
            // byte order that BitConverter.GetBytes produced in OnLobbyEntered.
            if (requestPayload == null || requestPayload.Length < sizeof(ulong))
            {
                response.Approved = false;
                response.Reason = "Invalid connection payload from remote client.";
                Debug.LogError("ApprovalCheck: Rejected connection due to invalid payload.");
                return;
            }
            steamId = BitConverter.ToUInt64(requestPayload, 0);
            Debug.Log($"ApprovalCheck: Approving REMOTE CLIENT {request.ClientNetworkId} connection.");
        }

        // Recorded before approval so that AddPlayerToList can find the SteamID when the connect
        // callback fires. A repeated ClientNetworkId overwrites the earlier entry.
        clientIdToSteamId[request.ClientNetworkId] = steamId;
        response.Approved = true;
        response.CreatePlayerObject = true;
        response.Pending = false;
    }

    private void HandleClientConnected(ulong clientId)
    {
        Debug.Log($"[Server] HandleClientConnected: Client {clientId} connected.");
        AddPlayerToList(clientId);
    }

    private void HandleClientDisconnect(ulong clientId)
    {
        // On the server, this fires when a client disconnects. The host receives this event from itself.
        Debug.Log($"[Server] HandleClientDisconnect: Client {clientId} disconnected.");

        // Ignores disconnect callbacks once this object is no longer spawned.
        if (!IsSpawned) return; // Only the server can modify the list

        // If the host (clientId 0) disconnects, shut down the whole lobby on the server.
        if (clientId == NetworkManager.ServerClientId)
        {
            Debug.Log("[Server] Host has disconnected. Shutting down lobby.");
            ShutdownLobby(); // Server can call this, which handles network logic.
            return;
        }

        // If a regular client disconnects, just remove them from the list.
        // The replicated list will automatically update for all remaining clients.
        Debug.Log($"[Server] Client {clientId} has left. Removing them from the lobby.");

        if (clientIdToSteamId.ContainsKey(clientId))
        {
            clientIdToSteamId.Remove(clientId);
        }

        // Removes only the first entry with this ClientId, because the search stops there.
        for (int i = 0; i < LobbyPlayers.Count; i++)
        {
            if (LobbyPlayers[i].ClientId == clientId)
            {
                LobbyPlayers.RemoveAt(i);
                break;
            }
        }
    }

    private void HandleClientDisconnect_ClientSide(ulong clientId)
    {
        // As a client, the host disconnecting means the server is gone.
        // The server will have cleared the list, which this client will see.
        // The client's only job is to leave the Steam lobby and return to the main menu.
        Debug.Log("[Client] Disconnected from server. Returning to main menu.");
        ShutdownLobby();
    }

    private void AddPlayerToList(ulong clientId)
    {
        // A client with no SteamID recorded by ApprovalCheck or HandleLobbyCreation is logged and
        // never added to the roster.
        if (clientIdToSteamId.TryGetValue(clientId, out ulong steamId))
        {
            // When the host connects, ensure their SteamID is correctly mapped.
            // The approval callback is for remote clients, so the host's mapping might not be there yet.
            if (IsHost && !clientIdToSteamId.ContainsKey(networkManager.LocalClientId))
            {
                clientIdToSteamId[networkManager.LocalClientId] = SteamClient.SteamId;
            }

            var playerData = new LobbyPlayerData
            {
                SteamId = steamId,
                ClientId = clientId,
                SteamName = new Friend(steamId).Name,
                Team = Team.Red // Default to Red team
            };
            LobbyPlayers.Add(playerData);
        }
        else
        {
            Debug.LogError($"Could not find SteamID for ClientID {clientId}");
        }
    }

    public void RequestTeamSwitch()
    {
        // Any client can request a team switch, only the server will process it.
        SwitchTeamServerRpc();
    }

    [ServerRpc(RequireOwnership = false)]
    void SwitchTeamServerRpc(ServerRpcParams rpcParams = default)
    {
        // The sender ID comes from Netcode, not from the caller, so each client can toggle only
        // its own entry. RequireOwnership is false so any client may call.
        var senderClientId = rpcParams.Receive.SenderClientId;

        // Find the player in our authoritative list and toggle their team.
        for (int i = 0; i < LobbyPlayers.Count; i++)
        {
            if (LobbyPlayers[i].ClientId == senderClientId)
            {
                // Entries are structs, so the copy must be written back through the indexer for
                // the change to replicate.
                var updatedPlayer = LobbyPlayers[i];
                updatedPlayer.Team = (updatedPlayer.Team == Team.Red) ? Team.Blue : Team.Red;
                LobbyPlayers[i] = updatedPlayer; // This updates the list for all clients.
                return;
            }
        }
    }

    /// <summary>
    /// Because this is async void, no exception can reach a caller, so all failures are caught and
    /// logged here. 8 is the lobby's member limit.
    /// </summary>
    public async void CreateLobby(string password)
    {
        try
        {
            var lobbyResult = await SteamMatchmaking.CreateLobbyAsync(8);

            if (!lobbyResult.HasValue)
            {
                Debug.LogError("Lobby could not be created!");
                return;
            }

            HandleLobbyCreation(lobbyResult.Value, password);
        }
        catch (Exception e)
        {
            Debug.LogError($"Error creating lobby: {e.Message}");
        }
    }

    /// <summary>
    /// This runs synchronously and wraps the result in a Task. It returns null, not an empty list,
    /// if enumerating friends throws.
    /// </summary>
    public Task<List<Lobby>> GetFriendLobbies()
    {
        List<Lobby> friendLobbies = new List<Lobby>();
        try
        {
            foreach (var friend in SteamFriends.GetFriends())
            {
                // Only friends in this game whose game info carries a valid lobby ID are listed.
                if (friend.IsPlayingThisGame && friend.GameInfo.HasValue)
                {
                    if (friend.GameInfo.Value.Lobby.HasValue)
                    {
                        var lobby = friend.GameInfo.Value.Lobby.Value;
                        if (lobby.Id.IsValid)
                        {
                            friendLobbies.Add(lobby);
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"Error getting friend lobbies: {e.Message}");
            return Task.FromResult<List<Lobby>>(null);
        }
        return Task.FromResult(friendLobbies);
    }

    public async Task JoinLobby(Lobby lobby)
    {
        try
        {
            // Success here only enters the Steam lobby. The Netcode connection starts in
            // OnLobbyEntered.
            RoomEnter joinResult = await lobby.Join();
            if (joinResult != RoomEnter.Success)
            {
                Debug.LogError($"Failed to join lobby. Reason: {joinResult}");
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"An exception occurred while joining lobby: {e.Message}");
        }
    }

    public async void JoinLobbyByCode(string lobbyCode, string password)
    {
        try
        {
            // Matches the exact code. If several lobbies share it, the first result is used.
            var lobbies = await SteamMatchmaking.LobbyList.WithKeyValue(LobbyCodeKey, lobbyCode).RequestAsync();

            if (lobbies == null || lobbies.Length == 0)
            {
                Debug.LogError("No lobby found with code: " + lobbyCode);
                return;
            }

            var lobbyToJoin = lobbies[0];

            string lobbyPassword = lobbyToJoin.GetData(LobbyPasswordKey);
            // Ordinal comparison, so case matters.
            if (lobbyPassword != password)
            {
                Debug.LogError("Incorrect password!");
                return;
            }

            await JoinLobby(lobbyToJoin);
        }
        catch (Exception e)
        {
            Debug.LogError($"An exception occurred while joining lobby: {e.Message}");
        }
    }

    public void LeaveLobby()
    {
        // This function is only called by the UI button.
        Debug.Log("LeaveLobby button clicked.");

        // If we are connected to a server (as host or client), tell Netcode to shut down.
        if (networkManager != null && networkManager.IsListening)
        {
            // The host will receive this and shut down the lobby for everyone.
            networkManager.Shutdown();
        }

        // Anyone who is not the server leaves the Steam lobby and resets the UI right away.
        if (!IsServer)
        {
            ShutdownLobby();
        }
    }

    private void ShutdownLobby()
    {
        Debug.Log("ShutdownLobby called.");

        // Only the server should clear the authoritative list.
        if (IsServer)
        {
            Debug.Log($"[Server] Clearing authoritative lobby data. Player count before clear: {LobbyPlayers.Count}");
            // Clearing on the server sends an empty roster to any clients still connected.
            LobbyPlayers.Clear();
            clientIdToSteamId.Clear(); // Also clear the server's ID map
            Debug.Log($"[Server] Player count after clear: {LobbyPlayers.Count}");
        }

        // Resetting CurrentLobby to a default Lobby makes a second ShutdownLobby call skip this
        // block.
        if (CurrentLobby.Id.IsValid)
        {
            Debug.Log($"Leaving Steam lobby {CurrentLobby.Id}");
            CurrentLobby.Leave();
            CurrentLobby = new Lobby();
        }

        if (networkManager != null && networkManager.IsListening)
        {
            Debug.Log("Shutting down NetworkManager.");
            networkManager.Shutdown();
        }

        ResetLobbyStateAndUI();
    }

    private void ResetLobbyStateAndUI()
    {
        // On the client, the LobbyPlayers list is cleared by network variable synchronization.
        // We can safely tell the UIManager to return to the find lobby panel.
        UIManager.Instance.ShowFindLobbyPanel();
        UIManager.Instance.ClearPlayerCards();
    }

    void HandleLobbyCreation(Lobby lobby, string password)
    {
        CurrentLobby = lobby;

        string lobbyCode = GenerateLobbyCode();

        // Stored as decimal text. OnLobbyEntered parses it with ulong.Parse to point the transport
        // at the host.
        lobby.SetData(HostAddressKey, SteamClient.SteamId.ToString());
        lobby.SetData(LobbyCodeKey, lobbyCode);
        lobby.SetData(LobbyPasswordKey, password);
        lobby.SetPublic();
        lobby.SetJoinable(true);

        Debug.Log($"Lobby {lobby.Id} created with code {lobbyCode}!");

        // Mapped before StartHost because the host's own connect callback looks up this entry in
        // AddPlayerToList.
        clientIdToSteamId[networkManager.LocalClientId] = SteamClient.SteamId;

        networkManager.StartHost();
        UIManager.Instance.ShowInLobbyPanel();
        UIManager.Instance.UpdateLobbyInfoText(lobbyCode, password);
    }

    private void OnLobbyCreated(Result result, Lobby lobby) { }

    private async void OnGameLobbyJoinRequested(Lobby lobby, SteamId friendSteamId)
    {
        await JoinLobby(lobby);
    }

    void OnLobbyEntered(Lobby lobby)
    {
        CurrentLobby = lobby;
        Debug.Log($"Joined lobby {lobby.Id}");

        // Starts a client only when Netcode is idle, so a host entering its own lobby does not
        // start a second connection.
        if (!networkManager.IsHost && !networkManager.IsClient)
        {
            var networkTransport = networkManager.GetComponent<FacepunchTransport>();
            // ulong.Parse throws if HostAddress is not a number.
            networkTransport.targetSteamId = ulong.Parse(lobby.GetData(HostAddressKey));

            // These 8 bytes are what ApprovalCheck reads back as the joining player's SteamID.
            networkManager.NetworkConfig.ConnectionData = BitConverter.GetBytes(SteamClient.SteamId);

            networkManager.StartClient();
        }

        UIManager.Instance.ShowInLobbyPanel();
        UIManager.Instance.UpdateLobbyInfoText(lobby.GetData(LobbyCodeKey), lobby.GetData(LobbyPasswordKey));
    }

    string GenerateLobbyCode()
    {
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        var random = new System.Random();
        var lobbyCode = new StringBuilder();
        // Six uppercase letters give 26^6 = 308,915,776 possible codes.
        for (int i = 0; i < 6; i++)
        {
            lobbyCode.Append(chars[random.Next(chars.Length)]);
        }
        return lobbyCode.ToString();
    }
}
