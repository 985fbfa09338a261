using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.Base;
using SOLNOTEC.BaseClass;
using System;
using System.Collections.Generic;

using crestron = Crestron.SimplSharp;

namespace SOLNOTEC.SDK.Extension
{
// base layer of every SOLNOTEC SDK driver: the host's entity with its setup definition, properties, events and actions

    public abstract class CPLLCSDKExtensionBase : DriverEntity, ICPLLCOwner, IDisposable
    {
        public Action<string>   onConsole; // console output, set by the driver
        public bool             isTesting; // console output on
        public bool             isEnabled     = true; // enabled unless set otherwise
        public bool             isInitialized; // set by the driver once its first state is shown
        protected bool          initializing  = true; // until onEnd
        protected bool          _hasError; // the last applied configuration had errors
        protected string        _module       = string.Empty; // the driver's name in console and log lines
        protected string        _licenseKey   = string.Empty; // the last entered license key
        protected internal CPLLCSDKDefinition nd; // the setup definition, made by beginExtension
        protected readonly Dictionary<string, string> eDict = new Dictionary<string, string>(); // item id to error of the configuration being applied
        private readonly DriverControllerCreationArgs args;
        private bool            hasProperties = true;
        private bool            hasMethods    = true;

// constructors

        protected CPLLCSDKExtensionBase(DriverControllerCreationArgs args, DriverImplementationResources resources, string logColor)
        {
            this.args = args;
        }

// getters and setters

        public DriverEntity Entity { get; protected set; }

        public bool isLicensed { get; protected set; } // events fire only while licensed

        public CPLLCSDKExtensionBase Base { get; protected set; }

        public SOLNOTECBaseDevice Device { get; protected set; }

        public CPLLCSDKDeviceSettings Settings { get; protected set; }

        public Dictionary<string, CPLLCSDKAttribute> Attributes { get; } = new Dictionary<string, CPLLCSDKAttribute>();

        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public Dictionary<string, SOLNOTECEvent> Events { get; } = new Dictionary<string, SOLNOTECEvent>();

// interface overloads

        public virtual void Dispose()
        {
            onConsole?.Invoke("Dispose:Base");
            Events.Clear();
        }

// console and error log

        public void toConsole(string s)
        {
            onConsole?.Invoke(s);
        }

        public void onException(string where, Exception ex)
        {
            onConsole?.Invoke($"onException:{where}:{ex.Message}");
            crestron.ErrorLog.Exception($"{_module}:{where}", ex);
        }

        public void onErrorLog(string message)
        {
            onConsole?.Invoke($"onErrorLog:{message}");
            crestron.ErrorLog.Error($"{_module}:{message}");
        }

// the setup definition: beginExtension, the driver's items, endExtension

        protected void beginExtension(bool properties, bool methods)
        {
            onConsole?.Invoke($"beginExtension:{properties}:{methods}");

            hasProperties = properties;
            hasMethods    = methods;
            nd = new CPLLCSDKDefinition(args) { onConsole = isTesting ? toConsole : null };
            if (!string.IsNullOrEmpty(Settings.licenseKey))
                nd.addString("SOLNOTEC_SDK_LicenseKey", "License Key", "License key of this driver", string.Empty, false, false);
        }

        protected void endExtension(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            onConsole?.Invoke($"endExtension");

            foreach (var item in args.Definition.Items) Attributes[item.Id] = new CPLLCSDKAttribute();
            establishConfiguration(func);
        }

        protected abstract void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);

// the properties every extension publishes

        protected void removePropertiesUI()
        {
            onConsole?.Invoke($"removePropertiesUI");
            Properties.Remove(Identifiers.UI4);
        }

        protected void establishPropertiesUI()
        {
            onConsole?.Invoke($"establishPropertiesUI:{Settings.hasUi}");
            if (!hasProperties || !Settings.hasUi) return;

            Properties[Identifiers.UI4] = new SOLNOTECProperty<string>(this, Identifiers.UI4, string.Empty);
        }

        protected void establishPropertiesMain()
        {
            onConsole?.Invoke($"establishPropertiesMain");
            if (!hasProperties) return;

            foreach (string id in new string[] { Identifiers.Label48, Identifiers.Text148, Identifiers.Text152, Identifiers.Text160, Identifiers.Text168 })
                Properties[id] = new SOLNOTECProperty<string>(this, id, string.Empty);
            Properties[Identifiers.Icon88] = new SOLNOTECProperty<bool>(this, Identifiers.Icon88, false);
        }

        /// <summary>
        /// Registers an action that the host runs by id.
        /// </summary>
        internal void addAction(string id, Action action)
        {
            onConsole?.Invoke($"addAction:{id}");
            if (hasMethods) SetAction(id, action);
        }

// applying the configuration

        /// <summary>
        /// Stores the values so nd reads them, marks each item whose value changed, and clears the
        /// errors of the previous configuration.
        /// </summary>
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"ApplyConfigurationItems:Base:{action}:{stepId}");

            eDict.Clear();
            foreach (var attribute in Attributes.Values) attribute.Changed = false;
            foreach (var value in values)
            {
                string before = nd.getString(value.Key);
                nd.setValue(value.Key, value.Value?.Text);
                if (Attributes.TryGetValue(value.Key, out var attribute)) attribute.Changed = before != nd.getString(value.Key);
            }
            return handleApplyConfigurationItemsReturn();
        }

        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            _hasError = eDict.Count != 0;
            onConsole?.Invoke($"handleApplyConfigurationItemsReturn:hasError:{_hasError}");
            return _hasError ? new ConfigurationItemErrors(eDict) : null;
        }

// initialization

        public void onEnd()
        {
            onEnd(false);
        }

        /// <summary>
        /// Initialization ends; reset starts the driver's initialization again.
        /// </summary>
        public virtual void onEnd(bool reset)
        {
            onConsole?.Invoke($"onEnd:Base:{reset}");
            if (reset) isInitialized = false;
            initializing = false;
            onInitialize();
        }

        public virtual void onInitialize()
        {
            isInitialized = true;
        }

// the user interface page

        /// <summary>
        /// Hook: the driver rebuilds its page.
        /// </summary>
        public virtual void updateUiDefinition()
        {}

        public virtual void disableUIDefinition(string message = "", bool click = false, bool tile = true)
        {
            onConsole?.Invoke($"disableUIDefinition:Base:" + message);
            if (!Properties.ContainsKey(Identifiers.UI4)) return;

            ((SOLNOTECProperty<string>)Properties[Identifiers.UI4]).Value =
                CPLLCSDKUIX.uiHeader(Settings.hasHome, Settings.hasRoom, click, false, tile) +
                CPLLCSDKUIX.uiPageBegin(Settings.uiTitle, false) +
                CPLLCSDKUIX.uiPageEnd() +
                CPLLCSDKUIX.uiFooter(message);
        }

// license state

        protected void onIsLicensed()
        {
            onConsole?.Invoke($"onIsLicensed");
            updateUiDefinition();
        }

        protected void onLicenseExpired()
        {
            onConsole?.Invoke($"onLicenseExpired");
            disableUIDefinition("A license key is required");
        }

        /// <summary>
        /// Hook for derived drivers to follow the license state.
        /// </summary>
        public virtual void licenseStateChanged(bool licensed)
        {}
    }

    /// <summary>
    /// A setup item's state in the configuration being applied.
    /// </summary>
    public class CPLLCSDKAttribute
    {
        public bool Changed { get; set; }
    }

    /// <summary>
    /// The owner of a device: its extension and settings.
    /// </summary>
    public interface ICPLLCOwner
    {
        CPLLCSDKExtensionBase Base { get; }

        CPLLCSDKDeviceSettings Settings { get; }
    }
}
