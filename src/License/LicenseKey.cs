using SOLNOTEC.Support;
using System;
using System.Reflection;

namespace SOLNOTEC.License
{
    /// <summary>
    /// The licence state of a driver assembly: each entered key, and every period after it, is
    /// checked with the licence service. onLicensed is raised when isLicensed changes.
    /// </summary>
    public class LicenseKey : IDisposable
    {
        public Action onLicensed;

        private readonly string product;
        private readonly object runtimeLock = new object();
        private string licenseId = string.Empty;
        private string key = string.Empty;
        private bool licensed;
        private bool ignored;
        private SOLNOTECTimer timer;

        public LicenseKey(Assembly assembly, int seconds)
        {
            product = assembly.GetName().Name;
            timer = new SOLNOTECTimer(check, seconds, true);
        }

        public bool isLicensed
        {
            get { lock (runtimeLock) return licensed; }
        }

        public void setID(string id)
        {
            lock (runtimeLock)
                licenseId = id ?? string.Empty;
            check();
        }

        /// <summary>
        /// A key was entered: it is asked about at once.
        /// </summary>
        public void Changed(string key)
        {
            lock (runtimeLock)
                this.key = key ?? string.Empty;
            check();
        }

        /// <summary>
        /// The driver has no key item, so it needs no licence.
        /// </summary>
        public void ignoreLicense()
        {
            lock (runtimeLock)
                ignored = true;
            check();
        }

        public void Dispose()
        {
            timer?.Dispose();
            timer = null;
        }

        private void check()
        {
            bool changed;
            lock (runtimeLock)
            {
                bool now = ignored || LicenseService.LicenseServer.isValid(product, licenseId, key);
                changed = now != licensed;
                licensed = now;
            }
            if (changed) onLicensed?.Invoke();
        }
    }

    public static class SOLNOTECLicenseFiles
    {
        /// <summary>
        /// The driver's name and version, for example "SOLNOTEC.Sun 1.0.0.0".
        /// </summary>
        public static string driverVersion(Assembly assembly)
        {
            AssemblyName name = assembly.GetName();
            return $"{name.Name} {name.Version}";
        }
    }
}
