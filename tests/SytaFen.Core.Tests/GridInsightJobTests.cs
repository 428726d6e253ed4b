/*
 * Tests the grid helpers that work on a snapshot of result cells. SelectionSummary computes
 * per-column statistics, and CellInspector renders a single value as text, pretty-prints JSON or
 * XML and searches the formatted text. All three tests read one shared three-row grid, and the
 * malformed-input cases pin the exception type each format raises.
 */
using System;
using System.Linq;
using System.Xml;
using SytaFen.Core.DataScripting;
using SytaFen.Core.Insights;
using Xunit;

namespace SytaFen.Core.Tests
{
    public sealed class GridInsightJobTests
    {
        /// <summary>
        /// Three columns c0 to c2 of types decimal, float and nvarchar. c0 has one null, c1 has
        /// none, and c2 repeats the same JSON text around a null, so c2 has one distinct value.
        /// </summary>
        static readonly GridSnapshot Grid = new GridSnapshot(0,
            new[] { "decimal", "float", "nvarchar" }.Select((type, i) => new ScriptColumn("c" + i, type, false, false, false, 0, 0, 0)),
            new[]
            {
                new object[] { 1.50m, 0.5, "{\"a\":[1,true]}" },
                new object[] { 2.25m, 1.5, null },
                new object[] { null, 1.0, "{\"a\":[1,true]}" },
            });

        [Fact]
        public void SummarisesEachSelectedColumn()
        {
            var summary = SelectionSummary.Calculate(Grid);
            var exact = summary[0];
            // Count includes the null row, but sum and average skip it: 1.50 + 2.25 = 3.75 and
            // 3.75 / 2 = 1.875. The decimal minimum keeps its scale as 1.50.
            Assert.Equal((3, 1, 2, "3.75", "1.875", "1.50", "2.25"),
                (exact.Count, exact.Nulls, exact.Distinct, exact.Sum, exact.Average, exact.Minimum, exact.Maximum));
            // Float column: 0.5 + 1.5 + 1.0 = 3 and 3 / 3 = 1, printed without trailing zeros.
            Assert.Equal(("3", "1", "0.5", "1.5"), (summary[1].Sum, summary[1].Average, summary[1].Minimum, summary[1].Maximum));
            // A text column is not numeric, so it gets no sum even though it still counts nulls
            // and distinct values.
            Assert.Equal((false, 1, 1, null), (summary[2].Numeric, summary[2].Nulls, summary[2].Distinct, summary[2].Sum));
        }

        [Fact]
        public void InspectsFormatsAndSearchesACell()
        {
            Assert.Equal("NULL", CellInspector.Text(Grid.Value(1, 2)));
            Assert.Equal("0x01AB", CellInspector.Text(new byte[] { 0x01, 0xAB }));
            string json = CellInspector.Format(CellInspector.Text(Grid.Value(0, 2)), json: true);
            Assert.Equal("{\n  \"a\": [\n    1,\n    true\n  ]\n}", json);
            Assert.Equal("<a>\n  <b />\n</a>", CellInspector.Format("<a><b/></a>", json: false).Replace("\r\n", "\n"));
            // Find is case-insensitive and returns the match index. "true" begins at 22 in the
            // indented text, so a search starting at 23 finds nothing.
            Assert.Equal(22, CellInspector.Find(json, "TRUE", 0));
            Assert.Equal(-1, CellInspector.Find(json, "true", 23));
        }

        [Fact]
        public void RejectsMalformedDocuments()
        {
            // A trailing comma and content after the root value both make JSON formatting throw
            // FormatException.
            Assert.Throws<FormatException>(() => CellInspector.Format("{\"a\":1,}", json: true));
            Assert.Throws<FormatException>(() => CellInspector.Format("[1] 2", json: true));
            Assert.Throws<XmlException>(() => CellInspector.Format("<a><b></a>", json: false));
            // A document declaring a DTD with an internal entity must fail with XmlException
            // rather than be formatted.
            Assert.Throws<XmlException>(() => CellInspector.Format("<!DOCTYPE a [<!ENTITY x \"y\">]><a>&x;</a>", json: false));
        }
    }
}
