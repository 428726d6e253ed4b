/*
 * Models a foreign key as a named link from a referencing object to a referenced object, plus its
 * column pairs. MetadataForeignKeyColumn checks a single pair, while
 * MetadataForeignKeyRelationship copies the pairs, sorts them by ordinal and requires the ordinals
 * to run 1, 2, 3 and so on with no gaps or repeats, so Columns can be read in key order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SytaFen.Core.Metadata
{
    public sealed class MetadataForeignKeyColumn
    {
        public MetadataForeignKeyColumn(int ordinal, string referencingColumnName, string referencedColumnName)
        {
            if (ordinal <= 0) throw new ArgumentOutOfRangeException(nameof(ordinal));
            if (string.IsNullOrWhiteSpace(referencingColumnName))
                throw new ArgumentException("A referencing column name is required.", nameof(referencingColumnName));
            if (string.IsNullOrWhiteSpace(referencedColumnName))
                throw new ArgumentException("A referenced column name is required.", nameof(referencedColumnName));

            Ordinal = ordinal;
            ReferencingColumnName = referencingColumnName;
            ReferencedColumnName = referencedColumnName;
        }

        public int Ordinal { get; }
        public string ReferencingColumnName { get; }
        public string ReferencedColumnName { get; }
    }

    public sealed class MetadataForeignKeyRelationship
    {
        public MetadataForeignKeyRelationship(
            int id,
            string name,
            int referencingObjectId,
            int referencedObjectId,
            IEnumerable<MetadataForeignKeyColumn> columns)
        {
            if (id <= 0) throw new ArgumentOutOfRangeException(nameof(id));
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("A relationship name is required.", nameof(name));
            // Both object ids only need to be positive; they may be equal.
            if (referencingObjectId <= 0) throw new ArgumentOutOfRangeException(nameof(referencingObjectId));
            if (referencedObjectId <= 0) throw new ArgumentOutOfRangeException(nameof(referencedObjectId));
            if (columns == null) throw new ArgumentNullException(nameof(columns));

            var ordered = new List<MetadataForeignKeyColumn>(columns);
            // A null sequence throws ArgumentNullException above, while an empty sequence or any
            // null pair throws ArgumentException here, before sorting would read Ordinal from a
            // null element.
            if (ordered.Count == 0 || ordered.Exists(value => value == null))
                throw new ArgumentException("At least one foreign-key column pair is required.", nameof(columns));

            ordered.Sort((left, right) => left.Ordinal.CompareTo(right.Ordinal));
            for (int index = 0; index < ordered.Count; index++)
            {
                // After sorting, the pair at index i must have ordinal i + 1. Example: 2, 1, 3
                // sorts to 1, 2, 3 and passes; 1, 1, 2 fails at index 1 because 1 is not 2; 1, 3
                // fails at index 1 because 3 is not 2.
                if (ordered[index].Ordinal != index + 1)
                    throw new ArgumentException("Foreign-key column ordinals must be unique and contiguous.", nameof(columns));
            }

            Id = id;
            Name = name;
            ReferencingObjectId = referencingObjectId;
            ReferencedObjectId = referencedObjectId;
            // Wraps the sorted private copy, so later changes to the caller's sequence do not
            // affect Columns.
            Columns = new ReadOnlyCollection<MetadataForeignKeyColumn>(ordered);
        }

        public int Id { get; }
        public string Name { get; }
        public int ReferencingObjectId { get; }
        public int ReferencedObjectId { get; }
        public IReadOnlyList<MetadataForeignKeyColumn> Columns { get; }
    }
}
