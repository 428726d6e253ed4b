/*
 * Tests the workload reader, which pages through query rows, hides rows whose text reads system
 * views unless asked to include them, and collapses repeated query and plan pairs. The page loader
 * is passed as a delegate that takes an offset and a token.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.SsmsExtension.Insights;
using SytaFen.SsmsExtension.Metadata;
using Xunit;

namespace SytaFen.SsmsExtension.Tests
{
    public sealed class DatabaseInsightJobTests
    {
        /// <summary>
        /// Every row uses plan 1 and is neither internal nor part of a module, so rows differ only
        /// by query id and text.
        /// </summary>
        static MetadataQueryRow Row(long query, string sql) => new MetadataQueryRow(new Dictionary<string, object>
            { ["query_id"] = query, ["plan_id"] = 1L, ["sql_text"] = sql, ["module_id"] = 0L, ["is_internal"] = false, ["is_system_module"] = false });

        [Theory]
        [InlineData(false, "1")]
        [InlineData(true, "1 2")]
        public async Task WorkloadHidesManagementQueriesAndRepeatedPlans(bool includeManagement, string queries)
        {
            var page = new MetadataQueryResult(new[] { Row(1, "SELECT * FROM dbo.Orders"), Row(1, "SELECT * FROM dbo.Orders"),
                Row(2, "SELECT * FROM sys.objects") });
            var result = await PerformanceWorkloadReader.ReadAsync((offset, token) => Task.FromResult(page), includeManagement, CancellationToken.None);
            // Query 1 appears once even though two rows carry the same query and plan, and query 2
            // reads sys.objects.
            Assert.Equal(queries, string.Join(" ", result.Rows.Select(r => r.OptionalValue("query_id"))));
            // Scanned counts all three rows, including the duplicate. Hidden is 1 only when the
            // sys.objects query is filtered out, and Limited stays false.
            Assert.Equal((3, includeManagement ? 0 : 1, false), (result.Scanned, result.Hidden, result.Limited));
        }
    }
}
