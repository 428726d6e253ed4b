/*
 * Detects a CREATE prefix being typed at the caret and decides whether that CREATE may begin a
 * statement. TryDetect scans backward for CREATE within 256 characters of the caret. Each
 * candidate is checked for lexical context, whole-word boundaries and statement start before
 * TryParseSegment splits the words up to the caret into an upper-cased filter string and the
 * active word. IsStatementStart steps back over whitespace and comments and accepts text start, a
 * semicolon or a GO line; otherwise it relies on CreateStatementBoundaryAnalyzer, which parses the
 * current GO batch with ScriptDom and fails closed on any error. CreateContext and
 * CreateTemplateMatch are the immutable results passed to callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SytaFen.Core.Completion;
using SytaFen.Core.Scanning;

namespace SytaFen.Core.Creation
{
    /// <summary>
    /// The replacement span covers CREATE through the caret. The active word is the last word
    /// typed, or an empty span at the caret when whitespace or a comment follows that word.
    /// </summary>
    public sealed class CreateContext
    {
        internal CreateContext(
            int replacementStart,
            int replacementLength,
            int activeWordStart,
            int activeWordLength,
            string activeWordText,
            string filterText)
        {
            ReplacementStart = replacementStart;
            ReplacementLength = replacementLength;
            ActiveWordStart = activeWordStart;
            ActiveWordLength = activeWordLength;
            ActiveWordText = activeWordText ?? throw new ArgumentNullException(nameof(activeWordText));
            FilterText = filterText ?? throw new ArgumentNullException(nameof(filterText));
        }

        public int ReplacementStart { get; }
        public int ReplacementLength { get; }
        public int ActiveWordStart { get; }
        public int ActiveWordLength { get; }
        public string ActiveWordText { get; }
        public string FilterText { get; }
    }

    /// <summary>
    /// Recognizes a CREATE-prefix segment ending at the caret. Words may be separated by whitespace and comments;
    /// any other non-word character ends the match.
    /// </summary>
    public static class CreateContextDetector
    {
        private const string CreateKeyword = "CREATE";
        /// <summary>
        /// Limits the backward search, so a CREATE lying wholly or partly more than 256 characters
        /// before the caret is never considered.
        /// </summary>
        private const int MaximumCreatePrefixLength = 256;

        public static bool TryDetect(string text, int caretPosition, out CreateContext context)
        {
            context = null;
            if (text == null || caretPosition < 0 || caretPosition > text.Length) return false;

            // Example: caret 300 gives boundedStart 44, so only CREATE occurrences lying entirely
            // inside offsets 44 to 299 can be found.
            int boundedStart = Math.Max(0, caretPosition - MaximumCreatePrefixLength);
            int createStart = LastIndexOfCreate(text, boundedStart, caretPosition);
            // Candidates are tried from nearest to farthest, so the closest CREATE that passes
            // every check wins.
            while (createStart >= boundedStart)
            {
                // A candidate must pass five checks. The caret and the CREATE must both be
                // positions where the scanner allows completion. CREATE must also be a whole word,
                // sit at a statement start, and be followed by a segment that parses up to the
                // caret.
                if (SqlLexicalContextScanner.IsCompletionAllowed(text, caretPosition)
                    && IsWholeKeyword(text, createStart, caretPosition)
                    && SqlLexicalContextScanner.IsCompletionAllowed(text, createStart)
                    && IsStatementStart(text, createStart)
                    && TryParseSegment(text, createStart, caretPosition, out context))
                {
                    return true;
                }

                // Offset 0 leaves no earlier text to search. Otherwise the next search ends at
                // this candidate's start, so the same match is not found twice.
                if (createStart == 0) break;
                createStart = LastIndexOfCreate(text, boundedStart, createStart);
            }

            context = null;
            return false;
        }

        private static int LastIndexOfCreate(string text, int searchStart, int searchEnd)
        {
            int count = searchEnd - searchStart;
            // A window shorter than six characters cannot hold CREATE.
            if (count < CreateKeyword.Length) return -1;
            return text.LastIndexOf(CreateKeyword, searchEnd - 1, count, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rejects matches inside a longer token, such as CREATED or XCREATE, by requiring a
        /// non-token character, the text start or the caret on each side. The keyword must also end
        /// at or before the caret.
        /// </summary>
        private static bool IsWholeKeyword(string text, int start, int caretPosition)
        {
            int end = start + CreateKeyword.Length;
            return end <= caretPosition
                   && (start == 0 || !CompletionTokenLocator.IsTokenCharacter(text[start - 1]))
                   && (end == caretPosition || !CompletionTokenLocator.IsTokenCharacter(text[end]));
        }

        /// <summary>
        /// Walks from just after CREATE to the caret, collecting each word upper-cased and keeping
        /// the last one as the active word. Whitespace and comments are skipped, and any other
        /// non-token character, such as a parenthesis or comma, rejects the candidate. Example:
        /// "create proc" gives filter "PROC" and active word "proc"; "create proc " gives filter
        /// "PROC" and an empty active word; "create" alone gives an empty filter and active word
        /// "create".
        /// </summary>
        private static bool TryParseSegment(string text, int createStart, int caretPosition, out CreateContext context)
        {
            var words = new List<string>();
            int cursor = createStart + CreateKeyword.Length;
            int activeStart = createStart;
            int activeLength = CreateKeyword.Length;
            string activeText = text.Substring(createStart, CreateKeyword.Length);
            // Records whether whitespace or a comment came after the last word, which decides
            // whether the caret sits inside a word or after it.
            bool hasTrivia = false;

            while (cursor < caretPosition)
            {
                if (char.IsWhiteSpace(text[cursor]))
                {
                    hasTrivia = true;
                    cursor++;
                    continue;
                }

                // A line comment runs to the next line break or to the caret, whichever comes
                // first.
                if (cursor + 1 < caretPosition && text[cursor] == '-' && text[cursor + 1] == '-')
                {
                    hasTrivia = true;
                    cursor += 2;
                    while (cursor < caretPosition && text[cursor] != '\r' && text[cursor] != '\n') cursor++;
                    continue;
                }

                if (cursor + 1 < caretPosition && text[cursor] == '/' && text[cursor + 1] == '*')
                {
                    hasTrivia = true;
                    // A block comment still open at the caret rejects the candidate, because the
                    // caret is then inside the comment.
                    if (!TrySkipBlockComment(text, ref cursor, caretPosition))
                    {
                        context = null;
                        return false;
                    }
                    continue;
                }

                if (!CompletionTokenLocator.IsTokenCharacter(text[cursor]))
                {
                    context = null;
                    return false;
                }

                int tokenStart = cursor;
                while (cursor < caretPosition && CompletionTokenLocator.IsTokenCharacter(text[cursor])) cursor++;
                string raw = text.Substring(tokenStart, cursor - tokenStart);
                words.Add(raw.ToUpperInvariant());
                activeStart = tokenStart;
                activeLength = raw.Length;
                activeText = raw;
                hasTrivia = false;
            }

            // Trailing trivia means the last word is finished, so the active word becomes an empty
            // span at the caret.
            if (hasTrivia)
            {
                activeStart = caretPosition;
                activeLength = 0;
                activeText = string.Empty;
            }

            context = new CreateContext(
                createStart,
                caretPosition - createStart,
                activeStart,
                activeLength,
                activeText,
                string.Join(" ", words));
            return true;
        }

        private static bool TrySkipBlockComment(string text, ref int position, int end)
        {
            int depth = 1;
            position += 2;
            while (position < end)
            {
                if (position + 1 < end && text[position] == '/' && text[position + 1] == '*')
                {
                    depth++;
                    position += 2;
                }
                else if (position + 1 < end && text[position] == '*' && text[position + 1] == '/')
                {
                    depth--;
                    position += 2;
                    if (depth == 0) return true;
                }
                else
                {
                    position++;
                }
            }
            return false;
        }

        /// <summary>
        /// Trivia may separate CREATE from a GO boundary, but ordinary code or
        /// a prior T-SQL statement must keep it as part of the current batch.
        /// </summary>
        private static bool IsStatementStart(string text, int createStart)
        {
            int cursor = createStart - 1;
            // Repeats until neither whitespace nor a comment comes before, which leaves cursor on
            // the last significant character or at -1.
            while (TrySkipTriviaBackward(text, ref cursor)) { }

            // The start of the text, or a semicolon just before CREATE, already ends any earlier
            // statement.
            if (cursor < 0 || text[cursor] == ';') return true;

            int lineStart = cursor;
            while (lineStart > 0 && text[lineStart - 1] != '\r' && text[lineStart - 1] != '\n') lineStart--;
            // Example: a line "go  " just above CREATE trims to GO and counts as a batch boundary.
            // "GO 5" does not match here and falls through to the parser check.
            string logicalLine = text.Substring(lineStart, cursor - lineStart + 1).Trim();
            if (string.Equals(logicalLine, "GO", StringComparison.OrdinalIgnoreCase)) return true;

            // Otherwise CREATE starts a statement only when the parser proves the preceding
            // statement in the batch is complete and followed by a line break. Ordinary code
            // therefore fails closed.
            return CreateStatementBoundaryAnalyzer.TryAnalyze(
                       text, createStart, out int count, out bool hasTrailingBreak)
                   && count > 0 && hasTrailingBreak;
        }

        /// <summary>
        /// Moves position left past whitespace, then past one block comment ending there or past a
        /// line comment on the current line. It returns whether anything was skipped so the caller
        /// can loop, and position may end at -1.
        /// </summary>
        private static bool TrySkipTriviaBackward(string text, ref int position)
        {
            int start = position;
            while (position >= 0 && char.IsWhiteSpace(text[position])) position--;

            if (position >= 1 && text[position] == '/' && text[position - 1] == '*')
            {
                int depth = 1;
                position -= 2;
                while (position >= 0)
                {
                    if (position >= 1 && text[position] == '/' && text[position - 1] == '*')
                    {
                        depth++;
                        position -= 2;
                    }
                    else if (position >= 1 && text[position] == '*' && text[position - 1] == '/')
                    {
                        depth--;
                        position -= 2;
                        if (depth == 0) return true;
                    }
                    else
                    {
                        position--;
                    }
                }
                return false;
            }

            if (position >= 0)
            {
                int lineStart = position;
                while (lineStart > 0 && text[lineStart - 1] != '\r' && text[lineStart - 1] != '\n') lineStart--;
                // The first "--" between the line start and position is taken as a line comment,
                // and everything from it onward is skipped.
                int comment = text.IndexOf("--", lineStart, position - lineStart + 1, StringComparison.Ordinal);
                if (comment >= 0)
                {
                    position = comment - 1;
                    return true;
                }
            }

            // Skipping whitespace alone still reports progress, so the caller tries again for a
            // comment before it.
            return position != start;
        }
    }

    /// <summary>
    /// Uses ScriptDom to parse the text preceding CREATE within its batch. A parse
    /// error fails closed, so ordinary code and incomplete prior statements win.
    /// Reports the number of top-level statements and whether a line break follows
    /// the last significant token.
    /// </summary>
    internal static class CreateStatementBoundaryAnalyzer
    {
        internal static bool TryAnalyze(
            string text,
            int statementStart,
            out int statementCount,
            out bool hasTrailingLineBreak)
        {
            statementCount = 0;
            hasTrailingLineBreak = false;
            // A statementStart equal to text.Length analyzes the whole text.
            if (text == null || statementStart < 0 || statementStart > text.Length) return false;

            try
            {
                string prefix = text.Substring(0, statementStart);
                // Parse only the visible prefix's current batch, so an unrelated
                // or unparsable batch earlier in the buffer cannot disable a valid
                // statement; an incomplete prior statement in the same batch
                // still fails closed below.
                if (!TryFindCurrentBatchStart(prefix, out int batchStart)) return false;
                string precedingText = prefix.Substring(batchStart);
                if (!TryParseBatch(precedingText, out TSqlScript script)) return false;

                // The prefix was already cut after the last GO token, so this count covers only
                // the statements of the current batch.
                statementCount = script.Batches.Sum(batch => batch.Statements.Count);
                // IsStatementStart needs this flag so that CREATE on the same line as a completed
                // statement is not treated as a new statement.
                hasTrailingLineBreak = HasLineBreakAfterLastSignificantToken(
                    precedingText, script.ScriptTokenStream);
                return true;
            }
            catch (Exception)
            {
                // The parser is an external boundary; no exception in this
                // narrow scan is allowed to escape to the caller.
                statementCount = 0;
                hasTrailingLineBreak = false;
                return false;
            }
        }

        /// <summary>
        /// Locates the current GO-delimited batch by tokenizing the prefix. The
        /// offset after the line ending of the last GO token marks the batch start.
        /// Lexically invalid text fails closed through the caller's
        /// cannot-analyze path.
        /// </summary>
        private static bool TryFindCurrentBatchStart(string prefix, out int batchStart)
        {
            batchStart = 0;
            // The true argument is ScriptDom's initialQuotedIdentifiers setting, so double-quoted
            // text tokenizes as identifiers.
            var parser = new Microsoft.SqlServer.TransactSql.ScriptDom.TSql160Parser(true);
            IList<ParseError> tokenErrors;
            IList<TSqlParserToken> tokens;
            using (var reader = new System.IO.StringReader(prefix))
                tokens = parser.GetTokenStream(reader, out tokenErrors);
            // Never misattribute the buffer's first GO as a batch boundary
            // when the prefix does not tokenize cleanly.
            if (tokenErrors.Count != 0) return false;
            foreach (TSqlParserToken token in tokens)
            {
                // The last GO token wins, and the batch begins after the line ending that follows
                // it. Example: for the prefix "SELECT 1\r\nGO\r\nSELECT 2\r\n", batchStart becomes
                // the offset of "SELECT 2".
                if (token.TokenType == TSqlTokenType.Go)
                    batchStart = AfterLineEnding(prefix, token.Offset + token.Text.Length);
            }
            return true;
        }

        /// <summary>
        /// Skips to the end of the current line, then past one CRLF, CR or LF. Text that ends first
        /// gives text.Length.
        /// </summary>
        private static int AfterLineEnding(string text, int position)
        {
            while (position < text.Length && text[position] != '\r' && text[position] != '\n') position++;
            if (position < text.Length && text[position] == '\r') position++;
            if (position < text.Length && text[position] == '\n') position++;
            return position;
        }

        private static bool TryParseBatch(string text, out TSqlScript script)
        {
            var parser = new Microsoft.SqlServer.TransactSql.ScriptDom.TSql160Parser(true);
            TSqlFragment fragment;
            IList<ParseError> errors;
            using (var reader = new System.IO.StringReader(text)) fragment = parser.Parse(reader, out errors);
            script = fragment as TSqlScript;
            // A successful parse needs both zero errors and a TSqlScript root.
            return errors.Count == 0 && script != null;
        }

        /// <summary>
        /// Finds the last token that is not whitespace, a comment or end-of-file, then reports
        /// whether a CR or LF appears anywhere after it. An empty or trivia-only batch has no such
        /// token and gives false. Example: "SELECT 1 -- x\n" gives true, while "SELECT 1" gives
        /// false.
        /// </summary>
        private static bool HasLineBreakAfterLastSignificantToken(
            string text, IList<TSqlParserToken> tokens)
        {
            TSqlParserToken last = null;
            foreach (TSqlParserToken token in tokens)
            {
                if (token.TokenType != TSqlTokenType.WhiteSpace
                    && token.TokenType != TSqlTokenType.SingleLineComment
                    && token.TokenType != TSqlTokenType.MultilineComment
                    && token.TokenType != TSqlTokenType.EndOfFile)
                {
                    last = token;
                }
            }
            if (last == null) return false;

            int position = last.Offset + (last.Text?.Length ?? 0);
            while (position < text.Length)
            {
                if (text[position] == '\r' || text[position] == '\n') return true;
                position++;
            }
            return false;
        }
    }

    /// <summary>
    /// Pairs a template definition with the filter text it was matched under. Both are required to
    /// be non-null.
    /// </summary>
    public sealed class CreateTemplateMatch
    {
        internal CreateTemplateMatch(CreateTemplateDefinition definition, string filterText)
        {
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            FilterText = filterText ?? throw new ArgumentNullException(nameof(filterText));
        }

        public CreateTemplateDefinition Definition { get; }
        public string FilterText { get; }
    }
}
