namespace SytaFen.SsmsExtension.Navigation
{
    /// <summary>
    /// Safe copy of the latest reference-discovery attempt. Object
    /// names, filesystem paths, SQL text, and exception messages are omitted.
    /// </summary>
    internal sealed class ObjectReferenceTraceSnapshot
    {
        internal bool TargetResolved { get; set; }
        internal int TargetObjectId { get; set; }
        internal bool AcquisitionStarted { get; set; }
        internal bool QueryExecuted { get; set; }
        internal int RowsRead { get; set; }
        internal int UniqueReferenceCount { get; set; }
        internal bool AcquisitionSucceeded { get; set; }
        internal long ElapsedMilliseconds { get; set; }
        /// <summary>
        /// Labels default to "none", the same placeholder the navigation trace uses for an absent
        /// value.
        /// </summary>
        internal string FailureStage { get; set; } = "none";
        internal int HResult { get; set; }
        internal string ExceptionType { get; set; } = "none";
    }
}
