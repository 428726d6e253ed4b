/*
 * Turns a module's CREATE script into an ALTER script by rewriting only the header keywords and
 * leaving the rest of the text as written. TryTransform first requires
 * ObjectDefinitionScriptValidator.IsCreateScriptFor to accept the input. It then parses the script
 * and lets ModuleHeaderLocator find the span to replace in the single module statement. After
 * ALTER is spliced in, the result goes back through AlterModuleScriptValidator, so a transform
 * succeeds only when its output passes the kind, schema and name checks of IsAlterScriptFor.
 * ShouldOpenAsAlter is the shared gate for which kinds take part, used by both this class and the
 * validator.
 */
using System.IO;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using global::SytaFen.Core.Metadata;

namespace SytaFen.Core.Navigation;

public static class ModuleDefinitionAlterTransformer
{
    /// <summary>
    /// Procedures, views and both function kinds are accepted; any other kind makes TryTransform
    /// and IsAlterScriptFor return false.
    /// </summary>
    public static bool ShouldOpenAsAlter(MetadataObjectKind kind)
    {
        return kind == MetadataObjectKind.StoredProcedure
            || kind == MetadataObjectKind.View
            || kind == MetadataObjectKind.ScalarFunction
            || kind == MetadataObjectKind.TableValuedFunction;
    }

    public static bool TryTransform(
        string createScript,
        MetadataObjectKind expectedKind,
        string expectedSchema,
        string expectedName,
        out string alterScript)
    {
        // Cleared first so that every false return leaves the out value null.
        alterScript = null;
        if (!ShouldOpenAsAlter(expectedKind)
            || !ObjectDefinitionScriptValidator.IsCreateScriptFor(
                createScript,
                expectedKind,
                expectedSchema,
                expectedName))
        {
            return false;
        }

        var parser = new TSql160Parser(true);
        TSqlFragment fragment;
        System.Collections.Generic.IList<ParseError> errors;
        using (var reader = new StringReader(createScript))
        {
            fragment = parser.Parse(reader, out errors);
        }
        if (fragment == null || errors.Count != 0)
        {
            return false;
        }

        var locator = new ModuleHeaderLocator(expectedKind);
        fragment.Accept(locator);
        // A count above one means the script holds more than one module statement. An offset of -1
        // means the first statement was of another kind or its header keywords were not found.
        if (locator.Count != 1 || locator.ReplacementOffset < 0)
        {
            return false;
        }

        // A zero length marks a script that already starts with ALTER, which is returned
        // unchanged. For CREATE VIEW dbo.V, the six characters of CREATE are swapped for ALTER.
        // For CREATE OR ALTER PROCEDURE at offset 0, the span runs to the end of ALTER at 10 plus
        // 5, so 15 characters become ALTER and the text reads ALTER PROCEDURE.
        alterScript = locator.ReplacementLength == 0
            ? createScript
            : createScript
                .Remove(locator.ReplacementOffset, locator.ReplacementLength)
                .Insert(locator.ReplacementOffset, "ALTER");
        // The spliced text is reparsed and checked, so a splice that yields an invalid or
        // mismatched script is discarded.
        if (!AlterModuleScriptValidator.IsAlterScriptFor(
            alterScript,
            expectedKind,
            expectedSchema,
            expectedName))
        {
            alterScript = null;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Finds where the header of the first module statement starts and how many characters of it to
    /// replace; ReplacementOffset stays -1 when no usable header is found.
    /// </summary>
    private sealed class ModuleHeaderLocator : TSqlFragmentVisitor
    {
        private readonly MetadataObjectKind expectedKind;
        internal int ReplacementOffset { get; private set; } = -1;
        internal ModuleHeaderLocator(MetadataObjectKind expectedKind)
        {
            this.expectedKind = expectedKind;
        }
        internal int Count { get; private set; }
        internal int ReplacementLength { get; private set; }

        public override void ExplicitVisit(CreateViewStatement node)
        {
            Record(MetadataObjectKind.View, node, ModuleHeaderForm.Create);
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(CreateProcedureStatement node)
        {
            Record(MetadataObjectKind.StoredProcedure, node, ModuleHeaderForm.Create);
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(CreateFunctionStatement node)
        {
            Record(node.ReturnType is ScalarFunctionReturnType
                ? MetadataObjectKind.ScalarFunction
                : MetadataObjectKind.TableValuedFunction,
                node,
                ModuleHeaderForm.Create);
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(AlterViewStatement node)
        {
            Record(MetadataObjectKind.View, node, ModuleHeaderForm.Alter);
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(AlterProcedureStatement node)
        {
            Record(MetadataObjectKind.StoredProcedure, node, ModuleHeaderForm.Alter);
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(AlterFunctionStatement node)
        {
            Record(node.ReturnType is ScalarFunctionReturnType
                ? MetadataObjectKind.ScalarFunction
                : MetadataObjectKind.TableValuedFunction,
                node,
                ModuleHeaderForm.Alter);
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(CreateOrAlterViewStatement node)
        {
            Record(MetadataObjectKind.View, node, ModuleHeaderForm.CreateOrAlter);
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(CreateOrAlterProcedureStatement node)
        {
            Record(MetadataObjectKind.StoredProcedure, node, ModuleHeaderForm.CreateOrAlter);
            base.ExplicitVisit(node);
        }

        public override void ExplicitVisit(CreateOrAlterFunctionStatement node)
        {
            Record(node.ReturnType is ScalarFunctionReturnType
                ? MetadataObjectKind.ScalarFunction
                : MetadataObjectKind.TableValuedFunction,
                node,
                ModuleHeaderForm.CreateOrAlter);
            base.ExplicitVisit(node);
        }

        private void Record(MetadataObjectKind kind, TSqlFragment node, ModuleHeaderForm form)
        {
            // Count grows for every module statement of any kind, so a second statement makes
            // TryTransform fail even though nothing is recorded for it.
            Count++;
            if (kind != expectedKind
                || Count != 1
                || node.ScriptTokenStream == null)
            {
                return;
            }
            // An ALTER header needs no change, so the length is zero and only the offset is kept,
            // to show the header was found.
            if (form == ModuleHeaderForm.Alter)
            {
                ReplacementOffset = node.StartOffset;
                ReplacementLength = 0;
                return;
            }
            TSqlParserToken removal = null;
            TSqlParserToken terminalToken = null;
            for (int tokenIndex = node.FirstTokenIndex;
                tokenIndex <= node.LastTokenIndex;
                tokenIndex++)
            {
                TSqlParserToken token = node.ScriptTokenStream[tokenIndex];
                if (removal == null && token.TokenType == TSqlTokenType.Create)
                {
                    removal = token;
                }
                // For CREATE OR ALTER the scan stops at the ALTER keyword, so the span covers
                // CREATE, OR and whatever whitespace or comments lie between them. For a plain
                // CREATE the loop runs on, but removal keeps its first hit.
                if (form == ModuleHeaderForm.CreateOrAlter
                    && token.TokenType == TSqlTokenType.Alter)
                {
                    terminalToken = token;
                    break;
                }
            }
            if (removal == null || (form == ModuleHeaderForm.CreateOrAlter && terminalToken == null))
            {
                return;
            }
            ReplacementOffset = removal.Offset;
            // The fallbacks 6 and 5 are the lengths of CREATE and ALTER, used when a token carries
            // no text.
            ReplacementLength = form == ModuleHeaderForm.Create
                ? removal.Text?.Length ?? 6
                : terminalToken.Offset + (terminalToken.Text?.Length ?? 5) - removal.Offset;
        }
    }

    private enum ModuleHeaderForm
    {
        Create,
        Alter,
        CreateOrAlter
    }
}
