/*
 * Immutable description of one CREATE template. It holds its kind, catalog keys for display text
 * and description, the template text with [[Name]] markers reduced to bare names, and placeholder
 * spans that point at those names. FromMarkedTemplate validates its inputs, parses the markers in
 * a single left-to-right pass and builds the instance. The filter phrases are internal and are
 * read only by CreateTemplateCatalog for matching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SytaFen.Core.Completion;
using SytaFen.Core.Localization;

namespace SytaFen.Core.Creation
{
    public sealed class CreateTemplateDefinition
    {
        private readonly string displayText;
        private readonly string description;

        private CreateTemplateDefinition(
            CreateTemplateKind kind,
            string displayText,
            string description,
            string templateText,
            IEnumerable<CompletionPlaceholder> placeholders,
            IEnumerable<string> filterPhrases)
        {
            Kind = kind;
            this.displayText = displayText;
            this.description = description;
            TemplateText = templateText;
            Placeholders = Array.AsReadOnly(placeholders.ToArray());
            FilterPhrases = Array.AsReadOnly(filterPhrases.ToArray());
        }

        public CreateTemplateKind Kind { get; }
        /// <summary>
        /// Resolved through UiText.CatalogText on every read rather than cached, so the result
        /// follows whatever that lookup returns at the time of the call.
        /// </summary>
        public string DisplayText => UiText.CatalogText(displayText);
        public string Description => UiText.CatalogText(description);
        public string TemplateText { get; }
        public IReadOnlyList<CompletionPlaceholder> Placeholders { get; }
        internal IReadOnlyList<string> FilterPhrases { get; }

        internal static CreateTemplateDefinition FromMarkedTemplate(
            CreateTemplateKind kind,
            string displayText,
            string description,
            string markedTemplate,
            params string[] filterPhrases)
        {
            if (string.IsNullOrWhiteSpace(displayText))
            {
                throw new ArgumentException("A display text is required.", nameof(displayText));
            }
            if (string.IsNullOrWhiteSpace(description))
            {
                throw new ArgumentException("A description is required.", nameof(description));
            }
            if (markedTemplate == null)
            {
                throw new ArgumentNullException(nameof(markedTemplate));
            }
            // An empty phrase list is rejected because the catalog could never match such a
            // template.
            if (filterPhrases == null || filterPhrases.Length == 0)
            {
                throw new ArgumentException("At least one filter phrase is required.", nameof(filterPhrases));
            }

            var rendered = new StringBuilder(markedTemplate.Length);
            var placeholders = new List<CompletionPlaceholder>();
            var sourceIndex = 0;
            // Copies the text between markers, then appends each name and records its start within
            // the rendered text. Example: "dbo.[[T]];" renders as "dbo.T;" with a placeholder at
            // start 4 and length 1.
            while (sourceIndex < markedTemplate.Length)
            {
                var placeholderStart = markedTemplate.IndexOf("[[", sourceIndex, StringComparison.Ordinal);
                if (placeholderStart < 0)
                {
                    rendered.Append(markedTemplate, sourceIndex, markedTemplate.Length - sourceIndex);
                    break;
                }

                rendered.Append(markedTemplate, sourceIndex, placeholderStart - sourceIndex);
                var nameStart = placeholderStart + 2;
                var nameEnd = markedTemplate.IndexOf("]]", nameStart, StringComparison.Ordinal);
                // An unclosed "[[" or an empty "[[]]" throws. A stray "]]" outside a marker is
                // copied literally. Because the search for "]]" begins after "[[", "[[a[[b]]"
                // gives the name "a[[b".
                if (nameEnd < 0 || nameEnd == nameStart)
                {
                    throw new ArgumentException("Template placeholder markup is invalid.", nameof(markedTemplate));
                }

                var name = markedTemplate.Substring(nameStart, nameEnd - nameStart);
                var renderedStart = rendered.Length;
                rendered.Append(name);
                placeholders.Add(new CompletionPlaceholder(renderedStart, name.Length));
                // Resumes after the closing "]]", so text following the last marker is appended on
                // the next pass.
                sourceIndex = nameEnd + 2;
            }

            return new CreateTemplateDefinition(
                kind,
                displayText,
                description,
                rendered.ToString(),
                placeholders,
                filterPhrases);
        }
    }
}
