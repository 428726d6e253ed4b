using System;

namespace SytaFen.Core.Completion
{
    /// <summary>The identifier-like word that ends at the caret and that a completion replaces.</summary>
    public sealed class CompletionToken
    {
        public CompletionToken(int start, int length, string text)
        {
            Start = start;
            Length = length;
            Text = text ?? throw new ArgumentNullException(nameof(text));
        }

        public int Start { get; }
        public int Length { get; }
        public string Text { get; }
    }

    public static class CompletionTokenLocator
    {
        /// <summary>Characters of a regular T-SQL identifier, including @variables and #temporary names.</summary>
        public static bool IsTokenCharacter(char character)
        {
            return char.IsLetterOrDigit(character)
                || character == '_'
                || character == '@'
                || character == '#'
                || character == '$';
        }

        /// <summary>
        /// Finds the non-empty word ending at the caret. A caret inside a word has no active token.
        /// </summary>
        public static bool TryFindActiveToken(string text, int caretPosition, out CompletionToken token)
        {
            token = null;
            // A caret in the middle of a word yields no token, so a completion never replaces only
            // half of a word.
            if (caretPosition < text.Length && IsTokenCharacter(text[caretPosition]))
            {
                return false;
            }

            int start = caretPosition;
            while (start > 0 && IsTokenCharacter(text[start - 1]))
            {
                start--;
            }

            // A caret after whitespace or punctuation gives an empty word, which is not a token.
            if (start == caretPosition)
            {
                return false;
            }

            // For example, "SELECT @ab" with the caret at 10 gives Start 7, Length 3 and Text
            // "@ab".
            token = new CompletionToken(start, caretPosition - start, text.Substring(start, caretPosition - start));
            return true;
        }
    }
}
