namespace TortaRia.Authentication.ResponseModels;

/// <summary>
/// One poll of the Apple sign-in handshake; Result is set only once IsComplete is true.
/// </summary>
public class AppleSigninHandshakeResponse
{
    public bool IsComplete { get; set; }

    public string? State { get; set; }

    public AppleSigninHandshakeResult? Result { get; set; }
}
