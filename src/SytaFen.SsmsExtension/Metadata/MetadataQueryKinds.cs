/*
 * Enumerations that tag metadata queries and their diagnostics: which query ran, the stage a
 * detail or procedure query reached, and the mapping step in progress.
 */
namespace SytaFen.SsmsExtension.Metadata
{
    /// <summary>
    /// SsmsMetadataProvider passes None for snapshot, definition, reference and fingerprint
    /// queries, and the other members for column, parameter and procedure-signature queries.
    /// </summary>
    internal enum MetadataQueryKind
    {
        None,
        General,
        Columns,
        Parameters,
        ProcedureSignatures,
    }

    /// <summary>
    /// The provider's Map reports MapRows when turning detail rows into objects throws.
    /// </summary>
    internal enum DetailQueryFailureStage
    {
        CreateCommand,
        SetCommandText,
        SetTimeout,
        AddParameters,
        OpenConnection,
        ExecuteReader,
        ReadRows,
        MapRows,
    }

    internal enum ProcedureQueryStage
    {
        NotObserved,
        SessionObjectCreated,
        ConnectionStateCheck,
        ConnectionOpenStart,
        ConnectionOpenComplete,
        CommandCreate,
        CommandTextSet,
        CommandTimeoutSet,
        ExecuteReaderStart,
        ExecuteReaderReturned,
        ReadRowsStart,
        ReadRowsComplete,
        MapRowsStart,
        MapRowsComplete,
        Dispose,
        Complete,
    }

    /// <summary>
    /// MapSignatures and ReadParameter set an observation's Operation to a member just before the
    /// step it names, so a recorded failure shows the last step begun.
    /// </summary>
    internal enum ProcedureSignatureMappingOperation
    {
        ReadObjectId,
        ValidateObjectId,
        ReadObjectType,
        ValidateObjectType,
        ReadDefinitionState,
        ProcedureSignatureBuilderConstructor,
        ProcedureSignatureBuilderLookup,
        ReadHasParameter,
        ReadParameterId,
        ValidateParameterId,
        ReadParameterName,
        ReadParameterType,
        ReadMaximumLength,
        ReadPrecision,
        ReadScale,
        ReadIsOutput,
        ReadIsTableType,
        ReadUserType,
        ReadHasDefaultValue,
        ReadDefaultValueState,
        ValidateDefaultValueState,
        MetadataParameterConstructor,
        ParameterCollectionAdd,
        MetadataObjectDetailsConstructor,
        MetadataDefinitionResultConstructor,
        MetadataProcedureSignatureConstructor,
    }
}
