/*
 * Records the result of one sync run. Success and Failure stamp the entry with local DateTime.Now.
 * Failure stores the full ex.ToString() text, so the message also carries the stack trace and any
 * inner exceptions.
 */
namespace EvvoVex.Models;

public class SyncSummary
{
    public long Id { get; set; }
    
    public static SyncSummary Success()
    {
        return new SyncSummary
        {
            Timestamp = DateTime.Now,
            Status = SyncStatus.Success
        };
    }
    
    public static SyncSummary Failure(Exception ex)
    {
        return new SyncSummary
        {
            Timestamp = DateTime.Now,
            Status = SyncStatus.Failure,
            FailureMessage = ex.ToString(),
        };
    }
    
    public DateTime Timestamp { get; set; }
    public SyncStatus Status { get; set; }
    public string? FailureMessage { get; set; }
}

public enum SyncStatus
{
    Success,
    Failure,
}
