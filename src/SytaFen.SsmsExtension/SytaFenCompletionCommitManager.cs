/*
 * Decides, for completion sessions whose items come from SytaFenCompletionSource, whether a typed
 * character commits, continues or dismisses the session, and carries out commits by building an
 * edit plan and applying it to the buffer under its undo history. Per-session data lives in
 * SytaFenCompletionSessionRegistry as HostSessionState. Each handler looks that state up, and on
 * every closing path it invalidates the core state, records a trace reason and removes the
 * registry entry. Initialize must run for a session before that session's ItemsUpdated promotion
 * and Dismissed cleanup can reach this manager, and only one active session per text view is
 * tracked. A failed commit cancels and lets Return/Tab fall through to further handlers.
 */
namespace SytaFen.SsmsExtension
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;
    using Microsoft.VisualStudio.Language.Intellisense;
    using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
    using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
    using Microsoft.VisualStudio.Text;
    using Microsoft.VisualStudio.Text.Editor;
    using Microsoft.VisualStudio.Text.Operations;
    using Microsoft.VisualStudio.Utilities;
    using SytaFen.Core.Alteration;
    using SytaFen.Core.Completion;
    using SytaFen.Core.Creation;
    using SytaFen.Core.Localization;
    using ScriptDom = Microsoft.SqlServer.TransactSql.ScriptDom;

    /// <summary>
    /// One instance serves one text view. It holds the view, the undo registry and the trace sinks,
    /// plus the single session it currently listens to.
    /// </summary>
    internal sealed class SytaFenCompletionCommitManager : IAsyncCompletionCommitManager2
    {
        private readonly ITextView textView;
        private readonly ITextUndoHistoryRegistry undoHistoryRegistry;
        private readonly CompletionEditPlanApplicator editPlanApplicator;
        private readonly ICompletionSideEffectSink sideEffects;
        private readonly ProcedureCommitTrace procedureCommitTrace;
        private readonly CompletionSessionLifecycleTrace completionLifecycleTrace;
        private readonly SmartJoinTrace smartJoinTrace;
        private readonly IAlterAssistantCommitCoordinator alterAssistantCommitCoordinator;
        private readonly IAlterCategoryCompletionHandoff alterCategoryCompletionHandoff;
        /// <summary>
        /// Receives the view, the buffer, the buffer version after the edit and the placeholders
        /// the plan applied. It returns true when a placeholder session started, and in that case
        /// the caret is not moved by this class.
        /// </summary>
        private readonly Func<ITextView, ITextBuffer, int, IReadOnlyList<PlaceholderRange>, bool> startPlaceholderSession;
        private readonly Action<string> showCreateAssistantMessage;
        /// <summary>
        /// Space is the only character reported as a potential commit character, which is why
        /// HandleTypedChar and ShouldCommitCompletion give it special handling.
        /// </summary>
        private static readonly char[] PotentialCharacters = new[] { ' ' };
        /// <summary>
        /// The one session whose Dismissed and ItemsUpdated events are subscribed. Initialize
        /// replaces it, and it is cleared when that session is dismissed or the view closes.
        /// </summary>
        private volatile IAsyncCompletionSession activeSession;
        /// <summary>
        /// Flag that is 0 or 1. It is set with CompareExchange so a soft-selected column item is
        /// promoted at most once per session. It is reset in Initialize and when a promotion
        /// attempt throws.
        /// </summary>
        private int softColumnSelectionPromotionRequested;

        internal SytaFenCompletionCommitManager(
            ITextView textView,
            ITextUndoHistoryRegistry undoHistoryRegistry,
            ICompletionSideEffectSink sideEffects = null,
            ProcedureCommitTrace procedureCommitTrace = null,
            Func<ITextView, ITextBuffer, int, IReadOnlyList<PlaceholderRange>, bool> startPlaceholderSession = null,
            Action<string> showCreateAssistantMessage = null,
            SmartJoinTrace smartJoinTrace = null,
            IAlterAssistantCommitCoordinator alterAssistantCommitCoordinator = null,
            IAlterCategoryCompletionHandoff alterCategoryCompletionHandoff = null,
            CompletionSessionLifecycleTrace completionLifecycleTrace = null)
        {
            this.textView = textView;
            this.undoHistoryRegistry = undoHistoryRegistry;
            // Each optional dependency falls back to a shared default, so callers only pass the
            // collaborators they want to replace.
            this.sideEffects = sideEffects ?? CompletionCommitSideEffectTrace.Instance;
            this.procedureCommitTrace = procedureCommitTrace ?? DiagnosticsRuntime.ProcedureCommit;
            this.completionLifecycleTrace = completionLifecycleTrace ?? DiagnosticsRuntime.CompletionLifecycle;
            this.smartJoinTrace = smartJoinTrace ?? DiagnosticsRuntime.SmartJoin;
            // A coordinator is built only when both the view and the undo registry exist. When it
            // stays null, alter commits that need definition acquisition are rejected later as
            // alter-acquisition-rejected.
            this.alterAssistantCommitCoordinator = alterAssistantCommitCoordinator ?? (textView == null || undoHistoryRegistry == null ? null : new AlterAssistantCommitCoordinator(textView, undoHistoryRegistry));
            this.alterCategoryCompletionHandoff = alterCategoryCompletionHandoff;
            this.startPlaceholderSession = startPlaceholderSession ?? SytaFenPlaceholderSessionController.TryStart;
            this.showCreateAssistantMessage = showCreateAssistantMessage ?? ShowCreateAssistantMessage;
            editPlanApplicator = new CompletionEditPlanApplicator(this.sideEffects);
            // OnTextViewClosed unhooks the active session's events and clears its registry entry
            // when the view closes.
            textView.Closed += OnTextViewClosed;
        }

        /// <summary>
        /// Delegates straight to the edit plan applicator. The out rejection explains a failed
        /// apply, and TryCommitOwnedItem turns it into a trace reason.
        /// </summary>
        internal bool TryApplySelectionEdit(
            CompletionEditPlan plan,
            ICompletionEditTarget target,
            ICompletionUndoHistory undoHistory,
            out CompletionEditPlanRejection rejection,
            CancellationToken cancellationToken)
        {
            return editPlanApplicator.TryApply(plan, target, undoHistory, out rejection, cancellationToken);
        }

        public IEnumerable<char> PotentialCommitCharacters
        {
            get { return PotentialCharacters; }
        }

        /// <summary>
        /// Called for each new session. A null session is ignored, which leaves any earlier
        /// subscription in place.
        /// </summary>
        public void Initialize(IAsyncCompletionSession session)
        {
            if (session == null)
            {
                return;
            }
            // Unhook the previous session first, so its late events no longer run promotion or
            // cleanup against this manager.
            if (activeSession != null)
            {
                activeSession.Dismissed -= OnSessionDismissed;
                activeSession.ItemsUpdated -= OnSessionItemsUpdated;
            }

            activeSession = session;
            // A fresh session gets its own single chance at column promotion.
            Interlocked.Exchange(ref softColumnSelectionPromotionRequested, 0);
            activeSession.Dismissed += OnSessionDismissed;
            activeSession.ItemsUpdated += OnSessionItemsUpdated;
        }

        /// <summary>
        /// Runs on every recompute of the item list. It acts only for the active, undismissed,
        /// registered session that exposes IAsyncCompletionSessionOperations; events from any other
        /// session are ignored.
        /// </summary>
        private void OnSessionItemsUpdated(object sender, ComputedCompletionItemsEventArgs eventArgs)
        {
            try
            {
                IAsyncCompletionSession session = sender as IAsyncCompletionSession;
                if (session == null || !ReferenceEquals(session, activeSession) || session.IsDismissed || !(session is IAsyncCompletionSessionOperations operations) || !SytaFenCompletionSessionRegistry.TryGet(session, out HostSessionState hostState))
                {
                    return;
                }

                CompletionItem promotionItem = GetSoftSelectedColumnForPromotion(hostState, eventArgs?.Items, hostState.Buffer.CurrentSnapshot);
                // CompareExchange moves the flag from 0 to 1 and returns the old value. Only the
                // first qualifying update selects an item; every later one sees 1 and returns.
                if (promotionItem == null || Interlocked.CompareExchange(ref softColumnSelectionPromotionRequested, 1, 0) != 0)
                {
                    return;
                }

                // Hard-selects the column so a commit key accepts it rather than acting on a soft
                // selection.
                operations.SelectCompletionItem(promotionItem);
            }
            catch (Exception ex)
            {
                // Clearing the flag lets a later items update retry the promotion after a failure.
                Interlocked.Exchange(ref softColumnSelectionPromotionRequested, 0);
                ExtensionLog.Record("completion-column-selection", ex);
            }
        }

        /// <summary>
        /// Returns the column item to promote when the list opened right after a dot with nothing
        /// typed yet. It returns null when a refresh is pending, the core state is inactive,
        /// commit-on-Enter is off, a suggestion item is selected, a hard selection already exists,
        /// or a token was already typed at session start.
        /// </summary>
        internal static CompletionItem GetSoftSelectedColumnForPromotion(HostSessionState hostState, ComputedCompletionItems computed, ITextSnapshot snapshot)
        {
            if (hostState == null || computed == null || snapshot == null ||
                hostState.IsRefreshPending ||
                !hostState.CoreState.IsActive ||
                !hostState.CoreState.Options.CommitOnEnter ||
                computed.SuggestionItemSelected ||
                (!computed.UsesSoftSelection && computed.SelectedItem != null) ||
                hostState.CoreState.InitialTokenLength != 0)
            {
                return null;
            }

            // Example: text "t." with the session starting at position 2. TokenStart is 2,
            // snapshot[1] is '.', so the check passes. A start of 0 is rejected before
            // snapshot[-1] could be read, and a start past the end is rejected as well.
            int qualifierStart = hostState.CoreState.TokenStart;
            if (qualifierStart <= 0 || qualifierStart > snapshot.Length || snapshot[qualifierStart - 1] != '.')
            {
                return null;
            }

            // Use the selected item, or else the first computed item. When the list is empty the
            // candidate stays null.
            CompletionItem candidate = computed.SelectedItem;
            if (candidate == null)
            {
                foreach (CompletionItem item in computed.Items)
                {
                    candidate = item;
                    break;
                }
            }

            // Only a binding from the current generation, with Column intent and holding this
            // exact item object, qualifies. Items left over from an earlier generation are
            // therefore never promoted.
            foreach (CompletionItemGenerationBinding boundItem in hostState.ItemBindings)
            {
                if (boundItem.Generation == hostState.Generation &&
                    boundItem.Identity.Intent == CompletionCommitIntent.Column &&
                    ReferenceEquals(boundItem.Identity.Item, candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Sessions missing from the registry, and sessions with a refresh pending, return Continue
        /// untouched. Otherwise the typed character is checked against the core state's rules, and
        /// the result is commit, dismiss or continue.
        /// </summary>
        public CompletionContinuation HandleTypedChar(IAsyncCompletionSession session, SnapshotPoint location, char typedChar, CancellationToken token)
        {
            try
            {
                if (!SytaFenCompletionSessionRegistry.TryGet(session, out HostSessionState hostState))
                {
                    return CompletionContinuation.Continue;
                }

                if (hostState.IsRefreshPending)
                {
                    return CompletionContinuation.Continue;
                }

                // The location may lie in a view buffer that differs from the session buffer, so
                // it is mapped down first. A null result means no caret position exists in the
                // session buffer.
                SnapshotPoint? caret = MapPointToBuffer(location, hostState.Buffer);
                ITextSnapshot currentSnapshot = hostState.Buffer.CurrentSnapshot;
                if (token.IsCancellationRequested || !caret.HasValue)
                {
                    hostState.CoreState.Invalidate();
                    RecordSessionClosed(hostState, "invalid-caret");
                    SytaFenCompletionSessionRegistry.Remove(session, "invalid-caret");
                    return CompletionContinuation.Dismiss;
                }

                // Bounded input fails when the caret no longer falls inside the session's token
                // span. The session is closed instead of continuing with stale input.
                if (!hostState.TryCreateBoundedInput(currentSnapshot, caret.Value.Position, out CompletionSessionInput input))
                {
                    hostState.CoreState.Invalidate();
                    RecordSessionClosed(hostState, "invalid-span");
                    SytaFenCompletionSessionRegistry.Remove(session, "invalid-span");
                    return CompletionContinuation.Dismiss;
                }

                // Space commits outside the create and alter assistants when exactly one tracked
                // item matches the typed token and the core state accepts continuing. For example,
                // with "cust" typed and "Customers" as the only match, space commits that item.
                if (typedChar == ' ' &&
                    !hostState.CoreState.IsCreateAssistantContext &&
                    !hostState.CoreState.IsAlterAssistantContext &&
                    hostState.HasTrackedItemFilters &&
                    hostState.CountMatchingItems(input.TokenText) == 1 &&
                    hostState.CoreState.TryContinue(input))
                {
                    return CompletionContinuation.Commit;
                }

                // The core state classifies the character as Commit, Dismiss or None.
                CompletionCommitAction typedAction = hostState.CoreState.GetTypedCharacterAction(input, typedChar);
                // A token character that leaves no tracked item matching the token text plus that
                // character closes the session, so an empty list is never shown.
                if (typedAction == CompletionCommitAction.None &&
                    CompletionTokenLocator.IsTokenCharacter(typedChar) &&
                    hostState.HasTrackedItemFilters &&
                    !hostState.HasMatchingItem(input.TokenText + typedChar))
                {
                    hostState.CoreState.Invalidate();
                    RecordSessionClosed(hostState, "unmatched-prefix");
                    SytaFenCompletionSessionRegistry.Remove(session, "unmatched-prefix");
                    return CompletionContinuation.Dismiss;
                }

                if (typedAction == CompletionCommitAction.Commit)
                {
                    return CompletionContinuation.Commit;
                }

                // The Dismiss action removes the session without calling Invalidate, unlike the
                // other closing paths in this method.
                if (typedAction == CompletionCommitAction.Dismiss)
                {
                    RecordSessionClosed(hostState, "typed-character");
                    SytaFenCompletionSessionRegistry.Remove(session, "typed-character");
                    return CompletionContinuation.Dismiss;
                }

                return CompletionContinuation.Continue;
            }
            catch (Exception ex)
            {
                // On an exception, a registered session is invalidated and dismissed. An
                // unregistered one is left to continue.
                ExtensionLog.Record("completion-typed-character", ex);
                if (SytaFenCompletionSessionRegistry.TryGet(session, out HostSessionState failedState))
                {
                    failedState.CoreState.Invalidate();
                    RecordSessionClosed(failedState, "typed-character-failed");
                    SytaFenCompletionSessionRegistry.Remove(session, "typed-character-failed");
                    return CompletionContinuation.Dismiss;
                }
                return CompletionContinuation.Continue;
            }
        }

        /// <summary>
        /// Only space can trigger a commit here, and never inside the create or alter assistants.
        /// Unlike HandleTypedChar, this path does not require a single matching item; it needs a
        /// mappable caret, bounded input and TryContinue.
        /// </summary>
        public bool ShouldCommitCompletion(IAsyncCompletionSession session, SnapshotPoint location, char typedChar, CancellationToken token)
        {
            if (typedChar != ' ' ||
                token.IsCancellationRequested ||
                !SytaFenCompletionSessionRegistry.TryGet(session, out HostSessionState hostState))
            {
                return false;
            }
            if (hostState.CoreState.IsCreateAssistantContext || hostState.CoreState.IsAlterAssistantContext)
            {
                return false;
            }

            SnapshotPoint? caret = MapPointToBuffer(location, hostState.Buffer);
            return caret.HasValue &&
                hostState.TryCreateBoundedInput(hostState.Buffer.CurrentSnapshot, caret.Value.Position, out CompletionSessionInput input) &&
                hostState.CoreState.TryContinue(input);
        }

        /// <summary>
        /// Items from other sources return Unhandled so another commit manager can take them. Owned
        /// items run inside a side-effect scope for the whole commit.
        /// </summary>
        public CommitResult TryCommit(IAsyncCompletionSession session, ITextBuffer buffer, CompletionItem item, char typedChar, CancellationToken token)
        {
            if (!(item.Source is SytaFenCompletionSource))
            {
                return CommitResult.Unhandled;
            }

            using (CompletionCommitSideEffectScope.Enter(sideEffects))
            {
                return TryCommitOwnedItem(session, buffer, item, typedChar, token);
            }
        }

        /// <summary>
        /// Runs the owned commit as a chain of checks. Each failing check records a trace reason
        /// and rejects. Once all checks pass, the edit is applied, the caret or placeholders are
        /// set, and the session is either handed off or closed.
        /// </summary>
        private CommitResult TryCommitOwnedItem(IAsyncCompletionSession session, ITextBuffer buffer, CompletionItem item, char typedChar, CancellationToken token)
        {
            HostSessionState hostState = null;
            try
            {
                // Resolution ties the item to its host state and generation binding. When
                // resolution fails, State may be null; the buffer comparison below runs only for a
                // resolved commit.
                CompletionCommitResolution resolution = SytaFenCompletionSessionRegistry.ResolveCommit(session, item);
                completionLifecycleTrace.RecordCommitResolution(resolution);
                hostState = resolution.State;
                if (token.IsCancellationRequested || !resolution.IsResolved || buffer != hostState.Buffer)
                {
                    procedureCommitTrace.BeginNonProcedure();
                    // Reasons are chosen in a fixed order: cancellation first, then the
                    // resolution's own reason, then a buffer mismatch.
                    string rejection = token.IsCancellationRequested ? "commit-cancelled" : (!resolution.IsResolved ? resolution.RejectionReason : "buffer-mismatch");
                    procedureCommitTrace.RecordEditPlan(false, rejection);
                    // For these three resolution reasons the session is neither removed nor
                    // dismissed. The commit is cancelled and Return/Tab is still forwarded.
                    if (rejection == "generation-stale" || rejection == "generation-mismatch" || rejection == "native-session-mismatch")
                    {
                        procedureCommitTrace.RecordResult("rejected", rejection);
                        return CancelCommitAndForwardTabPreservingSession();
                    }

                    return RejectCommit(session, hostState, rejection);
                }

                CompletionCommitIntent intent = resolution.Binding.Identity.Intent;
                CreateTemplateDefinition createTemplateDefinition = null;
                SmartJoinSuggestion smartJoinSuggestion = null;
                SmartTemplateSuggestion smartTemplateSuggestion = null;
                AlterAssistantSuggestion alterSuggestion = null;
                // Each payload lookup runs only for its own intent, thanks to short-circuit
                // evaluation, so the out values for other intents stay null.
                bool isCreateTemplateCommit = intent == CompletionCommitIntent.CreateTemplate &&
                    hostState.TryGetCreateTemplate(item, out createTemplateDefinition);
                bool isSmartJoinCommit = intent == CompletionCommitIntent.SmartJoin &&
                    hostState.TryGetSmartJoinSuggestion(item, out smartJoinSuggestion);
                bool isSmartTemplateCommit = intent == CompletionCommitIntent.SmartTemplate &&
                    hostState.TryGetSmartTemplateSuggestion(item, out smartTemplateSuggestion);
                // An alter step menu is a smart template whose definition kind is AlterStepMenu.
                bool isAlterStepMenuCommit = isSmartTemplateCommit &&
                    smartTemplateSuggestion.Definition.Kind == SmartTemplateKind.AlterStepMenu;
                bool isAlterAssistantCommit = (intent == CompletionCommitIntent.AlterCategory || intent == CompletionCommitIntent.AlterObjectTarget) &&
                    hostState.TryGetAlterSuggestion(item, out alterSuggestion);
                bool isAlterCategoryCommit = intent == CompletionCommitIntent.AlterCategory && isAlterAssistantCommit;
                // A JOIN ON commit is either the explicit intent, or an item whose insert text is
                // "ON" (case-insensitive) when item identity is not required and the core state
                // permits ON.
                bool isJoinOnCommit = intent == CompletionCommitIntent.JoinKeywordOn ||
                    (!hostState.RequiresExplicitItemIdentity && hostState.CoreState.PermitsOnKeyword &&
                        string.Equals(item.InsertText, "ON", StringComparison.OrdinalIgnoreCase));
                ProcedureCommitPreparation procedurePreparation = null;
                bool isProcedureCommit = intent == CompletionCommitIntent.ProcedureExecution &&
                    hostState.TryGetProcedurePreparation(item, out procedurePreparation);
                // An intent whose payload could not be fetched is rejected, so later code never
                // dereferences a missing suggestion, template or preparation.
                if ((intent == CompletionCommitIntent.CreateTemplate && !isCreateTemplateCommit) ||
                    (intent == CompletionCommitIntent.SmartJoin && !isSmartJoinCommit) ||
                    (intent == CompletionCommitIntent.SmartTemplate && !isSmartTemplateCommit) ||
                    ((intent == CompletionCommitIntent.AlterCategory || intent == CompletionCommitIntent.AlterObjectTarget) && !isAlterAssistantCommit) ||
                    (intent == CompletionCommitIntent.ProcedureExecution && !isProcedureCommit))
                {
                    procedureCommitTrace.BeginNonProcedure();
                    procedureCommitTrace.RecordEditPlan(false, "item-payload-unavailable");
                    return RejectCommit(session, hostState, "item-payload-unavailable");
                }
                if (isSmartJoinCommit)
                {
                    smartJoinTrace.RecordSelection(smartJoinSuggestion);
                }

                if (isProcedureCommit)
                {
                    procedureCommitTrace.BeginProcedure(procedurePreparation);
                }
                else
                {
                    procedureCommitTrace.BeginNonProcedure();
                }

                ITextSnapshot snapshot = buffer.CurrentSnapshot;
                SnapshotPoint? caret = MapCaretToBuffer(buffer);
                // The context is read before the caret check so that the validation trace records
                // it on both paths.
                bool editorContextCurrent = hostState.IsEditorContextCurrent();
                if (!caret.HasValue)
                {
                    completionLifecycleTrace.RecordCommitValidation(false, editorContextCurrent);
                    procedureCommitTrace.RecordEditPlan(false, "invalid-caret");
                    return RejectCommit(session, hostState, "invalid-caret");
                }

                // Order of checks: caret, connection context, bounded input, commit policy, then
                // applicable span. The first failure decides the recorded reason.
                bool hasCurrentInput = hostState.TryCreateBoundedInput(snapshot, caret.Value.Position, out CompletionSessionInput input);
                completionLifecycleTrace.RecordCommitValidation(hasCurrentInput, editorContextCurrent);
                if (!editorContextCurrent)
                {
                    procedureCommitTrace.RecordEditPlan(false, "connection-mismatch");
                    return RejectCommit(session, hostState, "connection-mismatch");
                }
                if (!hasCurrentInput)
                {
                    procedureCommitTrace.RecordEditPlan(false, "invalid-session-input");
                    return RejectCommit(session, hostState, "invalid-session-input");
                }
                if (!hostState.CoreState.CanCommitSelectedItem(input, item.InsertText, typedChar))
                {
                    procedureCommitTrace.RecordEditPlan(false, "commit-policy-rejected");
                    return RejectCommit(session, hostState, "commit-policy-rejected");
                }

                if (!TryGetApplicableSpan(session, snapshot, out SnapshotSpan applicableSpan))
                {
                    procedureCommitTrace.RecordEditPlan(false, "applicable-span-unavailable");
                    return RejectCommit(session, hostState, "applicable-span-unavailable");
                }

                // Alter commits that need a definition do not edit the buffer here. The
                // coordinator takes over, and the session is invalidated, removed and dismissed,
                // and the result is Handled.
                if (isAlterAssistantCommit && alterSuggestion.RequiresDefinitionAcquisition)
                {
                    if (alterAssistantCommitCoordinator == null || hostState.AlterRequest == null ||
                        !alterAssistantCommitCoordinator.TryBegin(buffer, snapshot, caret.Value.Position, hostState.AlterRequest, alterSuggestion))
                    {
                        procedureCommitTrace.RecordEditPlan(false, "alter-acquisition-rejected");
                        return RejectCommit(session, hostState, "alter-acquisition-rejected");
                    }
                    hostState.CoreState.Invalidate();
                    RecordSessionClosed(hostState, "alter-acquisition-started");
                    SytaFenCompletionSessionRegistry.Remove(session, "alter-acquisition-started");
                    TryDismissSession(session);
                    procedureCommitTrace.RecordResult("handled", null);
                    return CommitResult.Handled;
                }

                // Starts at ContextUnavailable, so only a template render that actually ran can
                // report UnsafeBatchBoundary below.
                CreateTemplateEditResult createTemplateEditResult = CreateTemplateEditResult.ContextUnavailable;
                CompletionEditPlan plan;
                // Create templates render their own edit from the whole document text. Every other
                // intent asks the core state for a plan over the applicable span and the item's
                // insert text.
                bool planCreated = isCreateTemplateCommit
                    ? TryCreateTemplateCommitPlan(buffer, snapshot, input, applicableSpan, createTemplateDefinition, out plan, out createTemplateEditResult)
                    : hostState.CoreState.TryCreateCommitPlan(
                        buffer,
                        snapshot,
                        input,
                        applicableSpan.Start.Position,
                        applicableSpan.Length,
                        applicableSpan.GetText(),
                        item.InsertText,
                        out plan);
                if (!planCreated)
                {
                    // The unsafe batch boundary is the only plan failure that also shows the user
                    // a message.
                    if (isCreateTemplateCommit && createTemplateEditResult == CreateTemplateEditResult.UnsafeBatchBoundary)
                    {
                        showCreateAssistantMessage(UiText.Get("Create.BoundaryFailed"));
                    }

                    procedureCommitTrace.RecordEditPlan(false, "edit-plan-rejected");
                    return RejectCommit(session, hostState, "edit-plan-rejected");
                }

                procedureCommitTrace.RecordEditPlan(true, null);
                // The plan is only applied when the item span still equals the token captured at
                // session start and the session span matches the current input.
                if (!HasValidApplicableSpans(session, item, hostState, snapshot, input, plan.Edit))
                {
                    procedureCommitTrace.RecordEditApplied(false, "applicable-span-mismatch");
                    return RejectCommit(session, hostState, "applicable-span-mismatch");
                }

                // Any edit made after the snapshot was captured above replaces the current
                // snapshot object, and that rejects the commit as document-changed.
                if (!ReferenceEquals(snapshot, buffer.CurrentSnapshot))
                {
                    procedureCommitTrace.RecordEditApplied(false, "document-changed");
                    return RejectCommit(session, hostState, "document-changed");
                }

                SsmsCompletionEditTarget target = new SsmsCompletionEditTarget(buffer, session, () => MapCaretToBuffer(buffer));
                // The buffer's undo history is wrapped so the applicator can group the edit into
                // an undo step.
                SsmsCompletionUndoHistory undoHistory = new SsmsCompletionUndoHistory(undoHistoryRegistry.RegisterHistory(buffer));
                if (!TryApplySelectionEdit(plan, target, undoHistory, out CompletionEditPlanRejection editRejection, token))
                {
                    // The rejection name is lowercased and prefixed with "edit-apply-" to form the
                    // trace reason.
                    string editFailureReason = "edit-apply-" + editRejection.ToString().ToLowerInvariant();
                    procedureCommitTrace.RecordEditApplied(false, editFailureReason);
                    return RejectCommit(session, hostState, editFailureReason);
                }
                procedureCommitTrace.RecordEditApplied(true, null);
                if (isSmartJoinCommit)
                {
                    smartJoinTrace.RecordEditApplied(true);
                }

                // The version number is taken after the edit, so the placeholder session sees the
                // text the plan produced.
                bool placeholderSessionStarted = startPlaceholderSession(textView, buffer, buffer.CurrentSnapshot.Version.VersionNumber, plan.GetAppliedPlaceholders());
                procedureCommitTrace.RecordPlaceholderSession(placeholderSessionStarted);
                if (!placeholderSessionStarted)
                {
                    // Without a placeholder session, the caret goes to the end of the inserted
                    // text.
                    MoveCaretAfterCommit(buffer, plan.Edit);
                }

                // The core state is invalidated once the edit has landed, before either the
                // handoff or the removal path runs.
                hostState.CoreState.Invalidate();
                // Commits for alter category, alter step menu and JOIN ON can queue a follow-up
                // completion through the handoff.
                bool decisionDrivenCommit = isAlterCategoryCommit || isAlterStepMenuCommit || isJoinOnCommit;
                bool alterHandoffStarted = false;
                if (decisionDrivenCommit && alterCategoryCompletionHandoff != null)
                {
                    ITextSnapshot handoffSnapshot = buffer.CurrentSnapshot;
                    SnapshotPoint? handoffCaret = MapCaretToBuffer(buffer);
                    // A handoff is queued only when the caret maps into the snapshot just read, so
                    // it starts from the text the edit produced.
                    alterHandoffStarted = handoffCaret.HasValue && ReferenceEquals(handoffCaret.Value.Snapshot, handoffSnapshot) &&
                        alterCategoryCompletionHandoff.TryQueue(buffer, handoffSnapshot, handoffCaret.Value.Position);
                }
                // After a handoff the registry entry enters refresh instead of being removed, and
                // the session is not dismissed, so the follow-up completion can reuse it.
                if (alterHandoffStarted)
                {
                    RecordSessionClosed(hostState, "commit-handoff");
                    SytaFenCompletionSessionRegistry.BeginRefresh(session, "commit-handoff");
                }
                else
                {
                    RecordSessionClosed(hostState, "commit");
                    SytaFenCompletionSessionRegistry.Remove(session, "commit");
                    TryDismissSession(session);
                }
                procedureCommitTrace.RecordResult("handled", null);
                // A decision-driven commit without a handoff retriggers completion so the next
                // choice is offered. With a handoff it returns Handled, because the handoff drives
                // the next step.
                if (decisionDrivenCommit)
                {
                    return alterHandoffStarted
                        ? CommitResult.Handled
                        : new CommitResult(true, CommitBehavior.Retrigger);
                }

                // A commit made with space retriggers completion for the next word. Other commit
                // keys just finish.
                return typedChar == ' '
                    ? new CommitResult(true, CommitBehavior.Retrigger)
                    : CommitResult.Handled;
            }
            catch (Exception ex)
            {
                ExtensionLog.Record("completion-commit", ex);
                procedureCommitTrace.RecordResult("exception", "commit-exception");
                // hostState may still be null if resolution itself threw. The cancel helper
                // handles that case.
                return CancelSytaFenCommitAndForwardTab(session, hostState);
            }
        }

        /// <summary>
        /// Records the rejection reason, then cancels and forwards Return/Tab to further handlers.
        /// </summary>
        private CommitResult RejectCommit(IAsyncCompletionSession session, HostSessionState hostState, string reason)
        {
            procedureCommitTrace.RecordResult("rejected", reason);
            return CancelSytaFenCommitAndForwardTab(session, hostState);
        }

        /// <summary>
        /// Renders the template against the full text at the caret, wraps the edit in a plan and
        /// validates it against the same snapshot values. A render failure returns false with the
        /// renderer's result in editResult.
        /// </summary>
        private static bool TryCreateTemplateCommitPlan(
            ITextBuffer buffer,
            ITextSnapshot snapshot,
            CompletionSessionInput input,
            SnapshotSpan applicableSpan,
            CreateTemplateDefinition definition,
            out CompletionEditPlan plan,
            out CreateTemplateEditResult editResult)
        {
            plan = null;
            editResult = CreateTemplateEditResult.ContextUnavailable;
            if (buffer == null || snapshot == null || input == null || definition == null)
            {
                return false;
            }

            editResult = CreateTemplateRenderer.CreateEdit(snapshot.GetText(), input.CaretPosition, definition, out CompletionEdit completionEdit);
            if (editResult != CreateTemplateEditResult.Success)
            {
                return false;
            }

            try
            {
                plan = new CompletionEditPlan(
                    buffer,
                    snapshot,
                    input.DocumentVersion,
                    input.DocumentLength,
                    input.CaretPosition,
                    applicableSpan.Start.Position,
                    applicableSpan.Length,
                    applicableSpan.GetText(),
                    completionEdit);
            }
            catch (ArgumentException)
            {
                plan = null;
                return false;
            }

            // The plan is accepted only when snapshot validation reports no rejection.
            return plan.ValidateSnapshot(
                buffer,
                snapshot,
                input.DocumentVersion,
                input.DocumentLength,
                input.CaretPosition,
                applicableSpan.Start.Position,
                applicableSpan.Length,
                applicableSpan.GetText()) == CompletionEditPlanRejection.None;
        }

        /// <summary>
        /// Shows a warning box with a single OK button through the shell's global service provider.
        /// Any failure is logged instead of escaping into the commit path.
        /// </summary>
        private static void ShowCreateAssistantMessage(string message)
        {
            try
            {
                Microsoft.VisualStudio.Shell.VsShellUtilities.ShowMessageBox(
                    Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider,
                    message,
                    "SytaFen",
                    Microsoft.VisualStudio.Shell.Interop.OLEMSGICON.OLEMSGICON_WARNING,
                    Microsoft.VisualStudio.Shell.Interop.OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    Microsoft.VisualStudio.Shell.Interop.OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
            catch (Exception ex)
            {
                ExtensionLog.Record("create-assistant-message", ex);
            }
        }

        /// <summary>
        /// Example: the session started with "Cu" at position 10 and the user has typed on to
        /// "Cust". The item span must be 10..12 holding "Cu", and the session span must be 10..14
        /// matching the input. The edit must also end within the snapshot.
        /// </summary>
        private bool HasValidApplicableSpans(
            IAsyncCompletionSession session,
            CompletionItem item,
            HostSessionState hostState,
            ITextSnapshot snapshot,
            CompletionSessionInput input,
            CompletionEdit completionEdit)
        {
            SnapshotSpan itemSpan = item.ApplicableToSpan;
            if (itemSpan.Snapshot == null ||
                !ReferenceEquals(itemSpan.Snapshot.TextBuffer, hostState.Buffer) ||
                itemSpan.Start.Position != hostState.CoreState.TokenStart ||
                itemSpan.Length != hostState.CoreState.InitialTokenLength ||
                !string.Equals(itemSpan.GetText(), hostState.CoreState.InitialTokenText, StringComparison.Ordinal))
            {
                return false;
            }

            // The session's view buffer must be the host buffer itself; a session viewed through
            // some other top buffer is refused.
            if (!ReferenceEquals(session.TextView.TextBuffer, hostState.Buffer))
            {
                return false;
            }

            SnapshotSpan sessionSpan = session.ApplicableToSpan.GetSpan(snapshot);
            return sessionSpan.Start.Position == input.TokenStart &&
                sessionSpan.Length == input.TokenText.Length &&
                completionEdit.Start >= 0 &&
                completionEdit.Length >= 0 &&
                completionEdit.Start + completionEdit.Length <= snapshot.Length;
        }

        /// <summary>
        /// A span that cannot be produced for this snapshot surfaces as ArgumentException and is
        /// reported as unavailable rather than thrown.
        /// </summary>
        private static bool TryGetApplicableSpan(IAsyncCompletionSession session, ITextSnapshot snapshot, out SnapshotSpan span)
        {
            try
            {
                span = session.ApplicableToSpan.GetSpan(snapshot);
                return true;
            }
            catch (ArgumentException)
            {
                span = default(SnapshotSpan);
                return false;
            }
        }

        /// <summary>
        /// The caret position in the view is mapped into the given buffer. The result can be null.
        /// </summary>
        private SnapshotPoint? MapCaretToBuffer(ITextBuffer targetBuffer)
        {
            return MapPointToBuffer(textView.Caret.Position.BufferPosition, targetBuffer);
        }

        /// <summary>
        /// For the same buffer, the point is translated forward to the current snapshot with
        /// positive tracking. Otherwise it is mapped down through the view's buffer graph, which
        /// returns null when there is no mapping.
        /// </summary>
        private SnapshotPoint? MapPointToBuffer(SnapshotPoint point, ITextBuffer targetBuffer)
        {
            return ReferenceEquals(point.Snapshot.TextBuffer, targetBuffer)
                ? (SnapshotPoint?)point.TranslateTo(targetBuffer.CurrentSnapshot, PointTrackingMode.Positive)
                : textView.BufferGraph.MapDownToBuffer(
                    point,
                    PointTrackingMode.Positive,
                    targetBuffer,
                    PositionAffinity.Successor);
        }

        /// <summary>
        /// The caret is moved only when the edited buffer is the view's own buffer. Example: an
        /// edit starting at 10 that inserts "Customers" (9 characters) puts the caret at 19.
        /// </summary>
        private void MoveCaretAfterCommit(ITextBuffer buffer, CompletionEdit completionEdit)
        {
            try
            {
                if (buffer == textView.TextBuffer)
                {
                    textView.Caret.MoveTo(new SnapshotPoint(buffer.CurrentSnapshot, completionEdit.Start + completionEdit.InsertText.Length));
                }
            }
            catch (Exception ex)
            {
                ExtensionLog.Record("completion-caret", ex);
            }
        }

        /// <summary>
        /// Records the close, removes the registry entry and unhooks both events, so a dismissed
        /// session's later events cannot reach this manager.
        /// </summary>
        private void OnSessionDismissed(object sender, EventArgs eventArgs)
        {
            IAsyncCompletionSession session = sender as IAsyncCompletionSession;
            if (session != null)
            {
                if (SytaFenCompletionSessionRegistry.TryGet(session, out HostSessionState dismissedState))
                {
                    RecordSessionClosed(dismissedState, "host-dismissed");
                }
                SytaFenCompletionSessionRegistry.Remove(session, "host-dismissed");
                session.Dismissed -= OnSessionDismissed;
                session.ItemsUpdated -= OnSessionItemsUpdated;
            }
            // The active reference is cleared only when the dismissed session is the one currently
            // tracked.
            if (activeSession == session)
            {
                activeSession = null;
            }
        }

        /// <summary>
        /// Unsubscribes from Closed itself, then tears down the active session's events and
        /// registry entry so nothing refers to the closed view.
        /// </summary>
        private void OnTextViewClosed(object sender, EventArgs eventArgs)
        {
            textView.Closed -= OnTextViewClosed;
            if (activeSession != null)
            {
                activeSession.Dismissed -= OnSessionDismissed;
                activeSession.ItemsUpdated -= OnSessionItemsUpdated;
                if (SytaFenCompletionSessionRegistry.TryGet(activeSession, out HostSessionState activeState))
                {
                    RecordSessionClosed(activeState, "view-closed");
                }
                SytaFenCompletionSessionRegistry.Remove(activeSession, "view-closed");
                activeSession = null;
            }
        }

        /// <summary>
        /// Closes the session, then tells the editor the commit is cancelled and that Return/Tab
        /// should reach the remaining command handlers. A null hostState skips only the invalidate
        /// and trace steps.
        /// </summary>
        private static CommitResult CancelSytaFenCommitAndForwardTab(IAsyncCompletionSession session, HostSessionState hostState)
        {
            if (hostState != null)
            {
                hostState.CoreState.Invalidate();
                RecordSessionClosed(hostState, "commit-cancelled");
            }
            SytaFenCompletionSessionRegistry.Remove(session, "commit-cancelled");
            TryDismissSession(session);
            return new CommitResult(false, CommitBehavior.CancelCommit | CommitBehavior.RaiseFurtherReturnKeyAndTabKeyCommandHandlers);
        }

        private static void DismissSytaFenSession(IAsyncCompletionSession session, HostSessionState hostState)
        {
            hostState.CoreState.Invalidate();
            RecordSessionClosed(hostState, "dismissed");
            SytaFenCompletionSessionRegistry.Remove(session, "dismissed");
            TryDismissSession(session);
        }

        /// <summary>
        /// Dismiss is called only for a session that is not already dismissed. Any exception is
        /// logged.
        /// </summary>
        private static void TryDismissSession(IAsyncCompletionSession session)
        {
            if (session == null)
            {
                return;
            }

            try
            {
                if (!session.IsDismissed)
                {
                    session.Dismiss();
                }
            }
            catch (Exception ex)
            {
                ExtensionLog.Record("completion-dismiss", ex);
            }
        }

        /// <summary>
        /// Same editor result as the cancel helper, but the session and its registry entry are left
        /// untouched.
        /// </summary>
        private static CommitResult CancelCommitAndForwardTabPreservingSession()
        {
            return new CommitResult(false, CommitBehavior.CancelCommit | CommitBehavior.RaiseFurtherReturnKeyAndTabKeyCommandHandlers);
        }

        /// <summary>
        /// Null-safe, so callers may pass a missing host state or trace.
        /// </summary>
        private static void RecordSessionClosed(HostSessionState hostState, string reason)
        {
            hostState?.PipelineTrace?.RecordSessionClosed(hostState.DiagnosticEventId, reason);
        }
    }
}
