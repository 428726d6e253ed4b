/*
 * Implements a four-tab database insight window: code search over module text, an object card with
 * per-object sections, a workload view read from Query Store or from the plan cache, and an
 * execution plan viewer. Every database read goes through ReadAsync, which requires the reader
 * passed to the constructor. Buttons hand each async step to Run together with its cancellation
 * token. WorkloadAsync sets rangeStart, rangeEnd, cached and the metrics map, and StoredPlanAsync
 * and CompareAsync depend on that state, so Refresh must run before ReadPlan or Compare. Stored
 * plans and plan files both go through ShowPlanAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using Microsoft.Win32;
using SytaFen.Core.Insights;
using SytaFen.Core.Localization;
using SytaFen.SsmsExtension.Metadata;
using SytaFen.SsmsExtension.Reliability;

namespace SytaFen.SsmsExtension.Insights
{
    internal sealed class DatabaseInsightWindow : InsightWindow
    {
        /// <summary>
        /// May be null; the constructor then shows NoConnection, and ReadAsync throws on any read
        /// attempt.
        /// </summary>
        readonly IInsightReader reader;
        readonly TextBox term = InsightUi.Text(false), definition = InsightUi.Text(true);
        readonly TextBox objectSearch = InsightUi.Text(false), sql = InsightUi.Text(true);
        readonly DataGrid hits = InsightUi.Table("Schema", "Object", "Type", "Line", "Excerpt"),
            objects = InsightUi.Table("Schema", "Object", "Type");
        readonly TabControl objectDetails = new TabControl();
        readonly DataGrid workload = InsightUi.Table("QueryId", "PlanId", "Executions", "CpuTotal",
            "CpuAverage", "DurationTotal", "DurationAverage", "DurationMax", "Reads", "Since");
        readonly DataGrid operators = InsightUi.Table("Statement", "Node", "Operation", "EstimatedRows",
            "ActualRows", "EstimatedCost", "Findings");
        readonly TextBox indexCandidates = InsightUi.Text(true);
        readonly TextBlock planNote = InsightUi.Label("PlanHelp"), comparison = InsightUi.Label("ComparisonHelp"),
            workloadNote = InsightUi.Label("WorkloadHelp");
        readonly ComboBox period = new ComboBox { MinWidth = 160, Margin = new System.Windows.Thickness(4) },
            sort = new ComboBox { MinWidth = 160, Margin = new System.Windows.Thickness(4) };
        readonly CheckBox includeManagement = new CheckBox { Content = InsightUi.T("IncludeManagement"), IsChecked = false, Margin = new System.Windows.Thickness(0, 5, 0, 5) };
        /// <summary>
        /// Optional source of an object's full definition, called with id, schema, object name, an
        /// is-view flag and the token; when it is null, ObjectDefinitionAsync reports NoDefinition.
        /// </summary>
        readonly Func<int, string, string, bool, CancellationToken, Task<string>> objectDefinition;
        /// <summary>
        /// Full loaded object list, capped at 2000 rows. FilterObjects projects it into the grid,
        /// and Follow searches it directly, so a related object beyond the cap cannot be reached.
        /// </summary>
        InsightRow[] objectRows = Array.Empty<InsightRow>();
        /// <summary>
        /// Maps each displayed workload row to its parsed metric and raw source row, so the
        /// selected grid item can be turned back into ids, handles and offsets.
        /// </summary>
        readonly Dictionary<InsightRow, MetricRow> metrics = new Dictionary<InsightRow, MetricRow>();
        /// <summary>
        /// Set only by WorkloadAsync. CompareAsync reuses this window and also the window of equal
        /// length just before it.
        /// </summary>
        DateTimeOffset rangeStart, rangeEnd;
        /// <summary>
        /// True when Query Store reports OFF. Workload and plan reads then use the plan-cache
        /// queries, and comparison is refused.
        /// </summary>
        bool cached;

        internal DatabaseInsightWindow(IInsightReader reader, string context, int tab,
            Func<int, string, string, bool, CancellationToken, Task<string>> objectDefinition = null) : base("DatabaseTitle", context)
        {
            this.reader = reader;
            this.objectDefinition = objectDefinition;
            // Caps the search term at 200 characters before it reaches the search query.
            term.MaxLength = 200;
            var search = InsightUi.Panel(
                InsightUi.Label("SearchHelp"), InsightUi.Label("SearchTerm"), term,
                InsightUi.Buttons(InsightUi.Button("Search", () => Run(SearchAsync)),
                    InsightUi.Button("ReadDefinition", () => Run(DefinitionAsync)),
                    InsightUi.Button("Copy", () => Copy(definition.Text))));
            search.Children.Add(InsightUi.Split(hits, definition));
            AddTab("CodeSearch", search);
            // Refilters on every keystroke over the already loaded rows, without querying the
            // database again.
            objectSearch.TextChanged += (_, __) => FilterObjects();
            // Dropping the previous object's section tabs keeps details from one object from
            // showing beside a different selection.
            objects.SelectionChanged += (_, __) =>
            {
                objectDetails.Items.Clear();
                objectDetails.ToolTip = null;
            };
            var objectTab = InsightUi.Panel(InsightUi.Label("ObjectHelp"), InsightUi.Label("FilterObjects"),
                objectSearch, InsightUi.Buttons(InsightUi.Button("LoadObjects", () => Run(ObjectsAsync)),
                    InsightUi.Button("Inspect", () => Run(ObjectAsync)),
                    InsightUi.Button("ObjectDefinition", () => Run(ObjectDefinitionAsync))));
            objectTab.Children.Add(InsightUi.Split(objects, objectDetails));
            AddTab("ObjectCard", objectTab);
            // Position matters: WorkloadAsync maps index 0, 1, 2 to 1, 24 and 168 hours, so these
            // items must stay in this order; the default is the last day.
            period.ItemsSource = new[] { InsightUi.T("LastHour"), InsightUi.T("LastDay"), InsightUi.T("LastWeek") };
            period.SelectedIndex = 1;
            // The selected position is passed as a plain number to the workload query builders, so
            // reordering these items changes which sort is requested.
            sort.ItemsSource = new[] { InsightUi.T("CpuTotal"), InsightUi.T("DurationTotal"), InsightUi.T("Reads"), InsightUi.T("Executions") };
            sort.SelectedIndex = 0;
            var performance = InsightUi.Panel(workloadNote, InsightUi.Label("WorkloadFilterHelp"), includeManagement,
                InsightUi.Buttons(InsightUi.Label("Period"), period, InsightUi.Label("Sort"), sort,
                    InsightUi.Button("Refresh", () => Run(WorkloadAsync)),
                    InsightUi.Button("ReadPlan", () => Run(StoredPlanAsync)),
                    InsightUi.Button("Compare", () => Run(CompareAsync))),
                comparison);
            var workloadSplit = InsightUi.Split(workload, sql);
            // Gives the workload grid a star weight of 2 in the split, so it takes the larger
            // share of the height.
            workloadSplit.RowDefinitions[0].Height = new System.Windows.GridLength(2, System.Windows.GridUnitType.Star);
            performance.Children.Add(workloadSplit);
            AddTab("Performance", performance);
            // Loaded rows were read with the previous filter setting, so toggling the checkbox
            // discards them instead of mixing the two.
            includeManagement.Checked += (_, __) => ClearWorkloadFilter();
            includeManagement.Unchecked += (_, __) => ClearWorkloadFilter();
            // A comparison text belongs to the previously selected query, so it is reset along
            // with the SQL text.
            workload.SelectionChanged += (_, __) =>
            {
                sql.Text = SelectedMetric()?.Metric.Text ?? "";
                comparison.Text = InsightUi.T("ComparisonHelp");
            };
            var plan = InsightUi.Panel(planNote, InsightUi.Button("OpenPlan", () => Run(OpenPlanAsync)));
            plan.Children.Add(InsightUi.Split(operators, indexCandidates));
            AddTab("Plan", plan);
            // Clamps the requested start tab into 0..3; for example, 7 opens the Plan tab and -1
            // opens Code search.
            Tabs.SelectedIndex = Math.Max(0, Math.Min(tab, 3));
            if (reader == null) SetStatus("NoConnection");
        }

        /// <summary>
        /// Single gate for all queries, so a window without a reader fails at read time rather than
        /// at construction.
        /// </summary>
        Task<MetadataQueryResult> ReadAsync(MetadataSelectCommand command, CancellationToken token)
        {
            if (reader == null) throw new InvalidOperationException("No bound database context.");
            return reader.ReadAsync(command, token);
        }

        async Task SearchAsync(CancellationToken token)
        {
            hits.ItemsSource = null;
            definition.Clear();
            // The check uses the trimmed term, so " a " (one character after trimming) is rejected
            // without querying.
            if (term.Text.Trim().Length < 2)
            {
                SetStatus("SearchMinimum");
                return;
            }
            var result = await ReadAsync(InsightQueries.Search(term.Text), token);
            token.ThrowIfCancellationRequested();
            // Shows at most 200 hits; SearchLimit appears only when more than 200 rows came back,
            // so exactly 200 still reports SearchDone.
            hits.ItemsSource = result.Rows.Take(200).Select(r => new InsightRow(r,
                "schema_name", "object_name", "kind", "line_number", "excerpt")).ToArray();
            SetStatus(result.Rows.Count > 200 ? "SearchLimit" : result.Rows.Count == 0 ? "NoVisibleMatches" : "SearchDone");
        }

        async Task DefinitionAsync(CancellationToken token)
        {
            definition.Clear();
            // Source keeps the whole result row, so the hidden id and line_number columns remain
            // available beyond the five displayed values.
            if (!(hits.SelectedItem is InsightRow selected)) { SetStatus("SelectRow"); return; }
            var row = (await ReadAsync(InsightQueries.Definition(selected.Source.RequiredInt32("id")), token)).Rows.FirstOrDefault();
            token.ThrowIfCancellationRequested();
            var text = row?.OptionalString("definition");
            definition.Text = text ?? "";
            if (text == null) { SetStatus("NoDefinition"); return; }
            var line = Math.Max(0, selected.Source.RequiredInt32("line_number") - 1);
            // Forces layout so LineCount reflects the new text; before layout, WPF reports -1 and
            // the scroll check would skip.
            definition.UpdateLayout();
            if (line < definition.LineCount) definition.ScrollToLine(line);
            // Highlights the first occurrence of the trimmed term from the start of the text,
            // which need not be the occurrence on the hit's line.
            var index = CellInspector.Find(text, term.Text.Trim(), 0);
            if (index >= 0) definition.Select(index, term.Text.Trim().Length);
            SetStatus(row.RequiredInt32("truncated") != 0 ? "DefinitionLimit" : "DefinitionDone");
        }

        async Task ObjectsAsync(CancellationToken token)
        {
            // Clearing before the await leaves an empty list if the read fails or is cancelled,
            // rather than stale rows.
            objectDetails.Items.Clear();
            objectRows = Array.Empty<InsightRow>();
            FilterObjects();
            var result = await ReadAsync(InsightQueries.Objects(), token);
            token.ThrowIfCancellationRequested();
            // Keeps at most 2000 objects; ObjectLimit is shown only when the query returned more.
            objectRows = result.Rows.Take(2000).Select(r => new InsightRow(r, "schema_name", "object_name", "kind")).ToArray();
            FilterObjects();
            SetStatus(result.Rows.Count > 2000 ? "ObjectLimit" : "ObjectsDone");
        }

        void FilterObjects()
        {
            // Matches a case-insensitive substring of "schema.object"; for example, "dbo.ord"
            // matches dbo.Orders, and an empty filter matches every row because IndexOf of an
            // empty string returns 0.
            objects.ItemsSource = objectRows.Where(r =>
                (r.Values[0] + "." + r.Values[1]).IndexOf(objectSearch.Text, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
        }

        async Task ObjectAsync(CancellationToken token)
        {
            objectDetails.Items.Clear();
            if (!(objects.SelectedItem is InsightRow selected)) { SetStatus("SelectRow"); return; }
            var objectId = selected.Source.RequiredInt32("id");
            objectDetails.ToolTip = selected.Values[0] + "." + selected.Values[1];
            // Each tuple holds the header key, the query, the column titles, the source field
            // names in the same order, and the row cap for that section.
            var sections = new[]
            {
                ("Columns", InsightQueries.Columns(objectId), new[] { "Ordinal", "Column", "Type", "Bytes", "Precision",
                    "Scale", "Nullable", "Identity", "Computed", "Default", "Expression", "Description" },
                    new[] { "ordinal", "column_name", "type_name", "bytes", "precision_value", "scale_value",
                    "nullable", "identity_value", "computed", "default_value", "expression", "description" }, 1024),
                ("Indexes", InsightQueries.Indexes(objectId), new[] { "Index", "Type", "PrimaryKey", "Unique", "Disabled",
                    "Column", "Ordinal", "Included", "Descending", "Filter" },
                    new[] { "index_name", "kind", "primary_key", "unique_value", "disabled", "column_name",
                    "key_ordinal", "included", "descending_value", "filter_value" }, 2048),
                ("Relationships", InsightQueries.Relationships(objectId), new[] { "Constraint", "Source",
                    "SourceColumn", "Target", "TargetColumn", "Ordinal", "Disabled", "Untrusted" },
                    new[] { "constraint_name", "source_name", "source_column", "target_name", "target_column", "ordinal",
                    "disabled", "untrusted" }, 2048),
                ("Constraints", InsightQueries.Constraints(objectId), new[] { "Constraint", "Type", "Definition" },
                    new[] { "constraint_name", "kind", "definition" }, 1024)
            };
            var failed = false;
            var limited = false;
            // Sections load one after another; a failing section becomes a Failed tab while the
            // rest still load, but cancellation is excluded from the catch and stops the whole
            // loop.
            foreach (var spec in sections)
            {
                try
                {
                    var result = await ReadAsync(spec.Item2, token);
                    token.ThrowIfCancellationRequested();
                    // One over-cap section is enough to report ObjectLimit, unless another section
                    // failed.
                    limited |= result.Rows.Count > spec.Item5;
                    var table = InsightUi.Table(spec.Item3);
                    table.ItemsSource = result.Rows.Take(spec.Item5).Select(r => new InsightRow(r, spec.Item4)).ToArray();
                    var tab = InsightUi.Panel(InsightUi.Label("ObjectSectionNote"));
                    tab.Children.Add(table);
                    // Only the relationship section offers jumps; its rows must carry source_id
                    // and target_id for Follow.
                    if (spec.Item1 == "Relationships")
                    {
                        var relationButtons = InsightUi.Buttons(InsightUi.Button("InspectSource",
                            () => Follow(table, "source_id")), InsightUi.Button("InspectTarget", () => Follow(table, "target_id")));
                        System.Windows.Controls.DockPanel.SetDock(relationButtons, System.Windows.Controls.Dock.Top);
                        // Inserted at index 0 so the jump buttons come before the section note.
                        tab.Children.Insert(0, relationButtons);
                    }
                    objectDetails.Items.Add(new TabItem { Header = InsightUi.T(spec.Item1), Content = tab });
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    failed = true;
                    ExtensionLog.Record("insight-object-section", ex);
                    objectDetails.Items.Add(new TabItem { Header = InsightUi.T(spec.Item1), Content = InsightUi.Label("Failed") });
                }
            }
            objectDetails.SelectedIndex = 0;
            // Precedence: Partial outranks ObjectLimit, which outranks ObjectDone.
            SetStatus(failed ? "Partial" : limited ? "ObjectLimit" : "ObjectDone");
        }

        void Follow(DataGrid table, string field)
        {
            if (!(table.SelectedItem is InsightRow row)) { SetStatus("SelectRow"); return; }
            // Looks the id up in the full loaded list, not the filtered grid, so the jump works
            // even while a filter hides the target.
            var target = objectRows.FirstOrDefault(r => r.Source.RequiredInt32("id") == row.Source.RequiredInt32(field));
            if (target == null) { SetStatus("NoVisibleMatches"); return; }
            // Clearing the filter repopulates the grid through TextChanged, so the target is in
            // ItemsSource before it is selected; the selection then clears the details, and
            // ObjectAsync reloads them.
            objectSearch.Clear();
            objects.SelectedItem = target;
            objects.ScrollIntoView(target);
            Run(ObjectAsync);
        }

        async Task ObjectDefinitionAsync(CancellationToken token)
        {
            if (!(objects.SelectedItem is InsightRow selected)) { SetStatus("SelectRow"); return; }
            if (objectDefinition == null) { SetStatus("NoDefinition"); return; }
            var row = selected.Source;
            // The is-view flag is true only when kind equals exactly "VIEW".
            var text = await objectDefinition(row.RequiredInt32("id"), row.RequiredString("schema_name"),
                row.RequiredString("object_name"), row.RequiredString("kind") == "VIEW", token);
            token.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(text)) { SetStatus("NoDefinition"); return; }
            // Texts above 1,048,576 characters are refused rather than loaded into an editor.
            if (text.Length > 1024 * 1024) { SetStatus("DefinitionTooLarge"); return; }
            var editor = InsightUi.Text(true);
            editor.Text = text;
            var panel = InsightUi.Panel(InsightUi.Button("Copy", () => Copy(text)));
            panel.Children.Add(editor);
            // Looks up the tab by its localized header, so a repeated request replaces the earlier
            // Definition tab instead of adding a second one.
            var existing = objectDetails.Items.OfType<TabItem>().FirstOrDefault(t => Equals(t.Header, InsightUi.T("Definition")));
            if (existing != null) objectDetails.Items.Remove(existing);
            var tab = new TabItem { Header = InsightUi.T("Definition"), Content = panel };
            objectDetails.Items.Add(tab);
            objectDetails.SelectedItem = tab;
            SetStatus("DefinitionDone");
        }

        async Task WorkloadAsync(CancellationToken token)
        {
            workload.ItemsSource = null;
            metrics.Clear();
            sql.Clear();
            comparison.Text = InsightUi.T("ComparisonHelp");
            rangeEnd = DateTimeOffset.UtcNow;
            // Example: with period index 2, the window runs from 168 hours before now up to now,
            // in UTC.
            rangeStart = rangeEnd - TimeSpan.FromHours(new[] { 1, 24, 7 * 24 }[period.SelectedIndex]);
            var state = await ReadAsync(InsightQueries.QueryStoreState(), token);
            token.ThrowIfCancellationRequested();
            var mode = state.Rows.FirstOrDefault()?.OptionalString("state");
            // OFF switches to the plan cache. READ_WRITE and READ_ONLY use Query Store. Any other
            // state, or no state row at all, ends with QueryStoreUnavailable.
            cached = mode == "OFF";
            if (!cached && mode != "READ_WRITE" && mode != "READ_ONLY") { SetStatus("QueryStoreUnavailable"); return; }
            // Captured before the paged read, so every page uses the same sort and filter even if
            // the user changes the controls meanwhile.
            var selectedSort = sort.SelectedIndex;
            var include = includeManagement.IsChecked == true;
            // The callback builds the page query for a given offset; the returned rows, Scanned,
            // Hidden and Limited values feed the grid, the note and the status below.
            var all = await PerformanceWorkloadReader.ReadAsync((offset, cancellation) => ReadAsync(
                cached ? InsightQueries.CachedWorkload(selectedSort, offset, include)
                    : InsightQueries.Workload(rangeStart, rangeEnd, selectedSort, offset, include), cancellation), include, token, cached);
            token.ThrowIfCancellationRequested();
            // Displays only the first 200 rows, even if the reader returned more.
            foreach (var row in all.Rows.Take(200))
            {
                var metric = Metric(row, cached);
                // Plan-cache rows have no query or plan ids, so dashes are shown, and Since comes
                // from the row's own since_time instead of the range start.
                var item = new InsightRow(cached ? "—" : metric.QueryId.ToString(), cached ? "—" : metric.PlanId.ToString(),
                    metric.Executions.ToString(), N(metric.TotalCpuMs), N(metric.AverageCpuMs),
                    N(metric.TotalDurationMs), N(metric.AverageDurationMs), N(metric.MaxDurationMs),
                    N(metric.TotalReads), cached ? InsightRow.Display(row.OptionalValue("since_time")) : rangeStart.UtcDateTime.ToString("u"));
                metrics.Add(item, new MetricRow { Metric = metric, Source = row });
            }
            workload.ItemsSource = metrics.Keys.ToArray();
            workloadNote.Text = InsightUi.T(cached ? "CacheHelp" : "WorkloadHelp") + "\n"
                + rangeEnd.UtcDateTime.ToString("u") + " · "
                + UiText.Format("Insight.WorkloadFilterCounts", all.Scanned, all.Hidden);
            // Precedence: the scan limit outranks an empty result, which outranks WorkloadDone.
            SetStatus(all.Limited ? "WorkloadScanLimit" : all.Rows.Count == 0 ? "NoMeasurements" : "WorkloadDone");
        }

        void ClearWorkloadFilter()
        {
            workload.ItemsSource = null;
            metrics.Clear();
            sql.Clear();
            comparison.Text = InsightUi.T("ComparisonHelp");
            workloadNote.Text = InsightUi.T("WorkloadHelp");
            SetStatus("WorkloadFilterChanged");
        }

        /// <summary>
        /// Returns null when nothing is selected or when the row is no longer in the map after a
        /// clear.
        /// </summary>
        MetricRow SelectedMetric() => workload.SelectedItem is InsightRow row && metrics.TryGetValue(row, out var metric) ? metric : null;

        async Task StoredPlanAsync(CancellationToken token)
        {
            var selected = SelectedMetric();
            if (selected == null) { SetStatus("SelectRow"); return; }
            ClearPlan();
            // In cached mode, the statement's plan is addressed by its handle and offsets from the
            // raw row; in Query Store mode, by plan id.
            var result = await ReadAsync(cached
                ? InsightQueries.CachedPlan(selected.Source.RequiredString("handle"), selected.Source.RequiredInt32("start_offset"),
                    selected.Source.RequiredInt32("end_offset"))
                : InsightQueries.StoredPlan(selected.Metric.PlanId), token);
            token.ThrowIfCancellationRequested();
            var row = result.Rows.FirstOrDefault();
            var xml = row?.OptionalString("plan_xml");
            if (xml == null)
            {
                operators.ItemsSource = null;
                // If no row came back, the nullable comparison is false, so the status is NoPlan;
                // PlanLimit appears only when the row flags too_large as 1.
                SetStatus(row?.RequiredInt32("too_large") == 1 ? "PlanLimit" : "NoPlan");
                return;
            }
            await ShowPlanAsync(xml, "StoredPlan", token);
        }

        async Task CompareAsync(CancellationToken token)
        {
            var selected = SelectedMetric();
            if (selected == null) { SetStatus("SelectRow"); return; }
            if (cached) { SetStatus("CacheNoComparison"); return; }
            // The earlier window has the same length and ends where the current one starts; for a
            // one-day range ending at noon today, it covers noon two days ago to noon yesterday.
            var previous = await ReadAsync(InsightQueries.Previous(selected.Metric.QueryId, rangeStart - (rangeEnd - rangeStart), rangeStart), token);
            var current = await ReadAsync(InsightQueries.Previous(selected.Metric.QueryId, rangeStart, rangeEnd), token);
            token.ThrowIfCancellationRequested();
            // Both windows must return between 1 and 200 rows; otherwise the status is
            // NoComparison and the text is not changed.
            if (previous.Rows.Count == 0 || current.Rows.Count == 0 || previous.Rows.Count > 200 || current.Rows.Count > 200)
            { SetStatus("NoComparison"); return; }
            var before = Aggregate(previous);
            var after = Aggregate(current);
            var ratio = PerformanceComparison.DurationRatio(before, after);
            // This guard runs before the per-execution read averages below, so neither division is
            // by zero.
            if (before.Executions == 0 || after.Executions == 0) { SetStatus("NoComparison"); return; }
            comparison.Text = UiText.Format("Insight.ComparisonResult", N(before.AverageDurationMs),
                N(after.AverageDurationMs), ratio.HasValue ? N(ratio.Value) : "—", N(before.AverageCpuMs), N(after.AverageCpuMs),
                N(before.TotalReads / before.Executions), N(after.TotalReads / after.Executions), before.Executions, after.Executions,
                string.Join(", ", previous.Rows.Select(r => Convert.ToString(r.OptionalValue("plan_id"), System.Globalization.CultureInfo.InvariantCulture))),
                string.Join(", ", current.Rows.Select(r => Convert.ToString(r.OptionalValue("plan_id"), System.Globalization.CultureInfo.InvariantCulture))));
            SetStatus("ComparisonDone");
        }

        async Task OpenPlanAsync(CancellationToken token)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "SQL Server execution plan (*.sqlplan)|*.sqlplan",
                CheckFileExists = true,
                Multiselect = false
            };
            // Anything other than a confirmed selection, including closing the dialog, reports
            // Cancelled.
            if (UiInputDiagnostics.RunModal(UiDialogKind.OpenFile, () => dialog.ShowDialog(this)) != true)
            {
                SetStatus("Cancelled");
                return;
            }
            // File reading and plan parsing run on the thread pool; the grid and text updates
            // happen after the awaits return to the window.
            var xml = await Task.Run(() => PlanFileReader.Read(dialog.FileName, token), token);
            await ShowPlanAsync(xml, "FilePlan", token);
        }

        internal async Task ShowPlanAsync(string xml, string source, CancellationToken token)
        {
            ClearPlan();
            var analysis = await Task.Run(() => PlanAnalysis.Read(xml, token), token);
            token.ThrowIfCancellationRequested();
            operators.ItemsSource = analysis.Operators.Select(o => new InsightRow(o.Statement.ToString(), o.Node,
                o.Operation, N(o.EstimatedRows), N(o.ActualRows), N(o.EstimatedSubtreeCost),
                string.Join(" · ", o.Findings.Select(f => InsightUi.T("Finding" + f))))).ToArray();
            planNote.Text = InsightUi.T(source) + " · " + InsightUi.T(analysis.HasRuntimeCounters ? "ActualCounters" : "EstimatedOnly")
                + "\n" + InsightUi.T("PlanHelp") + "\n" + UiText.Format("Insight.IndexCandidates", analysis.MissingIndexCandidates);
            indexCandidates.Text = UiText.Format("Insight.IndexCandidates", analysis.MissingIndexCandidates)
                + "\n" + string.Join("\n", analysis.MissingIndexDetails);
            // Switches to the Plan tab, since stored plans are requested from the Performance tab.
            Tabs.SelectedIndex = 3;
            SetStatus("PlanDone");
        }

        void ClearPlan()
        {
            operators.ItemsSource = null;
            indexCandidates.Clear();
            planNote.Text = InsightUi.T("PlanHelp");
        }

        /// <summary>
        /// Formats with up to three decimals in the invariant culture, and shows a dash for null;
        /// for example, 12.34567 becomes "12.346" and 5.0 becomes "5".
        /// </summary>
        static string N(double? value) => value == null ? "—" : value.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Plan-cache rows carry no query_id or plan_id, so both become 0; the totals are read
        /// as-is from the row columns.
        /// </summary>
        internal static QueryMetric Metric(MetadataQueryRow row, bool cached) => new QueryMetric
        {
            QueryId = cached ? 0L : Convert.ToInt64(row.OptionalValue("query_id"), System.Globalization.CultureInfo.InvariantCulture),
            PlanId = cached ? 0L : Convert.ToInt64(row.OptionalValue("plan_id"), System.Globalization.CultureInfo.InvariantCulture),
            Executions = Convert.ToInt64(row.OptionalValue("executions"), System.Globalization.CultureInfo.InvariantCulture),
            TotalCpuMs = Convert.ToDouble(row.OptionalValue("cpu_ms"), System.Globalization.CultureInfo.InvariantCulture),
            TotalDurationMs = Convert.ToDouble(row.OptionalValue("duration_ms"), System.Globalization.CultureInfo.InvariantCulture),
            TotalReads = Convert.ToDouble(row.OptionalValue("reads"), System.Globalization.CultureInfo.InvariantCulture),
            MaxDurationMs = Convert.ToDouble(row.OptionalValue("max_ms"), System.Globalization.CultureInfo.InvariantCulture),
            Text = row.OptionalString("sql_text")
        };

        /// <summary>
        /// Sums totals across all rows of one query's window and takes QueryId from the first row,
        /// so the result must hold at least one row, which CompareAsync checks first.
        /// </summary>
        internal static QueryMetric Aggregate(MetadataQueryResult result) => new QueryMetric
        {
            QueryId = Convert.ToInt64(result.Rows[0].OptionalValue("query_id"), System.Globalization.CultureInfo.InvariantCulture),
            Executions = result.Rows.Sum(r => Convert.ToInt64(r.OptionalValue("executions"), System.Globalization.CultureInfo.InvariantCulture)),
            TotalCpuMs = result.Rows.Sum(r => Convert.ToDouble(r.OptionalValue("cpu_ms"), System.Globalization.CultureInfo.InvariantCulture)),
            TotalDurationMs = result.Rows.Sum(r => Convert.ToDouble(r.OptionalValue("duration_ms"), System.Globalization.CultureInfo.InvariantCulture)),
            TotalReads = result.Rows.Sum(r => Convert.ToDouble(r.OptionalValue("reads"), System.Globalization.CultureInfo.InvariantCulture))
        };
        /// <summary>
        /// Pairs the parsed metric with its raw row, because cached plan reads need the handle and
        /// offsets that QueryMetric does not hold.
        /// </summary>
        private sealed class MetricRow
        {
            internal QueryMetric Metric;
            internal MetadataQueryRow Source;
        }
    }
}
