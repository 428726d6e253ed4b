/*
 * Turns grid cell values into bounded display text, and pretty-prints cell text as JSON or XML for
 * viewing. IsNull treats null, DBNull and any INullable reporting IsNull as a null cell. Text
 * renders every other kind with invariant-culture rules and rejects results over
 * MaximumCharacters. Format sends JSON to JsonDisplayFormatter, a single-pass recursive validator
 * and re-indenter, and sends XML through SafeXml, which scans the input once under depth and node
 * limits before parsing it again into an XDocument. Find is a clamped, case-insensitive search
 * within displayed text.
 */
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace SytaFen.Core.Insights;

public static class CellInspector
{
  /// <summary>
  /// Cap of 1,048,576 characters on cell text and on input documents; formatted output may grow to
  /// six times this.
  /// </summary>
  public const int MaximumCharacters = 1024 * 1024;

  public static bool IsNull(object value)
  {
    return value == null || value == System.DBNull.Value || (value is INullable nullable && nullable.IsNull);
  }

  public static string Text(object value)
  {
    if (IsNull(value)) return "NULL";
    string text;
    if (value is string s)
      text = s;
    else if (value is SqlString sqlString)
      text = sqlString.Value;
    else if (value is SqlXml sqlXml)
      text = sqlXml.Value;
    else if (value is byte[] bytes)
    {
      // Each byte becomes two hex digits, plus two characters for the 0x prefix, so the size is
      // checked before the string is built. At 524,287 bytes the text is 2 + 1,048,574 = 1,048,576
      // characters, exactly the limit.
      if (bytes.Length > MaximumCharacters / 2 - 1) throw new System.InvalidOperationException("Cell display limit exceeded.");
      // BitConverter separates pairs with dashes, e.g. bytes 0A and FF give 0A-FF, which becomes
      // 0x0AFF.
      text = "0x" + System.BitConverter.ToString(bytes).Replace("-", "");
    }
    else if (value is System.DateTime dateTime)
      text = dateTime.ToString("O", CultureInfo.InvariantCulture);
    else if (value is System.DateTimeOffset dateTimeOffset)
      text = dateTimeOffset.ToString("O", CultureInfo.InvariantCulture);
    else
      text = System.Convert.ToString(value, CultureInfo.InvariantCulture);
    // One cap for strings, XML and converted values of any type; the byte branch checks earlier to
    // avoid building an oversized string.
    if (text.Length > MaximumCharacters) throw new System.InvalidOperationException("Cell display limit exceeded.");
    return text;
  }

  public static string Format(string text, bool json)
  {
    if (text == null || text.Length > MaximumCharacters) throw new System.ArgumentException("Invalid document size.");
    if (json) return JsonDisplayFormatter.Format(text);
    // XDocument.ToString re-serializes the tree with indentation, which can make the text longer
    // than the input.
    var xml = SafeXml.Load(text, MaximumCharacters).ToString();
    // Output beyond 6,291,456 characters is refused, the same bound that
    // JsonDisplayFormatter.Write applies.
    if (xml.Length > MaximumCharacters * 6L) throw new System.InvalidOperationException("Formatted document limit exceeded.");
    return xml;
  }

  public static int Find(string text, string search, int start)
  {
    if (string.IsNullOrEmpty(search) || text == null) return -1;
    // Start is clamped into 0..text.Length, so a negative start searches from the beginning and a
    // start past the end returns -1 instead of throwing.
    return text.IndexOf(search, System.Math.Max(0, System.Math.Min(start, text.Length)), System.StringComparison.OrdinalIgnoreCase);
  }
}

public static class SafeXml
{
  /// <summary>
  /// Reads the text twice. A streaming pass first checks depth and node count, so an oversized
  /// document fails with XmlException before any tree is built. A second reader with the same
  /// settings then loads the XDocument. DTDs are prohibited, no resolver is used and entity
  /// expansion is capped at zero characters.
  /// </summary>
  public static XDocument Load(string text, int limit)
  {
    if (text == null || text.Length > limit) throw new System.ArgumentException("Invalid XML size.");
    var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = limit, MaxCharactersFromEntities = 0 };
    using (var input = XmlReader.Create(new StringReader(text), settings))
    {
      int nodes = 0;
      // The scan stops at depth above 128 or past 150,000 nodes; the count includes every node the
      // reader returns, end tags and whitespace included.
      while (input.Read()) { if (input.Depth > 128 || ++nodes > 150000) throw new XmlException("XML complexity limit exceeded."); }
    }
    // A new reader is needed because the first one has been consumed and disposed.
    using (var input = XmlReader.Create(new StringReader(text), settings)) return XDocument.Load(input);
  }
}

internal sealed class JsonDisplayFormatter
{
  readonly string text;
  readonly System.Text.StringBuilder output = new System.Text.StringBuilder();
  /// <summary>
  /// Index of the next unread character; each parse method advances it past what it consumed.
  /// </summary>
  int position;
  JsonDisplayFormatter(string text) { this.text = text; }

  internal static string Format(string text)
  {
    var formatter = new JsonDisplayFormatter(text);
    // Trailing whitespace is skipped, and any remaining character fails the parse, e.g. "1 2".
    formatter.Value(0); formatter.White();
    if (formatter.position != text.Length) throw Invalid();
    return formatter.output.ToString();
  }

  void Write(string value)
  {
    // Every append passes through here, so output over 6,291,456 characters throws the same
    // FormatException as a parse error.
    if (output.Length + value.Length > CellInspector.MaximumCharacters * 6) throw Invalid();
    output.Append(value);
  }
  void Line(int depth) { Write("\n" + new string(' ', depth * 2)); }
  void White() { while (position < text.Length && (text[position] == ' ' || text[position] == '\t' || text[position] == '\r' || text[position] == '\n')) position++; }
  void Value(int depth)
  {
    // Nesting deeper than 64 levels is rejected, which also bounds the recursion.
    if (depth > 64) throw Invalid(); White();
    if (position >= text.Length) throw Invalid();
    char ch = text[position];
    if (ch == '{' || ch == '[')
    {
      bool obj = ch == '{'; char end = obj ? '}' : ']'; position++; Write(ch.ToString()); White();
      // Empty containers stay on one line as {} or [].
      if (position < text.Length && text[position] == end) { position++; Write(end.ToString()); return; }
      while (true)
      {
        // Each member starts on a new line indented two spaces per level, e.g. {"a":1} becomes {,
        // then a line with two spaces and "a": 1, then }.
        Line(depth + 1); White();
        if (obj) { String(); White(); Expect(':'); Write(": "); }
        Value(depth + 1); White();
        if (position < text.Length && text[position] == end) { position++; Line(depth); Write(end.ToString()); break; }
        // Anything but the closing bracket must be a comma. In [1,] the ']' after the comma
        // reaches Number and fails there.
        Expect(','); Write(",");
      }
    }
    else if (ch == '"') String();
    else if (ch == 't' || ch == 'f' || ch == 'n')
    {
      // The literal is chosen by its first character and must match in full, so "tru" or "nul"
      // fails.
      string literal = ch == 't' ? "true" : ch == 'f' ? "false" : "null";
      if (position + literal.Length > text.Length || string.CompareOrdinal(text, position, literal, 0, literal.Length) != 0) throw Invalid();
      position += literal.Length; Write(literal);
    }
    else Number();
  }
  void String()
  {
    int start = position; Expect('"');
    while (position < text.Length)
    {
      char ch = text[position++];
      // The whole string, quotes and escapes included, is copied unchanged.
      if (ch == '"') { Write(text.Substring(start, position - start)); return; }
      // Raw control characters must be escaped inside JSON strings.
      if (ch < ' ') throw Invalid();
      if (ch == '\\')
      {
        if (position >= text.Length) throw Invalid(); ch = text[position++];
        if (ch == 'u') for (int i = 0; i < 4; i++) { if (position >= text.Length || !System.Uri.IsHexDigit(text[position++])) throw Invalid(); }
        else if ("\"\\/bfnrt".IndexOf(ch) < 0) throw Invalid();
      }
    }
    // Reaching the end without a closing quote.
    throw Invalid();
  }
  void Number()
  {
    int start = position;
    if (position < text.Length && text[position] == '-') position++;
    // A leading zero stands alone. In [012] reading stops after 0, and the 1 then fails the comma
    // check.
    if (position < text.Length && text[position] == '0') position++; else Digits();
    if (position < text.Length && text[position] == '.') { position++; Digits(); }
    if (position < text.Length && (text[position] == 'e' || text[position] == 'E')) { position++; if (position < text.Length && (text[position] == '+' || text[position] == '-')) position++; Digits(); }
    // The number is copied verbatim and not reformatted.
    Write(text.Substring(start, position - start));
  }
  void Digits()
  {
    int start = position; while (position < text.Length && text[position] >= '0' && text[position] <= '9') position++;
    // Requires at least one digit.
    if (position == start) throw Invalid();
  }
  void Expect(char value) { if (position >= text.Length || text[position++] != value) throw Invalid(); }
  static System.FormatException Invalid() { return new System.FormatException("Invalid or overly complex JSON."); }
}
