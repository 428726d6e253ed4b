/*
 * Wires a menu command that reloads metadata for the SQL editor the user is working in.
 * MetadataRefreshCommand registers the command. On execution it asks MetadataRefreshRouter, which
 * gets a request from SsmsActiveMetadataRefreshContext and then calls a controller's Invalidate
 * and RequestRefresh in that order. The context works out the target view: first the focused text
 * view, then the last active view, then the last SQL view remembered by LiveSqlEditorContext. It
 * then requires a metadata-ready connection, records the tab, snapshot version and caret in the
 * shared editor context registry, and binds the resulting request. The context class and the
 * command handler must run on the UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Design;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using SytaFen.Core.Context;
using SytaFen.Core.Localization;
using SytaFen.Core.Metadata;
using IMenuCommandService = System.ComponentModel.Design.IMenuCommandService;
using MenuCommand = System.ComponentModel.Design.MenuCommand;
using Package = Microsoft.VisualStudio.Shell.Package;
using SVsTextManager = Microsoft.VisualStudio.TextManager.Interop.SVsTextManager;
using IVsTextBuffer = Microsoft.VisualStudio.TextManager.Interop.IVsTextBuffer;
using IVsTextManager = Microsoft.VisualStudio.TextManager.Interop.IVsTextManager;
using IVsTextView = Microsoft.VisualStudio.TextManager.Interop.IVsTextView;
using ITextView = Microsoft.VisualStudio.Text.Editor.ITextView;
using IWpfTextView = Microsoft.VisualStudio.Text.Editor.IWpfTextView;

namespace SytaFen.SsmsExtension.Metadata
{
    /// <summary>
    /// Thread-free command policy: the editor membership test, routing and both
    /// dependencies are supplied by the caller, so no SSMS services are touched.
    /// </summary>
    internal sealed class MetadataRefreshRouter
    {
        /// <summary>
        /// The controller is fetched through a delegate on every refresh, so the one used is
        /// whatever the provider returns at execution time rather than at construction.
        /// </summary>
        private readonly Func<IMetadataRefreshController> controllerProvider;
        private readonly IActiveMetadataRefreshContext activeContext;

        /// <summary>
        /// Convenience overload that wraps a fixed controller in a delegate that always returns it.
        /// </summary>
        internal MetadataRefreshRouter(
            IMetadataRefreshController controller,
            IActiveMetadataRefreshContext activeContext)
            : this(
                () => controller,
                activeContext)
        {
        }

        internal MetadataRefreshRouter(
            Func<IMetadataRefreshController> controllerProvider,
            IActiveMetadataRefreshContext activeContext)
        {
            this.controllerProvider = controllerProvider
                ?? throw new ArgumentNullException("controllerProvider");
            this.activeContext = activeContext
                ?? throw new ArgumentNullException("activeContext");
        }

        /// <summary>
        /// True only when a current SQL request was resolved and forwarded to
        /// the controller. False means no refresh started (ineligible context).
        /// </summary>
        internal bool RefreshActiveContext()
        {
            MetadataConnectionRequest request;
            // A null request counts as failure even when TryGetRequest reports success, so the
            // controller is never called with null.
            if (!activeContext.TryGetRequest(out request)
                || request == null)
            {
                return false;
            }

            // The provider is not checked for a null result, and the same request object goes
            // first to Invalidate and then to RequestRefresh.
            IMetadataRefreshController controller = controllerProvider();
            controller.Invalidate(request);
            controller.RequestRefresh(request);
            return true;
        }
    }

    /// <summary>
    /// Resolves the SQL request of the active text view, falling back to the last
    /// active view and then to the last remembered SQL editor.
    /// </summary>
    internal sealed class SsmsActiveMetadataRefreshContext : IActiveMetadataRefreshContext
    {
        private readonly Func<IVsTextManager> textManagerProvider;
        private readonly Func<IVsEditorAdaptersFactoryService> adaptersProvider;
        private readonly EditorContextRegistry contexts;
        /// <summary>
        /// Receives each step and rejection reason of a resolution attempt; it defaults to the
        /// shared editor-refresh trace when none is given.
        /// </summary>
        private readonly ActiveSqlEditorTrace trace;

        internal SsmsActiveMetadataRefreshContext(
            IVsTextManager textManager,
            IVsEditorAdaptersFactoryService adapters,
            EditorContextRegistry contexts)
            : this(
                () => textManager,
                () => adapters,
                contexts)
        {
        }

        /// <summary>
        /// The text manager and adapter factory are supplied as delegates so that each attempt can
        /// fetch them again; either may return null, and the resolution code handles that case.
        /// </summary>
        internal SsmsActiveMetadataRefreshContext(
            Func<IVsTextManager> textManagerProvider,
            Func<IVsEditorAdaptersFactoryService> adaptersProvider,
            EditorContextRegistry contexts,
            ActiveSqlEditorTrace trace = null)
        {
            this.textManagerProvider = textManagerProvider
                ?? throw new ArgumentNullException("textManagerProvider");
            this.adaptersProvider = adaptersProvider
                ?? throw new ArgumentNullException("adaptersProvider");
            this.contexts = contexts
                ?? throw new ArgumentNullException("contexts");
            this.trace = trace ?? DiagnosticsRuntime.MetadataRefreshEditor;
        }

        public bool TryGetRequest(out MetadataConnectionRequest request)
        {
            // The public path resolves without command-specific connection capture;
            // TryGetCommandRequest below is the variant that passes true.
            ThreadHelper.ThrowIfNotOnUIThread("TryGetRequest");
            return TryGetRequest(out request, captureCommandConnection: false);
        }

        internal bool TryGetCommandRequest(out MetadataConnectionRequest request)
        {
            ThreadHelper.ThrowIfNotOnUIThread("TryGetCommandRequest");
            return TryGetRequest(out request, captureCommandConnection: true);
        }

        /// <summary>
        /// Every path after BeginAttempt ends in exactly one Reject with a reason or in Succeed,
        /// and any exception inside is turned into a "exception" rejection, logged, and a false
        /// result. The request stays null on every false return.
        /// </summary>
        private bool TryGetRequest(
            out MetadataConnectionRequest request,
            bool captureCommandConnection)
        {
            ThreadHelper.ThrowIfNotOnUIThread("TryGetRequest");
            request = null;
            trace.BeginAttempt();
            try
            {
                IVsTextManager textManager = textManagerProvider();
                if (textManager == null)
                {
                    trace.Reject("text-manager-unavailable");
                    return false;
                }

                IVsTextView vsView;
                // A first argument of 1 asks the text manager for a view that has focus; the later
                // calls with 0 accept the last active view instead. The null buffer argument means
                // no buffer filter.
                bool focusedView = textManager.GetActiveView(
                    1,
                    null,
                    out vsView) == Microsoft.VisualStudio.VSConstants.S_OK
                    && vsView != null;
                trace.RecordFocusedView(focusedView);

                if (!focusedView)
                {
                    // When nothing has focus, vsView is filled from the last active view here, and
                    // the focus-specific retry below is skipped.
                    bool hasLastActive = textManager.GetActiveView(
                        0,
                        null,
                        out vsView) == Microsoft.VisualStudio.VSConstants.S_OK
                        && vsView != null;
                    trace.RecordLastActiveView(hasLastActive);
                }

                // SqlEditorDetector is initialized with the adapter factory on each attempt where
                // one is available, before any IsSqlBuffer check in this method.
                IVsEditorAdaptersFactoryService adapters = adaptersProvider();
                if (adapters != null)
                {
                    SqlEditorDetector.Initialize(adapters);
                }

                IWpfTextView textView = vsView == null
                    ? null
                    : (adapters == null ? null : adapters.GetWpfTextView(vsView));
                // The retry runs only when a focused view existed but could not be used as a live
                // SQL editor. If the last active view is also unavailable, textView becomes null
                // and the remembered view below is used.
                if (focusedView
                    && (textView == null
                        || textView.IsClosed
                        || !SqlEditorDetector.IsSqlBuffer(textView.TextBuffer)))
                {
                    // A non-text tool window can remain the Shell-active window even when
                    // the visible database tab is the previously active SQL editor.
                    // Fall back to the last active text view.
                    IVsTextView previousView;
                    int previousResult = textManager.GetActiveView(
                        0,
                        null,
                        out previousView);
                    bool previousAvailable = previousResult == Microsoft.VisualStudio.VSConstants.S_OK
                        && previousView != null;
                    trace.RecordLastActiveView(previousAvailable);
                    textView = previousAvailable
                        ? (adapters == null ? null : adapters.GetWpfTextView(previousView))
                        : null;
                }

                // topBufferIsSql records whether the view found through the text manager was
                // itself a live SQL editor. It is passed to command resolution so that a fallback
                // view can be told apart from a directly found one.
                bool topBufferIsSql = textView != null
                    && !textView.IsClosed
                    && SqlEditorDetector.IsSqlBuffer(textView.TextBuffer);

                if (!topBufferIsSql)
                {
                    // A remembered view is used even if it is closed or not SQL; the checks that
                    // follow reject those cases with their own reasons.
                    textView = LiveSqlEditorContext.LastView;
                }

                if (textView == null)
                {
                    trace.Reject("wpf-view-unavailable");
                    return false;
                }
                if (textView.IsClosed)
                {
                    trace.Reject("view-closed");
                    return false;
                }

                bool isSql = SqlEditorDetector.IsSqlBuffer(textView.TextBuffer);
                // The subject-buffer search feeds only the trace; the SQL decision below still
                // depends on the top buffer alone.
                bool hasSubjectBuffer = FindSqlSubjectBuffer(textView) != null;
                trace.RecordView(
                    DescribeContentTypes(textView.TextBuffer),
                    hasSubjectBuffer,
                    isSql);
                if (!isSql)
                {
                    trace.Reject("top-buffer-not-sql");
                    return false;
                }

                // Both resolvers receive the same capture callbacks. The command variant also gets
                // topBufferIsSql and a check of whether the active SQL document is connected.
                ConnectionContextInfo connectionContext = captureCommandConnection
                    ? LiveSqlEditorContext.ResolveCommand(
                        textView,
                        contexts,
                        SsmsConnectionContextBridge.TryCaptureActiveContext,
                        SsmsActiveConnectionDescriptorStore.TryCaptureBoundContext,
                        topBufferIsSql,
                        SsmsConnectionContextBridge.IsActiveSqlDocumentConnected)
                    : LiveSqlEditorContext.Resolve(
                        textView,
                        contexts,
                        SsmsConnectionContextBridge.TryCaptureActiveContext,
                        SsmsActiveConnectionDescriptorStore.TryCaptureBoundContext);
                // A null context and a context without metadata are rejected with the same reason.
                bool connectionReady = connectionContext != null
                    && connectionContext.IsMetadataAvailable;
                trace.RecordConnectionContext(connectionReady);
                if (!connectionReady)
                {
                    trace.Reject("connection-context-unavailable");
                    return false;
                }

                // The view is remembered only after a ready connection has been found, so the
                // fallback above can later return only views that got this far at least once.
                LiveSqlEditorContext.Remember(textView);
                ITextSnapshot snapshot = textView.TextSnapshot;
                // The caret is translated into the exact snapshot whose version number goes to
                // Refresh, so the stored position and version describe the same text.
                SnapshotPoint position = textView.Caret.Position.BufferPosition
                    .TranslateTo(snapshot, PointTrackingMode.Positive);
                EditorContextSnapshot context = contexts.Refresh(
                    SsmsTextViewMetadataContext.GetTabId(textView),
                    snapshot.Version.VersionNumber,
                    position.Position,
                    connectionContext);
                request = new MetadataConnectionRequest(
                    context.Stamp,
                    connectionContext);
                // The new request, built from the refreshed context stamp and the resolved
                // connection, is bound to the descriptor store before success is reported.
                SsmsActiveConnectionDescriptorStore.Bind(request);
                trace.Succeed();
                return true;
            }
            catch (Exception ex)
            {
                trace.Reject("exception");
                ExtensionLog.Record("metadata-manual-refresh-context", ex);
                return false;
            }
        }

        /// <summary>
        /// Walks every buffer in the view's buffer graph and returns the first one detected as SQL.
        /// A missing graph or an error while enumerating yields null; the error is logged rather
        /// than thrown.
        /// </summary>
        private static ITextBuffer FindSqlSubjectBuffer(IWpfTextView textView)
        {
            if (textView == null || textView.BufferGraph == null)
            {
                return null;
            }

            try
            {
                foreach (ITextBuffer buffer in textView.BufferGraph.GetTextBuffers(
                    _ => true))
                {
                    if (SqlEditorDetector.IsSqlBuffer(buffer))
                    {
                        return buffer;
                    }
                }
            }
            catch (Exception ex)
            {
                ExtensionLog.Record("metadata-manual-refresh-buffer-graph", ex);
            }

            return null;
        }

        /// <summary>
        /// Lists the buffer's content type and all its base types, depth first, once each with case
        /// ignored, joined by ", ". For example, type A with bases B and C that both derive from D
        /// gives "A, B, D, C". A null buffer or content type gives "none".
        /// </summary>
        private static string DescribeContentTypes(ITextBuffer buffer)
        {
            if (buffer == null || buffer.ContentType == null)
            {
                return "none";
            }

            System.Collections.Generic.List<string> names =
                new System.Collections.Generic.List<string>();
            System.Collections.Generic.HashSet<string> seen =
                new System.Collections.Generic.HashSet<string>(
                    System.StringComparer.OrdinalIgnoreCase);
            AddContentType(buffer.ContentType, names, seen);
            return string.Join(", ", names);
        }

        private static void AddContentType(
            Microsoft.VisualStudio.Utilities.IContentType contentType,
            System.Collections.Generic.ICollection<string> names,
            System.Collections.Generic.ISet<string> seen)
        {
            // Because names are added to seen before recursing, a base type reached twice in a
            // diamond-shaped hierarchy is listed only on its first visit.
            if (contentType == null || !seen.Add(contentType.TypeName))
            {
                return;
            }

            names.Add(contentType.TypeName);
            foreach (Microsoft.VisualStudio.Utilities.IContentType baseType
                in contentType.BaseTypes)
            {
                AddContentType(baseType, names, seen);
            }
        }
    }

    /// <summary>
    /// Menu command that invalidates and reloads metadata for the current SQL document.
    /// </summary>
    internal sealed class MetadataRefreshCommand
    {
        private readonly AsyncPackage package;
        private readonly MetadataRefreshRouter router;

        private static string Title
        {
            get
            {
                // The shown title is a fixed prefix followed by the localized menu text, looked up
                // on every read.
                return "SytaFen: " + UiText.Get("Menu.Refresh");
            }
        }

        /// <summary>
        /// Registration happens in the constructor, and the instance stays reachable only through
        /// the Execute delegate handed to the command service.
        /// </summary>
        private MetadataRefreshCommand(
            AsyncPackage package,
            OleMenuCommandService commandService,
            MetadataRefreshRouter router)
        {
            this.package = package;
            this.router = router;
            commandService.AddCommand(new OleMenuCommand(
                Execute,
                new CommandID(PackageIds.CommandSet, PackageIds.MetadataRefreshCommand)));
        }

        /// <summary>
        /// Runs on the main thread once the switch completes. Missing menu service support throws,
        /// while a missing text manager or component model only leaves the fallback values null.
        /// </summary>
        internal static async Task InitializeAsync(AsyncPackage package)
        {
            await package.JoinableTaskFactory.SwitchToMainThreadAsync();

            IMenuCommandService menuCommandService = await package.GetServiceAsync(
                typeof(IMenuCommandService)) as IMenuCommandService;
            OleMenuCommandService commandService = menuCommandService as OleMenuCommandService;
            if (commandService == null)
            {
                throw new InvalidOperationException("The SSMS menu command service is unavailable.");
            }

            IVsTextManager textManager = await package.GetServiceAsync(
                typeof(SVsTextManager)) as IVsTextManager;
            IComponentModel componentModel = await package.GetServiceAsync(
                typeof(SComponentModel)) as IComponentModel;
            IVsEditorAdaptersFactoryService adapters = componentModel == null
                ? null
                : componentModel.GetService<IVsEditorAdaptersFactoryService>();

            // Each provider asks the global service provider again on every refresh and uses the
            // service captured here only when that returns null. The controller is read from
            // SsmsMetadataRuntime at execution time.
            new MetadataRefreshCommand(
                package,
                commandService,
                new MetadataRefreshRouter(
                    () => SsmsMetadataRuntime.RefreshController,
                    new SsmsActiveMetadataRefreshContext(
                        () => (Package.GetGlobalService(typeof(SVsTextManager)) as IVsTextManager)
                            ?? textManager,
                        () => (Package.GetGlobalService(typeof(SComponentModel)) as IComponentModel)
                            ?.GetService<IVsEditorAdaptersFactoryService>() ?? adapters,
                        SsmsMetadataRuntime.EditorContexts)));
        }

        /// <summary>
        /// Any exception, including being called off the UI thread, is logged instead of reaching
        /// the shell. A false router result shows a warning that a SQL editor is required.
        /// </summary>
        private void Execute(object sender, EventArgs eventArgs)
        {
            try
            {
                ThreadHelper.ThrowIfNotOnUIThread("Execute");
                if (!router.RefreshActiveContext())
                {
                    VsShellUtilities.ShowMessageBox(
                        package,
                        UiText.Get("Metadata.RefreshRequiresEditor"),
                        Title,
                        OLEMSGICON.OLEMSGICON_WARNING,
                        OLEMSGBUTTON.OLEMSGBUTTON_OK,
                        OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
                }
            }
            catch (Exception ex)
            {
                ExtensionLog.Record("metadata-manual-refresh", ex);
            }
        }
    }
}
