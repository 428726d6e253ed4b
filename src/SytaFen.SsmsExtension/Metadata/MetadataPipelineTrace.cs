/*
 * Keeps one latest trace, replaced by each `BeginSession` and identified by the request's tab id
 * and connection version. Database and acquisition results are recorded only while their request
 * still matches that trace, so results from an older session are dropped. `Snapshot` copies the
 * trace under the lock into an immutable snapshot. `Format` renders that snapshot as two lines,
 * with "not-observed" for values never recorded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SytaFen.Core.Diagnostics;
using SytaFen.Core.Metadata;

namespace SytaFen.SsmsExtension.Metadata
{
    /// <summary>
    /// Bounded, redacted evidence for the separate database and object-name stages.
    /// </summary>
    internal sealed class MetadataPipelineTrace
    {
        /// <summary>
        /// Guards `latest`; each method that reads or writes the trace holds it.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Starts with every value unset, so until a session begins `Format` prints "not-observed"
        /// throughout.
        /// </summary>
        private MutableSnapshot latest = MutableSnapshot.NotObserved();

        /// <summary>
        /// Discards all previously recorded database and acquisition values and starts a fresh
        /// trace for this request's stamp.
        /// </summary>
        internal void BeginSession(MetadataConnectionRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            lock (gate)
            {
                latest = MutableSnapshot.Create(request);
            }
        }

        internal void RecordDatabaseContext(MetadataConnectionRequest request, string actualDatabaseName, int actualDatabaseId, bool matchesRequest)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            lock (gate)
            {
                // Stale results are ignored. Example: after a session begins for tab "A" at
                // version 2, a result tagged tab "A" version 1 leaves the trace unchanged.
                if (!latest.Matches(request))
                {
                    return;
                }
                // A null name is stored as empty text, so the output distinguishes a reported but
                // empty name from "not-observed".
                latest.ActualDatabaseName = actualDatabaseName ?? string.Empty;
                latest.ActualDatabaseId = actualDatabaseId;
                latest.DatabaseMatchesRequest = matchesRequest;
            }
        }

        internal void RecordAcquisition(
            MetadataConnectionRequest request,
            IReadOnlyList<MetadataSchema> schemas,
            IReadOnlyList<MetadataObject> objects,
            bool objectsSectionAvailable)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            if (schemas == null)
            {
                throw new ArgumentNullException(nameof(schemas));
            }
            if (objects == null)
            {
                throw new ArgumentNullException(nameof(objects));
            }
            // Only schema ids that occur exactly once count as resolvable. Example: with schema
            // ids 1, 1 and 2, the set is {2}, so an object in schema 1 counts as missing.
            HashSet<int> uniqueSchemaIds = new HashSet<int>(
                schemas.GroupBy(schema => schema.Id)
                    .Where(group => group.Count() == 1)
                    .Select(group => group.Key));
            int tables = 0;
            int views = 0;
            int storedProcedures = 0;
            int scalarFunctions = 0;
            int tableFunctions = 0;
            int sequences = 0;
            int unknown = 0;
            int resolved = 0;
            int system = 0;
            // Counting runs before the lock is taken, so the lock is held only for the final
            // assignments.
            foreach (MetadataObject item in objects)
            {
                if (uniqueSchemaIds.Contains(item.SchemaId))
                {
                    resolved++;
                }
                if (item.IsSystemObject)
                {
                    system++;
                }
                switch (item.Kind)
                {
                    case MetadataObjectKind.Table:
                        tables++;
                        break;
                    case MetadataObjectKind.View:
                        views++;
                        break;
                    case MetadataObjectKind.StoredProcedure:
                        storedProcedures++;
                        break;
                    case MetadataObjectKind.ScalarFunction:
                        scalarFunctions++;
                        break;
                    case MetadataObjectKind.TableValuedFunction:
                        tableFunctions++;
                        break;
                    case MetadataObjectKind.Sequence:
                        sequences++;
                        break;
                    // Any kind not listed above, including values added to the enum later, counts
                    // as unknown.
                    default:
                        unknown++;
                        break;
                }
            }
            lock (gate)
            {
                if (!latest.Matches(request))
                {
                    return;
                }
                latest.ObjectsSectionAvailable = objectsSectionAvailable;
                latest.ObjectCount = objects.Count;
                latest.TableCount = tables;
                latest.ViewCount = views;
                latest.StoredProcedureCount = storedProcedures;
                latest.ScalarFunctionCount = scalarFunctions;
                latest.TableValuedFunctionCount = tableFunctions;
                latest.SequenceCount = sequences;
                latest.UnknownCount = unknown;
                latest.SchemaResolvedCount = resolved;
                // Missing and non-system counts are derived. Example: 10 objects with 7 resolved
                // and 3 system give 3 missing and 7 non-system.
                latest.MissingSchemaCount = objects.Count - resolved;
                latest.SystemObjectCount = system;
                latest.NonSystemObjectCount = objects.Count - system;
            }
        }

        /// <summary>
        /// Copying under the lock means a reader never sees a trace that is half updated.
        /// </summary>
        internal MetadataPipelineTraceSnapshot Snapshot()
        {
            lock (gate)
            {
                return latest.ToImmutable();
            }
        }

        /// <summary>
        /// Two lines, each ending in a newline. The tab id and the connection version are not
        /// printed.
        /// </summary>
        internal static string Format(MetadataPipelineTraceSnapshot snapshot)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }
            StringBuilder result = new StringBuilder();
            result.Append("Latest metadata session: requested-name=")
                .Append(FormatText(snapshot.RequestedDatabaseName))
                .Append(", requested-identity=")
                .Append(FormatText(snapshot.RequestedDatabaseIdentifier))
                .Append(", actual-name=")
                .Append(FormatText(snapshot.ActualDatabaseName))
                .Append(", actual-id=")
                .Append(FormatValue(snapshot.ActualDatabaseId))
                .Append(", database-match=")
                .Append(FormatValue(snapshot.DatabaseMatchesRequest))
                .AppendLine();
            result.Append("Latest metadata acquisition: objects-section=")
                .Append(FormatValue(snapshot.ObjectsSectionAvailable))
                .Append(", rows=")
                .Append(FormatValue(snapshot.ObjectCount))
                .Append(", tables=")
                .Append(FormatValue(snapshot.TableCount))
                .Append(", views=")
                .Append(FormatValue(snapshot.ViewCount))
                .Append(", stored-procedures=")
                .Append(FormatValue(snapshot.StoredProcedureCount))
                .Append(", scalar-functions=")
                .Append(FormatValue(snapshot.ScalarFunctionCount))
                .Append(", table-valued-functions=")
                .Append(FormatValue(snapshot.TableValuedFunctionCount))
                .Append(", sequences=")
                .Append(FormatValue(snapshot.SequenceCount))
                .Append(", unknown=")
                .Append(FormatValue(snapshot.UnknownCount))
                .Append(", schema-resolved=")
                .Append(FormatValue(snapshot.SchemaResolvedCount))
                .Append(", schema-missing=")
                .Append(FormatValue(snapshot.MissingSchemaCount))
                .Append(", system=")
                .Append(FormatValue(snapshot.SystemObjectCount))
                .Append(", non-system=")
                .Append(FormatValue(snapshot.NonSystemObjectCount))
                .AppendLine();
            return result.ToString();
        }

        private static string FormatText(string value)
        {
            // Null becomes "not-observed"; any other text goes through `DiagnosticTextSanitizer`
            // before it is output.
            return value == null ? "not-observed" : DiagnosticTextSanitizer.Sanitize(value, null);
        }

        private static string FormatValue(int? value)
        {
            // The invariant culture keeps digits the same whatever the user's locale.
            return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : "not-observed";
        }

        private static string FormatValue(bool? value)
        {
            if (!value.HasValue)
            {
                return "not-observed";
            }
            return value.Value ? "yes" : "no";
        }

        /// <summary>
        /// Mutable trace fields, read and written only under the outer class's `gate`.
        /// </summary>
        private sealed class MutableSnapshot
        {
            internal string TabId;
            internal long ConnectionVersion;
            internal string RequestedDatabaseName;
            internal string RequestedDatabaseIdentifier;
            internal string ActualDatabaseName;
            internal int? ActualDatabaseId;
            internal bool? DatabaseMatchesRequest;
            internal bool? ObjectsSectionAvailable;
            internal int? ObjectCount;
            internal int? TableCount;
            internal int? ViewCount;
            internal int? StoredProcedureCount;
            internal int? ScalarFunctionCount;
            internal int? TableValuedFunctionCount;
            internal int? SequenceCount;
            internal int? UnknownCount;
            internal int? SchemaResolvedCount;
            internal int? MissingSchemaCount;
            internal int? SystemObjectCount;
            internal int? NonSystemObjectCount;

            internal static MutableSnapshot NotObserved()
            {
                return new MutableSnapshot();
            }

            /// <summary>
            /// Copies only the request's stamp and requested database fields; every observed value
            /// stays null until recorded.
            /// </summary>
            internal static MutableSnapshot Create(MetadataConnectionRequest request)
            {
                return new MutableSnapshot
                {
                    TabId = request.ContextStamp.TabId,
                    ConnectionVersion = request.ContextStamp.ConnectionVersion,
                    RequestedDatabaseName = request.Connection.DatabaseName,
                    RequestedDatabaseIdentifier = request.Connection.DatabaseIdentifier
                };
            }

            /// <summary>
            /// Two traces match only when both the tab id (compared ordinally) and the connection
            /// version are equal.
            /// </summary>
            internal bool Matches(MetadataConnectionRequest request)
            {
                return string.Equals(TabId, request.ContextStamp.TabId, StringComparison.Ordinal)
                    && ConnectionVersion == request.ContextStamp.ConnectionVersion;
            }

            /// <summary>
            /// The tab id and connection version are left out, so the immutable snapshot carries
            /// only requested and observed values.
            /// </summary>
            internal MetadataPipelineTraceSnapshot ToImmutable()
            {
                return new MetadataPipelineTraceSnapshot(
                    RequestedDatabaseName,
                    RequestedDatabaseIdentifier,
                    ActualDatabaseName,
                    ActualDatabaseId,
                    DatabaseMatchesRequest,
                    ObjectsSectionAvailable,
                    ObjectCount,
                    TableCount,
                    ViewCount,
                    StoredProcedureCount,
                    ScalarFunctionCount,
                    TableValuedFunctionCount,
                    SequenceCount,
                    UnknownCount,
                    SchemaResolvedCount,
                    MissingSchemaCount,
                    SystemObjectCount,
                    NonSystemObjectCount);
            }
        }
    }
}
