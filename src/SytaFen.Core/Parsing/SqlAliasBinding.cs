/*
 * Holds one alias bound to a possibly multipart object name, together with the text range in which
 * that alias is visible; unlike the table-source binding, the alias here is mandatory.
 */
using System;

namespace SytaFen.Core.Parsing
{
    public sealed class SqlAliasBinding
    {
        public SqlAliasBinding(
            string alias,
            string serverName,
            string databaseName,
            string schemaName,
            string objectName,
            int scopeStart,
            int scopeLength)
        {
            if (string.IsNullOrWhiteSpace(alias))
            {
                throw new ArgumentException("An alias is required.", nameof(alias));
            }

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

            Alias = alias;
            // Missing name parts become empty strings, so consumers never read null for server,
            // database or schema.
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

        /// <summary>
        /// Both ends are inclusive: a scope starting at 10 with length 5 contains positions 10
        /// through 15, which keeps a caret placed just before a subquery's closing parenthesis
        /// inside that subquery's scope.
        /// </summary>
        internal bool Contains(int position)
        {
            return position >= ScopeStart && position <= ScopeStart + ScopeLength;
        }
    }
}
