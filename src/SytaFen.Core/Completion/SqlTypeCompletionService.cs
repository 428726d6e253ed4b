/*
 * Offers SQL Server data type completions when the caret sits where a type name is expected. That
 * means after a declared variable or module parameter, after RETURNS in a function header, or
 * after a column name in ALTER TABLE ... ADD or inside a CREATE TABLE column list.
 * TryDetectContext finds the identifier fragment before the caret, tokenizes the text ahead of it
 * with the ScriptDom parser and tests each context against the tokens since the last statement
 * boundary. GetSuggestions then matches the fragment against a fixed built-in type list and, when
 * metadata is usable, against schema-qualified user-defined types. It sorts the hits and drops
 * duplicate insert texts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SytaFen.Core.Metadata;
using SytaFen.Core.Scanning;

namespace SytaFen.Core.Completion
{
    // SQL Server type positions must use a closed completion list: arbitrary table
    // names are syntax errors even if their displayed type exists in metadata.
    public sealed class SqlTypeCompletionService
    {
        /// <summary>
        /// Lets callers ask whether a type list applies at the caret without building suggestions;
        /// it runs the same detection as GetSuggestions and discards the outputs, returning false
        /// rather than throwing on a null text or an out-of-range caret.
        /// </summary>
        public static bool IsAvailableContext(string text, int caretPosition)
        {
            SqlTypeContextKind ignoredKind;
            int ignoredAnchor;
            string ignoredPrefix;
            return TryDetectContext(text, caretPosition, out ignoredKind, out ignoredAnchor, out ignoredPrefix);
        }

        /// <summary>
        /// Unlike IsAvailableContext, a null text or a caret outside 0..text.Length throws here
        /// instead of yielding an empty result.
        /// </summary>
        public SqlTypeCompletionResult GetSuggestions(string text, int caretPosition, MetadataSnapshot snapshot = null, CompletionMatchingMode matchingMode = CompletionMatchingMode.Smart)
        {
            if (text == null) { throw new ArgumentNullException("text"); }
            if (caretPosition < 0 || caretPosition > text.Length) { throw new ArgumentOutOfRangeException("caretPosition"); }

            SqlTypeContextKind kind;
            int tokenStart;
            string prefix;
            if (!TryDetectContext(text, caretPosition, out kind, out tokenStart, out prefix))
            {
                // Outside a type position the result is empty, with kind None and a zero-length
                // span at the caret.
                return new SqlTypeCompletionResult(SqlTypeContextKind.None, caretPosition, 0, Array.Empty<SqlTypeSuggestion>());
            }

            var suggestions = new List<SqlTypeSuggestion>();
            for (int i = 0; i < BuiltIns.Length; i++)
            {
                TypeDefinition definition = BuiltIns[i];
                CompletionMatch match = CompletionMatchingService.Match(definition.Name, prefix, matchingMode);
                if (!match.IsMatch) { continue; }
                // The && binds before ||, so the bare name is inserted when the next character is
                // already '(' or the type has no starter; otherwise the starter is appended, e.g.
                // VARCHAR becomes VARCHAR(50).
                string insert = caretPosition < text.Length && text[caretPosition] == '(' || definition.Starter == null ? definition.Name : definition.Name + definition.Starter;
                // The placeholder offset counts from the start of the inserted text: for
                // VARCHAR(50) it is 7 + 1 = 8 with length 2, selecting 50; for DECIMAL(16, 2) it
                // is also 7 + 1 = 8 with length 5, selecting "16, 2".
                CompletionPlaceholder[] placeholders = insert == definition.Name ? Array.Empty<CompletionPlaceholder>() : new[] { new CompletionPlaceholder(definition.Name.Length + definition.PlaceholderStart, definition.PlaceholderLength) };
                // The rank is the type's position in BuiltIns plus 1000 for legacy types, so among
                // equally good matches every legacy type follows every current built-in type.
                suggestions.Add(new SqlTypeSuggestion(definition.Name, insert, definition.IsLegacy ? "SQL Server built-in type (legacy)" : definition.Starter == null ? "SQL Server built-in type" : "SQL Server built-in type — starter: " + insert, new CompletionEdit(tokenStart, caretPosition - tokenStart, insert, placeholders), match, false, false, i + (definition.IsLegacy ? 1000 : 0)));
            }

            // With no snapshot, or with metadata marked Unavailable, only built-in types are
            // offered.
            if (snapshot != null && snapshot.State != MetadataLoadState.Unavailable)
            {
                // Schema ids that occur more than once are left out of the lookup, so types in
                // such schemas are skipped rather than qualified with an ambiguous schema name.
                var schemaById = snapshot.Schemas.GroupBy(delegate(MetadataSchema item) { return item.Id; }).Where(delegate(IGrouping<int, MetadataSchema> group) { return group.Count() == 1; }).ToDictionary(delegate(IGrouping<int, MetadataSchema> group) { return group.Key; }, delegate(IGrouping<int, MetadataSchema> group) { return group.Single(); });
                foreach (MetadataUserDefinedType type in snapshot.UserDefinedTypes)
                {
                    MetadataSchema schema;
                    if (!schemaById.TryGetValue(type.SchemaId, out schema)) { continue; }
                    string qualified = DatabaseObjectCompletionService.QuoteIdentifier(schema.Name) + "." + DatabaseObjectCompletionService.QuoteIdentifier(type.Name);
                    CompletionMatch unqualified = CompletionMatchingService.Match(type.Name, prefix, matchingMode);
                    // The bare type name is tried first, so a prefix of the type's own name
                    // matches without typing the schema; only when that fails is the quoted,
                    // schema-qualified form matched.
                    CompletionMatch target = unqualified.IsMatch ? unqualified : CompletionMatchingService.Match(qualified, prefix, matchingMode);
                    if (!target.IsMatch) { continue; }
                    // User-defined types insert the qualified name with no placeholder and carry
                    // rank 2000, placing them after all built-in types when match kind and index
                    // tie.
                    suggestions.Add(new SqlTypeSuggestion(qualified, qualified, type.IsTableType ? "User-defined table type" : "User-defined alias type", new CompletionEdit(tokenStart, caretPosition - tokenStart, qualified), target, true, type.IsTableType, 2000));
                }
            }

            // Duplicates are found by insert text ignoring case; because the filter runs over the
            // already sorted sequence, the best-ranked suggestion of each duplicate group is the
            // one kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Ordering is by match kind, then match position, then catalog rank, then display text
            // case-insensitively, with an ordinal comparison as the final tie-break so the order
            // is deterministic.
            SqlTypeSuggestion[] sorted = suggestions
                .OrderBy(delegate(SqlTypeSuggestion item) { return item.Match.Kind; })
                .ThenBy(delegate(SqlTypeSuggestion item) { return item.Match.Index; })
                .ThenBy(delegate(SqlTypeSuggestion item) { return item.CatalogRank; })
                .ThenBy(delegate(SqlTypeSuggestion item) { return item.DisplayText; }, StringComparer.OrdinalIgnoreCase)
                .ThenBy(delegate(SqlTypeSuggestion item) { return item.DisplayText; }, StringComparer.Ordinal)
                .Where(delegate(SqlTypeSuggestion item) { return seen.Add(item.InsertText); })
                .ToArray();
            return new SqlTypeCompletionResult(kind, tokenStart, caretPosition - tokenStart, sorted);
        }

        /// <summary>
        /// Returns false with kind None, tokenStart at the caret and an empty prefix unless a type
        /// context is found; the checks run as declaration, function return, ALTER TABLE ADD,
        /// CREATE TABLE column, and the first hit decides the kind.
        /// </summary>
        private static bool TryDetectContext(string text, int caretPosition, out SqlTypeContextKind kind, out int tokenStart, out string prefix)
        {
            kind = SqlTypeContextKind.None; tokenStart = caretPosition; prefix = string.Empty;
            if (text == null || caretPosition < 0 || caretPosition > text.Length) { return false; }
            SqlFastScanResult scan = SqlLexicalContextScanner.Scan(text, caretPosition);
            // Positions the lexical scanner does not allow, and positions right after an alias
            // dot, never get type completions.
            if (!scan.IsCompletionAllowed || scan.IsAfterAliasDot) { return false; }
            // Walks back over letters, digits and underscores, so with the caret after "@x VAR"
            // the token starts at V and the prefix is "VAR".
            while (tokenStart > 0 && (char.IsLetterOrDigit(text[tokenStart - 1]) || text[tokenStart - 1] == '_')) { tokenStart--; }
            prefix = text.Substring(tokenStart, caretPosition - tokenStart);
            // A fragment starting with a digit, such as "5x", cannot be a type name, so no list is
            // offered.
            if (prefix.Length > 0 && !char.IsLetter(prefix[0]) && prefix[0] != '_') { return false; }
            // Only the text before the fragment is tokenized, so the last token is whatever
            // precedes the type slot; an empty list means nothing precedes it.
            List<LexToken> tokens = Tokenize(text.Substring(0, tokenStart));
            if (tokens.Count == 0) { return false; }
            string previous = tokens[tokens.Count - 1].Text;
            // A variable or parameter name directly before the slot counts only when a DECLARE or
            // a still-open CREATE/ALTER module header in the same statement owns it.
            if (DeclareCompletionContext.IsCompleteVariableIdentifier(previous) && TryFindDeclarationHeader(tokens, out kind)) { return true; }
            if (string.Equals(previous, "RETURNS", StringComparison.OrdinalIgnoreCase) && IsFunctionHeader(tokens)) { kind = SqlTypeContextKind.FunctionReturn; return true; }
            if (TryFindAlterTableAdd(tokens)) { kind = SqlTypeContextKind.AlterTableAddColumn; return true; }
            if (TryFindCreateTableColumn(tokens)) { kind = SqlTypeContextKind.CreateTableColumn; return true; }
            return false;
        }

        /// <summary>
        /// Scans backward from the token before the variable name down to the statement boundary;
        /// whichever of DECLARE or a module keyword is nearest decides the result.
        /// </summary>
        private static bool TryFindDeclarationHeader(IReadOnlyList<LexToken> tokens, out SqlTypeContextKind kind)
        {
            kind = SqlTypeContextKind.None;
            int boundary = FindStatementBoundary(tokens);
            for (int i = tokens.Count - 2; i >= boundary; i--)
            {
                if (EqualsToken(tokens[i], "DECLARE"))
                {
                    IEnumerable<string> validationTokens = tokens.Take(tokens.Count - 1).Select(delegate(LexToken item) { return item.Text; });
                    // Passes every token except the final variable name; if the validator rejects
                    // the slot, the method returns false without looking further back for a module
                    // header.
                    if (!DeclareCompletionContext.IsVariableNameSlot(validationTokens.ToArray())) { return false; }
                    kind = SqlTypeContextKind.Declare; return true;
                }
                // A module header counts only while no AS or BEGIN follows the keyword, i.e. the
                // caret is still in the parameter list; the i > boundary test keeps the
                // CREATE/ALTER look-behind inside the current statement.
                if ((EqualsToken(tokens[i], "PROCEDURE") || EqualsToken(tokens[i], "PROC") || EqualsToken(tokens[i], "FUNCTION")) && i > boundary && (EqualsToken(tokens[i - 1], "CREATE") || EqualsToken(tokens[i - 1], "ALTER")) && !tokens.Skip(i + 1).Any(delegate(LexToken item) { return EqualsToken(item, "AS") || EqualsToken(item, "BEGIN"); }))
                {
                    kind = SqlTypeContextKind.ModuleParameter; return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true as soon as CREATE FUNCTION or ALTER FUNCTION appears; an AS or BEGIN found
        /// first means the caret is in a body, not in the RETURNS clause.
        /// </summary>
        private static bool IsFunctionHeader(IReadOnlyList<LexToken> tokens)
        {
            int boundary = FindStatementBoundary(tokens);
            for (int i = boundary; i < tokens.Count; i++)
            {
                if (EqualsToken(tokens[i], "AS") || EqualsToken(tokens[i], "BEGIN")) { return false; }
                if (EqualsToken(tokens[i], "FUNCTION") && i > boundary && (EqualsToken(tokens[i - 1], "CREATE") || EqualsToken(tokens[i - 1], "ALTER"))) { return true; }
            }
            return false;
        }
        /// <summary>
        /// Records the latest ALTER, then a TABLE after it, then an ADD after that, and needs at
        /// least one token after ADD for the column name: for "ALTER TABLE t ADD c" add is 3 and
        /// the count is 5, so 5 &gt;= 3 + 2 holds.
        /// </summary>
        private static bool TryFindAlterTableAdd(IReadOnlyList<LexToken> tokens)
        {
            int boundary = FindStatementBoundary(tokens); int alter = -1, table = -1, add = -1;
            for (int i = boundary; i < tokens.Count; i++)
            {
                if (EqualsToken(tokens[i], "ALTER")) { alter = i; }
                else if (alter >= 0 && EqualsToken(tokens[i], "TABLE")) { table = i; }
                else if (table >= 0 && EqualsToken(tokens[i], "ADD")) { add = i; }
            }
            return alter >= 0 && table > alter && add > table && tokens.Count >= add + 2;
        }
        private static bool TryFindCreateTableColumn(IReadOnlyList<LexToken> tokens)
        {
            // depth counts parentheses opened after TABLE and not yet closed; depth above zero
            // means the caret is inside the column list.
            int boundary = FindStatementBoundary(tokens); int create = -1, table = -1, depth = 0;
            for (int i = boundary; i < tokens.Count; i++)
            {
                if (EqualsToken(tokens[i], "CREATE")) { create = i; }
                else if (create >= 0 && EqualsToken(tokens[i], "TABLE")) { table = i; }
                else if (table >= 0 && tokens[i].Text == "(") { depth++; }
                else if (table >= 0 && tokens[i].Text == ")" && depth > 0) { depth--; }
            }
            // Needs at least the table name and "(" after TABLE and a last token other than "(":
            // "CREATE TABLE t (id" passes with table 1 and count 5, while "CREATE TABLE t (" fails
            // because no column name precedes the slot.
            return create >= 0 && table > create && depth > 0 && tokens.Count >= table + 3 && tokens[tokens.Count - 1].Text != "(";
        }
        /// <summary>
        /// Returns the index just after the last ";" or GO, or 0 when there is none, so each
        /// context check sees only the statement that holds the caret.
        /// </summary>
        private static int FindStatementBoundary(IReadOnlyList<LexToken> tokens)
        {
            for (int i = tokens.Count - 1; i >= 0; i--) { if (tokens[i].Text == ";" || EqualsToken(tokens[i], "GO")) { return i + 1; } }
            return 0;
        }
        private static List<LexToken> Tokenize(string prefix)
        {
            // Parse errors are ignored because the prefix is usually an incomplete statement and
            // only the token stream is needed; the true argument turns on quoted identifiers.
            var parser = new TSql160Parser(true); IList<TSqlParserToken> tokens;
            using (var reader = new StringReader(prefix)) { IList<ParseError> ignored; tokens = parser.GetTokenStream(reader, out ignored); }
            // Whitespace, comments and the end-of-file token are removed so the neighbouring-token
            // checks see only meaningful tokens; a null token text becomes an empty string.
            return tokens.Where(delegate(TSqlParserToken item) { return item.TokenType != TSqlTokenType.WhiteSpace && item.TokenType != TSqlTokenType.MultilineComment && item.TokenType != TSqlTokenType.SingleLineComment && item.TokenType != TSqlTokenType.EndOfFile; }).Select(delegate(TSqlParserToken item) { return new LexToken(item.Text ?? string.Empty); }).ToList();
        }
        private static bool EqualsToken(LexToken token, string value) { return string.Equals(token.Text, value, StringComparison.OrdinalIgnoreCase); }
        private static TypeDefinition Define(string name, string starter = null, int placeholderStart = 0, int placeholderLength = 0, bool isLegacy = false) { return new TypeDefinition(name, starter, placeholderStart, placeholderLength, isLegacy); }
        /// <summary>
        /// Array order is the catalog rank used when sorting; each starter's placeholder start and
        /// length select the number or numbers inside its parentheses.
        /// </summary>
        private static readonly TypeDefinition[] BuiltIns = new[]
        {
            Define("VARCHAR", "(50)", 1, 2), Define("NVARCHAR", "(50)", 1, 2), Define("CHAR", "(10)", 1, 2), Define("NCHAR", "(10)", 1, 2), Define("TINYINT"), Define("SMALLINT"), Define("INT"), Define("BIGINT"), Define("DECIMAL", "(16, 2)", 1, 5), Define("NUMERIC", "(16, 2)", 1, 5), Define("MONEY"), Define("SMALLMONEY"), Define("FLOAT"), Define("REAL"), Define("DATE"), Define("DATETIME"), Define("DATETIME2", "(7)", 1, 1), Define("SMALLDATETIME"), Define("TIME", "(7)", 1, 1), Define("DATETIMEOFFSET", "(7)", 1, 1), Define("BIT"), Define("UNIQUEIDENTIFIER"), Define("XML"), Define("BINARY"), Define("VARBINARY", "(50)", 1, 2), Define("SQL_VARIANT"), Define("ROWVERSION"), Define("IMAGE", isLegacy: true), Define("TIMESTAMP", isLegacy: true), Define("TEXT", isLegacy: true), Define("NTEXT", isLegacy: true)
        };
        private sealed class TypeDefinition { internal TypeDefinition(string name, string starter, int placeholderStart, int placeholderLength, bool isLegacy) { Name = name; Starter = starter; PlaceholderStart = placeholderStart; PlaceholderLength = placeholderLength; IsLegacy = isLegacy; } internal string Name { get; } internal string Starter { get; } internal int PlaceholderStart { get; } internal int PlaceholderLength { get; } internal bool IsLegacy { get; } }
        private sealed class LexToken { internal LexToken(string text) { Text = text; } internal string Text { get; } }
    }
}
