/*
 * Offers completion for T-SQL ALTER statements in an editor buffer. AlterContextDetector searches
 * back from the caret for a whole-word ALTER that starts a statement. It splits the text between
 * that keyword and the caret into words and records how far the user has typed.
 * AlterAssistantService uses that context to offer either category keywords such as PROCEDURE or
 * VIEW, or non-system objects from a metadata snapshot whose names match the typed prefix. Each
 * suggestion's edit replaces the span from ALTER to the caret. TryCreateModuleEdit replaces the
 * same span with a supplied module ALTER script, adding a GO batch separator when the batch
 * analysis asks for one.
 */
using SytaFen.Core.Completion;
using SytaFen.Core.Context;
using SytaFen.Core.Creation;
using SytaFen.Core.Localization;
using SytaFen.Core.Metadata;
using SytaFen.Core.Navigation;
using SytaFen.Core.Scanning;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SytaFen.Core.Alteration
{
    /// <summary>
    /// Unspecified is reported when no category keyword has been resolved yet, or when no ALTER
    /// context was found.
    /// </summary>
    public enum AlterAssistantTargetKind { Unspecified, StoredProcedure, View, Function, Table, Sequence }

    public enum AlterCompletionStage
    {
        /// <summary>
        /// Nothing has been typed after ALTER except whitespace or comments, or the caret sits
        /// directly after the keyword.
        /// </summary>
        CategoryExpected,
        /// <summary>
        /// The first word is not a full category keyword, for example "ALTER PRO" or "ALTER INDEX".
        /// </summary>
        CategoryPrefix,
        /// <summary>
        /// The first word is a full category keyword and the caret touches its end, as in "ALTER
        /// VIEW|".
        /// </summary>
        CategoryKeywordComplete,
        /// <summary>
        /// A full category keyword is followed by trivia or further words, as in "ALTER VIEW " or
        /// "ALTER VIEW dbo".
        /// </summary>
        ObjectNameExpected
    }

    /// <summary>
    /// The replacement span runs from the start of ALTER to the caret. The active word is the last
    /// token before the caret, or an empty word at the caret once trivia follows that token.
    /// FilterText holds the words after ALTER joined by single spaces.
    /// </summary>
    public sealed class AlterContext
    {
        internal AlterContext(int replacementStart, int replacementLength, int activeWordStart,
            int activeWordLength, string activeWordText, string filterText, AlterCompletionStage stage)
        {
            ReplacementStart = replacementStart; ReplacementLength = replacementLength;
            ActiveWordStart = activeWordStart; ActiveWordLength = activeWordLength;
            ActiveWordText = activeWordText ?? throw new ArgumentNullException(nameof(activeWordText));
            FilterText = filterText ?? throw new ArgumentNullException(nameof(filterText)); Stage = stage;
        }

        public int ReplacementStart { get; }
        public int ReplacementLength { get; }
        public int ActiveWordStart { get; }
        public int ActiveWordLength { get; }
        public string ActiveWordText { get; }
        public string FilterText { get; }
        public AlterCompletionStage Stage { get; }
    }

    public static class AlterContextDetector
    {
        private const string Keyword = "ALTER";
        private const int MaximumPrefixLength = 256;

        /// <summary>
        /// The scanner must allow completion at the caret. ALTER occurrences are then tried from
        /// the one nearest the caret outwards. The first that is a whole word, sits where the
        /// scanner allows completion, starts a statement and parses cleanly supplies the context.
        /// </summary>
        public static bool TryDetect(string text, int caretPosition, out AlterContext context)
        {
            context = null;
            if (text == null || caretPosition < 0 || caretPosition > text.Length
                || !SqlLexicalContextScanner.IsCompletionAllowed(text, caretPosition)) return false;
            // Only keywords that lie wholly inside the 256 characters before the caret are found;
            // with the caret at 1000, the search covers positions 744 to 999.
            int lowerBound = Math.Max(0, caretPosition - MaximumPrefixLength);
            // Each later search stops before the previous match's start, so matches are visited
            // from nearest to farthest without repeats.
            for (var start = LastIndex(text, lowerBound, caretPosition); start >= lowerBound;
                 start = LastIndex(text, lowerBound, start))
            {
                if (IsWholeKeyword(text, start, caretPosition)
                    && SqlLexicalContextScanner.IsCompletionAllowed(text, start) && IsStatementStart(text, start)
                    && TryParseSegment(text, start, caretPosition, out context)) return true;
                if (start == 0) break;
            }
            context = null;
            return false;
        }

        /// <summary>
        /// Searches text[start, end) backwards, so a match must fit entirely in that range; it
        /// returns -1 when fewer than five characters remain.
        /// </summary>
        private static int LastIndex(string text, int start, int end)
        {
            int length = end - start;
            return length < Keyword.Length ? -1
                : text.LastIndexOf(Keyword, end - 1, length, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rejects "ALTERED" or "XALTER" by requiring non-token characters on both sides; a keyword
        /// that ends exactly at the caret counts as whole.
        /// </summary>
        private static bool IsWholeKeyword(string text, int start, int caret)
        {
            int end = start + Keyword.Length; if (end > caret) return false;
            return (start == 0 || !CompletionTokenLocator.IsTokenCharacter(text[start - 1]))
                && (end == caret || !CompletionTokenLocator.IsTokenCharacter(text[end]));
        }

        /// <summary>
        /// Reads from just after ALTER up to the caret. It skips whitespace, line comments and
        /// nested block comments, and collects runs of token characters as words. Any other
        /// character, or a block comment still open at the caret, makes the parse fail, so that
        /// ALTER is not treated as the header being typed.
        /// </summary>
        private static bool TryParseSegment(string text, int alterStart, int caret,
            out AlterContext context)
        {
            var words = new List<string>();
            int index = alterStart + Keyword.Length;
            // The active word starts as ALTER itself, so a caret right after "ALTER" gives that
            // keyword as the active word.
            int activeStart = alterStart;
            int activeLength = Keyword.Length;
            string activeText = text.Substring(alterStart, Keyword.Length);
            // Records whether trivia came after the last word; ClassifyStage and the empty active
            // word depend on it.
            bool trailingTrivia = false;
            while (index < caret)
            {
                if (char.IsWhiteSpace(text[index])) { trailingTrivia = true; index++; continue; }
                if (index + 1 < caret && text[index] == '-' && text[index + 1] == '-')
                {
                    trailingTrivia = true; index += 2;
                    while (index < caret && text[index] != '\r' && text[index] != '\n') index++;
                    continue;
                }
                if (index + 1 < caret && text[index] == '/' && text[index + 1] == '*')
                {
                    trailingTrivia = true;
                    if (!TrySkipBlockComment(text, ref index, caret)) { context = null; return false; }
                    continue;
                }
                if (!CompletionTokenLocator.IsTokenCharacter(text[index])) { context = null; return false; }
                int tokenStart = index;
                while (index < caret && CompletionTokenLocator.IsTokenCharacter(text[index])) index++;
                string word = text.Substring(tokenStart, index - tokenStart);
                words.Add(word); activeStart = tokenStart; activeLength = word.Length;
                activeText = word; trailingTrivia = false;
            }
            // Once the caret follows trivia, the user is starting a new word, so the active word
            // is empty at the caret.
            if (trailingTrivia) { activeStart = caret; activeLength = 0; activeText = string.Empty; }
            // Example: "ALTER PROC  dbo" with the caret at the end gives the words [PROC, dbo],
            // FilterText "PROC dbo", active word "dbo" and stage ObjectNameExpected.
            context = new AlterContext(alterStart, caret - alterStart, activeStart, activeLength,
                activeText, string.Join(" ", words), ClassifyStage(words, trailingTrivia));
            return true;
        }

        /// <summary>
        /// "ALTER VIE" gives CategoryPrefix, "ALTER VIEW" gives CategoryKeywordComplete, and "ALTER
        /// VIEW " or "ALTER VIEW x" gives ObjectNameExpected; a first word that is no category at
        /// all also gives CategoryPrefix.
        /// </summary>
        private static AlterCompletionStage ClassifyStage(IReadOnlyList<string> words, bool trailingTrivia)
        {
            if (words.Count == 0) return AlterCompletionStage.CategoryExpected;
            if (!IsCompleteCategory(words[0])) return AlterCompletionStage.CategoryPrefix;
            return words.Count > 1 || trailingTrivia
                ? AlterCompletionStage.ObjectNameExpected : AlterCompletionStage.CategoryKeywordComplete;
        }

        /// <summary>
        /// This list must match the keywords in AlterAssistantService.Categories, because
        /// GetSuggestions resolves the first word against that table.
        /// </summary>
        private static bool IsCompleteCategory(string value)
        {
            return string.Equals(value, "PROCEDURE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "PROC", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "VIEW", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "FUNCTION", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "TABLE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "SEQUENCE", StringComparison.OrdinalIgnoreCase);
        }

        private static bool TrySkipBlockComment(string text, ref int position, int end)
        {
            int depth = 1; position += 2;
            while (position < end)
            {
                if (position + 1 < end && text[position] == '/' && text[position + 1] == '*')
                { depth++; position += 2; continue; }
                if (position + 1 < end && text[position] == '*' && text[position + 1] == '/')
                {
                    if (--depth == 0) { position += 2; return true; } position += 2; continue;
                }
                position++;
            }
            return false;
        }

        /// <summary>
        /// ALTER starts a statement when only whitespace precedes it, or the previous
        /// non-whitespace character is ';'. It also does when the line up to that character is just
        /// GO, or when the boundary analyzer reports a complete statement ending past position 0.
        /// </summary>
        private static bool IsStatementStart(string text, int start)
        {
            int index = start - 1;
            while (index >= 0 && char.IsWhiteSpace(text[index])) index--;
            if (index < 0 || text[index] == ';') return true;
            int lineStart = index;
            while (lineStart > 0 && text[lineStart - 1] != '\r' && text[lineStart - 1] != '\n') lineStart--;
            if (string.Equals(text.Substring(lineStart, index - lineStart + 1).Trim(),
                "GO", StringComparison.OrdinalIgnoreCase)) return true;
            return CreateStatementBoundaryAnalyzer.TryAnalyze(text, start,
                out int previousEnd, out bool previousComplete) && previousEnd > 0 && previousComplete;
        }
    }

    public sealed class AlterAssistantService
    {
        /// <summary>
        /// Keywords lists the canonical keyword first, then its aliases; this order sets suggestion
        /// rank and the first match in ResolveCategory.
        /// </summary>
        private sealed class CategoryDefinition
        {
            internal CategoryDefinition(AlterAssistantTargetKind kind, string canonical, params string[] aliases)
            {
                Kind = kind; Canonical = canonical;
                Keywords = new[] { canonical }.Concat(aliases).ToArray();
            }
            internal AlterAssistantTargetKind Kind { get; }
            internal string Canonical { get; }
            internal string[] Keywords { get; }
        }

        /// <summary>
        /// Array order is the rank order of category suggestions, with PROCEDURE first and SEQUENCE
        /// last.
        /// </summary>
        private static readonly CategoryDefinition[] Categories =
        {
            new CategoryDefinition(AlterAssistantTargetKind.StoredProcedure, "PROCEDURE", "PROC"),
            new CategoryDefinition(AlterAssistantTargetKind.View, "VIEW"),
            new CategoryDefinition(AlterAssistantTargetKind.Function, "FUNCTION"),
            new CategoryDefinition(AlterAssistantTargetKind.Table, "TABLE"),
            new CategoryDefinition(AlterAssistantTargetKind.Sequence, "SEQUENCE")
        };

        public AlterAssistantCompletionResult GetSuggestions(string text, int caretPosition,
            MetadataSnapshot snapshot, EditorContextStamp expectedContext,
            CompletionMatchingMode matchingMode, KeywordCaseStyle casing)
        {
            // Without an ALTER context, the result has a null context and no suggestions.
            if (!AlterContextDetector.TryDetect(text, caretPosition, out AlterContext context))
                return new AlterAssistantCompletionResult(null, AlterAssistantTargetKind.Unspecified,
                    Array.Empty<AlterAssistantSuggestion>());
            string[] words = Split(context.FilterText);
            if (context.Stage == AlterCompletionStage.CategoryExpected)
                return CategoriesResult(context, casing);
            // For the prefix and complete stages, keywords starting with the first word are
            // offered; "PRO" yields PROCEDURE and PROC.
            if (context.Stage == AlterCompletionStage.CategoryPrefix
                || context.Stage == AlterCompletionStage.CategoryKeywordComplete)
                return CategoryKeywordsResult(context, words.Length == 0 ? string.Empty : words[0], casing);

            CategoryDefinition category = words.Length == 0 ? null : ResolveCategory(words[0]);
            if (category == null) return new AlterAssistantCompletionResult(context,
                AlterAssistantTargetKind.Unspecified, Array.Empty<AlterAssistantSuggestion>());
            // The words after the category are rejoined as the object prefix: "ALTER VIEW dbo"
            // gives "dbo", and "ALTER VIEW" followed by a space gives an empty prefix that matches
            // by the rules of the matching mode.
            string objectPrefix = words.Length <= 1 ? string.Empty : string.Join(" ", words.Skip(1));
            // A snapshot for another tab or connection version, one that is unavailable, or one
            // whose objects section failed, yields no objects, though the category kind is still
            // reported.
            if (!IsSafeSnapshot(snapshot, expectedContext))
                return new AlterAssistantCompletionResult(context, category.Kind,
                    Array.Empty<AlterAssistantSuggestion>());

            // Schema ids that occur more than once are dropped, so objects pointing at an
            // ambiguous schema are skipped below.
            Dictionary<int, MetadataSchema> schemas = snapshot.Schemas.GroupBy(item => item.Id)
                .Where(group => group.Count() == 1).ToDictionary(group => group.Key, group => group.Single());
            var suggestions = new List<AlterAssistantSuggestion>();
            foreach (MetadataObject metadata in snapshot.Objects.Where(item =>
                !item.IsSystemObject && IsKind(category.Kind, item.Kind)))
            {
                if (!schemas.TryGetValue(metadata.SchemaId, out MetadataSchema schema)) continue;
                // Only the object name is matched against the prefix, not the schema name.
                CompletionMatch match = CompletionMatchingService.Match(metadata.Name, objectPrefix, matchingMode);
                if (!match.IsMatch) continue;
                string qualified = DatabaseObjectCompletionService.QuoteIdentifier(schema.Name)
                    + "." + DatabaseObjectCompletionService.QuoteIdentifier(metadata.Name);
                var definition = ObjectDefinitionTarget.CreateExact(metadata.Id, metadata.Kind,
                    schema.Name, metadata.Name, 0, "", "");
                // Only tables and sequences get a template edit here; module suggestions carry a
                // null edit, and TryCreateModuleEdit builds module edits from a supplied script.
                CompletionEdit edit = null;
                if (category.Kind == AlterAssistantTargetKind.Table)
                    edit = CreateTableEdit(context, qualified, casing);
                else if (category.Kind == AlterAssistantTargetKind.Sequence)
                    edit = CreateSequenceEdit(context, qualified, casing);
                // With no object prefix and a non-empty active word, the filter keeps that word in
                // front, for example "VIEW Orders"; otherwise it is just the object name.
                string filter = objectPrefix.Length == 0 && context.ActiveWordLength > 0
                    ? context.ActiveWordText + " " + metadata.Name : metadata.Name;
                suggestions.Add(new AlterAssistantSuggestion(qualified, qualified, filter,
                    Description(category.Kind), category.Kind, definition, edit, match));
            }
            // Sorts by match kind in enum order (Exact first), then by match index, then by
            // display text case-insensitively, with ordinal order as the tie-break. It then keeps
            // the first suggestion for each insert text, compared case-insensitively; seen.Add
            // works as a filter because ToArray enumerates once in that order.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AlterAssistantSuggestion[] ordered = suggestions
                .OrderBy(item => item.Match.Kind).ThenBy(item => item.Match.Index)
                .ThenBy(item => item.DisplayText, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.DisplayText, StringComparer.Ordinal)
                .Where(item => seen.Add(item.InsertText)).ToArray();
            return new AlterAssistantCompletionResult(context, category.Kind, ordered);
        }

        /// <summary>
        /// Succeeds only for a non-null target, an ALTER context at the caret, and a script the
        /// validator accepts as an ALTER for that target's kind, schema and name. MapCreateKind
        /// throws for kinds other than procedure, view, scalar function and table-valued function.
        /// </summary>
        public static bool TryCreateModuleEdit(string text, int caretPosition,
            ObjectDefinitionTarget target, string alterScript, out CompletionEdit edit)
        {
            edit = null;
            if (target == null || !AlterContextDetector.TryDetect(text, caretPosition, out AlterContext context)
                || !AlterModuleScriptValidator.IsAlterScriptFor(alterScript,
                    target.Kind, target.SchemaName, target.ObjectName)) return false;
            CreateTemplateKind kind = MapCreateKind(target.Kind);
            // The batch check runs at the ALTER keyword, since that is where the script's text
            // will begin.
            CreateBatchDisposition disposition = CreateBatchSafety.Analyze(text, context.ReplacementStart, kind);
            if (disposition == CreateBatchDisposition.UnsafeBoundary) return false;
            int replacementStart = context.ReplacementStart;
            int replacementLength = context.ReplacementLength;
            string prefix = string.Empty;
            // When a separator is needed, the span also swallows the whitespace before ALTER. If
            // ReplacementStart is 13 and four whitespace characters precede it, the span starts at
            // 9 and grows by 4, replaced by newline, GO, and a blank line ahead of the script.
            if (disposition == CreateBatchDisposition.SeparatorRequired)
            {
                while (replacementStart > 0 && char.IsWhiteSpace(text[replacementStart - 1])) replacementStart--;
                replacementLength += context.ReplacementStart - replacementStart;
                string newLine = PreferredNewLine(text); prefix = newLine + "GO" + newLine + newLine;
            }
            edit = new CompletionEdit(replacementStart, replacementLength, prefix + alterScript);
            return true;
        }

        /// <summary>
        /// Offers the five canonical keywords ranked 0 to 4; the PROC alias appears only once a
        /// prefix has been typed.
        /// </summary>
        private static AlterAssistantCompletionResult CategoriesResult(AlterContext context,
            KeywordCaseStyle casing)
        {
            AlterAssistantSuggestion[] suggestions = Categories.Select((category, index) =>
                CreateCategorySuggestion(context, category, category.Canonical, casing, index)).ToArray();
            return new AlterAssistantCompletionResult(context, AlterAssistantTargetKind.Unspecified, suggestions);
        }

        /// <summary>
        /// Filters canonical keywords and aliases by case-insensitive prefix and ranks survivors by
        /// their position after filtering; an empty prefix offers all six keywords.
        /// </summary>
        private static AlterAssistantCompletionResult CategoryKeywordsResult(AlterContext context,
            string prefix, KeywordCaseStyle casing)
        {
            AlterAssistantSuggestion[] suggestions = Categories.SelectMany(category =>
                    category.Keywords.Select(keyword => new { category, keyword }))
                .Where(item => item.keyword.StartsWith(prefix ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                .Select((item, index) => CreateCategorySuggestion(context,
                    item.category, item.keyword, casing, index)).ToArray();
            return new AlterAssistantCompletionResult(context, AlterAssistantTargetKind.Unspecified, suggestions);
        }

        /// <summary>
        /// The edit rewrites the whole span from ALTER to the caret as "ALTER &lt;keyword&gt; ".
        /// The trailing space puts the next detection at ObjectNameExpected. The filter text uses
        /// the unrendered keyword.
        /// </summary>
        private static AlterAssistantSuggestion CreateCategorySuggestion(AlterContext context,
            CategoryDefinition category, string categoryKeyword, KeywordCaseStyle casing, int rank)
        {
            string rendered = Render(categoryKeyword, casing);
            string insert = Render("ALTER", casing) + " " + rendered + " ";
            return new AlterAssistantSuggestion(rendered, insert, "ALTER " + categoryKeyword,
                UiText.Get("Alter.CategoryHelp"), category.Kind, null,
                new CompletionEdit(context.ReplacementStart, context.ReplacementLength, insert),
                new CompletionMatch(CompletionMatchKind.Prefix, rank));
        }

        /// <summary>
        /// Builds "ALTER TABLE &lt;qualified&gt;", a CRLF, and "ADD ColumnName int NULL;". The
        /// placeholder covers the first occurrence of the marker, and the data type stays lowercase
        /// whatever the casing.
        /// </summary>
        private static CompletionEdit CreateTableEdit(AlterContext context, string qualified, KeywordCaseStyle casing)
        {
            string marker = "ColumnName";
            string template = Render("ALTER TABLE", casing) + " " + qualified + "\r\n" + Render("ADD", casing)
                + " " + marker + " int " + Render("NULL", casing) + ";";
            return new CompletionEdit(context.ReplacementStart, context.ReplacementLength, template,
                new[] { new CompletionPlaceholder(template.IndexOf(marker, StringComparison.Ordinal), marker.Length) });
        }

        /// <summary>
        /// The INCREMENT BY line is emitted inside a line comment, and the placeholder selects the
        /// marker on it.
        /// </summary>
        private static CompletionEdit CreateSequenceEdit(AlterContext context, string qualified, KeywordCaseStyle casing)
        {
            string marker = "current_increment";
            string template = Render("ALTER SEQUENCE", casing) + " " + qualified
                + "\r\n    -- Review current sequence settings, then uncomment and edit:\r\n    -- "
                + Render("INCREMENT BY", casing) + " " + marker + ";";
            return new CompletionEdit(context.ReplacementStart, context.ReplacementLength, template,
                new[] { new CompletionPlaceholder(template.IndexOf(marker, StringComparison.Ordinal), marker.Length) });
        }

        /// <summary>
        /// Compares against canonical keywords and aliases case-insensitively; returns null when no
        /// category matches.
        /// </summary>
        private static CategoryDefinition ResolveCategory(string word)
        {
            return Categories.FirstOrDefault(category =>
                category.Keywords.Any(keyword => string.Equals(keyword, word, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// The Function category covers both scalar and table-valued functions; Unspecified matches
        /// no object kind.
        /// </summary>
        private static bool IsKind(AlterAssistantTargetKind category, MetadataObjectKind kind)
        {
            switch (category)
            {
                case AlterAssistantTargetKind.StoredProcedure:
                    return kind == MetadataObjectKind.StoredProcedure;
                case AlterAssistantTargetKind.View:
                    return kind == MetadataObjectKind.View;
                case AlterAssistantTargetKind.Function:
                    return kind == MetadataObjectKind.ScalarFunction || kind == MetadataObjectKind.TableValuedFunction;
                case AlterAssistantTargetKind.Table:
                    return kind == MetadataObjectKind.Table;
                case AlterAssistantTargetKind.Sequence:
                    return kind == MetadataObjectKind.Sequence;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Procedures, views and functions share one module help text.
        /// </summary>
        private static string Description(AlterAssistantTargetKind kind)
        {
            switch (kind)
            {
                case AlterAssistantTargetKind.Table: return UiText.Get("Alter.TableHelp");
                case AlterAssistantTargetKind.Sequence: return UiText.Get("Alter.SequenceHelp");
                default: return UiText.Get("Alter.ModuleHelp");
            }
        }

        private static bool IsSafeSnapshot(MetadataSnapshot snapshot, EditorContextStamp expectedContext)
        {
            if (snapshot == null || expectedContext == null
                || snapshot.State == MetadataLoadState.Unavailable
                || !string.Equals(snapshot.ContextStamp.TabId, expectedContext.TabId, StringComparison.Ordinal)
                || snapshot.ContextStamp.ConnectionVersion != expectedContext.ConnectionVersion) return false;
            // A failed "objects" section, in any letter case, makes the snapshot unusable even if
            // other sections loaded.
            return !snapshot.UnavailableSections.Any(item => string.Equals(item, "objects", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for tables, sequences and any other kind without a
        /// module template.
        /// </summary>
        private static CreateTemplateKind MapCreateKind(MetadataObjectKind kind)
        {
            switch (kind)
            {
                case MetadataObjectKind.StoredProcedure: return CreateTemplateKind.StoredProcedure;
                case MetadataObjectKind.View: return CreateTemplateKind.View;
                case MetadataObjectKind.ScalarFunction: return CreateTemplateKind.ScalarFunction;
                case MetadataObjectKind.TableValuedFunction: return CreateTemplateKind.InlineTableValuedFunction;
                default: throw new ArgumentOutOfRangeException(nameof(kind));
            }
        }

        /// <summary>
        /// Only Lowercase lowers the text; Uppercase and Preserve both produce upper case.
        /// </summary>
        private static string Render(string value, KeywordCaseStyle casing)
        {
            return casing == KeywordCaseStyle.Lowercase ? value.ToLowerInvariant() : value.ToUpperInvariant();
        }

        private static string PreferredNewLine(string text)
        {
            // CRLF is used if the text contains any; otherwise LF if present; otherwise, including
            // empty text, CRLF.
            return text.IndexOf("\r\n", StringComparison.Ordinal) >= 0 ? "\r\n" : text.IndexOf('\n') >= 0 ? "\n" : "\r\n";
        }

        private static string[] Split(string value)
        {
            // A null value gives an empty array, and runs of spaces produce no empty words.
            return (value ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
