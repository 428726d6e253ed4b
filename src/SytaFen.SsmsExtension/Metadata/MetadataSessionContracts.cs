/*
 * Contracts for obtaining a metadata session bound to one connection request: opening an isolated
 * one, a host-managed one, or one from a reconstructed client context, or borrowing the active
 * query's session. Sessions are disposable, and running SELECT commands is a separate interface,
 * so callers such as SsmsMetadataProvider test a session for it and dispose any session that lacks
 * it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Metadata;

namespace SytaFen.SsmsExtension.Metadata
{
    /// <summary>
    /// A private SSMS metadata session bound to one request and its effective identity.
    /// </summary>
    internal interface ISsmsMetadataSession : IDisposable
    {
        MetadataConnectionRequest Request { get; }

        string EffectiveIdentity { get; }
    }

    /// <summary>
    /// A metadata session that can run read-only catalog SELECT commands.
    /// </summary>
    internal interface ISsmsMetadataQuerySession
    {
        /// <summary>
        /// Returns the rows of one read-only catalog SELECT; the provider reads only Rows from the
        /// result.
        /// </summary>
        Task<MetadataQueryResult> ExecuteSelectAsync(
            MetadataSelectCommand command,
            CancellationToken cancellationToken);
    }

    internal interface ISsmsMetadataSessionBroker
    {
        Task<ISsmsMetadataSession> OpenIsolatedSessionAsync(
            MetadataConnectionRequest request,
            CancellationToken cancellationToken);
    }

    internal interface ISsmsHostManagedSessionSource
    {
        Task<ISsmsMetadataSession> OpenHostManagedSessionAsync(
            MetadataConnectionRequest request,
            CancellationToken cancellationToken);
    }

    internal interface IReconstructedClientSession : ISsmsMetadataSession
    {
    }

    internal interface IReconstructedClientSessionFactory
    {
        Task<IReconstructedClientSession> OpenFromSafeContextAsync(
            MetadataConnectionRequest request,
            CancellationToken cancellationToken);
    }

    internal interface ISharedActiveQuerySession : ISsmsMetadataSession
    {
    }

    internal interface ISharedActiveQuerySessionSource
    {
        /// <summary>
        /// Borrowing is synchronous, unlike the asynchronous open methods of the other session
        /// sources.
        /// </summary>
        ISharedActiveQuerySession BorrowActiveSession(MetadataConnectionRequest request);
    }
}
