/*
 * Adapts SessionRecoveryManager to ISessionRecoveryOperations. Snapshot checks, restore and clear
 * pass straight through, and after each capture an optional encrypted history record is written.
 * The history write runs on the thread pool after the capture finishes, and its failures never
 * change the capture result returned to the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.SessionRecovery;

namespace SytaFen.SsmsExtension.SessionRecovery
{
    internal sealed class SessionRecoveryOperations : ISessionRecoveryOperations
    {
        private readonly SessionRecoveryManager manager;
        private readonly SytaFen.SsmsExtension.Productivity.EncryptedSessionHistory history;
        /// <summary>
        /// history may be null, in which case captures are kept only by the manager.
        /// </summary>
        internal SessionRecoveryOperations(
            SessionRecoveryManager manager,
            SytaFen.SsmsExtension.Productivity.EncryptedSessionHistory history = null)
        {
            this.manager = manager ?? throw new ArgumentNullException(nameof(manager));
            this.history = history;
        }
        public bool HasSnapshot => manager.HasSnapshot;
        public async Task<SessionRecoverySaveResult> CaptureAsync(
            SessionRecoveryCaptureReason reason, CancellationToken cancellationToken)
        {
            var result = await manager.CaptureAsync(reason, cancellationToken)
                .ConfigureAwait(false);
            try
            {
                // The record is marked manual only for ManualSave captures. Cancellation while
                // recording is swallowed and other exceptions are logged, so the completed capture
                // result is still returned.
                if (history != null)
                    await Task.Run(() => history.Record(
                            result, reason == SessionRecoveryCaptureReason.ManualSave), cancellationToken)
                        .ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) { ExtensionLog.Record("session-history-save", exception); }
            return result;
        }
        public Task<SessionRecoveryRestoreResult> RestoreMissingAsync(CancellationToken cancellationToken)
        {
            return manager.RestoreMissingAsync(cancellationToken);
        }
        public Task<bool> ClearAsync(CancellationToken cancellationToken)
        {
            return manager.ClearAsync(cancellationToken);
        }
    }
}
