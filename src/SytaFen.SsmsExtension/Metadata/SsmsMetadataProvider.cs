/*
 * Reads the catalog of a connection request through a metadata session opened for each call,
 * running fixed catalog SELECT statements and mapping the rows into Core metadata objects while
 * reporting progress and failures to diagnostics traces. Every public method goes through
 * UseSessionAsync, which opens the session, runs one delegate and disposes the session when that
 * delegate finishes; QueryAsync binds @objectId only for positive ids. AcquireAsync builds a
 * snapshot of schemas, objects, user types and foreign keys with empty column and parameter lists,
 * and the other methods load columns, parameters, definitions, dependents, procedure signatures or
 * a change fingerprint on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Metadata;
using SytaFen.SsmsExtension.Navigation;
using static SytaFen.SsmsExtension.Metadata.ProcedureSignatureMappingOperation;

namespace SytaFen.SsmsExtension.Metadata
{
    /// <summary>
    /// Reads the SQL Server catalog of the captured SSMS connection through a private,
    /// read-only metadata session and maps the rows into Core metadata.
    /// </summary>
    internal sealed class SsmsMetadataProvider :
        IMetadataProvider,
        IMetadataDetailProvider,
        IMetadataObjectReferenceProvider,
        IMetadataProcedureSignatureProvider
    {
        /// <summary>
        /// sys.objects type codes shared by ObjectsSql and ReferencesSql; KindOf has a case for
        /// each of these twelve codes, so rows filtered by this list never map to Unknown.
        /// </summary>
        private const string ObjectTypes = "('U', 'V', 'P', 'PC', 'FN', 'FS', 'IF', 'TF', 'FT', 'SO', 'TR', 'TA')";
        /// <summary>
        /// Parameter select list shared by ParametersSql and SignaturesSql, so ReadParameter finds
        /// the same column names in both. For an alias type, type_name becomes its base system type
        /// while user_type_schema and user_type_name keep the alias; for example, a dbo.Phone alias
        /// of varchar yields 'varchar', 'dbo' and 'Phone'. Table types keep their own name in
        /// type_name.
        /// </summary>
        private const string ParameterColumns =
            "p.parameter_id, p.name AS parameter_name, " +
            "CASE WHEN t.is_user_defined = 1 AND t.is_table_type = 0 THEN TYPE_NAME(t.system_type_id) ELSE t.name END AS type_name, " +
            "p.max_length, p.precision, p.scale, p.is_output, t.is_table_type, " +
            "CASE WHEN t.is_user_defined = 1 THEN SCHEMA_NAME(t.schema_id) END AS user_type_schema, " +
            "CASE WHEN t.is_user_defined = 1 THEN t.name END AS user_type_name, p.has_default_value, p.default_value";
        private const string SchemasSql = "SELECT schema_id, name FROM sys.schemas";
        /// <summary>
        /// RTRIM strips the padding of the two-character type column, so a table comes back as 'U'
        /// and matches the single-letter cases in KindOf and AcquireAsync.
        /// </summary>
        private const string ObjectsSql =
            "SELECT object_id, schema_id, name, RTRIM(type) AS type, is_ms_shipped FROM sys.objects WHERE type IN " + ObjectTypes;
        /// <summary>
        /// Only user-defined types, with table types marked by is_table_type.
        /// </summary>
        private const string TypesSql =
            "SELECT user_type_id, schema_id, name, is_table_type FROM sys.types WHERE is_user_defined = 1";
        /// <summary>
        /// Returns one row per constraint column, so a two-column foreign key produces two rows
        /// that AcquireAsync groups back into one relationship by object_id.
        /// </summary>
        private const string ForeignKeysSql =
            "SELECT fk.object_id, fk.name, fk.parent_object_id, fk.referenced_object_id, c.constraint_column_id, " +
            "COL_NAME(c.parent_object_id, c.parent_column_id) AS referencing_column, " +
            "COL_NAME(c.referenced_object_id, c.referenced_column_id) AS referenced_column " +
            "FROM sys.foreign_keys AS fk JOIN sys.foreign_key_columns AS c ON c.constraint_object_id = fk.object_id";
        /// <summary>
        /// base_type_name resolves the system type beneath an alias, and has_default turns
        /// default_object_id into a bit, 0 meaning no default constraint, so RequiredBoolean can
        /// read it.
        /// </summary>
        private const string ColumnsSql =
            "SELECT c.column_id, c.name, t.name AS type_name, TYPE_NAME(c.system_type_id) AS base_type_name, " +
            "c.max_length, c.precision, c.scale, c.is_nullable, c.is_identity, c.is_computed, " +
            "CAST(CASE WHEN c.default_object_id = 0 THEN 0 ELSE 1 END AS bit) AS has_default " +
            "FROM sys.columns AS c JOIN sys.types AS t ON t.user_type_id = c.user_type_id WHERE c.object_id = @objectId";
        /// <summary>
        /// parameter_id &gt; 0 skips the row with id 0, which sys.parameters uses for a function's
        /// return value.
        /// </summary>
        private const string ParametersSql =
            "SELECT " + ParameterColumns + " FROM sys.parameters AS p JOIN sys.types AS t ON t.user_type_id = p.user_type_id " +
            "WHERE p.object_id = @objectId AND p.parameter_id > 0";
        /// <summary>
        /// One row per procedure parameter, plus, through the LEFT JOINs, a single row with
        /// has_parameter 0 for a procedure without parameters. The definition is selected only on
        /// the row whose parameter_id is NULL or 1, so a procedure's text travels once; ordering by
        /// object_id then parameter_id puts that row first, which MapSignatures relies on when it
        /// keeps the definition from the first row it sees.
        /// </summary>
        private const string SignaturesSql =
            "SELECT o.object_id, RTRIM(o.type) AS object_type, " +
            "CASE WHEN p.parameter_id IS NULL OR p.parameter_id = 1 THEN OBJECT_DEFINITION(o.object_id) END AS definition, " +
            "CAST(CASE WHEN p.parameter_id IS NULL THEN 0 ELSE 1 END AS bit) AS has_parameter, " + ParameterColumns +
            " FROM sys.objects AS o LEFT JOIN sys.parameters AS p ON p.object_id = o.object_id AND p.parameter_id > 0 " +
            "LEFT JOIN sys.types AS t ON t.user_type_id = p.user_type_id WHERE o.type IN ('P', 'PC') ORDER BY o.object_id, p.parameter_id";
        /// <summary>
        /// OBJECT_DEFINITION yields NULL rather than an error when no text can be returned, and
        /// Definition turns that into an Unavailable result.
        /// </summary>
        private const string DefinitionSql = "SELECT OBJECT_DEFINITION(@objectId) AS definition";
        private const string ReferencesSql =
            "SELECT DISTINCT o.object_id, o.schema_id, SCHEMA_NAME(o.schema_id) AS schema_name, o.name, RTRIM(o.type) AS type, " +
            "o.parent_object_id, OBJECT_SCHEMA_NAME(o.parent_object_id) AS parent_schema_name, OBJECT_NAME(o.parent_object_id) AS parent_name " +
            "FROM sys.sql_expression_dependencies AS d JOIN sys.objects AS o ON o.object_id = d.referencing_id " +
            "WHERE d.referenced_id = @objectId AND d.referencing_id <> @objectId AND o.type IN " + ObjectTypes;
        /// <summary>
        /// Joins the object count and an aggregate checksum of each object's id and modify_date
        /// into one 'count|checksum' string; creating or dropping an object changes the count, and
        /// altering one changes its modify_date.
        /// </summary>
        private const string FingerprintSql =
            "SELECT CONCAT(COUNT_BIG(*), '|', CHECKSUM_AGG(CHECKSUM(object_id, modify_date))) AS fingerprint FROM sys.objects";

        private readonly SsmsMetadataSessionAdapter sessions;
        /// <summary>
        /// Receives acquisition counts from AcquireAsync.
        /// </summary>
        private readonly MetadataPipelineTrace pipeline;
        /// <summary>
        /// Receives query success, row counts and query failures from GetObjectReferencesAsync.
        /// </summary>
        private readonly ObjectReferenceTrace references;

        /// <summary>
        /// Only sessions is required; the two trace arguments fall back to the shared
        /// DiagnosticsRuntime traces, so callers may supply their own observers.
        /// </summary>
        internal SsmsMetadataProvider(
            SsmsMetadataSessionAdapter sessions,
            MetadataPipelineTrace diagnosticsObserver = null,
            ObjectReferenceTrace referenceObserver = null)
        {
            this.sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
            pipeline = diagnosticsObserver ?? DiagnosticsRuntime.MetadataPipeline;
            references = referenceObserver ?? DiagnosticsRuntime.ObjectReferences;
        }

        /// <summary>
        /// Runs the schema, object, user-type and foreign-key queries one after another on the same
        /// session and publishes them as an Available snapshot stamped with the request's
        /// ContextStamp.
        /// </summary>
        public Task<MetadataSnapshot> AcquireAsync(
            MetadataConnectionRequest request,
            CancellationToken cancellationToken) =>
            UseSessionAsync(request, async session =>
            {
                var schemas = (await QueryAsync(session, SchemasSql, MetadataQueryKind.None, 0, cancellationToken).ConfigureAwait(false))
                    .Select(row => new MetadataSchema(row.RequiredInt32("schema_id"), row.RequiredString("name")))
                    .ToList();
                var objects = (await QueryAsync(session, ObjectsSql, MetadataQueryKind.None, 0, cancellationToken).ConfigureAwait(false))
                    .Select(row =>
                    {
                        // The raw code is kept as the last argument; the boolean before it is true
                        // only for PC, FS, FT and TA, the CLR procedure, function and trigger
                        // codes.
                        string type = row.RequiredString("type");
                        return new MetadataObject(
                            row.RequiredInt32("object_id"),
                            row.RequiredInt32("schema_id"),
                            row.RequiredString("name"),
                            KindOf(type),
                            row.RequiredBoolean("is_ms_shipped"),
                            type == "PC" || type == "FS" || type == "FT" || type == "TA",
                            type);
                    })
                    .ToList();
                // Unlike schemas and objects, this projection and the relationships below are not
                // followed by ToList, so their mapping runs when the sequence is enumerated; the
                // rows themselves were already fetched.
                var types = (await QueryAsync(session, TypesSql, MetadataQueryKind.None, 0, cancellationToken).ConfigureAwait(false))
                    .Select(row => new MetadataUserDefinedType(
                        row.RequiredInt32("user_type_id"),
                        row.RequiredInt32("schema_id"),
                        row.RequiredString("name"),
                        row.RequiredBoolean("is_table_type")));
                // Each group is one constraint: its name and the two object ids come from the
                // first row, and every row adds a column. ForeignKeysSql has no ORDER BY, so
                // columns follow row order and keep constraint_column_id for ordering.
                var relationships = (await QueryAsync(session, ForeignKeysSql, MetadataQueryKind.None, 0, cancellationToken).ConfigureAwait(false))
                    .GroupBy(row => row.RequiredInt32("object_id"))
                    .Select(group => new MetadataForeignKeyRelationship(
                        group.Key,
                        group.First().RequiredString("name"),
                        group.First().RequiredInt32("parent_object_id"),
                        group.First().RequiredInt32("referenced_object_id"),
                        group.Select(row => new MetadataForeignKeyColumn(
                            row.RequiredInt32("constraint_column_id"),
                            row.RequiredString("referencing_column"),
                            row.RequiredString("referenced_column")))));
                // Records acquisition from the materialized schema and object lists before the
                // snapshot is built.
                pipeline.RecordAcquisition(request, schemas, objects, objectsSectionAvailable: true);
                // Columns and parameters stay empty here; GetObjectDetailsAsync loads them per
                // object.
                return new MetadataSnapshot(
                    request.ContextStamp,
                    MetadataLoadState.Available,
                    schemas,
                    objects,
                    Array.Empty<MetadataColumn>(),
                    Array.Empty<MetadataParameter>(),
                    types,
                    relationships: relationships);
            }, cancellationToken);

        public Task<MetadataDefinitionResult> GetDefinitionAsync(
            MetadataConnectionRequest request,
            int objectId,
            CancellationToken cancellationToken) =>
            UseSessionAsync(request, async session =>
            {
                var rows = await QueryAsync(session, DefinitionSql, MetadataQueryKind.None, objectId, cancellationToken)
                    .ConfigureAwait(false);
                // Any row count other than one is treated like a NULL definition, and Definition
                // turns both into an Unavailable result.
                return Definition(objectId, rows.Count == 1 ? rows[0].OptionalString("definition") : null);
            }, cancellationToken);

        public Task<MetadataObjectDetails> GetObjectDetailsAsync(
            MetadataConnectionRequest request,
            int objectId,
            CancellationToken cancellationToken) =>
            UseSessionAsync(request, async session =>
            {
                // The last argument tells the trace whether the id is positive, the only case in
                // which QueryAsync binds @objectId.
                DiagnosticsRuntime.ColumnMetadata.RecordColumnQueryStarted(request, objectId, objectId > 0);
                var columnRows = await QueryAsync(session, ColumnsSql, MetadataQueryKind.Columns, objectId, cancellationToken)
                    .ConfigureAwait(false);
                DiagnosticsRuntime.ColumnMetadata.RecordColumnQueryRows(request, objectId, columnRows.Count);
                // Map converts every row inside its own try, so a bad row is reported as a MapRows
                // failure for the Columns kind before the exception propagates.
                var columns = Map(request, MetadataQueryKind.Columns, columnRows, row => new MetadataColumn(
                    objectId,
                    row.RequiredInt32("column_id"),
                    row.RequiredString("name"),
                    row.RequiredString("type_name"),
                    row.RequiredInt32("max_length"),
                    row.RequiredByte("precision"),
                    row.RequiredByte("scale"),
                    row.RequiredBoolean("is_nullable"),
                    row.RequiredBoolean("is_identity"),
                    row.RequiredBoolean("is_computed"),
                    row.RequiredBoolean("has_default"),
                    row.OptionalString("base_type_name")));
                var parameterRows = await QueryAsync(session, ParametersSql, MetadataQueryKind.Parameters, objectId, cancellationToken)
                    .ConfigureAwait(false);
                // ReadParameter needs an observation for its step tracking; a fresh one with row
                // index 0 is passed, and failures here are reported through Map rather than the
                // procedure trace.
                var parameters = Map(request, MetadataQueryKind.Parameters, parameterRows, row =>
                    ReadParameter(row, objectId, new ProcedureSignatureMappingObservation(0)));
                // An object with neither columns nor parameters yields two empty lists and is
                // still Available.
                var details = new MetadataObjectDetails(objectId, MetadataLoadState.Available, columns, parameters);
                DiagnosticsRuntime.ColumnMetadata.RecordProviderResult(request, details);
                return details;
            }, cancellationToken);

        public Task<IReadOnlyList<MetadataObjectReference>> GetObjectReferencesAsync(
            MetadataConnectionRequest request,
            int objectId,
            CancellationToken cancellationToken) =>
            UseSessionAsync<IReadOnlyList<MetadataObjectReference>>(request, async session =>
            {
                IReadOnlyList<MetadataQueryRow> rows;
                // Only query failures are recorded on the reference trace, tagged "query", and
                // then rethrown unchanged; mapping errors below propagate without being recorded.
                try
                {
                    rows = await QueryAsync(session, ReferencesSql, MetadataQueryKind.None, objectId, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    references.RecordFailure("query", exception);
                    throw;
                }

                // Reached only after the query succeeded, so the executed flag and row count
                // describe a completed query.
                references.RecordQueryExecuted();
                references.RecordRowsRead(rows.Count);
                // The type code is stored both raw and as the kind from KindOf.
                return rows.Select(row => new MetadataObjectReference(
                        row.RequiredInt32("object_id"),
                        row.RequiredInt32("schema_id"),
                        row.RequiredString("schema_name"),
                        row.RequiredString("name"),
                        KindOf(row.RequiredString("type")),
                        row.RequiredString("type"),
                        row.RequiredInt32("parent_object_id"),
                        row.OptionalString("parent_schema_name"),
                        row.OptionalString("parent_name")))
                    .ToList();
            }, cancellationToken);

        /// <summary>
        /// Loads signatures for every P and PC procedure in the database in one query, with no
        /// object id bound.
        /// </summary>
        public Task<IReadOnlyList<MetadataProcedureSignature>> GetProcedureSignaturesAsync(
            MetadataConnectionRequest request,
            CancellationToken cancellationToken) =>
            UseSessionAsync<IReadOnlyList<MetadataProcedureSignature>>(request, async session =>
            {
                var rows = await QueryAsync(session, SignaturesSql, MetadataQueryKind.ProcedureSignatures, 0, cancellationToken)
                    .ConfigureAwait(false);
                // The row count counts parameter rows plus one row per parameterless procedure,
                // not procedures.
                DiagnosticsRuntime.ProcedureSignatures.RecordSignatureQueryExecuted(request, true, rows.Count);
                DiagnosticsRuntime.ProcedureQuery.RecordMapRowsStart(request, cancellationToken);
                var signatures = MapSignatures(request, rows, cancellationToken);
                DiagnosticsRuntime.ProcedureQuery.RecordMapRowsComplete(request, signatures.Count, cancellationToken);
                // The signature count is passed twice, together with the mapped object ids.
                DiagnosticsRuntime.ProcedureSignatures.RecordSignatureMapping(
                    request, signatures.Count, signatures.Count, signatures.Select(value => value.ObjectId));
                DiagnosticsRuntime.ProcedureQuery.RecordComplete(request);
                return signatures;
            }, cancellationToken, opened =>
            {
                DiagnosticsRuntime.ProcedureSignatures.RecordMetadataSession(request, opened);
                if (opened)
                {
                    DiagnosticsRuntime.ProcedureQuery.RecordSessionObjectCreated(request);
                }
            });

        /// <summary>
        /// Returns a cheap catalog fingerprint that changes when objects are created, dropped or altered.
        /// </summary>
        internal Task<string> GetCatalogFingerprintAsync(
            MetadataConnectionRequest request,
            CancellationToken cancellationToken) =>
            UseSessionAsync(request, async session =>
                (await QueryAsync(session, FingerprintSql, MetadataQueryKind.None, 0, cancellationToken).ConfigureAwait(false))
                    .Single().RequiredString("fingerprint"),
                cancellationToken);

        /// <summary>
        /// Opens one session for the request, lets query run against it, and disposes it
        /// afterwards; the optional opened callback learns whether any session came back. A null
        /// session and a session that does not implement ISsmsMetadataQuerySession both end in
        /// InvalidOperationException, the latter after being disposed.
        /// </summary>
        private async Task<T> UseSessionAsync<T>(
            MetadataConnectionRequest request,
            Func<ISsmsMetadataQuerySession, Task<T>> query,
            CancellationToken cancellationToken,
            Action<bool> opened = null)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            ISsmsMetadataSession session = await sessions.TryOpenAsync(request, cancellationToken).ConfigureAwait(false);
            opened?.Invoke(session != null);
            // The type pattern is false for null, so a missing session takes this branch too.
            if (!(session is ISsmsMetadataQuerySession querySession))
            {
                session?.Dispose();
                throw new InvalidOperationException("The SSMS metadata session is unavailable.");
            }

            using (session)
            {
                // Awaiting inside the using keeps the session alive until the delegate and all its
                // chained queries finish; returning the task unawaited would dispose the session
                // while queries still run.
                return await query(querySession).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs one SELECT on the session and returns only its rows.
        /// </summary>
        private static async Task<IReadOnlyList<MetadataQueryRow>> QueryAsync(
            ISsmsMetadataQuerySession session,
            string commandText,
            MetadataQueryKind queryKind,
            int objectId,
            CancellationToken cancellationToken)
        {
            // With 0, as the snapshot, signature and fingerprint queries pass, the command carries
            // no parameters.
            var parameters = objectId > 0
                ? new Dictionary<string, object> { { "@objectId", objectId } }
                : null;
            var result = await session.ExecuteSelectAsync(
                    MetadataSelectCommand.Create(commandText, null, parameters, queryKind),
                    cancellationToken)
                .ConfigureAwait(false);
            return result.Rows;
        }

        /// <summary>
        /// Projects rows through map and records the mapped count, or records a MapRows failure for
        /// queryKind and rethrows.
        /// </summary>
        private static List<T> Map<T>(
            MetadataConnectionRequest request,
            MetadataQueryKind queryKind,
            IReadOnlyList<MetadataQueryRow> rows,
            Func<MetadataQueryRow, T> map)
        {
            try
            {
                // ToList forces every map call inside the try; a lazy Select would run after the
                // method returned and escape the catch.
                var mapped = rows.Select(map).ToList();
                DiagnosticsRuntime.DetailQueries.RecordMappingCount(request, queryKind, mapped.Count);
                return mapped;
            }
            catch (Exception exception)
            {
                DiagnosticsRuntime.DetailQueries.RecordFailure(request, queryKind, DetailQueryFailureStage.MapRows, exception);
                throw;
            }
        }

        /// <summary>
        /// Folds the rows of SignaturesSql into one signature per procedure. Rows with the same
        /// object_id share one entry in procedures, which keeps the definition from the first row
        /// and gathers parameters in row order; for example, rows (101, def, parameter 1), (101,
        /// NULL, parameter 2) and (202, def2, has_parameter 0) yield procedure 101 with two
        /// parameters and 202 with none. The observation is replaced per row with that row's index
        /// and each step updates its Operation, so a failure reports the row and step that threw.
        /// </summary>
        private static List<MetadataProcedureSignature> MapSignatures(
            MetadataConnectionRequest request,
            IReadOnlyList<MetadataQueryRow> rows,
            CancellationToken cancellationToken)
        {
            var procedures = new Dictionary<int, (string Definition, List<MetadataParameter> Parameters)>();
            var signatures = new List<MetadataProcedureSignature>();
            // Assigned before the try so the catch can always report it; with zero rows both loops
            // are skipped and an empty list is returned.
            var observation = new ProcedureSignatureMappingObservation(0);
            try
            {
                for (int index = 0; index < rows.Count; index++)
                {
                    // Checked per row, so cancellation stops mapping between rows; the catch
                    // filter lets the resulting OperationCanceledException pass unrecorded.
                    cancellationToken.ThrowIfCancellationRequested();
                    MetadataQueryRow row = rows[index];
                    observation = new ProcedureSignatureMappingObservation(index);
                    observation.Operation = ReadObjectId;
                    int objectId = row.RequiredInt32("object_id");
                    observation.ObjectId = objectId;
                    observation.Operation = ValidateObjectId;
                    // A non-positive object id cannot name a catalog object, so the row is
                    // rejected.
                    if (objectId <= 0)
                    {
                        throw new ArgumentOutOfRangeException(nameof(objectId));
                    }

                    observation.Operation = ReadObjectType;
                    observation.ObjectType = row.RequiredString("object_type");
                    observation.Operation = ValidateObjectType;
                    // SignaturesSql selects only P and PC, so any other code marks a malformed
                    // row.
                    if (observation.ObjectType != "P" && observation.ObjectType != "PC")
                    {
                        throw new FormatException("The procedure signature query returned a non-procedure object.");
                    }

                    observation.Operation = ProcedureSignatureBuilderLookup;
                    // Only the first row seen for a procedure reads the definition column; later
                    // rows carry NULL there by the query's CASE.
                    if (!procedures.TryGetValue(objectId, out var procedure))
                    {
                        observation.Operation = ReadDefinitionState;
                        string definition = row.OptionalString("definition");
                        observation.Operation = ProcedureSignatureBuilderConstructor;
                        // The tuple is copied into and out of the dictionary, but its List is
                        // shared by reference, so adding to procedure.Parameters later updates the
                        // stored entry.
                        procedure = (definition, new List<MetadataParameter>());
                        procedures.Add(objectId, procedure);
                    }

                    observation.Operation = ReadHasParameter;
                    observation.HasParameter = row.RequiredBoolean("has_parameter");
                    // has_parameter is 0 only on the row of a procedure without parameters, whose
                    // parameter columns are all NULL and would fail ReadParameter's required
                    // reads.
                    if (observation.HasParameter.Value)
                    {
                        MetadataParameter parameter = ReadParameter(row, objectId, observation);
                        observation.Operation = ParameterCollectionAdd;
                        procedure.Parameters.Add(parameter);
                    }
                }

                foreach (var procedure in procedures)
                {
                    // The observation still carries the last row's index; only ObjectId and
                    // Operation change in this pass.
                    observation.ObjectId = procedure.Key;
                    observation.Operation = MetadataObjectDetailsConstructor;
                    var details = new MetadataObjectDetails(
                        procedure.Key,
                        MetadataLoadState.Available,
                        Array.Empty<MetadataColumn>(),
                        procedure.Value.Parameters);
                    observation.Operation = MetadataDefinitionResultConstructor;
                    // A NULL definition becomes Unavailable through Definition while the
                    // parameters stay available.
                    var definition = Definition(procedure.Key, procedure.Value.Definition);
                    observation.Operation = MetadataProcedureSignatureConstructor;
                    signatures.Add(new MetadataProcedureSignature(procedure.Key, details, definition));
                }
            }
            catch (Exception exception) when (!(exception is OperationCanceledException))
            {
                // Reports the failing row and step to the procedure query trace and a
                // MAP_SIGNATURE_ROWS failure to the signature trace before rethrowing.
                DiagnosticsRuntime.ProcedureQuery.RecordMappingFailure(request, observation, exception, cancellationToken);
                DiagnosticsRuntime.ProcedureSignatures.RecordSignatureFailure(request, "MAP_SIGNATURE_ROWS", exception);
                throw;
            }

            return signatures;
        }

        /// <summary>
        /// Reads one parameter row, setting observation.Operation before each read and copying
        /// numeric values and flags into the observation, whose nullable fields then feed the
        /// constructor; when a read throws, the observation holds the values read so far.
        /// MapSignatures shares its current observation here, so one object tracks the whole row.
        /// </summary>
        private static MetadataParameter ReadParameter(
            MetadataQueryRow row,
            int objectId,
            ProcedureSignatureMappingObservation observation)
        {
            observation.Operation = ReadParameterId;
            int ordinal = row.RequiredInt32("parameter_id");
            observation.ParameterId = ordinal;
            observation.Operation = ValidateParameterId;
            // Both callers' queries select only parameter_id > 0, so zero or less marks a
            // malformed row.
            if (ordinal <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(ordinal));
            }

            observation.Operation = ReadParameterName;
            string name = row.RequiredString("parameter_name");
            observation.Operation = ReadParameterType;
            string typeName = row.RequiredString("type_name");
            observation.Operation = ReadMaximumLength;
            observation.MaximumLength = row.RequiredInt32("max_length");
            observation.Operation = ReadPrecision;
            observation.Precision = row.RequiredByte("precision");
            observation.Operation = ReadScale;
            observation.Scale = row.RequiredByte("scale");
            observation.Operation = ReadIsOutput;
            observation.IsOutput = row.RequiredBoolean("is_output");
            observation.Operation = ReadIsTableType;
            observation.IsTableType = row.RequiredBoolean("is_table_type");
            observation.Operation = ReadUserType;
            string userTypeSchema = row.OptionalString("user_type_schema");
            string userTypeName = row.OptionalString("user_type_name");
            observation.Operation = ReadHasDefaultValue;
            bool hasDefaultValue = row.RequiredBoolean("has_default_value");
            observation.Operation = ReadDefaultValueState;
            object defaultValue = row.OptionalValue("default_value");
            observation.Operation = ValidateDefaultValueState;
            // A value without the flag is rejected; the flag without a value passes, and
            // defaultValue stays null.
            if (!hasDefaultValue && defaultValue != null)
            {
                throw new FormatException("The catalog returned a default value for a parameter without a default.");
            }

            observation.Operation = MetadataParameterConstructor;
            return new MetadataParameter(
                objectId,
                ordinal,
                name,
                typeName,
                observation.MaximumLength.Value,
                observation.Precision.Value,
                observation.Scale.Value,
                observation.IsOutput.Value,
                observation.IsTableType.Value,
                userTypeSchema,
                userTypeName,
                hasDefaultValue,
                defaultValue);
        }

        /// <summary>
        /// Null or empty text, whatever its cause, becomes Unavailable with PermissionDenied; for
        /// example, a NULL definition for object 42 yields Unavailable(42, PermissionDenied).
        /// </summary>
        private static MetadataDefinitionResult Definition(int objectId, string definition) =>
            string.IsNullOrEmpty(definition)
                ? MetadataDefinitionResult.Unavailable(objectId, MetadataFailureKind.PermissionDenied)
                : MetadataDefinitionResult.Available(objectId, definition);

        /// <summary>
        /// Maps a trimmed sys.objects type code to a kind; any code outside the twelve cases,
        /// including an untrimmed one such as 'U ', becomes Unknown.
        /// </summary>
        private static MetadataObjectKind KindOf(string type)
        {
            switch (type)
            {
                case "U":
                    return MetadataObjectKind.Table;
                case "V":
                    return MetadataObjectKind.View;
                case "P":
                case "PC":
                    return MetadataObjectKind.StoredProcedure;
                case "FN":
                case "FS":
                    return MetadataObjectKind.ScalarFunction;
                case "IF":
                case "TF":
                case "FT":
                    return MetadataObjectKind.TableValuedFunction;
                case "SO":
                    return MetadataObjectKind.Sequence;
                case "TR":
                case "TA":
                    return MetadataObjectKind.Trigger;
                default:
                    return MetadataObjectKind.Unknown;
            }
        }
    }
}
