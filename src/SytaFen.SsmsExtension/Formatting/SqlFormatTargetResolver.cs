using System.Collections.Generic;
using System.IO;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SytaFen.Core.Formatting;

namespace SytaFen.SsmsExtension.Formatting
{
    /// <summary>
    /// Resolves the top-level statement at the caret for the current-statement scope. A caret in
    /// the whitespace after a statement belongs to that statement; before the first, to the first.
    /// </summary>
    internal sealed class SqlFormatTargetResolver
    {
        internal bool TryResolveCurrentStatement(string documentText, int caretPosition, out SqlTextSpan target)
        {
            target = default(SqlTextSpan);
            TSqlScript script;
            IList<ParseError> errors;
            using (var reader = new StringReader(documentText))
            {
                // Parsed with quoted identifiers on.
                script = new TSql160Parser(true).Parse(reader, out errors) as TSqlScript;
            }

            // Any parse error gives no target, never a partial one.
            if (script == null || errors.Count != 0) { return false; }
            TSqlStatement current = null;
            foreach (TSqlBatch batch in script.Batches)
            {
                foreach (TSqlStatement statement in batch.Statements)
                {
                    // Keeps the last statement starting at or before the caret, and always the
                    // first statement. With statements at 0 and 20, caret 15 picks the first and
                    // caret 25 the second.
                    if (current != null && statement.StartOffset > caretPosition) { break; }
                    current = statement;
                }
            }

            if (current == null) { return false; }
            target = new SqlTextSpan(current.StartOffset, current.FragmentLength);
            return true;
        }
    }
}
