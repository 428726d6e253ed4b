/*
 * Applies a replacement to an editor span only when the editor is writable, the connection has not
 * changed and the span lies within the current text.
 */
using SytaFen.SsmsExtension.Formatting;
using SytaFen.Core.Context; using SytaFen.Core.Formatting;
namespace SytaFen.SsmsExtension.Productivity {
    internal static class ProductivityEditApplicator {
        internal static bool TryApply(ISqlFormatEditor editor, ConnectionContextInfo expectedConnection, ConnectionContextInfo currentConnection, SqlTextSpan target, string replacement, string title) {
            if (editor == null || editor.IsReadOnly || !Equals(expectedConnection, currentConnection) || replacement == null || target.Start < 0 || target.End > editor.Text.Length) return false;
            // The caret ends just after the inserted text: start 10 with replacement "abc" puts it
            // at 13.
            return editor.TryApply(target, replacement, target.Start + replacement.Length, false, title);
        }
    }
}
