/*
 * Parses SQL Server showplan XML into a flat list of operators with estimated and actual rows,
 * cost and short finding tags, plus missing-index suggestions. Read loads the text through SafeXml
 * under a 4,194,304-character cap and checks the root element. It then walks StmtSimple statements
 * in document order, numbering them from 1, and keeps only the RelOp elements whose nearest
 * StmtSimple is the current statement. Number supplies every numeric attribute, and IndexDetail
 * formats each missing-index entry.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace SytaFen.Core.Insights;

public sealed class PlanOperator
{
  public int Statement { get; internal set; }
  public string Node { get; internal set; }
  public string Operation { get; internal set; }
  public double? EstimatedRows { get; internal set; }
  public double? ActualRows { get; internal set; }
  public double? EstimatedSubtreeCost { get; internal set; }
  public IReadOnlyList<string> Findings { get; internal set; }
}

public sealed class PlanAnalysis
{
  public const int MaximumCharacters = 4 * 1024 * 1024;
  public bool HasRuntimeCounters { get; private set; }
  public IReadOnlyList<PlanOperator> Operators { get; private set; }
  public int MissingIndexCandidates { get; private set; }
  public IReadOnlyList<string> MissingIndexDetails { get; private set; }

  public static PlanAnalysis Read(string xml, CancellationToken token = default)
  {
    var document = SafeXml.Load(xml, MaximumCharacters);
    XNamespace ns = "http://schemas.microsoft.com/sqlserver/2004/07/showplan";
    if (document.Root?.Name != ns + "ShowPlanXML") throw new System.FormatException("Not a SQL Server execution plan.");
    var operators = new List<PlanOperator>();
    int statement = 0;
    foreach (var stmt in document.Descendants(ns + "StmtSimple"))
    {
      statement++;
      // Ancestors yields the nearest ancestor first. An operator inside a nested statement is
      // therefore assigned only to that inner statement and not counted twice.
      var relOps = stmt.Descendants(ns + "RelOp").Where(o => o.Ancestors(ns + "StmtSimple").First() == stmt).ToArray();
      foreach (var relOp in relOps)
      {
        token.ThrowIfCancellationRequested();
        // A plan with more than 2,000 operators fails as a whole instead of being truncated.
        if (operators.Count >= 2000) throw new System.FormatException("Plan operator limit exceeded.");
        var counters = relOp.Elements(ns + "RunTimeInformation").Elements(ns + "RunTimeCountersPerThread").ToArray();
        var findings = new List<string>();
        var warnings = relOp.Elements(ns + "Warnings").SelectMany(w => w.Descendants()).ToArray();
        // An operator directly under QueryPlan also takes the plan-level warnings, so plan-wide
        // warnings appear on that operator.
        if (relOp.Parent?.Name == ns + "QueryPlan") warnings = warnings.Concat(relOp.Parent.Elements(ns + "Warnings").SelectMany(w => w.Descendants())).ToArray();
        // Matches any warning element whose name contains Spill.
        if (warnings.Any(w => w.Name.LocalName.IndexOf("Spill", System.StringComparison.Ordinal) >= 0)) findings.Add("Spill");
        if (warnings.Any(w => w.Name.LocalName == "PlanAffectingConvert")) findings.Add("Convert");
        if (relOp.Elements(ns + "Warnings").Any(w => w.Attribute("NoJoinPredicate")?.Value == "true")) findings.Add("NoJoin");
        double? estimated = Number(relOp, "EstimateRows");
        // Actual rows are summed across threads, e.g. 100 and 250 give 350. They are null when
        // there are no counters or any thread lacks a usable ActualRows.
        double? actual = counters.Length == 0 || !counters.All(c => Number(c, "ActualRows").HasValue)
          ? null : (double?)counters.Sum(c => Number(c, "ActualRows").Value);
        // Flags a mismatch only for one thread with one execution, where actual rows compare
        // directly with the estimate; more than tenfold either way counts. Estimate 50 flags at
        // 600 actual but not at 400.
        if (counters.Length == 1 && Number(counters[0], "ActualExecutions") == 1
          && estimated.HasValue && estimated.Value > 0 && actual.HasValue
          && (actual.Value > estimated.Value * 10 || actual.Value * 10 < estimated.Value))
          findings.Add("Rows");
        operators.Add(new PlanOperator {
          Statement = statement,
          Node = (string)relOp.Attribute("NodeId"),
          Operation = (string)relOp.Attribute("PhysicalOp"),
          EstimatedRows = estimated,
          ActualRows = actual,
          EstimatedSubtreeCost = Number(relOp, "EstimatedTotalSubtreeCost"),
          Findings = findings.AsReadOnly()
        });
      }
    }
    // A plan with no operators under StmtSimple statements is rejected.
    if (operators.Count == 0) throw new System.FormatException("No supported statement operators in plan.");
    var missing = document.Descendants(ns + "MissingIndex").ToArray();
    return new PlanAnalysis {
      Operators = operators.AsReadOnly(),
      HasRuntimeCounters = operators.Any(o => o.ActualRows.HasValue),
      MissingIndexCandidates = missing.Length,
      MissingIndexDetails = System.Array.AsReadOnly(missing.Take(100).Select(IndexDetail).ToArray())
    };
  }

  /// <summary>
  /// Formats Schema.Table: then each column group as Usage [columns], e.g. schema s, table t, usage
  /// EQUALITY with columns a and b gives "s.t: EQUALITY [a, b]".
  /// </summary>
  static string IndexDetail(XElement index)
  {
    var ns = index.Name.Namespace;
    var groups = index.Elements(ns + "ColumnGroup").Select(g => (string)g.Attribute("Usage") + " [" + string.Join(", ", g.Elements(ns + "Column").Select(c => (string)c.Attribute("Name"))) + "]");
    return (string)index.Attribute("Schema") + "." + (string)index.Attribute("Table") + ": " + string.Join("; ", groups);
  }

  static double? Number(XElement element, string attribute)
  {
    double value;
    // Missing, unparsable, negative, infinite or NaN values all become null, meaning unknown.
    if (!double.TryParse((string)element.Attribute(attribute), NumberStyles.Float, CultureInfo.InvariantCulture, out value) || value < 0 || double.IsInfinity(value)
      || double.IsNaN(value)) return null;
    return value;
  }
}
