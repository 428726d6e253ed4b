/*
 * Holds a fixed, read-only record of one metadata lookup: which database was asked for, which
 * database actually answered and whether the two matched. It also carries how many objects of each
 * kind were found. Every value is set once through the constructor and only read afterwards.
 * Nullable counts and flags let a caller record a value it never obtained as null instead of zero.
 */
namespace SytaFen.SsmsExtension.Metadata
{
    /// <summary>
    /// Immutable, credential-free diagnostics describing the database that was
    /// requested, the database that answered, and the counts of discovered objects.
    /// </summary>
    internal sealed class MetadataPipelineTraceSnapshot
    {
        /// <summary>
        /// Each argument is stored exactly as given, with no checks. Nothing ensures the per-kind
        /// counts add up to ObjectCount, that SystemObjectCount plus NonSystemObjectCount equals
        /// it, or that DatabaseMatchesRequest agrees with the two database names.
        /// </summary>
        internal MetadataPipelineTraceSnapshot(
            string requestedDatabaseName,
            string requestedDatabaseIdentifier,
            string actualDatabaseName,
            int? actualDatabaseId,
            bool? databaseMatchesRequest,
            bool? objectsSectionAvailable,
            int? objectCount,
            int? tableCount,
            int? viewCount,
            int? storedProcedureCount,
            int? scalarFunctionCount,
            int? tableValuedFunctionCount,
            int? sequenceCount,
            int? unknownCount,
            int? schemaResolvedCount,
            int? missingSchemaCount,
            int? systemObjectCount,
            int? nonSystemObjectCount)
        {
            RequestedDatabaseName = requestedDatabaseName;
            RequestedDatabaseIdentifier = requestedDatabaseIdentifier;
            ActualDatabaseName = actualDatabaseName;
            ActualDatabaseId = actualDatabaseId;
            DatabaseMatchesRequest = databaseMatchesRequest;
            ObjectsSectionAvailable = objectsSectionAvailable;
            ObjectCount = objectCount;
            TableCount = tableCount;
            ViewCount = viewCount;
            StoredProcedureCount = storedProcedureCount;
            ScalarFunctionCount = scalarFunctionCount;
            TableValuedFunctionCount = tableValuedFunctionCount;
            SequenceCount = sequenceCount;
            UnknownCount = unknownCount;
            SchemaResolvedCount = schemaResolvedCount;
            MissingSchemaCount = missingSchemaCount;
            SystemObjectCount = systemObjectCount;
            NonSystemObjectCount = nonSystemObjectCount;
        }

        internal string RequestedDatabaseName { get; }

        internal string RequestedDatabaseIdentifier { get; }

        internal string ActualDatabaseName { get; }

        internal int? ActualDatabaseId { get; }

        /// <summary>
        /// Taken from the caller and not worked out here, so it can be true, false or null whatever
        /// the stored names say.
        /// </summary>
        internal bool? DatabaseMatchesRequest { get; }

        internal bool? ObjectsSectionAvailable { get; }

        internal int? ObjectCount { get; }

        internal int? TableCount { get; }

        internal int? ViewCount { get; }

        internal int? StoredProcedureCount { get; }

        internal int? ScalarFunctionCount { get; }

        internal int? TableValuedFunctionCount { get; }

        internal int? SequenceCount { get; }

        internal int? UnknownCount { get; }

        internal int? SchemaResolvedCount { get; }

        internal int? MissingSchemaCount { get; }

        internal int? SystemObjectCount { get; }

        internal int? NonSystemObjectCount { get; }
    }
}
