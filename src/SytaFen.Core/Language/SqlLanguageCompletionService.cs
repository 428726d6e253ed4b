/*
 * Builds column, function and local rowset suggestions for a caret in T-SQL, adding INSERT/UPDATE
 * column lists, GROUP BY and ORDER BY to the contexts the lexical scanner reports.
 * GetSuggestionsAsync scans the text and picks the context. It then builds a query model, for DML
 * over a SELECT rewritten from the target, and fetches column details for referenced objects when
 * needed before rebuilding the model. Finally it gathers candidates, filters them by the typed
 * prefix, removes duplicates and sorts them. The result carries a flag telling the caller these
 * suggestions replace its own column list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Completion;
using SytaFen.Core.Localization;
using SytaFen.Core.Metadata;
using SytaFen.Core.Scanning;

namespace SytaFen.Core.Language
{
    public sealed class SqlLanguageCompletionResult
    {
        internal SqlLanguageCompletionResult(IEnumerable<SqlLanguageSuggestion> suggestions, bool replacesColumns = false)
        {
            Suggestions = suggestions.ToArray();
            ReplacesColumns = replacesColumns;
        }

        public IReadOnlyList<SqlLanguageSuggestion> Suggestions { get; }

        public bool ReplacesColumns { get; }
    }

    public sealed class SqlLanguageCompletionService
    {
        /// <summary>
        /// True where this service adds suggestions that the scanner's own contexts do not cover.
        /// </summary>
        public static bool IsAdditionalContext(string text, int caret) => SqlDmlColumnContext.Detect(text, caret) != null || IsGroupBy(text, caret) || IsOrderBy(text, caret);

        public static bool IsOrderBy(string text, int caret) => IsByClause(text, caret, "ORDER");
        private static bool IsGroupBy(string text, int caret) => IsByClause(text, caret, "GROUP");

        /// <summary>
        /// Walks tokens backward from the caret: a BY right after the keyword returns true, while
        /// meeting ; or a clause word first returns false. For `... GROUP BY a, ` it reaches BY
        /// after GROUP; for `... ORDER BY a` with keyword GROUP it stops at ORDER. The first token
        /// is never examined.
        /// </summary>
        private static bool IsByClause(string text, int caret, string keyword)
        {
            if (text == null || caret < 0 || caret > text.Length || text.Length > SqlQueryModel.MaximumTextLength) return false;
            var tokens = SqlLanguageTokens.Read(text.Substring(0, caret));
            for (var i = tokens.Count - 1; i >= 1; i--)
            {
                if (SqlLanguageTokens.Is(tokens[i], "BY") && SqlLanguageTokens.Is(tokens[i - 1], keyword)) return true;
                if (new[] { ";", "WHERE", "HAVING", "ORDER", "GROUP", "SELECT" }.Any(word => SqlLanguageTokens.Is(tokens[i], word))) return false;
            }
            return false;
        }

        public async Task<SqlLanguageCompletionResult> GetSuggestionsAsync(
            string text,
            int caret,
            MetadataSnapshot metadata,
            IMetadataObjectDetailsSource details,
            CompletionOptions options,
            CancellationToken cancellation)
        {
            if (text == null || caret < 0 || caret > text.Length || text.Length > SqlQueryModel.MaximumTextLength) return new SqlLanguageCompletionResult(Array.Empty<SqlLanguageSuggestion>());
            var scan = SqlLexicalContextScanner.Scan(text, caret);
            if (!scan.IsCompletionAllowed) return new SqlLanguageCompletionResult(Array.Empty<SqlLanguageSuggestion>());
            var dml = SqlDmlColumnContext.Detect(text, caret);
            var groupBy = IsGroupBy(text, caret);
            var orderBy = IsOrderBy(text, caret);
            // Nothing is offered outside these contexts, so no model is built.
            if (dml == null && !groupBy && !orderBy && !scan.IsAfterAliasDot && !scan.IsColumnExpressionContext && scan.StatementContext != SqlStatementContext.SelectList && scan.StatementContext != SqlStatementContext.TableSource && scan.StatementContext != SqlStatementContext.OrderByExpression) return new SqlLanguageCompletionResult(Array.Empty<SqlLanguageSuggestion>());
            // For DML, everything from INSERT/UPDATE onward becomes `SELECT * FROM target` with
            // the caret at its end, so the model resolves the target as a row source.
            var modelText = dml == null ? text : text.Substring(0, dml.StatementStart) + "SELECT * FROM " + dml.Target;
            var modelCaret = dml == null ? caret : modelText.Length;
            var source = SqlQueryModel.Create(modelText, modelCaret, metadata, true, cancellation);
            if (dml != null && !dml.IsInsert)
            {
                // For UPDATE, the half-typed word is swapped for a complete assignment so the
                // whole statement, including any FROM after the caret, can be modelled; that model
                // is kept only if it yields sources.
                var end = scan.ActiveToken?.Start ?? caret;
                var terminated = text.Remove(end, caret - end).Insert(end, "__sytafen_value = NULL");
                var withTail = SqlQueryModel.Create(terminated, caret, metadata, false, cancellation);
                if (withTail.Sources.Count > 0)
                {
                    modelText = terminated;
                    modelCaret = caret;
                    source = withTail;
                }
            }
            var activePrefix = scan.Prefix ?? "";
            var expressionContext = scan.IsAfterAliasDot || scan.StatementContext == SqlStatementContext.SelectList || scan.StatementContext == SqlStatementContext.OrderByExpression || orderBy || groupBy || scan.IsColumnExpressionContext;
            // Inside a predicate where no operand is expected, columns are offered only once a
            // prefix of at least the minimum length has been typed.
            if (scan.IsColumnExpressionContext && !scan.IsAfterAliasDot && scan.PredicateOperandState != SqlPredicateOperandState.Expected)
            {
                if (scan.PredicateOperandState != SqlPredicateOperandState.Prefix || activePrefix.Length < options.MinimumPrefixLength) expressionContext = false;
            }
            // Details are fetched only when the model refers to database objects whose columns may
            // be missing, and only for at most 16 objects, one awaited call each.
            if (metadata != null && details != null && (source.HasLocalSources || dml != null || groupBy) && !source.Sources.All(item => item.IsLocal && item.Columns.Count > 0) && (expressionContext || dml != null) && source.RequiredObjectIds.Count <= 16)
            {
                var columns = metadata.Columns.ToList();
                foreach (var objectId in source.RequiredObjectIds)
                {
                    cancellation.ThrowIfCancellationRequested();
                    var objectDetails = await details.GetObjectDetailsAsync(metadata.ContextStamp, objectId, cancellation).ConfigureAwait(false);
                    // Mismatched, unavailable or column-less details are skipped, leaving that
                    // object with the snapshot's existing columns.
                    if (objectDetails?.ObjectId != objectId || objectDetails.State == MetadataLoadState.Unavailable || objectDetails.UnavailableSections.Any(section => section.Equals("columns", StringComparison.OrdinalIgnoreCase))) continue;
                    columns.AddRange(objectDetails.Columns);
                }
                // The merged columns go into a new snapshot and the model is rebuilt from the same
                // text and caret.
                metadata = new MetadataSnapshot(metadata.ContextStamp, metadata.State, metadata.Schemas, metadata.Objects, columns, metadata.Parameters, metadata.UserDefinedTypes, metadata.FailureKind, metadata.UnavailableSections, metadata.Relationships);
                source = SqlQueryModel.Create(modelText, modelCaret, metadata, true, cancellation);
            }
            var suggestions = new List<SqlLanguageSuggestion>();
            // LEFT and RIGHT are also join keywords, so they are offered as functions only where
            // an operand may start; `()` is appended unless a parenthesis already follows the
            // caret.
            if (expressionContext && dml == null && !scan.IsAfterAliasDot && activePrefix.Length >= options.MinimumPrefixLength && IsAmbiguousFunctionOpening(text, caret, scan))
            {
                foreach (var builtIn in new[] { "LEFT", "RIGHT" })
                {
                    var display = options.KeywordCaseStyle == KeywordCaseStyle.Lowercase ? builtIn.ToLowerInvariant() : builtIn;
                    suggestions.Add(new SqlLanguageSuggestion(display, display + ((caret < text.Length && text[caret] == '(') ? "" : "()"), SqlFunctionCatalog.Find(builtIn).Description, "built-in-function"));
                }
            }
            if (dml != null)
            {
                // For UPDATE, a source whose alias equals the last target part is preferred, as in
                // `UPDATE x SET ... FROM dbo.T x`; otherwise the target name is resolved.
                var target = dml.IsInsert ? null : source.Sources.FirstOrDefault(item => item.Qualifier.Equals(SqlLanguageTokens.NameParts(dml.Target).LastOrDefault(), StringComparison.OrdinalIgnoreCase));
                target = target ?? source.Resolve(dml.Target);
                // Only writable columns not already listed in the statement are offered.
                if (target != null) suggestions.AddRange(target.Columns.Where(column => column.Writable && !dml.UsedColumns.Contains(column.Name, StringComparer.OrdinalIgnoreCase)).Select(column => new SqlLanguageSuggestion(column.Name, Quote(column.Name), column.Description, "column")));
            }
            else if (expressionContext && (source.HasLocalSources || groupBy))
            {
                var rowsets = source.Sources.Where(item => !scan.IsAfterAliasDot || item.Qualifier.Equals(scan.Alias, StringComparison.OrdinalIgnoreCase)).ToArray();
                // After `alias.` the alias must match exactly one source, otherwise no columns are
                // added.
                if (!scan.IsAfterAliasDot || rowsets.Length == 1)
                    foreach (var rowset in rowsets)
                        foreach (var column in rowset.Columns)
                        {
                            // A name present in more than one source is inserted as
                            // qualifier.column unless the qualifier was already typed.
                            var ambiguous = source.Sources.Count(other => other.Columns.Any(value => value.Name.Equals(column.Name, StringComparison.OrdinalIgnoreCase))) > 1;
                            var insert = !scan.IsAfterAliasDot && ambiguous ? Quote(rowset.Qualifier) + "." + Quote(column.Name) : Quote(column.Name);
                            suggestions.Add(new SqlLanguageSuggestion(column.Name, insert, rowset.Qualifier + "." + column.Description, "column"));
                        }
            }
            // ORDER BY may also refer to select-list names.
            if (orderBy && !scan.IsAfterAliasDot) suggestions.AddRange(source.Projection.Select(column => new SqlLanguageSuggestion(column.Name, Quote(column.Name), column.Description, "column")));
            if (scan.StatementContext == SqlStatementContext.TableSource) suggestions.AddRange(source.LocalNames.Select(name => new SqlLanguageSuggestion(name, name, UiText.Get("Completion.DocumentRowset"), "object")));
            // After a dot, functions are offered only when the qualifier names no row source, and
            // it is then matched as a schema name.
            if (metadata != null && dml == null && expressionContext && (!scan.IsAfterAliasDot || !source.Sources.Any(item => item.Qualifier.Equals(scan.Alias, StringComparison.OrdinalIgnoreCase))))
                foreach (var function in metadata.Objects.Where(item => item.Kind == MetadataObjectKind.ScalarFunction && !item.IsSystemObject))
                {
                    var schemaMatches = metadata.Schemas.Where(schema => schema.Id == function.SchemaId).ToArray();
                    // Functions whose schema id matches no schema, or several, are skipped.
                    if (schemaMatches.Length != 1 || scan.IsAfterAliasDot && !schemaMatches[0].Name.Equals(scan.Alias, StringComparison.OrdinalIgnoreCase)) continue;
                    var invocation = scan.IsAfterAliasDot ? Quote(function.Name) : Quote(schemaMatches[0].Name) + "." + Quote(function.Name);
                    var suffix = FunctionInvocation.Suffix(text, caret, metadata, function.Id);
                    suggestions.Add(new SqlLanguageSuggestion(function.Name, invocation + suffix, UiText.Get("Completion.ScalarFunction") + schemaMatches[0].Name + "." + function.Name, "function"));
                }
            // Deduplication keeps the first suggestion per insert text, ignoring case, so the
            // order in which lists were added decides which survives; the rest are sorted by match
            // kind, then name, and capped at 512.
            return new SqlLanguageCompletionResult(suggestions.Where(item => CompletionMatchingService.Match(item.Name, activePrefix, options.CompletionMatching).IsMatch)
                .GroupBy(item => item.InsertText, StringComparer.OrdinalIgnoreCase).Select(group => group.First())
                .OrderBy(item => CompletionMatchingService.Match(item.Name, activePrefix, options.CompletionMatching).Kind)
                .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .Take(512).ToArray(), dml != null || groupBy || source.HasLocalSources && expressionContext);
        }

        /// <summary>
        /// Outside a predicate LEFT or RIGHT may always be a function call; inside one, only when
        /// the scan at the start of the typed word expects an operand or comparison value.
        /// </summary>
        private static bool IsAmbiguousFunctionOpening(string text, int caret, SqlFastScanResult scan)
        {
            if (!scan.IsColumnExpressionContext) return true;
            var end = scan.ActiveToken?.Start ?? caret;
            var before = SqlLexicalContextScanner.Scan(text, end);
            return before.PredicateOperandState == SqlPredicateOperandState.Expected || before.PredicateOperandState == SqlPredicateOperandState.ExpectedComparisonValue;
        }

        private static string Quote(string name) => DatabaseObjectCompletionService.QuoteIdentifier(name);
    }

    public sealed class SqlProductivityEdit
    {
        internal SqlProductivityEdit(string original, string replacement, string title, string rejection = null)
        {
            Original = original;
            Replacement = replacement;
            Title = title;
            Rejection = rejection;
        }

        public string Original { get; }

        public string Replacement { get; }

        public string Title { get; }

        public string Rejection { get; }

        /// <summary>
        /// An edit counts only when it was not rejected and actually changes the text.
        /// </summary>
        public bool HasChange => Rejection == null && Original != Replacement;
    }
}
