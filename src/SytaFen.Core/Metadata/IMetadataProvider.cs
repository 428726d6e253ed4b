using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Context;

namespace SytaFen.Core.Metadata
{
    /// <summary>
    /// Required provider contract. The optional capabilities below are separate interfaces,
    /// detected by a type test on this same provider instance.
    /// </summary>
    public interface IMetadataProvider
    {
        Task<MetadataSnapshot> AcquireAsync(MetadataConnectionRequest request, CancellationToken cancellationToken);
        Task<MetadataDefinitionResult> GetDefinitionAsync(MetadataConnectionRequest request, int objectId, CancellationToken cancellationToken);
    }

    /// <summary>Optional provider capability: column and parameter details of one object.</summary>
    public interface IMetadataDetailProvider
    {
        Task<MetadataObjectDetails> GetObjectDetailsAsync(MetadataConnectionRequest request, int objectId, CancellationToken cancellationToken);
    }

    /// <summary>Optional provider capability: objects that reference one object.</summary>
    public interface IMetadataObjectReferenceProvider
    {
        Task<IReadOnlyList<MetadataObjectReference>> GetObjectReferencesAsync(MetadataConnectionRequest request, int objectId, CancellationToken cancellationToken);
    }

    /// <summary>Optional provider capability: stored-procedure signatures in one batch.</summary>
    public interface IMetadataProcedureSignatureProvider
    {
        Task<IReadOnlyList<MetadataProcedureSignature>> GetProcedureSignaturesAsync(MetadataConnectionRequest request, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Receives each object-reference acquisition stage; any exception it throws is swallowed by
    /// the acquisition service.
    /// </summary>
    public interface IMetadataObjectReferenceAcquisitionObserver
    {
        void RecordObjectReferenceAcquisition(MetadataConnectionRequest request, int objectId, MetadataObjectReferenceAcquisitionOutcome outcome, int? resultCount, long elapsedMilliseconds, Exception exception);
    }

    /// <summary>
    /// Receives each procedure-signature acquisition stage; any exception it throws is swallowed by
    /// the acquisition service.
    /// </summary>
    public interface IMetadataProcedureSignatureAcquisitionObserver
    {
        void RecordProcedureSignatureAcquisition(MetadataConnectionRequest request, MetadataProcedureSignatureAcquisitionOutcome outcome, int? resultCount, Exception exception);
    }

    /// <summary>
    /// Only consulted when the procedure-signature observer object also implements this interface;
    /// it is never registered separately.
    /// </summary>
    public interface IMetadataProcedureSignatureTimeoutObserver
    {
        void RecordProcedureSignatureTimeoutConfigured(MetadataConnectionRequest request, TimeSpan timeout, CancellationToken providerToken, CancellationToken callerToken);
    }

    public interface IMetadataObjectDetailsSource
    {
        Task<MetadataObjectDetails> GetObjectDetailsAsync(EditorContextStamp contextStamp, int objectId, CancellationToken cancellationToken);
    }

    public interface IMetadataSnapshotSource
    {
        bool TryGetCompatible(EditorContextStamp contextStamp, out MetadataSnapshot snapshot);
    }
}
