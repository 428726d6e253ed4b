/*
 * Validates a metadata request and wraps the session borrowed from the shared source in a
 * completed task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Metadata;

namespace SytaFen.SsmsExtension.Metadata
{
    internal sealed class SharedActiveQuerySessionCandidateAdapter
    {
        private readonly ISharedActiveQuerySessionSource source;

        internal SharedActiveQuerySessionCandidateAdapter(ISharedActiveQuerySessionSource source)
        {
            this.source = source ?? throw new ArgumentNullException(nameof(source));
        }

        /// <summary>
        /// The borrow runs synchronously, so an exception from `BorrowActiveSession` is thrown to
        /// the caller, not returned as a faulted task.
        /// </summary>
        internal Task<ISharedActiveQuerySession> OpenAsync(MetadataConnectionRequest request, CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(source.BorrowActiveSession(request));
        }
    }
}
