/*
 * Wraps one metadata query row as a case-insensitive, read-only map from column name to value.
 * Typed accessors read columns by name and treat null and DBNull alike. Every missing column, bad
 * value or failed conversion comes back as a FormatException that names the column. Required
 * accessors reject an absent value. Optional accessors return null for it, but a missing column is
 * still an error for both.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace SytaFen.SsmsExtension.Metadata
{
    internal sealed class MetadataQueryRow
    {
        private readonly IReadOnlyDictionary<string, object> values;

        internal MetadataQueryRow(IEnumerable<KeyValuePair<string, object>> values)
        {
            if (values == null) throw new ArgumentNullException("values");
            // Keys compare ignoring case, so "Name" and "NAME" count as the same column. The
            // duplicate check below rejects such a pair, and lookups by either spelling find the
            // value.
            var copy = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in values)
            {
                // Empty or whitespace-only column names are rejected before the duplicate check,
                // so every stored key can be looked up.
                if (string.IsNullOrWhiteSpace(pair.Key))
                {
                    throw new ArgumentException(
                        "Metadata query column names are required.", "values");
                }

                if (copy.ContainsKey(pair.Key))
                {
                    throw new ArgumentException(
                        "Metadata query column names must be unique.", "values");
                }

                copy.Add(pair.Key, pair.Value);
            }

            // The private copy is wrapped read-only, so the row cannot change after construction.
            this.values = new ReadOnlyDictionary<string, object>(copy);
        }

        internal int RequiredInt32(string name)
        {
            object value = RequiredValue(name);
            try
            {
                // The invariant culture keeps string parsing independent of the user's locale. A
                // string "42" gives 42, and a double 2.5 rounds to even, giving 2. A value above
                // int.MaxValue raises OverflowException, which is rethrown as a column-named
                // FormatException.
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (
                ex is InvalidCastException || ex is FormatException ||
                ex is OverflowException)
            {
                throw Malformed(name, ex);
            }
        }

        internal byte RequiredByte(string name)
        {
            object value = RequiredValue(name);
            try
            {
                // Only 0 through 255 fit. A value of 256 overflows and is reported as malformed.
                return Convert.ToByte(value, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (
                ex is InvalidCastException || ex is FormatException ||
                ex is OverflowException)
            {
                throw Malformed(name, ex);
            }
        }

        internal bool RequiredBoolean(string name)
        {
            object value = RequiredValue(name);
            try
            {
                // Strings must read "True" or "False" (any case). A numeric zero gives false and
                // any other number gives true.
                return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (
                ex is InvalidCastException || ex is FormatException)
            {
                throw Malformed(name, ex);
            }
        }

        internal string RequiredString(string name)
        {
            // A missing column still throws inside OptionalString. A null, empty or
            // whitespace-only value is also rejected here.
            string value = OptionalString(name);
            if (string.IsNullOrWhiteSpace(value))
            {
                throw Malformed(name);
            }

            return value;
        }

        internal string OptionalString(string name)
        {
            object value;
            // A column absent from the row is a shape error even for optional reads. Only the
            // value itself may be null.
            if (!values.TryGetValue(name, out value))
            {
                throw Malformed(name);
            }

            if (value == null || Convert.IsDBNull(value))
            {
                return null;
            }

            // Non-string values, such as an int, are rejected rather than converted to text.
            var text = value as string;
            if (text == null)
            {
                throw Malformed(name);
            }

            return text;
        }

        internal object OptionalValue(string name)
        {
            object value;
            if (!values.TryGetValue(name, out value))
            {
                throw Malformed(name);
            }

            // DBNull is normalised to null, so callers only have to test for one kind of absence.
            return value == null || Convert.IsDBNull(value) ? null : value;
        }

        internal int? OptionalInt32(string name)
        {
            // Absence is resolved first, so the conversion below only ever sees a real value.
            object value = OptionalValue(name);
            if (value == null)
            {
                return null;
            }

            try
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (
                ex is InvalidCastException || ex is FormatException ||
                ex is OverflowException)
            {
                throw Malformed(name, ex);
            }
        }

        private object RequiredValue(string name)
        {
            object value;
            // A missing column, a null and a DBNull are folded into one failure with no inner
            // exception.
            if (!values.TryGetValue(name, out value) || value == null || Convert.IsDBNull(value))
            {
                throw Malformed(name);
            }

            return value;
        }

        /// <summary>
        /// Returns rather than throws, so call sites can write "throw Malformed(...)" and the
        /// compiler sees that the branch ends there.
        /// </summary>
        private static FormatException Malformed(
            string name, Exception innerException = null)
        {
            return new FormatException(
                "The metadata provider returned an invalid value for column '" +
                name + "'.", innerException);
        }
    }
}
