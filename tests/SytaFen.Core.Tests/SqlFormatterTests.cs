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
            Assert.Equal(
                "SELECT\n    a,\n    b\nFROM dbo.t\nWHERE\n    a = 1\n    AND b = 2;\nSELECT\n    1",
                result.Text.Replace("\r\n", "\n"));
        }
    }
}
