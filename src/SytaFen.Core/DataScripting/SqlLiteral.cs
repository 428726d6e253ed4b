/*
 * Turns one cell value into T-SQL literal text for a given column type name. Write normalizes the
 * type, rejects unsupported types and writes NULL for null-like values. It then picks a path:
 * sql_variant recurses with an inferred type wrapped in two CASTs, text and binary stream their
 * content in 4096-unit chunks, and other types format a single scalar. SqlTypes wrappers are
 * unwrapped to CLR values first, and a value whose runtime type does not fit the declared type
 * raises DataScriptException with the label. Serialize runs Write into an invariant-culture string
 * without cancellation.
 */
using System;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using SytaFen.Core.Localization;

namespace SytaFen.Core.DataScripting
{
    // Converts one cell value at a time into SQL literal text written to a TextWriter.
    public static class SqlLiteral
    {
        public static string Serialize(object value, string sqlType, string label = "column")
        {
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                Write(writer, value, sqlType, label, System.Threading.CancellationToken.None);
                return writer.ToString();
            }
        }
        // Drops length/precision/scale declarations so a type name compares against the same constants.
        public static string NormalizeType(string type) => (type ?? "").Split('(')[0].Trim().ToLowerInvariant();

        // Classifies the SQL type families whose literal format this converter writes.
        public static bool IsText(string type) => Array.IndexOf(new[] { "char", "varchar", "text", "nchar", "nvarchar", "ntext", "xml" }, NormalizeType(type)) >= 0;
        public static bool IsBinary(string type) => Array.IndexOf(new[] { "binary", "varbinary", "image" }, NormalizeType(type)) >= 0;
        /// <summary>
        /// Recognized here but absent from IsSupported, so Write rejects rowversion and timestamp
        /// columns.
        /// </summary>
        public static bool IsRowVersion(string type)
            => NormalizeType(type) == "rowversion" || NormalizeType(type) == "timestamp";
        public static bool IsSupported(string type) => IsText(type) || IsBinary(type)
            || Array.IndexOf(new[] { "tinyint","smallint","int","bigint","bit","decimal","numeric","money","smallmoney","float","real","uniqueidentifier","date","datetime","smalldatetime","datetime2","time","datetimeoffset","sql_variant" }, NormalizeType(type)) >= 0;

        public static void Write(TextWriter writer, object raw, string sqlType, string label, System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var type = NormalizeType(sqlType);
            // The type check comes before the null check, so a NULL in an unsupported column still
            // throws.
            if (!IsSupported(type)) throw Unsupported(label);
            // INullable is implemented by the SqlTypes wrappers, so values such as SqlString.Null
            // also write NULL.
            if (raw == null || raw == DBNull.Value || (raw is INullable n && n.IsNull)) { writer.Write("NULL"); return; }
            // sql_variant needs the same temporal/exact scale contract as the top-level value writer.
            // Delegating keeps datetime, date, datetime2, time and datetimeoffset fraction/precision semantics.
            if (type == "sql_variant")
            {
                var variantType = VariantType(raw);
                if (variantType == null) throw Unsupported(label);
                // Example: an int 5 writes CAST(CAST(5 AS int) AS sql_variant). A SqlDecimal 1.50
                // writes CAST(CAST(1.50 AS decimal(3,2)) AS sql_variant).
                writer.Write("CAST(CAST(");
                Write(writer, raw, variantType, label, token);
                writer.Write(" AS " + VariantDeclaration(raw, variantType) + ") AS sql_variant)");
                return;
            }
            var obj = Unwrap(raw);
            if (IsText(type))
            {
                var reader = obj as TextReader;
                if (!(obj is string) && reader == null) throw Unsupported(label);
                // char, varchar and text take a plain quote. The n-types and xml take N' so the
                // literal is Unicode.
                writer.Write(type == "char" || type == "varchar" || type == "text" ? "'" : "N'");
                // A string is wrapped in a StringReader so both kinds of source take the same
                // chunked path. The using disposes whichever reader is read.
                using (var source = reader ?? new StringReader((string)obj))
                {
                    var buffer = new char[4096]; int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        int start = 0;
                        // Each single quote is doubled: text up to and including the quote is
                        // written, then one extra quote, and start moves past it. Example: O'Brien
                        // becomes O''Brien.
                        for (int i = 0; i < read; i++) if (buffer[i] == '\'') { writer.Write(buffer, start, i - start + 1); writer.Write('\''); start = i + 1; }
                        writer.Write(buffer, start, read - start);
                    }
                }
                writer.Write("'");
                return;
            }
            if (IsBinary(type))
            {
                // Empty binary values render as 0x rather than NULL.
                if (!(obj is byte[]) && !(obj is Stream)) throw Unsupported(label); writer.Write("0x");
                // A byte array is read through a read-only MemoryStream, and the stream read from
                // is disposed afterwards.
                using (var source = obj as Stream ?? new MemoryStream((byte[])obj, false)) {
                // hex holds two characters per byte, so 8192 characters fit a full 4096-byte
                // chunk.
                var buffer = new byte[4096]; var hex = new char[8192]; int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested();
                    // Writes the high nibble, then the low nibble, in upper case. Example: byte
                    // 0xAF becomes "AF".
                    for (int i = 0; i < read; i++) { hex[i * 2] = "0123456789ABCDEF"[buffer[i] >> 4]; hex[i * 2 + 1] = "0123456789ABCDEF"[buffer[i] & 15]; }
                    writer.Write(hex, 0, read * 2);
                }
                }
                return;
            }
            string value = null;
            switch (type)
            {
                // Each case accepts only its exact CLR type. For example, an int given for a
                // bigint column leaves value null and throws below.
                case "tinyint": if (obj is byte b1) value = b1.ToString(CultureInfo.InvariantCulture); break;
                case "smallint": if (obj is short s1) value = s1.ToString(CultureInfo.InvariantCulture); break;
                case "int": if (obj is int i1) value = i1.ToString(CultureInfo.InvariantCulture); break;
                case "bigint": if (obj is long l1) value = l1.ToString(CultureInfo.InvariantCulture); break;
                case "bit": if (obj is bool bo) value = bo ? "1" : "0"; break;
                case "numeric": case "decimal": case "money": case "smallmoney":
                    // Use exact SqlDecimal digits for full precision. The decimal fallback only covers providers
                    // that already returned a .NET decimal value.
                    if (obj is decimal dec) value = dec.ToString(CultureInfo.InvariantCulture);
                    // SqlMoney was unwrapped to decimal and uses the decimal formatting above.
                    // SqlDecimal is not unwrapped, so it is read from raw through DecimalDigits,
                    // which keeps all its digits.
                    if (raw is SqlDecimal sd) value = DecimalDigits(sd);
                    break;
                // NaN and infinities have no T-SQL literal and throw. "R" formatting writes a
                // value that parses back to the same double or float.
                case "float": if (obj is double d && !double.IsNaN(d) && !double.IsInfinity(d)) value = d.ToString("R", CultureInfo.InvariantCulture); break;
                case "real": if (obj is float f && !float.IsNaN(f) && !float.IsInfinity(f)) value = f.ToString("R", CultureInfo.InvariantCulture); break;
                case "uniqueidentifier": if (obj is Guid g) value = "'" + g.ToString("D") + "'"; break;
                case "datetime": case "date": case "smalldatetime": case "datetime2":
                    // datetime and smalldatetime are written with milliseconds and datetime2 with
                    // seven fractional digits, all in the ISO 8601 "T" form.
                    if (obj is DateTime dt) { string format = type == "date" ? "yyyy-MM-dd" : type == "datetime2" ? "yyyy-MM-ddTHH:mm:ss.fffffff" : "yyyy-MM-ddTHH:mm:ss.fff"; value = "'" + dt.ToString(format, CultureInfo.InvariantCulture) + "'"; } break;
                case "time":
                    // Only non-negative durations shorter than one day fit the time type.
                    if (obj is TimeSpan ts1 && ts1 >= TimeSpan.Zero && ts1 < TimeSpan.FromDays(1)) value = "'" + ts1.ToString("hh\\:mm\\:ss\\.fffffff", CultureInfo.InvariantCulture) + "'"; break;
                case "datetimeoffset":
                    // The zzz specifier writes the offset as +hh:mm or -hh:mm.
                    if (obj is DateTimeOffset dt1) value = "'" + dt1.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture) + "'"; break;
            }
            if (value == null) throw Unsupported(label);
            writer.Write(value);
        }
        /// <summary>
        /// SqlDecimal.Data holds the 128-bit magnitude as four 32-bit parts, least significant
        /// first. Each pass divides all four parts by 10 from the top down and prepends the
        /// remainder as a digit. The scale then inserts the point, padding with zeros so that one
        /// digit comes before it. Example: magnitude 5 with scale 2 becomes "005", then "0.05".
        /// </summary>
        private static string DecimalDigits(SqlDecimal value)
        {
            var parts = Array.ConvertAll(value.Data, item => (uint)item);
            string digits = "";
            do
            {
                ulong carry = 0;
                for (int i = 3; i >= 0; i--)
                {
                    ulong combined = (carry << 32) | parts[i];
                    parts[i] = (uint)(combined / 10);
                    carry = combined % 10;
                }
                digits = ((char)('0' + carry)) + digits;
            } while (parts[0] != 0 || parts[1] != 0 || parts[2] != 0 || parts[3] != 0);
            if (value.Scale > 0)
            {
                digits = digits.PadLeft(value.Scale + 1, '0');
                digits = digits.Insert(digits.Length - value.Scale, ".");
            }
            return (value.IsPositive ? "" : "-") + digits;
        }
        /// <summary>
        /// Reads .Value from the listed SqlTypes wrappers; null wrappers never get here because
        /// Write handles them first. SqlChars, SqlXml and SqlBytes become readers or streams so
        /// that the text and binary paths can stream them. SqlDecimal and unlisted types pass
        /// through unchanged.
        /// </summary>
        private static object Unwrap(object value)
        {
            if (value is SqlString ss) return ss.Value;
            if (value is SqlChars sc) return new StringReader(new string(sc.Value));
            if (value is SqlXml sx) return new StringReader(sx.Value);
            if (value is SqlBinary sb) return sb.Value;
            if (value is SqlBytes sy) return sy.Stream;
            if (value is SqlBoolean sbo) return sbo.Value;
            if (value is SqlByte sby) return sby.Value;
            if (value is SqlInt16 s16) return s16.Value;
            if (value is SqlInt32 s32) return s32.Value;
            if (value is SqlInt64 s64) return s64.Value;
            if (value is SqlMoney smo) return smo.Value;
            if (value is SqlSingle ssi) return ssi.Value;
            if (value is SqlDouble sdo) return sdo.Value;
            if (value is SqlDateTime sdt) return sdt.Value;
            if (value is SqlGuid sg) return sg.Value;
            return value;
        }

        // sql_variant has no fixed width, so choose the narrowest faithful family for the runtime value.
        private static string VariantType(object raw)
        {
            // Decimal and money are checked before unwrapping, since SqlMoney unwraps to a plain
            // decimal and would then read as decimal.
            if (raw is SqlDecimal || raw is decimal) return "decimal";
            if (raw is SqlMoney) return "money";
            var value = Unwrap(raw);
            if (value is byte) return "tinyint";
            if (value is short) return "smallint";
            if (value is int) return "int";
            if (value is long) return "bigint";
            if (value is bool) return "bit";
            if (value is double) return "float";
            if (value is float) return "real";
            // Null for a longer string or byte array makes Write reject the value. These limits
            // match the nvarchar(4000) and varbinary(8000) declarations written by
            // VariantDeclaration.
            if (value is string s) return s.Length <= 4000 ? "nvarchar" : null;
            if (value is byte[] bytes) return bytes.Length <= 8000 ? "varbinary" : null;
            if (value is Guid) return "uniqueidentifier";
            // SqlDateTime maps to datetime; a plain DateTime maps to datetime2 because it may carry
            // a date outside SQL datetime's supported range.
            if (value is DateTime) return raw is SqlDateTime ? "datetime" : "datetime2";
            if (value is DateTimeOffset) return "datetimeoffset";
            if (value is TimeSpan) return "time";
            return null;
        }

        // Variant loses the original provider type, so preserve exact scales for temporal and decimal values.
        private static string VariantDeclaration(object raw, string type)
        {
            if (type == "decimal")
            {
                // A plain decimal is converted to SqlDecimal so that its precision and scale can
                // be read.
                SqlDecimal value = raw is SqlDecimal sd ? sd : new SqlDecimal((decimal)raw);
                return "decimal(" + value.Precision + "," + value.Scale + ")";
            }
            if (type == "nvarchar") return "nvarchar(4000)";
            if (type == "varbinary") return "varbinary(8000)";
            // Seven fractional digits matches the fraction width that the scalar formats write.
            if (type == "datetime2" || type == "datetimeoffset" || type == "time") return type + "(7)";
            return type;
        }
        /// <summary>
        /// The message is built from localized resource text, with the column label as its
        /// argument.
        /// </summary>
        private static DataScriptException Unsupported(string label) => new DataScriptException(UiText.Format("Generator.UnsupportedColumn", label), DataScriptError.UnsupportedValue);
    }
}
