using Crestron.DeviceDrivers.API;
using Crestron.DeviceDrivers.SDK;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A driver's setup definition: the items it adds to the host's args and the values the host
    /// applied to them. An item reads as its default until a value is applied.
    /// </summary>
    public class CPLLCSDKDefinition
    {
        public Action<string> onConsole;

        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

// constructors

        public CPLLCSDKDefinition(DriverControllerCreationArgs args)
        {
            Args = args;
        }

// getters and setters

        public DriverControllerCreationArgs Args { get; }

        public DataDrivenConfigurationController ConfigurationController { get; set; }

// items

        public void addString(string id, string label, string description, string value, bool required, bool hidden)
        {
            add(new ConfigurationItem() { Id = id, Label = label, Description = description, Kind = "string", Default = value, Required = required, Hidden = hidden });
        }

        public void addList(string id, string label, string description, string value, string[] choices, bool required)
        {
            add(new ConfigurationItem() { Id = id, Label = label, Description = description, Kind = "list", Default = value, Choices = choices, Required = required });
        }

        public void addNumber(string id, string label, string description, long value, long minimum, long maximum, bool required, bool hidden)
        {
            add(new ConfigurationItem() { Id = id, Label = label, Description = description, Kind = "number", Default = value.ToString(CultureInfo.InvariantCulture), Minimum = minimum, Maximum = maximum, Required = required, Hidden = hidden });
        }

        /// <summary>
        /// An item of comma-separated fields; placeholder is what an empty item shows.
        /// </summary>
        public void addParameters(string id, string label, string[] choices, string placeholder, string value, bool required)
        {
            add(new ConfigurationItem() { Id = id, Label = label, Kind = "parameters", Default = value, Placeholder = placeholder, Choices = choices, Required = required });
        }

        private void add(ConfigurationItem item)
        {
            onConsole?.Invoke($"CPLLCSDKDefinition.add:{item.Id}:{item.Kind}:{item.Default}");
            Args.Definition.Items.RemoveAll(x => x.Id == item.Id);
            Args.Definition.Items.Add(item);
        }

// values

        internal void setValue(string id, string text)
        {
            values[id] = text;
        }

        /// <summary>
        /// The applied text, else the item's default; null for no such item.
        /// </summary>
        public string getString(string id)
        {
            if (values.TryGetValue(id, out string text) && text != null) return text;
            return Args.Definition.Items.Find(x => x.Id == id)?.Default;
        }

        /// <summary>
        /// 0 when the text is no whole number.
        /// </summary>
        public long getLong(string id)
        {
            return long.TryParse(getString(id), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : 0;
        }

        /// <summary>
        /// The item's text split at commas into exactly count trimmed fields, missing ones empty.
        /// </summary>
        public string[] getParameters(string id, int count)
        {
            string[] fields = (getString(id) ?? string.Empty).Split(',');
            string[] result = new string[count];
            for (int i = 0; i < count; ++i) result[i] = i < fields.Length ? fields[i].Trim() : string.Empty;
            return result;
        }
    }
}
