/*
 * Suggests column completions at a SQL editor caret: either the columns of one table after an
 * alias and a dot, or the unqualified columns of every table source visible at the caret.
 * GetSuggestionsAsync scans the text, then checks that the parse snapshot, the editor context and
 * the metadata snapshot match the requested document version and connection. It finds table
 * sources from the parse snapshot or from a lexical recovery, maps each one to a metadata object,
 * and takes its columns from the snapshot or from the optional details source. Staleness is
 * checked again after each await and before results are built, and every rejection returns an
 * empty result that carries diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Context;
using SytaFen.Core.Metadata;
using SytaFen.Core.Parsing;
using SytaFen.Core.Scanning;

namespace SytaFen.Core.Completion;

/// <summary>
/// The only instance state is the read-only details source, so each call builds its own diagnostics
/// and collections and shares nothing with other calls.
/// </summary>
public sealed class AliasColumnCompletionService
{
    /// <summary>
    /// Caps unqualified completion: 17 visible sources are rejected with the reason source-limit,
    /// while 16 still go ahead.
    /// </summary>
    private const int MaximumVisibleSources = 16;
    /// <summary>
    /// An unavailable-section name that makes IsSafeSnapshot reject the whole metadata snapshot; it
    /// is compared case-insensitively.
    /// </summary>
    private const string ObjectsSection = "objects";
    /// <summary>
    /// An unavailable-section name checked in lazily loaded object details; if it is listed, the
    /// request returns no suggestions.
    /// </summary>
    private const string ColumnsSection = "columns";

    /// <summary>
    /// Used only when the metadata snapshot holds no columns for a resolved object; when it is
    /// null, such an object ends the request with an empty, non-stale result.
    /// </summary>
    private readonly IMetadataObjectDetailsSource? detailsSource;

    public AliasColumnCompletionService(
        IMetadataObjectDetailsSource? detailsSource = null)
    {
        this.detailsSource = detailsSource;
    }

    /// <summary>
    /// Returns the replacement span with the suggestions. The span is computed before any check, so
    /// even an empty result tells the editor which text a completion would replace. Throws for null
    /// text, a caret outside 0..text.Length or a negative version, and observes cancellation on
    /// entry and after each lazy load.
    /// </summary>
    public async Task<AliasColumnCompletionResult> GetSuggestionsAsync(
        string text,
        int caretPosition,
        long documentVersion,
        SqlParseSnapshot? parseSnapshot,
        MetadataSnapshot? metadataSnapshot,
        EditorContextStamp? expectedContext,
        Func<long, bool> isDocumentVersionCurrent,
        CancellationToken cancellationToken,
        string defaultSchema = "dbo",
        Func<EditorContextStamp, bool>? isEditorContextCurrent = null,
        CompletionMatchingMode matchingMode = CompletionMatchingMode.Smart)
    {
        if (text is null)
        {
            throw new ArgumentNullException(nameof(text));
        }

        if (caretPosition < 0 || caretPosition > text.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(caretPosition));
        }

        if (documentVersion < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(documentVersion));
        }

        cancellationToken.ThrowIfCancellationRequested();
        SqlFastScanResult scan = SqlLexicalContextScanner.Scan(text, caretPosition);
        // The span runs from the start of the token being typed to the caret. A token starting at
        // 10 with the caret at 13 gives start 10 and length 3; with no active token the span is
        // empty at the caret.
        int start = scan.ActiveToken?.Start ?? caretPosition;
        int length = scan.ActiveToken is null
            ? 0
            : caretPosition - scan.ActiveToken.Start;
        // AliasCount counts alias bindings whose range contains the caret, and is 0 when there is
        // no parse snapshot.
        var diagnostics = new DiagnosticsBuilder
        {
            IsSelectListContext =
                scan.StatementContext == SqlStatementContext.SelectList,
            IsAfterAliasDot = scan.IsAfterAliasDot,
            AliasCount = parseSnapshot is null
                ? 0
                : parseSnapshot.AliasMap.Bindings.Count(
                    binding => binding.Contains(caretPosition))
        };

        // The version check comes first, so an outdated parse gives a result marked stale rather
        // than a plain rejection. Passing IsCurrent also proves parseSnapshot is non-null, which
        // the later null-forgiving uses rely on.
        if (!IsCurrent(
                documentVersion,
                parseSnapshot,
                expectedContext,
                isDocumentVersionCurrent,
                isEditorContextCurrent))
        {
            return Empty(start, length, diagnostics, true);
        }

        // Completion goes ahead only after an alias dot, in a select list, in an ORDER BY
        // expression or in another column expression. It also requires the metadata snapshot to
        // match the expected tab and connection. None of these rejections is marked stale.
        if (!scan.IsCompletionAllowed
            || (!scan.IsAfterAliasDot
                && scan.StatementContext != SqlStatementContext.SelectList
                && scan.StatementContext != SqlStatementContext.OrderByExpression
                && !scan.IsColumnExpressionContext)
            || !IsSafeSnapshot(metadataSnapshot, expectedContext))
        {
            return Empty(start, length, diagnostics, false);
        }

        IReadOnlyList<SourceReference> sourceReferences;

        // The parser's maps are tried first, then maps recovered lexically from the raw text.
        // Either success yields exactly one source, with source order 0.
        if (scan.IsAfterAliasDot)
        {
            diagnostics.AliasResolutionAttempted = true;
            if (TryResolveQualifier(
                    parseSnapshot!.AliasMap,
                    parseSnapshot.TableSourceMap,
                    scan.Alias!,
                    caretPosition,
                    out SourceReference? aliasSource))
            {
                diagnostics.AliasResolved = true;
                diagnostics.SourceDiscoveryMode = "parser";
                sourceReferences = [aliasSource!];
            }
            else if (SqlLexicalSourceRecovery.TryBuild(
                         text,
                         caretPosition,
                         documentVersion,
                         out SqlAliasMap? recoveredAliases,
                         out SqlTableSourceMap? recoveredSources)
                     && TryResolveQualifier(
                         recoveredAliases!,
                         recoveredSources!,
                         scan.Alias!,
                         caretPosition,
                         out aliasSource))
            {
                diagnostics.AliasResolved = true;
                // Replaces the count taken from the parse snapshot, so the diagnostics describe
                // the map that actually resolved the qualifier.
                diagnostics.AliasCount = recoveredAliases!.Bindings.Count(
                    binding => binding.Contains(caretPosition));
                diagnostics.SourceDiscoveryMode = "lexical-fallback";
                sourceReferences = [aliasSource!];
            }
            else
            {
                diagnostics.RejectionReason = "qualifier-unresolved";
                return Empty(start, length, diagnostics, false);
            }
        }
        else
        {
            // IsCurrent checks only the alias map's version, so a table-source map from another
            // version is caught here and treated as stale.
            if (parseSnapshot!.TableSourceMap.DocumentVersion != documentVersion)
            {
                return Empty(start, length, diagnostics, true);
            }

            IReadOnlyList<SqlTableSourceBinding> visibleSources =
                parseSnapshot.TableSourceMap.GetVisible(caretPosition);
            // Lexical recovery runs only when the parser sees no visible source. If recovery
            // succeeds but still finds none, the discovery mode stays "none" and the request is
            // rejected below.
            if (visibleSources.Count == 0
                && SqlLexicalSourceRecovery.TryBuild(
                    text,
                    caretPosition,
                    documentVersion,
                    out SqlAliasMap? recoveredAliases,
                    out SqlTableSourceMap? recoveredSources))
            {
                visibleSources = recoveredSources!.GetVisible(caretPosition);
                if (visibleSources.Count > 0)
                {
                    diagnostics.SourceDiscoveryMode = "lexical-fallback";
                }
            }
            else if (visibleSources.Count > 0)
            {
                diagnostics.SourceDiscoveryMode = "parser";
            }

            diagnostics.VisibleSourceCount = visibleSources.Count;

            if (visibleSources.Count == 0
                || visibleSources.Count > MaximumVisibleSources)
            {
                diagnostics.RejectionReason = visibleSources.Count == 0
                    ? "no-visible-sources"
                    : "source-limit";
                return Empty(start, length, diagnostics, false);
            }

            // The index becomes SourceOrder, which keeps two references to the same table apart
            // when unqualified suggestions are grouped.
            sourceReferences = visibleSources
                .Select((binding, index) => SourceReference.From(binding, index))
                .ToArray();
        }

        // Set again so the alias path reports its single source as well.
        diagnostics.VisibleSourceCount = sourceReferences.Count;
        var resolvedSources =
            new List<ResolvedSource>(sourceReferences.Count);
        var objectResolver = new CompletionSourceObjectResolver(metadataSnapshot!);

        foreach (SourceReference reference in sourceReferences)
        {
            // Every source must resolve. The first failure rejects the whole request with the
            // resolver's reason, so one unknown table means no columns are offered at all.
            if (!objectResolver.TryResolve(
                    reference.ServerName,
                    reference.DatabaseName,
                    reference.SchemaName,
                    reference.ObjectName,
                    defaultSchema,
                    out MetadataObject? metadataObject,
                    out string reason))
            {
                diagnostics.RejectionReason = reason;
                return Empty(start, length, diagnostics, false);
            }

            resolvedSources.Add(new ResolvedSource(reference, metadataObject!));
        }

        diagnostics.ResolvedObjectCount = resolvedSources.Count;
        var columnsByObject =
            new Dictionary<int, IReadOnlyList<MetadataColumn>>();

        // Columns are loaded once per distinct object id, so a self-join of one table makes at
        // most one lazy request. This grouping also keeps columnsByObject.Add from meeting a
        // duplicate key.
        foreach (MetadataObject metadataObject in resolvedSources
                     .Select(source => source.MetadataObject)
                     .GroupBy(value => value.Id)
                     .Select(group => group.First()))
        {
            IReadOnlyList<MetadataColumn> loadedColumns = metadataSnapshot!.Columns
                .Where(column => column.ObjectId == metadataObject.Id)
                .ToArray();

            if (loadedColumns.Count == 0)
            {
                if (detailsSource is null)
                {
                    return Empty(
                        start,
                        length,
                        diagnostics,
                        false,
                        metadataObject.Id);
                }

                // Started and completed counts differ when the lazy request throws or is
                // cancelled.
                diagnostics.LazyRequestsStarted++;
                MetadataObjectDetails? details =
                    await detailsSource.GetObjectDetailsAsync(
                        expectedContext ?? metadataSnapshot.ContextStamp,
                        metadataObject.Id,
                        cancellationToken).ConfigureAwait(false);
                diagnostics.LazyRequestsCompleted++;
                cancellationToken.ThrowIfCancellationRequested();

                // The document or tab may have changed during the await, so currency is checked
                // again and any change gives a stale result.
                if (!IsCurrent(
                        documentVersion,
                        parseSnapshot,
                        expectedContext,
                        isDocumentVersionCurrent,
                        isEditorContextCurrent))
                {
                    return Empty(
                        start,
                        length,
                        diagnostics,
                        true,
                        metadataObject.Id);
                }

                // Rejects details that are missing, belong to another object, are marked
                // unavailable, or list the columns section as unavailable.
                if (details is null
                    || details.ObjectId != metadataObject.Id
                    || details.State == MetadataLoadState.Unavailable
                    || details.UnavailableSections.Any(section =>
                        string.Equals(
                            section,
                            ColumnsSection,
                            StringComparison.OrdinalIgnoreCase)))
                {
                    return Empty(
                        start,
                        length,
                        diagnostics,
                        false,
                        metadataObject.Id);
                }

                loadedColumns = details.Columns;
            }

            columnsByObject.Add(metadataObject.Id, loadedColumns);
            diagnostics.LoadedColumnCount += loadedColumns.Count;
        }

        // A last currency check before results are built; on the path without lazy loads, only the
        // entry check has run before this point.
        if (!IsCurrent(
                documentVersion,
                parseSnapshot,
                expectedContext,
                isDocumentVersionCurrent,
                isEditorContextCurrent))
        {
            return Empty(start, length, diagnostics, true);
        }

        string prefix = scan.Prefix ?? string.Empty;

        IReadOnlyList<AliasColumnSuggestion> suggestions =
            scan.IsAfterAliasDot
                ? BuildAliasSuggestions(
                    resolvedSources[0],
                    columnsByObject,
                    prefix,
                    matchingMode)
                : BuildUnqualifiedSuggestions(
                    resolvedSources,
                    columnsByObject,
                    prefix,
                    matchingMode);

        int[] resolvedObjectIds = resolvedSources
            .Select(source => source.MetadataObject.Id)
            .Distinct()
            .ToArray();

        // The alias path always reports its single object. Unqualified completion reports an
        // object only when all sources resolve to the same one: a self-join of Orders gives
        // Orders' id, while Orders joined with Customers gives null.
        int? objectId = scan.IsAfterAliasDot
            ? resolvedObjectIds[0]
            : resolvedObjectIds.Length == 1
                ? resolvedObjectIds[0]
                : null;

        return new AliasColumnCompletionResult(
            start,
            length,
            objectId,
            false,
            suggestions,
            diagnostics.Build(suggestions.Count));
    }

    /// <summary>
    /// Builds completions for the one source named before the dot. Each carries a value combining
    /// the quoted qualifier and the quoted column, plus a second value with only the quoted column.
    /// </summary>
    private static IReadOnlyList<AliasColumnSuggestion> BuildAliasSuggestions(
        ResolvedSource source,
        IReadOnlyDictionary<int, IReadOnlyList<MetadataColumn>> columnsByObject,
        string prefix,
        CompletionMatchingMode matchingMode)
    {
        // Names that differ only in case are merged, keeping the lowest ordinal and breaking ties
        // by ordinal name. Results are ordered by match kind, then match index, ordinal and name,
        // so the order is fully deterministic.
        return columnsByObject[source.MetadataObject.Id]
            .Where(column => column.ObjectId == source.MetadataObject.Id
                && CompletionMatchingService.IsMatch(column.Name, prefix, matchingMode))
            .GroupBy(column => column.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderBy(column => column.Ordinal)
                .ThenBy(column => column.Name, StringComparer.Ordinal)
                .First())
            .OrderBy(column => CompletionMatchingService.Match(column.Name, prefix, matchingMode).Kind)
            .ThenBy(column => CompletionMatchingService.Match(column.Name, prefix, matchingMode).Index)
            .ThenBy(column => column.Ordinal)
            .ThenBy(column => column.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(column => column.Name, StringComparer.Ordinal)
            .Select(column => new AliasColumnSuggestion(
                $"{DatabaseObjectCompletionService.QuoteIdentifier(source.Reference.Qualifier)}.{DatabaseObjectCompletionService.QuoteIdentifier(column.Name)}",
                DatabaseObjectCompletionService.QuoteIdentifier(column.Name),
                source.Reference.Qualifier,
                column.Name,
                column.Ordinal,
                column.TypeName))
            .ToArray();
    }

    /// <summary>
    /// Resolves the text before the dot to one table source: first through the alias map, then as
    /// the bare name of an unaliased table.
    /// </summary>
    private static bool TryResolveQualifier(
        SqlAliasMap aliasMap,
        SqlTableSourceMap tableSourceMap,
        string qualifier,
        int caretPosition,
        out SourceReference? source)
    {
        source = null;
        // The two maps must come from the same document version, or their bindings could describe
        // different text.
        if (aliasMap is null
            || tableSourceMap is null
            || aliasMap.DocumentVersion != tableSourceMap.DocumentVersion
            || string.IsNullOrWhiteSpace(qualifier))
        {
            return false;
        }

        if (aliasMap.TryResolve(
                qualifier,
                caretPosition,
                out SqlAliasBinding? alias))
        {
            source = SourceReference.From(alias!, 0);
            return true;
        }

        // Accepts an unaliased match only when it is unique. With "FROM Orders JOIN Orders" both
        // sources match "orders", so resolution fails instead of guessing.
        SqlTableSourceBinding[] unaliasedMatches = tableSourceMap
            .GetVisible(caretPosition)
            .Where(candidate =>
                string.IsNullOrEmpty(candidate.Alias)
                && string.Equals(
                    candidate.ObjectName,
                    qualifier,
                    StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (unaliasedMatches.Length != 1)
        {
            return false;
        }

        source = SourceReference.From(unaliasedMatches[0], 0);
        return true;
    }

    /// <summary>
    /// Gives a plain column name when only one source has it. When several do, it gives one
    /// qualified entry per source, and drops the name if the qualifiers cannot tell the sources
    /// apart.
    /// </summary>
    private static IReadOnlyList<AliasColumnSuggestion>
        BuildUnqualifiedSuggestions(
            IReadOnlyList<ResolvedSource> sources,
            IReadOnlyDictionary<int, IReadOnlyList<MetadataColumn>> columnsByObject,
            string prefix,
            CompletionMatchingMode matchingMode)
    {
        // Within each source, names differing only in case collapse to the lowest-ordinal column
        // before the comparison across sources.
        ColumnCandidate[] candidates = sources
            .SelectMany(source => columnsByObject[source.MetadataObject.Id]
                .Where(column =>
                    column.ObjectId == source.MetadataObject.Id
                    && CompletionMatchingService.IsMatch(column.Name, prefix, matchingMode))
                .GroupBy(
                    column => column.Name,
                    StringComparer.OrdinalIgnoreCase)
                .Select(group => new ColumnCandidate(
                    source,
                    group.OrderBy(column => column.Ordinal)
                        .ThenBy(column => column.Name, StringComparer.Ordinal)
                        .First())))
            .ToArray();

        var suggestions = new List<AliasColumnSuggestion>();

        foreach (IGrouping<string, ColumnCandidate> names in candidates
                     .GroupBy(
                         candidate => candidate.Column.Name,
                         StringComparer.OrdinalIgnoreCase))
        {
            // Keeps one candidate per SourceOrder, ordered by position in the FROM clause, so each
            // source counts once.
            ColumnCandidate[] uniqueSources = names
                .GroupBy(candidate => candidate.Source.Reference.SourceOrder)
                .Select(group => group.First())
                .OrderBy(candidate => candidate.Source.Reference.SourceOrder)
                .ToArray();

            // Unambiguous: the quoted column name alone is used as both values.
            if (uniqueSources.Length == 1)
            {
                ColumnCandidate candidate = uniqueSources[0];
                string column = DatabaseObjectCompletionService.QuoteIdentifier(
                    candidate.Column.Name);
                suggestions.Add(new AliasColumnSuggestion(
                    column,
                    column,
                    candidate.Source.Reference.Alias,
                    candidate.Column.Name,
                    candidate.Column.Ordinal,
                    candidate.Column.TypeName));
                continue;
            }

            string[] aliases = uniqueSources
                .Select(candidate => candidate.Source.Reference.Qualifier)
                .ToArray();
            // If any qualifier is blank, or two qualifiers are equal case-insensitively, the name
            // is skipped, because no qualified form would be unambiguous. For example, Id in two
            // unaliased references to Orders is skipped, while Id in "o" and "c" yields both
            // qualified forms.
            if (aliases.Any(string.IsNullOrWhiteSpace)
                || aliases.Distinct(StringComparer.OrdinalIgnoreCase).Count()
                    != aliases.Length)
            {
                continue;
            }

            foreach (ColumnCandidate candidate in uniqueSources)
            {
                string sourceQualifier = candidate.Source.Reference.Qualifier;
                string qualified =
                    $"{DatabaseObjectCompletionService.QuoteIdentifier(sourceQualifier)}.{DatabaseObjectCompletionService.QuoteIdentifier(candidate.Column.Name)}";
                suggestions.Add(new AliasColumnSuggestion(
                    qualified,
                    qualified,
                    sourceQualifier,
                    candidate.Column.Name,
                    candidate.Column.Ordinal,
                    candidate.Column.TypeName));
            }
        }

        // Same ordering as the alias path, with display text as the final tie-breaker, so the
        // qualified variants of one column keep a fixed order.
        return suggestions
            .OrderBy(item => CompletionMatchingService.Match(item.ColumnName, prefix, matchingMode).Kind)
            .ThenBy(item => CompletionMatchingService.Match(item.ColumnName, prefix, matchingMode).Index)
            .ThenBy(item => item.Ordinal)
            .ThenBy(item => item.ColumnName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.ColumnName, StringComparer.Ordinal)
            .ThenBy(item => item.DisplayText, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.DisplayText, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// True only if the parse snapshot and its alias map are at the requested version and any
    /// expected context carries that same version. Both callbacks must also agree; a null callback
    /// counts as current.
    /// </summary>
    private static bool IsCurrent(
        long documentVersion,
        SqlParseSnapshot? parseSnapshot,
        EditorContextStamp? expectedContext,
        Func<long, bool> isDocumentVersionCurrent,
        Func<EditorContextStamp, bool>? isEditorContextCurrent)
    {
        return parseSnapshot is not null
            && parseSnapshot.DocumentVersion == documentVersion
            && parseSnapshot.AliasMap.DocumentVersion == documentVersion
            && (expectedContext is null
                || expectedContext.DocumentVersion == documentVersion)
            && (isDocumentVersionCurrent is null
                || isDocumentVersionCurrent(documentVersion))
            && (expectedContext is null
                || isEditorContextCurrent is null
                || isEditorContextCurrent(expectedContext));
    }

    /// <summary>
    /// Rejects a missing or unavailable snapshot, or one whose objects section is unavailable. With
    /// an expected context, the tab id must also match ordinally and the connection version must be
    /// equal; the document version is not compared here.
    /// </summary>
    private static bool IsSafeSnapshot(
        MetadataSnapshot? snapshot,
        EditorContextStamp? expectedContext)
    {
        if (snapshot is null
            || snapshot.State == MetadataLoadState.Unavailable
            || snapshot.UnavailableSections.Any(section =>
                string.Equals(
                    section,
                    ObjectsSection,
                    StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        return expectedContext is null
            || (string.Equals(
                    snapshot.ContextStamp.TabId,
                    expectedContext.TabId,
                    StringComparison.Ordinal)
                && snapshot.ContextStamp.ConnectionVersion
                    == expectedContext.ConnectionVersion);
    }

    /// <summary>
    /// Every rejection path goes through here, so the span, the optional object id and the stale
    /// flag are reported even when there are no suggestions.
    /// </summary>
    private static AliasColumnCompletionResult Empty(
        int start,
        int length,
        DiagnosticsBuilder diagnostics,
        bool stale,
        int? objectId = null)
    {
        diagnostics.WasRejectedAsStale = stale;
        return new AliasColumnCompletionResult(
            start,
            length,
            objectId,
            stale,
            Array.Empty<AliasColumnSuggestion>(),
            diagnostics.Build(0));
    }

    /// <summary>
    /// A mutable collector filled in stage by stage during one request; Build freezes it, together
    /// with the final suggestion count.
    /// </summary>
    private sealed class DiagnosticsBuilder
    {
        internal bool IsSelectListContext;
        internal bool IsAfterAliasDot;
        internal int AliasCount;
        internal bool AliasResolutionAttempted;
        internal bool AliasResolved;
        internal int VisibleSourceCount;
        internal int ResolvedObjectCount;
        internal int LazyRequestsStarted;
        internal int LazyRequestsCompleted;
        internal int LoadedColumnCount;
        internal bool WasRejectedAsStale;
        /// <summary>
        /// Both strings stay "none" unless a stage sets them, which shows how far a request got.
        /// </summary>
        internal string SourceDiscoveryMode = "none";
        internal string RejectionReason = "none";

        internal AliasColumnCompletionDiagnostics Build(int suggestionCount)
        {
            return new AliasColumnCompletionDiagnostics(
                IsSelectListContext,
                IsAfterAliasDot,
                AliasCount,
                AliasResolutionAttempted,
                AliasResolved,
                VisibleSourceCount,
                ResolvedObjectCount,
                LazyRequestsStarted,
                LazyRequestsCompleted,
                LoadedColumnCount,
                WasRejectedAsStale,
                suggestionCount,
                SourceDiscoveryMode,
                RejectionReason);
        }
    }

    /// <summary>
    /// One table source reduced to the names that object resolution needs, plus its position among
    /// the visible sources.
    /// </summary>
    private sealed class SourceReference
    {
        private SourceReference(
            string? alias,
            string? serverName,
            string? databaseName,
            string? schemaName,
            string? objectName,
            int sourceOrder)
        {
            // Null name parts become empty strings so the resolver gets strings, but ObjectName
            // stays nullable.
            Alias = alias ?? string.Empty;
            ServerName = serverName ?? string.Empty;
            DatabaseName = databaseName ?? string.Empty;
            SchemaName = schemaName ?? string.Empty;
            ObjectName = objectName;
            SourceOrder = sourceOrder;
        }

        internal string Alias { get; }

        internal string ServerName { get; }

        internal string DatabaseName { get; }

        internal string SchemaName { get; }

        internal string? ObjectName { get; }

        internal int SourceOrder { get; }

        /// <summary>
        /// The text used before a dot in suggestions: "FROM dbo.Orders o" gives "o", and "FROM
        /// dbo.Orders" gives "Orders".
        /// </summary>
        internal string Qualifier => string.IsNullOrEmpty(Alias)
            ? ObjectName!
            : Alias;

        /// <summary>
        /// Used for a qualifier resolved through the alias map.
        /// </summary>
        internal static SourceReference From(
            SqlAliasBinding binding,
            int sourceOrder)
        {
            return new SourceReference(
                binding.Alias,
                binding.ServerName,
                binding.DatabaseName,
                binding.SchemaName,
                binding.ObjectName,
                sourceOrder);
        }

        /// <summary>
        /// Used for visible table sources and for unaliased qualifier matches.
        /// </summary>
        internal static SourceReference From(
            SqlTableSourceBinding binding,
            int sourceOrder)
        {
            return new SourceReference(
                binding.Alias,
                binding.ServerName,
                binding.DatabaseName,
                binding.SchemaName,
                binding.ObjectName,
                sourceOrder);
        }
    }

    /// <summary>
    /// Pairs a source reference with the metadata object it resolved to; several references can
    /// share one object, as in a self-join.
    /// </summary>
    private sealed class ResolvedSource
    {
        internal ResolvedSource(
            SourceReference reference,
            MetadataObject metadataObject)
        {
            Reference = reference;
            MetadataObject = metadataObject;
        }

        internal SourceReference Reference { get; }

        internal MetadataObject MetadataObject { get; }
    }

    /// <summary>
    /// One column offered by one source, before names are grouped across sources to decide whether
    /// they need qualifying.
    /// </summary>
    private sealed class ColumnCandidate
    {
        internal ColumnCandidate(
            ResolvedSource source,
            MetadataColumn column)
        {
            Source = source;
            Column = column;
        }

        internal ResolvedSource Source { get; }

        internal MetadataColumn Column { get; }
    }
}
