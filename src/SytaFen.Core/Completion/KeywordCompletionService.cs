/*
 * Produces ranked, case-styled completion suggestions from a fixed T-SQL keyword list plus the
 * names in SqlFunctionCatalog. Each public entry point hands its candidate names to FilterCore,
 * which drops blanks, sorts by a static rank table and then alphabetically, keeps names that start
 * with the prefix, applies the case style and removes duplicates by display text. The lookup
 * tables are static and built once when the type is initialized. IsBuiltInKeyword exposes keyword
 * membership to other services without producing suggestions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SytaFen.Core.Completion
{
    public sealed class KeywordCompletionService
    {
        /// <summary>
        /// Position in this array is the sort rank, so earlier entries are listed first: with
        /// prefix "SE", SELECT (rank 0) comes before SET (rank 1) and SESSION_CONTEXT (rank 2).
        /// </summary>
        private static readonly string[] BuiltInKeywords =
        {
            "SELECT", "SET", "SESSION_CONTEXT", "FROM", "WHERE", "GROUP", "BY", "ORDER", "HAVING", "JOIN",
            "INNER", "LEFT", "RIGHT", "FULL", "ON", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER",
            "DROP", "EXEC", "DECLARE", "IF", "ELSE", "WHILE", "BEGIN", "END", "AS", "AND", "OR",
            "NOT", "NULL", "DISTINCT", "TOP", "WITH", "UNION", "ALL", "EXCEPT", "INTERSECT", "CASE",
            "WHEN", "THEN", "IN", "EXISTS", "BETWEEN", "LIKE", "IS", "INTO", "VALUES", "OUTPUT",
            "CROSS", "OUTER", "APPLY", "OVER", "PARTITION", "ROWS", "RANGE", "UNBOUNDED",
            "PRECEDING", "FOLLOWING", "CURRENT", "ROW", "OFFSET", "FETCH", "NEXT", "ONLY", "PIVOT",
            "UNPIVOT", "RETURN", "RETURNS", "TRY", "CATCH", "THROW", "TRANSACTION", "COMMIT",
            "ROLLBACK", "SAVE", "GO", "USE", "MERGE", "USING", "MATCHED", "DEFAULT", "IDENTITY",
            "PRIMARY", "FOREIGN", "KEY", "REFERENCES", "CHECK", "UNIQUE", "CONSTRAINT", "ADD",
            "TRUNCATE", "INDEX", "INCLUDE", "CLUSTERED", "NONCLUSTERED", "OPTION", "RECOMPILE"
        };

        /// <summary>
        /// Static initializers run in textual order, so this must stay above the two fields that
        /// read it; moved below them, it would still be null when they are built.
        /// </summary>
        private static readonly string[] BuiltInFunctions =
            SqlFunctionCatalog.All.Select(item => item.Name).ToArray();

        /// <summary>
        /// Used only to flag suggestions as functions, and only when FilterCore is asked to
        /// classify them.
        /// </summary>
        private static readonly HashSet<string> BuiltInFunctionNames =
            new HashSet<string>(BuiltInFunctions, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Adds words that are recognized as keywords for casing but are never offered by
        /// GetSuggestions, because they are not in BuiltInKeywords; function names are not part of
        /// this set.
        /// </summary>
        private static readonly HashSet<string> BuiltInKeywordNames = new HashSet<string>(
            BuiltInKeywords.Concat(new[] { "ASC", "DESC", "EXECUTE", "PROC", "PROCEDURE", "VIEW", "FUNCTION", "TABLE", "SEQUENCE" }),
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keywords rank first, then the extra words, then function names. Distinct keeps the first
        /// occurrence, so a name found in both lists keeps its keyword rank, and ToDictionary would
        /// throw on the duplicate key without it.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, int> BuiltInRanks = BuiltInKeywords
            .Concat(new[] { "ASC", "DESC", "PROCEDURE", "PROC", "VIEW", "FUNCTION", "TABLE", "SEQUENCE" })
            .Concat(BuiltInFunctions)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select((keyword, index) => new { keyword, index })
            .ToDictionary(item => item.keyword, item => item.index, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Names listed here report '(' as a commit character on their suggestion; every other name
        /// gets none.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, char[]> BuiltInCommitCharacters =
            new Dictionary<string, char[]>(StringComparer.OrdinalIgnoreCase)
            {
                { "SESSION_CONTEXT", new[] { '(' } }
            };

        public IReadOnlyList<KeywordSuggestion> GetSuggestions(string prefix, KeywordCaseStyle caseStyle = KeywordCaseStyle.Uppercase)
        {
            return this.GetSuggestions(prefix, caseStyle, includeBuiltInFunctions: true);
        }

        /// <summary>
        /// Functions are flagged as such only on this path, because only here does the classify
        /// flag follow includeBuiltInFunctions.
        /// </summary>
        public IReadOnlyList<KeywordSuggestion> GetSuggestions(string prefix, KeywordCaseStyle caseStyle, bool includeBuiltInFunctions)
        {
            return FilterCore(
                includeBuiltInFunctions
                    ? BuiltInKeywords.Concat(BuiltInFunctions)
                    : BuiltInKeywords,
                prefix,
                caseStyle,
                includeBuiltInFunctions);
        }

        /// <summary>
        /// Caller-supplied names are never flagged as functions; names missing from the rank table
        /// sort after all built-ins, in alphabetical order.
        /// </summary>
        public IReadOnlyList<KeywordSuggestion> Filter(IEnumerable<string> keywords, string prefix, KeywordCaseStyle caseStyle = KeywordCaseStyle.Uppercase)
        {
            return FilterCore(keywords, prefix, caseStyle, classifyBuiltInFunctions: false);
        }

        public static bool IsBuiltInKeyword(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && BuiltInKeywordNames.Contains(value);
        }

        private static IReadOnlyList<KeywordSuggestion> FilterCore(
            IEnumerable<string> keywords,
            string prefix,
            KeywordCaseStyle caseStyle,
            bool classifyBuiltInFunctions)
        {
            if (keywords == null)
            {
                throw new ArgumentNullException(nameof(keywords));
            }

            // A null prefix becomes empty, and StartsWith with an empty string is true, so every
            // non-blank name is kept.
            prefix = prefix ?? string.Empty;
            // Deduplication is case-insensitive on display text: under Preserve, "TOP" and "Top"
            // both pass the filter, but only the first in sort order is kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var suggestions = new List<KeywordSuggestion>();
            // The final ordinal tie-break makes the order deterministic: "TOP" sorts before "Top"
            // because 'O' is below 'o' in ordinal order, so "TOP" is the one that survives
            // deduplication.
            foreach (var keyword in keywords
                .Where(keyword => !string.IsNullOrWhiteSpace(keyword))
                .OrderBy(GetRank)
                .ThenBy(keyword => keyword, StringComparer.OrdinalIgnoreCase)
                .ThenBy(keyword => keyword, StringComparer.Ordinal))
            {
                if (!keyword.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Casing is applied before the seen check, so names that differ only in case
                // collapse into one suggestion under Uppercase or Lowercase.
                var displayText = ApplyCase(keyword, caseStyle);
                if (!seen.Add(displayText))
                {
                    continue;
                }

                // LEFT and RIGHT are excluded from the function flag because they also appear as
                // join keywords in BuiltInKeywords.
                suggestions.Add(new KeywordSuggestion(
                    displayText,
                    displayText,
                    GetCommitCharacters(keyword),
                    classifyBuiltInFunctions
                        && BuiltInFunctionNames.Contains(keyword)
                        && !string.Equals(keyword, "LEFT", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(keyword, "RIGHT", StringComparison.OrdinalIgnoreCase)));
            }

            return suggestions;
        }

        /// <summary>
        /// Any value other than Lowercase or Preserve, including an undefined enum value, falls
        /// back to uppercase.
        /// </summary>
        private static string ApplyCase(string keyword, KeywordCaseStyle caseStyle)
        {
            switch (caseStyle)
            {
                case KeywordCaseStyle.Lowercase:
                    return keyword.ToLowerInvariant();
                case KeywordCaseStyle.Preserve:
                    return keyword;
                default:
                    return keyword.ToUpperInvariant();
            }
        }

        private static int GetRank(string keyword)
        {
            // Unranked names get int.MaxValue so they sort after every ranked name.
            return BuiltInRanks.TryGetValue(keyword, out var rank) ? rank : int.MaxValue;
        }

        private static IEnumerable<char> GetCommitCharacters(string keyword)
        {
            return BuiltInCommitCharacters.TryGetValue(keyword, out var characters)
                ? characters
                : Enumerable.Empty<char>();
        }
    }

    /// <summary>
    /// Immutable suggestion record. Commit characters are deduplicated and copied into an array,
    /// and a null sequence becomes an empty one.
    /// </summary>
    public sealed class KeywordSuggestion
    {
        public KeywordSuggestion(string displayText, string insertText)
            : this(displayText, insertText, Enumerable.Empty<char>())
        {
        }

        public KeywordSuggestion(string displayText, string insertText, IEnumerable<char> commitCharacters)
            : this(displayText, insertText, commitCharacters, false)
        {
        }

        public KeywordSuggestion(
            string displayText,
            string insertText,
            IEnumerable<char> commitCharacters,
            bool isBuiltInFunction)
        {
            this.DisplayText = displayText ?? throw new ArgumentNullException(nameof(displayText));
            this.InsertText = insertText ?? throw new ArgumentNullException(nameof(insertText));
            this.CommitCharacters = (commitCharacters ?? Enumerable.Empty<char>()).Distinct().ToArray();
            this.IsBuiltInFunction = isBuiltInFunction;
        }

        public string DisplayText { get; }

        public string InsertText { get; }

        public IReadOnlyList<char> CommitCharacters { get; }

        public bool IsBuiltInFunction { get; }

        /// <summary>
        /// A linear search is used, which is cheap because lists built from BuiltInCommitCharacters
        /// hold at most one character.
        /// </summary>
        public bool SupportsCommitCharacter(char character)
        {
            return this.CommitCharacters.Contains(character);
        }
    }
}
