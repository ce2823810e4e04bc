/*
 * Carries the signup fields as nullable settable properties; only TwoFactorEnabled is a plain
 * value, so it defaults to false.
 */
namespace TortaRia.Authentication.RequestModels;

/// <summary>
/// Body of the signup call.
/// </summary>
public class GarrinexCreateUserRequest
{
    public string? Email { get; set; }

    public string? Username { get; set; }

    public string? Password { get; set; }

    public bool TwoFactorEnabled { get; set; }

    public string? RegistrationCode { get; set; }

    public string? FirstName { get; set; }

    public string? LastName { get; set; }

    public GarrinexProfile? Profile { get; set; }
}
