/*
 * Declares the seams between the session-recovery commands and the work they run. These are the
 * command runtime for restore, save-now and clear, the lower-level capture, restore and clear
 * operations, the user prompts, and the hook that registers a restored document's view. Each
 * asynchronous member takes a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.SessionRecovery;

namespace SytaFen.SsmsExtension.SessionRecovery
{
    /// <summary>What the restore, save-now and clear commands run.</summary>
    internal interface ISessionRecoveryCommandRuntime
    {
        Task<SessionRecoverySaveResult> SaveNowAsync(CancellationToken cancellationToken);

        Task<SessionRecoveryRestoreResult> RestoreLastSessionAsync(CancellationToken cancellationToken);

        Task<bool> ClearSavedSessionAsync(CancellationToken cancellationToken);
    }

    internal interface ISessionRecoveryOperations
    {
        bool HasSnapshot { get; }

        Task<SessionRecoverySaveResult> CaptureAsync(SessionRecoveryCaptureReason reason, CancellationToken cancellationToken);

        Task<SessionRecoveryRestoreResult> RestoreMissingAsync(CancellationToken cancellationToken);

        Task<bool> ClearAsync(CancellationToken cancellationToken);
    }

    internal interface ISessionRecoveryUserInteraction
    {
        bool ConfirmClear();

        /// <summary>
        /// warning defaults to false, so a call without it shows an ordinary message.
        /// </summary>
        void ShowMessage(string message, bool warning = false);
    }

    /// <summary>Registers the editor view of a restored document for later captures.</summary>
    internal interface ISessionRecoveryRestoredViewRegistration
    {
        bool TryRegister(object documentView);
    }
}
