/*
 * Checks the sun calculations against known values for London at midsummer, a polar winter day and
 * Sydney. It then checks the schedule built from them: moment order, offsets, linking and
 * unlinking, and how a window tests bearing and elevation. Times must come back as UTC and match
 * within two minutes.
 */
using SOLNOTEC.SDK.Sun;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class SunTests
    {
        private static readonly DateTime midsummer = new DateTime(2026, 6, 21);

        /// <summary>
        /// Passes when actual is a UTC time within two minutes either side of midsummer plus the
        /// given hour and minute. Example: near(3, 43, …) accepts 03:41 to 03:45 UTC.
        /// </summary>
        private static void near(int hour, int minute, DateTime actual)
        {
            Assert.Equal(DateTimeKind.Utc, actual.Kind);
            Assert.InRange((actual - midsummer.AddHours(hour).AddMinutes(minute)).TotalMinutes, -2, 2);
        }

        [Fact]
        public void LondonMidsummerRisesAndSets()
        {
            near(3, 43, SOLNOTECSun.sunrise(midsummer, 51.5074, -0.1278));
            near(20, 21, SOLNOTECSun.sunset(midsummer, 51.5074, -0.1278));
            near(12, 2, SOLNOTECSun.noon(midsummer, 51.5074, -0.1278));
        }

        [Fact]
        public void PolarNightHasNoSunriseButAStillCivilTwilight()
        {
            DateTime day = new DateTime(2026, 12, 14);
            // Where the sun never rises, sunrise and sunset both return DateTime.MinValue rather
            // than throwing.
            Assert.Equal(DateTime.MinValue, SOLNOTECSun.sunrise(day, 69.65, 18.96));
            Assert.Equal(DateTime.MinValue, SOLNOTECSun.sunset(day, 69.65, 18.96));
            // At a -6 degree depression, the civil twilight limit, a rise time still exists on the
            // same day.
            Assert.NotEqual(DateTime.MinValue, SOLNOTECSun.rise(day, 69.65, 18.96, -6));
        }

        [Fact]
        public void PositionAtNoonIsSouthAndHigh()
        {
            SOLNOTECSun.position(SOLNOTECSun.noon(midsummer, 51.5074, -0.1278), 51.5074, -0.1278, out double azimuth, out double elevation);
            Assert.InRange(azimuth, 179, 181);
            // At midsummer noon the elevation is about 90 − 51.51 + 23.44 ≈ 61.9 degrees, with the
            // sun due south at an azimuth near 180.
            Assert.InRange(elevation, 61.5, 62.5);
            SOLNOTECSun.position(midsummer, 51.5074, -0.1278, out azimuth, out elevation);
            // midsummer itself is midnight, when the sun is below London's horizon.
            Assert.True(elevation < 0);
            // Nine in the morning in Sydney is late in the UTC day; the sun stands in the east.
            SOLNOTECSun.position(new DateTime(2026, 12, 14, 22, 0, 0, DateTimeKind.Utc), -33.87, 151.21, out azimuth, out elevation);
            // An azimuth between 45 and 135 is the eastern quarter.
            Assert.InRange(azimuth, 45, 135);
            Assert.True(elevation > 0);
        }

        [Fact]
        public void SeenElevationsFollowRefraction()
        {
            // Refraction lifts what is seen, so the geometric altitude is lower, and the sun is
            // seen on the horizon before its centre reaches it.
            Assert.InRange(SOLNOTECSun.geometric(0), -0.6, -0.5);
            // At 30 degrees seen, refraction is about 0.03 degrees, so adding it back gives 30 to
            // one decimal place.
            Assert.Equal(30, SOLNOTECSun.geometric(90 - 60) + 0.03, 1);
            Assert.True(SOLNOTECSun.riseSeen(midsummer, 51.5, 0, 0) < SOLNOTECSun.rise(midsummer, 51.5, 0, 0));
        }

        [Fact]
        public void ShadowEqualToHeightFallsInTheAfternoon()
        {
            // A shadow equal to a height of 1 means an elevation of 45 degrees, reached after noon
            // as the sun sinks.
            DateTime shadow = SOLNOTECSun.shadow(midsummer, 51.5074, -0.1278, 1);
            Assert.True(shadow > SOLNOTECSun.noon(midsummer, 51.5074, -0.1278));
            Assert.True(shadow < SOLNOTECSun.sunset(midsummer, 51.5074, -0.1278));
        }

        [Fact]
        public void LinkedScheduleListsTodayInTimeOrder()
        {
            using (SunSchedule schedule = new SunSchedule() { latitude = 51.5074, longitude = -0.1278 })
            {
                int updated = 0;
                schedule.onUpdated = () => updated++;
                schedule.elevations = new List<SunElevation> { new SunElevation { Index = 1, Name = "Noon", Degrees = 10 } };
                schedule.windows = new List<SunWindow> { new SunWindow { Index = 1, Name = "South", From = 90, To = 270 } };
                schedule.Link();

                Assert.True(schedule.isLinked);
                // Link computes Today and calls onUpdated exactly once.
                Assert.Equal(1, updated);
                List<string> names = schedule.Today.Select(m => m.Name).ToList();
                Assert.Equal(schedule.Today.OrderBy(m => m.Occurs).Select(m => m.Name), names);
                Assert.True(names.IndexOf("Sunrise") < names.IndexOf("Noon"));
                Assert.True(names.IndexOf("Noon") < names.IndexOf("Sunset"));
                Assert.True(names.IndexOf("Noon On") < names.IndexOf("Noon Off"));
                Assert.True(names.IndexOf("South On") < names.IndexOf("South Off"));
                // Nine moments: the fixed ones plus an On and an Off for the one elevation and the
                // one window, all dated today and sorted by time.
                Assert.Equal(9, names.Count);
                Assert.All(schedule.Today, m => Assert.Equal(DateTime.Today, m.Occurs.Date));
                // next() is the first moment still ahead, or null once all of today's moments have
                // passed.
                Assert.Equal(schedule.Today.FirstOrDefault(m => m.Occurs > DateTime.Now), schedule.next());

                schedule.UnLink();
                Assert.False(schedule.isLinked);
                // UnLink empties Today as well as clearing isLinked.
                Assert.Empty(schedule.Today);
            }
        }

        [Fact]
        public void OffsetsMoveOnlySunriseAndSunset()
        {
            SunSchedule plain = new SunSchedule() { latitude = 51.5, longitude = 0 };
            SunSchedule moved = new SunSchedule() { latitude = 51.5, longitude = 0, sunriseOffset = -30, sunsetOffset = 45 };
            plain.Link();
            moved.Link();
            Func<SunSchedule, string, DateTime> at = (s, name) => s.Today.First(m => m.Name == name).Occurs;
            // Offsets are in minutes and move only Sunrise and Sunset: -30 brings sunrise half an
            // hour earlier, 45 delays sunset, and Noon stays put.
            Assert.Equal(at(plain, "Sunrise").AddMinutes(-30), at(moved, "Sunrise"));
            Assert.Equal(at(plain, "Sunset").AddMinutes(45), at(moved, "Sunset"));
            Assert.Equal(at(plain, "Noon"), at(moved, "Noon"));
            plain.Dispose();
            moved.Dispose();
        }

        [Fact]
        public void WindowRangesWrapThroughNorthAndLimitElevation()
        {
            // From greater than To wraps through north, so 300 to 60 covers 300–360 and 0–60.
            SunWindow north = new SunWindow() { From = 300, To = 60, Minimum = 0, Maximum = 45 };
            Assert.True(north.isOn(350, 10));
            Assert.True(north.isOn(10, 45));
            Assert.False(north.isOn(180, 10));
            // Minimum and Maximum are inclusive: 45 is on, while 46 and -1 are off.
            Assert.False(north.isOn(10, 46));
            Assert.False(north.isOn(10, -1));
            SunWindow south = new SunWindow() { From = 90, To = 270 };
            Assert.True(south.isOn(180, 10));
            // Bearing 300 lies outside 90 to 270, so the window is off.
            Assert.False(south.isOn(300, 10));
        }
    }
}
