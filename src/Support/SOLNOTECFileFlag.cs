using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A flag file under the SOLNOTEC directory whose presence is the state. After Start a change
    /// raises onChanged, found by polling once a second.
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<bool> onChanged;
        public Action<string, Exception> onException;

        private readonly string directory;
        private readonly string name;
        private readonly object runtimeLock = new object();
        private bool state;
        private SOLNOTECTimer timer;

        public SOLNOTECFileFlag(string folder, string name)
        {
            directory = SOLNOTECFile.getSOLNOTECDirectory + folder + "/";
            this.name = name;
        }

        public bool isSet
        {
            get { return SOLNOTECFile.Exists(directory, name); }
        }

        /// <summary>
        /// A flag already set at Start raises onChanged once, before Start returns.
        /// </summary>
        public void Start()
        {
            lock (runtimeLock)
            {
                timer?.Dispose();
                state = false;
                timer = new SOLNOTECTimer(poll, 1, true) { onException = onException };
            }
            poll();
        }

        public void Dispose()
        {
            lock (runtimeLock)
            {
                timer?.Dispose();
                timer = null;
            }
        }

        private void poll()
        {
            bool changed, now;
            lock (runtimeLock)
            {
                now = isSet;
                changed = timer != null && now != state;
                state = now;
            }
            try
            {
                if (changed) onChanged?.Invoke(now);
            }
            catch (Exception ex)
            {
                onException?.Invoke("(SOLNOTEC/FileFlag) - " + directory + name, ex);
            }
        }
    }
}
