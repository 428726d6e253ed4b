/*
 * Exercises the static inspection service for three editor features: signature help for a built-in
 * function at the caret, quick info for a word resolved against a small in-memory catalog, and
 * issue reports for whole statements. Each test passes text and a caret offset straight to the
 * service. Only quick info takes metadata, built from one dbo.Orders table with an int Id and a
 * nullable decimal(18,2) Total.
 */
using System;
using System.Linq;
using SytaFen.Core.Context;
using SytaFen.Core.Language;
using SytaFen.Core.Metadata;
using Xunit;

namespace SytaFen.Core.Tests
{
    public sealed class LanguageJobTests
    {
        [Fact]
        public void SignatureOfBuiltInFunctionTracksActiveParameter()
        {
            const string text = "SELECT DATEADD(day, 1, ";
            var signature = SqlInspectionService.Signature(text, text.Length);

            Assert.Equal("DATEADD(datepart, number, date)", signature.Content);
            // ActiveParameter is zero-based. The caret follows two commas inside DATEADD, so it
            // sits on the third parameter, date, at index 2.
            Assert.Equal(2, signature.ActiveParameter);
            // Start points at the function name, not at the opening parenthesis or the caret.
            Assert.Equal(text.IndexOf("DATEADD", StringComparison.Ordinal), signature.Start);
        }

        [Theory]
        [InlineData("Total", @"^dbo\.Orders\nTotal : decimal\(18,2\) NULL$")]
        [InlineData("Orders", @"^.+ · dbo\.Orders\n.+\nId : int NOT NULL\nTotal : decimal\(18,2\) NULL$")]
        public void QuickInfoDescribesColumnAndTable(string word, string pattern)
        {
            const string text = "SELECT o.Total FROM dbo.Orders o";
            var metadata = new MetadataSnapshot(
                new EditorContextStamp("tab", 1, 0, 1, 1), MetadataLoadState.Available,
                new[] { new MetadataSchema(1, "dbo") },
                new[] { new MetadataObject(10, 1, "Orders", MetadataObjectKind.Table) },
                new[] { new MetadataColumn(10, 1, "Id", "int", 4, 10, 0, false), new MetadataColumn(10, 2, "Total", "decimal", 9, 18, 2, true) },
                Array.Empty<MetadataParameter>(), Array.Empty<MetadataUserDefinedType>());

            // The offset is one past the word's first character so it falls inside the word. The
            // column case expects the owning table, then name : type with precision, scale and
            // nullability. The table case lists every column in ordinal order.
            string info = SqlInspectionService.QuickInfo(text, text.IndexOf(word, StringComparison.Ordinal) + 1, metadata).Replace("\r\n", "\n");

            Assert.Matches(pattern, info);
        }

        [Theory]
        [InlineData("SELECT a FROM WHERE (", "SYNTAX", true)]
        [InlineData("DELETE FROM dbo.t", "DELETE_WITHOUT_WHERE", false)]
        [InlineData("SELECT a FROM dbo.t WHERE a = NULL", "NULL_COMPARISON", false)]
        [InlineData("SELECT a FROM dbo.t WHERE a IS NULL", null, false)]
        public void InspectReportsIssues(string text, string code, bool isError)
        {
            var issues = SqlInspectionService.Inspect(text);

            // A null code means the text must be clean; in particular IS NULL must not raise
            // NULL_COMPARISON.
            if (code == null) { Assert.Empty(issues); return; }
            // Otherwise exactly one issue is expected, and only the syntax error is flagged as an
            // error.
            var issue = Assert.Single(issues);
            Assert.Equal(code, issue.Code);
            Assert.Equal(isError, issue.IsError);
            Assert.False(string.IsNullOrEmpty(issue.Message));
        }
    }
}
