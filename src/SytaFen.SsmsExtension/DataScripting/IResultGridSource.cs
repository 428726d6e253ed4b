using System.Collections.Generic;
using SytaFen.Core.DataScripting;

namespace SytaFen.SsmsExtension.DataScripting
{
    /// <summary>A results grid whose selected cells can be captured for scripting.</summary>
    internal interface IResultGridSource
    {
        bool IsCurrent { get; }
        int ResultSetIndex { get; }
        long RowCount { get; }
        int ColumnCount { get; }
        IEnumerable<GridRange> Ranges { get; }
        int StorageColumn(int uiColumn);
        ScriptColumn Column(int storageColumn);
        object Value(long row, int storageColumn);
    }
}
