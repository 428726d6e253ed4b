/*
 * Defers opening completion at a given caret until a scheduled callback runs, and opens it then
 * only if nothing has changed. TryQueue validates the buffer, snapshot and caret, captures an
 * optional context guard at queue time and passes a callback to the injected schedule delegate.
 * When it runs, TryOpenOnUiThread rechecks view state, focus, snapshot, guard and caret, and then
 * asks the broker to open completion. Exceptions in either stage are logged and swallowed.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System;

namespace SytaFen.SsmsExtension
{
    internal sealed class AlterCategoryCompletionHandoff : IAlterCategoryCompletionHandoff
    {
        private readonly ITextView textView;
        private readonly INativeCompletionBrokerAdapter broker;
        private readonly Action<Action> schedule;
        /// <summary>
        /// Factory called at queue time. The predicate it returns is evaluated later to tell
        /// whether the context is still current; when no factory is given, every check passes.
        /// </summary>
        private readonly Func<Func<bool>> captureContextGuard;

        internal AlterCategoryCompletionHandoff(
            ITextView textView,
            INativeCompletionBrokerAdapter broker,
            Action<Action> schedule,
            Func<Func<bool>> captureContextGuard = null)
        {
            this.textView = textView ?? throw new ArgumentNullException("textView");
            this.broker = broker ?? throw new ArgumentNullException("broker");
            this.schedule = schedule ?? throw new ArgumentNullException("schedule");
            this.captureContextGuard = captureContextGuard;
        }

        public bool TryQueue(ITextBuffer buffer, ITextSnapshot sourceSnapshot, int caretPosition)
        {
            // The snapshot must belong to buffer and be its current one, and the caret must lie in
            // 0..Length. Otherwise false is returned and nothing is queued.
            if (buffer == null || sourceSnapshot == null
                || sourceSnapshot.TextBuffer != buffer
                || sourceSnapshot != buffer.CurrentSnapshot
                || caretPosition < 0 || caretPosition > sourceSnapshot.Length)
            {
                return false;
            }
            try
            {
                // The guard is taken now, so the later check compares against the context as it
                // was when queuing.
                Func<bool> contextCurrent = captureContextGuard?.Invoke() ?? (() => true);
                schedule(() => TryOpenOnUiThread(
                    buffer, sourceSnapshot, caretPosition, contextCurrent));
                return true;
            }
            catch (Exception ex)
            {
                ExtensionLog.Record("alter-category-completion-queue", ex);
                return false;
            }
        }

        private void TryOpenOnUiThread(
            ITextBuffer buffer,
            ITextSnapshot expectedSnapshot,
            int expectedCaretPosition,
            Func<bool> contextCurrent)
        {
            try
            {
                // Drops the request silently if the view closed or lost focus, the buffer was
                // edited after queuing, or the guard reports a changed context.
                if (textView.IsClosed || !textView.HasAggregateFocus
                    || expectedSnapshot != buffer.CurrentSnapshot
                    || !contextCurrent())
                {
                    return;
                }

                ITextSnapshot textViewSnapshot = textView.TextSnapshot;
                SnapshotPoint point = textView.Caret.Position.BufferPosition;
                // The caret must lie in the view's top buffer before it can be translated to the
                // view snapshot and mapped to the target buffer.
                if (textViewSnapshot == null || point.Snapshot.TextBuffer != textViewSnapshot.TextBuffer)
                {
                    return;
                }
                point = point.TranslateTo(textViewSnapshot, PointTrackingMode.Positive);
                SnapshotPoint? mapped = MapToBuffer(point, buffer);
                // The mapped caret must equal the queued position exactly. Any caret movement
                // cancels the reopen.
                if (!mapped.HasValue || mapped.Value.Position != expectedCaretPosition)
                {
                    return;
                }

                // Brokers that support explicit re-entry also receive the guard, while other
                // brokers get a plain invoke with the view snapshot.
                if (broker is IExplicitCompletionBrokerAdapter explicitBroker)
                {
                    explicitBroker.TryReenter(textView, point, contextCurrent);
                }
                else
                {
                    broker.TryInvoke(textView, textViewSnapshot, point);
                }
            }
            catch (Exception ex)
            {
                ExtensionLog.Record("alter-category-completion-trigger", ex);
            }
        }

        /// <summary>
        /// A point already in targetBuffer is translated to its current snapshot; otherwise it is
        /// mapped down through the view's buffer graph. The result is null when no mapping exists.
        /// </summary>
        private SnapshotPoint? MapToBuffer(SnapshotPoint point, ITextBuffer targetBuffer)
        {
            if (point.Snapshot.TextBuffer == targetBuffer)
            {
                return point.TranslateTo(targetBuffer.CurrentSnapshot, PointTrackingMode.Positive);
            }
            return textView.BufferGraph.MapDownToBuffer(
                point, PointTrackingMode.Positive,
                targetBuffer, PositionAffinity.Successor);
        }
    }
}
