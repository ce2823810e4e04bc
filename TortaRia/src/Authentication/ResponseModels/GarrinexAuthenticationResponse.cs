namespace TortaRia.Authentication.ResponseModels;

/// <summary>
/// Result of a login or signup. Token may be absent when NeedsOtpToken is set; a non-null Message
/// means the server refused the request.
/// </summary>
public class GarrinexAuthenticationResponse
{
    public GarrinexAuthenticationToken? Token { get; set; }

    public bool NeedsOtpToken { get; set; }

    public string? Message { get; set; }
}
