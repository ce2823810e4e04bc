namespace TortaRia.Authentication.ResponseModels;

/// <summary>
/// The signed-in user as named in the authentication token.
/// </summary>
public class GarrinexAuthenticationUser
{
    public long Id { get; set; }

    public string? Email { get; set; }

    public string? Username { get; set; }
}
