/*
 * Holds a fixed set of nullable flags, counts and strings that record how one detail query ran,
 * from command creation and parameter binding through the reader and row mapping to any failure.
 * Every value is set once in the constructor and then only read, so a built instance never
 * changes.
 */
namespace SytaFen.SsmsExtension.Metadata
{
    internal sealed class DetailQuerySectionSnapshot
    {
        /// <summary>
        /// Stores each argument exactly as given, with no checks or defaults, so a null flag, count
        /// or string reaches the matching property unchanged.
        /// </summary>
        internal DetailQuerySectionSnapshot(
            bool? queryStarted,
            bool? commandCreated,
            string providerCommandType,
            int? parameterCount,
            bool? parameterCollectionFound,
            string providerParameterCollectionType,
            bool? exactAddWithValueFound,
            string supportedAddMechanism,
            bool? parameterAddCompleted,
            bool? connectionOpen,
            string readerMethod,
            bool? readerCreated,
            bool? executionSucceeded,
            int? rowsRead,
            int? mappingCount,
            string failureStage,
            string exceptionType,
            string hResult)
        {
            QueryStarted = queryStarted;
            CommandCreated = commandCreated;
            ProviderCommandType = providerCommandType;
            ParameterCount = parameterCount;
            ParameterCollectionFound = parameterCollectionFound;
            ProviderParameterCollectionType = providerParameterCollectionType;
            ExactAddWithValueFound = exactAddWithValueFound;
            SupportedAddMechanism = supportedAddMechanism;
            ParameterAddCompleted = parameterAddCompleted;
            ConnectionOpen = connectionOpen;
            ReaderMethod = readerMethod;
            ReaderCreated = readerCreated;
            ExecutionSucceeded = executionSucceeded;
            RowsRead = rowsRead;
            MappingCount = mappingCount;
            FailureStage = failureStage;
            ExceptionType = exceptionType;
            HResult = hResult;
        }

        /// <summary>
        /// Properties have getters only, so callers that share an instance cannot alter what
        /// another reader sees.
        /// </summary>
        internal bool? QueryStarted { get; }

        internal bool? CommandCreated { get; }

        internal string ProviderCommandType { get; }

        internal int? ParameterCount { get; }

        internal bool? ParameterCollectionFound { get; }

        internal string ProviderParameterCollectionType { get; }

        internal bool? ExactAddWithValueFound { get; }

        internal string SupportedAddMechanism { get; }

        internal bool? ParameterAddCompleted { get; }

        internal bool? ConnectionOpen { get; }

        internal string ReaderMethod { get; }

        internal bool? ReaderCreated { get; }

        internal bool? ExecutionSucceeded { get; }

        internal int? RowsRead { get; }

        internal int? MappingCount { get; }

        internal string FailureStage { get; }

        internal string ExceptionType { get; }

        /// <summary>
        /// The HResult is kept as text rather than as a number, so its format is whatever the code
        /// that builds the snapshot chose.
        /// </summary>
        internal string HResult { get; }
    }
}
