/*
 * Tests the metadata cache and snapshot store against a scripted in-memory provider. A request
 * pairs an editor context stamp from EditorContextRegistry with its connection. The cache runs a
 * supplied loader for the request, and PublishRetained copies what it kept into the store. Store
 * lookups match either the exact stamp or a later stamp on the same connection. Loader failures
 * must surface as an Unavailable snapshot with a failure kind, while caller cancellation and
 * invalidation must leave nothing retained.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Context;
using SytaFen.Core.Metadata;
using SytaFen.Core.Metadata.Caching;
using Xunit;

namespace SytaFen.Core.Tests
{
    /// <summary>Job 2 rules below the refresh controller: cache refresh over an in-memory provider, failure kinds, cancellation and stale contexts.</summary>
    public sealed class MetadataRefreshJobTests
    {
        /// <summary>
        /// One connection shared by every test; the reconnect case differs from it only in the
        /// database.
        /// </summary>
        private static readonly ConnectionContextInfo Sales = ConnectionContextInfo.FromHostValues("srv", "Sales", "reader");

        [Fact]
        public void PublishedSnapshotServesItsStampAndOnlyCompatibleLaterStamps()
        {
            var registry = new EditorContextRegistry();
            // Refresh takes a tab key, two numbers and a connection, and returns an entry whose
            // Stamp identifies that editor state.
            var stamp = registry.Refresh("tab-1", 1, 0, Sales).Stamp;
            var store = new MetadataSnapshotStore();
            store.Publish(Catalog(stamp), Sales);

            Assert.True(store.TryGet(stamp, out _));
            // A later refresh of the same tab on the same connection gives a new stamp. Exact
            // lookup now fails, but the compatible lookup still returns the published snapshot.
            var typed = registry.Refresh("tab-1", 2, 5, Sales).Stamp;
            Assert.False(store.TryGet(typed, out _));
            Assert.True(store.TryGetCompatible(typed, out _));
            // Switching the database from Sales to Hr breaks compatibility, so even the tolerant
            // lookup refuses the old snapshot.
            var reconnected = registry.Refresh("tab-1", 3, 5, ConnectionContextInfo.FromHostValues("srv", "Hr", "reader")).Stamp;
            Assert.False(store.TryGetCompatible(reconnected, out _));
        }

        [Theory]
        [InlineData("throw", MetadataFailureKind.ProviderFailed)]
        [InlineData("denied", MetadataFailureKind.PermissionDenied)]
        [InlineData("malformed", MetadataFailureKind.MalformedResult)]
        [InlineData("stale", MetadataFailureKind.MalformedResult)]
        [InlineData("hang", MetadataFailureKind.Timeout)]
        public async Task ProviderFailureIsPublishedAsUnavailableWithItsKind(string behaviour, MetadataFailureKind expected)
        {
            var request = Request();
            var cache = new BoundedMetadataCache();
            var store = new MetadataSnapshotStore();
            // The 50 ms acquisition timeout ends the hang case quickly, and it is reported as
            // Timeout instead of waiting on the infinite delay.
            var acquisition = new MetadataAcquisitionService(new Provider(behaviour), new MetadataAcquisitionOptions(TimeSpan.FromMilliseconds(50)));

            // For every behaviour the refresh must complete without throwing. The failure becomes
            // a retained snapshot, not an exception.
            await cache.RefreshAsync(request, token => acquisition.AcquireAsync(request, token), CancellationToken.None);
            // PublishRetained must return true, and the store must then hold a snapshot under the
            // request's own stamp.
            Assert.True(cache.PublishRetained(request, store));

            Assert.True(store.TryGet(request.ContextStamp, out var snapshot));
            Assert.Equal(MetadataLoadState.Unavailable, snapshot.State);
            // The stale case expects MalformedResult: a snapshot stamped for a different context
            // is treated like a bad result.
            Assert.Equal(expected, snapshot.FailureKind);
        }

        [Fact]
        public async Task CallerCancellationIsNotReportedAsTimeoutAndRetainsNothing()
        {
            var request = Request();
            var cache = new BoundedMetadataCache();
            var acquisition = new MetadataAcquisitionService(new Provider("hang"));
            // This token source cancels itself after 50 ms, and no acquisition options are passed,
            // so the hang ends through the caller's token.
            using var cancellation = new CancellationTokenSource(50);

            await Assert.ThrowsAnyAsync<OperationCanceledException>(
                () => cache.RefreshAsync(request, token => acquisition.AcquireAsync(request, token), cancellation.Token));
            // Unlike the timeout case, cancellation throws and retains no Unavailable snapshot at
            // all.
            Assert.False(cache.TryGet(request, out _));
        }

        [Fact]
        public async Task InvalidationDuringRefreshDiscardsTheLateSnapshot()
        {
            var request = Request();
            var cache = new BoundedMetadataCache();
            var load = new TaskCompletionSource<MetadataSnapshot>();
            // The loader is a pending TaskCompletionSource, so the refresh is still in flight when
            // Invalidate runs.
            var refresh = cache.RefreshAsync(request, _ => load.Task, CancellationToken.None);

            // Invalidate must report true for a request with a refresh in flight. The load is
            // completed only afterwards.
            Assert.True(cache.Invalidate(request));
            load.SetResult(Catalog(request.ContextStamp));

            // The late result is discarded: awaiting the refresh throws a cancellation, and the
            // cache holds nothing for the request.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => refresh);
            Assert.False(cache.TryGet(request, out _));
        }

        /// <summary>
        /// Each call uses a fresh registry, so the stamp is that of a first refresh of tab-1 on
        /// Sales.
        /// </summary>
        private static MetadataConnectionRequest Request() =>
            new MetadataConnectionRequest(new EditorContextRegistry().Refresh("tab-1", 1, 0, Sales).Stamp, Sales);

        private static MetadataSnapshot Catalog(EditorContextStamp stamp) =>
            new MetadataSnapshot(stamp, MetadataLoadState.Available,
                new[] { new MetadataSchema(1, "dbo") },
                new[] { new MetadataObject(10, 1, "Orders", MetadataObjectKind.Table) },
                Array.Empty<MetadataColumn>(), Array.Empty<MetadataParameter>(), Array.Empty<MetadataUserDefinedType>());

        /// <summary>
        /// Each instance scripts one behaviour. Three cases throw an exception type that maps to a
        /// failure kind, one returns a snapshot for another stamp, and one waits until its token is
        /// cancelled. Any other string returns a good catalog.
        /// </summary>
        private sealed class Provider : IMetadataProvider
        {
            private readonly string behaviour;

            internal Provider(string behaviour) => this.behaviour = behaviour;

            public async Task<MetadataSnapshot> AcquireAsync(MetadataConnectionRequest request, CancellationToken cancellationToken)
            {
                switch (behaviour)
                {
                    case "throw": throw new InvalidOperationException();
                    case "denied": throw new UnauthorizedAccessException();
                    case "malformed": throw new FormatException();
                    // The stamp comes from a different refresh, so the returned snapshot does not
                    // belong to the request.
                    case "stale": return Catalog(new EditorContextRegistry().Refresh("tab-1", 2, 0, Sales).Stamp);
                    // An infinite delay ends only by throwing when the token is cancelled, so this
                    // case never reaches the return below.
                    case "hang": await Task.Delay(Timeout.Infinite, cancellationToken); break;
                }

                return Catalog(request.ContextStamp);
            }

            /// <summary>
            /// Definitions are not needed by these tests.
            /// </summary>
            public Task<MetadataDefinitionResult> GetDefinitionAsync(MetadataConnectionRequest request, int objectId, CancellationToken cancellationToken) =>
                throw new NotSupportedException();
        }
    }
}
