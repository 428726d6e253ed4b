namespace SytaFen.SsmsExtension.Navigation;

using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using SytaFen.Core.Localization;

/// <summary>
/// Tells the user that a navigation could not be completed, through an informational
/// message box on the UI thread. A failed script validation gets its own message; every
/// other failure stage shows the general unavailable text.
/// </summary>
internal sealed class SsmsObjectNavigationUserNotifier : IObjectNavigationUserNotifier
{
    private readonly IUiThreadOperationExecutor uiThread;

    private static string UnavailableMessage => UiText.Get("Navigation.Unavailable");

    private static string ValidationFailedMessage => UiText.Get("Navigation.ValidationFailed");

    internal SsmsObjectNavigationUserNotifier()
        : this(SsmsUiThreadOperationExecutor.Instance)
    {
    }

    internal SsmsObjectNavigationUserNotifier(IUiThreadOperationExecutor uiThread)
    {
        this.uiThread = uiThread ?? throw new ArgumentNullException(nameof(uiThread));
    }

    public async Task ShowUnavailableAsync(string failureStage, CancellationToken cancellationToken)
    {
        // The message is resolved before switching threads, in the caller's current UI language.
        var message = MessageFor(failureStage);
        await uiThread.RunAsync(
            () =>
            {
                VsShellUtilities.ShowMessageBox(
                    ServiceProvider.GlobalProvider,
                    message,
                    "SytaFen",
                    OLEMSGICON.OLEMSGICON_INFO,
                    OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
                // The value is discarded; it only gives the delegate a result for RunAsync.
                return true;
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the exact, case-sensitive stage "script-validate" gets the validation message.
    /// </summary>
    internal static string MessageFor(string failureStage)
        => string.Equals(failureStage, "script-validate", StringComparison.Ordinal)
            ? ValidationFailedMessage
            : UnavailableMessage;
}
