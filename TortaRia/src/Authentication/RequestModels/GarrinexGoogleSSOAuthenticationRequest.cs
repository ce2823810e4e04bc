namespace TortaRia.Authentication.RequestModels;

/// <summary>
/// The code Google returned and the redirect address it was issued for.
/// </summary>
public class GarrinexGoogleSSOAuthenticationRequest
{
    public string? Code { get; set; }

    public string? RedirectUri { get; set; }
}
