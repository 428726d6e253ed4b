using SytaFen.Core.Metadata;

namespace SytaFen.Core.Procedures
{
    /// <summary>Supplies warm stored-procedure signatures that belong to one metadata snapshot.</summary>
    public interface IProcedureSignatureSource
    {
        /// <summary>
        /// Try pattern: false means no signature is held for this object in this snapshot, and
        /// signature should then be ignored.
        /// </summary>
        bool TryGetSignature(MetadataSnapshot snapshot, int objectId, out ProcedureSignature signature);
    }
}
