/*
 * Holds the one process-wide session recovery controller. InitializeAsync builds it under a lock:
 * a DPAPI-protected repository on an atomic file store, a manager, operations and the shared view
 * registry. Repeated calls do nothing. CommandRuntime throws until initialization and again after
 * shutdown.
 */
using System;
using System.Threading.Tasks;
using SytaFen.Core.SessionRecovery;
using SytaFen.SsmsExtension.Productivity;

namespace SytaFen.SsmsExtension.SessionRecovery
{
    internal static class SessionRecoveryRuntime
    {
        private static readonly object Gate = new object();
        private static SessionRecoveryController controller;

        internal static ISessionRecoveryCommandRuntime CommandRuntime
        {
            get
            {
                lock (Gate) { return controller ?? throw new InvalidOperationException("Session Recovery is not initialized."); }
            }
        }

        internal static Task InitializeAsync()
        {
            lock (Gate)
            {
                if (controller != null) { return Task.CompletedTask; }
                var storePath = SessionRecoveryStoragePath.GetPrimaryPath();
                var repository = new SessionRecoveryRepository(
                    new AtomicSessionRecoveryFileStore(storePath, new WindowsSessionRecoveryFileSystem()),
                    new WindowsDpapiSessionRecoveryProtector());
                var manager = new SessionRecoveryManager(repository, new SsmsSessionRecoveryHost());
                // The initial auto-save setting is read once here; later changes reach the
                // controller through the options Changed event.
                controller = new SessionRecoveryController(
                    new SessionRecoveryOperations(manager, ProductivityRuntime.History),
                    SsmsSessionRecoveryViewRegistry.Shared,
                    SessionRecoveryOptionsStore.AutomaticallySaveOpenSqlTabs);
            }
            return Task.CompletedTask;
        }

        internal static async Task ShutdownAsync()
        {
            SessionRecoveryController current;
            lock (Gate) { current = controller; }
            if (current == null) { return; }
            // Awaited outside Gate, so CommandRuntime readers are not blocked during the
            // one-second shutdown capture.
            await current.ShutdownAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            // Clears the field only if it still holds this instance, in case initialization ran
            // again during the await.
            lock (Gate) { if (ReferenceEquals(controller, current)) { controller = null; } }
            // Disposed after the capture, so the event handlers stay attached while the capture
            // runs.
            current.Dispose();
        }
    }
}
