/*
 * Shows session-recovery prompts and messages as host message boxes titled with the product name.
 * Both methods assert that they run on the UI thread and throw otherwise.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using SytaFen.Core.Localization;

namespace SytaFen.SsmsExtension.SessionRecovery
{
    internal sealed class SsmsSessionRecoveryUserInteraction : ISessionRecoveryUserInteraction
    {
        private readonly IServiceProvider serviceProvider;

        internal SsmsSessionRecoveryUserInteraction(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        /// <summary>
        /// The second button (No) is the default, so pressing Enter declines; only an explicit Yes
        /// returns true.
        /// </summary>
        public bool ConfirmClear()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ConfirmClear));
            return VsShellUtilities.ShowMessageBox(
                serviceProvider,
                UiText.Get("Session.ClearConfirm"),
                "SytaFen",
                OLEMSGICON.OLEMSGICON_QUERY,
                OLEMSGBUTTON.OLEMSGBUTTON_YESNO,
                OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_SECOND) == (int)VSConstants.MessageBoxResult.IDYES;
        }

        /// <summary>
        /// The warning flag only switches the icon between warning and information; the box always
        /// has a single OK button and returns nothing.
        /// </summary>
        public void ShowMessage(string message, bool warning = false)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowMessage));
            VsShellUtilities.ShowMessageBox(
                serviceProvider,
                message,
                "SytaFen",
                warning ? OLEMSGICON.OLEMSGICON_WARNING : OLEMSGICON.OLEMSGICON_INFO,
                OLEMSGBUTTON.OLEMSGBUTTON_OK,
                OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }
    }
}
