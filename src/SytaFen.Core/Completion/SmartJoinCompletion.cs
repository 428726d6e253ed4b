/*
 * Get-only result types for smart join completion: a list of suggestions, each pairing display and
 * filter text with a CompletionEdit and relationship and object ids, plus counters that describe
 * the request. The constructors are internal, so only this assembly creates these objects.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SytaFen.Core.Completion
{
    public sealed class SmartJoinSuggestion
    {
        /// <summary>
        /// Stores every value as given, with no validation.
        /// </summary>
        internal SmartJoinSuggestion(
            string displayText,
            string filterText,
            string description,
            CompletionEdit edit,
            int relationshipId,
            int sourceObjectId,
            int targetObjectId,
            int compositeKeyColumnCount,
            string generatedAlias)
        {
            DisplayText = displayText;
            FilterText = filterText;
            Description = description;
            Edit = edit;
            RelationshipId = relationshipId;
            SourceObjectId = sourceObjectId;
            TargetObjectId = targetObjectId;
            CompositeKeyColumnCount = compositeKeyColumnCount;
            GeneratedAlias = generatedAlias;
        }

        public string DisplayText { get; }
        public string FilterText { get; }
        public string Description { get; }
        public CompletionEdit Edit { get; }
        /// <summary>
        /// Reads through Edit rather than keeping a separate copy, so it always matches the edit.
        /// </summary>
        public string InsertText => Edit.InsertText;
        public int RelationshipId { get; }
        public int SourceObjectId { get; }
        public int TargetObjectId { get; }
        public int CompositeKeyColumnCount { get; }
        public string GeneratedAlias { get; }
    }

    public sealed class SmartJoinCompletionDiagnostics
    {
        /// <summary>
        /// Only stores the counts; nothing checks them against one another or against the
        /// suggestion list.
        /// </summary>
        internal SmartJoinCompletionDiagnostics(
            bool contextDetected,
            bool safeSnapshotAccepted,
            int visibleSourceCount,
            int relationshipMatchCount,
            int candidateCount)
        {
            ContextDetected = contextDetected;
            SafeSnapshotAccepted = safeSnapshotAccepted;
            VisibleSourceCount = visibleSourceCount;
            RelationshipMatchCount = relationshipMatchCount;
            CandidateCount = candidateCount;
        }

        public bool ContextDetected { get; }
        public bool SafeSnapshotAccepted { get; }
        public int VisibleSourceCount { get; }
        public int RelationshipMatchCount { get; }
        public int CandidateCount { get; }
    }

    public sealed class SmartJoinCompletionResult
    {
        internal SmartJoinCompletionResult(
            IEnumerable<SmartJoinSuggestion> suggestions,
            SmartJoinCompletionDiagnostics diagnostics)
        {
            // Copies the suggestions into a new list before wrapping it, so the source is read
            // once and later changes to it do not show through.
            Suggestions = new ReadOnlyCollection<SmartJoinSuggestion>(new List<SmartJoinSuggestion>(suggestions));
            Diagnostics = diagnostics;
        }

        public IReadOnlyList<SmartJoinSuggestion> Suggestions { get; }
        public SmartJoinCompletionDiagnostics Diagnostics { get; }
    }
}
