/*
 * Keeps the latest value of each operational measurement for the diagnostics report. Each Record
 * method overwrites its fields under one lock. Snapshot copies every field under that same lock
 * into an immutable DiagnosticMetricsSnapshot, so a report never mixes values from a half-finished
 * update. Fields not recorded yet read as "not-observed", "none" or 0. Free-text inputs pass
 * through DiagnosticTextSanitizer before they are stored.
 */
using System;
using SytaFen.Core.Context;
using SytaFen.Core.Parsing;

namespace SytaFen.Core.Diagnostics
{
    /// <summary>Latest operational observations shown in the diagnostics report.</summary>
    public sealed class DiagnosticMetrics
    {
        /// <summary>
        /// This single lock guards every field below.
        /// </summary>
        private readonly object gate = new object();
        private int cacheContexts;
        private int cacheItems;
        private int metadataLoads;
        private string metadataState = "not-observed";
        private long completionMilliseconds;
        private string parserState = "not-observed";
        private long parserMilliseconds;
        private string compatibilityState = "not-observed";
        private string latestError = "none";

        /// <summary>
        /// The three cache counts are replaced together, so a snapshot always shows values from the
        /// same call.
        /// </summary>
        public void RecordCache(int contexts, int items, int activeLoads)
        {
            lock (gate)
            {
                cacheContexts = contexts;
                cacheItems = items;
                metadataLoads = activeLoads;
            }
        }

        public void RecordMetadata(MetadataAvailability availability)
        {
            // The availability is stored as its enum name.
            lock (gate) metadataState = availability.ToString();
        }

        public void RecordCompletion(TimeSpan elapsed)
        {
            // The cast truncates to whole milliseconds, so 1.9 ms is stored as 1.
            lock (gate) completionMilliseconds = (long)elapsed.TotalMilliseconds;
        }

        public void RecordParser(SqlParseSnapshot snapshot, TimeSpan elapsed)
        {
            lock (gate)
            {
                // A null parse snapshot is recorded as "unavailable", and its elapsed time is
                // still stored.
                parserState = snapshot == null ? "unavailable" : snapshot.State.ToString();
                parserMilliseconds = (long)elapsed.TotalMilliseconds;
            }
        }

        public void RecordCompatibility(string state)
        {
            // Sanitizing turns null or empty text into an empty string and bounds its length.
            lock (gate) compatibilityState = DiagnosticTextSanitizer.Sanitize(state);
        }

        public void RecordError(string error)
        {
            // Only the latest error is kept. Each call replaces the previous one.
            lock (gate) latestError = DiagnosticTextSanitizer.Sanitize(error);
        }

        public DiagnosticMetricsSnapshot Snapshot()
        {
            lock (gate)
            {
                return new DiagnosticMetricsSnapshot(
                    cacheContexts,
                    cacheItems,
                    metadataLoads,
                    metadataState,
                    completionMilliseconds,
                    parserState,
                    parserMilliseconds,
                    compatibilityState,
                    latestError);
            }
        }
    }

    /// <summary>
    /// Immutable copy of the metrics. Its constructor is internal, so only DiagnosticMetrics
    /// creates it.
    /// </summary>
    public sealed class DiagnosticMetricsSnapshot
    {
        internal DiagnosticMetricsSnapshot(
            int cacheContexts,
            int cacheItems,
            int metadataLoads,
            string metadataState,
            long completionMilliseconds,
            string parserState,
            long parserMilliseconds,
            string compatibilityState,
            string latestError)
        {
            CacheContexts = cacheContexts;
            CacheItems = cacheItems;
            MetadataLoads = metadataLoads;
            MetadataState = metadataState;
            CompletionMilliseconds = completionMilliseconds;
            ParserState = parserState;
            ParserMilliseconds = parserMilliseconds;
            CompatibilityState = compatibilityState;
            LatestError = latestError;
        }

        public int CacheContexts { get; }
        public int CacheItems { get; }
        public int MetadataLoads { get; }
        public string MetadataState { get; }
        public long CompletionMilliseconds { get; }
        public string ParserState { get; }
        public long ParserMilliseconds { get; }
        public string CompatibilityState { get; }
        public string LatestError { get; }
    }
}
