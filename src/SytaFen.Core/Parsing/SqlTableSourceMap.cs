/*
 * Holds the table sources found in one document version and answers which of them are visible at a
 * position. Each binding carries its own scope range; GetVisible keeps those whose range contains
 * the position and then narrows to the shortest range, treating it as the innermost query.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SytaFen.Core.Parsing
{
    public sealed class SqlTableSourceMap
    {
        /// <summary>
        /// The empty map carries version -1, which is why the constructor accepts -1 but nothing
        /// lower.
        /// </summary>
        public static readonly SqlTableSourceMap Empty =
            new SqlTableSourceMap(-1, Array.Empty<SqlTableSourceBinding>());

        public SqlTableSourceMap(long documentVersion, IEnumerable<SqlTableSourceBinding> bindings)
        {
            if (documentVersion < -1)
            {
                throw new ArgumentOutOfRangeException(nameof(documentVersion));
            }

            if (bindings == null)
            {
                throw new ArgumentNullException(nameof(bindings));
            }

            DocumentVersion = documentVersion;
            // Copying first enumerates the sequence once for both the null check and storage, and
            // later changes to the caller's collection do not reach the map.
            var materialized = new List<SqlTableSourceBinding>(bindings);
            if (materialized.Exists(candidate => candidate == null))
            {
                throw new ArgumentException(
                    "Table-source bindings cannot contain null values.",
                    nameof(bindings));
            }

            Bindings = new ReadOnlyCollection<SqlTableSourceBinding>(materialized);
        }

        public long DocumentVersion { get; }

        public IReadOnlyList<SqlTableSourceBinding> Bindings { get; }

        public IReadOnlyList<SqlTableSourceBinding> GetVisible(int position)
        {
            if (position < 0)
            {
                return Array.Empty<SqlTableSourceBinding>();
            }

            var visible = Bindings.Where(binding => binding.Contains(position)).ToArray();
            if (visible.Length == 0)
            {
                return Array.Empty<SqlTableSourceBinding>();
            }

            // Example: a statement scope 0 to 100 and a subquery scope 20 to 50 both contain
            // position 25, and the minimum length 30 leaves only the subquery's bindings. Ties
            // keep every binding of that length, since sources from one scope share a range.
            var innermostScopeLength = visible.Min(binding => binding.ScopeLength);
            return visible
                .Where(binding => binding.ScopeLength == innermostScopeLength)
                .ToArray();
        }
    }

    public sealed class SqlTableSourceBinding
    {
        public SqlTableSourceBinding(
            string alias,
            string serverName,
            string databaseName,
            string schemaName,
            string objectName,
            int scopeStart,
            int scopeLength)
        {
            if (string.IsNullOrWhiteSpace(objectName))
            {
                throw new ArgumentException("An object name is required.", nameof(objectName));
            }

            if (scopeStart < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(scopeStart));
            }

            if (scopeLength < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(scopeLength));
            }

            // Unlike SqlAliasBinding, the alias is optional and null becomes empty, so unaliased
            // sources are still recorded.
            Alias = alias ?? string.Empty;
            ServerName = serverName ?? string.Empty;
            DatabaseName = databaseName ?? string.Empty;
            SchemaName = schemaName ?? string.Empty;
            ObjectName = objectName;
            ScopeStart = scopeStart;
            ScopeLength = scopeLength;
        }

        public string Alias { get; }

        public string ServerName { get; }

        public string DatabaseName { get; }

        public string SchemaName { get; }

        public string ObjectName { get; }

        public int ScopeStart { get; }

        public int ScopeLength { get; }

        internal bool Contains(int position)
        {
            return position >= ScopeStart && position <= ScopeStart + ScopeLength;
        }
    }
}
