/*
 * Turns a chosen CREATE template into a CompletionEdit at the caret. It detects the create
 * context, checks that the definition is still among the catalog matches, and asks
 * CreateBatchSafety how the edit relates to earlier text. When a separator is required, the
 * replacement is widened back over preceding whitespace and a GO batch separator is prepended.
 * Placeholder spans are then shifted by the separator's length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaFen.Core.Completion;

namespace SytaFen.Core.Creation
{
    public static class CreateTemplateRenderer
    {
        public static bool TryCreateEdit(
            string text,
            int caretPosition,
            CreateTemplateDefinition definition,
            out CompletionEdit edit)
        {
            // Collapses every non-success reason to false; callers that need the reason use
            // CreateEdit.
            return CreateEdit(text, caretPosition, definition, out edit) == CreateTemplateEditResult.Success;
        }

        public static CreateTemplateEditResult CreateEdit(
            string text,
            int caretPosition,
            CreateTemplateDefinition definition,
            out CompletionEdit edit)
        {
            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            // Returns ContextUnavailable both when no create context is found and when the typed
            // filter no longer matches this definition's kind.
            if (!CreateContextDetector.TryDetect(text, caretPosition, out var context) ||
                !CreateTemplateCatalog.GetMatches(context).Any(candidate => candidate.Definition.Kind == definition.Kind))
            {
                edit = null;
                return CreateTemplateEditResult.ContextUnavailable;
            }

            var safety = CreateBatchSafety.Analyze(text, context.ReplacementStart, definition.Kind);
            if (safety == CreateBatchDisposition.UnsafeBoundary)
            {
                edit = null;
                return CreateTemplateEditResult.UnsafeBatchBoundary;
            }

            var replacementStart = context.ReplacementStart;
            var replacementLength = context.ReplacementLength;
            var separator = string.Empty;
            // Example: with "SELECT 1\r\n\r\nCREATE TAB" and the replacement starting at index 12,
            // the start moves back to 8 and the length grows by 4. The 8-character separator
            // "\r\nGO\r\n\r\n" replaces those blank lines.
            if (safety == CreateBatchDisposition.SeparatorRequired)
            {
                replacementStart = StartOfTrailingWhitespace(text, context.ReplacementStart);
                replacementLength += context.ReplacementStart - replacementStart;
                separator = CreateBatchSeparator(text);
            }

            var placeholders = OffsetPlaceholders(definition.Placeholders, separator.Length);
            edit = new CompletionEdit(
                replacementStart,
                replacementLength,
                separator + definition.TemplateText,
                placeholders);
            return CreateTemplateEditResult.Success;
        }

        /// <summary>
        /// Stops at the start of the text or at the first non-whitespace character, returning
        /// createStart unchanged when nothing precedes it.
        /// </summary>
        private static int StartOfTrailingWhitespace(string text, int createStart)
        {
            var start = createStart;
            while (start > 0 && char.IsWhiteSpace(text[start - 1]))
            {
                start--;
            }

            return start;
        }

        private static string CreateBatchSeparator(string text)
        {
            var newLine = PreferredNewLine(text);
            return newLine + "GO" + newLine + newLine;
        }

        /// <summary>
        /// Follows the last '\n' in the text: CRLF when it is preceded by '\r', LF otherwise, and
        /// CRLF when the text contains no newline at all.
        /// </summary>
        private static string PreferredNewLine(string text)
        {
            var newlineIndex = text.LastIndexOf('\n');
            return newlineIndex < 0
                ? "\r\n"
                : (newlineIndex > 0 && text[newlineIndex - 1] == '\r') ? "\r\n" : "\n";
        }

        private static IEnumerable<CompletionPlaceholder> OffsetPlaceholders(
            IEnumerable<CompletionPlaceholder> placeholders,
            int offset)
        {
            // Shifts each span by the separator length so it still covers its name after the
            // separator is prepended; the offset is 0 when no separator is added.
            return placeholders.Select(item => new CompletionPlaceholder(item.Start + offset, item.Length));
        }
    }
}
