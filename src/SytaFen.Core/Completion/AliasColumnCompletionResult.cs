/*
 * Two immutable result records for alias-column completion. The result holds the span to replace,
 * an optional resolved object id, a stale-rejection flag and its own copy of the suggestions. The
 * diagnostics record is a flat set of flags, counters and two reason strings describing how the
 * result was reached. The public result constructor attaches the shared Empty diagnostics
 * instance, so only code inside this assembly can attach real diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SytaFen.Core.Completion
{
    public sealed class AliasColumnCompletionResult
    {
        /// <summary>
        /// Forwards to the internal constructor with AliasColumnCompletionDiagnostics.Empty, so
        /// Diagnostics is never null even for results built outside the assembly.
        /// </summary>
        public AliasColumnCompletionResult(
            int replacementStart,
            int replacementLength,
            int? resolvedObjectId,
            bool wasRejectedAsStale,
            IEnumerable<AliasColumnSuggestion> suggestions)
            : this(
                replacementStart,
                replacementLength,
                resolvedObjectId,
                wasRejectedAsStale,
                suggestions,
                AliasColumnCompletionDiagnostics.Empty)
        {
        }

        internal AliasColumnCompletionResult(
            int replacementStart,
            int replacementLength,
            int? resolvedObjectId,
            bool wasRejectedAsStale,
            IEnumerable<AliasColumnSuggestion> suggestions,
            AliasColumnCompletionDiagnostics diagnostics)
        {
            // A zero length is allowed, meaning a pure insertion at ReplacementStart. Neither
            // value is checked against any text length here.
            if (replacementStart < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(replacementStart));
            }

            if (replacementLength < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(replacementLength));
            }

            // A null sequence throws, but an empty one is accepted and yields an empty Suggestions
            // list.
            if (suggestions == null)
            {
                throw new ArgumentNullException(nameof(suggestions));
            }

            if (diagnostics == null)
            {
                throw new ArgumentNullException(nameof(diagnostics));
            }

            ReplacementStart = replacementStart;
            ReplacementLength = replacementLength;
            ResolvedObjectId = resolvedObjectId;
            WasRejectedAsStale = wasRejectedAsStale;
            // The sequence is enumerated once into a new list before wrapping. Later changes to
            // the caller's collection, or a lazy query run again, do not affect Suggestions.
            Suggestions = new ReadOnlyCollection<AliasColumnSuggestion>(new List<AliasColumnSuggestion>(suggestions));
            Diagnostics = diagnostics;
        }

        public int ReplacementStart { get; }

        public int ReplacementLength { get; }

        /// <summary>
        /// Stored as passed; null is accepted without any check against the other arguments.
        /// </summary>
        public int? ResolvedObjectId { get; }

        public bool WasRejectedAsStale { get; }

        public IReadOnlyList<AliasColumnSuggestion> Suggestions { get; }

        public AliasColumnCompletionDiagnostics Diagnostics { get; }
    }

    public sealed class AliasColumnCompletionDiagnostics
    {
        /// <summary>
        /// Shared instance with every flag false, every count zero and both reason strings "none".
        /// </summary>
        internal static readonly AliasColumnCompletionDiagnostics Empty =
            new AliasColumnCompletionDiagnostics(
                false,
                false,
                0,
                false,
                false,
                0,
                0,
                0,
                0,
                0,
                false,
                0,
                "none",
                "none");

        /// <summary>
        /// Counts are stored without range checks. Only the two strings are normalized: null
        /// becomes "none".
        /// </summary>
        internal AliasColumnCompletionDiagnostics(
            bool isSelectListContext,
            bool isAfterAliasDot,
            int aliasCount,
            bool aliasResolutionAttempted,
            bool aliasResolved,
            int visibleSourceCount,
            int resolvedObjectCount,
            int lazyRequestsStarted,
            int lazyRequestsCompleted,
            int loadedColumnCount,
            bool wasRejectedAsStale,
            int generatedSuggestionCount,
            string sourceDiscoveryMode,
            string rejectionReason)
        {
            IsSelectListContext = isSelectListContext;
            IsAfterAliasDot = isAfterAliasDot;
            AliasCount = aliasCount;
            AliasResolutionAttempted = aliasResolutionAttempted;
            AliasResolved = aliasResolved;
            VisibleSourceCount = visibleSourceCount;
            ResolvedObjectCount = resolvedObjectCount;
            LazyRequestsStarted = lazyRequestsStarted;
            LazyRequestsCompleted = lazyRequestsCompleted;
            LoadedColumnCount = loadedColumnCount;
            // Set independently of AliasColumnCompletionResult.WasRejectedAsStale; neither
            // constructor compares the two values.
            WasRejectedAsStale = wasRejectedAsStale;
            GeneratedSuggestionCount = generatedSuggestionCount;
            SourceDiscoveryMode = sourceDiscoveryMode ?? "none";
            RejectionReason = rejectionReason ?? "none";
        }

        public bool IsSelectListContext { get; }

        public bool IsAfterAliasDot { get; }

        public int AliasCount { get; }

        public bool AliasResolutionAttempted { get; }

        public bool AliasResolved { get; }

        public int VisibleSourceCount { get; }

        public int ResolvedObjectCount { get; }

        /// <summary>
        /// Derived from the count rather than stored, for example 0 gives false and 2 gives true.
        /// </summary>
        public bool HasResolvedObject => ResolvedObjectCount > 0;

        public int LazyRequestsStarted { get; }

        public int LazyRequestsCompleted { get; }

        public int LoadedColumnCount { get; }

        public bool WasRejectedAsStale { get; }

        public int GeneratedSuggestionCount { get; }

        public string SourceDiscoveryMode { get; }

        public string RejectionReason { get; }
    }
}
