/*
 * Records diagnostics for the most recently opened productivity workspace window and renders them
 * as key=value lines. Each new instance takes the next value of a process-wide counter as its
 * Generation and publishes itself as the latest, which the static Latest formats. The window
 * reports source selection, column-load attempts, selection counts, preview state and closing
 * through the mutators as they happen. All of them and Format take the same lock, so a report
 * never mixes fields from a half-applied update.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;

namespace SytaFen.SsmsExtension.Productivity
{
    /// <summary>
    /// The latest-window diagnostics shown in Output → SytaFen. Every value here is a bounded
    /// enum, count, boolean, or generation; the column names themselves never enter the trace
    /// snapshot or its formatted report.
    /// </summary>
    internal sealed class WorkspaceTrace
    {
        /// <summary>
        /// Shared by all windows: sequence numbers the generations, and latest holds the newest
        /// instance for Latest.
        /// </summary>
        private static long sequence;
        private static WorkspaceTrace latest;
        private readonly object gate = new object();
        /// <summary>
        /// The first window in the process gets 1, so reopen-count prints Generation - 1: 0 for the
        /// first window, 2 for the third.
        /// </summary>
        internal readonly long Generation = Interlocked.Increment(ref sequence);
        private long capturedVersion;
        private long currentVersion;
        private long connectionGeneration;
        private string sourceKind = "none";
        private int visibleSources;
        private bool localBinding;
        private bool alias;
        private bool loadRequested;
        private bool loadCompleted;
        private WorkspaceLoadState load;
        private bool? cacheHit;
        private WorkspaceRejection rejection;
        private WorkspacePreviewKind preview;
        private bool apply;
        private bool copy;
        private bool plan;
        private WorkspaceRejection editRejection;
        private long sourceLoadId;
        private long sourceLoadGeneration;
        private bool windowCancelled;
        private bool sourceTokenCreated;
        private bool sourceTokenCancelled;
        private bool sourceCurrent;
        private WorkspaceLoadCancellation cancelReason;
        private WorkspaceLoadState publication;
        private int supersededCount;
        private int bindings;
        private int selectedBindings;
        private int selectedColumns;

        internal WorkspaceTrace(long version, long connection, int sources)
        {
            capturedVersion = currentVersion = version;
            connectionGeneration = connection;
            visibleSources = sources;
            // The volatile write pairs with the volatile read in Latest, so a reader sees this
            // instance with its constructor fields already set.
            Volatile.Write(ref latest, this);
        }

        internal void Select(WorkspaceSourceChoice choice)
        {
            lock (gate)
            {
                // Any kind other than "Table" or "View", including "Local", is reported as local.
                sourceKind = choice.Kind == "Table" ? "table" : choice.Kind == "View" ? "view" : "local";
                localBinding = choice.IsBinding;
                alias = !string.IsNullOrEmpty(choice.Source.Alias);
                // Columns already present count as a cache hit; otherwise the value stays null and
                // is printed as not-observed rather than no.
                cacheHit = choice.Source.Columns.Count > 0 ? (bool?)true : null;
                // A load is expected only for a source without columns that has an object id, the
                // same condition under which WorkspaceSources.LoadAsync queries details.
                loadRequested = choice.Source.Columns.Count == 0 && choice.Source.ObjectId.HasValue;
                loadCompleted = false;
                load = WorkspaceLoadState.Loading;
                rejection = WorkspaceRejection.None;
            }
        }

        internal void Loaded(WorkspaceLoadState state, WorkspaceRejection reason, long version)
        {
            lock (gate)
            {
                load = publication = state;
                rejection = reason;
                currentVersion = version;
                // Only Loaded and Unavailable count as completed; every other state leaves the
                // flag false.
                loadCompleted = state == WorkspaceLoadState.Loaded || state == WorkspaceLoadState.Unavailable;
            }
        }

        internal void BeginLoad(WorkspaceColumnLoad attempt)
        {
            lock (gate)
            {
                // The attempt id marks the current load; FinishLoad ignores finishes that carry
                // any other id.
                sourceLoadId = attempt.Id;
                sourceLoadGeneration = attempt.Generation;
                sourceTokenCreated = true;
                sourceTokenCancelled = false;
                cancelReason = WorkspaceLoadCancellation.None;
                sourceCurrent = true;
                publication = WorkspaceLoadState.Loading;
            }
        }

        internal void FinishLoad(WorkspaceColumnLoad attempt)
        {
            lock (gate)
            {
                // Superseded attempts are counted before the id check, so the count includes stale
                // attempts too.
                if (attempt.Reason == WorkspaceLoadCancellation.Superseded)
                {
                    supersededCount++;
                }
                if (attempt.Id != sourceLoadId)
                {
                    return;
                }
                sourceTokenCancelled = attempt.Token.IsCancellationRequested;
                cancelReason = attempt.Reason;
                // The source stays current only if neither the window nor this attempt's token was
                // cancelled.
                sourceCurrent = !windowCancelled && !attempt.Token.IsCancellationRequested;
            }
        }

        internal void Close(long version)
        {
            lock (gate)
            {
                windowCancelled = true;
                sourceCurrent = false;
                currentVersion = version;
                // A load still in progress at close is recorded as closed and cancelled; a
                // finished load keeps its publication result and reason.
                if (load == WorkspaceLoadState.Loading)
                {
                    publication = WorkspaceLoadState.Closed;
                    cancelReason = WorkspaceLoadCancellation.Closed;
                    sourceTokenCancelled = true;
                }
                load = WorkspaceLoadState.Closed;
            }
        }

        internal void Selections(int count, int selected, int columns)
        {
            lock (gate)
            {
                bindings = count;
                selectedBindings = selected;
                selectedColumns = columns;
            }
        }

        internal void Preview(WorkspacePreviewKind kind, bool applyEnabled, bool copyEnabled)
        {
            lock (gate)
            {
                preview = kind;
                apply = applyEnabled;
                copy = copyEnabled;
                // An edit plan is reported exactly when apply is enabled, and enabled copy records
                // SourceNotProven as the edit rejection until EditRejected replaces it.
                plan = applyEnabled;
                editRejection = copyEnabled ? WorkspaceRejection.SourceNotProven : WorkspaceRejection.None;
            }
        }

        internal void EditRejected(WorkspaceRejection reason)
        {
            lock (gate)
            {
                // A rejected edit turns apply off but leaves the plan and copy flags as Preview
                // set them.
                apply = false;
                editRejection = reason;
            }
        }

        internal static string Latest()
        {
            // Before any window has been created, a fixed not-observed line is returned.
            return Volatile.Read(ref latest)?.Format() ?? "Latest Productivity Workspace: not-observed\r\n";
        }

        internal string Format()
        {
            lock (gate)
            {
                var result = new StringBuilder("Latest Productivity Workspace:\r\n");
                // Each field becomes one line, such as workspace-apply-enabled=yes. Booleans print
                // yes or no, and other values use the invariant culture so numbers and enum names
                // don't change with locale.
                Action<string, object> field = (name, value) => result.Append("workspace-").Append(name).Append('=')
                    .Append(value is bool
                        ? ((bool)value ? "yes" : "no")
                        : Convert.ToString(value, CultureInfo.InvariantCulture)).AppendLine();
                field("open-generation", Generation);
                field("captured-document-version", capturedVersion);
                field("current-document-version", currentVersion);
                field("connection-generation", connectionGeneration);
                field("visible-source-count", visibleSources);
                field("selected-source-kind", sourceKind);
                field("selected-source-local-binding", localBinding);
                field("selected-source-has-alias", alias);
                field("column-load-state", load);
                // Three states: a null cache hit prints not-observed instead of no.
                field("column-load-cache-hit", cacheHit.HasValue ? cacheHit.Value ? "yes" : "no" : "not-observed");
                field("column-load-requested", loadRequested);
                field("column-load-completed", loadCompleted);
                field("column-load-rejected-reason", rejection);
                field("reopen-count", Generation - 1);
                field("preview-kind", preview);
                field("apply-enabled", apply);
                field("copy-enabled", copy);
                field("edit-plan-created", plan);
                field("edit-plan-rejection", editRejection);
                field("window-lifetime-id", Generation);
                field("window-token-cancelled", windowCancelled);
                field("source-load-id", sourceLoadId);
                field("source-load-generation", sourceLoadGeneration);
                field("source-load-token-created", sourceTokenCreated);
                field("source-load-token-cancelled", sourceTokenCancelled);
                field("source-load-cancel-reason", cancelReason);
                field("source-load-superseded", cancelReason == WorkspaceLoadCancellation.Superseded);
                field("superseded-load-count", supersededCount);
                field("selected-source-still-current", sourceCurrent);
                // Anything other than a confirmed hit, including not-observed, is reported as the
                // detail-cache path.
                field("column-cache-state", cacheHit == true ? "snapshot-hit" : "detail-cache-path");
                field("column-publication-result", publication);
                field("binding-count", bindings);
                field("binding-selection-count", selectedBindings);
                field("total-selected-column-count", selectedColumns);
                // Preview counts repeat the selection counts only for a column-list preview and
                // are 0 for every other kind.
                field("preview-source-count", preview == WorkspacePreviewKind.ColumnList ? selectedBindings : 0);
                field("preview-column-count", preview == WorkspacePreviewKind.ColumnList ? selectedColumns : 0);
                return result.ToString();
            }
        }
    }
}
