/*
 * Holds the result of planning a wildcard expansion. A plan is either a non-Ready status with no
 * edit, or a Ready status carrying the span to replace, the replacement text, a caret position and
 * the counts of expanded wildcards and columns. The constructor is private, so plans come only
 * from OutcomeOnly, which rejects Ready, and from Ready, which checks its inputs; as a result
 * HasEdit is true exactly when Status is Ready. Statistics start empty and are attached afterwards
 * through WithStatistics, and their counters can be set only from inside the assembly.
 */
namespace SytaFen.Core.Refactoring;

using SytaFen.Core.Formatting;
using System;

/// <summary>Represents deterministic replacement planning for a top-level wildcard expansion.</summary>
public sealed class WildcardExpansionPlan
{
    /// <summary>
    /// Private so that only the two factories below can pair a status with an edit flag.
    /// </summary>
    private WildcardExpansionPlan(
        WildcardExpansionStatus status,
        bool hasEdit,
        SqlTextSpan target,
        string replacement,
        int caretPosition,
        int expandedWildcardCount,
        int expandedColumnCount)
    {
        Status = status;
        HasEdit = hasEdit;
        Target = target;
        Replacement = replacement;
        CaretPosition = caretPosition;
        ExpandedWildcardCount = expandedWildcardCount;
        ExpandedColumnCount = expandedColumnCount;
    }

    public WildcardExpansionStatus Status { get; }
    public bool HasEdit { get; }
    public SqlTextSpan Target { get; }
    public string Replacement { get; }
    public int CaretPosition { get; }
    public int ExpandedWildcardCount { get; }
    public int ExpandedColumnCount { get; }

    /// <summary>
    /// Supplementary read-only observations. They never affect deterministic
    /// statuses or edits.
    /// </summary>
    public WildcardExpansionStatistics Statistics { get; private set; } = new();

    /// <summary>
    /// Changes this instance and returns the same object rather than a copy, so a caller can attach
    /// statistics as it returns the plan.
    /// </summary>
    internal WildcardExpansionPlan WithStatistics(WildcardExpansionStatistics statistics)
    {
        Statistics = statistics;
        return this;
    }

    /// <summary>
    /// Refusing Ready here means a Ready plan always has an edit; the result uses an empty span at
    /// offset 0, an empty replacement and zero counts.
    /// </summary>
    internal static WildcardExpansionPlan OutcomeOnly(WildcardExpansionStatus status)
    {
        if (status == WildcardExpansionStatus.Ready)
        {
            throw new ArgumentOutOfRangeException(nameof(status));
        }
        return new WildcardExpansionPlan(status, false, new SqlTextSpan(0, 0), string.Empty, 0, 0, 0);
    }

    /// <summary>
    /// Needs at least one expanded wildcard and a non-null replacement, but allows zero columns;
    /// the target span and caret are not checked against each other or against any text.
    /// </summary>
    internal static WildcardExpansionPlan Ready(
        SqlTextSpan target,
        string replacement,
        int caretPosition,
        int expandedWildcardCount,
        int expandedColumnCount)
    {
        if (replacement is null)
        {
            throw new ArgumentNullException(nameof(replacement));
        }
        if (caretPosition < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(caretPosition));
        }
        if (expandedWildcardCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(expandedWildcardCount));
        }
        if (expandedColumnCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(expandedColumnCount));
        }
        return new WildcardExpansionPlan(
            WildcardExpansionStatus.Ready,
            true,
            target,
            replacement,
            caretPosition,
            expandedWildcardCount,
            expandedColumnCount);
    }
}

/// <summary>
/// Read-only diagnostics about the exact columns inside a SQL Server wildcard.
/// </summary>
public sealed class WildcardExpansionStatistics
{
    public int WildcardCount { get; internal set; }
    public int SourceCount { get; internal set; }
    public int ExplicitSimpleColumnCount { get; internal set; }
    public int ResolvedExplicitColumnCount { get; internal set; }
    public int GeneratedColumnCount { get; internal set; }
    public int DeduplicatedColumnCount { get; internal set; }
    public int AmbiguousExplicitCount { get; internal set; }
}
