namespace SytaFen.SsmsExtension.Navigation;

using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// Writes the script through the text buffer of the document the script factory opened.
/// The document view may be a code window, a text view, or a text buffer provider; the
/// buffer is written through IVsTextStream.ReplaceStream, and when a text view is known
/// the caret is moved to the start so the first rendered line is line 1. The prior buffer
/// content is replaced rather than assumed to be empty.
/// </summary>
internal sealed class SsmsObjectDefinitionDocumentWriter : IObjectDefinitionDocumentWriter
{
    public bool TryWrite(object documentView, string script)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        // Blank scripts are refused here as well, so the buffer is never cleared to empty.
        if (documentView is null || string.IsNullOrWhiteSpace(script))
        {
            return false;
        }

        IVsTextLines? buffer = null;
        IVsTextView? textView = null;
        if (documentView is IVsCodeWindow codeWindow)
        {
            // A code window yields the buffer first, then its last active view.
            if (ErrorHandler.Failed(codeWindow.GetBuffer(out buffer)))
            {
                return false;
            }

            if (ErrorHandler.Failed(codeWindow.GetLastActiveView(out textView)))
            {
                textView = null;
            }
        }
        else if (documentView is IVsTextView directView)
        {
            textView = directView;
            if (ErrorHandler.Failed(directView.GetBuffer(out buffer)))
            {
                return false;
            }
        }
        else if (documentView is IVsTextBufferProvider provider
            && ErrorHandler.Failed(provider.GetTextBuffer(out buffer)))
        {
            return false;
        }

        // The current size is read so that ReplaceStream covers the whole existing content.
        if (buffer is not IVsTextStream textStream
            || ErrorHandler.Failed(textStream.GetSize(out var length)))
        {
            return false;
        }

        // The native copy is UTF-16, so script.Length is the character count ReplaceStream
        // expects. The copy is freed whether or not the write succeeds.
        var text = Marshal.StringToCoTaskMemUni(script);
        try
        {
            if (ErrorHandler.Failed(textStream.ReplaceStream(0, length, text, script.Length)))
            {
                return false;
            }
        }
        finally
        {
            Marshal.FreeCoTaskMem(text);
        }

        if (textView is not null)
        {
            // Caret and focus are moved only after a successful write, and only when a view was
            // found.
            textView.SetSelection(0, 0, 0, 0);
            textView.SetCaretPos(0, 0);
            textView.SendExplicitFocus();
        }

        return true;
    }
}
