/*
 * Records one comparison between a saved tab and a live tab as a read-only set of flags and
 * strings. Saved and Live properties come in pairs, and each rule has an Evaluated flag that says
 * whether it was tried, kept apart from its match flag. The internal constructor stores every
 * value as given; it does not derive MatchResult or MatchRule from the other flags.
 */
namespace SytaFen.Core.SessionRecovery
{
    public sealed class SessionRecoveryMatchAttempt
    {
        /// <summary>
        /// Every argument is stored unchanged, except that the two kind strings are derived.
        /// </summary>
        internal SessionRecoveryMatchAttempt(bool savedIsTrueFileBacked, bool liveIsTrueFileBacked, bool savedHasDocumentName, bool liveHasDocumentName, bool savedHasMoniker, bool liveHasMoniker, string savedMonikerClass, string liveMonikerClass, bool savedContentEmpty, bool liveContentEmpty, bool recoveryIdMatch, bool recoveryIdRuleEvaluated, bool recoveryIdRuleMatched, bool filePathRuleEvaluated, bool filePathMatch, bool contentRuleEvaluated, bool contentRuleMatched, bool contentHashMatch, bool serverCompatible, bool databaseCompatible, SessionRecoveryMatchRule matchRule, bool matchResult)
        {
            // The kind strings mirror the file-backed flags, so savedIsTrueFileBacked false gives
            // SavedKind "unsaved", and true gives "file-backed".
            SavedKind = savedIsTrueFileBacked ? "file-backed" : "unsaved"; LiveKind = liveIsTrueFileBacked ? "file-backed" : "unsaved";
            SavedIsTrueFileBacked = savedIsTrueFileBacked; LiveIsTrueFileBacked = liveIsTrueFileBacked;
            SavedHasDocumentName = savedHasDocumentName; LiveHasDocumentName = liveHasDocumentName;
            SavedHasMoniker = savedHasMoniker; LiveHasMoniker = liveHasMoniker; SavedMonikerClass = savedMonikerClass; LiveMonikerClass = liveMonikerClass;
            SavedContentEmpty = savedContentEmpty; LiveContentEmpty = liveContentEmpty;
            RecoveryIdMatch = recoveryIdMatch; RecoveryIdRuleEvaluated = recoveryIdRuleEvaluated; RecoveryIdRuleMatched = recoveryIdRuleMatched; FilePathRuleEvaluated = filePathRuleEvaluated; FilePathMatch = filePathMatch; ContentRuleEvaluated = contentRuleEvaluated; ContentRuleMatched = contentRuleMatched; ContentHashMatch = contentHashMatch; ServerCompatible = serverCompatible; DatabaseCompatible = databaseCompatible; MatchRule = matchRule; MatchResult = matchResult;
        }
        public string SavedKind { get; }
        public string LiveKind { get; }
        public bool SavedIsTrueFileBacked { get; }
        public bool LiveIsTrueFileBacked { get; }
        public bool SavedHasDocumentName { get; }
        public bool LiveHasDocumentName { get; }
        public bool SavedHasMoniker { get; }
        public bool LiveHasMoniker { get; }
        public string SavedMonikerClass { get; }
        public string LiveMonikerClass { get; }
        public bool SavedContentEmpty { get; }
        public bool LiveContentEmpty { get; }
        public bool RecoveryIdMatch { get; }
        /// <summary>
        /// Read RecoveryIdRuleMatched together with this flag, since the constructor does not
        /// enforce any relation between them.
        /// </summary>
        public bool RecoveryIdRuleEvaluated { get; }
        public bool RecoveryIdRuleMatched { get; }
        public bool FilePathRuleEvaluated { get; }
        public bool FilePathMatch { get; }
        /// <summary>
        /// ContentRuleMatched and ContentHashMatch are separate inputs; the constructor does not
        /// link them.
        /// </summary>
        public bool ContentRuleEvaluated { get; }
        public bool ContentRuleMatched { get; }
        public bool ContentHashMatch { get; }
        public bool ServerCompatible { get; }
        public bool DatabaseCompatible { get; }
        public SessionRecoveryMatchRule MatchRule { get; }
        /// <summary>
        /// This is the caller's final verdict, not computed from the flags above.
        /// </summary>
        public bool MatchResult { get; }
    }
}
