/*
 * Builds SQL text for editor commands: column lists and INSERT/UPDATE skeletons from a rowset
 * symbol, plus alias renaming and schema qualification applied to a whole script. The two script
 * commands parse the text through SqlQueryModel, walk the fragment tree with EditVisitor to gather
 * scopes, aliases, qualifiers and table references, then turn matches into offset, length and
 * replacement triples. Apply merges those triples into a new string, while Reject returns the text
 * unchanged with a localized reason, so a failed check leaves the script untouched rather than
 * partly edited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SytaFen.Core.Completion;
using SytaFen.Core.Metadata;

namespace SytaFen.Core.Language
{
    public static class SqlProductivityEdits
    {
        /// <summary>
        /// Output keeps the source's column order, not the order of selected, and names match
        /// case-insensitively. A null selection yields an empty string.
        /// </summary>
        public static string ColumnList(SqlRowsetSymbol source, IEnumerable<string> selected, bool qualify = true)
        {
            if (source == null) throw new ArgumentNullException("source");
            var set = new HashSet<string>(selected ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            return string.Join(",\r\n", source.Columns.Where((SqlColumnSymbol column) => set.Contains(column.Name)).Select((SqlColumnSymbol column) => (qualify ? Quote(source.Qualifier) + "." : "") + Quote(column.Name)));
        }

        /// <summary>
        /// A null selected means every writable column, while an empty one matches nothing. Either
        /// an empty selection or a rowset with no writable columns returns an empty string.
        /// </summary>
        public static string DmlTemplate(SqlRowsetSymbol source, bool update, IEnumerable<string> selected = null)
        {
            if (source == null) throw new ArgumentNullException("source");
            var wanted = selected == null ? null : new HashSet<string>(selected, StringComparer.OrdinalIgnoreCase);
            var columns = source.Columns.Where((SqlColumnSymbol column) => column.Writable && (wanted == null || wanted.Contains(column.Name))).ToArray();
            if (columns.Length == 0) return "";
            var qualified = SqlLanguageTokens.QualifiedName(SqlLanguageTokens.NameParts(source.Name));
            // The WHERE 1 = 0 predicate makes the generated UPDATE a no-op until the user replaces
            // it, so running the template unedited changes no rows.
            if (update)
                return "UPDATE " + qualified + "\r\n" +
                    "SET " + string.Join(",\r\n    ", columns.Select((SqlColumnSymbol column) => Quote(column.Name) + " = NULL /* TODO: value */")) + "\r\n" +
                    "WHERE 1 = 0; -- TODO: Replace with the intended predicate. No rows are changed as written.";
            return "INSERT INTO " + qualified + "\r\n(\r\n    " + string.Join(",\r\n    ", columns.Select((SqlColumnSymbol column) => Quote(column.Name))) + "\r\n)\r\n" +
                "VALUES\r\n(\r\n    " + string.Join(",\r\n    ", columns.Select((SqlColumnSymbol column) => "NULL /* TODO: " + column.Name.Replace("*/", "") + " (" + column.Type.Replace("*/", "") + ") */")) + "\r\n);";
        }

        /// <summary>
        /// The rename is refused, returning the text unchanged, for an invalid new name, a parse
        /// error, no enclosing query, no alias or qualifier under the caret, or an alias that is
        /// missing, duplicated or clashing in that query.
        /// </summary>
        public static SqlProductivityEdit RenameAlias(string text, int caret, string newName)
        {
            // The new name must be a letter or underscore followed by letters, digits or
            // underscores. A null or empty name therefore fails.
            if (!Regex.IsMatch(newName ?? "", "^[A-Za-z_][A-Za-z0-9_]*$")) return Reject(text, "SytaFen: Rename Alias", Localization.UiText.Get("Workspace.AliasRequired"));
            var model = SqlQueryModel.Create(text, caret, null);
            if (model.Errors.Count > 0) return Reject(text, "SytaFen: Rename Alias", Localization.UiText.Get("Workspace.RenameSyntax"));
            var visitor = new EditVisitor();
            model.Fragment?.Accept(visitor);
            // The scope is the shortest query specification containing the caret, so a caret
            // inside a subquery picks the subquery rather than the outer SELECT.
            var scope = visitor.Queries.Where(query => SqlQueryModel.Contains(query, caret))
                .OrderBy(query => query.FragmentLength).FirstOrDefault();
            if (scope == null) return Reject(text, "SytaFen: Rename Alias", Localization.UiText.Get("Workspace.AliasSelect"));
            // Both ends of the span are inclusive, so a caret just after o in o.Id still selects
            // o.
            var selected = visitor.Aliases.Concat(visitor.Qualifiers).FirstOrDefault(identifier => identifier.StartOffset <= caret && identifier.StartOffset + identifier.FragmentLength >= caret);
            if (selected == null) return Reject(text, "SytaFen: Rename Alias", Localization.UiText.Get("Workspace.AliasCaret"));
            var scopedAliases = visitor.Aliases.Where(identifier => Nearest(visitor.Queries, identifier) == scope).ToArray();
            // Exactly one alias declared directly in the scope must carry the selected name, and
            // none may already use the new name; both checks are case-insensitive.
            if (scopedAliases.Count(identifier => identifier.Value.Equals(selected.Value, StringComparison.OrdinalIgnoreCase)) != 1 ||
                scopedAliases.Any(identifier => identifier.Value.Equals(newName, StringComparison.OrdinalIgnoreCase)))
                return Reject(text, "SytaFen: Rename Alias", Localization.UiText.Get("Workspace.AliasAmbiguous"));
            var edits = new List<Tuple<int, int, string>>();
            // A same-named occurrence inside the scope is renamed if it belongs to the scope
            // itself. It is also renamed if no nested query containing it declares its own alias
            // of that name, because such a nested alias shadows the outer one.
            foreach (var identifier in visitor.Aliases.Concat(visitor.Qualifiers))
                if (identifier.Value.Equals(selected.Value, StringComparison.OrdinalIgnoreCase) && SqlQueryModel.Contains(scope, identifier.StartOffset) &&
                    (Nearest(visitor.Queries, identifier) == scope || !visitor.Queries.Any(nested => nested != scope && ContainsScope(scope, nested) &&
                    SqlQueryModel.Contains(nested, identifier.StartOffset) &&
                    visitor.Aliases.Any(alias => Nearest(visitor.Queries, alias) == nested && alias.Value.Equals(selected.Value, StringComparison.OrdinalIgnoreCase)))))
                    edits.Add(Tuple.Create(identifier.StartOffset, identifier.FragmentLength, Quote(newName)));
            return Apply(text, "SytaFen: Rename Alias", edits);
        }

        /// <summary>
        /// Each one-part table or view name is rewritten as schema.name, resolved with dbo as the
        /// default schema. Temp tables, CTE names and tables created in the script are skipped. A
        /// single ambiguous or unresolvable name rejects the whole command.
        /// </summary>
        public static SqlProductivityEdit QualifyObjects(string text, MetadataSnapshot metadata)
        {
            if (metadata == null || metadata.State == MetadataLoadState.Unavailable) return Reject(text, "SytaFen: Qualify Object Names", Localization.UiText.Get("Workspace.MetadataRequired"));
            var model = SqlQueryModel.Create(text, text.Length, metadata);
            if (model.Errors.Count > 0) return Reject(text, "SytaFen: Qualify Object Names", Localization.UiText.Get("Workspace.QualifySyntax"));
            var visitor = new EditVisitor();
            model.Fragment?.Accept(visitor);
            var resolver = new CompletionSourceObjectResolver(metadata);
            var edits = new List<Tuple<int, int, string>>();
            foreach (var table in visitor.Tables)
            {
                if (table.SchemaObject.Identifiers.Count != 1) continue;
                var name = table.SchemaObject.BaseIdentifier.Value;
                if (name.StartsWith("#") || visitor.CteNames.Contains(name) || visitor.CreatedNames.Contains(name)) continue;
                // The count covers tables and views in every schema. If two schemas each hold
                // Orders, the count is 2 and the command is refused instead of guessing.
                if (metadata.Objects.Count(item => (item.Kind == MetadataObjectKind.Table || item.Kind == MetadataObjectKind.View) && item.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) != 1)
                    return Reject(text, "SytaFen: Qualify Object Names", Localization.UiText.Get("Workspace.ObjectAmbiguous"));
                string failure;
                MetadataObject resolved;
                if (!resolver.TryResolve("", "", "", name, "dbo", out resolved, out failure))
                    return Reject(text, "SytaFen: Qualify Object Names", Localization.UiText.Get("Workspace.ObjectAmbiguous"));
                var schema = metadata.Schemas.SingleOrDefault(item => item.Id == resolved.SchemaId);
                if (schema == null) return Reject(text, "SytaFen: Qualify Object Names", Localization.UiText.Get("Workspace.SchemaUnavailable"));
                edits.Add(Tuple.Create(table.SchemaObject.StartOffset, table.SchemaObject.FragmentLength, Quote(schema.Name) + "." + Quote(resolved.Name)));
            }
            return Apply(text, "SytaFen: Qualify Object Names", edits);
        }

        /// <summary>
        /// Returns the innermost query specification whose span contains the fragment's start, or
        /// null when the fragment lies in none.
        /// </summary>
        private static QuerySpecification Nearest(IEnumerable<QuerySpecification> scopes, TSqlFragment fragment)
        {
            return scopes.Where(scope => SqlQueryModel.Contains(scope, fragment.StartOffset))
                .OrderBy(scope => scope.FragmentLength).FirstOrDefault();
        }

        /// <summary>
        /// The inner scope must also be strictly shorter than the outer one, so a scope never
        /// counts as containing itself.
        /// </summary>
        private static bool ContainsScope(QuerySpecification outer, QuerySpecification inner)
        {
            return SqlQueryModel.Contains(outer, inner.StartOffset) && inner.FragmentLength < outer.FragmentLength;
        }

        private static string Quote(string name)
        {
            return DatabaseObjectCompletionService.QuoteIdentifier(name);
        }

        private static SqlProductivityEdit Reject(string text, string title, string reason)
        {
            return new SqlProductivityEdit(text, text, title, reason);
        }

        /// <summary>
        /// Only the first edit per start offset is kept. Edits are then applied from the highest
        /// offset down, so each replacement leaves earlier offsets valid. For example, with edits
        /// at 7 and 20, changing position 20 first does not shift position 7.
        /// </summary>
        private static SqlProductivityEdit Apply(string text, string title, IEnumerable<Tuple<int, int, string>> edits)
        {
            var result = text;
            foreach (var edit in edits.GroupBy(item => item.Item1).Select(group => group.First()).OrderByDescending(item => item.Item1))
                result = result.Remove(edit.Item1, edit.Item2).Insert(edit.Item1, edit.Item3);
            return new SqlProductivityEdit(text, result, title, null);
        }

        /// <summary>
        /// Collects, in one tree walk, the data both script commands need: query specifications,
        /// declared table aliases, column and star qualifiers, named table references, CTE names
        /// and names of tables created in the script.
        /// </summary>
        private sealed class EditVisitor : TSqlFragmentVisitor
        {
            internal List<QuerySpecification> Queries { get; } = new List<QuerySpecification>();
            internal List<Identifier> Aliases { get; } = new List<Identifier>();
            internal List<Identifier> Qualifiers { get; } = new List<Identifier>();
            internal List<NamedTableReference> Tables { get; } = new List<NamedTableReference>();
            internal HashSet<string> CteNames { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal HashSet<string> CreatedNames { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public override void Visit(QuerySpecification node) { Queries.Add(node); }
            public override void Visit(TableReferenceWithAlias node) { if (node.Alias != null) Aliases.Add(node.Alias); base.Visit(node); }
            public override void Visit(NamedTableReference node) { Tables.Add(node); base.Visit(node); }
            public override void Visit(CommonTableExpression node) { CteNames.Add(node.ExpressionName.Value); }
            public override void Visit(CreateTableStatement node) { CreatedNames.Add(node.SchemaObjectName.BaseIdentifier.Value); }
            /// <summary>
            /// Only two-part references such as o.Id are recorded, with the first part taken as the
            /// qualifier. One-part names and names with three or more parts are ignored.
            /// </summary>
            public override void Visit(ColumnReferenceExpression node)
            {
                if (node.MultiPartIdentifier != null && node.MultiPartIdentifier.Identifiers.Count == 2)
                    Qualifiers.Add(node.MultiPartIdentifier.Identifiers[0]);
            }
            public override void Visit(SelectStarExpression node) { if (node.Qualifier != null && node.Qualifier.Identifiers.Count == 1) Qualifiers.Add(node.Qualifier.Identifiers[0]); }
        }
    }
}
