/*
 * Turns grid rows into T-SQL text: either complete INSERT scripts with optional transaction and
 * IDENTITY_INSERT wrappers, or bare value tuples. GridScriptTargets parses the query behind a grid
 * and picks the catalog tables it reads from. GridSelection checks the selected cell ranges, and
 * GridSnapshot holds a copy of the rows. GridInsertMapping pairs target columns with grid columns,
 * and its Value method fits the writer's per-ordinal value callback. A DataScriptWriter is fed row
 * by row through AddRow and must be closed once with Complete; calling AddRow after Complete
 * throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SytaFen.Core.Completion;
using SytaFen.Core.Localization;

namespace SytaFen.Core.DataScripting;

public sealed class ScriptOptions
{
    /// <summary>
    /// Rejects a batch size outside 1..1000 and a maximum outside 1..HardRowLimit (100000), so
    /// later code can rely on both being positive.
    /// </summary>
    public ScriptOptions(int rowsPerInsert=500,int maximumRows=50000,bool includeIdentity=false,bool transaction=false)
    {
        if(rowsPerInsert<1||rowsPerInsert>1000)throw new ArgumentException(UiText.Get("Generator.InvalidBatch"));
        if(maximumRows<1||maximumRows>HardRowLimit)throw new ArgumentException(UiText.Get("Generator.InvalidMaximum"));
        RowsPerInsert=rowsPerInsert;MaximumRows=maximumRows;IncludeIdentity=includeIdentity;Transaction=transaction;
    }
    public int RowsPerInsert{get;}
    public int MaximumRows{get;}
    public bool IncludeIdentity{get;}
    public bool Transaction{get;}
    public const int HardRowLimit=100000;
    public const long MemoryByteLimit=32L*1024*1024;
}

/// <summary>
/// Streams script text straight to the TextWriter as rows arrive. RowCount decides where each
/// statement begins and ends, and completed stops any further writes.
/// </summary>
public sealed class DataScriptWriter
{
    readonly TextWriter output;
    readonly ScriptObject target;
    readonly ScriptMapping[] mappings;
    readonly ScriptOptions options;
    readonly CancellationToken token;
    readonly bool valuesOnly;
    readonly bool identity;
    bool completed;
    public DataScriptWriter(TextWriter output,ScriptObject target,IEnumerable<ScriptMapping> mappings,ScriptOptions options,CancellationToken token,bool valuesOnly=false)
    {
        this.output=output??throw new ArgumentNullException(nameof(output));this.target=target;this.options=options??throw new ArgumentNullException(nameof(options));this.token=token;this.valuesOnly=valuesOnly;
        // A table target is required unless only value tuples are produced, and a view is refused
        // even then.
        if(!valuesOnly&&(target==null||target.IsView))throw new ArgumentException(UiText.Get("Generator.SelectCurrentTarget"));
        var list=mappings.ToArray();
        if(list.Any(m=>!m.Compatible))throw new ArgumentException(UiText.Get("Generator.IncompatibleTypes"));
        // In values-only mode every source type must have literal support. Otherwise computed and
        // rowversion targets are exempt from this check.
        var unsupported=list.FirstOrDefault(m=>(valuesOnly||(!m.Target.Computed&&!m.Target.RowVersion))&&!SqlLiteral.IsSupported(m.Source.Type));
        if(unsupported!=null)throw new DataScriptException(UiText.Format("Generator.UnsupportedColumn",unsupported.Source.Name),DataScriptError.UnsupportedValue);
        // Values-only keeps mappings whose source type is supported. INSERT mode keeps those whose
        // target reports Writable for the IncludeIdentity setting.
        this.mappings=list.Where(m=>valuesOnly?SqlLiteral.IsSupported(m.Source.Type):m.Target.Writable(options.IncludeIdentity)).ToArray();
        if(this.mappings.Length==0)throw new ArgumentException(UiText.Get("Generator.SelectSupportedColumn"));
        // The duplicate check runs on the filtered list and ignores case, so two mappings to "Id"
        // and "ID" are refused.
        if(!valuesOnly&&this.mappings.Select(m=>m.Target.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=this.mappings.Length)throw new ArgumentException(UiText.Get("Generator.DuplicateMapping"));
        // Set only when at least one kept column is an identity column; it drives the SET
        // IDENTITY_INSERT ON/OFF pair in Begin and Complete.
        identity=!valuesOnly&&options.IncludeIdentity&&this.mappings.Any(m=>m.Target.Identity);
    }
    public int RowCount{get;private set;}
    public int StatementCount{get;private set;}
    public bool LimitHit{get;private set;}
    /// <summary>
    /// Returns false without writing once MaximumRows rows exist, so the caller can stop feeding
    /// rows. The callback receives each mapping's Ordinal and returns that column's value.
    /// </summary>
    public bool AddRow(Func<int,object?> value)
    {
        token.ThrowIfCancellationRequested();
        if(completed)throw new InvalidOperationException(UiText.Get("Generator.ScriptCompleted"));
        // With MaximumRows 3, the fourth call sets LimitHit and returns false, leaving the output
        // unchanged.
        if(RowCount==options.MaximumRows){LimitHit=true;return false;}
        // The header is written lazily on the first row, so a script with no rows gets only the
        // comment from Complete.
        if(RowCount==0)Begin();
        if(valuesOnly)
        {
            // Values-only output is a comma-separated list of tuples with no statement around
            // them.
            if(RowCount>0)output.Write(",\r\n");
        }
        else if(RowCount%options.RowsPerInsert==0)
        {
            // A new INSERT starts every RowsPerInsert rows. With 500, rows 0, 500 and 1000 each
            // open a statement, and the previous one is closed with a semicolon and a blank line.
            if(RowCount>0)output.Write(";\r\n\r\n");
            output.Write("INSERT INTO "+target.QualifiedName+"\r\n(\r\n    "+string.Join(",\r\n    ",mappings.Select(m=>DatabaseObjectCompletionService.QuoteIdentifier(m.Target.Name)))+"\r\n)\r\nVALUES\r\n    ");
            StatementCount++;
        }
        else output.Write(",\r\n    ");
        output.Write("(");
        for(int i=0;i<mappings.Length;i++)
        {
            if(i>0)output.Write(", ");
            var m=mappings[i];
            // Each literal is formatted from the source column's type. The column name and token
            // are passed along for errors and cancellation.
            SqlLiteral.Write(output,value(m.Ordinal),m.Source.Type,m.Source.Name,token);
        }
        output.Write(")");
        RowCount++;return true;
    }
    /// <summary>
    /// Safe to call more than once; only the first call writes. It closes the last statement and
    /// the wrappers Begin opened.
    /// </summary>
    public void Complete()
    {
        token.ThrowIfCancellationRequested();
        if(completed)return;
        completed=true;
        if(RowCount==0){output.Write("-- No rows selected.\r\n");return;}
        if(valuesOnly)return;
        // The identity reset and COMMIT sit inside the TRY block, so a failing insert skips them
        // and jumps to the CATCH block.
        output.Write(";\r\n");
        if(identity)output.Write("SET IDENTITY_INSERT "+target.QualifiedName+" OFF;\r\n");
        if(options.Transaction)output.Write("COMMIT TRANSACTION;\r\n");
        if(identity||options.Transaction)
        {
            output.Write("END TRY\r\nBEGIN CATCH\r\n");
            // XACT_STATE is checked so ROLLBACK runs only when a transaction is still open.
            if(options.Transaction)output.Write("    IF XACT_STATE() <> 0 ROLLBACK TRANSACTION;\r\n");
            // A nested TRY keeps a failure to turn IDENTITY_INSERT off from replacing the error
            // that THROW then rethrows.
            if(identity)output.Write("    BEGIN TRY\r\n        SET IDENTITY_INSERT "+target.QualifiedName+" OFF;\r\n    END TRY\r\n    BEGIN CATCH\r\n        -- Preserve the original error.\r\n    END CATCH;\r\n");
            output.Write("    THROW;\r\nEND CATCH;\r\n");
        }
        // LimitHit is only set when a row beyond the maximum was offered, so the warning appears
        // only if the caller tried one more row.
        if(LimitHit)output.Write("-- WARNING: More than the configured limit matched. Output is limited to the configured maximum.\r\n");
    }
    void Begin()
    {
        if(valuesOnly)return;
        output.Write("-- SytaFen: generated text only; review before executing manually.\r\n");
        if(options.Transaction)output.Write("IF @@TRANCOUNT <> 0 THROW 50000, 'Run this script without an existing transaction.', 1;\r\n");
        if(identity||options.Transaction)output.Write("BEGIN TRY\r\n");
        if(options.Transaction)output.Write("BEGIN TRANSACTION;\r\n");
        if(identity)output.Write("SET IDENTITY_INSERT "+target.QualifiedName+" ON;\r\n");
    }
}

/// <summary>
/// Mappings are built from the target's columns. Computed and rowversion columns are skipped, and
/// so are identity columns unless includeIdentity is set.
/// </summary>
public static class GridInsertMapping
{
    public static IReadOnlyList<ScriptMapping> Create(IReadOnlyList<ScriptColumn> source,IReadOnlyList<ScriptColumn> target,bool includeIdentity)
    {
        if(source==null)throw new ArgumentNullException(nameof(source));
        if(target==null)throw new ArgumentNullException(nameof(target));
        var result=new List<ScriptMapping>();var used=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var column in target)
        {
            if(column.Computed||column.RowVersion||(column.Identity&&!includeIdentity))continue;
            if(!used.Add(column.Name))throw new ArgumentException(UiText.Get("Generator.DuplicateMapping"));
            if(!SqlLiteral.IsSupported(column.Type))throw new ArgumentException(UiText.Format("Generator.UnsupportedColumn",column.Name));
            // Taking two matches is enough to tell a unique match from an ambiguous one without
            // scanning further.
            var matches=source.Select((c,i)=>new{Column=c,Ordinal=i}).Where(c=>string.Equals(c.Column.Name,column.Name,StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
            if(matches.Length>1)throw new ArgumentException(UiText.Format("Grid.AmbiguousColumn",column.Name));
            if(matches.Length==0)
            {
                // A target column with no grid column gets ordinal -1, for which Value returns
                // DBNull.Value. An identity column cannot be filled that way, so it is an error.
                if(column.Identity)throw new ArgumentException(UiText.Get("Grid.MissingIdentity"));
                result.Add(new ScriptMapping(-1,column,column));continue;
            }
            var mapping=new ScriptMapping(matches[0].Ordinal,matches[0].Column,column);
            if(!mapping.Compatible)throw new ArgumentException(UiText.Format("Grid.IncompatibleColumn",column.Name));
            result.Add(mapping);
        }
        if(result.Count==0)throw new ArgumentException(UiText.Get("Generator.SelectSupportedColumn"));
        return result.AsReadOnly();
    }
    public static object? Value(GridSnapshot grid,int row,int ordinal)=>ordinal==-1?DBNull.Value:grid.Value(row,ordinal);
}

public sealed class GridScriptTargets
{
    public const int MaximumQueryLength=256*1024;
    GridScriptTargets(GridTargetStatus status,IEnumerable<ScriptObject> tables){Status=status;Tables=Array.AsReadOnly(tables.ToArray());}
    public GridTargetStatus Status{get;}
    public IReadOnlyList<ScriptObject> Tables{get;}
    /// <summary>
    /// Collects the tables a query reads, limited to the given database, and resolves each against
    /// the catalog. Names that cannot be resolved uniquely are dropped rather than reported.
    /// </summary>
    public static GridScriptTargets Resolve(string? sql,string database,IReadOnlyList<ScriptObject> catalog,CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // A null query is reported with the same status as one over 256 KiB.
        if(sql==null||sql.Length>MaximumQueryLength)return Empty(GridTargetStatus.QueryTooLarge);
        if(string.IsNullOrWhiteSpace(sql))return Empty(GridTargetStatus.NoTables);
        // The true argument turns on quoted identifiers, so double-quoted names parse as
        // identifiers.
        Microsoft.SqlServer.TransactSql.ScriptDom.TSqlParser parser=new Microsoft.SqlServer.TransactSql.ScriptDom.TSql160Parser(true);
        Microsoft.SqlServer.TransactSql.ScriptDom.TSqlScript? script;
        using(var reader=new StringReader(sql)){
            script=parser.Parse(reader,out var errors) as Microsoft.SqlServer.TransactSql.ScriptDom.TSqlScript;
            if(script==null||errors.Count!=0)return Empty(GridTargetStatus.InvalidQuery);
        }
        token.ThrowIfCancellationRequested();
        var tables=new Dictionary<int,ScriptObject>();
        string current=database;
        foreach(var batch in script.Batches)
            foreach(var statement in batch.Statements)
            {
                token.ThrowIfCancellationRequested();
                // A USE statement changes the database used for one- and two-part names in the
                // statements that follow it.
                if(statement is Microsoft.SqlServer.TransactSql.ScriptDom.UseStatement use){current=use.DatabaseName.Value;continue;}
                // CTE names are collected per statement, so a one-part reference that matches a
                // CTE in that statement is not taken for a table.
                var ctes=new CteNames();statement.Accept(ctes);
                var sources=new Sources();statement.Accept(sources);
                foreach(var name in sources.Names)
                {
                    var (objectName,schema,nameDatabase)=(name.BaseIdentifier?.Value,name.SchemaIdentifier?.Value,name.DatabaseIdentifier?.Value);
                    // Temporary tables, names with a server part and names in another database are
                    // ignored.
                    if(string.IsNullOrWhiteSpace(objectName)||objectName.StartsWith("#",StringComparison.Ordinal)||name.ServerIdentifier!=null||!Same(nameDatabase??current,database))continue;
                    if(name.Identifiers.Count==1&&ctes.Names.Contains(objectName))continue;
                    // Schema is optional. With a bare name, "Orders" in two schemas gives two
                    // matches and the table is skipped.
                    var matches=catalog.Where(t=>!t.IsView&&Same(t.Name,objectName)&&(string.IsNullOrEmpty(schema)||Same(t.Schema,schema))).Take(2).ToArray();
                    // Keyed by Id, so a table referenced in several statements appears once.
                    if(matches.Length==1)tables[matches[0].Id]=matches[0];
                }
            }
        return tables.Count==0?Empty(GridTargetStatus.NoTables):new GridScriptTargets(GridTargetStatus.Available,tables.Values.OrderBy(t=>t.Schema,StringComparer.OrdinalIgnoreCase).ThenBy(t=>t.Name,StringComparer.OrdinalIgnoreCase));
    }
    static bool Same(string? left,string right)=>string.Equals(left,right,StringComparison.OrdinalIgnoreCase);
    static GridScriptTargets Empty(GridTargetStatus status)=>new(status,Array.Empty<ScriptObject>());
    sealed class CteNames:Microsoft.SqlServer.TransactSql.ScriptDom.TSqlFragmentVisitor
    {
        public readonly HashSet<string> Names=new(StringComparer.OrdinalIgnoreCase);
        public override void ExplicitVisit(Microsoft.SqlServer.TransactSql.ScriptDom.CommonTableExpression node)
        {Names.Add(node.ExpressionName.Value);base.ExplicitVisit(node);}
    }
    sealed class Sources:Microsoft.SqlServer.TransactSql.ScriptDom.TSqlFragmentVisitor
    {
        public readonly List<Microsoft.SqlServer.TransactSql.ScriptDom.SchemaObjectName> Names=new();
        public override void ExplicitVisit(Microsoft.SqlServer.TransactSql.ScriptDom.NamedTableReference node)
        {Names.Add(node.SchemaObject);base.ExplicitVisit(node);}
    }
}
/// <summary>
/// Top/Bottom and Left/Right are inclusive bounds, as GridSelection.Create reads them.
/// </summary>
public sealed class GridRange
{
    public GridRange(long top,long bottom,int left,int right){Top=top;Bottom=bottom;Left=left;Right=right;}
    public long Top{get;}public long Bottom{get;}public int Left{get;}public int Right{get;}
}
public sealed class GridSelection
{
    GridSelection(long[] rows,int[] columns,bool fullRows){Rows=Array.AsReadOnly(rows);Columns=Array.AsReadOnly(columns);FullRows=fullRows;}
    public IReadOnlyList<long> Rows{get;}public IReadOnlyList<int> Columns{get;}public bool FullRows{get;}
    /// <summary>
    /// All ranges must share one column span, where a Left of 0 counts as 1. Rows are merged and
    /// sorted. With columnCount 6 and ranges 10..12 and 11..14 over columns 0..5, the result is
    /// rows 10..14, columns 1..5, and FullRows true.
    /// </summary>
    public static GridSelection Create(IEnumerable<GridRange> ranges,long rowCount,int columnCount)
    {
        var values=ranges.ToArray();
        if(values.Length==0||values.Length>100000||columnCount<=1)throw Invalid();
        int left=Math.Max(1,values[0].Left),right=values[0].Right;var rows=new SortedSet<long>();
        foreach(var r in values)
        {
            // Each range may add at most 100000 rows, and the merged set is capped at the same
            // count inside the loop.
            if(r.Top<0||r.Bottom<r.Top||r.Bottom>=rowCount||r.Bottom-r.Top>=100000||r.Left<0||r.Right>=columnCount||Math.Max(1,r.Left)!=left||r.Right!=right||right<left)throw Invalid();
            for(long i=r.Top;i<=r.Bottom;i++){rows.Add(i);if(rows.Count>100000)throw Invalid();}
        }
        // Cell limit: 100000 rows by 20 columns is exactly 2000000 and is accepted; one more
        // column is rejected.
        if((long)rows.Count*(right-left+1)>2000000)throw new ArgumentException(UiText.Get("Grid.FewerCells"));
        return new GridSelection(rows.ToArray(),Enumerable.Range(left,right-left+1).ToArray(),left==1&&right==columnCount-1);
    }
    static ArgumentException Invalid()=>new(UiText.Get("Grid.SelectionRequired"));
}
/// <summary>
/// Byte arrays are cloned on the way in and on the way out, so changes made by callers never reach
/// the stored rows.
/// </summary>
public sealed class GridSnapshot
{
    readonly object[][] rows;
    public GridSnapshot(int resultSetIndex,IEnumerable<ScriptColumn> columns,IEnumerable<object[]> rows)
    {
        ResultSetIndex=resultSetIndex;Columns=Array.AsReadOnly(columns.ToArray());
        this.rows=rows.Select(r=>r.Select(Clone).ToArray()).ToArray();
        // Every row must have exactly one value per column; a length mismatch is rejected.
        if(this.rows.Any(r=>r.Length!=Columns.Count))throw new ArgumentException(UiText.Get("Grid.ShapeChanged"));
    }
    public int ResultSetIndex{get;}public IReadOnlyList<ScriptColumn> Columns{get;}public int RowCount=>rows.Length;
    public object? Value(int row,int column)=>Clone(rows[row][column]);
    static object? Clone(object? value)=>value is byte[] b?b.Clone():value;
    public static string TruncationNote=>UiText.Get("Grid.Truncation");
}
/// <summary>
/// Carries a DataScriptError code next to the message, so callers can tell failure kinds apart.
/// </summary>
public sealed class DataScriptException:InvalidOperationException
{
    public DataScriptException(string message,DataScriptError code=DataScriptError.UnsupportedValue):base(message){Code=code;}
    public DataScriptError Code{get;}
}
