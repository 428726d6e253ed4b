/*
 * Get-only description of one column of a catalog object, checked when constructed: the owning
 * object id and the ordinal must be positive, and the name and type name must not be blank.
 */
using System;

namespace SytaFen.Core.Metadata
{
    public sealed class MetadataColumn
    {
        public MetadataColumn(
            int objectId,
            int ordinal,
            string name,
            string typeName,
            int maximumLength,
            byte precision,
            byte scale,
            bool isNullable,
            bool isIdentity = false,
            bool isComputed = false,
            bool hasDefault = false,
            string baseTypeName = null)
        {
            if (objectId <= 0) throw new ArgumentOutOfRangeException(nameof(objectId));
            // Ordinals start at 1; zero or a negative value throws ArgumentOutOfRangeException.
            if (ordinal <= 0) throw new ArgumentOutOfRangeException(nameof(ordinal));
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("A value is required.", nameof(name));
            if (string.IsNullOrWhiteSpace(typeName))
                throw new ArgumentException("A value is required.", nameof(typeName));

            ObjectId = objectId;
            Ordinal = ordinal;
            Name = name;
            TypeName = typeName;
            // A null, empty or whitespace base type name falls back to the type name, so a column
            // typed "Name" with no base type reports "Name" for both.
            BaseTypeName = string.IsNullOrWhiteSpace(baseTypeName) ? typeName : baseTypeName;
            // Length, precision and scale are stored as given, with no range checks.
            MaximumLength = maximumLength;
            Precision = precision;
            Scale = scale;
            IsNullable = isNullable;
            IsIdentity = isIdentity;
            IsComputed = isComputed;
            HasDefault = hasDefault;
        }

        public int ObjectId { get; }
        public int Ordinal { get; }
        public string Name { get; }
        public string TypeName { get; }
        public string BaseTypeName { get; }
        public int MaximumLength { get; }
        public byte Precision { get; }
        public byte Scale { get; }
        public bool IsNullable { get; }
        public bool IsIdentity { get; }
        public bool IsComputed { get; }
        public bool HasDefault { get; }
    }
}
