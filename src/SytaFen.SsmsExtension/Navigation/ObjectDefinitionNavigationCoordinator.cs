/*
 * Runs one go-to-definition attempt end to end. It checks that the request's context is still
 * current, fetches a CREATE script from the script source, checks the context again, and opens the
 * script through the document opener. A caller token and a per-call timeout are linked, so either
 * one stops the work, and every exit maps to one ObjectNavigationOutcome. Each step records its
 * stage and elapsed time in the shared ObjectNavigationTrace. On an unexpected exception, the
 * stage last recorded there labels the failure shown through the notifier.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Metadata;
using SytaFen.Core.Navigation;

namespace SytaFen.SsmsExtension.Navigation
{
    /// <summary>
    /// Owns ordering and cancellation for one definition acquisition.
    /// </summary>
    internal sealed class ObjectDefinitionNavigationCoordinator
    {
        /// <summary>
        /// Used when the constructor gets no timeout; a supplied value must be above zero, so
        /// TimeSpan.Zero or a negative span throws instead of cancelling at once.
        /// </summary>
        internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);

        private readonly IObjectDefinitionScriptSource scriptSource;
        private readonly IObjectDefinitionDocumentOpener documentOpener;
        private readonly IObjectNavigationUserNotifier notifier;
        private readonly ObjectNavigationTrace trace;
        private readonly TimeSpan timeout;

        internal ObjectDefinitionNavigationCoordinator(
            IObjectDefinitionScriptSource scriptSource,
            IObjectDefinitionDocumentOpener documentOpener,
            IObjectNavigationUserNotifier notifier,
            ObjectNavigationTrace trace,
            TimeSpan? timeout = null)
        {
            this.scriptSource = scriptSource ?? throw new ArgumentNullException(nameof(scriptSource));
            this.documentOpener = documentOpener ?? throw new ArgumentNullException(nameof(documentOpener));
            this.notifier = notifier ?? throw new ArgumentNullException(nameof(notifier));
            this.trace = trace ?? throw new ArgumentNullException(nameof(trace));
            this.timeout = timeout ?? DefaultTimeout;
            if (this.timeout <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout));
            }
        }

        internal async Task<ObjectNavigationOutcome> NavigateAsync(
            IObjectNavigationPublicationGuard publicationGuard,
            MetadataConnectionRequest request,
            ObjectDefinitionTarget target,
            int sourceDocumentVersion,
            CancellationToken cancellationToken)
        {
            if (publicationGuard == null)
            {
                throw new ArgumentNullException(nameof(publicationGuard));
            }

            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            // Started before the first guard check, so every elapsed value given to the trace
            // includes guard time as well as acquisition time.
            var timer = Stopwatch.StartNew();
            // Each call gets a fresh timeout source, so every attempt has the full span from its
            // own start; both sources are disposed on every return, and every awaited step takes
            // linked.Token.
            using (var timeoutCancellation = new CancellationTokenSource(timeout))
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                timeoutCancellation.Token))
            {
                try
                {
                    // A stale context here returns Stale without calling the script source, the
                    // notifier or RecordCompleted.
                    if (!await publicationGuard.IsCurrentAsync(
                            request,
                            sourceDocumentVersion,
                            linked.Token).ConfigureAwait(false))
                    {
                        trace.RecordFailure(
                            "stale-context",
                            null,
                            timer.ElapsedMilliseconds);
                        return ObjectNavigationOutcome.Stale;
                    }

                    trace.RecordAcquisitionStarted("SSMS-SMO-18-reflection");
                    var result = await scriptSource.GetCreateScriptAsync(
                        request,
                        target,
                        linked.Token).ConfigureAwait(false);
                    // A script that arrives after cancellation becomes the Cancelled outcome
                    // instead of being opened.
                    linked.Token.ThrowIfCancellationRequested();
                    // Checked again because the context may have changed while the script was
                    // fetched; a changed context discards the result.
                    if (!await publicationGuard.IsCurrentAsync(
                            request,
                            sourceDocumentVersion,
                            linked.Token).ConfigureAwait(false))
                    {
                        trace.RecordFailure(
                            "stale-result",
                            null,
                            timer.ElapsedMilliseconds);
                        return ObjectNavigationOutcome.Stale;
                    }
                    // Recorded as matched once the second guard check passes, before the result's
                    // availability is looked at.
                    trace.RecordDatabaseIdentity(true);
                    // A null result takes the same path as an unavailable one; the trace then gets
                    // scripting-unavailable while the notifier gets a null stage.
                    if (result == null || !result.IsAvailable)
                    {
                        trace.RecordFailure(
                            result?.FailureStage ?? "scripting-unavailable",
                            result?.FailureException,
                            timer.ElapsedMilliseconds);
                        await notifier.ShowUnavailableAsync(
                            result?.FailureStage,
                            linked.Token).ConfigureAwait(false);
                        trace.RecordCompleted(false, timer.ElapsedMilliseconds);
                        return ObjectNavigationOutcome.Unavailable;
                    }

                    trace.RecordAcquisitionCompleted(timer.ElapsedMilliseconds);
                    trace.RecordOperationStage("editor-create");
                    // The stage is editor-create from here on, so an exception thrown by the
                    // opener is labelled editor-create in the general catch.
                    var document = await documentOpener.OpenAsync(
                        request,
                        result.Script,
                        linked.Token).ConfigureAwait(false);
                    // A null document counts as not opened; RecordCompleted runs before
                    // RecordFailure, so editor-opened=false is already set when the failure is
                    // logged.
                    var opened = document != null && document.Opened;
                    trace.RecordCompleted(opened, timer.ElapsedMilliseconds);
                    if (!opened)
                    {
                        trace.RecordFailure(
                            document?.FailureStage ?? "editor-open",
                            document?.FailureException,
                            timer.ElapsedMilliseconds);
                        await notifier.ShowUnavailableAsync(
                            document?.FailureStage,
                            linked.Token).ConfigureAwait(false);
                        return ObjectNavigationOutcome.Unavailable;
                    }

                    return ObjectNavigationOutcome.OpenedDefinition;
                }
                catch (OperationCanceledException)
                {
                    // Reached for a caller cancel, the timeout, or a cancellation thrown by any
                    // awaited step including the notifier; no notice is shown.
                    trace.RecordFailure(
                        "cancelled",
                        null,
                        timer.ElapsedMilliseconds);
                    return ObjectNavigationOutcome.Cancelled;
                }
                catch (Exception exception)
                {
                    // Read before RecordFailure overwrites it. If it is none, no stage was
                    // recorded since the last reset, and the trace relabels it acquisition; the
                    // notifier still receives the raw value.
                    var stage = trace.Snapshot().OperationStage;
                    trace.RecordFailure(
                        string.Equals(stage, "none", StringComparison.Ordinal)
                            ? "acquisition"
                            : stage,
                        exception,
                        timer.ElapsedMilliseconds);
                    ExtensionLog.Record("object-navigation", exception);
                    // Only the caller's own token suppresses the notice. CancellationToken.None
                    // keeps the notice apart from the linked sources, and an exception from the
                    // notifier is logged and swallowed, so the method still returns Failed.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        try
                        {
                            await notifier.ShowUnavailableAsync(
                                stage,
                                CancellationToken.None)
                                .ConfigureAwait(false);
                        }
                        catch (Exception notificationException)
                        {
                            ExtensionLog.Record(
                                "object-navigation-notification",
                                notificationException);
                        }
                    }

                    return ObjectNavigationOutcome.Failed;
                }
            }
        }
    }
}
