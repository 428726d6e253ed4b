/*
 * Coordinates one completion re-open after each edit in an editor view, with at most one
 * coordinator per view. ObserveEdit starts a new input sequence and records the snapshots around
 * the edit. Queue stores the open callback and posts it through the injected scheduler. The posted
 * callback runs only if the sequence number, focus, snapshot, caret and context guards still
 * match. AcceptCasingSnapshot and RequestResync let one follow-up snapshot change per edit be
 * absorbed or rescheduled. Cancel bumps the sequence so every pending callback becomes stale, and
 * each step writes a PostEditDiagnostics record to the trace.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using SytaFen.Core.Context;

namespace SytaFen.SsmsExtension
{
    internal sealed class PostEditCompletionCoordinator
    {
        /// <summary>
        /// Holds one coordinator per view without keeping the view alive; the entry goes away when
        /// the view is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<ITextView, PostEditCompletionCoordinator> Instances =
            new ConditionalWeakTable<ITextView, PostEditCompletionCoordinator>();

        private readonly ITextView view;
        private readonly Action<Action> schedule;
        private readonly CompletionPipelineTrace trace;
        private readonly Func<Func<bool>> captureContextGuard;
        /// <summary>
        /// Input token. Every Cancel increments it, so a scheduled callback or Queue call carrying
        /// an older value does nothing.
        /// </summary>
        private long sequence;
        private ITextSnapshot before;
        private ITextSnapshot after;
        /// <summary>
        /// Snapshot the dispatch must still see as current. It starts equal to after and is
        /// replaced only by AcceptCasingSnapshot.
        /// </summary>
        private ITextSnapshot final;
        private int caret;
        private Action open;
        private Func<bool> contextCurrent;
        private Func<bool> featureCurrent;
        private bool queued, dispatched, resyncUsed, positive;
        private PostEditDiagnostics diagnostics = new PostEditDiagnostics();

        private PostEditCompletionCoordinator(
            ITextView view,
            Action<Action> schedule,
            CompletionPipelineTrace trace,
            Func<Func<bool>> captureContextGuard)
        {
            this.view = view;
            this.schedule = schedule;
            this.trace = trace;
            this.captureContextGuard = captureContextGuard;
            view.LostAggregateFocus += (_, __) => Cancel("focus-changed");
            view.Closed += (_, __) => Cancel("view-closed");
            // Cancels only while a dispatch is pending and the caret moved within the expected
            // snapshot. Moves caused by new text in another snapshot are left to ObserveEdit.
            view.Caret.PositionChanged += (_, args) =>
            {
                if (queued && args.NewPosition.BufferPosition.Snapshot == final
                    && args.NewPosition.BufferPosition.Position != caret)
                {
                    Cancel("caret-changed");
                }
            };
        }

        internal static PostEditCompletionCoordinator Attach(
            ITextView view, Action<Action> schedule, CompletionPipelineTrace trace,
            Func<Func<bool>> captureContextGuard)
        {
            // The first caller's scheduler, trace and guard win. Later Attach calls for the same
            // view return the existing coordinator unchanged.
            return Instances.GetValue(view, _ => new PostEditCompletionCoordinator(
                view, schedule, trace, captureContextGuard));
        }

        internal long ObserveEdit(ITextSnapshot previous, ITextSnapshot current, int position)
        {
            // Incrementing the sequence here makes the returned value the token the matching Queue
            // call must present.
            Cancel("superseded-input");
            before = previous; after = final = current; caret = position;
            resyncUsed = dispatched = false;
            diagnostics = new PostEditDiagnostics { InputSequence = sequence };
            return sequence;
        }

        internal void Queue(
            long inputSequence, Action callback, bool positiveContext,
            Func<bool> isFeatureCurrent)
        {
            // A cancel or newer edit since ObserveEdit changed the sequence, so this callback
            // belongs to a superseded input and is dropped.
            if (sequence != inputSequence) return;
            positive = positiveContext;
            open = callback;
            // With no guard factory supplied, the context check always passes.
            contextCurrent = captureContextGuard?.Invoke() ?? (() => true);
            featureCurrent = isFeatureCurrent;
            Schedule(inputSequence);
        }

        private void Schedule(long inputSequence)
        {
            queued = true;
            schedule(() =>
            {
                try
                {
                    if (sequence != inputSequence) return;
                    // Cleared before the checks, so a Cancel raised below records diagnostics only
                    // when a resync was required.
                    queued = false;
                    if (view.IsClosed || !view.HasAggregateFocus) { Cancel("view-inactive"); return; }
                    // The expected snapshot must still be the view buffer's current snapshot. Any
                    // further edit makes the stored caret position meaningless.
                    if (view.TextBuffer != final?.TextBuffer || final != view.TextBuffer.CurrentSnapshot)
                    { Cancel("unrelated-snapshot"); return; }
                    var position = view.Caret.Position.BufferPosition;
                    if (position.Snapshot != final || position.Position != caret)
                    { Cancel("caret-changed"); return; }
                    if (!contextCurrent()) { Cancel("context-changed"); return; }
                    // The feature check applies only to positive-context requests. Other queued
                    // callbacks skip it.
                    if (positive && !featureCurrent()) { Cancel("context-not-applicable"); return; }
                    dispatched = true;
                    // Marks the dispatch as executed only when a resync was required, leaving the
                    // flag false for ordinary dispatches.
                    diagnostics.DispatchExecuted = diagnostics.Required;
                    // Recorded before and after the callback, so the trace holds an entry even if
                    // open throws.
                    trace.RecordPostEdit(diagnostics);
                    open?.Invoke();
                    trace.RecordPostEdit(diagnostics);
                }
                catch (Exception error)
                {
                    Cancel("dispatch-failed");
                    ExtensionLog.Record("completion-post-edit", error);
                }
            });
        }

        internal void AcceptCasingSnapshot(ITextSnapshot source, ITextSnapshot current)
        {
            // Accepts only a follow-up to the post-edit snapshot with identical length. Positions,
            // including the stored caret, therefore keep their meaning. Setting resyncUsed blocks
            // a later Request for the same edit.
            if (source != after || current.Length != source.Length) return;
            final = current;
            diagnostics.Required = true;
            diagnostics.Reason = "keyword-casing";
            diagnostics.SourceSnapshot = source.Version.VersionNumber;
            diagnostics.CurrentSnapshot = current.Version.VersionNumber;
            diagnostics.DispatchRequested = diagnostics.DispatchExecuted = true;
            resyncUsed = true;
        }

        internal static void RequestResync(ITextView view, ITextSnapshot source, int sourceCaret,
            CompletionTriggerReason reason, Func<bool> sourceContextCurrent = null)
        {
            // Backspace and deletion triggers never cause a resync. Views without an attached
            // coordinator are ignored.
            if (reason == CompletionTriggerReason.Backspace || reason == CompletionTriggerReason.Deletion
                || !Instances.TryGetValue(view, out var coordinator)) return;
            coordinator.Request(source, sourceCaret, sourceContextCurrent);
        }

        private void Request(ITextSnapshot source, int sourceCaret, Func<bool> sourceContextCurrent)
        {
            // Runs at most once per edit, only while a positive callback is pending and the
            // expected snapshot is still current, and only for a source snapshot from this edit.
            if (!positive || open == null || resyncUsed
                || (source != before && source != after) || final != view.TextBuffer.CurrentSnapshot) return;
            var delta = after.Length - before.Length;
            // A source taken before the edit sees the caret shifted back by the length change. For
            // example, before length 10, after 11 and caret 5 give an expected source caret of 4.
            var expectedSourceCaret = source == before ? caret - delta : caret;
            if (sourceCaret != expectedSourceCaret) return;
            if (sourceContextCurrent != null && !sourceContextCurrent())
            { Cancel("source-context-changed"); return; }
            resyncUsed = true;
            diagnostics.Required = true;
            diagnostics.Reason = "snapshot-version-changed";
            diagnostics.SourceSnapshot = source.Version.VersionNumber;
            diagnostics.CurrentSnapshot = final.Version.VersionNumber;
            diagnostics.DispatchRequested = true;
            diagnostics.DispatchExecuted = dispatched;
            trace.RecordPostEdit(diagnostics);
            // Reschedules only when no dispatch is pending or already done. After a dispatch the
            // request is only recorded.
            if (!queued && !dispatched) Schedule(sequence);
        }

        internal void RecordStrategy(NativeCompletionTriggerResult result)
        {
            diagnostics.Strategy =
                result == NativeCompletionTriggerResult.Restarted ? "controlled-retrigger" :
                result == NativeCompletionTriggerResult.UpdatedUnowned
                || result == NativeCompletionTriggerResult.UpdatedSytaFenOwned ? "existing-update" :
                result == NativeCompletionTriggerResult.Opened ? "new-session" : "none";
            trace.RecordPostEdit(diagnostics);
        }

        internal bool IsContextCurrent() => open != null && (contextCurrent?.Invoke() ?? false);
        internal void Cancel(string reason)
        {
            // Invalidates any scheduled callback and any Queue call still holding the old
            // sequence. Diagnostics and the dispatched flag are kept until the next ObserveEdit.
            sequence++;
            if (queued || diagnostics.Required)
            {
                diagnostics.AbortedReason = reason;
                trace.RecordPostEdit(diagnostics);
            }
            open = null;
            queued = positive = false;
        }

        internal static Func<bool> CaptureContextGuard(
            ITextView view, Func<ConnectionContextInfo> readConnection,
            EditorContextRegistry registry, string tabId)
        {
            // Reads the connection and registry entry once at capture time. The returned guard
            // compares later reads against these values.
            var connection = readConnection();
            registry.TryGet(tabId, out var captured);
            // Passes only while the view is open and focused and the connection compares equal. If
            // a registry entry existed at capture, it must still exist with the same connection
            // and activation versions. With none captured, the registry part always passes.
            return () => !view.IsClosed && view.HasAggregateFocus
                && Equals(connection, readConnection())
                && (captured == null || registry.TryGet(tabId, out var current)
                    && current.Stamp.ConnectionVersion == captured.Stamp.ConnectionVersion
                    && current.Stamp.ActivationVersion == captured.Stamp.ActivationVersion);
        }
    }

    internal sealed class PostEditDiagnostics
    {
        internal long InputSequence;
        internal bool Required, DispatchRequested, DispatchExecuted;
        internal string Reason = "none", AbortedReason = "none", Strategy = "none";
        internal int? SourceSnapshot, CurrentSnapshot;
        /// <summary>
        /// The members are value types and strings, so the shallow clone is independent of later
        /// changes.
        /// </summary>
        internal PostEditDiagnostics Copy() => (PostEditDiagnostics)MemberwiseClone();
        public override string ToString() =>
            "resync-required=" + (Required ? "yes" : "no") +
            ", resync-reason=" + Reason + ", resync-input-sequence=" + InputSequence +
            ", resync-source-snapshot=" + (SourceSnapshot?.ToString() ?? "not-observed") +
            ", resync-current-snapshot=" + (CurrentSnapshot?.ToString() ?? "not-observed") +
            ", resync-dispatch-requested=" + (DispatchRequested ? "yes" : "no") +
            ", resync-dispatch-executed=" + (DispatchExecuted ? "yes" : "no") +
            ", resync-aborted-reason=" + AbortedReason +
            ", native-session-reentry-strategy=" + Strategy;
    }
}
