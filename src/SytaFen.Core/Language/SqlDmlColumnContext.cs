/*
 * Recognizes a caret inside the column list of an INSERT or the SET list of an UPDATE, using only
 * the tokens before the word being typed. Detect finds the statement keyword, reads a one- or
 * two-part target name, and checks that the caret follows the opener or a comma. It also records
 * the columns already written so callers can hide them, and StatementStart lets a caller rewrite
 * the statement over the same target.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SytaFen.Core.Scanning;

namespace SytaFen.Core.Language
{
    public sealed class SqlDmlColumnContext
    {
        private SqlDmlColumnContext(string target, int statementStart, bool insert, IEnumerable<string> used)
        {
            Target = target;
            StatementStart = statementStart;
            IsInsert = insert;
            UsedColumns = used.ToArray();
        }

        public string Target { get; }

        public int StatementStart { get; }

        public bool IsInsert { get; }

        public IReadOnlyList<string> UsedColumns { get; }

        public static SqlDmlColumnContext Detect(string text, int caret)
        {
            var scan = SqlLexicalContextScanner.Scan(text, caret);
            if (!scan.IsCompletionAllowed) return null;

            var activeStart = scan.ActiveToken?.Start ?? caret;
            // Cutting at the start of the active token keeps a half-typed name out of UsedColumns
            // and out of the trailing-comma check.
            var tokens = SqlLanguageTokens.Read(text.Substring(0, activeStart));
            var statement = -1;
            for (var i = 0; i < tokens.Count; i++)
            {
                // A semicolon or GO closes the statement, so only an INSERT or UPDATE after the
                // last terminator counts, and a later keyword replaces an earlier one.
                if (SqlLanguageTokens.Is(tokens[i], ";") || tokens[i].TokenType == TSqlTokenType.Go) statement = -1;
                if (SqlLanguageTokens.Is(tokens[i], "INSERT") || SqlLanguageTokens.Is(tokens[i], "UPDATE")) statement = i;
            }
            if (statement < 0) return null;

            var insert = SqlLanguageTokens.Is(tokens[statement], "INSERT");
            var index = statement + 1;
            if (index < tokens.Count && SqlLanguageTokens.Is(tokens[index], "INTO")) index++;
            var target = new List<string>();
            while (index < tokens.Count && !SqlLanguageTokens.Is(tokens[index], "(") && !SqlLanguageTokens.Is(tokens[index], "SET"))
            {
                if (SqlLanguageTokens.Is(tokens[index], "."))
                {
                    index++;
                    continue;
                }
                if (tokens[index].TokenType != TSqlTokenType.Identifier && tokens[index].TokenType != TSqlTokenType.QuotedIdentifier && tokens[index].TokenType != TSqlTokenType.Variable) return null;
                target.Add(SqlLanguageTokens.Name(tokens[index].Text));
                index++;
            }
            // Three-part names are rejected, as is running out of tokens before the ( or SET.
            if (target.Count == 0 || target.Count > 2 || index >= tokens.Count) return null;
            if (insert && !SqlLanguageTokens.Is(tokens[index], "(") || !insert && !SqlLanguageTokens.Is(tokens[index], "SET")) return null;

            var provider = tokens.Skip(index + 1).ToArray();
            // A closing parenthesis means the INSERT column list is already finished.
            if (insert && provider.Any(token => SqlLanguageTokens.Is(token, ")"))) return null;
            if (!insert && provider.Any(token => new[] { "WHERE", "FROM", "OUTPUT" }.Any(word => SqlLanguageTokens.Is(token, word)))) return null;
            // The caret must follow the opener directly or a comma: `SET A = 1, ` passes, `SET A =
            // 1` does not.
            if (provider.Length > 0 && !SqlLanguageTokens.Is(provider[provider.Length - 1], ",")) return null;

            // For INSERT every non-comma token is a listed column, so `INSERT INTO dbo.T (A, [B],
            // ` gives target [dbo].[T] and used A, B; for UPDATE only a token directly before =
            // counts, so `SET A = B + 1, ` gives just A.
            return new SqlDmlColumnContext(SqlLanguageTokens.QualifiedName(target), tokens[statement].Offset, insert,
                insert ? provider.Where(token => !SqlLanguageTokens.Is(token, ",")).Select(token => SqlLanguageTokens.Name(token.Text))
                    : provider.Select((token, i) => i + 1 < provider.Length && SqlLanguageTokens.Is(provider[i + 1], "=") ? SqlLanguageTokens.Name(token.Text) : null).Where(name => name != null));
        }
    }
}
