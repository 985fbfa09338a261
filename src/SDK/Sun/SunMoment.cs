/*
 * Holds one scheduled sun event: event id, display name and occurrence time, defaulting to
 * DateTime.MinValue.
 */
using System;

namespace SOLNOTEC.SDK.Sun
{
    public class SunMoment
    {
// constructors

        public SunMoment() { }

// getters and setters

        public string   Event  { get; set; }
        public string   Name   { get; set; }
        public DateTime Occurs { get; set; } = DateTime.MinValue;
    }
}
