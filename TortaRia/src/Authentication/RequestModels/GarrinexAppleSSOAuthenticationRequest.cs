namespace TortaRia.Authentication.RequestModels;

/// <summary>
/// The Apple id token, the user data Apple sends on first sign-in (may be null) and the state.
/// </summary>
public class GarrinexAppleSSOAuthenticationRequest
{
    public string? IdToken { get; set; }

    public AppleUser? User { get; set; }

    public string? State { get; set; }
}
