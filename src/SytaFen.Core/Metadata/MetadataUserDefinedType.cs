/*
 * Get-only record of a user-defined type with a positive id, a positive schema id and a name that
 * is not blank; IsTableType is stored without further checks.
 */
using System;

namespace SytaFen.Core.Metadata
{
    public sealed class MetadataUserDefinedType
    {
        public MetadataUserDefinedType(int id, int schemaId, string name, bool isTableType)
        {
            if (id <= 0) throw new ArgumentOutOfRangeException(nameof(id));
            if (schemaId <= 0) throw new ArgumentOutOfRangeException(nameof(schemaId));
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("A value is required.", nameof(name));

            Id = id;
            SchemaId = schemaId;
            Name = name;
            IsTableType = isTableType;
        }

        public int Id { get; }
        public int SchemaId { get; }
        public string Name { get; }
        public bool IsTableType { get; }
    }
}
