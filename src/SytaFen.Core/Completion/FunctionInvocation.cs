/*
 * Builds the argument list inserted after a completed function name and marks its parameters as
 * placeholders. Suffix returns an empty string when the next non-whitespace character after the
 * caret is already '('. Otherwise it returns the object's parameter names in ordinal order inside
 * parentheses. Edit turns such an insert into a CompletionEdit with one placeholder per
 * '@'-prefixed name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaFen.Core.Metadata;

namespace SytaFen.Core.Completion;

public static class FunctionInvocation
{
    public static string Suffix(string text, int caret, MetadataSnapshot metadata, int objectId)
    {
        var index = caret;
        while (index < text.Length && char.IsWhiteSpace(text[index])) index++;
        if (index < text.Length && text[index] == '(') return "";
        var parameters = metadata.Parameters.Where(item => item.ObjectId == objectId && item.Ordinal > 0)
            .OrderBy(item => item.Ordinal).ToArray();
        // A function without matching parameters still gets "()".
        return "(" + string.Join(", ", parameters.Select(item => item.Name)) + ")";
    }

    public static CompletionEdit Edit(int start, int length, string insert)
    {
        var placeholders = new List<CompletionPlaceholder>();
        var open = insert.IndexOf('(');
        if (open >= 0 && insert.EndsWith(")", StringComparison.Ordinal))
        {
            // Placeholder offsets are measured within the insert text. Example: for "f(@a, @b)",
            // "@a" sits at offset 2 with length 2, the offset then moves to 5, and " @b" trims to
            // a placeholder at offset 6 with length 2.
            var offset = open + 1;
            var names = insert.Substring(offset, insert.Length - offset - 1).Split(',');
            foreach (var name in names)
            {
                var trimmed = name.Trim();
                if (trimmed.StartsWith("@", StringComparison.Ordinal))
                    placeholders.Add(new CompletionPlaceholder(offset + name.IndexOf(trimmed, StringComparison.Ordinal), trimmed.Length));
                offset += name.Length + 1;
            }
        }
        return new CompletionEdit(start, length, insert, placeholders);
    }
}
