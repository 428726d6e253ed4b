namespace SytaFen.SsmsExtension.Metadata
{
    /// <summary>
    /// Diagnostic, credential-free state produced by the row materializer used
    /// for procedure signatures. It preserves whether SQL returned NULL rather than
    /// collapsing missing evidence into an ordinary zero.
    /// </summary>
    internal sealed class ProcedureSignatureMappingObservation
    {
        /// <summary>
        /// RowIndex is the only value fixed at construction. Every other value is set afterwards
        /// and stays at its default until then.
        /// </summary>
        internal ProcedureSignatureMappingObservation(int rowIndex)
        {
            RowIndex = rowIndex;
        }

        internal int RowIndex { get; }

        internal int? ObjectId { get; set; }

        internal string ObjectType { get; set; }

        internal bool? HasParameter { get; set; }

        internal int? ParameterId { get; set; }

        internal int? MaximumLength { get; set; }

        /// <summary>
        /// As a byte, precision and scale can only hold 0 to 255.
        /// </summary>
        internal byte? Precision { get; set; }

        internal byte? Scale { get; set; }

        internal bool? IsOutput { get; set; }

        internal bool? IsTableType { get; set; }

        internal ProcedureSignatureMappingOperation Operation { get; set; }
    }
}
