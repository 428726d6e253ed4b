/*
 * Scans T-SQL text for references to tables, views, functions, procedures and sequences and
 * returns them as a SqlObjectReferenceMap tagged with the caller's document version. Parse errors
 * are ignored, so whatever tree the parser recovers is still scanned. Each statement is walked
 * twice: LocalNameVisitor first collects that statement's CTE names and table aliases, then
 * ObjectReferenceVisitor uses them to skip names that are not schema objects. Everything that
 * remains is appended to one shared list. Cancellation is checked before and after parsing, per
 * statement, and at each handled reference node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SytaFen.Core.Navigation;

public sealed class SqlObjectReferenceParser
{
    public SqlObjectReferenceMap Parse(
        string text,
        long documentVersion,
        CancellationToken cancellationToken)
    {
        if (text == null) throw new ArgumentNullException(nameof(text));
        if (documentVersion < 0) throw new ArgumentOutOfRangeException(nameof(documentVersion));
        cancellationToken.ThrowIfCancellationRequested();

        var parser = new TSql160Parser(true);
        TSqlFragment fragment;
        using (var reader = new StringReader(text))
        {
            // Errors are discarded so a partly typed script still yields the references the parser
            // could recover.
            fragment = parser.Parse(reader, out _);
        }
        cancellationToken.ThrowIfCancellationRequested();

        var references = new List<SqlObjectReference>();
        // Unless the parser returns a TSqlScript, the map comes back empty.
        if (fragment is TSqlScript script)
        {
            foreach (TSqlBatch batch in script.Batches)
            {
                foreach (TSqlStatement statement in batch.Statements)
                {
                    TSqlFragment statementFragment = statement;
                    cancellationToken.ThrowIfCancellationRequested();
                    // Local names are collected per statement, so a CTE or alias in one statement
                    // does not hide a name in the next.
                    var locals = new LocalNameVisitor();
                    statementFragment.Accept(locals);
                    var referenceVisitor = new ObjectReferenceVisitor(
                        locals.CommonTableExpressions,
                        locals.Aliases,
                        references,
                        cancellationToken);
                    statementFragment.Accept(referenceVisitor);
                }
            }
        }
        return new SqlObjectReferenceMap(documentVersion, references);
    }

    private sealed class LocalNameVisitor : TSqlFragmentVisitor
    {
        /// <summary>
        /// Both sets ignore case, so cte and CTE count as the same name.
        /// </summary>
        internal HashSet<string> CommonTableExpressions { get; } =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal HashSet<string> Aliases { get; } =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public override void ExplicitVisit(CommonTableExpression node)
        {
            Add(CommonTableExpressions, node.ExpressionName);
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(NamedTableReference node)
        {
            Add(Aliases, node.Alias);
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(SchemaObjectFunctionTableReference node)
        {
            Add(Aliases, node.Alias);
            base.ExplicitVisit(node);
        }

        private static void Add(ISet<string> destination, Identifier identifier)
        {
            if (identifier != null && !string.IsNullOrWhiteSpace(identifier.Value))
            {
                destination.Add(identifier.Value);
            }
        }
    }

    private sealed class ObjectReferenceVisitor : TSqlFragmentVisitor
    {
        private readonly ISet<string> commonTableExpressions;
        private readonly ISet<string> aliases;
        private readonly ICollection<SqlObjectReference> references;
        private readonly CancellationToken cancellationToken;

        internal ObjectReferenceVisitor(
            ISet<string> commonTableExpressions,
            ISet<string> aliases,
            ICollection<SqlObjectReference> references,
            CancellationToken cancellationToken)
        {
            this.commonTableExpressions = commonTableExpressions;
            this.aliases = aliases;
            this.references = references;
            this.cancellationToken = cancellationToken;
        }

        public override void ExplicitVisit(NamedTableReference node)
        {
            cancellationToken.ThrowIfCancellationRequested();
            SchemaObjectName name = node.SchemaObject;
            string baseName = name?.BaseIdentifier?.Value;
            // Only a one-part name is matched against CTE names, so dbo.Totals is still reported
            // even when Totals is a CTE.
            bool bareCteName = name != null
                && name.Count == 1
                && commonTableExpressions.Contains(baseName ?? string.Empty);
            // Names starting with # are temporary tables and are skipped.
            if (!bareCteName && !string.IsNullOrWhiteSpace(baseName)
                && !baseName!.StartsWith("#", StringComparison.Ordinal))
            {
                Add(SqlObjectReferenceKind.TableOrView, name);
            }
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(SchemaObjectFunctionTableReference node)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Add(SqlObjectReferenceKind.TableValuedFunction, node.SchemaObject);
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(ExecutableProcedureReference node)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // EXEC @proc names the procedure through a variable, so only literal procedure names
            // are recorded.
            if (node.ProcedureReference?.ProcedureVariable == null)
            {
                Add(SqlObjectReferenceKind.StoredProcedure, node.ProcedureReference?.ProcedureReference?.Name);
            }
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(NextValueForExpression node)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Add(SqlObjectReferenceKind.Sequence, node.SequenceName);
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(FunctionCall node)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Identifier functionName = node.FunctionName;
            if (functionName == null || string.IsNullOrWhiteSpace(functionName.Value))
            {
                base.ExplicitVisit(node);
                return;
            }
            // Only calls with a dotted prefix are considered; an unqualified call such as LEN(x)
            // has no multi-part call target and is left alone.
            IList<Identifier> qualifiers = (node.CallTarget as MultiPartIdentifierCallTarget)
                ?.MultiPartIdentifier?.Identifiers;
            if (qualifiers == null || qualifiers.Count == 0)
            {
                base.ExplicitVisit(node);
                return;
            }
            // A one-part prefix equal to a table alias in the same statement is not taken as a
            // schema, so that call is skipped.
            if (qualifiers.Count == 1 && aliases.Contains(qualifiers[0].Value))
            {
                base.ExplicitVisit(node);
                return;
            }
            // The prefix parts and the function name form one name, so dbo.fn(1) becomes schema
            // dbo and object fn.
            var identifiers = new List<Identifier>(qualifiers) { functionName };
            Add(SqlObjectReferenceKind.ScalarFunction, identifiers);
            base.ExplicitVisit(node);
        }

        private void Add(SqlObjectReferenceKind kind, SchemaObjectName name)
        {
            if (name?.BaseIdentifier == null)
            {
                return;
            }
            Add(kind, name.Identifiers);
        }

        private void Add(SqlObjectReferenceKind kind, IList<Identifier> identifiers)
        {
            // Names of more than four parts are dropped, as are empty ones.
            if (identifiers == null || identifiers.Count == 0 || identifiers.Count > 4)
            {
                return;
            }
            Identifier objectIdentifier = identifiers[identifiers.Count - 1];
            if (objectIdentifier == null || string.IsNullOrWhiteSpace(objectIdentifier.Value))
            {
                return;
            }
            string server = null;
            string database = null;
            string schema = null;
            // Parts are assigned from the right: in srv.db.dbo.T, T is the object, dbo the schema,
            // db the database and srv the server. A one-part name leaves all three null, which
            // SqlObjectReference stores as empty strings.
            if (identifiers.Count == 2)
            {
                schema = identifiers[0].Value;
            }
            else if (identifiers.Count == 3)
            {
                database = identifiers[0].Value;
                schema = identifiers[1].Value;
            }
            else if (identifiers.Count == 4)
            {
                server = identifiers[0].Value;
                database = identifiers[1].Value;
                schema = identifiers[2].Value;
            }
            // The span covers only the last identifier, so TryFind at a position inside the schema
            // or database part finds no reference.
            references.Add(new SqlObjectReference(kind, server, database, schema,
                objectIdentifier.Value, objectIdentifier.StartOffset,
                objectIdentifier.FragmentLength));
        }
    }
}
