// Stand-in for Facepunch.Steamworks' lobbies (see Steamworks.cs).
namespace Steamworks.Data;

public record struct Lobby(SteamId Id)
{
    public void SetData(string key, string value) => World.Lobbies[Id].Data[key] = value;
    public string GetData(string key) => World.Lobbies.TryGetValue(Id, out var lobby) ? lobby.Data.GetValueOrDefault(key, "") : "";
    public void SetPublic() => World.Lobbies[Id] = World.Lobbies[Id] with { Public = true };
    public void SetJoinable(bool b) => World.Lobbies[Id] = World.Lobbies[Id] with { Joinable = b };

    /// <summary>
    /// No member limit is kept, so Join never reports a full lobby as Steam can.
    /// </summary>
    public Task<RoomEnter> Join()
    {
        var result = !World.Lobbies.TryGetValue(Id, out var lobby) ? RoomEnter.DoesntExist
            : !lobby.Joinable ? RoomEnter.NotAllowed
            : RoomEnter.Success;
        if (result == RoomEnter.Success)
        {
            lobby.Members.Add(SteamClient.SteamId);
            SteamMatchmaking.Entered(this);
        }
        return Task.FromResult(result);
    }

    public void Leave()
    {
        if (World.Lobbies.TryGetValue(Id, out var lobby) && lobby.Members.Remove(SteamClient.SteamId) && lobby.Members.Count == 0) World.Lobbies.Remove(Id);
    }
}
