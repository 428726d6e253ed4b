/*
 * Records, for diagnostics, how far the most recent procedure-metadata query got: the stage it
 * reached, how its connection was opened and read, which cancellation tokens it saw, what a
 * failing row mapping looked like and what exception ended it. Callers call Begin at the start and
 * then the Record methods as the query moves on. Each Record method goes through Update, which
 * takes the shared lock and replaces the single tracked MutableSnapshot whenever the request's tab
 * id or connection version differs from the one being tracked. Snapshot copies the current state
 * into an immutable ProcedureQueryTraceSnapshot under the same lock, and Format renders that copy
 * as key=value lines. Only one query is kept at a time, so a new request discards the previous
 * trace.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using SytaFen.Core.Metadata;

namespace SytaFen.SsmsExtension.Metadata
{
    internal sealed class ProcedureQueryTrace
    {
        /// <summary>
        /// Guards every read and replacement of latest, so a Record call from another thread cannot
        /// interleave with an update or with Snapshot's copy.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Starts with a null TabId and a stopwatch that has never started, so a Snapshot taken
        /// before any call reports stage and elapsed time as not-observed.
        /// </summary>
        private MutableSnapshot latest = MutableSnapshot.NotObserved();

        /// <summary>
        /// Unlike Update, Begin always replaces the snapshot, even when the request matches the one
        /// being tracked. Calling it again for the same tab and connection version restarts the
        /// stopwatch and clears earlier stages. It throws on a null request, while every Record
        /// method ignores one.
        /// </summary>
        internal void Begin(
            MetadataConnectionRequest request,
            TimeSpan timeout,
            CancellationToken providerToken,
            CancellationToken callerToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            lock (gate)
            {
                // Rounds up to whole milliseconds, so 1.2 ms becomes 2. The checked cast throws
                // OverflowException above int.MaxValue milliseconds, before latest is touched.
                // Negative results such as -1 are later clamped to 0 by Create.
                latest = MutableSnapshot.Create(
                    request,
                    checked((int)Math.Ceiling(timeout.TotalMilliseconds)),
                    providerToken,
                    callerToken);
            }
        }

        internal void RecordSessionObjectCreated(MetadataConnectionRequest request)
        {
            // Stage is overwritten on each call, so it reports the last recorded step rather than
            // the furthest one; calls made out of order move it backwards. This method takes no
            // token, so the cancellation flags are left as they are.
            Update(request, value => value.Stage = ProcedureQueryStage.SessionObjectCreated);
        }

        internal void RecordConnectionState(MetadataConnectionRequest request, string state, CancellationToken cancellationToken)
        {
            Update(request, value =>
            {
                value.Stage = ProcedureQueryStage.ConnectionStateCheck;
                // Matching ignores case, so "open" is stored as "Open". Null or whitespace gives
                // "not-observed", and any other text such as "Connecting" gives "other".
                value.ConnectionStateBeforeOpen = NormalizeConnectionState(state);
                value.ObserveToken(cancellationToken);
            });
        }

        internal void RecordConnectionOpenStart(MetadataConnectionRequest request, string method, CancellationToken cancellationToken)
        {
            Update(request, value =>
            {
                value.Stage = ProcedureQueryStage.ConnectionOpenStart;
                // Matching is case-sensitive: "openasync" or null is stored as "none". The
                // complete call below rewrites the same field, so the value from the later call
                // wins.
                value.OpenMethod = NormalizeOpenMethod(method);
                value.ObserveToken(cancellationToken);
            });
        }

        internal void RecordConnectionOpenComplete(MetadataConnectionRequest request, string method, CancellationToken cancellationToken)
        {
            Update(request, value =>
            {
                value.Stage = ProcedureQueryStage.ConnectionOpenComplete;
                value.OpenMethod = NormalizeOpenMethod(method);
                value.ObserveToken(cancellationToken);
            });
        }

        internal void RecordCommandCreate(MetadataConnectionRequest request, bool created, CancellationToken cancellationToken)
        {
            Update(request, value =>
            {
                value.Stage = ProcedureQueryStage.CommandCreate;
                // Stores the flag as passed, so a failed create reads "no" in the output rather
                // than "not-observed".
                value.CommandCreated = created;
                value.ObserveToken(cancellationToken);
            });
        }

        internal void RecordCommandTextSet(MetadataConnectionRequest request, CancellationToken cancellationToken)
        {
            Update(request, value =>
            {
                value.Stage = ProcedureQueryStage.CommandTextSet;
                value.ObserveToken(cancellationToken);
            });
        }

        internal void RecordCommandTimeout(MetadataConnectionRequest request, int seconds, CancellationToken cancellationToken)
        {
            Update(request, value =>
            {
                value.Stage = ProcedureQueryStage.CommandTimeoutSet;
                // Negative values are clamped, so -1 is stored as 0.
                value.CommandTimeoutSeconds = Math.Max(0, seconds);
                value.ObserveToken(cancellationToken);
            });
        }

        internal void RecordExecuteReaderStart(MetadataConnectionRequest request, string method, CancellationToken cancellationToken)
        {
            Update(request, value =>
            {
                value.Stage = ProcedureQueryStage.ExecuteReaderStart;
                // Only the two exact signatures are kept. Any other text, including
                // "ExecuteReaderAsync()", is stored as "none".
                value.ReaderMethod = NormalizeReaderMethod(method);
                value.ObserveToken(cancellationToken);
            });
        }

        internal void RecordExecuteReaderReturned(MetadataConnectionRequest request, CancellationToken cancellationToken)
        {
            Update(request, value =>
            {
                value.Stage = ProcedureQueryStage.ExecuteReaderReturned;
                value.ObserveToken(cancellationToken);
            });
        }

        internal void RecordReadRowsStart(MetadataConnectionRequest request, CancellationToken cancellationToken)
        {
            Update(request, value =>
            {
                value.Stage = ProcedureQueryStage.ReadRowsStart;
                value.ObserveToken(cancellationToken);
            });
        }

        internal void RecordReadRowsComplete(MetadataConnectionRequest request, int rows, CancellationToken cancellationToken)
        {
            Update(request, value =>
            {
                value.Stage = ProcedureQueryStage.ReadRowsComplete;
                // Clamped like the other counts, so a negative row count is stored as 0.
                value.RowsRead = Math.Max(0, rows);
                value.ObserveToken(cancellationToken);
            });
        }

        internal void RecordMapRowsStart(MetadataConnectionRequest request, CancellationToken cancellationToken)
        {
            Update(request, value =>
            {
                value.Stage = ProcedureQueryStage.MapRowsStart;
                value.ObserveToken(cancellationToken);
            });
        }

        internal void RecordMapRowsComplete(MetadataConnectionRequest request, int mappedSignatures, CancellationToken cancellationToken)
        {
            Update(request, value =>
            {
                value.Stage = ProcedureQueryStage.MapRowsComplete;
                // Negative counts become 0, as with RowsRead.
                value.MappedSignatures = Math.Max(0, mappedSignatures);
                value.ObserveToken(cancellationToken);
            });
        }

        internal void RecordMappingFailure(
            MetadataConnectionRequest request,
            ProcedureSignatureMappingObservation observation,
            Exception exception,
            CancellationToken cancellationToken)
        {
            // Returns before Update, so a null observation neither records anything nor replaces
            // the snapshot for a new request.
            if (observation == null)
            {
                return;
            }

            // Leaves Stage, ExceptionType and HResult alone; those come only from the stage
            // methods and RecordFailure. The exception may be null, in which case no parameter
            // name is taken from it.
            Update(request, value =>
            {
                Exception unwrapped = Unwrap(exception);
                // Only the row index is clamped. The other observation values are copied as they
                // are, so nulls still print as not-observed.
                value.MappingRowIndex = Math.Max(0, observation.RowIndex);
                value.MappingObjectId = observation.ObjectId;
                value.MappingObjectType = NormalizeObjectType(observation.ObjectType);
                value.MappingHasParameter = observation.HasParameter;
                value.MappingParameterId = observation.ParameterId;
                value.MappingMaximumLength = observation.MaximumLength;
                value.MappingPrecision = observation.Precision;
                value.MappingScale = observation.Scale;
                value.MappingIsOutput = observation.IsOutput;
                value.MappingIsTableType = observation.IsTableType;
                value.MappingOperation = FormatMappingOperation(observation.Operation);
                // The cast also accepts ArgumentNullException and ArgumentOutOfRangeException,
                // which derive from ArgumentException. Any other exception type yields a null name
                // and falls back to the operation-based default.
                value.ExceptionParamName = NormalizeExceptionParamName((unwrapped as ArgumentException)?.ParamName, observation.Operation);
                value.ObserveToken(cancellationToken);
            });
        }

        internal void RecordCancelCallback(MetadataConnectionRequest request, CancellationToken cancellationToken)
        {
            Update(request, value =>
            {
                // Set to true here. A snapshot built by Begin starts this at false, while one
                // built by Update leaves it null, so it prints "not-observed" until the callback
                // fires.
                value.CancelCallbackFired = true;
                value.ObserveToken(cancellationToken);
            });
        }

        internal void RecordDispose(MetadataConnectionRequest request)
        {
            Update(request, value =>
            {
                // Dispose takes over the stage only if the query has not completed and no failure
                // has been recorded, so a failure keeps the stage it failed at. A RecordFailure
                // with a null exception leaves ExceptionType "none" and does not block this. The
                // stopwatch keeps running here.
                if (value.Stage != ProcedureQueryStage.Complete &&
                    string.Equals(value.ExceptionType, "none", StringComparison.Ordinal))
                {
                    value.Stage = ProcedureQueryStage.Dispose;
                }
            });
        }

        internal void RecordComplete(MetadataConnectionRequest request)
        {
            Update(request, value =>
            {
                // Completion overwrites any stage, including one left by an earlier failure.
                // Stopping the stopwatch freezes elapsed-ms at this point.
                value.Stage = ProcedureQueryStage.Complete;
                value.Stopwatch.Stop();
            });
        }

        internal void RecordFailure(MetadataConnectionRequest request, Exception exception, CancellationToken cancellationToken)
        {
            Update(request, value =>
            {
                Exception unwrapped = Unwrap(exception);
                // A null exception, or one that unwraps to null, records "none" for both type and
                // HResult, which RecordDispose treats as no failure.
                value.ExceptionType = unwrapped?.GetType().FullName ?? "none";
                value.HResult = unwrapped == null
                    ? "none"
                    : "0x" + unwrapped.HResult.ToString("X8", CultureInfo.InvariantCulture);
                value.ObserveToken(cancellationToken);
                value.Stopwatch.Stop();
            });
        }

        internal ProcedureQueryTraceSnapshot Snapshot()
        {
            lock (gate)
            {
                // The cancellation state is read from the stored tokens at this moment, so two
                // calls can return different values even with no Record call in between.
                return latest.ToImmutable();
            }
        }

        /// <summary>
        /// Static, so it needs no instance or lock and works only on the immutable copy. Keys are
        /// always written in this fixed order, one per line.
        /// </summary>
        internal static string Format(ProcedureQueryTraceSnapshot snapshot)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            var builder = new StringBuilder();
            builder.AppendLine("Latest procedure query:");
            builder.AppendLine("stage=" + snapshot.Stage);
            // Null, meaning the stopwatch never started, prints as "not-observed".
            builder.AppendLine("elapsed-ms=" + FormatValue(snapshot.ElapsedMilliseconds));
            builder.AppendLine("connection-state-before-open=" + snapshot.ConnectionStateBeforeOpen);
            builder.AppendLine("open-method=" + snapshot.OpenMethod);
            builder.AppendLine("command-created=" + FormatValue(snapshot.CommandCreated));
            builder.AppendLine("command-timeout-seconds=" + FormatValue(snapshot.CommandTimeoutSeconds));
            builder.AppendLine("reader-method=" + snapshot.ReaderMethod);
            builder.AppendLine("cancellation-token-can-cancel=" + FormatValue(snapshot.CancellationTokenCanCancel));
            builder.AppendLine("cancellation-requested=" + FormatValue(snapshot.CancellationRequested));
            builder.AppendLine("cancel-callback-fired=" + FormatValue(snapshot.CancelCallbackFired));
            builder.AppendLine("timeout-ms=" + FormatValue(snapshot.TimeoutMilliseconds));
            builder.AppendLine("timeout-fired=" + FormatValue(snapshot.TimeoutFired));
            builder.AppendLine("provider-token-cancelled=" + FormatValue(snapshot.ProviderTokenCancelled));
            builder.AppendLine("rows-read=" + FormatValue(snapshot.RowsRead));
            builder.AppendLine("mapped-signatures=" + FormatValue(snapshot.MappedSignatures));
            builder.AppendLine("row-index=" + FormatValue(snapshot.MappingRowIndex));
            builder.AppendLine("object-id=" + FormatValue(snapshot.MappingObjectId));
            builder.AppendLine("object-type=" + snapshot.MappingObjectType);
            builder.AppendLine("has-parameter=" + FormatValue(snapshot.MappingHasParameter));
            builder.AppendLine("parameter-id=" + FormatValue(snapshot.MappingParameterId));
            builder.AppendLine("max-length=" + FormatValue(snapshot.MappingMaximumLength));
            // The byte values are widened to int? so they print as numbers through the int?
            // overload; null still prints "not-observed".
            builder.AppendLine("precision=" + FormatValue(snapshot.MappingPrecision.HasValue ? (int?)snapshot.MappingPrecision.Value : null));
            builder.AppendLine("scale=" + FormatValue(snapshot.MappingScale.HasValue ? (int?)snapshot.MappingScale.Value : null));
            builder.AppendLine("is-output=" + FormatValue(snapshot.MappingIsOutput));
            builder.AppendLine("is-table-type=" + FormatValue(snapshot.MappingIsTableType));
            builder.AppendLine("mapping-operation=" + snapshot.MappingOperation);
            builder.AppendLine("exception-param-name=" + snapshot.ExceptionParamName);
            builder.AppendLine("exception-type=" + snapshot.ExceptionType);
            builder.AppendLine("hresult=" + snapshot.HResult);
            return builder.ToString();
        }

        /// <summary>
        /// A null request or action is ignored. On a mismatch the fresh snapshot has its stopwatch
        /// started now, but no timeout or tokens, so timeout-fired stays not-observed for that
        /// query. For example, a call for tab "B" while tab "A" is tracked discards all of A's
        /// trace.
        /// </summary>
        private void Update(MetadataConnectionRequest request, Action<MutableSnapshot> update)
        {
            if (request == null || update == null)
            {
                return;
            }

            lock (gate)
            {
                if (!latest.Matches(request))
                {
                    latest = MutableSnapshot.Create(request);
                }

                update(latest);
            }
        }

        /// <summary>
        /// Peels off nested TargetInvocationException layers until it reaches another exception
        /// type or a layer with no inner exception. A null input returns null.
        /// </summary>
        private static Exception Unwrap(Exception exception)
        {
            Exception current = exception;
            while (current is TargetInvocationException && current.InnerException != null)
            {
                current = current.InnerException;
            }

            return current;
        }

        private static string NormalizeConnectionState(string state)
        {
            if (string.Equals(state, "Closed", StringComparison.OrdinalIgnoreCase))
            {
                return "Closed";
            }

            if (string.Equals(state, "Open", StringComparison.OrdinalIgnoreCase))
            {
                return "Open";
            }

            // Null or whitespace means the state was never supplied; any other unknown text is
            // folded into "other".
            return string.IsNullOrWhiteSpace(state) ? "not-observed" : "other";
        }

        private static string NormalizeOpenMethod(string method)
        {
            if (string.Equals(method, "OpenAsync", StringComparison.Ordinal))
            {
                return "OpenAsync";
            }

            if (string.Equals(method, "Open", StringComparison.Ordinal))
            {
                return "Open";
            }

            return "none";
        }

        private static string NormalizeReaderMethod(string method)
        {
            if (string.Equals(method, "ExecuteReaderAsync(CancellationToken)", StringComparison.Ordinal))
            {
                return method;
            }

            // The accepted signature is returned as passed, since it already equals the expected
            // text.
            return string.Equals(method, "ExecuteReader()", StringComparison.Ordinal) ? method : "none";
        }

        private static string NormalizeObjectType(string objectType)
        {
            // Trimming lets padded codes match, so " PC" becomes "PC". Comparison is still
            // case-sensitive, so "p" becomes "other".
            string normalized = objectType == null ? null : objectType.Trim();
            if (string.Equals(normalized, "P", StringComparison.Ordinal))
            {
                return "P";
            }

            if (string.Equals(normalized, "PC", StringComparison.Ordinal))
            {
                return "PC";
            }

            return string.IsNullOrWhiteSpace(normalized) ? "not-observed" : "other";
        }

        /// <summary>
        /// Known names pass through, and any other non-empty name becomes "other". With no name,
        /// the operation decides: ValidateObjectId gives "objectId", ValidateParameterId gives
        /// "ordinal", and anything else gives "none".
        /// </summary>
        private static string NormalizeExceptionParamName(string parameterName, ProcedureSignatureMappingOperation operation)
        {
            switch (parameterName)
            {
                case "objectId":
                case "typeName":
                case "ordinal":
                case "details":
                case "name":
                case "definition":
                case "value":
                    return parameterName;
                default:
                    if (!string.IsNullOrWhiteSpace(parameterName))
                    {
                        return "other";
                    }

                    if (operation == ProcedureSignatureMappingOperation.ValidateObjectId)
                    {
                        return "objectId";
                    }

                    if (operation == ProcedureSignatureMappingOperation.ValidateParameterId)
                    {
                        return "ordinal";
                    }

                    return "none";
            }
        }

        private static string FormatMappingOperation(ProcedureSignatureMappingOperation operation)
        {
            // Any enum value without a case, including an unset default, prints "not-observed".
            switch (operation)
            {
                case ProcedureSignatureMappingOperation.ReadObjectId: return "READ_OBJECT_ID";
                case ProcedureSignatureMappingOperation.ValidateObjectId: return "VALIDATE_OBJECT_ID";
                case ProcedureSignatureMappingOperation.ReadObjectType: return "READ_OBJECT_TYPE";
                case ProcedureSignatureMappingOperation.ValidateObjectType: return "VALIDATE_OBJECT_TYPE";
                case ProcedureSignatureMappingOperation.ReadDefinitionState: return "READ_DEFINITION_STATE";
                case ProcedureSignatureMappingOperation.ProcedureSignatureBuilderConstructor: return "PROCEDURE_SIGNATURE_BUILDER_CONSTRUCTOR";
                case ProcedureSignatureMappingOperation.ProcedureSignatureBuilderLookup: return "PROCEDURE_SIGNATURE_BUILDER_LOOKUP";
                case ProcedureSignatureMappingOperation.ReadHasParameter: return "READ_HAS_PARAMETER";
                case ProcedureSignatureMappingOperation.ReadParameterId: return "READ_PARAMETER_ID";
                case ProcedureSignatureMappingOperation.ValidateParameterId: return "VALIDATE_PARAMETER_ID";
                case ProcedureSignatureMappingOperation.ReadParameterName: return "READ_PARAMETER_NAME";
                case ProcedureSignatureMappingOperation.ReadParameterType: return "READ_PARAMETER_TYPE";
                case ProcedureSignatureMappingOperation.ReadMaximumLength: return "READ_MAX_LENGTH";
                case ProcedureSignatureMappingOperation.ReadPrecision: return "READ_PRECISION";
                case ProcedureSignatureMappingOperation.ReadScale: return "READ_SCALE";
                case ProcedureSignatureMappingOperation.ReadIsOutput: return "READ_IS_OUTPUT";
                case ProcedureSignatureMappingOperation.ReadIsTableType: return "READ_IS_TABLE_TYPE";
                case ProcedureSignatureMappingOperation.ReadUserType: return "READ_USER_TYPE";
                case ProcedureSignatureMappingOperation.ReadHasDefaultValue: return "READ_HAS_DEFAULT_VALUE";
                case ProcedureSignatureMappingOperation.ReadDefaultValueState: return "READ_DEFAULT_VALUE_STATE";
                case ProcedureSignatureMappingOperation.ValidateDefaultValueState: return "VALIDATE_DEFAULT_VALUE_STATE";
                case ProcedureSignatureMappingOperation.MetadataParameterConstructor: return "METADATA_PARAMETER_CONSTRUCTOR";
                case ProcedureSignatureMappingOperation.ParameterCollectionAdd: return "PARAMETER_COLLECTION_ADD";
                case ProcedureSignatureMappingOperation.MetadataObjectDetailsConstructor: return "METADATA_OBJECT_DETAILS_CONSTRUCTOR";
                case ProcedureSignatureMappingOperation.MetadataDefinitionResultConstructor: return "METADATA_DEFINITION_RESULT_CONSTRUCTOR";
                case ProcedureSignatureMappingOperation.MetadataProcedureSignatureConstructor: return "METADATA_PROCEDURE_SIGNATURE_CONSTRUCTOR";
                default: return "not-observed";
            }
        }

        private static string FormatValue(long? value)
        {
            return value.HasValue
                ? value.Value.ToString(CultureInfo.InvariantCulture)
                : "not-observed";
        }

        private static string FormatValue(int? value)
        {
            return value.HasValue
                ? value.Value.ToString(CultureInfo.InvariantCulture)
                : "not-observed";
        }

        private static string FormatValue(bool? value)
        {
            // Null prints "not-observed"; true and false print "yes" and "no".
            if (!value.HasValue)
            {
                return "not-observed";
            }

            return value.Value ? "yes" : "no";
        }

        /// <summary>
        /// Holds one query's trace and is changed only inside the outer class's lock. Nullable
        /// fields separate "never recorded" (null) from a recorded value.
        /// </summary>
        private sealed class MutableSnapshot
        {
            internal string TabId;
            /// <summary>
            /// Together with TabId, identifies which request this snapshot belongs to; Matches
            /// compares both.
            /// </summary>
            internal long ConnectionVersion;
            internal ProcedureQueryStage Stage;
            internal Stopwatch Stopwatch;
            internal string ConnectionStateBeforeOpen;
            internal string OpenMethod;
            internal bool? CommandCreated;
            internal int? CommandTimeoutSeconds;
            internal string ReaderMethod;
            internal bool? CancellationTokenCanCancel;
            internal bool? CancellationRequested;
            internal bool? CancelCallbackFired;
            internal int? TimeoutMilliseconds;
            /// <summary>
            /// Kept so that ToImmutable can read the tokens' live state at snapshot time rather
            /// than only the state seen when they were recorded.
            /// </summary>
            internal CancellationToken? ProviderToken;
            internal CancellationToken? CallerToken;
            internal int? RowsRead;
            internal int? MappedSignatures;
            internal int? MappingRowIndex;
            internal int? MappingObjectId;
            internal string MappingObjectType;
            internal bool? MappingHasParameter;
            internal int? MappingParameterId;
            internal int? MappingMaximumLength;
            internal byte? MappingPrecision;
            internal byte? MappingScale;
            internal bool? MappingIsOutput;
            internal bool? MappingIsTableType;
            internal string MappingOperation;
            internal string ExceptionParamName;
            internal string ExceptionType;
            internal string HResult;

            /// <summary>
            /// Creates the stopwatch without starting it, which is how ToImmutable tells an
            /// unstarted trace from a running one.
            /// </summary>
            internal static MutableSnapshot NotObserved()
            {
                return new MutableSnapshot
                {
                    Stage = ProcedureQueryStage.NotObserved,
                    Stopwatch = new Stopwatch(),
                    ConnectionStateBeforeOpen = "not-observed",
                    OpenMethod = "none",
                    ReaderMethod = "none",
                    MappingObjectType = "not-observed",
                    MappingOperation = "not-observed",
                    ExceptionParamName = "none",
                    ExceptionType = "none",
                    HResult = "none"
                };
            }

            /// <summary>
            /// Reads request.ContextStamp directly, so both the request and its stamp must be
            /// non-null. Starts timing at the moment the snapshot is created.
            /// </summary>
            internal static MutableSnapshot Create(MetadataConnectionRequest request)
            {
                MutableSnapshot value = NotObserved();
                value.TabId = request.ContextStamp.TabId;
                value.ConnectionVersion = request.ContextStamp.ConnectionVersion;
                value.Stopwatch.Start();
                return value;
            }

            internal static MutableSnapshot Create(
                MetadataConnectionRequest request,
                int timeoutMilliseconds,
                CancellationToken providerToken,
                CancellationToken callerToken)
            {
                MutableSnapshot value = Create(request);
                // Clamps negative timeouts to 0. Because this value is set only here,
                // timeout-fired can be computed only for queries started through Begin.
                value.TimeoutMilliseconds = Math.Max(0, timeoutMilliseconds);
                value.ProviderToken = providerToken;
                value.CallerToken = callerToken;
                value.CancelCallbackFired = false;
                // ProviderToken is already set, so this call only updates the two cancellation
                // flags from the provider token.
                value.ObserveToken(providerToken);
                return value;
            }

            internal bool Matches(MetadataConnectionRequest request)
            {
                // A snapshot whose TabId is null, like the initial one, matches only a request
                // whose stamp also has a null TabId and an equal version.
                return request != null &&
                    string.Equals(TabId, request.ContextStamp.TabId, StringComparison.Ordinal) &&
                    ConnectionVersion == request.ContextStamp.ConnectionVersion;
            }

            internal void ObserveToken(CancellationToken token)
            {
                // The flags only ever turn on: null counts as false on the first observation, and
                // once true they stay true. For example, a non-cancellable token gives false, a
                // later cancellable one gives true, and a further non-cancellable token leaves it
                // true.
                CancellationTokenCanCancel = CancellationTokenCanCancel.GetValueOrDefault() || token.CanBeCanceled;
                CancellationRequested = CancellationRequested.GetValueOrDefault() || token.IsCancellationRequested;
                // In a snapshot built by Update, the first cancellable token seen becomes the
                // provider token, which then makes provider-token-cancelled observable.
                if (!ProviderToken.HasValue && token.CanBeCanceled)
                {
                    ProviderToken = token;
                }
            }

            internal ProcedureQueryTraceSnapshot ToImmutable()
            {
                // Null when no provider token was ever stored. In that case timeout-fired is also
                // null.
                bool? providerCancelled = ProviderToken.HasValue ? ProviderToken.Value.IsCancellationRequested : (bool?)null;
                bool callerCancelled = CallerToken.HasValue && CallerToken.Value.IsCancellationRequested;
                // A timeout is inferred when the provider token is cancelled but the caller's
                // token is not. Provider and caller both cancelled gives false, and a missing
                // timeout or provider token gives null.
                bool? timeoutFired = providerCancelled.HasValue && TimeoutMilliseconds.HasValue
                    ? providerCancelled.Value && !callerCancelled
                    : (bool?)null;
                return new ProcedureQueryTraceSnapshot(
                    FormatStage(Stage),
                    Stopwatch.IsRunning || Stopwatch.ElapsedTicks > 0 ? Stopwatch.ElapsedMilliseconds : (long?)null,
                    ConnectionStateBeforeOpen,
                    OpenMethod,
                    CommandCreated,
                    CommandTimeoutSeconds,
                    ReaderMethod,
                    CancellationTokenCanCancel,
                    CancellationRequested.GetValueOrDefault() || providerCancelled.GetValueOrDefault(),
                    CancelCallbackFired,
                    TimeoutMilliseconds,
                    timeoutFired,
                    providerCancelled,
                    RowsRead,
                    MappedSignatures,
                    MappingRowIndex,
                    MappingObjectId,
                    MappingObjectType,
                    MappingHasParameter,
                    MappingParameterId,
                    MappingMaximumLength,
                    MappingPrecision,
                    MappingScale,
                    MappingIsOutput,
                    MappingIsTableType,
                    MappingOperation,
                    ExceptionParamName,
                    ExceptionType,
                    HResult);
            }

            /// <summary>
            /// NotObserved has no case of its own and, like any unlisted value, prints
            /// "not-observed".
            /// </summary>
            private static string FormatStage(ProcedureQueryStage stage)
            {
                switch (stage)
                {
                    case ProcedureQueryStage.SessionObjectCreated: return "SESSION_OBJECT_CREATED";
                    case ProcedureQueryStage.ConnectionStateCheck: return "CONNECTION_STATE_CHECK";
                    case ProcedureQueryStage.ConnectionOpenStart: return "CONNECTION_OPEN_START";
                    case ProcedureQueryStage.ConnectionOpenComplete: return "CONNECTION_OPEN_COMPLETE";
                    case ProcedureQueryStage.CommandCreate: return "COMMAND_CREATE";
                    case ProcedureQueryStage.CommandTextSet: return "COMMAND_TEXT_SET";
                    case ProcedureQueryStage.CommandTimeoutSet: return "COMMAND_TIMEOUT_SET";
                    case ProcedureQueryStage.ExecuteReaderStart: return "EXECUTE_READER_START";
                    case ProcedureQueryStage.ExecuteReaderReturned: return "EXECUTE_READER_RETURNED";
                    case ProcedureQueryStage.ReadRowsStart: return "READ_ROWS_START";
                    case ProcedureQueryStage.ReadRowsComplete: return "READ_ROWS_COMPLETE";
                    case ProcedureQueryStage.MapRowsStart: return "MAP_ROWS_START";
                    case ProcedureQueryStage.MapRowsComplete: return "MAP_ROWS_COMPLETE";
                    case ProcedureQueryStage.Dispose: return "DISPOSE";
                    case ProcedureQueryStage.Complete: return "COMPLETE";
                    default: return "not-observed";
                }
            }
        }
    }
}
