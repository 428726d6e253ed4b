/*
 * Holds one immutable completion item for a database object. Display and insert text are required
 * and throw ArgumentNullException when null, while a null schema or object name is stored as an
 * empty string.
 */
using System;

namespace SytaFen.Core.Completion;

public sealed class DatabaseObjectSuggestion
{
    public DatabaseObjectSuggestion(
        string displayText,
        string insertText,
        DatabaseObjectSuggestionKind kind,
        string schemaName,
        string objectName)
    {
        DisplayText = displayText ?? throw new ArgumentNullException(nameof(displayText));
        InsertText = insertText ?? throw new ArgumentNullException(nameof(insertText));
        Kind = kind;
        // Callers can read SchemaName and ObjectName without a null check, and an empty string
        // marks a missing name.
        SchemaName = schemaName ?? string.Empty;
        ObjectName = objectName ?? string.Empty;
    }

    public string DisplayText { get; }
    public string InsertText { get; }
    public DatabaseObjectSuggestionKind Kind { get; }
    public string SchemaName { get; }
    public string ObjectName { get; }
}
