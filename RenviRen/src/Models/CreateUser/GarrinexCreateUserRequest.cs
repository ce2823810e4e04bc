/*
 * Sign-up request holding credentials, an optional username, and the two-factor and email opt-in
 * choices.
 */
namespace RenviRen.Models.CreateUser;

public class GarrinexCreateUserRequest
{
    public string Email { get; set; }
    
    public string Password { get; set; }
    
    public string? Username { get; set; }
    
    public bool TwoFactorEnabled { get; set; }
    
    public bool EmailOptIn { get; set; }
}
