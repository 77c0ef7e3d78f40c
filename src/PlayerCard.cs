/*
 * Fills one player's card from a replicated lobby entry: the stored name and host star are shown
 * at once, while the Steam avatar is fetched asynchronously and put into the image when it
 * arrives.
 */
using Steamworks;
using TMPro;
using Unity.Collections;
using UnityEngine;
using UnityEngine.UI;

public class PlayerCard : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI nameText;
    [SerializeField]
    private RawImage avatarImage;
    [SerializeField]
    private GameObject hostStarIcon;

    public void UpdateDisplay(LobbyPlayerData data, bool isHost)
    {
        nameText.text = data.SteamName.ToString();

        // Get the avatar from Steam
        GetSteamAvatar(data.SteamId);

        // Show the star if this player is the host
        hostStarIcon.SetActive(isHost);
    }

    /// <summary>
    /// Called without awaiting from UpdateDisplay, so failures are caught and only logged here, and
    /// the name and star stay shown whatever happens.
    /// </summary>
    private async void GetSteamAvatar(ulong steamId)
    {
        try
        {
            var steamAvatar = await SteamFriends.GetLargeAvatarAsync(steamId);
            if (steamAvatar.HasValue)
            {
                var avatarTexture = new Texture2D((int)steamAvatar.Value.Width, (int)steamAvatar.Value.Height, TextureFormat.RGBA32, false);
                avatarTexture.LoadRawTextureData(steamAvatar.Value.Data);
                avatarTexture.Apply();
                avatarImage.texture = avatarTexture;
                // A y origin of 1 with height -1 shows the texture mirrored top to bottom,
                // matching the raw Steam rows to Unity's layout.
                avatarImage.uvRect = new Rect(0, 1, 1, -1); // Flip the texture vertically
            }
            else
            {
                Debug.LogWarning($"Could not get avatar for SteamID: {steamId}");
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError($"Error getting Steam avatar: {e.Message}");
        }
    }
}
