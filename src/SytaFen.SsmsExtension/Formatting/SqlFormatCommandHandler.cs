/*
 * Turns document text plus caret and selection state into an edit plan, then applies that plan to
 * an editor. CreatePlan works only on its arguments, so it can run on a background thread. Apply
 * does the editor work. Execute chains the two for a single synchronous call.
 */
using System;
using SytaFen.Core.Formatting;

namespace SytaFen.SsmsExtension.Formatting
{
    internal sealed class SqlFormatCommandHandler
    {
        internal const string UndoDescription = "SytaFen: Format SQL";
        private readonly SqlFormatter formatter;
        private readonly SqlFormatTargetResolver targetResolver;

        internal SqlFormatCommandHandler() : this(new SqlFormatter(), new SqlFormatTargetResolver()) { }

        internal SqlFormatCommandHandler(SqlFormatter formatter, SqlFormatTargetResolver targetResolver)
        {
            this.formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));
            this.targetResolver = targetResolver ?? throw new ArgumentNullException(nameof(targetResolver));
        }

        internal SqlFormatCommandOutcome Execute(ISqlFormatEditor editor, SqlFormatterOptions options)
        {
            // A null editor is a normal "nothing to format" result, while null options is a caller
            // error.
            if(editor == null) { return SqlFormatCommandOutcome.Unavailable; }
            if(options == null) { throw new ArgumentNullException(nameof(options)); }
            var plan = CreatePlan(editor.Text, editor.CaretPosition, editor.Selection, editor.IsReadOnly, options);
            return Apply(editor, plan);
        }

        internal SqlFormatEditPlan CreatePlan(string documentText, int caretPosition, SqlTextSpan selection, bool isReadOnly, SqlFormatterOptions options)
        {
            if(documentText == null) { throw new ArgumentNullException(nameof(documentText)); }
            if(options == null) { throw new ArgumentNullException(nameof(options)); }
            // Read-only is checked first, so a read-only view reports ReadOnly even when the
            // selection is empty.
            if(isReadOnly) { return SqlFormatEditPlan.OutcomeOnly(SqlFormatCommandOutcome.ReadOnly); }

            SqlTextSpan target;
            switch(options.Scope)
            {
                case SqlFormattingScope.Selection:
                    target = selection;
                    // With only a caret and no selected text, Selection scope reports NoSelection
                    // instead of widening to the statement or document.
                    if(target.Length == 0) { return SqlFormatEditPlan.OutcomeOnly(SqlFormatCommandOutcome.NoSelection); }
                    break;
                case SqlFormattingScope.CurrentStatement:
                    // The caret is clamped into [0, Length] before the lookup; for example, caret
                    // 120 in 100-character text becomes 100. If no statement can be resolved, the
                    // result is SyntaxError.
                    if(!targetResolver.TryResolveCurrentStatement(documentText, Math.Max(0, Math.Min(documentText.Length, caretPosition)), out target))
                    { return SqlFormatEditPlan.OutcomeOnly(SqlFormatCommandOutcome.SyntaxError); }
                    break;
                case SqlFormattingScope.Document:
                    target = new SqlTextSpan(0, documentText.Length);
                    break;
                default: throw new ArgumentOutOfRangeException(nameof(options));
            }

            // A span that ends past the text, such as a selection taken from a different snapshot,
            // yields Unavailable instead of letting Substring throw.
            if(target.End > documentText.Length) { return SqlFormatEditPlan.OutcomeOnly(SqlFormatCommandOutcome.Unavailable); }
            string targetText = documentText.Substring(target.Start, target.Length);
            var result = formatter.Format(targetText, options);
            if(!result.Succeeded) { return SqlFormatEditPlan.OutcomeOnly(SqlFormatCommandOutcome.SyntaxError); }
            if(!result.Changed) { return SqlFormatEditPlan.OutcomeOnly(SqlFormatCommandOutcome.Unchanged); }
            // The caret becomes an offset inside the target, clamped to the target's length. For
            // target start 40 and length 30: caret 50 gives local 10, caret 10 gives 0 and caret
            // 90 gives 30. The formatter maps that offset into the new text, and target.Start
            // shifts it back to document coordinates.
            int localCaret = Math.Max(0, Math.Min(target.Length, caretPosition - target.Start));
            int updatedCaret = target.Start + result.MapPosition(localCaret);
            // Only Selection scope asks for the replacement to be selected afterwards. The other
            // scopes place the caret at the mapped position.
            return SqlFormatEditPlan.Ready(target, result.Text, updatedCaret, options.Scope == SqlFormattingScope.Selection);
        }

        internal SqlFormatCommandOutcome Apply(ISqlFormatEditor editor, SqlFormatEditPlan plan)
        {
            if(editor == null) { return SqlFormatCommandOutcome.Unavailable; }
            if(plan == null) { throw new ArgumentNullException(nameof(plan)); }
            // Plans without an edit pass their stored outcome straight through, for example
            // NoSelection or Unchanged.
            if(!plan.HasEdit) { return plan.Outcome; }
            if(!editor.TryApply(plan.Target, plan.Replacement, plan.CaretPosition, plan.SelectReplacement, UndoDescription)) { return SqlFormatCommandOutcome.ApplyFailed; }
            return SqlFormatCommandOutcome.Changed;
        }
    }
}
