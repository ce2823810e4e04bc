namespace TortaRia.Authentication.ResponseModels;

/// <summary>
/// What Apple posted back to the handshake address: the id token and, on first sign-in, the user.
/// </summary>
public class AppleSigninHandshakeResult
{
    public string? IdToken { get; set; }

    public AppleUser? User { get; set; }
}
