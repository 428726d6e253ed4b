/*
 * Builds T-SQL EXEC text for one procedure signature and, through TryCreateEdit, turns it into an
 * editor replacement that starts at the EXEC or EXECUTE keyword before the caret. The private
 * Generate does the work: it first writes DECLARE lines for OUTPUT and table-valued parameters,
 * then the quoted procedure name, then one "name = value" line per parameter. It also records
 * where each editable literal value sits in the generated text. TryCreateEdit finds the statement
 * start, checks that only a semicolon or trailing whitespace follows the caret, and turns
 * Generate's InvalidOperationException into a false result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using SytaFen.Core.Completion;

namespace SytaFen.Core.Procedures
{
    /// <summary>
    /// Generates deterministic EXEC scaffolds from immutable procedure signatures.
    /// </summary>
    public sealed class ProcedureScaffoldGenerator
    {
        /// <summary>
        /// Every line break in the scaffold is CRLF, so placeholder offsets count two characters
        /// per break.
        /// </summary>
        private const string NewLine = "\r\n";

        /// <summary>
        /// Generates a procedure scaffold without placeholder metadata.
        /// </summary>
        /// <param name="signature">An available catalog signature.</param>
        /// <param name="mode">Parameter inclusion mode.</param>
        /// <returns>A deterministic EXEC scaffold.</returns>
        public string Generate(ProcedureSignature signature, ProcedureParameterMode mode = ProcedureParameterMode.All)
        {
            // The placeholder list is discarded. A null signature still throws
            // ArgumentNullException, and an unavailable signature or an unsafe parameter name
            // throws InvalidOperationException.
            IReadOnlyList<CompletionPlaceholder> unusedPlaceholders;
            return this.Generate(signature, mode, out unusedPlaceholders);
        }

        /// <summary>
        /// Tries to create a statement-safe edit over the active EXEC procedure name.
        /// </summary>
        /// <returns><c>true</c> when an available signature and safe statement range can be edited; otherwise <c>false</c>.</returns>
        public bool TryCreateEdit(
            string documentText,
            int caretPosition,
            int activeTokenStart,
            int activeTokenLength,
            ProcedureSignature signature,
            ProcedureParameterMode mode,
            out CompletionEdit edit)
        {
            edit = null;
            if (documentText == null)
            {
                throw new ArgumentNullException(nameof(documentText));
            }

            // The active token must end exactly at the caret. For example, caret 12 with token
            // start 8 passes only if the length is 4. Any other combination is refused rather than
            // thrown.
            if (caretPosition < 0 || caretPosition > documentText.Length ||
                activeTokenStart < 0 || activeTokenLength < 0 ||
                activeTokenStart + activeTokenLength != caretPosition)
            {
                return false;
            }

            int executeStart;
            int replacementEnd;
            // Both checks must pass: EXEC or EXECUTE must open the current line or statement, and
            // after the caret only spaces or tabs and a semicolon, or only whitespace to the end
            // of the text, may follow.
            if (!TryFindExecuteStart(documentText, activeTokenStart, out executeStart) ||
                !TryGetSafeReplacementEnd(documentText, caretPosition, out replacementEnd))
            {
                return false;
            }

            string scaffold;
            IReadOnlyList<CompletionPlaceholder> placeholders;
            // Unavailable signatures, unsafe parameter names and identifiers that cannot be quoted
            // all surface as InvalidOperationException, which becomes false here. A null signature
            // raises ArgumentNullException, which is not caught.
            try
            {
                scaffold = this.Generate(signature, mode, out placeholders);
            }
            catch (InvalidOperationException)
            {
                return false;
            }

            // The replaced range runs from the EXEC keyword through the caret, plus a trailing
            // semicolon when one was found. The placeholder offsets are positions within the
            // scaffold text.
            edit = new CompletionEdit(
                executeStart,
                replacementEnd - executeStart,
                scaffold,
                placeholders);
            return true;
        }

        /// <summary>
        /// Returns the deterministic placeholder fallback for a SQL type.
        /// </summary>
        public static string GetPlaceholder(ProcedureSqlType sqlType)
        {
            if (sqlType == null)
            {
                throw new ArgumentNullException(nameof(sqlType));
            }

            if (sqlType.IsTableType)
            {
                throw new ArgumentException("A table-valued parameter uses a declared variable.", nameof(sqlType));
            }

            // Matching is case-insensitive, so "INT" gives "0". Unicode string types get N'' and
            // non-Unicode types get ''. Any type not listed, such as date or uniqueidentifier,
            // falls back to NULL.
            switch (sqlType.Name.ToLowerInvariant())
            {
                case "tinyint":
                case "smallint":
                case "int":
                case "bigint":
                    return "0";
                case "decimal":
                case "numeric":
                case "money":
                case "smallmoney":
                    return "0.00";
                case "real":
                case "float":
                    return "0.0";
                case "bit":
                    return "0";
                case "nchar":
                case "nvarchar":
                case "ntext":
                case "sysname":
                    return "N''";
                case "char":
                case "varchar":
                case "text":
                    return "''";
                default:
                    return "NULL";
            }
        }

        private string Generate(
            ProcedureSignature signature,
            ProcedureParameterMode mode,
            out IReadOnlyList<CompletionPlaceholder> placeholders)
        {
            if (signature == null)
            {
                throw new ArgumentNullException(nameof(signature));
            }

            // The state is checked before any text is built, so no partial scaffold is produced
            // for an unavailable signature.
            if (signature.State != ProcedureSignatureState.Available)
            {
                throw new InvalidOperationException("A scaffold requires an available procedure signature.");
            }

            // In any mode other than All, parameters whose default is Known are dropped, while
            // None and Unknown defaults are kept. The survivors are ordered by catalog ordinal.
            var parameters = signature.Parameters
                .Where(parameter => mode == ProcedureParameterMode.All ||
                                    parameter.DefaultKind != ProcedureDefaultKind.Known)
                .OrderBy(parameter => parameter.Ordinal)
                .ToArray();
            // Parameter names are pasted into the text unquoted. Each must be "@" followed by at
            // least one letter, digit, '_', '$' or '#'.
            if (parameters.Any(parameter => !IsSafeParameterName(parameter.Name)))
            {
                throw new InvalidOperationException("The signature contains an unsafe parameter name.");
            }

            var scaffold = new StringBuilder();
            var generatedPlaceholders = new List<CompletionPlaceholder>();
            // OUTPUT and table-valued parameters cannot take a literal value, so each gets a
            // variable declared with its own name. That variable is passed later by
            // GetArgumentValue.
            var requiredVariables = parameters.Where(value => value.IsOutput || value.SqlType.IsTableType);
            foreach (var parameter in requiredVariables)
            {
                scaffold
                    .Append("DECLARE ")
                    .Append(parameter.Name)
                    .Append(' ')
                    .Append(FormatDeclarationType(parameter.SqlType))
                    .Append(';')
                    .Append(NewLine);

                if (parameter.SqlType.IsTableType)
                {
                    scaffold.Append("-- TODO: Populate ").Append(parameter.Name).Append(" before execution.").Append(NewLine);
                }
            }

            // A blank line separates the declarations from EXEC only when declarations were
            // written.
            if (scaffold.Length != 0)
            {
                scaffold.Append(NewLine);
            }

            scaffold
                .Append("EXEC ")
                .Append(QuoteIdentifier(signature.Identity.SchemaName))
                .Append('.')
                .Append(QuoteIdentifier(signature.Identity.Name));

            // With no parameters the scaffold is a single line ending in ';', and the placeholder
            // list is empty.
            if (parameters.Length == 0)
            {
                placeholders = generatedPlaceholders.AsReadOnly();
                return scaffold.Append(';').ToString();
            }

            scaffold.Append(NewLine);
            for (int cursor = 0; cursor < parameters.Length; cursor++)
            {
                var parameter = parameters[cursor];
                scaffold.Append("    ").Append(parameter.Name).Append(" = ");
                string value = GetArgumentValue(parameter);
                // The offset is taken after "    @Name = " and before the value, so the
                // placeholder covers exactly the value text. Variable names passed for OUTPUT or
                // table parameters are not placeholders.
                int valueStart = scaffold.Length;
                scaffold.Append(value);
                if (!parameter.IsOutput && !parameter.SqlType.IsTableType)
                {
                    generatedPlaceholders.Add(new CompletionPlaceholder(valueStart, value.Length));
                }

                if (parameter.IsOutput)
                {
                    scaffold.Append(" OUTPUT");
                }

                // Every line except the last ends in ',' plus CRLF. The last ends in ';' with no
                // trailing line break.
                scaffold
                    .Append(cursor == parameters.Length - 1 ? ";" : ",")
                    .Append(cursor == parameters.Length - 1 ? string.Empty : NewLine);
            }

            placeholders = generatedPlaceholders.AsReadOnly();
            return scaffold.ToString();
        }

        private static string GetArgumentValue(ProcedureSignatureParameter parameter)
        {
            // OUTPUT and table parameters pass the variable declared above. A Known default is
            // used only when its expression is not blank; otherwise the type's placeholder literal
            // is used.
            if (parameter.IsOutput || parameter.SqlType.IsTableType)
            {
                return parameter.Name;
            }

            if (parameter.DefaultKind == ProcedureDefaultKind.Known &&
                !string.IsNullOrWhiteSpace(parameter.DefaultExpression))
            {
                return parameter.DefaultExpression;
            }

            return GetPlaceholder(parameter.SqlType);
        }

        private static string FormatDeclarationType(ProcedureSqlType sqlType)
        {
            // User-defined types, table types among them, are written as a quoted schema-qualified
            // name, and their length, precision and scale are not used.
            if (sqlType.IsUserDefined)
            {
                return QuoteIdentifier(sqlType.UserTypeSchema) + "." + QuoteIdentifier(sqlType.UserTypeName);
            }

            string name = sqlType.Name.ToLowerInvariant();
            switch (name)
            {
                case "char":
                case "varchar":
                case "binary":
                case "varbinary":
                    return name + FormatLength(sqlType.MaximumLength);
                case "nchar":
                case "nvarchar":
                    // The catalog length is halved for the Unicode types, so 100 becomes
                    // nvarchar(100 / 2) = nvarchar(50). A negative length becomes (max).
                    return name + FormatLength(sqlType.MaximumLength < 0 ? -1 : sqlType.MaximumLength / 2);
                case "decimal":
                case "numeric":
                    return name + "(" + sqlType.Precision + "," + sqlType.Scale + ")";
                case "datetime2":
                case "datetimeoffset":
                case "time":
                    // For these time types the scale is written as the fractional-second
                    // precision, for example datetime2(7).
                    return name + "(" + sqlType.Scale + ")";
                case "float":
                    // A precision of 0 leaves float without a size suffix.
                    return sqlType.Precision == 0 ? name : name + "(" + sqlType.Precision + ")";
                default:
                    return name;
            }
        }

        private static string FormatLength(int length)
        {
            return length < 0 ? "(max)" : "(" + length + ")";
        }

        private static bool TryFindExecuteStart(string text, int tokenStart, out int executeStart)
        {
            executeStart = -1;
            // The scan goes back from the token to the nearest ';', CR or LF, so EXEC must sit on
            // the same line and after the last semicolon.
            int batchStart = tokenStart - 1;
            while (batchStart >= 0 &&
                   text[batchStart] != ';' &&
                   text[batchStart] != '\r' &&
                   text[batchStart] != '\n')
            {
                batchStart--;
            }

            int cursor = batchStart + 1;
            while (cursor < tokenStart && char.IsWhiteSpace(text[cursor]))
            {
                cursor++;
            }

            // StartsWithKeyword checks the word boundary, so EXEC does not match inside EXECUTE or
            // EXECx.
            int keywordLength = StartsWithKeyword(text, cursor, "EXECUTE")
                ? 7
                : StartsWithKeyword(text, cursor, "EXEC") ? 4 : 0;
            if (keywordLength == 0)
            {
                return false;
            }

            int nameStart = cursor + keywordLength;
            // At least one whitespace character must follow the keyword before the token begins.
            // "EXEC" directly followed by the token is refused.
            if (nameStart >= tokenStart || !char.IsWhiteSpace(text[nameStart]))
            {
                return false;
            }

            while (nameStart < tokenStart && char.IsWhiteSpace(text[nameStart]))
            {
                nameStart++;
            }

            // Between the keyword and the token only name characters, '.', '[' and ']' are
            // allowed. For "EXEC dbo.Get" with the token at 9, "dbo." passes and executeStart is
            // 0.
            for (int index = nameStart; index < tokenStart; index++)
            {
                char value = text[index];
                if (!char.IsLetterOrDigit(value) &&
                    value != '_' &&
                    value != '$' &&
                    value != '#' &&
                    value != '.' &&
                    value != '[' &&
                    value != ']')
                {
                    return false;
                }
            }

            executeStart = cursor;
            return true;
        }

        private static bool TryGetSafeReplacementEnd(string text, int caretPosition, out int replacementEnd)
        {
            replacementEnd = caretPosition;
            int cursor = caretPosition;
            while (cursor < text.Length && (text[cursor] == ' ' || text[cursor] == '\t'))
            {
                cursor++;
            }

            // A semicolon after the caret on the same line is absorbed into the edit, because the
            // scaffold supplies its own ';'.
            if (cursor < text.Length && text[cursor] == ';')
            {
                replacementEnd = cursor + 1;
                return true;
            }

            while (cursor < text.Length && char.IsWhiteSpace(text[cursor]))
            {
                cursor++;
            }

            // Otherwise the edit is allowed only at the end of the text. Any later non-whitespace,
            // even a ';' on a following line, gives false.
            return cursor >= text.Length;
        }

        private static bool StartsWithKeyword(string text, int start, string keyword)
        {
            // The comparison ignores case and is bounds-checked, so a keyword running past the end
            // of the text gives false.
            if (start < 0 || start + keyword.Length > text.Length ||
                string.Compare(text, start, keyword, 0, keyword.Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }

            int end = start + keyword.Length;
            // The keyword must end the text or be followed by a character that is neither a
            // letter, a digit nor '_'.
            return end == text.Length || (!char.IsLetterOrDigit(text[end]) && text[end] != '_');
        }

        private static bool IsSafeParameterName(string name)
        {
            // A lone "@", an empty or null name, or a name without the leading "@" is rejected.
            if (string.IsNullOrEmpty(name) || name[0] != '@' || name.Length == 1)
            {
                return false;
            }

            for (int cursor = 1; cursor < name.Length; cursor++)
            {
                char value = name[cursor];
                if (!char.IsLetterOrDigit(value) && value != '_' && value != '$' && value != '#')
                {
                    return false;
                }
            }

            return true;
        }

        private static string QuoteIdentifier(string identifier)
        {
            try
            {
                // Any ArgumentException from the shared quoting is rethrown as
                // InvalidOperationException, so TryCreateEdit reports false instead of failing.
                return DatabaseObjectCompletionService.QuoteIdentifier(identifier);
            }
            catch (ArgumentException exception)
            {
                throw new InvalidOperationException(
                    "A schema or object identifier is required.",
                    exception);
            }
        }
    }
}
