/*
 * Holds one immutable record of a single completion-pipeline event: an event id and stage name
 * plus many optional measurements covering trigger and caret positions, metadata filtering counts,
 * alias and column resolution, native session handling, casing edits and snapshot versions. The
 * constructor copies each argument into a get-only property of the same name without validation.
 * Three properties (PostEdit, PredicateState, VisibleItems) stay settable and can be filled in
 * after construction. Every nullable member uses null to mean no value was supplied for this
 * event.
 */
namespace SytaFen.SsmsExtension;

using SytaFen.Core.Scanning;

/// <summary>
/// Only the constructor writes the get-only members, so apart from the three settable properties a
/// snapshot does not change once created.
/// </summary>
internal sealed class CompletionPipelineTraceSnapshot
{
    /// <summary>
    /// Every parameter is positional, and long runs of neighbours share a type (int? and bool?), so
    /// swapping two adjacent arguments still compiles; named arguments keep call sites checkable.
    /// The last four parameters, casingEditRequested through executeTargetDetected, come after the
    /// dismiss and snapshot-version values even though their properties are declared next to
    /// CasingEditApplied. Any new parameter must therefore be matched by position, not by property
    /// order.
    /// </summary>
    internal CompletionPipelineTraceSnapshot(
        long eventId,
        string stage,
        string triggerReason,
        string triggerCharacter,
        int? caretPosition,
        int? tokenStart,
        int? tokenLength,
        string statementContext,
        bool? isTableSource,
        bool? metadataCompatible,
        int? metadataObjectCount,
        bool? safeSnapshotAccepted,
        int? schemaResolved,
        int? missingSchema,
        int? systemAccepted,
        int? systemRejected,
        int? qualifiedSchemaRejected,
        int? prefixMatched,
        int? prefixRejected,
        int? kindAccepted,
        int? kindRejected,
        int? filterFinalSuggestions,
        bool? isSelectList,
        bool? isAfterAliasDot,
        int? aliasCount,
        bool? aliasResolved,
        int? visibleSourceCount,
        bool? resolvedObjectPresent,
        int? resolvedObjectCount,
        int? lazyColumnRequestsStarted,
        int? lazyColumnRequestsCompleted,
        int? loadedColumnCount,
        bool? columnStaleRejected,
        int? generatedColumnSuggestionCount,
        string columnSourceDiscoveryMode,
        string columnRejectionReason,
        bool? parseRecoveryApplied,
        int? objectSuggestionCount,
        int? finalItemCount,
        bool? sessionRegistered,
        bool? sessionDismissed,
        int? applicableSpanLength,
        int? prefixLength,
        string nativeTrigger,
        string nativeSessionState,
        string nativeSessionAction,
        bool? nativeRefreshRequested,
        bool? nativeRefreshSucceeded,
        bool? completionSourceReentered,
        string postRefreshContext,
        int? postRefreshCandidateCount,
        bool? casingEditApplied,
        int? casingSourceSnapshot,
        int? casingFinalSnapshot,
        bool? postCasingTriggerRequested,
        bool? postCasingTriggerSucceeded,
        string postCasingContext,
        int? postCasingCandidateCount,
        string contextStaleReason,
        int? sourceSnapshotVersion,
        int? currentSnapshotVersion,
        bool? completionSessionPresent,
        bool? completionSessionActive,
        bool? nativeDismissRequested,
        bool? nativeDismissSucceeded,
        bool? unownedSessionPreserved,
        bool? casingEditRequested,
        int? preEditSnapshot,
        int? postUserSpaceSnapshot,
        bool? executeTargetDetected
    )
    {
        // Values are stored exactly as given; string arguments are not checked, so Stage,
        // TriggerReason and the other strings may be null and readers must allow for that.
        this.EventId = eventId;
        this.Stage = stage;
        this.TriggerReason = triggerReason;
        this.TriggerCharacter = triggerCharacter;
        this.CaretPosition = caretPosition;
        this.TokenStart = tokenStart;
        this.TokenLength = tokenLength;
        this.StatementContext = statementContext;
        this.IsTableSource = isTableSource;
        this.MetadataCompatible = metadataCompatible;
        this.MetadataObjectCount = metadataObjectCount;
        this.SafeSnapshotAccepted = safeSnapshotAccepted;
        this.SchemaResolved = schemaResolved;
        this.MissingSchema = missingSchema;
        this.SystemAccepted = systemAccepted;
        this.SystemRejected = systemRejected;
        this.QualifiedSchemaRejected = qualifiedSchemaRejected;
        this.PrefixMatched = prefixMatched;
        this.PrefixRejected = prefixRejected;
        this.KindAccepted = kindAccepted;
        this.KindRejected = kindRejected;
        this.FilterFinalSuggestions = filterFinalSuggestions;
        this.IsSelectList = isSelectList;
        this.IsAfterAliasDot = isAfterAliasDot;
        this.AliasCount = aliasCount;
        this.AliasResolved = aliasResolved;
        this.VisibleSourceCount = visibleSourceCount;
        this.ResolvedObjectPresent = resolvedObjectPresent;
        this.ResolvedObjectCount = resolvedObjectCount;
        this.LazyColumnRequestsStarted = lazyColumnRequestsStarted;
        this.LazyColumnRequestsCompleted = lazyColumnRequestsCompleted;
        this.LoadedColumnCount = loadedColumnCount;
        this.ColumnStaleRejected = columnStaleRejected;
        this.GeneratedColumnSuggestionCount = generatedColumnSuggestionCount;
        this.ColumnSourceDiscoveryMode = columnSourceDiscoveryMode;
        this.ColumnRejectionReason = columnRejectionReason;
        this.ParseRecoveryApplied = parseRecoveryApplied;
        this.ObjectSuggestionCount = objectSuggestionCount;
        this.FinalItemCount = finalItemCount;
        this.SessionRegistered = sessionRegistered;
        this.SessionDismissed = sessionDismissed;
        this.ApplicableSpanLength = applicableSpanLength;
        this.PrefixLength = prefixLength;
        this.NativeTrigger = nativeTrigger;
        this.NativeSessionState = nativeSessionState;
        this.NativeSessionAction = nativeSessionAction;
        this.NativeRefreshRequested = nativeRefreshRequested;
        this.NativeRefreshSucceeded = nativeRefreshSucceeded;
        this.CompletionSourceReentered = completionSourceReentered;
        this.PostRefreshContext = postRefreshContext;
        this.PostRefreshCandidateCount = postRefreshCandidateCount;
        this.CasingEditApplied = casingEditApplied;
        this.CasingSourceSnapshot = casingSourceSnapshot;
        this.CasingFinalSnapshot = casingFinalSnapshot;
        this.PostCasingTriggerRequested = postCasingTriggerRequested;
        this.PostCasingTriggerSucceeded = postCasingTriggerSucceeded;
        this.PostCasingContext = postCasingContext;
        this.PostCasingCandidateCount = postCasingCandidateCount;
        this.ContextStaleReason = contextStaleReason;
        this.SourceSnapshotVersion = sourceSnapshotVersion;
        this.CurrentSnapshotVersion = currentSnapshotVersion;
        this.CompletionSessionPresent = completionSessionPresent;
        this.CompletionSessionActive = completionSessionActive;
        this.NativeDismissRequested = nativeDismissRequested;
        this.NativeDismissSucceeded = nativeDismissSucceeded;
        this.UnownedSessionPreserved = unownedSessionPreserved;
        this.CasingEditRequested = casingEditRequested;
        this.PreEditSnapshot = preEditSnapshot;
        this.PostUserSpaceSnapshot = postUserSpaceSnapshot;
        this.ExecuteTargetDetected = executeTargetDetected;
    }

    /// <summary>
    /// This property and the next two have setters, unlike the constructor-set members, so code
    /// holding the snapshot can attach them later; they are the only members that can change after
    /// construction.
    /// </summary>
    internal PostEditDiagnostics PostEdit { get; set; }

    /// <summary>
    /// Stays null unless a caller assigns predicate operand state from the Core scanning types.
    /// </summary>
    internal SqlPredicateOperandState? PredicateState { get; set; }

    /// <summary>
    /// Stays null until a caller sets it, and is independent of FinalItemCount, which is fixed at
    /// construction.
    /// </summary>
    internal int? VisibleItems { get; set; }

    /// <summary>
    /// EventId is the only non-nullable numeric member, so every snapshot carries an id while each
    /// other measurement may be absent.
    /// </summary>
    internal long EventId { get; }
    internal string Stage { get; }
    internal string TriggerReason { get; }
    internal string TriggerCharacter { get; }
    internal int? CaretPosition { get; }
    internal int? TokenStart { get; }
    internal int? TokenLength { get; }
    internal string StatementContext { get; }
    internal bool? IsTableSource { get; }
    internal bool? MetadataCompatible { get; }
    internal int? MetadataObjectCount { get; }
    internal bool? SafeSnapshotAccepted { get; }
    /// <summary>
    /// These members hold integers, not booleans, even where the name reads like a flag
    /// (SchemaResolved, SystemAccepted); null still means not supplied.
    /// </summary>
    internal int? SchemaResolved { get; }
    internal int? MissingSchema { get; }
    internal int? SystemAccepted { get; }
    internal int? SystemRejected { get; }
    internal int? QualifiedSchemaRejected { get; }
    internal int? PrefixMatched { get; }
    internal int? PrefixRejected { get; }
    internal int? KindAccepted { get; }
    internal int? KindRejected { get; }
    internal int? FilterFinalSuggestions { get; }
    internal bool? IsSelectList { get; }
    internal bool? IsAfterAliasDot { get; }
    internal int? AliasCount { get; }
    internal bool? AliasResolved { get; }
    internal int? VisibleSourceCount { get; }
    internal bool? ResolvedObjectPresent { get; }
    internal int? ResolvedObjectCount { get; }
    /// <summary>
    /// Started and completed are stored separately; the class does not require completed to be at
    /// most started.
    /// </summary>
    internal int? LazyColumnRequestsStarted { get; }
    internal int? LazyColumnRequestsCompleted { get; }
    internal int? LoadedColumnCount { get; }
    internal bool? ColumnStaleRejected { get; }
    internal int? GeneratedColumnSuggestionCount { get; }
    internal string ColumnSourceDiscoveryMode { get; }
    internal string ColumnRejectionReason { get; }
    internal bool? ParseRecoveryApplied { get; }
    internal int? ObjectSuggestionCount { get; }
    internal int? FinalItemCount { get; }
    internal bool? SessionRegistered { get; }
    internal bool? SessionDismissed { get; }
    internal int? ApplicableSpanLength { get; }
    internal int? PrefixLength { get; }
    internal string NativeTrigger { get; }
    internal string NativeSessionState { get; }
    internal string NativeSessionAction { get; }
    internal bool? NativeRefreshRequested { get; }
    internal bool? NativeRefreshSucceeded { get; }
    internal bool? CompletionSourceReentered { get; }
    internal string PostRefreshContext { get; }
    internal int? PostRefreshCandidateCount { get; }
    internal bool? CasingEditApplied { get; }
    /// <summary>
    /// CasingEditRequested, PreEditSnapshot, PostUserSpaceSnapshot and ExecuteTargetDetected are
    /// declared here but are filled from the last four constructor parameters.
    /// </summary>
    internal bool? CasingEditRequested { get; }
    internal int? CasingSourceSnapshot { get; }
    internal int? CasingFinalSnapshot { get; }
    internal int? PreEditSnapshot { get; }
    internal int? PostUserSpaceSnapshot { get; }
    internal bool? ExecuteTargetDetected { get; }
    internal bool? PostCasingTriggerRequested { get; }
    internal bool? PostCasingTriggerSucceeded { get; }
    internal string PostCasingContext { get; }
    internal int? PostCasingCandidateCount { get; }
    internal string ContextStaleReason { get; }
    /// <summary>
    /// Source and current snapshot versions are kept side by side without comparison here, so any
    /// staleness decision belongs to the code that reads them.
    /// </summary>
    internal int? SourceSnapshotVersion { get; }
    internal int? CurrentSnapshotVersion { get; }
    internal bool? CompletionSessionPresent { get; }
    internal bool? CompletionSessionActive { get; }
    internal bool? NativeDismissRequested { get; }
    internal bool? NativeDismissSucceeded { get; }
    internal bool? UnownedSessionPreserved { get; }
}
