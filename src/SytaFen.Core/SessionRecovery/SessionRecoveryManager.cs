using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SytaFen.Core.SessionRecovery
{
    /// <summary>Why a capture of the open SQL tabs was requested.</summary>
    public enum SessionRecoveryCaptureReason
    {
        NewTab,
        TextChanged,
        Save,
        ConnectionContext,
        NormalTabClose,
        ManualSave,
        ShutdownLive
    }

    /// <summary>The editor host: reads the open SQL tabs and reopens one saved tab.</summary>
    public interface ISessionRecoveryHost
    {
        Task<IReadOnlyList<SessionRecoveryTabState>> CaptureOpenTabsAsync(CancellationToken cancellationToken);

        Task<SessionRecoveryTabRestoreResult> RestoreTabAsync(SessionRecoveryTabState tab, CancellationToken cancellationToken);
    }

    /// <summary>Count-only outcome of restoring the saved tabs that are not open.</summary>
    public sealed class SessionRecoveryRestoreResult
    {
        /// <summary>
        /// Null when the load failed; every count read from the plan is then 0.
        /// </summary>
        private readonly SessionRecoveryRestorePlan plan;

        internal SessionRecoveryRestoreResult(
            SessionRecoveryLoadStatus loadStatus,
            SessionRecoveryFailure failure,
            bool snapshotAvailable,
            SessionRecoveryRestorePlan plan = null,
            int restoreCompletedCount = 0,
            int connectionContextRestoredCount = 0)
        {
            LoadStatus = loadStatus;
            Failure = failure;
            SnapshotAvailable = snapshotAvailable;
            this.plan = plan;
            RestoreCompletedCount = restoreCompletedCount;
            ConnectionContextRestoredCount = connectionContextRestoredCount;
        }

        public SessionRecoveryLoadStatus LoadStatus { get; }
        public SessionRecoveryFailure Failure { get; }
        public bool SnapshotAvailable { get; }
        public int SavedTabCount => plan?.SavedTabCount ?? 0;
        public int CurrentOpenTabCount => plan?.LiveTabCount ?? 0;
        public int DuplicateMatchCount => plan?.DuplicateMatchCount ?? 0;
        public int AlreadySatisfiedCount => plan?.AlreadySatisfiedCount ?? 0;
        public int MatchedByRecoveryLineageCount => plan?.MatchedByRecoveryLineageCount ?? 0;
        public int MatchedByFilePathCount => plan?.MatchedByFilePathCount ?? 0;
        public int MatchedByContentCount => plan?.MatchedByContentCount ?? 0;
        /// <summary>
        /// Equals RestoreRequestedCount, because every saved tab that matches no open tab is
        /// requested for restore.
        /// </summary>
        public int UnmatchedSavedCount => plan?.Missing.Count ?? 0;
        public int BlankLiveTabCount => plan?.BlankLiveTabCount ?? 0;
        public int FalseMatchPreventedCount => plan?.FalseMatchPreventedCount ?? 0;
        public IReadOnlyList<SessionRecoveryMatchAttempt> MatchAttempts =>
            plan?.MatchAttempts ?? Array.Empty<SessionRecoveryMatchAttempt>();
        public int RestoreRequestedCount => plan?.Missing.Count ?? 0;
        public int RestoreCompletedCount { get; }
        public int ConnectionContextRestoredCount { get; }
    }

    /// <summary>
    /// Saves the open SQL tabs as one encrypted snapshot and reopens the saved tabs that are missing.
    /// A shutdown capture that finds no tabs never replaces a snapshot that still holds tabs:
    /// the editor windows may already be gone by then.
    /// </summary>
    public sealed class SessionRecoveryManager
    {
        private readonly SessionRecoveryRepository repository;
        private readonly ISessionRecoveryHost host;
        /// <summary>
        /// Serialises saves and clears so the cached snapshot below tracks the file;
        /// RestoreMissingAsync does not take it.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The cache is filled lazily on the first save and reset by a successful clear.
        /// </summary>
        private bool persistedKnown;
        private SessionRecoverySession persisted;
        private int persistedBytes;

        public SessionRecoveryManager(SessionRecoveryRepository repository, ISessionRecoveryHost host)
        {
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        public bool HasSnapshot => repository.HasSnapshot;

        public async Task<SessionRecoverySaveResult> CaptureAsync(
            SessionRecoveryCaptureReason reason, CancellationToken cancellationToken)
        {
            IReadOnlyList<SessionRecoveryTabState> tabs;
            try
            {
                // The host is read before the gate is taken, so the gate covers only repository
                // work. Cancellation propagates, and any other exception becomes a failed result.
                tabs = await host.CaptureOpenTabsAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (!(exception is OperationCanceledException))
            {
                return SessionRecoverySaveResult.Failed(new SessionRecoveryFailure("capture", exception));
            }
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // The token only stops the save from starting; once Save runs, it finishes.
                return await Task.Run(() => Save(reason, tabs), cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }

        public async Task<SessionRecoveryRestoreResult> RestoreMissingAsync(CancellationToken cancellationToken)
        {
            var loaded = await Task.Run(() => repository.Load(), cancellationToken).ConfigureAwait(false);
            if (!loaded.Succeeded)
            {
                return new SessionRecoveryRestoreResult(loaded.Status, loaded.Failure, repository.HasSnapshot);
            }
            var live = await host.CaptureOpenTabsAsync(cancellationToken).ConfigureAwait(false);
            var plan = Plan(loaded.Session.Tabs, live);
            int completed = 0, connected = 0;
            SessionRecoveryFailure failure = null;
            // Tabs are restored one at a time in plan order. A failed tab does not stop the rest,
            // and only the first failure is reported.
            foreach (var tab in plan.Missing)
            {
                var restored = await host.RestoreTabAsync(tab, cancellationToken).ConfigureAwait(false);
                if (restored.Succeeded)
                {
                    completed++;
                    if (restored.ConnectionContextRestored) connected++;
                }
                else if (failure == null)
                {
                    failure = restored.Failure ?? new SessionRecoveryFailure("restore-tab");
                }
            }
            // A successful load implies a snapshot exists.
            return new SessionRecoveryRestoreResult(loaded.Status, failure, true, plan, completed, connected);
        }

        public async Task<bool> ClearAsync(CancellationToken cancellationToken)
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var cleared = await Task.Run(() => repository.TryClear(out _), cancellationToken).ConfigureAwait(false);
                if (cleared)
                {
                    // A successful clear marks the cache as known to be empty, so the next save
                    // does not reload from disk.
                    persistedKnown = true;
                    persisted = null;
                    persistedBytes = 0;
                }
                return cleared;
            }
            finally
            {
                gate.Release();
            }
        }

        private SessionRecoverySaveResult Save(
            SessionRecoveryCaptureReason reason, IReadOnlyList<SessionRecoveryTabState> tabs)
        {
            if (!persistedKnown)
            {
                var loaded = repository.HasSnapshot ? repository.Load() : null;
                persisted = loaded?.Session;
                persistedBytes = loaded?.EncryptedBytes ?? 0;
                persistedKnown = true;
            }
            // When nothing is persisted, persisted?.Tabs.Count is null and the comparison is
            // false, so an empty shutdown capture is then saved.
            if (reason == SessionRecoveryCaptureReason.ShutdownLive && tabs.Count == 0 && persisted?.Tabs.Count > 0)
            {
                return SessionRecoverySaveResult.Suppressed(
                    persisted, persistedBytes, 0, repository.HasSnapshot, "shutdown-zero-tabs");
            }
            var result = repository.Save(tabs, DateTimeOffset.UtcNow)
                .WithCaptureContext(tabs.Count, persisted?.Tabs.Count ?? -1);
            // A failed save leaves the cache on the last good snapshot.
            if (result.Succeeded)
            {
                persisted = result.Session;
                persistedBytes = result.EncryptedBytes;
            }
            return result;
        }

        /// <summary>
        /// Matches every saved tab against the open tabs, strongest rule first: the same recovery
        /// tab id (the tab is still open), the same file on disk, or the same unsaved text on a
        /// compatible connection. Each open tab satisfies one saved tab at most.
        /// </summary>
        private static SessionRecoveryRestorePlan Plan(
            IReadOnlyList<SessionRecoveryTabState> saved, IReadOnlyList<SessionRecoveryTabState> live)
        {
            // Greedy matching in TabOrder: an earlier saved tab claims a live tab before a later
            // saved tab that might match it by a stronger rule.
            var used = new bool[live.Count];
            var missing = new List<SessionRecoveryTabState>();
            var lineageIds = new List<string>();
            var attempts = new List<SessionRecoveryMatchAttempt>();
            int byPath = 0, byContent = 0, prevented = 0;
            foreach (var tab in saved.OrderBy(item => item.TabOrder))
            {
                SessionRecoveryMatchAttempt best = null, first = null;
                var bestIndex = -1;
                var blocked = false;
                for (var index = 0; index < live.Count; index++)
                {
                    if (used[index]) continue;
                    var attempt = Match(tab, live[index]);
                    // With no match, the first attempt is still recorded for diagnostics.
                    first = first ?? attempt;
                    // The same non-empty text exists but the content rule rejected the pair, for
                    // example on another server or when one side is a file. This counts as a
                    // prevented false match.
                    blocked |= attempt.ContentRuleEvaluated && attempt.ContentHashMatch && !attempt.SavedContentEmpty
                        && !attempt.ContentRuleMatched;
                    // The comparison is strictly greater, so on equal rules the lowest live index
                    // wins.
                    if (attempt.MatchResult && (best == null || Rank(attempt.MatchRule) > Rank(best.MatchRule)))
                    {
                        best = attempt;
                        bestIndex = index;
                    }
                }
                var chosen = best ?? first;
                if (chosen != null) attempts.Add(chosen);
                if (best == null)
                {
                    missing.Add(tab);
                    if (blocked) prevented++;
                    continue;
                }
                used[bestIndex] = true;
                // Only Content is left here, since a matching attempt never carries None.
                if (best.MatchRule == SessionRecoveryMatchRule.RecoveryLineage) lineageIds.Add(tab.RecoveryTabId);
                else if (best.MatchRule == SessionRecoveryMatchRule.FilePath) byPath++;
                else byContent++;
            }
            // Counts every live tab, including those already used for a match.
            var blank = live.Count(item => !IsTrueFile(item) && string.IsNullOrWhiteSpace(item.SqlText));
            return new SessionRecoveryRestorePlan(
                missing, lineageIds, byPath + byContent, attempts, saved.Count, live.Count,
                lineageIds.Count, byPath, byContent, blank, prevented);
        }

        private static SessionRecoveryMatchAttempt Match(SessionRecoveryTabState saved, SessionRecoveryTabState live)
        {
            bool savedFile = IsTrueFile(saved), liveFile = IsTrueFile(live);
            bool savedEmpty = string.IsNullOrWhiteSpace(saved.SqlText), liveEmpty = string.IsNullOrWhiteSpace(live.SqlText);
            var idMatch = string.Equals(saved.RecoveryTabId, live.RecoveryTabId, StringComparison.Ordinal);
            var pathRule = savedFile && liveFile;
            // File paths are compared ordinally, ignoring case.
            var pathMatch = pathRule && string.Equals(saved.FilePath, live.FilePath, StringComparison.OrdinalIgnoreCase);
            // Content matching applies only when neither side is a true file.
            var contentRule = !savedFile && !liveFile;
            var hashMatch = string.Equals(saved.ContentHash, live.ContentHash, StringComparison.Ordinal);
            bool server = Compatible(saved.ServerName, live.ServerName), database = Compatible(saved.DatabaseName, live.DatabaseName);
            // Blank saved text is excluded so that empty tabs never pair with each other through
            // equal hashes.
            var contentMatch = contentRule && hashMatch && !savedEmpty && server && database;
            // Precedence within one pair follows the same order as Rank.
            var rule = idMatch ? SessionRecoveryMatchRule.RecoveryLineage
                : pathMatch ? SessionRecoveryMatchRule.FilePath
                : contentMatch ? SessionRecoveryMatchRule.Content
                : SessionRecoveryMatchRule.None;
            return new SessionRecoveryMatchAttempt(
                savedFile, liveFile, saved.HasDocumentName, live.HasDocumentName, saved.HasMoniker, live.HasMoniker,
                saved.MonikerClass.ToString(), live.MonikerClass.ToString(), savedEmpty, liveEmpty,
                idMatch, true, idMatch, pathRule, pathMatch, contentRule, contentMatch, hashMatch,
                server, database, rule, rule != SessionRecoveryMatchRule.None);
        }

        private static int Rank(SessionRecoveryMatchRule rule)
            => rule == SessionRecoveryMatchRule.RecoveryLineage ? 3
                : rule == SessionRecoveryMatchRule.FilePath ? 2
                : rule == SessionRecoveryMatchRule.Content ? 1 : 0;

        /// <summary>
        /// A file-backed tab with a blank path is treated as unsaved text and falls under the
        /// content rule.
        /// </summary>
        private static bool IsTrueFile(SessionRecoveryTabState tab)
            => tab.IsFileBacked && !string.IsNullOrWhiteSpace(tab.FilePath);

        /// <summary>
        /// An empty name on either side is compatible. For example, "Sales" with "" matches, and
        /// "sales" with "SALES" matches.
        /// </summary>
        private static bool Compatible(string saved, string live)
            => string.IsNullOrEmpty(saved) || string.IsNullOrEmpty(live)
                || string.Equals(saved, live, StringComparison.OrdinalIgnoreCase);
    }
}
