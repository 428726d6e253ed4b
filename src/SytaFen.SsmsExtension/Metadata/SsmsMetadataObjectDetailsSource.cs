/*
 * Serves object-detail requests for an editor context. It checks the arguments, starts column and
 * detail diagnostics, and accepts the context stamp against the registry. Acceptance uses either
 * the current or the captured context, depending on a constructor flag. If the stamp is not
 * accepted, or its connection has no metadata, the caller gets an Unavailable result of kind
 * ConnectionUnavailable. Otherwise the method builds a connection request, asks the refresh
 * controller for details, and records whichever result is returned.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Context;
using SytaFen.Core.Metadata;

namespace SytaFen.SsmsExtension.Metadata
{
    internal sealed class SsmsMetadataObjectDetailsSource : IMetadataObjectDetailsSource
    {
        private readonly IMetadataRefreshController refreshController;
        private readonly EditorContextRegistry contextRegistry;
        /// <summary>
        /// Chooses TryAcceptCaptured over TryAcceptCurrent, both up front and for the single retry
        /// below.
        /// </summary>
        private readonly bool acceptCapturedContext;

        internal SsmsMetadataObjectDetailsSource(
            IMetadataRefreshController refreshController,
            EditorContextRegistry contextRegistry,
            bool acceptCapturedContext = false)
        {
            this.refreshController = refreshController ??
                throw new ArgumentNullException("refreshController");
            this.contextRegistry = contextRegistry ??
                throw new ArgumentNullException("contextRegistry");
            this.acceptCapturedContext = acceptCapturedContext;
        }

        public async Task<MetadataObjectDetails> GetObjectDetailsAsync(
            EditorContextStamp contextStamp,
            int objectId,
            CancellationToken cancellationToken)
        {
            if (contextStamp == null) throw new ArgumentNullException("contextStamp");
            // Object ids must be positive, so 0 or -5 throws before any diagnostics start.
            if (objectId <= 0) throw new ArgumentOutOfRangeException("objectId");
            cancellationToken.ThrowIfCancellationRequested();
            DiagnosticsRuntime.ColumnMetadata.BeginRequest(contextStamp, objectId);
            DiagnosticsRuntime.DetailQueries.BeginRequest(contextStamp, objectId);

            EditorContextSnapshot activeContext;
            bool currentAccepted = acceptCapturedContext
                ? contextRegistry.TryAcceptCaptured(contextStamp, out activeContext)
                : contextRegistry.TryAcceptCurrent(contextStamp, out activeContext);
            // The || short-circuits, so activeContext is only read once acceptance succeeded.
            if (!currentAccepted ||
                !activeContext.Connection.IsMetadataAvailable)
            {
                DiagnosticsRuntime.ColumnMetadata.RecordContext(
                    contextStamp, objectId, accepted: false, databaseIdentityMatched: null);
                var unavailable = MetadataObjectDetails.Unavailable(
                    objectId, MetadataFailureKind.ConnectionUnavailable, "columns");
                DiagnosticsRuntime.ColumnMetadata.RecordConsumerResult(
                    contextStamp, unavailable);
                return unavailable;
            }

            var request = new MetadataConnectionRequest(
                contextStamp, activeContext.Connection);
            // databaseIdentityMatched is recorded as a constant true on this path.
            DiagnosticsRuntime.ColumnMetadata.RecordContext(
                contextStamp, objectId, accepted: true, databaseIdentityMatched: true);
            MetadataObjectDetails details;
            try
            {
                details = await refreshController
                    .GetObjectDetailsAsync(request, objectId, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (acceptCapturedContext &&
                !cancellationToken.IsCancellationRequested &&
                contextRegistry.TryAcceptCaptured(contextStamp, out activeContext))
            {
                // The one retry runs only in captured mode, only when the caller's own token is
                // not cancelled and the captured stamp is still accepted. It reuses the request
                // built before the first attempt. A failure here propagates with no further retry.
                details = await refreshController
                    .GetObjectDetailsAsync(request, objectId, cancellationToken)
                    .ConfigureAwait(false);
            }

            // Only results that actually came back are recorded. Exceptions bypass this call.
            DiagnosticsRuntime.ColumnMetadata.RecordConsumerResult(
                contextStamp, details);
            return details;
        }
    }
}
