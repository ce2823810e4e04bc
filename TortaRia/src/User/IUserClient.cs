using TortaRia.User.ResponseModels;

namespace TortaRia.User;

/// <summary>
/// Reads the signed-in user's account data.
/// </summary>
public interface IUserClient
{
    Task<GetCurrentUserResponse?> GetCurrentUserAsync(string token);
}
