/*
 * Validates a metadata request and passes it, with its cancellation token, to the reconstructed
 * client session factory.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Metadata;

namespace SytaFen.SsmsExtension.Metadata
{
    internal sealed class ReconstructedClientSessionCandidateAdapter
    {
        private readonly IReconstructedClientSessionFactory factory;

        internal ReconstructedClientSessionCandidateAdapter(IReconstructedClientSessionFactory factory)
        {
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        /// <summary>
        /// A null request or an already cancelled token throws before the factory is called; the
        /// factory's task is then returned as is.
        /// </summary>
        internal Task<IReconstructedClientSession> OpenAsync(MetadataConnectionRequest request, CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            cancellationToken.ThrowIfCancellationRequested();
            return factory.OpenFromSafeContextAsync(request, cancellationToken);
        }
    }
}
