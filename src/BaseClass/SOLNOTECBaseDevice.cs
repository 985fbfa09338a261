namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// The device a driver controls: its name and where the driver is published.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        public string Name { get; set; }
        public string URL  { get; set; }
    }

    /// <summary>
    /// A device shown as a list of buttons.
    /// </summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
    }
}
