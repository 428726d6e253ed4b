/*
 * Offers snippet-style template completions for SQL text. A template is offered only when the
 * caret sits at the end of a word of two or more characters that is the first non-blank text on
 * its line, and the lexical scanner allows completion with no known statement context and no alias
 * dot. GetSuggestions checks its arguments, gets that token, and matches it against the catalog
 * triggers. For each match it adjusts keyword case and builds an edit that replaces the typed
 * word. IsAvailable shares TryGetSafeToken and the same prefix test, so both methods agree on when
 * templates apply.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using SytaFen.Core.Scanning;

namespace SytaFen.Core.Completion
{
    public sealed class SmartTemplateCompletionService
    {
        private static readonly Regex UppercaseKeywords = new Regex(
            @"\b(DECLARE|CURSOR|LOCAL|FAST_FORWARD|FOR|SELECT|FROM|OPEN|FETCH|NEXT|INTO|WHILE|BEGIN|END|CLOSE|DEALLOCATE|IF|ELSE|TRY|CATCH|THROW|TRANSACTION|COMMIT|ROLLBACK)\b",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Each suggestion carries an edit over the span of the typed token, so accepting it
        /// replaces what the user typed rather than adding to it.
        /// </summary>
        public IReadOnlyList<SmartTemplateSuggestion> GetSuggestions(
            string text,
            int caretPosition,
            KeywordCaseStyle keywordCaseStyle)
        {
            if (text == null)
            {
                throw new ArgumentNullException(nameof(text));
            }

            // The caret may equal text.Length, which means it sits at the very end of the text.
            if (caretPosition < 0 || caretPosition > text.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(caretPosition));
            }

            // Enum.IsDefined rejects integers that were cast to the enum but have no named value.
            if (!Enum.IsDefined(typeof(KeywordCaseStyle), keywordCaseStyle))
            {
                throw new ArgumentOutOfRangeException(nameof(keywordCaseStyle));
            }

            CompletionToken token;

            if (!TryGetSafeToken(text, caretPosition, out token))
            {
                return Array.Empty<SmartTemplateSuggestion>();
            }

            var suggestions = new List<SmartTemplateSuggestion>();

            // The prefix test ignores case, so the token "se" matches any trigger that begins with
            // "SE", "Se" or "se".
            foreach (SmartTemplateDefinition definition in SmartTemplateCatalog
                .Definitions
                .Where(item => item.Trigger.StartsWith(token.Text, StringComparison.OrdinalIgnoreCase)))
            {
                // User-defined templates are inserted exactly as written; only built-in templates
                // go through keyword-case rendering.
                var renderedTemplate = definition.Kind == SmartTemplateKind.UserDefined
                    ? definition.TemplateText
                    : Render(definition.TemplateText, keywordCaseStyle);

                // Placeholder offsets come from the unrendered template text. They stay valid
                // after Render because lowercasing these ASCII keywords keeps the text the same
                // length.
                var placeholders = definition.Placeholders
                    .Select(item => new CompletionPlaceholder(item.Start, item.Length))
                    .ToArray();

                suggestions.Add(new SmartTemplateSuggestion(
                    definition,
                    renderedTemplate,
                    new CompletionEdit(token.Start, token.Length, renderedTemplate, placeholders)));
            }

            return new ReadOnlyCollection<SmartTemplateSuggestion>(suggestions);
        }

        /// <summary>
        /// This is a cheaper yes/no check with the same rules as GetSuggestions, but it builds no
        /// suggestions and does not validate its arguments first.
        /// </summary>
        public bool IsAvailable(string text, int caretPosition)
        {
            CompletionToken token;

            return TryGetSafeToken(text, caretPosition, out token)
                   && SmartTemplateCatalog.Definitions.Any(
                       item => item.Trigger.StartsWith(
                           token.Text,
                           StringComparison.OrdinalIgnoreCase));
        }

        private static bool TryGetSafeToken(string text, int caretPosition, out CompletionToken token)
        {
            token = null;

            SqlFastScanResult scan = SqlLexicalContextScanner.Scan(text, caretPosition);

            // Rejects a token when the caret is inside it rather than at its end, and rejects
            // single-character tokens, so typing one letter never triggers a template.
            if (!scan.IsCompletionAllowed
                || scan.StatementContext != SqlStatementContext.Unknown
                || scan.IsAfterAliasDot
                || scan.ActiveToken == null
                || scan.ActiveToken.End != caretPosition
                || scan.ActiveToken.Length < 2)
            {
                return false;
            }

            int tokenLineStart = scan.ActiveToken.Start;

            // Walks back to the start of the line; it stops after either '\r' or '\n', so both
            // CRLF and LF line endings work.
            while (tokenLineStart > 0
                   && text[tokenLineStart - 1] != '\r'
                   && text[tokenLineStart - 1] != '\n')
            {
                tokenLineStart--;
            }

            // Any non-whitespace before the token on the same line cancels the suggestion. "  cur"
            // qualifies, but in "SELECT cur" the 'S' makes the method return false.
            for (int index = tokenLineStart; index < scan.ActiveToken.Start; index++)
            {
                if (!char.IsWhiteSpace(text[index]))
                {
                    return false;
                }
            }

            token = new CompletionToken(
                scan.ActiveToken.Start,
                scan.ActiveToken.Length,
                scan.ActiveToken.Text);

            return true;
        }

        /// <summary>
        /// Only the Lowercase style rewrites keywords; every other defined style returns the
        /// template text unchanged.
        /// </summary>
        private static string Render(string text, KeywordCaseStyle style)
        {
            return style == KeywordCaseStyle.Lowercase
                ? UppercaseKeywords.Replace(
                    text,
                    match => match.Value.ToLowerInvariant())
                : text;
        }
    }
}
