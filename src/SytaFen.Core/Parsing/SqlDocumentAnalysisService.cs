/*
 * Debounces SQL document updates, runs a deep parse off the calling thread, and keeps the newest
 * successful parse snapshot for completion requests. Under one shared lock, each
 * UpdateDocumentAsync call cancels the previous pending request, records the version and a new
 * generation number, and links the caller's token with a shutdown token. AnalyzeAndPublishAsync
 * then waits out the debounce delay, parses on the thread pool, and publishes only if its
 * generation and version are still the latest. GetCompletionAnalysis pairs a fast lexical scan
 * with whatever snapshot is cached. After Dispose, update and completion calls throw
 * ObjectDisposedException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Scanning;

namespace SytaFen.Core.Parsing
{
    public sealed class SqlDocumentAnalysisService : IDisposable
    {
        public static readonly TimeSpan DefaultDebounceDelay = TimeSpan.FromMilliseconds(200);

        private readonly ISqlDeepParser parser;
        private readonly IAsyncDelay delay;
        private readonly TimeSpan debounceDelay;
        private readonly object gate = new object();
        private readonly CancellationTokenSource shutdown = new CancellationTokenSource();
        /// <summary>
        /// Linked source of the most recent request. The request's finally clears it, so a later
        /// update only cancels a source that is still in flight.
        /// </summary>
        private CancellationTokenSource pendingCancellation;
        private SqlParseSnapshot currentSnapshot;
        /// <summary>
        /// Starts at -1 so that the first valid version, 0, passes the stale-version check.
        /// </summary>
        private long latestRequestedVersion = -1;
        /// <summary>
        /// Rises on every accepted update, even one that repeats a version. If version 5 is sent
        /// twice, the requests get generations 1 and 2, and only generation 2 may publish or record
        /// a failure.
        /// </summary>
        private long requestGeneration;
        private bool disposed;
        /// <summary>
        /// Set when the newest request's parse throws or returns null. Cleared on each successful
        /// publish.
        /// </summary>
        private string lastFailureCode;

        public SqlDocumentAnalysisService(ISqlDeepParser parser)
            : this(parser, SystemAsyncDelay.Instance, DefaultDebounceDelay)
        {
        }

        public SqlDocumentAnalysisService(ISqlDeepParser parser, IAsyncDelay delay, TimeSpan debounceDelay)
        {
            this.parser = parser ?? throw new ArgumentNullException(nameof(parser));
            this.delay = delay ?? throw new ArgumentNullException(nameof(delay));
            if (debounceDelay < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(debounceDelay));
            }

            this.debounceDelay = debounceDelay;
        }

        public TimeSpan DebounceDelay
        {
            get { return debounceDelay; }
        }

        public SqlParseSnapshot CurrentSnapshot
        {
            get
            {
                lock (gate)
                {
                    return currentSnapshot;
                }
            }
        }

        public long LatestRequestedVersion
        {
            get
            {
                lock (gate)
                {
                    return latestRequestedVersion;
                }
            }
        }

        public string LastFailureCode
        {
            get
            {
                lock (gate)
                {
                    return lastFailureCode;
                }
            }
        }

        public Task<bool> UpdateDocumentAsync(
            string text,
            long documentVersion,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (text == null)
            {
                throw new ArgumentNullException(nameof(text));
            }

            if (documentVersion < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(documentVersion));
            }

            CancellationTokenSource combined;
            long generation;
            lock (gate)
            {
                ThrowIfDisposed();
                // Equal versions are accepted and restart the debounce. A lower one returns false
                // without touching pending work: if the latest is 7, a request for 6 gets false.
                if (documentVersion < latestRequestedVersion)
                {
                    return Task.FromResult(false);
                }

                if (pendingCancellation != null)
                {
                    pendingCancellation.Cancel();
                }

                latestRequestedVersion = documentVersion;
                generation = ++requestGeneration;
                // Cancels when either the caller's token or Dispose fires. AnalyzeAndPublishAsync
                // owns this source and disposes it in its finally block.
                combined = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, shutdown.Token);
                pendingCancellation = combined;
            }

            // Runs outside the lock. Cancellation ends the task as canceled rather than returning
            // false.
            return AnalyzeAndPublishAsync(text, documentVersion, generation, combined);
        }

        public SqlCompletionAnalysis GetCompletionAnalysis(string text, int position, long documentVersion)
        {
            if (documentVersion < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(documentVersion));
            }

            // The scan reads no shared state, so it runs before the lock is taken. The cached
            // snapshot may belong to an older version than documentVersion.
            var fastScan = SqlLexicalContextScanner.Scan(text, position);
            SqlParseSnapshot cached;
            lock (gate)
            {
                ThrowIfDisposed();
                cached = currentSnapshot;
            }

            return new SqlCompletionAnalysis(documentVersion, fastScan, cached);
        }

        public void Dispose()
        {
            CancellationTokenSource pending;
            lock (gate)
            {
                if (disposed)
                {
                    return;
                }

                // Set under the lock so that any analysis still running sees it and declines to
                // publish.
                disposed = true;
                pending = pendingCancellation;
                pendingCancellation = null;
                if (pending != null)
                {
                    pending.Cancel();
                }
            }

            // Cancelling shutdown also cancels every linked request source that has not yet been
            // disposed.
            shutdown.Cancel();
            shutdown.Dispose();
        }

        private async Task<bool> AnalyzeAndPublishAsync(
            string text,
            long documentVersion,
            long generation,
            CancellationTokenSource requestCancellation)
        {
            try
            {
                await delay.DelayAsync(debounceDelay, requestCancellation.Token).ConfigureAwait(false);
                // Catches cancellation that a delay implementation reports by returning normally
                // instead of throwing.
                requestCancellation.Token.ThrowIfCancellationRequested();

                SqlParseSnapshot snapshot;
                try
                {
                    snapshot = await Task.Run(() => parser.Parse(text, documentVersion, requestCancellation.Token), requestCancellation.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (requestCancellation.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception)
                {
                    lock (gate)
                    {
                        // Only the newest live request may record a failure, so a superseded parse
                        // cannot overwrite the status.
                        if (!disposed && generation == requestGeneration)
                        {
                            lastFailureCode = "SA-RLY-PRS-001";
                        }
                    }

                    return false;
                }

                requestCancellation.Token.ThrowIfCancellationRequested();
                lock (gate)
                {
                    // A result is published only if nothing newer arrived, the service is live,
                    // and the snapshot exists and carries the requested version.
                    if (disposed || generation != requestGeneration || documentVersion != latestRequestedVersion || snapshot == null || snapshot.DocumentVersion != documentVersion)
                    {
                        // Only a null snapshot for the current request counts as a failure.
                        // Results that were superseded or carry a mismatched version are dropped
                        // silently.
                        if (!disposed && generation == requestGeneration && documentVersion == latestRequestedVersion && snapshot == null)
                        {
                            lastFailureCode = "SA-RLY-PRS-001";
                        }

                        return false;
                    }

                    currentSnapshot = snapshot;
                    lastFailureCode = null;
                    return true;
                }
            }
            finally
            {
                lock (gate)
                {
                    // A newer update may already have replaced the pending source. The reference
                    // check avoids clearing that newer source.
                    if (ReferenceEquals(pendingCancellation, requestCancellation))
                    {
                        pendingCancellation = null;
                    }
                }

                requestCancellation.Dispose();
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(SqlDocumentAnalysisService));
            }
        }
    }
}
