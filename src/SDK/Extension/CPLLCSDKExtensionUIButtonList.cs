using SOLNOTEC.Base;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A list of buttons "&lt;item&gt; 1" to "&lt;item&gt; N" published on the extension, each with
    /// an on/off property of its name and an action of its name that the host runs when it is
    /// pressed. A press turns a plain button over.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList : CPLLCSDKExtensionUI
    {
        protected readonly List<string> names;

        public CPLLCSDKExtensionUIButtonList(CPLLCSDKExtensionBase ext, string type, int order, string item, int number)
        :   base(ext)
        {
            names = Enumerable.Range(1, number).Select(i => $"{item} {i}").ToList();
            foreach (string name in names)
            {
                ext.Properties[name] = new SOLNOTECProperty<bool>(ext, name, false);
                ext.addAction(name, () => press(name));
            }
        }

        protected virtual void press(string name)
        {
            onConsole?.Invoke($"UIButtonList.press:{name}");
            set(name, !((SOLNOTECProperty<bool>)ext.Properties[name]).Value);
        }

        protected void set(string name, bool on)
        {
            ((SOLNOTECProperty<bool>)ext.Properties[name]).Value = on;
        }
    }

    /// <summary>
    /// A button list with at most one button on: a press turns it on and every other off.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(CPLLCSDKExtensionBase ext, string type, int order, string item, int number)
        :   base(ext, type, order, item, number)
        {
        }

        /// <summary>
        /// The button that is on, "" when none.
        /// </summary>
        public string Current { get; private set; } = string.Empty;

        protected override void press(string name)
        {
            onConsole?.Invoke($"UIListInterlock.press:{name}");
            setMode(name);
        }

        /// <summary>
        /// Turns on the button of that name and every other off; a name that is no button's
        /// changes nothing.
        /// </summary>
        public void setMode(string name)
        {
            if (!names.Contains(name)) return;
            Current = name;
            foreach (string n in names) set(n, n == name);
        }
    }
}
