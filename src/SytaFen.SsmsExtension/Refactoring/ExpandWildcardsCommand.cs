/*
 * Registers the Expand Wildcards menu command and runs it against the active SQL editor.
 * InitializeAsync gathers shell services on the main thread and builds editor and metadata-context
 * providers. These providers look up the text manager and editor adapters again on each use,
 * falling back to the instances captured at startup. The command is enabled only while a writable
 * editor is active. On execution it snapshots the editor state and a compatible metadata snapshot
 * on the main thread, builds the plan on a thread-pool thread, then returns to the main thread to
 * apply the plan and show a message for each failure outcome.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.TextManager.Interop;
using SytaFen.Core.Context;
using SytaFen.Core.Formatting;
using SytaFen.Core.Localization;
using SytaFen.Core.Metadata;
using SytaFen.Core.Refactoring;
using SytaFen.SsmsExtension.Formatting;
using SytaFen.SsmsExtension.Metadata;

namespace SytaFen.SsmsExtension.Refactoring;

/// <summary>
/// The constructed instance is discarded by InitializeAsync; the command service keeps it alive
/// through the Execute and BeforeQueryStatus delegates bound to it.
/// </summary>
internal sealed class ExpandWildcardsCommand
{
    private readonly AsyncPackage package;
    private readonly IActiveSqlFormatEditorProvider editorProvider;
    private readonly IActiveMetadataRefreshContext metadataContext;
    private readonly IMetadataSnapshotSource snapshots;
    private readonly ExpandWildcardsCommandHandler handler;
    private readonly OleMenuCommand command;

    private static string Title => UiText.Get("Expand.Title");

    private ExpandWildcardsCommand(AsyncPackage package, OleMenuCommandService commandService, IActiveSqlFormatEditorProvider editorProvider, IActiveMetadataRefreshContext metadataContext, IMetadataSnapshotSource snapshots, ExpandWildcardsCommandHandler handler)
    {
        this.package = package ?? throw new ArgumentNullException(nameof(package));
        this.editorProvider = editorProvider ?? throw new ArgumentNullException(nameof(editorProvider));
        this.metadataContext = metadataContext ?? throw new ArgumentNullException(nameof(metadataContext));
        this.snapshots = snapshots ?? throw new ArgumentNullException(nameof(snapshots));
        this.handler = handler ?? throw new ArgumentNullException(nameof(handler));
        command = new OleMenuCommand(Execute, new CommandID(PackageIds.CommandSet, PackageIds.ExpandWildcardsCommand));
        command.BeforeQueryStatus += BeforeQueryStatus;
        // The service is not null-checked here because InitializeAsync only reaches this
        // constructor after its type test succeeds.
        commandService.AddCommand(command);
    }

    internal static async Task InitializeAsync(AsyncPackage package)
    {
        // All service lookups and the command registration below run on the main thread.
        await package.JoinableTaskFactory.SwitchToMainThreadAsync(System.Threading.CancellationToken.None);
        object serviceValue = await package.GetServiceAsync(typeof(IMenuCommandService));
        if (serviceValue is not OleMenuCommandService commandService)
        {
            // Without the menu command service the command cannot be registered, so initialization
            // fails outright instead of continuing silently.
            throw new InvalidOperationException("The SSMS menu command service is unavailable.");
        }

        // The text manager and adapters may come back null and are then kept only as fallbacks,
        // whereas a missing undo registry stops initialization with an exception.
        IVsTextManager textManager = await package.GetServiceAsync(typeof(SVsTextManager)) as IVsTextManager;
        IComponentModel componentModel = await package.GetServiceAsync(typeof(SComponentModel)) as IComponentModel;
        IVsEditorAdaptersFactoryService adapters = componentModel?.GetService<IVsEditorAdaptersFactoryService>();
        ITextUndoHistoryRegistry undoRegistry = componentModel?.GetService<ITextUndoHistoryRegistry>() ?? throw new InvalidOperationException("The SSMS text undo service is unavailable.");
        // Evaluated on each call, so the current global service is preferred and the startup
        // instance is used only when the global lookup yields null.
        Func<IVsTextManager> resolveTextManager = () => Package.GetGlobalService(typeof(SVsTextManager)) as IVsTextManager ?? textManager;
        // If either the component model or its adapters service is missing at call time, the
        // adapters captured at startup are used instead.
        Func<IVsEditorAdaptersFactoryService> resolveAdapters = () => Package.GetGlobalService(typeof(SComponentModel)) is IComponentModel model
            ? model.GetService<IVsEditorAdaptersFactoryService>() ?? adapters
            : adapters;
        IActiveSqlFormatEditorProvider editors = new SsmsActiveSqlFormatEditorProvider(
            resolveTextManager,
            resolveAdapters,
            undoRegistry,
            "expand-wildcards-active-editor");
        IActiveMetadataRefreshContext contexts = new SsmsActiveMetadataRefreshContext(
            resolveTextManager,
            resolveAdapters,
            SsmsMetadataRuntime.EditorContexts,
            new ActiveSqlEditorTrace());
        // The deferred source reads SsmsMetadataRuntime.ObjectDetails on every lookup rather than
        // capturing its value once during initialization.
        var handler = new ExpandWildcardsCommandHandler(new WildcardExpansionService(new DeferredObjectDetailsSource(() => SsmsMetadataRuntime.ObjectDetails)));
        _ = new ExpandWildcardsCommand(package, commandService, editors, contexts, SsmsMetadataRuntime.Snapshots, handler);
    }

    private void BeforeQueryStatus(object sender, EventArgs eventArgs)
    {
        try
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(BeforeQueryStatus));
            // The command is always visible, and only its enabled state follows the active editor.
            command.Visible = true;
            command.Enabled = editorProvider.TryGetEditor(out ISqlFormatEditor editor) && !editor.IsReadOnly;
        }
        catch (Exception exception)
        {
            command.Enabled = false;
            ExtensionLog.Record("expand-wildcards-command-status", exception);
        }
    }

    private void Execute(object sender, EventArgs eventArgs)
    {
        package.JoinableTaskFactory.RunAsync(async () =>
        {
            try
            {
                // Editor state must be read on the main thread, so the task switches there before
                // touching the editor provider.
                await package.JoinableTaskFactory.SwitchToMainThreadAsync(System.Threading.CancellationToken.None);
                if (!editorProvider.TryGetEditor(out ISqlFormatEditor editor))
                {
                    return;
                }

                // The snapshot stays null when no request exists or no snapshot matches the
                // request's context stamp, and that null is passed through to the planner.
                MetadataSnapshot snapshot = null;
                if (metadataContext.TryGetRequest(out MetadataConnectionRequest request) && request != null)
                {
                    snapshots.TryGetCompatible(request.ContextStamp, out snapshot);
                }

                // Text, caret, selection, the read-only flag and the options are copied into
                // locals first, so the background planner never touches the editor itself.
                string text = editor.Text;
                int caret = editor.CaretPosition;
                SqlTextSpan selection = editor.Selection;
                bool readOnly = editor.IsReadOnly;
                var options = SqlFormattingOptionsStore.Current;
                // Task.Run unwraps the async lambda, so the plan is awaited as it is built off the
                // UI thread.
                ExpandWildcardsCommandPlan plan = await Task.Run(() =>
                    handler.CreatePlanAsync(text, caret, selection, readOnly, snapshot, request?.ContextStamp, options, System.Threading.CancellationToken.None));

                // Control returns to the main thread before the edit is applied and any message
                // box is shown.
                await package.JoinableTaskFactory.SwitchToMainThreadAsync(System.Threading.CancellationToken.None);
                PresentOutcome(handler.Apply(editor, plan));
            }
            catch (Exception exception)
            {
                ExtensionLog.Record("expand-wildcards-command", exception);
            }
        });
    }

    /// <summary>
    /// Changed, and any other value not listed here, shows no message; the three editor-related
    /// failures share a single message.
    /// </summary>
    private void PresentOutcome(ExpandWildcardsCommandOutcome outcome)
    {
        switch (outcome)
        {
            case ExpandWildcardsCommandOutcome.NoWildcards:
                ShowMessage(UiText.Get("Expand.NoWildcard"), OLEMSGICON.OLEMSGICON_INFO);
                break;
            case ExpandWildcardsCommandOutcome.SyntaxError:
                ShowMessage(UiText.Get("Expand.SyntaxError"), OLEMSGICON.OLEMSGICON_WARNING);
                break;
            case ExpandWildcardsCommandOutcome.MetadataUnavailable:
                ShowMessage(UiText.Get("Expand.MetadataRequired") + UiText.Get("Expand.Refresh"), OLEMSGICON.OLEMSGICON_WARNING);
                break;
            case ExpandWildcardsCommandOutcome.UnsupportedSource:
                ShowMessage(UiText.Get("Expand.Ambiguous") + UiText.Get("Expand.SelectSupported"), OLEMSGICON.OLEMSGICON_WARNING);
                break;
            case ExpandWildcardsCommandOutcome.ColumnsUnavailable:
                ShowMessage(UiText.Get("Expand.ColumnsUnavailable") + UiText.Get("Common.Unchanged"), OLEMSGICON.OLEMSGICON_WARNING);
                break;
            case ExpandWildcardsCommandOutcome.ApplyFailed:
            case ExpandWildcardsCommandOutcome.Unavailable:
            case ExpandWildcardsCommandOutcome.ReadOnly:
                ShowMessage(UiText.Get("Expand.EditorChanged"), OLEMSGICON.OLEMSGICON_WARNING);
                break;
        }
    }

    private void ShowMessage(string message, OLEMSGICON icon)
    {
        VsShellUtilities.ShowMessageBox(package, message, Title, icon, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
    }

    /// <summary>
    /// Calls the provider again on every lookup, so the source in use is whichever one the provider
    /// returns at that moment.
    /// </summary>
    private sealed class DeferredObjectDetailsSource : IMetadataObjectDetailsSource
    {
        private readonly Func<IMetadataObjectDetailsSource> sourceProvider;

        internal DeferredObjectDetailsSource(Func<IMetadataObjectDetailsSource> sourceProvider)
        {
            this.sourceProvider = sourceProvider ?? throw new ArgumentNullException(nameof(sourceProvider));
        }

        public Task<MetadataObjectDetails> GetObjectDetailsAsync(EditorContextStamp contextStamp, int objectId, System.Threading.CancellationToken cancellationToken)
        {
            return sourceProvider().GetObjectDetailsAsync(contextStamp, objectId, cancellationToken);
        }
    }
}
