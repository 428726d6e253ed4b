/*
 * Tracks one completion session for a text buffer: its core token state, session identity, and
 * tables that attach extra payloads to specific completion items. The constructor cleans every
 * input collection and records the buffer's current snapshot as the starting point for validation.
 * The lookup methods find an item's payload by reference identity, and the legacy inference
 * methods build on them to derive a kind and intent for items that have no explicit identity.
 * TryCreateBoundedInput asks TryValidateChanges to replay edits from the last validated version to
 * the requested one. It accepts only edits that stay inside the token span, then moves the
 * validated baseline forward. lifecycleGate guards only the refresh-pending flag.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Text;
using SytaFen.Core.Alteration;
using SytaFen.Core.Completion;
using SytaFen.Core.Context;
using SytaFen.Core.Creation;
using SytaFen.Core.Metadata;

namespace SytaFen.SsmsExtension
{
    internal sealed class HostSessionState
    {
        /// <summary>
        /// Captured once in the constructor; TryCreateBoundedInput compares against it by reference
        /// to flag input built from the very same snapshot object.
        /// </summary>
        private readonly ITextSnapshot initialSnapshot;
        /// <summary>
        /// Guards only refreshPending; the validation baseline fields are not read or written under
        /// this lock.
        /// </summary>
        private readonly object lifecycleGate = new object();
        /// <summary>
        /// Non-blank filter texts with case-insensitive duplicates removed, kept in first-seen
        /// order.
        /// </summary>
        private readonly string[] filterTexts;
        /// <summary>
        /// Each payload table keeps only entries with a non-null key and value (a non-blank value
        /// for descriptions). Duplicate keys are not removed, so the lookups return the first
        /// pairing.
        /// </summary>
        private readonly KeyValuePair<CompletionItem, ProcedureCommitPreparation>[] procedureItems;
        private readonly KeyValuePair<CompletionItem, CreateTemplateDefinition>[] createItems;
        private readonly KeyValuePair<CompletionItem, string>[] describedItems;
        private readonly KeyValuePair<CompletionItem, SmartJoinSuggestion>[] smartJoinItems;
        private readonly KeyValuePair<CompletionItem, SmartTemplateSuggestion>[] smartTemplateItems;
        private readonly KeyValuePair<CompletionItem, AlterAssistantSuggestion>[] alterItems;
        /// <summary>
        /// One binding per distinct item reference, each stamped with this session's native id and
        /// generation.
        /// </summary>
        private readonly CompletionItemGenerationBinding[] itemBindings;
        private readonly Func<EditorContextStamp, bool> contextValidator;
        /// <summary>
        /// Baseline for incremental validation: the last text version accepted and the token length
        /// at that version. Both advance only when TryCreateBoundedInput succeeds.
        /// </summary>
        private ITextVersion validatedVersion;
        private int validatedTokenLength;
        private bool refreshPending;

        /// <summary>
        /// Convenience form with session id 1, generation 1 and no payloads; with no context stamp,
        /// IsEditorContextCurrent always returns true.
        /// </summary>
        internal HostSessionState(ITextBuffer buffer, CompletionSessionState coreState)
            : this(buffer, coreState, 1, 1, null, null, 0, null, null, null, null, null, null, null, null)
        {
        }

        internal HostSessionState(
            ITextBuffer buffer, CompletionSessionState coreState, long nativeSessionId, long generation,
            IEnumerable<string> filterTexts = null,
            CompletionPipelineTrace pipelineTrace = null,
            long diagnosticEventId = 0,
            IEnumerable<KeyValuePair<CompletionItem, ProcedureCommitPreparation>> procedureItems = null,
            IEnumerable<KeyValuePair<CompletionItem, CreateTemplateDefinition>> createItems = null,
            IEnumerable<KeyValuePair<CompletionItem, string>> describedItems = null,
            IEnumerable<KeyValuePair<CompletionItem, SmartJoinSuggestion>> smartJoinItems = null,
            IEnumerable<KeyValuePair<CompletionItem, SmartTemplateSuggestion>> smartTemplateItems = null,
            IEnumerable<KeyValuePair<CompletionItem, AlterAssistantSuggestion>> alterItems = null,
            MetadataConnectionRequest alterRequest = null,
            IEnumerable<CompletionItemCommitIdentity> itemIdentities = null,
            EditorContextStamp contextStamp = null,
            Func<EditorContextStamp, bool> contextValidator = null,
            bool requireExplicitItemIdentity = false)
        {
            // Buffer and core state are required because validation reads the buffer's snapshot
            // and the core token start; every other argument may be null.
            Buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
            CoreState = coreState ?? throw new ArgumentNullException(nameof(coreState));
            NativeSessionId = nativeSessionId;
            Generation = generation;
            ContextStamp = contextStamp;
            this.contextValidator = contextValidator;
            RequiresExplicitItemIdentity = requireExplicitItemIdentity;
            List<string> orderedFilters = new List<string>();
            if (filterTexts != null)
            {
                // Example: "Orders", "orders", "  ", "Customers" become ["Orders", "Customers"];
                // the first spelling wins and whitespace-only entries are dropped.
                foreach (string filterText in filterTexts)
                    if (!string.IsNullOrWhiteSpace(filterText) && !orderedFilters.Exists(value => string.Equals(value, filterText, StringComparison.OrdinalIgnoreCase)))
                        orderedFilters.Add(filterText);
            }

            this.filterTexts = orderedFilters.ToArray();
            List<KeyValuePair<CompletionItem, ProcedureCommitPreparation>> orderedProcedures =
                new List<KeyValuePair<CompletionItem, ProcedureCommitPreparation>>();
            if (procedureItems != null)
            {
                foreach (KeyValuePair<CompletionItem, ProcedureCommitPreparation> item in procedureItems)
                    if (item.Key != null && item.Value != null)
                        orderedProcedures.Add(item);
            }

            this.procedureItems = orderedProcedures.ToArray();
            List<KeyValuePair<CompletionItem, CreateTemplateDefinition>> orderedCreates =
                new List<KeyValuePair<CompletionItem, CreateTemplateDefinition>>();
            if (createItems != null)
            {
                foreach (KeyValuePair<CompletionItem, CreateTemplateDefinition> item in createItems)
                    if (item.Key != null && item.Value != null)
                        orderedCreates.Add(item);
            }

            this.createItems = orderedCreates.ToArray();
            List<KeyValuePair<CompletionItem, string>> orderedDescriptions =
                new List<KeyValuePair<CompletionItem, string>>();
            // Descriptions that are null, empty or whitespace are skipped, so TryGetDescription
            // never yields a blank string.
            if (describedItems != null)
                foreach (KeyValuePair<CompletionItem, string> item in describedItems)
                    if (item.Key != null && !string.IsNullOrWhiteSpace(item.Value))
                        orderedDescriptions.Add(item);

            this.describedItems = orderedDescriptions.ToArray();
            List<KeyValuePair<CompletionItem, SmartJoinSuggestion>> orderedSuggestions =
                new List<KeyValuePair<CompletionItem, SmartJoinSuggestion>>();
            if (smartJoinItems != null)
                foreach (KeyValuePair<CompletionItem, SmartJoinSuggestion> item in smartJoinItems)
                    if (item.Key != null && item.Value != null)
                        orderedSuggestions.Add(item);

            this.smartJoinItems = orderedSuggestions.ToArray();
            List<KeyValuePair<CompletionItem, SmartTemplateSuggestion>> orderedTemplates =
                new List<KeyValuePair<CompletionItem, SmartTemplateSuggestion>>();
            if (smartTemplateItems != null)
                foreach (KeyValuePair<CompletionItem, SmartTemplateSuggestion> item in smartTemplateItems)
                    if (item.Key != null && item.Value != null)
                        orderedTemplates.Add(item);

            this.smartTemplateItems = orderedTemplates.ToArray();
            List<KeyValuePair<CompletionItem, AlterAssistantSuggestion>> orderedAlters =
                new List<KeyValuePair<CompletionItem, AlterAssistantSuggestion>>();
            if (alterItems != null)
                foreach (KeyValuePair<CompletionItem, AlterAssistantSuggestion> item in alterItems)
                    if (item.Key != null && item.Value != null)
                        orderedAlters.Add(item);

            this.alterItems = orderedAlters.ToArray();
            List<CompletionItemGenerationBinding> orderedBindings =
                new List<CompletionItemGenerationBinding>();
            if (itemIdentities != null)
            {
                // Identities are deduplicated by the reference of their item, not by value; a
                // later identity for the same item object is ignored.
                foreach (CompletionItemCommitIdentity identity in itemIdentities)
                    if (identity != null && !orderedBindings.Exists(candidate => ReferenceEquals(candidate.Identity.Item, identity.Item)))
                        orderedBindings.Add(new CompletionItemGenerationBinding(identity, nativeSessionId, generation));
            }

            this.itemBindings = orderedBindings.ToArray();
            AlterRequest = alterRequest;
            PipelineTrace = pipelineTrace;
            DiagnosticEventId = diagnosticEventId;
            // The baseline starts at the buffer's snapshot at construction time, with the core
            // state's initial token length.
            initialSnapshot = buffer.CurrentSnapshot;
            validatedVersion = initialSnapshot.Version;
            validatedTokenLength = coreState.InitialTokenLength;
        }

        internal ITextBuffer Buffer { get; }
        internal CompletionSessionState CoreState { get; }
        internal long NativeSessionId { get; }
        internal long Generation { get; }
        internal EditorContextStamp ContextStamp { get; }
        internal bool RequiresExplicitItemIdentity { get; }
        internal IReadOnlyList<CompletionItemGenerationBinding> ItemBindings { get { return itemBindings; } }
        /// <summary>
        /// Read under the same lock that MarkRefreshPending writes under, so callers on other
        /// threads see the flag once it is set.
        /// </summary>
        internal bool IsRefreshPending { get { lock (lifecycleGate) return refreshPending; } }
        internal CompletionPipelineTrace PipelineTrace { get; }
        internal long DiagnosticEventId { get; }
        internal MetadataConnectionRequest AlterRequest { get; }

        /// <summary>
        /// Once set, the flag is never cleared by this class.
        /// </summary>
        internal void MarkRefreshPending()
        {
            lock (lifecycleGate)
                refreshPending = true;
        }

        internal bool IsEditorContextCurrent()
        {
            // When either the stamp or the validator is absent, the context is treated as current;
            // otherwise the validator decides.
            return ContextStamp == null || contextValidator == null || contextValidator(ContextStamp);
        }

        /// <summary>
        /// Used for items without an explicit commit identity. It synthesizes one from the payload
        /// table the item sits in, bound to this session's id and generation.
        /// </summary>
        internal CompletionItemGenerationBinding CreateLegacyBinding(CompletionItem item)
        {
            return new CompletionItemGenerationBinding(
                new CompletionItemCommitIdentity(item, InferLegacyItemKind(item), InferLegacyIntent(item)),
                NativeSessionId,
                Generation);
        }

        /// <summary>
        /// Checks run in a fixed order: procedure, alter, create template, smart join, smart
        /// template. An item present in several tables gets the intent of the first match. An alter
        /// suggestion with a target maps to AlterObjectTarget; one without a target maps to
        /// AlterCategory.
        /// </summary>
        private CompletionCommitIntent InferLegacyIntent(CompletionItem item)
        {
            AlterAssistantSuggestion alterSuggestion;
            ProcedureCommitPreparation preparation;
            if (TryGetProcedurePreparation(item, out preparation))
                return CompletionCommitIntent.ProcedureExecution;
            if (TryGetAlterSuggestion(item, out alterSuggestion))
                return alterSuggestion.Target != null
                    ? CompletionCommitIntent.AlterObjectTarget
                    : CompletionCommitIntent.AlterCategory;
            CreateTemplateDefinition createDefinition;
            if (TryGetCreateTemplate(item, out createDefinition))
                return CompletionCommitIntent.CreateTemplate;
            SmartJoinSuggestion smartSuggestion;
            if (TryGetSmartJoinSuggestion(item, out smartSuggestion))
                return CompletionCommitIntent.SmartJoin;
            SmartTemplateSuggestion smartTemplate;
            if (TryGetSmartTemplateSuggestion(item, out smartTemplate))
                return CompletionCommitIntent.SmartTemplate;
            return CompletionCommitIntent.Standard;
        }

        /// <summary>
        /// Mirrors the precedence of InferLegacyIntent. For an alter suggestion with a target, the
        /// kind is the target's Kind enum name in lower case, for example "Table" becomes "table".
        /// </summary>
        private string InferLegacyItemKind(CompletionItem item)
        {
            AlterAssistantSuggestion alterSuggestion;
            ProcedureCommitPreparation preparation;
            if (TryGetProcedurePreparation(item, out preparation))
                return "stored-procedure";
            if (TryGetAlterSuggestion(item, out alterSuggestion))
                return alterSuggestion.Target != null
                    ? alterSuggestion.Target.Kind.ToString().ToLowerInvariant()
                    : "alter-category";
            CreateTemplateDefinition createDefinition;
            if (TryGetCreateTemplate(item, out createDefinition))
                return "create-template";
            SmartJoinSuggestion smartSuggestion;
            if (TryGetSmartJoinSuggestion(item, out smartSuggestion))
                return "smart-join";
            SmartTemplateSuggestion smartTemplate;
            if (TryGetSmartTemplateSuggestion(item, out smartTemplate))
                return "smart-template";
            return "standard";
        }

        /// <summary>
        /// Linear scan comparing by reference, so an equal but distinct CompletionItem instance is
        /// not found. The other TryGet methods below work the same way over their own tables.
        /// </summary>
        internal bool TryGetProcedurePreparation(CompletionItem item, out ProcedureCommitPreparation preparation)
        {
            for (int index = 0; index < procedureItems.Length; index++)
            {
                if (ReferenceEquals(procedureItems[index].Key, item))
                {
                    preparation = procedureItems[index].Value;
                    return true;
                }
            }
            preparation = null;
            return false;
        }

        internal bool TryGetCreateTemplate(CompletionItem item, out CreateTemplateDefinition definition)
        {
            for (int index = 0; index < createItems.Length; index++)
            {
                if (ReferenceEquals(createItems[index].Key, item))
                {
                    definition = createItems[index].Value;
                    return true;
                }
            }
            definition = null;
            return false;
        }

        internal bool TryGetDescription(CompletionItem item, out string description)
        {
            for (int index = 0; index < describedItems.Length; index++) if (ReferenceEquals(describedItems[index].Key, item)) { description = describedItems[index].Value; return true; }
            description = null; return false;
        }

        internal bool TryGetSmartJoinSuggestion(CompletionItem item, out SmartJoinSuggestion suggestion)
        {
            for (int index = 0; index < smartJoinItems.Length; index++) if (ReferenceEquals(smartJoinItems[index].Key, item)) { suggestion = smartJoinItems[index].Value; return true; }
            suggestion = null; return false;
        }

        internal bool TryGetSmartTemplateSuggestion(CompletionItem item, out SmartTemplateSuggestion suggestion)
        {
            for (int index = 0; index < smartTemplateItems.Length; index++) if (ReferenceEquals(smartTemplateItems[index].Key, item)) { suggestion = smartTemplateItems[index].Value; return true; }
            suggestion = null; return false;
        }

        internal bool TryGetAlterSuggestion(CompletionItem item, out AlterAssistantSuggestion suggestion)
        {
            for (int index = 0; index < alterItems.Length; index++) if (ReferenceEquals(alterItems[index].Key, item)) { suggestion = alterItems[index].Value; return true; }
            suggestion = null; return false;
        }

        /// <summary>
        /// True when at least one filter text survived constructor cleaning.
        /// </summary>
        internal bool HasTrackedItemFilters { get { return filterTexts.Length != 0; } }

        internal bool HasMatchingItem(string prefix)
        {
            return CountMatchingItems(prefix) != 0;
        }

        internal int CountMatchingItems(string prefix)
        {
            // A null prefix becomes empty, which every filter text starts with. Example: filters
            // ["Orders", "OrderLines", "Customers"] with prefix "ord" give 2, and with null give
            // 3.
            prefix = prefix ?? string.Empty;
            int count = 0;
            for (int index = 0; index < filterTexts.Length; index++)
                if (filterTexts[index].StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    count++;
            return count;
        }

        /// <summary>
        /// Builds input for synchronous completion only when the edits since the baseline stay
        /// inside the token and the caret sits exactly at its end.
        /// </summary>
        internal bool TryCreateBoundedInput(ITextSnapshot snapshot, int caretPosition, out CompletionSessionInput input)
        {
            input = null;
            int tokenLength;
            // The snapshot must come from this buffer, and the replayed token length must lie
            // between 0 and the synchronous maximum. The caret must equal token start plus length
            // and lie within the snapshot. The character right after the caret must not be a token
            // character, so the token is not longer than tracked.
            if (snapshot == null || !ReferenceEquals(snapshot.TextBuffer, Buffer) ||
                !TryValidateChanges(snapshot.Version, out tokenLength) || tokenLength < 0 || tokenLength > SytaFenCompletionSource.MaximumSynchronousTokenLength ||
                caretPosition != CoreState.TokenStart + tokenLength || caretPosition > snapshot.Length ||
                caretPosition < snapshot.Length && CompletionTokenLocator.IsTokenCharacter(snapshot[caretPosition]))
                return false;

            // Even with all edits inside the span, the resulting text must consist only of token
            // characters; otherwise no input is produced and the baseline stays unchanged.
            string tokenText = snapshot.GetText(CoreState.TokenStart, tokenLength);
            for (int index = 0; index < tokenText.Length; index++)
                if (!CompletionTokenLocator.IsTokenCharacter(tokenText[index]))
                    return false;

            // Advancing the baseline here lets the next call replay only the edits made after this
            // snapshot instead of from the initial version.
            validatedVersion = snapshot.Version;
            validatedTokenLength = tokenLength;
            // The final argument is true only when the caller passed the exact snapshot object
            // captured at construction.
            input = new CompletionSessionInput(
                snapshot.Version.VersionNumber,
                snapshot.Length,
                caretPosition,
                CoreState.TokenStart,
                tokenText,
                ReferenceEquals(snapshot, initialSnapshot));
            return true;
        }

        /// <summary>
        /// Replays the version chain forward from the baseline to targetVersion, tracking how the
        /// token length changes. It fails if the target cannot be reached or any change falls
        /// outside the token span.
        /// </summary>
        private bool TryValidateChanges(ITextVersion targetVersion, out int tokenLength)
        {
            tokenLength = validatedTokenLength;
            ITextVersion version = validatedVersion;
            // Same version object: nothing changed, so the stored token length is returned
            // unchanged.
            if (ReferenceEquals(version, targetVersion))
                return true;

            while (version != null && !ReferenceEquals(version, targetVersion))
            {
                ITextVersion next = version.Next;
                // Fails when the chain ends before the target, or when the next version would pass
                // beyond the target's version number.
                if (next == null || next.VersionNumber > targetVersion.VersionNumber)
                    return false;

                // The whole buffer length delta is attributed to the token, which holds only
                // because every change is checked below to lie inside it. Example: a 3-character
                // token and 2 inserted characters give 5.
                int nextTokenLength = tokenLength + (next.Length - version.Length);
                if (nextTokenLength < 0 || nextTokenLength > SytaFenCompletionSource.MaximumSynchronousTokenLength)
                    return false;

                // Example: with token start 10 and length 3, the old end is 13. Inserting "ab" at
                // 13 has OldPosition 13 and OldEnd 13, NewEnd 15, and the new token end is 15, so
                // the change is accepted. An insert at 9 fails the start check.
                int oldTokenEnd = CoreState.TokenStart + tokenLength;
                int newTokenEnd = CoreState.TokenStart + nextTokenLength;
                foreach (ITextChange change in version.Changes)
                {
                    if (change.OldPosition < CoreState.TokenStart || change.OldEnd > oldTokenEnd ||
                        change.NewPosition < CoreState.TokenStart || change.NewEnd > newTokenEnd)
                        return false;
                }

                tokenLength = nextTokenLength;
                version = next;
            }
            // The loop stops only on reaching the target or returns false on a failed check, so
            // this is true only when the target version was found in the chain.
            return ReferenceEquals(version, targetVersion);
        }
    }
}
