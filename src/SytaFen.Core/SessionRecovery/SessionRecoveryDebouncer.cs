/*
 * Delays an action until a quiet period has passed, and drops any earlier action that is still
 * waiting. Schedule swaps in a fresh CancellationTokenSource under the lock, cancelling the
 * previous one, and RunAsync then waits, checks the token and runs the action. Cancel and Dispose
 * cancel whatever is pending. The fields pending, generation and disposed are shared and only
 * touched inside the gate lock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SytaFen.Core.SessionRecovery
{
    /// <summary>Coalesces frequent text edits into one post-quiet-period action.</summary>
    public sealed class SessionRecoveryDebouncer : IDisposable
    {
        public static readonly TimeSpan DefaultDelay = TimeSpan.FromSeconds(3);
        private readonly TimeSpan delay;
        /// <summary>
        /// Used in place of Task.Delay when supplied; it receives the configured delay and the
        /// schedule's token.
        /// </summary>
        private readonly Func<TimeSpan, CancellationToken, Task> delayAsync;
        private readonly object gate = new object();
        private CancellationTokenSource pending;
        /// <summary>
        /// Both Schedule and Cancel increment this, so a caller holding an earlier value can tell
        /// that a later schedule or cancel has happened since.
        /// </summary>
        private long generation;
        private bool disposed;

        public SessionRecoveryDebouncer(TimeSpan? delay = null, Func<TimeSpan, CancellationToken, Task> delayAsync = null)
        {
            this.delay = delay ?? DefaultDelay;
            if (this.delay < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(delay));
            this.delayAsync = delayAsync ?? Task.Delay;
        }

        public long Generation { get { lock (gate) return generation; } }

        public Task Schedule(Func<CancellationToken, Task> action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            CancellationTokenSource source;
            lock (gate)
            {
                // After disposal, nothing is scheduled and the returned task is already complete.
                if (disposed) return Task.CompletedTask;
                pending?.Cancel();
                pending?.Dispose();
                // Each schedule owns its own source; RunAsync disposes it when it finishes.
                pending = new CancellationTokenSource();
                source = pending;
                generation++;
            }
            return RunAsync(source, action);
        }

        public void Cancel()
        {
            lock (gate) { pending?.Cancel(); pending?.Dispose(); pending = null; generation++; }
        }

        private async Task RunAsync(CancellationTokenSource source, Func<CancellationToken, Task> action)
        {
            try
            {
                await delayAsync(delay, source.Token).ConfigureAwait(false);
                // An injected delay may complete normally even when cancelled, so the token is
                // checked again before the action runs.
                source.Token.ThrowIfCancellationRequested();
                await action(source.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (source.IsCancellationRequested) { }
            finally
            {
                // A newer Schedule may already have replaced pending, so it is cleared only if it
                // still refers to this run's source.
                lock (gate) { if (ReferenceEquals(pending, source)) pending = null; }
                source.Dispose();
            }
        }

        public void Dispose()
        {
            // The flag is set first so that a concurrent Schedule returns early; a second Dispose
            // returns without cancelling again.
            lock (gate) { if (disposed) return; disposed = true; }
            Cancel();
        }
    }
}
