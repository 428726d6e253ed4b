/*
 * Tokenizes T-SQL with ScriptDom and offers small helpers on the tokens: case-insensitive
 * comparison, unquoting a name, splitting a dotted name and joining parts back in quoted form.
 */
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SytaFen.Core.Language
{
    public static class SqlLanguageTokens
    {
        public static System.Collections.Generic.IReadOnlyList<TSqlParserToken> Read(string text)
        {
            using (var reader = new System.IO.StringReader(text ?? ""))
            {
                // Parse errors are discarded, and whitespace, comments and the end marker are
                // dropped, so callers index only meaningful tokens.
                return new TSql160Parser(true).GetTokenStream(reader, out _)
                    .Where(token => token.TokenType != TSqlTokenType.WhiteSpace && token.TokenType != TSqlTokenType.SingleLineComment
                        && token.TokenType != TSqlTokenType.MultilineComment && token.TokenType != TSqlTokenType.EndOfFile)
                    .ToArray();
            }
        }

        public static string Name(string text)
        {
            // Brackets are removed and a doubled ]] becomes ]; otherwise surrounding double quotes
            // are trimmed; null yields an empty string.
            return text?.Length > 1 && text[0] == '[' ? text.Substring(1, text.Length - 2).Replace("]]", "]") : text?.Trim('"') ?? "";
        }

        public static bool Is(TSqlParserToken token, string value)
        {
            return string.Equals(token.Text, value, System.StringComparison.OrdinalIgnoreCase);
        }

        public static string[] NameParts(string name)
        {
            var tokens = Read(name);
            // A valid name alternates part, dot, part, so the count must be odd: `[dbo].[T]` gives
            // dbo and T, while `a b` or `a b c` gives an empty array.
            if (tokens.Count == 0 || tokens.Count % 2 == 0) return System.Array.Empty<string>();
            var result = new System.Collections.Generic.List<string>();
            for (var i = 0; i < tokens.Count; i++)
            {
                if (i % 2 != 0)
                {
                    if (!Is(tokens[i], ".")) return System.Array.Empty<string>();
                    continue;
                }
                result.Add(Name(tokens[i].Text));
            }
            return result.ToArray();
        }

        public static string QualifiedName(params string[] parts) => QualifiedName((System.Collections.Generic.IEnumerable<string>)parts);

        public static string QualifiedName(System.Collections.Generic.IEnumerable<string> parts)
        {
            // Parts starting with @ are variables and stay unquoted.
            return string.Join(".", parts.Select(part => part.StartsWith("@", System.StringComparison.Ordinal) ? part : Core.Completion.DatabaseObjectCompletionService.QuoteIdentifier(part)));
        }
    }
}
