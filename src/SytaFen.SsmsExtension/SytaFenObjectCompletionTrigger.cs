/*
 * Watches edits to one view's buffer and, when a single keystroke lands where SQL completion
 * should appear, queues deferred work that opens the completion broker, optionally after a keyword
 * casing edit. Buffer change events feed TryQueueTrigger, which classifies the insertion against
 * snapshot-based context checks and hands a callback to the post-edit coordinator. The callback
 * applies casing inside an undo transaction, then rechecks focus, snapshot identity and caret
 * position before calling the broker. The applyingCasing flag makes both entry points ignore
 * changes raised by the casing edit itself.
 */
using System;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using SytaFen.Core.Completion;
using SytaFen.Core.Scanning;

namespace SytaFen.SsmsExtension
{
    internal sealed class SytaFenObjectCompletionTrigger
    {
        private readonly ITextView textView;
        private readonly INativeCompletionBrokerAdapter broker;
        private readonly Action<Action> schedule;
        private readonly CompletionPipelineTrace pipelineTrace;
        private readonly PostEditCompletionCoordinator postEdit;
        /// <summary>
        /// True only while TryApplyCasingEdit runs, so the buffer change raised by that edit is not
        /// treated as a keystroke.
        /// </summary>
        private bool applyingCasing;
        private readonly ManualKeywordCasingService keywordCasingService = new ManualKeywordCasingService();
        private readonly ITextUndoHistoryRegistry undoHistoryRegistry;
        private readonly Func<CompletionOptions> completionOptionsProvider;
        /// <summary>
        /// Caps how many token characters IsTableSourceOpeningKeyword collects backwards; a longer
        /// word yields only its last 16 characters, which can never equal FROM or JOIN.
        /// </summary>
        private const int MaximumKeywordLength = 16;

        /// <summary>
        /// With subscribe false no handlers are attached, so only direct calls to TryQueueTrigger
        /// queue work; the coordinator is attached in both cases.
        /// </summary>
        internal SytaFenObjectCompletionTrigger(ITextView textView, INativeCompletionBrokerAdapter broker, Action<Action> schedule, CompletionPipelineTrace pipelineTrace, ITextUndoHistoryRegistry undoHistoryRegistry = null, Func<CompletionOptions> completionOptionsProvider = null, bool subscribe = true, Func<Func<bool>> captureContextGuard = null)
        {
            this.textView = textView ?? throw new ArgumentNullException(nameof(textView));
            this.broker = broker ?? throw new ArgumentNullException(nameof(broker));
            this.schedule = schedule ?? throw new ArgumentNullException(nameof(schedule));
            this.pipelineTrace = pipelineTrace ?? throw new ArgumentNullException(nameof(pipelineTrace));
            this.undoHistoryRegistry = undoHistoryRegistry;
            // Without a provider the default options are used; a provider returning null also
            // falls back to the defaults in TryQueueTrigger.
            this.completionOptionsProvider = completionOptionsProvider ?? (() => CompletionOptions.Default);
            postEdit = PostEditCompletionCoordinator.Attach(textView, schedule, pipelineTrace, captureContextGuard);
            if (subscribe)
            {
                textView.TextBuffer.Changed += OnBufferChanged;
                textView.Closed += OnTextViewClosed;
            }
        }

        private void OnBufferChanged(object sender, TextContentChangedEventArgs eventArgs)
        {
            try
            {
                // The change produced by this class's own casing edit neither cancels nor requeues
                // pending work.
                if (applyingCasing)
                {
                    return;
                }

                // An edit with zero or several changes cannot be a single keystroke, so pending
                // post-edit work is cancelled instead.
                if (eventArgs is null || eventArgs.Changes.Count != 1)
                {
                    postEdit.Cancel("unrelated-edit");
                    return;
                }
                var change = eventArgs.Changes[0];
                TryQueueTrigger(
                    eventArgs.Before,
                    eventArgs.After,
                    change.OldLength,
                    change.NewText,
                    change.NewEnd);
            }
            catch (Exception exception)
            {
                // Exceptions are logged and swallowed so a fault here does not propagate into the
                // buffer's change notification.
                ExtensionLog.Record("completion-native-trigger-observe", exception);
            }
        }

        /// <summary>
        /// Returns true only when work was queued. The coordinator sees every edit before the
        /// closed and focus checks, so edits in an unfocused view still update it.
        /// </summary>
        internal bool TryQueueTrigger(ITextSnapshot before, ITextSnapshot after, int oldLength, string insertedText, int insertionEnd)
        {
            if (applyingCasing)
            {
                return false;
            }
            // The returned id is handed to Queue below, tying the deferred callback to this
            // particular edit.
            var lifecycleId = postEdit.ObserveEdit(before, after, insertionEnd);
            if (textView.IsClosed || !textView.HasAggregateFocus)
            {
                return false;
            }

            // Only a pure insertion of one character or of a CRLF pair passes; replacements,
            // deletions and multi-character pastes stop here. Example: typing 'x' gives oldLength
            // 0 and "x", while Enter with Windows line endings gives "\r\n", whose last character
            // '\n' becomes insertedCharacter.
            if (oldLength != 0 ||
                string.IsNullOrEmpty(insertedText) ||
                (insertedText.Length != 1 && !string.Equals(insertedText, "\r\n", StringComparison.Ordinal)))
            {
                return false;
            }

            var insertedCharacter = insertedText[insertedText.Length - 1];
            // CRLF insertions never set shouldTrigger; they can only lead to a casing edit, and
            // only if IsSafeTerminator accepts '\n'.
            var isSingleCharacterInsertion = insertedText.Length == 1;
            var options = completionOptionsProvider() ?? CompletionOptions.Default;
            // Kept separately because it is passed on to the queued callback as well as feeding
            // shouldTrigger.
            var executeTargetOpening = isSingleCharacterInsertion && insertedCharacter == ' ' && IsExecuteTargetOpening(after, insertionEnd);

            // A space checks table sources after FROM or JOIN, EXEC targets, ORDER BY columns and
            // directions, predicates, join conditions, types and the CREATE and ALTER detectors;
            // '.' checks for a preceding identifier; '@' checks local variables; 'E' or 'e'
            // re-runs the CREATE and ALTER detectors; 'N' or 'n' re-runs the ON keyword context.
            var shouldTrigger = isSingleCharacterInsertion && insertedCharacter == ' ' && (IsTableSourceOpeningKeyword(after, insertionEnd) || executeTargetOpening || IsOrderByColumnOpening(after, insertionEnd) || IsPredicateOpening(after, insertionEnd) || IsJoinConditionOpening(after, insertionEnd) || IsJoinOnKeywordOpening(after, insertionEnd) || IsOrderByDirectionOpening(after, insertionEnd) || IsSqlTypeOpening(after, insertionEnd) || IsCreateAssistantTransition(after, insertionEnd) || IsAlterAssistantTransition(after, insertionEnd))
                || (isSingleCharacterInsertion && insertedCharacter == '.' && IsAliasDot(after, insertionEnd))
                || (isSingleCharacterInsertion && insertedCharacter == '@' && IsLocalVariableOpening(after, insertionEnd))
                || (isSingleCharacterInsertion && (insertedCharacter == 'E' || insertedCharacter == 'e') && (IsCreateAssistantTransition(after, insertionEnd) || IsAlterAssistantTransition(after, insertionEnd)))
                || (isSingleCharacterInsertion && (insertedCharacter == 'N' || insertedCharacter == 'n') && IsOnKeywordTransition(after, insertionEnd));
            // When no punctuation rule fired, an identifier character can still trigger, but only
            // when the word reaches exactly the minimum prefix length, so it fires once per word.
            // Example: with a minimum of 3, the third letter triggers and the fourth does not.
            if (!shouldTrigger && isSingleCharacterInsertion && CompletionTokenLocator.IsTokenCharacter(insertedCharacter))
            {
                shouldTrigger = IsBareColumnPrefixOpening(after, insertionEnd, options.MinimumPrefixLength) || IsInitialSelectPrefixOpening(after, insertionEnd, options.MinimumPrefixLength);
            }

            CompletionEdit casingEdit = null;
            // Casing is attempted only when a registry was supplied and IsSafeTerminator accepts
            // the typed character; insertionStart is the first inserted character, e.g.
            // insertionEnd 7 with "\r\n" gives 5.
            if (undoHistoryRegistry is not null && ManualKeywordCasingService.IsSafeTerminator(insertedCharacter))
            {
                var insertionStart = insertionEnd - insertedText.Length;
                // casingEdit stays null unless the service fills it, and a non-null edit alone is
                // enough to queue work even when completion is not wanted.
                keywordCasingService.TryCreateEdit(after.GetText(), insertionStart, options.KeywordCaseStyle, ref casingEdit);
            }
            if (!shouldTrigger && casingEdit is null)
            {
                return false;
            }

            // positiveContext carries shouldTrigger; isFeatureCurrent re-runs IsExplicitContext on
            // whatever snapshot is current when it is called, using the minimum prefix length
            // captured now.
            postEdit.Queue(lifecycleId, () => ApplyCasingAndOpenOnUiThread(before, after, insertionEnd, insertedCharacter, casingEdit, shouldTrigger, executeTargetOpening), positiveContext: shouldTrigger, isFeatureCurrent: () => IsExplicitContext(textView.TextBuffer.CurrentSnapshot, insertionEnd, options.MinimumPrefixLength));
            return true;
        }

        /// <summary>
        /// Runs later through the coordinator; 'after' is the snapshot captured at keystroke time
        /// and may no longer be the current one.
        /// </summary>
        private void ApplyCasingAndOpenOnUiThread(ITextSnapshot before, ITextSnapshot after, int triggerPosition, char insertedCharacter, CompletionEdit casingEdit, bool shouldTrigger, bool executeTargetDetected)
        {
            var currentSnapshot = after;
            var casingApplied = false;
            if (casingEdit is not null)
            {
                // Casing is applied only if the view is open and focused, no edit has landed since
                // 'after', and the caret is still at the trigger position; if any check or the
                // edit fails, the whole callback is abandoned, including opening completion.
                if (textView.IsClosed || !textView.HasAggregateFocus || !ReferenceEquals(after, after.TextBuffer.CurrentSnapshot) || !IsCaretAt(after, triggerPosition) || !TryApplyCasingEdit(after.TextBuffer, after, casingEdit))
                {
                    return;
                }
                // The casing edit produced a newer snapshot, and completion opens on that one;
                // AcceptCasingSnapshot receives the snapshots from before and after the casing
                // edit.
                currentSnapshot = after.TextBuffer.CurrentSnapshot;
                casingApplied = true;
                postEdit.AcceptCasingSnapshot(after, currentSnapshot);
            }
            if (shouldTrigger)
            {
                // When casing ran, the pre-casing version is reported as the casing source.
                // invokeCurrentSnapshot is set when casing changed the text or an EXEC target was
                // detected, and it switches a non-explicit broker from TryOpen to TryInvoke.
                TryOpenOnUiThread(before, currentSnapshot, triggerPosition, insertedCharacter, casingEdit is not null, casingApplied, casingApplied ? after.Version.VersionNumber : (int?)null, executeTargetDetected, casingApplied || executeTargetDetected);
            }
        }

        private bool TryApplyCasingEdit(ITextBuffer buffer, ITextSnapshot snapshot, CompletionEdit casingEdit)
        {
            try
            {
                // Set before the edit and cleared in finally, so OnBufferChanged and
                // TryQueueTrigger ignore the change this edit raises even if it throws.
                applyingCasing = true;
                // The casing replacement gets its own undo transaction, which is cancelled on any
                // failure below.
                using var undoTransaction = undoHistoryRegistry.RegisterHistory(buffer).CreateTransaction("SytaFen keyword casing");
                using var edit = buffer.CreateEdit();
                // Snapshot identity and bounds are rechecked before replacing. For example, Start
                // 10 with Length 6 needs a snapshot of at least 16 characters. A rejected Replace
                // or a null Apply result cancels the transaction.
                if (!ReferenceEquals(snapshot, buffer.CurrentSnapshot) || casingEdit.Start < 0 || casingEdit.Start + casingEdit.Length > snapshot.Length || !edit.Replace(casingEdit.Start, casingEdit.Length, casingEdit.InsertText) || edit.Apply() is null)
                {
                    undoTransaction.Cancel();
                    return false;
                }
                undoTransaction.Complete();
                return true;
            }
            catch (Exception exception)
            {
                ExtensionLog.Record("manual-keyword-casing", exception);
                return false;
            }
            finally
            {
                applyingCasing = false;
            }
        }

        private bool IsCaretAt(ITextSnapshot snapshot, int position)
        {
            try
            {
                // A caret in another buffer counts as not at the position; otherwise it is mapped
                // onto the given snapshot with negative tracking, and an ArgumentException from
                // the mapping also counts as a mismatch.
                var current = textView.Caret.Position.BufferPosition;
                if (!ReferenceEquals(current.Snapshot.TextBuffer, snapshot.TextBuffer))
                {
                    return false;
                }
                return current.TranslateTo(snapshot, PointTrackingMode.Negative).Position == position;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private void TryOpenOnUiThread(ITextSnapshot before, ITextSnapshot after, int triggerPosition, char insertedCharacter, bool casingEditRequested, bool postCasing, int? casingSourceSnapshot, bool executeTargetDetected, bool invokeCurrentSnapshot)
        {
            // The trace request is opened before any check so every exit records an outcome:
            // stale, unmapped-caret, moved-caret, the broker's result, or failed.
            var requestId = pipelineTrace.BeginNativeTriggerRequest(triggerPosition, insertedCharacter, postCasing, casingSourceSnapshot, postCasing ? after.Version.VersionNumber : (int?)null, before.Version.VersionNumber, casingSourceSnapshot ?? after.Version.VersionNumber, casingEditRequested, executeTargetDetected, invokeCurrentSnapshot, after);
            try
            {
                // Any edit since 'after' was captured makes the request stale, because 'after'
                // must still be the buffer's current snapshot.
                if (textView.IsClosed || !textView.HasAggregateFocus || !ReferenceEquals(after, after.TextBuffer.CurrentSnapshot))
                {
                    pipelineTrace.RecordNativeTrigger(requestId, "stale");
                    return;
                }

                var caret = textView.Caret.Position.BufferPosition;
                if (!ReferenceEquals(caret.Snapshot.TextBuffer, after.TextBuffer))
                {
                    pipelineTrace.RecordNativeTrigger(requestId, "unmapped-caret");
                    return;
                }

                // Negative tracking keeps a caret sitting exactly at the trigger position at that
                // position when mapped onto 'after'.
                caret = caret.TranslateTo(after, PointTrackingMode.Negative);
                if (caret.Position != triggerPosition)
                {
                    pipelineTrace.RecordNativeTrigger(requestId, "moved-caret");
                    return;
                }

                var triggerPoint = new SnapshotPoint(after, triggerPosition);
                // A broker supporting explicit re-entry receives the coordinator's context check.
                // Any other broker either invokes on the current snapshot or opens from the
                // pre-edit snapshot with the inserted character, depending on
                // invokeCurrentSnapshot.
                var triggerResult = broker is IExplicitCompletionBrokerAdapter explicitBroker
                    ? explicitBroker.TryReenter(textView, triggerPoint, postEdit.IsContextCurrent)
                    : invokeCurrentSnapshot
                        ? broker.TryInvoke(textView, after, triggerPoint)
                        : broker.TryOpen(textView, before, triggerPoint, insertedCharacter);
                pipelineTrace.RecordNativeTrigger(requestId, triggerResult);
                // The broker's result is recorded in the trace and reported to the coordinator.
                postEdit.RecordStrategy(triggerResult);
            }
            catch (Exception exception)
            {
                pipelineTrace.RecordNativeTrigger(requestId, "failed");
                ExtensionLog.Record("completion-native-trigger", exception);
            }
        }

        private static bool IsTableSourceOpeningKeyword(ITextSnapshot snapshot, int insertionEnd)
        {
            // insertionEnd - 1 is the typed space, so at least one character must precede it.
            if (snapshot is null || insertionEnd <= 1 || insertionEnd > snapshot.Length)
            {
                return false;
            }

            // Scanning starts just before the space, skips further whitespace, then collects token
            // characters. Example: "SELECT * FROM " with insertionEnd 14 starts at 12, collects
            // indexes 9 through 12 and compares "FROM" case-insensitively.
            var keywordEnd = insertionEnd - 2;
            while (keywordEnd >= 0 && char.IsWhiteSpace(snapshot[keywordEnd]))
            {
                keywordEnd--;
            }

            var keywordExclusiveEnd = keywordEnd + 1;
            var length = 0;
            while (keywordEnd >= 0 && length < MaximumKeywordLength && CompletionTokenLocator.IsTokenCharacter(snapshot[keywordEnd]))
            {
                keywordEnd--;
                length++;
            }

            var keywordStart = keywordEnd + 1;
            var keywordLength = keywordExclusiveEnd - keywordStart;
            if (keywordLength <= 0 || keywordLength > MaximumKeywordLength)
            {
                return false;
            }

            var keyword = snapshot.GetText(keywordStart, keywordLength);
            return string.Equals(keyword, "FROM", StringComparison.OrdinalIgnoreCase) || string.Equals(keyword, "JOIN", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsAliasDot(ITextSnapshot snapshot, int insertionEnd)
        {
            // The typed '.' must sit at insertionEnd - 1 and follow an identifier character, a
            // closing bracket or a closing quote, as in "t.", "[t]." or "\"t\".".
            if (snapshot is null || insertionEnd <= 1 || insertionEnd > snapshot.Length || snapshot[insertionEnd - 1] != '.')
            {
                return false;
            }

            var previous = snapshot[insertionEnd - 2];
            return CompletionTokenLocator.IsTokenCharacter(previous) || previous == ']' || previous == '"';
        }

        /// <summary>
        /// These checks pass the full snapshot text and the caret offset to core services and treat
        /// a null snapshot as no context.
        /// </summary>
        private static bool IsJoinConditionOpening(ITextSnapshot snapshot, int insertionEnd)
        {
            return snapshot is not null && JoinConditionCompletionService.IsAvailableContext(snapshot.GetText(), insertionEnd);
        }

        private static bool IsJoinOnKeywordOpening(ITextSnapshot snapshot, int insertionEnd)
        {
            return snapshot is not null && JoinConditionCompletionService.IsOnKeywordContext(snapshot.GetText(), insertionEnd);
        }

        private static bool IsOrderByDirectionOpening(ITextSnapshot snapshot, int insertionEnd)
        {
            return snapshot is not null && ContextualKeywordCompletionService.IsOrderByDirectionContext(snapshot.GetText(), insertionEnd);
        }

        private static bool IsOrderByColumnOpening(ITextSnapshot snapshot, int insertionEnd)
        {
            if (snapshot is null || insertionEnd <= 0 || insertionEnd > snapshot.Length)
            {
                return false;
            }
            // Fires only inside an ORDER BY clause with no token being typed at the position.
            var result = SqlLexicalContextScanner.Scan(snapshot.GetText(), insertionEnd);
            return result.IsCompletionAllowed && result.StatementContext == SqlStatementContext.OrderByClause && result.ActiveToken is null;
        }

        private static bool IsPredicateOpening(ITextSnapshot snapshot, int position)
        {
            if (snapshot is null || position <= 0 || position > snapshot.Length)
            {
                return false;
            }
            var result = SqlLexicalContextScanner.Scan(snapshot.GetText(), position);
            // Requires the scanner to expect a column on the predicate operand side, not merely
            // any column expression.
            return result.IsCompletionAllowed && result.IsColumnExpressionContext && result.ActiveToken is null && result.PredicateOperandState == SqlPredicateOperandState.ColumnExpected;
        }

        /// <summary>
        /// Used as the coordinator's isFeatureCurrent check on later snapshots. Unlike
        /// TryQueueTrigger it ignores which character was typed and skips the FROM/JOIN keyword
        /// rule. It also accepts a select-list position with no active token. When no minimum is
        /// passed, it reads the stored options.
        /// </summary>
        internal static bool IsExplicitContext(ITextSnapshot snapshot, int position, int? minimumPrefixLength = null)
        {
            if (snapshot is null || position <= 0 || position > snapshot.Length)
            {
                return false;
            }
            var result = SqlLexicalContextScanner.Scan(snapshot.GetText(), position);
            if (!result.IsCompletionAllowed)
            {
                return false;
            }
            if (IsExecuteTargetOpening(snapshot, position) || IsPredicateOpening(snapshot, position) || IsOrderByColumnOpening(snapshot, position) || IsJoinConditionOpening(snapshot, position) || IsJoinOnKeywordOpening(snapshot, position) || IsOrderByDirectionOpening(snapshot, position) || IsAlterAssistantTransition(snapshot, position) || IsCreateAssistantTransition(snapshot, position) || IsSqlTypeOpening(snapshot, position) || IsLocalVariableOpening(snapshot, position) || result.IsAfterAliasDot)
            {
                return true;
            }
            if ((result.StatementContext == SqlStatementContext.SelectList && result.ActiveToken is null) || IsInitialSelectPrefixOpening(snapshot, position, minimumPrefixLength ?? CompletionOptionsStore.Current.MinimumPrefixLength) || IsBareColumnPrefixOpening(snapshot, position, minimumPrefixLength ?? CompletionOptionsStore.Current.MinimumPrefixLength))
            {
                return true;
            }
            return false;
        }

        internal static bool IsInitialSelectPrefixOpening(ITextSnapshot snapshot, int position, int minimumPrefixLength)
        {
            const string Keyword = "SELECT";
            // Fires only when the document starts with the first n letters of SELECT and the
            // position is exactly n, with n from 2 to 6. Example: with a minimum of 3, "sel" at
            // the very start matches "SEL", while the same letters later in the text do not.
            if (snapshot is null || minimumPrefixLength < 2 || minimumPrefixLength > Keyword.Length || position != minimumPrefixLength || position > snapshot.Length)
            {
                return false;
            }
            for (var index = 0; index < position; index++)
            {
                if (char.ToUpperInvariant(snapshot[index]) != Keyword[index])
                {
                    return false;
                }
            }
            return true;
        }

        private static bool IsBareColumnPrefixOpening(ITextSnapshot snapshot, int insertionEnd, int minimumPrefixLength)
        {
            if (snapshot is null || insertionEnd <= 0 || insertionEnd > snapshot.Length)
            {
                return false;
            }
            var result = SqlLexicalContextScanner.Scan(snapshot.GetText(), insertionEnd);
            // The active token must end exactly at insertionEnd, outside alias-dot contexts,
            // within a column expression or ORDER BY. Its prefix must equal the minimum length, so
            // with a minimum of 2 the second letter triggers and the third does not.
            return result.IsCompletionAllowed
                && !result.IsAfterAliasDot
                && result.ActiveToken is not null
                && result.ActiveToken.Start + result.Prefix.Length == insertionEnd
                && result.Prefix.Length == minimumPrefixLength
                && (result.IsColumnExpressionContext || result.StatementContext == SqlStatementContext.OrderByClause);
        }

        private static bool IsExecuteTargetOpening(ITextSnapshot snapshot, int insertionEnd)
        {
            if (snapshot is null || insertionEnd <= 1 || insertionEnd > snapshot.Length)
            {
                return false;
            }
            var result = SqlLexicalContextScanner.Scan(snapshot.GetText(), insertionEnd);
            // Matches only when the scanner places the position at an EXEC target with no token
            // being typed.
            return result.IsCompletionAllowed && result.StatementContext == SqlStatementContext.ExecuteTarget && result.ActiveToken is null;
        }

        private static bool IsOnKeywordTransition(ITextSnapshot snapshot, int insertionEnd)
        {
            return snapshot is not null && JoinConditionCompletionService.IsOnKeywordContext(snapshot.GetText(), insertionEnd);
        }

        private static bool IsSqlTypeOpening(ITextSnapshot snapshot, int insertionEnd)
        {
            return snapshot is not null && SqlTypeCompletionService.IsAvailableContext(snapshot.GetText(), insertionEnd);
        }

        private static bool IsLocalVariableOpening(ITextSnapshot snapshot, int insertionEnd)
        {
            return snapshot is not null && LocalVariableCompletionService.IsAvailableContext(snapshot.GetText(), insertionEnd);
        }

        private static bool IsCreateAssistantTransition(ITextSnapshot snapshot, int insertionEnd)
        {
            // At least six characters must precede the caret to hold CREATE.
            if (snapshot is null || insertionEnd < "CREATE".Length || insertionEnd > snapshot.Length)
            {
                return false;
            }

            // Searches backwards through at most 256 characters for a whole-word CREATE, starting
            // where it would end exactly at insertionEnd. The match nearest the caret goes to the
            // detector, and that verdict is final even if an earlier CREATE exists.
            const int MaximumContextLength = 256;
            var earliest = Math.Max(0, insertionEnd - MaximumContextLength);
            for (var start = insertionEnd - "CREATE".Length; start >= earliest; start--)
            {
                if (!MatchesCreateKeyword(snapshot, start, insertionEnd))
                {
                    continue;
                }

                // Only the text from CREATE to the caret is passed, so the detector sees CREATE at
                // offset 0 and the caret at its end.
                var createText = snapshot.GetText(start, insertionEnd - start);
                return SytaFen.Core.Creation.CreateContextDetector.TryDetect(createText, createText.Length, out _);
            }
            return false;
        }

        private static bool IsAlterAssistantTransition(ITextSnapshot snapshot, int insertionEnd)
        {
            // Unlike the CREATE check, the ALTER detector receives the full text and the caret
            // offset.
            return snapshot is not null && insertionEnd >= "ALTER".Length && insertionEnd <= snapshot.Length && SytaFen.Core.Alteration.AlterContextDetector.TryDetect(snapshot.GetText(), insertionEnd, out _);
        }

        private static bool MatchesCreateKeyword(ITextSnapshot snapshot, int position, int insertionEnd)
        {
            if (position < 0 || position + "CREATE".Length > insertionEnd)
            {
                return false;
            }
            // Case-insensitive: each character is upper-cased before comparing with CREATE.
            for (var offset = 0; offset < "CREATE".Length; offset++)
            {
                if (char.ToUpperInvariant(snapshot[position + offset]) != "CREATE"[offset])
                {
                    return false;
                }
            }
            // CREATE must stand as a whole word, starting at offset 0 or after a non-token
            // character, and either ending at insertionEnd or followed by a non-token character.
            return (position == 0 || !CompletionTokenLocator.IsTokenCharacter(snapshot[position - 1])) && (position + "CREATE".Length == insertionEnd || !CompletionTokenLocator.IsTokenCharacter(snapshot[position + "CREATE".Length]));
        }

        private void OnTextViewClosed(object sender, EventArgs eventArgs)
        {
            // Pending coordinator work is cancelled before both handlers are detached; this runs
            // only when subscribe was true, because only then was it attached.
            postEdit.Cancel("view-closed");
            textView.TextBuffer.Changed -= OnBufferChanged;
            textView.Closed -= OnTextViewClosed;
        }
    }
}
