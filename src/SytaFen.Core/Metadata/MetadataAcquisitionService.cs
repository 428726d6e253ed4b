/*
 * Wraps an IMetadataProvider so that each catalog call runs under a timeout linked to the caller's
 * token, and turns most provider exceptions into a result object. Each public method validates its
 * arguments and checks the caller token. It then runs the provider call under a linked source
 * cancelled after options.Timeout, and maps timeouts, permission errors, malformed data and other
 * faults to Unavailable results or empty lists. Caller cancellation is told apart from the timeout
 * by testing the caller's own token, and it reaches the caller as an exception. Detail, signature
 * and reference lookups need the provider to also implement a capability interface, and the last
 * two report each step to optional observers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SytaFen.Core.Metadata
{
    /// <summary>
    /// Holds no per-call state: every call creates and disposes its own linked token source, and
    /// all fields are readonly, so one instance can serve overlapping calls as far as the provider
    /// and observers allow.
    /// </summary>
    public sealed class MetadataAcquisitionService
    {
        /// <summary>
        /// Required, and the only dependency every method uses; the optional lookups probe this
        /// same instance with type tests for the detail, procedure-signature and object-reference
        /// capability interfaces.
        /// </summary>
        private readonly IMetadataProvider provider;
        private readonly MetadataAcquisitionOptions options;
        /// <summary>
        /// May be null, in which case the signature Record helpers do nothing.
        /// </summary>
        private readonly IMetadataProcedureSignatureAcquisitionObserver procedureSignatureObserver;
        /// <summary>
        /// May be null, in which case RecordObjectReferenceAcquisition does nothing.
        /// </summary>
        private readonly IMetadataObjectReferenceAcquisitionObserver objectReferenceObserver;

        /// <summary>
        /// Only provider is required; a null options argument is replaced by a default-constructed
        /// MetadataAcquisitionOptions, whose Timeout then bounds every provider call.
        /// </summary>
        public MetadataAcquisitionService(
            IMetadataProvider provider,
            MetadataAcquisitionOptions options = null,
            IMetadataProcedureSignatureAcquisitionObserver procedureSignatureObserver = null,
            IMetadataObjectReferenceAcquisitionObserver objectReferenceObserver = null)
        {
            this.provider = provider ?? throw new ArgumentNullException(nameof(provider));
            this.options = options ?? new MetadataAcquisitionOptions();
            this.procedureSignatureObserver = procedureSignatureObserver;
            this.objectReferenceObserver = objectReferenceObserver;
        }

        public async Task<MetadataSnapshot> AcquireAsync(MetadataConnectionRequest request, CancellationToken cancellationToken)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            // Checked before the linked source is created, so an already-cancelled caller gets an
            // OperationCanceledException without the provider being called.
            cancellationToken.ThrowIfCancellationRequested();
            // The linked source cancels when either the caller's token or the CancelAfter timer
            // fires, and the using block disposes it on every exit path, including exceptions that
            // no catch filter accepts.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(options.Timeout);
                try
                {
                    var snapshot = await provider.AcquireAsync(request, timeout.Token).ConfigureAwait(false);
                    // A snapshot stamped for a different context than the request is rejected like
                    // a null one and reported as MalformedResult, so the caller never receives
                    // catalog data for another context.
                    if (snapshot == null || !snapshot.ContextStamp.Equals(request.ContextStamp))
                        return MetadataSnapshot.Unavailable(request.ContextStamp, MetadataFailureKind.MalformedResult, "catalog");
                    return snapshot;
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Reached only when the caller's token is not cancelled, so the linked
                    // cancellation is attributed to the timer; when the caller did cancel, the
                    // filter fails and the exception propagates unchanged.
                    return MetadataSnapshot.Unavailable(request.ContextStamp, MetadataFailureKind.Timeout, "catalog");
                }
                catch (UnauthorizedAccessException)
                {
                    // Permission and format errors have no filter, so they are mapped even when
                    // the caller's token has already been cancelled.
                    return MetadataSnapshot.Unavailable(request.ContextStamp, MetadataFailureKind.PermissionDenied, "catalog");
                }
                catch (FormatException)
                {
                    return MetadataSnapshot.Unavailable(request.ContextStamp, MetadataFailureKind.MalformedResult, "catalog");
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // Any other exception becomes ProviderFailed only while the caller has not
                    // cancelled; after caller cancellation every exception not mapped above
                    // reaches the caller.
                    return MetadataSnapshot.Unavailable(request.ContextStamp, MetadataFailureKind.ProviderFailed, "catalog");
                }
            }
        }

        public async Task<MetadataDefinitionResult> GetDefinitionAsync(MetadataConnectionRequest request, int objectId, CancellationToken cancellationToken)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            // Ids must be positive, the same range the metadata model constructors accept for
            // object ids.
            if (objectId <= 0)
                throw new ArgumentOutOfRangeException(nameof(objectId));

            cancellationToken.ThrowIfCancellationRequested();
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(options.Timeout);
                try
                {
                    var result = await provider.GetDefinitionAsync(request, objectId, timeout.Token).ConfigureAwait(false);
                    // A result for another object, for example id 12 returned for a request for 7,
                    // is rejected as MalformedResult just like a null result.
                    return result == null || result.ObjectId != objectId
                        ? MetadataDefinitionResult.Unavailable(objectId, MetadataFailureKind.MalformedResult)
                        : result;
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Same rule as catalog acquisition: cancellation with the caller's token
                    // untouched becomes Timeout, while caller cancellation propagates.
                    return MetadataDefinitionResult.Unavailable(objectId, MetadataFailureKind.Timeout);
                }
                catch (UnauthorizedAccessException)
                {
                    return MetadataDefinitionResult.Unavailable(objectId, MetadataFailureKind.PermissionDenied);
                }
                catch (FormatException)
                {
                    return MetadataDefinitionResult.Unavailable(objectId, MetadataFailureKind.MalformedResult);
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    return MetadataDefinitionResult.Unavailable(objectId, MetadataFailureKind.ProviderFailed);
                }
            }
        }

        public async Task<MetadataObjectDetails> GetObjectDetailsAsync(
            MetadataConnectionRequest request,
            int objectId,
            CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (objectId <= 0) throw new ArgumentOutOfRangeException(nameof(objectId));

            cancellationToken.ThrowIfCancellationRequested();
            // A provider without the detail capability yields ProviderFailed at once, before any
            // timeout source is created or the provider is called.
            if (!(provider is IMetadataDetailProvider detailProvider))
                return MetadataObjectDetails.Unavailable(objectId, MetadataFailureKind.ProviderFailed, "object-details");

            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(options.Timeout);
                try
                {
                    var result = await detailProvider.GetObjectDetailsAsync(request, objectId, timeout.Token).ConfigureAwait(false);
                    // As with definitions, a null result or one for a different object id is
                    // reported as MalformedResult.
                    return result == null || result.ObjectId != objectId
                        ? MetadataObjectDetails.Unavailable(objectId, MetadataFailureKind.MalformedResult, "object-details")
                        : result;
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    return MetadataObjectDetails.Unavailable(objectId, MetadataFailureKind.Timeout, "object-details");
                }
                catch (UnauthorizedAccessException)
                {
                    return MetadataObjectDetails.Unavailable(objectId, MetadataFailureKind.PermissionDenied, "object-details");
                }
                catch (FormatException)
                {
                    return MetadataObjectDetails.Unavailable(objectId, MetadataFailureKind.MalformedResult, "object-details");
                }
                catch (ArgumentException)
                {
                    // ArgumentException, including its out-of-range and null subclasses, is what
                    // the metadata model constructors throw on invalid catalog values, so it is
                    // treated as malformed data; like the permission and format catches, it has no
                    // caller-cancellation filter.
                    return MetadataObjectDetails.Unavailable(objectId, MetadataFailureKind.MalformedResult, "object-details");
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    return MetadataObjectDetails.Unavailable(objectId, MetadataFailureKind.ProviderFailed, "object-details");
                }
            }
        }

        /// <summary>
        /// Reports Entered first and then, on each handled path, one terminal outcome to the
        /// signature observer; every failure returns an empty list, so only the observer tells a
        /// failure apart from a catalog with no procedures.
        /// </summary>
        public async Task<IReadOnlyList<MetadataProcedureSignature>> GetProcedureSignaturesAsync(
            MetadataConnectionRequest request,
            CancellationToken cancellationToken)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            cancellationToken.ThrowIfCancellationRequested();
            RecordProcedureSignatureAcquisition(
                request,
                MetadataProcedureSignatureAcquisitionOutcome.Entered);

            if (!(provider is IMetadataProcedureSignatureProvider signatureProvider))
            {
                // A provider without the signature capability is recorded as ProviderUnavailable
                // and yields an empty list without arming a timeout.
                RecordProcedureSignatureAcquisition(
                    request,
                    MetadataProcedureSignatureAcquisitionOutcome.ProviderUnavailable);
                return Array.Empty<MetadataProcedureSignature>();
            }

            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(options.Timeout);
                // Called after CancelAfter, so a timeout observer receives the already-armed
                // linked token together with the caller's own token and can compare the two.
                RecordProcedureSignatureTimeoutConfigured(
                    request,
                    options.Timeout,
                    timeout.Token,
                    cancellationToken);

                try
                {
                    IReadOnlyList<MetadataProcedureSignature> signatures = await signatureProvider
                        .GetProcedureSignaturesAsync(request, timeout.Token)
                        .ConfigureAwait(false);
                    // A null list is recorded separately from an empty one; an empty list passes
                    // validation below and is recorded as Succeeded with count 0.
                    if (signatures == null)
                    {
                        RecordProcedureSignatureAcquisition(
                            request,
                            MetadataProcedureSignatureAcquisitionOutcome.ReturnedNull);
                        return Array.Empty<MetadataProcedureSignature>();
                    }

                    // Copies the provider's sequence, so later changes to the provider's list
                    // cannot alter the collection returned below.
                    var signatureList = new List<MetadataProcedureSignature>(signatures);
                    var objectIds = new HashSet<int>();
                    // The null scan must come first: the duplicate scan reads value.ObjectId, and
                    // || runs it only when no element is null. HashSet.Add returns false on a
                    // repeated id, so ids 5, 7, 5 fail at the third element and the whole list is
                    // rejected with count 3.
                    if (signatureList.Exists(value => value == null)
                        || signatureList.Exists(value => !objectIds.Add(value.ObjectId)))
                    {
                        RecordProcedureSignatureAcquisition(
                            request,
                            MetadataProcedureSignatureAcquisitionOutcome.InvalidResult,
                            signatureList.Count);
                        return Array.Empty<MetadataProcedureSignature>();
                    }

                    RecordProcedureSignatureAcquisition(
                        request,
                        MetadataProcedureSignatureAcquisitionOutcome.Succeeded,
                        signatureList.Count);
                    // Wraps the private copy read-only, so callers cannot add or remove signatures
                    // through the returned list.
                    return new ReadOnlyCollection<MetadataProcedureSignature>(signatureList);
                }
                catch (OperationCanceledException exception)
                    when (cancellationToken.IsCancellationRequested)
                {
                    // Caller cancellation is recorded and then rethrown, so the caller sees its
                    // own cancellation rather than an empty list.
                    RecordProcedureSignatureAcquisition(
                        request,
                        MetadataProcedureSignatureAcquisitionOutcome.CallerCancelled,
                        exception: exception);
                    throw;
                }
                catch (OperationCanceledException exception)
                {
                    // Any cancellation reaching this catch passed the previous filter with the
                    // caller's token uncancelled, so it is attributed to the timer and recorded as
                    // TimedOut.
                    RecordProcedureSignatureAcquisition(
                        request,
                        MetadataProcedureSignatureAcquisitionOutcome.TimedOut,
                        exception: exception);
                    return Array.Empty<MetadataProcedureSignature>();
                }
                catch (Exception exception)
                    when (!cancellationToken.IsCancellationRequested
                        && (exception is FormatException || exception is ArgumentException))
                {
                    // Format and argument errors raised while the caller has not cancelled count
                    // as invalid provider data rather than a fault.
                    RecordProcedureSignatureAcquisition(
                        request,
                        MetadataProcedureSignatureAcquisitionOutcome.InvalidResult,
                        exception: exception);
                    return Array.Empty<MetadataProcedureSignature>();
                }
                catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // Any remaining exception becomes Faulted; once the caller has cancelled,
                    // non-cancellation exceptions skip these catches and reach the caller with no
                    // terminal outcome recorded.
                    RecordProcedureSignatureAcquisition(
                        request,
                        MetadataProcedureSignatureAcquisitionOutcome.Faulted,
                        exception: exception);
                    return Array.Empty<MetadataProcedureSignature>();
                }
            }
        }

        public async Task<IReadOnlyList<MetadataObjectReference>> GetObjectReferencesAsync(
            MetadataConnectionRequest request,
            int objectId,
            CancellationToken cancellationToken)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            if (objectId <= 0)
                throw new ArgumentOutOfRangeException(nameof(objectId));

            cancellationToken.ThrowIfCancellationRequested();
            // Started before Entered is recorded, so every outcome carries the milliseconds since
            // the call began, including time spent waiting on the provider.
            Stopwatch timer = Stopwatch.StartNew();
            RecordObjectReferenceAcquisition(
                request,
                objectId,
                MetadataObjectReferenceAcquisitionOutcome.Entered,
                elapsedMilliseconds: timer.ElapsedMilliseconds);

            // A provider without the reference capability is recorded as ProviderUnavailable and
            // returns an empty list without arming a timeout.
            if (!(provider is IMetadataObjectReferenceProvider referenceProvider))
            {
                RecordObjectReferenceAcquisition(
                    request,
                    objectId,
                    MetadataObjectReferenceAcquisitionOutcome.ProviderUnavailable,
                    elapsedMilliseconds: timer.ElapsedMilliseconds);
                return Array.Empty<MetadataObjectReference>();
            }

            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(options.Timeout);

                try
                {
                    IReadOnlyList<MetadataObjectReference> references = await referenceProvider
                        .GetObjectReferencesAsync(request, objectId, timeout.Token)
                        .ConfigureAwait(false);
                    // A null list is recorded as ReturnedNull; an empty list continues and is
                    // recorded as Succeeded with count 0.
                    if (references == null)
                    {
                        RecordObjectReferenceAcquisition(
                            request,
                            objectId,
                            MetadataObjectReferenceAcquisitionOutcome.ReturnedNull,
                            elapsedMilliseconds: timer.ElapsedMilliseconds);
                        return Array.Empty<MetadataObjectReference>();
                    }

                    var uniqueReferences = new HashSet<int>();
                    var normalized = new List<MetadataObjectReference>();
                    // Unlike signatures, repeated object ids are not an error here: the first
                    // reference with a given id is kept and later ones are dropped. A single null
                    // element still rejects the whole result.
                    foreach (MetadataObjectReference reference in references)
                    {
                        if (reference == null)
                        {
                            RecordObjectReferenceAcquisition(
                                request,
                                objectId,
                                MetadataObjectReferenceAcquisitionOutcome.InvalidResult,
                                elapsedMilliseconds: timer.ElapsedMilliseconds);
                            return Array.Empty<MetadataObjectReference>();
                        }

                        if (uniqueReferences.Add(reference.ObjectId))
                            normalized.Add(reference);
                    }

                    // Orders by schema name, then object name, both with case-insensitive ordinal
                    // comparison, then by id. Example: after deduplication, (dbo, Orders, 9) and
                    // (DBO, customers, 4) have equal schemas ignoring case, and "customers" sorts
                    // before "Orders", giving ids 4 then 9.
                    IReadOnlyList<MetadataObjectReference> sorted = new ReadOnlyCollection<MetadataObjectReference>(normalized
                        .OrderBy(item => item.SchemaName, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(item => item.ObjectName, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(item => item.ObjectId)
                        .ToList());
                    // The reported count is taken after deduplication, so three inputs where two
                    // share one id report 2.
                    RecordObjectReferenceAcquisition(
                        request,
                        objectId,
                        MetadataObjectReferenceAcquisitionOutcome.Succeeded,
                        sorted.Count,
                        timer.ElapsedMilliseconds);
                    return sorted;
                }
                catch (OperationCanceledException exception)
                    when (cancellationToken.IsCancellationRequested)
                {
                    // Caller cancellation is recorded with the elapsed time and rethrown instead
                    // of becoming an empty list.
                    RecordObjectReferenceAcquisition(
                        request,
                        objectId,
                        MetadataObjectReferenceAcquisitionOutcome.CallerCancelled,
                        elapsedMilliseconds: timer.ElapsedMilliseconds,
                        exception: exception);
                    throw;
                }
                catch (OperationCanceledException exception)
                {
                    // Reached only when the caller's token was not cancelled, so the cancellation
                    // is attributed to the timer.
                    RecordObjectReferenceAcquisition(
                        request,
                        objectId,
                        MetadataObjectReferenceAcquisitionOutcome.TimedOut,
                        elapsedMilliseconds: timer.ElapsedMilliseconds,
                        exception: exception);
                    return Array.Empty<MetadataObjectReference>();
                }
                catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // There is no separate invalid-data branch here: format and argument errors,
                    // like every other non-cancellation exception, are recorded as Faulted.
                    RecordObjectReferenceAcquisition(
                        request,
                        objectId,
                        MetadataObjectReferenceAcquisitionOutcome.Faulted,
                        elapsedMilliseconds: timer.ElapsedMilliseconds,
                        exception: exception);
                    return Array.Empty<MetadataObjectReference>();
                }
            }
        }

        /// <summary>
        /// Forwards to the reference observer when one was supplied; anything the observer throws
        /// is discarded, so observation never changes the acquisition's result or exception.
        /// </summary>
        private void RecordObjectReferenceAcquisition(
            MetadataConnectionRequest request,
            int objectId,
            MetadataObjectReferenceAcquisitionOutcome outcome,
            int? resultCount = null,
            long elapsedMilliseconds = 0,
            Exception exception = null)
        {
            try
            {
                objectReferenceObserver?.RecordObjectReferenceAcquisition(
                    request,
                    objectId,
                    outcome,
                    resultCount,
                    elapsedMilliseconds,
                    exception);
            }
            catch
            {
                // Telemetry is observational and cannot alter metadata acquisition.
            }
        }

        /// <summary>
        /// Forwards to the signature observer when one was supplied, discarding anything it throws
        /// so the acquisition's outcome stays the same.
        /// </summary>
        private void RecordProcedureSignatureAcquisition(
            MetadataConnectionRequest request,
            MetadataProcedureSignatureAcquisitionOutcome outcome,
            int? resultCount = null,
            Exception exception = null)
        {
            try
            {
                procedureSignatureObserver?.RecordProcedureSignatureAcquisition(
                    request,
                    outcome,
                    resultCount,
                    exception);
            }
            catch
            {
                // Telemetry is observational and cannot alter metadata acquisition.
            }
        }

        /// <summary>
        /// Sent only when the signature observer also implements
        /// IMetadataProcedureSignatureTimeoutObserver; observers that lack it are skipped, and its
        /// exceptions are discarded like the other helpers'.
        /// </summary>
        private void RecordProcedureSignatureTimeoutConfigured(
            MetadataConnectionRequest request,
            TimeSpan timeout,
            CancellationToken providerToken,
            CancellationToken callerToken)
        {
            try
            {
                if (procedureSignatureObserver is IMetadataProcedureSignatureTimeoutObserver timeoutObserver)
                    timeoutObserver.RecordProcedureSignatureTimeoutConfigured(request, timeout, providerToken, callerToken);
            }
            catch
            {
                // Telemetry is observational and cannot alter metadata acquisition.
            }
        }
    }
}
