namespace TortaRia.Authentication.RequestModels;

/// <summary>
/// Asks the server to send a two-factor code to the user.
/// </summary>
public class Garrinex2FARequest
{
    public string? UserNameOrEmail { get; set; }
}
