/*
 * Test drives a manual refresh from MetadataRefreshRouter through SsmsMetadataRefreshController,
 * the acquisition service, the provider, the session adapter and the broker, down to FakeSession.
 * FakeSession answers each catalog SELECT by looking for marker text in RowsFor.
 * CapturingScheduler holds the refresh work instead of running it, so the test awaits that work
 * explicitly before reading MetadataSnapshotStore. The same acquisition service feeds
 * SsmsProcedureSignatureSource, and the warmed signature is then checked by generating an EXEC
 * scaffold from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Completion;
using SytaFen.Core.Context;
using SytaFen.Core.Metadata;
using SytaFen.Core.Procedures;
using SytaFen.SsmsExtension.Metadata;
using Xunit;

namespace SytaFen.SsmsExtension.Tests
{
    /// <summary>Jobs 2 and 8: manual refresh through the SSMS provider (catalog rows from a fake session) to a published snapshot and warm EXEC signatures.</summary>
    public sealed class MetadataRefreshJobTests
    {
        private const string Definition = "CREATE PROCEDURE dbo.GetOrders @CustomerId int = 7, @Total money OUTPUT AS SELECT 1";

        [Fact]
        public async Task ManualRefreshPublishesMappedCatalogAndWarmsProcedureSignatures()
        {
            var request = Request();
            var acquisition = new MetadataAcquisitionService(new SsmsMetadataProvider(
                new SsmsMetadataSessionAdapter(new SsmsMetadataSessionBroker(new FakeSessionSource()))));
            var signatures = new SsmsProcedureSignatureSource(acquisition);
            var store = new MetadataSnapshotStore();
            var scheduler = new CapturingScheduler();
            var controller = new SsmsMetadataRefreshController(acquisition, store, scheduler: scheduler, signaturePreloader: signatures);

            Assert.True(new MetadataRefreshRouter(controller, new FixedContext(request)).RefreshActiveContext());
            // The router has returned true, so Schedule has captured the work; the null-forgiving
            // operator relies on that.
            await scheduler.Work!();

            // If the lookup fails, the extension's latest logged error becomes the assertion
            // message.
            Assert.True(store.TryGet(request.ContextStamp, out var snapshot), ExtensionLog.LatestError);
            Assert.Equal(MetadataLoadState.Available, snapshot.State);
            // Objects keep catalog row order. Type U maps to Table, P maps to StoredProcedure, and
            // PC maps to StoredProcedure with IsClr true.
            Assert.Equal(
                new[] { "dbo.Orders:Table:False", "dbo.GetOrders:StoredProcedure:False", "dbo.ClrProc:StoredProcedure:True" },
                snapshot.Objects.Select(o => snapshot.Schemas.Single(s => s.Id == o.SchemaId).Name + "." + o.Name + ":" + o.Kind + ":" + o.IsClr));

            // Object 20 is GetOrders, whose parameter rows RowsFor returns.
            Assert.True(signatures.TryGetSignature(snapshot, 20, out var signature));
            const string text = "EXEC GetOr";
            Assert.True(new ProcedureScaffoldGenerator().TryCreateEdit(text, text.Length, 5, 5, signature, ProcedureParameterMode.All, out CompletionEdit edit));
            // Because @Total is OUTPUT it is declared first and passed back as "@Total = @Total
            // OUTPUT". @CustomerId takes its default of 7 from the definition.
            Assert.Equal(
                "DECLARE @Total money;\r\n\r\nEXEC dbo.GetOrders\r\n    @CustomerId = 7,\r\n    @Total = @Total OUTPUT;",
                edit.InsertText);
            // The edit replaces the whole typed text, from offset 0 over all 10 characters.
            Assert.Equal(0, edit.Start);
            Assert.Equal(text.Length, edit.Length);
        }

        /// <summary>
        /// The stamp comes from EditorContextRegistry.Refresh, so the snapshot is published under
        /// the stamp the test later looks up.
        /// </summary>
        private static MetadataConnectionRequest Request()
        {
            var connection = ConnectionContextInfo.FromHostValues("srv", "Sales", "reader");
            return new MetadataConnectionRequest(new EditorContextRegistry().Refresh("tab-1", 1, 0, connection).Stamp, connection);
        }

        /// <summary>
        /// Turns a flat list of alternating names and values into one row. Row("schema_id", 1,
        /// "name", "dbo") gives two columns. Integer division means an odd trailing name is
        /// dropped.
        /// </summary>
        private static MetadataQueryRow Row(params object[] pairs) =>
            new MetadataQueryRow(Enumerable.Range(0, pairs.Length / 2)
                .Select(i => new KeyValuePair<string, object>((string)pairs[2 * i], pairs[2 * i + 1])));

        /// <summary>
        /// One row per parameter, repeating the object's id, type and definition. The second row
        /// carries a null definition, so only the first row supplies the procedure text.
        /// </summary>
        private static MetadataQueryRow ParameterRow(int objectId, string type, string definition, int id, string name, string typeName, int length, bool output) =>
            Row("object_id", objectId, "object_type", type, "definition", definition, "has_parameter", true,
                "parameter_id", id, "parameter_name", name, "type_name", typeName, "max_length", length, "precision", (byte)0, "scale", (byte)0,
                "is_output", output, "is_table_type", false, "user_type_schema", null, "user_type_name", null,
                "has_default_value", false, "default_value", null);

        /// <summary>
        /// Picks rows by substring of the command text, checking the OBJECT_DEFINITION query first.
        /// Any query that matches none of the markers gets an empty result.
        /// </summary>
        private static IEnumerable<MetadataQueryRow> RowsFor(string sql)
        {
            if (sql.Contains("OBJECT_DEFINITION"))
            {
                return new[]
                {
                    ParameterRow(20, "P", Definition, 1, "@CustomerId", "int", 4, false),
                    ParameterRow(20, "P", null, 2, "@Total", "money", 8, true),
                };
            }

            if (sql.Contains("FROM sys.schemas"))
            {
                return new[] { Row("schema_id", 1, "name", "dbo") };
            }

            return sql.Contains("FROM sys.objects WHERE")
                ? new[]
                {
                    Row("object_id", 10, "schema_id", 1, "name", "Orders", "type", "U", "is_ms_shipped", false),
                    Row("object_id", 20, "schema_id", 1, "name", "GetOrders", "type", "P", "is_ms_shipped", false),
                    Row("object_id", 30, "schema_id", 1, "name", "ClrProc", "type", "PC", "is_ms_shipped", false),
                }
                : Array.Empty<MetadataQueryRow>();
        }

        private sealed class FakeSessionSource : ISsmsHostManagedSessionSource
        {
            public Task<ISsmsMetadataSession> OpenHostManagedSessionAsync(MetadataConnectionRequest request, CancellationToken cancellationToken) =>
                Task.FromResult<ISsmsMetadataSession>(new FakeSession(request));
        }

        private sealed class FakeSession : ISsmsMetadataSession, ISsmsMetadataQuerySession
        {
            internal FakeSession(MetadataConnectionRequest request) => Request = request;

            public MetadataConnectionRequest Request { get; }

            /// <summary>
            /// This resolves to "reader", the user given in Request's connection.
            /// </summary>
            public string EffectiveIdentity => Request.Connection.EffectiveIdentity;

            public Task<MetadataQueryResult> ExecuteSelectAsync(MetadataSelectCommand command, CancellationToken cancellationToken) =>
                Task.FromResult(new MetadataQueryResult(RowsFor(command.CommandText)));

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// Keeps only the most recently scheduled work, unrun, until the test invokes it.
        /// </summary>
        private sealed class CapturingScheduler : IMetadataRefreshScheduler
        {
            internal Func<Task>? Work { get; private set; }

            public void Schedule(Func<Task> work) => Work = work;
        }

        /// <summary>
        /// Always reports an active request, namely the one built in the test.
        /// </summary>
        private sealed class FixedContext : IActiveMetadataRefreshContext
        {
            private readonly MetadataConnectionRequest request;

            internal FixedContext(MetadataConnectionRequest request) => this.request = request;

            public bool TryGetRequest(out MetadataConnectionRequest value)
            {
                value = request;
                return true;
            }
        }
    }
}
