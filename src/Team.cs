/// <summary>
/// Lobby side; UIManager files Red cards under the red list, any other under the blue.
/// </summary>
public enum Team
{
    Red,
    Blue
}
