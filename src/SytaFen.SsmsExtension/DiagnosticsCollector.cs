/*
 * Builds the plain-text diagnostics report that the diagnostics menu commands print. CollectAsync
 * routes the real work through CollectContainedAsync, so any exception is logged and replaced by a
 * short failure report holding only the build line and the latest logged error. The core path runs
 * on the UI thread. It reads the host process version, the active document name (only in detailed
 * mode), the active WPF text view and the SSMS connection context. It then records cache, metadata
 * and compatibility figures into the shared DiagnosticsRuntime.Metrics and appends one section per
 * trace source. Several internal Format helpers render single sections on their own, without host
 * services.
 */
namespace SytaFen.SsmsExtension
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.ComponentModelHost;
    using Microsoft.VisualStudio.Editor;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using Microsoft.VisualStudio.TextManager.Interop;
    using Microsoft.VisualStudio.Text.Editor;
    using SytaFen.Core.Completion;
    using SytaFen.Core.Diagnostics;
    using SytaFen.Core.Context;
    using SytaFen.Core.Metadata;
    using SytaFen.SsmsExtension.DataScripting;
    using SytaFen.SsmsExtension.Metadata;
    using SytaFen.SsmsExtension.Navigation;
    using SytaFen.SsmsExtension.Reliability;
    using SytaFen.SsmsExtension.Refactoring;
    using SytaFen.SsmsExtension.Productivity;
    using SytaFen.SsmsExtension.Settings;
    using SytaFen.SsmsExtension.SessionRecovery;

    /// <summary>
    /// Holds no state of its own; each figure is read from services, DiagnosticsRuntime or other
    /// static sources at the moment of the call.
    /// </summary>
    internal static class DiagnosticsCollector
    {
        /// <summary>
        /// Printed just after the title in both the full report and the failure report, through
        /// FormatBuildIdentity.
        /// </summary>
        internal const string ExtensionBuildIdentity = "1.0.94-functional-test";

        /// <summary>
        /// Fixed text printed as the selected completion path; it is not detected at run time.
        /// </summary>
        internal const string CompletionApi = "Native Visual Studio async completion (IAsyncCompletionSourceProvider)";

        /// <summary>
        /// The lambda defers the call, so even the start of CollectCoreAsync happens inside the
        /// containment's try block.
        /// </summary>
        internal static async Task<string> CollectAsync(AsyncPackage package)
        {
            // SA-RLY-DIA-001: diagnostics is a support command, never a SQL
            // editing prerequisite. If collection fails, still deliver a
            // privacy-safe report instead of leaving the command inert.
            return await CollectContainedAsync(() => CollectCoreAsync(package));
        }

        /// <summary>
        /// Runs any report producer under one catch-all. The result is either the producer's text
        /// or, after logging under the SA-RLY-DIA-001 tag, the fallback text from
        /// FormatFailureReport.
        /// </summary>
        internal static async Task<string> CollectContainedAsync(Func<Task<string>> collector)
        {
            try
            {
                // The null check sits inside the try, so a null collector also becomes the failure
                // report instead of escaping to the caller.
                if (collector == null)
                    throw new ArgumentNullException(nameof(collector));
                return await collector();
            }
            catch (Exception exception)
            {
                // Logging first makes this exception the latest error, which FormatFailureReport
                // then prints.
                ExtensionLog.Record("SA-RLY-DIA-001", exception);
                return FormatFailureReport();
            }
        }

        private static async Task<string> CollectCoreAsync(AsyncPackage package)
        {
            // Every service, editor and connection read below needs the UI thread; the helpers
            // switch again on their own.
            await package.JoinableTaskFactory.SwitchToMainThreadAsync();

            // The timer covers only the gathering of values and stops before any report text or
            // trace section is formatted, so the printed collection time excludes formatting.
            Stopwatch timer = Stopwatch.StartNew();
            // An empty path, from a missing main module, yields "unknown" instead of a version
            // lookup.
            var processPath = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
            var version = string.IsNullOrEmpty(processPath) ? "unknown" : FileVersionInfo.GetVersionInfo(processPath).ProductVersion;
            // One timestamp feeds both the detailed-mode check and the destination description, so
            // the two agree even if the detailed window ends during collection.
            var now = DateTimeOffset.UtcNow;
            // Outside detailed mode the document lambda is never invoked, so no document name is
            // read at all.
            var activeDocument = await GetActiveDocumentForDiagnosticsAsync(DiagnosticsRuntime.IsDetailed(now), () => GetActiveDocumentIdentifierAsync(package));
            var textView = await GetActiveViewAsync(package);
            // All three editor-derived values fall back to the same placeholder when no WPF text
            // view is active.
            var textViewStatus = textView == null
                ? "(no active editor view)"
                : string.Join(", ", FlattenContentTypes(textView.TextBuffer.ContentType));
            // Reports the caret as an absolute character offset into the text buffer, not as a
            // line and column.
            var caretPosition = textView == null
                ? "(no active editor view)"
                : textView.Caret.Position.BufferPosition.Position.ToString();
            var languageService = textView == null
                ? "(no active editor view)"
                : SqlEditorDetector.DescribeLanguageService(textView.TextBuffer);
            var connection = SsmsConnectionContextBridge.TryGetActiveContext();
            MetadataCacheDiagnostics cache = SytaFen.SsmsExtension.Metadata.SsmsMetadataRuntime.CacheDiagnostics;
            // These Record calls must run before Metrics.Snapshot below; if they ran after it, the
            // operational section would show figures from the previous collection.
            DiagnosticsRuntime.Metrics.RecordCache(cache.Contexts, cache.Items, cache.ActiveLoads);
            DiagnosticsRuntime.Metrics.RecordMetadata(connection.MetadataAvailability);
            // A fixed description is recorded on every collection; it is not a detected state.
            DiagnosticsRuntime.Metrics.RecordCompatibility(
                "Native async completion; bounded source span; scoped typed-character commit manager; native table-source session trigger; guarded reflection SSMS connection bridge");
            timer.Stop();

            // Sections follow a fixed order. Append is used for blocks produced by helpers and
            // AppendLine for the single lines written here.
            var report = new StringBuilder();
            report.AppendLine("SytaFen Diagnostics");
            report.Append(FormatBuildIdentity());
            report.AppendLine("Diagnostics destination: " + DiagnosticsRuntime.DescribeDestination(now));
            // ProductVersion can be null even when the path was found, hence this second fallback
            // to unknown.
            report.AppendLine("SSMS version: " + (version ?? "unknown"));
            report.AppendLine("Process architecture: " + (Environment.Is64BitProcess ? "x64" : "x86"));
            report.AppendLine("Active document: " + activeDocument);
            // Content-type names and the language-service text pass through the sanitizer before
            // output, as do the document name and the connection values.
            report.AppendLine("Active text-buffer content types: " + DiagnosticTextSanitizer.Sanitize(textViewStatus));
            report.AppendLine("SQL language service: " + DiagnosticTextSanitizer.Sanitize(languageService));
            report.AppendLine("Caret position: " + caretPosition);
            report.Append(FormatConnectionContext(connection));
            report.AppendLine("Selected completion API path: " + CompletionApi);
            report.Append(SytaFenSettingsDiagnostics.Format(CompletionOptionsStore.Current));
            // Uses the same line layout as FormatOperationalSnapshot, because both go through
            // AppendOperationalSnapshot.
            AppendOperationalSnapshot(report, DiagnosticsRuntime.Metrics.Snapshot());
            report.Append(CompletionPipelineTrace.Format(DiagnosticsRuntime.CompletionPipeline.Snapshot()));
            report.Append(CompletionSessionLifecycleTrace.Format(DiagnosticsRuntime.CompletionLifecycle.Snapshot()));
            report.Append(MetadataPipelineTrace.Format(DiagnosticsRuntime.MetadataPipeline.Snapshot()));
            report.Append(SytaFen.SsmsExtension.Metadata.SsmsMetadataRuntime.FreshnessDiagnostics);
            report.Append(ColumnMetadataTrace.Format(DiagnosticsRuntime.ColumnMetadata.Snapshot()));
            report.Append(DetailQueryTrace.Format(DiagnosticsRuntime.DetailQueries.Snapshot()));
            report.Append(ProcedureQueryTrace.Format(DiagnosticsRuntime.ProcedureQuery.Snapshot()));
            report.Append(FormatProcedureDiagnostics(DiagnosticsRuntime.ProcedureSignatures.Snapshot()));
            report.Append(ActiveSqlEditorTrace.Format(DiagnosticsRuntime.MetadataRefreshEditor.Snapshot()));
            report.Append(ProcedureCommitTrace.Format(DiagnosticsRuntime.ProcedureCommit.Snapshot()));
            report.Append(ObjectNavigationTrace.Format(DiagnosticsRuntime.ObjectNavigation.Snapshot()));
            report.Append(ObjectReferenceTrace.Format(DiagnosticsRuntime.ObjectReferences.Snapshot()));
            report.Append(SmartJoinTrace.Format(DiagnosticsRuntime.SmartJoin.Snapshot()));
            report.Append(SessionRecoveryTrace.Format());
            report.Append(WorkspaceTrace.Latest());
            report.Append(DataScriptTrace.Format());
            report.Append(NativeMenuOwnershipTrace.Latest());
            report.Append(ResultsCommandRouteProbe.Latest());
            report.Append(UiInputDiagnostics.Format());
            report.Append(GeneratorInputCommandTarget.Latest());
            report.Append(CommandChainDiagnostics.Format());
            report.Append(WildcardTrace.Latest());
            // Reuses the view gathered earlier; with no view, the section still prints the
            // publication counts.
            report.Append(FormatActiveMetadataSnapshot(textView));
            // No trailing line break, since this is the last line; the command adds one when
            // writing. The format rounds to at most three decimals, so 12.34567 ms prints as
            // 12.346.
            report.Append("Diagnostics collection time: " + timer.Elapsed.TotalMilliseconds.ToString("0.###") + " ms");
            return report.ToString();
        }

        /// <summary>
        /// Looks up the active editor's context by the view's tab id and delegates to the internal
        /// overload. No view and an unknown tab both render as "editor context unavailable".
        /// </summary>
        private static string FormatActiveMetadataSnapshot(IWpfTextView activeView)
        {
            if (activeView == null)
                return FormatActiveMetadataSnapshot(null, SytaFen.SsmsExtension.Metadata.SsmsMetadataRuntime.Snapshots);
            string tabId = SsmsTextViewMetadataContext.GetTabId(activeView);
            EditorContextSnapshot context;
            if (!SytaFen.SsmsExtension.Metadata.SsmsMetadataRuntime.EditorContexts.TryGet(tabId, out context))
                return FormatActiveMetadataSnapshot(null, SytaFen.SsmsExtension.Metadata.SsmsMetadataRuntime.Snapshots);
            return FormatActiveMetadataSnapshot(context, SytaFen.SsmsExtension.Metadata.SsmsMetadataRuntime.Snapshots);
        }

        /// <summary>
        /// First writes one line of counts for all retained publications. It then writes one line
        /// for the active editor: unavailable when context is null, "missing or incompatible" when
        /// the store has no snapshot compatible with the context's stamp, and otherwise the
        /// snapshot's state, section sizes and failure kind.
        /// </summary>
        internal static string FormatActiveMetadataSnapshot(EditorContextSnapshot context, MetadataSnapshotStore snapshots)
        {
            if (snapshots == null)
                throw new ArgumentNullException(nameof(snapshots));
            var result = new StringBuilder();
            result.AppendLine("Metadata publications: tabs=" + snapshots.Count + ", contexts=" + snapshots.RetainedContextCount + ", items=" + snapshots.RetainedItemCount);
            if (context == null)
            {
                result.AppendLine("Active editor metadata snapshot: editor context unavailable");
                return result.ToString();
            }
            MetadataSnapshot snapshot;
            if (!snapshots.TryGetCompatible(context.Stamp, out snapshot))
            {
                result.AppendLine("Active editor metadata snapshot: missing or incompatible (connection version=" + context.Stamp.ConnectionVersion + ")");
                return result.ToString();
            }
            result.Append("Active editor metadata snapshot: compatible (connection version=" + context.Stamp.ConnectionVersion +
                ", state=" + snapshot.State + ", schemas=" + snapshot.Schemas.Count + ", objects=" + snapshot.Objects.Count + ", columns=" + snapshot.Columns.Count +
                ", parameters=" + snapshot.Parameters.Count + ", types=" + snapshot.UserDefinedTypes.Count +
                ", relationships=" + snapshot.Relationships.Count + ", failure=" + snapshot.FailureKind);
            // With two unavailable sections A and B this prints unavailable=A|B; an empty set
            // prints none.
            result.AppendLine(", unavailable=" + (snapshot.UnavailableSections.Count == 0 ? "none" : string.Join("|", snapshot.UnavailableSections)) + ")");
            return result.ToString();
        }

        /// <summary>
        /// Produces the same lines as the operational block of the full report, with a null check
        /// that the private appender lacks.
        /// </summary>
        internal static string FormatOperationalSnapshot(DiagnosticMetricsSnapshot snapshot)
        {
            if (snapshot == null)
                throw new ArgumentNullException(nameof(snapshot));
            var result = new StringBuilder();
            AppendOperationalSnapshot(result, snapshot);
            return result.ToString();
        }

        /// <summary>
        /// Privacy gate for the document name. In privacy-safe mode it returns a fixed placeholder
        /// before checking or calling the collector, so a null collector throws only when detailed
        /// mode is on.
        /// </summary>
        internal static async Task<string> GetActiveDocumentForDiagnosticsAsync(bool isDetailed, Func<Task<string>> collector)
        {
            if (!isDetailed)
                return "(not collected in privacy-safe mode)";
            if (collector == null)
                throw new ArgumentNullException(nameof(collector));
            return DiagnosticTextSanitizer.Sanitize(await collector());
        }

        /// <summary>
        /// Writes six lines from the metrics snapshot; the callers ensure snapshot is not null.
        /// </summary>
        private static void AppendOperationalSnapshot(StringBuilder report, DiagnosticMetricsSnapshot snapshot)
        {
            report.AppendLine("Metadata cache: contexts=" + snapshot.CacheContexts + ", items=" + snapshot.CacheItems + ", active loads=" + snapshot.MetadataLoads);
            report.AppendLine("Metadata availability: " + snapshot.MetadataState);
            report.AppendLine("Latest completion time: " + snapshot.CompletionMilliseconds + " ms");
            report.AppendLine("Latest parser state: " + snapshot.ParserState + " (" + snapshot.ParserMilliseconds + " ms)");
            report.AppendLine("SSMS compatibility: " + snapshot.CompatibilityState);
            report.AppendLine("Latest extension error: " + snapshot.LatestError);
        }

        /// <summary>
        /// Fallback for a failed collection. It reads nothing from the editor or the services, only
        /// the build identity and ExtensionLog.LatestError.
        /// </summary>
        private static string FormatFailureReport()
        {
            var report = new StringBuilder();
            report.AppendLine("SytaFen Diagnostics");
            report.Append(FormatBuildIdentity());
            // The destination is fixed text here rather than
            // DiagnosticsRuntime.DescribeDestination, so detailed mode is not reported even when
            // it is on.
            report.AppendLine("Diagnostics destination: Output window (privacy-safe diagnostics)");
            report.AppendLine("Diagnostics collection: unavailable; editor and package remain available.");
            report.AppendLine("Latest extension error: " + DiagnosticTextSanitizer.Sanitize(ExtensionLog.LatestError));
            return report.ToString();
        }

        internal static string FormatBuildIdentity()
        {
            // Ends with a line break, so callers use Append rather than AppendLine.
            return "Build: " + ExtensionBuildIdentity + Environment.NewLine;
        }

        internal static string FormatProcedureDiagnostics(ProcedureSignatureTraceSnapshot snapshot)
        {
            return ProcedureSignatureTrace.Format(snapshot);
        }

        /// <summary>
        /// A null connection is replaced by ConnectionContextInfo.Unavailable. Blank server,
        /// database or identity values print through Describe as the not-connected placeholder.
        /// </summary>
        internal static string FormatConnectionContext(ConnectionContextInfo connection)
        {
            connection = connection ?? ConnectionContextInfo.Unavailable();
            var result = new StringBuilder();
            result.AppendLine("Active server: " + Describe(connection.Server));
            result.AppendLine("Active database: " + Describe(connection.Database));
            result.AppendLine("Effective identity: " + Describe(connection.EffectiveIdentity));
            result.AppendLine("Metadata capability: " + connection.MetadataAvailability);
            return result.ToString();
        }

        /// <summary>
        /// Empty or whitespace-only values get the placeholder; any other value is sanitized before
        /// printing.
        /// </summary>
        private static string Describe(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "(not connected or unavailable)" : DiagnosticTextSanitizer.Sanitize(value);
        }

        /// <summary>
        /// Reads the document moniker of the current document frame from the selection monitor. It
        /// returns "(none)" when any step of the chain fails, "(unnamed document)" when the moniker
        /// is not a string, and "(unavailable)" after logging an exception.
        /// </summary>
        private static async Task<string> GetActiveDocumentIdentifierAsync(AsyncPackage package)
        {
            await package.JoinableTaskFactory.SwitchToMainThreadAsync();

            try
            {
                var monitor = await package.GetServiceAsync(typeof(SVsShellMonitorSelection)) as IVsMonitorSelection;
                object selected;
                IVsWindowFrame frame;
                // The conditions short-circuit, so frame is assigned only after the selection call
                // succeeds and is null-tested before GetProperty uses it.
                if (monitor == null ||
                    monitor.GetCurrentElementValue((uint)VSConstants.VSSELELEMID.SEID_DocumentFrame, out selected) != VSConstants.S_OK ||
                    (frame = selected as IVsWindowFrame) == null ||
                    frame.GetProperty((int)__VSFPROPID.VSFPROPID_pszMkDocument, out object caption) != VSConstants.S_OK)
                {
                    return "(none)";
                }

                return caption as string ?? "(unnamed document)";
            }
            catch (Exception exception)
            {
                ExtensionLog.Record("active-document", exception);
                return "(unavailable)";
            }
        }

        /// <summary>
        /// Gets the active text view, converts it to a WPF view through the editor adapters, and
        /// returns null when there is no view, no adapter service, or an exception.
        /// </summary>
        private static async Task<IWpfTextView> GetActiveViewAsync(AsyncPackage package)
        {
            await package.JoinableTaskFactory.SwitchToMainThreadAsync();

            try
            {
                var textManager = await package.GetServiceAsync(typeof(SVsTextManager)) as IVsTextManager;
                // The first argument 1 asks only for a view that has focus, so a focused tool
                // window yields no view and the placeholders are printed.
                if (textManager == null ||
                    textManager.GetActiveView(1, null, out IVsTextView vsTextView) != VSConstants.S_OK ||
                    vsTextView == null)
                {
                    return null;
                }

                var componentModel = await package.GetServiceAsync(typeof(SComponentModel)) as IComponentModel;
                var adapters = componentModel?.GetService<IVsEditorAdaptersFactoryService>();
                if (adapters != null)
                {
                    // Initializes the detector with the adapter service on each collection, before
                    // DescribeLanguageService is called on the returned view.
                    SqlEditorDetector.Initialize(adapters);
                }

                return adapters?.GetWpfTextView(vsTextView);
            }
            catch (Exception exception)
            {
                ExtensionLog.Record("active-text-view", exception);
                return null;
            }
        }

        /// <summary>
        /// Lists the root content type and its ancestors depth-first, each name once, with names
        /// compared case-insensitively. Example: root sql with bases text and code, where code also
        /// derives from text, gives sql, code, text.
        /// </summary>
        private static IReadOnlyList<string> FlattenContentTypes(Microsoft.VisualStudio.Utilities.IContentType root)
        {
            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Visit(root, result, seen);
            return result;
        }

        private static void Visit(Microsoft.VisualStudio.Utilities.IContentType contentType, ICollection<string> result, ISet<string> seen)
        {
            // A false result from Add marks a name already visited. This skips types shared by
            // several bases and also stops cycles.
            if (contentType == null || !seen.Add(contentType.TypeName))
            {
                return;
            }

            result.Add(contentType.TypeName);
            // Sorting the bases by name keeps the printed order stable regardless of the order
            // BaseTypes yields them in.
            foreach (var baseType in contentType.BaseTypes.OrderBy(item => item.TypeName, StringComparer.OrdinalIgnoreCase))
            {
                Visit(baseType, result, seen);
            }
        }
    }
}
