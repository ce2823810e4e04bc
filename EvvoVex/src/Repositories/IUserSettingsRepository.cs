/*
 * Declares loading UserSettings for a given User and saving them, with an optional flag, false by
 * default, marking saves that come from automatic configuration.
 */
using EvvoVex.Models;

namespace EvvoVex.Repositories;

public interface IUserSettingsRepository
{
    UserSettings GetUserSettings(User user);
    void SaveUserSettings(UserSettings settings, bool isChangeFromAutoConfiguration = false);
}
