/*
 * Sun event extension driver. It reads latitude, longitude, twilight, sunrise and sunset offsets,
 * up to six named elevations and up to eight window sectors from configuration and hands them to a
 * SunSchedule. It raises entity events when the schedule triggers. The constructor wires the
 * schedule, enable/disable control, UI screen and day-log list, then defines configuration items
 * and properties. Each error-free ApplyConfigurationItems pass rebuilds the schedule settings,
 * actions and events and re-applies the enabled state. The schedule's onUpdated and onTrigger
 * callbacks refresh the next-event text and the day log.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.Base;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SOLNOTEC.SDK.Sun
{
// extension to Crestron SDK for the sun used to trigger logic based on local sunrise-sunset events

    public class Extension : CPLLCSDKExtension
    {
        private SunSchedule                         schedule; // the sun schedule
        private CPLLCSDKExtensionUIScreen           ui; // the user interface screen
        private CPLLCSDKExtensionUIEnableDisable    enableDisable; // the enable disable control
        private CPLLCSDKExtensionUITextList         dayLog; // the day log text list
        private string                              configuration = string.Empty; // the last applied configuration

// constructors

        public Extension(DriverControllerCreationArgs args, DriverImplementationResources resources)
        :   base(args, resources, device(), settings(), "Sun")
        {
            // Exceptions during construction are reported rather than thrown, so later members
            // check for a null schedule or component.
            try
            {
                onConsole?.Invoke($"Extension:Sun:isTesting:{isTesting}");

                schedule = new SunSchedule();
                // The schedule prints only while testing; debuggingChanged keeps this in step
                // later.
                schedule.onConsole   = isTesting ? toConsole : null;
                schedule.onException = onException;
                schedule.onUpdated   = onUpdated;
                schedule.onTrigger   = onTrigger;

                enableDisable = new CPLLCSDKExtensionUIEnableDisable(this, "SOLNOTEC_SDK_EnableDisable", 0);
                ui = new CPLLCSDKExtensionUIScreen(this, Device, Settings, 10);
                dayLog = new CPLLCSDKExtensionUITextList(this, "SOLNOTEC_SDK_DayLog", 100, 40, true, false);

                enableDisable.onConsole        = toConsole;
                enableDisable.onException      = onException;
                enableDisable.onValueChanged   = onValueChanged;
                ui.onConsole   = toConsole;
                ui.onException = onException;
                dayLog.onConsole        = toConsole;
                dayLog.onException      = onException;
                // The day log is linked using the current testing state.
                dayLog.Link(isTesting);

                // Configuration items must be defined before the entity properties are
                // established.
                establishSetup();
                establishExtension();
            }
            catch (Exception ex)
            {
                onException($"Extension", ex);
            }
        }

// constants

        private static readonly string[] elevationChoices = new string[] { "Off", "On" };
        /// <summary>
        /// Choice lists for the elevation and window parameter groups, each defaulting to "Off".
        /// </summary>
        private static readonly string[] windowChoices   = new string[] { "Off", "Ref", "Direct", "Indirect", "Diffuse" };

// interface overloads

        public override void Dispose()
        {
            onConsole?.Invoke("Dispose");
            // Owned components are released before the base is disposed.
            schedule?.Dispose();
            dayLog?.Dispose();
            ui?.Dispose();
            enableDisable?.Dispose();

            base.Dispose();
        }

// extend debugging control

        public override void debuggingChanged(bool on)
        {
            onConsole?.Invoke($"debuggingChanged:Sun:{on}");

            // The schedule can be null if the constructor failed before creating it.
            if (schedule != null) schedule.onConsole = on ? toConsole : null;
        }

// constructor assists

        private static SOLNOTECBaseDevice device()
        {
            // device() and settings() are static because they are evaluated in the base
            // constructor call, before this instance exists.
            return new SOLNOTECBaseDevice()
            {
                Name = "Sun",
                URL  = "https://downloads.example/drivers/extensions/Sun.zip"
            };
        }

// the settings are primarily to configure the control device and user interface

        private static CPLLCSDKDeviceSettings settings()
        {
            // The settings select which base-class prompts and UI elements appear, and the room
            // placement is the only default turned on.
            return new CPLLCSDKDeviceSettings()
            {
// base class properties

                isExtension     = true,
                licenseKey      = "SOLNOTEC_SDK_Sun_License",
                hasEnableDisable= true,
                coverType       = "Sun",
                uiTitle         = "Sun",
                iconClose       = "246",
                promptScreen    = true,
                promptPin       = false,
                promptClick     = false,
                promptTileOnly  = false,
                promptTransition= false,
                promptAuto      = false,
                promptStop      = false,
                promptFields    = false,
                promptFeedback  = false,
                promptIcons     = false,
                promptPolling   = false,

// user moveable properties

                defClick       = false,
                defFeedback    = false,
                defHome        = false,
                defRoom        = true,
                defTileOnly    = false,
            };
        }

// add user configuration items to the definition

        private void establishSetup()
        {
            onConsole?.Invoke($"establishSetup");

            // beginExtension and endExtension bracket the item definitions, and this class's
            // ApplyConfigurationItems is registered as the apply function.
            beginExtension(properties:true, methods:true);
            ui.establishAttributes();
// this extension
            nd.addString( "SOLNOTEC_SDK_Sun_Latitude",  "Latitude", "Latitude of the location (-90 to 90) and defaults to (0)", string.Empty, false, false);
            // Latitude and longitude are free text so they can be parsed with range checks later;
            // both are read as required, so empty text is an error.
            nd.addString( "SOLNOTEC_SDK_Sun_Longitude", "Longitude", "Longitude of the location (-180 to 180) and defaults to (0)", string.Empty, false, false);
            // The twilight name is mapped to 6, 12 or 18 in establishPropertiesConfiguration.
            nd.addList(   "SOLNOTEC_SDK_Sun_Twilight",   "Twilight", "Twilight mode and defaults to (Nautical)", "Civil", new string[] { "Civil", "Nautical", "Astronomical" }, false);
            // Both offsets range from -120 to 120 and are clamped again when read.
            nd.addNumber( "SOLNOTEC_SDK_Sun_SunriseOffset", "Sunrise Offset (Minutes)", "Sunrise offset in minutes from -120 to 120 and defaults to (0)", 0, -120, 120, false, false);
            nd.addNumber( "SOLNOTEC_SDK_Sun_SunsetOffset",  "Sunset Offset (Minutes)", "Sunset offset in minutes from -120 to 120 and defaults to (0)", 0, -120, 120, false, false);
// elevations
            for (int i = 1; i <= 6; ++i)
            {
                // Each elevation group is read back as two strings: name and degrees.
                nd.addParameters($"SOLNOTEC_SDK_Sun_Elevation{i}", $"Elevation {i}", elevationChoices, "Off", string.Empty, false);
            }
// windows
            for (int i = 1; i <= 8; ++i)
            {
                // Each window group is read back as five strings: name, from, to, minimum and
                // maximum.
                nd.addParameters($"SOLNOTEC_SDK_Sun_Window{i}", $"Window {i}", windowChoices, "Off", string.Empty, false);
            }

            enableDisable.establishAttributes();

            endExtension(ApplyConfigurationItems);
        }

// establish the entity model properties

        private void establishExtension()
        {
            onConsole?.Invoke($"establishExtension");

            // Main properties come after the UI properties, followed by the extension's own
            // properties.
            establishPropertiesUI();
            establishPropertiesMain();
// this extension
            enableDisable.establishProperties();
            dayLog.establishProperties();
        }

        /// <summary>
        /// Runs again on each error-free configuration pass.
        /// </summary>
        private void establishActions()
        {
            onConsole?.Invoke($"establishActions");

// base class events
            enableDisable.establishActions();
        }

        /// <summary>
        /// Five fixed events, plus an above/below pair per elevation slot and an on/off pair per
        /// window slot.
        /// </summary>
        private void establishEvents()
        {
            onConsole?.Invoke($"establishEvents");
// base class events
            enableDisable.establishEvents();
// this extension
            establishEvent("SOLNOTEC_SDK_Sun_EventDay",   "Occurs on the Day");
            establishEvent("SOLNOTEC_SDK_Sun_EventSunrise", "Occurs on Sunrise");
            establishEvent("SOLNOTEC_SDK_Sun_EventSunset",  "Occurs on Sunset");
            establishEvent("SOLNOTEC_SDK_Sun_EventLowest",  "Occurs at the Lowest Elevation");
            establishEvent("SOLNOTEC_SDK_Sun_EventHighest", "Occurs at the Highest Elevation");

            for (int i = 1; i <= 6; ++i)
            {
                // Slots are matched by Index, so a blank or rejected slot yields a null label and
                // its events are removed.
                var e = schedule.elevations.Find( x => x.Index == i);
                establishEvent(SunSchedule.eventAbove(i), e == null ? null : e.Name + " Sun Reaches");
                establishEvent(SunSchedule.eventBelow(i), e == null ? null : e.Name + " Sun Leaves");
            }

            for (int i = 1; i <= 8; ++i)
            {
                var w = schedule.windows.Find( x => x.Index == i);
                establishEvent(SunSchedule.eventOn( i), w == null ? null : w.Name + " Window Opens");
                establishEvent(SunSchedule.eventOff(i), w == null ? null : w.Name + " Window Closes");
            }
        }

        private void establishEvent(string id, string label)
        {
            onConsole?.Invoke($"establishEvent:{id}:{label}");

            // The existing event is removed first, so re-applying configuration replaces labels
            // and drops events whose slot is no longer configured.
            SOLNOTECEvent.Remove(this, id);
            if (label == null) return;
            Events[id] = new SOLNOTECEvent(this, id, label, true);
        }

// when the sun rises and sets call into the event

        private void onTrigger(SunMoment e)
        {
            onConsole?.Invoke($"onTrigger:Sun:{e.Event}:{e.Name}:licensed:{isLicensed}:enabled:{isEnabled}");
            try
            {
                // An event fires only when licensed, enabled and defined. The displayed times are
                // refreshed either way.
                if (isLicensed && isEnabled && Events.ContainsKey(e.Event)) Events[e.Event].Trigger();
                updatePropertiesTimes();
            }
            catch (Exception ex)
            {
                onException("onTrigger", ex);
            }
        }

// skip the metadata urls step

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            try
            {
                onConsole?.Invoke($"ApplyConfigurationItems:Sun:{action}:{stepId}");

                if (stepId == "WorkflowMetaDataUrlsStep") return null;

                base.ApplyConfigurationItems(action, stepId, values);

                // Only a base pass with no recorded errors rebuilds the schedule, actions and
                // events.
                if (eDict.Count == 0)
                {
// update ui definition data
                    ui.retrieveAttributes();
                    enableDisable.retrieveAttributes();
// update ui configuration
                    establishPropertiesConfiguration();
// update ui actions
                    establishActions();
// update ui events
                    establishEvents();

                    // Raised after actions and events are rebuilt, so the new definition includes
                    // them.
                    RaiseDefinitionChangedEvent();

                    // The enabled state is re-applied to rebuild the UI page, then onEnd runs with
                    // its default argument.
                    onValueChanged(enableDisable.State);
                    onEnd();
                }
            }
            catch (Exception ex)
            {
                onException("ApplyConfigurationItems", ex);
            }
            return handleApplyConfigurationItemsReturn();
        }

// initialize attributes from saved configuration items

        private void establishPropertiesConfiguration()
        {
            onConsole?.Invoke($"establishPropertiesConfiguration");

            // A missing or out-of-range latitude or longitude is recorded in eDict and the method
            // returns, leaving the schedule unchanged. For example, "91" fails and "45.5" passes.
            if (!getNumber("SOLNOTEC_SDK_Sun_Latitude", -90, 90, true, out double lat)) // required
            {
                logError("SOLNOTEC_SDK_Sun_Latitude", "Error establishing sun latitude");
                return;
            }
            if (!getNumber("SOLNOTEC_SDK_Sun_Longitude", -180, 180, true, out double lon)) // required
            {
                logError("SOLNOTEC_SDK_Sun_Longitude", "Error establishing sun longitude");
                return;
            }

            List<SunElevation> elevations = new List<SunElevation>();
            for (int i = 1; i <= 6; ++i)
            {
                string elevation = $"SOLNOTEC_SDK_Sun_Elevation{i}";
                // Two empty strings mean an unused slot, skipped silently. A missing name or
                // degrees outside -18 to 90 is logged without touching eDict and the slot is
                // skipped. For example, ["Noon", "60"] becomes an elevation with Degrees 60.
                var elevationValues = nd.getParameters(elevation, 2);
                if (elevationValues[0].Length != 0 || elevationValues[1].Length != 0)
                {
                    if (elevationValues[0].Length == 0 ||
                        !getNumber(elevationValues[1], -18, 90, out double degrees))
                    {
                        logError(elevation, $"Elevation {i}", "Error establishing elevation");
                        continue;
                    }
                    elevations.Add(new SunElevation() { Index = i, Name = elevationValues[0], Degrees = degrees });
                }
            }

            List<SunWindow> windows = new List<SunWindow>();
            for (int i = 1; i <= 8; ++i)
            {
                string window = $"SOLNOTEC_SDK_Sun_Window{i}";
                string[] windowValues = nd.getParameters(window, 5);
                // Five empty strings mean an unused slot. Minimum and maximum fall back to 0 and
                // 90 when blank, from and to must lie in 0 to 360, and maximum must exceed
                // minimum. For example, ["West","200","300","","45"] is kept with Minimum 0, while
                // maximum 40 with minimum 50 is rejected.
                if (!windowValues.All(p => "" == p))
                {
                    double min = 0, max = 90;
                    if (windowValues[0].Length == 0 ||
                        !getNumber(windowValues[1], 0, 360, out double from) ||
                        !getNumber(windowValues[2], 0, 360, out double to) ||
                        windowValues[3].Length > 0 && !getNumber(windowValues[3], -18, 90, out min) ||
                        windowValues[4].Length > 0 && !getNumber(windowValues[4], -18, 90, out max) ||
                        max <= min)
                    {
                        logError(window, $"Window {i}", "Error establishing window");
                        continue;
                    }
                    windows.Add(new SunWindow() { Index = i, Name = windowValues[0], From = from, To = to, Minimum = min, Maximum = max });
                }
            }

            string twilightName = nd.getString("SOLNOTEC_SDK_Sun_Twilight");
            // Any other name, including an empty one, maps to 6.
            int twilight = twilightName == "Astronomical" ? 18 : twilightName == "Nautical" ? 12 : 6;
            // The offsets are read as whole numbers limited to -120 to 120.
            int sunriseOffset = getNumber("SOLNOTEC_SDK_Sun_SunriseOffset");
            int sunsetOffset  = getNumber("SOLNOTEC_SDK_Sun_SunsetOffset");

            // Every input is flattened into one string. For example, lat 45, lon 7, twilight 6,
            // offsets 0 and 0, and elevation 1 "Noon" at 60 with no windows gives
            // "45:7:6:0:0-1-Noon-60#".
            string key = $"{lat}:{lon}:{twilight}:{sunriseOffset}:{sunsetOffset}" +
                string.Join(":", elevations.Select(e => "-" + e.Index + "-" + e.Name + "-" + e.Degrees)) + "#" +
                string.Join(":", windows.Select(w => "-" + w.Index + "-" + w.Name + "-" + w.From + "-" + w.To + "-" + w.Minimum + "-" + w.Maximum));

            // An unchanged configuration with a schedule already linked is not linked again.
            if (key == configuration && schedule.isLinked) return;

            schedule.latitude     = lat;
            schedule.longitude    = lon;
            schedule.twilight     = twilight;
            schedule.sunriseOffset= sunriseOffset;
            schedule.sunsetOffset = sunsetOffset;
            schedule.elevations   = elevations;
            schedule.windows      = windows;

            // All fields are set before Link. The key is stored only after Link returns, so a
            // throwing Link is retried on the next pass.
            schedule.Link();

            configuration = key;
        }

        /// <summary>
        /// Null or blank text succeeds with value 0 only when the value is not required. Otherwise
        /// the text is parsed and range-checked.
        /// </summary>
        private bool getNumber(string id, double min, double max, bool required, out double value)
        {
            onConsole?.Invoke("getNumber:" + id);
            string s = (nd.getString(id) ?? string.Empty).Trim();
            value = 0;
            if (s.Length == 0) return !required;
            return getNumber(s, min, max, out value);
        }

        private static bool getNumber(string s, double min, double max, out double value)
        {
            // Parsing uses the invariant culture, and both bounds are inclusive. Float style
            // accepts signs, a decimal point, an exponent and surrounding spaces, so "1e1" gives
            // 10.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= min && value <= max;
        }

        private int getNumber(string id)
        {
            onConsole?.Invoke("getNumber:" + id);
            // The stored long is clamped before the cast, so 500 becomes 120 and -300 becomes
            // -120.
            return (int)Math.Max(-120, Math.Min(120, nd.getLong(id)));
        }

        /// <summary>
        /// This overload records the message in eDict, keeping the first one per key, and also
        /// writes the error log. The three-argument overload only writes the log.
        /// </summary>
        private void logError(string key, string message)
        {
            onConsole?.Invoke($"logError:" + key + ":" + message);
            onErrorLog(message + " " + nd.getString(key) + ".");
            if (!eDict.ContainsKey(key)) eDict.Add(key, message);
        }

        private void logError(string key, string param, string message)
        {
            onConsole?.Invoke($"logError:" + key);
            onErrorLog(param + " is " + nd.getString(key) + ", " + message);
       }

        private static string timeOfDay(DateTime date)
        {
            // 24-hour time in the invariant culture, for example 18:05.
            return date.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Called by the schedule. Both refreshes are wrapped so a failure is reported instead of
        /// escaping into the schedule.
        /// </summary>
        private void onUpdated()
        {
            onConsole?.Invoke($"onUpdated:Sun:{schedule.Today.Count}");
            try
            {
                updatePropertiesTimes();
                updatePropertiesDayLog();
            }
            catch (Exception ex)
            {
                onException("onUpdated", ex);
            }
        }

        private void updatePropertiesTimes()
        {
            onConsole?.Invoke($"updateProperties:Sun:hasError:{_hasError}:isEnabled:{isEnabled}");
            // Skipped when there is an error, when disabled or when the schedule is unlinked, so
            // the "Disabled" text set by onValueChanged stays.
            if (_hasError || !isEnabled || !schedule.isLinked) return;

            // With no upcoming moment the text is "None"; otherwise it is the name and time, for
            // example "Sunset:18:05".
            SunMoment m = schedule.next();
            string time = null == m ? "None" : m.Name + ":" + timeOfDay(m.Occurs);

            // The batched update sends the property changes together. Label48 gets "246" in
            // daylight and "Off" otherwise.
            using (PropertyChangeTracker.StartBatchedUpdate(false))
            {
                ((SOLNOTECProperty<string>)Properties[Identifiers.Label48]).Value = schedule.isDaylight() ? "246" : "Off";
                ((SOLNOTECProperty<string>)Properties[Identifiers.Text152]).Value = string.Empty;
                ((SOLNOTECProperty<string>)Properties[Identifiers.Text160]).Value = Settings.uiTitle;
                ((SOLNOTECProperty<string>)Properties[Identifiers.Text168]).Value = time;
                ((SOLNOTECProperty<string>)Properties[Identifiers.Text148]).Value = time;
                ((SOLNOTECProperty<bool>)Properties[Identifiers.Icon88]).Value = true;
            }
        }

        private void updatePropertiesDayLog()
        {
            onConsole?.Invoke($"updatePropertiesDayLog");
            // The header shows today's short weekday, month and day in the invariant culture,
            // followed by one line per moment of today.
            dayLog.setHeader(DateTime.Today.ToString("ddd, MMM d", CultureInfo.InvariantCulture), string.Empty);
            dayLog.setLines(schedule.Today.Select( t => t.Name + " - " + timeOfDay(t.Occurs)).ToList());
        }

        private void onValueChanged(bool value)
        {
            onConsole?.Invoke($"onValueChanged:Sun:enabled:{value}");
            // isEnabled is set first, because updatePropertiesTimes and onTrigger both check it.
            isEnabled = value;
            using (PropertyChangeTracker.StartBatchedUpdate(false))
            {
                ((SOLNOTECProperty<string>)Properties[Identifiers.UI4]).Value = value ? buildEnable() : buildDisable();
                if (!value)
                {
                    ((SOLNOTECProperty<string>)Properties[Identifiers.Text152]).Value = "Disabled";
                    ((SOLNOTECProperty<string>)Properties[Identifiers.Text168]).Value = "Disabled";
                    ((SOLNOTECProperty<string>)Properties[Identifiers.Text148]).Value = "Disabled";
                }
            }
            // When disabled, only the disable page and the "Disabled" texts are shown; the times
            // and the day-log UI are not refreshed.
            if (!value) return;
            updatePropertiesTimes();
            dayLog.initializeUI();
        }

        private string buildEnable()
        {
            onConsole?.Invoke($"buildEnable:Sun:{Settings.hasHome}:{Settings.hasRoom}");

            // The enabled page holds the day-log list inside the header, page and footer frame.
            return
                CPLLCSDKUIX.uiHeader(Settings.hasHome, Settings.hasRoom, false, false, false) +
                CPLLCSDKUIX.uiPageBegin("Sun", true) +
                dayLog.createUI(12) +
                CPLLCSDKUIX.uiPageEnd() +
                CPLLCSDKUIX.uiFooter(string.Empty);
        }

        private string buildDisable()
        {
            onConsole?.Invoke($"buildDisable");

            return
                CPLLCSDKUIX.uiHeader(Settings.hasHome, Settings.hasRoom) +
                CPLLCSDKUIX.uiPageBegin("Sun", true) +
                CPLLCSDKUIX.uiPageEnd() +
                CPLLCSDKUIX.uiFooter(string.Empty);
        }

        /// <summary>
        /// The UI definition is rebuilt by replaying the current enable state.
        /// </summary>
        public override void updateUiDefinition()
        {
            onConsole?.Invoke($"updateUiDefinition");

            onValueChanged(enableDisable.State);
        }

        public override void disableUIDefinition(string message = "", bool click = false, bool tile = true)
        {
            onConsole?.Invoke($"disableUIDefinition:" + message);

            ((SOLNOTECProperty<string>)Properties[Identifiers.UI4]).Value = buildDisable();
        }
        
        public override void onInitialize()
        {
            onConsole?.Invoke($"onInitialize:Sun:hasError:{_hasError}:initializing:{initializing}");
            // Nothing runs while there is an error or initialization is in progress. isInitialized
            // is set only after the times are refreshed.
            if (_hasError || initializing) return;

            updatePropertiesTimes();
            isInitialized = true;
        }
    }
}
