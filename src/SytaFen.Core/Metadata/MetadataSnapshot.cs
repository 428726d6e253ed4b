/*
 * Holds an immutable catalog snapshot for one editor context. The public constructor copies each
 * collection into a read-only list, rejects null collections and null items, assigns a
 * process-wide increasing Version and checks that the load state agrees with the failure fields
 * and contents. WithDetails and ForContext build derived snapshots through the private
 * constructor, which reuses the source's lists and Version, so a restamped or enriched snapshot
 * keeps the identity of the load it came from. Unavailable builds the empty failure form, and
 * ForCompatibleContext restamps only when the tab and connection version match.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using SytaFen.Core.Context;

namespace SytaFen.Core.Metadata
{
    public sealed class MetadataSnapshot
    {
        /// <summary>
        /// Shared by all instances and incremented atomically, so snapshots built on different
        /// threads get distinct versions.
        /// </summary>
        private static long nextVersion;

        public MetadataSnapshot(
            EditorContextStamp contextStamp,
            MetadataLoadState state,
            IEnumerable<MetadataSchema> schemas,
            IEnumerable<MetadataObject> objects,
            IEnumerable<MetadataColumn> columns,
            IEnumerable<MetadataParameter> parameters,
            IEnumerable<MetadataUserDefinedType> userDefinedTypes,
            MetadataFailureKind failureKind = MetadataFailureKind.None,
            IEnumerable<string> unavailableSections = null,
            IEnumerable<MetadataForeignKeyRelationship> relationships = null)
        {
            ContextStamp = contextStamp ?? throw new ArgumentNullException(nameof(contextStamp));
            State = state;
            Schemas = Copy(schemas, nameof(schemas));
            Objects = Copy(objects, nameof(objects));
            Columns = Copy(columns, nameof(columns));
            Parameters = Copy(parameters, nameof(parameters));
            UserDefinedTypes = Copy(userDefinedTypes, nameof(userDefinedTypes));
            Relationships = Copy(
                relationships ?? Array.Empty<MetadataForeignKeyRelationship>(),
                nameof(relationships));
            FailureKind = failureKind;
            UnavailableSections = Copy(
                unavailableSections ?? Array.Empty<string>(),
                nameof(unavailableSections));
            // Taken before validation, so a constructor call that throws below still uses up a
            // number; versions are distinct and increasing but may skip values.
            Version = Interlocked.Increment(ref nextVersion);

            // Rules checked in order: Available has no failure and no unavailable section, and any
            // other state needs both. For example, Available with failure None and no sections
            // passes, while Available with one section throws.
            if (state == MetadataLoadState.Available
                && (failureKind != MetadataFailureKind.None || UnavailableSections.Count != 0))
            {
                throw new ArgumentException(
                    "Available metadata cannot contain unavailable sections or a failure.",
                    nameof(state));
            }

            if (state != MetadataLoadState.Available
                && (failureKind == MetadataFailureKind.None || UnavailableSections.Count == 0))
            {
                throw new ArgumentException(
                    "Partial and unavailable metadata must identify a failure and at least one unavailable section.",
                    nameof(state));
            }

            // An Unavailable snapshot must be empty in all six catalog lists, and WithDetails
            // keeps that true by refusing to enrich it.
            if (state == MetadataLoadState.Unavailable
                && (Schemas.Count != 0 || Objects.Count != 0 || Columns.Count != 0
                    || Parameters.Count != 0 || UserDefinedTypes.Count != 0
                    || Relationships.Count != 0))
            {
                throw new ArgumentException(
                    "Unavailable metadata cannot contain catalog values.",
                    nameof(state));
            }
        }

        public EditorContextStamp ContextStamp { get; }
        public MetadataLoadState State { get; }
        public IReadOnlyList<MetadataSchema> Schemas { get; }
        public IReadOnlyList<MetadataObject> Objects { get; }
        public IReadOnlyList<MetadataColumn> Columns { get; }
        public IReadOnlyList<MetadataParameter> Parameters { get; }
        public IReadOnlyList<MetadataUserDefinedType> UserDefinedTypes { get; }
        public IReadOnlyList<MetadataForeignKeyRelationship> Relationships { get; }
        public MetadataFailureKind FailureKind { get; }
        public IReadOnlyList<string> UnavailableSections { get; }
        public long Version { get; }

        /// <summary>
        /// Returns a copy with columns and parameters replaced, keeping the stamp, state, other
        /// lists and Version. The private constructor skips the public validation, which still
        /// holds because the state is unchanged and Unavailable is refused here.
        /// </summary>
        public MetadataSnapshot WithDetails(
            IEnumerable<MetadataColumn> columns,
            IEnumerable<MetadataParameter> parameters)
        {
            if (columns == null)
            {
                throw new ArgumentNullException(nameof(columns));
            }

            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            if (State == MetadataLoadState.Unavailable)
            {
                throw new InvalidOperationException("Unavailable catalogs cannot be enriched.");
            }

            return new MetadataSnapshot(ContextStamp, this, columns, parameters);
        }

        /// <summary>
        /// Returns null instead of throwing when the stamp is null or names another tab or
        /// connection version; other parts of the stamp may differ, and the result carries the
        /// argument's stamp.
        /// </summary>
        public MetadataSnapshot ForCompatibleContext(EditorContextStamp contextStamp)
        {
            if (contextStamp == null || ContextStamp.TabId != contextStamp.TabId
                || ContextStamp.ConnectionVersion != contextStamp.ConnectionVersion)
            {
                return null;
            }

            return ForContext(contextStamp);
        }

        internal MetadataSnapshot ForContext(EditorContextStamp contextStamp)
        {
            if (contextStamp == null)
            {
                throw new ArgumentNullException(nameof(contextStamp));
            }

            // An equal stamp returns this same instance; otherwise the lists are shared and only
            // the stamp changes.
            return ContextStamp.Equals(contextStamp) ? this
                : new MetadataSnapshot(contextStamp, this);
        }

        /// <summary>
        /// A null stamp or null section is rejected by the public constructor with an exception.
        /// </summary>
        public static MetadataSnapshot Unavailable(
            EditorContextStamp stamp,
            MetadataFailureKind failureKind,
            string section = "catalog")
        {
            if (failureKind == MetadataFailureKind.None)
            {
                throw new ArgumentOutOfRangeException(nameof(failureKind));
            }

            return new MetadataSnapshot(
                stamp,
                MetadataLoadState.Unavailable,
                Array.Empty<MetadataSchema>(),
                Array.Empty<MetadataObject>(),
                Array.Empty<MetadataColumn>(),
                Array.Empty<MetadataParameter>(),
                Array.Empty<MetadataUserDefinedType>(),
                failureKind,
                new string[] { section });
        }

        /// <summary>
        /// Shares the source's read-only lists rather than copying them, and keeps its Version;
        /// null columns or parameters mean the source's are kept.
        /// </summary>
        private MetadataSnapshot(
            EditorContextStamp contextStamp,
            MetadataSnapshot source,
            IEnumerable<MetadataColumn> columns = null,
            IEnumerable<MetadataParameter> parameters = null)
        {
            ContextStamp = contextStamp;
            State = source.State;
            Schemas = source.Schemas;
            Objects = source.Objects;
            Columns = columns == null ? source.Columns : Copy(columns, nameof(columns));
            Parameters = parameters == null
                ? source.Parameters
                : Copy(parameters, nameof(parameters));
            UserDefinedTypes = source.UserDefinedTypes;
            Relationships = source.Relationships;
            FailureKind = source.FailureKind;
            UnavailableSections = source.UnavailableSections;
            Version = source.Version;
        }

        private static IReadOnlyList<T> Copy<T>(
            IEnumerable<T> values,
            string parameterName)
        {
            if (values == null)
            {
                throw new ArgumentNullException(parameterName);
            }

            // Copying first means later changes to the caller's sequence don't reach the snapshot,
            // and the sequence is enumerated only once.
            var copy = new List<T>(values);

            // For a non-nullable value-type T this test is false for every item.
            if (copy.Exists(value => value == null))
            {
                throw new ArgumentException(
                    "Metadata collections cannot contain null values.",
                    parameterName);
            }

            return new ReadOnlyCollection<T>(copy);
        }
    }
}
