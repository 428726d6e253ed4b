/*
 * Runs metadata SELECTs and data reads over a provider connection that is reached mostly through
 * reflection, and records diagnostic progress at each stage. ExecuteSelectAsync moves the work to
 * the thread pool, unwraps reflection's TargetInvocationException and calls ExecuteSelect.
 * ExecuteSelect first calls EnsureDatabaseContext, which, once per session and under a lock, opens
 * the connection, switches to the requested database and confirms its name and id with an identity
 * query. ExecuteProviderSelect then builds a command by reflection, sets its text, timeout and
 * parameters, executes a reader and copies the rows into a MetadataQueryResult. ReadDataAsync
 * instead uses a typed DbConnection and streams values to a callback, and Dispose releases the
 * connection, and the owner if it is a different object, only once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using SytaFen.Core.Completion;
using SytaFen.Core.DataScripting;
using SytaFen.Core.Diagnostics;
using SytaFen.Core.Metadata;
using SytaFen.SsmsExtension.DataScripting;

namespace SytaFen.SsmsExtension.Metadata
{
    internal sealed class ReflectionMetadataQuerySession : IDataReadSession, ISsmsMetadataQuerySession, ISsmsMetadataSession, IDisposable
    {
        /// <summary>
        /// Provider connection used through reflection for metadata queries and cast to
        /// DbConnection for data reads; this session disposes it.
        /// </summary>
        private readonly object connection;
        /// <summary>
        /// Released in Dispose alongside the connection unless it is the same instance; it may be
        /// null.
        /// </summary>
        private readonly object owner;
        private readonly ProcedureQueryTrace procedureQueryTrace;
        /// <summary>
        /// Guards databaseContextVerified so that concurrent callers open and verify the database
        /// only once.
        /// </summary>
        private readonly object databaseContextGate = new object();
        /// <summary>
        /// Reads back which database the connection is actually in; EnsureDatabaseContext requires
        /// exactly one row with database_name and database_id.
        /// </summary>
        private static readonly MetadataSelectCommand DatabaseIdentityCommand =
            MetadataSelectCommand.Create(
                "SELECT DB_NAME() AS database_name, DB_ID() AS database_id",
                default(TimeSpan?),
                default(IReadOnlyDictionary<string, object>),
                MetadataQueryKind.General);
        /// <summary>
        /// Set only after the identity check passes. A failed check leaves it false, so the next
        /// call repeats the whole open-and-verify sequence.
        /// </summary>
        private bool databaseContextVerified;
        /// <summary>
        /// Set once any procedure-signature query runs; it decides whether Dispose reports to
        /// procedureQueryTrace.
        /// </summary>
        private bool procedureQueryObserved;
        /// <summary>
        /// Holds 0 or 1 and is flipped atomically by Dispose, so the release runs once even when
        /// Dispose is called concurrently.
        /// </summary>
        private int disposed;

        internal ReflectionMetadataQuerySession(
            MetadataConnectionRequest request,
            object connection,
            object owner,
            ProcedureQueryTrace procedureQueryTrace = null)
        {
            // The request and the connection are required; the owner may be null.
            this.Request = request ?? throw new ArgumentNullException(nameof(request));
            this.connection = connection ?? throw new ArgumentNullException(nameof(connection));
            this.owner = owner;
            // Falls back to the shared runtime trace when none is injected.
            this.procedureQueryTrace = procedureQueryTrace ?? DiagnosticsRuntime.ProcedureQuery;
            this.EffectiveIdentity = request.Connection.EffectiveIdentity;
        }

        public MetadataConnectionRequest Request { get; }

        public string EffectiveIdentity { get; }

        internal object ServerConnectionOwner
        {
            get { return this.owner; }
        }

        /// <summary>
        /// The argument, disposal and cancellation checks run synchronously, so these failures
        /// reach the caller before any task is created.
        /// </summary>
        public Task<MetadataQueryResult> ExecuteSelectAsync(
            MetadataSelectCommand command,
            CancellationToken cancellationToken)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            this.ThrowIfDisposed();
            cancellationToken.ThrowIfCancellationRequested();

            // Because the token is also passed to Task.Run, a token cancelled before the delegate
            // starts yields a cancelled task without running the query.
            return Task.Run(
                () =>
                {
                    try
                    {
                        return this.ExecuteSelect(command, cancellationToken);
                    }
                    catch (TargetInvocationException exception) when (exception.InnerException != null)
                    {
                        // Calls made through reflection wrap provider failures. Rethrowing the
                        // inner exception with its captured stack lets callers catch the
                        // provider's own exception type. Throw never returns, so the bare throw
                        // only closes the catch block.
                        ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                        throw;
                    }
                },
                cancellationToken);
        }

        /// <summary>
        /// Each row is offered to row as an accessor from ordinal to value, and a false return
        /// stops the read early. The accessor reads the live reader, so it is valid only during
        /// that callback. With SequentialAccess, columns must be read in ascending ordinal order.
        /// </summary>
        public Task ReadDataAsync(DataReadPlan plan, Func<Func<int, object>, bool> row, CancellationToken token)
        {
            if (plan == null || row == null)
                throw new ArgumentNullException();
            return Task.Run(() =>
            {
                this.ThrowIfDisposed();
                token.ThrowIfCancellationRequested();
                // Runs the same once-per-session open and database check as the metadata queries
                // before this command executes.
                this.EnsureDatabaseContext(token, MetadataQueryKind.General);
                // Unlike the metadata path, data reads require a concrete DbConnection rather than
                // reflection.
                var provider = this.connection as System.Data.Common.DbConnection
                    ?? throw new InvalidOperationException("Unsupported provider data reader.");
                using (var command = provider.CreateCommand())
                {
                    command.CommandText = plan.CommandText;
                    command.CommandType = System.Data.CommandType.Text;
                    // Uses a fixed 30-second provider timeout, independent of any metadata command
                    // timeout.
                    command.CommandTimeout = 30;
                    // Cancellation calls Cancel on the running command. Any exception from Cancel
                    // is swallowed, so the callback itself never throws.
                    using (token.Register(() => { try { command.Cancel(); } catch { } }))
                    using (var reader = command.ExecuteReader(
                        System.Data.CommandBehavior.SingleResult | System.Data.CommandBehavior.SequentialAccess))
                    {
                        // A count plan expects a single column, and any other plan expects one
                        // column per planned column. For example, 5 planned columns against 6
                        // returned throws.
                        int expected = plan.Kind == DataReadKind.Count ? 1 : plan.Columns.Count;
                        if (reader.FieldCount != expected)
                            throw new InvalidOperationException(
                                "The source schema changed. Reopen the generator.");
                        int produced = 0;
                        while (reader.Read())
                        {
                            token.ThrowIfCancellationRequested();
                            // Row ceiling: a count allows 1 row, and other reads allow MaximumRows
                            // + 1. For example, MaximumRows 100 accepts 101 rows, and the 102nd
                            // throws.
                            if (++produced > (plan.Kind == DataReadKind.Count ? 1 : plan.MaximumRows + 1))
                                throw new InvalidOperationException(
                                    "Unexpected data reader row limit.");
                            // The callback receives a delegate rather than values, so only the
                            // columns it asks for are read.
                            if (!row((ordinal) => ReadValue(reader, ordinal, plan))) return;
                        }
                    }
                }
            }, token);
        }

        /// <summary>
        /// Every kind checks for null first, and counts come back as 64-bit integers. Text and
        /// binary columns return a TextReader or Stream over the column rather than a materialized
        /// value, decimal and numeric return the provider-specific value, and everything else uses
        /// GetValue.
        /// </summary>
        private static object ReadValue(
            System.Data.Common.DbDataReader reader, int ordinal, DataReadPlan plan)
        {
            if (reader.IsDBNull(ordinal)) return DBNull.Value;
            if (plan.Kind == DataReadKind.Count) return reader.GetInt64(ordinal);
            // Columns are looked up by ordinal, so the order of plan.Columns must match the SELECT
            // list.
            string type = plan.Columns[ordinal].Type;
            if (SqlLiteral.IsText(type)) return reader.GetTextReader(ordinal);
            if (SqlLiteral.IsBinary(type)) return reader.GetStream(ordinal);
            if (type == "decimal" || type == "numeric") return reader.GetProviderSpecificValue(ordinal);
            return reader.GetValue(ordinal);
        }


        public void Dispose()
        {
            // Only the first caller proceeds, and later calls return at once.
            if (Interlocked.Exchange(ref this.disposed, 1) != 0)
            {
                return;
            }

            // Both objects are released even if the first Dispose fails. The connection's
            // exception wins over the owner's and is rethrown only after both attempts.
            Exception failure = null;
            try
            {
                (this.connection as IDisposable)?.Dispose();
            }
            catch (Exception exception)
            {
                failure = exception;
            }

            // Skips a second Dispose when the owner and the connection are the same object.
            if (!ReferenceEquals(this.connection, this.owner))
            {
                try
                {
                    (this.owner as IDisposable)?.Dispose();
                }
                catch (Exception exception)
                {
                    if (failure == null)
                    {
                        failure = exception;
                    }
                }
            }

            if (failure != null)
            {
                // When release fails, the procedure trace gets a failure entry instead of a
                // dispose entry.
                if (this.procedureQueryObserved)
                {
                    this.procedureQueryTrace.RecordFailure(this.Request, failure, CancellationToken.None);
                }

                throw failure;
            }

            if (this.procedureQueryObserved)
            {
                this.procedureQueryTrace.RecordDispose(this.Request);
            }
        }

        /// <summary>
        /// Verifies the session on first use and logs connection-open success or failure for each
        /// query, then executes it. For procedure-signature queries, an open failure is also
        /// reported at the SESSION_OPEN stage, and the original exception is rethrown unchanged.
        /// </summary>
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "The isolated provider reports failure without exposing an unbounded provider exception.")]
        private MetadataQueryResult ExecuteSelect(MetadataSelectCommand command, CancellationToken cancellationToken)
        {
            this.ThrowIfDisposed();
            // The flag is set before any work, so Dispose reports to the procedure trace even when
            // this query fails.
            if (command.QueryKind == MetadataQueryKind.ProcedureSignatures)
            {
                this.procedureQueryObserved = true;
            }

            DiagnosticsRuntime.DetailQueries.BeginQuery(
                this.Request,
                command.QueryKind,
                command.Parameters.Count);
            try
            {
                this.EnsureDatabaseContext(cancellationToken, command.QueryKind);
                DiagnosticsRuntime.DetailQueries.RecordConnectionOpen(
                    this.Request,
                    command.QueryKind,
                    true);
            }
            catch (Exception exception)
            {
                DiagnosticsRuntime.DetailQueries.RecordConnectionOpen(
                    this.Request,
                    command.QueryKind,
                    false);
                DiagnosticsRuntime.DetailQueries.RecordFailure(
                    this.Request,
                    command.QueryKind,
                    DetailQueryFailureStage.OpenConnection,
                    exception);
                if (command.QueryKind == MetadataQueryKind.ProcedureSignatures)
                {
                    this.procedureQueryTrace.RecordFailure(
                        this.Request,
                        exception,
                        cancellationToken);
                    DiagnosticsRuntime.ProcedureSignatures.RecordSignatureFailure(
                        this.Request,
                        "SESSION_OPEN",
                        exception,
                        "none");
                }

                throw;
            }

            // Checked after the context is ready, so a cancellation that arrives during the open
            // stops the query before any command is created.
            cancellationToken.ThrowIfCancellationRequested();
            return this.ExecuteProviderSelect(command, cancellationToken);
        }

        /// <summary>
        /// Builds and runs one provider command through reflection. It is called both for callers'
        /// commands and, from inside the context lock, for the identity probe. failureStage
        /// advances before each step, so the catch reports the step that threw. For example, a
        /// throw in AddParameters is logged as AddParameters and, for procedure signatures, as
        /// QUERY_EXECUTE.
        /// </summary>
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "The isolated provider reports failure without exposing an unbounded provider exception.")]
        private MetadataQueryResult ExecuteProviderSelect(
            MetadataSelectCommand command,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            object providerCommand = null;
            DetailQueryFailureStage failureStage = DetailQueryFailureStage.CreateCommand;
            try
            {
                // Only a public, parameterless CreateCommand is accepted.
                MethodInfo createCommand = this.connection.GetType().GetMethod(
                    "CreateCommand",
                    BindingFlags.Instance | BindingFlags.Public,
                    binder: null,
                    new Type[] { },
                    modifiers: null);
                if (createCommand == null)
                {
                    // The missing method is logged with a null command before the throw.
                    DiagnosticsRuntime.DetailQueries.RecordCommandCreated(
                        this.Request,
                        command.QueryKind,
                        null);
                    throw new MissingMethodException(this.connection.GetType().FullName, "CreateCommand");
                }

                providerCommand = createCommand.Invoke(this.connection, null);
                if (command.QueryKind == MetadataQueryKind.ProcedureSignatures)
                {
                    this.procedureQueryTrace.RecordCommandCreate(
                        this.Request,
                        providerCommand != null,
                        cancellationToken);
                }

                DiagnosticsRuntime.DetailQueries.RecordCommandCreated(
                    this.Request,
                    command.QueryKind,
                    providerCommand);
                // A null command is logged above, before this check, so the diagnostics show that
                // it came back empty.
                if (providerCommand == null)
                {
                    throw new InvalidOperationException(
                        "The SSMS metadata connection returned no command.");
                }

                failureStage = DetailQueryFailureStage.SetCommandText;
                SetRequiredProperty(providerCommand, "CommandText", command.CommandText);
                if (command.QueryKind == MetadataQueryKind.ProcedureSignatures)
                {
                    this.procedureQueryTrace.RecordCommandTextSet(this.Request, cancellationToken);
                }

                failureStage = DetailQueryFailureStage.SetTimeout;
                // Rounds the timeout up to whole seconds with a floor of 1. For example, 2.1 s
                // becomes 3, and zero or negative becomes 1. The checked cast makes a value beyond
                // the int range throw OverflowException instead of wrapping.
                var timeoutSeconds = Math.Max(
                    1,
                    checked((int)Math.Ceiling(command.Timeout.TotalSeconds)));
                SetRequiredProperty(providerCommand, "CommandTimeout", timeoutSeconds);
                if (command.QueryKind == MetadataQueryKind.ProcedureSignatures)
                {
                    this.procedureQueryTrace.RecordCommandTimeout(
                        this.Request,
                        timeoutSeconds,
                        cancellationToken);
                }

                failureStage = DetailQueryFailureStage.AddParameters;
                // Logs the step as incomplete first. AddParameters records true only after every
                // parameter is added, so a throw partway through leaves only this false entry for
                // the step.
                DiagnosticsRuntime.DetailQueries.RecordParameterAddCompleted(
                    this.Request,
                    command.QueryKind,
                    false);
                this.AddParameters(providerCommand, command, command.QueryKind);

                // The registration stays active until reading finishes, so cancellation during
                // execution or row reading calls Cancel on the provider command. It is disposed
                // before the command's own Dispose in the outer finally, so a late cancellation
                // does not reach a disposed command.
                using (cancellationToken.Register(() =>
                {
                    if (command.QueryKind == MetadataQueryKind.ProcedureSignatures)
                    {
                        this.procedureQueryTrace.RecordCancelCallback(
                            this.Request,
                            cancellationToken);
                    }

                    TryCancel(providerCommand);
                }))
                {
                    CompletionCommitSideEffectScope.Record(CompletionSideEffect.QueryExecution);
                    failureStage = DetailQueryFailureStage.ExecuteReader;
                    DiagnosticsRuntime.DetailQueries.RecordReaderCreated(
                        this.Request,
                        command.QueryKind,
                        false);
                    var reader = this.ExecuteReader(providerCommand, command.QueryKind, cancellationToken);
                    if (command.QueryKind == MetadataQueryKind.ProcedureSignatures)
                    {
                        DiagnosticsRuntime.ProcedureSignatures.RecordSignatureQueryExecuted(
                            this.Request,
                            true,
                            null);
                    }

                    // The reader is disposed here, before the command is disposed in the outer
                    // finally.
                    try
                    {
                        failureStage = DetailQueryFailureStage.ReadRows;
                        if (command.QueryKind == MetadataQueryKind.ProcedureSignatures)
                        {
                            this.procedureQueryTrace.RecordReadRowsStart(
                                this.Request,
                                cancellationToken);
                        }

                        var result = ReadRows(reader, cancellationToken);
                        if (command.QueryKind == MetadataQueryKind.ProcedureSignatures)
                        {
                            this.procedureQueryTrace.RecordReadRowsComplete(
                                this.Request,
                                result.Rows.Count,
                                cancellationToken);
                        }

                        DiagnosticsRuntime.DetailQueries.RecordRowsRead(
                            this.Request,
                            command.QueryKind,
                            result.Rows.Count);
                        return result;
                    }
                    finally
                    {
                        (reader as IDisposable)?.Dispose();
                    }
                }
            }
            catch (Exception exception)
            {
                // Logs the stage that was reached and rethrows unchanged. For procedure
                // signatures, an OperationCanceledException is tagged "underlying".
                DiagnosticsRuntime.DetailQueries.RecordFailure(
                    this.Request,
                    command.QueryKind,
                    failureStage,
                    exception);
                if (command.QueryKind == MetadataQueryKind.ProcedureSignatures)
                {
                    this.procedureQueryTrace.RecordFailure(
                        this.Request,
                        exception,
                        cancellationToken);
                    DiagnosticsRuntime.ProcedureSignatures.RecordSignatureFailure(
                        this.Request,
                        ProcedureSignatureFailureStage(failureStage),
                        exception,
                        exception is OperationCanceledException ? "underlying" : "none");
                }

                throw;
            }
            finally
            {
                (providerCommand as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Succeeds at most once per session. Under the lock it opens the connection if it is
        /// closed, calls ChangeDatabase with the requested name and runs the identity query. The
        /// name must match ignoring case, and the id must match when the requested identifier
        /// parses. For example, a request for "Sales" with identifier "7" passes against sales/7
        /// and throws against sales/8.
        /// </summary>
        private void EnsureDatabaseContext(CancellationToken cancellationToken, MetadataQueryKind queryKind)
        {
            lock (this.databaseContextGate)
            {
                if (this.databaseContextVerified)
                {
                    return;
                }

                // Runs on every attempt that is not yet verified, including retries after a
                // mismatch.
                DiagnosticsRuntime.MetadataPipeline.BeginSession(this.Request);
                this.EnsureOpen(cancellationToken, queryKind);
                cancellationToken.ThrowIfCancellationRequested();
                var changeDatabase = this.connection.GetType().GetMethod(
                    "ChangeDatabase",
                    BindingFlags.Instance | BindingFlags.Public,
                    binder: null,
                    new[] { typeof(string) },
                    modifiers: null);
                if (changeDatabase == null)
                {
                    throw new MissingMethodException(this.connection.GetType().FullName, "ChangeDatabase");
                }

                // ChangeDatabase runs on each verification attempt, so a retry switches the
                // database again.
                changeDatabase.Invoke(this.connection, new object[] { this.Request.Connection.DatabaseName });
                cancellationToken.ThrowIfCancellationRequested();
                // Calls ExecuteProviderSelect directly. ExecuteSelect would re-enter this method,
                // the lock is re-entrant for the same thread and databaseContextVerified is still
                // false, so that path would recurse without end.
                var identity = this.ExecuteProviderSelect(
                    DatabaseIdentityCommand,
                    cancellationToken);
                // Exactly one row is required; zero rows or several rows count as a malformed
                // reply.
                if (identity == null || identity.Rows.Count != 1)
                {
                    throw new FormatException(
                        "The SSMS metadata connection returned an invalid database identity.");
                }

                var actualName = identity.Rows[0].RequiredString("database_name");
                var actualIdentifier = identity.Rows[0].RequiredInt32("database_id");
                var databaseMatch = StringComparer.OrdinalIgnoreCase.Equals(
                    actualName,
                    this.Request.Connection.DatabaseName);
                // NumberStyles.None accepts digits only, so a null, blank, signed or padded
                // identifier skips the id comparison and the name alone decides.
                if (int.TryParse(
                    this.Request.Connection.DatabaseIdentifier,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var expectedIdentifier))
                {
                    databaseMatch = databaseMatch && expectedIdentifier == actualIdentifier;
                }

                // The match result goes to three diagnostic sinks before a mismatch throws, so a
                // failed check is still recorded.
                DiagnosticsRuntime.MetadataPipeline.RecordDatabaseContext(
                    this.Request,
                    actualName,
                    actualIdentifier,
                    databaseMatch);
                DiagnosticsRuntime.ColumnMetadata.RecordDatabaseMatch(
                    this.Request,
                    databaseMatch);
                DiagnosticsRuntime.ProcedureSignatures.RecordDatabaseMatch(
                    this.Request,
                    databaseMatch);
                if (!databaseMatch)
                {
                    throw new InvalidOperationException(
                        "The isolated metadata connection did not select the requested database.");
                }

                this.databaseContextVerified = true;
            }
        }

        /// <summary>
        /// Reduces the detail stages to three labels. CreateCommand and ReadRows keep their own
        /// labels, and every other stage, such as SetTimeout or ExecuteReader, reports
        /// QUERY_EXECUTE.
        /// </summary>
        private static string ProcedureSignatureFailureStage(DetailQueryFailureStage stage)
        {
            switch (stage)
            {
                case DetailQueryFailureStage.CreateCommand:
                    return "COMMAND_CREATE";
                case DetailQueryFailureStage.ReadRows:
                    return "READ_ROWS";
                default:
                    return "QUERY_EXECUTE";
            }
        }

        /// <summary>
        /// Reads the public State property by name and opens only when its text equals "Closed",
        /// ignoring case. Any other state, or a missing property that yields null, counts as
        /// already open. It prefers OpenAsync(CancellationToken), blocking on its task, and falls
        /// back to a parameterless Open.
        /// </summary>
        private void EnsureOpen(CancellationToken cancellationToken, MetadataQueryKind queryKind)
        {
            var state = this.connection.GetType()
                .GetProperty("State", BindingFlags.Instance | BindingFlags.Public)
                ?.GetValue(this.connection)?.ToString();
            if (queryKind == MetadataQueryKind.ProcedureSignatures)
            {
                this.procedureQueryTrace.RecordConnectionState(
                    this.Request,
                    state,
                    cancellationToken);
            }

            if (!StringComparer.OrdinalIgnoreCase.Equals(state, "Closed"))
            {
                if (queryKind == MetadataQueryKind.ProcedureSignatures)
                {
                    this.procedureQueryTrace.RecordConnectionOpenComplete(
                        this.Request,
                        "none",
                        cancellationToken);
                }

                return;
            }

            var openAsync = this.connection.GetType().GetMethod(
                "OpenAsync",
                BindingFlags.Instance | BindingFlags.Public,
                binder: null,
                new[] { typeof(CancellationToken) },
                modifiers: null);
            if (openAsync != null)
            {
                if (queryKind == MetadataQueryKind.ProcedureSignatures)
                {
                    this.procedureQueryTrace.RecordConnectionOpenStart(
                        this.Request,
                        "OpenAsync",
                        cancellationToken);
                }

                // Blocks this pool thread until the open completes; the token is passed so the
                // provider can abort the open.
                AwaitTask(openAsync.Invoke(
                    this.connection,
                    new object[] { cancellationToken }));
                if (queryKind == MetadataQueryKind.ProcedureSignatures)
                {
                    this.procedureQueryTrace.RecordConnectionOpenComplete(
                        this.Request,
                        "OpenAsync",
                        cancellationToken);
                }

                return;
            }

            var open = this.connection.GetType().GetMethod(
                "Open",
                BindingFlags.Instance | BindingFlags.Public,
                binder: null,
                new Type[] { },
                modifiers: null);
            if (open == null)
            {
                throw new MissingMethodException(this.connection.GetType().FullName, "Open");
            }

            // The synchronous Open takes no token, so cancellation is checked before and after it.
            cancellationToken.ThrowIfCancellationRequested();
            if (queryKind == MetadataQueryKind.ProcedureSignatures)
            {
                this.procedureQueryTrace.RecordConnectionOpenStart(
                    this.Request,
                    "Open",
                    cancellationToken);
            }

            open.Invoke(this.connection, null);
            cancellationToken.ThrowIfCancellationRequested();
            if (queryKind == MetadataQueryKind.ProcedureSignatures)
            {
                this.procedureQueryTrace.RecordConnectionOpenComplete(
                    this.Request,
                    "Open",
                    cancellationToken);
            }
        }

        /// <summary>
        /// Procedure-signature queries always use the synchronous ExecuteReader(). Other kinds use
        /// ExecuteReaderAsync(CancellationToken) when the command type exposes it. Either way, the
        /// raw reader object is returned for ReadRows to consume by reflection.
        /// </summary>
        private object ExecuteReader(object command, MetadataQueryKind queryKind, CancellationToken cancellationToken)
        {
            var executeReaderAsync = command.GetType().GetMethod(
                "ExecuteReaderAsync",
                BindingFlags.Instance | BindingFlags.Public,
                binder: null,
                new[] { typeof(CancellationToken) },
                modifiers: null);
            if (queryKind != MetadataQueryKind.ProcedureSignatures
                && executeReaderAsync != null)
            {
                DiagnosticsRuntime.DetailQueries.RecordReaderMethod(
                    this.Request,
                    queryKind,
                    "async");
                if (queryKind == MetadataQueryKind.ProcedureSignatures)
                {
                    this.procedureQueryTrace.RecordExecuteReaderStart(
                        this.Request,
                        "ExecuteReaderAsync(CancellationToken)",
                        cancellationToken);
                }

                // Waits on the task, then reads its Result by reflection, because the task's
                // generic type is not known here.
                var reader = AwaitTaskResult(executeReaderAsync.Invoke(
                    command,
                    new object[] { cancellationToken }));
                if (queryKind == MetadataQueryKind.ProcedureSignatures)
                {
                    this.procedureQueryTrace.RecordExecuteReaderReturned(
                        this.Request,
                        cancellationToken);
                }

                DiagnosticsRuntime.DetailQueries.RecordReaderCreated(
                    this.Request,
                    queryKind,
                    reader != null);
                return reader;
            }

            var executeReader = command.GetType().GetMethod(
                "ExecuteReader",
                BindingFlags.Instance | BindingFlags.Public,
                binder: null,
                new Type[] { },
                modifiers: null);
            if (executeReader == null)
            {
                DiagnosticsRuntime.DetailQueries.RecordReaderMethod(
                    this.Request,
                    queryKind,
                    "none");
                throw new MissingMethodException(command.GetType().FullName, "ExecuteReader");
            }

            // The synchronous call takes no token, so this is the last cancellation point before
            // the command runs.
            cancellationToken.ThrowIfCancellationRequested();
            DiagnosticsRuntime.DetailQueries.RecordReaderMethod(
                this.Request,
                queryKind,
                "sync");
            if (queryKind == MetadataQueryKind.ProcedureSignatures)
            {
                this.procedureQueryTrace.RecordExecuteReaderStart(
                    this.Request,
                    "ExecuteReader()",
                    cancellationToken);
            }

            var syncReader = executeReader.Invoke(command, null);
            if (queryKind == MetadataQueryKind.ProcedureSignatures)
            {
                this.procedureQueryTrace.RecordExecuteReaderReturned(
                    this.Request,
                    cancellationToken);
            }

            DiagnosticsRuntime.DetailQueries.RecordReaderCreated(
                this.Request,
                queryKind,
                syncReader != null);
            return syncReader;
        }

        /// <summary>
        /// Reads all rows through public FieldCount, GetName, GetValue and Read found by
        /// reflection, copying each row into name/value pairs in column order. FieldCount is read
        /// once before the first Read, so every row gets the same number of pairs. Cancellation is
        /// checked before each Read.
        /// </summary>
        private static MetadataQueryResult ReadRows(object reader, CancellationToken cancellationToken)
        {
            if (reader == null)
            {
                throw new FormatException("The SSMS metadata command returned no reader.");
            }

            var type = reader.GetType();
            var fieldCount = type.GetProperty(
                "FieldCount",
                BindingFlags.Instance | BindingFlags.Public);
            var getName = type.GetMethod("GetName", new[] { typeof(int) });
            var getValue = type.GetMethod("GetValue", new[] { typeof(int) });
            var readMethod = type.GetMethod("Read", new Type[] { });
            if (fieldCount == null || getName == null || getValue == null || readMethod == null)
            {
                throw new FormatException("The SSMS metadata reader contract is incomplete.");
            }

            var count = Convert.ToInt32(fieldCount.GetValue(reader));
            var rows = new List<MetadataQueryRow>();
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!Convert.ToBoolean(readMethod.Invoke(reader, null)))
                {
                    break;
                }

                var values = new List<KeyValuePair<string, object>>(count);
                for (var index = 0; index < count; index++)
                {
                    // A GetName result that is not a string becomes a null key. Values are stored
                    // exactly as GetValue returns them, so a database NULL stays as DBNull for
                    // ADO.NET readers.
                    values.Add(new KeyValuePair<string, object>(
                        getName.Invoke(reader, new object[] { index }) as string,
                        getValue.Invoke(reader, new object[] { index })));
                }

                rows.Add(new MetadataQueryRow(values));
            }

            return new MetadataQueryResult(rows);
        }

        /// <summary>
        /// With no parameters, it records completion and returns without touching the command.
        /// Otherwise it requires a Parameters collection exposing AddWithValue(string, object) and
        /// adds each pair in the dictionary's enumeration order. The parameter surface is logged
        /// before the missing-method check, so the diagnostics describe what was found.
        /// </summary>
        private void AddParameters(
            object command,
            MetadataSelectCommand metadataCommand,
            MetadataQueryKind queryKind)
        {
            var parameters = metadataCommand.Parameters;
            if (parameters.Count == 0)
            {
                DiagnosticsRuntime.DetailQueries.RecordParameterAddCompleted(
                    this.Request,
                    queryKind,
                    true);
                return;
            }

            // Searching from the most derived type first finds a provider's own Parameters
            // property. If a derived class hides a base property of that name, a plain GetProperty
            // lookup would see two matches and throw AmbiguousMatchException.
            var collectionProperty = FindMostDerivedProperty(command.GetType(), "Parameters");
            var parameterCollection = collectionProperty?.GetValue(command);
            if (parameterCollection == null)
            {
                DiagnosticsRuntime.DetailQueries.RecordParameterSurface(
                    this.Request,
                    queryKind,
                    null,
                    false,
                    "none");
                throw new MissingMemberException(command.GetType().FullName, "Parameters");
            }

            var addWithValue = parameterCollection.GetType().GetMethod(
                "AddWithValue",
                BindingFlags.Instance | BindingFlags.Public,
                binder: null,
                new[] { typeof(string), typeof(object) },
                modifiers: null);
            DiagnosticsRuntime.DetailQueries.RecordParameterSurface(
                this.Request,
                queryKind,
                parameterCollection,
                addWithValue != null,
                DescribeParameterAddMechanism(parameterCollection.GetType(), addWithValue));
            if (addWithValue == null)
            {
                throw new MissingMethodException(
                    parameterCollection.GetType().FullName,
                    "AddWithValue");
            }

            foreach (var parameter in parameters)
            {
                addWithValue.Invoke(parameterCollection, new object[] { parameter.Key, parameter.Value });
            }

            DiagnosticsRuntime.DetailQueries.RecordParameterAddCompleted(
                this.Request,
                queryKind,
                true);
        }

        /// <summary>
        /// Walks from owner up the base chain, looking only at members declared at each level. It
        /// returns the first non-indexed public instance property with that name, or null when
        /// there is none.
        /// </summary>
        private static PropertyInfo FindMostDerivedProperty(Type owner, string name)
        {
            for (var current = owner; current != null; current = current.BaseType)
            {
                var property = current.GetProperty(
                    name,
                    BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    return property;
                }
            }

            return null;
        }

        /// <summary>
        /// Produces a label for diagnostics only. Without AddWithValue, it names the shape of the
        /// first public Add overload it meets; for example, Add(string, someType) gives
        /// "Add(string,type)". GetMethods does not guarantee an order, so with several Add
        /// overloads the label can vary.
        /// </summary>
        private static string DescribeParameterAddMechanism(
            Type collectionType,
            MethodInfo addWithValue)
        {
            if (addWithValue != null)
            {
                return "AddWithValue(string,object)";
            }

            foreach (var method in collectionType.GetMethods(
                BindingFlags.Instance | BindingFlags.Public))
            {
                if (!StringComparer.Ordinal.Equals(method.Name, "Add"))
                {
                    continue;
                }

                var parameters = method.GetParameters();
                if (parameters.Length == 1)
                {
                    return parameters[0].ParameterType == typeof(object)
                        ? "Add(object)"
                        : "Add(parameter)";
                }

                if (parameters.Length >= 2 && parameters[0].ParameterType == typeof(string))
                {
                    return "Add(string,type)";
                }
            }

            return "none";
        }

        /// <summary>
        /// Throws MissingMemberException when the property is absent or read-only, before any value
        /// is assigned.
        /// </summary>
        private static void SetRequiredProperty(object target, string name, object value)
        {
            var property = target.GetType().GetProperty(
                name,
                BindingFlags.Instance | BindingFlags.Public);
            if (property == null || !property.CanWrite)
            {
                throw new MissingMemberException(target.GetType().FullName, name);
            }

            property.SetValue(target, value);
        }

        /// <summary>
        /// Runs inside a cancellation callback, so a missing Cancel method is ignored and any
        /// exception from Cancel is swallowed.
        /// </summary>
        private static void TryCancel(object command)
        {
            try
            {
                command.GetType()
                    .GetMethod("Cancel", BindingFlags.Instance | BindingFlags.Public)
                    ?.Invoke(command, null);
            }
            catch
            {
                // Closing the isolated connection remains the authoritative degrade path.
            }
        }

        /// <summary>
        /// A return value that is not a Task throws. GetAwaiter().GetResult() rethrows the task's
        /// own exception rather than an AggregateException, and a cancelled task surfaces as
        /// OperationCanceledException.
        /// </summary>
        private static void AwaitTask(object value)
        {
            if (!(value is Task task))
            {
                throw new InvalidOperationException(
                    "The SSMS asynchronous operation returned no task.");
            }

            task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Result is read only after the task has completed, so this read does not block again. A
        /// non-generic Task has no Result property and throws here.
        /// </summary>
        private static object AwaitTaskResult(object value)
        {
            AwaitTask(value);
            var resultProperty = value.GetType().GetProperty(
                "Result",
                BindingFlags.Instance | BindingFlags.Public);
            if (resultProperty == null)
            {
                throw new InvalidOperationException(
                    "The SSMS asynchronous operation returned no result.");
            }

            return resultProperty.GetValue(value);
        }

        /// <summary>
        /// The volatile read pairs with the Interlocked write in Dispose, so other threads see
        /// disposal promptly.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (Volatile.Read(ref this.disposed) != 0)
            {
                throw new ObjectDisposedException(nameof(ReflectionMetadataQuerySession));
            }
        }
    }
}
