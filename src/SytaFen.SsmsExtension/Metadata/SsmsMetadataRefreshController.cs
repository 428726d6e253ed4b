/*
 * Coordinates per-tab metadata refreshes and object-detail lookups on top of a bounded cache.
 * Loaded snapshots are published to a shared snapshot store, and procedure signatures can
 * optionally be preloaded. RequestRefresh keeps one cancellation source per tab id, cancels any
 * earlier one, and hands the work to a scheduler; the scheduled body runs an optional freshness
 * check, then gets or refreshes the cached snapshot and publishes it. One lock guards the tab map,
 * the set of in-flight operations and the disposed flag, so shutdown can cancel everything and
 * then await the operations already admitted. When the cache removes a context, the snapshot store
 * and preloader drop that context's entries too.
 */
namespace SytaFen.SsmsExtension.Metadata;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Context;
using SytaFen.Core.Metadata;
using SytaFen.Core.Metadata.Caching;

/// <summary>
/// Implements the refresh controller contract; disposing blocks the caller until ShutdownAsync has
/// finished.
/// </summary>
internal sealed class SsmsMetadataRefreshController : IMetadataRefreshController, IDisposable
{
    private readonly MetadataAcquisitionService acquisition;
    private readonly MetadataSnapshotStore snapshots;
    private readonly BoundedMetadataCache cache;
    private readonly IMetadataRefreshScheduler scheduler;
    private readonly IProcedureSignaturePreloader? signaturePreloader;
    private readonly MetadataFreshnessCoordinator? freshness;
    /// <summary>
    /// Guards refreshes, backgroundOperations, disposed and resourcesReleased; every read and write
    /// of these four happens under this lock.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Maps a tab id to the cancellation source of its current refresh, compared ordinally so ids
    /// differing only in case are separate entries. An entry is removed by its owner only after a
    /// reference check, so an older refresh that finishes late cannot drop its successor's entry.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> refreshes = new(StringComparer.Ordinal);
    /// <summary>
    /// Completion tasks of admitted refreshes and detail lookups. Each task is completed before it
    /// is removed, so a copy taken by ShutdownAsync never waits on a task that cannot finish.
    /// </summary>
    private readonly HashSet<Task> backgroundOperations = [];
    /// <summary>
    /// Cancelled at shutdown and linked into every object-details lookup, so lookups in flight stop
    /// then.
    /// </summary>
    private readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// disposed blocks admission of new work; resourcesReleased makes the final clear-and-dispose
    /// step run once, even if ShutdownAsync is called again.
    /// </summary>
    private bool disposed;
    private bool resourcesReleased;

    /// <summary>
    /// Without a freshness coordinator, this reports a fixed disabled line.
    /// </summary>
    internal string FreshnessDiagnostics =>
        freshness?.Format()
        ?? "Latest automatic metadata freshness: disabled" + Environment.NewLine;

    /// <summary>
    /// Only acquisition and snapshots are required; a missing cache gets a new instance, and a
    /// missing scheduler falls back to the shared thread-pool scheduler.
    /// </summary>
    internal SsmsMetadataRefreshController(
        MetadataAcquisitionService acquisition,
        MetadataSnapshotStore snapshots,
        BoundedMetadataCache? cache = null,
        IMetadataRefreshScheduler? scheduler = null,
        IProcedureSignaturePreloader? signaturePreloader = null,
        MetadataFreshnessCoordinator? freshness = null)
    {
        this.acquisition = acquisition
            ?? throw new ArgumentNullException(nameof(acquisition));
        this.snapshots = snapshots
            ?? throw new ArgumentNullException(nameof(snapshots));
        this.cache = cache ?? new BoundedMetadataCache();
        this.scheduler = scheduler
            ?? ThreadPoolMetadataRefreshScheduler.Instance;
        this.signaturePreloader = signaturePreloader;
        this.freshness = freshness;
        // When the cache removes a context, the matching snapshot and preloaded signatures are
        // invalidated as well, keeping the three stores in step.
        this.cache.ContextRemoved += key =>
        {
            this.snapshots.Invalidate(key);
            this.signaturePreloader?.Invalidate(key);
        };
    }

    /// <summary>
    /// Starts a fire-and-forget refresh for the request's tab and supersedes any refresh still
    /// pending for that tab; after shutdown it returns without effect. Example: two calls for tab
    /// "A" in quick succession cancel the first source, so the first scheduled body is either not
    /// admitted or stops at its next cancellation check.
    /// </summary>
    public void RequestRefresh(MetadataConnectionRequest request)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // Both are created outside the lock. The completion task represents the scheduled work in
        // backgroundOperations so that shutdown can await it.
        var cancellation = new CancellationTokenSource();
        var completion = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        lock (gate)
        {
            if (disposed)
            {
                cancellation.Dispose();
                return;
            }

            // The earlier source is cancelled but not disposed here; its own refresh disposes it,
            // either in RefreshContainedAsync or in the not-admitted path.
            if (refreshes.TryGetValue(request.ContextStamp.TabId, out var previous))
            {
                previous.Cancel();
            }

            refreshes[request.ContextStamp.TabId] = cancellation;
        }

        try
        {
            scheduler.Schedule(async () =>
            {
                // Admission is checked again on the worker, because shutdown or a newer request
                // may have come between scheduling and running. Only admitted work is registered
                // for shutdown to await.
                var admitted = false;
                lock (gate)
                {
                    if (!disposed && !cancellation.IsCancellationRequested)
                    {
                        backgroundOperations.Add(completion.Task);
                        admitted = true;
                    }
                }

                // When the work is not admitted, the tab entry is dropped only if it is still this
                // request's, the completion task is completed and the source is released.
                if (!admitted)
                {
                    RemoveRefresh(request.ContextStamp.TabId, cancellation);
                    completion.TrySetResult(true);
                    cancellation.Dispose();
                    return;
                }

                try
                {
                    await RefreshContainedAsync(request, cancellation)
                        .ConfigureAwait(false);
                }
                finally
                {
                    // Completed before it is removed, so a shutdown already awaiting this task is
                    // released.
                    completion.TrySetResult(true);
                    lock (gate)
                    {
                        backgroundOperations.Remove(completion.Task);
                    }
                }
            });
        }
        catch
        {
            // If the scheduler throws, the tab entry is rolled back when it still belongs to this
            // request, the resources are released, and the exception reaches the caller.
            lock (gate)
            {
                if (refreshes.TryGetValue(
                        request.ContextStamp.TabId,
                        out var current) &&
                    ReferenceEquals(current, cancellation))
                {
                    refreshes.Remove(request.ContextStamp.TabId);
                }
            }

            completion.TrySetResult(true);
            cancellation.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Drops a tab: cancels its pending refresh, then removes its published snapshot and preloaded
    /// signatures outside the lock. A null tab id is ignored.
    /// </summary>
    public void Remove(string tabId)
    {
        if (tabId is null)
        {
            return;
        }

        lock (gate)
        {
            if (refreshes.TryGetValue(tabId, out var cancellation))
            {
                refreshes.Remove(tabId);
                cancellation.Cancel();
            }
        }

        snapshots.Remove(tabId);
        signaturePreloader?.Remove(tabId);
    }

    /// <summary>
    /// Forces a reload. The tab's preloaded signatures and the connection's signature entry are
    /// cleared first; then the cache refreshes through the acquisition service, and the result is
    /// published with preloading. The loaded snapshot is returned even when publishing finds no
    /// cache entry.
    /// </summary>
    internal async Task<MetadataSnapshot> RefreshAsync(
        MetadataConnectionRequest request,
        CancellationToken cancellationToken)
    {
        signaturePreloader?.Remove(request.ContextStamp.TabId);
        signaturePreloader?.Invalidate(
            MetadataCacheKey.From(request.Connection));
        var snapshot = await cache.RefreshAsync(
                request,
                token => acquisition.AcquireAsync(request, token),
                cancellationToken)
            .ConfigureAwait(false);
        // A caller who cancelled during the load never reaches publishing.
        cancellationToken.ThrowIfCancellationRequested();
        await PublishAsync(request, preloadSignatures: true, cancellationToken)
            .ConfigureAwait(false);
        return snapshot;
    }

    /// <summary>
    /// Returns true when the cache, the snapshot store or the preloader held anything for this
    /// request. The connection-wide signature invalidation runs only when the cache reports no
    /// removal; it is written before the || so short-circuiting never skips the call.
    /// </summary>
    public bool Invalidate(MetadataConnectionRequest request)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        var cacheRemoved = cache.Invalidate(request);
        var snapshotRemoved = snapshots.Invalidate(request.Connection);
        var signatureRemoved = signaturePreloader?.Remove(
            request.ContextStamp.TabId) ?? false;
        if (!cacheRemoved)
        {
            signatureRemoved =
                (signaturePreloader?.Invalidate(
                    MetadataCacheKey.From(request.Connection)) ?? false) ||
                signatureRemoved;
        }

        return cacheRemoved || snapshotRemoved || signatureRemoved;
    }

    /// <summary>
    /// Reads the cache's context, retained-item and active-load counts without taking the lock.
    /// </summary>
    internal MetadataCacheDiagnostics GetCacheDiagnostics() =>
        new(
            cache.Count,
            cache.RetainedItemCount,
            cache.ActiveLoadCount);

    /// <summary>
    /// The first call marks the controller disposed and cancels the shared token and every pending
    /// tab refresh. Each call then awaits the admitted operations copied under the lock, followed
    /// by the freshness coordinator. Stores are cleared and disposed once, guarded by
    /// resourcesReleased.
    /// </summary>
    internal async Task ShutdownAsync()
    {
        Task[] operations;
        lock (gate)
        {
            if (!disposed)
            {
                disposed = true;
                shutdown.Cancel();
                foreach (var cancellation in refreshes.Values)
                {
                    cancellation.Cancel();
                }
            }

            // The copy lets the await happen outside the lock while finishing operations still
            // remove themselves from the live set.
            operations = new Task[backgroundOperations.Count];
            backgroundOperations.CopyTo(operations);
        }

        await Task.WhenAll(operations).ConfigureAwait(false);
        if (freshness is not null)
        {
            await freshness.ShutdownAsync().ConfigureAwait(false);
        }

        lock (gate)
        {
            // Cleared on every call; the cancelled sources stay owned by their refreshes, which
            // dispose them.
            refreshes.Clear();
            if (resourcesReleased)
            {
                return;
            }

            resourcesReleased = true;
        }

        snapshots.Clear();
        signaturePreloader?.Clear();
        cache.Dispose();
        shutdown.Dispose();
    }

    /// <summary>
    /// Blocks the calling thread until ShutdownAsync completes.
    /// </summary>
    public void Dispose()
    {
        ShutdownAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Makes sure a snapshot exists for the request, then gets or loads the details for objectId
    /// through the cache and records the result in diagnostics. objectId must be positive, and
    /// after shutdown this throws ObjectDisposedException. The lookup is registered for shutdown
    /// and cancels when either the caller's token or shutdown fires.
    /// </summary>
    public async Task<MetadataObjectDetails> GetObjectDetailsAsync(
        MetadataConnectionRequest request,
        int objectId,
        CancellationToken cancellationToken)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (objectId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(objectId));
        }

        var completion = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        CancellationTokenSource operationCancellation;
        lock (gate)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(SsmsMetadataRefreshController));
            }

            operationCancellation = CancellationTokenSource
                .CreateLinkedTokenSource(cancellationToken, shutdown.Token);
            backgroundOperations.Add(completion.Task);
        }

        try
        {
            // With preloadSignatures false and a preloader configured, PublishAsync returns
            // without publishing.
            await GetOrRefreshAsync(
                    request,
                    preloadSignatures: false,
                    operationCancellation.Token)
                .ConfigureAwait(false);
            var details = await cache.GetOrLoadDetailsAsync(
                    request,
                    objectId,
                    token => acquisition.GetObjectDetailsAsync(
                        request,
                        objectId,
                        token),
                    operationCancellation.Token)
                .ConfigureAwait(false);
            DiagnosticsRuntime.ColumnMetadata.RecordCacheResult(
                request,
                details);
            return details;
        }
        finally
        {
            // Runs on success, failure and cancellation: unregisters the lookup, then disposes the
            // linked source.
            completion.TrySetResult(true);
            lock (gate)
            {
                backgroundOperations.Remove(completion.Task);
            }

            operationCancellation.Dispose();
        }
    }

    /// <summary>
    /// Asks the cache for the snapshot, giving it the acquisition service as loader, and then
    /// publishes unless cancellation was requested in the meantime.
    /// </summary>
    private async Task<MetadataSnapshot> GetOrRefreshAsync(
        MetadataConnectionRequest request,
        bool preloadSignatures,
        CancellationToken cancellationToken)
    {
        var snapshot = await cache.GetOrRefreshAsync(
                request,
                token => acquisition.AcquireAsync(request, token),
                cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        await PublishAsync(request, preloadSignatures, cancellationToken)
            .ConfigureAwait(false);
        return snapshot;
    }

    /// <summary>
    /// Publishes the request's cached snapshot into the snapshot store, optionally after preloading
    /// signatures. With a preloader present, publishing happens only when preloadSignatures is
    /// true; without one, the flag is ignored. If the cache has no entry for the request, nothing
    /// happens.
    /// </summary>
    private async Task PublishAsync(
        MetadataConnectionRequest request,
        bool preloadSignatures,
        CancellationToken cancellationToken)
    {
        if ((!preloadSignatures && signaturePreloader is not null) ||
            !cache.TryGet(request, out var snapshot))
        {
            return;
        }

        if (signaturePreloader is not null)
        {
            try
            {
                await signaturePreloader.PreloadAsync(
                        request,
                        snapshot!,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // Other preload failures are logged and swallowed, so the snapshot is still
                // published without signatures.
                ExtensionLog.Record("metadata-signature-preload", exception);
            }
        }

        // A refresh cancelled or superseded during preload stops here, before the snapshot store
        // is touched.
        cancellationToken.ThrowIfCancellationRequested();
        cache.PublishRetained(
            request,
            snapshots,
            snapshot!.Version);
    }

    /// <summary>
    /// Runs one scheduled refresh and never throws: cancellation is silent and other failures are
    /// logged. With a freshness coordinator, that coordinator goes first, given a callback that
    /// forces a cache refresh and reports success when the result state is Available. The normal
    /// get-or-refresh-and-publish path runs afterwards. Finally, the tab entry is removed only if
    /// this run still owns it, and its source is disposed.
    /// </summary>
    private async Task RefreshContainedAsync(
        MetadataConnectionRequest request,
        CancellationTokenSource cancellation)
    {
        try
        {
            if (freshness is not null)
            {
                await freshness.EnsureFreshAsync(
                        request,
                        async token =>
                        {
                            var result = await cache.RefreshAsync(
                                    request,
                                    inner => acquisition.AcquireAsync(request, inner),
                                    token)
                                .ConfigureAwait(false);
                            return result.State == MetadataLoadState.Available;
                        },
                        cancellation.Token)
                    .ConfigureAwait(false);
            }

            await GetOrRefreshAsync(
                    request,
                    preloadSignatures: true,
                    cancellation.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Superseded or stale editor metadata refreshes are routine.
        }
        catch (Exception exception)
        {
            ExtensionLog.Record("metadata-refresh", exception);
        }
        finally
        {
            lock (gate)
            {
                if (refreshes.TryGetValue(
                        request.ContextStamp.TabId,
                        out var current) &&
                    ReferenceEquals(current, cancellation))
                {
                    refreshes.Remove(request.ContextStamp.TabId);
                }
            }

            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Removes the tab entry only when it still holds this exact source, so a newer request's entry
    /// survives.
    /// </summary>
    private void RemoveRefresh(
        string tabId,
        CancellationTokenSource cancellation)
    {
        lock (gate)
        {
            if (refreshes.TryGetValue(tabId, out var current) &&
                ReferenceEquals(current, cancellation))
            {
                refreshes.Remove(tabId);
            }
        }
    }
}

/// <summary>
/// Read-only counts from the cache, as returned by GetCacheDiagnostics.
/// </summary>
internal sealed class MetadataCacheDiagnostics
{
    internal MetadataCacheDiagnostics(
        int contexts,
        int items,
        int activeLoads)
    {
        Contexts = contexts;
        Items = items;
        ActiveLoads = activeLoads;
    }

    internal int Contexts { get; }

    internal int Items { get; }

    internal int ActiveLoads { get; }
}
