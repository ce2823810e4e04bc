/*
 * Login request holding email, password and an optional one-time token, all nullable.
 */
#nullable enable
namespace RenviRen.Models.Authentication;

public class GarrinexAuthenticationRequest
{
    public string? Email { get; set; }
    
    public string? Password { get; set; }
    public string? OtpToken { get; set; }
}
