/*
 * Drives the Sun extension end to end. load builds a driver and records every raised event id,
 * apply feeds id=value pairs to the Setup configuration, and property reads back the value the
 * driver last tracked for an id. Each test checks what the driver publishes: the setup items it
 * lists, the events it defines, and how actions, licensing and the debug flag file change its
 * output. Several tests compute expected values independently with SunSchedule or SOLNOTECSun at
 * the same coordinates and compare them with the driver's properties.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Sun;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// The Sun driver in the stand-in host, built and driven the way the example does it. One class,
    /// so its tests run one at a time: they share the console, the flag files and data/.
    /// </summary>
    public class ExtensionTests
    {
        private const string latitude = "SOLNOTEC_SDK_Sun_Latitude", longitude = "SOLNOTEC_SDK_Sun_Longitude";
        /// <summary>
        /// Event ids raised by any driver from load. It is locked because events may arrive on
        /// another thread, and UnlicensedWindowOpeningRaisesNoEvent expects it to stay empty.
        /// </summary>
        private readonly List<string> raised = new List<string>();

        private Extension load()
        {
            Extension driver = new Extension(new DriverControllerCreationArgs(), new DriverImplementationResources());
            driver.EventRaised += id => { lock (raised) raised.Add(id); };
            return driver;
        }

        private static ConfigurationItemErrors apply(Extension driver, params string[] pairs)
        {
            // The key is the text before the first '=' and the value is everything after it, so a
            // value may itself contain '=' and an empty value clears a slot. Example:
            // "SOLNOTEC_SDK_Sun_Elevation1=Low, 5" gives the value "Low, 5". Two pairs with the
            // same key make ToDictionary throw.
            var values = pairs.ToDictionary(p => p.Split('=')[0], p => (DriverEntityValue?)new DriverEntityValue(p.Substring(p.IndexOf('=') + 1)));
            // Errors come back keyed by item id, and the tests treat null as every value accepted.
            return driver.ConfigurationController.ApplyConfigurationItemValues(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, "Setup", values);
        }

        private static object property(Extension driver, string id)
        {
            // First throws InvalidOperationException when the driver has never tracked the id.
            return driver.PropertyChangeTracker.Values.First(p => p.Key == id).Value;
        }

        private static SunSchedule london()
        {
            // Linked at once so that Today and next() are ready to compare with what the driver
            // publishes for the same coordinates.
            SunSchedule schedule = new SunSchedule() { latitude = 51.5074, longitude = -0.1278 };
            schedule.Link();
            return schedule;
        }

        [Fact]
        public void SetupItemsAreListedWithFillInDefaults()
        {
            Directory.CreateDirectory("data");
            // Written before load so the latitude default checked below comes from this file.
            File.WriteAllText("data/SOLNOTEC.Sun.data.json", "[{\"key\":\"SOLNOTEC_SDK_Sun_Latitude\",\"value\":\"51.5\"}]");
            try
            {
                using (Extension driver = load())
                {
                    var items = driver.ConfigurationController.Args.Definition.Items;
                    // Twenty-three ids in this exact order: licence key, the two screen items,
                    // location, twilight, the two offsets, six elevation slots, eight window slots
                    // and the enable item last.
                    string[] expected = new[] { "SOLNOTEC_SDK_LicenseKey", "SOLNOTEC_SDK_Home", "SOLNOTEC_SDK_Room", latitude, longitude,
                        "SOLNOTEC_SDK_Sun_Twilight", "SOLNOTEC_SDK_Sun_SunriseOffset", "SOLNOTEC_SDK_Sun_SunsetOffset" }
                        .Concat(Enumerable.Range(1, 6).Select(i => "SOLNOTEC_SDK_Sun_Elevation" + i))
                        .Concat(Enumerable.Range(1, 8).Select(i => "SOLNOTEC_SDK_Sun_Window" + i))
                        .Append("SOLNOTEC_SDK_EnableDisable").ToArray();
                    Assert.Equal(expected, items.Select(i => i.Id));
                    Assert.Equal("51.5", items.First(i => i.Id == latitude).Default);
                    Assert.Equal("Enabled", items.First(i => i.Id == "SOLNOTEC_SDK_EnableDisable").Default);
                    Assert.Equal(new[] { "Civil", "Nautical", "Astronomical" }, items.First(i => i.Id == "SOLNOTEC_SDK_Sun_Twilight").Choices);
                }
            }
            finally
            {
                // Removed so that later tests loading a driver do not pick up the 51.5 default.
                File.Delete("data/SOLNOTEC.Sun.data.json");
            }
        }

        [Fact]
        public void LondonShowsNextMomentDaylightAndDayLog()
        {
            using (Extension driver = load())
            using (SunSchedule schedule = london())
            {
                Assert.Null(apply(driver, latitude + "=51.5074", longitude + "=-0.1278"));

                SunMoment next = schedule.next();
                // Builds the same text the driver publishes: "None" when no moment is left today,
                // else the name, a colon and the HH:mm time.
                string time = next == null ? "None" : next.Name + ":" + next.Occurs.ToString("HH:mm", CultureInfo.InvariantCulture);
                Assert.Equal(time, property(driver, Identifiers.Text148));
                Assert.Equal(time, property(driver, Identifiers.Text168));
                Assert.Equal("Sun", property(driver, Identifiers.Text160));
                Assert.Equal(schedule.isDaylight() ? "246" : "Off", property(driver, Identifiers.Label48));
                Assert.Equal(string.Join("\n", schedule.Today.Select(m => m.Name + " - " + m.Occurs.ToString("HH:mm", CultureInfo.InvariantCulture))),
                    property(driver, "SOLNOTEC_SDK_DayLog_Lines"));
                // The header is today's date in the invariant culture: short day name, short month
                // name and day number.
                Assert.Equal(DateTime.Today.ToString("ddd, MMM d", CultureInfo.InvariantCulture), property(driver, "SOLNOTEC_SDK_DayLog_Header"));
            }
        }

        [Fact]
        public void BadLocationComesBackAsAnErrorOnItsItem()
        {
            using (Extension driver = load())
            {
                // An empty value, one beyond 90 and a non-number each bring an error on latitude
                // only, while longitude 0 passes alongside.
                foreach (string bad in new[] { "", "91", "north" })
                {
                    ConfigurationItemErrors errors = apply(driver, latitude + "=" + bad, longitude + "=0");
                    Assert.Equal(new[] { latitude }, errors.Keys);
                }
                Assert.Equal(new[] { longitude }, apply(driver, latitude + "=0", longitude + "=-180.5").Keys);
                // The exact bounds -90 and 180 are accepted, so the ranges are inclusive; -180.5,
                // just past the edge, is refused.
                Assert.Null(apply(driver, latitude + "=-90", longitude + "=180"));
            }
        }

        [Fact]
        public void BadElevationOrWindowSlotIsLeftOutWhileGoodOnesApply()
        {
            using (Extension driver = load())
            {
                // Bad slots bring no item error: apply still returns null and only the good slots
                // take effect. "Low, 5" passes despite its space. "High,95", an empty name, a
                // window with equal minimum and maximum, and one whose To is 400 are all left out.
                Assert.Null(apply(driver, latitude + "=51.5", longitude + "=0",
                    "SOLNOTEC_SDK_Sun_Elevation1=Low, 5", "SOLNOTEC_SDK_Sun_Elevation2=High,95", "SOLNOTEC_SDK_Sun_Elevation3=,5",
                    "SOLNOTEC_SDK_Sun_Window1=South,90,270", "SOLNOTEC_SDK_Sun_Window2=Flat,90,270,10,10", "SOLNOTEC_SDK_Sun_Window3=Far,0,400,0,90"));
                string log = (string)property(driver, "SOLNOTEC_SDK_DayLog_Lines");
                Assert.Contains("Low On", log);
                Assert.Contains("South On", log);
                Assert.DoesNotContain("High", log);
                Assert.DoesNotContain("Flat", log);
                Assert.DoesNotContain("Far", log);
                // A good elevation slot's event label is its name followed by "Sun Reaches"; the
                // rejected slot 2 defines no event.
                Assert.Equal("Low Sun Reaches", driver.Events[SunSchedule.eventAbove(1)].Label);
                Assert.False(driver.Events.ContainsKey(SunSchedule.eventAbove(2)));
                Assert.True(driver.Events.ContainsKey(SunSchedule.eventOn(1)));
                Assert.False(driver.Events.ContainsKey(SunSchedule.eventOn(2)));

                // Clearing a slot takes its event away.
                Assert.Null(apply(driver, "SOLNOTEC_SDK_Sun_Elevation1="));
                Assert.False(driver.Events.ContainsKey(SunSchedule.eventAbove(1)));
            }
        }

        [Fact]
        public void DisableAndEnableActions()
        {
            using (Extension driver = load())
            {
                apply(driver, latitude + "=51.5074", longitude + "=-0.1278");
                string time = (string)property(driver, Identifiers.Text148);

                // InvokeAction returns true for a defined action id. Disabling puts "Disabled" in
                // both texts, sets the property false and removes the day list from the page
                // markup.
                Assert.True(driver.InvokeAction("SOLNOTEC_SDK_EnableDisable_Disable"));
                Assert.Equal("Disabled", property(driver, Identifiers.Text148));
                Assert.Equal("Disabled", property(driver, Identifiers.Text152));
                Assert.Equal(false, property(driver, "SOLNOTEC_SDK_EnableDisable"));
                Assert.DoesNotContain("<list", (string)property(driver, Identifiers.UI4));

                Assert.True(driver.InvokeAction("SOLNOTEC_SDK_EnableDisable_Enable"));
                // Enabling brings back the same next-moment text and the day list markup; an
                // unknown action id returns false.
                Assert.Equal(time, property(driver, Identifiers.Text148));
                Assert.Contains("<list id=\"SOLNOTEC_SDK_DayLog\"", (string)property(driver, Identifiers.UI4));
                Assert.False(driver.InvokeAction("SOLNOTEC_SDK_Unknown"));

                // The setup item follows the action, so a later configuration keeps the state.
                driver.InvokeAction("SOLNOTEC_SDK_EnableDisable_Disable");
                apply(driver, "SOLNOTEC_SDK_Sun_Twilight=Nautical");
                Assert.Equal("Disabled", property(driver, Identifiers.Text148));
            }
        }

        [Fact]
        public void EnteredLicenseKeyIsRefusedAndThePageStaysDisabled()
        {
            using (Extension driver = load())
            {
                // The key is refused without an error on its item, so apply returns null yet the
                // driver stays unlicensed and the page shows no list.
                Assert.Null(apply(driver, latitude + "=51.5", longitude + "=0", "SOLNOTEC_SDK_LicenseKey=0123-4567-89AB-CDEF"));
                Assert.False(driver.isLicensed);
                Assert.DoesNotContain("<list", (string)property(driver, Identifiers.UI4));
            }
        }

        [Fact]
        public void UnlicensedWindowOpeningRaisesNoEvent()
        {
            // At the equator, where it is now ten in the morning, the sun climbs from the east; a
            // window whose From bearing the sun reaches in a few seconds opens then.
            double longitude = (15 * (10 - DateTime.UtcNow.TimeOfDay.TotalHours) + 540) % 360 - 180;
            // Solar time runs about one hour ahead for every 15 degrees east, so this longitude
            // puts the local hour near ten. Adding 540 before % 360 keeps the operand positive and
            // the result in [-180, 180). Example: at 04:00 UTC, 15 × 6 = 90 and (90 + 540) % 360 −
            // 180 = 90. The azimuth three seconds ahead becomes the window's From.
            SOLNOTECSun.position(DateTime.UtcNow.AddSeconds(3), 0, longitude, out double from, out _);
            using (Extension driver = load())
            {
                // The window spans 30 degrees from that bearing at any elevation from 0 to 90. The
                // invariant culture keeps the decimal separator a dot.
                string window = string.Format(CultureInfo.InvariantCulture, "Soon,{0},{1},0,90", from, from + 30);
                Assert.Null(apply(driver, latitude + "=0", string.Format(CultureInfo.InvariantCulture, "{0}={1}", ExtensionTests.longitude, longitude), "SOLNOTEC_SDK_Sun_Window1=" + window));
                Assert.StartsWith("Soon On:", (string)property(driver, Identifiers.Text148));
                // The text moving past the opening proves the moment passed, yet nothing is raised
                // because the driver is unlicensed.
                Assert.True(Wait.For(() => !((string)property(driver, Identifiers.Text148)).StartsWith("Soon On:"), 8));
                Assert.Empty(raised);
            }
        }

        [Fact]
        public void DebugFlagFileTurnsConsoleOutputOnAndOff()
        {
            string directory = SOLNOTECFile.getSOLNOTECDirectory + "release/";
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            try
            {
                // Captured through a synchronized writer because driver threads write while the
                // test reads.
                Console.SetOut(TextWriter.Synchronized(output));
                using (Extension driver = load())
                {
                    apply(driver, latitude + "=51.5", longitude + "=0");
                    Assert.False(driver.isTesting);
                    // Setting the SOLNOTEC.Sun flag file in the release directory turns isTesting
                    // on shortly after. From then on the driver's console lines carry the "Sun:"
                    // prefix.
                    SOLNOTECFile.SetFlag(directory, "SOLNOTEC.Sun", true);
                    Assert.True(Wait.For(() => driver.isTesting));
                    driver.InvokeAction("SOLNOTEC_SDK_EnableDisable_Disable");
                    Assert.True(Wait.For(() => output.ToString().Contains("Sun:UIEnableDisable.setState:False")));

                    SOLNOTECFile.SetFlag(directory, "SOLNOTEC.Sun", false);
                    Assert.True(Wait.For(() => !driver.isTesting));
                    // The pause lets lines queued before the flag cleared finish writing, so the
                    // length taken next marks where any new output would start.
                    Thread.Sleep(100);
                    int before = output.ToString().Length;
                    driver.InvokeAction("SOLNOTEC_SDK_EnableDisable_Enable");
                    Thread.Sleep(200);
                    // Once the flag is cleared, the enable action writes nothing tagged "Sun:"
                    // within the 200 milliseconds allowed.
                    Assert.DoesNotContain("Sun:", output.ToString().Substring(before));
                }
            }
            finally
            {
                Console.SetOut(console);
                // Clears the flag even after a failure, because the flag file stays on disk past
                // this test.
                SOLNOTECFile.SetFlag(directory, "SOLNOTEC.Sun", false);
            }
        }
    

        [Fact]
        public void EveryMomentOfTheDayNamesAnEventTheDriverDefines()
        {
            using (Extension driver = load())
            using (SunSchedule schedule = new SunSchedule() { latitude = 51.5074, longitude = -0.1278 })
            {
                // The driver gets the same elevation and window as the schedule below, so every
                // moment the schedule computes should name an event the driver defined.
                Assert.Null(apply(driver, latitude + "=51.5074", longitude + "=-0.1278", "SOLNOTEC_SDK_Sun_Elevation1=Low,5", "SOLNOTEC_SDK_Sun_Window1=South,90,270"));
                schedule.elevations = new List<SunElevation> { new SunElevation { Index = 1, Name = "Low", Degrees = 5 } };
                schedule.windows = new List<SunWindow> { new SunWindow { Index = 1, Name = "South", From = 90, To = 270 } };
                // Linked only after its slots are set, so Today includes their moments.
                schedule.Link();
                Assert.Equal(9, schedule.Today.Count);
                Assert.All(schedule.Today, m => Assert.True(driver.Events.ContainsKey(m.Event), m.Event));
                Assert.Contains(schedule.Today, m => m.Event == SunSchedule.ceDawn);
                // The fixed events appear in day order: day, sunrise, highest, sunset, lowest.
                Assert.Equal(new[] { "SOLNOTEC_SDK_Sun_EventDay", "SOLNOTEC_SDK_Sun_EventSunrise", "SOLNOTEC_SDK_Sun_EventHighest", "SOLNOTEC_SDK_Sun_EventSunset", "SOLNOTEC_SDK_Sun_EventLowest" },
                    schedule.Today.Where(m => m.Event.StartsWith("SOLNOTEC_SDK_Sun_Event")).Select(m => m.Event));
            }
        }

        [Fact]
        public void WindowOpeningSoonTriggersItsEventThroughTheScheduler()
        {
            SOLNOTECSun.position(DateTime.UtcNow.AddSeconds(3), 51.5074, -0.1278, out double from, out _);
            List<SunMoment> triggered = new List<SunMoment>();
            using (SunSchedule schedule = new SunSchedule() { latitude = 51.5074, longitude = -0.1278 })
            {
                // Minimum -90 lets the window open whatever the sun's height, and % 360 keeps To
                // in range when From is above 330. Index 4 is what eventOn must report.
                schedule.windows = new List<SunWindow> { new SunWindow { Index = 4, Name = "Soon", From = from, To = (from + 30) % 360, Minimum = -90 } };
                schedule.onTrigger = m => { lock (triggered) triggered.Add(m); };
                schedule.Link();
                // next() names the window's opening as the first moment still ahead.
                Assert.Equal("Soon On", schedule.next().Name);
                Assert.True(Wait.For(() => triggered.Count > 0, 8));
                Assert.Equal(SunSchedule.eventOn(4), triggered.Single().Event);
                // The trigger arrives once, carries the slot's event id, and never comes before
                // the moment's time.
                Assert.True(DateTime.Now >= triggered[0].Occurs);
            }
        }

        [Fact]
        public void ListInterlockKeepsOneButtonOn()
        {
            using (Extension driver = load())
            {
                CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(driver, new SOLNOTECListButtonsDevice() { Name = "Modes" }, "Mode", 3);
                // No button is on until one is chosen, so Current starts empty.
                Assert.Equal(string.Empty, list.Current);
                Assert.True(driver.InvokeAction("Mode 2"));
                Assert.Equal("Mode 2", list.Current);
                // Choosing Mode 2 by action turns its property on and the other two off.
                Assert.Equal(new object[] { false, true, false }, new[] { "Mode 1", "Mode 2", "Mode 3" }.Select(id => property(driver, id)));

                list.setMode("Mode 3");
                Assert.Equal("Mode 3", list.Current);
                Assert.Equal(new object[] { false, false, true }, new[] { "Mode 1", "Mode 2", "Mode 3" }.Select(id => property(driver, id)));
                // An unknown mode is ignored, and the current button stays on.
                list.setMode("Mode 4");
                Assert.Equal("Mode 3", list.Current);
                Assert.Equal(true, property(driver, "Mode 3"));
            }
        }
    }
}
