/*
 * Keeps the open SQL editor views in a list, in registration order, and turns their editor and
 * document events into StateChanged reasons that tell a listener when to capture. Each entry
 * subscribes to its view's buffer changes, focus, closing and file actions, and detaches when its
 * view closes or is pruned. CaptureOpenTabs drops closed views, skips non-SQL buffers and builds
 * one capture per remaining view, with its text, caret, selection, file state, and the server and
 * database last read for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using SytaFen.Core.SessionRecovery;

namespace SytaFen.SsmsExtension.SessionRecovery
{
    /// <summary>
    /// The open SQL editor views, in the order they were registered. Raises
    /// <see cref="StateChanged"/> for every change a capture should follow. UI thread only.
    /// </summary>
    internal sealed class SsmsSessionRecoveryViewRegistry
    {
        internal static readonly SsmsSessionRecoveryViewRegistry Shared = new SsmsSessionRecoveryViewRegistry();
        private readonly List<Entry> entries = new List<Entry>();

        internal event Action<SessionRecoveryCaptureReason> StateChanged;

        internal void Register(IWpfTextView view, ITextDocument document)
        {
            // A view that is already registered, null or closed is ignored and raises no NewTab.
            if (Find(view) == null && Add(view, document, false) != null)
            {
                Raise(SessionRecoveryCaptureReason.NewTab);
            }
        }

        internal bool RegisterRestored(IWpfTextView view, ITextDocument document)
        {
            // A view registered earlier by Register keeps its entry and is only marked restored;
            // no StateChanged is raised here.
            var entry = Find(view) ?? Add(view, document, true);
            if (entry == null)
            {
                return false;
            }
            entry.Restored = true;
            SessionRecoveryTrace.RestoredViewRegistered();
            return true;
        }

        internal IReadOnlyList<SsmsSessionRecoveryTabCapture> CaptureOpenTabs()
        {
            // Counted before pruning, so the trace's registered figure includes views that closed
            // since the last capture.
            var registered = entries.Count;
            // ToArray copies the closed entries first, because Remove changes the list being
            // enumerated.
            foreach (var closed in entries.Where(item => item.View.IsClosed).ToArray())
            {
                Remove(closed);
            }
            // Entries whose buffer is not SQL stay registered but are skipped in this capture.
            var live = entries.Where(item => SqlEditorDetector.IsSqlBuffer(item.View.TextBuffer)).ToArray();
            var captures = new List<SsmsSessionRecoveryTabCapture>(live.Length);
            foreach (var entry in live)
            {
                // Only the focused view is refreshed, because RefreshConnection reads the active
                // window's connection and would stamp other views with it.
                if (entry.View.HasAggregateFocus)
                {
                    entry.RefreshConnection();
                }
                var snapshot = entry.View.TextBuffer.CurrentSnapshot;
                // The caret and selection are translated to the snapshot whose text is captured,
                // so their positions match SqlText.
                var selection = entry.View.Selection.StreamSelectionSpan.SnapshotSpan.TranslateTo(snapshot, SpanTrackingMode.EdgeInclusive);
                var path = entry.Document?.FilePath ?? "";
                var identity = SessionRecoveryDocumentIdentity.Classify(path, File.Exists, entry.Document != null, path.Length > 0);
                // TabOrder is the count before adding, so live tabs get 0, 1, 2 in registration
                // order even when skipped entries sat between them. A view without a document
                // counts as dirty, and a tab counts as file-backed only when its path is rooted
                // and exists.
                captures.Add(new SsmsSessionRecoveryTabCapture
                {
                    RecoveryTabId = entry.Id,
                    TabOrder = captures.Count,
                    SqlText = snapshot.GetText(),
                    IsFileBacked = Path.IsPathRooted(path) && File.Exists(path),
                    FilePath = path,
                    IsDirty = entry.Document?.IsDirty ?? true,
                    CaretPosition = entry.View.Caret.Position.BufferPosition.TranslateTo(snapshot, PointTrackingMode.Positive).Position,
                    SelectionStart = selection.Start.Position,
                    SelectionLength = selection.Length,
                    ServerName = entry.ServerName,
                    DatabaseName = entry.DatabaseName,
                    HasDocumentName = identity.HasDocumentName,
                    HasMoniker = identity.HasMoniker,
                    MonikerClass = identity.MonikerClass,
                });
            }
            // For example, 5 registered entries with one closed and one non-SQL leave 3 live; if 1
            // of them was restored, the trace gets 3 live, 5 registered, 1 restored, 2 new and 3
            // captures.
            var restored = live.Count(item => item.Restored);
            SessionRecoveryTrace.LivePopulationObserved(live.Length, registered, restored, live.Length - restored, captures.Count);
            return captures;
        }

        private Entry Find(IWpfTextView view) => entries.FirstOrDefault(item => ReferenceEquals(item.View, view));

        private Entry Add(IWpfTextView view, ITextDocument document, bool restored)
        {
            if (view == null || view.IsClosed)
            {
                return null;
            }
            // The connection is read at registration, so a new entry takes the server and database
            // of the window active at that moment.
            var entry = new Entry(this, view, document) { Restored = restored };
            entries.Add(entry);
            entry.RefreshConnection();
            return entry;
        }

        private void Remove(Entry entry)
        {
            entries.Remove(entry);
            entry.Detach();
        }

        private void Raise(SessionRecoveryCaptureReason reason) => StateChanged?.Invoke(reason);

        private sealed class Entry
        {
            private readonly SsmsSessionRecoveryViewRegistry owner;

            internal Entry(SsmsSessionRecoveryViewRegistry owner, IWpfTextView view, ITextDocument document)
            {
                this.owner = owner;
                View = view;
                Document = document;
                view.TextBuffer.Changed += OnChanged;
                view.GotAggregateFocus += OnFocused;
                view.Closed += OnClosed;
                if (document != null)
                {
                    document.FileActionOccurred += OnFileAction;
                }
            }

            /// <summary>
            /// A fresh GUID in N format (32 hex digits, no hyphens) per entry, so a view registered
            /// again after pruning gets a new id.
            /// </summary>
            internal string Id { get; } = Guid.NewGuid().ToString("N");
            internal IWpfTextView View { get; }
            internal ITextDocument Document { get; }
            internal bool Restored { get; set; }
            internal string ServerName { get; private set; } = "";
            internal string DatabaseName { get; private set; } = "";

            /// <summary>Reads the active window's connection; true when it differs from the last one seen.</summary>
            internal bool RefreshConnection()
            {
                var context = SsmsConnectionContextBridge.TryCaptureActiveContext();
                // No active context reads as an empty server and database, which counts as a
                // change when the last values seen were not empty.
                var server = context?.Server ?? "";
                var database = context?.DatabaseName ?? "";
                if (server == ServerName && database == DatabaseName)
                {
                    return false;
                }
                ServerName = server;
                DatabaseName = database;
                return true;
            }

            internal void Detach()
            {
                View.TextBuffer.Changed -= OnChanged;
                View.GotAggregateFocus -= OnFocused;
                View.Closed -= OnClosed;
                if (Document != null)
                {
                    Document.FileActionOccurred -= OnFileAction;
                }
            }

            private void OnChanged(object sender, TextContentChangedEventArgs args)
                => owner.Raise(SessionRecoveryCaptureReason.TextChanged);

            private void OnFocused(object sender, EventArgs args)
            {
                if (RefreshConnection())
                {
                    owner.Raise(SessionRecoveryCaptureReason.ConnectionContext);
                }
            }

            private void OnFileAction(object sender, TextDocumentFileActionEventArgs args)
            {
                // Either flag is enough: a save to disk or a rename raises Save.
                if ((args.FileActionType & (FileActionTypes.ContentSavedToDisk | FileActionTypes.DocumentRenamed)) != 0)
                {
                    owner.Raise(SessionRecoveryCaptureReason.Save);
                }
            }

            private void OnClosed(object sender, EventArgs args)
            {
                // The entry is removed and its handlers detached before NormalTabClose is raised,
                // so a capture started by that event no longer sees this view.
                owner.Remove(this);
                owner.Raise(SessionRecoveryCaptureReason.NormalTabClose);
            }
        }
    }
}
