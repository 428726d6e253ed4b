/*
 * Keeps a single record of the most recent column-metadata lookup, held in one mutable snapshot
 * behind a lock. BeginRequest replaces that snapshot with one keyed by the stamp's tab id and
 * connection version plus an object id. Each Record method then sets its fields only if its stamp,
 * and its object id when it passes one, match that key, so late calls from an earlier request are
 * dropped. Snapshot copies the state into an immutable ColumnMetadataTraceSnapshot, and Format
 * turns that copy into one report line in which unset values read "not-observed".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SytaFen.Core.Context;
using SytaFen.Core.Metadata;

namespace SytaFen.SsmsExtension.Metadata;

internal sealed class ColumnMetadataTrace
{
    /// <summary>
    /// Lock object for `latest`; every read and write goes through it so Snapshot never copies a
    /// half-applied update.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Starts as a placeholder with no tab id, version zero and no object id; BeginRequest replaces
    /// the whole object rather than clearing fields.
    /// </summary>
    private MutableSnapshot latest = MutableSnapshot.NotObserved();

    /// <summary>
    /// A null stamp throws. Values left over from the previous request disappear with the old
    /// snapshot. ObjectResolved is objectId &gt; 0, so 0 or -1 records "no".
    /// </summary>
    internal void BeginRequest(EditorContextStamp stamp, int objectId)
    {
        if (stamp == null)
            throw new ArgumentNullException(nameof(stamp));
        lock (gate)
            latest = MutableSnapshot.Create(stamp, objectId);
    }

    /// <summary>
    /// Passes objectId, so this applies only when tab, version and object id all match. A null
    /// databaseIdentityMatched overwrites any earlier value with null.
    /// </summary>
    internal void RecordContext(EditorContextStamp stamp, int objectId, bool accepted, bool? databaseIdentityMatched)
    {
        Update(stamp, objectId, value =>
        {
            value.DetailsRequested = true;
            value.ContextAccepted = accepted;
            value.DatabaseIdentityMatched = databaseIdentityMatched;
        });
    }

    /// <summary>
    /// A null request is ignored. No object id is given, so only tab and connection version are
    /// checked. DatabaseIdentityMatched overwrites the value set by RecordContext; whichever call
    /// comes last wins.
    /// </summary>
    internal void RecordDescriptorMatch(
        MetadataConnectionRequest request,
        bool tabMatched,
        bool connectionVersionMatched,
        bool databaseIdentityMatched,
        bool descriptorMatched)
    {
        if (request == null)
            return;
        Update(request.ContextStamp, objectId: null, value =>
        {
            value.TabMatched = tabMatched;
            value.ConnectionVersionMatched = connectionVersionMatched;
            value.DatabaseIdentityMatched = databaseIdentityMatched;
            value.DescriptorMatched = descriptorMatched;
        });
    }

    internal void RecordSessionOpen(MetadataConnectionRequest request, bool opened)
    {
        if (request == null)
            return;
        Update(request.ContextStamp, objectId: null, value => value.SessionOpen = opened);
    }

    internal void RecordDatabaseMatch(MetadataConnectionRequest request, bool matched)
    {
        if (request == null)
            return;
        Update(request.ContextStamp, objectId: null, value => value.DatabaseMatched = matched);
    }

    /// <summary>
    /// QueryExecuted is set here, before any rows are counted, so "yes" means the query was
    /// started, not that it succeeded.
    /// </summary>
    internal void RecordColumnQueryStarted(
        MetadataConnectionRequest request,
        int objectId,
        bool parameterValid)
    {
        if (request == null)
            return;
        Update(request.ContextStamp, objectId, value =>
        {
            value.QueryExecuted = true;
            value.ParameterValid = parameterValid;
        });
    }

    internal void RecordColumnQueryRows(
        MetadataConnectionRequest request,
        int objectId,
        int rowCount)
    {
        if (request == null)
            return;
        // Negative counts are clamped, so -1 is recorded as 0.
        Update(request.ContextStamp, objectId, value => value.QueryRows = Math.Max(0, rowCount));
    }

    /// <summary>
    /// Object id comes from details, not from a parameter. State and FailureKind are stored as
    /// their enum names, and ColumnsMapped is the number of columns in details.
    /// </summary>
    internal void RecordProviderResult(MetadataConnectionRequest request, MetadataObjectDetails details)
    {
        if (request == null || details == null)
            return;
        Update(request.ContextStamp, details.ObjectId, value =>
        {
            value.DetailState = details.State.ToString();
            value.Failure = details.FailureKind.ToString();
            value.UnavailableSections = DescribeUnavailable(details.UnavailableSections);
            value.ColumnsMapped = details.Columns.Count;
        });
    }

    internal void RecordCacheResult(MetadataConnectionRequest request, MetadataObjectDetails details)
    {
        if (request == null || details == null)
            return;
        // The cache count sits next to columns-mapped and consumer-result in the same report,
        // which shows at which stage the column count changed.
        Update(request.ContextStamp, details.ObjectId, value => value.CacheResult = details.Columns.Count);
    }

    /// <summary>
    /// Keyed by a bare stamp rather than a request; otherwise it matches the same way as the other
    /// records.
    /// </summary>
    internal void RecordConsumerResult(EditorContextStamp stamp, MetadataObjectDetails details)
    {
        if (stamp == null || details == null)
            return;
        Update(stamp, details.ObjectId, value => value.ConsumerResult = details.Columns.Count);
    }

    /// <summary>
    /// The copy is made under the lock and does not change with later records.
    /// </summary>
    internal ColumnMetadataTraceSnapshot Snapshot()
    {
        lock (gate)
            return latest.ToImmutable();
    }

    /// <summary>
    /// A null snapshot throws. The output is one comma-separated key=value line ending in a
    /// newline, for example "object-id=42, object-resolved=yes, ... query-rows=not-observed".
    /// String fields are appended as they are.
    /// </summary>
    internal static string Format(ColumnMetadataTraceSnapshot snapshot)
    {
        if (snapshot == null)
            throw new ArgumentNullException(nameof(snapshot));
        var report = new StringBuilder();
        report
            .Append("Latest column metadata: object-id=").Append(FormatValue(snapshot.ObjectId))
            .Append(", object-resolved=").Append(FormatValue(snapshot.ObjectResolved))
            .Append(", details-requested=").Append(FormatValue(snapshot.DetailsRequested))
            .Append(", context-accepted=").Append(FormatValue(snapshot.ContextAccepted))
            .Append(", tab-match=").Append(FormatValue(snapshot.TabMatched))
            .Append(", connection-version-match=").Append(FormatValue(snapshot.ConnectionVersionMatched))
            .Append(", database-identity-match=").Append(FormatValue(snapshot.DatabaseIdentityMatched))
            .Append(", descriptor-match=").Append(FormatValue(snapshot.DescriptorMatched))
            .Append(", session-open=").Append(FormatValue(snapshot.SessionOpen))
            .Append(", database-match=").Append(FormatValue(snapshot.DatabaseMatched))
            .Append(", query-executed=").Append(FormatValue(snapshot.QueryExecuted))
            .Append(", query-rows=").Append(FormatValue(snapshot.QueryRows))
            .Append(", parameter-valid=").Append(FormatValue(snapshot.ParameterValid))
            .Append(", detail-state=").Append(snapshot.DetailState)
            .Append(", failure=").Append(snapshot.Failure)
            .Append(", unavailable=").Append(snapshot.UnavailableSections)
            .Append(", columns-mapped=").Append(FormatValue(snapshot.ColumnsMapped))
            .Append(", cache-result=").Append(FormatValue(snapshot.CacheResult))
            .Append(", consumer-result=").Append(FormatValue(snapshot.ConsumerResult))
            .AppendLine();
        return report.ToString();
    }

    /// <summary>
    /// Null stamp or action is silently ignored. The key check and the write happen under the same
    /// lock, so a BeginRequest on another thread cannot swap `latest` between them. A null objectId
    /// skips the object check.
    /// </summary>
    private void Update(
        EditorContextStamp stamp,
        int? objectId,
        Action<MutableSnapshot> update)
    {
        if (stamp == null || update == null)
            return;
        lock (gate)
        {
            if (!latest.Matches(stamp, objectId))
                return;
            update(latest);
        }
    }

    /// <summary>
    /// Maps each name case-insensitively to "columns", "parameters" or "other", then removes
    /// duplicates, sorts ordinally and joins with "|". For example, ["Parameters", "COLUMNS",
    /// "indexes", "triggers"] gives "columns|other|parameters". Null or empty gives "none".
    /// </summary>
    private static string DescribeUnavailable(IReadOnlyList<string> sections)
    {
        if (sections == null || sections.Count == 0)
            return "none";
        string[] values = sections
            .Select(section => string.Equals(section, "columns", StringComparison.OrdinalIgnoreCase)
                ? "columns"
                : string.Equals(section, "parameters", StringComparison.OrdinalIgnoreCase)
                    ? "parameters"
                    : "other")
            .Distinct(StringComparer.Ordinal)
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
        return string.Join("|", values);
    }

    /// <summary>
    /// Invariant culture keeps digits the same under any locale; null prints "not-observed".
    /// </summary>
    private static string FormatValue(int? value) =>
        value.HasValue
            ? value.Value.ToString(CultureInfo.InvariantCulture)
            : "not-observed";

    /// <summary>
    /// Three-state output: "yes", "no", or "not-observed" for null.
    /// </summary>
    private static string FormatValue(bool? value) =>
        !value.HasValue
            ? "not-observed"
            : value.Value ? "yes" : "no";

    /// <summary>
    /// Touched only under `gate`. TabId and ConnectionVersion form the match key; every other field
    /// is an observation that stays null until a matching record sets it.
    /// </summary>
    private sealed class MutableSnapshot
    {
        internal string TabId;
        internal long ConnectionVersion;
        internal int? ObjectId;
        internal bool? ObjectResolved;
        internal bool? DetailsRequested;
        internal bool? ContextAccepted;
        internal bool? TabMatched;
        internal bool? ConnectionVersionMatched;
        internal bool? DatabaseIdentityMatched;
        internal bool? DescriptorMatched;
        internal bool? SessionOpen;
        internal bool? DatabaseMatched;
        internal bool? QueryExecuted;
        internal int? QueryRows;
        internal bool? ParameterValid;
        internal string DetailState;
        internal string Failure;
        internal string UnavailableSections;
        internal int? ColumnsMapped;
        internal int? CacheResult;
        internal int? ConsumerResult;

        /// <summary>
        /// The three string fields get "not-observed" so Format prints text instead of an empty
        /// value; the key fields keep their defaults.
        /// </summary>
        internal static MutableSnapshot NotObserved() => new()
        {
            DetailState = "not-observed",
            Failure = "not-observed",
            UnavailableSections = "not-observed",
        };

        internal static MutableSnapshot Create(EditorContextStamp stamp, int objectId) => new()
        {
            TabId = stamp.TabId,
            ConnectionVersion = stamp.ConnectionVersion,
            ObjectId = objectId,
            ObjectResolved = objectId > 0,
            DetailsRequested = true,
            DetailState = "not-observed",
            Failure = "not-observed",
            UnavailableSections = "not-observed",
        };

        /// <summary>
        /// Tab ids are compared ordinally and versions for equality; the object id is compared only
        /// when given. For example, with tab "A", version 3 and object 42, a record for "A"/3/7 is
        /// ignored, while "A"/3 with no object id applies.
        /// </summary>
        internal bool Matches(EditorContextStamp stamp, int? objectId) =>
            string.Equals(TabId, stamp.TabId, StringComparison.Ordinal)
            && ConnectionVersion == stamp.ConnectionVersion
            && (!objectId.HasValue || ObjectId == objectId);

        /// <summary>
        /// The key fields are not carried over; the snapshot exposes only the observations.
        /// </summary>
        internal ColumnMetadataTraceSnapshot ToImmutable() => new(
            ObjectId,
            ObjectResolved,
            DetailsRequested,
            ContextAccepted,
            TabMatched,
            ConnectionVersionMatched,
            DatabaseIdentityMatched,
            DescriptorMatched,
            SessionOpen,
            DatabaseMatched,
            QueryExecuted,
            QueryRows,
            ParameterValid,
            DetailState,
            Failure,
            UnavailableSections,
            ColumnsMapped,
            CacheResult,
            ConsumerResult);
    }
}

/// <summary>
/// Read-only copy returned by ColumnMetadataTrace.Snapshot; its fields mirror the mutable snapshot
/// minus the tab and version key, and null means the value was not recorded.
/// </summary>
internal sealed class ColumnMetadataTraceSnapshot
{
    internal ColumnMetadataTraceSnapshot(
        int? objectId,
        bool? objectResolved,
        bool? detailsRequested,
        bool? contextAccepted,
        bool? tabMatched,
        bool? connectionVersionMatched,
        bool? databaseIdentityMatched,
        bool? descriptorMatched,
        bool? sessionOpen,
        bool? databaseMatched,
        bool? queryExecuted,
        int? queryRows,
        bool? parameterValid,
        string detailState,
        string failure,
        string unavailableSections,
        int? columnsMapped,
        int? cacheResult,
        int? consumerResult)
    {
        ObjectId = objectId;
        ObjectResolved = objectResolved;
        DetailsRequested = detailsRequested;
        ContextAccepted = contextAccepted;
        TabMatched = tabMatched;
        ConnectionVersionMatched = connectionVersionMatched;
        DatabaseIdentityMatched = databaseIdentityMatched;
        DescriptorMatched = descriptorMatched;
        SessionOpen = sessionOpen;
        DatabaseMatched = databaseMatched;
        QueryExecuted = queryExecuted;
        QueryRows = queryRows;
        ParameterValid = parameterValid;
        DetailState = detailState;
        Failure = failure;
        UnavailableSections = unavailableSections;
        ColumnsMapped = columnsMapped;
        CacheResult = cacheResult;
        ConsumerResult = consumerResult;
    }

    internal int? ObjectId { get; }
    internal bool? ObjectResolved { get; }
    internal bool? DetailsRequested { get; }
    internal bool? ContextAccepted { get; }
    internal bool? TabMatched { get; }
    internal bool? ConnectionVersionMatched { get; }
    internal bool? DatabaseIdentityMatched { get; }
    internal bool? DescriptorMatched { get; }
    internal bool? SessionOpen { get; }
    internal bool? DatabaseMatched { get; }
    internal bool? QueryExecuted { get; }
    internal int? QueryRows { get; }
    internal bool? ParameterValid { get; }
    internal string DetailState { get; }
    internal string Failure { get; }
    internal string UnavailableSections { get; }
    internal int? ColumnsMapped { get; }
    internal int? CacheResult { get; }
    internal int? ConsumerResult { get; }
}
