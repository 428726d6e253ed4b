/*
 * Lists the results an expand-wildcards command run can report.
 */
namespace SytaFen.SsmsExtension.Refactoring;

internal enum ExpandWildcardsCommandOutcome
{
    Changed,
    NoWildcards,
    SyntaxError,
    MetadataUnavailable,
    UnsupportedSource,
    ColumnsUnavailable,
    ApplyFailed,
    Unavailable,
    ReadOnly
}
