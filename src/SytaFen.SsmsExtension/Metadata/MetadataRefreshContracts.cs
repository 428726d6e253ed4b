/*
 * Contracts for keeping catalog metadata per SQL editor tab. A controller requests, invalidates
 * and removes tab data and serves object details; a scheduler runs queued asynchronous work; a
 * context yields the active tab's request; and a preloader warms procedure signatures for a
 * published snapshot.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Metadata;
using SytaFen.Core.Metadata.Caching;

namespace SytaFen.SsmsExtension.Metadata
{
    /// <summary>
    /// Loads, invalidates and serves the catalog metadata of SQL editor tabs.
    /// </summary>
    internal interface IMetadataRefreshController
    {
        void RequestRefresh(MetadataConnectionRequest request);

        void Remove(string tabId);

        bool Invalidate(MetadataConnectionRequest request);

        Task<MetadataObjectDetails> GetObjectDetailsAsync(
            MetadataConnectionRequest request,
            int objectId,
            CancellationToken cancellationToken);
    }

    internal interface IMetadataRefreshScheduler
    {
        /// <summary>
        /// Takes a task factory rather than a task, so the scheduler decides when the work starts.
        /// </summary>
        void Schedule(Func<Task> work);
    }

    internal interface IActiveMetadataRefreshContext
    {
        bool TryGetRequest(out MetadataConnectionRequest request);
    }

    /// <summary>
    /// Warms stored-procedure signatures for a published catalog snapshot.
    /// </summary>
    internal interface IProcedureSignaturePreloader
    {
        Task PreloadAsync(
            MetadataConnectionRequest request,
            MetadataSnapshot snapshot,
            CancellationToken cancellationToken);

        bool Invalidate(MetadataCacheKey key);

        bool Remove(string tabId);

        void Clear();
    }
}
