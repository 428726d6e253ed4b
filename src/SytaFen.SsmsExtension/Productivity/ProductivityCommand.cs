/*
 * Registers a menu command that opens the productivity workspace for the active SQL editor. On the
 * UI thread, the handler captures the editor, the connection and, when a metadata request exists,
 * a compatible metadata snapshot. It then enriches and parses a copy of the text on background
 * threads and returns to the UI thread. The window opens only if the editor, connection and
 * metadata context are all unchanged by then. Any exception is logged and reported in a message
 * box.
 */
using System;
using System.ComponentModel.Design;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Windows;
using SytaFen.Core.Context; using SytaFen.Core.Completion; using SytaFen.Core.Formatting; using SytaFen.Core.Language; using SytaFen.Core.Metadata; using SytaFen.Core.SessionRecovery;
using SytaFen.SsmsExtension.Formatting; using SytaFen.SsmsExtension.Language; using SytaFen.SsmsExtension.Metadata; using SytaFen.SsmsExtension.Reliability; using SytaFen.SsmsExtension.SessionRecovery;
namespace SytaFen.SsmsExtension.Productivity {
    internal static class ProductivityCommand {
        internal static async Task InitializeAsync(AsyncPackage package) {
            // The service lookups below and the command registration run on the UI thread.
            await package.JoinableTaskFactory.SwitchToMainThreadAsync(CancellationToken.None);
            var commands = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            var textManager = await package.GetServiceAsync(typeof(SVsTextManager)) as IVsTextManager;
            var model = await package.GetServiceAsync(typeof(SComponentModel)) as IComponentModel;
            var adapters = model?.GetService<IVsEditorAdaptersFactoryService>(); var undo = model?.GetService<ITextUndoHistoryRegistry>();
            // If any of these three services is missing, the command is never added, so it does
            // not appear at all.
            if (commands == null || adapters == null || undo == null) return;
            var editorProvider = new SsmsActiveSqlFormatEditorProvider(() => textManager, () => adapters, undo, "productivity-editor");
            var context = new SsmsActiveMetadataRefreshContext(() => textManager, () => adapters, SsmsMetadataRuntime.EditorContexts, new ActiveSqlEditorTrace());
            // RunAsync starts the work without awaiting it, so the menu click returns at once. The
            // diagnostics scope covers the whole run, including the catch block.
            var command = new OleMenuCommand((sender, args) => { package.JoinableTaskFactory.RunAsync(async () => { using (var uiTask = UiInputDiagnostics.Task(UiDialogKind.Workspace, true)) try {
                await package.JoinableTaskFactory.SwitchToMainThreadAsync(CancellationToken.None);
                if (!editorProvider.TryGetEditor(out var editor)) return;
                var connection = SsmsConnectionContextBridge.TryCaptureActiveContext() ?? ConnectionContextInfo.Unavailable();
                MetadataSnapshot snapshot = null;
                // A snapshot is looked up only when a request was obtained, and is then narrowed
                // to that request's context stamp. If none is compatible, snapshot stays null and
                // enrichment below gets no object-details source.
                if (context.TryGetRequest(out var request) && request != null) { SsmsMetadataRuntime.Snapshots.TryGetCompatible(request.ContextStamp, out snapshot); snapshot = snapshot?.ForCompatibleContext(request.ContextStamp); }
                // Text and caret are read once on the UI thread, so both background steps work on
                // the same copy even if the user keeps typing.
                string text = editor.Text; int caret = editor.CaretPosition; var profile = await ProductivityRuntime.LoadAsync();
                var enriched = await Task.Run(() => SqlLanguageMetadata.EnrichAsync(text,caret,snapshot,snapshot==null?null:SsmsMetadataRuntime.ObjectDetails,CancellationToken.None));
                // Switching back is required because IsStillCurrent asserts the UI thread and the
                // window must be created there.
                var parsed = await Task.Run(() => SqlQueryModel.Create(text, caret, enriched, true, CancellationToken.None)); await package.JoinableTaskFactory.SwitchToMainThreadAsync(CancellationToken.None);
                // Repeats the three captures and compares them with the originals: the same
                // editor, an equal connection (an unavailable connection compares as a value), and
                // a still-accepted context stamp. The window also receives this check so it can
                // re-test it later.
                bool IsStillCurrent() {
                    ThreadHelper.ThrowIfNotOnUIThread(nameof(InitializeAsync));
                    return (editor as SsmsSqlFormatEditor)?.IsCurrent == true
                        && Equals(connection, SsmsConnectionContextBridge.TryCaptureActiveContext() ?? ConnectionContextInfo.Unavailable())
                        && (request == null || SsmsMetadataRuntime.EditorContexts.TryAcceptCaptured(request.ContextStamp, out _));
                }
                if (!IsStillCurrent()) return;
                var window = new ProductivityWindow(editor, connection, enriched, parsed, profile, snapshot == null ? null : new SsmsMetadataObjectDetailsSource(SsmsMetadataRuntime.RefreshController, SsmsMetadataRuntime.EditorContexts, true), IsStillCurrent, null, null);
                var uiShell = await package.GetServiceAsync(typeof(SVsUIShell)) as IVsUIShell;
                // Parents the WPF window to the shell's dialog owner handle; without a shell or
                // handle it opens unowned.
                if (uiShell != null && uiShell.GetDialogOwnerHwnd(out IntPtr owner) == VSConstants.S_OK) new System.Windows.Interop.WindowInteropHelper(window) { Owner = owner };
                // The error text states that settings were left unchanged, since a failure here
                // happens before anything is saved.
                window.ShowForHost(); await window.CompleteHistoryRestoreAsync(package.DisposalToken); return; } catch (Exception ex) { ExtensionLog.Record("productivity-command", ex); UiInputDiagnostics.Failure(ex); UiInputDiagnostics.RunModal(UiDialogKind.Error,() => System.Windows.MessageBox.Show(Core.Localization.UiText.Get("Workspace.OpenFailed")+Core.Localization.UiText.Get("Workspace.SettingsUnchanged"),"SytaFen")); } } ); }, new CommandID(PackageIds.CommandSet, PackageIds.ProductivityCommand));
            // The command is always visible but enabled only while an active editor can be
            // obtained.
            command.BeforeQueryStatus += (sender, args) => { ThreadHelper.ThrowIfNotOnUIThread(nameof(InitializeAsync)); command.Visible = true; command.Enabled = editorProvider.TryGetEditor(out _); }; commands.AddCommand(command);
        }
    }
}
