using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SytaFen.Core.Completion;
using SytaFen.Core.Metadata;
namespace SytaFen.Core.DataScripting
{
    public enum DataReadKind { Preview, Count, Generate }
    public enum DataScriptError { UnsupportedValue, MemoryLimit }

    /// <summary>
    /// With maximumRows 50000, Select emits TOP (50001). Column names are quoted here, and the
    /// table name arrives already qualified.
    /// </summary>
    public static class DataReadRendering
    {
        // Reads one row past the limit so the script writer can report that more rows matched.
        public static string Select(ScriptObject table, IEnumerable<ScriptColumn> columns, int maximumRows) =>
            "SELECT TOP (" + (maximumRows + 1).ToString(CultureInfo.InvariantCulture) + ") "
            + string.Join(", ", columns.Select(column => DatabaseObjectCompletionService.QuoteIdentifier(column.Name)))
            + " FROM " + table.QualifiedName + ";";
    }
}
