/*
 * Tests check the format command handler and the formatter on a two-statement script.
 * StringSqlEditor sends its edits through SqlFormatEditApplicator and logs each undo transaction
 * as "description:complete" or "description:cancel". The scope option decides which span gets
 * rewritten, while the casing and comma options decide the shape of the output.
 */
using System.Collections.Generic;
using SytaFen.Core.Formatting;
using SytaFen.SsmsExtension.Formatting;
using Xunit;

namespace SytaFen.SsmsExtension.Tests
{
    public sealed class FormatSqlJobTests
    {
        /// <summary>
        /// "select 1;" is 9 characters, so the second statement starts at offset 10, after the
        /// newline.
        /// </summary>
        private const string Script = "select 1;\nselect a,b from t";

        [Theory]
        [InlineData(SqlFormattingScope.Selection, "SELECT\n    1;\nselect a,b from t")]
        [InlineData(SqlFormattingScope.CurrentStatement, "select 1;\nSELECT\n    a,\n    b\nFROM t")]
        [InlineData(SqlFormattingScope.Document, "SELECT\n    1;\nSELECT\n    a,\n    b\nFROM t")]
        public void FormatsTargetOfScopeInOneUndoTransaction(SqlFormattingScope scope, string expected)
        {
            // TryReplace reads the span as start 0 and length 8, which covers "select 1" without
            // its semicolon. With the caret at the end, CurrentStatement reformats only the second
            // statement, while Selection leaves it alone.
            var editor = new StringSqlEditor(Script) { Selection = new SqlTextSpan(0, 8), CaretPosition = Script.Length };

            var outcome = new SqlFormatCommandHandler().Execute(editor, Options(scope, SqlFormattingKeywordCasing.Upper, SqlFormattingCommaStyle.Trailing));

            Assert.Equal(SqlFormatCommandOutcome.Changed, outcome);
            Assert.Equal(expected, editor.Text);
            // One completed transaction, whatever the scope.
            Assert.Equal(new[] { "SytaFen: Format SQL:complete" }, editor.Undo);
        }

        /// <summary>
        /// In the first case the syntax error stops the command before any transaction opens, so
        /// the undo log stays empty. In the second case the editor refuses the replacement, so the
        /// transaction is cancelled and the text stays as it was.
        /// </summary>
        [Theory]
        [InlineData("select a from where (", false, "SyntaxError", new string[0])]
        [InlineData(Script, true, "ApplyFailed", new[] { "SytaFen: Format SQL:cancel" })]
        public void FailureLeavesTextUnchanged(string text, bool rejectEdits, string outcome, string[] undo)
        {
            var editor = new StringSqlEditor(text) { RejectEdits = rejectEdits };

            Assert.Equal(outcome, new SqlFormatCommandHandler().Execute(editor, SqlFormatterOptions.Default).ToString());
            Assert.Equal(text, editor.Text);
            Assert.Equal(undo, editor.Undo);
        }

        /// <summary>
        /// Preserve keeps the source spelling ("Select", "fRoM"). Leading moves each comma to the
        /// start of the following item's line.
        /// </summary>
        [Theory]
        [InlineData(SqlFormattingKeywordCasing.Upper, SqlFormattingCommaStyle.Trailing, "SELECT\n    a,\n    b\nFROM t")]
        [InlineData(SqlFormattingKeywordCasing.Lower, SqlFormattingCommaStyle.Leading, "select\n    a\n    , b\nfrom t")]
        [InlineData(SqlFormattingKeywordCasing.Preserve, SqlFormattingCommaStyle.Trailing, "Select\n    a,\n    b\nfRoM t")]
        public void FormatterFollowsCasingAndCommaOptions(SqlFormattingKeywordCasing casing, SqlFormattingCommaStyle comma, string expected)
        {
            var result = new SqlFormatter().Format("Select a,b fRoM t", Options(SqlFormattingScope.Document, casing, comma));

            Assert.Equal(expected, result.Text);
        }

        /// <summary>
        /// Indent width 4 and multiline list and predicate layouts are fixed, so only scope, casing
        /// and comma style vary between tests.
        /// </summary>
        private static SqlFormatterOptions Options(SqlFormattingScope scope, SqlFormattingKeywordCasing casing, SqlFormattingCommaStyle comma) =>
            new SqlFormatterOptions(scope, casing, 4, SqlFormattingListLayout.Multiline, SqlFormattingPredicateLayout.Multiline, comma);
    }

    /// <summary>An editor over a string whose edits run through the program's undo-transaction applicator.</summary>
    internal sealed class StringSqlEditor : ISqlFormatEditor, ISqlFormatEditTarget, ISqlFormatUndoHistory, ISqlFormatUndoTransaction
    {
        /// <summary>
        /// Holds the description passed to the most recent CreateTransaction. The editor returns
        /// itself as the transaction, so Complete and Cancel tag their undo entries with that
        /// single value.
        /// </summary>
        private string description;

        internal StringSqlEditor(string text) { Text = text; }

        public bool IsReadOnly => false;
        public string Text { get; private set; }
        public int CaretPosition { get; set; }
        public SqlTextSpan Selection { get; set; }
        internal bool RejectEdits { get; set; }
        internal List<string> Undo { get; } = new List<string>();

        /// <summary>
        /// The editor passes itself as both the edit target and the undo history. The caret moves
        /// only after the applicator reports success, and retainSelection is ignored.
        /// </summary>
        public bool TryApply(SqlTextSpan target, string replacement, int caretPosition, bool retainSelection, string undoDescription)
        {
            if (!new SqlFormatEditApplicator().TryApply(this, this, target, replacement, undoDescription)) return false;
            CaretPosition = caretPosition;
            return true;
        }

        /// <summary>
        /// When RejectEdits is set the text is left alone. Otherwise the span is spliced out by
        /// Start and Length, so span (0, 8) on Script replaces "select 1".
        /// </summary>
        public bool TryReplace(SqlTextSpan target, string replacement)
        {
            if (RejectEdits) return false;
            Text = Text.Remove(target.Start, target.Length).Insert(target.Start, replacement);
            return true;
        }

        public ISqlFormatUndoTransaction CreateTransaction(string undoDescription) { description = undoDescription; return this; }
        public void Complete() => Undo.Add(description + ":complete");
        public void Cancel() => Undo.Add(description + ":cancel");
        /// <summary>
        /// Disposal does nothing, so the undo log holds only Complete and Cancel entries.
        /// </summary>
        public void Dispose() { }
    }
}
