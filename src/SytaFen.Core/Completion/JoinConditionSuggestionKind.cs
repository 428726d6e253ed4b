/*
 * Declares the kinds of join-condition suggestion.
 */
using SytaFen.Core.Metadata;
using SytaFen.Core.Scanning;

namespace SytaFen.Core.Completion
{
    public enum JoinConditionSuggestionKind { ForeignKey, ExactColumn, CompatibleColumn }
}
