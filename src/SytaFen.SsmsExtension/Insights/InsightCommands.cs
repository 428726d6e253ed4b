/*
 * Registers three menu commands that each open a modal database insight window on a different tab.
 * Services are resolved once on the main thread, and every command click runs on the joinable task
 * factory. If the active SQL editor yields a connection request, the window gets a reader, a
 * server and database label, and a callback that scripts a table or view definition. Both the
 * reader and the callback are tied to that editor tab's connection: they stop being valid once the
 * tab's connection version or connection changes. Any failure during a click is logged rather than
 * raised to the shell.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using SytaFen.Core.Navigation;
using SytaFen.Core.Metadata;
using SytaFen.SsmsExtension.Metadata;
using SytaFen.SsmsExtension.Navigation;
using SytaFen.SsmsExtension.Reliability;

namespace SytaFen.SsmsExtension.Insights
{
    internal static class InsightCommands
    {
        internal static async Task InitializeAsync(AsyncPackage package)
        {
            await package.JoinableTaskFactory.SwitchToMainThreadAsync();
            var commands = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            var manager = await package.GetServiceAsync(typeof(SVsTextManager)) as IVsTextManager;
            var model = await package.GetServiceAsync(typeof(SComponentModel)) as IComponentModel;
            IVsEditorAdaptersFactoryService? adapters = model?.GetService<IVsEditorAdaptersFactoryService>();
            // Without the menu command service, none of the commands are registered.
            if (commands == null)
            {
                return;
            }

            var context = new SsmsActiveMetadataRefreshContext(
                () => manager,
                () => adapters,
                SsmsMetadataRuntime.EditorContexts,
                new ActiveSqlEditorTrace());
            // Each pair maps a command ID to the tab the window opens on.
            foreach ((int command, int tab) in new[] { (PackageIds.CodeSearchCommand, 0), (PackageIds.ObjectInspectorCommand, 1), (PackageIds.PerformanceCommand, 2) })
            {
                OleMenuCommand instance = new(
                    (_, __) => _ = package.JoinableTaskFactory.RunAsync(async () =>
                    {
                        try
                        {
                            await package.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);
                            MetadataConnectionRequest? request = null;
                            InsightReader? reader = null;
                            string? label = null;
                            Func<int, string, string, bool, CancellationToken, Task<string?>>? definition = null;
                            // With no editor adapters or no usable request, reader, label and
                            // definition stay null and the window opens without a connection.
                            if (adapters != null && context.TryGetCommandRequest(out request) && request != null)
                            {
                                // The reader's predicate is true only while the same editor tab
                                // still has the captured connection version and an equal
                                // connection.
                                reader = new(request, () =>
                                    SsmsMetadataRuntime.EditorContexts.TryGet(request.ContextStamp.TabId, out var current) &&
                                        current.Stamp.ConnectionVersion == request.ContextStamp.ConnectionVersion &&
                                        current.Connection.Equals(request.Connection));
                                label = request.Connection.Server + " / " + request.Connection.DatabaseName;
                                definition = async (objectId, schema, name, view, token) =>
                                {
                                    // The same staleness test as the reader's predicate runs
                                    // before scripting, so a callback created for an old
                                    // connection never queries the new one.
                                    if (!SsmsMetadataRuntime.EditorContexts.TryGet(request.ContextStamp.TabId, out var current) ||
                                        current.Stamp.ConnectionVersion != request.ContextStamp.ConnectionVersion ||
                                        !current.Connection.Equals(request.Connection))
                                    {
                                        throw new OperationCanceledException();
                                    }
                                    using CancellationTokenSource deadline =
                                        CancellationTokenSource.CreateLinkedTokenSource(token);
                                    // The deadline is linked to the caller's token, so scripting
                                    // stops at 15 seconds or when the caller cancels, whichever
                                    // comes first.
                                    deadline.CancelAfter(TimeSpan.FromSeconds(15));
                                    var target = ObjectDefinitionTarget.CreateExact(
                                        objectId,
                                        view ? MetadataObjectKind.View : MetadataObjectKind.Table,
                                        schema, name, 0, "", "");
                                    ObjectDefinitionScriptResult result =
                                        await new SsmsObjectDefinitionScriptSource().GetCreateScriptAsync(
                                            request, target, deadline.Token);
                                    deadline.Token.ThrowIfCancellationRequested();
                                    // The test is repeated after the await because the tab's
                                    // connection may have changed while the script was being
                                    // generated.
                                    if (!SsmsMetadataRuntime.EditorContexts.TryGet(request.ContextStamp.TabId, out current) ||
                                        current.Stamp.ConnectionVersion != request.ContextStamp.ConnectionVersion ||
                                        !current.Connection.Equals(request.Connection))
                                    {
                                        throw new OperationCanceledException();
                                    }
                                    // A script that the source reports as unavailable comes back
                                    // as null, not as an empty string.
                                    return result.IsAvailable ? result.Script : null;
                                };
                            }
                            // The window needs a native owner handle from the shell; without one
                            // it throws, the catch logs the error, and no window appears.
                            if (await package.GetServiceAsync(typeof(SVsUIShell)) is not IVsUIShell shell ||
                                shell.GetDialogOwnerHwnd(out IntPtr ownerWindow) != VSConstants.S_OK ||
                                ownerWindow == IntPtr.Zero)
                            {
                                throw new InvalidOperationException("A native dialog owner is required.");
                            }
                            DatabaseInsightWindow window = new(
                                reader,
                                label,
                                tab,
                                definition);
                            // Setting the native owner parents the WPF window to the shell's
                            // dialog owner before it is shown modally.
                            new System.Windows.Interop.WindowInteropHelper(window).Owner = ownerWindow;
                            UiInputDiagnostics.ShowModal(window, UiDialogKind.Insights);
                        }
                        catch (Exception ex)
                        {
                            // Every failure, including cancellation and the missing dialog owner,
                            // ends here and is only logged.
                            ExtensionLog.Record("insight-command", ex);
                        }
                    }),
                    new CommandID(PackageIds.CommandSet, command));
                commands.AddCommand(instance);
            }
        }
    }
}
