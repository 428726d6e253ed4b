/*
 * Tells whether a line span, after leading whitespace, starts with ":" followed by a letter, or
 * with "!!".
 */
namespace SytaFen.Core.Formatting
{
    /// <summary>Recognizes SQLCMD-mode lines (":setvar", ":r", "!!dir", ...) that T-SQL parsing must skip.</summary>
    internal static class SqlCmdText
    {
        internal static bool IsDirective(string text, int start, int length)
        {
            int end = start + length;
            int index = start;
            while (index < end && char.IsWhiteSpace(text[index]))
            {
                index++;
            }

            // At least two characters must remain in the span, so a span holding only "  :"
            // returns false.
            if (index + 1 >= end)
            {
                return false;
            }

            return (text[index] == ':' && char.IsLetter(text[index + 1]))
                || (text[index] == '!' && text[index + 1] == '!');
        }
    }
}
