/*
 * Parses a T-SQL document with ScriptDom and turns the result into a SqlParseSnapshot stamped with
 * the caller's document version. Parse copies ScriptDom's errors into diagnostics, classifies the
 * text as Complete, Invalid or Incomplete, and builds alias and table-source maps. The maps are
 * built one statement at a time by three visitors run in order: one gathers common table
 * expression names, one gathers query specification ranges, and the last records each named table
 * reference with the narrowest range that contains it. Temp tables and CTE references are left out
 * of the maps. Classification adds its own end-of-text checks, so half-typed SQL is reported as
 * incomplete rather than invalid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SytaFen.Core.Scanning;

namespace SytaFen.Core.Parsing;

/// <summary>Deep SQL parser backed by Microsoft ScriptDom.</summary>
public sealed class ScriptDomSqlParser : ISqlDeepParser
{
    public SqlParseSnapshot Parse(string text, long documentVersion, System.Threading.CancellationToken cancellationToken)
    {
        if (text is null)
            throw new ArgumentNullException(nameof(text));
        // Negative versions are rejected, so the -1 used by SqlAliasMap.Empty never comes from a
        // parse.
        if (documentVersion < 0)
            throw new ArgumentOutOfRangeException(nameof(documentVersion));

        // The token is not passed to ScriptDom, so cancellation is only observed before parsing
        // starts and after it returns.
        cancellationToken.ThrowIfCancellationRequested();
        var parser = new TSql160Parser(initialQuotedIdentifiers: true);
        TSqlFragment fragment;
        IList<ParseError> errors;
        using (var reader = new StringReader(text))
            fragment = parser.Parse(reader, out errors);

        cancellationToken.ThrowIfCancellationRequested();
        var diagnostics = new List<SqlParseDiagnostic>(errors.Count);
        foreach (var error in errors)
            diagnostics.Add(new SqlParseDiagnostic(error.Number, error.Offset, error.Line, error.Column, error.Message));

        // A root fragment that is not a TSqlScript, including null, gives empty maps stamped with
        // the same version.
        var sourceMaps = BuildSourceMaps(fragment as TSqlScript, documentVersion);
        return new SqlParseSnapshot(
            documentVersion,
            Classify(text, errors),
            fragment?.GetType().Name,
            diagnostics.AsReadOnly(),
            sourceMaps.Aliases,
            sourceMaps.TableSources);
    }

    /// <summary>Builds the alias and table-source maps statement by statement.</summary>
    private static SourceMaps BuildSourceMaps(TSqlScript? script, long documentVersion)
    {
        if (script is null)
            return new SourceMaps(new SqlAliasMap(documentVersion, Array.Empty<SqlAliasBinding>()), new SqlTableSourceMap(documentVersion, Array.Empty<SqlTableSourceBinding>()));

        var aliases = new List<SqlAliasBinding>();
        var tableSources = new List<SqlTableSourceBinding>();
        foreach (var batch in script.Batches)
        {
            foreach (var statement in batch.Statements)
            {
                // The order matters: CTE names and query ranges must be complete before
                // NamedTableAliasVisitor walks the statement, because it consults both. Each
                // statement gets its own CTE set, so a CTE in one statement does not hide a real
                // table of the same name in another.
                var commonTableExpressions = new CommonTableExpressionNameVisitor();
                statement.Accept(commonTableExpressions);

                var queryScopes = new QueryScopeVisitor();
                statement.Accept(queryScopes);

                // The whole statement's range is the fallback scope when no query specification
                // encloses a table reference.
                var visitor = new NamedTableAliasVisitor(statement.StartOffset, statement.FragmentLength, queryScopes.Scopes, commonTableExpressions.Names, aliases, tableSources);
                statement.Accept(visitor);
            }
        }

        return new SourceMaps(
            new SqlAliasMap(documentVersion, aliases),
            new SqlTableSourceMap(documentVersion, tableSources));
    }

    private sealed class SourceMaps
    {
        internal SourceMaps(SqlAliasMap aliases, SqlTableSourceMap tableSources)
        {
            Aliases = aliases;
            TableSources = tableSources;
        }

        internal SqlAliasMap Aliases { get; }
        internal SqlTableSourceMap TableSources { get; }
    }

    /// <summary>Collects the ranges of query specifications.</summary>
    private sealed class QueryScopeVisitor : TSqlFragmentVisitor
    {
        internal List<QueryScope> Scopes { get; } = new();

        public override void ExplicitVisit(QuerySpecification node)
        {
            Scopes.Add(new QueryScope(node.StartOffset, node.FragmentLength));
            // Calling the base keeps the walk going, so nested subqueries add their own, smaller
            // ranges.
            base.ExplicitVisit(node);
        }
    }

    private sealed class QueryScope
    {
        internal QueryScope(int start, int length)
        {
            Start = start;
            Length = length;
        }

        internal int Start { get; }
        internal int Length { get; }
        /// <summary>
        /// True only when the fragment lies wholly inside the range, e.g. Start 10 and Length 80
        /// contain a fragment at 45 of length 10 because 55 &lt;= 90.
        /// </summary>
        internal bool Contains(TSqlFragment fragment) =>
            fragment.StartOffset >= Start &&
            fragment.StartOffset + fragment.FragmentLength <= Start + Length;
    }

    private sealed class CommonTableExpressionNameVisitor : TSqlFragmentVisitor
    {
        /// <summary>
        /// CTE names are matched case-insensitively, e.g. a CTE named Recent also matches "recent".
        /// </summary>
        internal HashSet<string> Names { get; } = new(StringComparer.OrdinalIgnoreCase);

        public override void ExplicitVisit(CommonTableExpression node)
        {
            if (node.ExpressionName is not null && !string.IsNullOrWhiteSpace(node.ExpressionName.Value))
                Names.Add(node.ExpressionName.Value);
            base.ExplicitVisit(node);
        }
    }

    private sealed class NamedTableAliasVisitor : TSqlFragmentVisitor
    {
        private readonly int scopeStart;
        private readonly int scopeLength;
        private readonly IReadOnlyList<QueryScope> queryScopes;
        private readonly HashSet<string> commonTableExpressions;
        private readonly List<SqlAliasBinding> aliases;
        private readonly List<SqlTableSourceBinding> tableSources;

        internal NamedTableAliasVisitor(
            int scopeStart,
            int scopeLength,
            IReadOnlyList<QueryScope> queryScopes,
            HashSet<string> commonTableExpressions,
            List<SqlAliasBinding> aliases,
            List<SqlTableSourceBinding> tableSources)
        {
            this.scopeStart = scopeStart;
            this.scopeLength = scopeLength;
            this.queryScopes = queryScopes;
            this.commonTableExpressions = commonTableExpressions;
            this.aliases = aliases;
            this.tableSources = tableSources;
        }

        public override void ExplicitVisit(NamedTableReference node)
        {
            var schemaObject = node.SchemaObject;
            var tableName = schemaObject?.BaseIdentifier?.Value;
            var alias = node.Alias?.Value;
            // Only a bare, unqualified name can refer to a CTE, so "dbo.Orders" is still recorded
            // even when a CTE named Orders exists.
            bool isCommonTableExpression = schemaObject is not null &&
                schemaObject.ServerIdentifier is null &&
                schemaObject.DatabaseIdentifier is null &&
                schemaObject.SchemaIdentifier is null &&
                commonTableExpressions.Contains(tableName ?? string.Empty);
            // Blank names, names starting with "#" (such as #work or ##shared) and CTE references
            // are left out of both maps.
            if (!string.IsNullOrWhiteSpace(tableName) &&
                !tableName!.StartsWith("#", StringComparison.Ordinal) &&
                !isCommonTableExpression)
            {
                int start = scopeStart;
                int length = scopeLength;
                // Picks the smallest enclosing query range. Example: statement 0..100, an outer
                // query at 10 with length 80 and a subquery at 40 with length 20; a table at
                // offset 45 ends up with scope 40/20.
                foreach (var scope in queryScopes)
                {
                    if (scope.Contains(node) && scope.Length < length)
                    {
                        start = scope.Start;
                        length = scope.Length;
                    }
                }

                // Every kept reference becomes a table source, with a null alias when none was
                // written.
                tableSources.Add(new SqlTableSourceBinding(alias, schemaObject!.ServerIdentifier?.Value, schemaObject.DatabaseIdentifier?.Value, schemaObject.SchemaIdentifier?.Value, tableName, start, length));
                // Only aliased references go into the alias map, with the same scope as their
                // table source.
                if (!string.IsNullOrWhiteSpace(alias))
                    aliases.Add(new SqlAliasBinding(alias!, schemaObject.ServerIdentifier?.Value, schemaObject.DatabaseIdentifier?.Value, schemaObject.SchemaIdentifier?.Value, tableName!, start, length));
            }

            // Continues the walk into the node's children.
            base.ExplicitVisit(node);
        }
    }

    private static SqlParseState Classify(string text, IList<ParseError> errors)
    {
        // The incomplete check runs before the error count, so "SELECT * FROM t WHERE (" is
        // reported Incomplete even though ScriptDom reports errors for it.
        if (LooksIncomplete(text))
            return SqlParseState.Incomplete;

        return errors.Count == 0 ? SqlParseState.Complete : SqlParseState.Invalid;
    }

    private static bool LooksIncomplete(string text)
    {
        string trimmed = text.TrimEnd();
        // Empty or whitespace-only text is never incomplete; it is then Complete or Invalid by the
        // error count alone.
        if (trimmed.Length == 0)
            return false;

        SqlFastScanResult scan = SqlLexicalContextScanner.Scan(text, text.Length);
        // Because && binds tighter than ||, this is true when the scan ends in any state other
        // than code or a line comment (for example inside a string or block comment), or when a
        // parenthesis is still open.
        if (scan.LexicalState != SqlLexicalState.Code && scan.LexicalState != SqlLexicalState.LineComment ||
            HasUnclosedParenthesis(text))
        {
            return true;
        }

        char last = trimmed[trimmed.Length - 1];
        // A trailing separator such as "SELECT a," or "dbo." means more text is still expected.
        if (last == '.' || last == ',' || last == '(')
            return true;

        return IsSingleKeywordPrefix(scan, trimmed);
    }

    /// <summary>A lone initial grammar token remains incomplete even though ScriptDom reports it as invalid.</summary>
    private static bool IsSingleKeywordPrefix(SqlFastScanResult scan, string trimmed)
    {
        // Requires one token at offset 0 that spans the whole trimmed text and has at least two
        // characters.
        if (scan.ActiveToken is not { Start: 0 } token || token.Length != trimmed.Length || trimmed.Length < 2)
            return false;

        foreach (string keyword in new[] { "SELECT", "FROM", "WITH", "INSERT", "UPDATE", "EXECUTE", "DELETE" })
        {
            // Only a strict prefix counts: "SEL" and "fr" match, while a complete "SELECT" fails
            // the length test and "S" is already rejected above.
            if (trimmed.Length < keyword.Length &&
                keyword.StartsWith(trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Counts open parentheses while skipping comments, string literals and bracketed or
    /// double-quoted identifiers, so a parenthesis inside those never counts. Example: "f(a, ')')"
    /// ends at depth 0 because the ')' inside the string is ignored.
    /// </summary>
    private static bool HasUnclosedParenthesis(string text)
    {
        int depth = 0;
        SqlLexicalState state = SqlLexicalState.Code;
        int blockDepth = 0;

        for (int index = 0; index < text.Length; index++)
        {
            char current = text[index];
            // A '\0' stands in for the character after the end, so two-character checks never read
            // past the text.
            char next = index + 1 < text.Length ? text[index + 1] : '\0';

            if (state == SqlLexicalState.Code)
            {
                if (current == '-' && next == '-')
                {
                    state = SqlLexicalState.LineComment;
                    // Skips the second character of the two-character opener.
                    index++;
                }
                else if (current == '/' && next == '*')
                {
                    state = SqlLexicalState.BlockComment;
                    blockDepth = 1;
                    index++;
                }
                else if (current == '\'')
                {
                    state = SqlLexicalState.StringLiteral;
                }
                else if (current == '[')
                {
                    state = SqlLexicalState.BracketedIdentifier;
                }
                else if (current == '"')
                {
                    state = SqlLexicalState.QuotedIdentifier;
                }
                else if (current == '(')
                {
                    depth++;
                }
                else if (current == ')' && depth > 0)
                {
                    depth--;
                }
            }
            else if (state == SqlLexicalState.LineComment)
            {
                if (current == '\r' || current == '\n')
                    state = SqlLexicalState.Code;
            }
            else if (state == SqlLexicalState.BlockComment)
            {
                if (current == '/' && next == '*')
                {
                    blockDepth++;
                    index++;
                }
                else if (current == '*' && next == '/')
                {
                    blockDepth--;
                    index++;
                    if (blockDepth == 0)
                        state = SqlLexicalState.Code;
                }
            }
            else if (state == SqlLexicalState.StringLiteral)
            {
                // A doubled quote is an escaped quote inside the literal, as in 'it''s', and does
                // not end the literal.
                if (current == '\'' && next == '\'')
                    index++;
                else if (current == '\'')
                    state = SqlLexicalState.Code;
            }
            else if (state == SqlLexicalState.BracketedIdentifier)
            {
                if (current == ']' && next == ']')
                    index++;
                else if (current == ']')
                    state = SqlLexicalState.Code;
            }
            else if (state == SqlLexicalState.QuotedIdentifier)
            {
                if (current == '"' && next == '"')
                    index++;
                else if (current == '"')
                    state = SqlLexicalState.Code;
            }
        }

        // Any open parenthesis left at the end of the text, even inside an otherwise finished
        // statement, makes the text incomplete.
        return depth > 0;
    }
}
