// The engine's part, for several players in one process, each with its own scripts and stand-ins.
using System.Reflection;
using System.Runtime.Loader;
using Netcode.Transports.Facepunch;
using Steamworks;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Static state is per load context: canvas and lobbyList belong to the player whose context ran
/// Start, while players is only used from the default context.
/// </summary>
public static class Program
{
    static readonly Dictionary<string, Type> players = new();
    static GameObject canvas;
    static Transform lobbyList;

    public static void Main()
    {
        Fresh();
        for (string line; (line = Console.ReadLine()) != null;)
        {
            Line(line);
        }
    }

    public static void Fresh()
    {
        AppDomain.CurrentDomain.SetData("Steam", null); // where the Steam stand-in keeps its world
        players.Clear();
    }

    public static void Line(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (!players.TryGetValue(words[0], out var player))
        {
            var context = new AssemblyLoadContext(words[0]);
            foreach (var name in new[] { "Stubs", "Lobby", "Example" })
            {
                // Each pass overwrites player, so the type kept is Program from Example, loaded
                // after Stubs and Lobby into the same context.
                player = context.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name + ".dll")).GetType("Program");
            }
            players[words[0]] = player;
            Call(player, "Start", words[0]);
        }
        // The array is wrapped so Invoke passes it whole as Command's string[]: "bob join ABCDEF
        // pw" gives ["join", "ABCDEF", "pw"], and a bare name gives an empty array, which Command
        // ignores.
        Call(player, "Command", [words[1..]]);
        for (int frame = 0; frame < 5; frame++)
        {
            // Every player runs five frames, in first-seen order, so packets and callbacks queued
            // by one player reach the others before the screen is printed.
            players.Values.ToList().ForEach(each => Call(each, "Frame"));
        }
        Call(player, "Print");
    }

    /// <summary>
    /// GetMethod with a name alone searches public methods, so the private Print overload never
    /// makes Print ambiguous.
    /// </summary>
    static void Call(Type player, string method, params object[] args) => player.GetMethod(method).Invoke(null, args);

    // The rest runs in a player's own load context.
    public static void Start(string name)
    {
        SteamClient.SignIn(name);
        new GameObject("SteamManager").AddComponent<SteamManager>();
        // Inactive, so NetworkManager and the transport are not woken by AddComponent and run no
        // Start or Update while it stays inactive.
        var networkManager = Make("NetworkManager", active: false);
        networkManager.AddComponent<NetworkManager>();
        networkManager.AddComponent<FacepunchTransport>();
        // This object is active, so LobbyManager is woken inside AddComponent, before Set fills
        // its first serialized field; its Start, in the frame below, sees the value.
        Set(new GameObject("LobbyManager").AddComponent<LobbyManager>(), networkManager);

        canvas = Make("Canvas");
        var findLobbyPanel = Make("FindLobbyPanel", canvas);
        lobbyList = Make("LobbyList", findLobbyPanel).transform;
        var inLobbyPanel = Make("InLobbyPanel", canvas, false);
        // Templates are top-level and inactive: Print never reaches them and their scripts stay
        // asleep, while Instantiate gives active, woken copies.
        var playerCard = Make("PlayerCard", active: false);
        Set(playerCard.AddComponent<PlayerCard>(), Make("Name", playerCard).AddComponent<TextMeshProUGUI>(),
            Make("Avatar", playerCard).AddComponent<RawImage>(), Make("HostStar", playerCard));
        var lobbyButton = Make("LobbyButton", active: false);
        lobbyButton.AddComponent<LobbyButton>();
        lobbyButton.AddComponent<Button>();
        // In declaration order these fill findLobbyPanel, inLobbyPanel, lobbyInfoText,
        // redTeamList, blueTeamList, playerCardPrefab, lobbyList and lobbyButtonPrefab.
        Set(canvas.AddComponent<UIManager>(), findLobbyPanel, inLobbyPanel, Make("LobbyInfo", inLobbyPanel).AddComponent<TextMeshProUGUI>(),
            Make("RedTeam", inLobbyPanel).transform, Make("BlueTeam", inLobbyPanel).transform, playerCard, lobbyList, lobbyButton);

        SceneManager.LoadScene("LobbyScene");
        Application.RunFrame();
    }

    public static void Command(string[] args)
    {
        // A failure such as a missing argument or a non-number after click is logged under the
        // player's name and the run goes on.
        try
        {
            switch (args.FirstOrDefault())
            {
                case null: break;
                case "create": LobbyManager.Instance.CreateLobby(args[1]); break;
                case "join": LobbyManager.Instance.JoinLobbyByCode(args[1], args[2]); break;
                case "lobbies": UIManager.Instance.RefreshLobbyList(); break;
                // Numbering starts at 1: click 1 presses the first button under LobbyList.
                case "click": lobbyList.Cast<Transform>().ElementAt(int.Parse(args[1]) - 1).GetComponent<Button>().onClick.Invoke(); break;
                case "joingame": SteamFriends.JoinGame(args[1]); break;
                case "team": LobbyManager.Instance.RequestTeamSwitch(); break;
                case "leave": LobbyManager.Instance.LeaveLobby(); break;
                case "quit": Application.Quit(); break;
                default: throw new ArgumentException("unknown command " + args[0]);
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    public static void Frame() => Application.RunFrame();

    public static void Print()
    {
        Console.WriteLine($"== {SteamClient.Name}'s screen");
        Print(canvas.transform, "");
    }

    static void Print(Transform shown, string indent)
    {
        // An inactive object hides its whole subtree, as activeInHierarchy does.
        if (!shown.gameObject.activeSelf) return;
        Console.WriteLine(indent + shown.gameObject.name + (shown.GetComponent<TextMeshProUGUI>() is { } text ? ": " + text.text : "")
            + (shown.GetComponent<RawImage>() is { texture: { } texture } image ? $": {texture.width}x{texture.height}" + (image.uvRect.height < 0 ? " flipped" : "") : "")
            + (shown.GetComponent<LobbyButton>() is { } button ? ": lobby " + button.AssociatedLobby.Id : ""));
        foreach (Transform child in shown)
        {
            Print(child, indent + "  ");
        }
    }

    static GameObject Make(string name, GameObject parent = null, bool active = true)
    {
        var made = new GameObject(name);
        made.transform.parent = parent?.transform;
        made.SetActive(active);
        return made;
    }

    // Sets a script's serialized fields, in the order it declares them, as loading a scene does.
    static void Set(object script, params object[] values)
    {
        // Zip stops at the shorter side, so extra values are dropped and extra fields keep their
        // defaults.
        var fields = script.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(field => field.IsDefined(typeof(SerializeField)));
        foreach (var (field, value) in fields.Zip(values))
        {
            field.SetValue(script, value);
        }
    }
}
