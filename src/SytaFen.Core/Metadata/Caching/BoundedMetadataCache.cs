/*
 * Keeps metadata catalog snapshots in memory, one per connection context, plus per-object detail
 * entries that hang off a retained snapshot, within limits on context count and item totals.
 * Concurrent callers for the same context share one in-progress load (a "flight"): the first
 * caller creates a TaskCompletionSource, runs the loader in a completion method, and every other
 * caller awaits that task. The completion stores a result only if its flight still owns the map
 * slot and was not invalidated, disposed or cancelled; otherwise waiters see cancellation. When no
 * context can be evicted, callers wait for some flight to end and retry. All state is guarded by
 * one lock, while loaders and token cancellation run outside it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SytaFen.Core.Metadata.Caching
{
    /// <summary>Bounded in-memory metadata cache with generation-safe refreshes.</summary>
    public sealed class BoundedMetadataCache : IDisposable
    {
        /// <summary>
        /// Fixed charge per detail entry against the snapshot item budget, so even a detail with no
        /// columns or parameters costs 5 items; 3 columns and 2 parameters cost 10.
        /// </summary>
        private const int DetailEntryItemCost = 5;
        /// <summary>
        /// Guards all four dictionaries, accessSequence and disposed; ContextRemoved handlers run
        /// while it is held, because removals happen inside locked sections.
        /// </summary>
        private readonly object gate = new object();
        private readonly MetadataCacheProfile profile;
        private readonly IMetadataCacheClock clock;
        /// <summary>
        /// Linked into every flight's token, so cancelling it in Dispose cancels every loader still
        /// running.
        /// </summary>
        private readonly CancellationTokenSource shutdown = new CancellationTokenSource();
        /// <summary>
        /// Retained snapshots by context, each with an expiry time, an LRU stamp and a running
        /// count of detail items charged to it.
        /// </summary>
        private readonly Dictionary<MetadataCacheKey, CacheEntry> entries = new Dictionary<MetadataCacheKey, CacheEntry>();
        /// <summary>
        /// At most one catalog refresh per context; joining callers await its Task instead of
        /// starting another load.
        /// </summary>
        private readonly Dictionary<MetadataCacheKey, RefreshFlight> flights = new Dictionary<MetadataCacheKey, RefreshFlight>();
        /// <summary>
        /// Object details keyed by context and object id; each remembers the exact CacheEntry it
        /// was loaded against, so details from a replaced snapshot are never served.
        /// </summary>
        private readonly Dictionary<MetadataDetailCacheKey, DetailEntry> detailEntries = new Dictionary<MetadataDetailCacheKey, DetailEntry>();
        /// <summary>
        /// In-progress detail loads; they count toward context capacity and block catalog refreshes
        /// for their context.
        /// </summary>
        private readonly Dictionary<MetadataDetailCacheKey, DetailFlight> detailFlights = new Dictionary<MetadataDetailCacheKey, DetailFlight>();
        /// <summary>
        /// Logical clock for LRU ordering; each access takes the next value, so a larger number
        /// means more recently used, independent of wall time.
        /// </summary>
        private long accessSequence;
        /// <summary>
        /// Set once by Dispose; public operations throw after it, and completion paths treat it as
        /// cancellation.
        /// </summary>
        private bool disposed;

        /// <summary>Raised after a cached context is removed or replaced by a different snapshot.</summary>
        public event Action<MetadataCacheKey> ContextRemoved;

        /// <summary>Creates a cache with an optional profile and injected clock.</summary>
        public BoundedMetadataCache(MetadataCacheProfile profile = null, IMetadataCacheClock clock = null)
        {
            // Expiry and size limits come from this profile, and expiry is measured against the
            // clock below, which can be injected.
            this.profile = profile ?? MetadataCacheProfile.Default;
            this.clock = clock ?? SystemMetadataCacheClock.Instance;
        }

        /// <summary>Gets the retained context count.</summary>
        public int Count { get { lock (gate) { return entries.Count; } } }

        /// <summary>Gets the active refresh count.</summary>
        public int RefreshCount { get { lock (gate) { return flights.Count; } } }

        /// <summary>Gets the number of indexed object details retained outside catalog snapshots.</summary>
        public int DetailCount { get { lock (gate) { return detailEntries.Count; } } }

        /// <summary>Gets how many indexed object details are empty.</summary>
        public int EmptyDetailCount
        {
            get
            {
                lock (gate)
                {
                    int count = 0;
                    foreach (DetailEntry entry in detailEntries.Values)
                    {
                        // Such entries still cost DetailEntryItemCost each against their
                        // snapshot's budget.
                        if (entry.Details.Columns.Count == 0 && entry.Details.Parameters.Count == 0) count++;
                    }
                    return count;
                }
            }
        }

        /// <summary>Gets how many catalog or object-detail loads are in flight.</summary>
        public int ActiveLoadCount { get { lock (gate) { return flights.Count + detailFlights.Count; } } }

        /// <summary>Gets retained catalog and object-detail summaries, including nested entries.</summary>
        public int RetainedItemCount
        {
            get
            {
                lock (gate)
                {
                    int count = 0;
                    // Checked arithmetic makes an overflowing total throw OverflowException
                    // instead of wrapping; detail counts use the same formula that each CacheEntry
                    // tracks in RetainedDetailItemCount.
                    foreach (CacheEntry entry in entries.Values) count = checked(count + GetSnapshotItemCount(entry.Snapshot));
                    foreach (DetailEntry entry in detailEntries.Values) count = checked(count + GetDetailItemCount(entry.Details));
                    return count;
                }
            }
        }

        /// <summary>Gets cached, refreshing, and object-detail load contexts retained for capacity.</summary>
        public int RetainedKeyCount
        {
            // This is the same distinct-context count that TryReserveContext compares with
            // MaximumContexts.
            get { lock (gate) { return GetRetainedKeyCount(); } }
        }

        /// <summary>Tries to return a clone for an unexpired context.</summary>
        public bool TryGet(MetadataConnectionRequest request, out MetadataSnapshot snapshot)
        {
            // A null request yields false here, whereas the async entry points throw
            // ArgumentNullException.
            if (request == null) { snapshot = null; return false; }
            MetadataCacheKey key = MetadataCacheKey.From(request.Connection);
            lock (gate)
            {
                ThrowIfDisposed();
                // TryGetCore may drop an expired entry, raising ContextRemoved, and refreshes the
                // entry's LRU stamp on a hit.
                return TryGetCore(key, request, out snapshot);
            }
        }

        /// <summary>Atomically publishes a currently cached context if its source version still matches.</summary>
        public bool PublishRetained(MetadataConnectionRequest request, MetadataSnapshotStore destination, long? expectedVersion = null)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (destination == null) throw new ArgumentNullException("destination");
            // The expiry check, the version check and Publish all happen under one lock, so the
            // entry cannot expire or be replaced between the check and the publish.
            lock (gate)
            {
                ThrowIfDisposed();
                MetadataCacheKey key = MetadataCacheKey.From(request.Connection);
                MetadataSnapshot snapshot;
                // A null expectedVersion skips the version comparison; any mismatch returns false
                // without publishing.
                if (!TryGetCore(key, request, out snapshot) ||
                    (expectedVersion.HasValue && snapshot.Version != expectedVersion.Value)) return false;
                // entries[key] exists because TryGetCore just succeeded under the same lock; the
                // destination receives the context-stamped snapshot together with the entry's
                // original expiry.
                destination.Publish(snapshot, request.Connection, entries[key].ExpiresAt);
                return true;
            }
        }

        /// <summary>Returns a retained context or awaits the one owner-scoped refresh for that context.</summary>
        public Task< MetadataSnapshot > GetOrRefreshAsync(
            MetadataConnectionRequest request,
            Func< CancellationToken, Task< MetadataSnapshot > > loader,
            CancellationToken cancellationToken) { return GetOrRefreshCoreAsync(request, loader, false, cancellationToken); }

        /// <summary>Starts or joins a refresh for a request's immutable context, ignoring any retained entry.</summary>
        public Task< MetadataSnapshot > RefreshAsync(
            MetadataConnectionRequest request,
            Func< CancellationToken, Task< MetadataSnapshot > > loader,
            CancellationToken cancellationToken) { return GetOrRefreshCoreAsync(request, loader, true, cancellationToken); }

        /// <summary>Returns retained indexed details or joins the owner-scoped load for this context and object.</summary>
        public Task<MetadataObjectDetails> GetOrLoadDetailsAsync(
            MetadataConnectionRequest request,
            int objectId,
            Func<CancellationToken, Task<MetadataObjectDetails>> loader,
            CancellationToken cancellationToken)
        {
            // Validation and the shared-load logic live in the core method; details load only for
            // an object present in an unexpired retained catalog.
            return GetOrLoadDetailsCoreAsync(request, objectId, loader, cancellationToken);
        }

        /// <summary>Immediately removes retained metadata for a request's context.</summary>
        public bool Invalidate(MetadataConnectionRequest request)
        {
            if (request == null) return false;
            return Invalidate(MetadataCacheKey.From(request.Connection));
        }

        /// <summary>Immediately removes retained metadata for an exact correlated context key.</summary>
        public bool Invalidate(MetadataCacheKey key)
        {
            if (key == null) return false;
            // Flights are collected under the lock but cancelled after it is released, because
            // CancellationTokenSource.Cancel runs registered callbacks synchronously and they
            // should not run while gate is held.
            RefreshFlight flight = null;
            List<DetailFlight> detailLoads = new List<DetailFlight>();
            bool invalidated;
            lock (gate)
            {
                ThrowIfDisposed();
                // Drops the snapshot and its detail entries and raises ContextRemoved if either
                // existed.
                invalidated = RemoveCachedContext(key);
                RefreshFlight activeFlight;
                if (flights.TryGetValue(key, out activeFlight))
                {
                    // The flight is marked rather than removed: it keeps its slot so new callers
                    // wait for it to end instead of joining, and its completion then cancels
                    // waiters instead of storing the result.
                    activeFlight.Invalidate();
                    flight = activeFlight;
                    invalidated = true;
                }
                // Every detail load for the context is invalidated, whatever object it targets.
                foreach (KeyValuePair<MetadataDetailCacheKey, DetailFlight> pair in detailFlights)
                {
                    if (!pair.Key.Context.Equals(key)) continue;
                    pair.Value.Invalidate();
                    detailLoads.Add(pair.Value);
                    invalidated = true;
                }
            }
            if (flight != null) flight.Cancel();
            foreach (DetailFlight detailLoad in detailLoads) detailLoad.Cancel();
            // True when anything was removed or marked, even if only in-progress work was
            // affected.
            return invalidated;
        }

        /// <summary>
        /// Each loop pass decides under the lock to return a retained snapshot, join a live flight,
        /// wait for capacity, or become the owner of a new flight; waits happen outside the lock
        /// and then the pass repeats.
        /// </summary>
        private async Task<MetadataSnapshot> GetOrRefreshCoreAsync(
            MetadataConnectionRequest request,
            Func<CancellationToken, Task<MetadataSnapshot>> loader,
            bool forceRefresh,
            CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (loader == null) throw new ArgumentNullException("loader");
            // Fails fast before touching shared state or reserving capacity.
            cancellationToken.ThrowIfCancellationRequested();
            MetadataCacheKey key = MetadataCacheKey.From(request.Connection);
            RefreshFlight flight;
            TaskCompletionSource<MetadataSnapshot> owner;
            while (true)
            {
                Task capacityWait = null;
                owner = null;
                lock (gate)
                {
                    ThrowIfDisposed();
                    MetadataSnapshot retained;
                    // forceRefresh skips the retained lookup, but RefreshAsync still joins an
                    // existing live flight rather than starting a second load.
                    if (!forceRefresh && TryGetCore(key, request, out retained)) return retained;
                    if (flights.TryGetValue(key, out flight))
                    {
                        // An invalidated flight will end in cancellation, so the caller waits for
                        // it to finish and retries instead of joining it.
                        if (flight.IsInvalidated) { capacityWait = flight.Task; }
                        else
                        {
                            // Joining bumps the flight's stamp and the retained entry's stamp, so
                            // the context keeps its recency once the refresh ends.
                            flight.LastAccess = NextAccessSequence();
                            CacheEntry existingEntry;
                            if (entries.TryGetValue(key, out existingEntry)) existingEntry.LastAccess = flight.LastAccess;
                        }
                    }
                    else if (TryGetContextDetailFlight(key, out Task detailCapacityWait))
                    {
                        // A detail load for this context is tied to the current CacheEntry, which
                        // a refresh would replace, so the refresh waits until that load ends.
                        capacityWait = detailCapacityWait;
                    }
                    else if (!TryReserveContext(key))
                    {
                        // Every retained context has active work and none can be evicted; wait for
                        // any flight to end, then retry. WaitForAnyFlight throws
                        // InvalidOperationException when none is running.
                        capacityWait = WaitForAnyFlight();
                    }
                    else
                    {
                        // RunContinuationsAsynchronously keeps waiters' continuations from running
                        // inline inside TrySetResult in the completion method.
                        owner = new TaskCompletionSource<MetadataSnapshot>(
                            TaskCreationOptions.RunContinuationsAsynchronously);
                        long lastAccess = NextAccessSequence();
                        // The flight's token links shutdown with the owner's token, so if the
                        // caller who started the load cancels, the shared load is cancelled for
                        // every joiner too.
                        flight = new RefreshFlight(owner.Task, lastAccess, shutdown.Token, cancellationToken);
                        flights.Add(key, flight);
                        CacheEntry entry;
                        if (entries.TryGetValue(key, out entry)) entry.LastAccess = lastAccess;
                    }
                }
                // No wait means the caller either joined a live flight or owns a new one.
                if (capacityWait == null) break;
                // Failures of the awaited flight are swallowed there; only this caller's
                // cancellation propagates.
                await AwaitCapacityAsync(capacityWait, cancellationToken).ConfigureAwait(false);
            }
            // Not awaited: the completion method reports its outcome only through owner, and it
            // catches every exception itself.
            if (owner != null) CompleteRefreshAsync(key, request, loader, flight, owner);
            // Each caller waits with its own token; a joiner that cancels stops only its own wait,
            // not the shared load.
            MetadataSnapshot snapshot = await AwaitWithCancellationAsync(flight.Task, cancellationToken)
                .ConfigureAwait(false);
            // Re-stamped so each caller gets the snapshot for its own ContextStamp.
            return snapshot.ForContext(request.ContextStamp);
        }

        /// <summary>
        /// Loads one object's details against the current retained catalog entry, using the same
        /// loop of return, join, wait-and-retry or own as catalog refreshes.
        /// </summary>
        private async Task<MetadataObjectDetails> GetOrLoadDetailsCoreAsync(
            MetadataConnectionRequest request,
            int objectId,
            Func<CancellationToken, Task<MetadataObjectDetails>> loader,
            CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException("request");
            // Object ids must be positive; zero and negative ids are rejected before any state is
            // read.
            if (objectId <= 0) throw new ArgumentOutOfRangeException("objectId");
            if (loader == null) throw new ArgumentNullException("loader");
            cancellationToken.ThrowIfCancellationRequested();

            MetadataCacheKey contextKey = MetadataCacheKey.From(request.Connection);
            MetadataDetailCacheKey detailKey = new MetadataDetailCacheKey(contextKey, objectId);
            DetailFlight flight = null;
            TaskCompletionSource<MetadataObjectDetails> owner;
            while (true)
            {
                Task capacityWait = null;
                owner = null;
                lock (gate)
                {
                    ThrowIfDisposed();
                    CacheEntry entry;
                    DetailEntry retained;
                    RefreshFlight refresh;
                    MetadataSnapshot snapshot;
                    // An expired catalog is dropped by TryGetCore and this throws; the second
                    // lookup fetches the CacheEntry itself for the identity comparisons below.
                    if (!TryGetCore(contextKey, request, out snapshot) || !entries.TryGetValue(contextKey, out entry))
                        throw new InvalidOperationException("Object details require a retained catalog snapshot.");
                    // Retained details are reused only if they were loaded against this same
                    // CacheEntry instance.
                    if (detailEntries.TryGetValue(detailKey, out retained) && ReferenceEquals(
                        retained.CatalogEntry, entry))
                    {
                        retained.LastAccess = NextAccessSequence();
                        return retained.Details;
                    }
                    // Membership is checked against the object id set captured when the CacheEntry
                    // was built.
                    if (!entry.ContainsObject(objectId))
                        throw new ArgumentException("Object details can only be loaded for an object in the retained catalog.", "objectId");
                    if (flights.TryGetValue(contextKey, out refresh))
                    {
                        // A catalog refresh may replace the entry this load would be tied to, so
                        // wait for it and retry.
                        capacityWait = refresh.Task;
                    }
                    else if (detailFlights.TryGetValue(detailKey, out flight))
                    {
                        // Join only a live flight for the same catalog entry; a stale or
                        // invalidated one is waited out before retrying.
                        if (ReferenceEquals(flight.CatalogEntry, entry) && !flight.IsInvalidated) break;
                        capacityWait = flight.Task;
                    }
                    else if (TryGetContextDetailFlight(contextKey, out Task detailCapacityWait))
                    {
                        // The exact-key lookup failed, so this flight belongs to another object in
                        // the same context; detail loads for one context run one at a time.
                        capacityWait = detailCapacityWait;
                    }
                    else
                    {
                        owner = new TaskCompletionSource<MetadataObjectDetails>(
                            TaskCreationOptions.RunContinuationsAsynchronously);
                        // The flight captures the current CacheEntry so the completion can tell
                        // whether the catalog was replaced mid-load.
                        flight = new DetailFlight(owner.Task, entry, shutdown.Token, cancellationToken);
                        detailFlights.Add(detailKey, flight);
                    }
                }
                if (capacityWait == null) break;
                await AwaitCapacityAsync(capacityWait, cancellationToken).ConfigureAwait(false);
            }
            // Not awaited, as with catalog refreshes; its outcome reaches callers only through
            // owner.
            if (owner != null) CompleteDetailLoadAsync(detailKey, loader, flight, owner);
            // Details are returned as loaded, without any context re-stamping.
            return await AwaitWithCancellationAsync(flight.Task, cancellationToken).ConfigureAwait(false);
        }

        private async Task CompleteDetailLoadAsync(
            MetadataDetailCacheKey key,
            Func<CancellationToken, Task<MetadataObjectDetails>> loader,
            DetailFlight flight,
            TaskCompletionSource<MetadataObjectDetails> completion)
        {
            try
            {
                // The loader runs outside the lock with the flight's linked token, so shutdown,
                // Invalidate or the owner's cancellation can stop it.
                MetadataObjectDetails details = await loader(flight.CancellationToken).ConfigureAwait(false);
                // A null result or one for another object is reported to every waiter as
                // InvalidOperationException.
                if (details == null || details.ObjectId != key.ObjectId)
                    throw new InvalidOperationException("A metadata detail load returned a result for a different object.");
                bool cancelled = false;
                lock (gate)
                {
                    DetailFlight active;
                    // The map slot may no longer hold this flight, for example after Dispose
                    // cleared it.
                    bool ownsFlight = detailFlights.TryGetValue(key, out active) &&
                        ReferenceEquals(active, flight);
                    // IsInvalidated also covers a cancelled linked token, so an owner's
                    // cancellation that the loader ignored still ends in cancellation.
                    cancelled = disposed || flight.IsInvalidated || !ownsFlight;
                    // Only this flight's own slot is freed, so a newer load for the key is left
                    // alone.
                    if (ownsFlight) detailFlights.Remove(key);
                    if (!cancelled)
                    {
                        CacheEntry catalogEntry;
                        // If the catalog was removed or replaced while loading, the details no
                        // longer belong to the retained snapshot and waiters are cancelled.
                        if (!entries.TryGetValue(key.Context, out catalogEntry) ||
                            !ReferenceEquals(catalogEntry, flight.CatalogEntry))
                        {
                            cancelled = true;
                        }
                        else if (details.FailureKind != MetadataFailureKind.Cancelled &&
                            TryAdmitDetails(key, details))
                        {
                            detailEntries[key] = new DetailEntry(details, catalogEntry, NextAccessSequence());
                            // Charges the new entry to its catalog's budget; RemoveDetailEntry
                            // subtracts the same amount, keeping the counter equal to the sum of
                            // its entries.
                            catalogEntry.AddDetailItems(GetDetailItemCount(details));
                        }
                    }
                }
                // Completion happens after the lock is released.
                if (cancelled) completion.TrySetCanceled(); else completion.TrySetResult(details);
            }
            catch (OperationCanceledException) { RemoveDetailFlight(key, flight); completion.TrySetCanceled(); }
            catch (Exception ex) { RemoveDetailFlight(key, flight); completion.TrySetException(ex); }
            finally { flight.Dispose(); }
        }

        private async Task CompleteRefreshAsync(
            MetadataCacheKey key,
            MetadataConnectionRequest request,
            Func<CancellationToken, Task<MetadataSnapshot>> loader,
            RefreshFlight flight,
            TaskCompletionSource<MetadataSnapshot> completion)
        {
            try
            {
                // Runs outside the lock with the flight's linked token.
                MetadataSnapshot snapshot = await loader(flight.CancellationToken).ConfigureAwait(false);
                // The stamp is compared with the owning request's stamp; a mismatch fails every
                // waiter.
                if (snapshot == null || !snapshot.ContextStamp.Equals(request.ContextStamp))
                    throw new InvalidOperationException("A metadata refresh returned a snapshot for a different editor context.");
                bool cancelled = false;
                lock (gate)
                {
                    RefreshFlight activeFlight;
                    bool ownsFlight = flights.TryGetValue(key, out activeFlight) && ReferenceEquals(activeFlight, flight);
                    cancelled = disposed || flight.IsInvalidated || !ownsFlight;
                    if (ownsFlight) flights.Remove(key);
                    if (!cancelled)
                    {
                        // An oversized snapshot is not stored and any older entry is dropped, yet
                        // waiters still receive it.
                        if (GetSnapshotItemCount(snapshot) <= profile.MaximumSnapshotItems)
                        {
                            // Details were tied to the old CacheEntry and would become unreachable
                            // after replacement, so they are dropped first.
                            RemoveDetailEntries(key);
                            CacheEntry existing;
                            // ContextRemoved fires only when a different snapshot instance
                            // replaces the old one; storing the same instance again does not
                            // notify.
                            if (entries.TryGetValue(key, out existing) && !ReferenceEquals(existing.Snapshot, snapshot))
                                NotifyContextRemoved(key);
                            // Expiry is now plus TimeToLive; at 10:00:00 with a five-minute TTL
                            // the entry expires at 10:05:00.
                            entries[key] = new CacheEntry(snapshot, clock.UtcNow.Add(profile.TimeToLive), NextAccessSequence());
                        }
                        else RemoveCachedContext(key);
                    }
                }
                // Completion happens after the lock is released.
                if (cancelled) completion.TrySetCanceled(); else completion.TrySetResult(snapshot);
            }
            catch (OperationCanceledException) { RemoveFlight(key, flight); completion.TrySetCanceled(); }
            catch (Exception ex) { RemoveFlight(key, flight); completion.TrySetException(ex); }
            finally { flight.Dispose(); }
        }

        /// <summary>
        /// The identity check keeps a newer flight for the same key from being removed.
        /// </summary>
        private void RemoveFlight(MetadataCacheKey key, RefreshFlight flight)
        {
            lock (gate)
            {
                RefreshFlight activeFlight;
                if (flights.TryGetValue(key, out activeFlight) && ReferenceEquals(activeFlight, flight)) flights.Remove(key);
            }
        }

        private void RemoveDetailFlight(MetadataDetailCacheKey key, DetailFlight flight)
        {
            lock (gate)
            {
                DetailFlight activeFlight;
                if (detailFlights.TryGetValue(key, out activeFlight) && ReferenceEquals(activeFlight, flight))
                    detailFlights.Remove(key);
            }
        }

        /// <summary>
        /// Must be called with gate held; expiry is inclusive, so an entry whose ExpiresAt equals
        /// the clock's time counts as expired.
        /// </summary>
        private bool TryGetCore(MetadataCacheKey key, MetadataConnectionRequest request, out MetadataSnapshot snapshot)
        {
            CacheEntry entry;
            if (!entries.TryGetValue(key, out entry)) { snapshot = null; return false; }
            if (entry.ExpiresAt <= clock.UtcNow) { RemoveCachedContext(key); snapshot = null; return false; }
            // A hit refreshes the LRU stamp, and the caller receives the ForContext result for its
            // own stamp rather than the stored snapshot.
            entry.LastAccess = NextAccessSequence();
            snapshot = entry.Snapshot.ForContext(request.ContextStamp);
            return true;
        }

        /// <summary>
        /// Counts distinct contexts across retained entries, refresh flights and detail flights:
        /// entries {A,B}, flights {B,C} and a detail load on A give 3.
        /// </summary>
        private int GetRetainedKeyCount()
        {
            HashSet<MetadataCacheKey> contexts = new HashSet<MetadataCacheKey>(entries.Keys);
            foreach (MetadataCacheKey key in flights.Keys) contexts.Add(key);
            foreach (MetadataDetailCacheKey key in detailFlights.Keys) contexts.Add(key.Context);
            return contexts.Count;
        }

        /// <summary>
        /// A context that is already retained takes no new slot; otherwise least-recently-used
        /// entries are evicted until the count drops below MaximumContexts.
        /// </summary>
        private bool TryReserveContext(MetadataCacheKey key)
        {
            if (IsContextRetained(key)) return true;
            // With MaximumContexts 2, entries A (stamp 5) and B (stamp 9) and new context C, A is
            // evicted and C proceeds.
            while (GetRetainedKeyCount() >= profile.MaximumContexts)
            {
                MetadataCacheKey victim = null;
                long oldestAccess = long.MaxValue;
                foreach (KeyValuePair<MetadataCacheKey, CacheEntry> pair in entries)
                {
                    // Contexts with any refresh or detail load in progress are never chosen as
                    // victims.
                    if (!HasActiveFlight(pair.Key) && pair.Value.LastAccess < oldestAccess)
                    {
                        victim = pair.Key;
                        oldestAccess = pair.Value.LastAccess;
                    }
                }
                // Nothing evictable: the caller must wait for a flight to end.
                if (victim == null) return false;
                RemoveCachedContext(victim);
            }
            return true;
        }

        /// <summary>
        /// Counts a context as retained when it has a snapshot, a refresh or any detail load.
        /// </summary>
        private bool IsContextRetained(MetadataCacheKey key)
        {
            if (entries.ContainsKey(key) || flights.ContainsKey(key)) return true;
            foreach (MetadataDetailCacheKey detailKey in detailFlights.Keys)
                if (detailKey.Context.Equals(key)) return true;
            return false;
        }

        /// <summary>
        /// Unlike IsContextRetained, a stored snapshot alone does not count here; only running work
        /// does.
        /// </summary>
        private bool HasActiveFlight(MetadataCacheKey key)
        {
            if (flights.ContainsKey(key)) return true;
            foreach (MetadataDetailCacheKey detailKey in detailFlights.Keys)
                if (detailKey.Context.Equals(key)) return true;
            return false;
        }

        /// <summary>
        /// Raises ContextRemoved when either the snapshot or any of its detail entries was removed.
        /// </summary>
        private bool RemoveCachedContext(MetadataCacheKey key)
        {
            bool removed = entries.Remove(key);
            removed |= RemoveDetailEntries(key);
            if (removed) NotifyContextRemoved(key);
            return removed;
        }

        /// <summary>
        /// Any one running detail load for the context is enough for callers to wait on.
        /// </summary>
        private bool TryGetContextDetailFlight(MetadataCacheKey key, out Task detailTask)
        {
            foreach (KeyValuePair<MetadataDetailCacheKey, DetailFlight> pair in detailFlights)
            {
                if (!pair.Key.Context.Equals(key)) continue;
                detailTask = pair.Value.Task;
                return true;
            }
            detailTask = null;
            return false;
        }

        /// <summary>
        /// Keys are collected first because a Dictionary cannot be modified while it is being
        /// enumerated; the list is created only on the first match.
        /// </summary>
        private bool RemoveDetailEntries(MetadataCacheKey key)
        {
            List<MetadataDetailCacheKey> keys = null;
            foreach (MetadataDetailCacheKey detailKey in detailEntries.Keys)
            {
                if (!detailKey.Context.Equals(key)) continue;
                if (keys == null) keys = new List<MetadataDetailCacheKey>();
                keys.Add(detailKey);
            }
            if (keys == null) return false;
            foreach (MetadataDetailCacheKey detailKey in keys) RemoveDetailEntry(detailKey);
            return true;
        }

        /// <summary>
        /// Rejects details that alone with the snapshot exceed MaximumSnapshotItems, then evicts
        /// older details of the same catalog entry until everything fits.
        /// </summary>
        private bool TryAdmitDetails(MetadataDetailCacheKey key, MetadataObjectDetails details)
        {
            CacheEntry catalogEntry;
            if (!entries.TryGetValue(key.Context, out catalogEntry)) return false;
            int snapshotItems = GetSnapshotItemCount(catalogEntry.Snapshot);
            int detailItems = GetDetailItemCount(details);
            // With a limit of 100 and a snapshot of 80, a new 10-item detail passes this check
            // since 90 is within the limit.
            if (checked(snapshotItems + detailItems) > profile.MaximumSnapshotItems) return false;
            // Continuing that case with 15 items retained, 105 exceeds 100; evicting a 7-item
            // entry leaves 80 + 8 + 10 = 98, so the detail is admitted.
            while (checked(snapshotItems + catalogEntry.RetainedDetailItemCount + detailItems) > profile.MaximumSnapshotItems)
            {
                MetadataDetailCacheKey victim = null;
                long oldestAccess = long.MaxValue;
                foreach (KeyValuePair<MetadataDetailCacheKey, DetailEntry> pair in detailEntries)
                {
                    if (!pair.Key.Context.Equals(key.Context) || !ReferenceEquals(pair.Value.CatalogEntry, catalogEntry))
                        continue;
                    // Equal stamps, as after a sequence reset, are broken by the smaller object
                    // id, which keeps the victim choice deterministic.
                    if (pair.Value.LastAccess < oldestAccess || (pair.Value.LastAccess == oldestAccess &&
                        (victim == null || pair.Key.ObjectId < victim.ObjectId)))
                    {
                        victim = pair.Key;
                        oldestAccess = pair.Value.LastAccess;
                    }
                }
                // Returns false when nothing is left to evict for this catalog entry.
                if (victim == null) return false;
                RemoveDetailEntry(victim);
            }
            return true;
        }

        /// <summary>
        /// Keeps the catalog entry's RetainedDetailItemCount in step with what is removed.
        /// </summary>
        private bool RemoveDetailEntry(MetadataDetailCacheKey key)
        {
            DetailEntry entry;
            if (!detailEntries.TryGetValue(key, out entry)) return false;
            detailEntries.Remove(key);
            entry.CatalogEntry.RemoveDetailItems(GetDetailItemCount(entry.Details));
            return true;
        }

        /// <summary>
        /// The task list is taken under gate; Task.WhenAny completes when any one ends, whether it
        /// succeeds, fails or is cancelled.
        /// </summary>
        private Task WaitForAnyFlight()
        {
            Task[] tasks = new Task[flights.Count + detailFlights.Count];
            int index = 0;
            foreach (RefreshFlight flight in flights.Values) tasks[index++] = flight.Task;
            foreach (DetailFlight flight in detailFlights.Values) tasks[index++] = flight.Task;
            if (tasks.Length == 0) throw new InvalidOperationException("Cache capacity could not be released.");
            return Task.WhenAny(tasks);
        }

        /// <summary>
        /// On reaching long.MaxValue, every stamp is reset to 0 and counting restarts at 1, so all
        /// existing items rank older than the next access and their order among themselves is lost.
        /// </summary>
        private long NextAccessSequence()
        {
            if (accessSequence == long.MaxValue)
            {
                accessSequence = 0;
                foreach (CacheEntry entry in entries.Values) entry.LastAccess = 0;
                foreach (DetailEntry entry in detailEntries.Values) entry.LastAccess = 0;
                foreach (RefreshFlight flight in flights.Values) flight.LastAccess = 0;
            }
            return ++accessSequence;
        }

        /// <summary>
        /// Example: 2 schemas, 10 objects, 40 columns, 5 parameters, 1 user-defined type and 1
        /// relationship with 2 columns total 61 items.
        /// </summary>
        private static int GetSnapshotItemCount(MetadataSnapshot snapshot)
        { return checked(snapshot.Schemas.Count + snapshot.Objects.Count + snapshot.Columns.Count +
            snapshot.Parameters.Count + snapshot.UserDefinedTypes.Count + RelationshipItemCount(snapshot)); }

        /// <summary>
        /// Each relationship counts as one item plus one per column.
        /// </summary>
        private static int RelationshipItemCount(MetadataSnapshot snapshot)
        {
            int count = 0;
            foreach (MetadataForeignKeyRelationship relationship in snapshot.Relationships)
                count += 1 + relationship.Columns.Count;
            return count;
        }

        /// <summary>
        /// Stops this caller's wait when its token is cancelled but never cancels the task itself;
        /// a token that cannot be cancelled takes the direct path.
        /// </summary>
        private static async Task< T > AwaitWithCancellationAsync< T >(Task< T > task, CancellationToken cancellationToken)
        {
            if (!cancellationToken.CanBeCanceled) return await task.ConfigureAwait(false);
            TaskCompletionSource< bool > cancellationSignal = new TaskCompletionSource< bool >(
                TaskCreationOptions.RunContinuationsAsynchronously);
            using (cancellationToken.Register(
                       state => ((TaskCompletionSource< bool >)state).TrySetResult(true),
                       cancellationSignal))
            {
                // Disposing the registration when the block exits detaches the callback from the
                // caller's token.
                Task completed = await Task.WhenAny(task, cancellationSignal.Task).ConfigureAwait(false);
                // If both finish together and WhenAny reports the task, the result is returned
                // rather than a cancellation.
                if (!ReferenceEquals(completed, task)) throw new OperationCanceledException(cancellationToken);
            }
            // Awaiting the finished task returns its result or rethrows its exception.
            return await task.ConfigureAwait(false);
        }

        /// <summary>
        /// A failed or cancelled flight ends the wait quietly so the caller's loop retries; only
        /// cancellation of this caller's own token propagates.
        /// </summary>
        private static async Task AwaitCapacityAsync(Task capacityWait, CancellationToken cancellationToken)
        {
            try
            {
                // CompleteAfter adapts the non-generic Task to the generic awaiter.
                await AwaitWithCancellationAsync(CompleteAfter(capacityWait), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when ((!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested))
            {
            }
        }

        /// <summary>
        /// Example: 4 columns and no parameters cost 5 + 4 + 0 = 9 items.
        /// </summary>
        private static int GetDetailItemCount(MetadataObjectDetails details)
        { return checked(DetailEntryItemCost + details.Columns.Count + details.Parameters.Count); }

        /// <summary>
        /// Equal when the object ids match and the contexts are equal; the hash combines the
        /// context hash and object id.
        /// </summary>
        private sealed class MetadataDetailCacheKey : IEquatable<MetadataDetailCacheKey>
        {
            internal MetadataDetailCacheKey(MetadataCacheKey context, int objectId)
            {
                Context = context;
                ObjectId = objectId;
            }

            internal MetadataCacheKey Context { get; }
            internal int ObjectId { get; }

            public bool Equals(MetadataDetailCacheKey other)
            {
                return other != null && ObjectId == other.ObjectId && Context.Equals(other.Context);
            }

            public override bool Equals(object obj) { return Equals(obj as MetadataDetailCacheKey); }
            public override int GetHashCode() { return Context.GetHashCode() * 397 ^ ObjectId; }
        }

        /// <summary>
        /// CatalogEntry is compared by reference to tell whether the details belong to the snapshot
        /// currently stored, and it is the entry their items are charged to.
        /// </summary>
        private sealed class DetailEntry
        {
            internal DetailEntry(MetadataObjectDetails details, CacheEntry catalogEntry, long lastAccess)
            {
                Details = details;
                CatalogEntry = catalogEntry;
                LastAccess = lastAccess;
            }

            internal MetadataObjectDetails Details { get; }
            internal CacheEntry CatalogEntry { get; }
            internal long LastAccess { get; set; }
        }

        /// <summary>
        /// The linked source lets shutdown, the owner's token or Invalidate's Cancel stop the
        /// loader.
        /// </summary>
        private sealed class DetailFlight : IDisposable
        {
            private readonly CancellationTokenSource cancellation;
            private bool invalidated;
            internal DetailFlight(
                Task< MetadataObjectDetails > task,
                CacheEntry catalogEntry,
                CancellationToken shutdownToken,
                CancellationToken ownerCancellationToken)
            {
                Task = task;
                CatalogEntry = catalogEntry;
                cancellation = CancellationTokenSource.CreateLinkedTokenSource(shutdownToken, ownerCancellationToken);
            }

            internal Task< MetadataObjectDetails > Task { get; }
            internal CacheEntry CatalogEntry { get; }
            internal CancellationToken CancellationToken { get { return cancellation.Token; } }
            /// <summary>
            /// True after Invalidate or once either linked token is cancelled.
            /// </summary>
            internal bool IsInvalidated { get { return invalidated || cancellation.IsCancellationRequested; } }
            internal void Invalidate() { invalidated = true; }
            /// <summary>
            /// The completion's finally may already have disposed the source, so
            /// ObjectDisposedException is ignored.
            /// </summary>
            internal void Cancel() { try { cancellation.Cancel(); } catch (ObjectDisposedException) { } }
            public void Dispose() { cancellation.Dispose(); }
        }

        /// <summary>
        /// The object id set is built once from the snapshot's objects and answers membership
        /// checks for detail loads.
        /// </summary>
        private sealed class CacheEntry
        {
            private readonly HashSet<int> objectIds = new HashSet<int>();

            internal CacheEntry(MetadataSnapshot snapshot, DateTimeOffset expiresAt, long lastAccess)
            {
                Snapshot = snapshot;
                ExpiresAt = expiresAt;
                LastAccess = lastAccess;
                foreach (MetadataObject metadataObject in snapshot.Objects) objectIds.Add(metadataObject.Id);
            }
            internal MetadataSnapshot Snapshot { get; private set; }
            internal DateTimeOffset ExpiresAt { get; private set; }
            internal long LastAccess { get; set; }
            internal int RetainedDetailItemCount { get; private set; }
            internal bool ContainsObject(int objectId) { return objectIds.Contains(objectId); }
            /// <summary>
            /// Checked arithmetic makes the running total throw on overflow instead of wrapping.
            /// </summary>
            internal void AddDetailItems(int count)
            { RetainedDetailItemCount = checked(RetainedDetailItemCount + count); }
            internal void RemoveDetailItems(int count)
            { RetainedDetailItemCount = checked(RetainedDetailItemCount - count); }
        }

        /// <summary>
        /// Same cancellation model as DetailFlight, plus an LRU stamp for callers that join it.
        /// </summary>
        private sealed class RefreshFlight : IDisposable
        {
            private readonly CancellationTokenSource cancellation;
            private bool invalidated;
            internal RefreshFlight(
                Task< MetadataSnapshot > task,
                long lastAccess,
                CancellationToken shutdownToken,
                CancellationToken ownerCancellationToken)
            {
                Task = task;
                LastAccess = lastAccess;
                cancellation = CancellationTokenSource.CreateLinkedTokenSource(shutdownToken, ownerCancellationToken);
            }

            internal Task< MetadataSnapshot > Task { get; private set; }
            internal long LastAccess { get; set; }
            internal CancellationToken CancellationToken { get { return cancellation.Token; } }
            internal bool IsInvalidated { get { return invalidated || cancellation.IsCancellationRequested; } }
            internal void Invalidate() { invalidated = true; }
            internal void Cancel() { try { cancellation.Cancel(); } catch (ObjectDisposedException) { } }
            public void Dispose() { cancellation.Dispose(); }
        }

        /// <summary>
        /// Completes with true once the task ends; its failure is rethrown and handled by the
        /// caller's filter.
        /// </summary>
        private static async Task<bool> CompleteAfter(Task task) { await task.ConfigureAwait(false); return true; }
        private void NotifyContextRemoved(MetadataCacheKey key)
        {
            // The delegate is copied once, so every handler sees the same list while it is
            // invoked.
            Action<MetadataCacheKey> callbacks = ContextRemoved;
            if (callbacks == null) return;
            foreach (Action<MetadataCacheKey> callback in callbacks.GetInvocationList())
            {
                // Each handler runs on its own; an exception is swallowed so later handlers still
                // run and the cache operation in progress is not aborted.
                try { callback(key); }
                catch { }
            }
        }
        private void ThrowIfDisposed() { if (disposed) throw new ObjectDisposedException("BoundedMetadataCache"); }

        /// <summary>Releases metadata-cache resources.</summary>
        public void Dispose()
        {
            // Idempotent; maps are cleared under the lock without raising ContextRemoved.
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                entries.Clear();
                flights.Clear();
                detailEntries.Clear();
                detailFlights.Clear();
            }
            // Cancels every flight's linked token outside the lock, so running loaders see
            // cancellation and their completions cancel waiters.
            shutdown.Cancel();
            shutdown.Dispose();
        }
    }

    /// <summary>
    /// Default clock, a single shared instance reading DateTimeOffset.UtcNow.
    /// </summary>
    internal sealed class SystemMetadataCacheClock : IMetadataCacheClock
    {
        internal static readonly SystemMetadataCacheClock Instance = new SystemMetadataCacheClock();
        private SystemMetadataCacheClock() { }
        public DateTimeOffset UtcNow { get { return DateTimeOffset.UtcNow; } }
    }
}
