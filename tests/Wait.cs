using System;
using System.Threading;

namespace SOLNOTEC.Tests
{
    static class Wait
    {
        /// <summary>
        /// Polls until the condition holds or the seconds pass; returns the condition.
        /// </summary>
        public static bool For(Func<bool> condition, double seconds = 5)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < until) Thread.Sleep(20);
            return condition();
        }
    }
}
