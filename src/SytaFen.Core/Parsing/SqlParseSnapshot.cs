/*
 * Immutable result of one deep parse of a document version: parse state, fragment type name,
 * diagnostics, and the alias and table-source maps built from it. The shorter constructors chain
 * into the full one, substituting the empty alias and table-source maps.
 */
using System;
using System.Collections.Generic;

namespace SytaFen.Core.Parsing
{
    public sealed class SqlParseSnapshot
    {
        public SqlParseSnapshot(
            long documentVersion,
            SqlParseState state,
            string fragmentTypeName,
            IReadOnlyList<SqlParseDiagnostic> diagnostics)
            : this(documentVersion, state, fragmentTypeName, diagnostics, SqlAliasMap.Empty)
        {
        }

        public SqlParseSnapshot(
            long documentVersion,
            SqlParseState state,
            string fragmentTypeName,
            IReadOnlyList<SqlParseDiagnostic> diagnostics,
            SqlAliasMap aliasMap)
            : this(documentVersion, state, fragmentTypeName, diagnostics, aliasMap, SqlTableSourceMap.Empty)
        {
        }

        public SqlParseSnapshot(
            long documentVersion,
            SqlParseState state,
            string fragmentTypeName,
            IReadOnlyList<SqlParseDiagnostic> diagnostics,
            SqlAliasMap aliasMap,
            SqlTableSourceMap tableSourceMap)
        {
            // Negative versions are rejected here, although SqlTableSourceMap allows -1 for its
            // empty instance.
            if (documentVersion < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(documentVersion));
            }

            DocumentVersion = documentVersion;
            State = state;
            FragmentTypeName = fragmentTypeName;
            // Diagnostics and both maps must be non-null; an empty diagnostic list means a clean
            // parse.
            Diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics));
            AliasMap = aliasMap ?? throw new ArgumentNullException(nameof(aliasMap));
            TableSourceMap = tableSourceMap ?? throw new ArgumentNullException(nameof(tableSourceMap));
        }

        public long DocumentVersion { get; }

        public SqlParseState State { get; }

        public string FragmentTypeName { get; }

        public IReadOnlyList<SqlParseDiagnostic> Diagnostics { get; }

        public SqlAliasMap AliasMap { get; }

        public SqlTableSourceMap TableSourceMap { get; }

        /// <summary>
        /// Depends only on the diagnostic count and not on State, so any diagnostic at all counts
        /// as an error.
        /// </summary>
        public bool HasErrors => Diagnostics.Count != 0;
    }
}
