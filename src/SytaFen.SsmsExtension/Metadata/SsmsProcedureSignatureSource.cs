/*
 * Preloads stored-procedure signatures for a metadata snapshot and serves them from an in-memory
 * store. PreloadAsync collects the snapshot's procedure ids and, under a lock, reuses or starts
 * one shared batch load per connection key. It awaits that batch with the caller's token, then
 * extracts and publishes each matching signature the store does not already hold for the snapshot.
 * Invalidate and Clear bump a generation counter, so a preload whose batch was invalidated while
 * it waited finishes without touching the store. TryGetSignature reads from the store and reports
 * every lookup with a non-null snapshot to the trace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using SytaFen.Core.Metadata;
using SytaFen.Core.Metadata.Caching;
using SytaFen.Core.Procedures;

namespace SytaFen.SsmsExtension.Metadata
{
    /// <summary>
    /// Loads one batch of catalog procedure signatures per connection, extracts them against each
    /// published snapshot and serves warm signatures from the Core signature store.
    /// </summary>
    internal sealed class SsmsProcedureSignatureSource : IProcedureSignatureSource, IProcedureSignaturePreloader
    {
        private readonly MetadataAcquisitionService acquisition;
        private readonly ProcedureSignatureTrace trace;
        private readonly ProcedureSignatureStore store = new ProcedureSignatureStore();
        private readonly ProcedureSignatureExtractor extractor = new ProcedureSignatureExtractor();
        /// <summary>
        /// One batch task per connection key. An entry stays until Invalidate or Clear removes it,
        /// or until a later preload finds it faulted or canceled and replaces it.
        /// </summary>
        private readonly Dictionary<MetadataCacheKey, Task<IReadOnlyList<MetadataProcedureSignature>>> batches =
            new Dictionary<MetadataCacheKey, Task<IReadOnlyList<MetadataProcedureSignature>>>();
        private readonly object gate = new object();
        /// <summary>
        /// Written only under gate, by Invalidate and Clear. A preload compares the value it
        /// captured inside the lock with the value read after its await.
        /// </summary>
        private long generation;

        internal SsmsProcedureSignatureSource(
            MetadataAcquisitionService acquisition,
            ProcedureSignatureTrace trace = null)
        {
            this.acquisition = acquisition ?? throw new ArgumentNullException(nameof(acquisition));
            this.trace = trace ?? DiagnosticsRuntime.ProcedureSignatures;
        }

        public async Task PreloadAsync(
            MetadataConnectionRequest request,
            MetadataSnapshot snapshot,
            CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            // Ids of the snapshot's stored procedures. Only batch entries whose ObjectId is in
            // this set are extracted, so batch rows for objects missing from the snapshot are
            // skipped.
            var procedures = new HashSet<int>(snapshot.Objects
                .Where(item => item.Kind == MetadataObjectKind.StoredProcedure)
                .Select(item => item.Id));
            trace.BeginPreload(request, snapshot, procedures.Count);
            MetadataCacheKey key = MetadataCacheKey.From(request.Connection);
            Task<IReadOnlyList<MetadataProcedureSignature>> batch;
            bool created;
            long started;
            lock (gate)
            {
                // Captured in the same lock that picks the batch, so any Invalidate or Clear that
                // runs later shows up as a changed generation after the await.
                started = generation;
                // A new load starts when no entry exists or the stored task faulted or was
                // canceled. A running or completed task is shared.
                created = !batches.TryGetValue(key, out batch) || batch.IsFaulted || batch.IsCanceled;
                if (created)
                {
                    // One shared load per connection; a waiter's cancellation does not cancel it.
                    batch = Task.Run(() => acquisition.GetProcedureSignaturesAsync(request, CancellationToken.None));
                    batches[key] = batch;
                }
            }

            // A hit means a completed batch was reused. A reused task that is still running counts
            // as neither created nor hit; it is the joined case passed in the next trace call.
            bool hit = !created && batch.Status == TaskStatus.RanToCompletion;
            trace.RecordBatchCache(request, hit, hit ? batch.Result.Count : (int?)null, hit ? started : (long?)null);
            trace.RecordBatchTask(request, created, created, !created && !hit, created, started);
            IReadOnlyList<MetadataProcedureSignature> signatures;
            try
            {
                // WithCancellation only stops this caller's wait. The shared batch keeps running
                // for other waiters and later preloads.
                signatures = await batch.WithCancellation(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                trace.RecordBatchTaskFinished(
                    request, "running", true, false, started, Interlocked.Read(ref generation), "waiter", "BATCH_TASK_CANCELLED", null);
                trace.FailPreload(request, snapshot, "BATCH_TASK_CANCELLED", "cancelled", store.Count);
                throw;
            }

            long completed = Interlocked.Read(ref generation);
            string mismatch = completed == started ? "none" : "BATCH_GENERATION_MISMATCH";
            trace.RecordBatchTaskFinished(request, "completed", false, false, started, completed, "none", mismatch, null);
            // The generation moved during the await, for example after an Invalidate for any
            // connection. The batch result may be outdated, so the method returns normally without
            // publishing anything.
            if (completed != started)
            {
                trace.FailPreload(request, snapshot, mismatch, "faulted", store.Count);
                return;
            }

            trace.RecordBatch(request, snapshot, signatures.Count);
            int extracted = 0;
            int unknown = 0;
            foreach (MetadataProcedureSignature item in signatures.Where(value => procedures.Contains(value.ObjectId)))
            {
                // Checked per item, so signatures published before cancellation stay in the store.
                cancellationToken.ThrowIfCancellationRequested();
                if (store.TryGet(snapshot, item.ObjectId, out _))
                {
                    continue; // Already warm for this snapshot; the definition parse is not repeated.
                }

                ProcedureSignature signature = extractor.Extract(snapshot, item.ObjectId, item.Details, item.Definition);
                store.Publish(signature);
                extracted++;
                if (signature.State == ProcedureSignatureState.Unknown)
                {
                    unknown++;
                }
            }

            trace.RecordExtraction(request, snapshot, extracted, extracted, unknown, store.Count);
            trace.CompletePreload(request, snapshot, store.Count);
        }

        public bool TryGetSignature(MetadataSnapshot snapshot, int objectId, out ProcedureSignature signature)
        {
            bool found = store.TryGet(snapshot, objectId, out signature, out ProcedureSignatureLookupDiagnostics lookup);
            // The store lookup runs even for a null snapshot; only the trace record needs one.
            if (snapshot != null)
            {
                // If the id is not in the snapshot, procedure is null. The schema comparison then
                // never matches, so the traced schema name is null and the stored-procedure flag
                // is false.
                MetadataObject procedure = snapshot.Objects.FirstOrDefault(item => item.Id == objectId);
                trace.RecordLookup(
                    snapshot,
                    objectId,
                    snapshot.Schemas.FirstOrDefault(schema => schema.Id == procedure?.SchemaId)?.Name,
                    procedure?.Kind == MetadataObjectKind.StoredProcedure,
                    lookup,
                    signature,
                    store.Count);
            }

            return found;
        }

        /// <summary>
        /// The generation is bumped even when key is null or has no entry, which discards every
        /// preload in flight, not just this connection's. Returns true only when a batch entry was
        /// removed.
        /// </summary>
        public bool Invalidate(MetadataCacheKey key)
        {
            lock (gate)
            {
                generation++;
                return key != null && batches.Remove(key);
            }
        }

        public bool Remove(string tabId) => store.Remove(tabId);

        /// <summary>
        /// The generation bump and batch clearing happen under gate. The store is cleared after the
        /// lock is released.
        /// </summary>
        public void Clear()
        {
            lock (gate)
            {
                generation++;
                batches.Clear();
            }

            store.Clear();
        }
    }
}
