/*
 * Immutable column and rowset symbols. A rowset copies its column sequence into an array when it
 * is built, and WithColumns makes a new rowset with the same name, alias, locality and object id
 * but different columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SytaFen.Core.Language
{
    public sealed class SqlColumnSymbol
    {
        public SqlColumnSymbol(string name, string type = "unknown", bool nullable = true, bool identity = false, bool computed = false, bool hasDefault = false)
        {
            Name = name; Type = type; Nullable = nullable; Identity = identity; Computed = computed; HasDefault = hasDefault;
        }
        public string Name { get; }
        public string Type { get; }
        public bool Nullable { get; }
        public bool Identity { get; }
        public bool Computed { get; }
        public bool HasDefault { get; }
        /// <summary>
        /// Identity, computed, timestamp and rowversion columns are excluded, since SQL Server does
        /// not accept supplied values for them in INSERT or UPDATE. The type names are compared
        /// case-insensitively.
        /// </summary>
        public bool Writable { get { return !Identity && !Computed && !string.Equals(Type, "timestamp", StringComparison.OrdinalIgnoreCase) && !string.Equals(Type, "rowversion", StringComparison.OrdinalIgnoreCase); } }
        /// <summary>
        /// For example, a non-null identity int column Id reads "Id : int NOT NULL · IDENTITY",
        /// followed by any localized computed or default suffix.
        /// </summary>
        public string Description { get { return Name + " : " + (Type == "unknown" ? Localization.UiText.Get("Completion.UnknownType") : Type) + (Nullable ? " NULL" : " NOT NULL") + (Identity ? " · IDENTITY" : "") + (Computed ? Localization.UiText.Get("Completion.Computed") : "") + (HasDefault ? Localization.UiText.Get("Completion.Default") : ""); } }
    }

    public sealed class SqlRowsetSymbol
    {
        internal SqlRowsetSymbol(string name, string alias, IEnumerable<SqlColumnSymbol> columns, bool local, int? objectId = null)
        { Name = name; Alias = alias; Columns = columns.ToArray(); IsLocal = local; ObjectId = objectId; }
        public string Name { get; }
        public string Alias { get; }
        public IReadOnlyList<SqlColumnSymbol> Columns { get; }
        public bool IsLocal { get; }
        public int? ObjectId { get; }
        /// <summary>
        /// Uses the alias when it is non-empty. Otherwise it takes the last part of the name as
        /// split by NameParts, and falls back to Name itself when no parts come back.
        /// </summary>
        public string Qualifier { get { return !String.IsNullOrEmpty(Alias) ? Alias : SqlLanguageTokens.NameParts(Name).LastOrDefault() ?? Name; } }
        public SqlRowsetSymbol WithColumns(IEnumerable<SqlColumnSymbol> columns) { return new SqlRowsetSymbol(Name, Alias, columns, IsLocal, ObjectId); }
    }
}
