/*
 * Covers the insight helpers in four groups: reading showplan XML into per-operator findings and
 * missing-index details, rejecting plans that are malformed, use a DTD or lack the showplan
 * namespace, comparing the average duration of one query across two metrics, and deciding when a
 * workload query counts as management traffic.
 */
using System;
using System.Linq;
using System.Xml;
using SytaFen.Core.Insights;
using Xunit;

namespace SytaFen.Core.Tests
{
    public sealed class DatabaseInsightJobTests
    {
        /// <summary>
        /// The plan has two operators. Node 0, a Hash Match, spills and estimates 10 rows against
        /// 500 actual; node 1, a Nested Loops, has no join predicate and estimates 100 against 90.
        /// There is also one statement-level convert warning and one missing index.
        /// </summary>
        const string Plan = @"<ShowPlanXML xmlns=""http://schemas.microsoft.com/sqlserver/2004/07/showplan"" Version=""1.6"">
 <BatchSequence><Batch><Statements><StmtSimple StatementText=""SELECT ..."">
  <QueryPlan>
   <Warnings><PlanAffectingConvert ConvertIssue=""Seek Plan"" Expression=""x"" /></Warnings>
   <MissingIndexes><MissingIndexGroup Impact=""90""><MissingIndex Database=""[Shop]"" Schema=""[dbo]"" Table=""[People]"">
    <ColumnGroup Usage=""EQUALITY""><Column Name=""[Name]"" /></ColumnGroup></MissingIndex></MissingIndexGroup></MissingIndexes>
   <RelOp NodeId=""0"" PhysicalOp=""Hash Match"" EstimateRows=""10"" EstimatedTotalSubtreeCost=""0.5"">
    <Warnings><SpillToTempDb SpillLevel=""1"" /></Warnings>
    <RunTimeInformation><RunTimeCountersPerThread Thread=""0"" ActualRows=""500"" ActualExecutions=""1"" /></RunTimeInformation>
    <Hash><RelOp NodeId=""1"" PhysicalOp=""Nested Loops"" EstimateRows=""100"" EstimatedTotalSubtreeCost=""0.2"">
     <Warnings NoJoinPredicate=""true"" />
     <RunTimeInformation><RunTimeCountersPerThread Thread=""0"" ActualRows=""90"" ActualExecutions=""1"" /></RunTimeInformation>
    </RelOp></Hash>
   </RelOp>
  </QueryPlan>
 </StmtSimple></Statements></Batch></BatchSequence>
</ShowPlanXML>";

        [Fact]
        public void AnalysesExecutionPlanFile()
        {
            var analysis = PlanAnalysis.Read(Plan);
            Assert.True(analysis.HasRuntimeCounters);
            // Spill, Convert and Rows are found on node 0 only. Node 1's 100-to-90 estimate raises
            // no Rows finding.
            Assert.Equal(new[] { "1/0/Hash Match/10/500/Spill,Convert,Rows", "1/1/Nested Loops/100/90/NoJoin" },
                analysis.Operators.Select(o => $"{o.Statement}/{o.Node}/{o.Operation}/{o.EstimatedRows}/{o.ActualRows}/{string.Join(",", o.Findings)}"));
            Assert.Equal(1, analysis.MissingIndexCandidates);
            Assert.Equal("[dbo].[People]: EQUALITY [[Name]]", analysis.MissingIndexDetails.Single());
        }

        [Theory]
        [InlineData("<ShowPlanXML xmlns=\"http://schemas.microsoft.com/sqlserver/2004/07/showplan\">", typeof(XmlException))]
        [InlineData("<!DOCTYPE x [<!ENTITY e \"v\">]><x>&e;</x>", typeof(XmlException))]
        [InlineData("<ShowPlanXML />", typeof(FormatException))]
        [InlineData("<ShowPlanXML xmlns=\"http://schemas.microsoft.com/sqlserver/2004/07/showplan\"><StmtSimple /></ShowPlanXML>", typeof(FormatException))]
        public void RejectsInvalidPlans(string xml, Type error) =>
            Assert.IsType(error, Record.Exception(() => PlanAnalysis.Read(xml)));

        [Fact]
        public void ComparesAverageDurationOfTheSameQuery()
        {
            var before = new QueryMetric { QueryId = 7, Executions = 2, TotalDurationMs = 20 };
            var after = new QueryMetric { QueryId = 7, Executions = 4, TotalDurationMs = 100 };
            // The average goes from 20 / 2 = 10 ms to 100 / 4 = 25 ms, so the ratio is 25 / 10 =
            // 2.5.
            Assert.Equal(2.5, PerformanceComparison.DurationRatio(before, after));
            // Metrics for different query ids are not compared, and null is returned.
            Assert.Null(PerformanceComparison.DurationRatio(before, new QueryMetric { QueryId = 8, Executions = 1, TotalDurationMs = 1 }));
            // The before metric has zero executions, so there is no average to compare and null is
            // returned.
            Assert.Null(PerformanceComparison.DurationRatio(new QueryMetric { QueryId = 7 }, after));
        }

        [Theory]
        [InlineData("SELECT name FROM sys.objects", false, false, 0, true)]
        [InlineData("SELECT * FROM [master].[dbo].[Orders]", false, false, 0, true)]
        [InlineData("EXEC sp_who2", false, false, 0, true)]
        [InlineData("(@_msparam_0 nvarchar(4000))SELECT 1", false, false, 0, true)]
        [InlineData("SELECT @@VERSION", false, false, 0, true)]
        [InlineData("SELECT * FROM dbo.Orders o JOIN sys.objects s ON 1 = 1", false, false, 0, false)]
        [InlineData("SELECT 'FROM sys.x' FROM Orders -- FROM sys.y", false, false, 0, false)]
        [InlineData("WITH c AS (SELECT 1 a) SELECT * FROM c", false, false, 0, false)]
        [InlineData("SELECT * FROM sys.objects", false, false, 42, false)]
        [InlineData("SELECT * FROM Orders", true, false, 0, true)]
        public void ClassifiesManagementQueries(string sql, bool isInternal, bool systemModule, long moduleId, bool management) =>
            Assert.Equal(management, WorkloadQueryClassifier.IsManagementQuery(sql, isInternal, systemModule, moduleId));
    }
}
