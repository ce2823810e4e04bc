/*
 * Synchronous get and set of the stored date; the get result is nullable.
 */
using EvvoVex.Models;

namespace EvvoVex.Repositories;

public interface IDailyRestartDateRepository
{
    DailyRestartDate? GetDate();
    void SetDate(DailyRestartDate date);
}
