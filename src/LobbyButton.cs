/*
 * Keeps the Steam lobby a UI button represents, assigned through Initialize.
 */
using UnityEngine;
using Steamworks.Data;

public class LobbyButton : MonoBehaviour
{
    public Lobby AssociatedLobby { get; private set; }

    public void Initialize(Lobby lobby)
    {
        AssociatedLobby = lobby;
    }
}
