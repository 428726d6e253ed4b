/*
 * Defines the public result types of join-condition completion. Each suggestion holds its insert
 * text, a description, a kind and two internal integers. The result pairs the suggestions with the
 * text span to replace and a diagnostics object of counts. All constructors are internal, so only
 * this assembly can create these objects.
 */
using System.Collections.Generic;

namespace SytaFen.Core.Completion;

public sealed class JoinConditionSuggestion
{
    internal JoinConditionSuggestion(
        string insertText,
        string description,
        JoinConditionSuggestionKind kind,
        int sourceOrder,
        int columnOrder)
    {
        InsertText = insertText;
        Description = description;
        Kind = kind;
        SourceOrder = sourceOrder;
        ColumnOrder = columnOrder;
    }

    /// <summary>
    /// DisplayText and FilterText both return InsertText, so a suggestion is shown and filtered
    /// exactly as it will be inserted.
    /// </summary>
    public string DisplayText => InsertText;
    public string InsertText { get; }
    public string FilterText => InsertText;
    public string Description { get; }
    public JoinConditionSuggestionKind Kind { get; }
    /// <summary>
    /// SourceOrder and ColumnOrder are internal, so they are not visible to callers outside this
    /// assembly.
    /// </summary>
    internal int SourceOrder { get; }
    internal int ColumnOrder { get; }
}

/// <summary>
/// Counts describing one request: whether a join context was found, and how many sources, foreign
/// keys, heuristics and lazy requests were involved.
/// </summary>
public sealed class JoinConditionCompletionDiagnostics
{
    internal JoinConditionCompletionDiagnostics(
        bool contextDetected,
        int sourceCount,
        int foreignKeyCount,
        int heuristicCount,
        int lazyRequestCount)
    {
        ContextDetected = contextDetected;
        SourceCount = sourceCount;
        ForeignKeyCount = foreignKeyCount;
        HeuristicCount = heuristicCount;
        LazyRequestCount = lazyRequestCount;
    }

    public bool ContextDetected { get; }
    public int SourceCount { get; }
    public int ForeignKeyCount { get; }
    public int HeuristicCount { get; }
    public int LazyRequestCount { get; }
}

public sealed class JoinConditionCompletionResult
{
    internal JoinConditionCompletionResult(
        int replacementStart,
        int replacementLength,
        IEnumerable<JoinConditionSuggestion> suggestions,
        JoinConditionCompletionDiagnostics diagnostics)
    {
        ReplacementStart = replacementStart;
        ReplacementLength = replacementLength;
        // Copies the sequence into a new list wrapped as read-only, so later changes to the
        // caller's collection do not show through. A null sequence makes the List constructor
        // throw.
        Suggestions = new List<JoinConditionSuggestion>(suggestions).AsReadOnly();
        Diagnostics = diagnostics;
    }

    public int ReplacementStart { get; }
    public int ReplacementLength { get; }
    public IReadOnlyList<JoinConditionSuggestion> Suggestions { get; }
    public JoinConditionCompletionDiagnostics Diagnostics { get; }
}
