/*
 * Connects view-registry state changes and option changes to debounced session captures, and also
 * runs manual save, restore, clear and a shutdown capture with a time limit, all through the
 * injected operations. The flags and the last scheduled task are shared state read and written
 * under one lock; debouncer calls and awaits happen outside it. A snapshot that exists at
 * construction is protected from automatic overwrites. Protection ends on a manual save, a
 * meaningful mutation or a fully successful restore, and a successful clear turns it back on. Each
 * public command first cancels any pending debounced capture. Dispose unsubscribes from both
 * events.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.SessionRecovery;

namespace SytaFen.SsmsExtension.SessionRecovery
{
    internal sealed class SessionRecoveryController : ISessionRecoveryCommandRuntime, IDisposable
    {
        private readonly ISessionRecoveryOperations operations;
        private readonly SessionRecoveryDebouncer debouncer;
        private readonly SsmsSessionRecoveryViewRegistry registry;
        /// <summary>
        /// Guards the four flags and lastScheduledCapture; no await or debouncer call runs while it
        /// is held.
        /// </summary>
        private readonly object gate = new object();
        private bool autoSaveEnabled;
        /// <summary>
        /// While true, automatic captures are held back so they cannot overwrite the snapshot that
        /// is already persisted.
        /// </summary>
        private bool startupSnapshotProtected;
        /// <summary>
        /// True only while RestoreMissingAsync runs; state changes raised during that time schedule
        /// nothing.
        /// </summary>
        private bool restoring;
        private bool disposed;
        /// <summary>
        /// Starts as a completed task, so DrainScheduledCaptureAsync returns at once when nothing
        /// was ever scheduled.
        /// </summary>
        private Task lastScheduledCapture = Task.CompletedTask;

        internal SessionRecoveryController(
            ISessionRecoveryOperations operations,
            SsmsSessionRecoveryViewRegistry registry,
            bool autoSaveEnabled,
            SessionRecoveryDebouncer debouncer = null)
        {
            this.operations = operations ?? throw new ArgumentNullException(nameof(operations));
            this.registry = registry ?? throw new ArgumentNullException(nameof(registry));
            this.autoSaveEnabled = autoSaveEnabled;
            this.debouncer = debouncer ?? new SessionRecoveryDebouncer();
            // Any snapshot that exists at startup begins protected.
            startupSnapshotProtected = operations.HasSnapshot;
            registry.StateChanged += OnStateChanged;
            // A static event keeps this instance reachable until Dispose removes the handler.
            SessionRecoveryOptionsStore.Changed += OnOptionsChanged;
            SessionRecoveryTrace.Initialize(autoSaveEnabled, operations.HasSnapshot);
        }

        public bool HasSnapshot => operations.HasSnapshot;

        public async Task<SessionRecoverySaveResult> SaveNowAsync(CancellationToken cancellationToken)
        {
            debouncer.Cancel();
            // A manual save is an explicit overwrite, so it lifts protection for later automatic
            // captures too.
            lock (gate) { startupSnapshotProtected = false; }
            return await CaptureAsync(SessionRecoveryCaptureReason.ManualSave, cancellationToken).ConfigureAwait(false);
        }

        public async Task<SessionRecoveryRestoreResult> RestoreLastSessionAsync(CancellationToken cancellationToken)
        {
            debouncer.Cancel();
            SessionRecoveryTrace.RestoreStarted();
            SessionRecoveryRestoreResult result = null;
            try
            {
                // Set inside the try so the finally always resets it, even if the restore throws
                // or is cancelled.
                lock (gate) { restoring = true; }
                result = await operations.RestoreMissingAsync(cancellationToken).ConfigureAwait(false);
                SessionRecoveryTrace.RestoreFinished(result);
                return result;
            }
            finally
            {
                lock (gate)
                {
                    restoring = false;
                    // Protection is lifted only on a full success; for example, 3 requested and 2
                    // completed keeps it. A throw leaves result null, and protection also stays.
                    if (result is {
                        LoadStatus: SessionRecoveryLoadStatus.Success,
                        Failure: null }
                        && result.RestoreCompletedCount == result.RestoreRequestedCount)
                    { startupSnapshotProtected = false; }
                }
            }
        }

        public async Task<bool> ClearSavedSessionAsync(CancellationToken cancellationToken)
        {
            debouncer.Cancel();
            SessionRecoveryTrace.ClearStarted();
            var cleared = await operations.ClearAsync(cancellationToken).ConfigureAwait(false);
            // Once the file is cleared, automatic captures stay blocked until a meaningful
            // mutation or a manual save.
            if (cleared) { lock (gate) { startupSnapshotProtected = true; } }
            SessionRecoveryTrace.ClearFinished(cleared, cleared ? null : new SessionRecoveryFailure("clear"));
            return cleared;
        }

        internal async Task ShutdownAsync(TimeSpan timeout)
        {
            SessionRecoveryTrace.ShutdownStarted();
            bool writable;
            // Reads all four flags in one lock so the decision uses a consistent view.
            lock (gate) { writable = !disposed && autoSaveEnabled && !startupSnapshotProtected && !restoring; }
            // Cancels regardless of writability, so no debounced capture starts once shutdown
            // begins.
            debouncer.Cancel();
            if (!writable) { return; }
            // The timeout is used twice: as the capture's token and in a Delay race. Shutdown
            // therefore returns after about the timeout even if the capture ignores cancellation.
            using var timeoutSource = new CancellationTokenSource(timeout);
            var capture = CaptureAsync(SessionRecoveryCaptureReason.ShutdownLive, timeoutSource.Token);
            try
            {
                if (await Task.WhenAny(capture, Task.Delay(timeout, CancellationToken.None)).ConfigureAwait(false) == capture)
                {
                    // Awaiting the finished capture rethrows its exception to the caller; only
                    // cancellation is swallowed below.
                    await capture.ConfigureAwait(false);
                    return;
                }
                // On timeout the capture keeps running after cancellation is requested, and a
                // later fault is only logged.
                timeoutSource.Cancel();
                capture.ContinueWith(
                    task => ExtensionLog.Record("session-recovery-shutdown", task.Exception),
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Returns the latest task seen at call time; captures scheduled afterwards are not
        /// awaited.
        /// </summary>
        internal Task DrainScheduledCaptureAsync() { lock (gate) { return lastScheduledCapture; } }

        private void OnOptionsChanged(bool enabled)
        {
            lock (gate) { autoSaveEnabled = enabled; }
            SessionRecoveryTrace.SetAutoSave(enabled);
            // Enabling schedules nothing by itself; the next state change does.
            if (!enabled) { debouncer.Cancel(); }
        }

        private void OnStateChanged(SessionRecoveryCaptureReason reason)
        {
            bool schedule;
            lock (gate)
            {
                if (disposed || restoring || !autoSaveEnabled) { return; }
                if (startupSnapshotProtected)
                {
                    // Only NewTab, Save or ConnectionContext end protection. After the first of
                    // these, any reason schedules.
                    if (!IsMeaningfulMutation(reason)) { return; }
                    startupSnapshotProtected = false;
                }
                schedule = true;
            }
            if (!schedule) { return; }
            // Scheduled outside the lock; the debouncer's token is passed through to the capture.
            var scheduled = debouncer.Schedule(async token => await CaptureAsync(reason, token).ConfigureAwait(false));
            lock (gate) { lastScheduledCapture = scheduled; }
            // Faults are logged here because no caller awaits the debounced task.
            scheduled.ContinueWith(
                task => ExtensionLog.Record("session-recovery-capture", task.Exception),
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
        }

        private async Task<SessionRecoverySaveResult> CaptureAsync(
            SessionRecoveryCaptureReason reason,
            CancellationToken cancellationToken)
        {
            // Read once so the requested and finished trace entries carry the same generation.
            var generation = debouncer.Generation;
            SessionRecoveryTrace.CaptureRequested(reason, generation);
            var result = await operations.CaptureAsync(reason, cancellationToken).ConfigureAwait(false);
            SessionRecoveryTrace.CaptureFinished(result, reason, generation);
            return result;
        }

        private static bool IsMeaningfulMutation(SessionRecoveryCaptureReason reason)
        {
            return reason == SessionRecoveryCaptureReason.NewTab
                || reason == SessionRecoveryCaptureReason.Save
                || reason == SessionRecoveryCaptureReason.ConnectionContext;
        }

        public void Dispose()
        {
            // Idempotent: a second call returns before unsubscribing or disposing again.
            lock (gate) { if (disposed) { return; } disposed = true; }
            registry.StateChanged -= OnStateChanged;
            SessionRecoveryOptionsStore.Changed -= OnOptionsChanged;
            debouncer.Dispose();
        }
    }
}
