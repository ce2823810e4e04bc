/*
 * Wraps one DateTime, read and written through ISendLogsDateRepository.
 */
namespace EvvoVex.Models;

public class SendLogsDate
{
    public DateTime Date { get; set; } 
}
