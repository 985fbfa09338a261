using Crestron.DeviceDrivers.API;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace SOLNOTEC.SDK.Extension
{
    public static class CPLLCIO
    {
        /// <summary>
        /// True while the development flag file stands in the SOLNOTEC directory; it turns console
        /// output on and has nothing to do with the license.
        /// </summary>
        public static bool isTesting()
        {
            return File.Exists(SOLNOTECFile.getSOLNOTECDirectory + SOLNOTECLicensePaths.cDevelopment);
        }

        /// <summary>
        /// Item defaults from the driver's fill-ins, data/&lt;assembly&gt;.data.json.
        /// </summary>
        public static void fillIn(List<ConfigurationItem> items)
        {
            FillIns fillIns = new FillIns(Assembly.GetExecutingAssembly());
            foreach (ConfigurationItem item in items) item.Default = fillIns.getParameter(item.Id, item.Default);
        }
    }

    public static class Identifiers
    {
        public const string Label48 = "Label48"; // the tile icon
        public const string Text148 = "Text148";
        public const string Text152 = "Text152";
        public const string Text160 = "Text160";
        public const string Text168 = "Text168";
        public const string Icon88  = "Icon88";
        public const string UI4     = "UI4"; // the page markup
    }

    /// <summary>
    /// Plain markup of the UI4 page.
    /// </summary>
    public static class CPLLCSDKUIX
    {
        public static string uiHeader(bool home, bool room, bool click = false, bool feedback = false, bool tile = false)
        {
            return $"<ui home=\"{home}\" room=\"{room}\" click=\"{click}\" feedback=\"{feedback}\" tile=\"{tile}\">";
        }

        public static string uiPageBegin(string title, bool scroll)
        {
            return $"<page title=\"{title}\" scroll=\"{scroll}\">";
        }

        public static string uiPageEnd()
        {
            return "</page>";
        }

        public static string uiFooter(string text)
        {
            return $"<footer>{text}</footer></ui>";
        }
    }
}
