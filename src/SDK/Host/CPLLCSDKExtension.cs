/*
 * Base class for device drivers that adds license checking and switchable console debugging on top
 * of CPLLCSDKExtensionBase. The constructor stores the device, settings and module name, then
 * calls establishLicense before establishDebugging. After that, the key's onLicensed callback
 * reaches onLicensedChanged, and either file flag reaches onSettingsChanged through
 * onChangedDebug. Testing mode is shared with Settings.isTesting and with nd's console hook, and
 * switching it starts or stops the logger. Dispose releases the key, both flags and the logger
 * before the base.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.Base;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;
using System;
using System.Reflection;

using crestron = Crestron.SimplSharp;

namespace SOLNOTEC.SDK.Host
{
// convenience base class for SOLNOTEC SDK based device drivers ... SOLNOTEC license and debug handling routines included

    public class CPLLCSDKExtension : CPLLCSDKExtensionBase
    {
        private LicenseKey      licenseKey = null; // the Software License key for this device
        private SOLNOTECLogger     dLogger    = new SOLNOTECLogger(); // the debugging logger
        private bool            ignoreLicensing = false; // the device is the SmartObject Library and does not need a license
        private SOLNOTECFileFlag   dFileFlag  = null; // the assembly file flag for turning on debugging
        private SOLNOTECFileFlag   dFlag      = null; // the debug file flag for turning on debugging
        private bool            dDebug     = false; // debug prints to CrestronConsole
        private string          dId        = "SOLNOTEC"; // device identifier for CrestronConsole messages

// constructors

        protected CPLLCSDKExtension(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, string module)
        :   base(args, resources, "LogColor")
        {
            // Setup exceptions are reported through onException instead of escaping, so the object
            // can be left partly wired. settings must not be null, because the catch block reads
            // it as well.
            try
            {
                Entity = this;
                Base   = this;

                Device   = device;
                Settings = settings;
                _module  = module;

                // Diagnostics go to dLogger.Log. The logger is started and given onConsolePrint as
                // its display only in testing mode, so printed lines carry the module name as
                // prefix.
                onConsole   = onConsoleMethod;
                isTesting   = CPLLCIO.isTesting();
                Settings.isTesting = isTesting;

                // Drivers whose settings have no UI drop the UI properties before any other setup.
                if (!Settings.hasUi) removePropertiesUI();

                if (isTesting)
                {
                    dLogger.Start();
                    dLogger.displayMessage = onConsolePrint;
                }
                onConsole?.Invoke($"isTesting {isTesting}");

                // License first, then debugging: the file flags started by establishDebugging can
                // call onSettingsChanged at any later time, and that method prints the id set
                // there.
                establishLicense();
                establishDebugging();
            }
            catch (Exception ex)
            {
                onException(Settings.uiTitle, ex);
            }
        }

// getters and setters

        internal LicenseKey loggerKey() { return licenseKey; }

        internal void loggerKey(LicenseKey o) { licenseKey = o; }

        internal SOLNOTECLogger debugger() { return dLogger; }

        internal void debugger(SOLNOTECLogger o) { dLogger = o; }

        /// <summary>
        /// Readable from outside, but set only by establishLicense through the private
        /// licenseManager setter.
        /// </summary>
        public bool isLicenseManager { get { return ignoreLicensing; } } // prevent external changes

        private void licenseManager(bool o) { ignoreLicensing = o; } // prevent external changes

        private SOLNOTECFileFlag assemblyFlag() { return dFileFlag; }

        private void assemblyFlag(SOLNOTECFileFlag o) { dFileFlag = o; }

        private SOLNOTECFileFlag debugFlag() { return dFlag; }

        private void debugFlag(SOLNOTECFileFlag o) { dFlag = o; }

        private bool isDebug() { return dDebug; }

        private void isDebug(bool o) { dDebug = o; }

        private string id() { return dId; }

        private void id(string o) { dId = o; }

// interface overloads

        public override void Dispose()
        {
            // Every release is null-checked because the constructor may have stopped early on an
            // exception, and the SmartObjectLibrary case never creates a license key.
            onConsole?.Invoke("Dispose");

            loggerKey()?.Dispose();
            assemblyFlag()?.Dispose();
            debugFlag()?.Dispose();
            debugger()?.Stop();

            // Own resources are released before the base is disposed.
            base.Dispose();
        }

// force using the user flag for displaying console debugging

        protected void establishDebugging()
        {
            // The assembly name becomes the name of the first debug file flag.
            string name = Assembly.GetExecutingAssembly().GetName().Name;

            // The debug state starts from the current testing state, so a driver already in testing stays
            // in testing whatever the file flags say.
            isDebug(isTesting);
            // id becomes the driver version text and is printed after _module in console status
            // lines.
            id(SOLNOTECLicenseFiles.driverVersion(Assembly.GetExecutingAssembly()));
            // If the driver version comes back empty, the plain SOLNOTEC id is used so that
            // console prefixes are never blank.
            if (id() == string.Empty) id($"SOLNOTEC");

            onConsole?.Invoke($"establishDebugging:" + name);
            if (isDebug()) crestron.CrestronConsole.PrintLine(_module + ":" + id() + ":establishDebugging");

            // Two flags, both given "release" as first argument: one named after the assembly and
            // one named "debug". Either being set turns testing on in onSettingsChanged.
            assemblyFlag(new SOLNOTECFileFlag("release", name));
            debugFlag(new SOLNOTECFileFlag("release", "debug"));

            foreach (SOLNOTECFileFlag o in new SOLNOTECFileFlag[] { assemblyFlag(), debugFlag() })
            {
                // Handlers are attached before Start, so any change the flag reports from Start
                // onward reaches onSettingsChanged.
                o.onException = onException;
                o.onChanged = onChangedDebug;
                o.Start();
            }
        }

// a debug file flag has changed so re-evaluate the testing mode

        private void onSettingsChanged()
        {
            onConsole?.Invoke($"onSettingsChanged");

            // Testing is on if the starting debug state or either flag is set; a missing flag
            // counts as unset. Example: built not testing, the "debug" flag becomes set, so the
            // result is true, which differs from false and starts the logger.
            bool isTesting = isDebug() || (assemblyFlag()?.isSet ?? false) || (debugFlag()?.isSet ?? false);
            // Returning on no change keeps repeated flag events from restarting or stopping the
            // logger.
            if (isTesting == this.isTesting) return;

            crestron.CrestronConsole.PrintLine(_module + ":" + id() + "=" + (isTesting?"isTesting":"notTesting"));
            this.isTesting = isTesting;
            Settings.isTesting = isTesting;

            if (isTesting)
            {
                debugger().Start();
                // A display is attached only if none is set, so one set by the constructor or
                // elsewhere is kept.
                if (null == debugger().displayMessage) debugger().displayMessage = onConsolePrint;
            }
            else debugger().Stop();

            onConsole?.Invoke($"isTesting:{isTesting}:hasTx:{null != nd}");
            // nd may still be null early in setup; when present, it prints to the console only
            // while testing.
            if (null != nd) nd.onConsole = isTesting ? toConsole : null;

            // The subclass hook runs last, after all testing state has been updated.
            debuggingChanged(isTesting);
        }

        /// <summary>
        /// Hook for subclasses to follow testing changes; does nothing by default.
        /// </summary>
        public virtual void debuggingChanged(bool on)
        {}

// create the license key and set the id from the license text or signal license manager mode

        protected void establishLicense()
        {
            string name = Assembly.GetExecutingAssembly().GetName().Name;
            // The SmartObjectLibrary assembly is exempt: it is marked licensed and no key is
            // created, so loggerKey() stays null in that case.
            licenseManager(name == "SmartObjectLibrary");
            onConsole?.Invoke($"establishLicense:{name}:{isLicenseManager}");

            if (isLicenseManager)
            {
                isLicensed = true;
                return;
            }

            // The key is built for this assembly, given the ID from Settings.licenseKey, and its
            // state is copied once. The callback is attached afterwards, so later changes arrive
            // through onLicensedChanged.
            loggerKey(new LicenseKey(Assembly.GetExecutingAssembly(), 7200));
            loggerKey().setID(Settings.licenseKey);
            isLicensed = loggerKey().isLicensed;
            loggerKey().onLicensed = onLicensedChanged;
        }

// indirect return from handleApplyConfigurationItemsReturn during driver initialization

        public override void onEnd(bool reset)
        {
            onConsole?.Invoke($"onEnd reset:{reset} isLicensed:{isLicensed}");

            base.onEnd(reset);

            // Once the base has finished, an unlicensed driver is reported through
            // onLicenseExpired.
            if (!isLicensed) onLicenseExpired();
        }

// skip the metadata urls step and update the license key if there are no errors

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, System.Collections.Generic.IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"ApplyConfigurationItems:{action}:{stepId}");

            // The metadata step returns no errors without running the base.
            if (stepId == "WorkflowMetaDataUrlsStep") return null;

            base.ApplyConfigurationItems(action, stepId, values);

            // The key is touched only when the base pass left eDict empty; loggerKey() is non-null
            // here because the license manager case is excluded. A changed license attribute is
            // read from nd and passed on. A definition without that attribute makes the key ignore
            // licensing.
            if (eDict.Count == 0 && !isLicenseManager)
            {
                if (Attributes.ContainsKey("SOLNOTEC_SDK_LicenseKey"))
                {
                    if (Attributes["SOLNOTEC_SDK_LicenseKey"].Changed)
                    {
                        _licenseKey = nd.getString("SOLNOTEC_SDK_LicenseKey");
                        loggerKey().Changed(_licenseKey);
                    }
                }
                else loggerKey().ignoreLicense();
            }

            onConsole?.Invoke($"ApplyConfigurationItems return");
            // The result comes from handleApplyConfigurationItemsReturn, which leads indirectly to
            // onEnd during initialization.
            return handleApplyConfigurationItemsReturn();
        }

// fill in the definition items and establish the config controller

        protected override void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            onConsole?.Invoke($"establishConfiguration");

            // Definition items are filled in before the controller is built, and nd is given the
            // same controller instance.
            CPLLCIO.fillIn(nd.Args.Definition.Items);
            ConfigurationController = new DelegateDataDrivenConfigurationController(nd.Args, func, null, null);
            nd.ConfigurationController = ConfigurationController;
        }

        /// <summary>
        /// This helper and the three below each record one fixed message under its attribute key in
        /// eDict. The first message for a key is kept. A non-empty eDict blocks the license update
        /// in ApplyConfigurationItems.
        /// </summary>
        protected void invalidIPAddress()
        {
            onConsole?.Invoke($"invalidIPAddress");

            if (eDict.ContainsKey("SOLNOTEC_SDK_Address")) return;

            eDict.Add("SOLNOTEC_SDK_Address", $"Invalid IP address or FQDN");
        }

        protected void invalidUsernamePassword()
        {
            onConsole?.Invoke($"invalidUsernamePassword");

            if (eDict.ContainsKey("SOLNOTEC_SDK_Username")) return;

            eDict.Add("SOLNOTEC_SDK_Username", $"Invalid username or password");
        }

        protected void invalidToken()
        {
            onConsole?.Invoke($"invalidToken");

            if (eDict.ContainsKey("SOLNOTEC_SDK_Token")) return;

            eDict.Add("SOLNOTEC_SDK_Token", $"Invalid authentication token");
        }

        protected void invalidURL()
        {
            onConsole?.Invoke($"invalidURL");

            if (eDict.ContainsKey("SOLNOTEC_SDK_URL")) return;

            eDict.Add("SOLNOTEC_SDK_URL", $"Invalid api post url");
        }

        private void onConsoleMethod(string s)
        {
            // Every onConsole message ends up here and is handed to the logger.
            dLogger.Log(s);
        }

        private void onConsolePrint(string s)
        {
            crestron.CrestronConsole.PrintLine(_module + ":" + s);
        }

        private void onChangedDebug(bool state)
        {
            // The reported state is ignored; onSettingsChanged re-reads both flags itself.
            onSettingsChanged();
        }

        private void onLicensedChanged()
        {
            // The key's state is compared with the cached isLicensed. Only a real transition fires
            // onIsLicensed or onLicenseExpired and then licenseStateChanged, so duplicate
            // notifications do nothing.
            onConsole?.Invoke($"onLicensedChanged isLicensed:{loggerKey().isLicensed} previous:{isLicensed}");

            if (isLicensed == loggerKey().isLicensed) return;

            isLicensed = loggerKey().isLicensed;

            if (isLicensed) onIsLicensed();
            else onLicenseExpired();

            licenseStateChanged(isLicensed);
        }
    }
}
