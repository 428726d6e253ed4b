/*
 * Contracts through which format and refactoring commands read an editor captured at one snapshot
 * and write an edit back. A provider hands out the editor, which reports its text, caret,
 * selection and read-only state, and TryApply replaces a span and reports success. Undo
 * transactions are disposable and can be completed or cancelled.
 */
using SytaFen.Core.Formatting;

namespace SytaFen.SsmsExtension.Formatting
{
    /// <summary>An editor captured at one snapshot that format and refactoring commands edit.</summary>
    internal interface ISqlFormatEditor
    {
        bool IsReadOnly { get; }
        string Text { get; }
        int CaretPosition { get; }
        SqlTextSpan Selection { get; }
        bool TryApply(SqlTextSpan target, string replacement, int caretPosition, bool retainSelection, string undoDescription);
    }

    internal interface IActiveSqlFormatEditorProvider
    {
        bool TryGetEditor(out ISqlFormatEditor editor);
    }

    internal interface ISqlFormatEditTarget
    {
        bool TryReplace(SqlTextSpan target, string replacement);
    }

    internal interface ISqlFormatUndoHistory
    {
        ISqlFormatUndoTransaction CreateTransaction(string description);
    }

    internal interface ISqlFormatUndoTransaction : System.IDisposable
    {
        void Complete();
        void Cancel();
    }
}
