/*
 * Tests editing helpers that read a query and a catalog snapshot. They cover column lists and
 * INSERT or UPDATE drafts for the source under the caret, alias renames limited to their scope,
 * schema qualification of unqualified names, and user snippets turned into templates. The catalog
 * puts Orders in sales and Customers in dbo, and an optional view sales.Customers makes Customers
 * ambiguous.
 */
using System;
using System.Linq;
using SytaFen.Core.Completion;
using SytaFen.Core.Context;
using SytaFen.Core.Language;
using SytaFen.Core.Metadata;
using Xunit;

namespace SytaFen.Core.Tests
{
    /// <summary>Job 19: the workspace window's Core work (column/DML drafts, refactors, snippets).</summary>
    public sealed class WorkspaceJobTests
    {
        /// <summary>
        /// Orders has an identity Id, CustomerId, a nullable Note and a rowversion Version. The
        /// INSERT draft below leaves out the identity and rowversion columns.
        /// </summary>
        private static MetadataSnapshot Catalog(bool salesCustomers = false)
            => new MetadataSnapshot(
                new EditorContextStamp("tab", 1, 0, 1, 1), MetadataLoadState.Available,
                new[] { new MetadataSchema(1, "dbo"), new MetadataSchema(2, "sales") },
                new[] { new MetadataObject(10, 2, "Orders", MetadataObjectKind.Table), new MetadataObject(11, 1, "Customers", MetadataObjectKind.Table) }
                    .Concat(salesCustomers ? new[] { new MetadataObject(12, 2, "Customers", MetadataObjectKind.View) } : Array.Empty<MetadataObject>()),
                new[] { new MetadataColumn(10, 1, "Id", "int", 4, 10, 0, false, isIdentity: true), new MetadataColumn(10, 2, "CustomerId", "int", 4, 10, 0, false),
                    new MetadataColumn(10, 3, "Note", "nvarchar", 100, 0, 0, true), new MetadataColumn(10, 4, "Version", "rowversion", 8, 0, 0, false) },
                Array.Empty<MetadataParameter>(), Array.Empty<MetadataUserDefinedType>());

        [Fact]
        public void ColumnsAndDraftsComeFromTheSourceUnderTheCaret()
        {
            const string text = "SELECT * FROM sales.Orders AS o";
            var source = Assert.Single(SqlQueryModel.Create(text, text.Length, Catalog()).Sources);

            // Requested names match case-insensitively ("note") and come back prefixed with the
            // alias, in catalog order rather than request order.
            Assert.Equal("o.CustomerId,\r\no.Note", SqlProductivityEdits.ColumnList(source, new[] { "note", "CustomerId" }));
            Assert.Equal(
                "INSERT INTO sales.Orders\r\n(\r\n    CustomerId,\r\n    Note\r\n)\r\nVALUES\r\n(\r\n    NULL /* TODO: CustomerId (int) */,\r\n    NULL /* TODO: Note (nvarchar(50)) */\r\n);",
                SqlProductivityEdits.DmlTemplate(source, false));
            // The identity Id is dropped even though it is requested. WHERE 1 = 0 makes the draft
            // change no rows if run unchanged.
            Assert.Equal(
                "UPDATE sales.Orders\r\nSET Note = NULL /* TODO: value */\r\nWHERE 1 = 0; -- TODO: Replace with the intended predicate. No rows are changed as written.",
                SqlProductivityEdits.DmlTemplate(source, true, new[] { "Id", "Note" }));
        }

        [Theory]
        [InlineData("SELECT o.Id FROM Orders AS o;", "x", "SELECT x.Id FROM Orders AS x;")]
        [InlineData("SELECT o.Id FROM Orders o WHERE EXISTS (SELECT 1 FROM Lines o WHERE o.Id = 1);", "x",
            "SELECT x.Id FROM Orders x WHERE EXISTS (SELECT 1 FROM Lines o WHERE o.Id = 1);")]
        [InlineData("SELECT o.Id FROM Orders o WHERE EXISTS (SELECT 1 FROM Lines l WHERE l.OrderId = o.Id);", "x",
            "SELECT x.Id FROM Orders x WHERE EXISTS (SELECT 1 FROM Lines l WHERE l.OrderId = x.Id);")]
        [InlineData("SELECT o.Id FROM Orders o JOIN Lines l ON l.OrderId = o.Id;", "l", null)]
        public void RenameAliasChangesOnlyTheAliasInItsScope(string text, string newName, string expected)
        {
            // Offset 7 is the o in o.Id, so each rename targets the outer alias. An inner alias of
            // the same name shadows it and is left untouched, while outer references inside a
            // subquery are renamed.
            var edit = SqlProductivityEdits.RenameAlias(text, 7, newName);

            Assert.Equal(expected ?? text, edit.Replacement);
            // Renaming o to l collides with the existing alias l, so the edit is rejected and the
            // replacement is the unchanged text.
            Assert.Equal(expected == null, edit.Rejection != null);
        }

        [Theory]
        [InlineData("SELECT * FROM Customers c JOIN sales.Orders o ON c.Id = o.CustomerId;", false,
            "SELECT * FROM dbo.Customers c JOIN sales.Orders o ON c.Id = o.CustomerId;")]
        [InlineData("WITH Customers AS (SELECT 1 AS Id) SELECT * FROM Customers; SELECT * FROM #Customers;", false, null)]
        [InlineData("SELECT * FROM Customers;", true, null)]
        [InlineData("SELECT * FROM Orders;", false, "SELECT * FROM sales.Orders;")]
        public void QualifyObjectsAddsTheOnlyMatchingSchema(string text, bool ambiguous, string expected)
        {
            // Names already carrying a schema are kept. A CTE name and a temp table are not
            // catalog objects and stay as written.
            var edit = SqlProductivityEdits.QualifyObjects(text, Catalog(ambiguous));

            Assert.Equal(expected ?? text, edit.Replacement);
            // A rejection is expected only when Customers matches objects in two schemas. Having
            // nothing to qualify is not a rejection.
            Assert.Equal(ambiguous, edit.Rejection != null);
        }

        [Fact]
        public void UserSnippetBecomesATemplateWithPlaceholdersAndBadSetsAreRejected()
        {
            var definition = SqlUserSnippetCatalog.CreateDefinition(
                new SqlUserSnippet { Shortcut = "top10", Title = "Top rows", Body = "SELECT TOP (10) * FROM [[table]] ORDER BY [[column]];" });

            Assert.Equal("SELECT TOP (10) * FROM table ORDER BY column;", definition.TemplateText);
            // Each [[name]] marker becomes its bare name plus a placeholder: table at 23 with
            // length 5 and column at 38 with length 6 in the expanded text.
            Assert.Equal(new[] { (23, 5), (38, 6) }, definition.Placeholders.Select(p => (p.Start, p.Length)));
            // The shortcut ssf must be refused for a user snippet.
            Assert.Throws<ArgumentException>(() => SqlUserSnippetCatalog.CreateDefinition(
                new SqlUserSnippet { Shortcut = "ssf", Title = "Mine", Body = "SELECT 1;" }));
            // Shortcuts compare case-insensitively, so mine and MINE in one set are duplicates and
            // the whole update is refused.
            Assert.Throws<ArgumentException>(() => SqlUserSnippetCatalog.Update(new[]
            {
                new SqlUserSnippet { Shortcut = "mine", Title = "A", Body = "SELECT 1;" },
                new SqlUserSnippet { Shortcut = "MINE", Title = "B", Body = "SELECT 2;" }
            }));
        }
    }
}
