/*
 * Registers two menu commands that print the diagnostics report to a SytaFen pane of the Output
 * window. InitializeAsync gets the menu command service on the UI thread and builds the instance,
 * whose constructor binds both handlers. The detailed command first enables detailed mode for
 * DetailedDuration; after that, both commands run the same background collection. Presentation
 * writes the report, shows the Output window and activates the pane. When the output window, the
 * pane or any presentation step fails, it falls back to a warning message box.
 */
namespace SytaFen.SsmsExtension
{
    using System;
    using System.ComponentModel.Design;
    using System.Runtime.InteropServices;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using SytaFen.Core.Localization;

    internal sealed class DiagnosticsCommand
    {
        /// <summary>
        /// Length of the detailed window, counted from the current UTC time each time the detailed
        /// command runs.
        /// </summary>
        internal static readonly TimeSpan DetailedDuration = TimeSpan.FromMinutes(15);
        private readonly AsyncPackage package;

        private DiagnosticsCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            this.package = package;

            var commandId = new CommandID(PackageIds.CommandSet, PackageIds.DiagnosticsCommand);
            commandService.AddCommand(new OleMenuCommand(Execute, commandId));

            var detailedCommandId = new CommandID(PackageIds.CommandSet, PackageIds.DetailedDiagnosticsCommand);
            commandService.AddCommand(new OleMenuCommand(EnableDetailedAndExecute, detailedCommandId));
        }

        internal static async System.Threading.Tasks.Task InitializeAsync(AsyncPackage package)
        {
            await package.JoinableTaskFactory.SwitchToMainThreadAsync();
            var commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (commandService == null)
            {
                throw new InvalidOperationException("The SSMS menu command service is unavailable.");
            }

            // The instance is not stored; the command service keeps it alive through the handler
            // delegates it holds.
            new DiagnosticsCommand(package, commandService);
        }

        private void Execute(object sender, EventArgs eventArgs)
        {
            RunDiagnostics();
        }

        private void EnableDetailedAndExecute(object sender, EventArgs eventArgs)
        {
            DiagnosticsRuntime.EnableDetailedMode(DetailedDuration, DateTimeOffset.UtcNow);
            RunDiagnostics();
        }

        /// <summary>
        /// Starts collection without blocking the menu handler. The catch keeps any failure inside
        /// the joinable task and only logs it.
        /// </summary>
        private void RunDiagnostics()
        {
            package.JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    await package.JoinableTaskFactory.SwitchToMainThreadAsync();
                    var report = await DiagnosticsCollector.CollectAsync(package);
                    await WriteToOutputPaneAsync(report);
                }
                catch (Exception exception)
                {
                    ExtensionLog.Record("diagnostics-command", exception);
                }
            });
        }

        private async System.Threading.Tasks.Task WriteToOutputPaneAsync(string report)
        {
            await package.JoinableTaskFactory.SwitchToMainThreadAsync();
            var outputWindow = await package.GetServiceAsync(typeof(SVsOutputWindow)) as IVsOutputWindow;
            if (outputWindow == null)
            {
                ShowPresentationFallback();
                return;
            }

            try
            {
                // The pane GUID reuses the command set GUID, so every run writes to the same
                // SytaFen pane.
                Guid paneGuid = PackageIds.CommandSet;
                ErrorHandler.ThrowOnFailure(outputWindow.CreatePane(ref paneGuid, "SytaFen", 1, 1));
                ErrorHandler.ThrowOnFailure(outputWindow.GetPane(ref paneGuid, out IVsOutputWindowPane pane));
                if (pane == null)
                {
                    ShowPresentationFallback();
                    return;
                }

                var uiShell = await package.GetServiceAsync(typeof(SVsUIShell)) as IVsUIShell;
                // If uiShell is null, ShowOutputWindow throws inside TryPresentReport after the
                // report has been written, so the fallback message box still appears.
                TryPresentReport(new VsOutputPane(pane), report, () => ShowOutputWindow(uiShell), ShowPresentationFallback);
            }
            catch (Exception exception)
            {
                ExtensionLog.Record("diagnostics-presentation", exception);
                ShowPresentationFallback();
            }
        }

        internal interface IDiagnosticsOutputPane
        {
            void Write(string text);
            void Activate();
        }

        /// <summary>
        /// Writes the report, shows the Output window, then activates the pane, and returns true
        /// only when all three succeed. A null pane or window action skips writing and runs the
        /// fallback. Any exception is logged and the fallback runs under its own catch, so nothing
        /// escapes.
        /// </summary>
        internal static bool TryPresentReport(
            IDiagnosticsOutputPane pane,
            string report,
            Action showOutputWindow,
            Action presentationFallback)
        {
            try
            {
                if (pane == null || showOutputWindow == null)
                {
                    presentationFallback?.Invoke();
                    return false;
                }

                // A null report writes just a line break.
                pane.Write((report ?? string.Empty) + Environment.NewLine);
                showOutputWindow();
                pane.Activate();
                return true;
            }
            catch (Exception exception)
            {
                ExtensionLog.Record("diagnostics-presentation", exception);
                try
                {
                    presentationFallback?.Invoke();
                }
                catch (Exception fallbackException)
                {
                    ExtensionLog.Record("diagnostics-presentation-fallback", fallbackException);
                }

                return false;
            }
        }

        /// <summary>
        /// Adapter over the shell pane. Both methods require the UI thread and turn failing
        /// HRESULTs into exceptions that TryPresentReport catches.
        /// </summary>
        private sealed class VsOutputPane : IDiagnosticsOutputPane
        {
            private readonly IVsOutputWindowPane pane;

            internal VsOutputPane(IVsOutputWindowPane pane)
            {
                this.pane = pane ?? throw new ArgumentNullException(nameof(pane));
            }

            public void Write(string text)
            {
                ThreadHelper.ThrowIfNotOnUIThread(nameof(Write));
                ErrorHandler.ThrowOnFailure(pane.OutputStringThreadSafe(text));
            }

            public void Activate()
            {
                ThreadHelper.ThrowIfNotOnUIThread(nameof(Activate));
                ErrorHandler.ThrowOnFailure(pane.Activate());
            }
        }

        private static void ShowOutputWindow(IVsUIShell uiShell)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowOutputWindow));
            if (uiShell == null)
            {
                throw new InvalidOperationException("The SSMS UI shell service is unavailable.");
            }

            Guid output = VSConstants.StandardToolWindows.Output;
            // FTW_fForceCreate creates the Output window if it does not exist yet, so a null frame
            // means the shell could not provide it.
            ErrorHandler.ThrowOnFailure(uiShell.FindToolWindow((uint)__VSFINDTOOLWIN.FTW_fForceCreate, ref output, out IVsWindowFrame frame));
            if (frame == null)
            {
                throw new InvalidOperationException("The SSMS Output tool window is unavailable.");
            }

            ErrorHandler.ThrowOnFailure(frame.Show());
        }

        /// <summary>
        /// Last step for presentation errors; its own failures are only logged, so the handler does
        /// not throw back to the shell.
        /// </summary>
        private void ShowPresentationFallback()
        {
            try
            {
                VsShellUtilities.ShowMessageBox(
                    package,
                    UiText.Get("Diagnostics.Unavailable"),
                    UiText.Get("Diagnostics.Title"),
                    OLEMSGICON.OLEMSGICON_WARNING,
                    OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
            catch (Exception exception)
            {
                ExtensionLog.Record("diagnostics-presentation-fallback", exception);
            }
        }
    }
}
