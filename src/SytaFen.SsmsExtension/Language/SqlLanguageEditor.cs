/*
 * Keeps T-SQL language feedback for one WPF text view. Focus changes, caret moves and buffer edits
 * start a debounced analysis that computes the signature under the caret and the code issues,
 * raises Changed, and then opens, refreshes or dismisses signature help. Typing one token
 * character, '(' or ',' can also open completion, after a background check confirms that a
 * completion session can start. Ctrl+Space and Ctrl+Shift+Space invoke completion or signature
 * help directly, and hovering triggers quick info, whose content comes from QuickInfoAsync. A
 * background result is applied only if the snapshot, caret and focus still match, and where
 * checked the captured connection context too; SqlSignatureSource finds the editor in the view's
 * property bag and hands its prepared signature to the help session.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Utilities;
using SytaFen.Core.Completion;
using SytaFen.Core.Context;
using SytaFen.Core.Language;
using SytaFen.Core.Metadata;
using SytaFen.SsmsExtension.Metadata;
#pragma warning disable VSTHRD100, VSTHRD110, VSTHRD200 // No document or synchronization framework available; editor event handlers.

namespace SytaFen.SsmsExtension.Language {
    /// <summary>Owns transient language interactions and notifies composition of the current analysis.</summary>
    internal sealed class SqlLanguageEditor : IDisposable {
        private readonly IWpfTextView view;
        private readonly ISignatureHelpBroker? signatures;
        private readonly IAsyncQuickInfoBroker? quickInfo;
        private readonly IAsyncCompletionBroker? completion;
        private readonly ITextUndoHistoryRegistry? undoHistory;
        /// <summary>
        /// Cancellation source of the newest debounced analysis. Schedule cancels it before
        /// starting another run, so only the latest run can publish its results.
        /// </summary>
        private CancellationTokenSource? pending;
        /// <summary>
        /// Cancellation source of the newest hover-triggered quick info request. Each hover cancels
        /// the previous request in the same way as the analysis.
        /// </summary>
        private CancellationTokenSource? hoverPending;
        private ISignatureHelpSession? signatureSession;
        /// <summary>
        /// The snapshot, and with analyzedCaret the caret, that the published Signature was
        /// computed for. SignatureCurrent compares both against the live view.
        /// </summary>
        private ITextSnapshot? analyzed;
        private int analyzedCaret;
        internal SqlSignatureInfo? Signature { get; private set; }
        internal SqlEditorSignature? EditorSignature { get; private set; }
        internal ITextSnapshot? IssueSnapshot { get; private set; }
        /// <summary>
        /// Connection context captured for the published analysis. It is compared with the active
        /// context before the signature counts as current.
        /// </summary>
        private ConnectionContextInfo? connection;
        /// <summary>
        /// Must run on the UI thread. It subscribes to the view events that Dispose later removes,
        /// then schedules a first analysis, which only starts if the view has focus.
        /// </summary>
        internal SqlLanguageEditor(IWpfTextView view, ISignatureHelpBroker? signatures, IAsyncQuickInfoBroker? quickInfo, IAsyncCompletionBroker? completion, ITextUndoHistoryRegistry? undoHistory) {
            ThreadHelper.ThrowIfNotOnUIThread();
            this.view = view;
            this.signatures = signatures;
            this.quickInfo = quickInfo;
            this.completion = completion;
            this.undoHistory = undoHistory;
            view.TextBuffer.Changed += BufferChanged;
            view.Caret.PositionChanged += CaretChanged;
            view.GotAggregateFocus += Focused;
            view.MouseHover += Hover;
            view.VisualElement.PreviewKeyDown += KeyDown;
            view.Closed += Closed;
            Schedule();
        }

        private void Focused(object sender, EventArgs args) {
            ThreadHelper.ThrowIfNotOnUIThread();
            Schedule();
        }

        private void CaretChanged(object sender, CaretPositionChangedEventArgs args) {
            ThreadHelper.ThrowIfNotOnUIThread();
            Schedule();
        }

        private void BufferChanged(object sender, TextContentChangedEventArgs args) {
            ThreadHelper.ThrowIfNotOnUIThread();
            Schedule();
            // Only an insertion of exactly one character with nothing removed can open completion
            // automatically. Pastes, deletions and replacements have already rescheduled analysis
            // above and stop here.
            if (args.Changes.Count != 1 || args.Changes[0].OldLength != 0 || args.Changes[0].NewLength != 1) return;
            ITextUndoHistory? history;
            // Without an undo history no completion opens. A missing completion broker counts as
            // an active session (?? true), so CanOpen also refuses in that case.
            if (undoHistory == null || !undoHistory.TryGetHistory(view.TextBuffer, out history) || !SqlIndependentCompletionPolicy.CanOpen(
                args.Changes[0].OldLength, args.Changes[0].NewLength, history.State, history.CurrentTransaction?.Description,
                view.HasAggregateFocus, completion?.IsCompletionActive(view) ?? true)) return;

            ITextChange change = args.Changes[0];
            char character = change.NewText[0];
            // Only token characters, '(' and ',' can trigger completion; any other typed character
            // returns here.
            if (!CompletionTokenLocator.IsTokenCharacter(character) && character != '(' && character != ',') return;
            ITextSnapshot expected = args.After;
            int position = change.NewEnd;
            CompletionOptions options = CompletionOptionsStore.Current;
            // The guard is built before the background probe and evaluated after it. A context
            // change in between therefore suppresses opening.
            Func<bool> contextCurrent = PostEditCompletionCoordinator.CaptureContextGuard(
                view, SsmsConnectionContextBridge.TryCaptureActiveContext, SsmsMetadataRuntime.EditorContexts,
                SsmsTextViewMetadataContext.GetTabId(view));
            ThreadHelper.JoinableTaskFactory.RunAsync(async () => {
                try {
                    // The probe parses the whole text off the UI thread. Only whether a session
                    // could start is used; the session state itself is discarded.
                    bool started = await Task.Run(() => {
                        CompletionSessionState? session;
                        return CompletionSessionState.TryStart(expected.GetText(), expected.Version.VersionNumber, position, out session,
                            options);
                    });
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    // Re-checks on the UI thread: typing or caret movement during the probe, a
                    // context change, a missing broker or an already active session all cancel the
                    // opening.
                    if (!started || !Current(expected, position) || !contextCurrent() || completion == null
                        || completion.IsCompletionActive(view)) return;
                    new SsmsCompletionBrokerAdapter(completion).TryOpen(view, args.Before, new SnapshotPoint(expected, position), character);
                } catch (Exception exception) {
                    ExtensionLog.Record("language-completion-open", exception);
                }
            });
        }

        private void KeyDown(object sender, KeyEventArgs args) {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Accepts only Ctrl+Space or Ctrl+Shift+Space; any other modifier combination is
            // ignored. Handled is set only when the invocation succeeds, so otherwise the key
            // passes on.
            if (args.Key != Key.Space || (Keyboard.Modifiers != ModifierKeys.Control && Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Shift))) return;
            args.Handled = InvokeExplicit((Keyboard.Modifiers & ModifierKeys.Shift) != 0);
        }

        /// <summary>
        /// For signature help it only schedules an analysis and reports whether a broker exists;
        /// help opens later if the analysis finds a signature. For completion, Capture first
        /// refreshes the tab's editor context at the caret, and the method returns true unless the
        /// adapter reports Unsupported.
        /// </summary>
        internal bool InvokeExplicit(bool signature) {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (view.IsClosed || !view.HasAggregateFocus) return false;
            if (signature) {
                Schedule();
                return signatures != null;
            }
            if (completion == null) return false;
            CaretPosition caret = view.Caret.Position;
            SnapshotPoint position = caret.BufferPosition;
            ConnectionContextInfo? explicitContext;
            Capture(position.Snapshot, position.Position, out explicitContext);
            return new SsmsCompletionBrokerAdapter(completion).TryInvoke(view, position.Snapshot, position) !=
                NativeCompletionTriggerResult.Unsupported;
        }

        /// <summary>
        /// Compares snapshots by reference, so any edit, which creates a new snapshot, makes
        /// earlier work stale. The caret must match exactly.
        /// </summary>
        private bool Current(ITextSnapshot snapshot, int caret) {
            return !view.IsClosed && view.HasAggregateFocus
                && ReferenceEquals(view.TextBuffer.CurrentSnapshot, snapshot) && view.Caret.Position.BufferPosition.Position == caret;
        }

        /// <summary>
        /// Records the active connection context, or Unavailable when none is captured, for this
        /// tab at the snapshot version and caret. It returns the compatible metadata snapshot
        /// narrowed to that stamp, or null when none exists.
        /// </summary>
        private MetadataSnapshot? Capture(ITextSnapshot snapshot, int caret, out ConnectionContextInfo? captured) {
            ThreadHelper.ThrowIfNotOnUIThread();
            captured = SsmsConnectionContextBridge.TryCaptureActiveContext();
            var stamp = SsmsMetadataRuntime.EditorContexts.Refresh(SsmsTextViewMetadataContext.GetTabId(view), snapshot.Version.VersionNumber, caret,
                captured ?? ConnectionContextInfo.Unavailable()).Stamp;
            MetadataSnapshot? metadata;
            SsmsMetadataRuntime.Snapshots.TryGetCompatible(stamp, out metadata);
            return metadata?.ForCompatibleContext(stamp);
        }

        /// <summary>
        /// Debounces analysis. Each call cancels the previous run, so a burst of events produces
        /// one analysis of the latest state after 300 ms of quiet, and a closed or unfocused view
        /// only cancels.
        /// </summary>
        private void Schedule() {
            pending?.Cancel();
            if (view.IsClosed || !view.HasAggregateFocus) return;
            var cancellation = new CancellationTokenSource();
            pending = cancellation;
            ITextSnapshot snapshot = view.TextBuffer.CurrentSnapshot;
            int caret = view.Caret.Position.BufferPosition.Position;
            ThreadHelper.JoinableTaskFactory.RunAsync(async () => {
                try {
                    // Cancellation during the delay or the main-thread switches throws
                    // OperationCanceledException, which the catch below swallows.
                    await Task.Delay(300, cancellation.Token);
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellation.Token);
                    if (!Current(snapshot, caret)) return;
                    ConnectionContextInfo? captured;
                    MetadataSnapshot? metadata = Capture(snapshot, caret, out captured);
                    // When issues were already computed for this exact snapshot, as after a caret
                    // move only, the stored Issues are reused instead of inspecting the text
                    // again.
                    bool sameDocument = ReferenceEquals(IssueSnapshot, snapshot);
                    var result = await Task.Run(async () => {
                        string text = snapshot.GetText();
                        // Without metadata, neither object details nor procedure signatures are
                        // passed, so analysis uses the text alone.
                        MetadataSnapshot? enriched = await SqlLanguageMetadata.EnrichAsync(
                            text, caret, metadata, metadata == null ? null : SsmsMetadataRuntime.ObjectDetails,
                            cancellation.Token).ConfigureAwait(false);
                        return Tuple.Create(SqlInspectionService.Signature(
                            text, caret, enriched, metadata == null ? null : SsmsMetadataRuntime.ProcedureSignatures),
                            sameDocument ? Issues : SqlInspectionService.Inspect(text));
                    }, cancellation.Token);
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellation.Token);
                    // A connection change during the background work discards the result, just
                    // like an edit, caret move or lost focus.
                    if (!Current(snapshot, caret) || !Equals(captured, SsmsConnectionContextBridge.TryCaptureActiveContext())) return;
                    analyzed = snapshot;
                    analyzedCaret = caret;
                    connection = captured;
                    Signature = result.Item1;
                    IssueSnapshot = snapshot;
                    Issues = result.Item2;
                    // Raised after every applied analysis, even when the signature and issues did
                    // not change.
                    Changed?.Invoke(this, EventArgs.Empty);
                    if (Signature == null) {
                        signatureSession?.Dismiss();
                        signatureSession = null;
                        EditorSignature = null;
                    } else if (signatures != null) {
                        // Update reports whether the existing signature absorbed the new info.
                        // Otherwise a new one spans from Signature.Start to the caret; with Start
                        // 10 and caret 15 the span has length 5, and EdgeInclusive lets it grow as
                        // text is typed at either end.
                        bool updated = EditorSignature?.Update(Signature) == true;
                        if (!updated) EditorSignature = new SqlEditorSignature(Signature, snapshot.CreateTrackingSpan(
                            Signature.Start, caret - Signature.Start, SpanTrackingMode.EdgeInclusive));
                        // A live session only needs Recalculate when its signature object was
                        // replaced. A new session is triggered only when no other signature help
                        // is active in the view.
                        if (signatureSession != null && !signatureSession.IsDismissed) { if (!updated) signatureSession.Recalculate(); }
                        else if (!signatures.IsSignatureHelpActive(view)) signatureSession = signatures.TriggerSignatureHelp(view);
                    }
                } catch (OperationCanceledException) {
                } catch (Exception exception) {
                    ExtensionLog.Record("language-analysis", exception);
                } finally {
                    // A newer Schedule call may already have replaced pending, so only this run's
                    // own source is cleared.
                    if (ReferenceEquals(pending, cancellation)) pending = null;
                    cancellation.Dispose();
                }
            });
        }

        /// <summary>
        /// True only while the published signature still matches the view's snapshot, caret, focus
        /// and active connection context.
        /// </summary>
        internal bool SignatureCurrent {
            get {
                ThreadHelper.ThrowIfNotOnUIThread();
                return Signature != null && analyzed != null && Current(analyzed, analyzedCaret)
                    && Equals(connection, SsmsConnectionContextBridge.TryCaptureActiveContext());
            }
        }

        /// <summary>
        /// Each hover cancels the previous request. Quick info is triggered only if no session is
        /// already active, using a mouse-tracking session at the hover point.
        /// </summary>
        private void Hover(object sender, MouseHoverEventArgs args) {
            ThreadHelper.ThrowIfNotOnUIThread();
            hoverPending?.Cancel();
            if (quickInfo == null || view.IsClosed || !view.HasAggregateFocus) return;
            var cancellation = new CancellationTokenSource();
            hoverPending = cancellation;
            ITextSnapshot snapshot = view.TextSnapshot;
            int position = args.Position;
            ThreadHelper.JoinableTaskFactory.RunAsync(async () => {
                try {
                    if (!quickInfo.IsQuickInfoActive(view)) await quickInfo.TriggerQuickInfoAsync(view, snapshot.CreateTrackingPoint(position, PointTrackingMode.Negative), QuickInfoSessionOptions.TrackMouse, cancellation.Token);
                } catch (OperationCanceledException) {
                } catch (Exception exception) {
                    ExtensionLog.Record("language-quick-info", exception);
                } finally {
                    if (ReferenceEquals(hoverPending, cancellation)) hoverPending = null;
                    cancellation.Dispose();
                }
            });
        }

        /// <summary>
        /// The currency check and Capture use the caret, while the analysis uses the hover
        /// position. It returns null if anything moved, the context changed, the text is empty or
        /// no token covers the position.
        /// </summary>
        internal async Task<QuickInfoItem?> QuickInfoAsync(ITextSnapshot snapshot, int position, CancellationToken cancellation) {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellation);
            int caret = view.Caret.Position.BufferPosition.Position;
            if (!Current(snapshot, caret)) return null;
            ConnectionContextInfo? captured;
            MetadataSnapshot? metadata = Capture(snapshot, caret, out captured);
            var result = await Task.Run(async () => {
                string text = snapshot.GetText();
                MetadataSnapshot? enriched = await SqlLanguageMetadata.EnrichAsync(text, position, metadata,
                    metadata == null ? null : SsmsMetadataRuntime.ObjectDetails, cancellation).ConfigureAwait(false);
                IReadOnlyList<TSqlParserToken> tokens = SqlLanguageTokens.Read(text);
                // A token covers the position when Offset <= position < Offset + length; a token
                // "name" at offset 5 covers positions 5 to 8.
                TSqlParserToken? token = tokens.FirstOrDefault(item => item.Offset <= position && item.Offset + item.Text.Length > position);
                return Tuple.Create(SqlInspectionService.QuickInfo(text, position, enriched), token);
            }, cancellation);
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellation);
            if (!Current(snapshot, caret) || !Equals(captured, SsmsConnectionContextBridge.TryCaptureActiveContext()) || string.IsNullOrEmpty(result.Item1) || result.Item2 == null) return null;
            // The applicable span is exactly the hovered token. EdgeExclusive keeps text typed at
            // its edges outside the span.
            return new QuickInfoItem(snapshot.CreateTrackingSpan(result.Item2.Offset, result.Item2.Text.Length, SpanTrackingMode.EdgeExclusive), result.Item1);
        }

        private void Closed(object sender, EventArgs args) { Dispose(); }

        /// <summary>
        /// Called on view close. It cancels both pending operations, dismisses signature help and
        /// removes every subscription the constructor added; the cancellation sources are disposed
        /// by their own tasks.
        /// </summary>
        public void Dispose() {
            pending?.Cancel();
            hoverPending?.Cancel();
            signatureSession?.Dismiss();
            view.TextBuffer.Changed -= BufferChanged;
            view.Caret.PositionChanged -= CaretChanged;
            view.GotAggregateFocus -= Focused;
            view.MouseHover -= Hover;
            view.VisualElement.PreviewKeyDown -= KeyDown;
            view.Closed -= Closed;
        }
        internal event EventHandler? Changed;
        /// <summary>
        /// Starts empty, so readers see an empty list before the first analysis completes.
        /// </summary>
        internal IReadOnlyList<SqlCodeIssue> Issues { get; private set; } = Array.Empty<SqlCodeIssue>();
    }

    internal static class SqlIndependentCompletionPolicy {
        /// <summary>
        /// Every condition must hold: exactly one inserted and none removed, an idle undo history,
        /// focus, and no active session. A current undo transaction whose description starts with
        /// "SytaFen", ignoring case, blocks opening; a null description counts as empty.
        /// </summary>
        internal static bool CanOpen(int removed, int inserted, TextUndoHistoryState undoState, string? transaction, bool focused, bool sessionActive) {
            return removed == 0 && inserted == 1 && undoState == TextUndoHistoryState.Idle
                && !(transaction ?? "").StartsWith("SytaFen", StringComparison.OrdinalIgnoreCase)
                && focused && !sessionActive;
        }
    }

    /// <summary>Connects transient help sessions to the editor owner's composed signature presentation.</summary>
    [Export(typeof(ISignatureHelpSourceProvider))]
    [Name("SytaFen Signature Help")]
    [ContentType("text")]
    internal sealed class SqlSignatureProvider : ISignatureHelpSourceProvider {
        /// <summary>
        /// Each buffer gets its own source, which finds the editor through the session's text view.
        /// </summary>
        public ISignatureHelpSource TryCreateSignatureHelpSource(ITextBuffer buffer) => new SqlSignatureSource(buffer);
    }

    internal sealed class SqlSignatureSource : ISignatureHelpSource {
        private readonly ITextBuffer buffer;
        internal SqlSignatureSource(ITextBuffer buffer) { this.buffer = buffer; }
        /// <summary>
        /// Adds the editor's prepared signature only when SignatureCurrent holds, Start is
        /// non-negative and at or before the caret, and the caret lies within the buffer. Otherwise
        /// the session gets nothing from this source.
        /// </summary>
        public void AugmentSignatureHelpSession(ISignatureHelpSession session, IList<ISignature> signatures) {
            ThreadHelper.ThrowIfNotOnUIThread();
            SqlLanguageEditor? editor;
            if (!session.TextView.Properties.TryGetProperty(typeof(SqlLanguageEditor), out editor) || !editor.SignatureCurrent) return;
            SqlSignatureInfo signature = editor.Signature!;
            int caret = session.TextView.Caret.Position.BufferPosition.Position;
            if (signature.Start < 0 || caret > buffer.CurrentSnapshot.Length || signature.Start > caret) return;
            if (editor.EditorSignature != null) signatures.Add(editor.EditorSignature);
        }
        /// <summary>
        /// Picks the first signature from this source. When the session holds none, null is
        /// returned despite the non-null return type.
        /// </summary>
        public ISignature GetBestMatch(ISignatureHelpSession session) => session.Signatures.OfType<SqlEditorSignature>().FirstOrDefault()!;
        public void Dispose() { }
    }
}
