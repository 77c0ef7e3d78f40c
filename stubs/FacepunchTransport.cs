// Stand-in for Netcode's Facepunch transport: Netcode's messages go as Steam P2P packets.
using Steamworks;
using Unity.Netcode;
using UnityEngine;

namespace Netcode.Transports.Facepunch;

public class FacepunchTransport : MonoBehaviour
{
    public ulong targetSteamId;

    internal void Send(ulong steamId, byte[] data) => SteamNetworking.SendP2PPacket(steamId, data);

    private void Update()
    {
        while (SteamNetworking.ReadP2PPacket() is (var steamId, var data))
        {
            GetComponent<NetworkManager>().Receive(steamId, data);
        }
    }
}
