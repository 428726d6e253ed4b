using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SytaFen.Core.Insights;

// Separates tool and monitoring statements (catalog views, DMVs, system procedures, SSMS probes)
// from the user's own workload so the performance list shows application queries first.
public static class WorkloadQueryClassifier
{
  /// <summary>
  /// One name part: bracketed with "]]" as an escaped bracket, double-quoted, or a bare word that
  /// may contain @, # and $.
  /// </summary>
  const string Name = @"(?:\[(?:[^\]]|\]\])*\]|""[^""]*""|[\w@#$]+)";
  /// <summary>
  /// Comments and string literals are blanked first, so names inside them are never taken as
  /// sources.
  /// </summary>
  static readonly Regex Noise = new(@"--[^\r\n]*|/\*[\s\S]*?\*/|N?'(?:[^']|'')*'", RegexOptions.Compiled);
  static readonly Regex Source = new(@"\b(?:FROM|JOIN|APPLY|INTO|UPDATE|EXEC(?:UTE)?)\s+(" + Name + @"(?:\s*\.\s*" + Name + @"?)*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
  static readonly Regex Cte = new(@"(?:\bWITH|,)\s*(" + Name + @")\s*(?:\([^()]*\)\s*)?AS\s*\(", RegexOptions.IgnoreCase | RegexOptions.Compiled);
  static readonly Regex Probe = new(@"@@\w+|\b(?:SERVERPROPERTY|DATABASEPROPERTYEX|HAS_PERMS_BY_NAME|IS_SRVROLEMEMBER|IS_MEMBER)\s*\(", RegexOptions.IgnoreCase | RegexOptions.Compiled);

  public static bool IsManagementQuery(string text, bool isInternal, bool isSystemModule, long moduleId)
  {
    if (isInternal || isSystemModule) return true;
    // Any statement belonging to a module with a nonzero id counts as user workload.
    if (moduleId != 0 || string.IsNullOrWhiteSpace(text)) return false;
    string sql = Noise.Replace(text, " ").Trim();
    // Batches whose parameter list starts with @_msparam are treated as tool queries.
    if (sql.StartsWith("(@_msparam", StringComparison.OrdinalIgnoreCase)) return true;
    var ctes = new HashSet<string>(Cte.Matches(sql).Cast<Match>().Select(m => Unquote(m.Groups[1].Value)), StringComparer.OrdinalIgnoreCase);
    // Single-part references to CTEs, variables (@) and temp tables (#) are ignored as sources.
    var names = Source.Matches(sql).Cast<Match>().Select(m => Regex.Split(m.Groups[1].Value, @"\s*\.\s*").Select(Unquote).ToArray())
      .Where(p => !(p.Length == 1 && (ctes.Contains(p[0]) || p[0].StartsWith("@", StringComparison.Ordinal) || p[0].StartsWith("#", StringComparison.Ordinal))))
      .ToArray();
    // Without any remaining source, only an @@ variable or property/permission call marks the text
    // as management. Otherwise every source must be a system object.
    return names.Length == 0 ? Probe.IsMatch(sql) : names.All(IsSystem);
  }

  static bool IsSystem(string[] parts)
  {
    // Parts are read from the right, so "db.sys.objects" gives name, schema and database.
    string name = parts[parts.Length - 1], schema = parts.Length > 1 ? parts[parts.Length - 2] : "", database = parts.Length > 2 ? parts[parts.Length - 3] : "";
    // Unqualified or dbo names starting with sp_ or xp_ count as system procedures.
    return Same(schema, "sys") || Same(schema, "INFORMATION_SCHEMA") || Same(database, "master") || Same(database, "msdb")
      || ((schema.Length == 0 || Same(schema, "dbo")) && (name.StartsWith("sp_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("xp_", StringComparison.OrdinalIgnoreCase)));
  }

  static bool Same(string left, string right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
  /// <summary>
  /// Strips one pair of delimiters and undoes "]]" escaping.
  /// </summary>
  static string Unquote(string name) => name.Length > 1 && (name[0] == '[' || name[0] == '"') ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name;
}
