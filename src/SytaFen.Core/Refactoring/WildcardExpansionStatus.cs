namespace SytaFen.Core.Refactoring
{
    public enum WildcardExpansionStatus
    {
        Ready,
        NoWildcards,
        SyntaxError,
        MetadataUnavailable,
        UnsupportedSource,
        ColumnsUnavailable,
        /// <summary>
        /// Alias of NoWildcards with the same underlying value, so both names compare equal.
        /// </summary>
        NoWildcard = NoWildcards
    }
}
