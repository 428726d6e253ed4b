using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SytaFen.Core.Parsing
{
    internal static class SqlLexicalSourceRecovery
    {
        internal static bool TryBuild(
            string text,
            int caretPosition,
            long documentVersion,
            out SqlAliasMap aliasMap,
            out SqlTableSourceMap tableSourceMap)
        {
            // Both outputs start as empty maps tagged with the version, so every early false
            // return still hands back usable maps.
            aliasMap = new SqlAliasMap(documentVersion, Array.Empty<SqlAliasBinding>());
            tableSourceMap = new SqlTableSourceMap(documentVersion, Array.Empty<SqlTableSourceBinding>());
            if (string.IsNullOrEmpty(text) || caretPosition < 0 || caretPosition > text.Length)
            {
                return false;
            }

            var tokens = Tokenize(text);
            if (tokens.Count == 0)
            {
                return false;
            }

            FindStatementBounds(text, tokens, caretPosition, out var statementStart, out var statementEnd);
            FindQueryScope(
                tokens,
                caretPosition,
                statementStart,
                statementEnd,
                out var scopeStart,
                out var scopeEnd,
                out var scopeDepth);

            // Keeping only tokens at the scope depth drops nested subqueries: in SELECT * FROM
            // (SELECT x FROM t) d with the caret after d, the scope sees SELECT * FROM ( ) d, and
            // the parenthesis stops the name read.
            var scopeTokens = tokens
                .Where(token => token.Start >= scopeStart && token.End <= scopeEnd && token.Depth == scopeDepth)
                .ToArray();
            if (scopeTokens.Length == 0)
            {
                return false;
            }

            var commonTableExpressions = FindCommonTableExpressionNames(scopeTokens);
            var bindings = new List<SqlAliasBinding>();
            var sources = new List<SqlTableSourceBinding>();
            var inFromClause = false;
            for (var index = 0; index < scopeTokens.Length; index++)
            {
                if (IsKeyword(scopeTokens[index], "FROM"))
                {
                    inFromClause = true;
                }
                else if (new[] { "WHERE", "GROUP", "ORDER", "HAVING", "UNION", "EXCEPT", "INTERSECT", "OPTION", "SELECT", "FOR" }
                             .Any(value => IsKeyword(scopeTokens[index], value)))
                {
                    inFromClause = false;
                }

                // Only FROM, JOIN, or a comma while inside a FROM clause can start a source name;
                // the keyword list above ends the FROM clause.
                if (!IsKeyword(scopeTokens[index], "FROM") && !IsKeyword(scopeTokens[index], "JOIN")
                    && !(inFromClause && scopeTokens[index].Text == ","))
                {
                    continue;
                }

                var cursor = index + 1;
                List<string> parts;
                // A name directly followed by an opening parenthesis is skipped, and so is
                // anything after FROM that is not an identifier, such as a derived table.
                if (!TryReadMultipartName(scopeTokens, ref cursor, out parts)
                    || (cursor < scopeTokens.Length && scopeTokens[cursor].Text == "("))
                {
                    continue;
                }

                // Names with more than four parts cannot map onto server, database, schema and
                // object, so they are dropped.
                if (parts.Count == 0 || parts.Count > 4)
                {
                    continue;
                }

                var objectName = parts[parts.Count - 1];
                // Names starting with # or @ are skipped, as is a one-part name matching one
                // collected by FindCommonTableExpressionNames.
                if (objectName.StartsWith("#", StringComparison.Ordinal)
                    || objectName.StartsWith("@", StringComparison.Ordinal)
                    || (parts.Count == 1 && commonTableExpressions.Contains(objectName)))
                {
                    continue;
                }

                var alias = string.Empty;
                // With AS, the next identifier is the alias even if it reads like a keyword;
                // without AS, a bare identifier counts only if it is not a clause keyword, so in
                // FROM t JOIN u the JOIN is not taken as t's alias.
                if (cursor < scopeTokens.Length && IsKeyword(scopeTokens[cursor], "AS"))
                {
                    cursor++;
                    if (cursor < scopeTokens.Length && scopeTokens[cursor].Kind == TokenKind.Identifier)
                    {
                        alias = scopeTokens[cursor].Text;
                    }
                }
                else if (cursor < scopeTokens.Length
                         && scopeTokens[cursor].Kind == TokenKind.Identifier
                         && !IsSourceBoundary(scopeTokens[cursor]))
                {
                    alias = scopeTokens[cursor].Text;
                }

                // Parts are read from the right: srv.db.dbo.Orders o gives server srv, database
                // db, schema dbo, object Orders and alias o, while dbo.Orders leaves server and
                // database empty.
                var schemaName = parts.Count >= 2 ? parts[parts.Count - 2] : string.Empty;
                var databaseName = parts.Count >= 3 ? parts[parts.Count - 3] : string.Empty;
                var serverName = parts.Count == 4 ? parts[0] : string.Empty;
                // Every source is recorded with the scope range; only aliased ones also go into
                // the alias map.
                sources.Add(new SqlTableSourceBinding(
                    alias,
                    serverName,
                    databaseName,
                    schemaName,
                    objectName,
                    scopeStart,
                    scopeEnd - scopeStart));
                if (!string.IsNullOrWhiteSpace(alias))
                {
                    bindings.Add(new SqlAliasBinding(
                        alias,
                        serverName,
                        databaseName,
                        schemaName,
                        objectName,
                        scopeStart,
                        scopeEnd - scopeStart));
                }
            }

            aliasMap = new SqlAliasMap(documentVersion, bindings);
            tableSourceMap = new SqlTableSourceMap(documentVersion, sources);
            // Returns true only when at least one source was found, though both maps are replaced
            // either way.
            return sources.Count > 0;
        }

        /// <summary>
        /// The last separator ending at or before the caret sets the start and the first one
        /// starting at or after it sets the end; a separator the caret sits inside is ignored.
        /// Example: in SELECT 1; SELECT a FROM t; with the caret in the second statement, the range
        /// runs from just after the first semicolon to the second.
        /// </summary>
        private static void FindStatementBounds(
            string text,
            IReadOnlyList<Token> tokens,
            int caretPosition,
            out int start,
            out int end)
        {
            start = 0;
            end = text.Length;
            foreach (var token in tokens)
            {
                if (token.Depth != 0 || (token.Text != ";" && !IsGoBatchSeparator(text, token)))
                {
                    continue;
                }

                if (token.End <= caretPosition)
                {
                    start = token.End;
                }
                else if (token.Start >= caretPosition)
                {
                    end = token.Start;
                    return;
                }
            }
        }

        private static void FindQueryScope(
            IReadOnlyList<Token> tokens,
            int caretPosition,
            int statementStart,
            int statementEnd,
            out int scopeStart,
            out int scopeEnd,
            out int scopeDepth)
        {
            var stack = new Stack<Token>();
            foreach (var token in tokens)
            {
                // Only tokens before the caret are counted, so whatever remains on the stack is an
                // opening parenthesis the caret is still inside, with the innermost on top.
                if (token.Start < statementStart || token.Start >= caretPosition)
                {
                    continue;
                }

                if (token.Text == "(")
                {
                    stack.Push(token);
                }
                else if (token.Text == ")" && stack.Count > 0)
                {
                    stack.Pop();
                }
            }

            scopeStart = statementStart;
            scopeEnd = statementEnd;
            scopeDepth = 0;
            if (stack.Count == 0)
            {
                return;
            }

            var open = stack.Peek();
            // The scope starts just after the parenthesis; its contents sit one depth deeper
            // because Tokenize tags a parenthesis with the outer depth.
            scopeStart = open.End;
            scopeDepth = open.Depth + 1;
            var nestedDepth = 0;
            foreach (var token in tokens)
            {
                // Walks forward from the parenthesis counting nested pairs to find its match; if
                // none is found before the statement end, the scope runs to the statement end.
                if (token.Start < open.End || token.Start > statementEnd)
                {
                    continue;
                }

                if (token.Text == "(")
                {
                    nestedDepth++;
                }
                else if (token.Text == ")")
                {
                    if (nestedDepth == 0)
                    {
                        scopeEnd = token.Start;
                        return;
                    }

                    nestedDepth--;
                }
            }
        }

        /// <summary>
        /// Collects each identifier that sits between WITH or a comma and an AS keyword, compared
        /// ignoring case, so that one-part names matching them are not reported as tables.
        /// </summary>
        private static HashSet<string> FindCommonTableExpressionNames(IReadOnlyList<Token> tokens)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index + 2 < tokens.Count; index++)
            {
                if ((IsKeyword(tokens[index], "WITH") || tokens[index].Text == ",")
                    && tokens[index + 1].Kind == TokenKind.Identifier
                    && IsKeyword(tokens[index + 2], "AS"))
                {
                    names.Add(tokens[index + 1].Text);
                }
            }

            return names;
        }

        /// <summary>
        /// Reads an identifier followed by any number of dot-identifier pairs and leaves position
        /// on the first token after the name; a trailing dot with no identifier is not consumed.
        /// Returns false without moving when the first token is not an identifier.
        /// </summary>
        private static bool TryReadMultipartName(
            IReadOnlyList<Token> tokens,
            ref int position,
            out List<string> parts)
        {
            parts = new List<string>();
            if (position >= tokens.Count || tokens[position].Kind != TokenKind.Identifier)
            {
                return false;
            }

            parts.Add(tokens[position++].Text);
            while (position + 1 < tokens.Count
                   && tokens[position].Text == "."
                   && tokens[position + 1].Kind == TokenKind.Identifier)
            {
                parts.Add(tokens[position + 1].Text);
                position += 2;
            }

            return true;
        }

        private static bool IsSourceBoundary(Token token)
        {
            return token.Kind != TokenKind.Identifier
                   || new[]
                      {
                          "ON", "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "OUTER", "WHERE", "GROUP",
                          "ORDER", "HAVING", "UNION", "EXCEPT", "INTERSECT", "OPTION", "OFFSET", "FETCH", "FOR",
                          "WITH"
                      }.Any(value => IsKeyword(token, value));
        }

        /// <summary>
        /// The whole raw line, trimmed, must be GO or GO followed by an integer, so any other text
        /// on that line, including a comment, stops it from splitting statements.
        /// </summary>
        private static bool IsGoBatchSeparator(string text, Token token)
        {
            if (!IsKeyword(token, "GO"))
            {
                return false;
            }

            var lineStart = token.Start;
            while (lineStart > 0 && text[lineStart - 1] != '\r' && text[lineStart - 1] != '\n')
            {
                lineStart--;
            }

            var lineEnd = token.End;
            while (lineEnd < text.Length && text[lineEnd] != '\r' && text[lineEnd] != '\n')
            {
                lineEnd++;
            }

            var line = text.Substring(lineStart, lineEnd - lineStart).Trim();
            if (string.Equals(line, "GO", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            int count;
            return line.StartsWith("GO ", StringComparison.OrdinalIgnoreCase)
                   && int.TryParse(line.Substring(3).Trim(), out count);
        }

        /// <summary>
        /// Delimited identifiers never match, so [FROM] is treated as a name rather than a keyword.
        /// </summary>
        private static bool IsKeyword(Token token, string keyword)
        {
            return token.Kind == TokenKind.Identifier
                   && !token.IsDelimited
                   && string.Equals(token.Text, keyword, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Single pass that skips comments, string literals and whitespace, emits words and
        /// delimited names as identifiers and every other character as a one-character symbol, and
        /// tags each token with its parenthesis depth.
        /// </summary>
        private static List<Token> Tokenize(string text)
        {
            var tokens = new List<Token>();
            var depth = 0;
            for (var index = 0; index < text.Length; index++)
            {
                var character = text[index];
                var next = index + 1 < text.Length ? text[index + 1] : '\0';
                if (character == '-' && next == '-')
                {
                    index += 2;
                    while (index < text.Length && text[index] != '\r' && text[index] != '\n')
                    {
                        index++;
                    }

                    // After skipping to the line break, index steps back one so the loop increment
                    // lands on the break itself.
                    index--;
                    continue;
                }

                if (character == '/' && next == '*')
                {
                    // Block comments nest: each inner opener raises the count, and the comment
                    // ends only when the count returns to zero or the text ends.
                    var commentDepth = 1;
                    index += 2;
                    while (index < text.Length && commentDepth > 0)
                    {
                        if (index + 1 < text.Length && text[index] == '/' && text[index + 1] == '*')
                        {
                            commentDepth++;
                            index += 2;
                            continue;
                        }

                        if (index + 1 < text.Length && text[index] == '*' && text[index + 1] == '/')
                        {
                            commentDepth--;
                            index += 2;
                            continue;
                        }

                        index++;
                    }

                    index--;
                    continue;
                }

                if (character == '\'')
                {
                    index++;
                    while (index < text.Length)
                    {
                        // A doubled quote is an escaped quote inside the literal; the loop stops
                        // on the closing quote, and the for increment steps past it.
                        if (text[index] == '\'' && index + 1 < text.Length && text[index + 1] == '\'')
                        {
                            index += 2;
                            continue;
                        }

                        if (text[index] == '\'')
                        {
                            break;
                        }

                        index++;
                    }

                    continue;
                }

                if (char.IsWhiteSpace(character))
                {
                    continue;
                }

                if (character == '[' || character == '"')
                {
                    var close = character == '[' ? ']' : '"';
                    var start = index;
                    var value = new StringBuilder();
                    index++;
                    while (index < text.Length)
                    {
                        // A doubled closing character is an escaped one, so [a]]b] reads as a]b,
                        // and the token spans from the opening character through the closing one.
                        if (text[index] == close && index + 1 < text.Length && text[index + 1] == close)
                        {
                            value.Append(close);
                            index += 2;
                            continue;
                        }

                        if (text[index] == close)
                        {
                            break;
                        }

                        value.Append(text[index++]);
                    }

                    tokens.Add(new Token(TokenKind.Identifier, value.ToString(), start, index + 1, depth, true));
                    continue;
                }

                // Words may start with a letter, _, # or @ and continue with letters, digits, _,
                // $, # or @; a digit with no word before it becomes its own symbol token.
                if (char.IsLetter(character) || character == '_' || character == '#' || character == '@')
                {
                    var start = index;
                    while (index + 1 < text.Length
                           && (char.IsLetterOrDigit(text[index + 1])
                               || text[index + 1] == '_' || text[index + 1] == '$'
                               || text[index + 1] == '#' || text[index + 1] == '@'))
                    {
                        index++;
                    }

                    tokens.Add(new Token(TokenKind.Identifier, text.Substring(start, index - start + 1), start, index + 1, depth, false));
                    continue;
                }

                if (character == ')')
                {
                    // A closing parenthesis is lowered before it is emitted and an opening one
                    // raised after, so both of a pair carry the outer depth; stray closers cannot
                    // push depth below 0.
                    depth = Math.Max(0, depth - 1);
                }

                tokens.Add(new Token(TokenKind.Symbol, character.ToString(), index, index + 1, depth, false));
                if (character == '(')
                {
                    depth++;
                }
            }

            return tokens;
        }

        private enum TokenKind
        {
            Identifier,
            Symbol
        }

        /// <summary>
        /// Start and End form a half-open character range, Depth is the parenthesis nesting level,
        /// and IsDelimited marks bracket or double-quote names.
        /// </summary>
        private sealed class Token
        {
            internal Token(TokenKind kind, string text, int start, int end, int depth, bool isDelimited)
            {
                Kind = kind;
                Text = text;
                Start = start;
                End = end;
                Depth = depth;
                IsDelimited = isDelimited;
            }

            internal TokenKind Kind { get; }
            internal string Text { get; }
            internal int Start { get; }
            internal int End { get; }
            internal int Depth { get; }
            internal bool IsDelimited { get; }
        }
    }
}
