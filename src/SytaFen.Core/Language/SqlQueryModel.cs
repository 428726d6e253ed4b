/*
 * Builds a semantic model of a T-SQL script around a caret position, for completion. Create parses
 * the text with ScriptDom and replays table definitions that come before the caret. It then finds
 * the innermost statement and query containing the caret and resolves their FROM sources and
 * SELECT output columns. If the text does not parse cleanly, a placeholder chosen from the lexical
 * context is spliced in at the caret so the parser can still build a usable tree. Names are looked
 * up first among CTEs, then local definitions, then the metadata snapshot's tables and
 * table-valued functions, with recursion capped at depth 16.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Threading;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SytaFen.Core.Metadata;
namespace SytaFen.Core.Language;

/// <summary>
/// Instances are built only through Create; all state is filled during that call and is only read
/// afterwards.
/// </summary>
public sealed class SqlQueryModel
{
    public IReadOnlyList<SqlRowsetSymbol> Sources { get; private set; } = [];
    public IReadOnlyList<SqlColumnSymbol> Projection { get; private set; } = [];
    public IReadOnlyList<ParseError> Errors { get; private set; } = [];
    private readonly MetadataSnapshot metadata;
    private readonly CancellationToken cancellation;
    /// <summary>
    /// Maps temp table, SELECT INTO and table variable names to their current column lists. These
    /// are replayed in source order from CREATE, ALTER and DROP statements that appear before the
    /// caret.
    /// </summary>
    private readonly Dictionary<string, SqlColumnSymbol[]> local = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds only the CTEs of the innermost WITH statement containing the caret that start at or
    /// before the caret.
    /// </summary>
    private readonly Dictionary<string, CommonTableExpression> ctes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names of CTEs whose output is being computed right now; a name already present means the CTE
    /// refers to itself.
    /// </summary>
    private readonly HashSet<string> visiting = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids of metadata objects that resolved but had no columns in the snapshot; they are exposed
    /// through RequiredObjectIds.
    /// </summary>
    private readonly HashSet<int> requiredObjects = [];
    private SqlQueryModel(MetadataSnapshot metadata, CancellationToken cancellation) { this.metadata = metadata; this.cancellation = cancellation; }
    /// <summary>
    /// Temp tables, table variables and CTEs, merged case-insensitively so a CTE shadowing a temp
    /// table is listed once.
    /// </summary>
    public IReadOnlyList<string> LocalNames => local.Keys.Concat(ctes.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    public IReadOnlyList<int> RequiredObjectIds => requiredObjects.ToArray();
    public bool HasLocalSources => Sources.Any(source => source.IsLocal);
    public TSqlFragment? Fragment { get; private set; }
    public TSqlStatement? Statement { get; private set; }
    /// <summary>
    /// Text longer than this yields an empty model without parsing.
    /// </summary>
    public const int MaximumTextLength = 500000;
    /// <summary>
    /// The caret may equal text.Length, meaning the end of the text.
    /// </summary>
    public static SqlQueryModel Create(string text, int caret, MetadataSnapshot? metadata = null, bool recover = true, CancellationToken cancellation = default)
    {
        if (text is null) throw new ArgumentNullException(nameof(text));
        if (caret is < 0 || caret > text.Length) throw new ArgumentOutOfRangeException(nameof(caret));
        var result = new SqlQueryModel(metadata, cancellation);
        if (text.Length > MaximumTextLength) return result;
        cancellation.ThrowIfCancellationRequested();
        if (recover)
        {
            // Parses the unmodified text first; a clean parse is returned as is, and only a text
            // with errors goes on to the placeholder patching below.
            var strict = Create(text, caret, metadata, recover: false, cancellation);
            if (strict.Errors.Count == 0) return strict;
        }
        var analysisText = text;
        if (recover)
        {
            var lexical = Scanning.SqlLexicalContextScanner.Scan(text, caret);
            if (lexical.IsCompletionAllowed)
            {
                // After "alias." with nothing typed, a value name turns "a." into
                // "a.__sytafen_value", which parses as a column reference.
                var marker = lexical.IsAfterAliasDot && lexical.Prefix.Length is 0 ? "__sytafen_value" : "";
                // In a predicate operand position " IS NULL" is appended. For example "WHERE "
                // becomes "WHERE __sytafen_value IS NULL", "WHERE a." becomes "WHERE
                // a.__sytafen_value IS NULL", and a typed prefix "WHERE co" becomes "WHERE co IS
                // NULL".
                if (lexical is { IsColumnExpressionContext: true } && (lexical.IsAfterAliasDot || lexical.PredicateOperandState is Scanning.SqlPredicateOperandState.Expected or Scanning.SqlPredicateOperandState.Prefix))
                    marker += (lexical.Prefix.Length is 0 && marker.Length is 0 ? "__sytafen_value" : "") + " IS NULL";
                else if (lexical.Prefix.Length is 0 && (lexical.StatementContext is Scanning.SqlStatementContext.SelectList or Scanning.SqlStatementContext.OrderByExpression
                    || string.Equals(lexical.PreviousToken?.Text, "BY", StringComparison.OrdinalIgnoreCase)))
                    marker = "__sytafen_value";
                else if (lexical.StatementContext is Scanning.SqlStatementContext.TableSource && lexical.Prefix.Length is 0) marker = "__sytafen_rowset";
                // An empty marker leaves the text unchanged.
                analysisText = text.Insert(caret, marker);
                // For ORDER BY with a partly typed word, the word itself is replaced. For example
                // "ORDER BY na" becomes "ORDER BY __sytafen_value". This works on the original
                // text, so the empty insert above has no effect here.
                if (marker.Length is 0 && SqlLanguageCompletionService.IsOrderBy(text, caret) && lexical.ActiveToken is { } order) analysisText = text.Remove(order.Start, caret - order.Start).Insert(order.Start, "__sytafen_value");
            }
        }
        using (var reader = new StringReader(analysisText))
        {
            // The parser is created with quoted identifiers on; Errors keeps its messages even
            // when a fragment is still returned.
            result.Fragment = new TSql160Parser(true).Parse(reader, out var errors);
            result.Errors = errors.ToArray();
        }
        var visitor = new ModelVisitor();
        result.Fragment?.Accept(visitor);
        var script = result.Fragment as TSqlScript;
        // Start offset of the last batch beginning at or before the caret, or 0 without batches.
        // Table variables are only counted from this batch, since they do not outlive their batch.
        var caretBatch = script?.Batches.LastOrDefault(batch => batch.StartOffset <= caret)?.StartOffset ?? 0;
        var modules = visitor.Statements.Where(node => node is ProcedureStatementBody or FunctionStatementBody or TriggerStatementBody).ToArray();
        foreach (var node in visitor.Definitions.OrderBy(node => node.StartOffset))
        {
            // Definitions are sorted by offset, so the first one at or after the caret ends the
            // replay.
            if (node.StartOffset >= caret) break;
            // Skips definitions inside a procedure, function or trigger body that does not contain
            // the caret. That way a temp table created inside a procedure does not leak into the
            // rest of the script.
            if (modules.Any(module => Contains(module, node.StartOffset) && !Contains(module, caret))) continue;
            cancellation.ThrowIfCancellationRequested();
            if (node is CreateTableStatement create) result.local[LocalName(create.SchemaObjectName)] = Columns(create.Definition).ToArray();
            else if (node is DeclareTableVariableStatement variable && node.StartOffset >= caretBatch) result.local[variable.Body.VariableName.Value] = Columns(variable.Body.Definition).ToArray();
            else if (node is SelectStatement { Into: {} target }) result.local[LocalName(target)] = result.Output(((SelectStatement)node).QueryExpression, 0);
            else if (node is AlterTableAddTableElementStatement add && result.local.TryGetValue(LocalName(add.SchemaObjectName), out var added)) result.local[LocalName(add.SchemaObjectName)] = added.Concat(Columns(add.Definition)).ToArray();
            else if (node is AlterTableDropTableElementStatement remove && result.local.TryGetValue(LocalName(remove.SchemaObjectName), out var removed)) result.local[LocalName(remove.SchemaObjectName)] = removed.Where(column => !remove.AlterTableDropTableElements.Any(element => element.TableElementType is TableElementType.Column && element.Name.Value.Equals(column.Name, StringComparison.OrdinalIgnoreCase))).ToArray();
            else if (node is AlterTableAlterColumnStatement change && change.DataType is not null && result.local.TryGetValue(LocalName(change.SchemaObjectName), out var changed)) result.local[LocalName(change.SchemaObjectName)] = changed.Select(column => column.Name.Equals(change.ColumnIdentifier.Value, StringComparison.OrdinalIgnoreCase) ? new SqlColumnSymbol(column.Name, TypeName(change.DataType), change.AlterTableAlterColumnOption is not AlterTableAlterColumnOption.NotNull && (change.AlterTableAlterColumnOption is AlterTableAlterColumnOption.Null || column.Nullable), column.Identity, column.Computed, column.HasDefault) : column).ToArray();
            else if (node is DropTableStatement drop) foreach (var name in drop.Objects) result.local.Remove(LocalName(name));
        }
        // The shortest statement containing the caret is the innermost one, such as a SELECT
        // inside a procedure body.
        result.Statement = visitor.Statements.Where(node => Contains(node, caret)).OrderBy(node => node.FragmentLength).FirstOrDefault();
        var cte = visitor.CteStatements.Where(node => node.WithCtesAndXmlNamespaces is not null && Contains(node, caret)).OrderBy(node => node.FragmentLength).FirstOrDefault();
        // CTEs declared after the caret are left out, so only those visible at the caret resolve.
        if (cte?.WithCtesAndXmlNamespaces is not null) foreach (var item in cte.WithCtesAndXmlNamespaces.CommonTableExpressions) if (item.StartOffset <= caret) result.ctes[SqlLanguageTokens.QualifiedName(item.ExpressionName.Value)] = item;
        // Falls back to the statement's own query when no query specification span holds the
        // caret, provided that query is a plain specification.
        var query = visitor.Queries.Where(node => Contains(node, caret)).OrderBy(node => node.FragmentLength).FirstOrDefault()
            ?? (result.Statement as SelectStatement)?.QueryExpression as QuerySpecification;
        if (query is not null)
        {
            result.Sources = result.ResolveFrom(query.FromClause, 0).ToArray();
            result.Projection = result.Output(query, 0);
        }
        else if (result.Statement is UpdateStatement { UpdateSpecification: { } update })
            result.Sources = result.ResolveFrom(update.FromClause, 0).Concat(result.ResolveTable(update.Target, 0)).GroupBy(item => item.Qualifier, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToArray();
        else if (result.Statement is DeleteStatement { DeleteSpecification: { } delete })
            result.Sources = result.ResolveFrom(delete.FromClause, 0).Concat(result.ResolveTable(delete.Target, 0)).ToArray();
        return result;
    }
    /// <summary>
    /// Resolves a one- or two-part name with no alias, starting at depth 0.
    /// </summary>
    public SqlRowsetSymbol? Resolve(string name) => ResolveName(name, "", 0);
    private SqlRowsetSymbol? ResolveName(string name, string alias, int depth)
    {
        cancellation.ThrowIfCancellationRequested();
        // Depth beyond 16 stops resolution, bounding nested derived tables and CTE chains.
        if (depth > 16 || string.IsNullOrEmpty(name)) return null;
        var parts = SqlLanguageTokens.NameParts(name);
        // Three- and four-part names are not resolved.
        if (parts.Length is 0 or > 2) return null;
        name = SqlLanguageTokens.QualifiedName(parts);
        if (ctes.TryGetValue(name, out var cte))
        {
            // A CTE that refers to itself while its output is being built resolves to a
            // column-less symbol, which ends the recursion.
            if (!visiting.Add(name)) return new SqlRowsetSymbol(name, alias, [], true);
            var output = Output(cte.QueryExpression, depth + 1);
            visiting.Remove(name);
            // An explicit CTE column list such as "c(x, y)" renames the output columns by
            // position.
            return new SqlRowsetSymbol(name, alias, Rename(output, cte.Columns.Select(item => item.Value)), true);
        }
        if (local.TryGetValue(name, out var columns)) return new SqlRowsetSymbol(name, alias, columns, true);
        // Without a usable snapshot, or when its Objects section failed to load, names other than
        // CTEs and local tables resolve to nothing.
        if (metadata == null || metadata.State is MetadataLoadState.Unavailable || metadata.UnavailableSections.Any(section => section.Equals(nameof(MetadataSnapshot.Objects), StringComparison.OrdinalIgnoreCase)))
            return null;
        var schemaName = parts.Length == 2 ? parts[0] : "";
        // The lookup uses "dbo" as the default schema for unqualified names; only the resolved
        // object is used.
        _ = new Completion.CompletionSourceObjectResolver(metadata).TryResolve("", "", schemaName, parts.Last(), "dbo", out var table, out _);
        if (table == null)
        {
            var functions = metadata.Objects.Where(item => item.Kind == MetadataObjectKind.TableValuedFunction && !item.IsSystemObject && item.Name.Equals(parts.Last(), StringComparison.OrdinalIgnoreCase)
                && (schemaName.Length == 0 || metadata.Schemas.Any(schema => schema.Id == item.SchemaId && schema.Name.Equals(schemaName, StringComparison.OrdinalIgnoreCase)))).ToArray();
            // Table-valued functions are used only when exactly one matches, so the same name in
            // two schemas with no schema given resolves to nothing.
            if (functions.Length == 1) table = functions[0];
        }
        if (table == null) return null;
        var resolvedColumns = metadata.Columns.Where(column => column.ObjectId == table.Id).OrderBy(column => column.Ordinal)
            .Select(column => new SqlColumnSymbol(column.Name, FormatMetadataType(column.TypeName, column.MaximumLength, column.Precision, column.Scale), column.IsNullable, column.IsIdentity, column.IsComputed, column.HasDefault)).ToArray();
        // An object with no columns in the snapshot is recorded so its columns can be requested
        // separately.
        if (resolvedColumns.Length is 0) requiredObjects.Add(table.Id);
        var schema = metadata.Schemas.FirstOrDefault(item => item.Id == table.SchemaId);
        // The returned name is schema-qualified from metadata when the schema is known; otherwise
        // it is the normalized input name.
        return new SqlRowsetSymbol(schema is null ? name : SqlLanguageTokens.QualifiedName(schema.Name, table.Name), alias, resolvedColumns, table.Kind == MetadataObjectKind.TableValuedFunction, table.Id);
    }
    private IEnumerable<SqlRowsetSymbol> ResolveFrom(FromClause? from, int depth) => from?.TableReferences.SelectMany(table => ResolveTable(table, depth)) ?? Enumerable.Empty<SqlRowsetSymbol>();
    /// <summary>
    /// Flattens joins into their leaf rowsets in left-to-right order. Reference kinds not handled
    /// here yield nothing.
    /// </summary>
    private IEnumerable<SqlRowsetSymbol> ResolveTable(TableReference? table, int depth)
    {
        if (table is null || depth > 16) yield break;
        if (table is JoinTableReference join) foreach (var item in ResolveTable(join.FirstTableReference, depth + 1).Concat(ResolveTable(join.SecondTableReference, depth + 1))) yield return item;
        else if (table is JoinParenthesisTableReference wrapped) foreach (var item in ResolveTable(wrapped.Join, depth + 1)) yield return item;
        else if (table is NamedTableReference named) { var source = ResolveName(LocalName(named.SchemaObject), named.Alias?.Value ?? "", depth + 1); if (source != null) yield return source; }
        else if (table is VariableTableReference variable) { var source = ResolveName(variable.Variable.Name, variable.Alias?.Value ?? "", depth + 1); if (source != null) yield return source; }
        else if (table is QueryDerivedTable derived) yield return new SqlRowsetSymbol(derived.Alias?.Value ?? "", derived.Alias?.Value ?? "", Rename(Output(derived.QueryExpression, depth + 1), derived.Columns.Select(column => column.Value)), true);
        else if (table is SchemaObjectFunctionTableReference function) { var source = ResolveName(LocalName(function.SchemaObject), function.Alias?.Value ?? "", depth + 1); if (source != null) yield return source; }
    }
    /// <summary>
    /// Computes a query's output columns. Set operations such as UNION take their columns from the
    /// first branch only, and any query kind other than a specification yields no columns.
    /// </summary>
    private SqlColumnSymbol[] Output(QueryExpression expression, int depth)
    {
        if (depth > 16) return [];
        if (expression is QueryParenthesisExpression parenthesized) return Output(parenthesized.QueryExpression, depth + 1);
        if (expression is BinaryQueryExpression binary) return Output(binary.FirstQueryExpression, depth + 1);
        if (expression is not QuerySpecification query) return [];
        var sources = ResolveFrom(query.FromClause, depth + 1).ToArray();
        var columns = new List<SqlColumnSymbol>();
        foreach (var element in query.SelectElements)
        {
            if (element is SelectStarExpression star)
            {
                var qualifier = star.Qualifier?.Identifiers.LastOrDefault()?.Value;
                // An unqualified star takes every source's columns; "a.*" takes only sources whose
                // Qualifier is "a".
                foreach (var source in sources.Where(source => qualifier == null || source.Qualifier.Equals(qualifier, StringComparison.OrdinalIgnoreCase))) columns.AddRange(source.Columns);
            }
            else if (element is SelectScalarExpression scalar)
            {
                var expressionColumn = scalar.Expression as ColumnReferenceExpression;
                // The column name is the alias if given, otherwise the last part of a bare column
                // reference; an unaliased expression has no name and is skipped.
                var id = scalar.ColumnName?.Value ?? expressionColumn?.MultiPartIdentifier?.Identifiers.LastOrDefault()?.Value;
                // Placeholder columns spliced in by Create are kept out of the output.
                if (!string.IsNullOrEmpty(id) && !id.StartsWith("__sytafen_", StringComparison.Ordinal))
                {
                    var identifiers = expressionColumn?.MultiPartIdentifier?.Identifiers;
                    // For "a.b.c" the source must have Qualifier "b"; a one-part name searches
                    // every source.
                    SqlColumnSymbol[] matches = identifiers is null ? [] : [.. sources.Where(source => identifiers.Count is 1 || source.Qualifier.Equals(identifiers[identifiers.Count - 2].Value, StringComparison.OrdinalIgnoreCase)).SelectMany(source => source.Columns)
                        .Where(column => column.Name.Equals(identifiers.Last().Value, StringComparison.OrdinalIgnoreCase))];
                    // The type is taken from the source column only when exactly one column
                    // matches; otherwise it is inferred from the expression.
                    string type = matches.Length is 1 ? matches[0].Type : ExpressionType(scalar.Expression);
                    columns.Add(new SqlColumnSymbol(id, type, true));
                }
            }
        }
        // Names that occur more than once are dropped entirely, case-insensitively. For example, a
        // join of two tables that both have "id" yields no "id" column from "SELECT *".
        return [.. columns.GroupBy(column => column.Name, StringComparer.OrdinalIgnoreCase).Where(group => group.Count() == 1).Select(group => group.Single())];
    }
    /// <summary>
    /// Infers a type from the expression's syntax alone. Function return types come from
    /// SqlFunctionCatalog, and anything else is "unknown".
    /// </summary>
    private static string ExpressionType(ScalarExpression expression) => expression switch
    {
        IntegerLiteral => "int",
        StringLiteral => "nvarchar",
        CastCall e => TypeName(e.DataType), ConvertCall e => TypeName(e.DataType),
        FunctionCall e => Completion.SqlFunctionCatalog.Find(e.FunctionName.Value)?.ReturnType ?? "unknown",
        _ => "unknown"
    };
    /// <summary>
    /// A column is nullable unless it has an explicit NOT NULL constraint; a column without a data
    /// type is typed "computed".
    /// </summary>
    private static IEnumerable<SqlColumnSymbol> Columns(TableDefinition definition) => definition.ColumnDefinitions.Select(column => new SqlColumnSymbol(column.ColumnIdentifier.Value, column.DataType is null ? "computed" : TypeName(column.DataType), !column.Constraints.OfType<NullableConstraintDefinition>().Any(constraint => !constraint.Nullable), column.IdentityOptions is not null, column.ComputedColumnExpression is not null, column.DefaultConstraint is not null));
    public static string TypeName(DataTypeReference? type)
    {
        if (type is null) return "unknown";
        // The data type is rendered as T-SQL text by the script generator, so parameters like
        // "(10,2)" are kept.
        new Sql160ScriptGenerator().GenerateScript(type, out var value);
        return value.Trim();
    }
    /// <summary>
    /// Rebuilds a declared type from catalog fields; the switch compares the lowercased name, but
    /// the name keeps its original case in the result.
    /// </summary>
    public static string FormatMetadataType(string? name, int length, byte precision, byte scale)
        => (name ?? "").ToLowerInvariant() switch
        {
            "varchar" or "char" or "binary" or "varbinary" => name + "(" + (length == -1 ? "max" : length.ToString(CultureInfo.InvariantCulture)) + ")",
            "nvarchar" or "nchar" => name + "(" + (length == -1 ? "max" : (length / 2).ToString(CultureInfo.InvariantCulture)) + ")",
            "decimal" or "numeric" => name + "(" + precision + "," + scale + ")",
            "datetime2" or "time" or "datetimeoffset" => name + "(" + scale + ")",
            _ => name
        };
    /// <summary>
    /// Each name takes the type of the column at the same position, or "unknown" past the end.
    /// Columns beyond the name list are dropped and every renamed column is nullable.
    /// </summary>
    private static IEnumerable<SqlColumnSymbol> Rename(SqlColumnSymbol[] columns, IEnumerable<string> names)
    {
        var values = names.ToArray();
        return values.Length is 0 ? columns : values.Select((name, index) => new SqlColumnSymbol(name, index < columns.Length ? columns[index].Type : "unknown", true));
    }
    internal static string LocalName(SchemaObjectName? name) => name is null ? "" : SqlLanguageTokens.QualifiedName(name.Identifiers.Select(identifier => identifier.Value));
    /// <summary>
    /// The end is inclusive. For start 10 and length 5, positions 10 through 15 match, so a caret
    /// just after the last character still counts as inside.
    /// </summary>
    internal static bool Contains(TSqlFragment fragment, int position) => fragment.StartOffset <= position && !(fragment.StartOffset + fragment.FragmentLength < position);
    /// <summary>
    /// Collects statements, query specifications, WITH-bearing statements and table-shaping
    /// definitions in one pass over the parsed tree.
    /// </summary>
    private sealed class ModelVisitor : TSqlFragmentVisitor
    {
        public List<TSqlStatement> Statements { get; } = [];
        public List<TSqlFragment> Definitions { get; } = [];
        public List<QuerySpecification> Queries { get; } = [];
        public List<StatementWithCtesAndXmlNamespaces> CteStatements { get; } = [];
        public override void Visit(TSqlStatement node) => Statements.Add(node);
        public override void Visit(QuerySpecification node) => Queries.Add(node);
        public override void Visit(StatementWithCtesAndXmlNamespaces node) { CteStatements.Add(node); base.Visit(node); }
        public override void Visit(CreateTableStatement node) { Definitions.Add(node); base.Visit(node); }
        public override void Visit(DeclareTableVariableStatement node) { Definitions.Add(node); base.Visit(node); }
        public override void Visit(AlterTableAddTableElementStatement node) { Definitions.Add(node); base.Visit(node); }
        public override void Visit(AlterTableDropTableElementStatement node) { Definitions.Add(node); base.Visit(node); }
        public override void Visit(AlterTableAlterColumnStatement node) { Definitions.Add(node); base.Visit(node); }
        public override void Visit(DropTableStatement node) { Definitions.Add(node); base.Visit(node); }
        /// <summary>
        /// Only SELECT ... INTO counts as a definition; other SELECTs are collected through the
        /// statement and query lists.
        /// </summary>
        public override void Visit(SelectStatement node) { if (node.Into != null) Definitions.Add(node); base.Visit(node); }
    }
}
