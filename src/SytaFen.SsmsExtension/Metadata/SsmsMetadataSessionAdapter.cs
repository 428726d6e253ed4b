/*
 * Opens SSMS host-managed metadata sessions and turns open failures into a null result rather than
 * an exception. The broker checks its arguments and cancellation, then delegates to the host
 * session source. The adapter calls the broker and accepts a session only if it carries the same
 * request object and the same effective identity. It records success or failure in column-metadata
 * diagnostics and disposes any rejected session. Apart from a null request, only cancellation of
 * the caller's token escapes; logging and disposal errors are swallowed so they cannot replace the
 * original failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SytaFen.SsmsExtension.Metadata
{
    /// <summary>
    /// Owns metadata sessions opened by SSMS without depending on one connection UI version.
    /// </summary>
    internal sealed class SsmsMetadataSessionBroker : ISsmsMetadataSessionBroker
    {
        private readonly ISsmsHostManagedSessionSource source;

        internal SsmsMetadataSessionBroker(ISsmsHostManagedSessionSource source)
        {
            this.source = source ?? throw new ArgumentNullException(nameof(source));
        }

        public Task<ISsmsMetadataSession> OpenIsolatedSessionAsync(
            SytaFen.Core.Metadata.MetadataConnectionRequest request,
            CancellationToken cancellationToken)
        {
            if (request is null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // An already-cancelled token fails before the host source is called.
            cancellationToken.ThrowIfCancellationRequested();
            return source.OpenHostManagedSessionAsync(request, cancellationToken);
        }
    }

    /// <summary>
    /// Preserves metadata availability when a private SSMS session cannot be opened.
    /// </summary>
    internal sealed class SsmsMetadataSessionAdapter
    {
        private readonly ISsmsMetadataSessionBroker broker;
        private readonly Action<Exception> recordFailure;

        internal SsmsMetadataSessionAdapter(
            ISsmsMetadataSessionBroker broker,
            Action<Exception>? recordFailure = null)
        {
            this.broker = broker ?? throw new ArgumentNullException(nameof(broker));
            // Defaults to the extension log under the metadata-session category.
            this.recordFailure = recordFailure ?? (exception => ExtensionLog.Record("metadata-session", exception));
        }

        /// <summary>
        /// Same as the overload below, without a per-operation failure callback.
        /// </summary>
        internal async Task<ISsmsMetadataSession?> TryOpenAsync(
            SytaFen.Core.Metadata.MetadataConnectionRequest request,
            CancellationToken cancellationToken) =>
            await TryOpenAsync(request, cancellationToken, operationFailure: null)
                .ConfigureAwait(false);

        /// <summary>
        /// Returns the validated session, which the adapter does not dispose, or null on any
        /// failure other than cancellation of the caller's token.
        /// </summary>
        internal async Task<ISsmsMetadataSession?> TryOpenAsync(
            SytaFen.Core.Metadata.MetadataConnectionRequest request,
            CancellationToken cancellationToken,
            Action<Exception>? operationFailure)
        {
            if (request is null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            cancellationToken.ThrowIfCancellationRequested();
            ISsmsMetadataSession? session = null;
            try
            {
                session = await broker.OpenIsolatedSessionAsync(request, cancellationToken)
                    .ConfigureAwait(false);
                if (session is null)
                {
                    throw new InvalidOperationException("The SSMS metadata session broker returned no session.");
                }

                cancellationToken.ThrowIfCancellationRequested();
                // The request is compared by reference, so a session built for an equal but
                // different request object is rejected. The identity comparison is ordinal, so one
                // differing only in case is rejected too.
                if (!ReferenceEquals(session.Request, request) ||
                    !StringComparer.Ordinal.Equals(
                        session.EffectiveIdentity,
                        request.Connection.EffectiveIdentity))
                {
                    throw new InvalidOperationException(
                        "The SSMS metadata session did not preserve the requested context and effective identity.");
                }

                DiagnosticsRuntime.ColumnMetadata
                    .RecordSessionOpen(request, opened: true);
                return session;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only an OperationCanceledException thrown while the caller's token is cancelled
                // takes this path; one raised with an uncancelled token falls through to the
                // general handler and yields null.
                DisposeContained(session);
                throw;
            }
            catch (Exception exception)
            {
                // Records the failed open, disposes any session received, notifies the
                // per-operation callback and then the shared recorder, and returns null.
                DiagnosticsRuntime.ColumnMetadata
                    .RecordSessionOpen(request, opened: false);
                DisposeContained(session);
                try
                {
                    operationFailure?.Invoke(exception);
                }
                catch
                {
                    // Failure diagnostics must not become a second metadata failure.
                }

                RecordFailureContained(exception);
                return null;
            }
        }

        /// <summary>
        /// Disposal errors are recorded, not thrown, so cleanup inside a catch cannot replace the
        /// exception being handled.
        /// </summary>
        private void DisposeContained(ISsmsMetadataSession? session)
        {
            if (session is null)
            {
                return;
            }

            try
            {
                session.Dispose();
            }
            catch (Exception exception)
            {
                RecordFailureContained(exception);
            }
        }

        private void RecordFailureContained(Exception exception)
        {
            try
            {
                recordFailure(exception);
            }
            catch
            {
                // Diagnostics remain non-blocking and do not mask the session failure.
            }
        }
    }
}
