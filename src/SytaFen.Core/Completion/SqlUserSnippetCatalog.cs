/*
 * Turns user snippets into template definitions and publishes them as one shared list. Update
 * checks the whole set, converts every snippet with CreateDefinition and only then swaps the array
 * in with a volatile write, so readers of Definitions see either the old or the new complete set.
 * CreateDefinition replaces each [[name]] marker with the bare name and records it as a
 * placeholder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using SytaFen.Core.Language;
using SytaFen.Core.Localization;

namespace SytaFen.Core.Completion
{
    // Converts UI-level user snippets into smart template definitions.
    public static class SqlUserSnippetCatalog
    {
        /// <summary>
        /// Replaced as a whole and never changed in place, so a reader holding the array keeps a
        /// consistent set.
        /// </summary>
        private static SmartTemplateDefinition[] items = Array.Empty<SmartTemplateDefinition>();

        internal static IReadOnlyList<SmartTemplateDefinition> Definitions { get { return Volatile.Read(ref items); } }

        public static void Update(IEnumerable<SqlUserSnippet> snippets)
        {
            SqlUserSnippet[] source = (snippets ?? Array.Empty<SqlUserSnippet>()).ToArray();
            // More than 200 snippets, or two shortcuts differing only in case, reject the whole
            // update.
            if (source.Length > 200 || source.GroupBy(delegate(SqlUserSnippet item) { return item.Shortcut; }, StringComparer.OrdinalIgnoreCase).Any(delegate(IGrouping<string, SqlUserSnippet> group) { return group.Count() != 1; }))
            {
                throw new ArgumentException(UiText.Get("Snippet.Unique"));
            }
            // Every snippet is converted before the write, so one that fails validation or clashes
            // with a built-in trigger throws and leaves the previous set published.
            SmartTemplateDefinition[] converted = source.Select(CreateDefinition).ToArray();
            Volatile.Write(ref items, converted);
        }

        public static SmartTemplateDefinition CreateDefinition(SqlUserSnippet snippet)
        {
            if (snippet == null) { throw new ArgumentNullException("snippet"); }
            snippet.Validate();
            if (SmartTemplateCatalog.BuiltInDefinitions.Any(delegate(SmartTemplateDefinition item) { return item.Trigger.Equals(snippet.Shortcut, StringComparison.OrdinalIgnoreCase); }))
            {
                throw new ArgumentException(UiText.Get("Snippet.BuiltInShortcut"));
            }
            var output = new StringBuilder(); var placeholders = new List<CompletionPlaceholder>(); int last = 0;
            // Example: "SELECT [[col]] FROM t" becomes "SELECT col FROM t" with a placeholder at 7
            // of length 3; a marker name must start with a letter, and other bracketed text is
            // copied unchanged.
            foreach (Match match in Regex.Matches(snippet.Body, @"\[\[([A-Za-z][A-Za-z0-9_]*)\]\]"))
            {
                output.Append(snippet.Body, last, match.Index - last);
                placeholders.Add(new CompletionPlaceholder(output.Length, match.Groups[1].Length));
                output.Append(match.Groups[1].Value);
                last = match.Index + match.Length;
            }
            output.Append(snippet.Body, last, snippet.Body.Length - last);
            return new SmartTemplateDefinition(SmartTemplateKind.UserDefined, snippet.Shortcut, snippet.Title, UiText.Get("Snippet.PersonalHelp"), output.ToString(), placeholders);
        }
    }
}
