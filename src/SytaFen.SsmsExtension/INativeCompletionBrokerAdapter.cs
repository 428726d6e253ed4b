/*
 * Defines the result codes of a completion trigger and an adapter with two entry points. TryOpen
 * takes a typed character and the view snapshot from before it. TryInvoke takes the current
 * snapshot and no character.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

namespace SytaFen.SsmsExtension
{
    internal enum NativeCompletionTriggerResult
    {
        Opened,
        UpdatedSytaFenOwned,
        UpdatedUnowned,
        Restarted,
        AlreadyActive,
        ActiveSessionUnavailable,
        Unsupported,
        NoSession,
    }

    internal interface INativeCompletionBrokerAdapter
    {
        NativeCompletionTriggerResult TryOpen(
            ITextView textView,
            ITextSnapshot viewSnapshotBeforeTrigger,
            SnapshotPoint triggerLocation,
            char insertedCharacter);

        NativeCompletionTriggerResult TryInvoke(
            ITextView textView,
            ITextSnapshot currentViewSnapshot,
            SnapshotPoint triggerLocation);
    }
}
