/*
 * Holds per-query runtime totals and compares two measurements of the same query by average
 * duration.
 */
namespace SytaFen.Core.Insights;

public sealed class QueryMetric
{
  public long QueryId { get; set; }
  public long PlanId { get; set; }
  public long Executions { get; set; }
  public double TotalCpuMs { get; set; }
  public double TotalDurationMs { get; set; }
  public double MaxDurationMs { get; set; }
  public double TotalReads { get; set; }
  public string Text { get; set; }
  /// <summary>
  /// Averages are 0 when there are no executions, so they never divide by zero.
  /// </summary>
  public double AverageCpuMs => Executions > 0 ? TotalCpuMs / Executions : 0;
  public double AverageDurationMs => Executions > 0 ? TotalDurationMs / Executions : 0;
}

public static class PerformanceComparison
{
  public static double? DurationRatio(QueryMetric previous, QueryMetric current)
  {
    // Null unless both exist, share a QueryId, have executions and the earlier average is
    // positive. PlanId is not compared. E.g. 40 ms then 60 ms gives 1.5.
    if (previous == null || current == null || previous.QueryId != current.QueryId || previous.Executions <= 0 || current.Executions <= 0
      || previous.AverageDurationMs <= 0) return null;
    return current.AverageDurationMs / previous.AverageDurationMs;
  }
}
