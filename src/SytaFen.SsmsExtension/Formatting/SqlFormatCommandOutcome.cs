/*
 * Results a format command reports: a change, no change, or why nothing was applied.
 */
namespace SytaFen.SsmsExtension.Formatting
{
    internal enum SqlFormatCommandOutcome
    {
        Changed,
        Unchanged,
        Unavailable,
        ReadOnly,
        NoSelection,
        SyntaxError,
        ApplyFailed
    }
}
