/*
 * Describes an editor buffer that completion edits apply to: its identity, version, text, caret
 * and applicable span, plus a replace call that reports success. The snapshot variant adds a
 * snapshot identity and document length. The rejection enum names the checks that can refuse an
 * edit plan.
 */
namespace SytaFen.Core.Completion
{
    public interface ICompletionEditTarget
    {
        object BufferIdentity { get; }
        int DocumentVersion { get; }
        string DocumentText { get; }
        int CaretPosition { get; }
        int ApplicableStart { get; }
        int ApplicableLength { get; }
        string ApplicableText { get; }
        bool TryReplace(int start, int length, string insertText);
    }

    public interface ISnapshotCompletionEditTarget : ICompletionEditTarget
    {
        object SnapshotIdentity { get; }
        int DocumentLength { get; }
    }

    public enum CompletionEditPlanRejection
    {
        None,
        BufferMismatch,
        DocumentVersionMismatch,
        CaretMismatch,
        ApplicableSpanMismatch,
        EditOutOfBounds,
        DocumentChanged,
        CancellationRequested
    }
}
