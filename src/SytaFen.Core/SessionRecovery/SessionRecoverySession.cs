using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SytaFen.Core.SessionRecovery
{
    /// <summary>
    /// One saved snapshot of the open tabs.
    /// </summary>
    public sealed class SessionRecoverySession
    {
        public SessionRecoverySession(string sessionId, DateTimeOffset savedAtUtc, IEnumerable<SessionRecoveryTabState> tabs)
        {
            SessionId = sessionId;
            SavedAtUtc = savedAtUtc;
            // The tabs are copied to an array, so later changes to the source sequence do not
            // reach the session. A null sequence throws.
            Tabs = new ReadOnlyCollection<SessionRecoveryTabState>((tabs ?? throw new ArgumentNullException(nameof(tabs))).ToArray());
        }
        public string SessionId { get; }
        public DateTimeOffset SavedAtUtc { get; }
        public IReadOnlyList<SessionRecoveryTabState> Tabs { get; }
    }

    /// <summary>
    /// Immutable state of one SQL tab, used both for saved tabs and for live ones.
    /// </summary>
    public sealed class SessionRecoveryTabState
    {
        public SessionRecoveryTabState(
            string recoveryTabId,
            int tabOrder,
            string documentKind,
            string sqlText,
            bool isFileBacked,
            string filePath,
            bool isDirty,
            int caretPosition,
            int selectionStart,
            int selectionLength,
            string serverName,
            string databaseName,
            bool hasDocumentName = false,
            bool hasMoniker = false,
            SessionRecoveryMonikerClass monikerClass = SessionRecoveryMonikerClass.Unknown)
        {
            // Nulls become empty strings, so matching and hashing never see null.
            RecoveryTabId = recoveryTabId ?? string.Empty;
            TabOrder = tabOrder;
            DocumentKind = documentKind ?? string.Empty;
            SqlText = sqlText ?? string.Empty;
            IsFileBacked = isFileBacked;
            FilePath = filePath ?? string.Empty;
            IsDirty = isDirty;
            CaretPosition = caretPosition;
            SelectionStart = selectionStart;
            SelectionLength = selectionLength;
            ServerName = serverName ?? string.Empty;
            DatabaseName = databaseName ?? string.Empty;
            HasDocumentName = hasDocumentName;
            HasMoniker = hasMoniker;
            MonikerClass = monikerClass;
            // Computed once from the normalised text. Saved and live tabs both pass through this
            // constructor, so their hashes are comparable.
            ContentHash = SessionRecoveryContentHash.Compute(SqlText);
        }
        public string RecoveryTabId { get; }
        public int TabOrder { get; }
        public string DocumentKind { get; }
        public string SqlText { get; }
        public bool IsFileBacked { get; }
        public string FilePath { get; }
        public bool IsDirty { get; }
        public int CaretPosition { get; }
        public int SelectionStart { get; }
        public int SelectionLength { get; }
        public string ServerName { get; }
        public string DatabaseName { get; }
        public bool HasDocumentName { get; }
        public bool HasMoniker { get; }
        public SessionRecoveryMonikerClass MonikerClass { get; }
        public string ContentHash { get; }
    }

    /// <summary>Document identity facts of a tab, derived from its file path where the host gave none.</summary>
    public sealed class SessionRecoveryDocumentIdentity
    {
        private SessionRecoveryDocumentIdentity(bool hasDocumentName, bool hasMoniker, SessionRecoveryMonikerClass monikerClass)
        { HasDocumentName = hasDocumentName; HasMoniker = hasMoniker; MonikerClass = monikerClass; }
        public bool HasDocumentName { get; }
        public bool HasMoniker { get; }
        public SessionRecoveryMonikerClass MonikerClass { get; }
        /// <summary>
        /// A non-blank path implies both a name and a moniker. The moniker class is FilePath only
        /// if fileExists returns true, and fileExists is never called for a blank path.
        /// </summary>
        public static SessionRecoveryDocumentIdentity Classify(string filePath, Func<string, bool> fileExists, bool hasDocumentName, bool hasMoniker)
        {
            var named = !string.IsNullOrWhiteSpace(filePath);
            return new SessionRecoveryDocumentIdentity(
                hasDocumentName || named,
                hasMoniker || named,
                named && fileExists(filePath) ? SessionRecoveryMonikerClass.FilePath : SessionRecoveryMonikerClass.Unknown);
        }
    }
}
