/*
 * Hosts a modal WPF workspace with five tabs that prepare text against the active SQL editor:
 * column and DML drafts, alias rename and object qualification, snippets, query history, and
 * environment labels. Each tab builds a replacement through Preview. Preview records the target
 * span, fills the before and preview boxes, and enables at most one of Apply or Copy. Apply
 * re-checks that the connection and editor are unchanged, hands the span and text to
 * ProductivityEditApplicator, then closes the window. Background work runs through Task.Run and
 * JoinableTaskFactory, guarded by the closed flag and the lifetime token that the Closed handler
 * cancels. Opening a history entry only stores it and closes; CompleteHistoryRestoreAsync performs
 * the restore after ShowForHost returns.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using SytaFen.Core.Context;
using SytaFen.Core.Formatting;
using SytaFen.Core.Language;
using SytaFen.Core.Localization;
using SytaFen.Core.Metadata;
using SytaFen.Core.SessionRecovery;
using SytaFen.SsmsExtension.Controls;
using SytaFen.SsmsExtension.Formatting;
using SytaFen.SsmsExtension.Reliability;
using SytaFen.SsmsExtension.SessionRecovery;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using GridLength = System.Windows.GridLength;
using GridUnitType = System.Windows.GridUnitType;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace SytaFen.SsmsExtension.Productivity
{
    internal sealed class ProductivityWindow : System.Windows.Window
    {
        private readonly ISqlFormatEditor editor;
        private readonly ConnectionContextInfo connection;
        private readonly MetadataSnapshot metadata;
        private readonly SqlQueryModel model;
        private readonly ProductivityProfile profile;
        /// <summary>
        /// Cancelled and disposed when the window closes. Its token goes to column loads, history
        /// searches and session saves so they stop with the window.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Right-hand compare box holding the text that Apply writes or Copy places on the
        /// clipboard. It is read-only, so the applied text is exactly what a preview produced.
        /// </summary>
        private readonly TextBox preview = CodeBox(true);
        /// <summary>
        /// Left-hand box showing the editor's current text inside editSpan, for comparison with the
        /// preview.
        /// </summary>
        private readonly TextBox before = CodeBox(true);
        private readonly System.Windows.Controls.TextBlock status = new System.Windows.Controls.TextBlock
        {
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(8)
        };
        private readonly System.Windows.Controls.Button apply = new System.Windows.Controls.Button
        {
            Content = UiText.Get("Workspace.Apply"),
            Padding = new System.Windows.Thickness(18, 7, 18, 7),
            IsEnabled = false
        };
        private readonly System.Windows.Controls.Button copyDraft = new System.Windows.Controls.Button
        {
            Content = UiText.Get("Workspace.CopyDraft"),
            Padding = new System.Windows.Thickness(18, 7, 18, 7),
            IsEnabled = false
        };
        private readonly Action<string> clipboard;
        private readonly Func<SessionRecoveryTabState, CancellationToken, Task<SessionRecoveryTabRestoreResult>> restoreHistoryTab;
        private readonly Func<bool> contextCurrent;
        private readonly IMetadataObjectDetailsSource details;
        /// <summary>
        /// True while the preview holds an INSERT or UPDATE draft. Such drafts can only be copied,
        /// and Apply returns early while this is set.
        /// </summary>
        private bool draftPreview;
        private readonly WorkspaceTrace trace;
        /// <summary>
        /// Uses the live version from an SsmsSqlFormatEditor, otherwise the metadata snapshot's
        /// document version, otherwise 0. It is used only to stamp trace records.
        /// </summary>
        private long CurrentVersion => editor is SsmsSqlFormatEditor current
            ? current.CurrentVersion
            : metadata?.ContextStamp.DocumentVersion ?? 0L;
        /// <summary>
        /// Editor range captured when the preview was built. Apply replaces this span, so it must
        /// correspond to the text shown in the before box.
        /// </summary>
        private SqlTextSpan editSpan;
        private string editTitle;
        /// <summary>
        /// Tracks column-load attempts so a load started by an earlier source selection can be
        /// recognised as stale and its result dropped.
        /// </summary>
        private readonly WorkspaceColumnLoads columnLoads;
        private ContainsTextPicker<WorkspaceSourceChoice> sourceSearch;
        /// <summary>
        /// Set once the column-list preview is showing, so later column or source changes rebuild
        /// that preview instead of clearing it.
        /// </summary>
        private bool columnPreviewActive;
        /// <summary>
        /// Set first in the Closed handler; async continuations check it before touching controls
        /// or status.
        /// </summary>
        private bool closed;
        // The direct host wrapper owns foreground completion after ShowModal returns.
        private bool modalReturned;
        /// <summary>
        /// Tab chosen from history, held until the modal ends; at most one is stored per window.
        /// </summary>
        private SessionRecoveryTabState pendingHistoryTab;

        /// <summary>
        /// Entry point for the host. It shows the window modally and marks the modal lifetime as
        /// over even when ShowModal throws, which CompleteHistoryRestoreAsync requires.
        /// </summary>
        internal void ShowForHost()
        {
            try
            {
                UiInputDiagnostics.ShowModal(this, UiDialogKind.Workspace);
            }
            finally
            {
                modalReturned = true;
            }
        }

        /// <summary>
        /// Runs after ShowForHost returns to reopen the history tab stored by OpenHistoryTabAsync;
        /// it does nothing when no tab is pending.
        /// </summary>
        internal async Task CompleteHistoryRestoreAsync(CancellationToken cancellationToken)
        {
            VerifyAccess();
            if (pendingHistoryTab == null)
                return;
            // Restoring while this dialog or any other is still modal is refused; the pending tab
            // stays stored in that case.
            if (!modalReturned || System.Windows.Interop.ComponentDispatcher.IsThreadModal)
            {
                throw new InvalidOperationException(
                    "History restore requires a completed workspace modal lifetime.");
            }
            // The pending tab is cleared before the await, so a second call cannot restore it
            // again even if this one fails.
            SessionRecoveryTabState restore = pendingHistoryTab;
            pendingHistoryTab = null;
            cancellationToken.ThrowIfCancellationRequested();
            SessionRecoveryTabRestoreResult result =
                await restoreHistoryTab(restore, cancellationToken);
            // A failed restore surfaces as an exception with a localized message, since the window
            // has already closed and has no status line to show it.
            if (!result.Succeeded)
                throw new InvalidOperationException(
                    UiText.Get("Workspace.OpenTabFailed"));
        }

        internal ProductivityWindow(
            ISqlFormatEditor editor,
            ConnectionContextInfo connection,
            MetadataSnapshot metadata,
            SqlQueryModel model,
            ProductivityProfile profile,
            IMetadataObjectDetailsSource details = null,
            Func<bool> contextCurrent = null,
            Action<string> clipboard = null,
            Func<SessionRecoveryTabState, CancellationToken, Task<SessionRecoveryTabRestoreResult>> restoreHistoryTab = null)
        {
            this.editor = editor;
            this.connection = connection;
            this.metadata = metadata;
            this.model = model;
            this.profile = profile;
            this.details = details;
            // Without a check delegate the context always counts as current. The default clipboard
            // writer is the WPF clipboard and the default restorer is a new
            // SsmsSessionRecoveryHost.
            this.contextCurrent = contextCurrent ?? (() => true);
            this.clipboard = clipboard ?? Clipboard.SetText;
            this.restoreHistoryTab = restoreHistoryTab ??
                ((tab, token) => new SsmsSessionRecoveryHost().RestoreTabAsync(tab, token));
            columnLoads = new WorkspaceColumnLoads(lifetime.Token);
            // The trace starts from the editor version captured when the window was built, falling
            // back to the snapshot's document version. It also records the connection version and
            // the model's source count.
            trace = new WorkspaceTrace(
                editor is SsmsSqlFormatEditor sized
                    ? sized.CapturedVersion
                    : metadata?.ContextStamp.DocumentVersion ?? 0L,
                metadata?.ContextStamp.ConnectionVersion ?? 0L,
                model.Sources.Count);
            Title = UiText.Get("Workspace.Title");
            Width = 1040;
            Height = 840;
            MinWidth = 800;
            MinHeight = 700;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;
            SetResourceReference(BackgroundProperty, System.Windows.SystemColors.WindowBrushKey);
            SetResourceReference(ForegroundProperty, System.Windows.SystemColors.WindowTextBrushKey);

            var layout = new System.Windows.Controls.Grid
            {
                Margin = new System.Windows.Thickness(18),
                Background = System.Windows.SystemColors.WindowBrush
            };
            // Rows are heading (auto), tabs (all remaining space), the before/preview compare (220
            // units, resized per tab by UpdateCompareLayout) and footer (auto).
            foreach (GridLength height in new[]
            {
                GridLength.Auto, new GridLength(1, GridUnitType.Star),
                new GridLength(220), GridLength.Auto
            })
            {
                layout.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = height });
            }
            var heading = new System.Windows.Controls.StackPanel
            {
                Margin = new System.Windows.Thickness(0, 0, 0, 16)
            };
            heading.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = UiText.Get("Workspace.Heading"),
                FontSize = 25,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = System.Windows.SystemParameters.HighContrast
                    ? System.Windows.SystemColors.WindowTextBrush
                    : new SolidColorBrush(Color.FromRgb(151, 37, 51))
            });
            heading.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = UiText.Get("Workspace.Intro"),
                Margin = new System.Windows.Thickness(0, 4, 0, 4)
            });
            heading.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = string.IsNullOrEmpty(connection.Server)
                    ? UiText.Get("Workspace.Offline")
                    : connection.Server + "  /  " + connection.DatabaseName
            });
            layout.Children.Add(heading);

            var tabs = new System.Windows.Controls.TabControl
            {
                BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(2)
            };
            System.Windows.Controls.Grid.SetRow(tabs, 1);
            layout.Children.Add(tabs);
            // Tab order matters: the handlers below test SelectedIndex == 2 to detect the Snippets
            // tab. Inserting a tab before it would switch the compare layout on the wrong page.
            AddTab(tabs, UiText.Get("Workspace.ColumnsDrafts"), Columns());
            AddTab(tabs, UiText.Get("Workspace.Refactor"), Refactor());
            AddTab(tabs, UiText.Get("Workspace.Snippets"), Snippets(tabs));
            AddTab(tabs, UiText.Get("Workspace.History"), History());
            AddTab(tabs, UiText.Get("Workspace.Environment"), EnvironmentPage());

            var compare = new System.Windows.Controls.Grid
            {
                Margin = new System.Windows.Thickness(0, 10, 0, 8)
            };
            compare.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            compare.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            var oldBox = new System.Windows.Controls.GroupBox
            {
                Header = UiText.Get("Workspace.Before"),
                Content = before,
                Margin = new System.Windows.Thickness(0, 0, 5, 0)
            };
            var newBox = new System.Windows.Controls.GroupBox
            {
                Header = UiText.Get("Workspace.PreviewDrafts"),
                Content = preview,
                Margin = new System.Windows.Thickness(5, 0, 0, 0)
            };
            System.Windows.Controls.Grid.SetColumn(newBox, 1);
            compare.Children.Add(oldBox);
            compare.Children.Add(newBox);
            System.Windows.Controls.Grid.SetRow(compare, 2);
            layout.Children.Add(compare);
            tabs.SelectionChanged += (sender, args) =>
            {
                // SelectionChanged is a routed event that bubbles up from the combo boxes and list
                // boxes inside the tabs. Without this check, choosing a column or history entry
                // would clear the preview.
                if (!ReferenceEquals(args.Source, tabs))
                    return;
                // Switching tabs discards any preview, so Apply never writes a replacement
                // prepared on another tab.
                ClearPreview();
                UpdateCompareLayout();
                status.Text = tabs.SelectedIndex == 2
                    ? UiText.Get("Workspace.SnippetChoose")
                    : null;
            };
            preview.TextChanged += (sender, args) => UpdateCompareLayout();
            void UpdateCompareLayout()
            {
                // Example: on the Snippets tab with an empty preview, the compare row collapses to
                // 0. Once a snippet is previewed it becomes 180 and the preview spans both
                // columns. Any other tab restores 220 with both boxes side by side.
                bool snippets = tabs.SelectedIndex == 2;
                layout.RowDefinitions[2].Height = new GridLength(snippets
                    ? preview.Text.Length == 0 ? 0 : 180
                    : 220);
                oldBox.Visibility = snippets
                    ? System.Windows.Visibility.Collapsed
                    : System.Windows.Visibility.Visible;
                System.Windows.Controls.Grid.SetColumn(newBox, snippets ? 0 : 1);
                System.Windows.Controls.Grid.SetColumnSpan(newBox, snippets ? 2 : 1);
                newBox.Header = UiText.Get(snippets
                    ? "Workspace.SnippetPreview"
                    : "Workspace.PreviewDrafts");
            }

            // Right-docked items stack inward from the right edge in the order added, giving
            // Close, Apply, Copy draft from right to left; the status text, added last, fills the
            // rest.
            var footer = new System.Windows.Controls.DockPanel();
            System.Windows.Controls.Grid.SetRow(footer, 3);
            layout.Children.Add(footer);
            var close = Button(
                UiText.Get("Common.Close"),
                () => Close());
            close.IsCancel = true;
            System.Windows.Controls.DockPanel.SetDock(close, System.Windows.Controls.Dock.Right);
            footer.Children.Add(close);
            System.Windows.Controls.DockPanel.SetDock(apply, System.Windows.Controls.Dock.Right);
            footer.Children.Add(apply);
            System.Windows.Controls.DockPanel.SetDock(copyDraft, System.Windows.Controls.Dock.Right);
            footer.Children.Add(copyDraft);
            footer.Children.Add(status);
            copyDraft.Click += (sender, args) => CopyDraft();
            apply.Click += (sender, args) =>
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                Apply();
            };
            Content = layout;
            // Handled in the tunnelling phase, so Escape closes the window even when a focused
            // text box or combo box would otherwise consume the key.
            PreviewKeyDown += (sender, args) =>
            {
                if (args.Key != System.Windows.Input.Key.Escape)
                    return;
                args.Handled = true;
                Close();
            };
            // Closed is set first so pending continuations stop updating controls. The lifetime
            // source is cancelled before it is disposed, because calling Cancel on a disposed
            // CancellationTokenSource throws.
            Closed += (sender, args) =>
            {
                closed = true;
                sourceSearch?.Dispose();
                columnLoads.Close();
                lifetime.Cancel();
                trace.Close(CurrentVersion);
                lifetime.Dispose();
            };
        }

        /// <summary>
        /// Wraps each page in an auto-scrolling ScrollViewer, so tall pages scroll inside the tab
        /// instead of growing the window.
        /// </summary>
        private static void AddTab(System.Windows.Controls.TabControl tabs, string title, System.Windows.UIElement content)
        {
            tabs.Items.Add(new System.Windows.Controls.TabItem
            {
                Header = title,
                Padding = new System.Windows.Thickness(12, 7, 12, 7),
                Content = new System.Windows.Controls.ScrollViewer
                {
                    Content = content,
                    VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                    Padding = new System.Windows.Thickness(12)
                }
            });
        }

        /// <summary>
        /// Monospaced multi-line box; readOnly defaults to false, while both compare boxes pass
        /// true.
        /// </summary>
        private static TextBox CodeBox(bool readOnly = false)
        {
            return new TextBox
            {
                IsReadOnly = readOnly,
                AcceptsReturn = true,
                AcceptsTab = true,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 13,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                Padding = new System.Windows.Thickness(8)
            };
        }

        private static System.Windows.Controls.TextBlock Label(string text)
        {
            return new System.Windows.Controls.TextBlock
            {
                Text = text,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 6, 0, 6)
            };
        }

        /// <summary>
        /// Exceptions from a synchronous action are logged through Failed instead of escaping the
        /// WPF Click handler.
        /// </summary>
        private System.Windows.Controls.Button Button(string title, Action action)
        {
            var button = new System.Windows.Controls.Button
            {
                Content = title,
                Margin = new System.Windows.Thickness(0, 6, 8, 6),
                Padding = new System.Windows.Thickness(12, 5, 12, 5)
            };
            button.Click += (sender, args) =>
            {
                try { action(); }
                catch (Exception exception) { Failed(exception); }
            };
            return button;
        }

        /// <summary>
        /// The button is disabled while the action runs, so a second click cannot start an
        /// overlapping run. It is re-enabled afterwards unless the window has closed.
        /// </summary>
        private System.Windows.Controls.Button AsyncButton(string title, Func<Task> action)
        {
            // Declared before assignment so the lambda can capture the button it disables.
            System.Windows.Controls.Button button = null;
            button = Button(title, () => Run(async () =>
            {
                button.IsEnabled = false;
                try { await action(); }
                finally { if (!closed) button.IsEnabled = true; }
            }));
            return button;
        }

        /// <summary>
        /// Starts the task on the JoinableTaskFactory without awaiting it. Cancellation, such as
        /// the lifetime token firing at close, is ignored; other errors are logged and shown.
        /// </summary>
        private void Run(Func<Task> action)
        {
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                try { await action(); }
                catch (OperationCanceledException) { }
                catch (Exception exception) { Failed(exception); }
            });
        }

        /// <summary>
        /// Logs every failure but updates the status only while the window is open.
        /// </summary>
        private void Failed(Exception exception)
        {
            ExtensionLog.Record("productivity-workspace", exception);
            if (!closed)
                status.Text = UiText.Get("Workspace.Failed");
        }

        /// <summary>
        /// Returns to the no-preview state: both action buttons disabled and both compare boxes
        /// empty, traced as kind None.
        /// </summary>
        private void ClearPreview()
        {
            columnPreviewActive = false;
            draftPreview = false;
            apply.IsEnabled = false;
            copyDraft.IsEnabled = false;
            preview.Clear();
            before.Clear();
            trace.Preview(WorkspacePreviewKind.None, false, false);
        }

        /// <summary>
        /// The title string selects the mode. The two draft titles make a copy-only preview, the
        /// column title marks the column preview, and any other title is treated as an editable
        /// replacement.
        /// </summary>
        private void Preview(string replacement, string title, bool wholeDocument = false)
        {
            columnPreviewActive = title == "SytaFen: Insert Columns";
            draftPreview = title == "SytaFen: INSERT Draft" ||
                title == "SytaFen: UPDATE Draft";
            // Whole-document edits such as rename and qualify replace the entire text; all other
            // previews replace the editor's current selection.
            editSpan = wholeDocument
                ? new SqlTextSpan(0, editor.Text.Length)
                : editor.Selection;
            before.Text = editor.Text.Substring(editSpan.Start, editSpan.Length);
            preview.Text = replacement ?? "";
            editTitle = UiText.Get("Workspace.UndoEdit");
            // Apply needs an editable editor and a non-empty replacement that differs from the
            // current span text. For example, a result identical to the document leaves Apply
            // disabled.
            apply.IsEnabled = !draftPreview && !editor.IsReadOnly && !string.IsNullOrEmpty(replacement)
                && before.Text != replacement;
            copyDraft.IsEnabled = draftPreview && !string.IsNullOrEmpty(replacement);
            // Example: a whole-document title containing "qualif" in any case traces as Qualify,
            // any other whole-document title as Rename, and a non-document title such as the
            // snippet title as Snippet.
            WorkspacePreviewKind kind =
                title == "SytaFen: INSERT Draft" ? WorkspacePreviewKind.Insert
                : title == "SytaFen: UPDATE Draft" ? WorkspacePreviewKind.Update
                : title == "SytaFen: Insert Columns" ? WorkspacePreviewKind.ColumnList
                : wholeDocument
                    ? title.IndexOf(
                        "qualif",
                        StringComparison.OrdinalIgnoreCase) >= 0
                        ? WorkspacePreviewKind.Qualify
                        : WorkspacePreviewKind.Rename
                    : WorkspacePreviewKind.Snippet;
            trace.Preview(kind, apply.IsEnabled, copyDraft.IsEnabled);
            status.Text = draftPreview
                ? UiText.Get("Workspace.CopyInstructions")
                : wholeDocument
                    ? UiText.Get("Workspace.ReviewDocument")
                    : UiText.Get("Workspace.ReviewInsertion");
        }

        /// <summary>
        /// Copies the draft text only when a non-empty draft preview is showing. Clipboard failures
        /// are logged and reported in the status instead of being thrown.
        /// </summary>
        internal void CopyDraft()
        {
            if (!draftPreview || !copyDraft.IsEnabled)
                return;
            try
            {
                clipboard(preview.Text);
                status.Text = UiText.Get("Workspace.Copied");
            }
            catch (Exception exception)
            {
                ExtensionLog.Record("workspace-clipboard", exception);
                status.Text = UiText.Get("Workspace.ClipboardFailed");
            }
        }

        private void Apply()
        {
            // Drafts and disabled states are refused even if a Click still arrives.
            if (draftPreview || !apply.IsEnabled) return;
            ThreadHelper.ThrowIfNotOnUIThread();
            // The connection captured at construction must equal the active one; when none can be
            // captured, the Unavailable context is compared instead.
            if (!contextCurrent() ||
                !Equals(connection, SsmsConnectionContextBridge.TryCaptureActiveContext() ?? ConnectionContextInfo.Unavailable()))
            {
                // A rejected apply disables the button, so the user must build a new preview
                // before trying again.
                apply.IsEnabled = false;
                trace.EditRejected(WorkspaceRejection.ContextChanged);
                status.Text = UiText.Get("Workspace.ContextChanged");
                return;
            }
            // TryApply receives both the captured and the active context along with the editor,
            // span, text and undo title. On false, the window stays open with Apply disabled.
            if (ProductivityEditApplicator.TryApply(
                editor,
                connection,
                SsmsConnectionContextBridge.TryCaptureActiveContext() ?? ConnectionContextInfo.Unavailable(),
                editSpan,
                preview.Text,
                editTitle))
                Close();
            else
            {
                apply.IsEnabled = false;
                trace.EditRejected(WorkspaceRejection.EditorChanged);
                status.Text = UiText.Get("Workspace.EditorChanged");
            }
        }

        /// <summary>
        /// Builds the Columns tab: a searchable source picker, a multi-select column list, and
        /// buttons for a column-list preview or INSERT/UPDATE drafts. Column picks are kept per
        /// source in WorkspaceColumnSelections, so switching away and back restores the earlier
        /// picks.
        /// </summary>
        private System.Windows.UIElement Columns()
        {
            var panel = new System.Windows.Controls.StackPanel
            {
                Children = { Label(UiText.Get("Workspace.ColumnHelp")) }
            };
            var sourcePicker = new System.Windows.Controls.ComboBox
            {
                MinHeight = 28,
                DisplayMemberPath = nameof(WorkspaceSourceChoice.Caption),
                IsEditable = true,
                IsReadOnly = false
            };
            IReadOnlyList<WorkspaceSourceChoice> choices =
                WorkspaceSources.Choices(model, metadata);
            sourceSearch = new ContainsTextPicker<WorkspaceSourceChoice>(
                sourcePicker,
                choices,
                choice => choice.Caption);
            panel.Children.Add(sourcePicker);
            var list = new System.Windows.Controls.ListBox
            {
                SelectionMode = System.Windows.Controls.SelectionMode.Multiple,
                Height = 150,
                DisplayMemberPath = nameof(SqlColumnSymbol.Description),
                Margin = new System.Windows.Thickness(0, 8, 0, 0)
            };
            panel.Children.Add(list);
            SqlRowsetSymbol selected = null;
            WorkspaceSourceChoice activeChoice = null;
            var selections = new WorkspaceColumnSelections(choices);
            // True while the list is cleared or refilled from code. The list handler then ignores
            // the changes, so stored picks are not overwritten by an empty or partial selection.
            bool restoring = false;
            string[] SelectedColumns() => list.SelectedItems.Cast<SqlColumnSymbol>()
                .Select(column => column.Name).ToArray();
            // Traces the current counts and, when the column preview is showing, rebuilds it from
            // all stored picks.
            void ShowSelections()
            {
                trace.Selections(
                    selections.BindingCount,
                    selections.SelectedBindingCount,
                    selections.ColumnCount);
                if (columnPreviewActive)
                    this.Preview(selections.Preview(), "SytaFen: Insert Columns");
            }
            list.SelectionChanged += (sender, args) =>
            {
                // Ignored during programmatic updates and until a source has loaded.
                if (restoring || selected is null || activeChoice is null) return;
                selections.Set(activeChoice, selected, SelectedColumns());
                ShowSelections();
            };
            // Async void handler: every exception is caught inside, since nothing else could
            // observe one thrown from here.
            sourcePicker.SelectionChanged += async (sender, args) =>
            {
                if (!ReferenceEquals(args.Source, sourcePicker) || closed) return;
                WorkspaceColumnLoad attempt = null;
                try
                {
                    // Each selection starts a new attempt; IsCurrent checks below drop the results
                    // and errors of attempts that a later selection has superseded.
                    attempt = columnLoads.Begin();
                    selected = null;
                    activeChoice = sourcePicker.SelectedItem as WorkspaceSourceChoice;
                    // The list is emptied under restoring so the previous source's picks stay
                    // stored.
                    restoring = true;
                    list.ItemsSource = null;
                    restoring = false;
                    if (!columnPreviewActive)
                        ClearPreview();
                    else
                        ShowSelections();
                    WorkspaceSourceChoice choice = activeChoice;
                    if (choice is null)
                        return;
                    trace.Select(choice);
                    trace.BeginLoad(attempt);
                    // The context is checked before the load and again after it, since the
                    // connection can change while metadata loads.
                    if (!contextCurrent())
                    {
                        attempt.Cancel(WorkspaceLoadCancellation.ContextChanged);
                        trace.Loaded(
                            WorkspaceLoadState.Rejected,
                            WorkspaceRejection.ContextChanged,
                            CurrentVersion);
                        status.Text = UiText.Get("Workspace.ContextChanged");
                        return;
                    }
                    status.Text = UiText.Get("Workspace.LoadingColumns");
                    // Loading runs off the UI thread, with the attempt's token passed to both
                    // Task.Run and the loader.
                    SqlRowsetSymbol loaded = await Task.Run(
                        () => WorkspaceSources.LoadAsync(choice, metadata, details, attempt.Token),
                        attempt.Token);
                    // A newer selection has started and owns the list and status, so this result
                    // is dropped silently.
                    if (!columnLoads.IsCurrent(attempt)) return;
                    if (!contextCurrent())
                    {
                        attempt.Cancel(WorkspaceLoadCancellation.ContextChanged);
                        trace.Loaded(
                            WorkspaceLoadState.Rejected,
                            WorkspaceRejection.ContextChanged,
                            CurrentVersion);
                        status.Text = UiText.Get("Workspace.ContextChanged");
                        return;
                    }
                    selected = loaded;
                    restoring = true;
                    // Refilling under restoring re-selects the columns stored for this source
                    // without writing back partial selections.
                    list.ItemsSource = loaded?.Columns;
                    if (loaded is not null)
                        foreach (SqlColumnSymbol column in loaded.Columns.Where(column =>
                            selections.Contains(choice, column.Name)))
                            list.SelectedItems.Add(column);
                    restoring = false;
                    // Sources with no columns leave their stored picks untouched.
                    if (loaded?.Columns.Count > 0)
                        selections.Set(choice, loaded, SelectedColumns());
                    ShowSelections();
                    status.Text = loaded?.Columns.Count > 0
                        ? UiText.Get("Workspace.SelectColumns")
                        : UiText.Get("Workspace.ColumnsUnavailable");
                    trace.Loaded(
                        loaded?.Columns.Count > 0
                            ? WorkspaceLoadState.Loaded
                            : WorkspaceLoadState.Empty,
                        loaded?.Columns.Count > 0
                            ? WorkspaceRejection.None
                            : WorkspaceRejection.NoColumns,
                        CurrentVersion);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation of a stale attempt is expected and not reported.
                    if (attempt is not null && columnLoads.IsCurrent(attempt))
                    {
                        trace.Loaded(
                            WorkspaceLoadState.Rejected,
                            WorkspaceRejection.Cancelled,
                            CurrentVersion);
                        status.Text = UiText.Get("Workspace.ColumnCancelled");
                    }
                }
                catch (Exception exception)
                {
                    // A null attempt means Begin itself threw, which is still reported.
                    if (attempt is null || columnLoads.IsCurrent(attempt))
                    {
                        trace.Loaded(
                            WorkspaceLoadState.Unavailable,
                            WorkspaceRejection.Unavailable,
                            CurrentVersion);
                        Failed(exception);
                    }
                }
                finally
                {
                    // Every started attempt is traced as finished and disposed, whatever the
                    // outcome.
                    if (attempt is not null)
                    {
                        trace.FinishLoad(attempt);
                        attempt.Dispose();
                    }
                }
            };
            var actions = new System.Windows.Controls.WrapPanel();
            panel.Children.Add(actions);
            actions.Children.Add(Button(UiText.Get("Common.SelectAll"), () => list.SelectAll()));
            actions.Children.Add(Button(UiText.Get("Common.Clear"), () => list.UnselectAll()));
            // Preview turns on columnPreviewActive, so ShowSelections keeps this preview in step
            // with later picks and source changes.
            actions.Children.Add(Button(UiText.Get("Workspace.PreviewColumns"), () =>
            {
                Preview(selections.Preview(), "SytaFen: Insert Columns");
                ShowSelections();
            }));
            // Drafts use the loaded source and the columns currently picked in the list; the
            // boolean is false for INSERT and true for UPDATE.
            actions.Children.Add(Button(UiText.Get("Workspace.InsertDraft"), () =>
            {
                if (selected is not null)
                    Preview(SqlProductivityEdits.DmlTemplate(selected, false, SelectedColumns()),
                        "SytaFen: INSERT Draft");
            }));
            actions.Children.Add(Button(UiText.Get("Workspace.UpdateDraft"), () =>
            {
                if (selected is not null)
                    Preview(SqlProductivityEdits.DmlTemplate(selected, true, SelectedColumns()),
                        "SytaFen: UPDATE Draft");
            }));
            // Setting the index fires the picker's SelectionChanged handler, so the first source
            // begins loading while the window is still being built.
            if (choices.Count > 0) sourcePicker.SelectedIndex = 0;
            return panel;
        }

        /// <summary>
        /// Builds the Refactor tab. Both previews run the analysis off the UI thread and show the
        /// result as a whole-document replacement.
        /// </summary>
        private System.Windows.UIElement Refactor()
        {
            var panel = new System.Windows.Controls.StackPanel
            {
                Children = { Label(UiText.Get("Workspace.RenameHelp")) }
            };
            // 128 characters matches the SQL Server identifier length limit.
            var name = new TextBox { MaxLength = 128, MinHeight = 28 };
            panel.Children.Add(Label(UiText.Get("Workspace.NewAlias")));
            panel.Children.Add(name);
            var actions = new System.Windows.Controls.WrapPanel();
            panel.Children.Add(actions);
            actions.Children.Add(AsyncButton(UiText.Get("Workspace.PreviewRename"), async () =>
            {
                // The text box is read on the UI thread before the background work starts.
                string value = name.Text;
                SqlProductivityEdit result = await Task.Run(() =>
                    SqlProductivityEdits.RenameAlias(
                        editor.Text,
                        editor.CaretPosition,
                        value));
                // When there is no change, any earlier preview is cleared and the edit's own
                // rejection reason is shown if it gives one.
                if (result.HasChange) Preview(result.Replacement, result.Title,
                    wholeDocument: true);
                else { ClearPreview(); status.Text = result.Rejection ?? UiText.Get("Workspace.NoChanges"); }
            }));
            actions.Children.Add(AsyncButton(UiText.Get("Workspace.PreviewQualify"), async () =>
            {
                SqlProductivityEdit result = await Task.Run(() =>
                    SqlProductivityEdits.QualifyObjects(editor.Text, metadata));
                if (result.HasChange) Preview(result.Replacement, result.Title,
                    wholeDocument: true);
                else { ClearPreview(); status.Text = result.Rejection ?? UiText.Get("Workspace.NoChanges"); }
            }));
            panel.Children.Add(Label(UiText.Get("Workspace.QualifyHelp")));
            return panel;
        }

        /// <summary>
        /// Delegates the Snippets tab to SnippetEditorControl, passing the profile, a save routine
        /// and callbacks into this window. Its last callback disables the tab strip while it passes
        /// true.
        /// </summary>
        private System.Windows.UIElement Snippets(System.Windows.Controls.TabControl tabs)
        {
            return new SnippetEditorControl(
                profile,
                ProductivityRuntime.SaveAsync,
                text => Preview(text, "SytaFen: Insert Snippet"),
                ClearPreview,
                text => status.Text = text,
                () => closed,
                value => tabs.IsEnabled = !value);
        }

        /// <summary>
        /// Builds the History tab: search entries, save the session, open an entry in a new editor
        /// tab, or clear all history.
        /// </summary>
        private System.Windows.UIElement History()
        {
            var panel = new System.Windows.Controls.StackPanel
            {
                Children = { Label(UiText.Get("Workspace.HistoryHelp")) }
            };
            var search = new TextBox
            {
                MinHeight = 26,
                ToolTip = UiText.Get("Workspace.SearchHistory")
            };
            panel.Children.Add(search);
            var list = new System.Windows.Controls.ListBox
            {
                Height = 150,
                DisplayMemberPath = nameof(SessionHistoryEntry.Caption)
            };
            panel.Children.Add(list);
            // Selecting an entry puts its SQL in the preview box directly rather than through
            // Preview, so Apply and Copy stay disabled.
            list.SelectionChanged += (sender, args) =>
            {
                ClearPreview();
                if (list.SelectedItem is SessionHistoryEntry entry)
                    preview.Text = entry.Tab.SqlText;
            };
            // Reads the search term on the UI thread, searches off it with the lifetime token, and
            // skips UI updates if the window closed meanwhile.
            async Task Load()
            {
                string term = search.Text;
                var results = await Task.Run(() => ProductivityRuntime.History.Search(term, lifetime.Token));
                if (!closed)
                {
                    list.ItemsSource = results;
                    status.Text = UiText.Format(
                        "Workspace.HistoryCount",
                        results.Count);
                }
            }
            var actions = new System.Windows.Controls.WrapPanel();
            panel.Children.Add(actions);
            actions.Children.Add(AsyncButton("Search / refresh", Load));
            // Reloads after the save so the list reflects the session just written.
            actions.Children.Add(AsyncButton(UiText.Get("Workspace.SaveSession"), async () =>
            {
                await SessionRecoveryRuntime.CommandRuntime.SaveNowAsync(lifetime.Token);
                await Load();
            }));
            // Opening closes the window; the tab itself is restored later through
            // CompleteHistoryRestoreAsync.
            actions.Children.Add(AsyncButton(UiText.Get("Workspace.OpenNewTab"), async () =>
            {
                if (list.SelectedItem is SessionHistoryEntry entry)
                    await OpenHistoryTabAsync(entry.Tab);
            }));
            actions.Children.Add(AsyncButton(
                UiText.Get("Workspace.ClearHistory"),
                async () =>
                {
                    // Nothing is deleted unless the user confirms with Yes.
                    if (MessageBox.Show(
                            this,
                            UiText.Get("Workspace.ClearHistoryConfirm"),
                            Title,
                            System.Windows.MessageBoxButton.YesNo,
                            System.Windows.MessageBoxImage.Warning) !=
                        System.Windows.MessageBoxResult.Yes)
                        return;
                    await Task.Run(() => ProductivityRuntime.History.Clear());
                    list.ItemsSource = null;
                    ClearPreview();
                    status.Text = UiText.Get("Workspace.HistoryDeleted");
                }));
            return panel;
        }

        /// <summary>
        /// Does not open the tab now. It stores a copy with a new identifier, a GUID in 32-digit
        /// hex form, keeping the SQL text, caret, selection, server and database, and then closes
        /// the window. It is ignored once closed or when a tab is already pending.
        /// </summary>
        internal Task OpenHistoryTabAsync(SessionRecoveryTabState tab)
        {
            VerifyAccess();
            if (tab == null)
                throw new ArgumentNullException(nameof(tab));
            if (closed || pendingHistoryTab != null)
                return Task.CompletedTask;
            pendingHistoryTab = new SessionRecoveryTabState(
                System.Guid.NewGuid().ToString("N"),
                0,
                "Sql",
                tab.SqlText,
                false,
                "",
                true,
                tab.CaretPosition,
                tab.SelectionStart,
                tab.SelectionLength,
                tab.ServerName,
                tab.DatabaseName);
            // Closing ends ShowModal, after which CompleteHistoryRestoreAsync can perform the
            // restore.
            Close();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds the Environment tab for labelling the current server and database; index 0 of the
        /// combo means no label.
        /// </summary>
        private System.Windows.UIElement EnvironmentPage()
        {
            var panel = new System.Windows.Controls.StackPanel();
            panel.Children.Add(Label(UiText.Get("Workspace.EnvironmentHelp")));
            panel.Children.Add(Label(connection.Server + " / " + connection.DatabaseName));
            var label = new System.Windows.Controls.ComboBox
            {
                ItemsSource = new[]
                {
                    UiText.Get("Workspace.NotAssigned"),
                    "DEV",
                    "TEST",
                    "PROD"
                },
                SelectedIndex = 0,
                MinHeight = 28
            };
            // Server and database match case-insensitively, so an existing label is preselected
            // whatever the casing.
            EnvironmentLabel current = profile.Environments.FirstOrDefault(item =>
                item.Server.Equals(connection.Server, StringComparison.OrdinalIgnoreCase) &&
                item.Database.Equals(connection.DatabaseName, StringComparison.OrdinalIgnoreCase));
            if (current is not null) label.SelectedItem = current.Label;
            panel.Children.Add(label);
            panel.Children.Add(AsyncButton(UiText.Get("Workspace.SaveEnvironment"), async () =>
            {
                if (string.IsNullOrEmpty(connection.Server) || string.IsNullOrEmpty(connection.DatabaseName))
                {
                    status.Text = UiText.Get("Workspace.ConnectFirst");
                    return;
                }
                // Encoding and decoding produces a separate copy of the profile, so the live
                // profile changes only after the save succeeds.
                var copy = ProductivityProfileStore.Decode(ProductivityProfileStore.Encode(profile));
                // Existing entries for this server and database are removed first, leaving at most
                // one label for the pair after saving. Choosing the unassigned entry just removes
                // them.
                copy.Environments.RemoveAll(item =>
                    item.Server.Equals(connection.Server, StringComparison.OrdinalIgnoreCase) &&
                    item.Database.Equals(connection.DatabaseName, StringComparison.OrdinalIgnoreCase));
                if (label.SelectedIndex > 0)
                    copy.Environments.Add(new EnvironmentLabel
                    {
                        Server = connection.Server,
                        Database = connection.DatabaseName,
                        Label = (string)label.SelectedItem
                    });
                await ProductivityRuntime.SaveAsync(copy);
                // Only the environment list is copied back; other in-memory profile settings are
                // left as they were.
                profile.Environments = copy.Environments;
                status.Text = UiText.Get("Workspace.EnvironmentSaved");
            }));
            return panel;
        }
    }
}
