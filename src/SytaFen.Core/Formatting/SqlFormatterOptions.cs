/*
 * Immutable formatter settings and the enums they use. Default formats the whole document with
 * uppercase keywords, an indent of 4, multiline select lists and predicates, and trailing commas.
 */
namespace SytaFen.Core.Formatting
{
    public enum SqlFormattingScope { Selection, CurrentStatement, Document }
    public enum SqlFormattingKeywordCasing { Upper, Lower, Preserve }
    public enum SqlFormattingListLayout { Multiline, Compact }
    public enum SqlFormattingPredicateLayout { Multiline, Compact }
    public enum SqlFormattingCommaStyle { Trailing, Leading }

    public sealed class SqlFormatterOptions
    {
        public static readonly SqlFormatterOptions Default = new SqlFormatterOptions(
            SqlFormattingScope.Document,
            SqlFormattingKeywordCasing.Upper,
            4,
            SqlFormattingListLayout.Multiline,
            SqlFormattingPredicateLayout.Multiline,
            SqlFormattingCommaStyle.Trailing);

        /// <summary>
        /// Values are stored as given: the indent size is not range-checked here.
        /// </summary>
        public SqlFormatterOptions(
            SqlFormattingScope scope,
            SqlFormattingKeywordCasing keywordCasing,
            int indentSize,
            SqlFormattingListLayout selectItems,
            SqlFormattingPredicateLayout predicateLayout,
            SqlFormattingCommaStyle commaStyle)
        {
            Scope = scope;
            KeywordCasing = keywordCasing;
            IndentSize = indentSize;
            // Select items use the list layout enum, not the predicate layout enum.
            SelectItems = selectItems;
            PredicateLayout = predicateLayout;
            CommaStyle = commaStyle;
        }

        public SqlFormattingScope Scope { get; }
        public SqlFormattingKeywordCasing KeywordCasing { get; }
        public int IndentSize { get; }
        public SqlFormattingListLayout SelectItems { get; }
        public SqlFormattingPredicateLayout PredicateLayout { get; }
        public SqlFormattingCommaStyle CommaStyle { get; }
    }
}
