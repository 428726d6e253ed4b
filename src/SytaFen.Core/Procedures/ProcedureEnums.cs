namespace SytaFen.Core.Procedures
{
    /// <summary>Whether a parameter default is proven absent, proven present, or unknown.</summary>
    public enum ProcedureDefaultKind { None, Known, Unknown }

    /// <summary>Which parameters an EXEC scaffold includes.</summary>
    public enum ProcedureParameterMode { All }

    /// <summary>
    /// The extractor always builds Unknown signatures with an empty parameter list.
    /// </summary>
    public enum ProcedureSignatureState { Available, Unknown }

    /// <summary>
    /// Available is the first member and therefore the default value.
    /// </summary>
    public enum ProcedureSignatureLookupState { Available, NotFound, SnapshotVersionMismatch, ConnectionVersionMismatch }
}
