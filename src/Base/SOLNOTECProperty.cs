using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.Base
{
    /// <summary>
    /// A property the extension publishes to the host; each new Value is told to the host, inside
    /// a batch when the batch ends.
    /// </summary>
    public class SOLNOTECProperty<T>
    {
        private readonly CPLLCSDKExtensionBase extension;
        private T value;

        public SOLNOTECProperty(CPLLCSDKExtensionBase extension, string id, T value)
        {
            this.extension = extension;
            Id = id;
            this.value = value;
            extension.Entity.PropertyChangeTracker.Changed(id, value);
        }

        public string Id { get; }

        public T Value
        {
            get { return value; }
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                extension.Entity.PropertyChangeTracker.Changed(Id, value);
            }
        }
    }

    /// <summary>
    /// An event the extension raises to the host; its label is the name the host shows for it.
    /// </summary>
    public class SOLNOTECEvent
    {
        private readonly CPLLCSDKExtensionBase extension;
        private readonly bool enabled;

        public SOLNOTECEvent(CPLLCSDKExtensionBase extension, string id, string label, bool enabled)
        {
            this.extension = extension;
            this.enabled = enabled;
            Id = id;
            Label = label;
        }

        public string Id { get; }

        public string Label { get; }

        public void Trigger()
        {
            if (enabled) extension.Entity.RaiseEvent(Id);
        }

        /// <summary>
        /// Takes the event of this id, if any, away from the extension.
        /// </summary>
        public static void Remove(CPLLCSDKExtensionBase extension, string id)
        {
            extension.Events.Remove(id);
        }
    }
}
