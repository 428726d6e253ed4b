/*
 * Decides whether the caret is where a new variable name is being typed in a DECLARE statement.
 * IsVariableNamePhase walks back from the caret to find the word being typed and requires it to
 * start with a single '@'. It then tokenizes only the text before that word with the ScriptDom
 * parser and passes the remaining tokens to IsVariableNameSlot. That method finds the current
 * statement, looks for the last top-level DECLARE that no later statement keyword has cancelled,
 * and accepts the slot right after DECLARE or after a top-level comma.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SytaFen.Core.Scanning;

namespace SytaFen.Core.Completion;

internal static class DeclareCompletionContext
{
    internal static bool IsVariableNamePhase(string text, int caretPosition)
    {
        // Out-of-range carets, and positions the lexical scanner rejects, never count as a name
        // slot.
        if (text == null || caretPosition < 0 || caretPosition > text.Length ||
            !SqlLexicalContextScanner.IsCompletionAllowed(text, caretPosition))
        {
            return false;
        }

        var tokenStart = caretPosition;
        while (tokenStart > 0 && CompletionTokenLocator.IsTokenCharacter(text[tokenStart - 1]))
        {
            tokenStart--;
        }

        // Rejects an empty word, a word not starting with '@', and a '@@' prefix, which is a
        // system name rather than a local variable.
        if (tokenStart >= caretPosition || text[tokenStart] != '@' ||
            (tokenStart + 1 < caretPosition && text[tokenStart + 1] == '@'))
        {
            return false;
        }

        // The partial name itself is left out, so only the tokens before it decide the slot.
        return IsVariableNameSlot(Tokenize(text.Substring(0, tokenStart)));
    }

    internal static bool IsVariableNameSlot(IReadOnlyList<string> tokens)
    {
        var statementStart = 0;
        // The statement starts after the last ';' or GO, or at the first token if neither appears.
        for (var index = tokens.Count - 1; index >= 0; index--)
        {
            if (tokens[index] == ";" || EqualsToken(tokens[index], "GO"))
            {
                statementStart = index + 1;
                break;
            }
        }

        var declareIndex = -1;
        var depth = 0;
        // Only a DECLARE at parenthesis depth 0 counts, and a later top-level keyword such as SET
        // or SELECT clears it. For example, "DECLARE @a INT SET" leaves declareIndex at -1.
        for (var index = statementStart; index < tokens.Count; index++)
        {
            if (tokens[index] == "(") depth++;
            else if (tokens[index] == ")" && depth > 0) depth--;
            else if (depth == 0 && EqualsToken(tokens[index], "DECLARE")) declareIndex = index;
            else if (depth == 0 && StartsFollowingStatement(tokens[index])) declareIndex = -1;
        }

        if (declareIndex < 0) return false;
        if (declareIndex == tokens.Count - 1) return true;

        depth = 0;
        // Example: "DECLARE @a INT ," ends at depth 0 with a comma and returns true. "DECLARE @t
        // TABLE (id INT," is at depth 1 and returns false, because that comma separates columns.
        for (var index = declareIndex + 1; index < tokens.Count; index++)
        {
            if (tokens[index] == "(") depth++;
            else if (tokens[index] == ")" && depth > 0) depth--;
        }

        return depth == 0 && tokens[tokens.Count - 1] == ",";
    }

    /// <summary>
    /// Keywords that start another statement and end a DECLARE's reach. The comparison ignores case
    /// through ToUpperInvariant.
    /// </summary>
    private static bool StartsFollowingStatement(string token)
    {
        switch (token.ToUpperInvariant())
        {
            case "SELECT":
            case "INSERT":
            case "UPDATE":
            case "DELETE":
            case "RETURN":
            case "CREATE":
            case "SET":
            case "USE":
            case "MERGE":
            case "PRINT":
            case "WHILE":
            case "BEGIN":
            case "ALTER":
            case "THROW":
            case "EXEC":
            case "DROP":
            case "WITH":
            case "EXECUTE":
            case "WAITFOR":
            case "IF":
            case "TRUNCATE":
            case "RAISERROR":
                return true;
            default:
                return false;
        }
    }

    internal static bool IsCompleteVariableIdentifier(string token)
    {
        return !string.IsNullOrEmpty(token) && token.Length > 1 && token[0] == '@' && token[1] != '@';
    }

    private static List<string> Tokenize(string text)
    {
        // Parse errors are discarded through the out parameter, so incomplete text still yields a
        // token stream.
        var parser = new TSql160Parser(true);
        IList<TSqlParserToken> tokens;
        using (var reader = new StringReader(text))
        {
            tokens = parser.GetTokenStream(reader, out _);
        }

        // Whitespace, comments and the end-of-file token are removed, and a null token text
        // becomes an empty string.
        return tokens
            .Where(item => item.TokenType != TSqlTokenType.WhiteSpace &&
                           item.TokenType != TSqlTokenType.SingleLineComment &&
                           item.TokenType != TSqlTokenType.MultilineComment &&
                           item.TokenType != TSqlTokenType.EndOfFile)
            .Select(item => item.Text ?? string.Empty)
            .ToList();
    }

    private static bool EqualsToken(string token, string value)
    {
        return string.Equals(token, value, StringComparison.OrdinalIgnoreCase);
    }
}
