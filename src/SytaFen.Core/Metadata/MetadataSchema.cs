/*
 * Pairs a positive schema id with a schema name that must not be blank, both checked in the
 * constructor.
 */
using System;

namespace SytaFen.Core.Metadata
{
    public sealed class MetadataSchema
    {
        public MetadataSchema(int id, string name)
        {
            if (id <= 0)
                throw new ArgumentOutOfRangeException(nameof(id));
            Id = id;
            Name = Required(name, nameof(name));
        }

        public int Id { get; }
        public string Name { get; }

        /// <summary>
        /// Returns the value unchanged when it has any non-whitespace character; null, empty or
        /// all-whitespace input throws ArgumentException naming parameterName.
        /// </summary>
        private static string Required(string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("A value is required.", parameterName);
            return value;
        }
    }
}
