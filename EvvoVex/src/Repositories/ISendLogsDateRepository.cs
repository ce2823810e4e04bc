/*
 * Synchronous get and set of the send-logs date; the get result is nullable.
 */
using EvvoVex.Models;

namespace EvvoVex.Repositories;

public interface ISendLogsDateRepository
{
    SendLogsDate? GetDate();
    void SetDate(SendLogsDate date);
}
