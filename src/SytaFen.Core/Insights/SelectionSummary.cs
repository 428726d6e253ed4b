/*
 * Computes per-column statistics for a grid snapshot: row and null counts, distinct values and,
 * for numeric SQL types, minimum, maximum, sum and average. Each non-null cell is first turned
 * into a literal by SqlLiteral.Serialize, and distinct values are counted on a normalized form of
 * that literal. Float columns accumulate in double with compensated summation. Exact numeric
 * columns keep a BigInteger coefficient with a shared decimal scale, which DecimalText formats
 * back. Overflow and conversion failures are recorded per column, so the calculation does not
 * abort.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.Numerics;
using System.Threading;
using SytaFen.Core.DataScripting;

namespace SytaFen.Core.Insights;

public sealed class ColumnSummary
{
  public string Column { get; internal set; }
  public string Type { get; internal set; }
  public bool Supported { get; internal set; } = true;
  public int Count { get; internal set; }
  public int Nulls { get; internal set; }
  public int Distinct { get; internal set; }
  public bool Numeric { get; internal set; }
  public bool Overflow { get; internal set; }
  public string Sum { get; internal set; }
  public string Average { get; internal set; }
  public string Minimum { get; internal set; }
  public string Maximum { get; internal set; }
}

public static class SelectionSummary
{
  /// <summary>
  /// Real and float take the double path; the other types take the exact decimal path.
  /// </summary>
  static readonly string[] NumericTypes = { "tinyint", "smallint", "int", "bigint", "decimal", "numeric", "money", "smallmoney", "real", "float" };

  public static IReadOnlyList<ColumnSummary> Calculate(GridSnapshot snapshot, CancellationToken token = default)
  {
    if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
    var result = new List<ColumnSummary>();
    for (int column = 0; column < snapshot.Columns.Count; column++)
    {
      var scriptColumn = snapshot.Columns[column];
      bool numeric = Array.IndexOf(NumericTypes, scriptColumn.Type) >= 0;
      bool floating = scriptColumn.Type == "real" || scriptColumn.Type == "float";
      // Count includes null rows.
      var summary = new ColumnSummary { Column = scriptColumn.Name, Type = scriptColumn.Type, Count = snapshot.RowCount, Numeric = numeric };
      var distinct = new HashSet<string>(StringComparer.Ordinal);
      SqlDecimal minimumDecimal = SqlDecimal.Null, maximumDecimal = SqlDecimal.Null;
      BigInteger sum = BigInteger.Zero;
      // The exact total is sum / 10^scale; scale grows only when a value with more fraction digits
      // arrives.
      int scale = 0;
      double floatSum = 0, compensation = 0, floatMin = double.PositiveInfinity, floatMax = double.NegativeInfinity;
      for (int row = 0; row < snapshot.RowCount; row++)
      {
        token.ThrowIfCancellationRequested();
        object value = snapshot.Value(row, column);
        if (CellInspector.IsNull(value)) { summary.Nulls++; continue; }
        try
        {
          string literal = SqlLiteral.Serialize(value, scriptColumn.Type, "column");
          string distinctLiteral = literal;
          // For exact types, 1.50 and 1.5, or 2.000 and 2, count as one distinct value. Only
          // literals with a dot are trimmed, so 100 keeps its zeros.
          if (numeric && !floating && distinctLiteral.IndexOf('.') >= 0) distinctLiteral = distinctLiteral.TrimEnd('0').TrimEnd('.');
          double zeroCheck;
          // Every numeric zero, such as 0.00 or a negative zero, collapses to "0".
          if (numeric && double.TryParse(distinctLiteral, NumberStyles.Float, CultureInfo.InvariantCulture, out zeroCheck) && zeroCheck == 0)
            distinctLiteral = "0";
          distinct.Add(distinctLiteral);
          if (!numeric) continue;
          if (floating)
          {
            double parsed = double.Parse(literal, CultureInfo.InvariantCulture);
            // Kahan summation: compensation holds the low-order error of the previous addition and
            // is taken off the next value.
            double adjusted = parsed - compensation, next = floatSum + adjusted;
            compensation = (next - floatSum) - adjusted;
            floatSum = next;
            floatMin = Math.Min(floatMin, parsed); floatMax = Math.Max(floatMax, parsed);
            if (double.IsInfinity(floatSum) || double.IsNaN(floatSum)) summary.Overflow = true;
          }
          else
          {
            // A SqlDecimal cell is used directly; any other cell is parsed from its literal.
            SqlDecimal exact = value is SqlDecimal decimalValue ? decimalValue : SqlDecimal.Parse(literal);
            if (minimumDecimal.IsNull || exact < minimumDecimal) minimumDecimal = exact;
            if (maximumDecimal.IsNull || exact > maximumDecimal) maximumDecimal = exact;
            AddExact(ref sum, ref scale, literal);
          }
        }
        catch (OverflowException) { summary.Overflow = true; }
        catch (SqlTypeException) { summary.Overflow = true; }
        catch (Exception ex) when (ex is DataScriptException || ex is FormatException || ex is System.InvalidCastException) { summary.Supported = false; }
      }
      summary.Distinct = distinct.Count;
      // Statistics need at least one non-null value and no unsupported cell.
      if (numeric && summary.Supported && snapshot.RowCount > summary.Nulls)
      {
        summary.Minimum = floating ? floatMin.ToString("R", CultureInfo.InvariantCulture) : SqlLiteral.Serialize(minimumDecimal, "decimal", "column");
        summary.Maximum = floating ? floatMax.ToString("R", CultureInfo.InvariantCulture) : SqlLiteral.Serialize(maximumDecimal, "decimal", "column");
        if (!floating)
        {
          // Drops trailing fraction zeros, e.g. 12300 at scale 3 (12.300) becomes 123 at scale 1.
          while (scale > 0 && sum % 10 == 0) { sum /= 10; scale--; }
          // More than 38 significant digits, the decimal type's maximum precision, counts as
          // overflow.
          if (BigInteger.Abs(sum).ToString(CultureInfo.InvariantCulture).Length > 38) summary.Overflow = true;
        }
        if (!summary.Overflow)
        {
          summary.Sum = floating ? floatSum.ToString("R", CultureInfo.InvariantCulture) : DecimalText(sum, scale);
          summary.Average = floating ? (floatSum / (snapshot.RowCount - summary.Nulls)).ToString("R", CultureInfo.InvariantCulture) : Average(sum, scale, snapshot.RowCount - summary.Nulls);
        }
      }
      result.Add(summary);
    }
    return result.AsReadOnly();
  }

  /// <summary>
  /// Uses the literal's fraction length as its scale and rescales the running sum first if that
  /// scale is larger. Sum 15 at scale 1 (1.5) plus 2.25 becomes 150 at scale 2 plus 225, giving
  /// 375, which is 3.75.
  /// </summary>
  static void AddExact(ref BigInteger sum, ref int scale, string literal)
  {
    int dot = literal.IndexOf('.'); int valueScale = dot < 0 ? 0 : literal.Length - dot - 1;
    var coefficient = BigInteger.Parse(literal.Replace(".", ""), CultureInfo.InvariantCulture);
    if (valueScale > scale) { sum *= BigInteger.Pow(10, valueScale - scale); scale = valueScale; }
    sum += coefficient * BigInteger.Pow(10, scale - valueScale);
  }

  static string Average(BigInteger sum, int scale, int count)
  {
    // The result keeps at least six fraction digits.
    int resultScale = Math.Max(6, scale);
    var scaled = sum * BigInteger.Pow(10, resultScale - scale);
    var quotient = BigInteger.DivRem(scaled, count, out var remainder);
    // Rounds half away from zero. For 2 / 3, 2,000,000 divided by 3 is 666,666 with remainder 2,
    // and 4 >= 3, so the result is 0.666667.
    if (BigInteger.Abs(remainder) * 2 >= count) quotient += scaled.Sign;
    return DecimalText(quotient, resultScale);
  }

  static string DecimalText(BigInteger coefficient, int scale)
  {
    // Pads so a digit precedes the point: 5 at scale 3 becomes 0005, then 0.005. Trailing fraction
    // zeros and a bare dot are then trimmed.
    string digits = BigInteger.Abs(coefficient).ToString(CultureInfo.InvariantCulture).PadLeft(scale + 1, '0');
    if (scale > 0) digits = digits.Insert(digits.Length - scale, ".").TrimEnd('0').TrimEnd('.');
    return (coefficient.Sign < 0 ? "-" : "") + digits;
  }
}
