/*
 * Plain shapes for the current-user response, bound by property name through System.Text.Json; the
 * strings and the profile may be absent.
 */
namespace TortaRia.User.ResponseModels;

public class GetCurrentUserProfile
{
    public string? AvatarUrl { get; set; }
}

public class GetCurrentUserResponse
{
    public long Id { get; set; }
    public string? Username { get; set; }
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public GetCurrentUserProfile? Profile { get; set; }
    public bool IsStripeAccountFullySetup { get; set; }
}
