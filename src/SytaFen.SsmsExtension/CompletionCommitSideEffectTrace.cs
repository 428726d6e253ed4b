/*
 * Counts completion-commit side effects by kind. CompletionCommitSideEffectScope makes one sink
 * ambient for the current async flow through AsyncLocal, and Record forwards to whichever sink is
 * active, swallowing any exception the sink throws. CompletionCommitSideEffectTrace is a sink that
 * keeps thread-safe counters, and Snapshot turns them into an immutable value.
 */
using SytaFen.Core.Completion;
using System;
using System.Threading;

namespace SytaFen.SsmsExtension
{
    internal static class CompletionCommitSideEffectScope
    {
        private static readonly AsyncLocal<ICompletionSideEffectSink> Active =
            new AsyncLocal<ICompletionSideEffectSink>();

        /// <summary>
        /// The sink stays visible to code flowing from this call until the returned scope is
        /// disposed. Scopes nest, and each restores the sink it saw on entry, so they must be
        /// disposed in reverse order of entry.
        /// </summary>
        internal static IDisposable Enter(ICompletionSideEffectSink sink)
        {
            ICompletionSideEffectSink previous = Active.Value;
            Active.Value = sink;
            return new Scope(previous);
        }

        internal static void Record(CompletionSideEffect sideEffect)
        {
            try
            {
                // With no active sink, nothing is recorded.
                Active.Value?.Record(sideEffect);
            }
            catch
            {
                // Diagnostics must not change commit behaviour.
            }
        }

        private sealed class Scope : IDisposable
        {
            private ICompletionSideEffectSink previous;

            internal Scope(ICompletionSideEffectSink previous)
            {
                this.previous = previous;
            }

            public void Dispose()
            {
                Active.Value = previous;
                previous = null;
            }
        }
    }

    internal sealed class CompletionCommitSideEffectTrace : ICompletionSideEffectSink
    {
        /// <summary>
        /// Shared instance. Its counters accumulate for the life of the process, since this class
        /// offers no reset.
        /// </summary>
        internal static readonly CompletionCommitSideEffectTrace Instance =
            new CompletionCommitSideEffectTrace();

        private int textEdits;
        private int queryExecutions;
        private int databaseModifications;

        public void Record(CompletionSideEffect sideEffect)
        {
            switch (sideEffect)
            {
                case CompletionSideEffect.TextEdit:
                    Interlocked.Increment(ref textEdits);
                    break;
                case CompletionSideEffect.QueryExecution:
                    Interlocked.Increment(ref queryExecutions);
                    break;
                case CompletionSideEffect.DatabaseModification:
                    Interlocked.Increment(ref databaseModifications);
                    break;
                default:
                    // An unknown kind throws here, but a call made through
                    // CompletionCommitSideEffectScope.Record swallows it.
                    throw new ArgumentOutOfRangeException("sideEffect");
            }
        }

        /// <summary>
        /// Each counter is read separately, so a snapshot taken during concurrent recording may mix
        /// values from different moments.
        /// </summary>
        internal CompletionCommitSideEffectSnapshot Snapshot => new CompletionCommitSideEffectSnapshot(
            Volatile.Read(ref textEdits),
            Volatile.Read(ref queryExecutions),
            Volatile.Read(ref databaseModifications));
    }

    internal sealed class CompletionCommitSideEffectSnapshot
    {
        internal CompletionCommitSideEffectSnapshot(
            int textEdits, int queryExecutions, int databaseModifications)
        {
            TextEdits = textEdits;
            QueryExecutions = queryExecutions;
            DatabaseModifications = databaseModifications;
        }

        internal int TextEdits { get; }
        internal int QueryExecutions { get; }
        internal int DatabaseModifications { get; }
        /// <summary>
        /// Text edits alone do not count. Only queries or database modifications make this true.
        /// </summary>
        internal bool HasExecutionSideEffect =>
            QueryExecutions != 0 || DatabaseModifications != 0;
    }
}
