/*
 * Declares the CREATE template kinds, the batch disposition for inserting a script, and the
 * results of creating a template edit.
 */
using SytaFen.Core.Completion;
using SytaFen.Core.Context;
using SytaFen.Core.Localization;
using SytaFen.Core.Metadata;
using SytaFen.Core.Scanning;
using System;

namespace SytaFen.Core.Creation
{
    public enum CreateTemplateKind
    {
        Table,
        StoredProcedure,
        View,
        ScalarFunction,
        InlineTableValuedFunction,
        MultiStatementTableValuedFunction,
        DmlAfterTrigger,
        DmlInsteadOfTrigger,
        DatabaseDdlTrigger,
        Index,
        Sequence,
        EventNotification,
        ExternalTable,
        ColumnMasterKey,
        ColumnEncryptionKey
    }

    /// <summary>
    /// TryCreateModuleEdit refuses on UnsafeBoundary and prefixes a GO separator on
    /// SeparatorRequired.
    /// </summary>
    public enum CreateBatchDisposition
    {
        NoSeparatorRequired,
        SeparatorRequired,
        UnsafeBoundary
    }

    public enum CreateTemplateEditResult
    {
        Success,
        ContextUnavailable,
        UnsafeBatchBoundary
    }
}
