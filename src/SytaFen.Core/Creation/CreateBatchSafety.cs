/*
 * Decides whether a CREATE statement at a given offset has to be split from earlier text by a
 * batch separator. Analyze first filters by template kind through RequiresOwnBatch. It then asks
 * CreateStatementBoundaryAnalyzer how many statements come before the offset in the same batch,
 * and a failed analysis gives UnsafeBoundary.
 */
namespace SytaFen.Core.Creation
{
    public static class CreateBatchSafety
    {
        /// <summary>
        /// These are the kinds that Analyze treats as needing to begin their own batch. Every other
        /// kind returns NoSeparatorRequired at once.
        /// </summary>
        public static bool RequiresOwnBatch(CreateTemplateKind kind) =>
            kind == CreateTemplateKind.StoredProcedure ||
            kind == CreateTemplateKind.View ||
            kind == CreateTemplateKind.ScalarFunction || kind == CreateTemplateKind.InlineTableValuedFunction || kind == CreateTemplateKind.MultiStatementTableValuedFunction ||
            kind == CreateTemplateKind.DmlAfterTrigger || kind == CreateTemplateKind.DmlInsteadOfTrigger || kind == CreateTemplateKind.DatabaseDdlTrigger ||
            kind == CreateTemplateKind.EventNotification ||
            kind == CreateTemplateKind.ExternalTable ||
            kind == CreateTemplateKind.ColumnMasterKey ||
            kind == CreateTemplateKind.ColumnEncryptionKey;

        public static CreateBatchDisposition Analyze(string text, int createStart, CreateTemplateKind kind)
        {
            if (text == null) throw new System.ArgumentNullException("text");
            // A createStart equal to text.Length is accepted and means CREATE would be appended at
            // the very end.
            if (createStart < 0 || createStart > text.Length)
                throw new System.ArgumentOutOfRangeException("createStart");
            if (!RequiresOwnBatch(kind)) return CreateBatchDisposition.NoSeparatorRequired;

            int statementCount;
            bool hasTrailingLineBreak;
            if (!CreateStatementBoundaryAnalyzer.TryAnalyze(
                    text, createStart, out statementCount, out hasTrailingLineBreak))
                return CreateBatchDisposition.UnsafeBoundary;
            // Zero statements before CREATE in its batch means CREATE already opens the batch, for
            // example after a GO line or after comments only. One or more statements means a
            // separator must be inserted.
            return statementCount == 0
                ? CreateBatchDisposition.NoSeparatorRequired
                : CreateBatchDisposition.SeparatorRequired;
        }
    }
}
