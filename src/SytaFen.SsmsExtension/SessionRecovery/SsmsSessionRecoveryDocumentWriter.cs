/*
 * Writes a recovered tab's SQL back into an open editor document and puts its caret or selection
 * back. TryApply asks TryResolve for the text buffer and an optional text view. It can replace the
 * whole buffer with the saved text, then clamps the saved offsets to the new length. TryLineColumn
 * turns those offsets into line and column pairs for the view. Every member checks that it is
 * running on the UI thread.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using SytaFen.Core.SessionRecovery;

namespace SytaFen.SsmsExtension.SessionRecovery
{
    internal sealed class SsmsSessionRecoveryDocumentWriter
    {
        /// <summary>
        /// Returns false only when no buffer resolves, the buffer is not a text stream, or the
        /// replace fails. Once the text is in place, failing to restore the caret or selection
        /// still returns true. When replaceText is false, only the caret and selection are set over
        /// the existing content.
        /// </summary>
        internal bool TryApply(object documentView, SessionRecoveryTabState tab, bool replaceText)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TryApply));
            if (!TryResolve(documentView, out var buffer, out var textView))
            {
                return false;
            }

            // oldLength is the current full length, so the replace below spans the whole buffer
            // from offset 0.
            if (!(buffer is IVsTextStream textStream) ||
                ErrorHandler.Failed(textStream.GetSize(out var oldLength)))
            {
                return false;
            }

            if (replaceText)
            {
                // The unmanaged copy of the text is freed in finally, whether or not ReplaceStream
                // succeeds.
                var text = Marshal.StringToCoTaskMemUni(tab.SqlText);
                try
                {
                    if (ErrorHandler.Failed(textStream.ReplaceStream(0, oldLength, text, tab.SqlText.Length)))
                    {
                        return false;
                    }
                }
                finally
                {
                    Marshal.FreeCoTaskMem(text);
                }
            }

            // With no view, for example from a buffer provider, the text was still written, so the
            // call counts as a success. The length is read again after the replace so saved
            // offsets are checked against the current content.
            if (textView == null || ErrorHandler.Failed(textStream.GetSize(out var newLength)))
            {
                return true;
            }

            var selection = SessionRecoverySelection.Clamp(tab, newLength);
            // A selection is restored only when both of its ends convert. For example, start 10
            // and length 5 give an end offset of 15. If either end fails, the code places a bare
            // caret instead.
            if (selection.SelectionLength > 0 &&
                TryLineColumn(buffer, selection.SelectionStart, out var startLine, out var startColumn) &&
                TryLineColumn(buffer, selection.SelectionStart + selection.SelectionLength, out var endLine, out var endColumn))
            {
                textView.SetSelection(startLine, startColumn, endLine, endColumn);
            }
            else if (TryLineColumn(buffer, selection.CaretPosition, out var caretLine, out var caretColumn))
            {
                // Collapsing the selection to the caret point clears any selection the view
                // already had.
                textView.SetSelection(caretLine, caretColumn, caretLine, caretColumn);
                textView.SetCaretPos(caretLine, caretColumn);
            }
            textView.SendExplicitFocus();
            return true;
        }

        /// <summary>
        /// Handles three kinds of object. A code window must supply a buffer, but its last active
        /// view is optional. A text view supplies itself and must yield a buffer. A buffer provider
        /// gives a buffer and no view. Any other object returns false with both outputs null.
        /// </summary>
        internal static bool TryResolve(object documentView, out IVsTextLines buffer, out IVsTextView textView)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TryResolve));
            buffer = null;
            textView = null;
            if (documentView is IVsCodeWindow codeWindow)
            {
                if (ErrorHandler.Failed(codeWindow.GetBuffer(out buffer)))
                {
                    return false;
                }
                // A failed view lookup does not fail the resolve. textView is reset to null so
                // callers skip caret placement.
                if (ErrorHandler.Failed(codeWindow.GetLastActiveView(out textView)))
                {
                    textView = null;
                }
                return true;
            }

            if (documentView is IVsTextView view)
            {
                textView = view;
                return ErrorHandler.Succeeded(view.GetBuffer(out buffer));
            }

            return documentView is IVsTextBufferProvider provider &&
                ErrorHandler.Succeeded(provider.GetTextBuffer(out buffer));
        }

        private static bool TryLineColumn(IVsTextLines buffer, int position, out int line, out int column)
        {
            // Negative positions are raised to 0, so -3 maps to the start of the first line.
            return ErrorHandler.Succeeded(buffer.GetLineIndexOfPosition(Math.Max(0, position), out line, out column));
        }
    }
}
