/*
 * Declares how the current User is read, set, updated and removed, with a separate cached read.
 */
using EvvoVex.Models;

namespace EvvoVex.Repositories;

public interface IUserRepository
{
    User GetCurrentUser();
    void SetCurrentUser(User user);
    void RemoveCurrentUser();
    void UpdateCurrentUser(User user);
    User GetCurrentUserCache();
}
