/*
 * Holds a fixed list of SQL built-in function signatures for completion and description text. Each
 * entry is a pipe-separated string of name, parameter text and return-type text. All splits every
 * entry once, when the type is first used, into SqlFunctionDefinition objects kept in declaration
 * order behind a read-only wrapper. Find searches that list by name without regard to case. Each
 * definition builds its Signature from these fields and its Description from the Signature plus
 * localized text from UiText.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SytaFen.Core.Localization;

namespace SytaFen.Core.Completion
{
    /// <summary>
    /// The constructor is internal, so outside code can only obtain instances through the catalog.
    /// </summary>
    public sealed class SqlFunctionDefinition
    {
        internal SqlFunctionDefinition(string name, string parameters, string returnType)
        {
            Name = name;
            Parameters = parameters;
            ReturnType = returnType;
        }

        public string Name { get; }
        public string Parameters { get; }
        public string ReturnType { get; }
        /// <summary>
        /// Formed from the stored parts. For example, DATEADD gives "DATEADD(datepart, number,
        /// date)", and GETDATE, whose parameter text is empty, gives "GETDATE()".
        /// </summary>
        public string Signature => Name + "(" + Parameters + ")";
        /// <summary>
        /// The first line is the signature, followed by the platform newline, then a localized
        /// label and the text UiText.FunctionReturn produces for the return-type string.
        /// </summary>
        public string Description => Signature + Environment.NewLine
            + UiText.Get("Completion.Returns")
            + UiText.FunctionReturn(ReturnType);
    }

    public static class SqlFunctionCatalog
    {
        /// <summary>
        /// Each entry must have exactly three '|'-separated fields: name, parameters and return
        /// text. The middle field may be empty when the function takes no arguments. Brackets such
        /// as "[, style]" and notes such as "; requires OVER" are display text only and are never
        /// parsed. A '|' inside a field would shift the return text. An entry with fewer than two
        /// pipes would throw while All is built, which breaks the whole type.
        /// </summary>
        private static readonly string[] Definitions =
        {
            "DB_NAME|[database_id]|nvarchar(128)","DB_ID|[database_name]|int","GETDATE||datetime","GETUTCDATE||datetime","SYSDATETIME||datetime2(7)",
            "SYSUTCDATETIME||datetime2(7)","SYSDATETIMEOFFSET||datetimeoffset(7)","ISNULL|check_expression, replacement_value|expression type","COALESCE|expression, ...|highest precedence expression type","NULLIF|expression, expression|first expression type",
            "OBJECT_ID|object_name [, object_type]|int","OBJECT_NAME|object_id [, database_id]|sysname","OBJECT_SCHEMA_NAME|object_id [, database_id]|sysname","SCHEMA_NAME|[schema_id]|sysname","SCHEMA_ID|[schema_name]|int",
            "COL_NAME|table_id, column_id|sysname","TYPE_NAME|type_id|sysname",

            "DATEADD|datepart, number, date|date/time type","DATEDIFF|datepart, startdate, enddate|int","DATEDIFF_BIG|datepart, startdate, enddate|bigint","DATEPART|datepart, date|int","DATENAME|datepart, date|nvarchar",
            "DAY|date|int","MONTH|date|int","YEAR|date|int","EOMONTH|start_date [, month_to_add]|date","DATEFROMPARTS|year, month, day|date",
            "DATETIMEFROMPARTS|year, month, day, hour, minute, seconds, milliseconds|datetime","TIMEFROMPARTS|hour, minute, seconds, fractions, precision|time",

            "CAST|expression AS data_type [(length)]|target data type","TRY_CAST|expression AS data_type [(length)]|target data type or NULL",
            "CONVERT|data_type [(length)], expression [, style]|target data type","TRY_CONVERT|data_type [(length)], expression [, style]|target data type or NULL",
            "PARSE|string_value AS data_type [USING culture]|target data type","TRY_PARSE|string_value AS data_type [USING culture]|target data type or NULL",

            "COUNT|[DISTINCT] expression or *|int","COUNT_BIG|[DISTINCT] expression or *|bigint","SUM|[DISTINCT] expression|numeric","AVG|[DISTINCT] expression|numeric",
            "MIN|expression|expression type","MAX|expression|expression type","STDEV|expression|float","STDEVP|expression|float","VAR|expression|float","VARP|expression|float",
            "STRING_AGG|expression, separator|varchar/nvarchar",

            "ROW_NUMBER||bigint; requires OVER","RANK||bigint; requires OVER","DENSE_RANK||bigint; requires OVER","NTILE|integer_expression|bigint; requires OVER",
            "LAG|scalar_expression [, offset [, default]]|expression type; requires OVER","LEAD|scalar_expression [, offset [, default]]|expression type; requires OVER",
            "FIRST_VALUE|scalar_expression|expression type; requires OVER","LAST_VALUE|scalar_expression|expression type; requires OVER",

            "ABS|numeric_expression|numeric","CEILING|numeric_expression|numeric","FLOOR|numeric_expression|numeric","ROUND|numeric_expression, length [, function]|numeric","POWER|float_expression, y|numeric","SQRT|float_expression|float","SIGN|numeric_expression|numeric","RAND|[seed]|float","LOG|float_expression [, base]|float","LOG10|float_expression|float","EXP|float_expression|float",

            "LEN|string_expression|int/bigint","DATALENGTH|expression|int/bigint","LEFT|character_expression, integer_expression|varchar/nvarchar","RIGHT|character_expression, integer_expression|varchar/nvarchar","SUBSTRING|expression, start, length|varchar/nvarchar/varbinary","CHARINDEX|expressionToFind, expressionToSearch [, start_location]|int/bigint","PATINDEX|pattern, expression|int/bigint","REPLACE|string_expression, pattern, replacement|varchar/nvarchar","STUFF|character_expression, start, length, replace_with_expression|varchar/nvarchar","CONCAT|string_value, string_value, ...|varchar/nvarchar","CONCAT_WS|separator, argument1, argument2, ...|varchar/nvarchar","LOWER|character_expression|varchar/nvarchar","UPPER|character_expression|varchar/nvarchar","LTRIM|character_expression|varchar/nvarchar","RTRIM|character_expression|varchar/nvarchar","TRIM|[characters FROM] string|varchar/nvarchar","REVERSE|string_expression|varchar/nvarchar","REPLICATE|string_expression, integer_expression|varchar/nvarchar","SPACE|integer_expression|varchar","CHAR|integer_expression|char(1)","NCHAR|integer_expression|nchar(1)","ASCII|character_expression|int","UNICODE|ncharacter_expression|int","QUOTENAME|character_string [, quote_character]|nvarchar(258)","FORMAT|value, format [, culture]|nvarchar","STRING_ESCAPE|text, type|nvarchar(max)","TRANSLATE|inputString, characters, translations|varchar/nvarchar",

            "JSON_VALUE|expression, path|nvarchar(4000)","JSON_QUERY|expression [, path]|nvarchar(max)","JSON_MODIFY|expression, path, newValue|nvarchar(max)","ISJSON|expression|int",

            "NEWID||uniqueidentifier","SCOPE_IDENTITY||numeric(38,0)","IDENT_CURRENT|table_or_view|numeric(38,0)","IDENT_SEED|table_or_view|numeric(38,0)","IDENT_INCR|table_or_view|numeric(38,0)",
            "ISNUMERIC|expression|int","ISDATE|expression|int","IIF|boolean_expression, true_value, false_value|expression type","CHOOSE|index, value, ...|expression type",

            "ERROR_NUMBER||int","ERROR_MESSAGE||nvarchar(4000)","ERROR_LINE||int","ERROR_PROCEDURE||nvarchar(128)","ERROR_SEVERITY||int","ERROR_STATE||int","XACT_STATE||smallint",
            "HOST_NAME||nvarchar(128)","APP_NAME||nvarchar(128)","SUSER_SNAME|[server_user_sid]|nvarchar(128)","USER_NAME|[id]|nvarchar(128)","ORIGINAL_LOGIN||sysname","SESSION_CONTEXT|key|sql_variant",

            "HASHBYTES|algorithm, input|varbinary","CHECKSUM|expression, ...|int","BINARY_CHECKSUM|expression, ...|int","SERVERPROPERTY|propertyname|sql_variant","DATABASEPROPERTYEX|database, property|sql_variant","SQL_VARIANT_PROPERTY|expression, property|sql_variant"
        };

        /// <summary>
        /// Built once when the type is initialized. For example, "GETDATE||datetime" splits into
        /// "GETDATE", an empty string and "datetime", giving a definition whose Parameters is
        /// empty.
        /// </summary>
        public static IReadOnlyList<SqlFunctionDefinition> All { get; } =
            new ReadOnlyCollection<SqlFunctionDefinition>(
                Definitions
                    .Select(value => value.Split('|'))
                    .Select(value => new SqlFunctionDefinition(value[0], value[1], value[2]))
                    .ToArray());

        /// <summary>
        /// A linear search that ignores case, so "getdate" finds GETDATE. It returns null when no
        /// name matches, including for a null name. If two entries shared a name, the earlier one
        /// in the list would win.
        /// </summary>
        public static SqlFunctionDefinition Find(string name) =>
            All.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}
