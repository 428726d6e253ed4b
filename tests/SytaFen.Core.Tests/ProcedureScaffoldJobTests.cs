/*
 * Tests procedure signatures end to end. The extractor combines a catalog snapshot, object details
 * and an optional definition into a signature, the store publishes and serves it, and the
 * generator turns an EXEC statement at the caret into a full call with named arguments. Object 20,
 * dbo.GetOrders, is the only procedure. Its catalog details give the parameter types and the
 * output flag, while only the definition text yields the @Status default.
 */
using System;
using SytaFen.Core.Completion;
using SytaFen.Core.Context;
using SytaFen.Core.Metadata;
using SytaFen.Core.Procedures;
using Xunit;

namespace SytaFen.Core.Tests
{
    /// <summary>Job 8: signatures extracted from catalog details and definition, served by the store, scaffolded as EXEC.</summary>
    public sealed class ProcedureScaffoldJobTests
    {
        private const string Source = "CREATE PROCEDURE dbo.GetOrders @CustomerId int, @Name nvarchar(50) OUTPUT, @Status varchar(10) = 'open' AS SELECT 1";
        /// <summary>
        /// One stamp shared by every snapshot built in this file.
        /// </summary>
        private static readonly EditorContextStamp Stamp = new EditorContextRegistry()
            .Refresh("tab-1", 1, 0, ConnectionContextInfo.FromHostValues("srv", "Sales", "reader")).Stamp;

        [Theory]
        [InlineData(true, "'open'")]
        [InlineData(false, "''")]
        public void ExecScaffoldDeclaresOutputsAndUsesOnlyProvenDefaults(bool definitionReadable, string statusValue)
        {
            var snapshot = Snapshot();
            // An unreadable definition must not block extraction. It only removes the proven
            // default, so @Status falls back to an empty string literal.
            var definition = definitionReadable
                ? MetadataDefinitionResult.Available(20, Source)
                : MetadataDefinitionResult.Unavailable(20, MetadataFailureKind.PermissionDenied);
            var store = new ProcedureSignatureStore();
            store.Publish(new ProcedureSignatureExtractor().Extract(snapshot, 20, Details(), definition));
            Assert.True(store.TryGet(snapshot, 20, out var signature));

            const string text = "SELECT 1;\nEXEC dbo.GetOr";
            // The token starts at text.Length - 5 with length 5, which covers the partial name
            // GetOr, and the caret sits at the end of the text.
            Assert.True(new ProcedureScaffoldGenerator().TryCreateEdit(text, text.Length, text.Length - 5, 5, signature, ProcedureParameterMode.All, out var edit));

            // 10 is just past "SELECT 1;\n", so the edit replaces the whole EXEC statement rather
            // than only the token.
            Assert.Equal(10, edit.Start);
            Assert.Equal(text.Length - 10, edit.Length);
            // @Name is declared above the EXEC and passed as @Name OUTPUT, the int input gets 0,
            // and lines are joined with CRLF.
            Assert.Equal(
                "DECLARE @Name nvarchar(50);\r\n\r\nEXEC dbo.GetOrders\r\n    @CustomerId = 0,\r\n    @Name = @Name OUTPUT,\r\n    @Status = " + statusValue + ";",
                edit.InsertText);
            Assert.Equal(2, edit.Placeholders.Count);
        }

        [Theory]
        [InlineData("SELECT GetOr", 7, -1)]
        [InlineData("EXEC GetOr x", 5, -1)]
        [InlineData("EXECUTE GetOr ;", 8, 15)]
        public void ScaffoldReplacesOnlyAWholeExecStatementEndingAtTheCaret(string text, int tokenStart, int expectedLength)
        {
            var signature = new ProcedureSignatureExtractor().Extract(Snapshot(), 20, Details(), MetadataDefinitionResult.Available(20, Source));

            // The caret is tokenStart + 5, the end of the token. The first row fails because the
            // statement is not an EXEC, and the second because a word follows the caret. In the
            // third only a space and a semicolon follow, and the edit covers all 15 characters.
            bool created = new ProcedureScaffoldGenerator().TryCreateEdit(text, tokenStart + 5, tokenStart, 5, signature, ProcedureParameterMode.All, out var edit);

            Assert.Equal(expectedLength >= 0, created);
            // A failed creation leaves edit null, which the test maps to -1.
            Assert.Equal(expectedLength, edit?.Length ?? -1);
        }

        [Fact]
        public void StaleOrUnknownSignaturesAreNotScaffolded()
        {
            var store = new ProcedureSignatureStore();
            var extractor = new ProcedureSignatureExtractor();
            store.Publish(extractor.Extract(Snapshot(), 20, Details(), MetadataDefinitionResult.Available(20, Source)));

            // A second Snapshot() built from the same arguments still fails with
            // SnapshotVersionMismatch, so a signature serves only the snapshot it was extracted
            // from.
            Assert.False(store.TryGet(Snapshot(), 20, out _, out var lookup));
            Assert.Equal(ProcedureSignatureLookupState.SnapshotVersionMismatch, lookup.State);

            // Unavailable details with no definition give an Unknown signature, and the generator
            // refuses it even on valid EXEC text.
            var unknown = extractor.Extract(Snapshot(), 20, MetadataObjectDetails.Unavailable(20, MetadataFailureKind.Timeout), null);
            Assert.Equal(ProcedureSignatureState.Unknown, unknown.State);
            Assert.False(new ProcedureScaffoldGenerator().TryCreateEdit("EXEC GetOr", 10, 5, 5, unknown, ProcedureParameterMode.All, out _));
        }

        private static MetadataSnapshot Snapshot() =>
            new MetadataSnapshot(Stamp, MetadataLoadState.Available,
                new[] { new MetadataSchema(1, "dbo") },
                new[] { new MetadataObject(20, 1, "GetOrders", MetadataObjectKind.StoredProcedure) },
                Array.Empty<MetadataColumn>(), Array.Empty<MetadataParameter>(), Array.Empty<MetadataUserDefinedType>());

        private static MetadataObjectDetails Details() =>
            new MetadataObjectDetails(20, MetadataLoadState.Available, Array.Empty<MetadataColumn>(), new[]
            {
                new MetadataParameter(20, 1, "@CustomerId", "int", 4, 10, 0, false, false, null, null),
                new MetadataParameter(20, 2, "@Name", "nvarchar", 100, 0, 0, true, false, null, null),
                new MetadataParameter(20, 3, "@Status", "varchar", 10, 0, 0, false, false, null, null),
            });
    }
}
