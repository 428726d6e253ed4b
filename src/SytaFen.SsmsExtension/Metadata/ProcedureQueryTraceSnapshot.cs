/*
 * Holds one unchangeable trace point that, judging by its members, records a stage label along
 * with optional timing, connection, command, reader, cancellation, timeout, row-count, row-mapping
 * and exception details. The constructor copies each argument into a get-only property and does
 * nothing else, so a snapshot cannot change once it is built. Stage is the only non-nullable
 * member, so any other detail can be left null for a given snapshot.
 */
using System.Collections.Concurrent;

namespace SytaFen.SsmsExtension.Metadata
{
    internal sealed class ProcedureQueryTraceSnapshot
    {
        /// <summary>
        /// Parameters map one-to-one, in order, onto the properties below. Many neighbouring
        /// parameters share a type (bool?, int?, string?), so two swapped arguments at a call site
        /// still compile and silently land in the wrong properties.
        /// </summary>
        internal ProcedureQueryTraceSnapshot(
            string stage,
            long? elapsedMilliseconds,
            string? connectionStateBeforeOpen,
            string? openMethod,
            bool? commandCreated,
            int? commandTimeoutSeconds,
            string? readerMethod,
            bool? cancellationTokenCanCancel,
            bool? cancellationRequested,
            bool? cancelCallbackFired,
            int? timeoutMilliseconds,
            bool? timeoutFired,
            bool? providerTokenCancelled,
            int? rowsRead,
            int? mappedSignatures,
            int? mappingRowIndex,
            int? mappingObjectId,
            string? mappingObjectType,
            bool? mappingHasParameter,
            int? mappingParameterId,
            int? mappingMaximumLength,
            byte? mappingPrecision,
            byte? mappingScale,
            bool? mappingIsOutput,
            bool? mappingIsTableType,
            string? mappingOperation,
            string? exceptionParamName,
            string? exceptionType,
            string? hResult)
        {
            // Stage is stored without a null check. Its non-nullable annotation is only a
            // compile-time warning, so a null passed here is kept as is.
            Stage = stage;
            ElapsedMilliseconds = elapsedMilliseconds;
            ConnectionStateBeforeOpen = connectionStateBeforeOpen;
            OpenMethod = openMethod;
            CommandCreated = commandCreated;
            CommandTimeoutSeconds = commandTimeoutSeconds;
            ReaderMethod = readerMethod;
            CancellationTokenCanCancel = cancellationTokenCanCancel;
            CancellationRequested = cancellationRequested;
            CancelCallbackFired = cancelCallbackFired;
            TimeoutMilliseconds = timeoutMilliseconds;
            TimeoutFired = timeoutFired;
            ProviderTokenCancelled = providerTokenCancelled;
            RowsRead = rowsRead;
            MappedSignatures = mappedSignatures;
            // The Mapping values together describe a single row: its index, object id and type,
            // and the details of its parameter.
            MappingRowIndex = mappingRowIndex;
            MappingObjectId = mappingObjectId;
            MappingObjectType = mappingObjectType;
            MappingHasParameter = mappingHasParameter;
            MappingParameterId = mappingParameterId;
            MappingMaximumLength = mappingMaximumLength;
            // Precision and scale are held as byte?, so each can store only values from 0 to 255.
            MappingPrecision = mappingPrecision;
            MappingScale = mappingScale;
            MappingIsOutput = mappingIsOutput;
            MappingIsTableType = mappingIsTableType;
            MappingOperation = mappingOperation;
            // The exception details and HResult are all kept as strings, so a reader gets text
            // rather than an exception object or a numeric code.
            ExceptionParamName = exceptionParamName;
            ExceptionType = exceptionType;
            HResult = hResult;
        }

        /// <summary>
        /// Get-only auto-properties can be set only in the constructor, which is what keeps each
        /// snapshot fixed after construction.
        /// </summary>
        internal string Stage { get; }
        internal long? ElapsedMilliseconds { get; }
        internal string? ConnectionStateBeforeOpen { get; }
        internal string? OpenMethod { get; }
        internal bool? CommandCreated { get; }
        internal int? CommandTimeoutSeconds { get; }
        internal string? ReaderMethod { get; }
        internal bool? CancellationTokenCanCancel { get; }
        internal bool? CancellationRequested { get; }
        internal bool? CancelCallbackFired { get; }
        internal int? TimeoutMilliseconds { get; }
        internal bool? TimeoutFired { get; }
        internal bool? ProviderTokenCancelled { get; }
        internal int? RowsRead { get; }
        internal int? MappedSignatures { get; }
        internal int? MappingRowIndex { get; }
        internal int? MappingObjectId { get; }
        internal string? MappingObjectType { get; }
        internal bool? MappingHasParameter { get; }
        internal int? MappingParameterId { get; }
        internal int? MappingMaximumLength { get; }
        internal byte? MappingPrecision { get; }
        internal byte? MappingScale { get; }
        internal bool? MappingIsOutput { get; }
        internal bool? MappingIsTableType { get; }
        internal string? MappingOperation { get; }
        internal string? ExceptionParamName { get; }
        internal string? ExceptionType { get; }
        /// <summary>
        /// HResult is exposed only as text, so any numeric comparison must parse the string first.
        /// </summary>
        internal string? HResult { get; }
    }
}
