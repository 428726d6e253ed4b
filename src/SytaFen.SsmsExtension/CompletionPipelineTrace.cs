/*
 * Keeps a single, lock-guarded record of the most recent completion pass and renders it as one
 * key=value diagnostic line. Each pass gets an increasing event id from BeginNativeTriggerRequest
 * or BeginInitialize, and the Record methods only write into the record when the id they pass
 * still matches it, so late calls from an older pass are dropped without error. A native trigger
 * request leaves a pending marker holding its caret and, optionally, the expected text snapshot.
 * The next BeginInitialize at that same caret and snapshot continues the same event instead of
 * starting a new one. Snapshot copies the live record together with the separately stored
 * post-edit diagnostics, and Format turns that copy into text, printing "not-observed" for
 * anything never recorded.
 */
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Text;
using SytaFen.Core.Scanning;
using SytaFen.Core.Completion;
using System;
using System.Globalization;
using System.Text;

namespace SytaFen.SsmsExtension;

/// <summary>
/// Records completion diagnostics without retaining source text or database metadata.
/// </summary>
internal sealed class CompletionPipelineTrace
{
    /// <summary>
    /// Every read and write of the fields below goes through this lock, including the lambdas that
    /// Update runs while holding it.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// The one live record. Starting with event id 0 means Update never touches it until a Begin
    /// method replaces it.
    /// </summary>
    private MutableSnapshot latest = MutableSnapshot.NotObserved();
    /// <summary>
    /// Post-edit diagnostics are not tied to an event id. They survive across events and are
    /// attached to every Snapshot until RecordPostEdit is called again.
    /// </summary>
    private PostEditDiagnostics postEdit = new();
    /// <summary>
    /// Pre-incremented before use, so the first event gets id 1 and 0 stays free to mean "no event"
    /// and "no pending refresh".
    /// </summary>
    private long nextEventId;
    /// <summary>
    /// Event id of a native trigger request that BeginInitialize may join. A value of 0 means
    /// nothing is pending.
    /// </summary>
    private long pendingNativeRefreshEventId;
    /// <summary>
    /// Caret of the pending native request. BeginInitialize joins the pending event only at this
    /// exact position.
    /// </summary>
    private int pendingNativeRefreshCaret;
    /// <summary>
    /// Weakly held so the trace does not keep a text snapshot alive. If the snapshot has been
    /// collected by the time BeginInitialize runs, the join check fails and a new event starts.
    /// </summary>
    private WeakReference<ITextSnapshot>? pendingNativeSnapshot;

    /// <summary>
    /// Replaces the stored post-edit diagnostics with what value.Copy() returns. Nothing here
    /// depends on the current event id.
    /// </summary>
    internal void RecordPostEdit(PostEditDiagnostics value) { lock (gate) { postEdit = value.Copy(); } }

    /// <summary>
    /// Marks that the completion source ran for this event. RecordPrepared reads this flag when
    /// filling the post-refresh and post-casing fields, and RecordNativeTrigger reads it to decide
    /// whether to keep the stage.
    /// </summary>
    internal void RecordSourceEvaluation(long eventId)
    { Update(eventId, value => value.CompletionSourceReentered = true); }

    internal void RecordPredicate(
        long eventId,
        SqlPredicateOperandState state)
    {
        // PredicateState is not passed to ToImmutable, so Snapshot copies it across by hand.
        Update(eventId, value => value.PredicateState = state);
    }

    internal void RecordVisibleItems(long eventId, int count)
    {
        // Negative counts are stored as 0, so FormatPopupState sees "visible" only for a positive
        // count.
        Update(eventId, value => value.VisibleItems = Math.Max(0, count));
    }

    /// <summary>
    /// Starts a new event for a trigger that the extension itself asked the editor to raise, and
    /// records it as pending for the next BeginInitialize. The trigger reason is Invoke when a
    /// casing edit was applied or the current snapshot is invoked, and Deletion otherwise. For
    /// example, casingEditApplied true gives "Invoke", and all defaults give "Deletion". The
    /// returned id is what later Record calls must pass.
    /// </summary>
    internal long BeginNativeTriggerRequest(
        int caretPosition,
        char insertedCharacter,
        bool casingEditApplied = false,
        int? casingSourceSnapshot = null,
        int? casingFinalSnapshot = null,
        int? preEditSnapshot = null,
        int? postUserSpaceSnapshot = null,
        bool casingEditRequested = false,
        bool executeTargetDetected = false,
        bool invokeCurrentSnapshot = false,
        ITextSnapshot? expectedSnapshot = null)
    {
        lock (gate)
        {
            // Replacing the record, rather than resetting it, clears every field left over from
            // the previous event.
            latest = MutableSnapshot.Create(++nextEventId);
            latest.Stage = "native-trigger-requested";
            latest.TriggerReason = (casingEditApplied || invokeCurrentSnapshot
                ? CompletionTriggerReason.Invoke
                : CompletionTriggerReason.Deletion).ToString();
            latest.TriggerCharacter = DescribeCharacter(insertedCharacter);
            latest.CaretPosition = caretPosition;
            latest.NativeTrigger = "requested";
            latest.NativeSessionState = "none";
            latest.NativeSessionAction = "none";
            // Starts at true here and is never set to false afterwards, so later code can tell
            // this event began as a native refresh request.
            latest.NativeRefreshRequested = true;
            // Reset to false so that only a source run after this request counts as reentry.
            latest.CompletionSourceReentered = false;
            latest.CasingEditApplied = casingEditApplied;
            latest.CasingEditRequested = casingEditRequested;
            latest.CasingSourceSnapshot = casingSourceSnapshot;
            latest.CasingFinalSnapshot = casingFinalSnapshot;
            latest.PreEditSnapshot = preEditSnapshot;
            latest.PostUserSpaceSnapshot = postUserSpaceSnapshot;
            latest.ExecuteTargetDetected = executeTargetDetected;
            // A post-casing trigger counts as requested exactly when a casing edit was applied.
            // Its success stays "no" until RecordNativeTrigger reports the outcome.
            latest.PostCasingTriggerRequested = casingEditApplied;
            latest.PostCasingTriggerSucceeded = false;
            pendingNativeRefreshEventId = latest.EventId;
            pendingNativeRefreshCaret = caretPosition;
            // A null expected snapshot stores no reference, and BeginInitialize then accepts any
            // snapshot at the matching caret.
            pendingNativeSnapshot = expectedSnapshot is null ? null : new WeakReference<ITextSnapshot>(expectedSnapshot);
            return latest.EventId;
        }
    }

    /// <summary>
    /// Returns the event id the completion source should use for the rest of this pass. It joins
    /// the pending native request when that request is still the latest event, has the same caret,
    /// and has the same snapshot instance (or none was given). Otherwise it starts a fresh event.
    /// For example, a request at caret 42 that got id 7 returns 7 here for caret 42 and the same
    /// snapshot, but returns 8 for caret 43.
    /// </summary>
    internal long BeginInitialize(
        CompletionTrigger trigger,
        int caretPosition,
        ITextSnapshot? snapshot = null)
    {
        lock (gate)
        {
            // ReferenceEquals requires the very same snapshot object. An equal-looking later
            // snapshot of the same buffer does not match.
            if (pendingNativeRefreshEventId != 0
                && pendingNativeRefreshEventId == latest.EventId
                && pendingNativeRefreshCaret == caretPosition
                && (pendingNativeSnapshot is null
                    || (pendingNativeSnapshot.TryGetTarget(out var expected)
                        && ReferenceEquals(expected, snapshot))))
            {
                // The pending marker is consumed on a join, so a second BeginInitialize for the
                // same request starts a new event.
                pendingNativeRefreshEventId = 0;
                pendingNativeSnapshot = null;
                latest.Stage = "initialize";
                // On a join, the trigger character recorded by the native request is kept. Only
                // the stage, reason and caret are overwritten.
                latest.TriggerReason = trigger.Reason.ToString();
                latest.CaretPosition = caretPosition;
                return latest.EventId;
            }
            // A failed match also drops the marker, so a later initialize cannot join an outdated
            // request.
            pendingNativeRefreshEventId = 0;
            pendingNativeSnapshot = null;
            latest = MutableSnapshot.Create(++nextEventId);
            latest.Stage = "initialize";
            latest.TriggerReason = trigger.Reason.ToString();
            latest.TriggerCharacter = DescribeCharacter(trigger.Character);
            latest.CaretPosition = caretPosition;
            return latest.EventId;
        }
    }

    /// <summary>
    /// String form of the trigger outcome. Every result passed here is treated as suppressed and
    /// unsuccessful, and the stage becomes "native-trigger-" plus the normalized label.
    /// </summary>
    internal void RecordNativeTrigger(long eventId, string result)
    {
        Update(eventId, value =>
        {
            value.NativeTrigger = NormalizeLabel(result);
            value.NativeSessionAction = "suppressed";
            value.NativeRefreshSucceeded = false;
            if (value.PostCasingTriggerRequested == true) value.PostCasingTriggerSucceeded = false;
            // Because this runs inside Update's lock, clearing the pending id here is guarded.
            // After it, BeginInitialize will not join this event.
            if (pendingNativeRefreshEventId == eventId) pendingNativeRefreshEventId = 0;
            value.Stage = "native-trigger-" + value.NativeTrigger;
        });
    }

    /// <summary>
    /// Maps each enum outcome to a session state, a session action and a refresh-success flag.
    /// Opened, UpdatedSytaFenOwned, Restarted and UpdatedUnowned count as success. AlreadyActive
    /// and ActiveSessionUnavailable keep an unowned session and count as failure. Any other value
    /// counts as suppressed.
    /// </summary>
    internal void RecordNativeTrigger(long eventId, NativeCompletionTriggerResult result)
    {
        Update(eventId, value =>
        {
            // The enum name is normalized, so Restarted is stored as "restarted" and
            // UpdatedSytaFenOwned as "updatedsytafenowned".
            value.NativeTrigger = NormalizeLabel(result.ToString());
            switch (result)
            {
                case NativeCompletionTriggerResult.Opened:
                    value.NativeSessionState = "none"; value.NativeSessionAction = "opened"; value.NativeRefreshSucceeded = true; break;
                case NativeCompletionTriggerResult.UpdatedSytaFenOwned:
                    value.NativeSessionState = "sytafen-owned"; value.NativeSessionAction = "updated"; value.NativeRefreshSucceeded = true; break;
                case NativeCompletionTriggerResult.Restarted:
                    value.NativeSessionState = "previous-dismissed"; value.NativeSessionAction = "controlled-retrigger"; value.NativeRefreshSucceeded = true; break;
                case NativeCompletionTriggerResult.UpdatedUnowned:
                    value.NativeSessionState = "unowned"; value.NativeSessionAction = "updated"; value.NativeRefreshSucceeded = true; value.UnownedSessionPreserved = true; break;
                case NativeCompletionTriggerResult.AlreadyActive:
                case NativeCompletionTriggerResult.ActiveSessionUnavailable:
                    value.NativeSessionState = "unowned"; value.NativeSessionAction = "preserved"; value.NativeRefreshSucceeded = false; value.UnownedSessionPreserved = true; break;
                default:
                    value.NativeSessionState = "none"; value.NativeSessionAction = "suppressed"; value.NativeRefreshSucceeded = false;
                    // Only the suppressed case drops the pending marker. After the other outcomes
                    // a following BeginInitialize can still join this event.
                    if (pendingNativeRefreshEventId == eventId) pendingNativeRefreshEventId = 0; break;
            }
            // Post-casing success simply mirrors refresh success, and only for events that
            // requested a post-casing trigger.
            if (value.PostCasingTriggerRequested == true)
                value.PostCasingTriggerSucceeded = value.NativeRefreshSucceeded;
            // If the completion source already ran during the trigger, the stage it wrote, such as
            // "items-prepared", is kept rather than overwritten by the trigger outcome.
            if (value.CompletionSourceReentered != true)
                value.Stage = "native-trigger-" + value.NativeTrigger;
        });
    }

    /// <summary>
    /// The prefix length starts equal to the token length. RecordPrepared later replaces it with
    /// the prefix length actually used.
    /// </summary>
    internal void RecordToken(long eventId, int tokenStart, int tokenLength)
    { Update(eventId, value => { value.TokenStart = tokenStart; value.TokenLength = tokenLength; value.PrefixLength = tokenLength; value.Stage = "initialized"; }); }

    /// <summary>
    /// Stores the result of preparing completion items. Counts and lengths are clamped to zero or
    /// more, and the optional diagnostics objects fill their field groups only when supplied. A
    /// group left null keeps its earlier values, or "not-observed".
    /// </summary>
    internal void RecordPrepared(
        long eventId,
        SqlStatementContext statementContext,
        bool metadataCompatible,
        int metadataObjectCount,
        int objectSuggestionCount,
        int finalItemCount,
        int applicableSpanLength,
        int prefixLength,
        DatabaseObjectCompletionDiagnostics? objectDiagnostics = null,
        AliasColumnCompletionDiagnostics? columnDiagnostics = null,
        bool parseRecoveryApplied = false)
    {
        Update(eventId, value =>
        {
            value.StatementContext = statementContext.ToString();
            value.IsTableSource = statementContext == SqlStatementContext.TableSource;
            value.MetadataCompatible = metadataCompatible;
            value.MetadataObjectCount = Math.Max(0, metadataObjectCount);
            value.ObjectSuggestionCount = Math.Max(0, objectSuggestionCount);
            value.FinalItemCount = Math.Max(0, finalItemCount);
            value.ApplicableSpanLength = Math.Max(0, applicableSpanLength);
            value.PrefixLength = Math.Max(0, prefixLength);
            value.ParseRecoveryApplied = parseRecoveryApplied;
            // Post-refresh fields are filled only when this event began as a native refresh and
            // the completion source has since run. A direct user-triggered pass leaves them
            // "not-observed".
            if (value.NativeRefreshRequested == true && value.CompletionSourceReentered == true)
            {
                value.PostRefreshContext = statementContext.ToString();
                value.PostRefreshCandidateCount = Math.Max(0, finalItemCount);
            }
            // The same rule applies to the post-casing fields, which are keyed on a
            // casing-triggered request instead.
            if (value.PostCasingTriggerRequested == true && value.CompletionSourceReentered == true)
            {
                value.PostCasingContext = statementContext.ToString();
                value.PostCasingCandidateCount = Math.Max(0, finalItemCount);
            }
            if (objectDiagnostics is not null)
            {
                value.SafeSnapshotAccepted = objectDiagnostics.SafeSnapshotAccepted;
                value.SchemaResolved = objectDiagnostics.SchemaResolved;
                value.MissingSchema = objectDiagnostics.MissingSchema;
                value.SystemAccepted = objectDiagnostics.SystemAccepted;
                value.SystemRejected = objectDiagnostics.SystemRejected;
                value.QualifiedSchemaRejected = objectDiagnostics.QualifiedSchemaRejected;
                value.PrefixMatched = objectDiagnostics.PrefixMatched;
                value.PrefixRejected = objectDiagnostics.PrefixRejected;
                value.KindAccepted = objectDiagnostics.KindAccepted;
                value.KindRejected = objectDiagnostics.KindRejected;
                value.FilterFinalSuggestions = objectDiagnostics.FinalSuggestions;
            }
            if (columnDiagnostics is not null)
            {
                value.IsSelectList = columnDiagnostics.IsSelectListContext;
                value.IsAfterAliasDot = columnDiagnostics.IsAfterAliasDot;
                value.AliasCount = columnDiagnostics.AliasCount;
                // When no alias resolution was attempted, null is stored so the output shows
                // "not-observed" rather than a misleading "no".
                value.AliasResolved = columnDiagnostics.AliasResolutionAttempted
                    ? columnDiagnostics.AliasResolved : null;
                value.VisibleSourceCount = columnDiagnostics.VisibleSourceCount;
                value.ResolvedObjectPresent = columnDiagnostics.HasResolvedObject;
                value.ResolvedObjectCount = columnDiagnostics.ResolvedObjectCount;
                value.LazyColumnRequestsStarted = columnDiagnostics.LazyRequestsStarted;
                value.LazyColumnRequestsCompleted = columnDiagnostics.LazyRequestsCompleted;
                value.LoadedColumnCount = columnDiagnostics.LoadedColumnCount;
                value.ColumnStaleRejected = columnDiagnostics.WasRejectedAsStale;
                value.GeneratedColumnSuggestionCount = columnDiagnostics.GeneratedSuggestionCount;
                value.ColumnSourceDiscoveryMode = columnDiagnostics.SourceDiscoveryMode;
                value.ColumnRejectionReason = columnDiagnostics.RejectionReason;
            }
            // Example: finalItemCount 0 gives stage "no-items", and 12 gives "items-prepared".
            value.Stage = finalItemCount == 0 ? "no-items" : "items-prepared";
        });
    }

    /// <summary>
    /// Sets only the column stale flag and the stage, leaving every count recorded by
    /// RecordPrepared as it was.
    /// </summary>
    internal void RecordColumnStaleRejection(long eventId)
    {
        Update(eventId, value =>
        {
            value.ColumnStaleRejected = true;
            value.Stage = "ui-context-stale";
        });
    }

    /// <summary>
    /// Records why prepared items were discarded as stale, together with the snapshot versions
    /// compared.
    /// </summary>
    internal void RecordContextStale(
        long eventId,
        string reason,
        int sourceSnapshotVersion,
        int? currentSnapshotVersion,
        StaleCompletionDiscardResult? discard)
    {
        Update(eventId, value =>
        {
            value.ContextStaleReason = NormalizeLabel(reason);
            value.SourceSnapshotVersion = sourceSnapshotVersion;
            value.CurrentSnapshotVersion = currentSnapshotVersion;
            // With a null discard result, all five session and dismiss fields become null and
            // print as "not-observed", replacing any earlier values.
            value.CompletionSessionPresent = discard?.SessionWasRegistered;
            value.CompletionSessionActive = discard?.SessionWasActive;
            value.NativeDismissRequested = discard?.DismissRequested;
            value.NativeDismissSucceeded = discard?.DismissSucceeded;
            value.UnownedSessionPreserved = discard?.UnownedSessionPreserved;
            value.Stage = "context-stale";
        });
    }

    internal void RecordRegistered(long eventId)
    {
        // FormatPopupState treats this flag as "items-published" and Format reuses it for
        // logical-generation-published.
        Update(eventId, v => { v.SessionRegistered = true; v.Stage = "session-registered"; });
    }

    /// <summary>
    /// The reason is normalized into the stage. For example, "Committed Item" gives
    /// "session-closed-committeditem".
    /// </summary>
    internal void RecordSessionClosed(long eventId, string reason)
    { Update(eventId, v => { v.SessionDismissed = true; v.Stage = "session-closed-" + NormalizeLabel(reason); }); }

    /// <summary>
    /// Any caller-chosen stage label goes through NormalizeLabel, so empty input becomes "unknown".
    /// </summary>
    internal void RecordStopped(long eventId, string stage)
    { Update(eventId, v => v.Stage = NormalizeLabel(stage)); }

    /// <summary>
    /// Taken under the lock so the copy reflects one consistent moment. PredicateState and
    /// VisibleItems are not among the ToImmutable arguments, so they are assigned on the result
    /// afterwards, along with a copy of the post-edit diagnostics.
    /// </summary>
    internal CompletionPipelineTraceSnapshot Snapshot()
    {
        lock (gate)
        {
            var value = latest.ToImmutable();
            value.PostEdit = postEdit.Copy();
            value.PredicateState = latest.PredicateState;
            value.VisibleItems = latest.VisibleItems;
            return value;
        }
    }

    internal static string Format(CompletionPipelineTraceSnapshot snapshot)
    {
        // Static and lock-free, so it works only on an already captured snapshot and never reads
        // the live record.
        if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));
        // Builds one line with a fixed key order. Several keys repeat a field under a second name:
        // character and typed-character, caret and final-caret, casing-final-snapshot and
        // post-casing-snapshot, both refresh pairs, and session-registered and
        // logical-generation-published. The stored-procedure count appears only when the context
        // string equals the StoredProcedureParameter enum name. The comparison-value flag is
        // "not-observed" when no predicate state was recorded. PostEdit is appended through its
        // own ToString, so its keys come from that type.
        return new StringBuilder()
            .Append("Latest completion pipeline: event=").Append(snapshot.EventId)
            .Append(", physical-input-sequence-id=").Append(snapshot.PostEdit?.InputSequence > 0
                ? snapshot.PostEdit.InputSequence.ToString(CultureInfo.InvariantCulture) : "not-observed")
            .Append(", stage=").Append(snapshot.Stage)
            .Append(", trigger=").Append(snapshot.TriggerReason)
            .Append(", character=").Append(snapshot.TriggerCharacter)
            .Append(", typed-character=").Append(snapshot.TriggerCharacter)
            .Append(", pre-edit-snapshot=").Append(FormatValue(snapshot.PreEditSnapshot))
            .Append(", post-user-space-snapshot=").Append(FormatValue(snapshot.PostUserSpaceSnapshot))
            .Append(", casing-edit-requested=").Append(FormatValue(snapshot.CasingEditRequested))
            .Append(", caret=").Append(FormatValue(snapshot.CaretPosition))
            .Append(", final-caret=").Append(FormatValue(snapshot.CaretPosition))
            .Append(", execute-target-detected=").Append(FormatValue(snapshot.ExecuteTargetDetected))
            .Append(", token-start=").Append(FormatValue(snapshot.TokenStart))
            .Append(", token-length=").Append(FormatValue(snapshot.TokenLength))
            .Append(", context=").Append(snapshot.StatementContext)
            .Append(", table-source=").Append(FormatValue(snapshot.IsTableSource))
            .Append(", metadata-compatible=").Append(FormatValue(snapshot.MetadataCompatible))
            .Append(", metadata-objects=").Append(FormatValue(snapshot.MetadataObjectCount))
            .Append(", safe-snapshot=").Append(FormatValue(snapshot.SafeSnapshotAccepted))
            .Append(", schema-resolved=").Append(FormatValue(snapshot.SchemaResolved))
            .Append(", schema-missing=").Append(FormatValue(snapshot.MissingSchema))
            .Append(", system-accepted=").Append(FormatValue(snapshot.SystemAccepted))
            .Append(", system-rejected=").Append(FormatValue(snapshot.SystemRejected))
            .Append(", qualified-schema-rejected=").Append(FormatValue(snapshot.QualifiedSchemaRejected))
            .Append(", prefix-matched=").Append(FormatValue(snapshot.PrefixMatched))
            .Append(", prefix-rejected=").Append(FormatValue(snapshot.PrefixRejected))
            .Append(", kind-accepted=").Append(FormatValue(snapshot.KindAccepted))
            .Append(", kind-rejected=").Append(FormatValue(snapshot.KindRejected))
            .Append(", filter-final=").Append(FormatValue(snapshot.FilterFinalSuggestions))
            .Append(", projection-list=").Append(FormatValue(snapshot.IsSelectList))
            .Append(", alias-dot=").Append(FormatValue(snapshot.IsAfterAliasDot))
            .Append(", aliases=").Append(FormatValue(snapshot.AliasCount))
            .Append(", alias-resolved=").Append(FormatValue(snapshot.AliasResolved))
            .Append(", visible-sources=").Append(FormatValue(snapshot.VisibleSourceCount))
            .Append(", resolved-object=").Append(FormatValue(snapshot.ResolvedObjectPresent))
            .Append(", resolved-objects=").Append(FormatValue(snapshot.ResolvedObjectCount))
            .Append(", lazy-columns-started=").Append(FormatValue(snapshot.LazyColumnRequestsStarted))
            .Append(", lazy-columns-completed=").Append(FormatValue(snapshot.LazyColumnRequestsCompleted))
            .Append(", columns-loaded=").Append(FormatValue(snapshot.LoadedColumnCount))
            .Append(", column-stale-rejected=").Append(FormatValue(snapshot.ColumnStaleRejected))
            .Append(", column-items=").Append(FormatValue(snapshot.GeneratedColumnSuggestionCount))
            .Append(", source-discovery-mode=").Append(snapshot.ColumnSourceDiscoveryMode)
            .Append(", column-rejection-reason=").Append(snapshot.ColumnRejectionReason)
            .Append(", parse-recovery=").Append(FormatValue(snapshot.ParseRecoveryApplied))
            .Append(", object-items=").Append(FormatValue(snapshot.ObjectSuggestionCount))
            .Append(", final-items=").Append(FormatValue(snapshot.FinalItemCount))
            .Append(", session-registered=").Append(FormatValue(snapshot.SessionRegistered))
            .Append(", session-dismissed=").Append(FormatValue(snapshot.SessionDismissed))
            .Append(", applicable-span-length=").Append(FormatValue(snapshot.ApplicableSpanLength))
            .Append(", prefix-length=").Append(FormatValue(snapshot.PrefixLength))
            .Append(", native-trigger=").Append(snapshot.NativeTrigger)
            .Append(", native-session-state=").Append(snapshot.NativeSessionState)
            .Append(", native-session-action=").Append(snapshot.NativeSessionAction)
            .Append(", open-or-update-requested=").Append(FormatValue(snapshot.NativeRefreshRequested))
            .Append(", open-or-update-completed=").Append(FormatValue(snapshot.NativeRefreshSucceeded))
            .Append(", native-refresh-requested=").Append(FormatValue(snapshot.NativeRefreshRequested))
            .Append(", native-refresh-succeeded=").Append(FormatValue(snapshot.NativeRefreshSucceeded))
            .Append(", completion-source-reentered=").Append(FormatValue(snapshot.CompletionSourceReentered))
            .Append(", logical-generation-published=").Append(FormatValue(snapshot.SessionRegistered))
            .Append(", stored-procedure-candidate-count=")
            .Append(FormatValue(string.Equals(snapshot.StatementContext, SqlStatementContext.StoredProcedureParameter.ToString(), StringComparison.Ordinal) ? snapshot.FinalItemCount : null))
            .Append(", popup-state=").Append(FormatPopupState(snapshot))
            .Append(", candidate-count-after-reentry=").Append(FormatValue(snapshot.CompletionSourceReentered == true ? snapshot.FinalItemCount : null))
            .Append(", predicate-operand-state=").Append(snapshot.PredicateState?.ToString() ?? "not-observed")
            .Append(", comparison-value-auto-columns-suppressed=").Append(FormatValue(snapshot.PredicateState is null ? null : snapshot.PredicateState == SqlPredicateOperandState.ComparisonValue))
            .Append(", ").Append(snapshot.PostEdit)
            .Append(", post-refresh-context=").Append(snapshot.PostRefreshContext)
            .Append(", post-refresh-candidate-count=").Append(FormatValue(snapshot.PostRefreshCandidateCount))
            .Append(", casing-edit-applied=").Append(FormatValue(snapshot.CasingEditApplied))
            .Append(", casing-source-snapshot=").Append(FormatValue(snapshot.CasingSourceSnapshot))
            .Append(", casing-final-snapshot=").Append(FormatValue(snapshot.CasingFinalSnapshot))
            .Append(", post-casing-snapshot=").Append(FormatValue(snapshot.CasingFinalSnapshot))
            .Append(", post-casing-trigger-requested=").Append(FormatValue(snapshot.PostCasingTriggerRequested))
            .Append(", post-casing-trigger-succeeded=").Append(FormatValue(snapshot.PostCasingTriggerSucceeded))
            .Append(", post-casing-context=").Append(snapshot.PostCasingContext)
            .Append(", post-casing-candidate-count=").Append(FormatValue(snapshot.PostCasingCandidateCount))
            .Append(", context-stale-reason=").Append(snapshot.ContextStaleReason)
            .Append(", source-snapshot-version=").Append(FormatValue(snapshot.SourceSnapshotVersion))
            .Append(", current-snapshot-version=").Append(FormatValue(snapshot.CurrentSnapshotVersion))
            .Append(", completion-session-present=").Append(FormatValue(snapshot.CompletionSessionPresent))
            .Append(", completion-session-active=").Append(FormatValue(snapshot.CompletionSessionActive))
            .Append(", native-dismiss-requested=").Append(FormatValue(snapshot.NativeDismissRequested))
            .Append(", native-dismiss-succeeded=").Append(FormatValue(snapshot.NativeDismissSucceeded))
            .Append(", unowned-session-preserved=").Append(FormatValue(snapshot.UnownedSessionPreserved))
            .AppendLine()
            .ToString();
    }

    /// <summary>
    /// Calls with a non-positive id or a null delegate are ignored, and so are calls whose id no
    /// longer matches the latest event. A pass that was superseded therefore cannot overwrite the
    /// newer record.
    /// </summary>
    private void Update(long eventId, Action<MutableSnapshot> update)
    { if (eventId <= 0 || update is null) return; lock (gate) if (latest.EventId == eventId) update(latest); }

    /// <summary>
    /// Reduces a typed character to a category so the trace never holds the character itself. Order
    /// matters: '\0' gives "none", ' ' gives "space" before the general whitespace test, a tab
    /// gives "whitespace", 'a', '7', '_' and '$' give "token", and '.' gives "punctuation".
    /// </summary>
    private static string DescribeCharacter(char character)
    {
        if (character == '\0') return "none";
        if (character == ' ') return "space";
        if (char.IsWhiteSpace(character)) return "whitespace";
        if (char.IsLetterOrDigit(character) || character == '_' || character == '$') return "token";
        return "punctuation";
    }

    /// <summary>
    /// Lowercases the text and keeps only ASCII letters, digits and '-', stopping at 40 kept
    /// characters. For example, "Session Closed_By" becomes "sessionclosedby". Input that is null,
    /// blank, or left with nothing after filtering becomes "unknown".
    /// </summary>
    private static string NormalizeLabel(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "unknown";
        var text = value!;
        var builder = new StringBuilder(Math.Min(text.Length, 40));
        for (var i = 0; i < text.Length && builder.Length < 40; i++)
        {
            var c = char.ToLowerInvariant(text[i]);
            // Non-ASCII letters stay outside these ranges after lowercasing and are dropped, so
            // "É" alone yields "unknown".
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-') builder.Append(c);
        }
        return builder.Length == 0 ? "unknown" : builder.ToString();
    }
    /// <summary>
    /// Invariant culture keeps numbers free of locale-specific characters, and null prints as
    /// "not-observed".
    /// </summary>
    private static string FormatValue(int? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "not-observed";
    /// <summary>
    /// Three-state output: "yes", "no", or "not-observed" when the value was never recorded.
    /// </summary>
    private static string FormatValue(bool? value) => value is null ? "not-observed" : value.Value ? "yes" : "no";

    /// <summary>
    /// Checks are in priority order and the first true one wins. For example, visible items 5 with
    /// no dismissal gives "sytafen-candidates-visible" even when the session was also registered,
    /// while visible items 5 after a dismissal falls through to "items-published" if registered.
    /// </summary>
    private static string FormatPopupState(CompletionPipelineTraceSnapshot snapshot)
    {
        if (snapshot.VisibleItems > 0 && snapshot.SessionDismissed != true) return "sytafen-candidates-visible";
        if (snapshot.SessionRegistered == true) return "items-published";
        if (snapshot.NativeRefreshSucceeded == true) return "api-completed-source-unconfirmed";
        if (snapshot.NativeRefreshRequested == true) return "native-refresh-requested";
        return "not-observed";
    }

    /// <summary>
    /// Mutable working record for one event. Nullable fields and "not-observed" strings mark data
    /// that was never recorded, which Format prints as "not-observed".
    /// </summary>
    private sealed class MutableSnapshot
    {
        /// <summary>
        /// Kept outside ToImmutable's argument list, and copied into the result directly by
        /// Snapshot.
        /// </summary>
        internal SqlPredicateOperandState? PredicateState;
        internal int? VisibleItems;
        internal long EventId;
        /// <summary>
        /// String fields default to "not-observed" instead of null so Format can append them
        /// directly.
        /// </summary>
        internal string Stage = "not-observed", TriggerReason = "not-observed", TriggerCharacter = "not-observed";
        internal int? CaretPosition, TokenStart, TokenLength;
        internal string StatementContext = "not-observed";
        internal bool? IsTableSource, MetadataCompatible;
        internal int? MetadataObjectCount;
        internal bool? SafeSnapshotAccepted;
        internal int? SchemaResolved, MissingSchema, SystemAccepted, SystemRejected;
        internal int? QualifiedSchemaRejected, PrefixMatched, PrefixRejected;
        internal int? KindAccepted, KindRejected, FilterFinalSuggestions;
        internal bool? IsSelectList, IsAfterAliasDot;
        internal int? AliasCount;
        internal bool? AliasResolved;
        internal int? VisibleSourceCount;
        internal bool? ResolvedObjectPresent;
        internal int? ResolvedObjectCount;
        internal int? LazyColumnRequestsStarted;
        internal int? LazyColumnRequestsCompleted;
        internal int? LoadedColumnCount;
        internal bool? ColumnStaleRejected;
        internal int? GeneratedColumnSuggestionCount;
        internal string ColumnSourceDiscoveryMode = "not-observed";
        internal string ColumnRejectionReason = "not-observed";
        internal bool? ParseRecoveryApplied;
        internal int? ObjectSuggestionCount, FinalItemCount;
        internal bool? SessionRegistered, SessionDismissed;
        internal int? ApplicableSpanLength, PrefixLength;
        internal string NativeTrigger = "not-observed", NativeSessionState = "not-observed", NativeSessionAction = "not-observed";
        internal bool? NativeRefreshRequested, NativeRefreshSucceeded, CompletionSourceReentered;
        internal string PostRefreshContext = "not-observed";
        internal int? PostRefreshCandidateCount;
        internal bool? CasingEditApplied, CasingEditRequested; internal int? CasingSourceSnapshot, CasingFinalSnapshot;
        internal int? PreEditSnapshot, PostUserSpaceSnapshot; internal bool? ExecuteTargetDetected;
        internal bool? PostCasingTriggerRequested, PostCasingTriggerSucceeded;
        internal string PostCasingContext = "not-observed"; internal int? PostCasingCandidateCount;
        internal string ContextStaleReason = "not-observed";
        internal int? SourceSnapshotVersion, CurrentSnapshotVersion;
        internal bool? CompletionSessionPresent, CompletionSessionActive;
        internal bool? NativeDismissRequested, NativeDismissSucceeded, UnownedSessionPreserved;
        /// <summary>
        /// Id 0 never matches Update's positive-id check, so this placeholder stays unchanged until
        /// a Begin method replaces it.
        /// </summary>
        internal static MutableSnapshot NotObserved() => Create(0);
        /// <summary>
        /// Every event id starts from this same all-unobserved state. Begin methods then fill in
        /// only what they know.
        /// </summary>
        internal static MutableSnapshot Create(long eventId) => new()
        { EventId = eventId, Stage = "not-observed", TriggerReason = "not-observed",
            TriggerCharacter = "not-observed", StatementContext = "not-observed",
            NativeTrigger = "not-observed", NativeSessionState = "not-observed",
            NativeSessionAction = "not-observed", PostRefreshContext = "not-observed",
            PostCasingContext = "not-observed", ColumnSourceDiscoveryMode = "not-observed",
            ColumnRejectionReason = "not-observed", ContextStaleReason = "not-observed" };
        /// <summary>
        /// Positional arguments must line up with the CompletionPipelineTraceSnapshot constructor's
        /// parameter order. A new field has to be added at the matching position in both places, or
        /// values will land under the wrong key.
        /// </summary>
        internal CompletionPipelineTraceSnapshot ToImmutable() => new(
            EventId, Stage, TriggerReason, TriggerCharacter, CaretPosition, TokenStart, TokenLength,
            StatementContext, IsTableSource, MetadataCompatible, MetadataObjectCount,
            SafeSnapshotAccepted, SchemaResolved, MissingSchema, SystemAccepted, SystemRejected,
            QualifiedSchemaRejected, PrefixMatched, PrefixRejected, KindAccepted, KindRejected,
            FilterFinalSuggestions, IsSelectList, IsAfterAliasDot, AliasCount, AliasResolved,
            VisibleSourceCount, ResolvedObjectPresent, ResolvedObjectCount,
            LazyColumnRequestsStarted, LazyColumnRequestsCompleted,
            LoadedColumnCount, ColumnStaleRejected,
            GeneratedColumnSuggestionCount, ColumnSourceDiscoveryMode,
            ColumnRejectionReason,
            ParseRecoveryApplied,
            ObjectSuggestionCount, FinalItemCount, SessionRegistered, SessionDismissed,
            ApplicableSpanLength, PrefixLength, NativeTrigger, NativeSessionState,
            NativeSessionAction, NativeRefreshRequested, NativeRefreshSucceeded,
            CompletionSourceReentered, PostRefreshContext, PostRefreshCandidateCount,
            CasingEditApplied, CasingSourceSnapshot, CasingFinalSnapshot,
            PostCasingTriggerRequested, PostCasingTriggerSucceeded,
            PostCasingContext, PostCasingCandidateCount, ContextStaleReason,
            SourceSnapshotVersion, CurrentSnapshotVersion, CompletionSessionPresent,
            CompletionSessionActive, NativeDismissRequested, NativeDismissSucceeded,
            UnownedSessionPreserved,
            CasingEditRequested, PreEditSnapshot, PostUserSpaceSnapshot,
            ExecuteTargetDetected);
    }
}
