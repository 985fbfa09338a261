/*
 * Builds the parts an extension shows to its user on a shared base that holds the extension and
 * two logging hooks. The screen part adds two Yes/No items only when settings.promptScreen is set.
 * On retrieval it copies either the answers or the defaults into settings.hasHome and hasRoom. The
 * enable part ties one id to a list item, a bool property, two actions and two events, and
 * establishProperties must run before retrieveAttributes or setState, since both cast the property
 * stored under that id. The text list trims its input, keeps it, and republishes header, footer
 * and joined lines as string properties.
 */
using SOLNOTEC.Base;
using SOLNOTEC.BaseClass;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A part of an extension's setup and user interface.
    /// </summary>
    public abstract class CPLLCSDKExtensionUI : IDisposable
    {
        /// <summary>
        /// Optional logging hooks. Every part calls them with ?.Invoke, so leaving them null only
        /// silences output. onException receives the failing method's name with the exception.
        /// </summary>
        public Action<string>            onConsole;
        public Action<string, Exception> onException;

        /// <summary>
        /// The extension that every part reads and writes through: setup items, Properties, Events,
        /// actions and isLicensed are all reached from it.
        /// </summary>
        protected readonly CPLLCSDKExtensionBase ext;

        protected CPLLCSDKExtensionUI(CPLLCSDKExtensionBase ext)
        {
            this.ext = ext;
        }

        /// <summary>
        /// Only drops the two hooks, so a disposed part stops reporting.
        /// </summary>
        public virtual void Dispose()
        {
            onConsole   = null;
            onException = null;
        }
    }

    /// <summary>
    /// Where the extension shows: setup items for home and room when the settings prompt for the
    /// screen, else their defaults.
    /// </summary>
    public class CPLLCSDKExtensionUIScreen : CPLLCSDKExtensionUI
    {
        /// <summary>
        /// Setup item ids that retrieveAttributes reads back, so both methods must keep using these
        /// same constants.
        /// </summary>
        private const string home = "SOLNOTEC_SDK_Home";
        private const string room = "SOLNOTEC_SDK_Room";
        private static readonly string[] choices = new string[] { "Yes", "No" };
        private readonly CPLLCSDKDeviceSettings settings;

        public CPLLCSDKExtensionUIScreen(CPLLCSDKExtensionBase ext, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int order)
        :   base(ext)
        {
            this.settings = settings;
        }

        /// <summary>
        /// Adds nothing when the settings do not prompt for the screen, which is why
        /// retrieveAttributes falls back to the defaults in that case. Each default maps true to
        /// "Yes" and false to "No".
        /// </summary>
        public void establishAttributes()
        {
            onConsole?.Invoke($"UIScreen.establishAttributes:{settings.promptScreen}");
            if (!settings.promptScreen) return;

            ext.nd.addList(home, "Show on Home", "Shows the extension on the home page", settings.defHome ? "Yes" : "No", choices, false);
            ext.nd.addList(room, "Show in Room", "Shows the extension in its room", settings.defRoom ? "Yes" : "No", choices, false);
        }

        public void retrieveAttributes()
        {
            // Only the exact answer "Yes" counts as shown, so "No", empty or any other value gives
            // false. Example: with promptScreen false and defHome true, hasHome becomes true
            // without reading the item.
            settings.hasHome = settings.promptScreen ? ext.nd.getString(home) == "Yes" : settings.defHome;
            settings.hasRoom = settings.promptScreen ? ext.nd.getString(room) == "Yes" : settings.defRoom;
            onConsole?.Invoke($"UIScreen.retrieveAttributes:{settings.hasHome}:{settings.hasRoom}");
        }
    }

    /// <summary>
    /// Enables or disables the extension: a setup item, a property, the Enable and Disable actions
    /// and the Enabled and Disabled events.
    /// </summary>
    public class CPLLCSDKExtensionUIEnableDisable : CPLLCSDKExtensionUI
    {
        public Action<bool> onValueChanged;

        /// <summary>
        /// Index 0 means enabled and index 1 disabled throughout: the preset, setState's writes and
        /// retrieveAttributes' test all rely on this order.
        /// </summary>
        private static readonly string[] choices = new string[] { "Enabled", "Disabled" };
        private readonly string id;
        private readonly string preset;

        /// <param name="preset">index of the item's default: 0 enabled, 1 disabled</param>
        public CPLLCSDKExtensionUIEnableDisable(CPLLCSDKExtensionBase ext, string id, int preset)
        :   base(ext)
        {
            this.id     = id;
            // preset must be 0 or 1, since any other index throws IndexOutOfRangeException from
            // the array. State starts true only for 0.
            this.preset = choices[preset];
            State       = this.preset == choices[0];
        }

        public bool State { get; private set; }

        public void establishAttributes()
        {
            ext.nd.addList(id, "Enable", "Enables or disables the extension", preset, choices, false);
        }

        public void retrieveAttributes()
        {
            // Anything other than exactly "Disabled" counts as enabled, so an empty or unexpected
            // value leaves the extension on. The property update that follows casts
            // Properties[id], so establishProperties must have run first.
            State = ext.nd.getString(id) != choices[1];
            onConsole?.Invoke($"UIEnableDisable.retrieveAttributes:{State}");
            ((SOLNOTECProperty<bool>)ext.Properties[id]).Value = State;
        }

        public void establishProperties()
        {
            // Stored under the bare id, the same key that retrieveAttributes and setState cast
            // back to SOLNOTECProperty<bool>. It starts from the current State.
            ext.Properties[id] = new SOLNOTECProperty<bool>(ext, id, State);
        }

        public void establishActions()
        {
            // Action ids are the item id with _Enable or _Disable appended. Each runs setState,
            // which lets no exception escape.
            ext.addAction(id + "_Enable",  () => setState(true));
            ext.addAction(id + "_Disable", () => setState(false));
        }

        public void establishEvents()
        {
            ext.Events[id + "_Enabled"]  = new SOLNOTECEvent(ext, id + "_Enabled",  "Occurs when Enabled",  true);
            ext.Events[id + "_Disabled"] = new SOLNOTECEvent(ext, id + "_Disabled", "Occurs when Disabled", true);
        }

        /// <summary>
        /// The setup item follows, so a later configuration keeps the state.
        /// </summary>
        private void setState(bool on)
        {
            onConsole?.Invoke($"UIEnableDisable.setState:{on}");
            // Order matters: State comes first, then the setup item, so a later retrieveAttributes
            // reads the same value. The property and the event follow, and onValueChanged runs
            // last, when everything is already updated.
            try
            {
                State = on;
                ext.nd.setValue(id, choices[on ? 0 : 1]);
                ((SOLNOTECProperty<bool>)ext.Properties[id]).Value = on;
                // Events fire only while the extension is licensed, and a missing event is skipped
                // rather than failing, so establishEvents is optional.
                if (ext.isLicensed && ext.Events.TryGetValue(id + (on ? "_Enabled" : "_Disabled"), out SOLNOTECEvent e)) e.Trigger();
                onValueChanged?.Invoke(on);
            }
            catch (Exception ex)
            {
                // A failure anywhere in the sequence is reported, not thrown. That can leave State
                // changed while later steps, such as the event, never ran.
                onException?.Invoke("UIEnableDisable.setState", ex);
            }
        }
    }

    /// <summary>
    /// A text list, published as the properties &lt;id&gt;_Header and &lt;id&gt;_Footer when it has
    /// them, and &lt;id&gt;_Lines (one line each, at most maxLines of at most width).
    /// </summary>
    public class CPLLCSDKExtensionUITextList : CPLLCSDKExtensionUI
    {
        private readonly string id;
        private readonly int maxLines;
        private readonly int width;
        private readonly bool hasHeader;
        private readonly bool hasFooter;
        private string header = string.Empty;
        private string footer = string.Empty;
        /// <summary>
        /// Holds the trimmed lines last given to setLines; initializeUI republishes this list as it
        /// stands.
        /// </summary>
        private List<string> lines = new List<string>();
        private bool echo;

        public CPLLCSDKExtensionUITextList(CPLLCSDKExtensionBase ext, string id, int maxLines, int width, bool hasHeader, bool hasFooter)
        :   base(ext)
        {
            this.id        = id;
            this.maxLines  = maxLines;
            this.width     = width;
            this.hasHeader = hasHeader;
            this.hasFooter = hasFooter;
        }

        /// <summary>
        /// In testing mode each published line is echoed to onConsole.
        /// </summary>
        public void Link(bool testing)
        {
            echo = testing;
        }

        public void establishProperties()
        {
            if (hasHeader) ext.Properties[id + "_Header"] = new SOLNOTECProperty<string>(ext, id + "_Header", header);
            if (hasFooter) ext.Properties[id + "_Footer"] = new SOLNOTECProperty<string>(ext, id + "_Footer", footer);
            ext.Properties[id + "_Lines"] = new SOLNOTECProperty<string>(ext, id + "_Lines", string.Empty);
        }

        public void setHeader(string header, string footer)
        {
            this.header = header;
            this.footer = footer;
            initializeUI();
        }

        public void setLines(List<string> lines)
        {
            // Keeps at most maxLines items and cuts each to width characters. Example: maxLines 2,
            // width 3 and ["abcd", "ef", "gh"] give ["abc", "ef"]. A null list or a null element
            // throws here.
            this.lines = lines.Take(maxLines).Select(l => l.Length > width ? l.Substring(0, width) : l).ToList();
            initializeUI();
        }

        /// <summary>
        /// Publishes the header and lines again.
        /// </summary>
        public void initializeUI()
        {
            // Needs establishProperties to have run, since each step casts a property stored under
            // an id built the same way. Lines are joined with a newline, so an empty list
            // publishes an empty string.
            if (echo) lines.ForEach(l => onConsole?.Invoke($"UITextList:{id}:{l}"));
            if (hasHeader) ((SOLNOTECProperty<string>)ext.Properties[id + "_Header"]).Value = header;
            if (hasFooter) ((SOLNOTECProperty<string>)ext.Properties[id + "_Footer"]).Value = footer;
            ((SOLNOTECProperty<string>)ext.Properties[id + "_Lines"]).Value = string.Join("\n", lines);
        }

        public string createUI(int rows)
        {
            // The markup names the header and lines property ids, so the page reads the values
            // that initializeUI publishes. rows is written as given.
            return $"<list id=\"{id}\" rows=\"{rows}\" header=\"{id}_Header\" lines=\"{id}_Lines\"/>";
        }
    }
}
