/*
 * Wraps one DateTime, read and written through IDailyRestartDateRepository.
 */
namespace EvvoVex.Models;

public class DailyRestartDate
{
    public DateTime Date { get; set; } 
}
