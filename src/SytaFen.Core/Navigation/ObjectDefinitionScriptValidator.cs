/*
 * Checks whether a T-SQL script defines exactly the object named by an expected kind, schema and
 * name, and reports why when it does not. Validate parses the script once with the SQL Server 160
 * parser and then reads the tree three ways. CreateStatementVisitor walks every node and records
 * the first CREATE it meets. ModuleDeclarationAnalysis looks only at top-level procedure, view and
 * function declarations, and TableDefinitionAnalysis sorts top-level statements around a single
 * CREATE TABLE. The expected kind picks which reading decides, a RejectionFor overload turns that
 * reading into a reason code where "none" means valid, and every reading's counts and flags are
 * copied into one result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SytaFen.Core.Metadata;

namespace SytaFen.Core.Navigation
{
    /// <summary>
    /// Validates that a complete isolated object-definition script has the
    /// expected public identity for its requested object kind.
    /// </summary>
    public static class ObjectDefinitionScriptValidator
    {
        /// <summary>
        /// Boolean shortcut over Validate. It runs the same full parse and all analyses, then keeps
        /// only IsValid.
        /// </summary>
        public static bool IsCreateScriptFor(
            string? script,
            MetadataObjectKind expectedKind,
            string? expectedSchema,
            string? expectedName)
        {
            return Validate(script, expectedKind, expectedSchema, expectedName).IsValid;
        }

        /// <summary>
        /// Builds a full diagnostic result. Blank input and parse failures return early through
        /// Result with zeroed analysis fields. Otherwise all three analyses run, including those
        /// that do not decide the verdict, and the result names the strategy used:
        /// "module-declaration", "table-primary-with-companions" or "single-create".
        /// </summary>
        public static ObjectDefinitionScriptValidationResult Validate(
            string? script,
            MetadataObjectKind expectedKind,
            string? expectedSchema,
            string? expectedName)
        {
            // The length is captured before the blank check, so a rejected whitespace-only script
            // still reports its real length. A null script reports 0.
            int scriptLength = script?.Length ?? 0;
            // A blank schema or name is rejected here, so no analysis below compares against an
            // empty expectation. The null-forgiving operators later in this method rely on this
            // check.
            if (string.IsNullOrWhiteSpace(script)
                || string.IsNullOrWhiteSpace(expectedSchema)
                || string.IsNullOrWhiteSpace(expectedName))
            {
                return Result(false, scriptLength, expectedKind, rejection: "invalid-input");
            }

            // Quoted identifiers are on, so a double-quoted name parses as an identifier rather
            // than a string literal.
            var parser = new TSql160Parser(initialQuotedIdentifiers: true);
            TSqlFragment fragment;
            IList<ParseError> parseErrors;
            // The reader is disposed as soon as Parse returns. Only the tree and the error list
            // are used after this.
            using (var reader = new StringReader(script!))
            {
                fragment = parser.Parse(reader, out parseErrors);
            }

            // The batch count is taken before the error check, so a failed parse still reports how
            // many batches were recognized. A fragment that is not a TSqlScript counts as 0.
            int batchCount = (fragment as TSqlScript)?.Batches.Count ?? 0;
            // Any parse error rejects the script, so a partly parsed tree is never analysed.
            if (fragment == null || parseErrors.Count > 0)
            {
                return Result(
                    isValid: false,
                    scriptLength,
                    expectedKind,
                    batchCount,
                    parseSuccess: false,
                    parseErrorCount: parseErrors.Count,
                    rejection: "parse-error");
            }

            // The visitor gets the expected identity up front because it compares identity during
            // the walk, and only for the first CREATE it records.
            var visitor = new CreateStatementVisitor(expectedKind, expectedSchema!, expectedName!);
            // Accept walks the whole tree, so CREATE statements nested inside other statements are
            // counted here too, unlike in the two top-level analyses.
            fragment.Accept(visitor);
            // This runs for every expected kind, so its declaration counts are reported even when
            // the table or visitor path decides validity.
            var moduleAnalysis = ModuleDeclarationAnalysis.Analyze(
                fragment as TSqlScript,
                expectedKind,
                expectedSchema!,
                expectedName!);

            // When ShouldOpenAsAlter is true for the expected kind, the module rules decide
            // validity. There an ALTER or CREATE OR ALTER declaration can pass, while the
            // single-create rules reject any such form.
            bool moduleDeclarationPreferred = ModuleDefinitionAlterTransformer.ShouldOpenAsAlter(expectedKind);
            // Table analysis exists only for an expected Table. Its non-null value then selects
            // the table rules, unless the module rules already apply.
            TableDefinitionAnalysis? tableAnalysis = expectedKind == MetadataObjectKind.Table
                ? TableDefinitionAnalysis.Analyze(fragment as TSqlScript, expectedSchema!, expectedName!)
                : null;

            // Precedence is module, then table, then visitor. For example, an expected Table with
            // ShouldOpenAsAlter false uses the table rules, and any other kind with it false falls
            // back to the single-create visitor rules.
            string rejectionReason = moduleDeclarationPreferred
                ? RejectionFor(moduleAnalysis, visitor)
                : tableAnalysis != null
                    ? RejectionFor(tableAnalysis)
                    : RejectionFor(visitor);
            // Validity comes only from the reason code, so a new rule needs only a new non-"none"
            // return in the matching RejectionFor.
            bool valid = string.Equals(rejectionReason, "none", StringComparison.Ordinal);

            // Parse success is true and the error count is 0 because failures returned earlier.
            // Each identity field comes from the analysis that decided the verdict, with the same
            // precedence as the reason, so the flags explain the code. Table analysis does not
            // track alter forms, so on the table path the alter flag comes from the visitor. On
            // the single-create path the matching count is 1 exactly when the reason is "none".
            return new ObjectDefinitionScriptValidationResult(
                valid,
                scriptLength,
                batchCount,
                true,
                0,
                visitor.CreateStatementCount,
                moduleAnalysis.TopLevelDeclarationCount,
                moduleAnalysis.TopLevelDeclarationCount,
                moduleAnalysis.MatchingDeclarationCount,
                moduleAnalysis.NestedCreateStatementCount,
                moduleAnalysis.MatchingModuleKind,
                moduleDeclarationPreferred
                    ? moduleAnalysis.DetectedObjectKind
                    : tableAnalysis?.DetectedObjectKind ?? visitor.DetectedObjectKind,
                expectedKind,
                moduleDeclarationPreferred ? moduleAnalysis.ObjectKindMatch : tableAnalysis?.ObjectKindMatch ?? visitor.ObjectKindMatch,
                moduleDeclarationPreferred ? moduleAnalysis.SchemaPresent : tableAnalysis?.SchemaPresent ?? visitor.SchemaPresent,
                moduleDeclarationPreferred ? moduleAnalysis.SchemaMatch : tableAnalysis?.SchemaMatch ?? visitor.SchemaMatch,
                moduleDeclarationPreferred ? moduleAnalysis.NameMatch : tableAnalysis?.NameMatch ?? visitor.NameMatch,
                moduleDeclarationPreferred ? moduleAnalysis.CreateFormDetected : tableAnalysis?.CreateFormDetected ?? visitor.CreateFormDetected,
                moduleDeclarationPreferred ? moduleAnalysis.AlterFormDetected : visitor.AlterFormDetected,
                rejectionReason,
                moduleDeclarationPreferred ? moduleAnalysis.TopLevelDeclarationCount : tableAnalysis?.PrimaryObjectDeclarationCount ?? visitor.CreateStatementCount,
                moduleDeclarationPreferred ? moduleAnalysis.MatchingDeclarationCount : tableAnalysis?.MatchingPrimaryObjectCount ?? (string.Equals(rejectionReason, "none", StringComparison.Ordinal) ? 1 : 0),
                tableAnalysis?.AuxiliaryCreateCount ?? 0,
                tableAnalysis?.AuxiliaryAlterCount ?? 0,
                tableAnalysis?.UnrelatedPrimaryObjectCount ?? 0,
                moduleDeclarationPreferred
                    ? "module-declaration"
                    : tableAnalysis != null
                        ? "table-primary-with-companions"
                        : "single-create");
        }

        /// <summary>
        /// Builds the result for early rejections. Every analysis count is zero, detected kinds are
        /// "none", identity flags are false and the strategy reads "single-create", so callers must
        /// read the rejection code rather than infer anything from these fields. The defaults let
        /// the blank-input call pass only the reason.
        /// </summary>
        private static ObjectDefinitionScriptValidationResult Result(
            bool isValid,
            int scriptLength,
            MetadataObjectKind expectedKind,
            int batchCount = 0,
            bool parseSuccess = false,
            int parseErrorCount = 0,
            string rejection = "none")
        {
            return new ObjectDefinitionScriptValidationResult(
                isValid,
                scriptLength,
                batchCount,
                parseSuccess,
                parseErrorCount,
                0,
                0,
                0,
                0,
                0,
                "none",
                "none",
                expectedKind,
                false,
                false,
                false,
                false,
                false,
                false,
                rejection,
                0,
                0,
                0,
                0,
                0,
                "single-create");
        }

        /// <summary>
        /// Single-create rules, checked in order so the first failing rule names the reason. Any
        /// ALTER or CREATE OR ALTER anywhere in the tree comes first. CREATE INDEX counts as a
        /// CREATE, so a table plus one index gives "multiple-create". A script holding only CREATE
        /// INDEX has count 1 but no recorded kind, so it fails as "object-kind-mismatch".
        /// </summary>
        private static string RejectionFor(CreateStatementVisitor visitor)
        {
            if (visitor.AlterFormDetected)
            {
                return "alter-form";
            }

            if (visitor.CreateStatementCount == 0)
            {
                return "create-not-found";
            }

            if (visitor.CreateStatementCount > 1)
            {
                return "multiple-create";
            }

            if (!visitor.ObjectKindMatch)
            {
                return "object-kind-mismatch";
            }

            if (!visitor.SchemaPresent)
            {
                return "schema-missing";
            }

            if (!visitor.SchemaMatch)
            {
                return "schema-mismatch";
            }

            if (!visitor.NameMatch)
            {
                return "name-mismatch";
            }

            return "none";
        }


        /// <summary>
        /// Table rules: exactly one top-level CREATE TABLE with matching schema and name, and no
        /// statement aimed at another object. Any number of companion CREATE INDEX and ALTER TABLE
        /// statements on the same table are allowed. For example, CREATE TABLE dbo.Orders plus an
        /// index on dbo.Orders passes, but adding CREATE VIEW dbo.V makes the unrelated count 1 and
        /// fails with "unrelated-primary-object".
        /// </summary>
        private static string RejectionFor(TableDefinitionAnalysis analysis)
        {
            if (analysis.PrimaryObjectDeclarationCount == 0)
            {
                return "create-not-found";
            }

            if (analysis.PrimaryObjectDeclarationCount > 1)
            {
                return "multiple-primary-object-declarations";
            }

            if (!analysis.SchemaPresent)
            {
                return "schema-missing";
            }

            if (!analysis.SchemaMatch)
            {
                return "schema-mismatch";
            }

            if (!analysis.NameMatch)
            {
                return "name-mismatch";
            }

            if (analysis.MatchingPrimaryObjectCount != 1)
            {
                return "matching-primary-object-not-found";
            }

            // This is checked last, so a mismatch on the table's own identity is reported ahead of
            // any unrelated statement.
            if (analysis.UnrelatedPrimaryObjectCount != 0)
            {
                return "unrelated-primary-object";
            }

            return "none";
        }

        /// <summary>
        /// Module rules over top-level declarations only. With no declaration, a CREATE found
        /// anywhere by the visitor, such as a CREATE TABLE when a procedure was expected, gives
        /// "module-declaration-not-found" instead of "create-not-found". The identity flags
        /// describe the sole declaration, which may be in CREATE, ALTER or CREATE OR ALTER form.
        /// </summary>
        private static string RejectionFor(ModuleDeclarationAnalysis analysis, CreateStatementVisitor visitor)
        {
            if (analysis.TopLevelDeclarationCount == 0)
            {
                return visitor.CreateStatementCount != 0
                    ? "module-declaration-not-found"
                    : "create-not-found";
            }

            if (analysis.TopLevelDeclarationCount > 1)
            {
                return "multiple-module-declarations";
            }

            if (!analysis.ObjectKindMatch)
            {
                return "object-kind-mismatch";
            }

            if (!analysis.SchemaPresent)
            {
                return "schema-missing";
            }

            if (!analysis.SchemaMatch)
            {
                return "schema-mismatch";
            }

            if (!analysis.NameMatch)
            {
                return "name-mismatch";
            }

            if (analysis.MatchingDeclarationCount != 1)
            {
                return "matching-module-not-found";
            }

            return "none";
        }

        /// <summary>
        /// Immutable snapshot of the top-level procedure, view and function declarations in a
        /// script, built only through Analyze.
        /// </summary>
        private sealed class ModuleDeclarationAnalysis
        {
            private ModuleDeclarationAnalysis(
                int topLevelDeclarationCount,
                int matchingDeclarationCount,
                int nestedCreateStatementCount,
                string matchingModuleKind,
                string detectedObjectKind,
                bool objectKindMatch,
                bool schemaPresent,
                bool schemaMatch,
                bool nameMatch,
                bool createFormDetected,
                bool alterFormDetected)
            {
                TopLevelDeclarationCount = topLevelDeclarationCount;
                MatchingDeclarationCount = matchingDeclarationCount;
                NestedCreateStatementCount = nestedCreateStatementCount;
                MatchingModuleKind = matchingModuleKind;
                DetectedObjectKind = detectedObjectKind;
                ObjectKindMatch = objectKindMatch;
                SchemaPresent = schemaPresent;
                SchemaMatch = schemaMatch;
                NameMatch = nameMatch;
                CreateFormDetected = createFormDetected;
                AlterFormDetected = alterFormDetected;
            }

            /// <summary>
            /// Counts only statements that sit directly in a batch. Declarations nested inside
            /// another statement are not included.
            /// </summary>
            internal int TopLevelDeclarationCount { get; }

            internal int MatchingDeclarationCount { get; }

            /// <summary>
            /// CREATE statements found inside the declarations' own trees, not counting each
            /// declaration node itself.
            /// </summary>
            internal int NestedCreateStatementCount { get; }

            /// <summary>
            /// Kind name of the single matching declaration, or "none" when zero or several match.
            /// </summary>
            internal string MatchingModuleKind { get; }

            internal string DetectedObjectKind { get; }

            internal bool ObjectKindMatch { get; }

            internal bool SchemaPresent { get; }

            internal bool SchemaMatch { get; }

            internal bool NameMatch { get; }

            internal bool CreateFormDetected { get; }

            internal bool AlterFormDetected { get; }

            /// <summary>
            /// Collects the declarations and then derives two views. The matching count covers
            /// every declaration whose kind, schema and name all match, while the identity flags
            /// describe a declaration only when exactly one exists. For example, procedures dbo.A
            /// and dbo.B with dbo.A expected give 2 declarations, 1 match, DetectedObjectKind
            /// "multiple" and all identity flags false.
            /// </summary>
            internal static ModuleDeclarationAnalysis Analyze(
                TSqlScript? script,
                MetadataObjectKind expectedKind,
                string expectedSchema,
                string expectedName)
            {
                var declarations = new List<ModuleDeclaration>();
                if (script != null)
                {
                    // Statements are taken in batch order from the top level of each batch, so a
                    // CREATE inside a block statement is not reached here.
                    foreach (TSqlStatement statement in script.Batches.SelectMany(batch => batch.Statements))
                    {
                        if (TryCreateDeclaration(statement, out var declaration))
                        {
                            declarations.Add(declaration);
                        }
                    }
                }

                // Schema and name comparisons ignore case. A declaration without a schema never
                // matches, because the expected schema is non-blank.
                var matching = declarations
                    .Where(item => item.Kind == expectedKind
                        && string.Equals(item.Name?.SchemaIdentifier?.Value, expectedSchema, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(item.Name?.BaseIdentifier?.Value, expectedName, StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                // No declaration is chosen when there are zero or several, so every identity flag
                // below is false in those cases.
                var chosen = declarations.Count == 1 ? declarations[0] : null;
                int nested = 0;
                // Each declaration is walked with itself as the root, so its own node is not
                // counted. A procedure body containing CREATE TABLE #t adds 1.
                foreach (var declaration in declarations)
                {
                    var visitor = new NestedCreateStatementVisitor(declaration.Node);
                    declaration.Node.Accept(visitor);
                    nested += visitor.Count;
                }

                // Computed first because the schema comparison below dereferences the chosen name
                // with null-forgiving operators, which holds only when this is true.
                bool schemaPresent = !string.IsNullOrWhiteSpace(chosen?.Name?.SchemaIdentifier?.Value);

                // The alter flag covers any declaration not in plain CREATE form, so CREATE OR
                // ALTER sets it just as ALTER does. Both form flags are true when a script mixes
                // forms.
                return new ModuleDeclarationAnalysis(
                    topLevelDeclarationCount: declarations.Count,
                    matchingDeclarationCount: matching.Length,
                    nestedCreateStatementCount: nested,
                    matchingModuleKind: matching.Length == 1 ? matching[0].Kind.ToString() : "none",
                    detectedObjectKind: chosen != null ? chosen.Kind.ToString() : declarations.Count > 1 ? "multiple" : "none",
                    objectKindMatch: chosen != null && chosen.Kind == expectedKind,
                    schemaPresent: schemaPresent,
                    schemaMatch: schemaPresent
                        && string.Equals(chosen!.Name!.SchemaIdentifier!.Value, expectedSchema, StringComparison.OrdinalIgnoreCase),
                    nameMatch: chosen != null
                        && string.Equals(chosen.Name?.BaseIdentifier?.Value, expectedName, StringComparison.OrdinalIgnoreCase),
                    createFormDetected: declarations.Any(item => item.Form == ModuleDeclarationForm.Create),
                    alterFormDetected: declarations.Any(item => item.Form != ModuleDeclarationForm.Create));
            }

            /// <summary>
            /// Maps each of the nine procedure, view and function statement types to a kind, a name
            /// and a form. A function is ScalarFunction only when its return type is
            /// ScalarFunctionReturnType, and every other return type maps to TableValuedFunction.
            /// Procedure names are read through ProcedureReference, so the name can be null.
            /// </summary>
            private static bool TryCreateDeclaration(
                TSqlStatement statement,
                out ModuleDeclaration declaration)
            {
                switch (statement)
                {
                    case CreateProcedureStatement create:
                        declaration = new ModuleDeclaration(create, MetadataObjectKind.StoredProcedure, create.ProcedureReference?.Name, ModuleDeclarationForm.Create);
                        return true;
                    case CreateViewStatement create:
                        declaration = new ModuleDeclaration(create, MetadataObjectKind.View, create.SchemaObjectName, ModuleDeclarationForm.Create);
                        return true;
                    case CreateFunctionStatement create:
                        declaration = new ModuleDeclaration(create, create.ReturnType is ScalarFunctionReturnType ? MetadataObjectKind.ScalarFunction : MetadataObjectKind.TableValuedFunction, create.Name, ModuleDeclarationForm.Create);
                        return true;
                    case AlterProcedureStatement alter:
                        declaration = new ModuleDeclaration(alter, MetadataObjectKind.StoredProcedure, alter.ProcedureReference?.Name, ModuleDeclarationForm.Alter);
                        return true;
                    case AlterViewStatement alter:
                        declaration = new ModuleDeclaration(alter, MetadataObjectKind.View, alter.SchemaObjectName, ModuleDeclarationForm.Alter);
                        return true;
                    case AlterFunctionStatement alter:
                        declaration = new ModuleDeclaration(alter, alter.ReturnType is ScalarFunctionReturnType ? MetadataObjectKind.ScalarFunction : MetadataObjectKind.TableValuedFunction, alter.Name, ModuleDeclarationForm.Alter);
                        return true;
                    case CreateOrAlterProcedureStatement createOrAlter:
                        declaration = new ModuleDeclaration(createOrAlter, MetadataObjectKind.StoredProcedure, createOrAlter.ProcedureReference?.Name, ModuleDeclarationForm.CreateOrAlter);
                        return true;
                    case CreateOrAlterViewStatement createOrAlter:
                        declaration = new ModuleDeclaration(createOrAlter, MetadataObjectKind.View, createOrAlter.SchemaObjectName, ModuleDeclarationForm.CreateOrAlter);
                        return true;
                    case CreateOrAlterFunctionStatement createOrAlter:
                        declaration = new ModuleDeclaration(createOrAlter, createOrAlter.ReturnType is ScalarFunctionReturnType ? MetadataObjectKind.ScalarFunction : MetadataObjectKind.TableValuedFunction, createOrAlter.Name, ModuleDeclarationForm.CreateOrAlter);
                        return true;
                    // Triggers, tables and every other statement are not module declarations here.
                    // The out value means something only when true is returned.
                    default:
                        declaration = null!;
                        return false;
                }
            }
        }

        /// <summary>
        /// Classifies top-level statements around one expected table: its own CREATE TABLE,
        /// companions that target it, and everything else as unrelated.
        /// </summary>
        private sealed class TableDefinitionAnalysis
        {
            private TableDefinitionAnalysis(
                int primaryObjectDeclarationCount,
                int matchingPrimaryObjectCount,
                int auxiliaryCreateCount,
                int auxiliaryAlterCount,
                int unrelatedPrimaryObjectCount,
                bool schemaPresent,
                bool schemaMatch,
                bool nameMatch)
            {
                PrimaryObjectDeclarationCount = primaryObjectDeclarationCount;
                MatchingPrimaryObjectCount = matchingPrimaryObjectCount;
                AuxiliaryCreateCount = auxiliaryCreateCount;
                AuxiliaryAlterCount = auxiliaryAlterCount;
                UnrelatedPrimaryObjectCount = unrelatedPrimaryObjectCount;
                SchemaPresent = schemaPresent;
                SchemaMatch = schemaMatch;
                NameMatch = nameMatch;
            }

            internal int PrimaryObjectDeclarationCount { get; }

            internal int MatchingPrimaryObjectCount { get; }

            internal int AuxiliaryCreateCount { get; }

            internal int AuxiliaryAlterCount { get; }

            internal int UnrelatedPrimaryObjectCount { get; }

            /// <summary>
            /// The kind matches exactly when one CREATE TABLE exists, since only CREATE TABLE
            /// counts as a primary declaration. Its name is not considered here.
            /// </summary>
            internal bool ObjectKindMatch => PrimaryObjectDeclarationCount == 1;

            internal bool SchemaPresent { get; }

            internal bool SchemaMatch { get; }

            internal bool NameMatch { get; }

            /// <summary>
            /// True when at least one CREATE TABLE exists, whatever its identity.
            /// </summary>
            internal bool CreateFormDetected => PrimaryObjectDeclarationCount > 0;

            internal string DetectedObjectKind => PrimaryObjectDeclarationCount == 1
                ? MetadataObjectKind.Table.ToString()
                : PrimaryObjectDeclarationCount > 1 ? "multiple" : "none";

            /// <summary>
            /// One pass over top-level statements sorts each into primary, companion or unrelated
            /// counts. A CREATE TABLE for another object is both a primary declaration and
            /// unrelated, so two tables always fail the primary-count check first. The identity
            /// flags describe the table only when exactly one was found.
            /// </summary>
            internal static TableDefinitionAnalysis Analyze(
                TSqlScript? script,
                string expectedSchema,
                string expectedName)
            {
                var primaryTables = new List<CreateTableStatement>();
                int matchingPrimaryObjectCount = 0;
                int auxiliaryCreateCount = 0;
                int auxiliaryAlterCount = 0;
                int unrelatedPrimaryObjectCount = 0;
                if (script != null)
                {
                    foreach (TSqlStatement statement in script.Batches.SelectMany(batch => batch.Statements))
                    {
                        if (statement is CreateTableStatement create)
                        {
                            primaryTables.Add(create);
                            if (IdentityMatches(create.SchemaObjectName, expectedSchema, expectedName))
                            {
                                matchingPrimaryObjectCount++;
                            }
                            else
                            {
                                unrelatedPrimaryObjectCount++;
                            }

                            continue;
                        }

                        // An index on another table is counted as unrelated rather than ignored,
                        // so it fails validation.
                        if (statement is CreateIndexStatement createIndex)
                        {
                            if (IdentityMatches(createIndex.OnName, expectedSchema, expectedName))
                            {
                                auxiliaryCreateCount++;
                            }
                            else
                            {
                                unrelatedPrimaryObjectCount++;
                            }

                            continue;
                        }

                        // ALTER TABLE on the expected table is a companion. On any other table it
                        // is unrelated.
                        if (statement is AlterTableStatement alter)
                        {
                            if (IdentityMatches(alter.SchemaObjectName, expectedSchema, expectedName))
                            {
                                auxiliaryAlterCount++;
                            }
                            else
                            {
                                unrelatedPrimaryObjectCount++;
                            }

                            continue;
                        }

                        // Other statements are classified by their ScriptDom type name. Any type
                        // starting with Create or Alter, such as CreateViewStatement or
                        // AlterIndexStatement, counts as unrelated, while statements such as SET
                        // or INSERT are ignored.
                        string typeName = statement?.GetType().Name ?? string.Empty;
                        if (typeName.StartsWith("Create", StringComparison.Ordinal)
                            || typeName.StartsWith("Alter", StringComparison.Ordinal))
                        {
                            unrelatedPrimaryObjectCount++;
                        }
                    }
                }

                // Identity is read only from a sole CREATE TABLE. With zero or several, chosen is
                // null and the schema and name flags are false.
                SchemaObjectName? chosen = primaryTables.Count == 1 ? primaryTables[0]?.SchemaObjectName : null;
                bool schemaPresent = !string.IsNullOrWhiteSpace(chosen?.SchemaIdentifier?.Value);
                return new TableDefinitionAnalysis(
                    primaryObjectDeclarationCount: primaryTables.Count,
                    matchingPrimaryObjectCount: matchingPrimaryObjectCount,
                    auxiliaryCreateCount: auxiliaryCreateCount,
                    auxiliaryAlterCount: auxiliaryAlterCount,
                    unrelatedPrimaryObjectCount: unrelatedPrimaryObjectCount,
                    schemaPresent: schemaPresent,
                    schemaMatch: schemaPresent && string.Equals(chosen!.SchemaIdentifier!.Value, expectedSchema, StringComparison.OrdinalIgnoreCase),
                    nameMatch: string.Equals(chosen?.BaseIdentifier?.Value, expectedName, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Both parts must match, ignoring case. A name without a schema never matches, because
            /// Validate rejects a blank expected schema.
            /// </summary>
            private static bool IdentityMatches(SchemaObjectName? name, string expectedSchema, string expectedName)
            {
                return string.Equals(name?.SchemaIdentifier?.Value, expectedSchema, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(name?.BaseIdentifier?.Value, expectedName, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Form of a top-level module declaration. The analysis treats every value other than
        /// Create as an alter form.
        /// </summary>
        private enum ModuleDeclarationForm
        {
            Create,
            Alter,
            CreateOrAlter
        }

        /// <summary>
        /// Pairs a declaration's tree node with the kind, name and form read from it. Node is later
        /// walked for nested CREATE statements.
        /// </summary>
        private sealed class ModuleDeclaration
        {
            internal ModuleDeclaration(
                TSqlFragment node,
                MetadataObjectKind kind,
                SchemaObjectName name,
                ModuleDeclarationForm form)
            {
                Node = node;
                Kind = kind;
                Name = name;
                Form = form;
            }

            internal TSqlFragment Node { get; }

            internal MetadataObjectKind Kind { get; }

            internal SchemaObjectName Name { get; }

            internal ModuleDeclarationForm Form { get; }
        }

        /// <summary>
        /// Counts CREATE statements of seven kinds beneath a root node. The root is excluded by
        /// reference, so walking a CREATE PROCEDURE does not count the procedure itself. Each
        /// override calls the base visit, so children are still traversed and deeper nesting is
        /// counted too.
        /// </summary>
        private sealed class NestedCreateStatementVisitor : TSqlFragmentVisitor
        {
            private readonly TSqlFragment root;

            internal NestedCreateStatementVisitor(TSqlFragment root)
            {
                this.root = root;
            }

            internal int Count { get; private set; }

            public override void ExplicitVisit(CreateProcedureStatement node)
            {
                Record(node);
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(CreateViewStatement node)
            {
                Record(node);
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(CreateFunctionStatement node)
            {
                Record(node);
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(CreateTableStatement node)
            {
                Record(node);
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(CreateIndexStatement node)
            {
                Record(node);
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(CreateSequenceStatement node)
            {
                Record(node);
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(CreateTriggerStatement node)
            {
                Record(node);
                base.ExplicitVisit(node);
            }

            /// <summary>
            /// Reference equality, not structure, tells the root apart from a nested statement that
            /// looks the same.
            /// </summary>
            private void Record(TSqlFragment node)
            {
                if (!ReferenceEquals(node, root))
                {
                    Count++;
                }
            }
        }

        /// <summary>
        /// Walks the whole tree, counting CREATE statements and noting module statements in ALTER
        /// form. Only the first recorded CREATE sets the kind and identity flags, and later ones
        /// only raise the count.
        /// </summary>
        private sealed class CreateStatementVisitor : TSqlFragmentVisitor
        {
            private readonly MetadataObjectKind expectedKind;
            private readonly string expectedSchema;
            private readonly string expectedName;
            /// <summary>
            /// Set only when the CREATE that brings the count to 1 comes through RecordCreate. If a
            /// CREATE INDEX is seen first, it stays null for the whole walk.
            /// </summary>
            private MetadataObjectKind? firstCreateKind;

            internal CreateStatementVisitor(
                MetadataObjectKind expectedKind,
                string expectedSchema,
                string expectedName)
            {
                this.expectedKind = expectedKind;
                this.expectedSchema = expectedSchema;
                this.expectedName = expectedName;
            }

            internal int CreateStatementCount { get; private set; }

            internal int ModuleStatementCount { get; private set; }

            internal bool ObjectKindMatch { get; private set; }

            internal bool SchemaPresent { get; private set; }

            internal bool SchemaMatch { get; private set; }

            internal bool NameMatch { get; private set; }

            internal bool CreateFormDetected { get; private set; }

            internal bool AlterFormDetected { get; private set; }

            /// <summary>
            /// Reports a kind only when exactly one CREATE was seen and it was not an index. A lone
            /// CREATE INDEX reports "none".
            /// </summary>
            internal string DetectedObjectKind => CreateStatementCount == 1 && firstCreateKind.HasValue
                ? firstCreateKind.Value.ToString()
                : CreateStatementCount > 1 ? "multiple" : "none";

            public override void ExplicitVisit(CreateTableStatement node)
            {
                RecordCreate(MetadataObjectKind.Table, node.SchemaObjectName, isModule: false);
                base.ExplicitVisit(node);
            }

            /// <summary>
            /// Index creation raises the count without RecordCreate, so it never sets identity
            /// flags. A table followed by its index gives a count of 2.
            /// </summary>
            public override void ExplicitVisit(CreateIndexStatement node)
            {
                CreateFormDetected = true;
                CreateStatementCount++;
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(CreateViewStatement node)
            {
                RecordCreate(MetadataObjectKind.View, node.SchemaObjectName, isModule: true);
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(CreateProcedureStatement node)
            {
                RecordCreate(MetadataObjectKind.StoredProcedure, node.ProcedureReference?.Name, isModule: true);
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(CreateFunctionStatement node)
            {
                RecordCreate(FunctionKind(node), node.Name, isModule: true);
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(CreateSequenceStatement node)
            {
                RecordCreate(MetadataObjectKind.Sequence, node.Name, isModule: false);
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(CreateTriggerStatement node)
            {
                RecordCreate(MetadataObjectKind.Trigger, node.Name, isModule: true);
                base.ExplicitVisit(node);
            }

            /// <summary>
            /// ALTER and CREATE OR ALTER for views, procedures and functions leave the CREATE count
            /// alone. They set only the alter flag, which the single-create rules check first.
            /// </summary>
            public override void ExplicitVisit(AlterViewStatement node)
            {
                RecordAlter();
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(AlterProcedureStatement node)
            {
                RecordAlter();
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(AlterFunctionStatement node)
            {
                RecordAlter();
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(CreateOrAlterViewStatement node)
            {
                RecordAlter();
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(CreateOrAlterProcedureStatement node)
            {
                RecordAlter();
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(CreateOrAlterFunctionStatement node)
            {
                RecordAlter();
                base.ExplicitVisit(node);
            }

            /// <summary>
            /// Every call raises the count, but only the first call fills the identity fields, so a
            /// later CREATE cannot overwrite them. For example, CREATE VIEW dbo.V then CREATE TABLE
            /// dbo.T keeps the view's identity with a count of 2.
            /// </summary>
            private void RecordCreate(
                MetadataObjectKind actualKind,
                SchemaObjectName? name,
                bool isModule)
            {
                CreateFormDetected = true;
                CreateStatementCount++;
                if (isModule)
                {
                    ModuleStatementCount++;
                }

                if (CreateStatementCount != 1)
                {
                    return;
                }

                firstCreateKind = actualKind;
                ObjectKindMatch = actualKind == expectedKind;
                // SchemaMatch depends on SchemaPresent, which guards the null-forgiving
                // dereference on the next line.
                SchemaPresent = !string.IsNullOrWhiteSpace(name?.SchemaIdentifier?.Value);
                SchemaMatch = SchemaPresent
                    && string.Equals(name!.SchemaIdentifier!.Value, expectedSchema, StringComparison.OrdinalIgnoreCase);
                NameMatch = string.Equals(name?.BaseIdentifier?.Value, expectedName, StringComparison.OrdinalIgnoreCase);
            }

            private void RecordAlter()
            {
                AlterFormDetected = true;
                ModuleStatementCount++;
            }

            /// <summary>
            /// Uses the same scalar-versus-table rule as the module analysis, so both paths give a
            /// function the same kind.
            /// </summary>
            private static MetadataObjectKind FunctionKind(CreateFunctionStatement node)
            {
                return node.ReturnType is ScalarFunctionReturnType
                    ? MetadataObjectKind.ScalarFunction
                    : MetadataObjectKind.TableValuedFunction;
            }
        }
    }
}
