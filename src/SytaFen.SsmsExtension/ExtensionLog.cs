/*
 * Records extension exceptions as one-line entries: UTC timestamp, sanitized feature tag,
 * exception type name and HRESULT, with no message or stack text. Each entry replaces the latest
 * error and is passed to the shared error metric and to a pluggable writer that discards entries
 * by default. One lock orders these steps and guards the writer swap.
 */
namespace SytaFen.SsmsExtension
{
    using System;
    using System.Globalization;
    using SytaFen.Core.Diagnostics;

    internal static class ExtensionLog
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Reads "none" until the first Record call.
        /// </summary>
        private static string latestError = "none";
        private static readonly Action<string> IgnoreEntry = _ => { };
        private static Action<string> appendEntry = IgnoreEntry;

        internal static string LatestError
        {
            get
            {
                lock (SyncRoot)
                {
                    return latestError;
                }
            }
        }

        internal static void Record(string feature, Exception exception)
        {
            // Diagnostics must never turn a null subject or any other logging
            // defect into completion, metadata, or host failure.
            try
            {
                // Example: an exception whose HResult is -2147467259 ends the entry with
                // HRESULT=0x80004005. A null exception gives "unknown exception" and 0x00000000.
                string entry = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:O} | {1} | {2} | HRESULT=0x{3:X8}",
                    DateTimeOffset.UtcNow,
                    SanitizeFeature(feature),
                    exception?.GetType().FullName ?? "unknown exception",
                    exception?.HResult ?? 0);
                // The lock applies the three updates as one step across threads. Any exception,
                // including one from the writer, is swallowed by the surrounding catch.
                lock (SyncRoot)
                {
                    latestError = entry;
                    DiagnosticsRuntime.Metrics.RecordError(entry);
                    appendEntry(entry);
                }
            }
            catch
            {
            }
        }

        internal static void SetAppendEntryForTests(Action<string> writer)
        {
            lock (SyncRoot)
            {
                // A null writer restores the discarding default.
                appendEntry = writer ?? IgnoreEntry;
            }
        }

        private static string SanitizeFeature(string feature)
        {
            return string.IsNullOrWhiteSpace(feature)
                ? "unknown-feature"
                : DiagnosticTextSanitizer.Sanitize(feature);
        }
    }
}
