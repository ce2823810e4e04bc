namespace TortaRia.Authentication.ResponseModels;

/// <summary>
/// The API token and the user it belongs to. Read case-insensitively, so "TOKEN" binds to Token.
/// </summary>
public class GarrinexAuthenticationToken
{
    public string? Token { get; set; }

    public GarrinexAuthenticationUser? User { get; set; }
}
