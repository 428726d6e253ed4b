/*
 * Get-only record of one catalog object, built by a constructor that requires a positive id and
 * schema id and a name that is not blank.
 */
using System;

namespace SytaFen.Core.Metadata
{
    public sealed class MetadataObject
    {
        public MetadataObject(
            int id,
            int schemaId,
            string name,
            MetadataObjectKind kind,
            bool isSystemObject = false,
            bool isClr = false,
            string typeCode = "")
        {
            if (id <= 0) throw new ArgumentOutOfRangeException(nameof(id));
            if (schemaId <= 0) throw new ArgumentOutOfRangeException(nameof(schemaId));
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("A value is required.", nameof(name));

            Id = id;
            SchemaId = schemaId;
            Name = name;
            Kind = kind;
            IsSystemObject = isSystemObject;
            IsClr = isClr;
            // A null type code becomes an empty string, so TypeCode is never null; Kind and the
            // flags are stored without checks.
            TypeCode = typeCode ?? string.Empty;
        }

        public int Id { get; }
        public int SchemaId { get; }
        public string Name { get; }
        public MetadataObjectKind Kind { get; }
        public bool IsSystemObject { get; }
        public bool IsClr { get; }
        public string TypeCode { get; }
    }
}
