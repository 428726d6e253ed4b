/*
 * Get-only description of one parameter of a catalog object, validated like MetadataColumn, with
 * null user-type names turned into empty strings. An optional default value is kept in a private
 * field and copied on the way in and on every read when it is a byte array, so callers cannot
 * change the stored bytes.
 */
using System;

namespace SytaFen.Core.Metadata
{
    public sealed class MetadataParameter
    {
        private readonly object defaultValue;

        public MetadataParameter(
            int objectId,
            int ordinal,
            string name,
            string typeName,
            int maximumLength,
            byte precision,
            byte scale,
            bool isOutput,
            bool isTableType,
            string userTypeSchema,
            string userTypeName,
            bool hasDefaultValue = false,
            object defaultValue = null)
        {
            if (objectId <= 0) throw new ArgumentOutOfRangeException(nameof(objectId));
            if (ordinal <= 0) throw new ArgumentOutOfRangeException(nameof(ordinal));
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("A value is required.", nameof(name));
            if (string.IsNullOrWhiteSpace(typeName))
                throw new ArgumentException("A value is required.", nameof(typeName));

            ObjectId = objectId;
            Ordinal = ordinal;
            Name = name;
            TypeName = typeName;
            MaximumLength = maximumLength;
            Precision = precision;
            Scale = scale;
            IsOutput = isOutput;
            IsTableType = isTableType;
            // Null user-type schema and name become empty strings, so these properties are never
            // null.
            UserTypeSchema = userTypeSchema ?? string.Empty;
            UserTypeName = userTypeName ?? string.Empty;
            HasDefaultValue = hasDefaultValue;
            // The copy is taken before the flag check. A non-null default with hasDefaultValue
            // false throws, while hasDefaultValue true with a null default is accepted.
            this.defaultValue = CopyDefaultValue(defaultValue);
            if (!hasDefaultValue && defaultValue != null)
                throw new ArgumentException("A catalog default value requires the has-default flag.", nameof(defaultValue));
        }

        public int ObjectId { get; }
        public int Ordinal { get; }
        public string Name { get; }
        public string TypeName { get; }
        public int MaximumLength { get; }
        public byte Precision { get; }
        public byte Scale { get; }
        public bool IsOutput { get; }
        public bool IsTableType { get; }
        public string UserTypeSchema { get; }
        public string UserTypeName { get; }
        public bool HasDefaultValue { get; }
        /// <summary>
        /// Each read of a byte-array default returns a new clone; other values, including other
        /// reference types, are returned as stored.
        /// </summary>
        public object DefaultValue => CopyDefaultValue(defaultValue);

        private static object CopyDefaultValue(object value)
        {
            return value is byte[] bytes ? (byte[])bytes.Clone() : value;
        }
    }
}
