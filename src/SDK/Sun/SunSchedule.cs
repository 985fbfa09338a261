/*
 * Computes one day of solar moments for the configured location and hands each to a
 * SOLNOTECScheduler, which calls back here when it comes due. Link creates and starts the
 * scheduler. Refresh then runs calculate for today's local date, and installEvents replaces every
 * scheduled entry with the moments still ahead plus one refresh entry. installEvents also keeps an
 * id-to-moment map that event_onEventFired uses to raise onTrigger. A fired or missed refresh
 * entry, or a clock change, runs Refresh again, so later days are rebuilt without outside calls.
 * runtimeLock guards the scheduler, the map and Today; UnLink clears all three.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Sun
{
    /// <summary>
    /// Builds one day's sun moments for a location, schedules each on a SOLNOTECScheduler and
    /// raises onTrigger as each fires. A refresh event just after the next midnight recomputes the
    /// following day.
    /// </summary>
    public class SunSchedule : IDisposable
    {
        /// <summary>
        /// Builds the Event string calculate uses when the sun rises past a SunElevation threshold;
        /// eventAbove(2) returns "Window2On", and eventBelow(2) returns "Window2Off" for the
        /// setting side.
        /// </summary>
        public static string eventAbove(int index)
        {
            return $"Window{index}On";
        }
        public static string eventBelow(int index)
        {
            return $"Window{index}Off";
        }
        /// <summary>
        /// Event names for SunWindow transitions found by calculateWindows; eventOn(3) returns
        /// "Event3On" when the sun enters window 3, and eventOff(3) returns "Event3Off" when it
        /// leaves.
        /// </summary>
        public static string eventOn(int index)
        {
            return $"Event{index}On";
        }
        public static string eventOff(int index)
        {
            return $"Event{index}Off";
        }
        public const string ceSunrise = "SOLNOTEC_SDK_Sun_EventSunrise";
        public const string ceSunset = "SOLNOTEC_SDK_Sun_EventSunset";
        public const string ceDawn = ceRise;
        public const string ceDusk = "SOLNOTEC_SDK_Sun_EventLowest";
        public const string ceNoon = "SOLNOTEC_SDK_Sun_EventHighest";
        /// <summary>
        /// onException receives a context label such as "SunSchedule.Refresh()" with the caught
        /// exception, onTrigger receives the SunMoment whose time has come, and onUpdated runs
        /// after each successful Refresh.
        /// </summary>
        public System.Action<string, Exception> onException;
        public System.Action<SunMoment> onTrigger;
        public System.Action onUpdated;
        private double latitudeDegree = 0.0;
        private double longitudeDegree = 0.0;
        /// <summary>
        /// Twilight depth in degrees; calculate passes it negated to rise and set, so the default
        /// 6.0 reaches them as -6.0.
        /// </summary>
        private double twilightDegree = 6.0;
        /// <summary>
        /// Minutes added to the sunrise and sunset moments only, after conversion to local time; a
        /// negative value moves the moment earlier, so -15 turns a 06:40 sunrise into 06:25.
        /// </summary>
        private int sunriseOffsetMinutes = 0;
        private int sunsetOffsetMinutes = 0;
        /// <summary>
        /// Threshold and window definitions read by calculate; edits, including replacing a list
        /// through the setters, leave already scheduled moments alone until Refresh runs again.
        /// </summary>
        private List<SunElevation> elevationList = new List<SunElevation>();
        private List<SunWindow> windowList = new List<SunWindow>();
        public double latitude
        {
            get { return latitudeDegree; }
            set { latitudeDegree = value; }
        }
        public double longitude
        {
            get { return longitudeDegree; }
            set { longitudeDegree = value; }
        }
        public double twilight
        {
            get { return twilightDegree; }
            set { twilightDegree = value; }
        }
        public int sunriseOffset
        {
            get { return sunriseOffsetMinutes; }
            set { sunriseOffsetMinutes = value; }
        }
        public int sunsetOffset
        {
            get { return sunsetOffsetMinutes; }
            set { sunsetOffsetMinutes = value; }
        }
        public List<SunElevation> elevations
        {
            get { return elevationList; }
            set { elevationList = value; }
        }
        public List<SunWindow> windows
        {
            get { return windowList; }
            set { windowList = value; }
        }
        /// <summary>
        /// Set true by Link just before its first Refresh and false by UnLink; Refresh does nothing
        /// while it is false.
        /// </summary>
        private bool linkState = false;
        public bool isLinked { get { return linkState; } }
        private void setLinked(bool b) { linkState = b; }
        /// <summary>
        /// The current day's moments sorted by time, replaced by a new list on each Refresh and by
        /// an empty one in UnLink rather than edited in place.
        /// </summary>
        private List<SunMoment> todayMoments = new List<SunMoment>();
        public List<SunMoment> Today { get { return todayMoments; } }
        private void setToday(List<SunMoment> b) { todayMoments = b; }
        private System.Action<string> onConsoleCallback;
        /// <summary>
        /// The setter also pushes the callback to a live scheduler, because Link copies onConsole
        /// into the scheduler only once.
        /// </summary>
        public System.Action<string> onConsole
        {
            get { return onConsoleCallback; }
            set
            {
                onConsoleCallback = value;
                if (scheduler != null)
                    scheduler.onConsole = value;
            }
        }
        private readonly object runtimeLock = new object();
        private SOLNOTEC.Support.SOLNOTECScheduler scheduler = null;
        /// <summary>
        /// Maps each id built in installEvents to its SunMoment; the entry is removed when it
        /// fires, so a second firing of the same id raises nothing.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, SunMoment> eventMoments =
            new System.Collections.Generic.Dictionary<string, SunMoment>();
        /// <summary>
        /// Calls UnLink first, so linking twice leaves one scheduler. The link flag is set before
        /// Refresh because Refresh returns early while unlinked. A failure while creating or
        /// starting the scheduler reaches onException with isLinked still false.
        /// </summary>
        public void Link()
        {
            onConsole?.Invoke($"SunSchedule.Link() - latitude={latitude} longitude={longitude} twilight={twilight} sunriseOffset={sunriseOffset} sunsetOffset={sunsetOffset} elevations={elevations.Count} windows={windows.Count}");
            try
            {
                UnLink();
                scheduler = new SOLNOTEC.Support.SOLNOTECScheduler();
                scheduler.onConsole = onConsole;
                scheduler.onException = onException;
                scheduler.onEventFired = event_onEventFired;
                scheduler.onEventMissed = event_onEventMissed;
                scheduler.onClockChanged = clock_onClockChanged;
                scheduler.scheduleStart();
                setLinked(true);
                Refresh();
            }
            catch (Exception e)
            {
                onException?.Invoke("SunSchedule.Link()", e);
            }
        }
        /// <summary>
        /// Disposes the scheduler and clears the id map and Today under runtimeLock, so a callback
        /// waiting on the lock then finds nothing to trigger.
        /// </summary>
        public void UnLink()
        {
            onConsole?.Invoke("SunSchedule.UnLink()");
            lock (runtimeLock)
            {
                setLinked(false);
                scheduler?.Dispose();
                scheduler = null;
                eventMoments.Clear();
                setToday(new List<SunMoment>());
            }
        }
        public void Dispose()
        {
            onConsole?.Invoke("SunSchedule.Dispose()");
            UnLink();
        }
        /// <summary>
        /// Sun azimuth and elevation at the configured location for the current UTC instant, as
        /// computed by SOLNOTECSun.position.
        /// </summary>
        public void position(out double azimuth, out double elevation)
        {
            onConsole?.Invoke("SunSchedule.position()");
            SOLNOTEC.Support.SOLNOTECSun.position(
                DateTime.UtcNow,
                latitude,
                longitude,
                out azimuth,
                out elevation);
        }
        /// <summary>
        /// True only while the elevation is strictly above SOLNOTECSun.Horizon; a sun exactly on it
        /// counts as not daylight.
        /// </summary>
        public bool isDaylight()
        {
            onConsole?.Invoke("SunSchedule.isDaylight()");
            double azimuth, elevation;
            this.position(out azimuth, out elevation);
            return elevation > SOLNOTEC.Support.SOLNOTECSun.Horizon;
        }
        /// <summary>
        /// Earliest of Today's moments still ahead of the local clock, relying on Today being
        /// sorted by time; yields FirstOrDefault's default when none remain, for example after
        /// UnLink.
        /// </summary>
        public SunMoment next()
        {
            onConsole?.Invoke("SunSchedule.next()");
            DateTime now = DateTime.Now;
            return Today.Where(m => m.Occurs.ToLocalTime() > now).FirstOrDefault();
        }
        /// <summary>
        /// Recomputes today's moments and reinstalls the events together under runtimeLock.
        /// onUpdated is raised only on success and only after the lock is released, so a handler
        /// may call back in. While unlinked it returns without raising onUpdated.
        /// </summary>
        public void Refresh()
        {
            onConsole?.Invoke("SunSchedule.Refresh()");
            bool updated = false;
            lock (runtimeLock)
            {
                try
                {
                    if (!isLinked)
                        return;
                    DateTime now = DateTime.Now;
                    setToday(calculate(now.Date));
                    installEvents(now);
                    updated = true;
                }
                catch (Exception e)
                {
                    onException?.Invoke("SunSchedule.Refresh()", e);
                }
            }
            if (updated)
                onUpdated?.Invoke();
        }
        /// <summary>
        /// Fixed id for the daily refresh entry; moment ids always contain '|' separators, so they
        /// never equal this name.
        /// </summary>
        private const string refreshEventName = "refreshEvent";
        /// <summary>
        /// The refresh entry recomputes the day. Any other id is looked up and removed under the
        /// lock, and onTrigger then runs outside it. Ids missing from the map, such as ones cleared
        /// by a Refresh or UnLink that ran first, are ignored.
        /// </summary>
        private void event_onEventFired(SOLNOTEC.Support.SOLNOTECScheduleEvent evt)
        {
            onConsole?.Invoke("event_onEventFired() - evt=" + evt.name);
            try
            {
                if (evt.name == refreshEventName)
                {
                    Refresh();
                    return;
                }
                SunMoment moment;
                lock (runtimeLock)
                {
                    if (!eventMoments.TryGetValue(evt.name, out moment))
                        return;
                    eventMoments.Remove(evt.name);
                }
                onTrigger?.Invoke(moment);
            }
            catch (Exception e)
            {
                onException?.Invoke("event_onEventFired()", e);
            }
        }
        /// <summary>
        /// Only a missed refresh entry is acted on; a missed sun moment raises no onTrigger.
        /// </summary>
        private void event_onEventMissed(SOLNOTEC.Support.SOLNOTECScheduleEvent evt)
        {
            onConsole?.Invoke("event_onEventMissed() - evt=" + evt.name);
            if (evt.name == refreshEventName)
                Refresh();
        }
        /// <summary>
        /// Any clock change rebuilds the day and its scheduled entries against the new clock.
        /// </summary>
        private void clock_onClockChanged(TimeSpan delta)
        {
            onConsole?.Invoke($"clock_onClockChanged() - delta={delta}");
            Refresh();
        }
        /// <summary>
        /// Caller holds runtimeLock. Clears the scheduler and map, then schedules only moments
        /// later than from, so earlier ones are dropped. The id joins Event, the round-trip time
        /// and a running counter, so two moments with the same Event and time still get separate
        /// entries. The refresh entry lands at 00:01 the next day: a from of 14:30 schedules it for
        /// tomorrow 00:01.
        /// </summary>
        private void installEvents(DateTime from)
        {
            onConsole?.Invoke($"installEvents() - Today={Today.Count} events");
            scheduler.scheduleReset();
            eventMoments.Clear();
            int eventCount = 0;
            foreach (SunMoment moment in Today.Where(m => m.Occurs > from))
            {
                string id = $"{moment.Event}|{moment.Occurs:O}|{eventCount++}";
                eventMoments[id] = moment;
                scheduler.scheduleEvent(id, moment.Occurs);
            }
            scheduler.scheduleEvent(refreshEventName, from.Date.AddDays(1).AddMinutes(1));
        }
        private const string ceRise = "SOLNOTEC_SDK_Sun_EventDay";
        private const string ceNoSunriseName = "No Sunrise Today";
        private const string ceSunriseName = "Sunrise";
        private const string ceNoonName = "Noon";
        private const string ceSunsetName = "Sunset";
        private const string ceNoSunsetName = "No Sunset Today";
        /// <summary>
        /// Collects the five fixed moments, two per elevation threshold and any window transitions,
        /// then sorts them by Occurs; add leaves out moments that do not occur on this date.
        /// </summary>
        private List<SunMoment> calculate(DateTime date)
        {
            onConsole?.Invoke($"calculate({date})");
            var result = new List<SunMoment>();
            // Dawn reports ceRise, the day's light beginning, which the public ceDawn names too.
            add(result, ceRise, ceNoSunriseName, SOLNOTEC.Support.SOLNOTECSun.rise(date, latitude, longitude, -twilight), 0);
            add(result, ceSunrise, ceSunriseName, SOLNOTEC.Support.SOLNOTECSun.sunrise(date, latitude, longitude), sunriseOffset);
            add(result, ceNoon, ceNoonName, SOLNOTEC.Support.SOLNOTECSun.noon(date, latitude, longitude), 0);
            add(result, ceSunset, ceSunsetName, SOLNOTEC.Support.SOLNOTECSun.sunset(date, latitude, longitude), sunsetOffset);
            add(result, ceDusk, ceNoSunsetName, SOLNOTEC.Support.SOLNOTECSun.set(date, latitude, longitude, -twilight), 0);
            for (int i = 0; i < elevations.Count; i++)
            {
                SunElevation elevation = elevations[i];
                add(result, eventAbove(elevation.Index), elevation.Name + " On", SOLNOTEC.Support.SOLNOTECSun.riseSeen(date, latitude, longitude, elevation.Degrees), 0);
                add(result, eventBelow(elevation.Index), elevation.Name + " Off", SOLNOTEC.Support.SOLNOTECSun.setSeen(date, latitude, longitude, elevation.Degrees), 0);
            }
            if (windows.Count > 0)
                calculateWindows(result, date);
            return result.OrderBy(x => x.Occurs).ToList();
        }
        /// <summary>
        /// A DateTime.MinValue result is treated as no occurrence and is only logged, under names
        /// such as "No Sunrise Today". Kept moments are stored in local time with the offset
        /// minutes added.
        /// </summary>
        private void add(List<SunMoment> result, string ce, string name, DateTime occurs, int offset)
        {
            if (occurs == DateTime.MinValue)
            {
                onConsole?.Invoke($"SunSchedule.add() - No {name}, skipping");
                return;
            }
            DateTime time = occurs.ToLocalTime().AddMinutes(offset);
            onConsole?.Invoke($"SunSchedule.add() - {name} will happen on {time}");
            result.Add(new SunMoment { Event = ce, Name = name, Occurs = time });
        }
        /// <summary>
        /// Samples the sun position every minute from this date's local midnight to the next, in
        /// UTC (1440 samples on a 24-hour day), and compares each window's isOn with the previous
        /// sample. The midnight sample is only a baseline, so a window already on then gets no On
        /// moment. Each change is narrowed by bisectTransition and added in local time.
        /// </summary>
        private void calculateWindows(List<SunMoment> result, DateTime date)
        {
            onConsole?.Invoke($"SunSchedule.calculateWindows({date}) - {windows.Count} windows");
            const int stepMinutes = 1;
            DateTime from = date.ToUniversalTime();
            DateTime until = date.AddDays(1).ToUniversalTime();
            bool[] isOn = new bool[windows.Count];
            double azimuth, elevation;
            SOLNOTEC.Support.SOLNOTECSun.position(from, latitude, longitude, out azimuth, out elevation);
            for (int i = 0; i < windows.Count; i++)
                isOn[i] = windows[i].isOn(azimuth, elevation);
            for (DateTime t = from.AddMinutes(stepMinutes); t <= until; t = t.AddMinutes(stepMinutes))
            {
                SOLNOTEC.Support.SOLNOTECSun.position(t, latitude, longitude, out azimuth, out elevation);
                for (int i = 0; i < windows.Count; i++)
                {
                    bool on = windows[i].isOn(azimuth, elevation);
                    if (on == isOn[i])
                        continue;
                    isOn[i] = on;
                    DateTime exactUtc = bisectTransition(windows[i], t.AddMinutes(-stepMinutes), t, on);
                    string name = on ? windows[i].Name + " On" : windows[i].Name + " Off";
                    result.Add(new SunMoment
                    {
                        Event = on ? eventOn(windows[i].Index) : eventOff(windows[i].Index),
                        Name = name,
                        Occurs = exactUtc.ToLocalTime()
                    });
                    onConsole?.Invoke($"SunSchedule.calculateWindows() - {name} will happen on {exactUtc.ToLocalTime()}");
                }
            }
        }
        /// <summary>
        /// lo is known to be in the old state and hi in the new one (startOn). Six halvings shrink
        /// a one-minute gap to about 0.94 s (60 s / 64), and hi, the earliest instant seen in the
        /// new state, is returned.
        /// </summary>
        private DateTime bisectTransition(SunWindow window, DateTime lo, DateTime hi, bool startOn)
        {
            for (int i = 0; i < 6; i++)
            {
                DateTime mid = lo.AddTicks((hi - lo).Ticks / 2);
                double azimuth, elevation;
                SOLNOTEC.Support.SOLNOTECSun.position(mid, latitude, longitude, out azimuth, out elevation);
                if (window.isOn(azimuth, elevation) == startOn)
                    hi = mid;
                else
                    lo = mid;
            }
            return hi;
        }
    }
    /// <summary>
    /// Sky region given by an azimuth range and an elevation band; the band defaults to 0 through
    /// 90 degrees and both bounds are inclusive.
    /// </summary>
    public class SunWindow
    {
        private int windowIndex = 0;
        public int Index { get { return windowIndex; } set { windowIndex = value; } }
        private string windowName;
        public string Name { get { return windowName; } set { windowName = value; } }
        private double fromAzimuth = 0;
        public double From { get { return fromAzimuth; } set { fromAzimuth = value; } }
        private double toAzimuth = 0;
        public double To { get { return toAzimuth; } set { toAzimuth = value; } }
        private double minimumElevation = 0;
        public double Minimum { get { return minimumElevation; } set { minimumElevation = value; } }
        private double maximumElevation = 90;
        public double Maximum { get { return maximumElevation; } set { maximumElevation = value; } }
        /// <summary>
        /// Elevation outside Minimum..Maximum is always off. When From is greater than To the range
        /// wraps through zero: From=300, To=60 is on at azimuth 350 or 30 and off at 180.
        /// </summary>
        public bool isOn(double azimuth, double elevation)
        {
            if (elevation < Minimum || elevation > Maximum)
                return false;
            if (From <= To)
                return azimuth >= From && azimuth <= To;
            return azimuth >= From || azimuth <= To;
        }
    }
}
