/*
 * Counts costly operations that happen on the UI completion path. The parser and metadata
 * decorators record operations on a shared trace and then delegate unchanged. A trace becomes
 * active for the current async flow through EnterUiPath or RunUiPath, and it counts each kind only
 * while active; records made when it is not active count as worker operations. HasViolation on the
 * snapshot flags any UI-path count and ignores worker operations.
 */
using SytaFen.Core.Context;
using SytaFen.Core.Metadata;
using SytaFen.Core.Parsing;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SytaFen.SsmsExtension
{
    internal sealed class CompletionPathSqlParser : ISqlDeepParser
    {
        private readonly ISqlDeepParser inner;
        private readonly CompletionPathOperationTrace trace;

        internal CompletionPathSqlParser(
            ISqlDeepParser inner, CompletionPathOperationTrace trace)
        {
            this.inner = inner ?? throw new ArgumentNullException("inner");
            this.trace = trace ?? throw new ArgumentNullException("trace");
        }

        public SqlParseSnapshot Parse(
            string text, long documentVersion, CancellationToken cancellationToken)
        {
            // Every call counts as a full parse, whatever the size of the text.
            trace.Record(CompletionPathOperation.FullParse);
            return inner.Parse(text, documentVersion, cancellationToken);
        }
    }

    internal sealed class CompletionPathMetadataObjectDetailsSource : IMetadataObjectDetailsSource
    {
        private readonly IMetadataObjectDetailsSource inner;
        private readonly CompletionPathOperationTrace trace;

        internal CompletionPathMetadataObjectDetailsSource(
            IMetadataObjectDetailsSource inner, CompletionPathOperationTrace trace)
        {
            this.inner = inner ?? throw new ArgumentNullException("inner");
            this.trace = trace ?? throw new ArgumentNullException("trace");
        }

        public Task<MetadataObjectDetails> GetObjectDetailsAsync(
            EditorContextStamp contextStamp,
            int objectId,
            CancellationToken cancellationToken)
        {
            // One details lookup counts as both a database call and a network call.
            trace.Record(CompletionPathOperation.DatabaseCall);
            trace.Record(CompletionPathOperation.NetworkCall);
            return inner.GetObjectDetailsAsync(contextStamp, objectId, cancellationToken);
        }
    }

    internal sealed class CompletionPathOperationTrace
    {
        /// <summary>
        /// AsyncLocal value, so continuations and tasks started inside a UI-path scope inherit the
        /// active trace, while unrelated threads see none.
        /// </summary>
        private static readonly AsyncLocal<CompletionPathOperationTrace> Active =
            new AsyncLocal<CompletionPathOperationTrace>();
        private int databaseCalls;
        private int networkCalls;
        private int diskIoOperations;
        private int fullParseCalls;
        private int unboundedSortCalls;
        private int workerOperations;

        /// <summary>
        /// Returns a scope that restores the previously active trace on dispose. Nested scopes must
        /// be disposed in reverse order of entry.
        /// </summary>
        internal IDisposable EnterUiPath()
        {
            CompletionPathOperationTrace previous = Active.Value;
            Active.Value = this;
            return new Scope(previous);
        }

        /// <summary>
        /// A null operation throws before any scope is entered. The scope is exited even when the
        /// operation throws.
        /// </summary>
        internal T RunUiPath<T>(Func<T> operation)
        {
            if (operation == null)
            {
                throw new ArgumentNullException("operation");
            }
            using (EnterUiPath())
            {
                return operation();
            }
        }

        internal void Record(CompletionPathOperation operation)
        {
            // When this trace is not the active one, the kind is discarded and only the worker
            // count grows. For example, a metadata lookup from a background flow adds 2 worker
            // operations, because it records two kinds.
            if (!ReferenceEquals(Active.Value, this))
            {
                Interlocked.Increment(ref workerOperations);
                return;
            }

            switch (operation)
            {
                case CompletionPathOperation.DatabaseCall:
                    Interlocked.Increment(ref databaseCalls);
                    break;
                case CompletionPathOperation.NetworkCall:
                    Interlocked.Increment(ref networkCalls);
                    break;
                case CompletionPathOperation.DiskIo:
                    Interlocked.Increment(ref diskIoOperations);
                    break;
                case CompletionPathOperation.FullParse:
                    Interlocked.Increment(ref fullParseCalls);
                    break;
                case CompletionPathOperation.UnboundedSort:
                    Interlocked.Increment(ref unboundedSortCalls);
                    break;
                default:
                    // Reached only while this trace is active, since inactive records return above
                    // before the kind is checked.
                    throw new ArgumentOutOfRangeException("operation");
            }
        }

        /// <summary>
        /// Counters are read one by one, not atomically as a group.
        /// </summary>
        internal CompletionPathOperationSnapshot Snapshot =>
            new CompletionPathOperationSnapshot(
                Volatile.Read(ref databaseCalls),
                Volatile.Read(ref networkCalls),
                Volatile.Read(ref diskIoOperations),
                Volatile.Read(ref fullParseCalls),
                Volatile.Read(ref unboundedSortCalls),
                Volatile.Read(ref workerOperations));

        private sealed class Scope : IDisposable
        {
            private CompletionPathOperationTrace previous;

            internal Scope(CompletionPathOperationTrace previous)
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

    internal sealed class CompletionPathOperationSnapshot
    {
        internal CompletionPathOperationSnapshot(
            int databaseCalls,
            int networkCalls,
            int diskIoOperations,
            int fullParseCalls,
            int unboundedSortCalls,
            int workerOperations)
        {
            DatabaseCalls = databaseCalls;
            NetworkCalls = networkCalls;
            DiskIoOperations = diskIoOperations;
            FullParseCalls = fullParseCalls;
            UnboundedSortCalls = unboundedSortCalls;
            WorkerOperations = workerOperations;
        }

        internal int DatabaseCalls { get; }
        internal int NetworkCalls { get; }
        internal int DiskIoOperations { get; }
        internal int FullParseCalls { get; }
        internal int UnboundedSortCalls { get; }
        internal int WorkerOperations { get; }
        /// <summary>
        /// WorkerOperations is left out. A snapshot with 3 worker operations and all other counts
        /// zero has no violation.
        /// </summary>
        internal bool HasViolation =>
            DatabaseCalls != 0 || NetworkCalls != 0 || DiskIoOperations != 0
            || FullParseCalls != 0 || UnboundedSortCalls != 0;
    }
}
