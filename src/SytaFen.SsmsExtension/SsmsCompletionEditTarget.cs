/*
 * Adapts an SSMS text buffer and its async completion session to the core completion interfaces.
 * The edit target reads version, length, caret and the session's applicable span from the buffer's
 * current snapshot at each read, and writes through a single buffer edit. The undo wrappers pass
 * transaction creation, completion, cancellation and disposal through to the editor's undo
 * history. The executor moves an operation onto the main thread and checks cancellation again
 * before running it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Operations;
using SytaFen.Core.Completion;

namespace SytaFen.SsmsExtension
{
    /// <summary>Edit target over the current SSMS editor snapshot.</summary>
    internal sealed class SsmsCompletionEditTarget : ISnapshotCompletionEditTarget
    {
        private readonly ITextBuffer buffer;
        private readonly IAsyncCompletionSession session;
        /// <summary>
        /// Supplied by the caller and may yield null, which CaretPosition reports as -1.
        /// </summary>
        private readonly Func<SnapshotPoint?> readCaret;

        internal SsmsCompletionEditTarget(ITextBuffer buffer, IAsyncCompletionSession session, Func<SnapshotPoint?> readCaret)
        {
            this.buffer = buffer;
            this.session = session;
            this.readCaret = readCaret;
        }

        public object BufferIdentity => buffer;
        /// <summary>
        /// Each of these properties reads buffer.CurrentSnapshot afresh, so two reads separated by
        /// an edit can describe different snapshots.
        /// </summary>
        public object SnapshotIdentity => buffer.CurrentSnapshot;
        public int DocumentVersion => buffer.CurrentSnapshot.Version.VersionNumber;
        public int DocumentLength => buffer.CurrentSnapshot.Length;
        public string DocumentText => null;
        public int CaretPosition => readCaret()?.Position ?? -1;
        /// <summary>
        /// The session's tracking span is mapped onto the current snapshot on every read, so Start,
        /// Length and Text come from three separate mappings.
        /// </summary>
        public int ApplicableStart => ReadApplicableSpan().Start.Position;
        public int ApplicableLength => ReadApplicableSpan().Length;
        public string ApplicableText => ReadApplicableSpan().GetText();

        public bool TryReplace(int start, int length, string insertText)
        {
            // The using disposes the edit on every path; a rejected Replace is cancelled
            // explicitly and reports false, and a null result from Apply also yields false.
            using var edit = buffer.CreateEdit();
            if (!edit.Replace(start, length, insertText))
            {
                edit.Cancel();
                return false;
            }
            return edit.Apply() is not null;
        }

        private SnapshotSpan ReadApplicableSpan()
        {
            return session.ApplicableToSpan.GetSpan(buffer.CurrentSnapshot);
        }
    }

    internal sealed class SsmsCompletionUndoHistory : ICompletionUndoHistory
    {
        private readonly ITextUndoHistory history;
        internal SsmsCompletionUndoHistory(ITextUndoHistory history) => this.history = history;
        /// <summary>
        /// Each transaction from the editor's history is wrapped so callers only see the core
        /// transaction interface.
        /// </summary>
        public ICompletionUndoTransaction CreateTransaction(string description) => new SsmsCompletionUndoTransaction(history.CreateTransaction(description));
    }

    internal sealed class SsmsCompletionUndoTransaction : ICompletionUndoTransaction
    {
        private readonly ITextUndoTransaction transaction;
        internal SsmsCompletionUndoTransaction(ITextUndoTransaction transaction) => this.transaction = transaction;
        public void Complete() => transaction.Complete();
        public void Cancel() => transaction.Cancel();
        public void Dispose() => transaction.Dispose();
    }

    /// <summary>Runs operations on the main thread through the shell's joinable task factory.</summary>
    internal sealed class SsmsUiThreadOperationExecutor : IUiThreadOperationExecutor
    {
        /// <summary>
        /// Single shared instance; the private constructor keeps other code from creating more.
        /// </summary>
        internal static readonly SsmsUiThreadOperationExecutor Instance = new SsmsUiThreadOperationExecutor();
        private SsmsUiThreadOperationExecutor() { }

        public async Task<T> RunAsync<T>(Func<T> operation, CancellationToken cancellationToken)
        {
            if (operation is null) throw new ArgumentNullException(nameof(operation));
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            // The token is checked again after the switch, so a cancellation raised while waiting
            // for the main thread stops the operation before it runs.
            cancellationToken.ThrowIfCancellationRequested();
            return operation();
        }
    }
}
