/*
 * Outcome of handling one model download request: the user and model, the save path, success or
 * failure with its reasons, and nullable deleted and processed times.
 */
namespace EvvoVex.Models;

public class DownloadModelRequestResult
{
    public long Id { get; set; }
    public long UserId { get; set; }
    public long ModelId { get; set; }
    public string ModelSha { get; set; } = string.Empty;
    public string? DownloadPath { get; set; }
    public DownloadModelResultStatus ResultStatus { get; set; }
    public List<string> FailureReasons { get; set; } = new();
    public DateTime HandledAt { get; set; }
    public DateTime? Deleted { get; set; }
    public DateTime? Processed { get; set; }
}

public enum DownloadModelResultStatus
{
    Success,
    Failure,
}
