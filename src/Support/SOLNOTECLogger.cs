using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Hands each logged line to displayMessage, in order, on a PCQueue thread while started.
    /// Stopped, lines are dropped.
    /// </summary>
    public class SOLNOTECLogger
    {
        public Action<string> displayMessage;

        private readonly object runtimeLock = new object();
        private PCQueue<string> queue;

        public void Start()
        {
            lock (runtimeLock)
            {
                if (queue != null) return;
                queue = new PCQueue<string>("logger");
                queue.onDequeued = s => displayMessage?.Invoke(s);
            }
        }

        public void Stop()
        {
            PCQueue<string> q;
            lock (runtimeLock)
            {
                q = queue;
                queue = null;
            }
            q?.Dispose();
        }

        public void Log(string message)
        {
            lock (runtimeLock)
                queue?.Enqueue(message);
        }
    }
}
