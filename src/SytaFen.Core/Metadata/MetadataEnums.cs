namespace SytaFen.Core.Metadata
{
    public enum MetadataObjectKind { Unknown, Table, View, StoredProcedure, ScalarFunction, TableValuedFunction, Trigger, Sequence }

    /// <summary>
    /// Available is the zero value, so a default state reads as Available; the resolver treats only
    /// Unavailable as unusable.
    /// </summary>
    public enum MetadataLoadState { Available, Unavailable }

    public enum MetadataFailureKind
    {
        /// <summary>
        /// None is the zero value, so an unset failure kind means no failure.
        /// </summary>
        None,
        Cancelled,
        Timeout,
        PermissionDenied,
        MalformedResult,
        ConnectionUnavailable,
        DatabaseUnavailable,
        ObjectMissing,
        ProviderFailed
    }

    public enum MetadataObjectReferenceAcquisitionOutcome
    {
        Entered,
        ProviderUnavailable,
        ReturnedNull,
        InvalidResult,
        Succeeded,
        CallerCancelled,
        TimedOut,
        Faulted
    }

    public enum MetadataProcedureSignatureAcquisitionOutcome
    {
        Entered,
        ProviderUnavailable,
        ReturnedNull,
        InvalidResult,
        Succeeded,
        CallerCancelled,
        TimedOut,
        Faulted
    }
}
