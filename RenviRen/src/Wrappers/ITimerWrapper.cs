/*
 * Exposes the Elapsed event and the AutoReset, Enabled and Interval properties of System.Timers
 * timers, along with disposal.
 */
using System.Timers;

namespace RenviRen.Wrappers;

public interface ITimerWrapper: IDisposable
{
    event ElapsedEventHandler Elapsed;
    bool AutoReset { get; set; }
    bool Enabled { get; set; }
    double Interval { get; set; }
}
