using System.Threading;
using SytaFen.Core.Context;
using SytaFen.Core.Metadata;
using SytaFen.Core.Navigation;
using Xunit;

namespace SytaFen.Core.Tests
{
    public sealed class CtrlClickDefinitionJobTests
    {
        /// <summary>
        /// Each statement part sets up one test case: a schema-qualified table, an unqualified
        /// name, a name that carries a database prefix, an unknown object, and an EXEC whose
        /// procedure name contains "Customers".
        /// </summary>
        private const string Sql =
            "SELECT c.Name FROM dbo.Customers AS c JOIN Items i ON 1 = 1 JOIN Sales.dbo.Orders o ON 1 = 1 JOIN dbo.Missing m ON 1 = 1;\nEXEC dbo.GetCustomers";

        /// <summary>
        /// FindReferencesJobTests also uses this snapshot. "Items" exists in both schemas, so an
        /// unqualified lookup gets two matches. "Orders" is in dbo, so only its database prefix can
        /// get it refused.
        /// </summary>
        internal static MetadataSnapshot Snapshot(EditorContextStamp stamp) => new MetadataSnapshot(stamp, MetadataLoadState.Available,
            new[] { new MetadataSchema(1, "dbo"), new MetadataSchema(2, "hr") },
            new[]
            {
                new MetadataObject(10, 1, "Customers", MetadataObjectKind.Table),
                new MetadataObject(20, 1, "GetCustomers", MetadataObjectKind.StoredProcedure),
                new MetadataObject(30, 1, "Orders", MetadataObjectKind.Table),
                new MetadataObject(40, 1, "Items", MetadataObjectKind.Table),
                new MetadataObject(41, 2, "Items", MetadataObjectKind.View)
            },
            new MetadataColumn[0], new MetadataParameter[0], new MetadataUserDefinedType[0]);

        // Ctrl+Click at a position: the reference map of the text plus the catalog snapshot decide the target.
        [Theory]
        [InlineData("Customers", 1, 10, true, true, 1, false)]      // table, resolved
        [InlineData("GetCustomers", 1, 20, true, true, 1, false)]   // EXEC resolves a procedure, not the table
        [InlineData("c.Name", 1, 0, false, false, 0, false)]         // an alias is no object link
        [InlineData("Items", 1, 0, true, true, 2, false)]           // unqualified name in two schemas stays ambiguous
        [InlineData("Orders", 1, 0, true, true, 0, true)]           // another database is refused
        [InlineData("Missing", 1, 0, true, true, 0, false)]         // unknown object
        [InlineData("Customers", 2, 0, true, false, 0, false)]       // the map belongs to an older document version
        public void ResolvesObjectUnderPosition(string marker, long editorVersion, int objectId, bool lexical, bool safe, int matches, bool crossDatabase)
        {
            var map = new SqlObjectReferenceParser().Parse(Sql, 1, CancellationToken.None);
            var snapshot = Snapshot(new EditorContextStamp("tab", 1, 0, 1, 1));

            // IndexOf returns the first match. The "Customers" marker therefore lands on
            // dbo.Customers in the FROM clause, not inside GetCustomers.
            var resolution = new ObjectDefinitionResolver().Resolve(
                Sql.IndexOf(marker), map, snapshot, new EditorContextStamp("tab", editorVersion, 0, 1, 1));

            Assert.Equal(objectId, resolution.Target?.ObjectId ?? 0);
            Assert.Equal(lexical, resolution.LexicalContextAccepted);
            Assert.Equal(matches, resolution.MetadataMatchCount);
            Assert.Equal(crossDatabase, resolution.CrossDatabaseRejected);
            // In the version-2 case the lexical checks still pass and the match count is 0, so a
            // stale map blocks only the snapshot check.
            Assert.Equal(safe, resolution.SafeSnapshotAccepted);
        }
    }
}
