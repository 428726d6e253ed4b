/*
 * Decides whether a T-SQL script is a single ALTER of one view, procedure or function whose kind,
 * schema and name match the expected ones. IsAlterScriptFor rejects blank inputs and any kind that
 * ModuleDefinitionAlterTransformer.ShouldOpenAsAlter refuses. It then parses the script with no
 * tolerance for errors and walks the tree with AlterModuleVisitor. The visitor counts ALTER and
 * CREATE module statements but compares only the first ALTER it meets. The answer is true only for
 * exactly one ALTER, no CREATE, and all three comparisons holding.
 */
using System;
using System.IO;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using global::SytaFen.Core.Metadata;

namespace SytaFen.Core.Navigation;

public static class AlterModuleScriptValidator
{
    public static bool IsAlterScriptFor(
        string script,
        MetadataObjectKind expectedKind,
        string expectedSchema,
        string expectedName)
    {
        if (string.IsNullOrWhiteSpace(script)
            || string.IsNullOrWhiteSpace(expectedSchema)
            || string.IsNullOrWhiteSpace(expectedName)
            || !ModuleDefinitionAlterTransformer.ShouldOpenAsAlter(expectedKind))
        {
            return false;
        }

        // The true argument turns quoted identifiers on, so double-quoted names parse as
        // identifiers as well as bracketed ones.
        var parser = new TSql160Parser(true);
        TSqlFragment fragment;
        System.Collections.Generic.IList<ParseError> errors;
        using (var reader = new StringReader(script))
        {
            fragment = parser.Parse(reader, out errors);
        }
        // Any parse error, even one the parser recovered from, rejects the script instead of
        // judging a partial tree.
        if (fragment == null || errors.Count != 0)
        {
            return false;
        }

        var visitor = new AlterModuleVisitor(expectedKind, expectedSchema, expectedName);
        fragment.Accept(visitor);
        // ALTER VIEW v1 followed by ALTER VIEW v2 gives AlterCount 2, so the script fails here
        // even if v1 matched.
        return visitor.AlterCount == 1
            && visitor.CreateCount == 0
            && visitor.KindMatched
            && visitor.SchemaMatched
            && visitor.NameMatched;
    }

    private sealed class AlterModuleVisitor : TSqlFragmentVisitor
    {
        private readonly MetadataObjectKind expectedKind;
        private readonly string expectedSchema;
        private readonly string expectedName;

        internal AlterModuleVisitor(
            MetadataObjectKind expectedKind,
            string expectedSchema,
            string expectedName)
        {
            this.expectedKind = expectedKind;
            this.expectedSchema = expectedSchema;
            this.expectedName = expectedName;
        }

        internal int AlterCount { get; private set; }
        internal int CreateCount { get; private set; }
        internal bool KindMatched { get; private set; }
        internal bool SchemaMatched { get; private set; }
        internal bool NameMatched { get; private set; }

        public override void ExplicitVisit(AlterViewStatement node)
        {
            Record(MetadataObjectKind.View, node.SchemaObjectName);
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(AlterProcedureStatement node)
        {
            Record(MetadataObjectKind.StoredProcedure,
                node.ProcedureReference?.Name);
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(AlterFunctionStatement node)
        {
            // Only a scalar return type maps to ScalarFunction; every other return type is treated
            // as TableValuedFunction.
            Record(node.ReturnType is ScalarFunctionReturnType
                ? MetadataObjectKind.ScalarFunction
                : MetadataObjectKind.TableValuedFunction,
                node.Name);
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(CreateViewStatement node)
        {
            CreateCount++;
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(CreateProcedureStatement node)
        {
            CreateCount++;
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(CreateFunctionStatement node)
        {
            CreateCount++;
            base.ExplicitVisit(node);
        }

        /// <summary>
        /// Every ALTER raises the count, but only the first sets the match flags, so later
        /// statements cannot overwrite them. A name with no schema part yields null, which never
        /// equals the non-blank expected schema, so an unqualified ALTER fails. Comparisons ignore
        /// case, so DBO.Orders matches dbo.orders.
        /// </summary>
        private void Record(MetadataObjectKind kind, SchemaObjectName name)
        {
            AlterCount++;
            if (AlterCount != 1)
            {
                return;
            }
            KindMatched = kind == expectedKind;
            SchemaMatched = string.Equals(
                name?.SchemaIdentifier?.Value,
                expectedSchema,
                StringComparison.OrdinalIgnoreCase);
            NameMatched = string.Equals(
                name?.BaseIdentifier?.Value,
                expectedName,
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
