/*
 * Turns free text into one line of bounded length with secret-like values replaced by
 * "<redacted>".
 */
using System.Text;
using System.Text.RegularExpressions;

namespace SytaFen.Core.Diagnostics
{
    /// <summary>
    /// Makes free text safe for a privacy-safe diagnostics report: one line, secrets redacted,
    /// bounded length.
    /// </summary>
    public static class DiagnosticTextSanitizer
    {
        private const int DefaultMaximumLength = 512;

        /// <summary>
        /// Matches a key word, then "=", ":" or whitespace, then a value up to ";", ",", or
        /// whitespace. "Password=abc;User=x" becomes "Password=&lt;redacted&gt;;User=x", and
        /// "bearer xyz" becomes "bearer &lt;redacted&gt;".
        /// </summary>
        private static readonly Regex Secret = new Regex(
            @"(password|pwd|token|secret|credential|bearer)(\s*[=:]\s*|\s+)[^;,\s]*",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static string Sanitize(string value, int? maximumLength = null)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            var builder = new StringBuilder(value.Length);
            foreach (char character in value)
            {
                // Control characters, including line breaks, become spaces before redaction, so
                // the result is one line.
                builder.Append(char.IsControl(character) ? ' ' : character);
            }

            string text = Secret.Replace(builder.ToString(), match => match.Groups[1].Value + match.Groups[2].Value + "<redacted>");
            int limit = maximumLength ?? DefaultMaximumLength;
            // Truncated text gets "...", so the result can be up to limit + 3 characters long.
            return text.Length <= limit ? text : text.Substring(0, limit) + "...";
        }
    }
}
