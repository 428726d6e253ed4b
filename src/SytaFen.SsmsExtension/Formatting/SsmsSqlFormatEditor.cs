/*
 * Connects the Visual Studio editor to the formatting interfaces. The provider finds the active
 * text view on the UI thread and, when it is an editable SQL buffer, wraps it in an
 * SsmsSqlFormatEditor that fixes the snapshot, caret and selection at construction. TryApply later
 * edits only if the buffer still has that exact snapshot. It runs the edit through the applicator
 * inside a transaction on the buffer's registered undo history, then places the selection or
 * caret. The options store holds the shared formatter options as one reference that is swapped
 * atomically.
 */
using System;
using SytaFen.Core.Formatting;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;

namespace SytaFen.SsmsExtension.Formatting
{
    internal sealed class SsmsSqlFormatEditTarget : ISqlFormatEditTarget
    {
        private readonly ITextBuffer buffer;
        private readonly ITextSnapshot expectedSnapshot;

        internal SsmsSqlFormatEditTarget(ITextBuffer buffer, ITextSnapshot expectedSnapshot)
        {
            this.buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
            this.expectedSnapshot = expectedSnapshot ?? throw new ArgumentNullException(nameof(expectedSnapshot));
        }

        public bool TryReplace(SqlTextSpan target, string replacement)
        {
            // Snapshots are immutable and each buffer edit creates a new one, so the reference
            // comparison rejects any change made since the capture instead of applying offsets to
            // text that has shifted.
            if(!ReferenceEquals(expectedSnapshot, buffer.CurrentSnapshot) || target.End > expectedSnapshot.Length) { return false; }
            using(var edit = buffer.CreateEdit())
            {
                // When Replace refuses, the pending edit is cancelled so the buffer is left
                // untouched.
                if(!edit.Replace(target.Start, target.Length, replacement)) { edit.Cancel(); return false; }
                return edit.Apply() != null;
            }
        }
    }

    internal sealed class SsmsSqlFormatUndoHistory : ISqlFormatUndoHistory
    {
        private readonly ITextUndoHistory history;
        internal SsmsSqlFormatUndoHistory(ITextUndoHistory history)
        { this.history = history ?? throw new ArgumentNullException(nameof(history)); }
        public ISqlFormatUndoTransaction CreateTransaction(string description)
        { return new SsmsSqlFormatUndoTransaction(history.CreateTransaction(description)); }
    }

    internal sealed class SsmsSqlFormatUndoTransaction : ISqlFormatUndoTransaction, IDisposable
    {
        private readonly ITextUndoTransaction transaction;
        internal SsmsSqlFormatUndoTransaction(ITextUndoTransaction transaction)
        { this.transaction = transaction ?? throw new ArgumentNullException(nameof(transaction)); }
        public void Complete() { transaction.Complete(); }
        public void Cancel() { transaction.Cancel(); }
        public void Dispose() { transaction.Dispose(); }
    }

    internal static class SqlFormattingOptionsStore
    {
        /// <summary>
        /// Starts at the defaults. Update swaps the reference with Interlocked and Current uses a
        /// volatile read, so a reader always gets a whole options object, either the old one or the
        /// new one. Callers read Current once and keep that reference.
        /// </summary>
        private static SqlFormatterOptions current = SqlFormatterOptions.Default;
        internal static SqlFormatterOptions Current { get { return System.Threading.Volatile.Read(ref current); } }
        internal static void Update(SqlFormatterOptions options)
        { System.Threading.Interlocked.Exchange(ref current, options ?? throw new ArgumentNullException(nameof(options))); }
    }

    internal sealed class SsmsActiveSqlFormatEditorProvider : IActiveSqlFormatEditorProvider
    {
        private readonly Func<IVsTextManager> textManagerProvider;
        private readonly Func<IVsEditorAdaptersFactoryService> adaptersProvider;
        private readonly ITextUndoHistoryRegistry undoHistoryRegistry;
        /// <summary>
        /// Log key used when the editor lookup throws.
        /// </summary>
        private readonly string failureCode;

        internal SsmsActiveSqlFormatEditorProvider(Func<IVsTextManager> textManagerProvider, Func<IVsEditorAdaptersFactoryService> adaptersProvider,
            ITextUndoHistoryRegistry undoHistoryRegistry, string failureCode = "format-active-editor")
        {
            this.textManagerProvider = textManagerProvider ?? throw new ArgumentNullException(nameof(textManagerProvider));
            this.adaptersProvider = adaptersProvider ?? throw new ArgumentNullException(nameof(adaptersProvider));
            this.undoHistoryRegistry = undoHistoryRegistry ?? throw new ArgumentNullException(nameof(undoHistoryRegistry));
            this.failureCode = string.IsNullOrWhiteSpace(failureCode) ? throw new ArgumentException("A failure code is required.", nameof(failureCode)) : failureCode;
        }

        public bool TryGetEditor(out ISqlFormatEditor editor)
        {
            // Throws when called off the UI thread, so both of its callers switch to the main
            // thread first.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TryGetEditor));
            editor = null;
            try
            {
                var textManager = textManagerProvider();
                if(textManager == null) { return false; }
                // Prefers the active code-window view and falls back to any active view when that
                // call fails or returns no view.
                if(textManager.GetActiveView((int)_VIEWFRAMETYPE.vftCodeWindow, null, out var textView) != VSConstants.S_OK || textView == null)
                {
                    if(textManager.GetActiveView((int)_VIEWFRAMETYPE.vftAny, null, out textView) != VSConstants.S_OK || textView == null) { return false; }
                }
                var adapters = adaptersProvider();
                if(adapters == null) { return false; }
                // The detector is initialized with the current adapters on every lookup, before
                // IsSqlBuffer is consulted.
                SqlEditorDetector.Initialize(adapters);
                var view = adapters.GetWpfTextView(textView);
                // Closed views, non-SQL buffers and views without the Editable role yield no
                // editor. BeforeQueryStatus shows that case as a disabled command.
                if(view == null || view.IsClosed || !SqlEditorDetector.IsSqlBuffer(view.TextBuffer) || !view.Roles.Contains(PredefinedTextViewRoles.Editable)) { return false; }
                editor = new SsmsSqlFormatEditor(view, undoHistoryRegistry);
                return true;
            }
            catch(Exception exception) { ExtensionLog.Record(failureCode, exception); return false; }
        }
    }

    internal sealed class SsmsSqlFormatEditor : ISqlFormatEditor
    {
        private readonly IWpfTextView view;
        private readonly ITextBuffer buffer;
        private readonly ITextSnapshot snapshot;
        private readonly ITextUndoHistoryRegistry undoHistoryRegistry;
        private readonly int caretPosition;
        private readonly SqlTextSpan selection;

        internal SsmsSqlFormatEditor(IWpfTextView view, ITextUndoHistoryRegistry undoHistoryRegistry)
        {
            this.view = view ?? throw new ArgumentNullException(nameof(view));
            this.undoHistoryRegistry = undoHistoryRegistry ?? throw new ArgumentNullException(nameof(undoHistoryRegistry));
            buffer = view.TextBuffer;
            snapshot = buffer.CurrentSnapshot;
            // The caret is translated into the snapshot taken on the line above, so the caret, the
            // selection and Text all refer to the same text version.
            var currentCaret = view.Caret.Position.BufferPosition.TranslateTo(snapshot, PointTrackingMode.Positive);
            caretPosition = currentCaret.Position;
            // An empty selection is recorded as a zero-length span at the caret. CreatePlan's
            // Selection scope turns that into NoSelection.
            if(view.Selection.IsEmpty) { selection = new SqlTextSpan(caretPosition, 0); return; }
            var current = view.Selection.StreamSelectionSpan.SnapshotSpan.TranslateTo(snapshot, SpanTrackingMode.EdgeInclusive);
            selection = new SqlTextSpan(current.Start.Position, current.Length);
        }

        /// <summary>
        /// IsReadOnly reads the view's roles live, while Text, CaretPosition and Selection return
        /// the values captured at construction.
        /// </summary>
        public bool IsReadOnly { get { return !view.Roles.Contains(PredefinedTextViewRoles.Editable); } }
        public string Text { get { return snapshot.GetText(); } }
        public int CaretPosition { get { return caretPosition; } }
        public SqlTextSpan Selection { get { return selection; } }
        internal bool IsCurrent { get { return !view.IsClosed && ReferenceEquals(snapshot, buffer.CurrentSnapshot); } }
        internal long CapturedVersion { get { return snapshot.Version.VersionNumber; } }
        internal long CurrentVersion { get { return buffer.CurrentSnapshot.Version.VersionNumber; } }

        public bool TryApply(SqlTextSpan target, string replacement, int newCaretPosition, bool selectReplacement, string undoDescription)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TryApply));
            // A buffer edited since capture, a span past the end, or a null replacement returns
            // false, which Apply reports as ApplyFailed.
            if(!ReferenceEquals(snapshot, buffer.CurrentSnapshot) || target.End > snapshot.Length || replacement == null) { return false; }
            try
            {
                // The edit goes through the undo history registered for this buffer, so Undo
                // reverses it as one entry under undoDescription.
                var history = new SsmsSqlFormatUndoHistory(undoHistoryRegistry.RegisterHistory(buffer));
                // The edit target gets the same captured snapshot, so it repeats the staleness
                // check immediately before replacing.
                if(!new SqlFormatEditApplicator().TryApply(new SsmsSqlFormatEditTarget(buffer, snapshot), history, target, replacement, undoDescription)) { return false; }
                // After the edit, positions must be built on the new snapshot, because the
                // captured one no longer matches the buffer.
                var current = buffer.CurrentSnapshot;
                if(selectReplacement)
                {
                    // Selects the new text from the original start. For example, target start 40
                    // with a 120-character replacement selects 40..160 and puts the caret at 160.
                    var select = new SnapshotSpan(current, target.Start, replacement.Length);
                    view.Selection.Select(select, false);
                    view.Caret.MoveTo(select.End);
                }
                else
                {
                    view.Selection.Clear();
                    // The planned caret is clamped into the new snapshot's length before the caret
                    // moves.
                    view.Caret.MoveTo(new SnapshotPoint(current, Math.Max(0, Math.Min(current.Length, newCaretPosition))));
                }
                view.VisualElement.Focus();
                return true;
            }
            catch(Exception exception) { ExtensionLog.Record("format-edit", exception); return false; }
        }
    }
}
