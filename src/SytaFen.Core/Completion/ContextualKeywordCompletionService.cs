/*
 * Decides whether the caret sits where only ASC or DESC can follow, and filters two small fixed
 * keyword lists for that position and for the procedure category after CREATE. The static context
 * test scans the text up to the caret and looks at the token before the word being typed. Both
 * suggestion methods hand their list to one shared KeywordCompletionService, which applies the
 * prefix and case style. A caller checks the context first and then asks for the matching
 * suggestions.
 */
using System;
using System.Collections.Generic;
using SytaFen.Core.Language;
using SytaFen.Core.Scanning;

namespace SytaFen.Core.Completion
{
    /// <summary>Offers the few keywords that only one clause position accepts.</summary>
    public sealed class ContextualKeywordCompletionService
    {
        private static readonly string[] OrderByDirections = { "ASC", "DESC" };
        private static readonly string[] ProcedureCategories = { "PROCEDURE", "PROC" };

        private readonly KeywordCompletionService keywordService = new KeywordCompletionService();

        /// <summary>
        /// Returns whether the caret follows a complete ORDER BY expression, where ASC or DESC may be typed.
        /// </summary>
        public static bool IsOrderByDirectionContext(string text, int caretPosition)
        {
            if (text == null || caretPosition < 0 || caretPosition > text.Length)
            {
                return false;
            }

            SqlFastScanResult scan = SqlLexicalContextScanner.Scan(text, caretPosition);
            SqlScanToken previous = scan.PreviousToken;
            int wordStart = scan.ActiveToken?.Start ?? caretPosition;
            // Besides the scanner's own gates, the previous token must end before the typed word
            // starts, or before the caret when nothing is typed, so a caret touching the previous
            // token does not count.
            if (!scan.IsCompletionAllowed || scan.IsAfterAliasDot || previous == null || previous.End >= wordStart)
            {
                return false;
            }

            // An empty prefix passes. A typed prefix must begin one of the two keywords, ignoring
            // case, so "de" keeps the context and "x" drops it.
            if (scan.Prefix.Length != 0
                && !"ASC".StartsWith(scan.Prefix, StringComparison.OrdinalIgnoreCase)
                && !"DESC".StartsWith(scan.Prefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // An expression ends at a number, a literal, a closing parenthesis, END, or an
            // identifier that is delimited or is not a built-in keyword. A caret right after a
            // clause keyword therefore fails this test.
            bool endsExpression = previous.Kind == SqlTokenKind.Number
                || previous.Kind == SqlTokenKind.Literal
                || previous.Text == ")"
                || string.Equals(previous.Text, "END", StringComparison.OrdinalIgnoreCase)
                || (previous.Kind == SqlTokenKind.Identifier
                    && (previous.IsDelimitedIdentifier || !KeywordCompletionService.IsBuiltInKeyword(previous.Text)));
            // The token tests run first, and the ORDER BY clause check runs only when they pass.
            return endsExpression && SqlLanguageCompletionService.IsOrderBy(text, caretPosition);
        }

        public IReadOnlyList<KeywordSuggestion> GetOrderByDirectionSuggestions(string prefix, KeywordCaseStyle caseStyle)
        {
            return keywordService.Filter(OrderByDirections, prefix, caseStyle);
        }

        /// <summary>Category keywords that open a procedure definition after CREATE.</summary>
        public IReadOnlyList<KeywordSuggestion> GetProcedureCategorySuggestions(string prefix, KeywordCaseStyle caseStyle)
        {
            return keywordService.Filter(ProcedureCategories, prefix, caseStyle);
        }
    }
}
