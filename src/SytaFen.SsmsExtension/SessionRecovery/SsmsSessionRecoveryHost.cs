/*
 * Carries out the recovery host contract for the editor shell. Capture takes a snapshot of the
 * open SQL tabs on the UI thread through the view registry. It then turns the snapshots into state
 * objects on a thread-pool thread. Restore sends each tab to the UI thread, where the document
 * restorer handles it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using SytaFen.Core.SessionRecovery;

namespace SytaFen.SsmsExtension.SessionRecovery
{
    internal sealed class SsmsSessionRecoveryHost : ISessionRecoveryHost
    {
        private readonly IUiThreadOperationExecutor uiThread;
        private readonly SsmsSessionRecoveryViewRegistry registry;
        private readonly SsmsSessionRecoveryDocumentRestorer restorer;

        /// <summary>
        /// Binds the shared UI-thread executor and the shared view registry, and creates a new
        /// restorer.
        /// </summary>
        internal SsmsSessionRecoveryHost()
            : this(SsmsUiThreadOperationExecutor.Instance, SsmsSessionRecoveryViewRegistry.Shared, new SsmsSessionRecoveryDocumentRestorer())
        {
        }

        internal SsmsSessionRecoveryHost(
            IUiThreadOperationExecutor uiThread,
            SsmsSessionRecoveryViewRegistry registry,
            SsmsSessionRecoveryDocumentRestorer restorer)
        {
            // All three collaborators are required; a null one fails construction at once rather
            // than on first use.
            this.uiThread = uiThread ?? throw new ArgumentNullException(nameof(uiThread));
            this.registry = registry ?? throw new ArgumentNullException(nameof(registry));
            this.restorer = restorer ?? throw new ArgumentNullException(nameof(restorer));
        }

        public async Task<IReadOnlyList<SessionRecoveryTabState>> CaptureOpenTabsAsync(CancellationToken cancellationToken)
        {
            var captures = await uiThread.RunAsync(() =>
            {
                ThreadHelper.ThrowIfNotOnUIThread(nameof(CaptureOpenTabsAsync));
                return registry.CaptureOpenTabs();
            }, cancellationToken).ConfigureAwait(false);
            // Checked again after the UI-thread step returns, so a cancel that arrives during
            // capture stops before conversion.
            cancellationToken.ThrowIfCancellationRequested();

            // ToArray runs the lazy Select right here on the pool thread, so the mapping is not
            // deferred to whoever enumerates the result.
            return await Task.Run(() => captures.Select(item => item.ToState()).ToArray(), cancellationToken)
                .ConfigureAwait(false);
        }

        public Task<SessionRecoveryTabRestoreResult> RestoreTabAsync(
            SessionRecoveryTabState tab,
            CancellationToken cancellationToken)
        {
            // The executor's task is returned without awaiting, so its result, exceptions and
            // cancellation pass straight through.
            return uiThread.RunAsync(() =>
            {
                ThreadHelper.ThrowIfNotOnUIThread(nameof(RestoreTabAsync));
                return restorer.Restore(tab);
            }, cancellationToken);
        }
    }
}
