/*
 * Recases a just-typed built-in keyword when the character at terminatorStart ends it.
 * TryCreateEdit scans the lexical context there and requires the active token to end exactly at
 * that position, to be neither a delimited identifier nor a variable or temp name, and to be a
 * built-in keyword. It then returns an edit that rewrites the token in upper or lower case.
 * IsSafeTerminator lists the characters that count as ending a word.
 */
using System;
using SytaFen.Core.Scanning;

namespace SytaFen.Core.Completion
{
    public sealed class ManualKeywordCasingService
    {
        public bool TryCreateEdit(string text, int terminatorStart, KeywordCaseStyle style, ref CompletionEdit edit)
        {
            // Clearing edit first means a false return never leaves an edit from an earlier call
            // behind.
            edit = null;
            // Preserve and undefined styles produce no edit, and a zero position cannot have a
            // token before it.
            if (text == null
                || terminatorStart <= 0
                || terminatorStart > text.Length
                || !Enum.IsDefined(typeof(KeywordCaseStyle), style)
                || style == KeywordCaseStyle.Preserve)
            {
                return false;
            }

            var scan = SqlLexicalContextScanner.Scan(text, terminatorStart);
            var token = scan.ActiveToken;
            // Tokens starting with '@' or '#' and quoted identifiers are skipped, so variables,
            // temp tables and delimited names keep their casing.
            if (!scan.IsCompletionAllowed
                || token == null
                || token.IsDelimitedIdentifier
                || token.End != terminatorStart
                || token.Text.Length == 0
                || token.Text[0] == '@'
                || token.Text[0] == '#'
                || !KeywordCompletionService.IsBuiltInKeyword(token.Text))
            {
                return false;
            }

            var replacement = style == KeywordCaseStyle.Lowercase
                ? token.Text.ToLowerInvariant()
                : token.Text.ToUpperInvariant();
            // Nothing is edited when the case already matches, for example "SELECT" under the
            // uppercase style.
            if (string.Equals(replacement, token.Text, StringComparison.Ordinal))
            {
                return false;
            }

            edit = new CompletionEdit(token.Start, token.Length, replacement);
            return true;
        }

        public static bool IsSafeTerminator(char character)
        {
            return character == ' '
                || character == '\t'
                || character == '\r'
                || character == '\n'
                || character == ';'
                || character == ',';
        }
    }
}
