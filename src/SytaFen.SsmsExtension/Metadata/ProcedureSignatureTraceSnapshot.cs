/*
 * Holds one immutable trace record of how a procedure-signature lookup went. It keeps nullable
 * flags, counts, versions and text fields that the caller fills in. The class itself computes,
 * validates and derives nothing. Each value is exactly what was passed to the constructor, so a
 * null in any field only means the caller supplied none. Paired values such as requested and
 * stored versions sit side by side, and comparing them is left to the code that reads the
 * snapshot.
 */
namespace SytaFen.SsmsExtension.Metadata
{
    internal sealed class ProcedureSignatureTraceSnapshot
    {
        /// <summary>
        /// Every parameter is optional in value, but all of them are positional and many share a
        /// type. Swapping two bool? or two long? arguments compiles cleanly and silently mislabels
        /// the trace. Changes here must keep argument order and assignment order in step.
        /// </summary>
        internal ProcedureSignatureTraceSnapshot(
            int? objectId, string schemaName, bool? procedureVisible,
            bool? tabIdMatched, bool? preloadStarted, bool? preloadFinished,
            string preloadOutcome, int? visibleProcedureCount,
            bool? batchCacheHit, int? cachedBatchCount, long? cachedBatchGeneration,
            bool? batchKeyCreated, bool? newBatchTask, bool? existingBatchTaskReused,
            bool? underlyingLoadStarted, string underlyingLoadStatus,
            bool? waiterCancelled, bool? underlyingLoadCancelled,
            bool? acquisitionCallEntered, bool? metadataSessionOpen,
            bool? actualDatabaseMatched, bool? signatureQueryExecuted,
            int? signatureQueryRowCount, int? procedureObjectCount,
            int? mappedSignatureRecordCount, int? batchCount,
            int? extractedCount, int? publishedCount, int? storeCount,
            bool? lookupKeyPresent, bool? batchContainsObjectId,
            long? storedSnapshotVersion, long? requestedSnapshotVersion,
            long? storedConnectionVersion, long? requestedConnectionVersion,
            bool? connectionVersionMatched, long? generationAtStart,
            long? generationAtCompletion, bool? generationMatched,
            string exceptionType, string hResult, string cancellationSource,
            string signatureState, string lookupRejectionReason,
            string failureStage)
        {
            // Assignments are grouped several to a line. Each property is set exactly once here
            // and cannot change afterward, because the properties are get-only.
            ObjectId = objectId; SchemaName = schemaName; ProcedureVisible = procedureVisible;
            TabIdMatched = tabIdMatched; PreloadStarted = preloadStarted; PreloadFinished = preloadFinished;
            PreloadOutcome = preloadOutcome;
            VisibleProcedureCount = visibleProcedureCount; BatchCacheHit = batchCacheHit;
            CachedBatchCount = cachedBatchCount;
            CachedBatchGeneration = cachedBatchGeneration; BatchKeyCreated = batchKeyCreated; NewBatchTask = newBatchTask;
            ExistingBatchTaskReused = existingBatchTaskReused; UnderlyingLoadStarted = underlyingLoadStarted;
            UnderlyingLoadStatus = underlyingLoadStatus;
            WaiterCancelled = waiterCancelled; UnderlyingLoadCancelled = underlyingLoadCancelled;
            AcquisitionCallEntered = acquisitionCallEntered; MetadataSessionOpen = metadataSessionOpen;
            ActualDatabaseMatched = actualDatabaseMatched; SignatureQueryExecuted = signatureQueryExecuted;
            SignatureQueryRowCount = signatureQueryRowCount;
            ProcedureObjectCount = procedureObjectCount;
            MappedSignatureRecordCount = mappedSignatureRecordCount; BatchCount = batchCount;
            ExtractedCount = extractedCount; PublishedCount = publishedCount; StoreCount = storeCount;
            LookupKeyPresent = lookupKeyPresent; BatchContainsObjectId = batchContainsObjectId;
            // Stored and requested versions are kept as separate values and are not compared here.
            StoredSnapshotVersion = storedSnapshotVersion; RequestedSnapshotVersion = requestedSnapshotVersion;
            StoredConnectionVersion = storedConnectionVersion; RequestedConnectionVersion = requestedConnectionVersion;
            // ConnectionVersionMatched is taken as given. It is not derived from the two
            // connection versions above, so it can disagree with them if the caller passes
            // inconsistent values.
            ConnectionVersionMatched = connectionVersionMatched;
            GenerationAtStart = generationAtStart; GenerationAtCompletion = generationAtCompletion;
            // GenerationMatched is likewise passed in rather than computed from GenerationAtStart
            // and GenerationAtCompletion. HResult is held as a string, so its formatting is
            // whatever the caller chose.
            GenerationMatched = generationMatched; ExceptionType = exceptionType; HResult = hResult;
            CancellationSource = cancellationSource; SignatureState = signatureState;
            LookupRejectionReason = lookupRejectionReason; FailureStage = failureStage;
        }

        /// <summary>
        /// Get-only auto-properties make the snapshot safe to hand between threads once built,
        /// since no member can be reassigned.
        /// </summary>
        internal int? ObjectId { get; } internal string SchemaName { get; }
        internal bool? ProcedureVisible { get; } internal bool? TabIdMatched { get; }
        internal bool? PreloadStarted { get; } internal bool? PreloadFinished { get; }
        internal string PreloadOutcome { get; }
        internal int? VisibleProcedureCount { get; } internal bool? BatchCacheHit { get; }
        internal int? CachedBatchCount { get; } internal long? CachedBatchGeneration { get; }
        internal bool? BatchKeyCreated { get; } internal bool? NewBatchTask { get; }
        internal bool? ExistingBatchTaskReused { get; } internal bool? UnderlyingLoadStarted { get; }
        internal string UnderlyingLoadStatus { get; }
        internal bool? WaiterCancelled { get; } internal bool? UnderlyingLoadCancelled { get; }
        internal bool? AcquisitionCallEntered { get; } internal bool? MetadataSessionOpen { get; }
        internal bool? ActualDatabaseMatched { get; } internal bool? SignatureQueryExecuted { get; }
        internal int? SignatureQueryRowCount { get; } internal int? ProcedureObjectCount { get; }
        internal int? MappedSignatureRecordCount { get; } internal int? BatchCount { get; }
        internal int? ExtractedCount { get; } internal int? PublishedCount { get; } internal int? StoreCount { get; }
        internal bool? LookupKeyPresent { get; } internal bool? BatchContainsObjectId { get; }
        /// <summary>
        /// Versions and generations use long?, while counts use int?. A new field must pick the
        /// width that matches its source.
        /// </summary>
        internal long? StoredSnapshotVersion { get; } internal long? RequestedSnapshotVersion { get; }
        internal long? StoredConnectionVersion { get; } internal long? RequestedConnectionVersion { get; }
        internal bool? ConnectionVersionMatched { get; } internal long? GenerationAtStart { get; }
        internal long? GenerationAtCompletion { get; } internal bool? GenerationMatched { get; }
        internal string ExceptionType { get; } internal string HResult { get; }
        internal string CancellationSource { get; } internal string SignatureState { get; }
        internal string LookupRejectionReason { get; } internal string FailureStage { get; }
    }
}
