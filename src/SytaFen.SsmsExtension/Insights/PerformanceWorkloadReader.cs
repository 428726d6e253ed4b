/*
 * Collects up to 200 workload rows from a caller-supplied page function. It requests offsets 0
 * through 800 in steps of 200, within a 15-second limit linked to the caller's token. For each
 * page, the management-query flags are computed on the thread pool. The rows are then walked in
 * order, skipping duplicate keys, counting and hiding flagged rows, and keeping the rest. The
 * result records how many rows were examined and hidden, and whether rows were left unread.
 */
using SytaFen.Core.Insights;
using SytaFen.SsmsExtension.Metadata;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SytaFen.SsmsExtension.Insights
{
    internal sealed class PerformanceWorkloadResult
    {
        /// <summary>
        /// Scanned counts every examined row, including duplicates. Hidden counts only management
        /// rows whose key had not been seen before.
        /// </summary>
        internal IReadOnlyList<MetadataQueryRow> Rows;
        internal int Scanned;
        internal int Hidden;
        internal bool Limited;
    }

    internal static class PerformanceWorkloadReader
    {
        internal static async Task<PerformanceWorkloadResult> ReadAsync(Func<int, CancellationToken, Task<MetadataQueryResult>> page, bool includeManagement, CancellationToken token, bool cached = false)
        {
            var accepted = new List<MetadataQueryRow>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var result = new PerformanceWorkloadResult();
            using(var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The timeout cancels the linked token, so it surfaces as
                // OperationCanceledException just like caller cancellation.
                deadline.CancelAfter(TimeSpan.FromSeconds(15));
                for(int offset = 0; offset < 1000; offset += 200)
                {
                    deadline.Token.ThrowIfCancellationRequested();
                    var values = await page(offset, deadline.Token).ConfigureAwait(false);
                    // Only the first 200 rows of a page are examined, even when the page returns
                    // more.
                    var rows = values.Rows.Take(200).ToArray();
                    bool[] management = await Task.Run(() => rows.Select(row =>
                    {
                        deadline.Token.ThrowIfCancellationRequested();
                        // When includeManagement is true, every flag is false and the classifier
                        // is never called.
                        return !includeManagement && WorkloadQueryClassifier.IsManagementQuery(row.OptionalString("sql_text"),
                            Convert.ToBoolean(row.OptionalValue("is_internal"), CultureInfo.InvariantCulture),
                            Convert.ToBoolean(row.OptionalValue("is_system_module"), CultureInfo.InvariantCulture),
                            Convert.ToInt64(row.OptionalValue("module_id"), CultureInfo.InvariantCulture));
                    }).ToArray(), deadline.Token).ConfigureAwait(false);
                    for(int index = 0; index < rows.Length; index++)
                    {
                        result.Scanned++;
                        var row = rows[index];
                        // In cached mode the key is handle plus statement start and end offsets;
                        // otherwise it is query_id:plan_id. Duplicates are skipped before the
                        // management check, so a repeated management row adds to Hidden only once.
                        string key = cached ? row.RequiredString("handle") + ":" + row.RequiredInt32("start_offset") + ":" + row.RequiredInt32("end_offset") : Convert.ToString(row.OptionalValue("query_id"), CultureInfo.InvariantCulture) + ":" + row.OptionalValue("plan_id");
                        if(!seen.Add(key))
                            continue;
                        if(management[index]) { result.Hidden++; continue; }
                        accepted.Add(row);
                        // Limited is set when the 200th accepted row was not the last row the page
                        // returned. For example, reaching 200 at index 150 of a 200-row page gives
                        // 151 < 200, so Limited is true.
                        if(accepted.Count == 200) { result.Limited = index + 1 < values.Rows.Count; break; }
                    }
                    deadline.Token.ThrowIfCancellationRequested();
                    // The scan moves on only when a page returned more than 200 rows. A page with
                    // 200 or fewer rows, or reaching 200 accepted rows, ends it.
                    if(accepted.Count == 200 || values.Rows.Count <= 200) break;
                    // After the page at offset 800, the loop ends while that page still had unread
                    // rows, so Limited is set.
                    if(offset == 800) result.Limited = true;
                }
                deadline.Token.ThrowIfCancellationRequested();
            }
            result.Rows = accepted.AsReadOnly(); return result;
        }
    }
}
