using System;

namespace SOLNOTEC.SDK.Sun
{
    public class SunElevation
    {
// constructors

        public SunElevation() { }

// getters and setters

        public int    Index   { get; set; } = 0; // starts at 1 so that fb : 0 can mean not used
        public string Name    { get; set; }
        public double Degrees { get; set; } = 0;
    }
}
