/*
 * Tracks the column loads of a workspace window so that only the newest one can publish. Each load
 * links its own cancellation source to the window's lifetime token. Starting a new load cancels
 * the previous one as superseded, and closing cancels the current one as closed. The enums name
 * the load states, rejection causes, preview kinds and cancellation reasons used with these loads.
 */
using System;
using System.Threading;

namespace SytaFen.SsmsExtension.Productivity
{
    internal enum WorkspaceLoadState
    {
        Loading,
        Loaded,
        Empty,
        Rejected,
        Unavailable,
        Closed
    }

    internal enum WorkspaceRejection
    {
        None,
        ContextChanged,
        NoColumns,
        Cancelled,
        Unavailable,
        EditorChanged,
        SourceNotProven
    }

    internal enum WorkspacePreviewKind
    {
        None,
        ColumnList,
        Insert,
        Update,
        Rename,
        Qualify,
        Snippet
    }

    internal enum WorkspaceLoadCancellation
    {
        None,
        Superseded,
        ContextChanged,
        Closed
    }

    /// <summary>One column load for the selected source, cancelled by the window or by the next load.</summary>
    internal sealed class WorkspaceColumnLoad : IDisposable
    {
        /// <summary>
        /// Shared by every load, so each Id is unique across windows and threads, unlike
        /// Generation, which counts per window.
        /// </summary>
        private static long sequence;
        private readonly CancellationTokenSource source;
        private bool disposed;

        internal WorkspaceColumnLoad(long generation, CancellationToken lifetime)
        {
            Generation = generation;
            // The linked token is cancelled either by the window lifetime or by Cancel; a lifetime
            // cancellation leaves Reason at None.
            source = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            Token = source.Token;
        }

        internal long Id { get; } = Interlocked.Increment(ref sequence);

        internal long Generation { get; }

        internal CancellationToken Token { get; }

        internal WorkspaceLoadCancellation Reason { get; private set; }

        /// <summary>Cancels once; the first reason stays.</summary>
        internal void Cancel(WorkspaceLoadCancellation reason)
        {
            // After Dispose the source must not be cancelled, and a later reason never overwrites
            // the first.
            if (disposed || Reason != WorkspaceLoadCancellation.None)
            {
                return;
            }
            Reason = reason;
            source.Cancel();
        }

        public void Dispose()
        {
            disposed = true;
            source.Dispose();
        }
    }

    /// <summary>The window's column loads: only the latest one may publish. UI thread only.</summary>
    internal sealed class WorkspaceColumnLoads
    {
        private readonly CancellationToken lifetime;
        private WorkspaceColumnLoad current;
        private long generation;

        internal WorkspaceColumnLoads(CancellationToken lifetime)
        {
            this.lifetime = lifetime;
        }

        internal WorkspaceColumnLoad Begin()
        {
            current?.Cancel(WorkspaceLoadCancellation.Superseded);
            // Generations count from 1 per window: the first Begin gives 1, and the next one
            // cancels it and gives 2.
            current = new WorkspaceColumnLoad(++generation, lifetime);
            return current;
        }

        internal bool IsCurrent(WorkspaceColumnLoad attempt)
        {
            // A load cancelled by Close or by the lifetime is still the latest but is no longer
            // current.
            return ReferenceEquals(current, attempt) && !attempt.Token.IsCancellationRequested;
        }

        internal void Close()
        {
            current?.Cancel(WorkspaceLoadCancellation.Closed);
        }
    }
}
