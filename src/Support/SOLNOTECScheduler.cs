using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// One named event of a SOLNOTECScheduler, due at a wall-clock time.
    /// </summary>
    public class SOLNOTECScheduleEvent
    {
        public string name;
        internal DateTime at;
    }

    /// <summary>
    /// Fires named events at their local wall-clock time, each once, on a SOLNOTECTimer tick.
    /// An event found more than a minute overdue (after a stall) goes to onEventMissed instead,
    /// and a wall clock that jumps more than a minute against the elapsed time calls onClockChanged.
    /// </summary>
    public class SOLNOTECScheduler : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<SOLNOTECScheduleEvent> onEventFired;
        public Action<SOLNOTECScheduleEvent> onEventMissed;
        public Action<TimeSpan> onClockChanged;

        private const double tickMillis = 250;
        private static readonly TimeSpan tolerance = TimeSpan.FromMinutes(1);
        private readonly object runtimeLock = new object();
        private readonly List<SOLNOTECScheduleEvent> pending = new List<SOLNOTECScheduleEvent>();
        private readonly Stopwatch elapsed = new Stopwatch();
        private DateTime lastTick;
        private SOLNOTECTimer timer;

        public void scheduleStart()
        {
            onConsole?.Invoke("(SOLNOTEC/Scheduler) - scheduleStart()");
            lock (runtimeLock)
            {
                timer?.Dispose();
                lastTick = DateTime.Now;
                elapsed.Restart();
                timer = new SOLNOTECTimer(tick, tickMillis, true, true) { onException = onException };
            }
        }

        /// <summary>
        /// Drops every pending event.
        /// </summary>
        public void scheduleReset()
        {
            onConsole?.Invoke("(SOLNOTEC/Scheduler) - scheduleReset()");
            lock (runtimeLock)
                pending.Clear();
        }

        /// <summary>
        /// A UTC time is taken as its local time.
        /// </summary>
        public void scheduleEvent(string name, DateTime at)
        {
            onConsole?.Invoke($"(SOLNOTEC/Scheduler) - scheduleEvent( {name}, {at} )");
            lock (runtimeLock)
                pending.Add(new SOLNOTECScheduleEvent { name = name, at = at.Kind == DateTimeKind.Utc ? at.ToLocalTime() : at });
        }

        public void Dispose()
        {
            onConsole?.Invoke("(SOLNOTEC/Scheduler) - Dispose()");
            lock (runtimeLock)
            {
                timer?.Dispose();
                timer = null;
                pending.Clear();
            }
        }

        /// <summary>
        /// The callbacks run outside the lock, so they may schedule or reset events.
        /// </summary>
        private void tick()
        {
            TimeSpan jump;
            lock (runtimeLock)
            {
                if (timer == null) return;
                DateTime now = DateTime.Now;
                jump = now - (lastTick + elapsed.Elapsed);
                lastTick = now;
                elapsed.Restart();
            }
            if (jump.Duration() > tolerance)
            {
                onConsole?.Invoke($"(SOLNOTEC/Scheduler) - clock changed by {jump}");
                onClockChanged?.Invoke(jump);
            }

            List<SOLNOTECScheduleEvent> due;
            DateTime then = DateTime.Now;
            lock (runtimeLock)
            {
                if (timer == null) return;
                due = pending.FindAll(e => e.at <= then);
                pending.RemoveAll(e => e.at <= then);
            }
            foreach (SOLNOTECScheduleEvent e in due)
            {
                try
                {
                    if (then - e.at > tolerance) onEventMissed?.Invoke(e);
                    else onEventFired?.Invoke(e);
                }
                catch (Exception ex)
                {
                    onException?.Invoke("(SOLNOTEC/Scheduler) - " + e.name, ex);
                }
            }
        }
    }
}
