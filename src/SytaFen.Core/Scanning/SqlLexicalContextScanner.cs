/*
 * Classifies the editing context at a caret in SQL text with one forward pass over the characters
 * before the caret, with no parser involved. Scan breaks that prefix into identifiers, numbers,
 * literals and one-character symbols, and tracks whether the caret ends up inside a comment, a
 * string or an unclosed delimited identifier. From the token list it then works out the token
 * under the caret (extended past the caret), the token before it, and any alias before a dot.
 * Separate passes over the same tokens find ORDER BY position, the statement clause, the
 * column-expression flag and the predicate operand slot. Every helper is a pure function of the
 * tokens, the text and the caret.
 */
namespace SytaFen.Core.Scanning;

using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Scans SQL text forward with the Core tokenizer rules. This avoids TSQL
/// recovery for ordinary incomplete editing states and provides a deterministic
/// fallback when settled parser classification is unavailable.
/// </summary>
public static class SqlLexicalContextScanner
{
    /// <summary>
    /// Returns whether completion may open at a caret position.
    /// </summary>
    public static bool IsCompletionAllowed(string text, int position) =>
        Scan(text, position).IsCompletionAllowed;

    /// <summary>
    /// Validates that the caret lies within 0..text.Length inclusive, tokenizes only
    /// text[0..position), then runs each context helper over that token list; the text after the
    /// caret is read only to extend the identifier under the caret.
    /// </summary>
    public static SqlFastScanResult Scan(string text, int position)
    {
        if (text is null)
        {
            throw new ArgumentNullException(nameof(text));
        }
        if (position < 0 || position > text.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(position));
        }

        SqlLexicalState state = SqlLexicalState.Code;
        int blockDepth = 0;
        // Tokens never cross the caret: an identifier split by the caret is stored cut short here
        // and is extended later by FindActiveToken.
        var tokens = new List<SqlScanToken>();

        for (int index = 0; index < position; index++)
        {
            char character = text[index];
            // The lookahead stops at the caret, so a two-character marker split by it is not
            // recognized; with "a -|-", the first '-' sees '\0' and becomes a plain symbol rather
            // than opening a line comment.
            char next = index + 1 < position ? text[index + 1] : '\0';
            // While inside a comment or an open literal, characters are consumed here and the
            // continue statements skip the code-state tokenizing below, so no tokens come from
            // commented or quoted text.
            switch (state)
            {
                case SqlLexicalState.LineComment:
                    // The newline that ends a line comment produces no token.
                    if (character is '\r' or '\n')
                    {
                        state = SqlLexicalState.Code;
                    }
                    continue;
                case SqlLexicalState.BlockComment:
                    if (character == '/' && next == '*')
                    {
                        blockDepth++;
                        index++;
                    }
                    else if (character == '*' && next == '/')
                    {
                        blockDepth--;
                        index++;
                        if (blockDepth == 0)
                        {
                            state = SqlLexicalState.Code;
                        }
                    }
                    continue;
                case SqlLexicalState.StringLiteral:
                    // A doubled delimiter is an escaped character and does not close the literal
                    // or identifier; the same rule holds for the bracket and double-quote states
                    // below.
                    if (character == '\'' && next == '\'')
                    {
                        index++;
                    }
                    else if (character == '\'')
                    {
                        state = SqlLexicalState.Code;
                    }
                    continue;
                case SqlLexicalState.BracketedIdentifier:
                    if (character == ']' && next == ']')
                    {
                        index++;
                    }
                    else if (character == ']')
                    {
                        state = SqlLexicalState.Code;
                    }
                    continue;
                case SqlLexicalState.QuotedIdentifier:
                    if (character == '"' && next == '"')
                    {
                        index++;
                    }
                    else if (character == '"')
                    {
                        state = SqlLexicalState.Code;
                    }
                    continue;
            }

            // In code state the checks run in this order: comment openers, then quoted forms, then
            // identifiers, digits, and any other non-whitespace character as a symbol.
            if (character == '-' && next == '-')
            {
                state = SqlLexicalState.LineComment;
                index++;
            }
            else if (character == '/' && next == '*')
            {
                state = SqlLexicalState.BlockComment;
                blockDepth = 1;
                index++;
            }
            else if (character == '\'')
            {
                // The literal is consumed inline up to the caret; when it closes, a single Literal
                // token covers the raw text including both quotes, for example 'it''s' as one
                // token of length 7.
                int startIndex = index;
                bool closed = false;
                index++;
                for (; index < position; index++)
                {
                    if (text[index] != '\'')
                    {
                        continue;
                    }
                    if (index + 1 < position && text[index + 1] == '\'')
                    {
                        index++;
                    }
                    else
                    {
                        closed = true;
                        break;
                    }
                }

                if (closed)
                {
                    tokens.Add(CreateToken(
                        SqlTokenKind.Literal,
                        text,
                        startIndex,
                        index + 1,
                        isDelimitedIdentifier: false));
                }
                else
                {
                    // An unclosed literal means the caret is inside it; moving index to position -
                    // 1 ends the outer loop, and the state then marks the caret as not in code.
                    state = SqlLexicalState.StringLiteral;
                    index = position - 1;
                }
            }
            else if (character == '[')
            {
                // The token text is the unescaped content without brackets, while Start and Length
                // cover the brackets; "[a]]b]" gives text "a]b" with length 6.
                int startIndex = index;
                var identifier = new StringBuilder();
                bool closed = false;
                index++;
                for (; index < position; index++)
                {
                    if (text[index] == ']' && index + 1 < position && text[index + 1] == ']')
                    {
                        identifier.Append(']');
                        index++;
                    }
                    else if (text[index] == ']')
                    {
                        closed = true;
                        break;
                    }
                    else
                    {
                        identifier.Append(text[index]);
                    }
                }

                if (closed)
                {
                    tokens.Add(new SqlScanToken(
                        SqlTokenKind.Identifier,
                        startIndex,
                        index - startIndex + 1,
                        identifier.ToString(),
                        isDelimitedIdentifier: true));
                }
                else
                {
                    state = SqlLexicalState.BracketedIdentifier;
                    index = position - 1;
                }
            }
            else if (character == '"')
            {
                // Works the same way as bracketed identifiers, with doubled double quotes
                // unescaped.
                int startIndex = index;
                var identifier = new StringBuilder();
                bool closed = false;
                index++;
                for (; index < position; index++)
                {
                    if (text[index] == '"' && index + 1 < position && text[index + 1] == '"')
                    {
                        identifier.Append('"');
                        index++;
                    }
                    else if (text[index] == '"')
                    {
                        closed = true;
                        break;
                    }
                    else
                    {
                        identifier.Append(text[index]);
                    }
                }

                if (closed)
                {
                    tokens.Add(new SqlScanToken(
                        SqlTokenKind.Identifier,
                        startIndex,
                        index - startIndex + 1,
                        identifier.ToString(),
                        isDelimitedIdentifier: true));
                }
                else
                {
                    state = SqlLexicalState.QuotedIdentifier;
                    index = position - 1;
                }
            }
            else if (IsIdentifierStart(character))
            {
                // The run stops at the caret, so "@p1" or "#tmp" before the caret is one
                // identifier, but "col|umn" is stored only as "col".
                int startIndex = index;
                while (index + 1 < position && IsIdentifierPart(text[index + 1]))
                {
                    index++;
                }
                tokens.Add(CreateToken(
                    SqlTokenKind.Identifier,
                    text,
                    startIndex,
                    index + 1,
                    isDelimitedIdentifier: false));
            }
            else if (char.IsDigit(character))
            {
                // Only digit runs are read, so "1.5" becomes Number "1", Symbol "." and Number
                // "5".
                int startIndex = index;
                while (index + 1 < position && char.IsDigit(text[index + 1]))
                {
                    index++;
                }
                tokens.Add(CreateToken(
                    SqlTokenKind.Number,
                    text,
                    startIndex,
                    index + 1,
                    isDelimitedIdentifier: false));
            }
            else if (!char.IsWhiteSpace(character))
            {
                // Every other character is its own symbol token, so ">=" and "<>" become two
                // tokens each, which the predicate logic relies on by looking only at the last
                // one.
                tokens.Add(CreateToken(
                    SqlTokenKind.Symbol,
                    text,
                    index,
                    index + 1,
                    isDelimitedIdentifier: false));
            }
        }

        SqlScanToken? activeToken = FindActiveToken(tokens, text, position, state);
        // Marks where the active token sits in the list: -1 when there is none, tokens.Count when
        // it starts at the caret and is not in the list, or the last index when it is the cut-off
        // last token extended. For "SELECT na|me" the index is 1 and the active text is "name";
        // for "SELECT |name" the index is also 1 (= Count).
        int activeTokenIndex = activeToken is null
            ? -1
            : activeToken.Start == position
                ? tokens.Count
                : tokens.Count - 1;
        // Because of that index, the previous token skips the active token's own stored stub; for
        // "SELECT na|me" the previous token is SELECT and the prefix is "na".
        SqlScanToken? previousToken = FindPreviousToken(tokens, activeTokenIndex);
        string prefix = activeToken is null
            ? string.Empty
            : text.Substring(activeToken.Start, position - activeToken.Start);
        string? aliasBeforeDot = FindAliasBeforeDot(tokens, activeToken, activeTokenIndex, out bool isAfterAliasDot);
        // This is worked out first because the predicate operand state depends on it.
        bool isColumnExpressionContext = DetermineColumnExpressionContext(tokens);
        SqlPredicateOperandState operandState = DeterminePredicateOperandState(
            tokens,
            activeToken,
            position,
            state,
            isColumnExpressionContext);

        return new SqlFastScanResult(
            activeToken,
            prefix,
            state,
            previousToken,
            DetermineStatementContext(tokens, position),
            isColumnExpressionContext,
            operandState,
            isAfterAliasDot,
            aliasBeforeDot);
    }

    /// <summary>
    /// Returns the identifier touching the caret. When the last token is an identifier ending
    /// exactly at the caret, it is re-read from the source through any identifier characters after
    /// the caret, so its Text is the raw source slice. Otherwise it falls back to an identifier
    /// beginning right at the caret, or null.
    /// </summary>
    private static SqlScanToken? FindActiveToken(
        IList<SqlScanToken> tokens,
        string text,
        int position,
        SqlLexicalState state)
    {
        if (state != SqlLexicalState.Code || tokens.Count == 0)
        {
            return FindIdentifierStartingAtCaret(text, position, state);
        }

        SqlScanToken lastToken = tokens[tokens.Count - 1];
        if (lastToken.Kind != SqlTokenKind.Identifier || lastToken.End != position)
        {
            return FindIdentifierStartingAtCaret(text, position, state);
        }

        int identifierEnd = position;
        while (identifierEnd < text.Length && IsIdentifierPart(text[identifierEnd]))
        {
            identifierEnd++;
        }

        return new SqlScanToken(
            lastToken.Kind,
            lastToken.Start,
            identifierEnd - lastToken.Start,
            text.Substring(lastToken.Start, identifierEnd - lastToken.Start));
    }

    /// <summary>
    /// Yields a token only in code state when an identifier starts at the caret, as in "SELECT
    /// |name"; inside comments or literals, or at end of text, it is null.
    /// </summary>
    private static SqlScanToken? FindIdentifierStartingAtCaret(
        string text,
        int position,
        SqlLexicalState state)
    {
        if (state != SqlLexicalState.Code
            || position >= text.Length
            || !IsIdentifierStart(text[position]))
        {
            return null;
        }

        int identifierEnd = position + 1;
        while (identifierEnd < text.Length && IsIdentifierPart(text[identifierEnd]))
        {
            identifierEnd++;
        }

        return new SqlScanToken(
            SqlTokenKind.Identifier,
            position,
            identifierEnd - position,
            text.Substring(position, identifierEnd - position));
    }

    /// <summary>
    /// With no active token the last scanned token counts as previous; with the active token at
    /// index 0 there is none.
    /// </summary>
    private static SqlScanToken? FindPreviousToken(IList<SqlScanToken> tokens, int activeTokenIndex)
    {
        int previousIndex = activeTokenIndex >= 0 ? activeTokenIndex - 1 : tokens.Count - 1;
        return previousIndex < 0 ? null : tokens[previousIndex];
    }

    /// <summary>
    /// Finds "alias." right before the caret. The dot must follow an identifier with no gap, and,
    /// when there is an active token, must touch it. "SELECT t.|" and "SELECT t.co|" both return
    /// "t", while "t . co" returns null. With no active token the dot need not touch the caret, so
    /// "t. |" also returns "t". The alias is the token Text, which for a delimited identifier is
    /// its unescaped content.
    /// </summary>
    private static string? FindAliasBeforeDot(
        IList<SqlScanToken> tokens,
        SqlScanToken? activeToken,
        int activeTokenIndex,
        out bool isAfterAliasDot)
    {
        int dotIndex = activeTokenIndex >= 0 ? activeTokenIndex - 1 : tokens.Count - 1;
        isAfterAliasDot = dotIndex >= 1
            && tokens[dotIndex].Kind == SqlTokenKind.Symbol
            && tokens[dotIndex].Text == "."
            && tokens[dotIndex - 1].Kind == SqlTokenKind.Identifier
            && tokens[dotIndex - 1].End == tokens[dotIndex].Start
            && (activeToken is null || tokens[dotIndex].End == activeToken.Start);
        return isAfterAliasDot ? tokens[dotIndex - 1].Text : null;
    }

    /// <summary>
    /// Tracks clause keywords in the current statement without running a full
    /// parser. Object-target contexts fall back to
    /// <see cref="SqlStatementContext.General" /> once the caret leaves the object name.
    /// </summary>
    private static SqlStatementContext DetermineStatementContext(
        IList<SqlScanToken> tokens,
        int caretPosition)
    {
        // An ORDER BY expression at the caret's nesting level takes priority over all clause
        // tracking below.
        if (IsCaretInOrderByExpression(tokens, caretPosition))
        {
            return SqlStatementContext.OrderByExpression;
        }

        var context = SqlStatementContext.General;
        int objectTargetStart = -1;

        // The last clause keyword before the caret decides the context, and objectTargetStart
        // records the token index where the object name after it begins.
        for (int index = 0; index < tokens.Count; index++)
        {
            SqlScanToken token = tokens[index];
            if (token.Text == ";")
            {
                context = SqlStatementContext.General;
                objectTargetStart = -1;
                continue;
            }

            // Inside a FROM list, each comma starts a new object name, so "FROM a, b|" is checked
            // against "b".
            if (token.Text == "," && context == SqlStatementContext.TableSource)
            {
                objectTargetStart = index + 1;
                continue;
            }

            if (token.Kind != SqlTokenKind.Identifier)
            {
                continue;
            }

            if (EqualsKeyword(token, "SELECT"))
            {
                context = SqlStatementContext.SelectList;
                objectTargetStart = -1;
            }
            else if (EqualsKeyword(token, "FROM") || EqualsKeyword(token, "JOIN"))
            {
                context = SqlStatementContext.TableSource;
                objectTargetStart = index + 1;
            }
            else if (EqualsKeyword(token, "UPDATE"))
            {
                context = SqlStatementContext.UpdateTarget;
                objectTargetStart = index + 1;
            }
            else if (EqualsKeyword(token, "INSERT") && HasFollowingKeyword(tokens, index, "INTO"))
            {
                context = SqlStatementContext.InsertTarget;
                objectTargetStart = index + 2;
            }
            else if (EqualsKeyword(token, "INTO") && HasPriorKeyword(tokens, index, "INSERT"))
            {
                context = SqlStatementContext.InsertTarget;
                objectTargetStart = index + 1;
            }
            else if (EqualsKeyword(token, "EXEC") || EqualsKeyword(token, "EXECUTE"))
            {
                context = SqlStatementContext.ExecuteTarget;
                objectTargetStart = index + 1;
            }
            else if (EqualsKeyword(token, "WITH") && IsStatementStart(tokens, index))
            {
                context = SqlStatementContext.CommonTableExpression;
                objectTargetStart = -1;
            }
            else if (EndsObjectTargetClause(token))
            {
                context = SqlStatementContext.General;
                objectTargetStart = -1;
            }
        }

        // Object contexts hold only while the caret is still on the object name. "SELECT * FROM
        // dbo.Orders|" puts the target start at dbo, and three tokens end at the caret, giving
        // TableSource; "FROM dbo.Orders o|" fails the name shape and gives General.
        return !IsObjectContext(context)
                || IsCaretInObjectTarget(tokens, objectTargetStart, caretPosition)
            ? context
            : SqlStatementContext.General;
    }

    /// <summary>
    /// Reports whether the caret is in an ORDER BY expression at its own parenthesis depth, so an
    /// ORDER BY inside a closed subquery or an outer level does not count.
    /// </summary>
    private static bool IsCaretInOrderByExpression(
        IList<SqlScanToken> tokens,
        int caretPosition)
    {
        // The first pass finds the caret's nesting depth; unmatched ')' are ignored so the depth
        // never goes negative.
        int totalDepth = 0;
        for (int index = 0; index < tokens.Count; index++)
        {
            if (tokens[index].Text == "(")
            {
                totalDepth++;
            }
            else if (tokens[index].Text == ")" && totalDepth > 0)
            {
                totalDepth--;
            }
        }

        int depth = 0;
        int orderStart = -1;
        int expressionStart = -1;
        for (int index = 0; index < tokens.Count; index++)
        {
            SqlScanToken token = tokens[index];
            // Closing a group that was at the caret's depth drops any ORDER BY found in it, since
            // the caret must then be in a later sibling group.
            if (token.Text == ")" && depth > 0)
            {
                if (depth == totalDepth)
                {
                    orderStart = -1;
                    expressionStart = -1;
                }
                depth--;
            }

            // Only tokens at the caret's depth are considered; '(' raises depth after this check,
            // so the '(' itself is judged at the outer level.
            if (depth == totalDepth)
            {
                if (token.Text == ";" || (orderStart >= 0 && IsOrderByTerminator(token)))
                {
                    orderStart = -1;
                    expressionStart = -1;
                }
                else if (EqualsKeyword(token, "ORDER")
                    && index + 1 < tokens.Count
                    && EqualsKeyword(tokens[index + 1], "BY"))
                {
                    orderStart = index;
                    expressionStart = index + 2;
                }
                else if (orderStart >= 0 && token.Text == ",")
                {
                    expressionStart = index + 1;
                }
            }

            if (token.Text == "(")
            {
                depth++;
            }
        }

        if (orderStart < 0 || expressionStart < 0)
        {
            return false;
        }
        // Nothing follows BY or the last comma yet, as in "ORDER BY a, |", so an expression is
        // expected.
        if (expressionStart >= tokens.Count)
        {
            return true;
        }

        SqlScanToken lastToken = tokens[tokens.Count - 1];
        // Tokens end at or before the caret, so this is true only when whitespace follows the last
        // token; "ORDER BY a |" is past the expression.
        if (lastToken.End < caretPosition)
        {
            return false;
        }
        if (lastToken.Text == ",")
        {
            return true;
        }
        // Among symbols only a trailing dot, as in "ORDER BY t.|", keeps the caret in the
        // expression; numbers and literals fall through to false below.
        if (lastToken.Kind == SqlTokenKind.Symbol)
        {
            return lastToken.Text == ".";
        }
        if (lastToken.Kind != SqlTokenKind.Identifier || lastToken.End != caretPosition)
        {
            return false;
        }

        // Suppress only an active ASC/DESC token prefix, not completion for
        // a column identifier such as descriptor.
        if (tokens.Count - expressionStart > 1
            && (tokens[tokens.Count - 2].Kind != SqlTokenKind.Symbol || tokens[tokens.Count - 2].Text == ")")
            && ("ASC".StartsWith(lastToken.Text, StringComparison.OrdinalIgnoreCase)
                || "DESC".StartsWith(lastToken.Text, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// These keywords end an ORDER BY list at the caret's depth; SELECT is included so that a
    /// following statement without ";" ends it as well.
    /// </summary>
    private static bool IsOrderByTerminator(SqlScanToken token) =>
        EqualsKeyword(token, "OFFSET")
        || EqualsKeyword(token, "FETCH")
        || EqualsKeyword(token, "FOR")
        || EqualsKeyword(token, "OPTION")
        || EqualsKeyword(token, "UNION")
        || EqualsKeyword(token, "EXCEPT")
        || EqualsKeyword(token, "INTERSECT")
        || EqualsKeyword(token, "SELECT");

    /// <summary>
    /// Tracks only the lexical clauses that reach a SQL column value without a
    /// parser recognizing a complete predicate. A parenthesized group starts
    /// with its enclosing state and is discarded when it closes.
    /// </summary>
    private static bool DetermineColumnExpressionContext(IList<SqlScanToken> tokens)
    {
        // One flag per open parenthesis, starting from the enclosing value; only the top flag
        // matters. For "WHERE x IN (SELECT y FROM u) AND |", WHERE sets true, the group's SELECT
        // sets its own flag false, and ')' restores true.
        var columnStack = new List<bool> { false };
        for (int index = 0; index < tokens.Count; index++)
        {
            SqlScanToken token = tokens[index];
            if (token.Text == ";")
            {
                // A semicolon starts a new statement and discards every open group.
                columnStack.Clear();
                columnStack.Add(false);
                continue;
            }

            if (token.Text == "(")
            {
                columnStack.Add(columnStack[columnStack.Count - 1]);
                continue;
            }
            if (token.Text == ")")
            {
                // The base entry is never removed, so unmatched ')' leave the result defined.
                if (columnStack.Count > 1)
                {
                    columnStack.RemoveAt(columnStack.Count - 1);
                }
                continue;
            }
            // Delimited identifiers such as [WHERE] are names, not clause keywords; keywords not
            // listed, like AND or SET, leave the flag unchanged.
            if (token.Kind != SqlTokenKind.Identifier || token.IsDelimitedIdentifier)
            {
                continue;
            }

            int stackIndex = columnStack.Count - 1;
            if (EqualsKeyword(token, "WHERE") || EqualsKeyword(token, "ON") || EqualsKeyword(token, "HAVING"))
            {
                columnStack[stackIndex] = true;
            }
            else if (EqualsKeyword(token, "SELECT")
                || EqualsKeyword(token, "FROM")
                || EqualsKeyword(token, "JOIN")
                || EqualsKeyword(token, "GROUP")
                || EqualsKeyword(token, "ORDER")
                || EqualsKeyword(token, "UNION")
                || EqualsKeyword(token, "EXCEPT")
                || EqualsKeyword(token, "INTERSECT")
                || EqualsKeyword(token, "OPTION")
                || EqualsKeyword(token, "EXEC")
                || EqualsKeyword(token, "EXECUTE"))
            {
                columnStack[stackIndex] = false;
            }
        }
        return columnStack[columnStack.Count - 1];
    }

    /// <summary>
    /// Classifies the token immediately before completion within a lexical
    /// condition-operand slot. Outside a condition context the state stays
    /// NotApplicable so the caller receives no comparison-specific action.
    /// </summary>
    private static SqlPredicateOperandState DeterminePredicateOperandState(
        IList<SqlScanToken> tokens,
        SqlScanToken? activeToken,
        int caretPosition,
        SqlLexicalState lexicalState,
        bool isColumnExpressionContext)
    {
        // Outside a column-expression context, or with the caret inside a comment or literal,
        // there is no operand slot to classify.
        if (!isColumnExpressionContext || lexicalState != SqlLexicalState.Code)
        {
            return SqlPredicateOperandState.NotApplicable;
        }
        if (tokens.Count == 0)
        {
            return SqlPredicateOperandState.Expected;
        }

        // This is the last scanned token, which may be the stub of the identifier being typed, not
        // the previousToken computed in Scan.
        SqlScanToken previous = tokens[tokens.Count - 1];
        // Keywords are checked before the prefix case, so a caret touching "OR" or "IN" yields
        // Expected rather than Prefix.
        if (IsOperandOpeningKeyword(previous))
        {
            return SqlPredicateOperandState.Expected;
        }
        if (previous.Kind == SqlTokenKind.Symbol)
        {
            // Because two-character operators scan as two symbols, the last one decides: "a >= |"
            // ends in '=' and "a <> |" ends in '>', both giving ExpectedComparisonValue.
            if (previous.Text == "=" || previous.Text == ">" || previous.Text == "<" || previous.Text == "!")
            {
                return SqlPredicateOperandState.ExpectedComparisonValue;
            }
            if (previous.Text == "." && tokens.Count > 1 && tokens[tokens.Count - 2].Kind == SqlTokenKind.Identifier)
            {
                return SqlPredicateOperandState.Prefix;
            }
            if (IsOperandOpeningSymbol(previous.Text))
            {
                return SqlPredicateOperandState.Expected;
            }
            // ')' closes a value, so its state depends on whether the caret touches it; any other
            // symbol, such as a dot not after an identifier, gives Continuation.
            return previous.Text == ")"
                ? CompletedState(previous, caretPosition)
                : SqlPredicateOperandState.Continuation;
        }
        // Numbers, literals, delimited names, NULL and @variables longer than "@" are finished
        // values: "= 5|" is Complete, while "= 5 |" is Continuation.
        if (previous.Kind == SqlTokenKind.Number || previous.Kind == SqlTokenKind.Literal
            || previous.IsDelimitedIdentifier || EqualsKeyword(previous, "NULL")
            || (previous.Kind == SqlTokenKind.Identifier && previous.Text.Length > 1 && previous.Text[0] == '@'))
        {
            return CompletedState(previous, caretPosition);
        }
        // An identifier ending at the caret is the one being typed, since FindActiveToken extends
        // exactly that token.
        if (previous.Kind == SqlTokenKind.Identifier && activeToken is not null
            && activeToken.Start == previous.Start && previous.End == caretPosition)
        {
            return SqlPredicateOperandState.Prefix;
        }
        // What remains is a plain identifier followed by whitespace, which CompletedState turns
        // into Continuation.
        return CompletedState(previous, caretPosition);
    }

    private static bool IsOperandOpeningKeyword(SqlScanToken token) =>
        EqualsKeyword(token, "WHERE")
        || EqualsKeyword(token, "ON")
        || EqualsKeyword(token, "HAVING")
        || EqualsKeyword(token, "AND")
        || EqualsKeyword(token, "OR")
        || EqualsKeyword(token, "NOT")
        || EqualsKeyword(token, "IS")
        || EqualsKeyword(token, "LIKE")
        || EqualsKeyword(token, "BETWEEN")
        || EqualsKeyword(token, "IN")
        || EqualsKeyword(token, "EXISTS");

    /// <summary>
    /// Symbols that leave the caret in an unfinished condition slot.
    /// </summary>
    private static bool IsOperandOpeningSymbol(string text) =>
        text == "(" || text == "," || text == "=" || text == ">" || text == "<" || text == "!"
        || text == "+" || text == "-" || text == "*" || text == "/" || text == "%";

    /// <summary>
    /// Since tokens never pass the caret, the &gt;= comparison is true only when the token ends
    /// exactly at it.
    /// </summary>
    private static SqlPredicateOperandState CompletedState(SqlScanToken token, int caretPosition) =>
        token.End >= caretPosition ? SqlPredicateOperandState.Complete : SqlPredicateOperandState.Continuation;

    /// <summary>
    /// These keywords end the object name that follows FROM, UPDATE, INSERT INTO or EXEC, and
    /// return the context to General.
    /// </summary>
    private static bool EndsObjectTargetClause(SqlScanToken token) =>
        EqualsKeyword(token, "WHERE")
        || EqualsKeyword(token, "ON")
        || EqualsKeyword(token, "SET")
        || EqualsKeyword(token, "VALUES")
        || EqualsKeyword(token, "OUTPUT")
        || EqualsKeyword(token, "GROUP")
        || EqualsKeyword(token, "ORDER")
        || EqualsKeyword(token, "HAVING")
        || EqualsKeyword(token, "UNION")
        || EqualsKeyword(token, "EXCEPT")
        || EqualsKeyword(token, "INTERSECT")
        || EqualsKeyword(token, "OPTION");

    /// <summary>
    /// Only these four contexts are limited by IsCaretInObjectTarget; SelectList,
    /// CommonTableExpression and OrderByExpression pass through unchanged.
    /// </summary>
    private static bool IsObjectContext(SqlStatementContext context) =>
        context == SqlStatementContext.TableSource
        || context == SqlStatementContext.UpdateTarget
        || context == SqlStatementContext.InsertTarget
        || context == SqlStatementContext.ExecuteTarget;

    /// <summary>
    /// Keeps object-name predicates to the complete object part currently
    /// being edited after FROM, UPDATE, INSERT INTO, or EXEC. This intentionally
    /// covers one- and two-part names without duplicating the TSQL grammar
    /// for delimited identifier internals.
    /// </summary>
    private static bool IsCaretInObjectTarget(
        IList<SqlScanToken> tokens,
        int targetStart,
        int caretPosition)
    {
        // A start past the list end, or none at all, is not a target.
        if (targetStart < 0 || targetStart > tokens.Count)
        {
            return false;
        }

        // Accepted shapes, counted from the target start, are: no tokens yet ("EXEC |"), a name
        // ending at the caret, "name." ending at the caret, or "name.name" ending at the caret.
        // Anything longer, including three-part names or a trailing alias, returns false.
        int count = tokens.Count - targetStart;
        if (count == 0)
        {
            return true;
        }
        if (tokens[targetStart].Kind != SqlTokenKind.Identifier)
        {
            return false;
        }
        if (count == 1)
        {
            return tokens[targetStart].End == caretPosition;
        }

        SqlScanToken separator = tokens[targetStart + 1];
        if (separator.Kind != SqlTokenKind.Symbol || separator.Text != ".")
        {
            return false;
        }
        if (count == 2)
        {
            return separator.End == caretPosition;
        }
        return count == 3
            && tokens[targetStart + 2].Kind == SqlTokenKind.Identifier
            && tokens[targetStart + 2].End == caretPosition;
    }

    /// <summary>
    /// Bounds-checked one-token lookahead used to pair INSERT with INTO.
    /// </summary>
    private static bool HasFollowingKeyword(
        IList<SqlScanToken> tokens,
        int index,
        string keyword) =>
        index + 1 < tokens.Count && EqualsKeyword(tokens[index + 1], keyword);

    private static bool HasPriorKeyword(
        IList<SqlScanToken> tokens,
        int index,
        string keyword) =>
        index > 0 && EqualsKeyword(tokens[index - 1], keyword);

    /// <summary>
    /// True at the first token or right after ";", which is the only statement boundary the scanner
    /// tracks.
    /// </summary>
    private static bool IsStatementStart(IList<SqlScanToken> tokens, int index) =>
        index == 0 || tokens[index - 1].Text == ";";

    /// <summary>
    /// Matching ignores case, and delimited identifiers never match, so [SELECT] stays a name.
    /// </summary>
    private static bool EqualsKeyword(SqlScanToken token, string keyword) =>
        token.Kind == SqlTokenKind.Identifier
        && !token.IsDelimitedIdentifier
        && string.Equals(token.Text, keyword, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// end is exclusive, and the text is the raw source slice, so literals keep their quotes.
    /// </summary>
    private static SqlScanToken CreateToken(
        SqlTokenKind kind,
        string text,
        int start,
        int end,
        bool isDelimitedIdentifier) =>
        new(
            kind,
            start,
            end - start,
            text.Substring(start, end - start),
            isDelimitedIdentifier);

    /// <summary>
    /// Letters include non-ASCII letters; '@' and '#' let variables and temporary names scan as one
    /// identifier.
    /// </summary>
    private static bool IsIdentifierStart(char character) =>
        char.IsLetter(character) || character == '_' || character == '@' || character == '#';

    /// <summary>
    /// Digits and '$' may continue an identifier but cannot start one, so "1abc" scans as Number
    /// "1" then Identifier "abc".
    /// </summary>
    private static bool IsIdentifierPart(char character) =>
        char.IsLetterOrDigit(character)
        || character == '_'
        || character == '@'
        || character == '#'
        || character == '$';
}

/// <summary>One bounded non-whitespace Core scanner token.</summary>
public sealed class SqlScanToken
{
    /// <summary>
    /// Only Kind and the offsets are tied to the source; Text may differ from text.Substring(Start,
    /// Length), as with delimited identifiers whose Text is the unescaped content.
    /// </summary>
    public SqlScanToken(SqlTokenKind kind, int start, int length, string text, bool isDelimitedIdentifier = false)
    {
        if (start < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(start));
        }
        if (length < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(length));
        }

        Kind = kind;
        Start = start;
        Length = length;
        Text = text ?? throw new ArgumentNullException(nameof(text));
        IsDelimitedIdentifier = isDelimitedIdentifier;
    }

    public SqlTokenKind Kind { get; }
    public int Start { get; }
    public int Length { get; }
    /// <summary>
    /// End is exclusive, so a token ending right before the caret has End equal to the caret
    /// position.
    /// </summary>
    public int End => Start + Length;
    public string Text { get; }
    public bool IsDelimitedIdentifier { get; }
}
