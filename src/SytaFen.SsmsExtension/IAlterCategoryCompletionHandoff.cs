/*
 * Declares TryQueue, which takes a buffer, a snapshot and a caret position, and returns a bool.
 */
using Microsoft.VisualStudio.Text;

namespace SytaFen.SsmsExtension
{
    internal interface IAlterCategoryCompletionHandoff
    {
        bool TryQueue(ITextBuffer buffer, ITextSnapshot sourceSnapshot, int caretPosition);
    }
}
