/*
 * Tests run the wildcard-expansion command from start to finish over a string-backed editor. Run
 * wraps a WildcardExpansionService around a details source, asks the handler for a plan against
 * the shared Metadata snapshot, then applies that plan to the editor. The snapshot holds columns
 * only for Orders, so Customers' columns must come from FakeDetailsSource, whose Requested list
 * shows which object ids were fetched. Each test checks the returned outcome, the resulting text
 * and, where it matters, the undo log.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Context;
using SytaFen.Core.Formatting;
using SytaFen.Core.Metadata;
using SytaFen.Core.Refactoring;
using SytaFen.SsmsExtension.Refactoring;
using Xunit;

namespace SytaFen.SsmsExtension.Tests
{
    public sealed class ExpandWildcardsJobTests
    {
        /// <summary>
        /// Customers (object 11) has no columns here, so expanding c.* cannot be satisfied from the
        /// snapshot alone. Orders (object 10) carries Id and CustomerId.
        /// </summary>
        private static readonly MetadataSnapshot Metadata = new MetadataSnapshot(
            new EditorContextStamp("tab", 1, 0, 1, 1), MetadataLoadState.Available,
            new[] { new MetadataSchema(1, "dbo") },
            new[] { new MetadataObject(10, 1, "Orders", MetadataObjectKind.Table), new MetadataObject(11, 1, "Customers", MetadataObjectKind.Table) },
            new[] { new MetadataColumn(10, 1, "Id", "int", 4, 10, 0, false), new MetadataColumn(10, 2, "CustomerId", "int", 4, 10, 0, false) },
            Array.Empty<MetadataParameter>(), Array.Empty<MetadataUserDefinedType>());

        [Fact]
        public async Task ExpandsAliasQualifiedWildcardWithLoadedDetails()
        {
            const string text = "SELECT c.*, o.Id FROM dbo.Orders o JOIN dbo.Customers c ON c.Id = o.CustomerId";
            var details = new FakeDetailsSource(true);
            var editor = new StringSqlEditor(text);

            var outcome = await Run(editor, details);

            Assert.Equal(ExpandWildcardsCommandOutcome.Changed, outcome);
            // c.* becomes the details source's Id and Name. The second column goes on a new CRLF
            // line, indented 7 spaces so it lines up under c.Id, which starts after "SELECT ".
            Assert.Equal("SELECT c.Id,\r\n       c.Name, o.Id FROM dbo.Orders o JOIN dbo.Customers c ON c.Id = o.CustomerId", editor.Text);
            // Only Customers is fetched, since the query has no o.* to expand.
            Assert.Equal(new[] { 11 }, details.Requested);
            // The whole edit lands as one completed undo transaction.
            Assert.Equal(new[] { "SytaFen: Expand Wildcards:complete" }, editor.Undo);
        }

        /// <summary>
        /// A column is skipped only if it is already selected under its own name. In the first case
        /// c.Name is present, so only Id is added. In the second case Name is aliased as
        /// CustomerName, so it is still added, on a line indented 31 spaces to line up under c.*.
        /// </summary>
        [Theory]
        [InlineData("SELECT c.Name, c.* FROM dbo.Customers c", "SELECT c.Name, c.Id FROM dbo.Customers c")]
        [InlineData("SELECT c.Name AS CustomerName, c.* FROM dbo.Customers c", "SELECT c.Name AS CustomerName, c.Id,\r\n                               c.Name FROM dbo.Customers c")]
        public async Task WildcardLeavesOutOnlyColumnsSelectedUnderTheirOwnName(string text, string expected)
        {
            var editor = new StringSqlEditor(text);

            await Run(editor, new FakeDetailsSource(true));
            Assert.Equal(expected, editor.Text);
        }

        /// <summary>
        /// In all three cases the editor text stays untouched: an unknown table, a query without a
        /// wildcard, and a details source that reports columns unavailable.
        /// </summary>
        [Theory]
        [InlineData("SELECT * FROM dbo.Missing", true, "UnsupportedSource")]
        [InlineData("SELECT 1 FROM dbo.Orders", true, "NoWildcards")]
        [InlineData("SELECT * FROM dbo.Customers", false, "ColumnsUnavailable")]
        public async Task UnexpandableQueryReportsStatus(string text, bool detailsAvailable, string outcome)
        {
            var editor = new StringSqlEditor(text);

            // Comparing via ToString lets InlineData carry the expected enum member as a plain
            // string.
            Assert.Equal(outcome, (await Run(editor, new FakeDetailsSource(detailsAvailable))).ToString());
            Assert.Equal(text, editor.Text);
        }

        /// <summary>
        /// The plan is built from the editor's current text, caret and selection, with
        /// Metadata.ContextStamp so the stamp matches the snapshot passed alongside it.
        /// </summary>
        private static async Task<ExpandWildcardsCommandOutcome> Run(StringSqlEditor editor, IMetadataObjectDetailsSource details)
        {
            var handler = new ExpandWildcardsCommandHandler(new WildcardExpansionService(details));
            var plan = await handler.CreatePlanAsync(editor.Text, editor.CaretPosition, editor.Selection, false, Metadata, Metadata.ContextStamp, SqlFormatterOptions.Default, CancellationToken.None);
            return handler.Apply(editor, plan);
        }

        /// <summary>
        /// For every object id it returns the same two columns, Id int and nullable Name nvarchar,
        /// or an Unavailable result with a Timeout failure. Each call is recorded in Requested in
        /// call order.
        /// </summary>
        private sealed class FakeDetailsSource : IMetadataObjectDetailsSource
        {
            private readonly bool available;
            internal FakeDetailsSource(bool available) { this.available = available; }
            internal List<int> Requested { get; } = new List<int>();

            public Task<MetadataObjectDetails> GetObjectDetailsAsync(EditorContextStamp contextStamp, int objectId, CancellationToken cancellationToken)
            {
                Requested.Add(objectId);
                return Task.FromResult(available
                    ? new MetadataObjectDetails(objectId, MetadataLoadState.Available, new[] { new MetadataColumn(objectId, 1, "Id", "int", 4, 10, 0, false), new MetadataColumn(objectId, 2, "Name", "nvarchar", 100, 0, 0, true) }, Array.Empty<MetadataParameter>())
                    : MetadataObjectDetails.Unavailable(objectId, MetadataFailureKind.Timeout));
            }
        }
    }
}
