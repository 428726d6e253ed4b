/*
 * Immutable result types for data-type completion. SqlTypeSuggestion holds one candidate: its
 * shown and inserted text, its edit and match data, flags for user-defined and table types, and an
 * internal catalog rank. SqlTypeCompletionResult groups suggestions with the context kind and the
 * span to replace. Both constructors are internal, so only this assembly builds them.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using SytaFen.Core.Scanning;

namespace SytaFen.Core.Completion
{
    public sealed class SqlTypeSuggestion
    {
        internal SqlTypeSuggestion(string displayText, string insertText, string description, CompletionEdit edit, CompletionMatch match, bool isUserDefined, bool isTableType, int catalogRank)
        {
            DisplayText = displayText;
            InsertText = insertText;
            Description = description;
            Edit = edit;
            Match = match;
            IsUserDefined = isUserDefined;
            IsTableType = isTableType;
            CatalogRank = catalogRank;
        }

        public string DisplayText { get; }
        public string InsertText { get; }
        /// <summary>
        /// Filtering uses exactly the text shown to the user.
        /// </summary>
        public string FilterText => DisplayText;
        public string Description { get; }
        public CompletionEdit Edit { get; }
        public CompletionMatch Match { get; }
        public bool IsUserDefined { get; }
        public bool IsTableType { get; }
        /// <summary>
        /// Internal, so code outside this assembly cannot see or depend on the rank.
        /// </summary>
        internal int CatalogRank { get; }
    }

    public sealed class SqlTypeCompletionResult
    {
        internal SqlTypeCompletionResult(SqlTypeContextKind contextKind, int replacementStart, int replacementLength, IEnumerable<SqlTypeSuggestion> suggestions)
        {
            ContextKind = contextKind;
            ReplacementStart = replacementStart;
            ReplacementLength = replacementLength;
            // The suggestions are enumerated once and copied, so later changes to the source
            // sequence do not reach this result. A null sequence makes the List constructor throw.
            Suggestions = new ReadOnlyCollection<SqlTypeSuggestion>(new List<SqlTypeSuggestion>(suggestions));
        }

        public SqlTypeContextKind ContextKind { get; }
        public int ReplacementStart { get; }
        public int ReplacementLength { get; }
        public IReadOnlyList<SqlTypeSuggestion> Suggestions { get; }
    }
}
