// Stand-in for Facepunch.Steamworks and Steam: one world for every player, in AppDomain data.
global using LobbyState = (System.Collections.Generic.List<ulong> Members, System.Collections.Generic.Dictionary<string, string> Data, bool Public, bool Joinable);
using System.Runtime.CompilerServices;
using Steamworks.Data;

namespace Steamworks;

static class World
{
    internal static Dictionary<ulong, string> SignedIn => Get<Dictionary<ulong, string>>("signedIn");
    internal static SortedDictionary<ulong, LobbyState> Lobbies => Get<SortedDictionary<ulong, LobbyState>>("lobbies");
    internal static Dictionary<ulong, Queue<(ulong, byte[])>> Packets => Get<Dictionary<ulong, Queue<(ulong, byte[])>>>("packets");

    internal static Lobby? NewestLobbyOf(ulong user) => Lobbies.LastOrDefault(lobby => lobby.Value.Members.Contains(user)) is { Key: > 0 } lobby ? new Lobby(lobby.Key) : null;

    // This player's callbacks, not the world's.
    internal static readonly Queue<Action> Callbacks = new();

    internal static ulong NewId() => 76561197960265728 + ++Get<StrongBox<ulong>>("ids").Value;

    static T Get<T>(string key) where T : new()
    {
        if (AppDomain.CurrentDomain.GetData("Steam") is not Dictionary<string, object> world) AppDomain.CurrentDomain.SetData("Steam", world = new());
        return (T)(world.TryGetValue(key, out var value) ? value : world[key] = new T());
    }
}

public record struct SteamId(ulong Value)
{
    public bool IsValid => Value != 0;

    public static implicit operator SteamId(ulong value) => new(value);
    public static implicit operator ulong(SteamId id) => id.Value;

    public override string ToString() => Value.ToString();
}

public enum Result { OK }

public enum RoomEnter { Success, DoesntExist, NotAllowed }

public static class SteamClient
{
    public static SteamId SteamId { get; private set; }
    public static string Name { get; private set; }

    public static void SignIn(string name)
    {
        Name = name;
        SteamId = World.NewId();
        World.SignedIn[SteamId] = name;
    }

    public static void RunCallbacks()
    {
        while (World.Callbacks.TryDequeue(out var callback)) callback();
    }

    public static void Shutdown() => World.SignedIn.Remove(SteamId);
}

public static class SteamMatchmaking
{
    public static event Action<Result, Lobby> OnLobbyCreated;
    public static event Action<Lobby> OnLobbyEntered;

    public static LobbyQuery LobbyList => new();

    /// <summary>
    /// maxMembers is ignored, so no lobby ever fills up, unlike Steam.
    /// </summary>
    public static Task<Lobby?> CreateLobbyAsync(int maxMembers)
    {
        var lobby = new Lobby(World.NewId());
        World.Lobbies[lobby.Id] = ([SteamClient.SteamId], new(), false, true);
        World.Callbacks.Enqueue(() => OnLobbyCreated?.Invoke(Result.OK, lobby));
        Entered(lobby);
        return Task.FromResult<Lobby?>(lobby);
    }

    internal static void Entered(Lobby lobby) => World.Callbacks.Enqueue(() => OnLobbyEntered?.Invoke(lobby));
}

public record struct Friend(SteamId Id)
{
    public string Name => World.SignedIn[Id];
    public bool IsPlayingThisGame => World.SignedIn.ContainsKey(Id);
    public FriendGameInfo? GameInfo => IsPlayingThisGame ? new FriendGameInfo(World.NewestLobbyOf(Id)) : null;
}

public record struct FriendGameInfo(Lobby? Lobby);

public static class SteamFriends
{
    public static event Action<Lobby, SteamId> OnGameLobbyJoinRequested;

    /// <summary>
    /// Every other signed-in player counts as a friend, where Steam returns the user's actual
    /// friends list.
    /// </summary>
    public static IEnumerable<Friend> GetFriends() => World.SignedIn.Keys.Where(id => id != SteamClient.SteamId).Select(id => new Friend(id));

    // A blank placeholder avatar.
    public static Task<Image?> GetLargeAvatarAsync(SteamId steamId) => Task.FromResult<Image?>(new Image(8, 8, new byte[256]));

    public static void JoinGame(string friendName)
    {
        var friend = GetFriends().FirstOrDefault(friend => friend.Name == friendName);
        if (friend.GameInfo?.Lobby is Lobby lobby) World.Callbacks.Enqueue(() => OnGameLobbyJoinRequested?.Invoke(lobby, friend.Id));
    }
}

public static class SteamNetworking
{
    public static void SendP2PPacket(SteamId steamId, byte[] data)
    {
        World.Packets.TryAdd(steamId, new());
        World.Packets[steamId].Enqueue((SteamClient.SteamId, data));
    }

    public static (ulong SteamId, byte[] Data)? ReadP2PPacket() =>
        World.Packets.TryGetValue(SteamClient.SteamId, out var queue) && queue.TryDequeue(out var packet) ? packet : null;
}

public record LobbyQuery(string Key = null, string Value = null)
{
    public LobbyQuery WithKeyValue(string key, string value) => this with { Key = key, Value = value };

    /// <summary>
    /// No match gives an empty array here; Facepunch gives null.
    /// </summary>
    public Task<Lobby[]> RequestAsync() =>
        Task.FromResult(World.Lobbies.Where(pair => pair.Value.Public && pair.Value.Data.GetValueOrDefault(Key) == Value).Select(pair => new Lobby(pair.Key)).ToArray());
}

public record struct Image(uint Width, uint Height, byte[] Data);
