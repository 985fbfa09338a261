/*
 * Computes solar noon, sunrise, sunset, custom-altitude crossings, a shadow-length time, and the
 * sun's azimuth and elevation from a date and a latitude and longitude in degrees, with longitude
 * east-positive. Each public time method converts the date to the Julian day at 0h with
 * julian_day. It then finds a minute offset from UTC midnight through the transit overloads, which
 * call sun_position for declination and the equation of time, and converts that back with
 * TimeFromJulian. When a requested altitude is never reached, the result is DateTime.MinValue. All
 * angles go through the degree-based trig helpers at the end.
 */
using System;

namespace SOLNOTEC.Support
{
	/// <summary>
    /// A C# library containing methods to compute the sunrise and sunset times.
    /// </summary>
    public static class SOLNOTECSun
    {
        // official sunrise/sunset horizon (90°50′ below zenith)
        public const double Horizon = -0.833;

        // optional log hook
        public static Action<string> onConsole;

        /// <summary>
        /// The refined transit minute is added to 0h UTC of the date; e.g. longitude -75 gives a
        /// first guess of 720 + 300 = 1020 minutes (17:00 UTC), less the equation of time.
        /// </summary>
        public static DateTime noon(DateTime date, double latitude, double longitude)
        {
            onConsole?.Invoke(string.Format("(SOLNOTEC/Sun) - noon( {0}, {1}, {2} )", date, latitude, longitude));
            double julian = julian_day(date);
            return TimeFromJulian(julian, transit(julian, longitude));
        }

        // sunrise / sunset with default horizon (-0.833)
        public static DateTime sunrise(DateTime date, double latitude, double longitude)
        {
            onConsole?.Invoke(string.Format("(SOLNOTEC/Sun) - sunrise( {0}, {1}, {2} )", date, latitude, longitude));
            return rise(date, latitude, longitude, Horizon);
        }

        public static DateTime sunset(DateTime date, double latitude, double longitude)
        {
            onConsole?.Invoke(string.Format("(SOLNOTEC/Sun) - sunset( {0}, {1}, {2} )", date, latitude, longitude));
            return set(date, latitude, longitude, Horizon);
        }

        // rise / set with explicit altitude (degrees)
        public static DateTime rise(DateTime date, double latitude, double longitude, double altitude)
        {
            onConsole?.Invoke(string.Format("(SOLNOTEC/Sun) - rise( {0}, {1}, {2}, {3} )", date, latitude, longitude, altitude));
            // Only the calendar day of date is used; julian_day ignores its time of day and Kind,
            // so the result is a UTC instant on that calendar day even for a local DateTime.
            double julian = julian_day(date);
            return TimeFromJulian(julian, transit(julian, latitude, longitude, altitude, true));
        }

        public static DateTime set(DateTime date, double latitude, double longitude, double altitude)
        {
            onConsole?.Invoke(string.Format("(SOLNOTEC/Sun) - set( {0}, {1}, {2}, {3} )", date, latitude, longitude, altitude));
            double julian = julian_day(date);
            return TimeFromJulian(julian, transit(julian, latitude, longitude, altitude, false));
        }

        // convenience: use seen elevation (apparent) for rise/set
        public static DateTime riseSeen(DateTime date, double latitude, double longitude, double elevation)
        {
            onConsole?.Invoke(string.Format("(SOLNOTEC/Sun) - riseSeen( {0}, {1}, {2}, {3} )", date, latitude, longitude, elevation));
            // elevation is taken as an apparent altitude; geometric() first removes refraction, so
            // the search, which uses unrefracted sun positions, matches the observed altitude.
            return rise(date, latitude, longitude, geometric(elevation));
        }

        public static DateTime setSeen(DateTime date, double latitude, double longitude, double elevation)
        {
            onConsole?.Invoke(string.Format("(SOLNOTEC/Sun) - setSeen( {0}, {1}, {2}, {3} )", date, latitude, longitude, elevation));
            return set(date, latitude, longitude, geometric(elevation));
        }

        // shadow rise/set: iterate 3x to converge with the "proportionality" trick
        public static DateTime shadow(DateTime date, double latitude, double longitude, double factor)
        {
            onConsole?.Invoke(string.Format("(SOLNOTEC/Sun) - shadow( {0}, {1}, {2}, {3} )", date, latitude, longitude, factor));
            double julian = julian_day(date);
            // Starts 180 minutes after solar noon; the target is always on the afternoon side,
            // because transit is called with sunrise false.
            double offset = transit(julian, longitude) + 180.0;
            for (int i = 0; i < 3; ++i)
            {
                double angle;
                sun_position(julian + (offset / 1440.0), out double decl, out double eqtime); // per-iteration
                // beta is the noon zenith angle at the current declination; cot(altitude) = factor
                // + tan(beta) picks the altitude where a shadow is factor object heights longer
                // than the noon shadow, e.g. factor 1 and beta 0 give Atan(1) = 45°.
                double beta = Math.Abs(latitude - decl);
                var top = 1.0 / (factor + Tan(beta));
                var tmp_alt = Atan(top);
                angle = transit(julian, latitude, longitude, tmp_alt, false, offset);
                // If the altitude is never reached, the search stops with MinValue instead of
                // feeding NaN into the next pass.
                if (double.IsNaN(angle))
                    return DateTime.MinValue;
                // Feeding the new minute back makes the next pass evaluate declination nearer the
                // answer.
                offset = angle;
            }
            return TimeFromJulian(julian, offset);
        }

        // Solar azimuth (deg, 0=N, clockwise) and elevation (deg) at an instant.
        public static void position(DateTime moment, double latitude, double longitude,
            out double azimuth, out double elevation)
        {
            onConsole?.Invoke(string.Format("(SOLNOTEC/Sun) - position( {0}, {1}, {2} )", moment, latitude, longitude));
            // 1. Reference timestamps
            DateTime utc = (moment.Kind == DateTimeKind.Local) ? moment.ToUniversalTime() : moment;
            // julian_day gives 0h of the UTC date; adding the day fraction of tod_min below yields
            // the Julian date of the exact instant.
            double julian = julian_day(utc);
            double tod_min = utc.TimeOfDay.TotalMinutes;   // UTC time of day in minutes

            // 2. Sun position: declination (deg) + equation of time (min)
            double frac = (tod_min / 1440.0) + julian;
            sun_position(frac, out double declination_deg, out double eqTime_min);

            // 3. Hour angle (deg) - negative before solar noon, positive after
            double hourAngle = ((tod_min + eqTime_min + 4.0 * longitude) / 4.0) - 180.0;
            // Wrapped into -180..180, so the sign test below tells morning from afternoon.
            if (hourAngle < -180.0) hourAngle += 360.0;
            else if (hourAngle > 180.0) hourAngle -= 360.0;

            // 4. Elevation: sin(elev) = sin(lat)·sin(decl) + cos(lat)·cos(decl)·cos(HA)
            double zenith_deg = (Sin(latitude) * Sin(declination_deg))
                                       + (Cos(latitude) * Cos(declination_deg) * Cos(hourAngle));
            // Clamped because rounding can push the cosine slightly past ±1, which would make Acos
            // return NaN.
            zenith_deg = Math.Max(-1.0, Math.Min(1.0, zenith_deg));
            // This Acos yields the zenith angle; the line below turns it into elevation.
            zenith_deg = Acos(zenith_deg);
            var elevation_deg = 90.0 - zenith_deg;

            // 5. Azimuth: 0=N, clockwise
            double cosLatCosElev = Cos(latitude) * Sin(zenith_deg);
            // A near-zero cos(lat)·cos(elev) means a pole or the sun at the zenith, where azimuth
            // is undefined; the fallback is due south (180) for positive latitudes and north (0)
            // otherwise.
            if (Math.Abs(cosLatCosElev) > 0.001)
            {
                double cosAz = (Sin(latitude) * Cos(zenith_deg) - Sin(declination_deg)) / cosLatCosElev;
                cosAz = Acos(Math.Max(-1.0, Math.Min(1.0, cosAz)));
                // The arc cosine is the angle from due south; in the morning it becomes 180 minus
                // it (via 540 mod 360), in the afternoon 180 plus it, e.g. 30 becomes 150 or 210.
                azimuth = (hourAngle > 0)
                    ? Mod(cosAz + 180.0, 360.0)
                    : Mod(540.0 - cosAz, 360.0);
            }
            else
            {
                azimuth = (latitude > 0) ? 180 : 0;
            }

            // 6. Atmospheric refraction correction (degrees)
            elevation = (elevation_deg) + Refract(elevation_deg);
            return;
        }

        // Convert 'seen' elevation to 'geometric' elevation
        public static double geometric(double seen)
        {
            onConsole?.Invoke(string.Format("(SOLNOTEC/Sun) - geometric( {0} )", seen));
            double geo = seen;
            // Refraction depends on the unknown geometric altitude, so eight fixed-point passes
            // settle it; e.g. seen 0 gives about -0.48 after one pass, then a slightly larger
            // correction at that lower altitude.
            for (int i = 0; i < 8; ++i)
                geo = seen - Refract(geo);
            return geo;
        }

        // --- internal helpers ---

        // atmospheric refraction at given altitude (deg). good above ~ -0.575°.
        private static double Refract(double alt_deg)
        {
            // Each band computes arcseconds and divides by 3600 to return degrees: zero above 85°,
            // a tangent series from 5° to 85°, a polynomial in altitude from -0.575° to 5°, and a
            // 1/tan term below that.
            if (alt_deg > 85.0) return 0.0;
            double tan = Tan(alt_deg);
            if (alt_deg > 5.0)
                return (58.1 / tan - 0.07 / (tan * tan * tan) + 0.000086 / Math.Pow(tan, 5.0)) / 3600.0;
            if (alt_deg > -0.575)
                return (1735.0 + alt_deg * (-518.2 + alt_deg * (103.4 + alt_deg * (-12.79 + alt_deg * 0.711)))) / 3600.0;
            return (-20.774 / tan) / 3600.0;
        }

        // find UTC transit minute for given Julian day and longitude
        private static double transit(double julian, double longitude)
        {
            // The first guess is 720 - 4·longitude minutes from UTC midnight (4 minutes per
            // degree); the equation of time there shifts it, and a second evaluation at the
            // shifted minute refines the result.
            sun_position(julian + ((720.0 - (4.0 * longitude)) / 1440.0), out _, out double time_eqtime);
            double solarNoonMin = (720.0 - (4.0 * longitude)) - time_eqtime;
            // refine once
            sun_position(julian + (solarNoonMin / 1440.0), out _, out time_eqtime);
            return (720.0 - (4.0 * longitude)) - time_eqtime;
        }

        // transit/rise/set with JD inline
        private static double transit(double julian, double latitude, double longitude, double altitude, bool sunrise)
        {
            // Seeds the search 360 minutes before noon for a rise or after it for a set.
            return transit(julian, latitude, longitude, altitude, sunrise, transit(julian, longitude) + (sunrise ? -360 : 360));
        }
        private static double transit(double julian, double latitude, double longitude, double altitude, bool sunrise, double angle)
        {
            double offset = angle;
            for (int i = 0; i < 3; ++i)
            {
                sun_position(julian + (offset / 1440.0), out double declination, out double time_eqtime);
                // cosArg is the cosine of the hour angle at which the sun sits at altitude;
                // outside [-1, 1] the sun stays above or below that altitude all day, reported as
                // NaN so TimeFromJulian returns MinValue.
                double cosArg = (Sin(altitude) - (Sin(latitude) * Sin(declination))) / (Cos(latitude) * Cos(declination));
                if (cosArg < -1.0 || cosArg > 1.0)
                    return double.NaN;
                double a = Acos(cosArg);
                // Hour angle a in degrees becomes 4·a minutes before (rise) or after (set) the
                // longitude-based noon, less the equation of time; e.g. a = 90 puts a rise 360
                // minutes before it. Three passes recompute declination at each new estimate.
                offset = 720.0 - (4.0 * (longitude + (sunrise ? a : -a))) - time_eqtime;
            }
            return offset;
        }
        private static void sun_position(double julian, out double decline, out double time_eqtime)
        {
            // t counts Julian centuries from JD 2451545.0; declination comes out in degrees, and
            // the equation of time in minutes, because 720/π turns radians into degrees times four
            // minutes per degree.
            double t = (julian - 2451545.0) / 36525.0;
            double theta = Mod(280.46646 + t * (36000.76983 + t * (0.0003032)), 360.0);
            double m = 357.52911 + t * (35999.05029 - 0.0001537 * t);
            double epsilon = 0.016708634 - t * (0.000042037 + 0.0000001267 * t);
            double C = Sin(m) * (1.914602 - t * (0.004817 + 0.000014 * t)) + Sin(2.0 * m) * (0.019993 - 0.000101 * t) + Sin(3.0 * m) * 0.000289;
            double omega = 125.04 - 1934.136 * t;
            double lambda = theta + C - 0.00569 - 0.00478 * Sin(omega);
            double seconds = 21.448 - t * (46.8150 + t * (0.00059 - t * (0.001813)));
            double epsilon0 = 23.0 + (26.0 + (seconds / 60.0)) / 60.0;
            double epsilon_prime = epsilon0 + 0.00256 * Cos(omega);
            double y = (Tan(epsilon_prime / 2.0) * Tan(epsilon_prime / 2.0));
            decline = (Asin(Sin(epsilon_prime) * Sin(lambda)));
            time_eqtime = (720.0 / Math.PI) * ((y * Sin(2.0 * theta)) - (2.0 * epsilon * Sin(m)) + (4.0 * epsilon * y * Sin(m) * Cos(2 * theta)) - (0.5 * y * y * Sin(4.0 * theta)) - 1.25 * epsilon * epsilon * Sin(2.0 * m));
        }
        private static double julian_day(DateTime date)
        {
            short year = (short)date.Year;
            int month = date.Month;
            // January and February count as months 13 and 14 of the previous year, e.g. a February
            // date uses month 14; b applies the Gregorian century correction.
            if (month <= 2)
            {
                year -= 1;
                month = month + 12;
            }
            double a = Math.Floor(year / 100.0);
            double b = 2.0 - a + Math.Floor(a / 4.0);
            // The result ends in .5, which is the Julian date at 0h UTC of that day.
            return Math.Floor(365.25 * (year + 4716.0)) +
            Math.Floor(30.6001 * (month + 1.0)) +
            date.Day + b - 1524.5;
        }
        private static DateTime TimeFromJulian(double jday, double minutes)
        {
            // NaN or infinity from a failed search becomes DateTime.MinValue, which callers
            // receive as no event.
            if (double.IsNaN(minutes) || double.IsInfinity(minutes))
                return DateTime.MinValue;
            DateTime origin = new DateTime(1858, 11, 17, 0, 0, 0, DateTimeKind.Utc);
            // jday - 2400000.5 is the modified Julian day counted from origin; the minutes are
            // then added as rounded milliseconds, and the result keeps DateTimeKind.Utc.
            DateTime day = origin.AddDays(Math.Round(jday - 2400000.5));
            return day.AddMilliseconds(Math.Round(minutes * 60000.0));
        }
        /// <summary>
        /// Sin, Cos and Tan take degrees and the inverse helpers return degrees, so every formula
        /// above stays in degrees.
        /// </summary>
        private static double Sin(double r)
        {
            return Math.Sin(r * Math.PI / 180);
        }
        private static double Cos(double r)
        {
            return Math.Cos(r * Math.PI / 180);
        }
        private static double Tan(double r)
        {
            return Math.Tan(r * Math.PI / 180);
        }
        private static double Asin(double r)
        {
            return Math.Asin(r) * 180 / Math.PI;
        }
        private static double Acos(double r)
        {
            return Math.Acos(r) * 180 / Math.PI;
        }
        private static double Atan(double r)
        {
            return Math.Atan(r) * 180 / Math.PI;
        }
        private static double Mod(double deg, double mod)
        {
            // Gives a value in [0, mod); e.g. Mod(-30, 360) = -30 - 360·floor(-0.083) = 330. The
            // check below covers rounding that leaves a tiny negative.
            deg -= mod * Math.Floor(deg / mod);
            return deg < 0.0 ? deg + mod : deg;
        }
    } // end SOLNOTECSun
}
