/*
 * Throttles catalog freshness checks per connection and reloads metadata only when a probed
 * fingerprint changes. `EnsureFreshAsync` finds or creates the entry for the request's cache key,
 * and when the entry is due it starts a single `CheckAsync` that all concurrent callers for that
 * key await together. `CheckAsync` probes the fingerprint with a five-second limit, runs the
 * reload delegate on change, and in every outcome schedules the next check and releases waiters.
 * At most two entries are tracked, and the least recently used idle entry is evicted.
 * `ShutdownAsync` stops new checks, cancels the running ones and waits for them to finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Metadata;
using SytaFen.Core.Metadata.Caching;

namespace SytaFen.SsmsExtension.Metadata
{
    internal sealed class MetadataFreshnessCoordinator
    {
        /// <summary>
        /// Wait after a completed check, whether the catalog was unchanged or reloaded, before the
        /// same key is probed again.
        /// </summary>
        internal static readonly TimeSpan MinimumInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Longer wait applied after a failed, cancelled or timed-out check.
        /// </summary>
        internal static readonly TimeSpan FailureBackoff = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Guards the entries map, the counters, `lastOutcome` and each entry's `Access`,
        /// `NextCheck` and `Flight`.
        /// </summary>
        private readonly object gate = new object();
        private readonly Func<MetadataConnectionRequest, CancellationToken, Task<string>> probe;
        private readonly IMetadataCacheClock clock;
        private readonly Dictionary<MetadataCacheKey, Entry> entries = new Dictionary<MetadataCacheKey, Entry>();
        /// <summary>
        /// Cancelled by `ShutdownAsync`; its token limits both the probe and the reload, so
        /// shutdown interrupts a running check.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private bool stopped;
        /// <summary>
        /// Monotonic counter stamped into `Entry.Access`, giving eviction a least-recently-used
        /// order.
        /// </summary>
        private long sequence;
        private int checks;
        private int reloads;
        private int failures;
        private string lastOutcome = "not-observed";

        internal MetadataFreshnessCoordinator(Func<MetadataConnectionRequest, CancellationToken, Task<string>> probe, IMetadataCacheClock clock = null)
        {
            this.probe = probe ?? throw new ArgumentNullException(nameof(probe));
            this.clock = clock;
        }

        /// <summary>
        /// Uses the injected clock when one is supplied and the system UTC time otherwise.
        /// </summary>
        private DateTimeOffset Now => clock?.UtcNow ?? DateTimeOffset.UtcNow;

        internal int Count { get { lock (gate) { return entries.Count; } } }

        internal string Format()
        {
            lock (gate)
            {
                // The interval figures in this text are fixed literals and are not read from the
                // fields above.
                return "Latest automatic metadata freshness: checks=" + checks + ", reloads=" + reloads + ", failures=" + failures + ", outcome=" + lastOutcome + ", contexts=" + entries.Count + ", minimum-interval-seconds=5, active-editor-pulse-seconds=10, failure-backoff-seconds=30" + Environment.NewLine;
            }
        }

        /// <summary>
        /// Returns at once after shutdown, while the key is throttled, or when the map is full of
        /// busy entries; otherwise it awaits the key's single check. A caller that finds a check
        /// already running joins that check instead of starting another.
        /// </summary>
        internal async Task EnsureFreshAsync(MetadataConnectionRequest request, Func<CancellationToken, Task<bool>> reload, CancellationToken waiter)
        {
            waiter.ThrowIfCancellationRequested();
            Entry entry;
            TaskCompletionSource<bool> completion = null;
            Task flight;
            lock (gate)
            {
                if (stopped)
                {
                    return;
                }
                MetadataCacheKey key = MetadataCacheKey.From(request.Connection);
                if (!entries.TryGetValue(key, out entry))
                {
                    // The map holds at most two keys. Example: if A is idle with Access 3, B is in
                    // flight with Access 5, and C arrives, then A is evicted; if both A and B are
                    // in flight, no idle victim exists and C is skipped.
                    if (entries.Count == 2)
                    {
                        KeyValuePair<MetadataCacheKey, Entry> victim = entries
                            .Where(pair => pair.Value.Flight == null)
                            .OrderBy(pair => pair.Value.Access)
                            .FirstOrDefault();
                        if (victim.Key == null)
                        {
                            return;
                        }
                        entries.Remove(victim.Key);
                    }
                    entries.Add(key, entry = new Entry());
                }
                // The access stamp is refreshed even when the check is then throttled, so a
                // frequently used key survives eviction.
                entry.Access = ++sequence;
                if (entry.Flight == null)
                {
                    // Inside the throttle window the call returns without waiting and without
                    // starting a probe.
                    if (Now < entry.NextCheck)
                    {
                        return;
                    }
                    // Asynchronous continuations keep awaiters from running inline when
                    // `CheckAsync` completes the source while it holds `gate`.
                    completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    entry.Flight = completion.Task;
                }
                flight = entry.Flight;
            }
            if (completion != null)
            {
                // Started without being awaited here; `CheckAsync` catches every exception and
                // always completes `completion`, so `flight` always finishes.
                _ = CheckAsync(request, entry, reload, completion);
            }
            TaskCompletionSource<bool> cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Cancelling `waiter` ends only this caller's wait and throws
            // `OperationCanceledException`; the shared check keeps running for the other callers.
            using (waiter.Register(() => cancelled.TrySetResult(true)))
            {
                await Task.WhenAny(flight, cancelled.Task).ConfigureAwait(false);
                waiter.ThrowIfCancellationRequested();
                // The flight task is completed only with `TrySetResult(true)`, so awaiting it does
                // not raise probe or reload errors.
                await flight.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs one check for an entry: probe, compare, optionally reload, then record the result.
        /// Its finally block is the only place that clears `Flight` and sets `NextCheck`.
        /// </summary>
        private async Task CheckAsync(MetadataConnectionRequest request, Entry entry, Func<CancellationToken, Task<bool>> reload, TaskCompletionSource<bool> completion)
        {
            TimeSpan delay = MinimumInterval;
            try
            {
                lock (gate)
                {
                    checks++;
                    lastOutcome = "checking";
                }
                string fingerprint;
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
                {
                    // The probe gets five seconds; a timeout or a shutdown surfaces as
                    // cancellation and leads to the failure backoff.
                    timeout.CancelAfter(TimeSpan.FromSeconds(5));
                    fingerprint = await probe(request, timeout.Token).ConfigureAwait(false);
                }
                // A null or empty fingerprint counts as a failure, so the entry backs off for 30
                // seconds.
                if (string.IsNullOrEmpty(fingerprint))
                {
                    throw new InvalidOperationException("Catalog fingerprint unavailable.");
                }
                // A new entry starts with a null fingerprint, so its first successful probe always
                // triggers a reload.
                if (!StringComparer.Ordinal.Equals(entry.Fingerprint, fingerprint))
                {
                    lock (gate)
                    {
                        reloads++;
                        lastOutcome = "reloading";
                    }
                    if (!await reload(lifetime.Token).ConfigureAwait(false))
                    {
                        throw new InvalidOperationException("Catalog freshness reload unavailable.");
                    }
                    lock (gate)
                    {
                        lastOutcome = "reloaded";
                    }
                }
                else
                {
                    lock (gate)
                    {
                        lastOutcome = "unchanged";
                    }
                }
                // Reached only when the catalog is unchanged or the reload succeeded; a failed
                // reload keeps the old fingerprint, so the next check tries the reload again.
                entry.Fingerprint = fingerprint;
            }
            catch (OperationCanceledException)
            {
                delay = FailureBackoff;
                lock (gate)
                {
                    failures++;
                    lastOutcome = "cancelled-or-timeout";
                }
            }
            catch (Exception error)
            {
                delay = FailureBackoff;
                lock (gate)
                {
                    failures++;
                    lastOutcome = "failed";
                }
                ExtensionLog.Record("metadata-freshness", error);
            }
            finally
            {
                lock (gate)
                {
                    // Example: a check finishing successfully at time T allows the next probe at
                    // T+5s, and a failed one at T+30s. `Flight` is cleared before waiters are
                    // released.
                    entry.NextCheck = Now.Add(delay);
                    entry.Flight = null;
                    completion.TrySetResult(true);
                }
            }
        }

        /// <summary>
        /// Can be called more than once; only the first call does the work. Setting `stopped` makes
        /// later `EnsureFreshAsync` calls return immediately. The running checks are awaited before
        /// `lifetime` is disposed, because their linked token sources still use it.
        /// </summary>
        internal async Task ShutdownAsync()
        {
            Task[] flights;
            lock (gate)
            {
                if (stopped)
                {
                    return;
                }
                stopped = true;
                lifetime.Cancel();
                flights = entries.Values.Where(entry => entry.Flight != null).Select(entry => entry.Flight).ToArray();
            }
            await Task.WhenAll(flights).ConfigureAwait(false);
            lock (gate)
            {
                entries.Clear();
            }
            lifetime.Dispose();
        }

        /// <summary>
        /// Per-key state. `Fingerprint` is written outside the lock, but only by the one
        /// `CheckAsync` that owns the entry's current flight.
        /// </summary>
        private sealed class Entry
        {
            internal string Fingerprint;
            internal DateTimeOffset NextCheck;
            internal long Access;
            internal Task Flight;
        }
    }
}
