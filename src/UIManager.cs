/*
 * Keeps the screen in step with the lobby: it switches between the find-lobby and in-lobby panels,
 * redraws the red and blue card lists from LobbyManager's player list whenever that list changes,
 * and fills the lobby list with one button per friend lobby that joins it when clicked. The
 * instance is published in Awake and subscribes in Start, so LobbyManager.Instance and its list
 * must exist by the first frame.
 */
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class UIManager : MonoBehaviour
{
    public static UIManager Instance { get; private set; }

    [SerializeField]
    private GameObject findLobbyPanel;
    [SerializeField]
    private GameObject inLobbyPanel;
    [SerializeField]
    private TextMeshProUGUI lobbyInfoText;
    [SerializeField]
    private Transform redTeamList;
    [SerializeField]
    private Transform blueTeamList;
    [SerializeField]
    private GameObject playerCardPrefab;
    [SerializeField]
    private Transform lobbyList;
    [SerializeField]
    private GameObject lobbyButtonPrefab;

    private void Awake()
    {
        // A second UIManager removes its whole GameObject and leaves the first as Instance.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
        }
        else
        {
            Instance = this;
        }
    }

    private void Start() => LobbyManager.Instance.LobbyPlayers.OnListChanged += OnLobbyPlayersChanged;

    private void OnLobbyPlayersChanged(NetworkListEvent<LobbyPlayerData> changeEvent)
    {
        // Every change redraws all cards from the current list, so the event's contents are not
        // needed; the card whose ClientId equals ServerClientId gets the host flag.
        ClearPlayerCards();
        var players = LobbyManager.Instance.LobbyPlayers;
        for (int i = 0; i < players.Count; i++)
        {
            var card = Instantiate(playerCardPrefab, players[i].Team == Team.Red ? redTeamList : blueTeamList);
            card.GetComponent<PlayerCard>().UpdateDisplay(players[i], players[i].ClientId == NetworkManager.ServerClientId);
        }
    }

    public void ShowFindLobbyPanel()
    {
        findLobbyPanel.SetActive(true);
        inLobbyPanel.SetActive(false);
    }

    public void ShowInLobbyPanel()
    {
        findLobbyPanel.SetActive(false);
        inLobbyPanel.SetActive(true);
    }

    public void UpdateLobbyInfoText(string lobbyCode, string password) => lobbyInfoText.text = $"Code: {lobbyCode}  Password: {password}";

    public void ClearPlayerCards()
    {
        DestroyChildren(redTeamList);
        DestroyChildren(blueTeamList);
    }

    public async void RefreshLobbyList()
    {
        DestroyChildren(lobbyList);
        // Old buttons go at once, before the await; a null result leaves the list empty.
        var lobbies = await LobbyManager.Instance.GetFriendLobbies();
        if (lobbies == null) return;

        foreach (var lobby in lobbies)
        {
            var lobbyButton = Instantiate(lobbyButtonPrefab, lobbyList).GetComponent<LobbyButton>();
            lobbyButton.Initialize(lobby);
            // The listener reads AssociatedLobby at click time and discards the join task.
            lobbyButton.GetComponent<Button>().onClick.AddListener(() => _ = LobbyManager.Instance.JoinLobby(lobbyButton.AssociatedLobby));
        }
    }

    private void DestroyChildren(Transform parent)
    {
        foreach (Transform child in parent)
        {
            Destroy(child.gameObject);
        }
    }
}
