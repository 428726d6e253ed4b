/*
 * Mutable bag of diagnostic values about session recovery: flags for each stage (capture, load,
 * restore, clear, shutdown), counters for matching saved tabs to open ones, the list of match
 * attempts, and failure details. Text fields default to "none" and the list to an empty array, so
 * a fresh instance has no nulls in these fields. Many counts default to -1, which sets a value
 * that was never recorded apart from a measured zero.
 */
using System;
using System.Collections.Generic;
using SytaFen.Core.SessionRecovery;

namespace SytaFen.SsmsExtension.SessionRecovery
{
    internal sealed class SessionRecoveryTraceSnapshot
    {
        internal bool Enabled { get; set; }
        internal bool AutoSaveEnabled { get; set; }
        internal bool CaptureRequested { get; set; }
        internal bool CaptureCompleted { get; set; }
        internal string CaptureReason { get; set; } = "none";
        internal int SavedTabCount { get; set; }
        internal int EncryptedBytes { get; set; }
        internal long Generation { get; set; }
        internal bool LoadAttempted { get; set; }
        internal bool LoadSucceeded { get; set; }
        internal bool SnapshotAvailable { get; set; }
        internal bool RestoreCommandInvoked { get; set; }
        internal int CurrentOpenTabCount { get; set; }
        internal int DuplicateMatchCount { get; set; }
        internal int MatchedByRecoveryLineageCount { get; set; }
        internal int MatchedByFilePathCount { get; set; }
        internal int MatchedByContentCount { get; set; }
        internal int UnmatchedSavedCount { get; set; }
        internal int AlreadyOpenCount { get; set; }
        internal int BlankLiveTabCount { get; set; }
        internal int FalseMatchPreventedCount { get; set; }
        internal int MatchAttemptCount { get; set; }
        /// <summary>
        /// Empty rather than null, so readers can enumerate it without a null check.
        /// </summary>
        internal IReadOnlyList<SessionRecoveryMatchAttempt> MatchAttempts { get; set; } = Array.Empty<SessionRecoveryMatchAttempt>();
        internal int RestoredViewRegistrationCount { get; set; }
        internal int RestoredViewRegistrationFailures { get; set; }
        internal int RestoreRequestedCount { get; set; }
        internal int RestoreCompletedCount { get; set; }
        internal int ConnectionContextRestoredCount { get; set; }
        internal bool ClearCommandInvoked { get; set; }
        internal bool ShutdownStarted { get; set; }
        internal bool ShutdownCaptureAttempted { get; set; }
        /// <summary>
        /// Defaults to 0 until a failure supplies a value.
        /// </summary>
        internal int HResult { get; set; }
        internal string FailureStage { get; set; } = "none";
        internal string ExceptionType { get; set; } = "none";
        /// <summary>
        /// From here on, -1 means no value was recorded; 0 is a real count.
        /// </summary>
        internal int LiveSupportedSqlCount { get; set; } = -1;
        internal int RegistryViewCount { get; set; } = -1;
        internal int RestoredLiveCount { get; set; } = -1;
        internal int NormalLiveCount { get; set; } = -1;
        internal int CaptureCandidateCount { get; set; } = -1;
        internal int CaptureWrittenCount { get; set; } = -1;
        internal int LastAuthoritativeTabCount { get; set; } = -1;
        /// <summary>
        /// A long, matching the long Generation above.
        /// </summary>
        internal long LastAuthoritativeGeneration { get; set; } = -1;
        internal string LastAuthoritativeSource { get; set; } = "none";
        internal int ShutdownDiscoveredTabCount { get; set; } = -1;
        internal bool ShutdownZeroAuthoritative { get; set; }
        internal bool ShutdownWriteSuppressed { get; set; }
        internal string SuppressionReason { get; set; } = "none";
        internal int PreviousPersistedTabCount { get; set; } = -1;
    }
}
