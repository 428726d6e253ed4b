/*
 * Keeps a diagnostic trace of the most recent procedure-signature preload and lookup as one
 * mutable entry guarded by a lock. BeginPreload, and RecordLookup when the snapshot differs,
 * replace that entry with a fresh one keyed to a context stamp and snapshot version. The Record*,
 * CompletePreload and FailPreload calls then fill in fields only while their request or snapshot
 * still matches that entry, so reports from an older preload are dropped. Generic failure stages
 * such as "none" and "BATCH_ACQUISITION" are overwritten by more specific ones, while a specific
 * stage mostly persists. Snapshot copies the entry into an immutable record, and Format renders it
 * as two text lines with "not-observed" for every unset value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using SytaFen.Core.Context;
using SytaFen.Core.Diagnostics;
using SytaFen.Core.Metadata;
using SytaFen.Core.Procedures;

namespace SytaFen.SsmsExtension.Metadata;

/// <summary>
/// Implements both metadata observer interfaces so acquisition code can report timeouts and
/// acquisition outcomes into the same trace that the preload pipeline writes to directly.
/// </summary>
internal sealed class ProcedureSignatureTrace : IMetadataProcedureSignatureAcquisitionObserver,
    IMetadataProcedureSignatureTimeoutObserver
{
    /// <summary>
    /// Guards every read and write of latest, so fields from concurrent reports are never
    /// interleaved within one update.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Receives the timeout configuration, which is not stored in latest; a new instance is created
    /// when the constructor gets none.
    /// </summary>
    private readonly ProcedureQueryTrace queryTrace;
    /// <summary>
    /// Starts as an empty entry whose ContextStamp is null, so Update and both Matches overloads
    /// reject every report until BeginPreload or RecordLookup creates a real entry.
    /// </summary>
    private MutableSnapshot latest = new();

    internal ProcedureSignatureTrace(ProcedureQueryTrace queryTrace = null)
    {
        this.queryTrace = queryTrace ?? new ProcedureQueryTrace();
    }

    public void RecordProcedureSignatureTimeoutConfigured(
        MetadataConnectionRequest request,
        TimeSpan timeout,
        System.Threading.CancellationToken providerToken,
        System.Threading.CancellationToken callerToken)
    {
        // Only forwards to the query trace and touches no shared state here, so no lock is taken.
        queryTrace.Begin(request, timeout, providerToken, callerToken);
    }

    /// <summary>
    /// Discards whatever entry was current and starts a new one. The stage is set to
    /// "BATCH_ACQUISITION" as a provisional value that later reports either clear to "none" or
    /// replace with a more specific stage.
    /// </summary>
    internal void BeginPreload(
        MetadataConnectionRequest request,
        MetadataSnapshot snapshot,
        int visibleProcedureCount)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));

        lock (gate)
        {
            // Create seeds the stage with "PRELOAD_NOT_STARTED", which is overridden a few lines
            // below because the preload has now started.
            latest = MutableSnapshot.Create(request, snapshot);
            latest.PreloadStarted = true;
            latest.PreloadFinished = false;
            latest.PreloadOutcome = "running";
            latest.VisibleProcedureCount = visibleProcedureCount;
            latest.FailureStage = "BATCH_ACQUISITION";
        }
    }

    internal void RecordBatch(MetadataConnectionRequest request, MetadataSnapshot snapshot, int batchCount)
    {
        lock (gate)
        {
            // Unlike Update, this checks the snapshot version as well as the context stamp, so a
            // batch count from an earlier snapshot of the same tab is ignored.
            if (!latest.Matches(request, snapshot)) return;
            latest.BatchCount = batchCount;
        }
    }

    internal void RecordBatchCache(
        MetadataConnectionRequest request,
        bool hit,
        int? cachedBatchCount,
        long? cachedBatchGeneration)
    {
        // Goes through Update, so a null request or a request whose context stamp differs from the
        // current entry is silently ignored.
        Update(request, value =>
        {
            value.BatchCacheHit = hit;
            value.CachedBatchCount = cachedBatchCount;
            value.CachedBatchGeneration = cachedBatchGeneration;
        });
    }

    internal void RecordBatchTask(
        MetadataConnectionRequest request,
        bool keyCreated,
        bool newTask,
        bool reusedTask,
        bool underlyingLoadStarted,
        long generationAtStart)
    {
        Update(request, value =>
        {
            value.BatchKeyCreated = keyCreated;
            value.NewBatchTask = newTask;
            value.ExistingBatchTaskReused = reusedTask;
            value.UnderlyingLoadStarted = underlyingLoadStarted;
            // Provisional status; RecordBatchTaskFinished later replaces it with the normalised
            // final status.
            value.UnderlyingLoadStatus = underlyingLoadStarted ? "running" : "not-started";
            value.GenerationAtStart = generationAtStart;
        });
    }

    internal void RecordBatchTaskFinished(
        MetadataConnectionRequest request,
        string status,
        bool waiterCancelled,
        bool underlyingCancelled,
        long generationAtStart,
        long generationAtCompletion,
        string cancellationSource,
        string failureStage,
        Exception exception)
    {
        Update(request, value =>
        {
            // Unrecognised statuses become "not-observed" rather than being stored verbatim.
            value.UnderlyingLoadStatus = NormalizeStatus(status);
            value.WaiterCancelled = waiterCancelled;
            // The cancelled flag is sticky: once an earlier report, such as a timeout, set it to
            // true, a later finish reporting false does not clear it.
            value.UnderlyingLoadCancelled = (value.UnderlyingLoadCancelled == true) || underlyingCancelled;
            value.GenerationAtStart = generationAtStart;
            value.GenerationAtCompletion = generationAtCompletion;
            value.GenerationMatched = generationAtStart == generationAtCompletion;
            // A "none" source is written only when nothing was recorded yet, so it cannot erase an
            // earlier "waiter" or "underlying". Any other value overwrites, including an
            // unrecognised one, which normalises to "none".
            if (!string.Equals(cancellationSource, "none", StringComparison.Ordinal) ||
                value.CancellationSource is null)
            {
                value.CancellationSource = NormalizeCancellationSource(cancellationSource);
            }

            // A present exception overwrites earlier exception details, and the HResult is printed
            // as eight hex digits, e.g. -2146233088 becomes "0x80131500". Without an exception,
            // "none" is filled in only if nothing was recorded before.
            var unwrapped = Unwrap(exception);
            if (unwrapped is not null)
            {
                value.ExceptionType = unwrapped.GetType().FullName;
                value.HResult = "0x" + unwrapped.HResult
                    .ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (value.ExceptionType is null)
            {
                value.ExceptionType = "none";
                value.HResult = "none";
            }

            // A non-blank stage other than "none" is stored as given, without normalisation.
            // Otherwise only the provisional "BATCH_ACQUISITION" is cleared to "none", and a
            // specific stage already recorded is kept.
            if (!string.IsNullOrWhiteSpace(failureStage) &&
                failureStage != "none")
            {
                value.FailureStage = failureStage;
            }
            else if (string.Equals(value.FailureStage, "BATCH_ACQUISITION", StringComparison.Ordinal))
            {
                value.FailureStage = "none";
            }
        });
    }

    internal void RecordAcquisitionEntered(MetadataConnectionRequest request)
    {
        Update(request, value => value.AcquisitionCallEntered = true);
    }

    /// <summary>
    /// Called through the observer interface. The Entered outcome only raises the entered flag and
    /// returns before any exception or stage handling.
    /// </summary>
    public void RecordProcedureSignatureAcquisition(
        MetadataConnectionRequest request,
        MetadataProcedureSignatureAcquisitionOutcome outcome,
        int? resultCount,
        Exception exception)
    {
        Update(request, value =>
        {
            if (outcome == MetadataProcedureSignatureAcquisitionOutcome.Entered)
            {
                value.AcquisitionCallEntered = true;
                return;
            }

            var unwrapped = Unwrap(exception);
            // Here only the first exception is kept, whereas RecordBatchTaskFinished and
            // RecordSignatureFailure overwrite earlier exception details.
            if (unwrapped is not null && value.ExceptionType is null)
            {
                value.ExceptionType = unwrapped.GetType().FullName;
                value.HResult = "0x" + unwrapped.HResult
                    .ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
            }

            // True when a stage other than blank, "none" or the provisional "BATCH_ACQUISITION" is
            // already recorded, for example "READ_ROWS" from RecordSignatureFailure. Most outcomes
            // below then leave that stage alone.
            var hasMoreSpecificFailure = !string.IsNullOrWhiteSpace(value.FailureStage) &&
                                         !string.Equals(value.FailureStage, "none", StringComparison.Ordinal) &&
                                         !string.Equals(value.FailureStage, "BATCH_ACQUISITION", StringComparison.Ordinal);
            switch (outcome)
            {
                case MetadataProcedureSignatureAcquisitionOutcome.Succeeded:
                    if (!hasMoreSpecificFailure)
                    {
                        value.FailureStage = "none";
                    }

                    break;
                // A timeout overrides even a specific stage and also marks the underlying load as
                // cancelled from the underlying side.
                case MetadataProcedureSignatureAcquisitionOutcome.TimedOut:
                    value.FailureStage = "ACQUISITION_TIMEOUT";
                    value.UnderlyingLoadCancelled = true;
                    value.CancellationSource = "underlying";
                    break;
                case MetadataProcedureSignatureAcquisitionOutcome.ReturnedNull:
                case MetadataProcedureSignatureAcquisitionOutcome.InvalidResult:
                    if (!hasMoreSpecificFailure)
                    {
                        value.FailureStage = "ACQUISITION_RESULT_VALIDATION";
                    }
                    break;
                // The waiter cancellation source is recorded only together with the stage, so it
                // is skipped when a more specific failure is already present.
                case MetadataProcedureSignatureAcquisitionOutcome.CallerCancelled:
                    if (!hasMoreSpecificFailure)
                    {
                        value.FailureStage = "BATCH_TASK_CANCELLED";
                        value.CancellationSource = "waiter";
                    }
                    break;
                case MetadataProcedureSignatureAcquisitionOutcome.Faulted:
                    if (!hasMoreSpecificFailure)
                    {
                        value.FailureStage = "BATCH_TASK_FAULTED";
                    }
                    break;
            }
        });
    }

    internal void RecordMetadataSession(MetadataConnectionRequest request, bool opened)
    {
        Update(request, value => value.MetadataSessionOpen = opened);
    }

    internal void RecordDatabaseMatch(MetadataConnectionRequest request, bool matched)
    {
        Update(request, value => value.ActualDatabaseMatched = matched);
    }

    internal void RecordSignatureQueryExecuted(MetadataConnectionRequest request, bool executed, int? rowCount = null)
    {
        Update(request, value =>
        {
            value.SignatureQueryExecuted = executed;
            if (rowCount.HasValue)
            {
                // Negative row counts are clamped to zero; a null count leaves any earlier count
                // unchanged.
                value.SignatureQueryRowCount = Math.Max(0, rowCount.Value);
            }
        });
    }

    internal void RecordSignatureMapping(
        MetadataConnectionRequest request,
        int procedureObjectCount,
        int mappedSignatureRecordCount,
        IEnumerable<int> objectIds)
    {
        Update(request, value =>
        {
            value.ProcedureObjectCount = Math.Max(0, procedureObjectCount);
            value.MappedSignatureRecordCount = Math.Max(0, mappedSignatureRecordCount);
            // Replaces any earlier set. A null sequence gives an empty set and duplicate ids
            // collapse. RecordLookup later tests the looked-up object id against this set.
            value.MappedObjectIds = new HashSet<int>(objectIds ?? []);
        });
    }

    /// <summary>
    /// Unlike the other recorders, this always overwrites the exception type, HResult and
    /// cancellation source, so a null exception resets them to "none".
    /// </summary>
    internal void RecordSignatureFailure(
        MetadataConnectionRequest request,
        string failureStage,
        Exception exception,
        string cancellationSource = "none")
    {
        Update(request, value =>
        {
            var unwrapped = Unwrap(exception);
            // A null stage is treated as "BATCH_TASK_FAULTED", and any unrecognised stage
            // normalises to "BATCH_ACQUISITION".
            var normalizedStage = NormalizeStage(failureStage ?? "BATCH_TASK_FAULTED");
            if (ShouldReplaceFailureStage(value.FailureStage, normalizedStage))
            {
                value.FailureStage = normalizedStage;
            }

            value.ExceptionType = unwrapped is null ? "none" : unwrapped.GetType().FullName;
            value.HResult = unwrapped is null
                ? "none"
                : "0x" + unwrapped.HResult
                    .ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
            // Because the parameter defaults to "none", a call without a source also resets any
            // source recorded earlier.
            value.CancellationSource = NormalizeCancellationSource(cancellationSource);
            if (string.Equals(cancellationSource, "underlying", StringComparison.Ordinal))
            {
                value.UnderlyingLoadCancelled = true;
            }
        });
    }

    /// <summary>
    /// Generic current stages are always replaced. A specific stage is replaced by any next stage
    /// except "QUERY_EXECUTE". For example, current "READ_ROWS" with next "QUERY_EXECUTE" keeps
    /// "READ_ROWS", while current "QUERY_EXECUTE" with next "READ_ROWS" becomes "READ_ROWS".
    /// </summary>
    private static bool ShouldReplaceFailureStage(string currentStage, string nextStage)
    {
        if (string.IsNullOrWhiteSpace(currentStage) ||
            string.Equals(currentStage, "none", StringComparison.Ordinal) ||
            string.Equals(currentStage, "BATCH_ACQUISITION", StringComparison.Ordinal))
        {
            return true;
        }

        return !string.Equals(nextStage, "QUERY_EXECUTE", StringComparison.Ordinal);
    }

    internal void RecordExtraction(
        MetadataConnectionRequest request,
        MetadataSnapshot snapshot,
        int extractedCount,
        int publishedCount,
        int unknownCount,
        int storeCount)
    {
        // Counts are stored as passed, without clamping, and only when both the context stamp and
        // the snapshot version match.
        lock (gate)
        {
            if (!latest.Matches(request, snapshot)) return;
            latest.ExtractedCount = extractedCount;
            latest.PublishedCount = publishedCount;
            latest.UnknownCount = unknownCount;
            latest.StoreCount = storeCount;
        }
    }

    /// <summary>
    /// Derives the final preload outcome from the counts and stage recorded so far, so it must run
    /// after RecordBatch and RecordExtraction to see their values.
    /// </summary>
    internal void CompletePreload(
        MetadataConnectionRequest request,
        MetadataSnapshot snapshot,
        int storeCount)
    {
        lock (gate)
        {
            if (!latest.Matches(request, snapshot)) return;

            latest.PreloadFinished = true;
            latest.StoreCount = storeCount;
            // A null or zero batch count means nothing was loaded. The outcome is "faulted" when
            // the stage is a fault stage and "no-data" otherwise, and the stage itself is left
            // unchanged. The provisional "BATCH_ACQUISITION" counts as a fault stage, so an
            // uncleared stage reports "faulted".
            if (latest.BatchCount.GetValueOrDefault() == 0)
            {
                latest.PreloadOutcome = IsFaultStage(latest.FailureStage)
                    ? "faulted"
                    : "no-data";
                return;
            }

            latest.PreloadOutcome = "success";
            // For example, batch count 5 with unknown count 3 and published count 0 gives outcome
            // "success" with stage "SIGNATURE_UNKNOWN". A null unknown count fails the comparison,
            // so the stage becomes "none".
            if (latest.UnknownCount > 0 && latest.PublishedCount.GetValueOrDefault() == 0)
            {
                latest.FailureStage = "SIGNATURE_UNKNOWN";
                return;
            }

            latest.FailureStage = "none";
        }
    }

    internal void FailPreload(
        MetadataConnectionRequest request,
        MetadataSnapshot snapshot,
        string failureStage,
        string outcome,
        int storeCount)
    {
        lock (gate)
        {
            if (!latest.Matches(request, snapshot)) return;

            latest.PreloadFinished = true;
            // Any outcome other than exactly "cancelled" is recorded as "faulted".
            latest.PreloadOutcome = outcome == "cancelled" ? "cancelled" : "faulted";
            latest.StoreCount = storeCount;
            // The given stage, after normalisation, is written only when the current stage is
            // generic, so a specific stage reported earlier survives the failure.
            if (string.IsNullOrWhiteSpace(latest.FailureStage) ||
                string.Equals(latest.FailureStage, "none", StringComparison.Ordinal) ||
                string.Equals(latest.FailureStage, "BATCH_ACQUISITION", StringComparison.Ordinal))
            {
                latest.FailureStage = NormalizeStage(failureStage);
            }
        }
    }

    /// <summary>
    /// Takes no request and does not use Update. An entry is matched by the snapshot's context
    /// stamp and version, and otherwise a fresh entry is started from the snapshot, with preload
    /// flags unset.
    /// </summary>
    internal void RecordLookup(
        MetadataSnapshot snapshot,
        int objectId,
        string schemaName,
        bool procedureVisible,
        ProcedureSignatureLookupDiagnostics lookup,
        ProcedureSignature signature,
        int storeCount)
    {
        if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));
        if (lookup is null) throw new ArgumentNullException(nameof(lookup));

        lock (gate)
        {
            if (!latest.Matches(snapshot)) latest = MutableSnapshot.Create(snapshot);
            latest.ObjectId = objectId;
            latest.SchemaName = schemaName ?? string.Empty;
            latest.ProcedureVisible = procedureVisible;
            latest.LookupKeyPresent = lookup.KeyPresent;
            // Null when no mapping was recorded on this entry, because a null set short-circuits
            // the Contains call.
            latest.BatchContainsObjectId = latest.MappedObjectIds?.Contains(objectId);
            latest.TabIdMatched = lookup.TabIdMatched;
            latest.StoredSnapshotVersion = lookup.StoredSnapshotVersion;
            latest.RequestedSnapshotVersion = lookup.RequestedSnapshotVersion;
            latest.StoredConnectionVersion = lookup.StoredConnectionVersion;
            latest.RequestedConnectionVersion = lookup.RequestedConnectionVersion;
            latest.ConnectionVersionMatched = lookup.ConnectionVersionMatched;
            latest.StoreCount = storeCount;
            // The enum name is stored as text, and the "Unknown" comparison further down depends
            // on that exact member name.
            latest.SignatureState = signature is null ? "not-found" : signature.State.ToString();
            latest.LookupRejectionReason = lookup.State.ToString();
            // The stage is chosen in priority order: available or version mismatches first, then
            // preload progress, then an unknown signature. "STORE_LOOKUP" is used only when the
            // stage was "none". For example, a rejected lookup after a clean finished preload with
            // a found, known signature yields "STORE_LOOKUP", while any earlier specific stage is
            // left in place.
            if (lookup.State == ProcedureSignatureLookupState.Available)
            {
                latest.FailureStage = "none";
            }
            else if (lookup.State == ProcedureSignatureLookupState.SnapshotVersionMismatch)
            {
                latest.FailureStage = "SNAPSHOT_VERSION_MISMATCH";
            }
            else if (lookup.State == ProcedureSignatureLookupState.ConnectionVersionMismatch)
            {
                latest.FailureStage = "CONNECTION_VERSION_MISMATCH";
            }
            else if (latest.PreloadStarted != true)
            {
                latest.FailureStage = "PRELOAD_NOT_STARTED";
            }
            else if (latest.PreloadFinished != true)
            {
                latest.FailureStage = "BATCH_ACQUISITION";
            }
            else if (string.Equals(latest.SignatureState, "Unknown", StringComparison.Ordinal))
            {
                latest.FailureStage = "SIGNATURE_UNKNOWN";
            }
            else if (string.Equals(latest.FailureStage, "none", StringComparison.Ordinal))
            {
                latest.FailureStage = "STORE_LOOKUP";
            }
        }
    }

    internal ProcedureSignatureTraceSnapshot Snapshot()
    {
        // Copies under the lock so callers can format the result without holding the gate.
        lock (gate) return latest.ToImmutable();
    }

    /// <summary>
    /// Static and lock-free: it works only on an immutable snapshot. The field order and labels are
    /// fixed, with preload fields on the first line and lookup fields on the second.
    /// </summary>
    internal static string Format(ProcedureSignatureTraceSnapshot snapshot)
    {
        if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));

        var builder = new StringBuilder();
        builder.Append("Latest procedure preload: ");
        builder.Append("preload-started=").Append(FormatValue(snapshot.PreloadStarted));
        builder.Append(", preload-finished=").Append(FormatValue(snapshot.PreloadFinished));
        builder.Append(", preload-outcome=").Append(FormatText(snapshot.PreloadOutcome));
        builder.Append(", visible-procedures=").Append(FormatValue(snapshot.VisibleProcedureCount));
        builder.Append(", batch-cache-hit=").Append(FormatValue(snapshot.BatchCacheHit));
        builder.Append(", cached-batch-count=").Append(FormatValue(snapshot.CachedBatchCount));
        builder.Append(", cached-batch-generation=").Append(FormatValue(snapshot.CachedBatchGeneration));
        builder.Append(", batch-key-created=").Append(FormatValue(snapshot.BatchKeyCreated));
        builder.Append(", batch-task-created=").Append(FormatValue(snapshot.NewBatchTask));
        builder.Append(", batch-task-reused=").Append(FormatValue(snapshot.ExistingBatchTaskReused));
        builder.Append(", underlying-load-started=").Append(FormatValue(snapshot.UnderlyingLoadStarted));
        builder.Append(", underlying-task-status=")
            .Append(FormatText(snapshot.UnderlyingLoadStatus));
        builder.Append(", waiter-cancelled=").Append(FormatValue(snapshot.WaiterCancelled));
        builder.Append(", underlying-cancelled=").Append(FormatValue(snapshot.UnderlyingLoadCancelled));
        builder.Append(", acquisition-entered=")
            .Append(FormatValue(snapshot.AcquisitionCallEntered));
        builder.Append(", session-open=").Append(FormatValue(snapshot.MetadataSessionOpen));
        builder.Append(", database-match=").Append(FormatValue(snapshot.ActualDatabaseMatched));
        builder.Append(", signature-query-executed=")
            .Append(FormatValue(snapshot.SignatureQueryExecuted));
        builder.Append(", query-rows=").Append(FormatValue(snapshot.SignatureQueryRowCount));
        builder.Append(", procedure-object-count=")
            .Append(FormatValue(snapshot.ProcedureObjectCount));
        builder.Append(", mapped-signatures=")
            .Append(FormatValue(snapshot.MappedSignatureRecordCount));
        builder.Append(", batch-count=").Append(FormatValue(snapshot.BatchCount));
        builder.Append(", extracted=").Append(FormatValue(snapshot.ExtractedCount));
        builder.Append(", published=").Append(FormatValue(snapshot.PublishedCount));
        builder.Append(", store-count=").Append(FormatValue(snapshot.StoreCount));
        builder.Append(", generation-start=").Append(FormatValue(snapshot.GenerationAtStart));
        builder.Append(", generation-complete=").Append(FormatValue(snapshot.GenerationAtCompletion));
        builder.Append(", generation-match=").Append(FormatValue(snapshot.GenerationMatched));
        builder.Append(", exception-type=").Append(FormatText(snapshot.ExceptionType));
        builder.Append(", hresult=").Append(FormatText(snapshot.HResult));
        builder.Append(", cancellation-source=").Append(FormatText(snapshot.CancellationSource));
        builder.Append(", failure-stage=").Append(FormatText(snapshot.FailureStage));
        builder.AppendLine();
        builder.Append("Latest procedure signature lookup: ");
        builder.Append("object-id=").Append(FormatValue(snapshot.ObjectId));
        builder.Append(", schema=").Append(FormatText(snapshot.SchemaName));
        builder.Append(", procedure-visible=").Append(FormatValue(snapshot.ProcedureVisible));
        builder.Append(", tab-id-match=").Append(FormatValue(snapshot.TabIdMatched));
        builder.Append(", lookup-key-present=").Append(FormatValue(snapshot.LookupKeyPresent));
        builder.Append(", batch-contains-object-id=")
            .Append(FormatValue(snapshot.BatchContainsObjectId));
        builder.Append(", stored-snapshot-version=")
            .Append(FormatValue(snapshot.StoredSnapshotVersion));
        builder.Append(", requested-snapshot-version=")
            .Append(FormatValue(snapshot.RequestedSnapshotVersion));
        builder.Append(", stored-connection-version=")
            .Append(FormatValue(snapshot.StoredConnectionVersion));
        builder.Append(", requested-connection-version=")
            .Append(FormatValue(snapshot.RequestedConnectionVersion));
        builder.Append(", connection-version-match=")
            .Append(FormatValue(snapshot.ConnectionVersionMatched));
        builder.Append(", signature-state=").Append(FormatText(snapshot.SignatureState));
        builder.Append(", lookup-rejection=").Append(FormatText(snapshot.LookupRejectionReason));
        builder.AppendLine();
        return builder.ToString();
    }

    /// <summary>
    /// A narrower list than NormalizeStage accepts: "BATCH_GENERATION_MISMATCH", "EXTRACTION" and
    /// "PUBLISH" are absent, so a zero-batch preload with one of those stages reports "no-data".
    /// </summary>
    private static bool IsFaultStage(string stage)
    {
        return stage is "BATCH_ACQUISITION" or "SESSION_OPEN" or "COMMAND_CREATE" or "QUERY_EXECUTE" or
            "READ_ROWS" or "MAP_SIGNATURE_ROWS" or "BATCH_TASK_FAULTED" or "BATCH_TASK_CANCELLED" or "ACQUISITION_RESULT_VALIDATION" or
            "ACQUISITION_TIMEOUT";
    }

    /// <summary>
    /// Null arguments are ignored rather than rejected.
    /// </summary>
    private void Update(MetadataConnectionRequest request, Action<MutableSnapshot> update)
    {
        if (request is null || update is null) return;

        lock (gate)
        {
            // Only the context stamp is compared, not the snapshot version, so a report for the
            // same stamp applies to whichever preload entry is current.
            if (latest.ContextStamp is null || !latest.ContextStamp.Equals(request.ContextStamp)) return;
            update(latest);
        }
    }

    /// <summary>
    /// For example, "succeeded" is not in the accepted set and becomes "not-observed".
    /// </summary>
    private static string NormalizeStatus(string status)
    {
        return status is "running" or "completed" or "cancelled" or "faulted"
            ? status
            : "not-observed";
    }

    /// <summary>
    /// Any unrecognised or null source collapses to "none".
    /// </summary>
    private static string NormalizeCancellationSource(string source)
    {
        return source is "waiter" or "underlying" or "shutdown" or "none"
            ? source
            : "none";
    }

    /// <summary>
    /// Peels nested TargetInvocationException wrappers. A wrapper with a null inner exception is
    /// returned as is, and a null input returns null.
    /// </summary>
    private static Exception Unwrap(Exception exception)
    {
        while (exception is TargetInvocationException { InnerException: not null } target)
            exception = target.InnerException;
        return exception;
    }

    /// <summary>
    /// Null or unrecognised stages become "BATCH_ACQUISITION". Stages set directly elsewhere, such
    /// as "SIGNATURE_UNKNOWN" or "PRELOAD_NOT_STARTED", are not accepted here.
    /// </summary>
    private static string NormalizeStage(string stage)
    {
        return stage is "BATCH_ACQUISITION" or "SESSION_OPEN" or "COMMAND_CREATE" or "QUERY_EXECUTE" or
            "READ_ROWS" or "MAP_SIGNATURE_ROWS" or "BATCH_TASK_FAULTED" or "BATCH_GENERATION_MISMATCH" or
            "BATCH_TASK_CANCELLED" or "ACQUISITION_RESULT_VALIDATION" or "ACQUISITION_TIMEOUT" or
            "EXTRACTION" or "PUBLISH"
            ? stage
            : "BATCH_ACQUISITION";
    }

    private static string FormatText(string value)
    {
        // Non-null text is passed through the diagnostic sanitizer before it is appended.
        return value is null
            ? "not-observed"
            : DiagnosticTextSanitizer.Sanitize(value);
    }

    private static string FormatValue(int? value)
    {
        // Invariant culture keeps digits free of locale-specific grouping or symbols.
        return value is null ? "not-observed" : value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string FormatValue(long? value)
    {
        return value is null ? "not-observed" : value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string FormatValue(bool? value)
    {
        // Booleans render as "yes" or "no", and an unset value as "not-observed".
        return value is null ? "not-observed" : value.Value ? "yes" : "no";
    }

    /// <summary>
    /// Nullable fields let the trace tell "never reported" apart from false or zero, and Format
    /// prints the unset case as "not-observed".
    /// </summary>
    private sealed class MutableSnapshot
    {
        internal string TabId;
        internal EditorContextStamp ContextStamp;
        internal long ConnectionVersion;
        internal long SnapshotVersion;
        internal int? ObjectId;
        internal string SchemaName;
        internal bool? ProcedureVisible;
        internal bool? TabIdMatched;
        internal bool? PreloadStarted;
        internal bool? PreloadFinished;
        internal string PreloadOutcome;
        internal int? VisibleProcedureCount;
        internal bool? BatchCacheHit;
        internal int? CachedBatchCount;
        internal long? CachedBatchGeneration;
        internal bool? BatchKeyCreated;
        internal bool? NewBatchTask;
        internal bool? ExistingBatchTaskReused;
        internal bool? UnderlyingLoadStarted;
        internal string UnderlyingLoadStatus;
        internal bool? WaiterCancelled;
        internal bool? UnderlyingLoadCancelled;
        internal bool? AcquisitionCallEntered;
        internal bool? MetadataSessionOpen;
        internal bool? ActualDatabaseMatched;
        internal bool? SignatureQueryExecuted;
        internal int? SignatureQueryRowCount;
        internal int? ProcedureObjectCount;
        internal int? MappedSignatureRecordCount;
        internal int? BatchCount;
        internal int? ExtractedCount;
        internal int? PublishedCount;
        internal int? UnknownCount;
        internal int? StoreCount;
        internal bool? LookupKeyPresent;
        internal bool? BatchContainsObjectId;
        internal HashSet<int> MappedObjectIds;
        internal long? StoredSnapshotVersion;
        internal long? RequestedSnapshotVersion;
        internal long? StoredConnectionVersion;
        internal long? RequestedConnectionVersion;
        internal bool? ConnectionVersionMatched;
        internal long? GenerationAtStart;
        internal long? GenerationAtCompletion;
        internal bool? GenerationMatched;
        internal string ExceptionType;
        internal string HResult;
        internal string CancellationSource;
        internal string SignatureState;
        internal string LookupRejectionReason;
        internal string FailureStage;

        /// <summary>
        /// Both requested versions are seeded from the current stamp and snapshot, while the stored
        /// versions stay null until a lookup reports them.
        /// </summary>
        internal static MutableSnapshot Create(
            MetadataConnectionRequest request,
            MetadataSnapshot snapshot)
        {
            return new MutableSnapshot
            {
                TabId = request.ContextStamp.TabId,
                ContextStamp = request.ContextStamp,
                ConnectionVersion = request.ContextStamp.ConnectionVersion,
                SnapshotVersion = snapshot.Version,
                RequestedSnapshotVersion = snapshot.Version,
                RequestedConnectionVersion = request.ContextStamp.ConnectionVersion,
                FailureStage = "PRELOAD_NOT_STARTED"
            };
        }

        /// <summary>
        /// Same seeding as the request overload, but the context stamp is taken from the snapshot
        /// itself, for lookups that arrive without a request.
        /// </summary>
        internal static MutableSnapshot Create(MetadataSnapshot snapshot)
        {
            return new MutableSnapshot
            {
                TabId = snapshot.ContextStamp.TabId,
                ContextStamp = snapshot.ContextStamp,
                ConnectionVersion = snapshot.ContextStamp.ConnectionVersion,
                SnapshotVersion = snapshot.Version,
                RequestedSnapshotVersion = snapshot.Version,
                RequestedConnectionVersion = snapshot.ContextStamp.ConnectionVersion,
                FailureStage = "PRELOAD_NOT_STARTED"
            };
        }

        internal bool Matches(MetadataConnectionRequest request, MetadataSnapshot snapshot)
        {
            // The initial empty entry has a null stamp and so never matches, which stops reports
            // from landing before any entry exists.
            return ContextStamp is not null &&
                   ContextStamp.Equals(request.ContextStamp) &&
                   SnapshotVersion == snapshot.Version;
        }

        internal bool Matches(MetadataSnapshot snapshot)
        {
            return ContextStamp is not null &&
                   ContextStamp.Equals(snapshot.ContextStamp) &&
                   SnapshotVersion == snapshot.Version;
        }

        /// <summary>
        /// Arguments are positional and must follow the record's constructor order; swapping two
        /// adjacent values of the same type would still compile but mislabel the formatted output.
        /// </summary>
        internal ProcedureSignatureTraceSnapshot ToImmutable()
        {
            return new ProcedureSignatureTraceSnapshot(
                ObjectId,
                SchemaName,
                ProcedureVisible,
                TabIdMatched,
                PreloadStarted,
                PreloadFinished,
                PreloadOutcome,
                VisibleProcedureCount,
                BatchCacheHit,
                CachedBatchCount,
                CachedBatchGeneration,
                BatchKeyCreated,
                NewBatchTask,
                ExistingBatchTaskReused,
                UnderlyingLoadStarted,
                UnderlyingLoadStatus,
                WaiterCancelled,
                UnderlyingLoadCancelled,
                AcquisitionCallEntered,
                MetadataSessionOpen,
                ActualDatabaseMatched,
                SignatureQueryExecuted,
                SignatureQueryRowCount,
                ProcedureObjectCount,
                MappedSignatureRecordCount,
                BatchCount,
                ExtractedCount,
                PublishedCount,
                StoreCount,
                LookupKeyPresent,
                BatchContainsObjectId,
                StoredSnapshotVersion,
                RequestedSnapshotVersion,
                StoredConnectionVersion,
                RequestedConnectionVersion,
                ConnectionVersionMatched,
                GenerationAtStart,
                GenerationAtCompletion,
                GenerationMatched,
                ExceptionType,
                HResult,
                CancellationSource,
                SignatureState,
                LookupRejectionReason,
                FailureStage);
        }
    }
}
