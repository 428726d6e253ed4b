/*
 * Fetches an object's CREATE script in the background when an alter suggestion needs its
 * definition, then replaces text in the editor buffer with a module edit built from that script,
 * as one undoable step on the UI thread. TryBegin checks its inputs, cancels any earlier fetch and
 * starts a fire-and-forget task, so at most one fetch is tracked in activeOperation at a time.
 * After the script arrives, the task returns without a message if the view closed, the buffer
 * changed, the caret moved or the request's editor context stamp is no longer accepted. Load,
 * validation and apply failures are reported through notify, and closing the view cancels the
 * pending fetch.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using SytaFen.Core.Alteration;
using SytaFen.Core.Completion;
using SytaFen.Core.Localization;
using SytaFen.Core.Metadata;
using SytaFen.SsmsExtension.Navigation;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SytaFen.SsmsExtension
{
    internal sealed class AlterAssistantCommitCoordinator : IAlterAssistantCommitCoordinator
    {
        /// <summary>
        /// Upper bound for one fetch: the linked token cancels after 15 seconds even when no newer
        /// request or view close arrives.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

        private readonly ITextView textView;
        private readonly ITextUndoHistoryRegistry undoHistoryRegistry;
        private readonly IObjectDefinitionScriptSource scriptSource;
        private readonly Action<string> notify;
        /// <summary>
        /// Token source of the fetch started last. TryBegin and OnTextViewClosed replace or clear
        /// it, and the task's finally clears it only while it still holds that task's own instance.
        /// </summary>
        private CancellationTokenSource activeOperation;

        internal AlterAssistantCommitCoordinator(
            ITextView textView,
            ITextUndoHistoryRegistry undoHistoryRegistry,
            IObjectDefinitionScriptSource scriptSource = null,
            Action<string> notify = null)
        {
            this.textView = textView ?? throw new ArgumentNullException("textView");
            this.undoHistoryRegistry = undoHistoryRegistry
                ?? throw new ArgumentNullException("undoHistoryRegistry");
            // Without an injected notify, messages go to a warning message box through
            // ShowUnavailable.
            this.scriptSource = scriptSource ?? new SsmsObjectDefinitionScriptSource();
            this.notify = notify ?? ShowUnavailable;
            // Lets a view close cancel in-flight work. The handler removes this subscription
            // itself.
            textView.Closed += OnTextViewClosed;
        }

        public bool TryBegin(
            ITextBuffer buffer,
            ITextSnapshot sourceSnapshot,
            int caretPosition,
            MetadataConnectionRequest request,
            AlterAssistantSuggestion suggestion)
        {
            ThreadHelper.ThrowIfNotOnUIThread("TryBegin");
            // Returns false and starts nothing unless the suggestion needs its definition and has
            // a target, the view is open, the snapshot is the buffer's current one, and the caret
            // lies in 0..Length. Length itself is allowed, so a caret at the end of the text is
            // accepted.
            if (buffer == null || sourceSnapshot == null || request == null || suggestion == null
                || !suggestion.RequiresDefinitionAcquisition || suggestion.Target == null
                || textView.IsClosed || sourceSnapshot != buffer.CurrentSnapshot
                || caretPosition < 0 || caretPosition > sourceSnapshot.Length)
            {
                return false;
            }

            // Supersedes any earlier request. That task's finally then sees a different
            // activeOperation and neither clears the field nor disposes the new source.
            activeOperation?.Cancel();
            activeOperation?.Dispose();
            activeOperation = new CancellationTokenSource();
            // Captured so the lambda compares against this run's source, even after the field has
            // been replaced.
            var operation = activeOperation;
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                // The linked token cancels on supersession, on view close or on the 15-second
                // timeout, whichever comes first.
                using (var timeout = new CancellationTokenSource(Timeout))
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(
                    operation.Token, timeout.Token))
                {
                    try
                    {
                        ObjectDefinitionScriptResult result =
                            await scriptSource.GetCreateScriptAsync(
                                request, suggestion.Target, linked.Token).ConfigureAwait(false);
                        // A source that returns after cancellation is still stopped here, and the
                        // throw ends up in the silent OperationCanceledException handler.
                        linked.Token.ThrowIfCancellationRequested();
                        if (result == null || !result.IsAvailable)
                        {
                            // notify may show a message box, so it runs on the main thread.
                            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(linked.Token);
                            notify(UiText.Get("Alter.LoadFailed"));
                            return;
                        }

                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(linked.Token);
                        // Rechecks the state after the await, returning with no message on a
                        // mismatch. Any edit since TryBegin changes CurrentSnapshot, and the caret
                        // mapped into the buffer must still be at exactly the original position.
                        if (textView.IsClosed || sourceSnapshot != buffer.CurrentSnapshot
                            || !TryReadCaret(buffer, out int currentCaret)
                            || currentCaret != caretPosition
                            || !Metadata.SsmsMetadataRuntime.EditorContexts.TryAcceptCurrent(
                                request.ContextStamp, out _))
                        {
                            return;
                        }

                        CompletionEdit edit;
                        // The edit is computed from the text as it was at TryBegin, which still
                        // matches the buffer because of the snapshot check above. A result the
                        // service rejects is reported as a validation failure.
                        if (!AlterAssistantService.TryCreateModuleEdit(
                            sourceSnapshot.GetText(), caretPosition, suggestion.Target,
                            result.Script, out edit))
                        {
                            notify(UiText.Get("Alter.ValidationFailed"));
                            return;
                        }

                        // The replacement is wrapped in one undo transaction with a localized
                        // title. If the buffer changed in the meantime, Replace fails or Apply
                        // returns null, the transaction is cancelled and nothing is reported.
                        using (var transaction = undoHistoryRegistry.RegisterHistory(buffer)
                            .CreateTransaction(UiText.Get("Alter.UndoTitle")))
                        using (var textEdit = buffer.CreateEdit())
                        {
                            if (sourceSnapshot != buffer.CurrentSnapshot
                                || !textEdit.Replace(edit.Start, edit.Length, edit.InsertText)
                                || textEdit.Apply() == null)
                            {
                                transaction.Cancel();
                                return;
                            }
                            transaction.Complete();
                        }

                        // The caret moves only when the view's top buffer is the edited buffer,
                        // and it lands after the inserted text. For example, Start 10 with 200
                        // inserted characters puts it at 210.
                        if (textView.TextBuffer == buffer)
                        {
                            textView.Caret.MoveTo(new SnapshotPoint(
                                buffer.CurrentSnapshot, edit.Start + edit.InsertText.Length));
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        // Unexpected failures are logged and then reported if the view is still
                        // open. A failure while reporting is logged as well, so nothing escapes
                        // the fire-and-forget task.
                        ExtensionLog.Record("alter-assistant-commit", ex);
                        try
                        {
                            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                            if (!textView.IsClosed)
                            {
                                notify(UiText.Get("Alter.ApplyFailed"));
                            }
                        }
                        catch (Exception notificationFailure)
                        {
                            ExtensionLog.Record("alter-assistant-notification", notificationFailure);
                        }
                    }
                    finally
                    {
                        // Only a run that is still current clears the field and disposes its
                        // source. A superseded source was already disposed by TryBegin or
                        // OnTextViewClosed.
                        if (ReferenceEquals(activeOperation, operation))
                        {
                            activeOperation = null;
                            operation.Dispose();
                        }
                    }
                }
            }).FileAndForget("SytaFen/AlterAssistant");
            // True means a background attempt was started, not that the edit was applied.
            return true;
        }

        /// <summary>
        /// Maps the view's caret into buffer. If the caret is already in that buffer, it is
        /// translated to the current snapshot; otherwise it is mapped down through the buffer
        /// graph. Returns false with -1 when no mapping exists.
        /// </summary>
        private bool TryReadCaret(ITextBuffer buffer, out int position)
        {
            SnapshotPoint point = textView.Caret.Position.BufferPosition;
            SnapshotPoint? mapped = point.Snapshot.TextBuffer == buffer
                ? point.TranslateTo(buffer.CurrentSnapshot, PointTrackingMode.Positive)
                : textView.BufferGraph.MapDownToBuffer(
                    point, PointTrackingMode.Positive, buffer, PositionAffinity.Successor);
            position = mapped?.Position ?? -1;
            return mapped.HasValue;
        }

        private void OnTextViewClosed(object sender, EventArgs eventArgs)
        {
            // Unsubscribes first, then cancels and drops the pending fetch. The task sees the
            // cancellation through its linked token.
            textView.Closed -= OnTextViewClosed;
            activeOperation?.Cancel();
            activeOperation?.Dispose();
            activeOperation = null;
        }

        /// <summary>
        /// Default notify. Failures to show the box are logged instead of thrown.
        /// </summary>
        private static void ShowUnavailable(string message)
        {
            try
            {
                VsShellUtilities.ShowMessageBox(
                    ServiceProvider.GlobalProvider, message, "SytaFen",
                    Microsoft.VisualStudio.Shell.Interop.OLEMSGICON.OLEMSGICON_WARNING,
                    Microsoft.VisualStudio.Shell.Interop.OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    Microsoft.VisualStudio.Shell.Interop.OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
            catch (Exception ex)
            {
                ExtensionLog.Record("alter-assistant-message", ex);
            }
        }
    }
}
