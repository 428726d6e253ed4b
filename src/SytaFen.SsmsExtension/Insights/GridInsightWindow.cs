/*
 * Shows one cell of a captured result grid as text and computes per-column summaries for the whole
 * snapshot, in a window with a Cell tab and a Summary tab. Picking a row and a column calls
 * ShowCell, which loads the cell into the text box and keeps the unformatted text in raw. The
 * format buttons and Original rebuild the text box from raw, so they only work after a cell has
 * loaded. Formatting and summary work run on a background task through Run, which supplies the
 * cancellation token, and their results are written back to the controls afterwards.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SytaFen.Core.DataScripting;
using SytaFen.Core.Insights;
using SytaFen.Core.Localization;

namespace SytaFen.SsmsExtension.Insights
{
    internal sealed class GridInsightWindow : InsightWindow
    {
        private readonly GridSnapshot snapshot;
        private readonly TextBox content = InsightUi.Text(readOnly: true);
        private readonly TextBox search = InsightUi.Text();
        private readonly ComboBox row = new() { MinWidth = 100, Margin = new(4) };
        private readonly ComboBox column = new() { MinWidth = 220, Margin = new(4) };
        private readonly DataGrid summary = InsightUi.Table("Column", "Type", "Count", "Nulls", "Distinct", "Sum", "Average", "Minimum", "Maximum", "Note");
        private string? raw;
        /// <summary>
        /// The base title is built before the null check below, so it uses null-safe fallbacks;
        /// ResultSetIndex is shown one-based, e.g. index 0 appears as 1.
        /// </summary>
        internal GridInsightWindow(GridSnapshot snapshot, bool summaries) : base("GridTitle", UiText.Format("Insight.CapturedSelection", (snapshot?.ResultSetIndex ?? 0) + 1, snapshot?.RowCount ?? 0, snapshot?.Columns.Count ?? 0))
        {
            this.snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
            TextBlock notice = new() { Text = GridSnapshot.TruncationNote, TextWrapping = TextWrapping.Wrap, Margin = new(0, 5, 0, 5) };
            // Row numbers are listed one-based, but SelectedIndex is zero-based and is passed
            // straight to snapshot.Value, so list entry 1 is row index 0.
            row.ItemsSource = Enumerable.Range(1, snapshot.RowCount).ToArray();
            column.ItemsSource = snapshot.Columns.Select((c, i) => (i + 1) + ": " + c.Name).ToArray();
            WrapPanel controls = InsightUi.Buttons(
                InsightUi.Label("SelectedRow"), row, InsightUi.Label("Column"), column,
                InsightUi.Button("Original", () => { content.Text = raw ?? ""; SetStatus("Ready"); }),
                InsightUi.Button("FormatJson", () => Format(json: true)),
                InsightUi.Button("FormatXml", () => Format(json: false)),
                InsightUi.Button("Copy", () => Copy(content.Text)));
            search.MinWidth = 260;
            DockPanel cell = InsightUi.Panel(notice, controls, InsightUi.Buttons(InsightUi.Label("FindText"), search, InsightUi.Button("FindNext", FindNext)));
            cell.Children.Add(content);
            AddTab("Cell", cell);
            DockPanel summaryPanel = InsightUi.Panel(InsightUi.Label("SummaryScope"), InsightUi.Button("Calculate", Calculate));
            summaryPanel.Children.Add(this.summary);
            AddTab("Summary", summaryPanel);
            // The handlers are attached before the first SelectedIndex assignments so that those
            // assignments fire ShowCell and the first cell is shown on open.
            row.SelectionChanged += (_, __) => ShowCell();
            column.SelectionChanged += (_, __) => ShowCell();
            row.SelectedIndex = 0;
            column.SelectedIndex = 0;
            // The Summary tab was added second, so index 1 opens it.
            Tabs.SelectedIndex = summaries ? 1 : 0;
            if (summaries)
            {
                // Calculate is deferred to Loaded so it runs once the window is shown, not during
                // construction.
                Loaded += (_, __) => Calculate();
            }
        }

        private void ShowCell()
        {
            // Clearing raw first means a failed read leaves raw null, so Format reports NoCell and
            // Original shows an empty box.
            content.Text = "";
            raw = null;
            if (row.SelectedIndex < 0 || column.SelectedIndex < 0)
            {
                return;
            }

            try
            {
                raw = CellInspector.Text(snapshot.Value(row.SelectedIndex, column.SelectedIndex));
                content.Text = raw;
                SetStatus("Ready");
            }
            catch (Exception)
            {
                SetStatus("CellTooLarge");
            }
        }

        private void Format(bool json)
        {
            Run(async token =>
            {
                // raw is null when no cell is selected or the last read failed.
                if (raw == null)
                {
                    SetStatus("NoCell");
                    return;
                }

                try
                {
                    string formatted = await Task.Run(() => CellInspector.Format(raw, json), token);
                    token.ThrowIfCancellationRequested();
                    content.Text = formatted;
                    SetStatus("Formatted");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so Run handles it; only formatting errors are
                    // reported here.
                    throw;
                }
                catch (Exception)
                {
                    // A parse failure restores the unformatted text rather than leaving partial
                    // output.
                    content.Text = raw;
                    SetStatus("InvalidFormat");
                }
            });
        }

        private void FindNext()
        {
            // The search starts at the end of the current selection so repeated clicks move
            // forward; e.g. with text "abab", search "ab" and "ab" at 0 selected, it starts at 2
            // and finds 2.
            int found = CellInspector.Find(content.Text, search.Text, content.SelectionStart + content.SelectionLength);
            if (found < 0)
            {
                // If nothing follows the selection, the search wraps to the start; in the example
                // a third click starts at 4, finds nothing, and wraps back to 0.
                found = CellInspector.Find(content.Text, search.Text, 0);
            }
            if (found < 0)
            {
                SetStatus("NotFound");
                return;
            }

            content.Focus();
            content.Select(found, search.Text.Length);
            content.ScrollToLine(content.GetLineIndexFromCharacterIndex(found));
        }

        private void Calculate()
        {
            Run(async token =>
            {
                var output = await Task.Run(() => SelectionSummary.Calculate(snapshot, token), token);
                token.ThrowIfCancellationRequested();
                // The note uses the first matching case: Unsupported, then Overflow, then
                // Approximate for float or real columns, otherwise Exact.
                summary.ItemsSource = output.Select(s => new InsightRow(
                    s.Column, s.Type, s.Count.ToString(), s.Nulls.ToString(), s.Supported ? s.Distinct.ToString() : "—",
                    s.Sum ?? "—", s.Average ?? "—", s.Minimum ?? "—", s.Maximum ?? "—",
                    !s.Supported ? InsightUi.T("Unsupported") : s.Overflow ? InsightUi.T("Overflow") : s.Type is "float" or "real" ? InsightUi.T("Approximate") : InsightUi.T("Exact"))).ToArray();
                SetStatus("SummaryReady");
            });
        }
    }
}
