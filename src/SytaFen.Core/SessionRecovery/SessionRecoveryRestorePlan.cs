/*
 * Holds the outcome of classifying saved tabs against live tabs. It keeps the saved tabs still
 * missing, the recovery ids already matched, one attempt record per comparison, and a set of
 * counters. The sequences are copied into arrays behind read-only wrappers. The counters are
 * stored exactly as passed, with no check against the collections.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SytaFen.Core.SessionRecovery
{
    /// <summary>Immutable count-only restore classification result.</summary>
    public sealed class SessionRecoveryRestorePlan
    {
        /// <summary>
        /// Each sequence is enumerated once by ToArray, so a null sequence throws from LINQ.
        /// </summary>
        internal SessionRecoveryRestorePlan(
            IEnumerable<SessionRecoveryTabState> missing,
            IEnumerable<string> matchedRecoveryTabIds,
            int alreadySatisfiedCount,
            IEnumerable<SessionRecoveryMatchAttempt> matchAttempts,
            int savedTabCount,
            int liveTabCount,
            int matchedByRecoveryLineageCount,
            int matchedByFilePathCount,
            int matchedByContentCount,
            int blankLiveTabCount,
            int falseMatchPreventedCount)
        {
            // The copy means later changes to the caller's collection do not show through Missing.
            Missing = new ReadOnlyCollection<SessionRecoveryTabState>(missing.ToArray());
            MatchedRecoveryTabIds = new ReadOnlyCollection<string>(matchedRecoveryTabIds.ToArray());
            AlreadySatisfiedCount = alreadySatisfiedCount;
            MatchAttempts = new ReadOnlyCollection<SessionRecoveryMatchAttempt>(matchAttempts.ToArray());
            SavedTabCount = savedTabCount;
            LiveTabCount = liveTabCount;
            MatchedByRecoveryLineageCount = matchedByRecoveryLineageCount;
            MatchedByFilePathCount = matchedByFilePathCount;
            MatchedByContentCount = matchedByContentCount;
            BlankLiveTabCount = blankLiveTabCount;
            FalseMatchPreventedCount = falseMatchPreventedCount;
        }
        public IReadOnlyList<SessionRecoveryTabState> Missing { get; }
        public IReadOnlyList<string> MatchedRecoveryTabIds { get; }
        /// <summary>
        /// This count is derived rather than stored, so three matched ids give a
        /// DuplicateMatchCount of 3.
        /// </summary>
        public int DuplicateMatchCount => MatchedRecoveryTabIds.Count;
        public int AlreadySatisfiedCount { get; }
        public IReadOnlyList<SessionRecoveryMatchAttempt> MatchAttempts { get; }
        public int SavedTabCount { get; }
        public int LiveTabCount { get; }
        public int MatchedByRecoveryLineageCount { get; }
        public int MatchedByFilePathCount { get; }
        public int MatchedByContentCount { get; }
        public int BlankLiveTabCount { get; }
        public int FalseMatchPreventedCount { get; }
    }
}
