/*
 * Resolves the object under the caret from a parsed reference map and the shared Ctrl+Click
 * catalog. It then fetches that object's references through MetadataAcquisitionService, backed by
 * a stub provider. It also checks which names the reference parser reports as catalog objects.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Context;
using SytaFen.Core.Metadata;
using SytaFen.Core.Navigation;
using Xunit;

namespace SytaFen.Core.Tests
{
    public sealed class FindReferencesJobTests
    {
        // Caret just after "Customers" (on the following space) still finds the table, and its
        // catalog references come back once each, sorted by schema and name.
        [Fact]
        public async Task CaretAfterNameFindsTargetAndItsReferences()
        {
            const string sql = "SELECT * FROM dbo.Customers WHERE 1 = 1";
            // Version 3 is used for both the stamp and the parse, so the map matches the document
            // version.
            var stamp = new EditorContextStamp("tab", 3, 0, 1, 1);
            var map = new SqlObjectReferenceParser().Parse(sql, 3, CancellationToken.None);

            // The caret index is the end of "Customers", which is the following space, and the
            // text length is passed as the bound.
            var resolution = new FindReferencesTargetResolver().ResolveAtCaret(
                sql.IndexOf("Customers") + "Customers".Length, sql.Length, map, CtrlClickDefinitionJobTests.Snapshot(stamp), stamp);
            Assert.Equal(10, resolution.Target.ObjectId);

            // The stub answers only reference lookups. AcquireAsync and GetDefinitionAsync return
            // null tasks, so awaiting either of them would throw.
            var service = new MetadataAcquisitionService(new ReferenceProvider());
            var request = new MetadataConnectionRequest(stamp, ConnectionContextInfo.FromHostValues("srv", "Sales", "user"));
            var references = await service.GetObjectReferencesAsync(request, resolution.Target.ObjectId, CancellationToken.None);

            // The stub returned hr.Report twice and before dbo.GetCustomers.
            Assert.Equal(new[] { "dbo.GetCustomers", "hr.Report" }, references.Select(item => item.DisplayName));
        }

        // What the command finds in a script: CTE names, temp tables and variables are no catalog objects.
        [Theory]
        [InlineData("WITH x AS (SELECT 1 AS a) SELECT * FROM x JOIN #t ON 1 = 1 JOIN dbo.Orders o ON 1 = 1", "TableOrView:dbo.Orders")]
        [InlineData("EXEC @p; EXEC dbo.P; SELECT NEXT VALUE FOR dbo.S, dbo.F(1) FROM dbo.T(2) t",
            "StoredProcedure:dbo.P|Sequence:dbo.S|ScalarFunction:dbo.F|TableValuedFunction:dbo.T")]
        public void ParserFindsCatalogReferencesOnly(string sql, string expected)
        {
            // The reference map is built from this text alone.
            var map = new SqlObjectReferenceParser().Parse(sql, 0, CancellationToken.None);

            // Each reference prints as Kind:Schema.Name. In the second case, EXEC @p is dropped,
            // NEXT VALUE FOR yields a Sequence, dbo.F(1) in the select list is scalar, and
            // dbo.T(2) in FROM is table-valued.
            Assert.Equal(expected, string.Join("|", map.References.Select(item => item.Kind + ":" + item.SchemaName + "." + item.ObjectName)));
        }

        private sealed class ReferenceProvider : IMetadataProvider, IMetadataObjectReferenceProvider
        {
            public Task<MetadataSnapshot> AcquireAsync(MetadataConnectionRequest request, CancellationToken cancellationToken) => null;
            public Task<MetadataDefinitionResult> GetDefinitionAsync(MetadataConnectionRequest request, int objectId, CancellationToken cancellationToken) => null;

            public Task<IReadOnlyList<MetadataObjectReference>> GetObjectReferencesAsync(MetadataConnectionRequest request, int objectId, CancellationToken cancellationToken) =>
                Task.FromResult<IReadOnlyList<MetadataObjectReference>>(new[]
                {
                    new MetadataObjectReference(50, 2, "hr", "Report", MetadataObjectKind.View, "V"),
                    new MetadataObjectReference(20, 1, "dbo", "GetCustomers", MetadataObjectKind.StoredProcedure, "P"),
                    new MetadataObjectReference(50, 2, "hr", "Report", MetadataObjectKind.View, "V")
                });
        }
    }
}
