/*
 * Records the latest detail-query run for an object, with one section for the columns query and
 * one for the parameters query. BeginRequest sets a key of tab id and connection version, plus the
 * object id, and starts both sections as not observed. Each Record method picks a section by
 * MetadataQueryKind and writes to it only when the request's stamp matches the key; the object id
 * is not compared. Kinds None and ProcedureSignatures are ignored. Snapshot copies the state under
 * the lock, and Format prints a header line followed by one line per section.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using SytaFen.Core.Context;
using SytaFen.Core.Metadata;

namespace SytaFen.SsmsExtension.Metadata;

internal sealed class DetailQueryTrace
{
    private readonly object gate = new();
    /// <summary>
    /// Placeholder with no key and both sections unobserved until the first BeginRequest replaces
    /// it.
    /// </summary>
    private MutableSnapshot latest = MutableSnapshot.NotObserved();

    /// <summary>
    /// A null stamp throws. The new snapshot brings fresh sections, so both clear even if only one
    /// query kind runs afterwards.
    /// </summary>
    internal void BeginRequest(EditorContextStamp stamp, int objectId)
    {
        if (stamp == null)
            throw new ArgumentNullException(nameof(stamp));
        lock (gate)
            latest = MutableSnapshot.Create(stamp, objectId);
    }

    /// <summary>
    /// Negative parameter counts are clamped to 0.
    /// </summary>
    internal void BeginQuery(
        MetadataConnectionRequest request,
        MetadataQueryKind queryKind,
        int parameterCount)
    {
        Update(request, queryKind, value =>
        {
            value.QueryStarted = true;
            value.ParameterCount = Math.Max(0, parameterCount);
        });
    }

    internal void RecordConnectionOpen(
        MetadataConnectionRequest request,
        MetadataQueryKind queryKind,
        bool opened)
    {
        Update(request, queryKind, value => value.ConnectionOpen = opened);
    }

    /// <summary>
    /// Stores whether a command exists and the full name of its runtime type; a null command
    /// records "none", unlike "not-observed" when this is never called.
    /// </summary>
    internal void RecordCommandCreated(
        MetadataConnectionRequest request,
        MetadataQueryKind queryKind,
        object command)
    {
        Update(request, queryKind, value =>
        {
            value.CommandCreated = command != null;
            value.ProviderCommandType = SafeTypeName(command?.GetType());
        });
    }

    /// <summary>
    /// A blank or whitespace mechanism is stored as "none".
    /// </summary>
    internal void RecordParameterSurface(
        MetadataConnectionRequest request,
        MetadataQueryKind queryKind,
        object collection,
        bool exactAddWithValueFound,
        string supportedAddMechanism)
    {
        Update(request, queryKind, value =>
        {
            value.ParameterCollectionFound = collection != null;
            value.ProviderParameterCollectionType = SafeTypeName(collection?.GetType());
            value.ExactAddWithValueFound = exactAddWithValueFound;
            value.SupportedAddMechanism = string.IsNullOrWhiteSpace(supportedAddMechanism)
                ? "none"
                : supportedAddMechanism;
        });
    }

    internal void RecordParameterAddCompleted(
        MetadataConnectionRequest request,
        MetadataQueryKind queryKind,
        bool completed)
    {
        Update(request, queryKind, value => value.ParameterAddCompleted = completed);
    }

    internal void RecordReaderMethod(
        MetadataConnectionRequest request,
        MetadataQueryKind queryKind,
        string method)
    {
        // Only the exact lowercase "async" or "sync" are kept; anything else, such as "Async" or
        // null, becomes "none".
        Update(request, queryKind, value =>
            value.ReaderMethod = method == "async" || method == "sync" ? method : "none");
    }

    internal void RecordReaderCreated(
        MetadataConnectionRequest request,
        MetadataQueryKind queryKind,
        bool created)
    {
        Update(request, queryKind, value => value.ReaderCreated = created);
    }

    /// <summary>
    /// Marks the run as succeeded; a later RecordFailure sets it back to false, so the last call
    /// decides.
    /// </summary>
    internal void RecordRowsRead(
        MetadataConnectionRequest request,
        MetadataQueryKind queryKind,
        int rowCount)
    {
        Update(request, queryKind, value =>
        {
            value.ExecutionSucceeded = true;
            value.RowsRead = Math.Max(0, rowCount);
        });
    }

    internal void RecordMappingCount(
        MetadataConnectionRequest request,
        MetadataQueryKind queryKind,
        int count)
    {
        Update(request, queryKind, value => value.MappingCount = Math.Max(0, count));
    }

    /// <summary>
    /// The exception is unwrapped first. HResult becomes "0x" plus eight uppercase hex digits, so
    /// -1 gives "0xFFFFFFFF". A null exception leaves both the type and the HResult as "none".
    /// </summary>
    internal void RecordFailure(
        MetadataConnectionRequest request,
        MetadataQueryKind queryKind,
        DetailQueryFailureStage stage,
        Exception exception)
    {
        Update(request, queryKind, value =>
        {
            Exception observed = Unwrap(exception);
            value.ExecutionSucceeded = false;
            value.FailureStage = FormatStage(stage);
            value.ExceptionType = SafeTypeName(observed?.GetType());
            value.HResult = observed == null
                ? "none"
                : "0x" + observed.HResult.ToString("X8", CultureInfo.InvariantCulture);
        });
    }

    internal DetailQueryTraceSnapshot Snapshot()
    {
        lock (gate)
            return latest.ToImmutable();
    }

    /// <summary>
    /// A null snapshot throws. Output is three newline-terminated lines: the object id, then
    /// columns, then parameters.
    /// </summary>
    internal static string Format(DetailQueryTraceSnapshot snapshot)
    {
        if (snapshot == null)
            throw new ArgumentNullException(nameof(snapshot));
        var report = new StringBuilder();
        report.AppendLine(
            "Latest detail queries: object-id=" + FormatValue(snapshot.ObjectId));
        AppendSection(report, "columns", snapshot.Columns);
        AppendSection(report, "parameters", snapshot.Parameters);
        return report.ToString();
    }

    private static void AppendSection(
        StringBuilder report,
        string section,
        DetailQuerySectionSnapshot snapshot)
    {
        report
            .Append("Detail query ").Append(section)
            .Append(": query-started=").Append(FormatValue(snapshot.QueryStarted))
            .Append(", command-created=").Append(FormatValue(snapshot.CommandCreated))
            .Append(", provider-command-type=").Append(snapshot.ProviderCommandType)
            .Append(", parameter-count=").Append(FormatValue(snapshot.ParameterCount))
            .Append(", parameter-collection-found=").Append(FormatValue(snapshot.ParameterCollectionFound))
            .Append(", provider-parameter-collection-type=").Append(snapshot.ProviderParameterCollectionType)
            .Append(", exact-addwithvalue=").Append(FormatValue(snapshot.ExactAddWithValueFound))
            .Append(", supported-parameter-add=").Append(snapshot.SupportedAddMechanism)
            .Append(", parameter-add-completed=").Append(FormatValue(snapshot.ParameterAddCompleted))
            .Append(", connection-open=").Append(FormatValue(snapshot.ConnectionOpen))
            .Append(", reader-method=").Append(snapshot.ReaderMethod)
            .Append(", reader-created=").Append(FormatValue(snapshot.ReaderCreated))
            .Append(", execution-succeeded=").Append(FormatValue(snapshot.ExecutionSucceeded))
            .Append(", rows-read=").Append(FormatValue(snapshot.RowsRead))
            .Append(", mapping-count=").Append(FormatValue(snapshot.MappingCount))
            .Append(", failure-stage=").Append(snapshot.FailureStage)
            .Append(", exception-type=").Append(snapshot.ExceptionType)
            .Append(", hresult=").Append(snapshot.HResult)
            .AppendLine();
    }

    /// <summary>
    /// Filters the request and kind before taking the lock. Columns goes to the Columns section and
    /// any other accepted kind to Parameters. Matching uses only tab and version, so a stale object
    /// id from the same tab and version still writes here.
    /// </summary>
    private void Update(
        MetadataConnectionRequest request,
        MetadataQueryKind queryKind,
        Action<MutableSection> update)
    {
        if (request == null
            || update == null
            || queryKind == MetadataQueryKind.None
            || queryKind == MetadataQueryKind.ProcedureSignatures)
        {
            return;
        }
        lock (gate)
        {
            if (!latest.Matches(request.ContextStamp))
                return;
            update(queryKind == MetadataQueryKind.Columns
                ? latest.Columns
                : latest.Parameters);
        }
    }

    /// <summary>
    /// Peels nested TargetInvocationException layers while each has an inner exception. For
    /// example, TIE(TIE(X)) gives X; a TIE with no inner exception is returned as is, and null
    /// stays null.
    /// </summary>
    private static Exception Unwrap(Exception exception)
    {
        Exception observed = exception;
        while (observed is TargetInvocationException { InnerException: not null } invoked)
            observed = invoked.InnerException;
        return observed;
    }

    /// <summary>
    /// Returns "none" for a null type or a type with no full name.
    /// </summary>
    private static string SafeTypeName(Type type) => type?.FullName ?? "none";

    /// <summary>
    /// Stage names in upper snake case; any unlisted value prints "none", the same as no failure.
    /// </summary>
    private static string FormatStage(DetailQueryFailureStage stage) => stage switch
    {
        DetailQueryFailureStage.CreateCommand => "CREATE_COMMAND",
        DetailQueryFailureStage.SetCommandText => "SET_COMMAND_TEXT",
        DetailQueryFailureStage.SetTimeout => "SET_TIMEOUT",
        DetailQueryFailureStage.AddParameters => "ADD_PARAMETERS",
        DetailQueryFailureStage.OpenConnection => "OPEN_CONNECTION",
        DetailQueryFailureStage.ExecuteReader => "EXECUTE_READER",
        DetailQueryFailureStage.ReadRows => "READ_ROWS",
        DetailQueryFailureStage.MapRows => "MAP_ROWS",
        _ => "none",
    };

    private static string FormatValue(int? value) =>
        value.HasValue
            ? value.Value.ToString(CultureInfo.InvariantCulture)
            : "not-observed";

    private static string FormatValue(bool? value) =>
        !value.HasValue
            ? "not-observed"
            : value.Value ? "yes" : "no";

    /// <summary>
    /// Key (TabId, ConnectionVersion), object id and two sections, all accessed only under `gate`.
    /// </summary>
    private sealed class MutableSnapshot
    {
        internal string TabId;
        internal long ConnectionVersion;
        internal int? ObjectId;
        internal MutableSection Columns = MutableSection.NotObserved();
        internal MutableSection Parameters = MutableSection.NotObserved();

        internal static MutableSnapshot NotObserved() => new();

        internal static MutableSnapshot Create(EditorContextStamp stamp, int objectId) => new()
        {
            TabId = stamp.TabId,
            ConnectionVersion = stamp.ConnectionVersion,
            ObjectId = objectId,
        };

        /// <summary>
        /// A null stamp never matches, and the object id plays no part.
        /// </summary>
        internal bool Matches(EditorContextStamp stamp) =>
            stamp != null
            && string.Equals(TabId, stamp.TabId, StringComparison.Ordinal)
            && ConnectionVersion == stamp.ConnectionVersion;

        internal DetailQueryTraceSnapshot ToImmutable() => new(
            ObjectId,
            Columns.ToImmutable(),
            Parameters.ToImmutable());
    }

    private sealed class MutableSection
    {
        internal bool? QueryStarted;
        internal bool? CommandCreated;
        internal string ProviderCommandType;
        internal int? ParameterCount;
        internal bool? ParameterCollectionFound;
        internal string ProviderParameterCollectionType;
        internal bool? ExactAddWithValueFound;
        internal string SupportedAddMechanism;
        internal bool? ParameterAddCompleted;
        internal bool? ConnectionOpen;
        internal string ReaderMethod;
        internal bool? ReaderCreated;
        internal bool? ExecutionSucceeded;
        internal int? RowsRead;
        internal int? MappingCount;
        internal string FailureStage;
        internal string ExceptionType;
        internal string HResult;

        /// <summary>
        /// Descriptive strings start as "not-observed", but the failure fields start as "none", so
        /// a run with no failure reads failure-stage=none.
        /// </summary>
        internal static MutableSection NotObserved() => new()
        {
            ProviderCommandType = "not-observed",
            ProviderParameterCollectionType = "not-observed",
            SupportedAddMechanism = "not-observed",
            ReaderMethod = "not-observed",
            FailureStage = "none",
            ExceptionType = "none",
            HResult = "none",
        };

        internal DetailQuerySectionSnapshot ToImmutable() => new(
            QueryStarted,
            CommandCreated,
            ProviderCommandType,
            ParameterCount,
            ParameterCollectionFound,
            ProviderParameterCollectionType,
            ExactAddWithValueFound,
            SupportedAddMechanism,
            ParameterAddCompleted,
            ConnectionOpen,
            ReaderMethod,
            ReaderCreated,
            ExecutionSucceeded,
            RowsRead,
            MappingCount,
            FailureStage,
            ExceptionType,
            HResult);
    }
}
