/*
 * Immutable record of the steps taken to find the active SQL editor: which views were found, the
 * content types seen, whether a SQL buffer, language service and connection context were found,
 * and any rejection reason.
 */
namespace SytaFen.SsmsExtension.Metadata;

internal sealed class ActiveSqlEditorTraceSnapshot
{
    /// <summary>
    /// Each flag is a nullable bool, so it holds one of three states (true, false or no value); the
    /// two strings are stored exactly as passed.
    /// </summary>
    internal ActiveSqlEditorTraceSnapshot(
        bool? attempted,
        bool? focusedViewFound,
        bool? lastActiveViewFound,
        string contentTypes,
        bool? sqlSubjectBufferFound,
        bool? sqlLanguageServiceMatch,
        bool? connectionContextCaptured,
        string rejectionReason)
    {
        Attempted = attempted;
        FocusedViewFound = focusedViewFound;
        LastActiveViewFound = lastActiveViewFound;
        ContentTypes = contentTypes;
        SqlSubjectBufferFound = sqlSubjectBufferFound;
        SqlLanguageServiceMatch = sqlLanguageServiceMatch;
        ConnectionContextCaptured = connectionContextCaptured;
        RejectionReason = rejectionReason;
    }

    internal bool? Attempted { get; }
    internal bool? FocusedViewFound { get; }
    internal bool? LastActiveViewFound { get; }
    internal string ContentTypes { get; }
    internal bool? SqlSubjectBufferFound { get; }
    internal bool? SqlLanguageServiceMatch { get; }
    internal bool? ConnectionContextCaptured { get; }
    internal string RejectionReason { get; }
}
