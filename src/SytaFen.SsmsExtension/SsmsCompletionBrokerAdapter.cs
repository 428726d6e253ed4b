/*
 * Adapts the editor's async completion broker into the small set of open, invoke and re-enter
 * operations used by SytaFen, reporting each outcome as a NativeCompletionTriggerResult. TryOpen
 * and TryInvoke only differ in the CompletionTrigger they build, and both funnel into TryOpenCore,
 * which updates an already active session in place or starts a new one. TryReenter instead
 * dismisses any active session, confirms the dismissal, re-validates the view, caret and caller
 * context, and then goes through TryInvoke so a fresh session is opened.
 */
using System;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Task = System.Threading.Tasks.Task;

namespace SytaFen.SsmsExtension;

internal sealed class SsmsCompletionBrokerAdapter(
    IAsyncCompletionBroker broker)
    : INativeCompletionBrokerAdapter, IExplicitCompletionBrokerAdapter
{
    /// <summary>
    /// The null check runs when the instance is constructed, so a missing broker fails there rather
    /// than on the first completion request.
    /// </summary>
    private readonly IAsyncCompletionBroker broker = broker
        ?? throw new ArgumentNullException(nameof(broker));

    /// <summary>
    /// Typing path: the trigger carries the snapshot from before the character was inserted,
    /// together with that character.
    /// </summary>
    public NativeCompletionTriggerResult TryOpen(
        ITextView textView,
        ITextSnapshot viewSnapshotBeforeTrigger,
        SnapshotPoint triggerLocation,
        char insertedCharacter)
        => TryOpenCore(
            textView,
            new CompletionTrigger(
                CompletionTriggerReason.Insertion,
                viewSnapshotBeforeTrigger,
                insertedCharacter),
            triggerLocation);

    /// <summary>
    /// Explicit request path: the trigger has no typed character and uses the current snapshot.
    /// </summary>
    public NativeCompletionTriggerResult TryInvoke(
        ITextView textView,
        ITextSnapshot currentViewSnapshot,
        SnapshotPoint triggerLocation)
        => TryOpenCore(
            textView,
            new CompletionTrigger(
                CompletionTriggerReason.Invoke,
                currentViewSnapshot),
            triggerLocation);

    public NativeCompletionTriggerResult TryReenter(
        ITextView view,
        SnapshotPoint location,
        Func<bool>? contextCurrent = null)
    {
        // The location must belong to the buffer's current snapshot by reference, so a point taken
        // before any later edit is rejected rather than translated forward.
        if (view.IsClosed ||
            !view.HasAggregateFocus ||
            !ReferenceEquals(location.Snapshot, view.TextBuffer.CurrentSnapshot) ||
            !SytaFenObjectCompletionTrigger.IsExplicitContext(
                location.Snapshot,
                location.Position) ||
            !broker.IsCompletionSupported(
                view.TextBuffer.ContentType,
                view.Roles))
        {
            return NativeCompletionTriggerResult.Unsupported;
        }

        // Recorded before dismissing so that a successful reopen can be reported as Restarted
        // instead of Opened.
        var wasActive = broker.IsCompletionActive(view);
        if (wasActive)
        {
            var nativeSession = broker.GetSession(view);
            if (nativeSession is null)
                return NativeCompletionTriggerResult.ActiveSessionUnavailable;

            nativeSession.Dismiss();
            // Dismissal only counts when the session reports it and the broker no longer sees
            // completion as active for the view.
            var dismissalConfirmed = nativeSession.IsDismissed &&
                !broker.IsCompletionActive(view);
            if (dismissalConfirmed)
            {
                // The broker is asked again, and any session it still returns is accepted only if
                // it is already dismissed.
                var confirmedSession = broker.GetSession(view);
                dismissalConfirmed = confirmedSession is null ||
                    confirmedSession.IsDismissed;
            }
            if (!dismissalConfirmed)
                return NativeCompletionTriggerResult.ActiveSessionUnavailable;
        }

        // State is checked again after dismissal: the view must still be open and focused, the
        // buffer unedited, the caret exactly at the location, and contextCurrent (if given) still
        // true; for example, caret at 42 with location 41 returns Unsupported.
        var confirmedPosition = view.Caret.Position.BufferPosition;
        if (view.IsClosed ||
            !view.HasAggregateFocus ||
            !ReferenceEquals(location.Snapshot, view.TextBuffer.CurrentSnapshot) ||
            !ReferenceEquals(confirmedPosition.Snapshot, location.Snapshot) ||
            confirmedPosition.Position != location.Position ||
            (contextCurrent is not null && !contextCurrent()))
        {
            return NativeCompletionTriggerResult.Unsupported;
        }

        // With the old session gone, TryInvoke normally takes TryOpenCore's new-session path, and
        // its Opened result is turned into Restarted when a session was dismissed first.
        var result = TryInvoke(view, location.Snapshot, location);
        return wasActive && result == NativeCompletionTriggerResult.Opened
            ? NativeCompletionTriggerResult.Restarted
            : result;
    }

    private NativeCompletionTriggerResult TryOpenCore(
        ITextView textView,
        CompletionTrigger trigger,
        SnapshotPoint triggerLocation)
    {
        var wasActive = broker.IsCompletionActive(textView);
        if (!broker.IsCompletionSupported(
                textView.TextBuffer.ContentType,
                textView.Roles))
        {
            return NativeCompletionTriggerResult.Unsupported;
        }

        if (wasActive)
        {
            var activeSession = broker.GetSession(textView);
            if (activeSession is null)
                return NativeCompletionTriggerResult.ActiveSessionUnavailable;
            // The session counts as SytaFen-owned when the registry tracks it for this buffer and
            // its host state is either absent or points at the same buffer.
            var refreshOwned = SytaFenCompletionSessionRegistry.IsTracked(
                    activeSession,
                    textView.TextBuffer,
                    out var hostState)
                && (hostState is null
                    || ReferenceEquals(hostState?.Buffer, textView.TextBuffer));
            // The refresh is marked in the registry before OpenOrUpdate runs, so the update that
            // follows is seen as a SytaFen refresh.
            if (refreshOwned)
                SytaFenCompletionSessionRegistry.BeginRefresh(
                    activeSession,
                    "open-or-update");
            // An active session is reused and updated with the new trigger rather than replaced,
            // and the call cannot be cancelled.
            activeSession.OpenOrUpdate(
                trigger,
                triggerLocation,
                System.Threading.CancellationToken.None);
            return refreshOwned
                ? NativeCompletionTriggerResult.UpdatedSytaFenOwned
                : NativeCompletionTriggerResult.UpdatedUnowned;
        }

        var session = broker.TriggerCompletion(
            textView,
            trigger,
            triggerLocation,
            System.Threading.CancellationToken.None);
        // The broker can decline to create a session, which is reported as NoSession.
        if (session is null)
            return NativeCompletionTriggerResult.NoSession;

        // The new session is opened straight away with the same trigger and location.
        session.OpenOrUpdate(
            trigger,
            triggerLocation,
            System.Threading.CancellationToken.None);
        return wasActive
            ? NativeCompletionTriggerResult.Restarted
            : NativeCompletionTriggerResult.Opened;
    }
}
