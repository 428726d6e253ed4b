using System.Collections.Generic;
using System.Collections.ObjectModel;
using SytaFen.Core.Completion;
using SytaFen.Core.Navigation;

namespace SytaFen.Core.Alteration
{
    // The filter text is kept apart from the display text so that filtering
    // does not depend on what the list shows.
    public sealed class AlterAssistantSuggestion
    {
        /// <summary>
        /// Internal so that suggestions are only built inside the core assembly.
        /// </summary>
        internal AlterAssistantSuggestion(string displayText, string insertText, string filterText, string description, AlterAssistantTargetKind targetKind, ObjectDefinitionTarget target, CompletionEdit edit, CompletionMatch match) { DisplayText = displayText; InsertText = insertText; FilterText = filterText; Description = description; TargetKind = targetKind; Target = target; Edit = edit; Match = match; }
        public string DisplayText { get; }
        public string InsertText { get; }
        public string FilterText { get; }
        public string Description { get; }
        public AlterAssistantTargetKind TargetKind { get; }
        public ObjectDefinitionTarget Target { get; }
        public CompletionEdit Edit { get; }
        public CompletionMatch Match { get; }
        /// <summary>
        /// False whenever there is no target; otherwise the target's kind decides whether the
        /// definition must be fetched first.
        /// </summary>
        public bool RequiresDefinitionAcquisition { get { return Target != null && ModuleDefinitionAlterTransformer.ShouldOpenAsAlter(Target.Kind); } }
    }

    // The result is a read-only snapshot: the suggestions are copied into a
    // read-only list, so consumers never receive the caller's mutable list.
    public sealed class AlterAssistantCompletionResult
    {
        /// <summary>
        /// A null sequence throws here, and later changes to the source sequence do not show in
        /// Suggestions.
        /// </summary>
        internal AlterAssistantCompletionResult(AlterContext context, AlterAssistantTargetKind targetKind, IEnumerable<AlterAssistantSuggestion> suggestions) { Context = context; TargetKind = targetKind; Suggestions = new ReadOnlyCollection<AlterAssistantSuggestion>(new List<AlterAssistantSuggestion>(suggestions)); }
        public AlterContext Context { get; }
        public AlterAssistantTargetKind TargetKind { get; }
        public IReadOnlyList<AlterAssistantSuggestion> Suggestions { get; }
    }
}
