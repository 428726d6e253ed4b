/*
 * Holds the rows of one metadata query. The constructor copies the caller's sequence into a
 * read-only list, so later changes to the source do not affect this result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SytaFen.SsmsExtension.Metadata
{
    internal sealed class MetadataQueryResult
    {
        private readonly IReadOnlyList<MetadataQueryRow> rows;

        internal MetadataQueryResult(IEnumerable<MetadataQueryRow> rows)
        {
            if (rows == null) throw new ArgumentNullException("rows");
            var copy = new List<MetadataQueryRow>(rows);
            // Any null row rejects the whole result, so readers of Rows never need a null check
            // per row.
            if (copy.Exists(row => row == null))
            {
                throw new ArgumentException(
                    "Metadata query rows cannot contain null values.", "rows");
            }

            this.rows = new ReadOnlyCollection<MetadataQueryRow>(copy);
        }

        internal IReadOnlyList<MetadataQueryRow> Rows
        {
            get { return rows; }
        }
    }
}
