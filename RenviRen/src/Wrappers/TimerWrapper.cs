/*
 * Exposes System.Timers.Timer through ITimerWrapper by forwarding the interface's event and three
 * properties to the timer's own members.
 */
using System.Timers;

namespace RenviRen.Wrappers;

public class TimerWrapper : System.Timers.Timer, ITimerWrapper
{
    /// <summary>
    /// Explicit implementation, so the interface event subscribes handlers directly to the base
    /// timer's Elapsed event.
    /// </summary>
    event ElapsedEventHandler ITimerWrapper.Elapsed {
        add => Elapsed += value;
        remove => Elapsed -= value;
    }

    bool ITimerWrapper.AutoReset { get => AutoReset; set => AutoReset = value; }
    bool ITimerWrapper.Enabled { get => Enabled; set => Enabled = value; }
    double ITimerWrapper.Interval { get => Interval; set => Interval = value; }
}
