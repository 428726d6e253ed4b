/*
 * Holds an immutable, version-stamped list of alias bindings and resolves an alias at a text
 * position to the single binding with the narrowest scope. The constructor copies and validates
 * the bindings. TryResolve keeps bindings that contain the position and match the alias
 * case-insensitively, then keeps only those with the smallest scope length, failing when none or
 * more than one remain.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SytaFen.Core.Parsing
{
    /// <summary>
    /// Offset-bearing source-map projection used by lexical context.
    /// </summary>
    public sealed class SqlAliasMap
    {
        public SqlAliasMap(long documentVersion, IEnumerable<SqlAliasBinding> bindings)
        {
            // -1 is allowed alongside non-negative versions so that Empty can be marked as
            // belonging to no parsed document.
            if (documentVersion < -1)
                throw new ArgumentOutOfRangeException(nameof(documentVersion));
            if (bindings is null)
                throw new ArgumentNullException(nameof(bindings));

            DocumentVersion = documentVersion;
            // Copying here fixes the contents, so later changes to the caller's sequence do not
            // show through Bindings.
            var materialized = new List<SqlAliasBinding>(bindings);
            if (materialized.Exists(candidate => candidate is null))
                throw new ArgumentException("Alias bindings cannot contain null values.", nameof(bindings));
            Bindings = new ReadOnlyCollection<SqlAliasBinding>(materialized);
        }

        /// <summary>
        /// Shared instance with version -1 and no bindings; every TryResolve on it returns false.
        /// </summary>
        public static readonly SqlAliasMap Empty = new SqlAliasMap(-1, Array.Empty<SqlAliasBinding>());

        public long DocumentVersion { get; }
        public IReadOnlyList<SqlAliasBinding> Bindings { get; }

        public bool TryResolve(string alias, int position, out SqlAliasBinding? binding)
        {
            binding = null;
            // Blank aliases and negative positions fail without scanning the bindings.
            if (string.IsNullOrWhiteSpace(alias) || position < 0)
            {
                return false;
            }

            var matches = new List<SqlAliasBinding>();
            foreach (var candidate in Bindings)
            {
                if (candidate.Contains(position) &&
                    string.Equals(candidate.Alias, alias, StringComparison.OrdinalIgnoreCase))
                {
                    matches.Add(candidate);
                }
            }

            if (matches.Count == 0)
                return false;

            // Innermost scope wins. Example: alias "o" bound with scope length 200 for the
            // statement and 40 for a subquery, at a position inside both, resolves to the
            // length-40 binding.
            int mostSpecificLength = int.MaxValue;
            foreach (var match in matches)
            {
                if (match.ScopeLength < mostSpecificLength)
                    mostSpecificLength = match.ScopeLength;
            }

            var specific = new List<SqlAliasBinding>();
            foreach (var match in matches)
            {
                if (match.ScopeLength == mostSpecificLength)
                    specific.Add(match);
            }

            // Two bindings tied at the smallest length, such as the same alias used twice in one
            // query, are treated as ambiguous and resolve to nothing.
            if (specific.Count != 1)
                return false;

            binding = specific[0];
            return true;
        }
    }
}
