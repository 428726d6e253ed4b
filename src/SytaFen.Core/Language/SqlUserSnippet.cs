/*
 * A user-defined snippet, serialized by data contract. It is validated before every expansion, and
 * expansion substitutes caller values for [[name]] placeholders in its body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace SytaFen.Core.Language
{
    [DataContract]
    public sealed class SqlUserSnippet
    {
        [DataMember]
        public string Shortcut { get; set; } = "";
        [DataMember]
        public string Title { get; set; } = "";
        [DataMember]
        public string Body { get; set; } = "";
        public void Validate()
        {
            // The shortcut must be 2 to 32 characters and start with a letter. The body is capped
            // at 32768 characters and at most 32 distinct placeholders.
            if (!Regex.IsMatch(Shortcut ?? "", "^[A-Za-z][A-Za-z0-9_]{1,31}$") || string.IsNullOrWhiteSpace(Title) ||
                Title.Length > 120 || string.IsNullOrWhiteSpace(Body) || Body.Length > 32768 || Placeholders.Count > 32)
                throw new ArgumentException(Localization.UiText.Get("Workspace.SnippetValidation"));
        }
        public string Expand(IReadOnlyDictionary<string, string> values)
        {
            Validate();
            // Placeholders without a value stay as written; when values is null, all of them do.
            return Regex.Replace(Body, @"\[\[([A-Za-z][A-Za-z0-9_]*)\]\]", match => values != null && values.TryGetValue(match.Groups[1].Value, out var value) ? value : match.Value);
        }
        public IReadOnlyList<string> Placeholders
        {
            // Names are distinct, compared case-sensitively, and listed in order of first
            // appearance.
            get { return Regex.Matches(Body ?? "", @"\[\[([A-Za-z][A-Za-z0-9_]*)\]\]").Cast<Match>().Select(match => match.Groups[1].Value).Distinct(StringComparer.Ordinal).ToArray(); }
        }
    }
}
