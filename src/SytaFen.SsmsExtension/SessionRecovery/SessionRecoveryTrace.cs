/*
 * Keeps one process-wide diagnostic record of the latest session-recovery activity and renders it
 * as key=value text. Capture, restore, clear and shutdown code report progress through the
 * internal methods. Each method edits the shared snapshot through Mutate under a single lock, and
 * Format copies the snapshot under that same lock before building its text from the copy.
 * Initialize replaces the whole record, so it belongs before the other calls; every later call
 * overwrites only the fields it owns. Counts held at -1 print as not-observed, which keeps a value
 * never reported apart from a real zero.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SytaFen.Core.SessionRecovery;

namespace SytaFen.SsmsExtension.SessionRecovery
{
    internal static class SessionRecoveryTrace
    {
        /// <summary>
        /// Guards every write to current and Format's copy of it, so a report never shows half of a
        /// multi-field update.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// The live record that the reporting methods edit in place; it stays the initial snapshot
        /// until Initialize swaps in a fresh one with Enabled set.
        /// </summary>
        private static SessionRecoveryTraceSnapshot current = new SessionRecoveryTraceSnapshot();

        /// <summary>
        /// Replaces the record instead of editing it, which drops every counter, match attempt,
        /// authoritative marker and failure from earlier activity; apart from the three flags set
        /// here, every field takes the snapshot type's initial value.
        /// </summary>
        internal static void Initialize(bool autoSaveEnabled, bool snapshotAvailable)
        {
            lock (Gate)
                current = new SessionRecoveryTraceSnapshot
                {
                    Enabled = true,
                    AutoSaveEnabled = autoSaveEnabled,
                    SnapshotAvailable = snapshotAvailable,
                };
        }

        internal static void SetAutoSave(bool enabled)
            => Mutate(snapshot => snapshot.AutoSaveEnabled = enabled);

        /// <summary>
        /// Sets a one-way flag; nothing in this class clears it except Initialize replacing the
        /// record.
        /// </summary>
        internal static void ShutdownStarted()
            => Mutate(snapshot => snapshot.ShutdownStarted = true);

        /// <summary>
        /// Marks the start of a capture and resets the per-capture outputs, so a stale result from
        /// the previous capture cannot be read as belonging to this one.
        /// </summary>
        internal static void CaptureRequested(
            SessionRecoveryCaptureReason reason,
            long generation)
        {
            Mutate(snapshot =>
            {
                snapshot.CaptureRequested = true;
                snapshot.CaptureReason = reason.ToString();
                snapshot.CaptureCompleted = false;
                // -1 makes the candidate and written counts print as not-observed until
                // LivePopulationObserved and CaptureFinished report them.
                snapshot.CaptureCandidateCount = -1;
                snapshot.CaptureWrittenCount = -1;
                snapshot.Generation = generation;
                // Only a live shutdown capture resets the shutdown fields; any other reason leaves
                // the last shutdown outcome visible.
                if (reason == SessionRecoveryCaptureReason.ShutdownLive)
                {
                    snapshot.ShutdownCaptureAttempted = true;
                    snapshot.ShutdownDiscoveredTabCount = -1;
                    snapshot.ShutdownZeroAuthoritative = false;
                    snapshot.ShutdownWriteSuppressed = false;
                    snapshot.SuppressionReason = "none";
                }
            });
        }

        /// <summary>
        /// Records the outcome of the capture begun by CaptureRequested; a null result reads as an
        /// unsuccessful capture with zero tabs and zero bytes.
        /// </summary>
        internal static void CaptureFinished(
            SessionRecoverySaveResult result,
            SessionRecoveryCaptureReason reason,
            long generation)
        {
            Mutate(snapshot =>
            {
                snapshot.CaptureCompleted = result?.Succeeded == true;
                snapshot.SavedTabCount = result?.TabCount ?? 0;
                // The written count equals the tab count only for a successful, unsuppressed
                // write. For example, a successful capture of 5 tabs with WriteSuppressed set
                // leaves saved-tab-count at 5 but capture-written-count at 0.
                snapshot.CaptureWrittenCount = result?.Succeeded == true &&
                                               !result.WriteSuppressed
                    ? result.TabCount
                    : 0;
                snapshot.EncryptedBytes = result?.EncryptedBytes ?? 0;
                snapshot.Generation = generation;
                // SnapshotAvailable changes only when the result carries a value; a null result or
                // an unset value keeps the previous flag.
                if (result?.SnapshotAvailableAfterCapture.HasValue == true)
                    snapshot.SnapshotAvailable =
                        result.SnapshotAvailableAfterCapture.Value;
                if (reason == SessionRecoveryCaptureReason.ShutdownLive)
                {
                    // A null result falls back to -1, so the discovered and previous persisted
                    // counts print as not-observed rather than zero.
                    snapshot.ShutdownDiscoveredTabCount =
                        result?.DiscoveredTabCount ?? -1;
                    snapshot.ShutdownWriteSuppressed =
                        result?.WriteSuppressed == true;
                    snapshot.SuppressionReason =
                        result?.SuppressionReason ?? "none";
                    snapshot.PreviousPersistedTabCount =
                        result?.PreviousPersistedTabCount ?? -1;
                    // True only when a successful shutdown capture found zero tabs and actually
                    // wrote that empty state.
                    snapshot.ShutdownZeroAuthoritative =
                        result?.Succeeded == true &&
                        result.DiscoveredTabCount == 0 &&
                        !result.WriteSuppressed;
                }

                // The last-authoritative fields move only on a write that really happened, so a
                // suppressed or failed capture keeps the prior tab count, generation and source.
                if (result?.Succeeded == true && !result.WriteSuppressed)
                {
                    snapshot.LastAuthoritativeTabCount = result.TabCount;
                    snapshot.LastAuthoritativeGeneration = generation;
                    snapshot.LastAuthoritativeSource = Source(reason);
                }
                // Runs even on success: a null failure resets the failure fields to none, none and
                // 0, so they always describe the latest call that applied failures.
                ApplyFailure(snapshot, result?.Failure);
            });
        }

        /// <summary>
        /// Stores the live tab counts seen while choosing capture candidates, exactly as given; a
        /// caller passing -1 makes a field print as not-observed.
        /// </summary>
        internal static void LivePopulationObserved(
            int liveSupportedSqlCount,
            int registryViewCount,
            int restoredLiveCount,
            int normalLiveCount,
            int captureCandidateCount)
        {
            Mutate(snapshot =>
            {
                snapshot.LiveSupportedSqlCount = liveSupportedSqlCount;
                snapshot.RegistryViewCount = registryViewCount;
                snapshot.RestoredLiveCount = restoredLiveCount;
                snapshot.NormalLiveCount = normalLiveCount;
                snapshot.CaptureCandidateCount = captureCandidateCount;
            });
        }

        /// <summary>
        /// A running total that only grows; only Initialize resets it, because it replaces the
        /// whole snapshot.
        /// </summary>
        internal static void RestoredViewRegistered()
            => Mutate(snapshot => snapshot.RestoredViewRegistrationCount++);

        internal static void RestoredViewRegistrationFailed()
            => Mutate(snapshot => snapshot.RestoredViewRegistrationFailures++);

        /// <summary>
        /// Flags both the load and the restore as attempted; RestoreFinished later records whether
        /// the load succeeded.
        /// </summary>
        internal static void RestoreStarted()
            => Mutate(snapshot =>
            {
                snapshot.LoadAttempted = true;
                snapshot.RestoreCommandInvoked = true;
            });

        /// <summary>
        /// Copies the restore outcome field by field. With a null result every count becomes 0,
        /// LoadSucceeded becomes false and the match attempt list becomes empty.
        /// </summary>
        internal static void RestoreFinished(SessionRecoveryRestoreResult result)
            => Mutate(snapshot =>
            {
                snapshot.LoadSucceeded =
                    result?.LoadStatus == SessionRecoveryLoadStatus.Success;
                // Unlike CaptureFinished, a null result here forces SnapshotAvailable to false
                // instead of keeping the old value.
                snapshot.SnapshotAvailable = result?.SnapshotAvailable == true;
                snapshot.SavedTabCount = result?.SavedTabCount ?? 0;
                snapshot.CurrentOpenTabCount = result?.CurrentOpenTabCount ?? 0;
                snapshot.DuplicateMatchCount = result?.DuplicateMatchCount ?? 0;
                snapshot.MatchedByRecoveryLineageCount =
                    result?.MatchedByRecoveryLineageCount ?? 0;
                snapshot.MatchedByFilePathCount =
                    result?.MatchedByFilePathCount ?? 0;
                snapshot.MatchedByContentCount =
                    result?.MatchedByContentCount ?? 0;
                snapshot.UnmatchedSavedCount = result?.UnmatchedSavedCount ?? 0;
                // Already-open adds two result counts; for example, 2 duplicate matches plus 1
                // already satisfied tab gives 3.
                snapshot.AlreadyOpenCount =
                    (result?.DuplicateMatchCount ?? 0) +
                    (result?.AlreadySatisfiedCount ?? 0);
                snapshot.BlankLiveTabCount = result?.BlankLiveTabCount ?? 0;
                snapshot.FalseMatchPreventedCount =
                    result?.FalseMatchPreventedCount ?? 0;
                snapshot.MatchAttemptCount = result?.MatchAttempts.Count ?? 0;
                // ToArray stores a copy, so later changes to the result's list do not alter the
                // recorded attempts.
                snapshot.MatchAttempts =
                    result?.MatchAttempts.ToArray() ??
                    Array.Empty<SessionRecoveryMatchAttempt>();
                snapshot.RestoreRequestedCount = result?.RestoreRequestedCount ?? 0;
                snapshot.RestoreCompletedCount = result?.RestoreCompletedCount ?? 0;
                snapshot.ConnectionContextRestoredCount =
                    result?.ConnectionContextRestoredCount ?? 0;
                ApplyFailure(snapshot, result?.Failure);
            });

        internal static void ClearStarted()
            => Mutate(snapshot => snapshot.ClearCommandInvoked = true);

        /// <summary>
        /// Only a successful clear drops the snapshot-available flag and resets the authoritative
        /// markers to -1 and none; a failed clear leaves them unchanged and records only the
        /// failure.
        /// </summary>
        internal static void ClearFinished(
            bool succeeded,
            SessionRecoveryFailure failure = null)
        {
            Mutate(snapshot =>
            {
                if (succeeded)
                {
                    snapshot.SnapshotAvailable = false;
                    snapshot.LastAuthoritativeTabCount = -1;
                    snapshot.LastAuthoritativeGeneration = -1;
                    snapshot.LastAuthoritativeSource = "none";
                }
                ApplyFailure(snapshot, failure);
            });
        }

        /// <summary>
        /// Renders the record as one key=value line per field, plus one line per match attempt, and
        /// returns the result as a single string.
        /// </summary>
        internal static string Format()
        {
            SessionRecoveryTraceSnapshot snapshot;
            // Only the copy is taken under the lock; the string is built outside it, so reporters
            // are not blocked while the text is formatted.
            lock (Gate)
                snapshot = Clone(current);

            var builder = new System.Text.StringBuilder();
            builder.AppendLine("Latest Session Recovery:");
            builder.AppendLine("enabled=" + Lower(snapshot.Enabled));
            builder.AppendLine("auto-save-enabled=" +
                               Lower(snapshot.AutoSaveEnabled));
            builder.AppendLine("capture-requested=" +
                               Lower(snapshot.CaptureRequested));
            builder.AppendLine("capture-reason=" + snapshot.CaptureReason);
            builder.AppendLine("capture-completed=" +
                               Lower(snapshot.CaptureCompleted));
            builder.AppendLine("saved-tab-count=" +
                               snapshot.SavedTabCount.ToString());
            builder.AppendLine("encrypted-bytes=" +
                               snapshot.EncryptedBytes.ToString());
            builder.AppendLine("generation=" +
                               snapshot.Generation.ToString());
            builder.AppendLine("load-attempted=" +
                               Lower(snapshot.LoadAttempted));
            builder.AppendLine("load-succeeded=" +
                               Lower(snapshot.LoadSucceeded));
            builder.AppendLine("snapshot-available=" +
                               Lower(snapshot.SnapshotAvailable));
            builder.AppendLine("restore-command-invoked=" +
                               Lower(snapshot.RestoreCommandInvoked));
            builder.AppendLine("current-open-tab-count=" +
                               snapshot.CurrentOpenTabCount.ToString());
            builder.AppendLine("duplicate-match-count=" +
                               snapshot.DuplicateMatchCount.ToString());
            builder.AppendLine("live-tab-count=" +
                               snapshot.CurrentOpenTabCount.ToString());
            builder.AppendLine("matched-by-recovery-lineage=" +
                               snapshot.MatchedByRecoveryLineageCount.ToString());
            builder.AppendLine("matched-by-file-path=" +
                               snapshot.MatchedByFilePathCount.ToString());
            builder.AppendLine("matched-by-content=" +
                               snapshot.MatchedByContentCount.ToString());
            builder.AppendLine("unmatched-saved-count=" +
                               snapshot.UnmatchedSavedCount.ToString());
            builder.AppendLine("restored-count=" +
                               snapshot.RestoreCompletedCount.ToString());
            builder.AppendLine("already-open-count=" +
                               snapshot.AlreadyOpenCount.ToString());
            builder.AppendLine("blank-live-tab-count=" +
                               snapshot.BlankLiveTabCount.ToString());
            builder.AppendLine("false-match-prevented-count=" +
                               snapshot.FalseMatchPreventedCount.ToString());
            builder.AppendLine("match-attempt-count=" +
                               snapshot.MatchAttemptCount.ToString());
            // These fields use -1 for unreported, so Observed prints not-observed instead of the
            // raw -1.
            builder.AppendLine("live-supported-sql-count=" +
                               Observed(snapshot.LiveSupportedSqlCount));
            builder.AppendLine("registry-view-count=" +
                               Observed(snapshot.RegistryViewCount));
            builder.AppendLine("restored-live-count=" +
                               Observed(snapshot.RestoredLiveCount));
            builder.AppendLine("normal-live-count=" +
                               Observed(snapshot.NormalLiveCount));
            builder.AppendLine("capture-candidate-count=" +
                               Observed(snapshot.CaptureCandidateCount));
            builder.AppendLine("capture-written-count=" +
                               Observed(snapshot.CaptureWrittenCount));
            builder.AppendLine("restored-view-registration-count=" +
                               snapshot.RestoredViewRegistrationCount.ToString());
            builder.AppendLine("restored-view-registration-failures=" +
                               snapshot.RestoredViewRegistrationFailures.ToString());
            // Each attempt becomes one semicolon-separated line numbered from 1, such as
            // match-attempt-1=saved-kind=...; booleans print as yes or no here, unlike the
            // true/false used on the other lines.
            for (int i = 0; i < snapshot.MatchAttempts.Count; i++)
            {
                SessionRecoveryMatchAttempt attempt = snapshot.MatchAttempts[i];
                builder.Append("match-attempt-")
                    .Append(i + 1)
                    .Append('=')
                    .Append("saved-kind=").Append(attempt.SavedKind)
                    .Append(";live-kind=").Append(attempt.LiveKind)
                    .Append(";saved-is-true-file-backed=")
                    .Append(YesNo(attempt.SavedIsTrueFileBacked))
                    .Append(";live-is-true-file-backed=")
                    .Append(YesNo(attempt.LiveIsTrueFileBacked))
                    .Append(";saved-has-document-name=")
                    .Append(YesNo(attempt.SavedHasDocumentName))
                    .Append(";live-has-document-name=")
                    .Append(YesNo(attempt.LiveHasDocumentName))
                    .Append(";saved-has-moniker=")
                    .Append(YesNo(attempt.SavedHasMoniker))
                    .Append(";live-has-moniker=")
                    .Append(YesNo(attempt.LiveHasMoniker))
                    .Append(";saved-moniker-class=")
                    .Append(attempt.SavedMonikerClass)
                    .Append(";live-moniker-class=")
                    .Append(attempt.LiveMonikerClass)
                    .Append(";saved-content-empty=")
                    .Append(YesNo(attempt.SavedContentEmpty))
                    .Append(";live-content-empty=")
                    .Append(YesNo(attempt.LiveContentEmpty))
                    .Append(";file-path-rule-evaluated=")
                    .Append(YesNo(attempt.FilePathRuleEvaluated))
                    .Append(";file-path-rule-matched=")
                    .Append(YesNo(attempt.FilePathMatch))
                    .Append(";recovery-id-rule-evaluated=")
                    .Append(YesNo(attempt.RecoveryIdRuleEvaluated))
                    .Append(";recovery-id-rule-matched=")
                    .Append(YesNo(attempt.RecoveryIdRuleMatched))
                    .Append(";content-rule-evaluated=")
                    .Append(YesNo(attempt.ContentRuleEvaluated))
                    .Append(";content-rule-matched=")
                    .Append(YesNo(attempt.ContentRuleMatched))
                    .Append(";final-match-rule=")
                    .Append(MatchRule(attempt.MatchRule))
                    .Append(";recovery-id-match=")
                    .Append(YesNo(attempt.RecoveryIdMatch))
                    .Append(";file-path-match=")
                    .Append(YesNo(attempt.FilePathMatch))
                    .Append(";content-hash-match=")
                    .Append(YesNo(attempt.ContentHashMatch))
                    .Append(";server-compatible=")
                    .Append(YesNo(attempt.ServerCompatible))
                    .Append(";database-compatible=")
                    .Append(YesNo(attempt.DatabaseCompatible))
                    .Append(";match-rule=")
                    .Append(MatchRule(attempt.MatchRule))
                    .Append(";match-result=")
                    .Append(YesNo(attempt.MatchResult))
                    .AppendLine();
            }
            builder.AppendLine("restore-requested-count=" +
                               snapshot.RestoreRequestedCount.ToString());
            builder.AppendLine("restore-completed-count=" +
                               snapshot.RestoreCompletedCount.ToString());
            builder.AppendLine("connection-context-restored-count=" +
                               snapshot.ConnectionContextRestoredCount.ToString());
            builder.AppendLine("clear-command-invoked=" +
                               Lower(snapshot.ClearCommandInvoked));
            // After a successful clear these lines print not-observed, not-observed and none.
            builder.AppendLine("last-authoritative-tab-count=" +
                               Observed(snapshot.LastAuthoritativeTabCount));
            builder.AppendLine("last-authoritative-generation=" +
                               Observed(snapshot.LastAuthoritativeGeneration));
            builder.AppendLine("last-authoritative-source=" +
                               snapshot.LastAuthoritativeSource);
            builder.AppendLine("shutdown-started=" +
                               Lower(snapshot.ShutdownStarted));
            builder.AppendLine("shutdown-capture-attempted=" +
                               Lower(snapshot.ShutdownCaptureAttempted));
            builder.AppendLine("shutdown-discovered-tab-count=" +
                               Observed(snapshot.ShutdownDiscoveredTabCount));
            builder.AppendLine("shutdown-zero-authoritative=" +
                               Lower(snapshot.ShutdownZeroAuthoritative));
            builder.AppendLine("shutdown-write-suppressed=" +
                               Lower(snapshot.ShutdownWriteSuppressed));
            builder.AppendLine("suppression-reason=" +
                               snapshot.SuppressionReason);
            builder.AppendLine("previous-persisted-tab-count=" +
                               Observed(snapshot.PreviousPersistedTabCount));
            // The failure lines show none, none and 0 when the latest call that applied failures
            // had no failure.
            builder.AppendLine("failure-stage=" + snapshot.FailureStage);
            builder.AppendLine("exception-type=" + snapshot.ExceptionType);
            builder.AppendLine("hresult=" +
                               snapshot.HResult.ToString());
            return builder.ToString();
        }

        /// <summary>
        /// Central write path: the delegate runs on the live snapshot while Gate is held, so every
        /// field it sets becomes visible to Format together.
        /// </summary>
        private static void Mutate(Action<SessionRecoveryTraceSnapshot> mutation)
        {
            lock (Gate)
                mutation(current);
        }

        /// <summary>
        /// Overwrites all three failure fields. A null failure yields none, none and 0, and a null
        /// stage or exception type on its own also yields none.
        /// </summary>
        private static void ApplyFailure(
            SessionRecoveryTraceSnapshot snapshot,
            SessionRecoveryFailure failure)
        {
            snapshot.FailureStage = failure?.Stage ?? "none";
            snapshot.ExceptionType = failure?.ExceptionType ?? "none";
            snapshot.HResult = failure?.HResult ?? 0;
        }

        /// <summary>
        /// Gives fixed lowercase text, where bool.ToString would give True and False.
        /// </summary>
        private static string Lower(bool value)
            => value ? "true" : "false";

        private static string YesNo(bool value)
            => value ? "yes" : "no";

        /// <summary>
        /// Maps the final rule to its report name; any value other than the three listed prints as
        /// none.
        /// </summary>
        private static string MatchRule(SessionRecoveryMatchRule value)
        {
            switch (value)
            {
                case SessionRecoveryMatchRule.RecoveryLineage:
                    return "recovery-lineage";
                case SessionRecoveryMatchRule.FilePath:
                    return "file-path";
                case SessionRecoveryMatchRule.Content:
                    return "content";
                default:
                    return "none";
            }
        }

        /// <summary>
        /// For example, -1 prints not-observed and 0 prints 0; int counts widen to long, so they
        /// share this helper.
        /// </summary>
        private static string Observed(long value)
            => value < 0 ? "not-observed" : value.ToString();

        /// <summary>
        /// Labels the source of an authoritative write; any reason other than the three named ones
        /// is reported as normal-debounce.
        /// </summary>
        private static string Source(SessionRecoveryCaptureReason reason)
            => reason == SessionRecoveryCaptureReason.ManualSave
                ? "manual-save"
                : reason == SessionRecoveryCaptureReason.NormalTabClose
                    ? "normal-tab-close"
                    : reason == SessionRecoveryCaptureReason.ShutdownLive
                        ? "shutdown-live"
                        : "normal-debounce";

        /// <summary>
        /// Field-by-field copy for Format. MatchAttempts is copied with ToArray so the report does
        /// not share the live list, and any field added to the snapshot type must also be added
        /// here or it prints its default.
        /// </summary>
        private static SessionRecoveryTraceSnapshot Clone(
            SessionRecoveryTraceSnapshot value)
            => new SessionRecoveryTraceSnapshot
            {
                Enabled = value.Enabled,
                AutoSaveEnabled = value.AutoSaveEnabled,
                CaptureRequested = value.CaptureRequested,
                CaptureReason = value.CaptureReason,
                CaptureCompleted = value.CaptureCompleted,
                SavedTabCount = value.SavedTabCount,
                EncryptedBytes = value.EncryptedBytes,
                Generation = value.Generation,
                LoadAttempted = value.LoadAttempted,
                LoadSucceeded = value.LoadSucceeded,
                SnapshotAvailable = value.SnapshotAvailable,
                RestoreCommandInvoked = value.RestoreCommandInvoked,
                CurrentOpenTabCount = value.CurrentOpenTabCount,
                DuplicateMatchCount = value.DuplicateMatchCount,
                MatchedByRecoveryLineageCount = value.MatchedByRecoveryLineageCount,
                MatchedByFilePathCount = value.MatchedByFilePathCount,
                MatchedByContentCount = value.MatchedByContentCount,
                UnmatchedSavedCount = value.UnmatchedSavedCount,
                AlreadyOpenCount = value.AlreadyOpenCount,
                BlankLiveTabCount = value.BlankLiveTabCount,
                FalseMatchPreventedCount = value.FalseMatchPreventedCount,
                MatchAttemptCount = value.MatchAttemptCount,
                MatchAttempts = value.MatchAttempts.ToArray(),
                LiveSupportedSqlCount = value.LiveSupportedSqlCount,
                RegistryViewCount = value.RegistryViewCount,
                RestoredLiveCount = value.RestoredLiveCount,
                NormalLiveCount = value.NormalLiveCount,
                CaptureCandidateCount = value.CaptureCandidateCount,
                CaptureWrittenCount = value.CaptureWrittenCount,
                RestoredViewRegistrationCount = value.RestoredViewRegistrationCount,
                RestoredViewRegistrationFailures = value.RestoredViewRegistrationFailures,
                RestoreRequestedCount = value.RestoreRequestedCount,
                RestoreCompletedCount = value.RestoreCompletedCount,
                ConnectionContextRestoredCount = value.ConnectionContextRestoredCount,
                ClearCommandInvoked = value.ClearCommandInvoked,
                LastAuthoritativeTabCount = value.LastAuthoritativeTabCount,
                LastAuthoritativeGeneration = value.LastAuthoritativeGeneration,
                LastAuthoritativeSource = value.LastAuthoritativeSource,
                ShutdownStarted = value.ShutdownStarted,
                ShutdownCaptureAttempted = value.ShutdownCaptureAttempted,
                ShutdownDiscoveredTabCount = value.ShutdownDiscoveredTabCount,
                ShutdownZeroAuthoritative = value.ShutdownZeroAuthoritative,
                ShutdownWriteSuppressed = value.ShutdownWriteSuppressed,
                SuppressionReason = value.SuppressionReason,
                PreviousPersistedTabCount = value.PreviousPersistedTabCount,
                FailureStage = value.FailureStage,
                ExceptionType = value.ExceptionType,
                HResult = value.HResult,
            };
    }
}
