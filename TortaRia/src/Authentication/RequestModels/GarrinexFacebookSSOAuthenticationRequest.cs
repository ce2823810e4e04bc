namespace TortaRia.Authentication.RequestModels;

/// <summary>
/// The code Facebook returned and the redirect address it was issued for.
/// </summary>
public class GarrinexFacebookSSOAuthenticationRequest
{
    public string? Code { get; set; }

    public string? RedirectUri { get; set; }
}
