/*
 * Starts work on the thread pool without awaiting it and logs any exception it throws, so the
 * caller returns at once.
 */
using Microsoft.Extensions.Logging;

namespace Common.Helpers; 

public class BackgroundThreadRunner : IBackgroundThreadRunner {
    private readonly ILogger<BackgroundThreadRunner> _logger;
    public BackgroundThreadRunner(ILogger<BackgroundThreadRunner> logger) {
        _logger = logger;
    }

    public void RunInTheBackground(
        Func<Task> backgroundTask,
        CancellationToken cancellationToken = default
    ) {
        // If the token is cancelled before the work starts, the task ends cancelled rather than
        // faulted, so nothing is logged.
        Task.Run(async () => {
            await backgroundTask.Invoke();
        }, cancellationToken).ContinueWith(task => {
            _logger.LogError(task.Exception, "Background task faulted");
        }, TaskContinuationOptions.OnlyOnFaulted);
    }
}
