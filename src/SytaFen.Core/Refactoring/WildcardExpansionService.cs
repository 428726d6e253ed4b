/*
 * Rewrites SELECT-list wildcards in a T-SQL document into explicit column lists, working from a
 * metadata snapshot. The text is parsed with ScriptDom, CTE names are gathered in one pass, and a
 * second pass records each in-scope star with the FROM sources of its query. Each source is then
 * resolved to a single table or view, and columns are loaded once per object, from the snapshot or
 * else from the optional details source. Column lists skip columns already named explicitly or
 * emitted by an earlier star in the same query. All edits are merged into one replacement span,
 * with the caret mapped through it. A failing step returns a status-only plan instead of a partial
 * rewrite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SytaFen.Core.Completion;
using SytaFen.Core.Formatting;
using SytaFen.Core.Metadata;

namespace SytaFen.Core.Refactoring
{
    /// <summary>
    /// Holds no per-call state beyond the injected details source, so one instance can serve many
    /// plan requests; all working data lives in locals of CreatePlanAsync.
    /// </summary>
    public sealed class WildcardExpansionService
    {
        /// <summary>
        /// Caps sources per query at 16; the cap applies both when the visitor collects a FROM
        /// clause and when a wildcard's chosen sources are resolved.
        /// </summary>
        private const int MaximumSourcesPerQuery = 16;
        /// <summary>
        /// Section name looked up case-insensitively in a snapshot's UnavailableSections; when it
        /// is listed, the snapshot cannot be used.
        /// </summary>
        private const string ObjectsSection = "objects";
        /// <summary>
        /// Section name looked up case-insensitively in object details' UnavailableSections; when
        /// it is listed, those details are rejected.
        /// </summary>
        private const string ColumnsSection = "columns";
        /// <summary>
        /// May be null; then any object with no columns in the snapshot ends planning with
        /// ColumnsUnavailable instead of being fetched.
        /// </summary>
        private readonly IMetadataObjectDetailsSource detailsSource;

        public WildcardExpansionService(IMetadataObjectDetailsSource detailsSource = null)
        {
            this.detailsSource = detailsSource;
        }

        public async Task<WildcardExpansionPlan> CreatePlanAsync(
            string documentText,
            int caretPosition,
            SqlTextSpan selection,
            MetadataSnapshot metadataSnapshot,
            Context.EditorContextStamp expectedContext,
            SqlFormatterOptions formattingOptions,
            CancellationToken cancellationToken,
            string defaultSchema = "dbo")
        {
            if (documentText == null) throw new ArgumentNullException("documentText");
            // The caret may equal the text length, meaning a caret at the very end of the
            // document.
            if (caretPosition < 0 || caretPosition > documentText.Length) throw new ArgumentOutOfRangeException("caretPosition");
            if (selection.End > documentText.Length) throw new ArgumentOutOfRangeException("selection");
            if (formattingOptions == null) throw new ArgumentNullException("formattingOptions");
            cancellationToken.ThrowIfCancellationRequested();
            TSqlScript script;
            // Any parse error fails the whole request, so a partly broken script is never
            // rewritten.
            if (!TryParse(documentText, out script)) return WildcardExpansionPlan.OutcomeOnly(WildcardExpansionStatus.SyntaxError);
            // CTE names are collected in a separate pass first, so the wildcard visitor can treat
            // an unqualified FROM name that matches a CTE anywhere in the script as unsupported.
            var cteVisitor = new CommonTableExpressionVisitor();
            script.Accept(cteVisitor);
            var visitor = new WildcardVisitor(selection, cteVisitor.Names);
            script.Accept(visitor);
            // One unsupported source anywhere in scope aborts the whole plan, even if other
            // wildcards could have been expanded.
            if (visitor.HasUnsupportedSource) return WildcardExpansionPlan.OutcomeOnly(WildcardExpansionStatus.UnsupportedSource);
            if (visitor.Targets.Count == 0) return WildcardExpansionPlan.OutcomeOnly(WildcardExpansionStatus.NoWildcards);
            // Metadata is checked only after wildcards are found, so a document without wildcards
            // reports NoWildcards even when metadata is missing.
            if (!IsSafeSnapshot(metadataSnapshot, expectedContext)) return WildcardExpansionPlan.OutcomeOnly(WildcardExpansionStatus.MetadataUnavailable);
            var resolvedTargets = new List<ResolvedWildcard>(visitor.Targets.Count);
            foreach (WildcardTarget target in visitor.Targets)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ResolvedWildcard resolved;
                // Resolution is all-or-nothing: a single wildcard that cannot be mapped to
                // metadata objects stops the plan.
                if (!TryResolveTarget(target, metadataSnapshot, defaultSchema, out resolved)) return WildcardExpansionPlan.OutcomeOnly(WildcardExpansionStatus.UnsupportedSource);
                resolvedTargets.Add(resolved);
            }
            var columnsByObject = new Dictionary<int, IReadOnlyList<MetadataColumn>>();
            // Objects are deduplicated by id, so a table referenced by several wildcards or joins
            // has its columns loaded and checked only once.
            foreach (MetadataObject metadataObject in resolvedTargets.SelectMany(target => target.Sources).Select(source => source.MetadataObject).GroupBy(value => value.Id).Select(group => group.First()))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The snapshot's columns are tried first; the details source is asked only when
                // the snapshot holds none for this object.
                MetadataColumn[] columns = metadataSnapshot.Columns.Where(column => column.ObjectId == metadataObject.Id).ToArray();
                if (columns.Length == 0)
                {
                    if (detailsSource == null) return WildcardExpansionPlan.OutcomeOnly(WildcardExpansionStatus.ColumnsUnavailable);
                    MetadataObjectDetails details;
                    // Uses the caller's expected context when given, else the snapshot's own
                    // stamp; failures other than caller cancellation become ColumnsUnavailable.
                    try { details = await detailsSource.GetObjectDetailsAsync(expectedContext ?? metadataSnapshot.ContextStamp, metadataObject.Id, cancellationToken).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
                    catch { return WildcardExpansionPlan.OutcomeOnly(WildcardExpansionStatus.ColumnsUnavailable); }
                    // Checked again after the await, because the fetch may finish normally after
                    // cancellation was requested.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Details are rejected if they are missing, belong to a different object id,
                    // are marked unavailable, or list the columns section as unavailable.
                    if (details == null || details.ObjectId != metadataObject.Id || details.State == MetadataLoadState.Unavailable || details.UnavailableSections.Any(section => string.Equals(section, ColumnsSection, StringComparison.OrdinalIgnoreCase))) return WildcardExpansionPlan.OutcomeOnly(WildcardExpansionStatus.ColumnsUnavailable);
                    columns = details.Columns.ToArray();
                }
                IReadOnlyList<MetadataColumn> normalized;
                if (!TryNormalizeColumns(metadataObject.Id, columns, out normalized)) return WildcardExpansionPlan.OutcomeOnly(WildcardExpansionStatus.ColumnsUnavailable);
                columnsByObject.Add(metadataObject.Id, normalized);
            }
            string newline = DetectNewLine(documentText);
            var edits = new List<WildcardEdit>(resolvedTargets.Count);
            int expandedColumnCount = 0;
            var statistics = new WildcardExpansionStatistics { WildcardCount = resolvedTargets.Count };
            // Keyed by query, so explicit columns are resolved once per query and one covered set
            // is shared by all its wildcards. Example: in SELECT *, t.* FROM t the first star
            // marks every column of t covered, so the second star yields nothing and is removed.
            var explicitCoverage = new Dictionary<QuerySpecification, HashSet<Tuple<SourceReference, int>>>();
            var empty = new List<WildcardTarget>();
            foreach (ResolvedWildcard target in resolvedTargets)
            {
                HashSet<Tuple<SourceReference, int>> covered;
                if (!explicitCoverage.TryGetValue(target.Target.Query, out covered))
                {
                    covered = ResolveExplicitColumns(target.Target, metadataSnapshot, defaultSchema, columnsByObject, statistics);
                    explicitCoverage.Add(target.Target.Query, covered);
                    // Counted only when a query is first seen, so a query with several wildcards
                    // contributes its sources once.
                    statistics.SourceCount += target.Target.Sources.Count;
                }
                IReadOnlyList<string> values = BuildColumnList(target, columnsByObject, covered, statistics);
                // A wildcard whose columns are all covered produces no edit here; it is queued so
                // it and its comma can be cut out afterwards.
                if (values.Count == 0) { empty.Add(target.Target); continue; }
                expandedColumnCount += values.Count;
                edits.Add(new WildcardEdit(target.Start, target.Length, RenderColumns(documentText, target.Start, values, formattingOptions, newline)));
            }
            // Runs after the loop because removals are grouped per query across all of its empty
            // wildcards; BuildPlan sorts the combined edits by start.
            AddEmptyWildcardEdits(documentText, empty, edits);
            return BuildPlan(documentText, caretPosition, edits, expandedColumnCount, resolvedTargets.Count).WithStatistics(statistics);
        }

        /// <summary>
        /// Finds which (source, ordinal) pairs a query already lists as plain column references of
        /// one to three parts. An item counts only if it has no alias or its alias equals the
        /// column name, so t.Id AS Id is covered and t.Id AS Code is not.
        /// </summary>
        private static HashSet<Tuple<SourceReference, int>> ResolveExplicitColumns(WildcardTarget target, MetadataSnapshot snapshot, string defaultSchema, IReadOnlyDictionary<int, IReadOnlyList<MetadataColumn>> loaded, WildcardExpansionStatistics statistics)
        {
            var covered = new HashSet<Tuple<SourceReference, int>>();
            foreach (SelectScalarExpression select in target.Query.SelectElements.OfType<SelectScalarExpression>())
            {
                ColumnReferenceExpression column = select.Expression as ColumnReferenceExpression;
                if (column == null || column.ColumnType != ColumnType.Regular || column.MultiPartIdentifier == null) continue;
                string[] parts = column.MultiPartIdentifier.Identifiers.Select(identifier => identifier.Value).ToArray();
                if (parts.Length == 0 || parts.Length > 3 || select.ColumnName != null && !string.Equals(select.ColumnName.Value, parts[parts.Length - 1], StringComparison.OrdinalIgnoreCase)) continue;
                statistics.ExplicitSimpleColumnCount++;
                var matches = new List<Tuple<SourceReference, int>>();
                bool ambiguous = false;
                foreach (SourceReference source in target.Sources)
                {
                    // A two-part name matches a source by its qualifier, the alias if present,
                    // else the object name.
                    if (parts.Length == 2 && !string.Equals(source.Qualifier, parts[0], StringComparison.OrdinalIgnoreCase)) continue;
                    // A three-part name is taken as schema.object.column and matches only
                    // unaliased sources with that schema and object name.
                    if (parts.Length == 3 && (!string.IsNullOrEmpty(source.Alias) || !string.Equals(source.SchemaName, parts[0], StringComparison.OrdinalIgnoreCase) || !string.Equals(source.ObjectName, parts[1], StringComparison.OrdinalIgnoreCase))) continue;
                    MetadataObject metadataObject;
                    // An unresolvable source could hold the column, so the reference cannot be
                    // pinned to one source.
                    if (!TryResolveObject(source, snapshot, defaultSchema, out metadataObject)) { ambiguous = true; continue; }
                    IReadOnlyList<MetadataColumn> columns;
                    // Falls back to snapshot columns for sources whose columns were not loaded for
                    // expansion, such as sources no qualified wildcard chose.
                    if (!loaded.TryGetValue(metadataObject.Id, out columns)) columns = snapshot.Columns.Where(value => value.ObjectId == metadataObject.Id).ToArray();
                    if (columns.Count == 0) { ambiguous = true; continue; }
                    matches.AddRange(columns.Where(value => string.Equals(value.Name, parts[parts.Length - 1], StringComparison.OrdinalIgnoreCase)).Select(value => Tuple.Create(source, value.Ordinal)));
                }
                // Only a single unambiguous match is marked covered. Example: bare Id with two
                // joined tables both having Id gives two matches, counts as ambiguous, and both Id
                // columns are still emitted.
                if (!ambiguous && matches.Count == 1) { covered.Add(matches[0]); statistics.ResolvedExplicitColumnCount++; }
                else if (parts.Length == 1 && (ambiguous || matches.Count > 1)) statistics.AmbiguousExplicitCount++;
            }
            return covered;
        }

        /// <summary>
        /// Removes each run of adjacent empty wildcards in a query, together with one separating
        /// comma, keeping any comments inside the removed text.
        /// </summary>
        private static void AddEmptyWildcardEdits(string text, IReadOnlyList<WildcardTarget> empty, ICollection<WildcardEdit> edits)
        {
            foreach (IGrouping<QuerySpecification, WildcardTarget> group in empty.GroupBy(target => target.Query))
            {
                QuerySpecification query = group.Key;
                var wildcards = new HashSet<SelectElement>(group.Select(target => target.Star));
                for (int index = 0; index < query.SelectElements.Count; index++)
                {
                    if (!wildcards.Contains(query.SelectElements[index])) continue;
                    int start = index;
                    while (index + 1 < query.SelectElements.Count && wildcards.Contains(query.SelectElements[index + 1])) index++;
                    SelectElement last = query.SelectElements[index];
                    // A run after other items is cut from the end of the preceding item, removing
                    // ", *". A run at the front is cut from its own start to the next item's
                    // start, removing "*, ".
                    int cutStart = start > 0 ? query.SelectElements[start - 1].StartOffset + query.SelectElements[start - 1].FragmentLength : query.SelectElements[start].StartOffset;
                    int cutEnd = start > 0 ? last.StartOffset + last.FragmentLength : query.SelectElements[index + 1].StartOffset;
                    // Comments in the cut are kept. A single-line comment is followed by a newline
                    // so it does not swallow the text after it; a multiline comment is followed by
                    // a space.
                    string comments = string.Concat(query.ScriptTokenStream.Where(token => token.Offset >= cutStart && token.Offset < cutEnd && (token.TokenType == TSqlTokenType.MultilineComment || token.TokenType == TSqlTokenType.SingleLineComment)).Select(token => token.Text + (token.TokenType == TSqlTokenType.SingleLineComment ? DetectNewLine(text) : " ")));
                    // The space prefix keeps kept comments apart from the preceding token.
                    edits.Add(new WildcardEdit(cutStart, cutEnd - cutStart, comments.Length == 0 ? "" : " " + comments));
                }
            }
        }

        private static bool TryParse(string text, out TSqlScript script)
        {
            script = null;
            // Uses the SQL Server 160 grammar with quoted identifiers enabled; a thrown exception
            // is treated the same as a parse error.
            try { TSqlFragment fragment; IList<ParseError> errors; using (var reader = new StringReader(text)) fragment = new TSql160Parser(true).Parse(reader, out errors); script = fragment as TSqlScript; return script != null && errors.Count == 0; }
            catch { return false; }
        }

        private static bool IsSafeSnapshot(MetadataSnapshot snapshot, Context.EditorContextStamp expectedContext)
        {
            // The snapshot must exist, not be marked unavailable, and still have its objects
            // section.
            if (snapshot == null || snapshot.State == MetadataLoadState.Unavailable || snapshot.UnavailableSections.Any(section => string.Equals(section, ObjectsSection, StringComparison.OrdinalIgnoreCase))) return false;
            // With an expected context, the snapshot must come from the same tab (ordinal compare)
            // and the same connection version; without one, any stamp is accepted.
            return expectedContext == null || string.Equals(snapshot.ContextStamp.TabId, expectedContext.TabId, StringComparison.Ordinal) && snapshot.ContextStamp.ConnectionVersion == expectedContext.ConnectionVersion;
        }

        /// <summary>
        /// Picks the sources a wildcard expands over: the one source whose alias or object name
        /// equals the star's qualifier, else every source of the query. It then resolves each to
        /// metadata and decides whether output columns need a qualifier prefix.
        /// </summary>
        private static bool TryResolveTarget(WildcardTarget target, MetadataSnapshot snapshot, string defaultSchema, out ResolvedWildcard resolved)
        {
            resolved = null;
            IReadOnlyList<SourceReference> chosen;
            bool explicitQualifier = !string.IsNullOrEmpty(target.Qualifier);
            if (explicitQualifier)
            {
                SourceReference[] matches = target.Sources.Where(source => string.Equals(string.IsNullOrEmpty(source.Alias) ? source.ObjectName : source.Alias, target.Qualifier, StringComparison.OrdinalIgnoreCase)).ToArray();
                // Zero or several matching sources both fail, as with t.* in a self-join where two
                // unaliased sources are both named t.
                if (matches.Length != 1) return false;
                chosen = matches;
            }
            else chosen = target.Sources;
            if (chosen.Count == 0 || chosen.Count > MaximumSourcesPerQuery) return false;
            var sources = new List<ResolvedSource>(chosen.Count);
            foreach (SourceReference source in chosen)
            {
                MetadataObject metadataObject;
                if (!TryResolveObject(source, snapshot, defaultSchema, out metadataObject)) return false;
                sources.Add(new ResolvedSource(source, metadataObject));
            }
            // Prefixes are added when the star was qualified, when several sources are expanded,
            // or when the single source has an alias; a lone unaliased table gets bare column
            // names.
            bool shouldQualify = explicitQualifier || sources.Count > 1 || !string.IsNullOrEmpty(sources[0].Reference.Alias);
            if (shouldQualify)
            {
                string[] qualifiers = sources.Select(source => source.Reference.Qualifier).ToArray();
                // Prefixes must be non-blank and distinct ignoring case. Example: dbo.t JOIN
                // other.t without aliases would both give prefix t, so the wildcard is refused.
                if (qualifiers.Any(string.IsNullOrWhiteSpace) || qualifiers.Distinct(StringComparer.OrdinalIgnoreCase).Count() != qualifiers.Length) return false;
            }
            resolved = new ResolvedWildcard(target, target.Start, target.Length, sources, shouldQualify);
            return true;
        }

        /// <summary>
        /// Maps a FROM reference to one non-system table or view. Server- or database-qualified
        /// names and temp or CTE references are refused.
        /// </summary>
        private static bool TryResolveObject(SourceReference source, MetadataSnapshot snapshot, string defaultSchema, out MetadataObject metadataObject)
        {
            metadataObject = null;
            if (!string.IsNullOrEmpty(source.ServerName) || !string.IsNullOrEmpty(source.DatabaseName) || source.IsUnsupported) return false;
            // A missing schema part falls back to the given default schema, and to dbo if that is
            // null.
            string schemaName = !string.IsNullOrEmpty(source.SchemaName) ? source.SchemaName : defaultSchema ?? "dbo";
            var schemas = snapshot.Schemas.Where(schema => string.Equals(schema.Name, schemaName, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Exactly one schema must match ignoring case; none or several fails.
            if (schemas.Length != 1) return false;
            MetadataObject[] matches = snapshot.Objects.Where(candidate => !candidate.IsSystemObject && (candidate.Kind == MetadataObjectKind.Table || candidate.Kind == MetadataObjectKind.View) && candidate.SchemaId == schemas[0].Id && string.Equals(candidate.Name, source.ObjectName, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matches.Length != 1) return false;
            metadataObject = matches[0];
            return true;
        }

        /// <summary>
        /// Accepts a column set only if it is non-empty, has no null entries, belongs entirely to
        /// the object, and has unique ordinals and case-insensitively unique names. The result is
        /// sorted by ordinal so expansion follows table order.
        /// </summary>
        private static bool TryNormalizeColumns(int objectId, IReadOnlyList<MetadataColumn> columns, out IReadOnlyList<MetadataColumn> normalized)
        {
            normalized = Array.Empty<MetadataColumn>();
            if (columns == null || columns.Count == 0 || columns.Any(column => column == null || column.ObjectId != objectId) || columns.GroupBy(column => column.Ordinal).Any(group => group.Count() != 1) || columns.GroupBy(column => column.Name, StringComparer.OrdinalIgnoreCase).Any(group => group.Count() != 1)) return false;
            normalized = columns.OrderBy(column => column.Ordinal).ThenBy(column => column.Name, StringComparer.Ordinal).ToArray();
            return true;
        }

        /// <summary>
        /// Emits quoted column names for each source in source order, then column ordinal order,
        /// adding the source's quoted qualifier as a prefix when the wildcard needs one.
        /// </summary>
        private static IReadOnlyList<string> BuildColumnList(ResolvedWildcard target, IReadOnlyDictionary<int, IReadOnlyList<MetadataColumn>> columnsByObject, ISet<Tuple<SourceReference, int>> covered, WildcardExpansionStatistics statistics)
        {
            var values = new List<string>();
            foreach (ResolvedSource source in target.Sources)
            {
                string prefix = target.ShouldQualify ? DatabaseObjectCompletionService.QuoteIdentifier(source.Reference.Qualifier) + "." : string.Empty;
                foreach (MetadataColumn column in columnsByObject[source.MetadataObject.Id])
                {
                    statistics.GeneratedColumnCount++;
                    // Add both tests and records coverage, so a column already listed explicitly
                    // or emitted by an earlier wildcard of the same query is skipped and counted
                    // as deduplicated.
                    if (!covered.Add(Tuple.Create(source.Reference, column.Ordinal))) { statistics.DeduplicatedColumnCount++; continue; }
                    values.Add(prefix + DatabaseObjectCompletionService.QuoteIdentifier(column.Name));
                }
            }
            return values;
        }

        private static string RenderColumns(string documentText, int wildcardStart, IReadOnlyList<string> values, SqlFormatterOptions options, string newline)
        {
            // Compact layout, or a single column, puts everything on the wildcard's line separated
            // by comma and space.
            if (options.SelectItems == SqlFormattingListLayout.Compact || values.Count == 1) return string.Join(", ", values);
            string continuation = GetContinuationIndent(documentText, wildcardStart);
            // Other layouts place one column per line at the wildcard's column. Example with a
            // four-space continuation: leading style gives a, newline, four spaces, ", b";
            // trailing style gives "a,", newline, four spaces, b.
            return string.Join(options.CommaStyle == SqlFormattingCommaStyle.Leading ? newline + continuation + ", " : "," + newline + continuation, values);
        }

        /// <summary>
        /// Returns the indentation needed to line later lines up with the given position on its
        /// line.
        /// </summary>
        private static string GetContinuationIndent(string text, int position)
        {
            // LastIndexOf returns -1 when no earlier newline exists, which makes the line start 0.
            int lineStart = position == 0 ? 0 : text.LastIndexOf('\n', position - 1) + 1;
            string indentation = text.Substring(lineStart, position - lineStart);
            // Pure whitespace before the wildcard is reused as is, keeping tabs.
            if (indentation.All(character => character == ' ' || character == '\t')) return indentation;
            int width = 0;
            // Otherwise the prefix becomes spaces of equal width, counting a tab as four. Example:
            // "SELECT *" has prefix "SELECT " and yields seven spaces.
            foreach (char character in indentation) width += character == '\t' ? 4 : 1;
            return new string(' ', width);
        }

        /// <summary>
        /// Uses CRLF if the text has any, else LF if present, else CRLF for single-line text; a
        /// lone CR is not recognized as a line break.
        /// </summary>
        private static string DetectNewLine(string text) => text.IndexOf("\r\n", StringComparison.Ordinal) >= 0 ? "\r\n" : text.IndexOf('\n') >= 0 ? "\n" : "\r\n";

        /// <summary>
        /// Merges all edits into a single replacement of the span from the first edit's start to
        /// the last edit's end. Edits must not overlap, and the list must be non-empty.
        /// </summary>
        private static WildcardExpansionPlan BuildPlan(string documentText, int caretPosition, IReadOnlyList<WildcardEdit> edits, int expandedColumnCount, int wildcardCount)
        {
            WildcardEdit[] ordered = edits.OrderBy(edit => edit.Start).ToArray();
            int rangeStart = ordered[0].Start;
            int rangeEnd = ordered[ordered.Length - 1].End;
            var replacement = new StringBuilder(documentText.Substring(rangeStart, rangeEnd - rangeStart));
            // Applying edits from the last one backwards keeps every earlier edit's offset,
            // measured from the span start, valid while the text is changed.
            foreach (WildcardEdit edit in Enumerable.Reverse(ordered))
            {
                replacement.Remove(edit.Start - rangeStart, edit.Length);
                replacement.Insert(edit.Start - rangeStart, edit.Replacement);
            }
            // Unchanged text between edits stays inside the replacement span; the caret is mapped
            // into whole-document coordinates after the rewrite.
            return WildcardExpansionPlan.Ready(new SqlTextSpan(rangeStart, rangeEnd - rangeStart), replacement.ToString(), MapPosition(caretPosition, ordered), wildcardCount, expandedColumnCount);
        }

        /// <summary>
        /// Shifts a position by the length change of every edit that ends before it. A position
        /// inside an edit or touching its bounds moves to the end of that edit's new text.
        /// </summary>
        private static int MapPosition(int position, IReadOnlyList<WildcardEdit> orderedEdits)
        {
            int delta = 0;
            foreach (WildcardEdit edit in orderedEdits)
            {
                if (position < edit.Start) break;
                // Example: an edit at 7 of length 1 replaced by 20 characters sends caret 8 to 7 +
                // 0 + 20 = 27; caret 30 falls past it and becomes 30 + 19 = 49.
                if (position <= edit.End) return edit.Start + delta + edit.Replacement.Length;
                delta += edit.Replacement.Length - edit.Length;
            }
            return position + delta;
        }

        /// <summary>
        /// Collects every CTE name in the script, ignoring case and without regard to which
        /// statement defines it.
        /// </summary>
        private sealed class CommonTableExpressionVisitor : TSqlFragmentVisitor
        {
            internal HashSet<string> Names { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public override void ExplicitVisit(CommonTableExpression node)
            {
                if (node.ExpressionName != null && !string.IsNullOrWhiteSpace(node.ExpressionName.Value)) Names.Add(node.ExpressionName.Value);
                base.ExplicitVisit(node);
            }
        }

        /// <summary>
        /// Records each in-scope star of every query specification together with that query's FROM
        /// sources, and sets a flag when anything in scope cannot be expanded.
        /// </summary>
        private sealed class WildcardVisitor : TSqlFragmentVisitor
        {
            internal List<WildcardTarget> Targets { get; } = new List<WildcardTarget>();
            private readonly SqlTextSpan selection;
            private readonly ISet<string> commonTableExpressions;
            internal WildcardVisitor(SqlTextSpan selection, ISet<string> commonTableExpressions) { this.selection = selection; this.commonTableExpressions = commonTableExpressions; }
            internal bool HasUnsupportedSource { get; private set; }
            public override void ExplicitVisit(QuerySpecification node)
            {
                // Queries with no star in scope are not examined, so unsupported FROM clauses
                // elsewhere do not block expansion.
                SelectStarExpression[] stars = node.SelectElements.OfType<SelectStarExpression>().Where(IsInScope).ToArray();
                if (stars.Length != 0)
                {
                    var sources = new List<SourceReference>();
                    bool supported = node.FromClause != null && node.FromClause.TableReferences.Count != 0;
                    // &= keeps visiting the remaining references after a failure, though the
                    // result already stands at false.
                    if (supported) foreach (TableReference reference in node.FromClause.TableReferences) supported &= CollectSources(reference, sources);
                    // A missing FROM, an unsupported reference, or too many sources flags the
                    // whole visitor rather than just this query.
                    if (!supported || sources.Count == 0 || sources.Count > MaximumSourcesPerQuery) { HasUnsupportedSource = true; }
                    else foreach (SelectStarExpression star in stars)
                        {
                            string qualifier = string.Empty;
                            if (star.Qualifier != null)
                            {
                                // A star qualified with more than one identifier, such as
                                // schema.table.*, is refused.
                                if (star.Qualifier.Identifiers.Count != 1) { HasUnsupportedSource = true; continue; }
                                qualifier = star.Qualifier.Identifiers[0].Value;
                            }
                            // All stars of one query share the same SourceReference instances,
                            // which the tuple-based coverage sets rely on to compare sources by
                            // reference.
                            Targets.Add(new WildcardTarget(node, star, star.StartOffset, star.FragmentLength, qualifier, sources));
                        }
                }
                // The base visit goes on into nested queries, so subqueries get their own targets.
                base.ExplicitVisit(node);
            }
            /// <summary>
            /// An empty selection puts every star in scope; otherwise the star must lie wholly
            /// inside the selection.
            /// </summary>
            private bool IsInScope(SelectStarExpression star) => selection.Length == 0 || star.StartOffset >= selection.Start && star.StartOffset + star.FragmentLength <= selection.End;
            /// <summary>
            /// Only named tables and joins of them are supported; any other table reference returns
            /// false.
            /// </summary>
            private bool CollectSources(TableReference tableReference, ICollection<SourceReference> sources)
            {
                NamedTableReference named = tableReference as NamedTableReference;
                if (named != null)
                {
                    SchemaObjectName name = named.SchemaObject;
                    string objectName = name == null ? null : name.BaseIdentifier?.Value;
                    if (string.IsNullOrWhiteSpace(objectName)) return false;
                    // Names starting with # and unqualified names matching a CTE are recorded but
                    // marked unsupported, so the caller flags the query.
                    bool temporary = objectName.StartsWith("#", StringComparison.Ordinal) || name.ServerIdentifier == null && name.DatabaseIdentifier == null && name.SchemaIdentifier == null && commonTableExpressions.Contains(objectName);
                    sources.Add(new SourceReference(named.Alias?.Value, name.ServerIdentifier?.Value, name.DatabaseIdentifier?.Value, name.SchemaIdentifier?.Value, objectName, temporary));
                    return !temporary;
                }
                JoinTableReference join = tableReference as JoinTableReference;
                // Both sides are visited before combining, so sources from each side are collected
                // even if the first fails.
                if (join != null) { bool first = CollectSources(join.FirstTableReference, sources); bool second = CollectSources(join.SecondTableReference, sources); return first && second; }
                return false;
            }
        }

        /// <summary>
        /// One wildcard occurrence: its query, star node, text span, qualifier (empty when none)
        /// and a copy of the query's source list.
        /// </summary>
        private sealed class WildcardTarget
        {
            internal WildcardTarget(QuerySpecification query, SelectStarExpression star, int start, int length, string qualifier, IEnumerable<SourceReference> sources)
            { Query = query; Star = star; Start = start; Length = length; Qualifier = qualifier ?? string.Empty; Sources = sources.ToArray(); }
            internal int Start { get; }
            internal QuerySpecification Query { get; }
            internal SelectStarExpression Star { get; }
            internal int Length { get; }
            internal string Qualifier { get; }
            internal IReadOnlyList<SourceReference> Sources { get; }
        }

        /// <summary>
        /// A FROM reference with empty strings in place of missing name parts; it compares by
        /// reference identity, so one instance stands for one position in a FROM clause.
        /// </summary>
        private sealed class SourceReference
        {
            internal SourceReference(string alias, string serverName, string databaseName, string schemaName, string objectName, bool isUnsupported)
            { Alias = alias ?? string.Empty; ServerName = serverName ?? string.Empty; DatabaseName = databaseName ?? string.Empty; SchemaName = schemaName ?? string.Empty; ObjectName = objectName; IsUnsupported = isUnsupported; }
            internal string Alias { get; }
            internal string ServerName { get; }
            internal string DatabaseName { get; }
            internal string SchemaName { get; }
            internal string ObjectName { get; }
            internal bool IsUnsupported { get; }
            /// <summary>
            /// The name other select items use to refer to this source: the alias if present, else
            /// the object name.
            /// </summary>
            internal string Qualifier => !string.IsNullOrEmpty(Alias) ? Alias : ObjectName;
        }

        /// <summary>
        /// A FROM reference paired with the one metadata object it resolved to.
        /// </summary>
        private sealed class ResolvedSource
        {
            internal ResolvedSource(SourceReference reference, MetadataObject metadataObject) { Reference = reference; MetadataObject = metadataObject; }
            internal SourceReference Reference { get; }
            internal MetadataObject MetadataObject { get; }
        }

        /// <summary>
        /// A wildcard whose sources are all resolved, plus the decision whether its expanded
        /// columns carry a qualifier prefix.
        /// </summary>
        private sealed class ResolvedWildcard
        {
            internal ResolvedWildcard(WildcardTarget target, int start, int length, IReadOnlyList<ResolvedSource> sources, bool shouldQualify) { Target = target; Start = start; Length = length; Sources = sources; ShouldQualify = shouldQualify; }
            internal int Start { get; }
            internal WildcardTarget Target { get; }
            internal int Length { get; }
            internal IReadOnlyList<ResolvedSource> Sources { get; }
            internal bool ShouldQualify { get; }
        }

        /// <summary>
        /// A pending text replacement in original-document offsets; End is exclusive.
        /// </summary>
        private sealed class WildcardEdit
        {
            internal WildcardEdit(int start, int length, string replacement) { Start = start; Length = length; Replacement = replacement; }
            internal int Start { get; }
            internal int Length { get; }
            internal int End => Start + Length;
            internal string Replacement { get; }
        }
    }
}
