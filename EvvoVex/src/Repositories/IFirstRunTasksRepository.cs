/*
 * Reads the first-run flags as a nullable record and marks each of the two steps complete.
 */
using EvvoVex.Models;

namespace EvvoVex.Repositories;

public interface IFirstRunTasksRepository
{
    FirstRunTasks? GetFirstRunTasks();

    void SetAutoConfigurationComplete();
    
    void SetFirstTimeSetupDialogShownComplete();
}
