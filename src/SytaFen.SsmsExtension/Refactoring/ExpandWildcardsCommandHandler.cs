/*
 * Turns a wildcard expansion request into a plan, then applies that plan to an editor.
 * CreatePlanAsync validates its inputs, short-circuits read-only documents, and delegates to the
 * expansion service with "dbo" as the default schema. It records the plan's statistics and wraps
 * the result either as a ready plan carrying an edit or as an outcome-only plan mapped from the
 * status. Apply performs the edit through the editor under a fixed undo description, or returns
 * the stored outcome when there is no edit. WildcardTrace keeps only the most recent statistics
 * and formats them as a text report.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Context;
using SytaFen.Core.Formatting;
using SytaFen.Core.Metadata;
using SytaFen.Core.Refactoring;
using SytaFen.SsmsExtension.Formatting;

namespace SytaFen.SsmsExtension.Refactoring;

internal sealed class ExpandWildcardsCommandHandler
{
    internal const string UndoDescription = "SytaFen: Expand Wildcards";
    private readonly WildcardExpansionService expansionService;

    internal ExpandWildcardsCommandHandler(WildcardExpansionService expansionService)
    {
        this.expansionService = expansionService ?? throw new ArgumentNullException(nameof(expansionService));
    }

    internal async Task<ExpandWildcardsCommandPlan> CreatePlanAsync(
        string documentText,
        int caretPosition,
        SqlTextSpan selection,
        bool isReadOnly,
        MetadataSnapshot metadataSnapshot,
        EditorContextStamp expectedContext,
        SqlFormatterOptions formattingOptions,
        CancellationToken cancellationToken)
    {
        if (documentText == null)
        {
            throw new ArgumentNullException(nameof(documentText));
        }

        if (formattingOptions == null)
        {
            throw new ArgumentNullException(nameof(formattingOptions));
        }

        // Read-only is checked before any planning, so no metadata work is done for a document
        // that cannot be edited.
        if (isReadOnly)
        {
            return ExpandWildcardsCommandPlan.OutcomeOnly(ExpandWildcardsCommandOutcome.ReadOnly);
        }

        // ConfigureAwait(false) lets the rest of the method continue on the pool thread, since
        // nothing after this point touches the editor.
        WildcardExpansionPlan expansion = await expansionService.CreatePlanAsync(
            documentText,
            caretPosition,
            selection,
            metadataSnapshot,
            expectedContext,
            formattingOptions,
            cancellationToken,
            defaultSchema: "dbo").ConfigureAwait(false);
        // Statistics are recorded for every planned expansion, whether or not it produced an edit,
        // so the trace reflects the latest attempt that got past the read-only check.
        WildcardTrace.Record(expansion);
        // A plan without an edit has its status mapped to an outcome, and Map throws for any
        // status outside its table.
        return expansion.HasEdit
            ? ExpandWildcardsCommandPlan.Ready(expansion)
            : ExpandWildcardsCommandPlan.OutcomeOnly(Map(expansion.Status));
    }

    internal ExpandWildcardsCommandOutcome Apply(ISqlFormatEditor editor, ExpandWildcardsCommandPlan plan)
    {
        // A null editor yields Unavailable instead of throwing, whereas a null plan is treated as
        // a caller error.
        if (editor == null)
        {
            return ExpandWildcardsCommandOutcome.Unavailable;
        }

        if (plan == null)
        {
            throw new ArgumentNullException(nameof(plan));
        }

        if (!plan.HasEdit)
        {
            return plan.Outcome;
        }

        // The target span, replacement text and caret position come from the plan, and the
        // selection is not kept; a false result from TryApply becomes ApplyFailed.
        return editor.TryApply(
            plan.Expansion.Target,
            plan.Expansion.Replacement,
            plan.Expansion.CaretPosition,
            retainSelection: false,
            undoDescription: UndoDescription)
            ? ExpandWildcardsCommandOutcome.Changed
            : ExpandWildcardsCommandOutcome.ApplyFailed;
    }

    /// <summary>
    /// Only statuses for plans without an edit are mapped; any other value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static ExpandWildcardsCommandOutcome Map(WildcardExpansionStatus status)
    {
        return status switch
        {
            WildcardExpansionStatus.NoWildcard => ExpandWildcardsCommandOutcome.NoWildcards,
            WildcardExpansionStatus.SyntaxError => ExpandWildcardsCommandOutcome.SyntaxError,
            WildcardExpansionStatus.MetadataUnavailable => ExpandWildcardsCommandOutcome.MetadataUnavailable,
            WildcardExpansionStatus.UnsupportedSource => ExpandWildcardsCommandOutcome.UnsupportedSource,
            WildcardExpansionStatus.ColumnsUnavailable => ExpandWildcardsCommandOutcome.ColumnsUnavailable,
            _ => throw new ArgumentOutOfRangeException(nameof(status))
        };
    }
}

/// <summary>
/// Either Expansion is null and Outcome names a result without an edit, or Expansion carries an
/// edit and Outcome is Changed; the two factories are the only way to create a plan.
/// </summary>
internal sealed class ExpandWildcardsCommandPlan
{
    private ExpandWildcardsCommandPlan(ExpandWildcardsCommandOutcome outcome, WildcardExpansionPlan expansion)
    {
        Outcome = outcome;
        Expansion = expansion;
    }

    internal ExpandWildcardsCommandOutcome Outcome { get; }

    internal WildcardExpansionPlan Expansion { get; }

    internal bool HasEdit => Expansion != null && Expansion.HasEdit;

    internal static ExpandWildcardsCommandPlan OutcomeOnly(ExpandWildcardsCommandOutcome outcome)
    {
        return new ExpandWildcardsCommandPlan(outcome, null);
    }

    /// <summary>
    /// Rejects a null or edit-less expansion, so a plan whose outcome is Changed always carries an
    /// edit.
    /// </summary>
    internal static ExpandWildcardsCommandPlan Ready(WildcardExpansionPlan expansion)
    {
        return expansion != null && expansion.HasEdit
            ? new ExpandWildcardsCommandPlan(ExpandWildcardsCommandOutcome.Changed, expansion)
            : throw new ArgumentException("A ready expansion plan is required.", nameof(expansion));
    }
}

/// <summary>
/// Planning runs on a pool thread while Latest may be read from another thread, so volatile access
/// publishes the statistics reference between them.
/// </summary>
internal static class WildcardTrace
{
    private static WildcardExpansionStatistics latest;

    internal static void Record(WildcardExpansionPlan plan)
    {
        System.Threading.Volatile.Write(ref latest, plan.Statistics);
    }

    internal static string Latest()
    {
        WildcardExpansionStatistics value = System.Threading.Volatile.Read(ref latest);
        // Reports not-observed until statistics are recorded, or when the last plan had none;
        // otherwise it writes one key=value line per counter.
        return value == null ? "Latest Expand Wildcards: not-observed\r\n" :
            new System.Text.StringBuilder("Latest Expand Wildcards:\r\n")
                .Append("wildcard-count=").Append(value.WildcardCount).AppendLine()
                .Append("wildcard-source-count=").Append(value.SourceCount).AppendLine()
                .Append("explicit-simple-column-count=").Append(value.ExplicitSimpleColumnCount).AppendLine()
                .Append("resolved-explicit-column-count=").Append(value.ResolvedExplicitColumnCount).AppendLine()
                .Append("wildcard-generated-column-count=").Append(value.GeneratedColumnCount).AppendLine()
                .Append("wildcard-deduplicated-column-count=").Append(value.DeduplicatedColumnCount).AppendLine()
                .Append("wildcard-ambiguous-explicit-count=").Append(value.AmbiguousExplicitCount).AppendLine()
                .ToString();
    }
}
