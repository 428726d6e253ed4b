/*
 * Tracks a deadline until which detailed diagnostics are on. The caller passes the current time to
 * every method, so any clock can drive it. The deadline is read and written under one lock.
 */
using System;
using System.Globalization;

namespace SytaFen.Core.Diagnostics
{
    /// <summary>
    /// Privacy-safe diagnostics by default; detailed collection only for a bounded time window.
    /// </summary>
    public sealed class DiagnosticsDetailMode
    {
        private readonly object gate = new object();
        private DateTimeOffset? detailedUntil;

        public void EnableTemporarily(TimeSpan duration, DateTimeOffset now)
        {
            // Each call replaces any earlier deadline, even with a sooner one.
            lock (gate) detailedUntil = now + duration;
        }

        public void Disable()
        {
            lock (gate) detailedUntil = null;
        }

        public bool IsDetailed(DateTimeOffset now)
        {
            // The deadline is exclusive: at exactly detailedUntil the mode is already
            // privacy-safe.
            lock (gate) return detailedUntil.HasValue && now < detailedUntil.Value;
        }

        public string DescribeDestination(DateTimeOffset now)
        {
            lock (gate)
            {
                // Uses the same test as IsDetailed and shows the end time in UTC as HH:mm:ss.
                return detailedUntil.HasValue && now < detailedUntil.Value
                    ? "Output window (detailed diagnostics until " + detailedUntil.Value.UtcDateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " UTC)"
                    : "Output window (privacy-safe diagnostics)";
            }
        }
    }
}
