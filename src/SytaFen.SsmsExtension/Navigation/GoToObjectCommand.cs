/*
 * Registers an SSMS menu command that opens a modeless object search picker for the active SQL
 * editor, plus the types that picker uses. InitializeAsync builds the command with a view
 * provider, a context factory, a search service and the dialog service. BeforeQueryStatus enables
 * the command only while a SQL view is found. Execute captures the editor's connection, metadata
 * snapshot and caret state, then hands the dialog a search callback and a navigate callback. The
 * result items, result actions, keyboard and pointer rules, and command filter host below serve
 * that dialog and the references dialog. Most entry points require the UI thread.
 */
using System;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text.Editor;
using SytaFen.Core.Navigation;
using SytaFen.SsmsExtension.Metadata;

namespace SytaFen.SsmsExtension.Navigation
{
    /// <summary>
    /// Built only by InitializeAsync, which discards the reference, so the instance stays reachable
    /// through the handlers it registers on its menu command.
    /// </summary>
    internal sealed class GoToObjectCommand
    {
        private readonly AsyncPackage package;
        private readonly IActiveSqlTextViewProvider activeView;
        private readonly ObjectNavigationCommandContextFactory contextFactory;
        private readonly ObjectSearchService searchService;
        private readonly IObjectPickerDialogService dialog;
        private readonly OleMenuCommand command;

        /// <summary>
        /// Looked up from the localized text table each time a message box is shown.
        /// </summary>
        private static string Title => SytaFen.Core.Localization.UiText.Get("Navigation.GoToTitle");

        private GoToObjectCommand(
            AsyncPackage package,
            OleMenuCommandService commandService,
            IActiveSqlTextViewProvider activeView,
            ObjectNavigationCommandContextFactory contextFactory,
            ObjectSearchService searchService,
            IObjectPickerDialogService dialog)
        {
            // InitializeAsync throws before reaching here when the command service is missing, so
            // only the remaining dependencies are checked.
            this.package = package ?? throw new ArgumentNullException(nameof(package));
            this.activeView = activeView ?? throw new ArgumentNullException(nameof(activeView));
            this.contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
            this.searchService = searchService ?? throw new ArgumentNullException(nameof(searchService));
            this.dialog = dialog ?? throw new ArgumentNullException(nameof(dialog));

            command = new OleMenuCommand(Execute, new System.ComponentModel.Design.CommandID(
                PackageIds.CommandSet,
                PackageIds.GoToObjectCommand));
            // The status handler is attached before the command is added, so the shell's first
            // status query already reaches it.
            command.BeforeQueryStatus += BeforeQueryStatus;
            commandService.AddCommand(command);
        }

        internal static async Task InitializeAsync(AsyncPackage package)
        {
            // Every service lookup and the construction below run on the main thread after this
            // switch.
            await package.JoinableTaskFactory.SwitchToMainThreadAsync();
            // Only a missing command service is fatal; the text manager, component model and
            // adapters may come back null and are used only as fallbacks.
            var commandService = await package.GetServiceAsync(typeof(
                System.ComponentModel.Design.IMenuCommandService)) as OleMenuCommandService
                ?? throw new InvalidOperationException("The SSMS menu command service is unavailable.");
            var textManager = await package.GetServiceAsync(typeof(
                Microsoft.VisualStudio.TextManager.Interop.SVsTextManager))
                as Microsoft.VisualStudio.TextManager.Interop.IVsTextManager;
            var model = await package.GetServiceAsync(typeof(SComponentModel)) as IComponentModel;
            var adapters = model?.GetService<IVsEditorAdaptersFactoryService>();
            // Each call re-queries the global text manager and falls back to the one captured at
            // startup, which may itself be null. The provider therefore follows the shell's
            // current services instead of freezing them at initialization.
            Func<Microsoft.VisualStudio.TextManager.Interop.IVsTextManager> globalTextManager = () =>
                Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(
                    Microsoft.VisualStudio.TextManager.Interop.SVsTextManager))
                    as Microsoft.VisualStudio.TextManager.Interop.IVsTextManager ?? textManager;
            // Same pattern for the editor adapters: current global component model first, startup
            // adapters second.
            Func<IVsEditorAdaptersFactoryService> globalAdapters = () =>
                (Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(SComponentModel))
                    as IComponentModel)?.GetService<IVsEditorAdaptersFactoryService>() ?? adapters;
            // The context factory is given no connection provider or coordinator, so it uses
            // SsmsConnectionContextBridge and the shared lazy coordinator.
            _ = new GoToObjectCommand(
                package,
                commandService,
                new SsmsActiveSqlTextViewProvider(globalTextManager, globalAdapters, "go-to-object-active-editor"),
                new ObjectNavigationCommandContextFactory(
                    SsmsMetadataRuntime.EditorContexts,
                    SsmsMetadataRuntime.Snapshots),
                new ObjectSearchService(),
                SsmsObjectPickerDialogService.Instance);
        }

        /// <summary>
        /// Keeps the command visible but enabled only while TryGetView finds an open SQL view. Any
        /// exception disables it and is logged instead of reaching the shell.
        /// </summary>
        private void BeforeQueryStatus(object sender, EventArgs eventArgs)
        {
            try
            {
                ThreadHelper.ThrowIfNotOnUIThread(nameof(BeforeQueryStatus));
                command.Visible = true;
                command.Enabled = activeView.TryGetView(out _, out _);
            }
            catch (Exception error)
            {
                command.Enabled = false;
                ExtensionLog.Record("go-to-object-command-status", error);
            }
        }

        /// <summary>
        /// Returns to the shell at once. The work runs as a joinable task whose result is
        /// discarded, so failures surface only through the catch below.
        /// </summary>
        private void Execute(object sender, EventArgs eventArgs)
        {
            _ = package.JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    // TryGetView and TryCapture both throw when called off the UI thread, so this
                    // switch must come first.
                    await package.JoinableTaskFactory.SwitchToMainThreadAsync();
                    // A missing SQL view and a failed context capture both show the same
                    // metadata-unavailable warning.
                    if (!activeView.TryGetView(out var textView, out var textViewAdapter)
                        || !contextFactory.TryCapture(textView, out var context))
                    {
                        ShowMessage(ObjectSearchResult.MetadataUnavailableMessage);
                        return;
                    }

                    // The search callback closes over the snapshot and stamp captured at
                    // invocation, so every query in the open dialog searches that metadata. The
                    // matching option is re-read from CompletionOptionsStore on each query.
                    // Opening a result goes through the captured context's NavigateAsync.
                    dialog.ShowObjectSearch(
                        query => searchService.Search(
                            context.Snapshot,
                            context.Request.ContextStamp,
                            query,
                            CompletionOptionsStore.Current.CompletionMatching),
                        (target, cancellationToken) => context.NavigateAsync(target, cancellationToken),
                        textViewAdapter);
                }
                catch (Exception error)
                {
                    // Errors are logged under a fixed code and not shown to the user.
                    ExtensionLog.Record("go-to-object-command", error);
                }
            });
        }

        /// <summary>
        /// Warning icon with a single OK button that is also the default.
        /// </summary>
        private void ShowMessage(string message)
        {
            Microsoft.VisualStudio.Shell.VsShellUtilities.ShowMessageBox(
                package,
                message,
                Title,
                Microsoft.VisualStudio.Shell.Interop.OLEMSGICON.OLEMSGICON_WARNING,
                Microsoft.VisualStudio.Shell.Interop.OLEMSGBUTTON.OLEMSGBUTTON_OK,
                Microsoft.VisualStudio.Shell.Interop.OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }
    }

    /// <summary>
    /// Finds the focused or active text view and accepts it only when it is an open WPF view over a
    /// SQL buffer. Both the text manager and the adapters are fetched through delegates on every
    /// call.
    /// </summary>
    internal sealed class SsmsActiveSqlTextViewProvider : IActiveSqlTextViewProvider
    {
        private readonly Func<Microsoft.VisualStudio.TextManager.Interop.IVsTextManager> textManagerProvider;
        private readonly Func<IVsEditorAdaptersFactoryService> adaptersProvider;
        private readonly string failureCode;

        internal SsmsActiveSqlTextViewProvider(
            Func<Microsoft.VisualStudio.TextManager.Interop.IVsTextManager> textManagerProvider,
            Func<IVsEditorAdaptersFactoryService> adaptersProvider,
            string failureCode)
        {
            this.textManagerProvider = textManagerProvider
                ?? throw new ArgumentNullException(nameof(textManagerProvider));
            this.adaptersProvider = adaptersProvider
                ?? throw new ArgumentNullException(nameof(adaptersProvider));
            // The code names the log entry written when TryGetView throws, so a blank value is
            // rejected up front.
            this.failureCode = string.IsNullOrWhiteSpace(failureCode)
                ? throw new ArgumentException("A failure code is required.", nameof(failureCode))
                : failureCode;
        }

        /// <summary>
        /// Returns true only with both outs set. Callers should read the outs only on true.
        /// </summary>
        public bool TryGetView(out IWpfTextView textView, out IVsTextView nativeTextView)
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(TryGetView));
            textView = null;
            nativeTextView = null;
            try
            {
                var manager = textManagerProvider();
                if (manager == null)
                {
                    return false;
                }
                // The first argument of IVsTextManager.GetActiveView is fMustHaveFocus. The view
                // that has focus is tried first, then any active view when that fails or yields
                // null.
                if (manager.GetActiveView(1, null, out nativeTextView) != Microsoft.VisualStudio.VSConstants.S_OK
                    || nativeTextView == null)
                {
                    if (manager.GetActiveView(0, null, out nativeTextView)
                        != Microsoft.VisualStudio.VSConstants.S_OK
                        || nativeTextView == null)
                    {
                        return false;
                    }
                }

                var adapters = adaptersProvider();
                if (adapters == null)
                {
                    return false;
                }
                // Initialized with the adapters just fetched, ahead of the buffer check on the
                // next lines.
                SqlEditorDetector.Initialize(adapters);
                var candidate = adapters.GetWpfTextView(nativeTextView);
                // Closed views and non-SQL buffers are rejected. The native view is cleared on
                // this path, so this rejection never leaves a native view behind.
                if (candidate == null || candidate.IsClosed || !SqlEditorDetector.IsSqlBuffer(candidate.TextBuffer))
                {
                    nativeTextView = null;
                    return false;
                }

                textView = candidate;
                return true;
            }
            catch (Exception error)
            {
                // Failures are logged under this instance's code and reported as "no view".
                ExtensionLog.Record(failureCode, error);
                return false;
            }
        }
    }

    /// <summary>
    /// Holds one coordinator that is built on first access. Lazy's default mode builds it at most
    /// once even under concurrent access. Every factory created without an explicit coordinator
    /// shares it.
    /// </summary>
    internal static class ObjectDefinitionNavigationRuntime
    {
        private static readonly Lazy<ObjectDefinitionNavigationCoordinator> CoordinatorValue =
            new Lazy<ObjectDefinitionNavigationCoordinator>(() =>
                new ObjectDefinitionNavigationCoordinator(
                    new SsmsObjectDefinitionScriptSource(),
                    new SsmsObjectDefinitionDocumentOpener(),
                    new SsmsObjectNavigationUserNotifier(),
                    DiagnosticsRuntime.ObjectNavigation));

        internal static ObjectDefinitionNavigationCoordinator Coordinator => CoordinatorValue.Value;
    }

    /// <summary>
    /// Freezes the editor state at capture time: request, metadata snapshot, document version,
    /// caret offset and full text. Its guard and coordinator carry that state into later
    /// navigation.
    /// </summary>
    internal sealed class ObjectNavigationCommandContext
    {
        private readonly IObjectNavigationPublicationGuard publicationGuard;
        private readonly ObjectDefinitionNavigationCoordinator coordinator;

        internal ObjectNavigationCommandContext(
            Microsoft.VisualStudio.Text.Editor.IWpfTextView textView,
            SytaFen.Core.Metadata.MetadataConnectionRequest request,
            SytaFen.Core.Metadata.MetadataSnapshot snapshot,
            IObjectNavigationPublicationGuard publicationGuard,
            ObjectDefinitionNavigationCoordinator coordinator)
        {
            if (textView == null)
            {
                throw new ArgumentNullException(nameof(textView));
            }
            Request = request;
            Snapshot = snapshot;
            this.publicationGuard = publicationGuard;
            this.coordinator = coordinator;
            // This version is what both IsCurrentAsync and NavigateAsync pass to the guard with
            // the request.
            SourceDocumentVersion = textView.TextSnapshot.Version.VersionNumber;
            // The caret point is mapped onto the current snapshot. With Positive tracking, a point
            // at an insertion site moves to after the inserted text.
            CaretPosition = textView.Caret.Position.BufferPosition
                .TranslateTo(textView.TextSnapshot, Microsoft.VisualStudio.Text.PointTrackingMode.Positive)
                .Position;
            // The full document text is copied once here and does not follow later edits.
            DocumentText = textView.TextSnapshot.GetText();
        }

        internal SytaFen.Core.Metadata.MetadataConnectionRequest Request { get; }
        internal SytaFen.Core.Metadata.MetadataSnapshot Snapshot { get; }
        internal int SourceDocumentVersion { get; }
        internal int CaretPosition { get; }
        internal string DocumentText { get; }

        internal System.Threading.Tasks.Task<bool> IsCurrentAsync(System.Threading.CancellationToken cancellationToken)
        {
            return publicationGuard.IsCurrentAsync(Request, SourceDocumentVersion, cancellationToken);
        }

        internal System.Threading.Tasks.Task<ObjectNavigationOutcome> NavigateAsync(
            SytaFen.Core.Navigation.ObjectDefinitionTarget target,
            System.Threading.CancellationToken cancellationToken)
        {
            return coordinator.NavigateAsync(
                publicationGuard,
                Request,
                target,
                SourceDocumentVersion,
                cancellationToken);
        }
    }

    /// <summary>
    /// Turns a live text view into an ObjectNavigationCommandContext, or reports that metadata is
    /// not ready.
    /// </summary>
    internal sealed class ObjectNavigationCommandContextFactory
    {
        private readonly SytaFen.Core.Context.EditorContextRegistry contexts;
        private readonly SytaFen.Core.Metadata.MetadataSnapshotStore snapshots;
        private readonly Func<SytaFen.Core.Context.ConnectionContextInfo> connectionProvider;
        private readonly ObjectDefinitionNavigationCoordinator coordinator;

        internal ObjectNavigationCommandContextFactory(
            SytaFen.Core.Context.EditorContextRegistry contexts,
            SytaFen.Core.Metadata.MetadataSnapshotStore snapshots,
            Func<SytaFen.Core.Context.ConnectionContextInfo> connectionProvider = null,
            ObjectDefinitionNavigationCoordinator coordinator = null)
        {
            this.contexts = contexts ?? throw new ArgumentNullException(nameof(contexts));
            this.snapshots = snapshots ?? throw new ArgumentNullException(nameof(snapshots));
            // Omitted arguments fall back to the active-connection bridge and the shared
            // coordinator.
            this.connectionProvider = connectionProvider ?? SsmsConnectionContextBridge.TryCaptureActiveContext;
            this.coordinator = coordinator ?? ObjectDefinitionNavigationRuntime.Coordinator;
        }

        /// <summary>
        /// Checks the view, the connection, the refreshed editor context, a compatible metadata
        /// snapshot and the connection binding, in that order. Each failure returns false with
        /// context left null.
        /// </summary>
        internal bool TryCapture(
            Microsoft.VisualStudio.Text.Editor.IWpfTextView textView,
            out ObjectNavigationCommandContext context)
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(TryCapture));
            context = null;
            if (textView == null || textView.IsClosed)
            {
                return false;
            }
            // A null connection becomes the Unavailable value, so the single IsMetadataAvailable
            // check covers both cases.
            var connection = connectionProvider() ?? SytaFen.Core.Context.ConnectionContextInfo.Unavailable();
            if (!connection.IsMetadataAvailable)
            {
                return false;
            }
            var snapshot = textView.TextSnapshot;
            var position = textView.Caret.Position.BufferPosition
                .TranslateTo(snapshot, Microsoft.VisualStudio.Text.PointTrackingMode.Positive);
            // Refresh must run before the snapshot lookup because the stamp used for the lookup
            // and the request comes from its result.
            var editorSnapshot = contexts.Refresh(
                SsmsTextViewMetadataContext.GetTabId(textView),
                snapshot.Version.VersionNumber,
                position.Position,
                connection);
            if (!snapshots.TryGetCompatible(editorSnapshot.Stamp, out var metadataSnapshot))
            {
                return false;
            }
            var request = new SytaFen.Core.Metadata.MetadataConnectionRequest(editorSnapshot.Stamp, connection);
            // The request is bound to the active connection store before any context is built. A
            // failed bind aborts the capture.
            if (!SsmsActiveConnectionDescriptorStore.Bind(request))
            {
                return false;
            }
            context = new ObjectNavigationCommandContext(
                textView,
                request,
                metadataSnapshot,
                new SsmsObjectNavigationPublicationGuard(
                    textView,
                    contexts,
                    DiagnosticsRuntime.ObjectNavigation,
                    ObjectNavigationPublicationScope.CapturedEditor,
                    SsmsActiveConnectionDescriptorStore.TryGetCapturedContext),
                coordinator);
            return true;
        }
    }

    /// <summary>
    /// Each property reads its localized string again on every access.
    /// </summary>
    internal static class ObjectReferenceMessages
    {
        internal static string NoCatalogReferences
        {
            get
            {
                return SytaFen.Core.Localization.UiText.Get("Navigation.NoReferences");
            }
        }

        internal static string DynamicSqlLimitation
        {
            get
            {
                return SytaFen.Core.Localization.UiText.Get("Navigation.DynamicSql");
            }
        }

        internal static string AcquisitionUnavailable
        {
            get
            {
                return SytaFen.Core.Localization.UiText.Get("Navigation.ReferencesFailed");
            }
        }
    }

    internal static class ObjectPickerMessages
    {
        internal static string ClipboardUnavailable
        {
            get
            {
                return SytaFen.Core.Localization.UiText.Get("Navigation.ClipboardFailed");
            }
        }
    }

    /// <summary>
    /// One row in an object picker, holding the navigation target, the plain names and the quoted
    /// SQL forms used for copying.
    /// </summary>
    internal sealed class ObjectPickerResultItem
    {
        internal ObjectPickerResultItem(
            SytaFen.Core.Navigation.ObjectDefinitionTarget navigationTarget,
            string schemaName,
            string objectName,
            string kindDisplay)
        {
            NavigationTarget = navigationTarget
                ?? throw new ArgumentNullException(nameof(navigationTarget));
            // A blank schema or object name throws. Through the Select calls below, one bad match
            // or reference fails the whole list.
            if (string.IsNullOrWhiteSpace(schemaName))
            {
                throw new ArgumentException("A schema name is required.", nameof(schemaName));
            }
            if (string.IsNullOrWhiteSpace(objectName))
            {
                throw new ArgumentException("An object name is required.", nameof(objectName));
            }
            SchemaName = schemaName;
            ObjectName = objectName;
            // A null kind becomes an empty string. The two names were already validated as
            // non-blank.
            KindDisplay = kindDisplay ?? string.Empty;
            // SqlName quotes only the object name. SqlFullName quotes each part separately and
            // joins them with a dot, while DisplayName joins the unquoted names, e.g.
            // "dbo.Orders".
            SqlName = Core.Completion.DatabaseObjectCompletionService.QuoteIdentifier(objectName);
            SqlFullName = Core.Completion.DatabaseObjectCompletionService.QuoteIdentifier(schemaName)
                + "." + SqlName;
        }

        internal SytaFen.Core.Navigation.ObjectDefinitionTarget NavigationTarget { get; }
        internal string SchemaName { get; }
        internal string ObjectName { get; }
        internal string KindDisplay { get; }
        internal string DisplayName => SchemaName + "." + ObjectName;
        internal string SqlFullName { get; }
        internal string SqlName { get; }

        /// <summary>
        /// Delegates target creation to the match itself, unlike FromReference.
        /// </summary>
        internal static ObjectPickerResultItem FromSearchMatch(SytaFen.Core.Navigation.ObjectSearchMatch match)
        {
            if (match == null)
            {
                throw new ArgumentNullException(nameof(match));
            }
            return new ObjectPickerResultItem(
                match.CreateNavigationTarget(),
                match.SchemaName,
                match.ObjectName,
                match.KindDisplay);
        }

        /// <summary>
        /// Builds an exact target from the reference's object id and kind, plus its parent id and
        /// names.
        /// </summary>
        internal static ObjectPickerResultItem FromReference(
            SytaFen.Core.Metadata.MetadataObjectReference reference)
        {
            if (reference == null)
            {
                throw new ArgumentNullException(nameof(reference));
            }
            return new ObjectPickerResultItem(
                SytaFen.Core.Navigation.ObjectDefinitionTarget.CreateExact(
                    reference.ObjectId,
                    reference.Kind,
                    reference.SchemaName,
                    reference.ObjectName,
                    reference.ParentObjectId,
                    reference.ParentSchemaName,
                    reference.ParentObjectName),
                reference.SchemaName,
                reference.ObjectName,
                reference.KindDisplay);
        }

        public override string ToString()
        {
            // Four spaces separate name and kind. With an empty kind, "dbo.Orders" becomes
            // "dbo.Orders    " with trailing spaces.
            return DisplayName + "    " + KindDisplay;
        }
    }

    /// <summary>
    /// Single shared instance that forwards to the WPF clipboard. Clipboard.SetText can throw,
    /// which Copy catches.
    /// </summary>
    internal sealed class WpfObjectPickerClipboard : IObjectPickerClipboard
    {
        internal static readonly WpfObjectPickerClipboard Instance = new WpfObjectPickerClipboard();

        private WpfObjectPickerClipboard()
        {
        }

        public void SetText(string text)
        {
            System.Windows.Clipboard.SetText(text);
        }
    }

    internal sealed class ObjectPickerResultActions
    {
        private readonly ObjectPickerOpenDefinitionAsync openDefinition;
        private readonly IObjectPickerClipboard clipboard;
        /// <summary>
        /// Holds 0 when idle and 1 while an open is pending. It is changed only through
        /// Interlocked.
        /// </summary>
        private int openInProgress;

        internal ObjectPickerResultActions(
            ObjectPickerOpenDefinitionAsync openDefinition,
            IObjectPickerClipboard clipboard)
        {
            this.openDefinition = openDefinition ?? throw new ArgumentNullException(nameof(openDefinition));
            this.clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));
        }

        /// <summary>
        /// A null selection returns NoSelection whatever the action. Otherwise the action chooses
        /// between opening the definition and copying one of the two SQL names.
        /// </summary>
        internal async Task<ObjectPickerExecutionOutcome> ExecuteAsync(
            ObjectPickerAction action,
            ObjectPickerResultItem selectedItem,
            System.Threading.CancellationToken cancellationToken)
        {
            if (selectedItem == null)
            {
                return ObjectPickerExecutionOutcome.NoSelection;
            }
            switch (action)
            {
                case ObjectPickerAction.OpenDefinition:
                    // Atomically moves the flag from 0 to 1. A second open while one is pending
                    // returns Busy without calling openDefinition. The finally below clears the
                    // flag only on the path that set it.
                    if (System.Threading.Interlocked.CompareExchange(
                            ref openInProgress, 1, 0) != 0)
                    {
                        return ObjectPickerExecutionOutcome.Busy;
                    }
                    try
                    {
                        // The continuation may resume off the UI thread. Only OpenedDefinition
                        // closes the window; every other outcome keeps it open.
                        return await openDefinition(selectedItem.NavigationTarget, cancellationToken)
                            .ConfigureAwait(false) == ObjectNavigationOutcome.OpenedDefinition
                            ? ObjectPickerExecutionOutcome.CloseWindow
                            : ObjectPickerExecutionOutcome.KeepWindowOpen;
                    }
                    catch (System.OperationCanceledException)
                    {
                        return ObjectPickerExecutionOutcome.KeepWindowOpen;
                    }
                    catch (Exception error)
                    {
                        ExtensionLog.Record("object-picker-open", error);
                        return ObjectPickerExecutionOutcome.KeepWindowOpen;
                    }
                    finally
                    {
                        // Runs after success, cancellation and errors alike, so the next open is
                        // allowed.
                        System.Threading.Interlocked.Exchange(ref openInProgress, 0);
                    }
                case ObjectPickerAction.CopyFullName:
                    return Copy(selectedItem.SqlFullName);
                case ObjectPickerAction.CopyName:
                    return Copy(selectedItem.SqlName);
                // Any other action, such as None or Cancel, leaves the window open.
                default:
                    return ObjectPickerExecutionOutcome.KeepWindowOpen;
            }
        }

        /// <summary>
        /// A successful copy keeps the window open. Any clipboard exception is logged and reported
        /// as ClipboardUnavailable.
        /// </summary>
        private ObjectPickerExecutionOutcome Copy(string text)
        {
            try
            {
                clipboard.SetText(text);
                return ObjectPickerExecutionOutcome.KeepWindowOpen;
            }
            catch (Exception error)
            {
                ExtensionLog.Record("object-picker-clipboard", error);
                return ObjectPickerExecutionOutcome.ClipboardUnavailable;
            }
        }
    }

    /// <summary>
    /// Single shared instance that builds and shows the two modeless picker windows.
    /// </summary>
    internal sealed class SsmsObjectPickerDialogService : IObjectPickerDialogService
    {
        internal static readonly SsmsObjectPickerDialogService Instance =
            new SsmsObjectPickerDialogService();

        private SsmsObjectPickerDialogService()
        {
        }

        /// <summary>
        /// Must run on the UI thread. Each query runs the search, converts the matches to items and
        /// picks the empty-list message from result availability. The window is shown modeless, so
        /// this returns right after showing it.
        /// </summary>
        public void ShowObjectSearch(
            Func<string, SytaFen.Core.Navigation.ObjectSearchResult> search,
            ObjectPickerOpenDefinitionAsync openDefinition,
            Microsoft.VisualStudio.TextManager.Interop.IVsTextView sourceTextView)
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowObjectSearch));
            if (search == null)
            {
                throw new ArgumentNullException(nameof(search));
            }
            if (openDefinition == null)
            {
                throw new ArgumentNullException(nameof(openDefinition));
            }
            if (sourceTextView == null)
            {
                throw new ArgumentNullException(nameof(sourceTextView));
            }
            var window = new ObjectPickerWindow(
                SytaFen.Core.Localization.UiText.Get("Navigation.GoToTitle"),
                query =>
                {
                    var result = search(query);
                    // NoMatchesMessage is used when metadata was available and
                    // MetadataUnavailableMessage when it was not. It is supplied alongside the
                    // items whatever their count.
                    return new PickerItems(
                        System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                            result.Matches,
                            ObjectPickerResultItem.FromSearchMatch)),
                        result.IsAvailable
                            ? ObjectSearchResult.NoMatchesMessage
                            : ObjectSearchResult.MetadataUnavailableMessage);
                },
                null,
                new ObjectPickerResultActions(
                    openDefinition,
                    WpfObjectPickerClipboard.Instance),
                new SsmsObjectPickerCommandFilterHost(sourceTextView));
            SytaFen.SsmsExtension.Reliability.UiInputDiagnostics.ShowModeless(
                window,
                SytaFen.SsmsExtension.Reliability.UiDialogKind.GoToObject);
        }

        /// <summary>
        /// Converts all references to items once and filters that fixed list per query. The title
        /// combines the target name with the reference count.
        /// </summary>
        public void ShowReferences(
            string targetDisplayName,
            System.Collections.Generic.IReadOnlyList<SytaFen.Core.Metadata.MetadataObjectReference> references,
            ObjectPickerOpenDefinitionAsync openDefinition,
            Microsoft.VisualStudio.TextManager.Interop.IVsTextView sourceTextView)
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowReferences));
            if (references == null)
            {
                throw new ArgumentNullException(nameof(references));
            }
            if (openDefinition == null)
            {
                throw new ArgumentNullException(nameof(openDefinition));
            }
            if (sourceTextView == null)
            {
                throw new ArgumentNullException(nameof(sourceTextView));
            }
            var items = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                references,
                ObjectPickerResultItem.FromReference));
            var window = new ObjectPickerWindow(
                SytaFen.Core.Localization.UiText.Format(
                    "Navigation.ReferenceSummary",
                    targetDisplayName,
                    references.Count),
                query => new PickerItems(
                    System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(items, item =>
                        query.Length == 0
                        || item.DisplayName.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)),
                    ObjectReferenceMessages.NoCatalogReferences),
                ObjectReferenceMessages.DynamicSqlLimitation,
                new ObjectPickerResultActions(
                    openDefinition,
                    WpfObjectPickerClipboard.Instance),
                new SsmsObjectPickerCommandFilterHost(sourceTextView));
            SytaFen.SsmsExtension.Reliability.UiInputDiagnostics.ShowModeless(
                window,
                SytaFen.SsmsExtension.Reliability.UiDialogKind.FindReferences);
        }
    }

    /// <summary>
    /// Null items become an empty array and a null message becomes an empty string, so consumers
    /// never see null.
    /// </summary>
    internal sealed class PickerItems
    {
        internal PickerItems(
            System.Collections.Generic.IReadOnlyList<ObjectPickerResultItem> items,
            string emptyMessage)
        {
            Items = items ?? Array.Empty<ObjectPickerResultItem>();
            EmptyMessage = emptyMessage ?? string.Empty;
        }

        internal System.Collections.Generic.IReadOnlyList<ObjectPickerResultItem> Items { get; }
        internal string EmptyMessage { get; }
    }

    /// <summary>
    /// Selection and action produced by the interaction rules. SelectedIndex is -1 when the list is
    /// empty.
    /// </summary>
    internal sealed class ObjectPickerInteractionResult
    {
        internal ObjectPickerInteractionResult(int selectedIndex, ObjectPickerAction action)
        {
            SelectedIndex = selectedIndex;
            Action = action;
        }

        internal int SelectedIndex { get; }
        internal ObjectPickerAction Action { get; }
    }

    /// <summary>
    /// Pure mapping of keys and pointer input to a selection index and an action, independent of
    /// any window.
    /// </summary>
    internal static class ObjectPickerInteraction
    {
        /// <summary>
        /// Every known focus place cancels. An undefined enum value throws.
        /// </summary>
        internal static ObjectPickerAction ResolveEscape(ObjectPickerFocusContext focus)
        {
            switch (focus)
            {
                case ObjectPickerFocusContext.SearchBox:
                case ObjectPickerFocusContext.ResultList:
                case ObjectPickerFocusContext.NoFocusedChild:
                    return ObjectPickerAction.Cancel;
                default:
                    throw new ArgumentOutOfRangeException(nameof(focus));
            }
        }

        /// <summary>
        /// Enter, double click and the hotkey fallback all open the definition. Undefined values
        /// throw.
        /// </summary>
        internal static ObjectPickerAction ResolveOpenAction(ObjectPickerOpenTrigger trigger)
        {
            switch (trigger)
            {
                case ObjectPickerOpenTrigger.KeyboardActivation:
                case ObjectPickerOpenTrigger.PointerDoubleClick:
                case ObjectPickerOpenTrigger.HotkeyFallback:
                    return ObjectPickerAction.OpenDefinition;
                default:
                    throw new ArgumentOutOfRangeException(nameof(trigger));
            }
        }

        /// <summary>
        /// Clamps the index into the list before applying the input: with 3 items, 7 becomes 2 and
        /// -1 becomes 0, while an empty list gives -1. Up stops at 0 and Down stops at the last
        /// item. Enter or double click opens only when something is selected.
        /// </summary>
        internal static ObjectPickerInteractionResult Apply(
            ObjectPickerInput input,
            int itemCount,
            int selectedIndex)
        {
            if (itemCount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(itemCount));
            }
            var normalized = itemCount == 0
                ? -1
                : Math.Max(0, Math.Min(itemCount - 1, selectedIndex));
            switch (input)
            {
                case ObjectPickerInput.Up:
                    normalized = normalized < 0 ? -1 : Math.Max(0, normalized - 1);
                    return new ObjectPickerInteractionResult(normalized, ObjectPickerAction.None);
                case ObjectPickerInput.Down:
                    normalized = normalized < 0 ? -1 : Math.Min(itemCount - 1, normalized + 1);
                    return new ObjectPickerInteractionResult(normalized, ObjectPickerAction.None);
                case ObjectPickerInput.Enter:
                case ObjectPickerInput.DoubleClick:
                    return new ObjectPickerInteractionResult(
                        normalized,
                        normalized < 0 ? ObjectPickerAction.None : ObjectPickerAction.OpenDefinition);
                case ObjectPickerInput.Escape:
                    return new ObjectPickerInteractionResult(normalized, ObjectPickerAction.Cancel);
                default:
                    throw new ArgumentOutOfRangeException(nameof(input));
            }
        }

        /// <summary>
        /// A pointer index inside the list replaces the selection. Otherwise the clamped index
        /// stays, e.g. 4 items, selected 1 and pointer 9 give 1.
        /// </summary>
        internal static ObjectPickerInteractionResult SelectPointerItem(
            int itemCount,
            int selectedIndex,
            int pointerIndex)
        {
            if (itemCount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(itemCount));
            }
            var normalized = itemCount == 0
                ? -1
                : Math.Max(0, Math.Min(itemCount - 1, selectedIndex));
            if (pointerIndex >= 0 && pointerIndex < itemCount)
            {
                normalized = pointerIndex;
            }
            return new ObjectPickerInteractionResult(normalized, ObjectPickerAction.None);
        }

        /// <summary>
        /// Copies the full name only when the result list has focus and a row is selected. In any
        /// other case it returns None.
        /// </summary>
        internal static ObjectPickerAction ResolveControlC(
            ObjectPickerFocusContext focus,
            bool selectionPresent)
        {
            return focus == ObjectPickerFocusContext.ResultList && selectionPresent
                ? ObjectPickerAction.CopyFullName
                : ObjectPickerAction.None;
        }
    }

    /// <summary>
    /// Forwards command-filter registration to the source editor's native text view and returns its
    /// HRESULT unchanged. Both calls require the UI thread.
    /// </summary>
    internal sealed class SsmsObjectPickerCommandFilterHost : IObjectPickerCommandFilterHost
    {
        private readonly Microsoft.VisualStudio.TextManager.Interop.IVsTextView textView;

        internal SsmsObjectPickerCommandFilterHost(Microsoft.VisualStudio.TextManager.Interop.IVsTextView textView)
        {
            this.textView = textView ?? throw new ArgumentNullException(nameof(textView));
        }

        public int AddCommandFilter(
            Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget commandFilter,
            out Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget nextCommandTarget)
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(AddCommandFilter));
            return textView.AddCommandFilter(commandFilter, out nextCommandTarget);
        }

        public int RemoveCommandFilter(
            Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget commandFilter)
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(RemoveCommandFilter));
            return textView.RemoveCommandFilter(commandFilter);
        }
    }
}
