namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// What a driver is and how its user interface is set up: the prompt properties say which
    /// setup items it offers, the def properties their defaults.
    /// </summary>
    public class CPLLCSDKDeviceSettings
    {
// base class properties

        public bool   isExtension      { get; set; }
        public bool   isTesting        { get; set; }
        public string licenseKey       { get; set; } // the license id; when set the driver has a license key item
        public bool   hasEnableDisable { get; set; }
        public bool   hasUi            { get; set; } = true;
        public bool   hasHome          { get; set; }
        public bool   hasRoom          { get; set; }
        public string coverType        { get; set; }
        public string uiTitle          { get; set; }
        public string iconClose        { get; set; }
        public bool   promptScreen     { get; set; }
        public bool   promptPin        { get; set; }
        public bool   promptClick      { get; set; }
        public bool   promptTileOnly   { get; set; }
        public bool   promptTransition { get; set; }
        public bool   promptAuto       { get; set; }
        public bool   promptStop       { get; set; }
        public bool   promptFields     { get; set; }
        public bool   promptFeedback   { get; set; }
        public bool   promptIcons      { get; set; }
        public bool   promptPolling    { get; set; }

// user moveable properties

        public bool   defClick         { get; set; }
        public bool   defFeedback      { get; set; }
        public bool   defHome          { get; set; }
        public bool   defRoom          { get; set; }
        public bool   defTileOnly      { get; set; }
    }
}
