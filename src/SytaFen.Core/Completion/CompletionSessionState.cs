/*
 * Decides whether a SQL completion session can open at the caret, then guards that session through
 * later edits until it commits or is dismissed. TryStart classifies the caret position with the
 * lexical scanner and several context detectors, and picks the token to complete. It checks that
 * token's prefix against keyword suggestions and captures the result as immutable permission flags
 * plus the opening token, version and text. Each later call takes the private gate, revalidates
 * the current document or host input against the last accepted token and version, then answers a
 * commit, dismiss or continue question. A failed check makes the session inactive for good, so
 * callers must start a new one with TryStart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaFen.Core.Alteration;
using SytaFen.Core.Creation;
using SytaFen.Core.Language;
using SytaFen.Core.Scanning;

namespace SytaFen.Core.Completion
{
    /// <summary>
    /// Tracks one database-object completion session, including the document snapshot
    /// at which the session was opened.
    /// </summary>
    public sealed class CompletionSessionState
    {
        /// <summary>
        /// Tries to open a completion session at the current caret position.
        /// </summary>
        /// <param name="text">The document text.</param>
        /// <param name="snapshotVersion">The document snapshot version.</param>
        /// <param name="caretPosition">The zero-based caret position.</param>
        /// <param name="state">Receives the session state when one is available.</param>
        /// <param name="options">Completion behavior options; defaults when supplied as null.</param>
        /// <returns><see langword="true"/> when a database-object session is available.</returns>
        public static bool TryStart(
            string text,
            int snapshotVersion,
            int caretPosition,
            out CompletionSessionState state,
            CompletionOptions options = null)
        {
            // A null options argument falls back to the shared defaults, so every later read of
            // options, such as MinimumPrefixLength and KeywordCaseStyle, can rely on a value.
            options = options ?? CompletionOptions.Default;
            // A fresh keyword service is created per call and handed to the new session, so every
            // later suggestion query in that session uses this same instance.
            var keywordService = new KeywordCompletionService();
            // One lexical scan supplies the statement context, the alias-dot flag, the
            // column-expression flag and whether completion is allowed at the caret; several flags
            // below are derived from it.
            var fastContext = SqlLexicalContextScanner.Scan(text, caretPosition);
            // While the name in a DECLARE is being typed, no session opens at all, before any
            // other detector runs.
            if (DeclareCompletionContext.IsVariableNamePhase(text, caretPosition))
            {
                state = null;
                return false;
            }

            // CREATE detection wins over ALTER: ALTER is only tried when CREATE did not match.
            // Every flag below is forced false in either assistant context, so an assistant
            // session carries only its own token.
            var isCreateAssistantContext = CreateContextDetector.TryDetect(text, caretPosition, out var createContext);
            AlterContext alterContext = null;
            var isAlterAssistantContext = !isCreateAssistantContext &&
                AlterContextDetector.TryDetect(text, caretPosition, out alterContext);
            // Object names are offered in table-source, update, insert and execute target
            // positions, or right after an alias followed by a dot.
            var isDatabaseObjectContext = !isCreateAssistantContext && !isAlterAssistantContext &&
                (IsDatabaseObjectContext(fastContext.StatementContext) || fastContext.IsAfterAliasDot);
            var isColumnExpressionContext = !isCreateAssistantContext && !isAlterAssistantContext &&
                fastContext.IsColumnExpressionContext && !fastContext.IsAfterAliasDot;
            // Alias columns apply in the select list, ORDER BY expressions or a column expression,
            // and never after an alias dot. This flag feeds only isExplicitSemanticContext and is
            // not stored on the session.
            var isAliasColumnContext = !isCreateAssistantContext && !isAlterAssistantContext &&
                (fastContext.StatementContext == SqlStatementContext.SelectList ||
                    fastContext.StatementContext == SqlStatementContext.OrderByExpression ||
                    (isColumnExpressionContext && !fastContext.IsAfterAliasDot)) &&
                !fastContext.IsAfterAliasDot;
            // Each of these contexts is asked of its own service with the text and caret, and all
            // of them are skipped inside an assistant context.
            var isJoinConditionContext = !isCreateAssistantContext && !isAlterAssistantContext &&
                JoinConditionCompletionService.IsAvailableContext(text, caretPosition);
            var isLocalVariableContext = !isCreateAssistantContext && !isAlterAssistantContext &&
                LocalVariableCompletionService.IsAvailableContext(text, caretPosition);
            var isTypeContext = !isCreateAssistantContext && !isAlterAssistantContext &&
                SqlTypeCompletionService.IsAvailableContext(text, caretPosition);
            var isOnKeywordContext = !isCreateAssistantContext && !isAlterAssistantContext &&
                JoinConditionCompletionService.IsOnKeywordContext(text, caretPosition);
            var isOrderByDirectionContext = !isCreateAssistantContext && !isAlterAssistantContext &&
                ContextualKeywordCompletionService.IsOrderByDirectionContext(text, caretPosition);

            // Explicit semantic context means some non-keyword source can supply items. This later
            // lets the session survive when no keyword matches; it is stored as
            // permitsAdditionalItems.
            var isExplicitSemanticContext = isCreateAssistantContext || isAlterAssistantContext ||
                isDatabaseObjectContext || isAliasColumnContext || isJoinConditionContext ||
                isLocalVariableContext || isTypeContext || isOnKeywordContext ||
                isOrderByDirectionContext;
            var isAdditionalContext = !isCreateAssistantContext && !isAlterAssistantContext &&
                SqlLanguageCompletionService.IsAdditionalContext(text, caretPosition);
            isExplicitSemanticContext |= isAdditionalContext;

            // An empty prefix is allowed where items make sense before anything is typed, such as
            // an object position or an ORDER BY expression. ON and ORDER BY direction positions
            // are added further down.
            var allowEmptyPrefix = isCreateAssistantContext || isAlterAssistantContext || isDatabaseObjectContext ||
                fastContext.StatementContext == SqlStatementContext.OrderByExpression ||
                isColumnExpressionContext || isJoinConditionContext || isTypeContext ||
                isAdditionalContext;
            // Built-in function keywords are only mixed into keyword suggestions in the select
            // list, ORDER BY expressions or general statements, never after an alias dot or inside
            // an assistant.
            var permitsBuiltInFunctions = !isCreateAssistantContext && !isAlterAssistantContext && !fastContext.IsAfterAliasDot &&
                (fastContext.StatementContext == SqlStatementContext.SelectList ||
                    fastContext.StatementContext == SqlStatementContext.OrderByExpression ||
                    fastContext.StatementContext == SqlStatementContext.General);
            // Smart templates and smart JOIN also depend on the options switches, so turning
            // either off removes that context even when its detector would match.
            var isSmartTemplateContext = !isCreateAssistantContext && !isAlterAssistantContext &&
                options.EnableSmartTemplates && new SmartTemplateCompletionService().IsAvailable(text, caretPosition);
            var isSmartJoinContext = !isCreateAssistantContext && !isAlterAssistantContext &&
                options.EnableSmartJoin && SmartJoinCompletionService.IsAvailableContext(text, caretPosition);

            // Smart template and smart JOIN positions also count as semantic contexts, so they too
            // keep a session alive without keyword matches.
            isExplicitSemanticContext |= isSmartTemplateContext || isSmartJoinContext ||
                isJoinConditionContext || isLocalVariableContext || isTypeContext ||
                isOnKeywordContext || isOrderByDirectionContext;
            // ON and ORDER BY direction positions also accept a zero-length token.
            allowEmptyPrefix |= isOnKeywordContext || isOrderByDirectionContext;

            // The token comes from the assistant context when one matched, otherwise from the
            // locator around the caret. If the scanner says completion is not allowed, no token is
            // looked for and the session is refused.
            CompletionToken startToken = null;
            var hasStartToken = fastContext.IsCompletionAllowed &&
                (isCreateAssistantContext
                    ? TryCreateAssistantToken(createContext, out startToken)
                    : isAlterAssistantContext
                        ? TryAlterAssistantToken(alterContext, out startToken)
                        : TryFindStartToken(text, caretPosition, allowEmptyPrefix, out startToken));
            // A token shorter than MinimumPrefixLength is refused unless empty prefixes are
            // allowed or a local variable is being typed. For example, with a minimum of 2, a
            // single typed letter in a plain context opens no session.
            if (!hasStartToken ||
                (!allowEmptyPrefix && !isLocalVariableContext && startToken.Length < options.MinimumPrefixLength))
            {
                state = null;
                return false;
            }

            // Keyword suggestions for the token are computed here to decide whether a plain
            // keyword session is worth opening, and again later for each check.
            var suggestions = keywordService.GetSuggestions(
                startToken.Text,
                options.KeywordCaseStyle,
                permitsBuiltInFunctions);
            // In a plain context the session is refused when the token already equals a keyword
            // exactly, or when no keyword matches and no other source could supply items. For
            // example, a fully typed FROM that the service lists for itself opens nothing. Any of
            // the listed specialized contexts skips this check.
            if (!isCreateAssistantContext &&
                !isAlterAssistantContext &&
                !isSmartTemplateContext &&
                !isSmartJoinContext &&
                !isJoinConditionContext &&
                !isLocalVariableContext &&
                !isTypeContext &&
                !isOnKeywordContext &&
                !isOrderByDirectionContext &&
                (IsExactKeyword(suggestions, startToken.Text) ||
                 (!isExplicitSemanticContext && suggestions.Count == 0)))
            {
                state = null;
                return false;
            }

            // Replacement starts are -1 outside their assistant context. They are only compared
            // when the matching assistant flag is set, so the placeholder is never used as a
            // position.
            state = new CompletionSessionState(
                keywordService,
                options,
                startToken,
                snapshotVersion,
                isDatabaseObjectContext,
                isExplicitSemanticContext,
                allowEmptyPrefix,
                permitsBuiltInFunctions,
                isSmartTemplateContext,
                isSmartJoinContext,
                isJoinConditionContext,
                isLocalVariableContext,
                isTypeContext,
                isOnKeywordContext,
                isOrderByDirectionContext,
                isCreateAssistantContext,
                isAlterAssistantContext,
                isCreateAssistantContext ? createContext.ReplacementStart : -1,
                isAlterAssistantContext ? alterContext.ReplacementStart : -1,
                text);
            return true;
        }

        private readonly KeywordCompletionService keywordService;
        private readonly CompletionOptions options;
        /// <summary>
        /// Serializes all mutable session state. Every public instance method takes it, and the
        /// private methods that touch isActive, lastTokenText, lastSnapshotVersion or the
        /// additional collections expect it to be held already.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Case-insensitive set of extra insert texts the host has supplied for this session. These
        /// count as available picks alongside keyword suggestions, and all of them add to the
        /// commit count for Tab, CR and LF.
        /// </summary>
        private readonly HashSet<string> additionalInsertTexts =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ready edits keyed by insert text, also case-insensitive. When a selected item has an
        /// entry here, commit returns this edit instead of replacing the token, but only while the
        /// document still matches the opening snapshot.
        /// </summary>
        private readonly Dictionary<string, CompletionEdit> additionalEdits =
            new Dictionary<string, CompletionEdit>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The last token text and snapshot version accepted by validation. Each successful check
        /// moves them forward, so the next check compares against the latest accepted state, not
        /// the opening one.
        /// </summary>
        private string lastTokenText;
        private int lastSnapshotVersion;
        /// <summary>
        /// Set true only in the constructor and only ever set false afterwards, so an invalidated
        /// session stays inactive.
        /// </summary>
        private bool isActive;
        private readonly bool permitsDatabaseObjects;
        /// <summary>
        /// Holds the explicit semantic context flag from TryStart. When true, an empty keyword list
        /// or an exact keyword match no longer ends the session.
        /// </summary>
        private readonly bool permitsAdditionalItems;
        /// <summary>
        /// Allows a zero-length token both when locating the token and when checking the minimum
        /// prefix length during validation.
        /// </summary>
        private readonly bool permitsEmptyToken;
        private readonly bool permitsBuiltInFunctions;
        private readonly bool permitsSmartTemplates;
        private readonly bool permitsSmartJoin;
        private readonly bool permitsJoinConditions;
        private readonly bool permitsLocalVariables;
        private readonly bool permitsSqlTypes;
        private readonly bool permitsOnKeyword;
        private readonly bool permitsOrderByDirection;
        private readonly bool isCreateAssistantContext;
        private readonly bool isAlterAssistantContext;
        /// <summary>
        /// ReplacementStart of the CREATE or ALTER context at opening, or -1 when that assistant
        /// did not open the session. Revalidation requires the detector to report the same start.
        /// </summary>
        private readonly int createAssistantStart;
        private readonly int alterAssistantStart;
        /// <summary>
        /// Exact document text at opening, compared ordinally before a ready dynamic edit is handed
        /// out.
        /// </summary>
        private readonly string initialDocumentText;

        private CompletionSessionState(KeywordCompletionService keywordService,
            CompletionOptions options,
            CompletionToken token,
            int snapshotVersion,
            bool permitsDatabaseObjects,
            bool permitsAdditionalItems,
            bool permitsEmptyToken,
            bool permitsBuiltInFunctions,
            bool permitsSmartTemplates,
            bool permitsSmartJoin,
            bool permitsJoinConditions,
            bool permitsLocalVariables,
            bool permitsSqlTypes,
            bool permitsOnKeyword,
            bool permitsOrderByDirection,
            bool isCreateAssistantContext,
            bool isAlterAssistantContext,
            int createAssistantStart,
            int alterAssistantStart,
            string initialDocumentText)
        {
            this.keywordService = keywordService;
            this.options = options;
            // TokenStart never changes, and every validation rejects a token that starts
            // elsewhere, so moving into a different word ends the session.
            TokenStart = token.Start;
            InitialTokenLength = token.Length;
            InitialTokenText = token.Text;
            InitialSnapshotVersion = snapshotVersion;
            // Starting the last accepted version and text at the opening values gives the first
            // validation a baseline to compare against.
            lastSnapshotVersion = snapshotVersion;
            lastTokenText = token.Text;
            isActive = true;
            this.permitsDatabaseObjects = permitsDatabaseObjects;
            this.permitsAdditionalItems = permitsAdditionalItems;
            this.permitsEmptyToken = permitsEmptyToken;
            this.permitsBuiltInFunctions = permitsBuiltInFunctions;
            this.permitsSmartTemplates = permitsSmartTemplates;
            this.permitsSmartJoin = permitsSmartJoin;
            this.permitsJoinConditions = permitsJoinConditions;
            this.permitsLocalVariables = permitsLocalVariables;
            this.permitsSqlTypes = permitsSqlTypes;
            this.permitsOnKeyword = permitsOnKeyword;
            this.permitsOrderByDirection = permitsOrderByDirection;
            this.isCreateAssistantContext = isCreateAssistantContext;
            this.isAlterAssistantContext = isAlterAssistantContext;
            this.createAssistantStart = createAssistantStart;
            this.alterAssistantStart = alterAssistantStart;
            this.initialDocumentText = initialDocumentText;
        }

        /// <summary>Gets the zero-based token start position.</summary>
        public int TokenStart { get; }

        /// <summary>Gets the token length when the session opened.</summary>
        public int InitialTokenLength { get; }

        /// <summary>Gets the token text when the session opened.</summary>
        public string InitialTokenText { get; }

        /// <summary>Gets the snapshot version when the session opened.</summary>
        public int InitialSnapshotVersion { get; }

        /// <summary>Gets the initial document text.</summary>
        public string InitialDocumentText
        {
            get { return initialDocumentText; }
        }

        /// <summary>Gets the completion behavior options.</summary>
        public CompletionOptions Options
        {
            get { return options; }
        }

        /// <summary>Gets a value indicating whether database-object metadata is permitted in the initially proven context.</summary>
        public bool PermitsDatabaseObjects
        {
            get { return permitsDatabaseObjects; }
        }

        /// <summary>Gets a value indicating whether built-in T-SQL function keywords are permitted in the initially proven context.</summary>
        public bool PermitsBuiltInFunctions
        {
            get { return permitsBuiltInFunctions; }
        }

        /// <summary>Gets a value indicating whether smart templates are permitted in the initially proven context.</summary>
        public bool PermitsSmartTemplates
        {
            get { return permitsSmartTemplates; }
        }

        /// <summary>Gets a value indicating whether smart JOIN picks are permitted in the initially proven context.</summary>
        public bool PermitsSmartJoin
        {
            get { return permitsSmartJoin; }
        }

        /// <summary>Gets a value indicating whether join-condition picks are permitted in the initially proven context.</summary>
        public bool PermitsJoinConditions
        {
            get { return permitsJoinConditions; }
        }

        /// <summary>Gets a value indicating whether local-variable picks are permitted in the initially proven context.</summary>
        public bool PermitsLocalVariables
        {
            get { return permitsLocalVariables; }
        }

        /// <summary>Gets a value indicating whether SQL type contextual word picks are permitted.</summary>
        public bool PermitsSqlTypes
        {
            get { return permitsSqlTypes; }
        }

        /// <summary>Gets a value indicating whether the ON connector context is available.</summary>
        public bool PermitsOnKeyword
        {
            get { return permitsOnKeyword; }
        }

        /// <summary>Gets a value indicating whether ORDER BY direction context is available.</summary>
        public bool PermitsOrderByDirection
        {
            get { return permitsOrderByDirection; }
        }

        /// <summary>Gets a value indicating whether a CREATE assistant opened this token session.</summary>
        public bool IsCreateAssistantContext
        {
            get { return isCreateAssistantContext; }
        }

        /// <summary>Gets a value indicating whether an ALTER assistant opened this token session.</summary>
        public bool IsAlterAssistantContext
        {
            get { return isAlterAssistantContext; }
        }

        /// <summary>Gets a value indicating whether the session is available for updates.</summary>
        /// <remarks>
        /// Reading this value uses the same private gate as other session methods so that it does not
        /// race with session updates.
        /// </remarks>
        public bool IsActive
        {
            get
            {
                lock (gate)
                {
                    return isActive;
                }
            }
        }

        /// <summary>
        /// Supplies the a priori insert-text strings allowed for this session. The values are copied
        /// because they are also used as opaque commit proof.
        /// </summary>
        public void SetAdditionalInsertTexts(IEnumerable<string> insertTexts)
        {
            if (insertTexts == null)
                throw new ArgumentNullException(nameof(insertTexts));

            lock (gate)
            {
                // Both collections are cleared, so this also drops earlier ready edits. Calling
                // SetAdditionalEdits after this keeps the texts given here and adds the edit keys;
                // the reverse order loses the edits.
                additionalInsertTexts.Clear();
                additionalEdits.Clear();
                // Blank or whitespace-only values are skipped, and values differing only in case
                // collapse into one entry because of the set's comparer.
                foreach (var text in insertTexts.Where(value => !string.IsNullOrWhiteSpace(value)))
                    additionalInsertTexts.Add(text);
            }
        }

        /// <summary>
        /// Supplies ready edit proofs for dynamic picks. Later calls replace earlier dynamic proofs.
        /// </summary>
        public void SetAdditionalEdits(IEnumerable<KeyValuePair<string, CompletionEdit>> edits)
        {
            if (edits == null)
                throw new ArgumentNullException(nameof(edits));

            lock (gate)
            {
                // Only the edit map is cleared. Keys already in the insert-text set stay there, so
                // earlier edit keys remain available as plain insert texts and would commit as a
                // token replacement rather than a ready edit.
                additionalEdits.Clear();
                foreach (var item in edits)
                {
                    // Entries with a blank key or a null edit are ignored, and a later duplicate
                    // key overwrites the earlier edit.
                    if (!string.IsNullOrWhiteSpace(item.Key) && item.Value != null)
                    {
                        additionalInsertTexts.Add(item.Key);
                        additionalEdits[item.Key] = item.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Checks that the session may continue after a document or caret change.
        /// </summary>
        public bool TryContinue(string text, int snapshotVersion, int caretPosition)
        {
            lock (gate)
            {
                // Validation advances the last accepted token and version on success and
                // invalidates on failure, so this is not a read-only check.
                return TryValidateCurrent(text, snapshotVersion, caretPosition, out _);
            }
        }

        /// <summary>
        /// Checks that the session may continue for an immutable host input snapshot.
        /// </summary>
        public bool TryContinue(CompletionSessionInput input)
        {
            if (input == null)
                throw new ArgumentNullException(nameof(input));

            lock (gate)
            {
                return TryValidateCurrent(input, out _);
            }
        }

        /// <summary>
        /// Determines whether a typed continuation keeps the existing completion list valid.
        /// </summary>
        public bool ShouldDismissForTypedCharacter(string text, int snapshotVersion, int caretPosition, char typedCharacter)
        {
            lock (gate)
            {
                // A failed validation, or a typed character that cannot extend a token such as
                // punctuation, ends the session. Unlike GetTypedCharacterAction, this method never
                // reports a commit.
                if (!TryValidateCurrent(text, snapshotVersion, caretPosition, out var token) ||
                    !CompletionTokenLocator.IsTokenCharacter(typedCharacter))
                {
                    InvalidateUnsafe();
                    return true;
                }

                // The list stays only if the token plus the typed character still has keyword
                // matches and is not itself a whole keyword, unless additional items are
                // permitted. For example, with token SELEC, typing T gives SELECT, which dismisses
                // a plain keyword session if the service lists SELECT.
                var prospectiveToken = token.Text + typedCharacter;
                var candidates = keywordService.GetSuggestions(prospectiveToken, options.KeywordCaseStyle, permitsBuiltInFunctions);
                if (!permitsAdditionalItems &&
                    (candidates.Count == 0 || IsExactKeyword(candidates, prospectiveToken)))
                {
                    InvalidateUnsafe();
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Determines the typed-character action through the same atomic session check as commit.
        /// Prefer this overload when separate UI and commit calls could observe different snapshots.
        /// </summary>
        public CompletionCommitAction GetTypedCharacterAction(
            string text,
            int snapshotVersion,
            int caretPosition,
            char typedCharacter)
        {
            lock (gate)
            {
                // Validation and the action decision run under one lock hold, so no other call can
                // change the session between them.
                return TryValidateCurrent(text, snapshotVersion, caretPosition, out var token)
                    ? GetTypedCharacterActionUnsafe(token, typedCharacter)
                    : CompletionCommitAction.Dismiss;
            }
        }

        /// <summary>
        /// Determines the typed-character action for an immutable host input snapshot.
        /// </summary>
        public CompletionCommitAction GetTypedCharacterAction(
            CompletionSessionInput input,
            char typedCharacter)
        {
            if (input == null)
                throw new ArgumentNullException(nameof(input));

            lock (gate)
            {
                return TryValidateCurrent(input, out var token)
                    ? GetTypedCharacterActionUnsafe(token, typedCharacter)
                    : CompletionCommitAction.Dismiss;
            }
        }

        /// <summary>
        /// Creates the minimal edit for committing a selected keyword at the current caret.
        /// </summary>
        public bool TryCreateCommit(
            string text,
            int snapshotVersion,
            int caretPosition,
            string selectedInsertText,
            out CompletionEdit edit)
        {
            lock (gate)
            {
            // Empty selections, failed validation, and items that are neither a current keyword
            // suggestion nor a registered extra insert text all end the session and produce no
            // edit.
            if (string.IsNullOrEmpty(selectedInsertText) ||
                !TryValidateCurrent(text, snapshotVersion, caretPosition, out var token) ||
                !IsAvailableInsertText(token.Text, selectedInsertText))
            {
                InvalidateUnsafe();
                edit = null;
                return false;
            }

            // A ready edit was built against the opening document, so it is only returned when the
            // token length and the whole text are unchanged. For example, after one more typed
            // letter the length differs and the session is invalidated instead.
            if (additionalEdits.TryGetValue(selectedInsertText, out var dynamicEdit))
            {
                if (token.Length != InitialTokenLength ||
                    !string.Equals(text, initialDocumentText, StringComparison.Ordinal))
                {
                    InvalidateUnsafe();
                    edit = null;
                    return false;
                }

                edit = dynamicEdit;
                return true;
            }

            // Otherwise the whole current token span is replaced with the selected text; a token
            // sel starting at 10 yields an edit at 10 with length 3.
            edit = new CompletionEdit(token.Start, token.Length, selectedInsertText);
            return true;
            }
        }

        /// <summary>
        /// Creates the minimal edit for committing a selected item from an immutable host input snapshot.
        /// </summary>
        public bool TryCreateCommit(
            CompletionSessionInput input,
            string selectedInsertText,
            out CompletionEdit edit)
        {
            if (input == null)
                throw new ArgumentNullException(nameof(input));

            lock (gate)
            {
            if (string.IsNullOrEmpty(selectedInsertText) ||
                !TryValidateCurrent(input, out var token) ||
                !IsAvailableInsertText(token.Text, selectedInsertText))
            {
                InvalidateUnsafe();
                edit = null;
                return false;
            }

            if (additionalEdits.TryGetValue(selectedInsertText, out var dynamicEdit))
            {
                // The host reports document equality through DocumentMatchesInitial, because this
                // path has no text to compare with initialDocumentText.
                if (token.Length != InitialTokenLength || !input.DocumentMatchesInitial)
                {
                    InvalidateUnsafe();
                    edit = null;
                    return false;
                }

                edit = dynamicEdit;
                return true;
            }

            edit = new CompletionEdit(token.Start, token.Length, selectedInsertText);
            return true;
            }
        }

        /// <summary>
        /// Creates an immutable edit plan for committing the selected item while holding the session lock.
        /// </summary>
        public bool TryCreateCommitPlan(
            object bufferIdentity,
            string text,
            int snapshotVersion,
            int caretPosition,
            int applicableStart,
            int applicableLength,
            string applicableText,
            string selectedInsertText,
            out CompletionEditPlan plan)
        {
            if (bufferIdentity == null)
                throw new ArgumentNullException(nameof(bufferIdentity));

            lock (gate)
            {
                // A C# lock is reentrant on the same thread, so calling the locking
                // TryCreateCommit keeps validation and planning within one uninterrupted hold. A
                // failed commit has already invalidated the session.
                if (!TryCreateCommit(
                        text,
                        snapshotVersion,
                        caretPosition,
                        selectedInsertText,
                        out var edit))
                {
                    plan = null;
                    return false;
                }

                try
                {
                    // A plan constructor rejecting its arguments with ArgumentException is treated
                    // as a failed commit: the session is invalidated and false is returned instead
                    // of the exception escaping.
                    plan = new CompletionEditPlan(
                        bufferIdentity,
                        snapshotVersion,
                        text,
                        caretPosition,
                        applicableStart,
                        applicableLength,
                        applicableText,
                        edit);
                }
                catch (ArgumentException)
                {
                    InvalidateUnsafe();
                    plan = null;
                    return false;
                }

                // The new plan is checked at once against the same inputs it was built from, and
                // any result other than None ends the session.
                var validation = plan.Validate(
                    bufferIdentity,
                    snapshotVersion,
                    text,
                    caretPosition,
                    applicableStart,
                    applicableLength,
                    applicableText);
                if (validation != CompletionEditPlanRejection.None)
                {
                    InvalidateUnsafe();
                    plan = null;
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Creates an immutable edit plan from a host input snapshot while holding the session lock.
        /// </summary>
        public bool TryCreateCommitPlan(
            object bufferIdentity,
            object snapshotIdentity,
            CompletionSessionInput input,
            int applicableStart,
            int applicableLength,
            string applicableText,
            string selectedInsertText,
            out CompletionEditPlan plan)
        {
            if (bufferIdentity == null)
                throw new ArgumentNullException(nameof(bufferIdentity));
            if (snapshotIdentity == null)
                throw new ArgumentNullException(nameof(snapshotIdentity));
            if (input == null)
                throw new ArgumentNullException(nameof(input));

            lock (gate)
            {
                if (!TryCreateCommit(input, selectedInsertText, out var edit))
                {
                    plan = null;
                    return false;
                }

                try
                {
                    // This plan is keyed by host snapshot identity, document version and document
                    // length rather than by full text.
                    plan = new CompletionEditPlan(
                        bufferIdentity,
                        snapshotIdentity,
                        input.DocumentVersion,
                        input.DocumentLength,
                        input.CaretPosition,
                        applicableStart,
                        applicableLength,
                        applicableText,
                        edit);
                }
                catch (ArgumentException)
                {
                    InvalidateUnsafe();
                    plan = null;
                    return false;
                }

                var validation = plan.ValidateSnapshot(
                    bufferIdentity,
                    snapshotIdentity,
                    input.DocumentVersion,
                    input.DocumentLength,
                    input.CaretPosition,
                    applicableStart,
                    applicableLength,
                    applicableText);
                if (validation != CompletionEditPlanRejection.None)
                {
                    InvalidateUnsafe();
                    plan = null;
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Determines whether the selected item is proven to be the current completion candidate.
        /// </summary>
        public bool CanCommitSelectedItem(
            string text,
            int snapshotVersion,
            int caretPosition,
            string selectedInsertText,
            char typedCharacter)
        {
            lock (gate)
            {
                // A failed validation invalidates the session, but a negative answer from the
                // eligibility check alone leaves it active.
                return TryValidateCurrent(text, snapshotVersion, caretPosition, out var token) &&
                       CanCommitSelectedItemUnsafe(token, selectedInsertText, typedCharacter);
            }
        }

        /// <summary>
        /// Determines commit eligibility from an immutable host input snapshot.
        /// </summary>
        public bool CanCommitSelectedItem(
            CompletionSessionInput input,
            string selectedInsertText,
            char typedCharacter)
        {
            if (input == null)
                throw new ArgumentNullException(nameof(input));

            lock (gate)
            {
                return TryValidateCurrent(input, out var token) &&
                       CanCommitSelectedItemUnsafe(token, selectedInsertText, typedCharacter);
            }
        }

        /// <summary>Invalidates the session after UI dismissal or document loss.</summary>
        public void Invalidate()
        {
            lock (gate)
            {
                InvalidateUnsafe();
            }
        }

        /// <summary>
        /// Rebuilds the current token from the text, the same way TryStart found it. The session
        /// must be active and the version no older than the last accepted one, with equal allowed.
        /// Completion must be allowed at the caret and the token must keep its start. It must be
        /// long enough and reachable from the last token by typing or deleting at its end.
        /// </summary>
        private bool TryValidateCurrent(string text, int snapshotVersion, int caretPosition, out CompletionToken token)
        {
            token = null;
            if (!isActive || snapshotVersion < lastSnapshotVersion ||
                !SqlLexicalContextScanner.IsCompletionAllowed(text, caretPosition) ||
                !(isCreateAssistantContext
                    ? TryFindCurrentCreateAssistantToken(text, caretPosition, out token)
                    : isAlterAssistantContext
                        ? TryFindCurrentAlterAssistantToken(text, caretPosition, out token)
                        : TryFindStartToken(text, caretPosition, permitsEmptyToken, out token)) ||
                token.Start != TokenStart ||
                ((!permitsEmptyToken && !permitsLocalVariables && token.Length < options.MinimumPrefixLength) ||
                 !IsPrefixTransition(lastTokenText, token.Text)))
            {
                InvalidateUnsafe();
                return false;
            }

            // In a plain keyword session the token must still have at least one keyword match;
            // assistant sessions and sessions with additional items skip this.
            var candidates = keywordService.GetSuggestions(
                token.Text,
                options.KeywordCaseStyle,
                permitsBuiltInFunctions);
            if (!isCreateAssistantContext && !isAlterAssistantContext &&
                !permitsAdditionalItems && candidates.Count == 0)
            {
                InvalidateUnsafe();
                return false;
            }

            // Only a fully successful check records the new version and token, so a rejected input
            // never moves the baseline.
            lastSnapshotVersion = snapshotVersion;
            lastTokenText = token.Text;
            return true;
        }

        /// <summary>
        /// Takes the token start and text from the host input instead of rescanning. Any character
        /// the locator does not accept as a token character rejects the input, while an empty token
        /// text passes this test.
        /// </summary>
        private bool TryValidateCurrent(CompletionSessionInput input, out CompletionToken token)
        {
            token = new CompletionToken(input.TokenStart, input.TokenText.Length, input.TokenText);
            if (input.TokenText.Any(character => !CompletionTokenLocator.IsTokenCharacter(character)))
            {
                InvalidateUnsafe();
                return false;
            }

            // The remaining checks are shared with the text path, but no lexical scan or assistant
            // detection is repeated here.
            return TryValidateToken(input.DocumentVersion, token);
        }

        /// <summary>
        /// Applies the same rules as the text overload to an already built token, and on success
        /// advances the baseline version and token text.
        /// </summary>
        private bool TryValidateToken(int snapshotVersion, CompletionToken token)
        {
            if (!isActive || snapshotVersion < lastSnapshotVersion ||
                token.Start != TokenStart ||
                ((!permitsEmptyToken && !permitsLocalVariables && token.Length < options.MinimumPrefixLength) ||
                 !IsPrefixTransition(lastTokenText, token.Text)))
            {
                InvalidateUnsafe();
                return false;
            }

            var candidates = keywordService.GetSuggestions(
                token.Text,
                options.KeywordCaseStyle,
                permitsBuiltInFunctions);
            if (!isCreateAssistantContext && !isAlterAssistantContext &&
                !permitsAdditionalItems && candidates.Count == 0)
            {
                InvalidateUnsafe();
                return false;
            }

            lastSnapshotVersion = snapshotVersion;
            lastTokenText = token.Text;
            return true;
        }

        private CompletionCommitAction GetTypedCharacterActionUnsafe(
            CompletionToken token,
            char typedCharacter)
        {
            // The Escape character dismisses before any commit logic runs.
            if (typedCharacter == '\u001b')
            {
                InvalidateUnsafe();
                return CompletionCommitAction.Dismiss;
            }
            // In CREATE and ALTER assistant sessions a space ends the session rather than being
            // tested as a commit character.
            if (isCreateAssistantContext || isAlterAssistantContext)
            {
                if (typedCharacter == ' ')
                {
                    InvalidateUnsafe();
                    return CompletionCommitAction.Dismiss;
                }
            }

            // Counts keyword suggestions whose commit policy accepts this character, plus every
            // extra insert text when the character is Tab, CR or LF. For example, two accepting
            // keywords and three extra texts give a count of five for Tab.
            var commitCandidateCount = keywordService.GetSuggestions(token.Text, options.KeywordCaseStyle, permitsBuiltInFunctions)
                .Count(candidate => CompletionCommitPolicy.GetAction(candidate, typedCharacter, options) ==
                    CompletionCommitAction.Commit) +
                (IsGeneralCommitCharacter(typedCharacter) ? additionalInsertTexts.Count : 0);
            // Commit needs at least one candidate and a character outside the token, or Tab. Tab
            // then always commits, CR or LF commits when CommitOnEnter is set, and any other
            // character commits only when exactly one candidate accepts it.
            if (commitCandidateCount > 0 &&
                (!CompletionTokenLocator.IsTokenCharacter(typedCharacter) || typedCharacter == '\t') &&
                (typedCharacter == '\t' ||
                 (options.CommitOnEnter && (typedCharacter == '\r' || typedCharacter == '\n')) ||
                 commitCandidateCount == 1))
            {
                return CompletionCommitAction.Commit;
            }

            // A non-token character that did not commit, such as punctuation accepted by several
            // candidates, ends the session.
            if (!CompletionTokenLocator.IsTokenCharacter(typedCharacter))
            {
                InvalidateUnsafe();
                return CompletionCommitAction.Dismiss;
            }

            // A token character keeps the list open with action None unless, in a plain keyword
            // session, the extended token has no matches or is a whole keyword.
            var prospectiveToken = token.Text + typedCharacter;
            var candidates = keywordService.GetSuggestions(prospectiveToken, options.KeywordCaseStyle, permitsBuiltInFunctions);
            if (!permitsAdditionalItems &&
                (candidates.Count == 0 || IsExactKeyword(candidates, prospectiveToken)))
            {
                InvalidateUnsafe();
                return CompletionCommitAction.Dismiss;
            }

            return CompletionCommitAction.None;
        }

        private bool CanCommitSelectedItemUnsafe(
            CompletionToken token,
            string selectedInsertText,
            char typedCharacter)
        {
            if (string.IsNullOrEmpty(selectedInsertText))
                return false;

            // With no typed character, or a space outside assistant sessions, only availability is
            // checked: the item must be a current keyword suggestion or an extra insert text.
            if (typedCharacter == '\0' || (typedCharacter == ' ' && !isCreateAssistantContext && !isAlterAssistantContext))
                return IsAvailableInsertText(token.Text, selectedInsertText);
            if (isCreateAssistantContext || isAlterAssistantContext)
            {
                if (typedCharacter == ' ')
                    return false;
            }

            // Keyword suggestions are matched case-insensitively on insert text. An extra insert
            // text that is not a keyword commits only on Tab, or on CR or LF when CommitOnEnter is
            // set.
            var candidate = keywordService.GetSuggestions(
                    token.Text,
                    options.KeywordCaseStyle,
                    permitsBuiltInFunctions)
                .FirstOrDefault(item =>
                    string.Equals(item.InsertText, selectedInsertText, StringComparison.OrdinalIgnoreCase));
            if (candidate == null && additionalInsertTexts.Contains(selectedInsertText))
            {
                return typedCharacter == '\t' ||
                    (options.CommitOnEnter &&
                     (typedCharacter == '\r' || typedCharacter == '\n'));
            }

            // Every other case defers to the commit policy for the matched keyword.
            return CompletionCommitPolicy.GetAction(candidate, typedCharacter, options) ==
                CompletionCommitAction.Commit;
        }

        /// <summary>
        /// Case-insensitive, so a token typed as from counts as the keyword FROM.
        /// </summary>
        private static bool IsExactKeyword(IReadOnlyList<KeywordSuggestion> suggestions, string tokenText)
        {
            return suggestions.Any(candidate =>
                string.Equals(candidate.InsertText, tokenText, StringComparison.OrdinalIgnoreCase));
        }

        private bool IsAvailableInsertText(string prefix, string selectedInsertText)
        {
            // Extra insert texts are available regardless of the current prefix, while keyword
            // items must appear in the suggestions for that prefix.
            return additionalInsertTexts.Contains(selectedInsertText) ||
                keywordService.GetSuggestions(prefix, options.KeywordCaseStyle, permitsBuiltInFunctions).Any(candidate =>
                string.Equals(candidate.InsertText, selectedInsertText, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsGeneralCommitCharacter(char character)
        {
            return character == '\t' || character == '\r' || character == '\n';
        }

        /// <summary>
        /// Accepts growth or shrinkage at the end of the token, ignoring case. From sel, both sele
        /// and se pass, while sx fails because neither is a prefix of the other; identical texts
        /// also pass.
        /// </summary>
        private static bool IsPrefixTransition(string previous, string current)
        {
            return current.StartsWith(previous, StringComparison.OrdinalIgnoreCase) ||
                previous.StartsWith(current, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the locator's token at the caret when it finds one. Otherwise, if empty tokens are
        /// allowed and the caret is at the end or before a non-token character, a zero-length token
        /// at the caret is returned. For example, text FROM plus a trailing space with the caret at
        /// 5 yields an empty token at 5.
        /// </summary>
        private static bool TryFindStartToken(string text, int caretPosition, bool permitsEmptyToken, out CompletionToken token)
        {
            if (CompletionTokenLocator.TryFindActiveToken(text, caretPosition, out token))
                return true;

            // Testing caretPosition == text.Length first keeps the character read in range when
            // the caret is at the end.
            if (permitsEmptyToken && (caretPosition == text.Length || !CompletionTokenLocator.IsTokenCharacter(text[caretPosition])))
            {
                token = new CompletionToken(caretPosition, 0, string.Empty);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Redetects the CREATE context and accepts it only when its replacement start equals the
        /// one captured at opening, so a caret now in another CREATE context does not continue this
        /// session.
        /// </summary>
        private bool TryFindCurrentCreateAssistantToken(
            string text,
            int caretPosition,
            out CompletionToken token)
        {
            if (CreateContextDetector.TryDetect(text, caretPosition, out var context) &&
                context.ReplacementStart == createAssistantStart)
            {
                return TryCreateAssistantToken(context, out token);
            }

            token = null;
            return false;
        }

        /// <summary>
        /// The ALTER counterpart: the redetected context must report the replacement start captured
        /// at opening.
        /// </summary>
        private bool TryFindCurrentAlterAssistantToken(
            string text,
            int caretPosition,
            out CompletionToken token)
        {
            if (AlterContextDetector.TryDetect(text, caretPosition, out var context) &&
                context.ReplacementStart == alterAssistantStart)
            {
                return TryAlterAssistantToken(context, out token);
            }

            token = null;
            return false;
        }

        /// <summary>
        /// A null context, such as the out value of a failed detection, yields no token; otherwise
        /// the active word start, length and text become the token.
        /// </summary>
        private static bool TryCreateAssistantToken(
            CreateContext context,
            out CompletionToken token)
        {
            if (context == null)
            {
                token = null;
                return false;
            }

            token = new CompletionToken(context.ActiveWordStart, context.ActiveWordLength, context.ActiveWordText);
            return true;
        }

        private static bool TryAlterAssistantToken(
            AlterContext context,
            out CompletionToken token)
        {
            if (context == null)
            {
                token = null;
                return false;
            }

            token = new CompletionToken(context.ActiveWordStart, context.ActiveWordLength, context.ActiveWordText);
            return true;
        }

        /// <summary>
        /// Only these four statement contexts count as places for database object names.
        /// </summary>
        private static bool IsDatabaseObjectContext(SqlStatementContext context)
        {
            return context == SqlStatementContext.TableSource ||
                context == SqlStatementContext.UpdateTarget ||
                context == SqlStatementContext.InsertTarget ||
                context == SqlStatementContext.ExecuteTarget;
        }

        /// <summary>
        /// Callers must already hold gate. The flag is never reset, so every later validation fails
        /// at its first check.
        /// </summary>
        private void InvalidateUnsafe()
        {
            isActive = false;
        }
    }
}
