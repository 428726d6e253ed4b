/*
 * Turns the outcome of each session-recovery command into one message box. The runtime does the
 * saving, restoring or clearing, and this handler only reads the result counts and picks localized
 * text through UiText. Each method awaits one runtime call and then shows one message, except that
 * ClearAsync first asks for confirmation and stops without a message when the user declines. The
 * warning flag passed to ShowMessage marks failures and incomplete restores.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Localization;
using SytaFen.Core.SessionRecovery;

namespace SytaFen.SsmsExtension.SessionRecovery
{
    internal sealed class SessionRecoveryCommandHandler
    {
        private readonly ISessionRecoveryCommandRuntime runtime;
        private readonly ISessionRecoveryUserInteraction interaction;

        /// <summary>
        /// Both dependencies are required, so a null for either throws at construction rather than
        /// at the first command.
        /// </summary>
        internal SessionRecoveryCommandHandler(
            ISessionRecoveryCommandRuntime runtime, ISessionRecoveryUserInteraction interaction)
        {
            this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
            this.interaction = interaction ?? throw new ArgumentNullException(nameof(interaction));
        }
        internal async Task SaveAsync(CancellationToken cancellationToken)
        {
            var result = await runtime.SaveNowAsync(cancellationToken);
            // A failed save shows the generic failure text with the warning icon; a successful
            // save reports the tab count from the result.
            interaction.ShowMessage(result.Succeeded
                ? UiText.Format("Session.Saved", result.TabCount)
                : UiText.Get("Session.SaveFailed"), !result.Succeeded);
        }
        internal async Task RestoreAsync(CancellationToken cancellationToken)
        {
            var result = await runtime.RestoreLastSessionAsync(cancellationToken);
            if (result.LoadStatus == SessionRecoveryLoadStatus.NoSnapshot)
            {
                interaction.ShowMessage(UiText.Get("Session.NoSnapshot")); return;
            }
            if (result.LoadStatus != SessionRecoveryLoadStatus.Success)
            {
                interaction.ShowMessage(UiText.Get("Session.ReadFailed"), true); return;
            }
            // Duplicate matches and already-open tabs are counted together as skipped, and they
            // only add a clause to the success message.
            var skipped = result.DuplicateMatchCount + result.AlreadySatisfiedCount;
            if (result.RestoreRequestedCount == 0)
            {
                interaction.ShowMessage(UiText.Get("Session.NoMissing")); return;
            }
            // Clamped at zero so that a completed count above the requested count cannot give a
            // negative missing count.
            var missingCount = Math.Max(0, result.RestoreRequestedCount - result.RestoreCompletedCount);
            if (result.RestoreCompletedCount == 0)
            {
                interaction.ShowMessage(
                    UiText.Format(result.RestoreRequestedCount == 1
                        ? "Session.FailedOne" : "Session.FailedMany", result.RestoreRequestedCount), true);
                return;
            }
            // The message is built by appending clauses in a fixed order: restored, skipped,
            // unconnected, missing. For example, 5 requested, 3 completed, 2 with connection
            // context, 1 duplicate and 1 already satisfied give three restored, two skipped, one
            // unconnected and two missing, shown with the warning icon.
            var ending = UiText.Format(result.RestoreCompletedCount == 1
                ? "Session.RestoredOne" : "Session.RestoredMany", result.RestoreCompletedCount);
            if (skipped > 0)
                ending += skipped == 1
                    ? UiText.Get("Session.AlreadyOne")
                    : UiText.Format("Session.AlreadyMany", skipped);
            var unconnectedCount = Math.Max(
                0, result.RestoreCompletedCount - result.ConnectionContextRestoredCount);
            if (unconnectedCount > 0)
                ending += unconnectedCount == 1
                    ? UiText.Get("Session.UnconnectedOne")
                    : UiText.Format("Session.UnconnectedMany", unconnectedCount);
            if (missingCount > 0)
                ending += missingCount == 1
                    ? UiText.Get("Session.MissingOne")
                    : UiText.Format("Session.MissingMany", missingCount);
            // Only missing tabs raise the warning icon; skipped or unconnected tabs alone still
            // show an information message.
            interaction.ShowMessage(ending, missingCount > 0);
        }
        internal async Task ClearAsync(CancellationToken cancellationToken)
        {
            // Declining returns before the runtime is called, so nothing is cleared and no message
            // appears.
            if (!interaction.ConfirmClear()) return;
            var cleared = await runtime.ClearSavedSessionAsync(cancellationToken);
            interaction.ShowMessage(cleared ? UiText.Get("Session.Cleared") : UiText.Get("Session.ClearFailed"), !cleared);
        }
    }
}
