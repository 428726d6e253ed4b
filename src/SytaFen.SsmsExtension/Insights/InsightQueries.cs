/*
 * Builds parameterized, read-only SELECT commands over SQL Server catalog views, Query Store views
 * and plan-cache DMVs. Each factory checks its arguments first and throws ArgumentException or
 * ArgumentOutOfRangeException before any SQL is built. Every factory ends in Select, which copies
 * the named parameters into a dictionary and calls MetadataSelectCommand.Create with a 10-second
 * timeout and the General kind. Per-object queries pass through ObjectSelect first, which rejects
 * non-positive ids. Row caps sit one row past a round count (201, 2001, 1025, 2049), so a result
 * of that size shows the list went past it.
 */
using System;
using System.Collections.Generic;
using SytaFen.SsmsExtension.Metadata;
namespace SytaFen.SsmsExtension.Insights {
 internal static class InsightQueries {
  /// <summary>
  /// The trimmed term needs at least 2 characters, but the 200 limit is checked on the untrimmed
  /// text. The Latin1 CI collation on both sides makes the match case-insensitive, and CHARINDEX
  /// finds only the first hit in each module. line_number counts the LF characters before the hit:
  /// with two of them it gives 1 + 2 = 3. The excerpt starts 80 characters before the hit, or at 1
  /// when the hit is near the start, and runs 400 characters.
  /// </summary>
  internal static MetadataSelectCommand Search(string term){if(String.IsNullOrWhiteSpace(term)||term.Trim().Length<2||term.Length>200)throw new ArgumentException("Invalid search length.");return Select(@"SELECT TOP (201) o.object_id AS id, s.name AS schema_name, o.name AS object_name, o.type_desc AS kind,
                1 + LEN(LEFT(m.definition, p.pos - 1)) - LEN(REPLACE(LEFT(m.definition, p.pos - 1), CHAR(10), '')) AS line_number,
                SUBSTRING(m.definition, CASE WHEN p.pos > 80 THEN p.pos - 80 ELSE 1 END, 400) AS excerpt
                FROM sys.sql_modules AS m JOIN sys.objects AS o ON o.object_id = m.object_id
                JOIN sys.schemas AS s ON s.schema_id = o.schema_id
                CROSS APPLY (SELECT CHARINDEX(@term COLLATE Latin1_General_100_CI_AS, m.definition COLLATE Latin1_General_100_CI_AS) AS pos) AS p
                WHERE o.is_ms_shipped = 0 AND p.pos > 0 ORDER BY s.name, o.name, o.object_id",("@term",term.Trim()));}
  /// <summary>
  /// Only user tables ('U') and views ('V') are listed; Microsoft-shipped objects are left out.
  /// </summary>
  internal static MetadataSelectCommand Objects()=>Select(@"SELECT TOP (2001) o.object_id AS id, s.name AS schema_name,
            o.name AS object_name, o.type_desc AS kind FROM sys.objects AS o JOIN sys.schemas AS s ON s.schema_id = o.schema_id
            WHERE o.type IN ('U', 'V') AND o.is_ms_shipped = 0 ORDER BY s.name, o.name, o.object_id");
  /// <summary>
  /// The definition is cut at 1048576 characters, which is 2097152 bytes of nvarchar. The flag is
  /// therefore 1 exactly when the stored byte length is more than the cut keeps.
  /// </summary>
  internal static MetadataSelectCommand Definition(int id)=>ObjectSelect(@"SELECT TOP (1) LEFT(definition, 1048576) AS definition,
            CASE WHEN DATALENGTH(definition) > 2097152 THEN 1 ELSE 0 END AS truncated FROM sys.sql_modules WHERE object_id = @id",id);
  /// <summary>
  /// The default, computed-expression and description joins are LEFT joins, so a column without one
  /// still appears, with NULL in that field. Each is capped at 4000 characters. The description
  /// comes only from the MS_Description property at class 1 with the matching column as minor_id.
  /// </summary>
  internal static MetadataSelectCommand Columns(int id)=>ObjectSelect(@"SELECT TOP (1025) c.column_id AS ordinal, c.name AS column_name,
            t.name AS type_name, c.max_length AS bytes, c.precision AS precision_value, c.scale AS scale_value,
            c.is_nullable AS nullable, c.is_identity AS identity_value, c.is_computed AS computed,
            LEFT(d.definition, 4000) AS default_value, LEFT(cc.definition, 4000) AS expression,
            CONVERT(nvarchar(4000), ep.value) AS description
            FROM sys.columns AS c JOIN sys.types AS t ON t.user_type_id = c.user_type_id
            LEFT JOIN sys.default_constraints AS d ON d.object_id = c.default_object_id
            LEFT JOIN sys.computed_columns AS cc ON cc.object_id = c.object_id AND cc.column_id = c.column_id
            LEFT JOIN sys.extended_properties AS ep ON ep.class = 1 AND ep.major_id = c.object_id AND ep.minor_id = c.column_id AND ep.name = 'MS_Description'
            WHERE c.object_id = @id ORDER BY c.column_id",id);
  /// <summary>
  /// The filter index_id &gt; 0 drops the heap entry. There is one row per index column, grouped by
  /// index and kept in the index's column order, so callers rebuild each index from consecutive
  /// rows.
  /// </summary>
  internal static MetadataSelectCommand Indexes(int id)=>ObjectSelect(@"SELECT TOP (2049) i.name AS index_name, i.type_desc AS kind,
            i.is_primary_key AS primary_key, i.is_unique AS unique_value, i.is_disabled AS disabled,
            c.name AS column_name, ic.key_ordinal AS key_ordinal, ic.is_included_column AS included,
            ic.is_descending_key AS descending_value, LEFT(i.filter_definition, 4000) AS filter_value
            FROM sys.indexes AS i JOIN sys.index_columns AS ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
            JOIN sys.columns AS c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
            WHERE i.object_id = @id AND i.index_id > 0 ORDER BY i.index_id, ic.index_column_id",id);
  /// <summary>
  /// Matches keys where the object is either the referencing or the referenced side, so both
  /// incoming and outgoing keys come back. There is one row per column pair, and names are
  /// QUOTENAME'd as [schema].[object].
  /// </summary>
  internal static MetadataSelectCommand Relationships(int id)=>ObjectSelect(@"SELECT TOP (2049) fk.name AS constraint_name,
            fk.parent_object_id AS source_id, QUOTENAME(OBJECT_SCHEMA_NAME(fk.parent_object_id)) + '.' + QUOTENAME(OBJECT_NAME(fk.parent_object_id)) AS source_name,
            pc.name AS source_column, fk.referenced_object_id AS target_id,
            QUOTENAME(OBJECT_SCHEMA_NAME(fk.referenced_object_id)) + '.' + QUOTENAME(OBJECT_NAME(fk.referenced_object_id)) AS target_name,
            rc.name AS target_column, fkc.constraint_column_id AS ordinal, fk.is_disabled AS disabled, fk.is_not_trusted AS untrusted
            FROM sys.foreign_keys AS fk JOIN sys.foreign_key_columns AS fkc ON fkc.constraint_object_id = fk.object_id
            JOIN sys.columns AS pc ON pc.object_id = fk.parent_object_id AND pc.column_id = fkc.parent_column_id
            JOIN sys.columns AS rc ON rc.object_id = fk.referenced_object_id AND rc.column_id = fkc.referenced_column_id
            WHERE fk.parent_object_id = @id OR fk.referenced_object_id = @id ORDER BY fk.object_id, fkc.constraint_column_id",id);
  /// <summary>
  /// Lists check, default, primary-key and unique constraints owned by the object, ordered by type
  /// code and then name.
  /// </summary>
  internal static MetadataSelectCommand Constraints(int id)=>ObjectSelect(@"SELECT TOP (1025) name AS constraint_name, type_desc AS kind,
            LEFT(OBJECT_DEFINITION(object_id), 4000) AS definition FROM sys.objects
            WHERE parent_object_id = @id AND type IN ('C', 'D', 'PK', 'UQ') ORDER BY type, name",id);
  internal static MetadataSelectCommand QueryStoreState()=>Select(@"SELECT actual_state_desc AS state FROM sys.database_query_store_options");
  /// <summary>
  /// The window must be non-empty and at most 14 days long. Offset and sort are validated before
  /// any SQL is built.
  /// </summary>
  internal static MetadataSelectCommand Workload(DateTimeOffset start,DateTimeOffset end,int sort,int offset=0,bool includeManagement=false){ if(end<=start||end-start>TimeSpan.FromDays(14))throw new ArgumentException("Invalid workload interval.");ValidateOffset(offset);string order=Sort(sort);
   // Query Store keeps per-execution averages in microseconds. Multiplying by count_executions and
   // summing gives totals, then /1000 gives ms: 10 runs at 2000 µs average sum to 20 ms.
   // execution_type = 0 keeps regular executions only. Only intervals lying wholly inside [start,
   // end] count. @include = 1 skips the internal and MS-shipped filter. Ties on the sort column
   // break on query_id and plan_id, so pages stay stable across offsets.
   return Select(@"SELECT q.query_id AS query_id, p.plan_id AS plan_id,
                q.object_id AS module_id, q.is_internal_query AS is_internal,
                CONVERT(bit, COALESCE(CONVERT(int, OBJECTPROPERTYEX(q.object_id, 'IsMSShipped')), 0)) AS is_system_module,
                SUM(CONVERT(bigint, rs.count_executions)) AS executions,
                SUM(CONVERT(float, rs.count_executions) * rs.avg_cpu_time) / 1000.0 AS cpu_ms,
                SUM(CONVERT(float, rs.count_executions) * rs.avg_duration) / 1000.0 AS duration_ms,
                MAX(rs.max_duration) / 1000.0 AS max_ms,
                SUM(CONVERT(float, rs.count_executions) * rs.avg_logical_io_reads) AS reads,
                LEFT(qt.query_sql_text, 65536) AS sql_text
                FROM sys.query_store_runtime_stats AS rs
                JOIN sys.query_store_runtime_stats_interval AS ri ON ri.runtime_stats_interval_id = rs.runtime_stats_interval_id
                JOIN sys.query_store_plan AS p ON p.plan_id = rs.plan_id
                JOIN sys.query_store_query AS q ON q.query_id = p.query_id
                JOIN sys.query_store_query_text AS qt ON qt.query_text_id = q.query_text_id
                WHERE rs.execution_type = 0 AND ri.start_time >= @start AND ri.end_time <= @end
                AND (@include = 1 OR (q.is_internal_query = 0 AND COALESCE(CONVERT(int, OBJECTPROPERTYEX(q.object_id, 'IsMSShipped')), 0) = 0))
                GROUP BY q.query_id, p.plan_id, q.object_id, q.is_internal_query, qt.query_sql_text ORDER BY "+order+@" DESC, q.query_id, p.plan_id
                OFFSET @offset ROWS FETCH NEXT 201 ROWS ONLY",("@start",start),("@end",end),("@offset",offset),("@include",includeManagement));}
  /// <summary>
  /// Uses the same per-plan totals as Workload, but for one query over a second window and with no
  /// paging, ordered by plan.
  /// </summary>
  internal static MetadataSelectCommand Previous(long queryId,DateTimeOffset start,DateTimeOffset end){ if(queryId<=0||end<=start||end-start>TimeSpan.FromDays(14))throw new ArgumentException("Invalid comparison.");
   return Select(@"SELECT TOP (201) q.query_id AS query_id, p.plan_id AS plan_id, SUM(CONVERT(bigint, rs.count_executions)) AS executions,
                SUM(CONVERT(float, rs.count_executions) * rs.avg_cpu_time) / 1000.0 AS cpu_ms,
                SUM(CONVERT(float, rs.count_executions) * rs.avg_duration) / 1000.0 AS duration_ms,
                SUM(CONVERT(float, rs.count_executions) * rs.avg_logical_io_reads) AS reads
                FROM sys.query_store_runtime_stats AS rs
                JOIN sys.query_store_runtime_stats_interval AS ri ON ri.runtime_stats_interval_id = rs.runtime_stats_interval_id
                JOIN sys.query_store_plan AS p ON p.plan_id = rs.plan_id JOIN sys.query_store_query AS q ON q.query_id = p.query_id
                WHERE q.query_id = @id AND rs.execution_type = 0 AND ri.start_time >= @start AND ri.end_time <= @end
                GROUP BY q.query_id, p.plan_id ORDER BY p.plan_id",("@id",queryId),("@start",start),("@end",end));}
  /// <summary>
  /// The plan XML is returned only up to 8388608 bytes. Beyond that plan_xml is NULL and too_large
  /// is 1, so a caller can tell an oversized plan from an empty row.
  /// </summary>
  internal static MetadataSelectCommand StoredPlan(long id){if(id<=0)throw new ArgumentOutOfRangeException("id");return Select(@"SELECT TOP (1) CASE WHEN DATALENGTH(query_plan) <= 8388608 THEN query_plan ELSE NULL END AS plan_xml,
                CASE WHEN DATALENGTH(query_plan) > 8388608 THEN 1 ELSE 0 END AS too_large FROM sys.query_store_plan WHERE plan_id = @id",("@id",id));}
  /// <summary>
  /// Totals here cover the time since the plan entered the cache (since_time), not a chosen window.
  /// Only the current database is included. Statement offsets are byte positions in nvarchar text,
  /// so /2 + 1 turns them into a 1-based character index: offsets 100 to 199 give start 51 and
  /// length (199 - 100) / 2 + 1 = 50. An end of -1 means to the end of the batch. The 64-byte plan
  /// handle, in style 1, becomes '0x' plus 128 hex digits, which is 130 characters.
  /// </summary>
  internal static MetadataSelectCommand CachedWorkload(int sort,int offset=0,bool includeManagement=false){ValidateOffset(offset);return Select(@"SELECT
            COALESCE(st.objectid, 0) AS module_id, CONVERT(bit, 0) AS is_internal,
            CONVERT(bit, COALESCE(CONVERT(int, OBJECTPROPERTYEX(st.objectid, 'IsMSShipped')), 0)) AS is_system_module,
            CONVERT(varchar(130), qs.plan_handle, 1) AS handle, qs.statement_start_offset AS start_offset,
            qs.statement_end_offset AS end_offset, qs.execution_count AS executions,
            qs.total_worker_time / 1000.0 AS cpu_ms, qs.total_elapsed_time / 1000.0 AS duration_ms,
            qs.max_elapsed_time / 1000.0 AS max_ms, CONVERT(float, qs.total_logical_reads) AS reads,
            qs.creation_time AS since_time,
            LEFT(SUBSTRING(st.text, qs.statement_start_offset / 2 + 1,
                (CASE WHEN qs.statement_end_offset = -1 THEN DATALENGTH(st.text) ELSE qs.statement_end_offset END - qs.statement_start_offset) / 2 + 1), 65536) AS sql_text
            FROM sys.dm_exec_query_stats AS qs CROSS APPLY sys.dm_exec_sql_text(qs.sql_handle) AS st
            WHERE st.dbid = DB_ID()
            AND (@include = 1 OR COALESCE(CONVERT(int, OBJECTPROPERTYEX(st.objectid, 'IsMSShipped')), 0) = 0)
            ORDER BY "+Sort(sort)+@" DESC, qs.plan_handle, qs.statement_start_offset, qs.statement_end_offset
            OFFSET @offset ROWS FETCH NEXT 201 ROWS ONLY",("@offset",offset),("@include",includeManagement));}
  /// <summary>
  /// Allows only 0, 200, 400, 600 and 800, so paging reaches at most five pages of 200 rows.
  /// </summary>
  private static void ValidateOffset(int offset){if(offset<0||offset>800||offset%200!=0)throw new ArgumentOutOfRangeException("offset");}
  /// <summary>
  /// The handle must be exactly '0x' plus 128 hex digits, the form CachedWorkload returns. end is
  /// -1 for end of batch, otherwise it must be at least start. The EXISTS check returns a row only
  /// when the plan's dbid attribute equals the current database, so a handle from another database
  /// yields no rows.
  /// </summary>
  internal static MetadataSelectCommand CachedPlan(string handle,int start,int end){if(handle==null||!System.Text.RegularExpressions.Regex.IsMatch(handle,@"\A0x[0-9A-Fa-f]{128}\z")||start<0||end<-1||(end!=-1&&end<start))throw new ArgumentException("Invalid cached plan identity.");return Select(@"SELECT TOP (1) CASE WHEN DATALENGTH(p.query_plan) <= 8388608 THEN p.query_plan ELSE NULL END AS plan_xml,
                CASE WHEN DATALENGTH(p.query_plan) > 8388608 THEN 1 ELSE 0 END AS too_large
                FROM sys.dm_exec_text_query_plan(CONVERT(varbinary(64), @handle, 1), @start, @end) AS p
                WHERE EXISTS (SELECT 1 FROM sys.dm_exec_plan_attributes(CONVERT(varbinary(64), @handle, 1)) AS a
                    WHERE a.attribute = 'dbid' AND CONVERT(int, a.value) = DB_ID())",("@handle",handle),("@start",start),("@end",end));}
  /// <summary>
  /// This whitelist is the only text joined into SQL. It returns one of the four column aliases
  /// shared by Workload and CachedWorkload, and any other value throws.
  /// </summary>
  private static string Sort(int sort){switch(sort){case 0: return "cpu_ms";case 1: return "duration_ms";case 2: return "reads";case 3: return "executions";default:throw new ArgumentOutOfRangeException("sort");}}
  private static MetadataSelectCommand ObjectSelect(string sql,int id){if(id<=0)throw new ArgumentOutOfRangeException("id");return Select(sql,("@id",id));}
  /// <summary>
  /// Dictionary.Add throws on a repeated parameter name. Values are boxed as object, and the
  /// timeout and kind are fixed for every command.
  /// </summary>
  private static MetadataSelectCommand Select(string sql,params (string Name,object Value)[] parameters){var p=new Dictionary<string,object?>();foreach((string Name,object? Value)item in parameters)p.Add(item.Name,item.Value);return MetadataSelectCommand.Create(sql,TimeSpan.FromSeconds(10),p,MetadataQueryKind.General);}
 }
}
