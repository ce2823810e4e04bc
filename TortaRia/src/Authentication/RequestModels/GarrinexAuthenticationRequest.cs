namespace TortaRia.Authentication.RequestModels;

/// <summary>
/// Body of the password login; OtpToken is set only when a two-factor code is sent.
/// </summary>
public class GarrinexAuthenticationRequest
{
    public string? Username { get; set; }

    public string? Password { get; set; }

    public string? OtpToken { get; set; }
}
