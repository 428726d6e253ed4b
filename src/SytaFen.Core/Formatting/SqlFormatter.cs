/*
 * Reformats T-SQL by tokenizing it with the ScriptDom 160 parser, laying the tokens out again line
 * by line, and reparsing the output to confirm that the token sequence is unchanged apart from
 * whitespace and keyword casing. Format first cuts the input into directive lines and ordinary SQL
 * runs: directive and blank runs are copied as they are, while each SQL run goes through
 * FormatSqlChunk. FormatSqlChunk parses the run, builds FormatToken records with whitespace folded
 * into leading trivia, drives a TokenLayoutWriter over them and validates the result. The writer
 * carries layout state from token to token and writes through a LayoutBuffer that holds back
 * indentation until text arrives. Each written token gets a position map entry linking its
 * original offset and length to its formatted offset and length, and any parse or validation
 * failure returns the original text with a named failure stage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SytaFen.Core.Formatting
{
    /// <summary>
    /// Formats T-SQL with SQL Server generation 16.0 tokenization. Token text and semantic
    /// signatures are verified before returning a successful result.
    /// </summary>
    public sealed class SqlFormatter
    {
        /// <summary>
        /// Returns a result whose position map covers each written token and each copied directive
        /// or blank run, with offsets into the full input and the full output. Empty input succeeds
        /// at once with zero counts and no map. When splitting yields a single SQL chunk, the whole
        /// text is formatted directly with base offset zero, so its offsets already match the
        /// input.
        /// </summary>
        public SqlFormatResult Format(string text, SqlFormatterOptions options)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }

            if (options == null)
            {
                throw new ArgumentNullException("options");
            }

            if (text.Length == 0)
            {
                return Success(text, text, 0, 0, Array.Empty<SqlPositionMapEntry>());
            }

            var chunks = SplitSqlCmdChunks(text);
            if (chunks.Count == 1 && !chunks[0].IsDirective)
            {
                return FormatSqlChunk(text, options, 0);
            }

            var output = new StringBuilder(text.Length + 64);
            var map = new List<SqlPositionMapEntry>();
            int statements = 0;
            int batches = 0;
            foreach (var chunk in chunks)
            {
                // Directive lines and whitespace-only runs are never parsed; they are appended
                // unchanged with one map entry whose original and formatted lengths are equal.
                if (chunk.IsDirective || string.IsNullOrWhiteSpace(chunk.Text))
                {
                    int formattedStart = output.Length;
                    output.Append(chunk.Text);
                    map.Add(new SqlPositionMapEntry(
                        chunk.Start,
                        chunk.Text.Length,
                        formattedStart,
                        chunk.Text.Length));
                    continue;
                }

                // Passing chunk.Start as the base offset makes each token's original offset
                // absolute within the full input, so only the formatted side needs shifting below.
                SqlFormatResult segment = FormatSqlChunk(chunk.Text, options, chunk.Start);
                // One failing chunk fails the whole call: the full original text comes back, with
                // statement and batch counts summed only from the chunks that succeeded before it,
                // and with the failing chunk's stage.
                if (!segment.Succeeded)
                {
                    return new SqlFormatResult(
                        false,
                        text,
                        false,
                        statements,
                        batches,
                        segment.FailureStage,
                        Array.Empty<SqlPositionMapEntry>());
                }

                int segmentStart = output.Length;
                output.Append(segment.Text);
                statements += segment.StatementCount;
                batches += segment.BatchCount;
                // Segment entries are relative to the chunk's own output, and adding segmentStart
                // (the output length before this chunk was appended) makes them absolute; a chunk
                // written after 40 output characters moves an entry at formatted offset 7 to 47.
                foreach (SqlPositionMapEntry entry in segment.PositionMap)
                {
                    map.Add(new SqlPositionMapEntry(
                        entry.OriginalStart,
                        entry.OriginalLength,
                        entry.FormattedStart + segmentStart,
                        entry.FormattedLength));
                }
            }

            return Success(text, output.ToString(), statements, batches, map);
        }

        /// <summary>
        /// Parses one run of SQL, lays out its tokens, and accepts the output only if a reparse
        /// gives the same token sequence; originalBaseOffset is added to every token offset so that
        /// map entries point into the caller's full text. The failure stages are "parse" for parse
        /// errors, "tokenize" when the fragment is not a script or has no token stream, and
        /// "semantic-safety" when validation rejects the output.
        /// </summary>
        private static SqlFormatResult FormatSqlChunk(
            string text,
            SqlFormatterOptions options,
            int originalBaseOffset)
        {
            // The constructor argument turns on quoted identifiers, so double-quoted names
            // tokenize as identifiers; validation builds its parser the same way, so both sides
            // tokenize alike.
            var parser = new TSql160Parser(true);
            TSqlFragment fragment;
            IList<ParseError> errors;
            using (var reader = new StringReader(text))
            {
                fragment = parser.Parse(reader, out errors);
            }

            // A fragment with any parse error is rejected whole, so partly valid SQL is never
            // rewritten.
            if (fragment == null || errors.Count != 0)
            {
                return Failure(text, "parse");
            }

            var script = fragment as TSqlScript;
            if (script == null || fragment.ScriptTokenStream == null)
            {
                return Failure(text, "tokenize");
            }

            // The writer uses this one newline style for every break it inserts; newlines inside
            // comments keep whatever form they had.
            string newline = DetectNewLine(text);
            var tokens = CreateTokens(fragment.ScriptTokenStream, originalBaseOffset);
            var writer = new TokenLayoutWriter(options, newline, tokens);
            string formatted = writer.Write();
            // CreateTokens and the writer drop trailing whitespace, so a final newline present in
            // the input is put back here; this newline has no map entry.
            if (EndsWithNewLine(text) && !EndsWithNewLine(formatted))
            {
                formatted += newline;
            }

            if (!TryValidateSemanticTokens(tokens, formatted))
            {
                return Failure(text, "semantic-safety");
            }

            // Counts come from the original parse, not from the reparse of the output.
            int statementCount = script.Batches.Sum(batch => batch.Statements.Count);
            int batchCount = script.Batches.Count;
            return Success(text, formatted, statementCount, batchCount, writer.Positions);
        }

        /// <summary>
        /// Reparses the formatted text and compares it token by token with the original tokens,
        /// ignoring whitespace because CreateTokens folds it into trivia. Token counts and type
        /// names must match exactly, and text may differ only in letter case, only at positions
        /// IsCaseMutableAt accepts on the original list, which is the same test Render uses before
        /// recasing. Offsets and trivia are not compared. Any exception inside the try block counts
        /// as a mismatch.
        /// </summary>
        private static bool TryValidateSemanticTokens(
            IReadOnlyList<FormatToken> original,
            string formattedText)
        {
            try
            {
                var parser = new TSql160Parser(true);
                TSqlFragment formattedFragment;
                IList<ParseError> formattedErrors;
                using (var reader = new StringReader(formattedText))
                {
                    formattedFragment = parser.Parse(reader, out formattedErrors);
                }

                if (formattedFragment == null
                    || formattedErrors.Count != 0
                    || formattedFragment.ScriptTokenStream == null)
                {
                    return false;
                }

                // Base offset zero is enough here because offsets play no part in the comparison.
                var formatted = CreateTokens(formattedFragment.ScriptTokenStream, 0);
                if (original.Count != formatted.Count)
                {
                    return false;
                }

                for (int i = 0; i < original.Count; i++)
                {
                    FormatToken left = original[i];
                    FormatToken right = formatted[i];
                    if (!string.Equals(left.TypeName, right.TypeName, StringComparison.Ordinal))
                    {
                        return false;
                    }

                    if (IsCaseMutableAt(original, i))
                    {
                        if (!string.Equals(left.Text, right.Text, StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }
                    }
                    else if (!string.Equals(left.Text, right.Text, StringComparison.Ordinal))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Turns the parser's token stream into FormatToken records, dropping the end-of-file token
        /// and merging each run of whitespace tokens into the leading trivia of the next kept
        /// token. Whitespace after the last kept token is never attached and is lost. For "SELECT
        /// a" the result is SELECT with empty trivia and a with trivia of two spaces; comments stay
        /// as ordinary tokens.
        /// </summary>
        private static List<FormatToken> CreateTokens(
            IList<TSqlParserToken> tokenStream,
            int originalBaseOffset)
        {
            var result = new List<FormatToken>();
            var trivia = new StringBuilder();
            foreach (TSqlParserToken item in tokenStream)
            {
                string typeName = item.TokenType.ToString();
                if (string.Equals(typeName, "WhiteSpace", StringComparison.Ordinal))
                {
                    trivia.Append(item.Text);
                    continue;
                }

                if (string.Equals(typeName, "EndOfFile", StringComparison.Ordinal))
                {
                    continue;
                }

                // Null token text becomes empty, so later Upper and length checks never see null.
                result.Add(new FormatToken(
                    item.Text ?? string.Empty,
                    typeName,
                    item.Offset + originalBaseOffset,
                    trivia.ToString()));
                trivia.Clear();
            }

            return result;
        }

        /// <summary>
        /// Changed is true only when the formatted text differs ordinally from the input, so a run
        /// that alters nothing reports success with no change.
        /// </summary>
        private static SqlFormatResult Success(
            string original,
            string formatted,
            int statementCount,
            int batchCount,
            IReadOnlyList<SqlPositionMapEntry> positions)
        {
            return new SqlFormatResult(
                true,
                formatted,
                !string.Equals(original, formatted, StringComparison.Ordinal),
                statementCount,
                batchCount,
                null,
                positions);
        }

        /// <summary>
        /// Hands back the input unchanged, with zero counts and an empty map; stage names the step
        /// that gave up.
        /// </summary>
        private static SqlFormatResult Failure(string original, string stage)
        {
            return new SqlFormatResult(
                false,
                original,
                false,
                0,
                0,
                stage,
                Array.Empty<SqlPositionMapEntry>());
        }

        /// <summary>
        /// A single CRLF anywhere in the text makes CRLF the style for all inserted breaks;
        /// otherwise LF is used.
        /// </summary>
        private static string DetectNewLine(string text)
        {
            return text.IndexOf("\r\n", StringComparison.Ordinal) >= 0 ? "\r\n" : "\n";
        }

        private static bool EndsWithNewLine(string text)
        {
            // A lone carriage return also counts, matching the line terminators SplitSqlCmdChunks
            // accepts.
            return text.EndsWith("\n", StringComparison.Ordinal)
                || text.EndsWith("\r", StringComparison.Ordinal);
        }

        /// <summary>
        /// Walks the text line by line, with CR, LF or CRLF as the terminator, and asks
        /// SqlCmdText.IsDirective about each line without its terminator. A directive line becomes
        /// its own chunk together with its terminator, and the ordinary text gathered since the
        /// previous directive is emitted just before it. For lines of 9, 9 and 8 characters,
        /// terminators included, where only the second is a directive, the chunks are ordinary at
        /// 0, directive at 9 and ordinary at 18. The chunks are contiguous and together cover the
        /// whole text.
        /// </summary>
        private static List<SqlCmdChunk> SplitSqlCmdChunks(string text)
        {
            var chunks = new List<SqlCmdChunk>();
            int ordinaryStart = 0;
            int lineStart = 0;
            while (lineStart < text.Length)
            {
                int lineEnd = lineStart;
                while (lineEnd < text.Length
                    && text[lineEnd] != '\r'
                    && text[lineEnd] != '\n')
                {
                    lineEnd++;
                }

                // CR followed by LF is consumed as one terminator, while LF followed by CR counts
                // as two, which leaves an empty line.
                int next = lineEnd;
                if (next < text.Length && text[next] == '\r') next++;
                if (next < text.Length && text[next] == '\n') next++;

                if (SqlCmdText.IsDirective(text, lineStart, lineEnd - lineStart))
                {
                    if (lineStart > ordinaryStart)
                    {
                        chunks.Add(new SqlCmdChunk(
                            ordinaryStart,
                            text.Substring(ordinaryStart, lineStart - ordinaryStart),
                            false));
                    }

                    chunks.Add(new SqlCmdChunk(
                        lineStart,
                        text.Substring(lineStart, next - lineStart),
                        true));
                    ordinaryStart = next;
                }

                lineStart = next;
            }

            if (ordinaryStart < text.Length)
            {
                chunks.Add(new SqlCmdChunk(
                    ordinaryStart,
                    text.Substring(ordinaryStart),
                    false));
            }

            // Keeps at least one chunk for any input, including empty text.
            if (chunks.Count == 0)
            {
                chunks.Add(new SqlCmdChunk(0, text, false));
            }

            return chunks;
        }

        /// <summary>
        /// Identifier tokens with these names count as case-mutable only when the next token is an
        /// opening parenthesis, and an opening parenthesis right after any of them gets no space
        /// before it.
        /// </summary>
        private static readonly HashSet<string> FunctionNames = new HashSet<string>(
            new[]
            {
                "SUM", "COUNT", "AVG", "MIN", "MAX", "DB_NAME", "GETDATE",
                "ISNULL", "COALESCE", "OBJECT_ID"
            },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Identifier tokens with these names are case-mutable only directly after a BEGIN or END
        /// token, as in BEGIN TRY or END CATCH.
        /// </summary>
        private static readonly HashSet<string> ContextualKeywords = new HashSet<string>(
            new[] { "TRY", "CATCH", "PIVOT", "UNPIVOT" },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Decides whether a token's text may change case; Render and TryValidateSemanticTokens
        /// both call it on the original tokens, so they agree. Non-identifier words made only of
        /// letters and underscores are always mutable. Identifiers are mutable only in the
        /// function-call or BEGIN/END contexts checked below. Everything else, including bracketed
        /// names, variables, numbers and literals, keeps its exact text.
        /// </summary>
        private static bool IsCaseMutableAt(IReadOnlyList<FormatToken> tokens, int index)
        {
            FormatToken token = tokens[index];
            if (token.IsDedicatedKeyword)
            {
                return true;
            }

            if (!token.IsIdentifier)
            {
                return false;
            }

            if (FunctionNames.Contains(token.Text)
                && index + 1 < tokens.Count
                && tokens[index + 1].Text == "(")
            {
                return true;
            }

            // Index zero is excluded because there is no preceding token to inspect.
            if (ContextualKeywords.Contains(token.Text) && index != 0)
            {
                string previousUpper = tokens[index - 1].Upper;
                return previousUpper == "BEGIN" || previousUpper == "END";
            }

            return false;
        }

        /// <summary>
        /// One contiguous slice of the input: Start is its offset in the full text, and IsDirective
        /// marks a directive line that is copied verbatim.
        /// </summary>
        private sealed class SqlCmdChunk
        {
            internal SqlCmdChunk(int start, string text, bool isDirective)
            {
                Start = start; Text = text; IsDirective = isDirective;
            }

            internal int Start { get; }
            internal string Text { get; }
            internal bool IsDirective { get; }
        }

        /// <summary>
        /// One non-whitespace token together with the whitespace that preceded it in the source;
        /// Offset already includes the chunk's base offset.
        /// </summary>
        private sealed class FormatToken
        {
            internal FormatToken(string text, string typeName, int offset, string leadingTrivia)
            {
                Text = text;
                TypeName = typeName;
                Offset = offset;
                LeadingTrivia = leadingTrivia ?? string.Empty;
            }

            internal string Text { get; }
            internal string TypeName { get; }
            internal int Offset { get; }
            internal string LeadingTrivia { get; }
            /// <summary>
            /// True when the source put this token on a new line; WriteComment uses it to decide
            /// whether a comment starts its own line.
            /// </summary>
            internal bool HasLeadingNewLine
            {
                get
                {
                    return LeadingTrivia.IndexOf('\r') >= 0
                        || LeadingTrivia.IndexOf('\n') >= 0;
                }
            }
            internal bool IsLineComment { get { return TypeName == "SingleLineComment"; } }
            internal bool IsBlockComment { get { return TypeName == "MultilineComment"; } }
            internal bool IsComment { get { return IsLineComment || IsBlockComment; } }
            internal bool IsIdentifier { get { return TypeName == "Identifier"; } }
            internal bool IsWord
            {
                get { return Text.Length > 0 && Text.All(character => char.IsLetter(character) || character == '_'); }
            }
            internal bool IsDedicatedKeyword
            {
                // Reserved words are mutable in every context. Identifier words must
                // satisfy a grammar context, so ordinary column, schema or table names
                // never change case.
                get { return IsWord && !IsIdentifier; }
            }
            /// <summary>
            /// Recomputed on every access; the layout code compares this upper-case form against
            /// keywords.
            /// </summary>
            internal string Upper { get { return Text.ToUpperInvariant(); } }
        }

        /// <summary>
        /// The clause of the current query the writer is in, which decides whether commas break
        /// lines and whether AND and OR break.
        /// </summary>
        private enum QueryRegion
        {
            None,
            Select,
            From,
            Predicate,
            GroupBy,
            OrderBy
        }

        /// <summary>
        /// Layout state for one SELECT. Depth is the parenthesis depth at which it started and
        /// BaseIndent is the indent of the line holding SELECT. PredicateIndent is the indent for
        /// WHERE, HAVING and ON conditions, and BetweenPending marks that the next AND belongs to a
        /// BETWEEN.
        /// </summary>
        private sealed class QueryFrame
        {
            internal int Depth;
            internal int BaseIndent;
            internal QueryRegion Region;
            internal int PredicateIndent;
            internal bool BetweenPending;
        }

        /// <summary>
        /// The indent of the line that held CASE: WHEN and ELSE go one level deeper, and the
        /// matching END returns to it.
        /// </summary>
        private sealed class CaseFrame
        {
            internal int Indent;
        }

        /// <summary>
        /// Recorded at IF, WHILE or a plain ELSE so that the first body statement keyword found
        /// later at the same parenthesis depth starts a new line; only tokens after StartIndex can
        /// end it.
        /// </summary>
        private sealed class ControlFrame
        {
            internal int ParenthesisDepth;
            internal int Indent;
            internal int StartIndex;
        }

        /// <summary>
        /// Lays out a token list in one forward pass. For each token it takes the break or space
        /// left pending by the previous token and lets rules for the current token override it. It
        /// then writes the token through LayoutBuffer, records its position, and lets
        /// UpdateAfterToken set what the next token is owed and update the query, CASE, block and
        /// control state. Write does not reset any of this state, so each instance serves one pass.
        /// </summary>
        private sealed class TokenLayoutWriter
        {
            private readonly SqlFormatterOptions options;
            private readonly string newline;
            private readonly IReadOnlyList<FormatToken> tokens;
            private readonly LayoutBuffer output;
            private readonly List<SqlPositionMapEntry> positions = new List<SqlPositionMapEntry>();
            private readonly List<QueryFrame> queries = new List<QueryFrame>();
            private readonly List<CaseFrame> cases = new List<CaseFrame>();
            /// <summary>
            /// The number of open parentheses written so far, never below zero; query and control
            /// frames compare against it to tell their own level from nested ones.
            /// </summary>
            private int parenthesisDepth;
            /// <summary>
            /// The indent level for statements, raised after a block BEGIN or after BEGIN TRY or
            /// BEGIN CATCH, and lowered at the matching END.
            /// </summary>
            private int blockIndent;
            /// <summary>
            /// The indent level of a line break owed before the next token, or null when none is
            /// owed; UpdateAfterToken and WriteComment set it, and WriteToken consumes it.
            /// </summary>
            private int? pendingBreak;
            private bool pendingSpace;
            /// <summary>
            /// Set after CREATE or ALTER PROCEDURE and cleared at the first AS at parenthesis depth
            /// zero, which is then given its own line.
            /// </summary>
            private bool procedureHeader;
            /// <summary>
            /// The open IF, WHILE or ELSE still waiting for the first keyword of its body; null
            /// otherwise.
            /// </summary>
            private ControlFrame control;

            internal TokenLayoutWriter(
                SqlFormatterOptions options,
                string newline,
                IReadOnlyList<FormatToken> tokens)
            {
                this.options = options;
                this.newline = newline;
                this.tokens = tokens;
                output = new LayoutBuffer(options.IndentSize, newline);
            }

            internal IReadOnlyList<SqlPositionMapEntry> Positions { get { return positions; } }

            /// <summary>
            /// Trailing spaces and tabs are trimmed from the very end; no final newline is added
            /// here.
            /// </summary>
            internal string Write()
            {
                for (int i = 0; i < tokens.Count; i++)
                {
                    WriteToken(i);
                }

                return output.ToString().TrimEnd(' ', '\t');
            }

            /// <summary>
            /// Later assignments to lineIndent in this method win, so a clause keyword's break
            /// overrides a break left pending by the previous token. A lineIndent of null together
            /// with a space of false glues the token to the one before it, as for trailing commas.
            /// </summary>
            private void WriteToken(int index)
            {
                FormatToken token = tokens[index];
                string upper = token.Upper;
                FormatToken previousToken = index > 0 ? tokens[index - 1] : null;
                FormatToken nextToken = index + 1 < tokens.Count ? tokens[index + 1] : null;
                string previousUpper = previousToken != null ? previousToken.Upper : null;
                string nextUpper = nextToken != null ? nextToken.Upper : null;

                // Comments take their own layout path and return before the owed break and space
                // are consumed, so those stay for the next token unless WriteComment replaces
                // them.
                if (token.IsComment)
                {
                    WriteComment(token, nextToken);
                    return;
                }

                // The owed break and space are taken and cleared here, so each request applies to
                // exactly one token.
                int? lineIndent = pendingBreak;
                bool space = pendingSpace;
                pendingBreak = null;
                pendingSpace = false;

                // ScriptDom splits compound operators such as `>=`, `<=` and `<>` into
                // two tokens. Keep those pairs intact so the generated SQL remains
                // semantically identical (`d.database_id >= 4`, not `d.database_id > = 4`).
                if (upper == "," || upper == ";" ||
                    upper == "." || upper == "::" || upper == ")" ||
                    previousUpper == "(" || previousUpper == "." || previousUpper == "::" ||
                    IsCompoundOperatorPair(previousToken != null ? previousToken.Text : null, token.Text) ||
                    (upper == "(" && previousToken != null &&
                     (previousToken.IsIdentifier || FunctionNames.Contains(previousToken.Text))))
                {
                    space = false;
                }

                // In IF EXISTS (SELECT 1) PRINT 'x', the SELECT sits at depth 1 and does not
                // match, while PRINT at depth 0 starts a new line one level deeper than the IF. A
                // BEGIN body stays at the IF's own level, and its contents get the extra level
                // instead.
                if (control != null
                    && index > control.StartIndex
                    && parenthesisDepth == control.ParenthesisDepth
                    && IsStatementBodyStart(upper))
                {
                    lineIndent = upper == "BEGIN"
                        ? control.Indent
                        : control.Indent + 1;
                    space = false;
                    control = null;
                }

                // True for a ")" that closes a parenthesized query: the innermost query frame
                // began at exactly this depth, which only happens after "(" raised the depth and a
                // SELECT started inside it.
                bool closingQuery = string.Equals(upper, ")", StringComparison.Ordinal)
                    && CurrentQuery != null
                    && CurrentQuery.Depth == parenthesisDepth
                    && CurrentQuery.Depth > 0;

                // Any END while a CASE frame is open closes the innermost CASE frame.
                bool endingCase = string.Equals(upper, "END", StringComparison.Ordinal)
                    && cases.Count > 0;

                if (endingCase)
                {
                    CaseFrame endingCaseFrame = cases[cases.Count - 1];
                    cases.RemoveAt(cases.Count - 1);
                    lineIndent = endingCaseFrame.Indent;
                    space = false;
                }
                else if (upper == "END" && IsBlockEnd(nextUpper))
                {
                    // A block END lowers the block indent before it is written, so END lines up
                    // with its BEGIN; IsBlockEnd excludes END CONVERSATION.
                    blockIndent = Math.Max(0, blockIndent - 1);
                    lineIndent = blockIndent;
                    space = false;
                }

                if (closingQuery)
                {
                    // The closing parenthesis goes one level left of the subquery's SELECT line,
                    // which "(" placed one level right of the outer indent, so it lines up with
                    // the outer line.
                    lineIndent = Math.Max(0, CurrentQuery.BaseIndent - 1);
                    space = false;
                }

                // GO always starts at column zero.
                if (upper == "GO")
                {
                    lineIndent = 0;
                    space = false;
                }
                else if (IsClauseStart(index, upper, previousUpper, nextUpper, out int clauseIndent))
                {
                    lineIndent = clauseIndent;
                    space = false;
                }
                else if (upper == "WHEN" || upper == "ELSE")
                {
                    if (cases.Count > 0)
                    {
                        lineIndent = cases[cases.Count - 1].Indent + 1;
                        space = false;
                    }
                    else if (upper == "ELSE")
                    {
                        lineIndent = blockIndent;
                        space = false;
                    }
                }
                else if (upper == "BEGIN" && IsBlockBegin(nextUpper))
                {
                    lineIndent = blockIndent;
                    space = false;
                }
                else if ((upper == "IF" || upper == "WHILE")
                    && !string.Equals(previousUpper, "ELSE", StringComparison.Ordinal))
                {
                    lineIndent = blockIndent;
                    space = false;
                }
                else if (upper == "AS" && procedureHeader && parenthesisDepth == 0)
                {
                    lineIndent = blockIndent;
                    space = false;
                }
                else if (upper == "," && IsMultilineList)
                {
                    if (options.CommaStyle == SqlFormattingCommaStyle.Leading)
                    {
                        lineIndent = CurrentQuery.BaseIndent + 1;
                        space = false;
                    }
                    else
                    {
                        lineIndent = null;
                        space = false;
                    }
                }
                else if (upper == "AND" || upper == "OR")
                {
                    // Nested parentheses inside a condition add one level each: in WHERE a = 1 AND
                    // (b = 2 OR c = 3) at query depth 0, AND goes at PredicateIndent and OR at
                    // PredicateIndent + 1.
                    if (ShouldBreakPredicate(upper))
                    {
                        lineIndent = CurrentQuery.PredicateIndent
                            + Math.Max(0, parenthesisDepth - CurrentQuery.Depth);
                        space = false;
                    }
                }

                // A break wins over a space; LayoutBuffer.Space itself adds nothing at the start
                // of a line or after whitespace.
                if (lineIndent.HasValue)
                {
                    output.BreakLine(lineIndent.Value);
                }
                else if (space || NeedsSpace(previousToken, token))
                {
                    output.Space();
                }

                // The map entry pairs the original token length with the written length, and
                // formattedStart points past any indentation the buffer has just written.
                string written = Render(index, token);
                int formattedStart = output.Write(written);
                positions.Add(new SqlPositionMapEntry(
                    token.Offset,
                    token.Text.Length,
                    formattedStart,
                    written.Length));

                // endingCase is passed on because its CASE frame is already popped and can no
                // longer be seen, and closingQuery because its query frame is popped there, around
                // the depth change.
                UpdateAfterToken(index, upper, previousUpper, nextUpper, closingQuery, endingCase);
            }

            /// <summary>
            /// Comments keep their exact text and follow the source on whether they start a line:
            /// one that had a newline before it starts a new line at the current query's base
            /// indent, or at the block indent outside queries, and otherwise follows a space. A
            /// line comment, a comment containing a newline, or one whose next token began a new
            /// line in the source leaves a break pending at the same indent; otherwise only a space
            /// is left pending.
            /// </summary>
            private void WriteComment(FormatToken token, FormatToken next)
            {
                int indent = CurrentQuery != null ? CurrentQuery.BaseIndent : blockIndent;
                if (token.HasLeadingNewLine)
                {
                    output.BreakLine(indent);
                }
                else
                {
                    output.Space();
                }

                int formattedStart = output.Write(token.Text);
                positions.Add(new SqlPositionMapEntry(
                    token.Offset,
                    token.Text.Length,
                    formattedStart,
                    token.Text.Length));

                bool endsLine = token.IsLineComment
                    || token.Text.IndexOf('\n') >= 0
                    || token.Text.IndexOf('\r') >= 0
                    || (next != null && next.HasLeadingNewLine);
                if (endsLine)
                {
                    pendingBreak = indent;
                    pendingSpace = false;
                }
                else
                {
                    pendingSpace = true;
                }
            }

            /// <summary>
            /// Decides whether a query clause keyword starts a line, and at which indent. FROM,
            /// WHERE, GROUP, ORDER, HAVING, OPTION and the set operators break at the query's base
            /// indent only at the query's own parenthesis depth, so a FROM inside a function call,
            /// or a DELETE FROM with no query frame open, stays inline. ON breaks one level deeper
            /// whenever a query frame is open. JOIN or APPLY breaks unless a join modifier comes
            /// before it.
            /// </summary>
            private bool IsClauseStart(
                int index,
                string upper,
                string previousUpper,
                string nextUpper,
                out int indent)
            {
                indent = CurrentQuery != null ? CurrentQuery.BaseIndent : blockIndent;
                if (upper == "FROM" || upper == "WHERE" || upper == "GROUP"
                    || upper == "ORDER" || upper == "HAVING" || upper == "OPTION"
                    || upper == "UNION" || upper == "EXCEPT" || upper == "INTERSECT")
                {
                    return CurrentQuery != null && parenthesisDepth == CurrentQuery.Depth;
                }

                if (upper == "ON" && CurrentQuery != null)
                {
                    indent = CurrentQuery.BaseIndent + 1;
                    return true;
                }

                if (upper == "JOIN" || upper == "APPLY")
                {
                    if (IsJoinModifier(previousUpper))
                    {
                        return false;
                    }

                    return CurrentQuery != null;
                }

                // A modifier breaks only when it is the first of its run and a join follows: in
                // LEFT OUTER JOIN only LEFT breaks, and OUTER and JOIN stay on its line because
                // each is preceded by a modifier.
                return IsJoinModifier(upper) && !IsJoinModifier(previousUpper)
                    && IsJoinAhead(index) && CurrentQuery != null;
            }

            /// <summary>
            /// Looks at most two tokens ahead, skipping comments but still counting them toward the
            /// two, and answers on the first non-comment token it finds.
            /// </summary>
            private bool IsJoinAhead(int index)
            {
                for (int i = index + 1; i < tokens.Count && i <= index + 2; i++)
                {
                    if (tokens[i].IsComment)
                    {
                        continue;
                    }

                    string upper = tokens[i].Upper;
                    return upper == "JOIN" || upper == "APPLY" || upper == "OUTER";
                }

                return false;
            }

            /// <summary>
            /// Only AND and OR inside WHERE, HAVING or ON break, and only with the multiline
            /// predicate layout. The AND that completes a BETWEEN stays inline once and clears the
            /// flag: in WHERE a BETWEEN 1 AND 5 AND b = 2, the first AND stays inline and the
            /// second breaks.
            /// </summary>
            private bool ShouldBreakPredicate(string upper)
            {
                QueryFrame query = CurrentQuery;
                if (query == null || query.Region != QueryRegion.Predicate
                    || options.PredicateLayout != SqlFormattingPredicateLayout.Multiline)
                {
                    return false;
                }

                if (string.Equals(upper, "AND", StringComparison.Ordinal) && query.BetweenPending)
                {
                    query.BetweenPending = false;
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Sets the break or space owed before the next token and updates the layout state
            /// after the given token has been written. The checks run in order and most return at
            /// the first match, so a token gets one treatment. The final line gives any other
            /// token, except a parenthesis, a pending space.
            /// </summary>
            private void UpdateAfterToken(
                int index,
                string upper,
                string previousUpper,
                string nextUpper,
                bool closingQuery,
                bool endingCase)
            {
                // A "(" followed by SELECT or WITH opens the query on a new line one level deeper
                // than the current query, or than the block when no query is open; the SELECT then
                // records that line's indent as its BaseIndent.
                if (upper == "(")
                {
                    parenthesisDepth++;
                    if (string.Equals(nextUpper, "SELECT", StringComparison.Ordinal)
                        || string.Equals(nextUpper, "WITH", StringComparison.Ordinal))
                    {
                        pendingBreak = (CurrentQuery != null ? CurrentQuery.BaseIndent : blockIndent) + 1;
                        pendingSpace = false;
                    }

                    return;
                }

                if (upper == ")")
                {
                    // The frame is popped before the depth drops, after WriteToken has used it for
                    // the indent of this parenthesis.
                    if (closingQuery && queries.Count > 0)
                    {
                        queries.RemoveAt(queries.Count - 1);
                    }

                    parenthesisDepth = Math.Max(0, parenthesisDepth - 1);
                    // A SELECT that directly follows a closed subquery starts at the enclosing
                    // query's base indent.
                    if (closingQuery && string.Equals(nextUpper, "SELECT", StringComparison.Ordinal))
                    {
                        pendingBreak = CurrentQuery != null ? CurrentQuery.BaseIndent : blockIndent;
                    }
                    else
                    {
                        pendingSpace = true;
                    }

                    return;
                }

                if (upper == "SELECT")
                {
                    // StartQuery reads output.CurrentIndent, which is the indent of the line where
                    // SELECT was just written.
                    StartQuery();
                    if (options.SelectItems == SqlFormattingListLayout.Multiline)
                    {
                        pendingBreak = CurrentQuery.BaseIndent + 1;
                    }
                    else
                    {
                        pendingSpace = true;
                    }

                    return;
                }

                if (upper == "FROM" && CurrentQuery != null)
                {
                    CurrentQuery.Region = QueryRegion.From;
                    pendingSpace = true;
                    return;
                }

                if ((upper == "WHERE" || upper == "HAVING" || upper == "ON")
                    && CurrentQuery != null)
                {
                    CurrentQuery.Region = QueryRegion.Predicate;
                    CurrentQuery.PredicateIndent = CurrentQuery.BaseIndent + 1;
                    // ON keeps its condition on the same line, while WHERE and HAVING move it to
                    // PredicateIndent in the multiline layout.
                    if (upper == "ON")
                    {
                        pendingSpace = true;
                    }
                    else if (options.PredicateLayout == SqlFormattingPredicateLayout.Multiline)
                    {
                        pendingBreak = CurrentQuery.PredicateIndent;
                    }
                    else
                    {
                        pendingSpace = true;
                    }

                    return;
                }

                // There is no return here: BETWEEN falls through to the generic rules and ends
                // with a pending space.
                if (upper == "BETWEEN" && CurrentQuery != null)
                {
                    CurrentQuery.BetweenPending = true;
                }

                if (upper == "BY" && string.Equals(previousUpper, "GROUP", StringComparison.Ordinal)
                    && CurrentQuery != null)
                {
                    CurrentQuery.Region = QueryRegion.GroupBy;
                    pendingBreak = CurrentQuery.BaseIndent + 1;
                    return;
                }

                // The depth check means an ORDER BY inside parentheses, such as one in an OVER
                // clause, neither changes the region nor breaks the line.
                if (upper == "BY" && string.Equals(previousUpper, "ORDER", StringComparison.Ordinal)
                    && CurrentQuery != null && parenthesisDepth == CurrentQuery.Depth)
                {
                    CurrentQuery.Region = QueryRegion.OrderBy;
                    pendingBreak = CurrentQuery.BaseIndent + 1;
                    return;
                }

                // The trailing style breaks after the comma to BaseIndent + 1, while the leading
                // style has already broken before it and only needs a space. With indent size 4,
                // SELECT a, b becomes "SELECT", "    a," and "    b" in the trailing style, or
                // "SELECT", "    a" and "    , b" in the leading style.
                if (upper == ",")
                {
                    if (IsMultilineList)
                    {
                        if (options.CommaStyle != SqlFormattingCommaStyle.Leading)
                        {
                            pendingBreak = CurrentQuery.BaseIndent + 1;
                        }
                        else
                        {
                            pendingSpace = true;
                        }
                    }
                    else
                    {
                        pendingSpace = true;
                    }

                    return;
                }

                // GO ends the batch, so all query frames are discarded and the next token starts
                // at column zero.
                if (upper == "GO")
                {
                    queries.Clear();
                    pendingBreak = 0;
                    return;
                }

                // A semicolon leaves the query frames in place; the next SELECT replaces a frame
                // at the same depth.
                if (upper == ";")
                {
                    pendingBreak = blockIndent;
                    return;
                }

                // The CASE frame takes the indent of the line holding CASE, and the first WHEN
                // goes one level deeper. In a multiline select list at level 1, CASE stays on its
                // item line, each WHEN and ELSE sits at level 2, and END returns to level 1.
                if (upper == "CASE")
                {
                    cases.Add(new CaseFrame { Indent = output.CurrentIndent });
                    pendingBreak = output.CurrentIndent + 1;
                    return;
                }

                // After a CASE's END, an alias or the next token continues on the same line.
                if (endingCase)
                {
                    pendingSpace = true;
                    return;
                }

                // A block BEGIN raises the block indent for the lines inside it. BEGIN TRY and
                // BEGIN CATCH leave that step to the TRY or CATCH token, so the pair stays on one
                // line.
                if (upper == "BEGIN" && IsBlockBegin(nextUpper))
                {
                    if (string.Equals(nextUpper, "TRY", StringComparison.Ordinal)
                        || string.Equals(nextUpper, "CATCH", StringComparison.Ordinal))
                    {
                        pendingSpace = true;
                        return;
                    }

                    blockIndent++;
                    pendingBreak = blockIndent;
                    return;
                }

                if ((upper == "TRY" || upper == "CATCH")
                    && string.Equals(previousUpper, "BEGIN", StringComparison.Ordinal))
                {
                    blockIndent++;
                    pendingBreak = blockIndent;
                    return;
                }

                // The block indent was already lowered in WriteToken, so the next statement lines
                // up with this END; END TRY and END CATCH first keep the pair on one line.
                if (upper == "END" && !endingCase)
                {
                    if (string.Equals(nextUpper, "TRY", StringComparison.Ordinal)
                        || string.Equals(nextUpper, "CATCH", StringComparison.Ordinal))
                    {
                        pendingSpace = true;
                        return;
                    }

                    pendingBreak = blockIndent;
                    return;
                }

                if ((upper == "TRY" || upper == "CATCH")
                    && string.Equals(previousUpper, "END", StringComparison.Ordinal))
                {
                    pendingBreak = blockIndent;
                    return;
                }

                // ELSE IF stays on one line, and the IF then records the control frame; a plain
                // ELSE records its own frame so that its body statement starts on a new line.
                if (upper == "ELSE" && cases.Count == 0)
                {
                    if (string.Equals(nextUpper, "IF", StringComparison.Ordinal))
                    {
                        pendingSpace = true;
                        return;
                    }

                    control = new ControlFrame {
                        ParenthesisDepth = parenthesisDepth,
                        Indent = blockIndent,
                        StartIndex = index
                    };
                    return;
                }

                // The frame records the current block indent; the body statement found later goes
                // one level deeper, or stays at that level when it is BEGIN.
                if (upper == "IF" || upper == "WHILE")
                {
                    control = new ControlFrame {
                        ParenthesisDepth = parenthesisDepth,
                        Indent = string.Equals(previousUpper, "ELSE", StringComparison.Ordinal)
                            ? blockIndent
                            : blockIndent,
                        StartIndex = index
                    };
                    pendingSpace = true;
                    return;
                }

                // Marks a procedure header only after CREATE, ALTER or CREATE OR ALTER, so that
                // the AS separating the header from the body can get its own line.
                if ((upper == "PROCEDURE" || upper == "PROC") && HasCreateOrAlterBefore(index))
                {
                    procedureHeader = true;
                    pendingSpace = true;
                    return;
                }

                // Only an AS at depth zero ends the header, so an AS inside parentheses leaves it
                // open.
                if (upper == "AS" && procedureHeader && parenthesisDepth == 0)
                {
                    procedureHeader = false;
                    pendingBreak = blockIndent;
                    return;
                }

                if (upper == "THEN")
                {
                    pendingSpace = true;
                    return;
                }

                // Operators are followed by a space; "." and "::" are not, which together with
                // NeedsSpace keeps a.b and x::y tight.
                if (IsOperator(tokens[index]))
                {
                    pendingSpace = true;
                    return;
                }

                if (upper == ".") { pendingSpace = false; return; }
                if (upper == "::") { pendingSpace = false; return; }
                if (upper != "(" && upper != ")") pendingSpace = true;
            }

            /// <summary>
            /// Starts a frame for a SELECT at the current depth and line indent, first removing the
            /// innermost frame when it is at this depth or deeper. Consecutive queries at one
            /// level, as with UNION or a second statement, therefore do not pile up frames, while a
            /// subquery opened by "(" pushes a new frame above its outer query.
            /// </summary>
            private void StartQuery()
            {
                var query = new QueryFrame {
                    Depth = parenthesisDepth,
                    BaseIndent = output.CurrentIndent,
                    Region = QueryRegion.Select,
                    PredicateIndent = output.CurrentIndent + 1
                };
                if (queries.Count > 0 && queries[queries.Count - 1].Depth >= parenthesisDepth)
                {
                    queries.RemoveAt(queries.Count - 1);
                }

                queries.Add(query);
            }

            /// <summary>
            /// Looks back at most three tokens, passing over OR and comments, and any other token
            /// ends the search; for CREATE OR ALTER PROCEDURE it passes OR and finds ALTER.
            /// </summary>
            private bool HasCreateOrAlterBefore(int index)
            {
                for (int i = index - 1; i >= 0 && i >= index - 3; i--)
                {
                    string upper = tokens[i].Upper;
                    if (upper == "CREATE" || upper == "ALTER")
                    {
                        return true;
                    }

                    if (upper != "OR" && !tokens[i].IsComment)
                    {
                        break;
                    }
                }

                return false;
            }

            private QueryFrame CurrentQuery
            {
                get
                {
                    return queries.Count == 0 ? null : queries[queries.Count - 1];
                }
            }

            /// <summary>
            /// Commas break lines only at the current query's own depth in GROUP BY, in ORDER BY,
            /// or in a SELECT list with the multiline option, so commas inside function arguments
            /// stay inline.
            /// </summary>
            private bool IsMultilineList
            {
                get
                {
                    return CurrentQuery != null && parenthesisDepth == CurrentQuery.Depth
                        && (CurrentQuery.Region == QueryRegion.GroupBy
                            || CurrentQuery.Region == QueryRegion.OrderBy
                            || (CurrentQuery.Region == QueryRegion.Select
                                && options.SelectItems == SqlFormattingListLayout.Multiline));
                }
            }

            /// <summary>
            /// Recases only tokens that IsCaseMutableAt accepts; any casing option other than Lower
            /// and Preserve gives upper case.
            /// </summary>
            private string Render(int index, FormatToken token)
            {
                if (!IsCaseMutableAt(tokens, index)
                    || options.KeywordCasing == SqlFormattingKeywordCasing.Preserve)
                {
                    return token.Text;
                }

                return options.KeywordCasing == SqlFormattingKeywordCasing.Lower
                    ? token.Text.ToLowerInvariant()
                    : token.Text.ToUpperInvariant();
            }

            /// <summary>
            /// The default is a single space between tokens. The exceptions are before a comma,
            /// semicolon, dot, "::" or ")", after "(", "." or "::", between the two halves of a
            /// compound operator, and before a "(" that follows an identifier or a listed function
            /// name, as in COUNT(*). These repeat the exceptions WriteToken applies to the pending
            /// space.
            /// </summary>
            private static bool NeedsSpace(FormatToken previous, FormatToken current)
            {
                if (previous == null)
                {
                    return false;
                }

                string before = previous.Upper;
                string after = current.Upper;
                if (after == "," || after == ";" || after == "." || after == "::" || after == ")")
                {
                    return false;
                }

                if (before == "(" || before == "." || before == "::")
                {
                    return false;
                }

                // Compound operators such as `>=` and `<>` arrive as separate
                // raw tokens with no trivia between them. Emitting a space between
                // them would alter SQL semantics.
                if (IsCompoundOperatorPair(previous.Text, current.Text))
                {
                    return false;
                }

                if (after == "(" && (previous.IsIdentifier
                    || FunctionNames.Contains(previous.Text)))
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// The whole token text is matched ordinally against Operators.
            /// </summary>
            private static bool IsOperator(FormatToken token)
            {
                return token != null && Operators.Contains(token.Text);
            }

            private static bool IsCompoundOperatorPair(string before, string after)
            {
                // A null or empty side never forms a pair, which covers the first token, since it
                // has no previous token.
                if (string.IsNullOrEmpty(before) || string.IsNullOrEmpty(after))
                {
                    return false;
                }

                // Compound comparison operators (`>=`, `<=`) never have a space
                // between their two parts: `a >= b` must not become `a > = b`.
                // The same holds for `<>`. Compound assignment/bitwise operators
                // such as `+=`, `&=` and `|=` have the same token split.
                return ((after == "=")
                        && (before == ">" || before == "<" || before == "!"
                            || before == "+" || before == "-" || before == "*"
                            || before == "/" || before == "%" || before == "&"
                            || before == "^" || before == "|"))
                    || (before == "<" && after == ">");
            }

            /// <summary>
            /// Modifiers that may come before JOIN or APPLY; the first one in a run breaks, and the
            /// rest stay on its line.
            /// </summary>
            private static bool IsJoinModifier(string upper)
            {
                return upper == "INNER" || upper == "LEFT" || upper == "RIGHT"
                    || upper == "FULL" || upper == "CROSS" || upper == "OUTER";
            }

            /// <summary>
            /// BEGIN followed by TRAN, TRANSACTION, DIALOG, CONVERSATION or DISTRIBUTED starts a
            /// statement rather than a block and must not raise the indent; a BEGIN with no
            /// following token counts as a block.
            /// </summary>
            private static bool IsBlockBegin(string nextUpper)
            {
                return !string.Equals(nextUpper, "TRAN", StringComparison.Ordinal)
                    && !string.Equals(nextUpper, "TRANSACTION", StringComparison.Ordinal)
                    && !string.Equals(nextUpper, "DIALOG", StringComparison.Ordinal)
                    && !string.Equals(nextUpper, "CONVERSATION", StringComparison.Ordinal)
                    && !string.Equals(nextUpper, "DISTRIBUTED", StringComparison.Ordinal);
            }

            /// <summary>
            /// END CONVERSATION is a statement and leaves the block indent alone; a final END with
            /// nothing after it counts as a block end.
            /// </summary>
            private static bool IsBlockEnd(string nextUpper)
            {
                return !string.Equals(nextUpper, "CONVERSATION", StringComparison.Ordinal);
            }

            private static readonly HashSet<string> Operators = new HashSet<string>(
                new[]
                {
                    "=", ">", "<", ">=", "<=", "<>", "!=", "!<", "!>", "+", "-", "*", "/",
                    "%", "&", "|", "^", "~", "+=", "-=", "*=", "/=", "%=", "&=", "^=", "|="
                },
                StringComparer.Ordinal);

            /// <summary>
            /// Keywords that end an IF, WHILE or ELSE condition and begin its body on a new line.
            /// </summary>
            private static bool IsStatementBodyStart(string upper)
            {
                return upper == "SELECT" || upper == "INSERT" || upper == "UPDATE"
                    || upper == "DELETE" || upper == "MERGE" || upper == "EXEC"
                    || upper == "EXECUTE" || upper == "SET" || upper == "DECLARE"
                    || upper == "PRINT" || upper == "RETURN" || upper == "THROW"
                    || upper == "RAISERROR" || upper == "BEGIN";
            }
        }

        /// <summary>
        /// Builds the output text with indentation held back: BreakLine records the indent for the
        /// next line, and Write emits it only when text arrives. No line therefore holds
        /// indentation alone, and consecutive breaks collapse into one newline where the last
        /// indent wins.
        /// </summary>
        private sealed class LayoutBuffer
        {
            private readonly int indentSize;
            private readonly string newline;
            private readonly StringBuilder builder = new StringBuilder();
            private int pendingIndent;
            /// <summary>
            /// True at the very start and until the first write after a break; Space does nothing
            /// while it holds.
            /// </summary>
            private bool lineStart = true;

            internal LayoutBuffer(int indentSize, string newline)
            {
                this.indentSize = indentSize;
                this.newline = newline;
            }

            /// <summary>
            /// The indent level of the current line, counted in levels rather than spaces;
            /// BreakLine sets it before that line receives any text.
            /// </summary>
            internal int CurrentIndent { get; private set; }

            /// <summary>
            /// Trailing spaces on the finished line are removed first. No newline is added at the
            /// very start of the buffer or when the buffer already ends in one, and a negative
            /// indent clamps to zero.
            /// </summary>
            internal void BreakLine(int indent)
            {
                TrimTrailingSpaces();
                if (builder.Length > 0 && !EndsInNewLine())
                {
                    builder.Append(newline);
                }

                pendingIndent = Math.Max(0, indent);
                lineStart = true;
                CurrentIndent = pendingIndent;
            }

            internal void Space()
            {
                if (builder.Length == 0 || lineStart)
                {
                    return;
                }

                char last = builder[builder.Length - 1];
                if (last != ' ' && last != '\t' && last != '\r' && last != '\n')
                {
                    builder.Append(' ');
                }
            }

            /// <summary>
            /// Returns the offset of the text itself, after any indentation, for the position map.
            /// With indent size 4 and a pending indent of 2 at a line start, 8 spaces go first.
            /// Text ending in a newline, as a comment can, puts the buffer back at a line start, so
            /// the next write is indented again with the same pending indent.
            /// </summary>
            internal int Write(string text)
            {
                if (lineStart)
                {
                    builder.Append(' ', pendingIndent * indentSize);
                    CurrentIndent = pendingIndent;
                    lineStart = false;
                }

                int start = builder.Length;
                builder.Append(text);
                if (text.EndsWith("\n", StringComparison.Ordinal)
                    || text.EndsWith("\r", StringComparison.Ordinal))
                {
                    lineStart = true;
                }

                return start;
            }

            public override string ToString()
            {
                return builder.ToString();
            }

            private bool EndsInNewLine()
            {
                if (builder.Length == 0)
                {
                    return false;
                }

                char last = builder[builder.Length - 1];
                return last == '\r' || last == '\n';
            }

            /// <summary>
            /// Runs before each newline, so no line ends in spaces or tabs left by Space.
            /// </summary>
            private void TrimTrailingSpaces()
            {
                while (builder.Length > 0
                    && (builder[builder.Length - 1] == ' '
                        || builder[builder.Length - 1] == '\t'))
                {
                    builder.Length--;
                }
            }
        }
    }
}
