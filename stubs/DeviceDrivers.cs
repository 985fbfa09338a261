// Stand-in for the SDK of Crestron's driver runtime (Crestron.DeviceDrivers), written from the
// driver's calls alone: the types the driver names, and what a host needs to drive it (read the
// setup items, apply values and get the errors back, run an action, hear property changes, raised
// events and definition changes).
using Crestron.DeviceDrivers.API;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using System;
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.API
{
    /// <summary>
    /// One setup item of a driver. Kind is string, list, number or parameters (comma-separated
    /// fields); Default is its text until a value is applied.
    /// </summary>
    public class ConfigurationItem
    {
        public string Id;
        public string Label;
        public string Description;
        public string Kind;
        public string Default;
        public string Placeholder;
        public string[] Choices;
        public long Minimum;
        public long Maximum;
        public bool Required;
        public bool Hidden;
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>
    /// Errors of an applied configuration: item id to message.
    /// </summary>
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
        public ConfigurationItemErrors(IDictionary<string, string> errors) : base(errors) { }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>
    /// A value the host applies to a setup item, as its text.
    /// </summary>
    public readonly struct DriverEntityValue
    {
        public DriverEntityValue(string text) { Text = text; }

        public string Text { get; }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>
    /// What the host hands a driver it creates; the driver fills in Definition with its setup items.
    /// </summary>
    public class DriverControllerCreationArgs
    {
        public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition();
    }

    public class ConfigurationDefinition
    {
        public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
    }

    /// <summary>
    /// What the host hands a driver besides its args; nothing here.
    /// </summary>
    public class DriverImplementationResources
    {
    }

    /// <summary>
    /// The host applies setup values through it and gets their errors back (null when none).
    /// </summary>
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            Apply
        }

        protected DataDrivenConfigurationController(DriverControllerCreationArgs args)
        {
            Args = args;
        }

        public DriverControllerCreationArgs Args { get; }

        public abstract ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        private readonly ApplyConfigurationItemValuesFunc apply;

        /// <summary>
        /// The last two are hooks of the real runtime that this stand-in does not have; pass null.
        /// </summary>
        public DelegateDataDrivenConfigurationController(DriverControllerCreationArgs args, ApplyConfigurationItemValuesFunc apply, object validate, object steps)
            : base(args)
        {
            this.apply = apply;
        }

        public override ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return apply(action, stepId, values);
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>
    /// The entity a driver publishes to the host: its properties (through PropertyChangeTracker),
    /// events, actions and configuration controller.
    /// </summary>
    public abstract class DriverEntity
    {
        private readonly Dictionary<string, Action> actions = new Dictionary<string, Action>();

        public PropertyChangeTracker PropertyChangeTracker { get; } = new PropertyChangeTracker();

        public DataDrivenConfigurationController ConfigurationController { get; protected set; }

        /// <summary>The host hears each raised event by its id.</summary>
        public event Action<string> EventRaised;

        /// <summary>The host hears that the definition (items, actions, events) changed.</summary>
        public event Action DefinitionChanged;

        public void RaiseDefinitionChangedEvent()
        {
            DefinitionChanged?.Invoke();
        }

        public void RaiseEvent(string id)
        {
            EventRaised?.Invoke(id);
        }

        public void SetAction(string id, Action action)
        {
            lock (actions) actions[id] = action;
        }

        /// <summary>
        /// The host runs an action by its id; false when the entity has none of that id.
        /// </summary>
        public bool InvokeAction(string id)
        {
            Action action;
            lock (actions)
                if (!actions.TryGetValue(id, out action)) return false;
            action();
            return true;
        }
    }

    /// <summary>
    /// Tells the host of each property set; inside a batch, when the outermost batch ends.
    /// </summary>
    public class PropertyChangeTracker
    {
        private readonly object runtimeLock = new object();
        private readonly List<KeyValuePair<string, object>> pending = new List<KeyValuePair<string, object>>();
        private int depth;

        private readonly SortedDictionary<string, object> values = new SortedDictionary<string, object>(StringComparer.Ordinal);

        /// <summary>The host hears each property change: id and new value.</summary>
        public event Action<string, object> PropertyChanged;

        /// <summary>
        /// Every property the host has been told of, with its value, in id order.
        /// </summary>
        public List<KeyValuePair<string, object>> Values
        {
            get { lock (values) return new List<KeyValuePair<string, object>>(values); }
        }

        public void Changed(string id, object value)
        {
            lock (runtimeLock)
            {
                if (depth > 0)
                {
                    pending.Add(new KeyValuePair<string, object>(id, value));
                    return;
                }
            }
            tell(id, value);
        }

        /// <summary>
        /// The driver always passes false; this stand-in has no use for the flag.
        /// </summary>
        public IDisposable StartBatchedUpdate(bool flag)
        {
            lock (runtimeLock) depth++;
            return new Batch(this);
        }

        private void end()
        {
            List<KeyValuePair<string, object>> changes;
            lock (runtimeLock)
            {
                if (--depth > 0) return;
                changes = new List<KeyValuePair<string, object>>(pending);
                pending.Clear();
            }
            foreach (KeyValuePair<string, object> change in changes)
                tell(change.Key, change.Value);
        }

        private void tell(string id, object value)
        {
            lock (values) values[id] = value;
            PropertyChanged?.Invoke(id, value);
        }

        private class Batch : IDisposable
        {
            private PropertyChangeTracker tracker;

            public Batch(PropertyChangeTracker tracker) { this.tracker = tracker; }

            public void Dispose()
            {
                tracker?.end();
                tracker = null;
            }
        }
    }
}
