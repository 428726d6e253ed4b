/*
 * Lets completion group its edits in a named undo transaction, which is completed or cancelled and
 * then disposed.
 */
using SytaFen.Core.Scanning;
using System;

namespace SytaFen.Core.Completion
{
    public interface ICompletionUndoHistory
    {
        ICompletionUndoTransaction CreateTransaction(string description);
    }

    public interface ICompletionUndoTransaction : IDisposable
    {
        void Complete();
        void Cancel();
    }
}
