/*
 * Feeds grid rows through GridInsertMapping and DataScriptWriter, then checks the INSERT text
 * produced, the literal written for each SQL type, and the error code for values that cannot be
 * written. It also resolves which tables the query behind a grid can target. Target plays the
 * destination table, with an identity Id, a rowversion Stamp and a computed Total, while the grid
 * carries only Id, Name and Born.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Threading;
using SytaFen.Core.DataScripting;
using Xunit;

namespace SytaFen.Core.Tests
{
    public sealed class DataScriptJobTests
    {
        /// <summary>
        /// Every flag defaults to false, so a plain column is insertable.
        /// </summary>
        static ScriptColumn Column(string name, string type, bool identity = false, bool rowVersion = false, bool computed = false) =>
            new ScriptColumn(name, type, identity, rowVersion, computed, 0, 0, 0);

        static readonly ScriptObject People = new ScriptObject(1, "dbo", "People", false);

        /// <summary>
        /// Stamp and Total are absent from the grid and never appear in the scripts below. Id is
        /// written only when includeIdentity is set.
        /// </summary>
        static readonly ScriptColumn[] Target =
        {
            Column("Id", "int", identity: true), Column("Name", "nvarchar"), Column("Born", "date"),
            Column("Stamp", "timestamp", rowVersion: true), Column("Total", "int", computed: true)
        };

        static GridSnapshot Grid() => new GridSnapshot(0,
            new[] { Column("Id", "int"), Column("Name", "nvarchar"), Column("Born", "date") },
            new[] { new object[] { 1, "O'Brien", new DateTime(2024, 1, 2) }, new object[] { 2, DBNull.Value, new DateTime(2024, 2, 3) } });

        // The same steps DataScriptWindow.GenerateAsync takes for a captured grid selection.
        static string Script(GridSnapshot grid, ScriptOptions options)
        {
            var output = new StringWriter();
            var writer = new DataScriptWriter(output, People, GridInsertMapping.Create(grid.Columns, Target, options.IncludeIdentity),
                options, CancellationToken.None);
            // The loop stops at the last row or as soon as AddRow returns false. The lambda reads
            // the loop variable row, so it yields the current row's values only while that row is
            // being added.
            for (int row = 0; row < grid.RowCount && writer.AddRow(ordinal => GridInsertMapping.Value(grid, row, ordinal)); row++) { }
            writer.Complete();
            // Line endings are normalised so the expected strings can use "\n" alone.
            return output.ToString().Replace("\r\n", "\n");
        }

        [Fact]
        public void ScriptsGridSelectionAsInsertWithoutIdentityRowVersionOrComputed()
        {
            // With default options the identity Id is left out and both rows share one INSERT. The
            // string becomes N'' with its quote doubled, and the dates become 'yyyy-MM-dd'
            // literals.
            Assert.Equal(
                "-- SytaFen: generated text only; review before executing manually.\n" +
                "INSERT INTO dbo.People\n(\n    Name,\n    Born\n)\nVALUES\n" +
                "    (N'O''Brien', '2024-01-02'),\n    (NULL, '2024-02-03');\n",
                Script(Grid(), new ScriptOptions()));
        }

        [Fact]
        public void IdentityInsertWrapsBatchesAndNeedsTheIdentityColumn()
        {
            // With rowsPerInsert set to 1, each row gets its own INSERT, separated by a blank
            // line, inside IDENTITY_INSERT ON. The script ends in a CATCH block that rethrows.
            string script = Script(Grid(), new ScriptOptions(rowsPerInsert: 1, includeIdentity: true));
            Assert.Contains("SET IDENTITY_INSERT dbo.People ON;\nINSERT INTO dbo.People\n(\n    Id,", script);
            Assert.Contains("(1, N'O''Brien', '2024-01-02');\n\nINSERT INTO", script);
            Assert.EndsWith("    THROW;\nEND CATCH;\n", script);

            var withoutId = new GridSnapshot(0, new[] { Column("Name", "nvarchar") }, new[] { new object[] { "x" } });
            // Asking for identity values from a grid with no Id column throws while the script is
            // being built.
            Assert.Throws<ArgumentException>(() => Script(withoutId, new ScriptOptions(includeIdentity: true)));
        }

        /// <summary>
        /// Decimal keeps its scale of 3, datetime2 gets seven fractional digits, binary is written
        /// as hex, bit as 1, and sql_variant is wrapped in a double CAST.
        /// </summary>
        public static IEnumerable<object[]> Literals => new[]
        {
            new object[] { new SqlDecimal(12.340m), "decimal(10,3)", "12.340" },
            new object[] { new DateTime(2024, 1, 2, 3, 4, 5), "datetime2", "'2024-01-02T03:04:05.0000000'" },
            new object[] { new byte[] { 0x01, 0xAB }, "varbinary", "0x01AB" },
            new object[] { true, "bit", "1" },
            new object[] { "it's", "varchar(20)", "'it''s'" },
            new object[] { 7, "sql_variant", "CAST(CAST(7 AS int) AS sql_variant)" },
        };

        [Theory, MemberData(nameof(Literals))]
        public void SerializesLiteralPerType(object value, string type, string expected) =>
            Assert.Equal(expected, SqlLiteral.Serialize(value, type));

        /// <summary>
        /// The cases are a non-numeric int, an unsupported geography type, a NaN float, and a
        /// two-day value that exceeds the range of time, which stops before 24 hours.
        /// </summary>
        public static IEnumerable<object[]> BadLiterals => new[]
        {
            new object[] { "abc", "int" }, new object[] { 1, "geography" },
            new object[] { double.NaN, "float" }, new object[] { TimeSpan.FromDays(2), "time" },
        };

        [Theory, MemberData(nameof(BadLiterals))]
        public void RefusesValuesItCannotSerialize(object value, string type) =>
            Assert.Equal(DataScriptError.UnsupportedValue,
                Assert.Throws<DataScriptException>(() => SqlLiteral.Serialize(value, type, "c")).Code);

        /// <summary>
        /// In the first query, the CTE named People, the temp table #t, the other-database
        /// dbo.Items and the view dbo.V are all dropped. The two tables come back as dbo.Orders
        /// then dbo.People, not in query order. USE Other moves away from the Shop database, which
        /// leaves no tables, and a null query is reported as QueryTooLarge.
        /// </summary>
        [Theory]
        [InlineData("USE Shop; WITH People AS (SELECT 1 a) SELECT * FROM People; SELECT * FROM dbo.People p JOIN Orders o ON 1 = 1 JOIN #t t ON 1 = 1 JOIN other.dbo.Items i ON 1 = 1 JOIN dbo.V v ON 1 = 1",
            GridTargetStatus.Available, "dbo.Orders dbo.People")]
        [InlineData("SELECT * FROM People WHERE", GridTargetStatus.InvalidQuery, "")]
        [InlineData("USE Other; SELECT * FROM dbo.People", GridTargetStatus.NoTables, "")]
        [InlineData(null, GridTargetStatus.QueryTooLarge, "")]
        public void ResolvesGridTargetsFromTheOriginatingQuery(string sql, GridTargetStatus status, string tables)
        {
            var catalog = new[] { People, new ScriptObject(2, "dbo", "Orders", false), new ScriptObject(3, "dbo", "V", true),
                new ScriptObject(4, "dbo", "Items", false) };
            var targets = GridScriptTargets.Resolve(sql, "Shop", catalog, CancellationToken.None);
            Assert.Equal(status, targets.Status);
            Assert.Equal(tables, string.Join(" ", targets.Tables.Select(t => t.QualifiedName)));
        }
    }
}
