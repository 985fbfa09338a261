using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A Crestron-safe timeout manager that wraps System.Timers.Timer and invokes a provided Action() when the timeout elapses.
    /// Supports one-time and recurring (auto-reset) timeouts.
    /// </summary>
    public class SOLNOTECTimer : IDisposable
    {
        /// <summary>Invoked after the timeout elapses (if no custom delegate was provided to the ctor).</summary>
        public Action onTimedout;

        /// <summary>Optional diagnostic logger.</summary>
        public Action<string> onConsole;

        /// <summary>Optional exception logger (delegate threw).</summary>
        public Action<string, Exception> onException;

        private System.Timers.Timer timer;
        private onElapsed onelapsed;
        /// <summary>
        /// volatile because Elapsed fires on a pool thread while Dispose may run on another.
        /// </summary>
        private volatile bool disposed;

        /// <summary>
        /// Default CTOR. Merely sets the timer.
        /// Parameters are approximate seconds; limits check applied on 'activity' ONLY
        /// </summary>
        /// <param name="seconds">Delay in seconds; default AUTORESET = FALSE</param>
        public SOLNOTECTimer(double seconds, bool autoReset = false, bool ms = false)
        {
            // With no callback, onTimedout is used, and it can be set only after the timer is
            // already running.
            setTimer(seconds, autoReset, ms);
        }

        /// <summary>
        /// Delegated CTOR. Merely sets the delegated callback and timer.
        /// Parameters are approximate seconds; limits check applied on 'activity' ONLY
        /// </summary>
        /// <param name="callback">Delegate method to call - no parameters</param>
        /// <param name="seconds">Delay in seconds; default AUTORESET = FALSE</param>
        public SOLNOTECTimer(onElapsed callback, double seconds, bool autoReset = false, bool ms = false)
        {
            onelapsed = callback;
            setTimer(seconds, autoReset, ms);
        }

        /// <summary>Disable and release the underlying timer. Safe to call multiple times.</summary>
        public void Dispose()
        {
            // A second call returns early, so the timer is released only once.
            if (disposed) return;
            disposed = true;

            onConsole?.Invoke("(SOLNOTEC/Timer) - Timer Stopped");
            var t = timer;
            timer = null;
            if (t == null) return;

            // An Elapsed already queued may still run after this; the disposed flag in the handler
            // stops it from invoking callbacks.
            t.Enabled = false;
            t.Dispose();
        }

        /// <summary>
        /// Parameters are approximate seconds; limits check applied on 'activity' ONLY
        /// </summary>
        /// <param name="seconds">Delay in seconds time; invalid if <=0</param>
        /// <param name="autoReset">TRUE = autoreset each expiration</param>
        /// <param name="ms">TRUE = treat seconds as milliseconds (for finer granularities)</param>
        private void setTimer(double seconds, bool autoReset, bool ms)
        {
            // Normalize to milliseconds
            double totalMs = ms ? seconds : (seconds * 1000.0);
            // Zero, negative or NaN delays create no timer; the instance then never fires and
            // Dispose finds timer null.
            if (!(totalMs > 0)) return;

            
            // System.Timers.Timer rejects intervals above int.MaxValue ms (about 24.8 days), so
            // longer delays are capped.
            if (totalMs > int.MaxValue) totalMs = int.MaxValue;

            timer = new System.Timers.Timer(totalMs) { AutoReset = autoReset };
            timer.Elapsed += delegate_timer_elapsed;
            timer.Enabled = true;
        }

        // Keep exception handling inside the tick to avoid exceptions escaping.
        private void delegate_timer_elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (disposed) return;

            try
            {
                // A constructor callback takes precedence; onTimedout is used only when none was
                // given.
                if (onelapsed != null) onelapsed.Invoke();
                else onTimedout?.Invoke();
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed here because one escaping a Timers.Timer handler on a
                // pool thread would otherwise be lost or end the process.
                onException?.Invoke("(SOLNOTEC/Timer) - Timer Elapsed", ex);
            }
        }

        /// <summary>Delegate for handling 'timed out' method callback.</summary>
        public delegate void onElapsed();

    } // SOLNOTECTimer
}
