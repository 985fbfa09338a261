/*
 * Holds one ushort level that changes by direct update, by press-and-hold raise or lower, or by a
 * timed ramp, and reports new levels to onAnalog subscribers. Every change goes through set under
 * runtimeLock, which bumps sourceIndex. invokeEvents delivers the current value whenever
 * sourceIndex differs from eventIndex, so rapid changes can reach handlers as one event carrying
 * the latest value. Timer callbacks capture requestIndex, and stopRequest increments it, so
 * callbacks from a stopped or replaced request do nothing.
 */
using System;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace SOLNOTEC.Support
{
    public class SOLNOTECAnalog : IDisposable
    {
        private SOLNOTECAnalogChanged analogChanged;
        public event SOLNOTECAnalogChanged onAnalog
        {
            // Lock-free add and remove: the combined delegate is stored only if the field still
            // holds the value just read; otherwise the loop rereads and retries.
            add { SOLNOTECAnalogChanged h; do { h = analogChanged; } while (Interlocked.CompareExchange(ref analogChanged, (SOLNOTECAnalogChanged)Delegate.Combine(h, value), h) != h); }
            remove { SOLNOTECAnalogChanged h; do { h = analogChanged; } while (Interlocked.CompareExchange(ref analogChanged, (SOLNOTECAnalogChanged)Delegate.Remove(h, value), h) != h); }
        }
        public Action<string, Exception> onException;
        public const ushort Crestron0Percent = 0;
        public const ushort Crestron1Percent = 658;
        public const ushort Crestron99Percent = 65142;
        public const ushort Crestron100Percent = 65535;
        private ushort minimumValue = 0;
        private ushort maximumValue = 0;
        /// <summary>
        /// Millisecond delays for press-and-hold: startHoldMillis passes before repeating begins
        /// and incrementMillis between repeats; the constructor sets 250 and 100.
        /// </summary>
        private ushort incrementMillis = 0;
        private ushort startHoldMillis = 0;
        private ushort currentValue = 0;
        private Timer requestTimer = null;
        /// <summary>
        /// requestIndex versions timer requests, sourceIndex counts changes made by set, eventIndex
        /// is the sourceIndex last delivered, and dispatchGuard is 1 while a thread is dispatching.
        /// </summary>
        private int requestIndex = 0;
        private int sourceIndex = 0;
        private int eventIndex = 0;
        private int dispatchGuard = 0;
        private readonly object runtimeLock = new object();
        /// <summary>
        /// Sets the range to 0..100, overriding the zero field initializers.
        /// </summary>
        public SOLNOTECAnalog()
        {
            Min = 0;
            Max = 100;
            incrementTimer = 100;
            startTimer = 250;
        }
        public ushort Min
        {
            get { return minimumValue; }
            set { minimumValue = value; }
        }
        public ushort Max
        {
            get { return maximumValue; }
            set { maximumValue = value; }
        }
        public ushort incrementTimer
        {
            get { return incrementMillis; }
            set { incrementMillis = value; }
        }
        public ushort startTimer
        {
            get { return startHoldMillis; }
            set { startHoldMillis = value; }
        }
        public ushort uShortValue
        {
            get { lock (runtimeLock) return currentValue; }
            set { lock (runtimeLock) currentValue = value; }
        }
        public override string ToString()
        {
            return $"{base.ToString()} uShortValue={uShortValue}";
        }
        /// <summary>
        /// A press steps once at once and keeps stepping while held; a release stops wherever the
        /// level reached. Lower mirrors this downward.
        /// </summary>
        public void Raise(bool press)
        {
            if (press)
            {
                start(true);
                return;
            }
            Stop();
        }
        public void Lower(bool press)
        {
            if (press)
            {
                start(false);
                return;
            }
            Stop();
        }
        /// <summary>
        /// Stores the level as given, without clamping to Min or Max; a running raise, lower or
        /// ramp is not cancelled and keeps stepping from the new value.
        /// </summary>
        public void updateAnalog(ushort analog)
        {
            lock (runtimeLock)
                set(analog);
            invokeEvents();
        }
        public void Stop()
        {
            lock (runtimeLock)
                stopRequest();
        }
        public void Dispose()
        {
            Stop();
        }
        /// <summary>
        /// Aims to finish in about two seconds, with interval = 2000 / distance ms. Below 150 ms
        /// the interval is held at 150 and several units are taken per tick. From 0 to 100:
        /// interval 20 ms, stepSize = Math.Round(7.5) + 1 = 9 (banker's rounding gives 8), so 12
        /// ticks of 150 ms, about 1.8 s. A ramp to the current value still counts as a change and
        /// notifies.
        /// </summary>
        public void Ramp(ushort target)
        {
            lock (runtimeLock)
            {
                stopRequest();
                ushort current = currentValue;
                if (target == current)
                    set(target);
                else
                {
                    double interval = 2000.0 / Math.Abs(target - current);
                    int stepSize = 1;
                    if (interval < 150.0)
                    {
                        stepSize = (int)Math.Round(150.0 / interval) + 1;
                        interval = 150.0;
                    }
                    bool rising = target > current;
                    int version = requestIndex;
                    requestTimer = new Timer(interval) { AutoReset = true };
                    requestTimer.Elapsed += (_, __) =>
                    {
                        lock (runtimeLock)
                        {
                            if (version != requestIndex)
                                return;
                            ushort v = currentValue;
                            for (int n = 0; n < stepSize && v != target; n++)
                                v = rising ? (ushort)(v + 1) : (ushort)(v - 1);
                            set(v);
                            if (v == target)
                                stopRequest();
                        }
                        invokeEvents();
                    };
                    requestTimer.Start();
                    return;
                }
            }
            invokeEvents();
        }
        /// <summary>
        /// Percent to raw level: 50 gives 50 * 658 = 32900, and 99 gives 65142, equal to
        /// Crestron99Percent; 0 or less and 100 or more return the end constants.
        /// </summary>
        public static ushort ToCrestron(int percentage)
        {
            if (percentage <= 0)
                return Crestron0Percent;
            if (percentage >= 100)
                return Crestron100Percent;
            return (ushort)(percentage * Crestron1Percent);
        }
        /// <summary>
        /// Raw level back to percent, rounding half up by adding 0.5 before the truncating cast:
        /// 32900 / 658 = 50.0 gives 50, and 65142 gives 99.
        /// </summary>
        public static ushort FromCrestron(ushort percentage)
        {
            if (percentage == Crestron100Percent)
                return 100;
            return (ushort)((percentage / (float)Crestron1Percent) + 0.5f);
        }
        /// <summary>
        /// Linear map between ranges, truncated toward zero: Scale(50, 0, 100, 0, 200) is 100. An
        /// empty input range returns outLow instead of dividing by zero.
        /// </summary>
        public static short Scale(short value, short inLow, short inHigh, short outLow, short outHigh)
        {
            if (inHigh == inLow)
                return outLow;
            return (short)(((float)(value - inLow) / (inHigh - inLow)) * (outHigh - outLow) + outLow);
        }
        /// <summary>
        /// Returns the argument moved one unit within Min..Max without touching the stored level.
        /// </summary>
        public ushort IncrementCrestron(ushort percentage)
        {
            if (percentage < Max)
                percentage++;
            return percentage;
        }
        public ushort DecrementCrestron(ushort percentage)
        {
            if (percentage > Min)
                percentage--;
            return percentage;
        }
        /// <summary>
        /// Takes the first step at once. If room remains, it arms a one-shot timer for startTimer
        /// ms (at least 1, since System.Timers.Timer needs a positive interval) that hands over to
        /// hold.
        /// </summary>
        private void start(bool raise)
        {
            lock (runtimeLock)
            {
                stopRequest();
                if (step(raise))
                {
                    int version = requestIndex;
                    requestTimer = new Timer(Math.Max((int)startTimer, 1)) { AutoReset = false };
                    requestTimer.Elapsed += (_, __) =>
                    {
                        lock (runtimeLock)
                        {
                            if (version == requestIndex)
                                hold(raise, version);
                        }
                        invokeEvents();
                    };
                    requestTimer.Start();
                }
            }
            invokeEvents();
        }
        /// <summary>
        /// Moves one unit toward Max or Min, clamped, and returns whether more room remains: with
        /// Max 100, raising from 99 stores 100 and returns false, so no repeat is armed.
        /// </summary>
        private bool step(bool raise)
        {
            ushort current = currentValue;
            ushort value = raise
                         ? (current < Max ? (ushort)(current + 1) : Max)
                         : (current > Min ? (ushort)(current - 1) : Min);
            set(value);
            return raise ? value < Max : value > Min;
        }
        /// <summary>
        /// Runs in the one-shot callback under the lock; takes one more step and, if the limit is
        /// not reached, starts the repeating timer that steps every incrementTimer ms until Stop.
        /// </summary>
        private void hold(bool raise, int version)
        {
            if (version != requestIndex)
                return;
            if (!step(raise))
                return;
            requestTimer = new Timer(Math.Max((int)incrementTimer, 1)) { AutoReset = true };
            requestTimer.Elapsed += (_, __) =>
            {
                lock (runtimeLock)
                {
                    if (version == requestIndex)
                        step(raise);
                }
                invokeEvents();
            };
            requestTimer.Start();
        }
        /// <summary>
        /// Caller holds runtimeLock; every stored value, even an unchanged one, counts as a change
        /// for invokeEvents.
        /// </summary>
        private void set(ushort value)
        {
            currentValue = value;
            sourceIndex++;
        }
        /// <summary>
        /// requestIndex changes even when no timer exists, so a callback already waiting for the
        /// lock sees a newer number and exits.
        /// </summary>
        private void stopRequest()
        {
            requestIndex++;
            if (requestTimer == null)
                return;
            requestTimer.Stop();
            requestTimer.Dispose();
            requestTimer = null;
        }
        /// <summary>
        /// Only the thread that flips dispatchGuard from 0 to 1 delivers; other threads return, and
        /// its loop picks up their changes. Handlers run outside runtimeLock, and a throwing
        /// handler goes to onException without ending the loop. After the guard is cleared the lock
        /// is checked once more, so a change that arrived between the last check and the clear
        /// makes the outer loop try for the guard again.
        /// </summary>
        private void invokeEvents()
        {
            while (Interlocked.CompareExchange(ref dispatchGuard, 1, 0) == 0)
            {
                try
                {
                    while (true)
                    {
                        ushort value;
                        lock (runtimeLock)
                        {
                            if (sourceIndex == eventIndex)
                                break;
                            eventIndex = sourceIndex;
                            value = currentValue;
                        }
                        try { analogChanged?.Invoke(value); }
                        catch (Exception e) { onException?.Invoke("SOLNOTECAnalog.updateAnalog()", e); }
                    }
                }
                finally
                {
                    Volatile.Write(ref dispatchGuard, 0);
                }
                lock (runtimeLock)
                    if (sourceIndex == eventIndex)
                        break;
            }
        }
    }

    public delegate void SOLNOTECAnalogChanged(ushort value);
}
