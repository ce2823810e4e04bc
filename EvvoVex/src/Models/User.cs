/*
 * Signed-in account record keyed by Id. UserRepository.SetCurrentUser clears the collection before
 * it inserts, so afterwards only one user is stored.
 */
using LiteDB;

namespace EvvoVex.Models;

public class User
{
    [BsonId]
    public long Id { get; set; }
    public string? Username { get; set; }
    public string? Email { get; set; }
    public string? ApiToken { get; set; }
    public string? AvatarUrl { get; set; }
    public string? FullName { get; set; }
    public bool NeedsOtpToken { get; set; }
    public bool IsStripeAccountFullySetup { get; set; }
}
