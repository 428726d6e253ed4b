/*
 * Checks the SQL formatter's layout under default options. Keywords are upper-cased, each select
 * item and predicate goes on its own indented line, and statements stay separate. The tests
 * compare text after turning CRLF into LF, so they fix only the layout, not the line ending.
 */
using SytaFen.Core.Formatting;
using Xunit;

namespace SytaFen.Core.Tests
{
    public sealed class SqlFormatterTests
    {
        [Fact]
        public void FormatsTwoStatementScript()
        {
            var result = new SqlFormatter().Format(
                "select a, b from dbo.t where a = 1 and b = 2; select 1",
                SqlFormatterOptions.Default);

            Assert.True(result.Succeeded);
            Assert.Equal(2, result.StatementCount);
            // Only the first statement keeps a semicolon, because the input's second statement had
            // none and none is added.
            Assert.Equal(
                "SELECT\n    a,\n    b\nFROM dbo.t\nWHERE\n    a = 1\n    AND b = 2;\nSELECT\n    1",
                result.Text.Replace("\r\n", "\n"));
        }

        [Theory]
        [InlineData("if 1 = 1 begin select a from t end select b from u",
            "IF 1 = 1\nBEGIN\n    SELECT\n        a\n    FROM t\nEND\nSELECT\n    b\nFROM u")]
        [InlineData("select a, row_number() over (order by b) as rn from t order by a",
            "SELECT\n    a,\n    row_number() OVER (ORDER BY b) AS rn\nFROM t\nORDER BY\n    a")]
        [InlineData("select a from t left outer join u on u.id = t.id",
            "SELECT\n    a\nFROM t\nLEFT OUTER JOIN u\n    ON u.id = t.id")]
        public void BlockEndWindowOrderAndOuterJoinKeepTheLayout(string sql, string expected)
        {
            // Inside OVER, ORDER BY stays inline, unlike the top-level ORDER BY. ON goes on an
            // indented line under its join, and statements inside BEGIN and END get one more level
            // of indent.
            var result = new SqlFormatter().Format(sql, SqlFormatterOptions.Default);

            Assert.Equal(expected, result.Text.Replace("\r\n", "\n"));
        }
    }
}
