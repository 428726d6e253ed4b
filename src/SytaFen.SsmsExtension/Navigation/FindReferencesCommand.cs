/*
 * Registers a menu command that, in the active SQL editor, finds the database object under the
 * caret and shows what references it. InitializeAsync gathers shell services on the main thread
 * and builds the command with its collaborators, and the constructor hooks Execute and
 * BeforeQueryStatus into the menu command service. Execute captures an editor context on the UI
 * thread and parses the document text on the thread pool. It then resolves the caret to an object,
 * fetches its references and checks that the context is still current. Finally it returns to the
 * UI thread to show either a message box or the picker dialog. Each invocation cancels the
 * previous one through the shared activeOperation token source.
 */
using System;
using System.ComponentModel.Design;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using SytaFen.Core.Navigation;
using SytaFen.SsmsExtension.Metadata;
using TxtView = Microsoft.VisualStudio.Text.Editor.IWpfTextView;
using VsText = Microsoft.VisualStudio.TextManager.Interop;
using VsShell = Microsoft.VisualStudio.Shell.Interop;

namespace SytaFen.SsmsExtension.Navigation
{
    internal sealed class FindReferencesCommand
    {
        private readonly AsyncPackage package;
        private readonly IActiveSqlTextViewProvider activeView;
        private readonly ObjectNavigationCommandContextFactory contextFactory;
        private readonly SqlObjectReferenceParser parser;
        private readonly FindReferencesTargetResolver resolver;
        private readonly IObjectPickerDialogService dialog;
        private readonly ObjectReferenceTrace trace;
        private readonly OleMenuCommand command;
        /// <summary>
        /// Token source of the latest Execute run; each invocation replaces it, so only the newest
        /// run keeps an uncancelled token.
        /// </summary>
        private CancellationTokenSource activeOperation;

        private static string Title
        {
            get { return SytaFen.Core.Localization.UiText.Get("Navigation.ReferencesTitle"); }
        }

        private FindReferencesCommand(AsyncPackage package, OleMenuCommandService commandService, IActiveSqlTextViewProvider activeView, ObjectNavigationCommandContextFactory contextFactory, SqlObjectReferenceParser parser, FindReferencesTargetResolver resolver, IObjectPickerDialogService dialog, ObjectReferenceTrace trace = null)
        {
            this.package = package ?? throw new ArgumentNullException(nameof(package));
            this.activeView = activeView ?? throw new ArgumentNullException(nameof(activeView));
            this.contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
            this.parser = parser ?? throw new ArgumentNullException(nameof(parser));
            this.resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
            this.dialog = dialog ?? throw new ArgumentNullException(nameof(dialog));
            // InitializeAsync passes no trace, so the shared object-reference trace is used, and
            // the zero-result check in Execute reads that same shared trace.
            this.trace = trace ?? DiagnosticsRuntime.ObjectReferences;
            command = new OleMenuCommand(Execute, new CommandID(PackageIds.CommandSet, PackageIds.FindReferencesCommand));
            command.BeforeQueryStatus += BeforeQueryStatus;
            // The command service holds the command, whose handlers reference this instance;
            // InitializeAsync keeps no other reference to it.
            commandService.AddCommand(command);
        }

        internal static async Task InitializeAsync(AsyncPackage package)
        {
            await package.JoinableTaskFactory.SwitchToMainThreadAsync();
            var commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService
                ?? throw new InvalidOperationException("The SSMS menu command service is unavailable.");
            var textManager = await package.GetServiceAsync(typeof(VsText.SVsTextManager)) as VsText.IVsTextManager;
            var model = await package.GetServiceAsync(typeof(SComponentModel)) as IComponentModel;
            var adapters = model?.GetService<IVsEditorAdaptersFactoryService>();
            // Both providers look up the global service on every call and fall back to the
            // instance captured here, so a later lookup that returns null still yields whatever
            // was found at initialization.
            Func<VsText.IVsTextManager> textManagerProvider = () => Package.GetGlobalService(typeof(VsText.SVsTextManager)) as VsText.IVsTextManager ?? textManager;
            Func<IVsEditorAdaptersFactoryService> adapterProvider = () => (Package.GetGlobalService(typeof(SComponentModel)) as IComponentModel)?.GetService<IVsEditorAdaptersFactoryService>() ?? adapters;
            new FindReferencesCommand(
                package,
                commandService,
                new SsmsActiveSqlTextViewProvider(textManagerProvider, adapterProvider, "find-references-active-editor"),
                new ObjectNavigationCommandContextFactory(SsmsMetadataRuntime.EditorContexts, SsmsMetadataRuntime.Snapshots),
                new SqlObjectReferenceParser(),
                new FindReferencesTargetResolver(),
                SsmsObjectPickerDialogService.Instance);
        }

        private void BeforeQueryStatus(object sender, EventArgs eventArgs)
        {
            try
            {
                ThreadHelper.ThrowIfNotOnUIThread(nameof(BeforeQueryStatus));
                command.Visible = true;
                TxtView view;
                VsText.IVsTextView nativeView;
                // The command stays visible but is enabled only when an active SQL text view can
                // be obtained; Execute repeats the check because the view can change between the
                // status query and the click.
                command.Enabled = activeView.TryGetView(out view, out nativeView);
            }
            catch (Exception exception)
            {
                // Any failure while querying status disables the command and is logged instead of
                // escaping into the shell's status update.
                command.Enabled = false;
                ExtensionLog.Record("find-references-command-status", exception);
            }
        }

        private void Execute(object sender, EventArgs eventArgs)
        {
            // Cancel and release the previous run before creating a new token, so an earlier
            // lookup stops at its next token check rather than showing a stale result.
            activeOperation?.Cancel();
            activeOperation?.Dispose();
            activeOperation = new CancellationTokenSource();
            var token = activeOperation.Token;
            trace.Begin();
            package.JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    // The editor context must be captured on the UI thread, and passing the token
                    // lets a newer invocation abandon this switch.
                    await package.JoinableTaskFactory.SwitchToMainThreadAsync(token);
                    TxtView view;
                    VsText.IVsTextView nativeView;
                    ObjectNavigationCommandContext context;
                    if (!activeView.TryGetView(out view, out nativeView) || !contextFactory.TryCapture(view, out context))
                    {
                        trace.RecordFailure("context-unavailable");
                        return;
                    }

                    // Parsing runs on the thread pool, and ConfigureAwait(false) keeps resolution
                    // and the reference fetch off the UI thread until the explicit switch below.
                    var map = await System.Threading.Tasks.Task.Run(
                        () => parser.Parse(context.DocumentText, context.SourceDocumentVersion, token), token).ConfigureAwait(false);
                    var resolution = resolver.ResolveAtCaret(
                        context.CaretPosition,
                        context.DocumentText.Length,
                        map,
                        context.Snapshot,
                        context.Request.ContextStamp);
                    // An unresolved caret is recorded with object id 0, and the command then ends
                    // without any message.
                    trace.RecordTargetResolution(resolution.IsResolved, resolution.Target?.ObjectId ?? 0);
                    if (!resolution.IsResolved)
                    {
                        return;
                    }

                    var references = await SsmsMetadataRuntime.Acquisition
                        .GetObjectReferencesAsync(context.Request, resolution.Target.ObjectId, token).ConfigureAwait(false);
                    // Results are dropped if the captured context is no longer current after the
                    // fetch.
                    if (!await context.IsCurrentAsync(token).ConfigureAwait(false))
                    {
                        trace.RecordFailure("stale-context");
                        return;
                    }
                    // Message boxes and the picker dialog need the UI thread.
                    await package.JoinableTaskFactory.SwitchToMainThreadAsync(token);
                    if (references.Count == 0)
                    {
                        // An empty list is ambiguous, so the trace snapshot decides: failed
                        // acquisition gets a warning, while a successful one with no rows gets an
                        // informational note plus the dynamic SQL limitation text.
                        if (!trace.Snapshot().AcquisitionSucceeded)
                        {
                            ShowMessage(ObjectReferenceMessages.AcquisitionUnavailable, VsShell.OLEMSGICON.OLEMSGICON_WARNING);
                            return;
                        }
                        ShowMessage(ObjectReferenceMessages.NoCatalogReferences + "\r\n\r\n" + ObjectReferenceMessages.DynamicSqlLimitation, VsShell.OLEMSGICON.OLEMSGICON_INFO);
                        return;
                    }
                    // The dialog title is schema.object, for example dbo.Orders, and picking an
                    // entry navigates through the captured context using the picker's own
                    // cancellation token.
                    dialog.ShowReferences(
                        resolution.Target.SchemaName + "." + resolution.Target.ObjectName,
                        references,
                        (target, pickerCancellationToken) => context.NavigateAsync(target, pickerCancellationToken),
                        nativeView);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation, including being superseded by a newer invocation, is traced
                    // but not shown to the user.
                    trace.RecordFailure("cancelled");
                }
                catch (Exception exception)
                {
                    // Other failures are both traced and logged, because nothing awaits the task
                    // started by RunAsync.
                    trace.RecordFailure("command", exception);
                    ExtensionLog.Record("find-references-command", exception);
                }
            });
        }

        private void ShowMessage(string message, VsShell.OLEMSGICON icon)
        {
            VsShellUtilities.ShowMessageBox(
                package, message, Title, icon, VsShell.OLEMSGBUTTON.OLEMSGBUTTON_OK, VsShell.OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }
    }
}
