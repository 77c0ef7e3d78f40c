/*
 * Drives the example through Program.Line as its console input would, captures everything printed
 * in a StringWriter, and checks the players' logs and printed screens with regular expressions.
 * Run keeps only the last line's output and Screen only the last printed screen, so each assertion
 * looks at what one command caused. Several patterns use [^=]+ so a match cannot run across a
 * screen header.
 */
using System.Text.RegularExpressions;
using Xunit;

// Each test plays the example's players in a fresh Steam world (one class: one test at a time) and reads their screens.
public class LobbyTests
{
    readonly StringWriter output = new();

    public LobbyTests()
    {
        Console.SetOut(output);
        Program.Fresh();
    }

    // What the last one printed.
    string Run(params string[] lines)
    {
        foreach (var line in lines)
        {
            // Output of earlier lines is dropped, so setup lines can be passed first.
            output.GetStringBuilder().Clear();
            Program.Line(line);
        }
        return output.ToString();
    }

    /// <summary>
    /// The text after the last == is the final screen: from "[alice] Joined lobby\n== alice's
    /// screen\nCanvas..." it keeps " alice's screen\nCanvas...".
    /// </summary>
    string Screen(params string[] lines) => Run(lines).Split("==").Last();

    [Fact]
    public void StartPumpsSteamAndQuitShutsItDown()
    {
        Assert.Matches(@"Approving HOST[^=]+\[alice\] Joined lobby", Run("alice create pw"));
        Assert.DoesNotContain("LobbyButton", Run("alice quit", "bob lobbies"));
    }

    [Fact]
    public void HostShowsCodePasswordAndRedCard() =>
        Assert.Matches(@"InLobbyPanel\s+LobbyInfo: Code: [A-Z]{6}  Password: pw\s+RedTeam\s+PlayerCard\s+Name: alice", Screen("alice create pw"));

    [Fact]
    public void JoinByCodeChecksCodeAndPassword()
    {
        // The six-letter code is read off alice's screen.
        var code = Regex.Match(Run("alice create pw"), @"Code: (\w+)").Groups[1];
        Assert.Contains("No lobby found", Run("bob join XXXXXX pw"));
        Assert.Matches(@"Incorrect password![^=]+=+ bob's screen\s+Canvas\s+FindLobbyPanel", Run($"bob join {code} wrong"));
        Assert.Matches($"Code: {code}  Password: pw[^=]+alice[^=]+bob", Screen($"bob join {code} pw"));
    }

    [Fact]
    public void FriendsLobbyButtonJoins()
    {
        Assert.Matches(@"LobbyList\s+LobbyButton: lobby \d+", Run("alice create pw", "bob lobbies"));
        Assert.Contains("Name: alice", Screen("bob click 1"));
    }

    [Fact]
    public void JoinGameJoinsFriendsLobby() => Assert.Contains("[bob] Joined lobby", Run("alice create pw", "bob joingame alice"));

    [Fact]
    public void ApprovalTakesSteamIdFromPayloadAndRefusesShortOne()
    {
        // Client id 1 is the first handed out after the host's 0.
        Assert.Matches("Approving REMOTE CLIENT 1[^=]+=+ bob[^=]+Name: bob", Run("alice create pw", "bob joingame alice"));
        // This sign-in runs in the test's own load context, whose stub classes are separate from
        // the players' but share the Steam world through AppDomain data, so the three-byte payload
        // reaches alice.
        Steamworks.SteamClient.SignIn("mallory");
        var stranger = new UnityEngine.GameObject("Stranger").AddComponent<Unity.Netcode.NetworkManager>();
        stranger.gameObject.AddComponent<Netcode.Transports.Facepunch.FacepunchTransport>().targetSteamId = Steamworks.SteamFriends.GetFriends().First(f => f.Name == "alice").Id;
        stranger.NetworkConfig.ConnectionData = [1, 2, 3];
        stranger.StartClient();
        // The three tokens are bob's avatar line, so no card for the stranger comes before
        // BlueTeam.
        Assert.Matches(@"Rejected connection[^=]+=+ alice[^=]+Name: bob\s+\S+ \S+ \S+\s+BlueTeam", Run("alice"));
    }

    [Fact]
    public void RosterAndHostsTeamSwitchShowOnEveryScreen()
    {
        Run("alice create pw", "bob joingame alice", "alice team");
        Assert.All(new[] { "alice", "bob" }, player => Assert.Matches(@"RedTeam\s+PlayerCard\s+Name: bob[^=]+BlueTeam\s+PlayerCard\s+Name: alice[^=]+$", Screen(player)));
    }

    [Fact]
    public void ClientLeavesHostStaysThenHostShutsLobbyAndCanHostAgain()
    {
        Assert.DoesNotContain("LobbyButton", Run("alice create pw", "alice leave", "bob lobbies"));
        Run("alice create pw", "bob joingame alice", "carol joingame alice");
        Assert.Contains("FindLobbyPanel", Screen("bob leave"));
        Assert.Matches("InLobbyPanel[^=]+alice[^=]+carol", Screen("alice"));
        Assert.DoesNotContain("bob", Screen("carol"));
        Assert.Contains("FindLobbyPanel", Screen("alice leave"));
        Assert.Matches(@"FindLobbyPanel\s+LobbyList\s+$", Screen("carol lobbies"));
        Assert.DoesNotContain("LobbyButton", Run("bob lobbies"));
        // Hosting again after leaving shows exactly one card, with none left from the earlier
        // lobby.
        Assert.Single(Regex.Matches(Screen("alice create again"), "PlayerCard"));
    }

    [Fact]
    public void CardShowsNameFlippedAvatarAndStarOnHostOnly() =>
        Assert.Matches(@"Name: alice\s+Avatar: 8x8 flipped\s+HostStar\s+PlayerCard\s+Name: bob\s+Avatar: 8x8 flipped\s+BlueTeam", Screen("alice create pw", "bob joingame alice"));
}
