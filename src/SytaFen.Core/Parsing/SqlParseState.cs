namespace SytaFen.Core.Parsing
{
    /// <summary>
    /// States a SQL parse can report; Complete is the first member, so default(SqlParseState) is
    /// Complete.
    /// </summary>
    public enum SqlParseState { Complete, Incomplete, Invalid, Disposed }
}
