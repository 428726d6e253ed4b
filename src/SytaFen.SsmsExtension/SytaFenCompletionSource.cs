/*
 * Offers SQL completion items in an editor view through two calls. InitializeCompletion runs on
 * the UI thread: it finds a bounded identifier token at the caret, refreshes this tab's entry in
 * the shared EditorContextRegistry, and parks a PendingCompletion under contextGate.
 * GetCompletionContextAsync takes that entry only if the document version and caret still match.
 * It waits the configured delay and checks the context on the UI thread, then builds candidates on
 * a pool thread from many Core services. A second UI-thread check comes before the session is
 * registered and items are returned, and stale, empty or failed paths return an empty context.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Editor;

namespace SytaFen.SsmsExtension
{
    /// <summary>
    /// Supplies keyword completions without waiting for SSMS or another language service.
    /// </summary>
    internal sealed class SytaFenCompletionSource : IAsyncCompletionSource
    {
        /// <summary>
        /// Caps the backward scan in TryFindBoundedToken. A run of token characters that reaches
        /// this length and still has a token character before it is rejected, not truncated, so the
        /// UI thread never scans more than this many characters per trigger.
        /// </summary>
        internal const int MaximumSynchronousTokenLength = 256;
        /// <summary>
        /// Inserted only into a private copy of the document text used for parsing, so the parser
        /// sees a complete identifier after "alias." or inside a table reference. The editor buffer
        /// is never changed, and the real caret offsets are still used for every other lookup.
        /// </summary>
        private const string CompletionColumnPlaceholder = "__sytafen_column";
        /// <summary>
        /// One static store shared by every source built through the seven-argument constructor.
        /// That overload has no metadata source of its own, and the main constructor rejects a null
        /// metadataSnapshots.
        /// </summary>
        private static readonly SytaFen.Core.Metadata.IMetadataSnapshotSource EmptyMetadataSnapshots =
            new SytaFen.Core.Metadata.MetadataSnapshotStore();

        /// <summary>
        /// The view whose focus, caret, buffer graph and Closed event drive validation and cleanup;
        /// its TextBuffer's current snapshot is what triggers are compared against.
        /// </summary>
        private readonly ITextView textView;
        /// <summary>
        /// Guards only pendingCompletion. That slot is written on the UI thread by
        /// InitializeCompletion and the focus and close handlers, and taken by
        /// GetCompletionContextAsync, whose continuations may run on another thread.
        /// </summary>
        private readonly object contextGate = new object();
        /// <summary>
        /// Each source owns its own service instances. Services that need the traced parser or the
        /// wrapped object-details source are assigned in the main constructor instead of here.
        /// </summary>
        private readonly SytaFen.Core.Completion.KeywordCompletionService keywordService = new SytaFen.Core.Completion.KeywordCompletionService();
        private readonly SytaFen.Core.Completion.ContextualKeywordCompletionService contextualKeywordService = new SytaFen.Core.Completion.ContextualKeywordCompletionService();
        private readonly SytaFen.Core.Completion.DatabaseObjectCompletionService databaseObjectService = new SytaFen.Core.Completion.DatabaseObjectCompletionService();
        private readonly SytaFen.Core.Completion.SmartJoinCompletionService smartJoinService;
        private readonly SytaFen.Core.Completion.SmartTemplateCompletionService smartTemplateService = new SytaFen.Core.Completion.SmartTemplateCompletionService();
        private readonly SytaFen.Core.Completion.LocalVariableCompletionService localVariableService = new SytaFen.Core.Completion.LocalVariableCompletionService();
        private readonly SytaFen.Core.Completion.SqlTypeCompletionService sqlTypeService = new SytaFen.Core.Completion.SqlTypeCompletionService();
        private readonly SytaFen.Core.Completion.JoinConditionCompletionService joinConditionService;
        /// <summary>
        /// Null when no details source was supplied. Otherwise it is the supplied source wrapped so
        /// calls are recorded on operationTrace. The same value goes to the alias-column,
        /// join-condition and language services, so they all see the same source or all see none.
        /// </summary>
        private readonly SytaFen.Core.Metadata.IMetadataObjectDetailsSource metadataObjectDetailsSource;
        /// <summary>
        /// When null, stored-procedure suggestions are never scaffolded: PrepareObjectSuggestion
        /// returns the plain insert text and records "signature-source-unavailable".
        /// </summary>
        private readonly SytaFen.Core.Procedures.IProcedureSignatureSource procedureSignatureSource;
        private readonly SytaFen.Core.Procedures.ProcedureScaffoldGenerator procedureScaffoldGenerator =
            new SytaFen.Core.Procedures.ProcedureScaffoldGenerator();
        private readonly SytaFen.Core.Alteration.AlterAssistantService alterAssistantService =
            new SytaFen.Core.Alteration.AlterAssistantService();
        private readonly SytaFen.Core.Completion.AliasColumnCompletionService aliasColumnService;
        /// <summary>
        /// Holds the latest parse of the analysis text. Prepare code always calls
        /// UpdateDocumentAsync and then reads CurrentSnapshot, so the two calls must stay together.
        /// It is disposed when the view closes.
        /// </summary>
        private readonly SytaFen.Core.Parsing.SqlDocumentAnalysisService documentAnalysis;
        /// <summary>
        /// Called once per InitializeCompletion. The result is captured in PendingCompletion, so
        /// the delay, tokenizer and services of one request all use the same options even if
        /// settings change meanwhile.
        /// </summary>
        private readonly Func<SytaFen.Core.Completion.CompletionOptions> completionOptionsProvider;
        /// <summary>
        /// Called inside RefreshContext, where an exception or null becomes an unavailable
        /// connection. It is also called from the resync predicate in RequestPostEditResync.
        /// </summary>
        private readonly Func<SytaFen.Core.Context.ConnectionContextInfo> connectionContextProvider;
        /// <summary>
        /// Decides whether a buffer holds SQL. The main constructor defaults it to always false,
        /// which makes InitializeCompletion decline every trigger.
        /// </summary>
        private readonly Func<ITextBuffer, bool> sqlBufferPredicate;
        private readonly IUiThreadOperationExecutor uiThreadOperations;
        /// <summary>
        /// Shared registry keyed by tabId. The stamps it issues and accepts decide whether a
        /// prepared result is still current, and this source deactivates or removes its tab there
        /// on focus loss and close.
        /// </summary>
        private readonly SytaFen.Core.Context.EditorContextRegistry contextRegistry;
        private readonly SytaFen.Core.Metadata.IMetadataSnapshotSource metadataSnapshots;
        private readonly CompletionPathOperationTrace operationTrace;
        private readonly CompletionPipelineTrace pipelineTrace;
        private readonly SmartJoinTrace smartJoinTrace;
        /// <summary>
        /// Opaque key for this view in contextRegistry. It must be non-empty, because every
        /// refresh, lookup, deactivation and removal uses it.
        /// </summary>
        private readonly string tabId;
        /// <summary>
        /// Single slot: a newer InitializeCompletion overwrites an older entry.
        /// TryTakePendingContext hands an entry out at most once, so a request cannot be served
        /// twice.
        /// </summary>
        private PendingCompletion pendingCompletion;

        /// <summary>
        /// Fixed-options overload. The lambda substitutes CompletionOptions.Default whenever
        /// completionOptions is null, then delegates to the production wiring.
        /// </summary>
        internal SytaFenCompletionSource(
            ITextView textView,
            SytaFen.Core.Completion.CompletionOptions completionOptions = null)
            : this(textView, () => completionOptions ?? SytaFen.Core.Completion.CompletionOptions.Default)
        {
        }

        /// <summary>
        /// Production wiring: uses the SSMS connection bridge, the SQL buffer detector, the SSMS
        /// UI-thread executor and the shared runtime registry, snapshots, object details and
        /// procedure signatures. The tab id comes from the view, and the parser and all traces fall
        /// back to their defaults.
        /// </summary>
        internal SytaFenCompletionSource(
            ITextView textView, Func<SytaFen.Core.Completion.CompletionOptions> completionOptionsProvider)
            : this(
                textView,
                completionOptionsProvider,
                SsmsConnectionContextBridge.TryCaptureActiveContext,
                SqlEditorDetector.IsSqlBuffer,
                SsmsUiThreadOperationExecutor.Instance,
                SytaFen.SsmsExtension.Metadata.SsmsMetadataRuntime.EditorContexts,
                SytaFen.SsmsExtension.Metadata.SsmsTextViewMetadataContext.GetTabId(textView),
                SytaFen.SsmsExtension.Metadata.SsmsMetadataRuntime.Snapshots,
                SytaFen.SsmsExtension.Metadata.SsmsMetadataRuntime.ObjectDetails,
                null,
                SytaFen.SsmsExtension.Metadata.SsmsMetadataRuntime.ProcedureSignatures,
                null,
                null,
                null)
        {
        }

        /// <summary>
        /// Overload without metadata. It injects the shared EmptyMetadataSnapshots store and passes
        /// no details source, parser, signature source or traces, so the services that depend on
        /// object details receive null.
        /// </summary>
        internal SytaFenCompletionSource(
            ITextView textView,
            Func<SytaFen.Core.Completion.CompletionOptions> completionOptionsProvider,
            Func<SytaFen.Core.Context.ConnectionContextInfo> connectionContextProvider,
            Func<ITextBuffer, bool> sqlBufferPredicate,
            IUiThreadOperationExecutor uiThreadOperations,
            SytaFen.Core.Context.EditorContextRegistry contextRegistry,
            string tabId)
            : this(
                textView,
                completionOptionsProvider,
                connectionContextProvider,
                sqlBufferPredicate,
                uiThreadOperations,
                contextRegistry,
                tabId,
                EmptyMetadataSnapshots,
                null,
                null,
                null,
                null,
                null,
                null)
        {
        }

        /// <summary>
        /// textView, uiThreadOperations, contextRegistry and metadataSnapshots are required, and
        /// tabId must contain non-whitespace. Every other dependency falls back to a default. The
        /// view events are subscribed last, so an argument exception leaves no handler attached to
        /// the view.
        /// </summary>
        internal SytaFenCompletionSource(
            ITextView textView,
            Func<SytaFen.Core.Completion.CompletionOptions> completionOptionsProvider,
            Func<SytaFen.Core.Context.ConnectionContextInfo> connectionContextProvider,
            Func<ITextBuffer, bool> sqlBufferPredicate,
            IUiThreadOperationExecutor uiThreadOperations,
            SytaFen.Core.Context.EditorContextRegistry contextRegistry,
            string tabId,
            SytaFen.Core.Metadata.IMetadataSnapshotSource metadataSnapshots,
            SytaFen.Core.Metadata.IMetadataObjectDetailsSource metadataObjectDetailsSource = null,
            SytaFen.Core.Parsing.ISqlDeepParser sqlParser = null,
            SytaFen.Core.Procedures.IProcedureSignatureSource procedureSignatureSource = null,
            CompletionPathOperationTrace operationTrace = null,
            CompletionPipelineTrace pipelineTrace = null,
            SmartJoinTrace smartJoinTrace = null)
        {
            this.textView = textView ?? throw new ArgumentNullException("textView");
            this.completionOptionsProvider = completionOptionsProvider ?? (() => SytaFen.Core.Completion.CompletionOptions.Default);
            this.connectionContextProvider = connectionContextProvider ?? (() => SytaFen.Core.Context.ConnectionContextInfo.Unavailable());
            this.sqlBufferPredicate = sqlBufferPredicate ?? (_ => false);
            this.uiThreadOperations = uiThreadOperations ?? throw new ArgumentNullException("uiThreadOperations");
            this.contextRegistry = contextRegistry ?? throw new ArgumentNullException("contextRegistry");
            this.metadataSnapshots = metadataSnapshots ?? throw new ArgumentNullException("metadataSnapshots");
            this.operationTrace = operationTrace ?? new CompletionPathOperationTrace();
            this.pipelineTrace = pipelineTrace ?? DiagnosticsRuntime.CompletionPipeline;
            this.smartJoinTrace = smartJoinTrace ?? DiagnosticsRuntime.SmartJoin;
            // The wrapped source is built before aliasColumnService and joinConditionService are
            // created, because both capture this field's value at construction.
            this.metadataObjectDetailsSource = metadataObjectDetailsSource == null
                ? null
                : new CompletionPathMetadataObjectDetailsSource(metadataObjectDetailsSource, this.operationTrace);
            this.procedureSignatureSource = procedureSignatureSource;
            aliasColumnService = new SytaFen.Core.Completion.AliasColumnCompletionService(this.metadataObjectDetailsSource);
            // One traced parser is shared by document analysis, SmartJoin and join-condition
            // suggestions, so operationTrace records every parse on the completion path. A null
            // sqlParser means a ScriptDomSqlParser.
            CompletionPathSqlParser timedParser = new CompletionPathSqlParser(
                sqlParser ?? new SytaFen.Core.Parsing.ScriptDomSqlParser(), this.operationTrace);
            // Passes a zero TimeSpan. The only explicit wait on the completion path is
            // CompletionDelay.WaitAsync in GetCompletionContextAsync.
            documentAnalysis = new SytaFen.Core.Parsing.SqlDocumentAnalysisService(
                timedParser, SytaFen.Core.Parsing.SystemAsyncDelay.Instance, TimeSpan.Zero);
            smartJoinService = new SytaFen.Core.Completion.SmartJoinCompletionService(timedParser);
            joinConditionService = new SytaFen.Core.Completion.JoinConditionCompletionService(timedParser, this.metadataObjectDetailsSource);
            this.tabId = string.IsNullOrWhiteSpace(tabId)
                ? throw new ArgumentException("A non-empty opaque tab identifier is required.", "tabId")
                : tabId;
            // Focus loss drops the pending request and deactivates the tab. Closing the view
            // unsubscribes both handlers, disposes the analysis service and removes the tab from
            // the registry.
            textView.LostAggregateFocus += OnLostAggregateFocus;
            textView.Closed += OnTextViewClosed;
        }

        /// <summary>
        /// UI-thread half of a request. It either declines, or stores a PendingCompletion and
        /// returns the token span VS should replace. No parsing or service work runs here beyond
        /// the bounded token scan and a metadata cache lookup.
        /// </summary>
        public CompletionStartData InitializeCompletion(
            CompletionTrigger trigger, SnapshotPoint triggerLocation, CancellationToken token)
        {
            // Marks everything inside, including the catch, as UI-path work for operationTrace
            // until the using block ends.
            using (operationTrace.EnterUiPath())
            {
                // Stays 0 until BeginInitialize returns. A failure before that is recorded against
                // event 0.
                long diagnosticEventId = 0;
                try
                {
                    // VS core may initialize using the editor's current snapshot while the event
                    // carries SSMS's already-superseded projection snapshot. Computing core text
                    // and bounded token spans in that mixed mode can throw before the AReS source
                    // gets a chance to discard a Backspace controller. Leave such a mixed trigger
                    // to VS core; PostEditing immediately requests a current-snapshot resync.
                    if (!ReferenceEquals(triggerLocation.Snapshot, textView.TextBuffer.CurrentSnapshot))
                    {
                        // A cancelled trigger gets no resync request, but is still declined.
                        if (!token.IsCancellationRequested)
                        {
                            PostEditCompletionCoordinator.RequestResync(
                                textView, triggerLocation.Snapshot, triggerLocation.Position, trigger.Reason, null);
                        }
                        // This return comes before ClearPendingContext, so a pending entry from an
                        // earlier initialization is left in place on this path.
                        return CompletionStartData.DoesNotParticipateInCompletion;
                    }
                    // Cleared before any check, so a declined or failed trigger cannot leave an
                    // older entry that a later GetCompletionContextAsync call might match by
                    // version and caret.
                    ClearPendingContext();
                    diagnosticEventId = pipelineTrace.BeginInitialize(
                        trigger, triggerLocation.Position, triggerLocation.Snapshot);
                    // Declines when the request is cancelled, the view is closed or unfocused, or
                    // the buffer is not SQL. Each of these records the same "initialize-declined"
                    // reason.
                    if (token.IsCancellationRequested || textView.IsClosed || !textView.HasAggregateFocus
                        || !sqlBufferPredicate(triggerLocation.Snapshot.TextBuffer))
                    {
                        pipelineTrace.RecordStopped(diagnosticEventId, "initialize-declined");
                        return CompletionStartData.DoesNotParticipateInCompletion;
                    }

                    ITextSnapshot snapshot = triggerLocation.Snapshot;
                    // Publishes a new stamp for this document version and caret into the shared
                    // registry. That stamp is stored in the pending entry and is what both later
                    // validations compare against.
                    SytaFen.Core.Context.EditorContextSnapshot contextSnapshot = RefreshContext(
                        snapshot.Version.VersionNumber, triggerLocation.Position);
                    SytaFen.Core.Completion.CompletionOptions options = GetCurrentOptions();
                    // VisualStudio.AReS supplies the exact previewed span. Avoid running the
                    // core CompletionSessionState tokenizer on VS's UI thread for an identifier
                    // start like SELECT|; token eligibility is re-verified after preview.
                    if (!TryFindBoundedToken(snapshot, triggerLocation.Position, out int tokenStart, out int tokenLength))
                    {
                        pipelineTrace.RecordStopped(diagnosticEventId, "token-unavailable");
                        return CompletionStartData.DoesNotParticipateInCompletion;
                    }

                    pipelineTrace.RecordToken(diagnosticEventId, tokenStart, tokenLength);
                    // Stored only after a token is found. GetCompletionContextAsync must see the
                    // same snapshot version and caret position to take this entry.
                    RememberPendingContext(contextSnapshot.Stamp, contextSnapshot.Connection, options, tokenStart, tokenLength, diagnosticEventId);
                    // Example: in "SELECT na" with the caret at 9, the token scan gives start 7
                    // and length 2, so VS filters and replaces the span [7, 9).
                    SnapshotSpan applicableSpan = new SnapshotSpan(snapshot, tokenStart, tokenLength);
                    bool forceInitialQualifierCompletion = SytaFenObjectCompletionTrigger
                        .IsInitialSelectPrefixOpening(snapshot, triggerLocation.Position, options.MinimumPrefixLength);
                    // Example: for "dbo." with the caret at 4, the token is empty at 4 and
                    // snapshot[3] is '.'. If a compatible metadata snapshot is already Available,
                    // the source asks to provide items exclusively, so other sources' items are
                    // not merged in.
                    bool forceKnownQualifierCompletion = tokenStart > 0 && snapshot[tokenStart - 1] == '.'
                        && metadataSnapshots.TryGetCompatible(contextSnapshot.Stamp, out SytaFen.Core.Metadata.MetadataSnapshot cachedMetadata)
                        && cachedMetadata.State == SytaFen.Core.Metadata.MetadataLoadState.Available;

                    return new CompletionStartData(forceInitialQualifierCompletion || forceKnownQualifierCompletion
                        ? CompletionParticipation.ExclusivelyProvidesItems
                        : CompletionParticipation.ProvidesItems, applicableSpan);
                }
                catch (Exception error)
                {
                    // Any exception drops the pending entry, records "initialize-failed" against
                    // whatever event id exists, logs the error and declines, so VS never sees an
                    // exception from this source.
                    ClearPendingContext();
                    pipelineTrace.RecordStopped(diagnosticEventId, "initialize-failed");
                    ExtensionLog.Record("completion-initialize", error);
                    return CompletionStartData.DoesNotParticipateInCompletion;
                }
            }
        }

        /// <summary>
        /// Asynchronous half of a request. It takes the pending entry, waits, validates on the UI
        /// thread, prepares items on the thread pool, then validates again and publishes on the UI
        /// thread. Every failure or stale path returns CompletionContext.Empty instead of throwing.
        /// </summary>
        public async Task<CompletionContext> GetCompletionContextAsync(IAsyncCompletionSession session,
            CompletionTrigger trigger, SnapshotPoint triggerLocation, SnapshotSpan applicableToSpan, CancellationToken token)
        {
            // Times the whole call, including the delay and early returns; the finally block
            // records it on every exit.
            System.Diagnostics.Stopwatch completionTimer = System.Diagnostics.Stopwatch.StartNew();
            long diagnosticEventId = 0;
            try
            {
                token.ThrowIfCancellationRequested();
                ITextSnapshot snapshot = triggerLocation.Snapshot;
                int caretPosition = triggerLocation.Position;
                // A trigger whose version or caret differs from the stored entry was not
                // initialized by this source, or was overtaken. For Backspace triggers, the
                // session already registered for it is discarded.
                if (!TryTakePendingContext(snapshot.Version.VersionNumber, caretPosition, out PendingCompletion pending))
                {
                    await DiscardBackspaceSessionAsync(session, trigger.Reason).ConfigureAwait(false);
                    return CompletionContext.Empty;
                }

                diagnosticEventId = pending.DiagnosticEventId;
                pipelineTrace.RecordSourceEvaluation(diagnosticEventId);

                // Keep the host click, VS core delay, AReS preview span, and this async result
                // alive while a dotted SELECT completion performs one cold metadata query. A
                // later result must still match the same tab, document version, and caret before
                // touching the native session.
                await SytaFen.Core.Completion.CompletionDelay.WaitAsync(pending.Options, token).ConfigureAwait(false);

                // First validation, run on the UI thread. IsOwnedBackspaceSession is evaluated
                // inside the lambda, on the UI thread, so a Backspace session that already owns
                // registry state may pass while the popup holds focus.
                ContextValidationResult contextValidation = await uiThreadOperations.RunAsync(
                    () => operationTrace.RunUiPath(() => ValidateContextOnUiThread(
                        snapshot,
                        pending.Stamp,
                        token,
                        IsOwnedBackspaceSession(session, snapshot.TextBuffer, trigger.Reason))),
                    token).ConfigureAwait(false);
                // Stale after the delay: discard any Backspace-owned session, record why, and ask
                // the post-edit coordinator to resync. Nothing is prepared or published.
                if (!contextValidation.IsCurrent)
                {
                    StaleCompletionDiscardResult staleCleanup = await DiscardBackspaceSessionAsync(
                        session, trigger.Reason).ConfigureAwait(false);
                    pipelineTrace.RecordContextStale(
                        diagnosticEventId,
                        contextValidation.Reason,
                        contextValidation.SourceSnapshotVersion,
                        contextValidation.CurrentSnapshotVersion,
                        staleCleanup);
                    // RunAsync needs a result, so the lambda returns a value that is ignored. The
                    // resync request itself must run on the UI thread.
                    await uiThreadOperations.RunAsync(() =>
                    {
                        RequestPostEditResync(snapshot, trigger.Reason, pending.Stamp);
                        return true;
                    }, token).ConfigureAwait(false);
                    return CompletionContext.Empty;
                }

                // Task.Run unwraps the async lambda, so the awaited value is the
                // PreparedCompletionContext or null. Tokenizing, scanning, parsing and every
                // suggestion service run off the UI thread.
                PreparedCompletionContext prepared = await Task.Run(
                    () => PrepareCompletionContextOffUiThreadAsync(snapshot, applicableToSpan, pending, token),
                    token).ConfigureAwait(false);
                // Null means the tokenizer rejected the state, the applicable span was missing, or
                // no candidates were found. For non-Backspace triggers the registry is told the
                // refresh finished without items.
                if (prepared == null)
                {
                    await DiscardBackspaceSessionAsync(session, trigger.Reason).ConfigureAwait(false);
                    if (trigger.Reason != CompletionTriggerReason.Backspace)
                    {
                        SytaFenCompletionSessionRegistry.CompleteRefreshWithoutItems(
                            session, snapshot.TextBuffer, diagnosticEventId, "context-empty");
                    }
                    pipelineTrace.RecordStopped(diagnosticEventId, "context-empty");
                    // A rename or completion-owned edit can briefly expose no completable text.
                    // Keep the generation so its superseded result cannot register late.
                    return CompletionContext.Empty;
                }

                // Second validation and publication, both on the UI thread. The document could
                // have changed while candidates were prepared.
                return await uiThreadOperations.RunAsync(
                    () => operationTrace.RunUiPath(() => CompleteContextOnUiThread(
                        session, snapshot, pending.Stamp, prepared, trigger.Reason, token)),
                    token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await DiscardBackspaceSessionAsync(session, trigger.Reason).ConfigureAwait(false);
                pipelineTrace.RecordStopped(diagnosticEventId, "cancelled");
                return CompletionContext.Empty;
            }
            catch (Exception error)
            {
                await DiscardBackspaceSessionAsync(session, trigger.Reason).ConfigureAwait(false);
                pipelineTrace.RecordStopped(diagnosticEventId, "items-failed");
                ExtensionLog.Record("completion-items", error);
                return CompletionContext.Empty;
            }
            finally
            {
                completionTimer.Stop();
                DiagnosticsRuntime.Metrics.RecordCompletion(completionTimer.Elapsed);
            }
        }

        /// <summary>
        /// A registered CREATE template's own description is checked first, then any description
        /// stored for the item, then a generic localized label. Items not registered for this
        /// session therefore still get text.
        /// </summary>
        public Task<object> GetDescriptionAsync(
            IAsyncCompletionSession session,
            CompletionItem item,
            CancellationToken token)
        {
            if (SytaFenCompletionSessionRegistry.TryGet(session, out HostSessionState state)
                && state.TryGetCreateTemplate(item, out SytaFen.Core.Creation.CreateTemplateDefinition definition))
            {
                return Task.FromResult<object>(definition.Description);
            }

            if (SytaFenCompletionSessionRegistry.TryGet(session, out state)
                && state.TryGetDescription(item, out string description))
            {
                return Task.FromResult<object>(description);
            }

            return Task.FromResult<object>(SytaFen.Core.Localization.UiText.Get("Completion.Suggestion"));
        }

        /// <summary>
        /// The provider may return null; Default keeps PendingCompletion's non-null options check
        /// from throwing.
        /// </summary>
        private SytaFen.Core.Completion.CompletionOptions GetCurrentOptions()
        {
            return completionOptionsProvider() ?? SytaFen.Core.Completion.CompletionOptions.Default;
        }

        /// <summary>
        /// Cleanup applies only to Backspace triggers; every other reason returns None at once. It
        /// runs on the UI thread with CancellationToken.None so it still happens after the request
        /// token is cancelled. Exceptions are logged and swallowed, so the catch blocks that call
        /// it cannot throw.
        /// </summary>
        private async Task<StaleCompletionDiscardResult> DiscardBackspaceSessionAsync(
            IAsyncCompletionSession session,
            CompletionTriggerReason triggerReason)
        {
            if (triggerReason != CompletionTriggerReason.Backspace)
            {
                return StaleCompletionDiscardResult.None;
            }

            try
            {
                return await uiThreadOperations.RunAsync(
                    () => SytaFenCompletionSessionRegistry.DiscardStale(session), CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                ExtensionLog.Record("completion-stale-cleanup", error);
                return StaleCompletionDiscardResult.None;
            }
        }

        /// <summary>
        /// Checks, in order: the view is active unless the popup owns focus, the snapshot is still
        /// the buffer's current one, and the caret maps into it. Then either the captured stamp is
        /// accepted without a refresh (popup path), or the registry is refreshed and the expected
        /// stamp must be accepted as current. Each failure names its reason.
        /// </summary>
        private ContextValidationResult ValidateContextOnUiThread(
            ITextSnapshot snapshot,
            SytaFen.Core.Context.EditorContextStamp expectedContext,
            CancellationToken token,
            bool allowCompletionOwnedFocus = false)
        {
            token.ThrowIfCancellationRequested();
            int sourceVersion = snapshot.Version.VersionNumber;
            // CurrentSnapshot is read with a null check only to report a version. The null value
            // then travels into the trace as an absent current version.
            int? currentVersion = snapshot.TextBuffer.CurrentSnapshot?.Version.VersionNumber;

            // PostCommit/dismissal can temporarily move aggregate focus to the live query while
            // its second async candidate is still waiting. Permit one candidate only when its
            // semantic stamp still exactly matches the retained core context; all other stale
            // contexts remain hidden until current resynchronization publishes again.
            bool popupOwnsFocus = allowCompletionOwnedFocus && !textView.HasAggregateFocus;
            // IsActiveTextView deactivates this tab in the registry when the view lacks focus. The
            // check is skipped while the popup owns focus, so a preview or commit does not
            // deactivate the tab.
            if (!popupOwnsFocus && !IsActiveTextView())
            {
                return ContextValidationResult.Stale(
                    "view-inactive", sourceVersion, currentVersion);
            }

            // Any edit since the trigger replaces the buffer's current snapshot, so the prepared
            // offsets would no longer line up.
            if (!ReferenceEquals(snapshot, snapshot.TextBuffer.CurrentSnapshot))
            {
                return ContextValidationResult.Stale(
                    "snapshot-version-changed", sourceVersion, currentVersion);
            }

            // The view's caret may live in a projection buffer; null means it cannot be mapped
            // into the SQL buffer.
            SnapshotPoint? currentCaret = MapCaretToSnapshot(snapshot);
            if (!currentCaret.HasValue)
            {
                return ContextValidationResult.Stale(
                    "caret-unmapped", sourceVersion, currentVersion);
            }

            // This path neither refreshes the registry nor calls IsActiveTextView again. It
            // compares the mapped caret with the stamp and asks the registry to accept the
            // captured stamp as stored.
            if (popupOwnsFocus)
            {
                // The renderer has aggregate focus only because the completion list is being
                // previewed or committed. Keep this validation on the UI thread immediately before
                // publication: popup movement can retain focus and user editing can replace the
                // snapshot whose stamped caret the worker evaluated.
                if (currentCaret.Value.Position != expectedContext.CaretPosition
                    || !contextRegistry.TryAcceptCaptured(expectedContext, out SytaFen.Core.Context.EditorContextSnapshot capturedContext))
                {
                    return ContextValidationResult.Stale(
                        "popup-context-changed", sourceVersion, currentVersion);
                }

                if (!capturedContext.IsKeywordCompletionAvailable)
                {
                    return ContextValidationResult.Stale(
                        "keyword-context-unavailable", sourceVersion, currentVersion);
                }

                return ContextValidationResult.Current(sourceVersion, currentVersion);
            }

            // Equals sourceVersion here, because the snapshot was just confirmed to be the
            // buffer's current one.
            int currentEditVersion = snapshot.Version.VersionNumber;
            int caretPosition = currentCaret.Value.Position;
            SytaFen.Core.Context.EditorContextSnapshot refreshedContext = RefreshContext(currentEditVersion, caretPosition);
            // The refresh may call the connection provider, so focus is checked again after it.
            if (!IsActiveTextView())
            {
                return ContextValidationResult.Stale(
                    "view-inactive-after-refresh", sourceVersion, currentVersion);
            }

            // The reason is found by comparing the expected stamp with the refreshed one. Example:
            // same tab, version and connection, but the caret moved from 9 to 10, gives
            // "caret-position-changed".
            if (!contextRegistry.TryAcceptCurrent(expectedContext, out SytaFen.Core.Context.EditorContextSnapshot currentContext))
            {
                return ContextValidationResult.Stale(
                    GetContextStampMismatchReason(expectedContext, refreshedContext.Stamp),
                    sourceVersion,
                    currentVersion);
            }

            // Keyword availability is read from the refreshed context, not from currentContext.
            if (!refreshedContext.IsKeywordCompletionAvailable)
            {
                return ContextValidationResult.Stale(
                    "keyword-context-unavailable", sourceVersion, currentVersion);
            }

            return ContextValidationResult.Current(sourceVersion, currentVersion);
        }

        /// <summary>
        /// Fields are compared in a fixed order and the first difference names the reason. If every
        /// compared field matches, the registry rejected the stamp for another reason, reported as
        /// "active-tab-changed".
        /// </summary>
        private static string GetContextStampMismatchReason(
            SytaFen.Core.Context.EditorContextStamp expected,
            SytaFen.Core.Context.EditorContextStamp current)
        {
            if (current == null)
            {
                return "editor-context-missing";
            }

            if (!string.Equals(expected.TabId, current.TabId, StringComparison.Ordinal))
            {
                return "tab-changed";
            }

            if (expected.DocumentVersion != current.DocumentVersion)
            {
                return "document-version-changed";
            }

            if (expected.CaretPosition != current.CaretPosition)
            {
                return "caret-position-changed";
            }

            if (expected.ConnectionVersion != current.ConnectionVersion)
            {
                return "connection-version-changed";
            }

            if (expected.ActivationVersion != current.ActivationVersion)
            {
                return "activation-version-changed";
            }

            return "active-tab-changed";
        }

        /// <summary>
        /// Builds all candidates for one request on a pool thread. Returns null when nothing can be
        /// offered. CREATE and ALTER contexts take their own builders; otherwise the specialised
        /// services run, their insert texts and edits are registered on the session state, and
        /// items are ordered columns, other specialised items, objects, then keywords.
        /// </summary>
        private async Task<PreparedCompletionContext> PrepareCompletionContextOffUiThreadAsync(
            ITextSnapshot snapshot,
            SnapshotSpan applicableToSpan,
            PendingCompletion pending,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // The full tokenizer must agree with the bounded UI-thread scan. Example: the UI found
            // start 7 and length 2, but the tokenizer reports another start, so "state-rejected".
            // The checked cast throws OverflowException for a version above int.MaxValue, which
            // ends in the caller's "items-failed" path.
            if (!SytaFen.Core.Completion.CompletionSessionState.TryStart(snapshot.GetText(), checked((int)pending.Stamp.DocumentVersion), pending.Stamp.CaretPosition,
                out SytaFen.Core.Completion.CompletionSessionState state, pending.Options)
                || state.TokenStart != pending.TokenStart
                || state.InitialTokenLength != pending.TokenLength)
            {
                pipelineTrace.RecordStopped(pending.DiagnosticEventId, "state-rejected");
                return null;
            }

            // SnapshotSpan is a struct; the cast to object lets a default span, whose Snapshot is
            // null, be detected.
            SnapshotSpan tokenSpan = applicableToSpan;
            if ((object)tokenSpan.Snapshot == null)
            {
                pipelineTrace.RecordStopped(pending.DiagnosticEventId, "applicable-span-missing");
                return null;
            }

            // CREATE and ALTER assistant contexts bypass the general pipeline, including columns,
            // keywords and SmartJoin.
            if (state.IsCreateAssistantContext)
            {
                return PrepareCreateCompletionContext(state, tokenSpan, pending.DiagnosticEventId);
            }

            if (state.IsAlterAssistantContext)
            {
                return PrepareAlterCompletionContext(
                    state, tokenSpan, pending, TryReadMetadataSnapshot(pending.Stamp));
            }

            SytaFen.Core.Context.EditorContextStamp contextStamp = pending.Stamp;
            // May be null when no compatible snapshot exists or reading fails. SmartJoin, join
            // conditions and columns are then skipped, while the other services receive null.
            SytaFen.Core.Metadata.MetadataSnapshot metadataSnapshot = TryReadMetadataSnapshot(contextStamp);
            // The scan is taken at the end of the token, which is the caret, and decides statement
            // context, alias-dot and predicate state for the rest of this method.
            SytaFen.Core.Scanning.SqlFastScanResult scan = SytaFen.Core.Scanning.SqlLexicalContextScanner.Scan(
                state.InitialDocumentText,
                state.TokenStart + state.InitialTokenLength);
            pipelineTrace.RecordPredicate(pending.DiagnosticEventId, scan.PredicateOperandState);

            SytaFen.Core.Completion.SmartJoinCompletionResult smartJoinResult = null;
            // SmartJoin needs both the user option and the tokenizer's permission; metadata is
            // checked separately below.
            bool smartJoinApplicable = state.Options.EnableSmartJoin && state.PermitsSmartJoin;
            if (smartJoinApplicable && metadataSnapshot != null)
            {
                // SSMS source/destination navigation has already selected an exact token.
                // SmartJoin's relationship analysis is unrelated and needlessly scans headers.
                // Run Core's authoritative projection+statement parser only for fresh user
                // eligibility, not Tab-selected replacements and not structural no-ops.
                smartJoinResult = smartJoinService.GetSuggestions(
                    state.InitialDocumentText,
                    state.TokenStart + state.InitialTokenLength,
                    state.InitialSnapshotVersion,
                    metadataSnapshot,
                    contextStamp,
                    state.Options.InsertObjectNameOnly);
            }

            IReadOnlyList<SytaFen.Core.Completion.SmartJoinSuggestion> smartJoinSuggestions =
                smartJoinResult?.Suggestions ?? Array.Empty<SytaFen.Core.Completion.SmartJoinSuggestion>();
            // When the reason is "available" or "rejected", SmartJoin was applicable and metadata
            // existed, so smartJoinResult was assigned and its Diagnostics can be read.
            smartJoinTrace.RecordCandidates(
                smartJoinApplicable,
                !smartJoinApplicable
                    ? "disabled-or-inapplicable"
                    : metadataSnapshot == null
                        ? "missing"
                        : smartJoinResult.Diagnostics.SafeSnapshotAccepted ? "available" : "rejected",
                smartJoinResult?.Diagnostics);
            // Templates need both the option and the state's permission; otherwise the list is
            // empty and no template service work runs.
            IReadOnlyList<SytaFen.Core.Completion.SmartTemplateSuggestion> smartTemplateSuggestions =
                !state.Options.EnableSmartTemplates || !state.PermitsSmartTemplates
                    ? Array.Empty<SytaFen.Core.Completion.SmartTemplateSuggestion>()
                    : smartTemplateService.GetSuggestions(
                        state.InitialDocumentText,
                        state.TokenStart + state.InitialTokenLength,
                        state.Options.KeywordCaseStyle);
            SytaFen.Core.Completion.LocalVariableCompletionResult localVariableResult = state.PermitsLocalVariables
                ? localVariableService.GetSuggestions(
                    state.InitialDocumentText,
                    state.TokenStart + state.InitialTokenLength,
                    state.Options.CompletionMatching)
                : null;
            IReadOnlyList<SytaFen.Core.Completion.LocalVariableSuggestion> localVariableSuggestions =
                localVariableResult?.Suggestions ?? Array.Empty<SytaFen.Core.Completion.LocalVariableSuggestion>();
            // Type suggestions may receive a null metadata snapshot.
            SytaFen.Core.Completion.SqlTypeCompletionResult typeResult = state.PermitsSqlTypes
                ? sqlTypeService.GetSuggestions(
                    state.InitialDocumentText,
                    state.TokenStart + state.InitialTokenLength,
                    metadataSnapshot,
                    state.Options.CompletionMatching)
                : null;
            IReadOnlyList<SytaFen.Core.Completion.SqlTypeSuggestion> typeSuggestions =
                typeResult?.Suggestions ?? Array.Empty<SytaFen.Core.Completion.SqlTypeSuggestion>();
            // Ctrl-Space may be used to inspect metadata columns while an alias selects a table.
            // Do not show unrelated JOIN conditions in that empty context; a typed token such as
            // "b" still keeps the JOIN menu displayed by the broader prefix check below.
            bool isAliasDotContext = scan.IsAfterAliasDot;
            // Join conditions are suppressed right after "alias.", so Ctrl-Space there lists
            // columns and not JOIN predicates.
            bool joinConditionContext = state.PermitsJoinConditions && !isAliasDotContext;
            SytaFen.Core.Completion.JoinConditionCompletionResult joinConditionResult = null;
            if (joinConditionContext && metadataSnapshot != null)
            {
                // The two callbacks let the service drop work once the tab's document version
                // moves on or the captured stamp stops being current. "dbo" is passed as the
                // default schema, as it is for objects and columns.
                joinConditionResult = await joinConditionService.GetSuggestionsAsync(
                    state.InitialDocumentText,
                    state.TokenStart + state.InitialTokenLength,
                    state.InitialSnapshotVersion,
                    metadataSnapshot,
                    contextStamp,
                    version => IsDocumentVersionCurrent(version),
                    token,
                    "dbo",
                    isEditorContextCurrent: stamp => contextRegistry.TryAcceptCurrent(
                        stamp, out SytaFen.Core.Context.EditorContextSnapshot _)).ConfigureAwait(false);
            }
            IReadOnlyList<SytaFen.Core.Completion.JoinConditionSuggestion> joinConditionSuggestions =
                joinConditionResult?.Suggestions ?? Array.Empty<SytaFen.Core.Completion.JoinConditionSuggestion>();
            // Bounded identifiers are exhausted at 256 code points, but this sink must not mask a
            // future limit regression while TabExpansion scales to multi-megabyte strings.
            operationTrace.Record(CompletionPathOperation.UnboundedSort);
            // Object suggestions are computed on every path, even with a null metadata snapshot.
            SytaFen.Core.Completion.DatabaseObjectCompletionResult objectSuggestions = databaseObjectService.GetSuggestions(
                state.InitialDocumentText,
                state.TokenStart + state.InitialTokenLength,
                metadataSnapshot,
                contextStamp,
                "dbo",
                state.Options.IncludeSystemStoredProcedures,
                state.Options.InsertObjectNameOnly,
                state.Options.CompletionMatching);
            SytaFen.Core.Completion.AliasColumnSuggestion[] columnSuggestions =
                Array.Empty<SytaFen.Core.Completion.AliasColumnSuggestion>();
            SytaFen.Core.Completion.AliasColumnCompletionDiagnostics columnDiagnostics = null;
            bool parseRecoveryApplied = false;
            // True outside column expressions. Inside one, it needs an operator boundary, or an
            // operand prefix that follows "alias." or is at least MinimumPrefixLength long; &&
            // binds tighter than ||. Example: with a minimum of 2, "WHERE a = b" gives prefix "b"
            // of length 1, not after a dot, so false.
            bool predicateColumnsMayBeRequested = !scan.IsColumnExpressionContext
                || scan.PredicateOperandState == SytaFen.Core.Scanning.SqlPredicateOperandState.OperatorBoundary
                || scan.PredicateOperandState == SytaFen.Core.Scanning.SqlPredicateOperandState.OperandPrefix
                    && (scan.IsAfterAliasDot || scan.Prefix.Length >= state.Options.MinimumPrefixLength);
            // Columns need metadata, and either a non-empty token or no join-condition context.
            // The statement must be a SELECT list, a table reference, or an alias-dot or
            // column-expression position where predicate columns may be requested.
            if (metadataSnapshot != null && (!joinConditionContext || state.InitialTokenLength != 0)
                && (scan.StatementContext == SytaFen.Core.Scanning.SqlStatementContext.Select
                    || scan.StatementContext == SytaFen.Core.Scanning.SqlStatementContext.TableReference
                    || scan.IsAfterAliasDot && predicateColumnsMayBeRequested
                    || scan.IsColumnExpressionContext && predicateColumnsMayBeRequested))
            {
                // Column expressions always get the " IS NULL" completion. Other contexts get the
                // placeholder only when no token is active after an alias dot or in a table
                // reference; recovery is reported through the out flag.
                string analysisText = scan.IsColumnExpressionContext
                    ? PreparePredicateCompletionAnalysisText(
                        state.InitialDocumentText,
                        state.TokenStart + state.InitialTokenLength,
                        scan)
                    : PrepareCompletionAnalysisText(
                        state.InitialDocumentText,
                        state.TokenStart + state.InitialTokenLength,
                        scan,
                        out parseRecoveryApplied);
                if (scan.IsColumnExpressionContext)
                {
                    // A placeholder belongs to only this bounded analysis buffer. Keep the cache
                    // key, the actual document version, and later validation to real caret offsets.
                    parseRecoveryApplied = true;
                }

                Stopwatch parserTimer = Stopwatch.StartNew();
                // The initial snapshot version is passed, so the parse snapshot can be matched to
                // the text it came from in the check below.
                bool parseSucceeded = await documentAnalysis.UpdateDocumentAsync(
                    analysisText, state.InitialSnapshotVersion, token).ConfigureAwait(false);
                SytaFen.Core.Parsing.SqlParseSnapshot parseSnapshot = documentAnalysis.CurrentSnapshot;
                // A second parse is tried only outside column expressions, when the first parse
                // succeeded but did not resolve the qualifier as an alias at the caret.
                if (!scan.IsColumnExpressionContext
                    && NeedsPredicateCompletionRecovery(
                        scan,
                        state.TokenStart + state.InitialTokenLength,
                        state.InitialSnapshotVersion,
                        parseSucceeded,
                        parseSnapshot))
                {
                    // Only a WHERE/ON expression cursor may replace the qualifier. Ordinary
                    // qualified SELECT recovery above still preserves the canonical
                    // alias-index.code-column grammar.
                    analysisText = PreparePredicateCompletionAnalysisText(
                        state.InitialDocumentText,
                        state.TokenStart + state.InitialTokenLength,
                        scan);
                    parseRecoveryApplied = true;
                    parseSucceeded = await documentAnalysis.UpdateDocumentAsync(
                        analysisText, state.InitialSnapshotVersion, token).ConfigureAwait(false);
                    parseSnapshot = documentAnalysis.CurrentSnapshot;
                }
                parserTimer.Stop();
                // Recorded once per request, covering both parse attempts when a retry happened.
                DiagnosticsRuntime.Metrics.RecordParser(parseSnapshot, parserTimer.Elapsed);
                // A failed parse, missing snapshot or version mismatch is logged with the
                // service's failure code or a fixed code. Columns stay empty and the rest of the
                // candidates are still built.
                if (!parseSucceeded || parseSnapshot == null || parseSnapshot.DocumentVersion != state.InitialSnapshotVersion)
                {
                    ExtensionLog.Record(documentAnalysis.LastFailureCode ?? "SA-RLY-PRS-001", null);
                }
                else
                {
                    // The service gets the real document text and caret, while parseSnapshot may
                    // come from placeholder text. Its two callbacks let it stop once the document
                    // or context moves on.
                    SytaFen.Core.Completion.AliasColumnCompletionResult columns = await aliasColumnService.GetSuggestionsAsync(
                        state.InitialDocumentText,
                        state.TokenStart + state.InitialTokenLength,
                        state.InitialSnapshotVersion,
                        parseSnapshot,
                        metadataSnapshot,
                        contextStamp,
                        version => IsDocumentVersionCurrent(version),
                        token,
                        "dbo",
                        isEditorContextCurrent: stamp => contextRegistry.TryAcceptCurrent(
                            stamp, out SytaFen.Core.Context.EditorContextSnapshot _),
                        matchingMode: state.Options.CompletionMatching).ConfigureAwait(false);
                    columnSuggestions = columns.Suggestions.ToArray();
                    columnDiagnostics = columns.Diagnostics;
                    // A typed operand that exactly names a column is a complete predicate context
                    // even when the parser left a broken operand. Do not promote a typed keyword
                    // such as WHERE/OR into column candidates.
                    if (scan.IsColumnExpressionContext
                        && scan.PredicateOperandState == SytaFen.Core.Scanning.SqlPredicateOperandState.OperandPrefix
                        && scan.ActiveToken != null
                        && scan.ActiveToken.End == state.TokenStart + state.InitialTokenLength
                        && columnSuggestions.Any(item => string.Equals(
                            item.ColumnName, scan.ActiveToken.Text,
                            StringComparison.OrdinalIgnoreCase)))
                    {
                        columnSuggestions = Array.Empty<SytaFen.Core.Completion.AliasColumnSuggestion>();
                    }
                }
            }

            // A new language service is built for each request and receives the wrapped details
            // source, which may be null.
            SytaFen.Core.Language.SqlLanguageCompletionResult languageResult = await new SytaFen.Core.Language.SqlLanguageCompletionService()
                .GetSuggestionsAsync(
                    state.InitialDocumentText, state.TokenStart + state.InitialTokenLength,
                    metadataSnapshot, metadataObjectDetailsSource, state.Options, token).ConfigureAwait(false);
            // When the language result claims the position, columns are cleared before
            // de-duplication. The language suggestions are then kept in full.
            if (languageResult.ReplacesColumns)
            {
                // This is a bounded fragment scan of already-complete aliases. Do not run the
                // full deep parser again merely to choose functions over stale column suggestions.
                columnSuggestions = Array.Empty<SytaFen.Core.Completion.AliasColumnSuggestion>();
            }
            // A language suggestion whose insert text equals a column's, ignoring case, is
            // dropped, so the column item wins.
            SytaFen.Core.Language.SqlLanguageSuggestion[] languageSuggestions =
                languageResult.Suggestions.Where(suggestion => !columnSuggestions.Any(
                    column => string.Equals(column.InsertText, suggestion.InsertText, StringComparison.OrdinalIgnoreCase))).ToArray();
            List<PreparedObjectSuggestion> preparedObjectSuggestions = new List<PreparedObjectSuggestion>();

            // SmartJoin emits common source and destination nouns as well. Keep all preselection
            // results above general DatabaseObject suggestions whose displayed text is identical
            // but whose edit/comma behavior is not.
            HashSet<int> smartJoinTargetIds = new HashSet<int>(
                smartJoinSuggestions.Select(item => item.TargetObjectId));
            foreach (SytaFen.Core.Completion.DatabaseObjectSuggestion suggestion in objectSuggestions.Suggestions)
            {
                // The match resolves the suggestion's schema and object names, ignoring case,
                // against metadata objects whose ids SmartJoin targeted. Without metadata nothing
                // is skipped.
                if (metadataSnapshot != null && metadataSnapshot.Objects.Any(item => smartJoinTargetIds.Contains(item.Id)
                    && string.Equals(item.Name, suggestion.ObjectName, StringComparison.OrdinalIgnoreCase)
                    && metadataSnapshot.Schemas.Any(schema => schema.Id == item.SchemaId
                        && string.Equals(schema.Name, suggestion.SchemaName, StringComparison.OrdinalIgnoreCase))))
                {
                    continue;
                }

                // Signature rehydration and projection live in Core so SSMS, VS2015, and Profiler
                // share the same parameterized range and jump-cursor text.
                preparedObjectSuggestions.Add(PrepareObjectSuggestion(suggestion, metadataSnapshot, contextStamp, state, token));
            }

            // The first matching rule wins. ON is offered alone where the ON keyword is permitted,
            // then ORDER BY directions. No keywords are offered in object or type positions, or
            // where the token is empty in column, table-reference or join contexts. Otherwise
            // general keywords, with built-in functions when permitted. Example: an empty token in
            // a table reference gives no keywords.
            SytaFen.Core.Completion.KeywordSuggestion[] keywordSuggestions = state.PermitsOnKeyword
                ? keywordService.Filter(new[] { "ON" }, state.InitialTokenText, state.Options.KeywordCaseStyle).ToArray()
                : state.PermitsOrderByDirection
                    ? contextualKeywordService.GetOrderByDirectionSuggestions(state.InitialTokenText, state.Options.KeywordCaseStyle).ToArray()
                    : state.PermitsDatabaseObjects
                        || languageResult.ReplacesColumns && state.InitialTokenText.Length == 0
                        || scan.IsColumnExpressionContext && state.InitialTokenText.Length == 0
                        || scan.StatementContext == SytaFen.Core.Scanning.SqlStatementContext.TableReference
                            && state.InitialTokenText.Length == 0
                        || joinConditionContext && state.InitialTokenText.Length == 0
                        || state.PermitsSqlTypes
                    ? Array.Empty<SytaFen.Core.Completion.KeywordSuggestion>()
                    : keywordService.GetSuggestions(
                        state.InitialTokenText,
                        state.Options.KeywordCaseStyle,
                        state.PermitsBuiltInFunctions).ToArray();
            // A keyword is dropped when a column, a language column or built-in function, or an
            // object has the same text ignoring case. The specific item is then the only one
            // offered.
            PreparedKeywordSuggestion[] preparedKeywordSuggestions = keywordSuggestions
                .Where(item => !columnSuggestions.Any(candidate => string.Equals(
                    candidate.ColumnName, item.InsertText, StringComparison.OrdinalIgnoreCase)))
                .Where(item => !languageSuggestions.Any(candidate =>
                    (candidate.Kind == "column" || candidate.Kind == "built-in-function")
                    && string.Equals(candidate.Name, item.InsertText, StringComparison.OrdinalIgnoreCase)))
                .Where(item => !preparedObjectSuggestions.Any(
                    candidate => string.Equals(candidate.Suggestion.ObjectName, item.InsertText, StringComparison.OrdinalIgnoreCase)))
                .Select(item => PrepareKeywordSuggestion(item, state)).ToArray();

            // Every ownership structure derived from the immutable InitialSessionText is now
            // complete. Register it before native sorting/area creation; CompletionPresenter
            // renders using string InsertionText and does not re-enter this source.
            state.SetAdditionalInsertTexts(
                columnSuggestions
                    .Select(item => item.InsertText)
                    .Concat(languageSuggestions.Select(item => item.InsertText))
                    .Concat(preparedObjectSuggestions.Select(item => item.InsertText))
                    .Concat(smartJoinSuggestions.Select(item => item.InsertText))
                    .Concat(smartTemplateSuggestions.Select(item => item.InsertText))
                    .Concat(joinConditionSuggestions.Select(item => item.InsertText))
                    .Concat(localVariableSuggestions.Select(item => item.InsertText))
                    .Concat(typeSuggestions.Select(item => item.InsertText))
                    .Concat(preparedKeywordSuggestions.Select(item => item.InsertText)));
            // Maps insert text to the edit applied on commit. Entries cover object and procedure
            // edits, invocation edits for language functions, SmartJoin, template and type edits,
            // and the ON keyword. Example: token "o" at 20 with length 1 maps "ON" to replacing
            // [20, 21) with "ON ".
            state.SetAdditionalEdits(preparedObjectSuggestions
                .Where(item => item.Edit != null)
                .Select(item => new KeyValuePair<string, SytaFen.Core.Completion.CompletionEdit>(item.InsertText, item.Edit))
                .Concat(languageSuggestions.Where(item => item.Kind == "function")
                    .Select(item => new KeyValuePair<string, SytaFen.Core.Completion.CompletionEdit>(
                        item.InsertText, SytaFen.Core.Completion.FunctionInvocation.Edit(
                        state.TokenStart, state.InitialTokenLength, item.InsertText))))
                .Concat(smartJoinSuggestions.Select(item =>
                    new KeyValuePair<string, SytaFen.Core.Completion.CompletionEdit>(
                        item.InsertText, item.Edit)))
                .Concat(smartTemplateSuggestions.Select(item =>
                    new KeyValuePair<string, SytaFen.Core.Completion.CompletionEdit>(
                        item.InsertText, item.Edit)))
                .Concat(typeSuggestions.Select(item =>
                    new KeyValuePair<string, SytaFen.Core.Completion.CompletionEdit>(
                        item.InsertText, item.Edit)))
                .Concat(state.PermitsOnKeyword
                    ? preparedKeywordSuggestions.Select(item =>
                        new KeyValuePair<string, SytaFen.Core.Completion.CompletionEdit>(
                            item.InsertText,
                            new SytaFen.Core.Completion.CompletionEdit(state.TokenStart, state.InitialTokenLength, item.InsertText + " ")))
                    : Enumerable.Empty<KeyValuePair<string, SytaFen.Core.Completion.CompletionEdit>>()));

            // Column candidates always score as Prefix, so preserve their relevance/alias order.
            // A separate monotonic index prevents the host from reintroducing alphabetical order
            // through unspecified sorting of identical or equivalently scored entries.
            CompletionItem[] columnItems = columnSuggestions
                .Select((item, index) => CreateCompletionItem(
                    item.DisplayText, item.InsertText, index.ToString("D6") + ":" + item.DisplayText,
                    item.ColumnName, tokenSpan)).ToArray();
            // items holds database objects and createItems holds every specialised non-column
            // kind. The remaining lists feed the session registry with per-item data for commit
            // and description.
            List<CompletionItem> items = new List<CompletionItem>();
            List<KeyValuePair<CompletionItem, ProcedureCommitPreparation>> procedureItems =
                new List<KeyValuePair<CompletionItem, ProcedureCommitPreparation>>();
            List<KeyValuePair<CompletionItem, string>> describedItems =
                new List<KeyValuePair<CompletionItem, string>>();
            List<KeyValuePair<CompletionItem, SytaFen.Core.Completion.SmartJoinSuggestion>> smartJoinItems =
                new List<KeyValuePair<CompletionItem, SytaFen.Core.Completion.SmartJoinSuggestion>>();
            List<KeyValuePair<CompletionItem, SytaFen.Core.Completion.SmartTemplateSuggestion>> smartTemplateItems =
                new List<KeyValuePair<CompletionItem, SytaFen.Core.Completion.SmartTemplateSuggestion>>();
            List<CompletionItem> createItems = new List<CompletionItem>();
            List<CompletionItemCommitIdentity> itemIdentities = new List<CompletionItemCommitIdentity>();
            // Columns are recorded with the Column commit intent, so the commit path can treat
            // them apart from objects and keywords.
            foreach (CompletionItem item in columnItems)
            {
                itemIdentities.Add(new CompletionItemCommitIdentity(
                    item, "column", SytaFen.Core.Completion.CompletionCommitIntent.Column));
            }

            // One counter is shared by join conditions, language items, variables, types,
            // SmartJoin and templates, so the sort keys keep that order among them.
            int itemOrder = 0;
            foreach (SytaFen.Core.Completion.JoinConditionSuggestion suggestion in joinConditionSuggestions)
            {
                string display = suggestion.DisplayText;
                string insert = suggestion.InsertText;
                int order = itemOrder++;
                CompletionItem item = CreateCompletionItem(display, insert, order.ToString("D6") + ":" + suggestion.DisplayText,
                    suggestion.FilterText, tokenSpan);
                createItems.Add(item);
                itemIdentities.Add(new CompletionItemCommitIdentity(
                    item, "join-condition", SytaFen.Core.Completion.CompletionCommitIntent.JoinCondition));
                describedItems.Add(new KeyValuePair<CompletionItem, string>(item, suggestion.Description));
            }
            // Language items use the name as display and filter text, and are marked with the
            // Standard commit intent.
            foreach (SytaFen.Core.Language.SqlLanguageSuggestion suggestion in languageSuggestions)
            {
                string display = suggestion.Name;
                string insert = suggestion.InsertText;
                CompletionItem item = CreateCompletionItem(display, insert, (itemOrder++).ToString("D6") + ":" + suggestion.Name, suggestion.Name, tokenSpan);
                createItems.Add(item);
                describedItems.Add(new KeyValuePair<CompletionItem, string>(item, suggestion.Description));
                itemIdentities.Add(new CompletionItemCommitIdentity(
                    item, "language-" + suggestion.Kind,
                    SytaFen.Core.Completion.CompletionCommitIntent.Standard));
            }
            // The description joins a localized label with the variable's type.
            foreach (SytaFen.Core.Completion.LocalVariableSuggestion suggestion in localVariableSuggestions)
            {
                string display = suggestion.DisplayText;
                string insert = suggestion.InsertText;
                int order = itemOrder++;
                CompletionItem item = CreateCompletionItem(display, insert, order.ToString("D6") + ":" + suggestion.Name,
                    suggestion.Name, tokenSpan);
                createItems.Add(item);
                itemIdentities.Add(new CompletionItemCommitIdentity(
                    item, "local-variable", SytaFen.Core.Completion.CompletionCommitIntent.LocalVariable));
                describedItems.Add(new KeyValuePair<CompletionItem, string>(
                    item, SytaFen.Core.Localization.UiText.Get("Completion.LocalVariable")
                        + suggestion.TypeDisplay));
            }
            foreach (SytaFen.Core.Completion.SqlTypeSuggestion suggestion in typeSuggestions)
            {
                string display = suggestion.DisplayText;
                string insert = suggestion.InsertText;
                int order = itemOrder++;
                CompletionItem item = CreateCompletionItem(display, insert, order.ToString("D6") + ":" + suggestion.DisplayText,
                    suggestion.FilterText, tokenSpan);
                createItems.Add(item);
                itemIdentities.Add(new CompletionItemCommitIdentity(
                    item, "sql-type", SytaFen.Core.Completion.CompletionCommitIntent.SqlType));
                describedItems.Add(new KeyValuePair<CompletionItem, string>(item, suggestion.Description));
            }
            foreach (SytaFen.Core.Completion.SmartJoinSuggestion suggestion in smartJoinSuggestions)
            {
                string display = suggestion.DisplayText;
                string insert = suggestion.InsertText;
                int order = itemOrder++;
                CompletionItem item = CreateCompletionItem(display, insert,
                    order.ToString("D6") + ":" + suggestion.DisplayText, suggestion.FilterText, tokenSpan);
                createItems.Add(item);
                itemIdentities.Add(new CompletionItemCommitIdentity(
                    item, "smart-join", SytaFen.Core.Completion.CompletionCommitIntent.SmartJoin));
                describedItems.Add(new KeyValuePair<CompletionItem, string>(
                    item, suggestion.Description));
                smartJoinItems.Add(new KeyValuePair<CompletionItem, SytaFen.Core.Completion.SmartJoinSuggestion>(
                    item, suggestion));
            }
            foreach (SytaFen.Core.Completion.SmartTemplateSuggestion suggestion in smartTemplateSuggestions)
            {
                string display = suggestion.DisplayText;
                string insert = suggestion.InsertText;
                int order = itemOrder++;
                CompletionItem item = CreateCompletionItem(display, insert,
                    order.ToString("D6") + ":" + suggestion.DisplayText, suggestion.FilterText, tokenSpan);
                createItems.Add(item);
                itemIdentities.Add(new CompletionItemCommitIdentity(
                    item, "smart-template",
                    SytaFen.Core.Completion.CompletionCommitIntent.SmartTemplate));
                describedItems.Add(new KeyValuePair<CompletionItem, string>(item, suggestion.Description));
                smartTemplateItems.Add(
                    new KeyValuePair<CompletionItem, SytaFen.Core.Completion.SmartTemplateSuggestion>(
                        item, suggestion));
            }
            // Database objects intentionally remain after columns and runtime DMV functions. A
            // table can therefore sort below several SELECT * built-in functions; typing narrows
            // the returned set without any cache eviction or stale-candidate race.
            for (int index = 0; index < preparedObjectSuggestions.Count; index++)
            {
                PreparedObjectSuggestion prepared = preparedObjectSuggestions[index];
                SytaFen.Core.Completion.DatabaseObjectSuggestion suggestion = prepared.Suggestion;
                string display = suggestion.DisplayText;
                string insert = prepared.InsertText;
                CompletionItem item = CreateCompletionItem(display, insert,
                    (columnSuggestions.Length + index).ToString("D6") + ":" + suggestion.DisplayText,
                    suggestion.ObjectName.Length == 0 ? suggestion.SchemaName : suggestion.ObjectName,
                    tokenSpan);
                items.Add(item);
                // Procedures with scaffold preparation are marked as stored-procedure and also
                // listed in procedureItems. Other objects use their lower-cased kind and the
                // QualifiedObject intent.
                itemIdentities.Add(new CompletionItemCommitIdentity(
                    item,
                    prepared.ProcedurePreparation == null
                        ? suggestion.Kind.ToString().ToLowerInvariant()
                        : "stored-procedure",
                    prepared.ProcedurePreparation == null
                        ? SytaFen.Core.Completion.CompletionCommitIntent.QualifiedObject
                        : SytaFen.Core.Completion.CompletionCommitIntent.StoredProcedure));
                if (prepared.ProcedurePreparation != null)
                {
                    procedureItems.Add(new KeyValuePair<CompletionItem, ProcedureCommitPreparation>(
                        item, prepared.ProcedurePreparation));
                }
            }
            // Keyword sort keys follow columns and objects. Built-in functions take their
            // description from SqlFunctionCatalog when it knows them, and ON is marked as a join
            // keyword only where ON is permitted.
            CompletionItem[] prefixItems = new CompletionItem[preparedKeywordSuggestions.Length];
            // Keep this publication path linear in the bounded keyword subset.
            for (int index = 0; index < preparedKeywordSuggestions.Length; index++)
            {
                PreparedKeywordSuggestion prepared = preparedKeywordSuggestions[index];
                SytaFen.Core.Completion.KeywordSuggestion suggestion = prepared.Suggestion;
                string display = suggestion.DisplayText;
                string insert = prepared.InsertText;
                CompletionItem item = CreateCompletionItem(display, insert,
                    (columnSuggestions.Length + preparedObjectSuggestions.Count + index).ToString("D6") + ":" + suggestion.DisplayText,
                    suggestion.InsertText, tokenSpan);
                prefixItems[index] = item;
                SytaFen.Core.Completion.SqlFunctionDefinition function = suggestion.IsBuiltInFunction
                    ? SytaFen.Core.Completion.SqlFunctionCatalog.Find(suggestion.InsertText)
                    : null;
                if (function != null)
                {
                    describedItems.Add(new KeyValuePair<CompletionItem, string>(item, function.Description));
                }
                bool isJoinKeyword = state.PermitsOnKeyword
                    && string.Equals(suggestion.InsertText, "ON",
                        StringComparison.OrdinalIgnoreCase);
                itemIdentities.Add(new CompletionItemCommitIdentity(
                    item, isJoinKeyword ? "join-keyword"
                        : suggestion.IsBuiltInFunction ? "built-in-function" : "keyword",
                    isJoinKeyword
                        ? SytaFen.Core.Completion.CompletionCommitIntent.JoinKeyword
                        : suggestion.IsBuiltInFunction
                        ? SytaFen.Core.Completion.CompletionCommitIntent.BuiltInFunction
                        : SytaFen.Core.Completion.CompletionCommitIntent.Keyword));
            }

            // Keep SELECT * / JOIN NOLOCK ordering, but publish physical columns and any runtime
            // object/procedure candidates before keywords. A mistaken `ON` preselect can then be
            // beaten by deliberate typing instead of by online reordering after ItemsUpdated.
            ImmutableArray<CompletionItem> orderedItems = columnItems.Concat(createItems)
                .Concat(items)
                .Concat(prefixItems).ToImmutableArray();
            // Records counts and diagnostics for the request before the possible null return, so
            // empty results are traced too.
            pipelineTrace.RecordPrepared(
                pending.DiagnosticEventId, scan.StatementContext, metadataSnapshot != null,
                metadataSnapshot?.Objects.Count ?? 0, objectSuggestions.Suggestions.Count,
                orderedItems.Length, applicableToSpan.Length, state.InitialTokenLength, objectSuggestions.Diagnostics,
                columnDiagnostics, parseRecoveryApplied);
            // Null tells the caller nothing is offered, so it can discard or complete the refresh
            // without items.
            return orderedItems.Length == 0 ? null : new PreparedCompletionContext(
                state, orderedItems, metadataSnapshot, pending.DiagnosticEventId, procedureItems, null, describedItems,
                smartJoinItems, smartTemplateItems, null, null, itemIdentities);
        }

        /// <summary>
        /// Offers CREATE template matches and, when a word is being typed, procedure category
        /// keywords. Returns null if the context is not detected or neither list has entries.
        /// </summary>
        private PreparedCompletionContext PrepareCreateCompletionContext(
            SytaFen.Core.Completion.CompletionSessionState state,
            SnapshotSpan tokenSpan,
            long diagnosticEventId)
        {
            // The caret is the end of the token confirmed by the tokenizer.
            int caretPosition = state.TokenStart + state.InitialTokenLength;
            if (!SytaFen.Core.Creation.CreateContextDetector.TryDetect(
                state.InitialDocumentText,
                caretPosition,
                out SytaFen.Core.Creation.CreateContext createContext))
            {
                return null;
            }

            IReadOnlyList<SytaFen.Core.Creation.CreateTemplateMatch> matches =
                SytaFen.Core.Creation.CreateTemplateCatalog.GetMatches(createContext);

            // A word consumed by the initial object separator is not a procedure-definition
            // category request, so category candidates are offered only for an active word.
            SytaFen.Core.Completion.KeywordSuggestion[] categories = createContext.ActiveWordLength == 0
                ? Array.Empty<SytaFen.Core.Completion.KeywordSuggestion>()
                : contextualKeywordService.GetProcedureCategorySuggestions(
                    createContext.ActiveWordText, state.Options.KeywordCaseStyle).ToArray();
            if (matches.Count == 0 && categories.Length == 0)
            {
                return null;
            }

            // Insert texts are registered on the state before the items are built. Template texts
            // become both the insert text and a registered insert text.
            state.SetAdditionalInsertTexts(
                matches.Select(item => item.Definition.TemplateText)
                .Concat(categories.Select(item => item.InsertText)));

            List<CompletionItem> items = new List<CompletionItem>(matches.Count + categories.Length);
            List<KeyValuePair<CompletionItem, SytaFen.Core.Creation.CreateTemplateDefinition>> createItems =
                new List<KeyValuePair<CompletionItem, SytaFen.Core.Creation.CreateTemplateDefinition>>(matches.Count);
            List<CompletionItemCommitIdentity> itemIdentities = new List<CompletionItemCommitIdentity>(
                matches.Count + categories.Length);
            // Template matches sort first by index, and categories follow from matches.Count.
            // Example: 2 matches put the first category at "000002:".
            for (int index = 0; index < matches.Count; index++)
            {
                SytaFen.Core.Creation.CreateTemplateMatch match = matches[index];
                CompletionItem item = CreateCompletionItem(
                    match.Definition.DisplayText,
                    match.Definition.TemplateText,
                    index.ToString("D6") + ":" + match.Definition.DisplayText,
                    match.FilterText,
                    tokenSpan);
                items.Add(item);
                itemIdentities.Add(new CompletionItemCommitIdentity(
                    item, "create-template",
                    SytaFen.Core.Completion.CompletionCommitIntent.CreateTemplate));
                createItems.Add(new KeyValuePair<CompletionItem, SytaFen.Core.Creation.CreateTemplateDefinition>(
                    item, match.Definition));
            }

            for (int index = 0; index < categories.Length; index++)
            {
                SytaFen.Core.Completion.KeywordSuggestion category = categories[index];
                CompletionItem item = CreateCompletionItem(category.DisplayText, category.InsertText,
                    (matches.Count + index).ToString("D6") + ":" + category.DisplayText,
                    category.DisplayText, tokenSpan);
                items.Add(item);
                itemIdentities.Add(new CompletionItemCommitIdentity(
                    item, "create-category",
                    SytaFen.Core.Completion.CompletionCommitIntent.CreateCategory));
            }

            // Only templates are listed in createItems, so GetDescriptionAsync can show their
            // definitions; categories carry no description.
            ImmutableArray<CompletionItem> orderedItems = items.ToImmutableArray();
            pipelineTrace.RecordPrepared(
                diagnosticEventId, SytaFen.Core.Scanning.SqlStatementContext.Unknown, false, 0, 0,
                orderedItems.Length, tokenSpan.Length, state.InitialTokenLength, null, null, false);
            return new PreparedCompletionContext(
                state, orderedItems, null, diagnosticEventId, null, createItems,
                itemIdentities: itemIdentities);
        }

        /// <summary>
        /// Offers ALTER assistant suggestions using the cached metadata, which may be null. Returns
        /// null if the service returns null or no suggestions.
        /// </summary>
        private PreparedCompletionContext PrepareAlterCompletionContext(
            SytaFen.Core.Completion.CompletionSessionState state,
            SnapshotSpan tokenSpan,
            PendingCompletion pending,
            SytaFen.Core.Metadata.MetadataSnapshot metadataSnapshot)
        {
            SytaFen.Core.Alteration.AlterAssistantCompletionResult result =
                alterAssistantService.GetSuggestions(
                    state.InitialDocumentText,
                    state.TokenStart + state.InitialTokenLength,
                    metadataSnapshot,
                    pending.Stamp,
                    state.Options.CompletionMatching,
                    state.Options.KeywordCaseStyle);
            if (result == null || result.Suggestions.Count == 0)
            {
                return null;
            }

            // Insert texts and any non-null edits are registered before items are created. The
            // commit path can then resolve each item's edit by its insert text.
            state.SetAdditionalInsertTexts(result.Suggestions.Select(item => item.InsertText));
            state.SetAdditionalEdits(result.Suggestions.Where(item => item.Edit != null)
                .Select(item => new KeyValuePair<string, SytaFen.Core.Completion.CompletionEdit>(
                    item.InsertText, item.Edit)));

            List<CompletionItem> items = new List<CompletionItem>();
            List<KeyValuePair<CompletionItem, string>> describedItems =
                new List<KeyValuePair<CompletionItem, string>>();
            List<KeyValuePair<CompletionItem, SytaFen.Core.Alteration.AlterAssistantSuggestion>> alterItems =
                new List<KeyValuePair<CompletionItem, SytaFen.Core.Alteration.AlterAssistantSuggestion>>();
            List<CompletionItemCommitIdentity> itemIdentities =
                new List<CompletionItemCommitIdentity>();
            for (int index = 0; index < result.Suggestions.Count; index++)
            {
                SytaFen.Core.Alteration.AlterAssistantSuggestion suggestion = result.Suggestions[index];
                CompletionItem item = CreateCompletionItem(
                    suggestion.DisplayText, suggestion.InsertText,
                    index.ToString("D6") + ":" + suggestion.DisplayText,
                    suggestion.FilterText, tokenSpan);
                items.Add(item);
                // A suggestion without a Target is an AlterCategory item. Otherwise its kind comes
                // from the target and its intent is AlterBehavior.
                itemIdentities.Add(new CompletionItemCommitIdentity(
                    item,
                    suggestion.Target == null ? "alter-category"
                        : suggestion.Target.Kind.ToString().ToLowerInvariant(),
                    suggestion.Target == null
                        ? SytaFen.Core.Completion.CompletionCommitIntent.AlterCategory
                        : SytaFen.Core.Completion.CompletionCommitIntent.AlterBehavior));
                describedItems.Add(new KeyValuePair<CompletionItem, string>(
                    item, suggestion.Description));
                alterItems.Add(new KeyValuePair<CompletionItem, SytaFen.Core.Alteration.AlterAssistantSuggestion>(
                    item, suggestion));
            }

            // A connection request is attached only when the pending connection reports metadata
            // as available.
            SytaFen.Core.Metadata.MetadataConnectionRequest request = null;
            if (pending.Connection.IsMetadataAvailable)
            {
                request = new SytaFen.Core.Metadata.MetadataConnectionRequest(pending.Stamp, pending.Connection);
            }

            ImmutableArray<CompletionItem> ordered = items.ToImmutableArray();
            pipelineTrace.RecordPrepared(
                pending.DiagnosticEventId,
                SytaFen.Core.Scanning.SqlStatementContext.Unknown,
                metadataSnapshot != null,
                metadataSnapshot?.Objects.Count ?? 0,
                result.Suggestions.Count,
                ordered.Length,
                tokenSpan.Length,
                state.InitialTokenLength,
                null,
                null,
                false);
            return new PreparedCompletionContext(
                state, ordered, metadataSnapshot, pending.DiagnosticEventId, null, null,
                describedItems, alterItems: alterItems,
                alterRequest: request, itemIdentities: itemIdentities);
        }

        /// <summary>
        /// Returns the text and edit for one object suggestion, plus, for stored procedures, a
        /// preparation record. The record states whether a signature was found, its parameter
        /// count, whether a scaffold was built, its placeholder count and a reason.
        /// </summary>
        private PreparedObjectSuggestion PrepareObjectSuggestion(
            SytaFen.Core.Completion.DatabaseObjectSuggestion suggestion,
            SytaFen.Core.Metadata.MetadataSnapshot metadataSnapshot,
            SytaFen.Core.Context.EditorContextStamp contextStamp,
            SytaFen.Core.Completion.CompletionSessionState state,
            CancellationToken token)
        {
            // Non-procedures need no signature. Built-in functions get an invocation edit over the
            // current token; every other kind inserts plain text.
            if (suggestion.Kind != SytaFen.Core.Completion.DatabaseObjectSuggestionKind.StoredProcedure)
            {
                return new PreparedObjectSuggestion(suggestion, suggestion.InsertText,
                    suggestion.Kind == SytaFen.Core.Completion.DatabaseObjectSuggestionKind.BuiltInFunction
                    ? SytaFen.Core.Completion.FunctionInvocation.Edit(state.TokenStart, state.InitialTokenLength, suggestion.InsertText)
                    : null,
                    null);
            }

            // Without a signature source or metadata the procedure inserts its plain name, with a
            // reason recorded for the trace.
            if (procedureSignatureSource == null || metadataSnapshot == null)
            {
                return new PreparedObjectSuggestion(suggestion, suggestion.InsertText, null,
                    new ProcedureCommitPreparation(false, null, false, 0, "signature-source-unavailable"));
            }

            // The procedure is found by name and schema name, both ignoring case, among
            // stored-procedure objects.
            SytaFen.Core.Metadata.MetadataObject procedure = metadataSnapshot.Objects.SingleOrDefault(value =>
                value.Kind == SytaFen.Core.Metadata.MetadataObjectKind.StoredProcedure
                && string.Equals(value.Name, suggestion.ObjectName, StringComparison.OrdinalIgnoreCase)
                && metadataSnapshot.Schemas.Any(schema => schema.Id == value.SchemaId
                    && string.Equals(schema.Name, suggestion.SchemaName, StringComparison.OrdinalIgnoreCase)));
            if (procedure == null)
            {
                return new PreparedObjectSuggestion(suggestion, suggestion.InsertText, null,
                    new ProcedureCommitPreparation(false, null, false, 0, "procedure-object-unresolved"));
            }

            try
            {
                if (!procedureSignatureSource.TryGetSignature(metadataSnapshot, procedure.Id, out SytaFen.Core.Procedures.ProcedureSignature signature))
                {
                    return new PreparedObjectSuggestion(suggestion, suggestion.InsertText, null,
                        new ProcedureCommitPreparation(false, null, false, 0, "signature-not-found"));
                }
                // Cancellation is checked after the signature lookup, and the rethrow below sends
                // it to the caller's cancelled path.
                token.ThrowIfCancellationRequested();
                if (signature == null)
                {
                    return new PreparedObjectSuggestion(suggestion, suggestion.InsertText, null,
                        new ProcedureCommitPreparation(false, null, false, 0, "signature-null"));
                }

                // The more expensive partial-argument parse belongs off the UI thread. Only a
                // fixed-length ordinal range comparison is repeated immediately before publish.
                if (!contextRegistry.TryAcceptCurrent(contextStamp, out _))
                {
                    return new PreparedObjectSuggestion(suggestion, suggestion.InsertText, null,
                        new ProcedureCommitPreparation(true, signature.Parameters.Count, false, 0, "context-stale"));
                }

                SytaFen.Core.Completion.CompletionEdit edit;
                if (!procedureScaffoldGenerator.TryCreateEdit(
                    state.InitialDocumentText,
                    state.TokenStart + state.InitialTokenLength,
                    state.TokenStart,
                    state.InitialTokenLength,
                    signature,
                    state.Options.ProcedureParameterMode,
                    out edit))
                {
                    return new PreparedObjectSuggestion(suggestion, suggestion.InsertText, null,
                        new ProcedureCommitPreparation(true, signature.Parameters.Count, false, 0, "scaffold-rejected"));
                }
                // On success the edit's own insert text replaces the suggestion text. That is the
                // text registered in the additional insert texts and edits.
                return new PreparedObjectSuggestion(suggestion, edit.InsertText, edit,
                    new ProcedureCommitPreparation(true, signature.Parameters.Count, true, edit.Placeholders.Count, "none"));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception error)
            {
                ExtensionLog.Record("procedure-scaffold-prepare", error);
                return new PreparedObjectSuggestion(suggestion, suggestion.InsertText, null,
                    new ProcedureCommitPreparation(false, null, false, 0, "preparation-exception"));
            }
        }

        /// <summary>
        /// Used as a callback by the join-condition and alias-column services. It returns false
        /// when the tab has no context or its version has moved on.
        /// </summary>
        private bool IsDocumentVersionCurrent(long documentVersion)
        {
            return contextRegistry.TryGet(tabId, out SytaFen.Core.Context.EditorContextSnapshot context)
                && context.Stamp.DocumentVersion == documentVersion;
        }

        /// <summary>
        /// Example: in "SELECT a. FROM t a" with the caret at 9 and no active token, the text
        /// becomes "SELECT a.__sytafen_column FROM t a". With an active token, or outside alias-dot
        /// and table-reference positions, the text is returned unchanged.
        /// </summary>
        private static string PrepareCompletionAnalysisText(
            string text,
            int caretPosition,
            SytaFen.Core.Scanning.SqlFastScanResult scan,
            out bool recoveryApplied)
        {
            recoveryApplied = scan != null
                && scan.ActiveToken == null
                && (scan.IsAfterAliasDot
                    || scan.StatementContext == SytaFen.Core.Scanning.SqlStatementContext.TableReference);
            if (!recoveryApplied)
            {
                return text;
            }

            return text.Insert(caretPosition, CompletionColumnPlaceholder);
        }

        /// <summary>
        /// Built-in functions get "()" appended unless the character right after the token is '('.
        /// Example: "LEN" becomes "LEN()", but stays "LEN" before an existing "(x)". The
        /// end-of-text check keeps the index in range.
        /// </summary>
        private static PreparedKeywordSuggestion PrepareKeywordSuggestion(
            SytaFen.Core.Completion.KeywordSuggestion suggestion,
            SytaFen.Core.Completion.CompletionSessionState state)
        {
            string insertText = suggestion.InsertText;
            int suffixStart = state.TokenStart + state.InitialTokenLength;
            if (suggestion.IsBuiltInFunction)
            {
                if (suffixStart >= state.InitialDocumentText.Length
                    || state.InitialDocumentText[suffixStart] != '(')
                {
                    insertText += "()";
                }
            }

            return new PreparedKeywordSuggestion(suggestion, insertText);
        }

        /// <summary>
        /// Returns true only after a successful, current, undisposed parse at an alias-dot outside
        /// SELECT and table-reference contexts, when the alias does not resolve at the caret. Every
        /// other case keeps the first parse.
        /// </summary>
        private static bool NeedsPredicateCompletionRecovery(
            SytaFen.Core.Scanning.SqlFastScanResult scan,
            int caretPosition,
            long documentVersion,
            bool parseSucceeded,
            SytaFen.Core.Parsing.SqlParseSnapshot parseSnapshot)
        {
            if (!parseSucceeded || scan == null || !scan.IsAfterAliasDot
                || scan.StatementContext == SytaFen.Core.Scanning.SqlStatementContext.Select
                || scan.StatementContext == SytaFen.Core.Scanning.SqlStatementContext.TableReference
                || parseSnapshot == null || parseSnapshot.DocumentVersion != documentVersion
                || parseSnapshot.State == SytaFen.Core.Parsing.SqlParseState.Disposed)
            {
                return false;
            }

            // The qualifier was completed by this user action, but it is not a conservative
            // canonical projection alias. Retry only against a transient predicate operand.
            return !parseSnapshot.AliasMap.TryResolve(scan.Alias, caretPosition, out _);
        }

        /// <summary>
        /// Turns an incomplete predicate operand into a complete one. Example: "WHERE a.b" with an
        /// active token ending at 9 becomes "WHERE a.b IS NULL". Without a token, the placeholder
        /// and " IS NULL" are inserted at the caret.
        /// </summary>
        private static string PreparePredicateCompletionAnalysisText(
            string text,
            int caretPosition,
            SytaFen.Core.Scanning.SqlFastScanResult scan)
        {
            if (scan.ActiveToken != null)
            {
                return text.Insert(scan.ActiveToken.End, " IS NULL");
            }

            return text.Insert(caretPosition, CompletionColumnPlaceholder + " IS NULL");
        }

        /// <summary>
        /// Constructs a VS completion item without language-specific rich presentation.
        /// </summary>
        private CompletionItem CreateCompletionItem(
            string displayText,
            string insertText,
            string sortText,
            string filterText,
            SnapshotSpan applicableToSpan)
        {
            // The source is this instance, so VS routes description requests back here. Icon,
            // filters, suffix, attribute icons and commit characters are empty, the display text
            // doubles as automation text, and both trailing flags (snippet commit and
            // preselection) are false.
            return new CompletionItem(
                displayText,
                this,
                ImageElement.Empty,
                ImmutableArray<CompletionFilter>.Empty,
                string.Empty,
                insertText,
                sortText,
                filterText,
                displayText,
                ImmutableArray<ImageElement>.Empty,
                ImmutableArray<char>.Empty,
                applicableToSpan,
                false,
                false);
        }

        /// <summary>
        /// Returns the compatible snapshot adjusted to this stamp, or null. Read errors are logged
        /// and treated as missing metadata instead of failing the request.
        /// </summary>
        private SytaFen.Core.Metadata.MetadataSnapshot TryReadMetadataSnapshot(
            SytaFen.Core.Context.EditorContextStamp contextStamp)
        {
            try
            {
                return metadataSnapshots.TryGetCompatible(contextStamp, out SytaFen.Core.Metadata.MetadataSnapshot snapshot)
                    ? snapshot.ForCompatibleContext(contextStamp)
                    : null;
            }
            catch (Exception error)
            {
                ExtensionLog.Record("metadata-snapshot-read", error);
                return null;
            }
        }

        /// <summary>
        /// Final UI-thread step: validate again, reject dismissed or superseded sessions, register
        /// the prepared state with the session registry, start observing, and return the items.
        /// </summary>
        private CompletionContext CompleteContextOnUiThread(
            IAsyncCompletionSession session,
            ITextSnapshot snapshot,
            SytaFen.Core.Context.EditorContextStamp expectedContext,
            PreparedCompletionContext preparedContext,
            CompletionTriggerReason triggerReason,
            CancellationToken token)
        {
            if (session == null || preparedContext == null)
            {
                return CompletionContext.Empty;
            }

            // Repeats the same validation because the pool-thread work may have overlapped edits,
            // caret moves or focus changes.
            ContextValidationResult finalContext = ValidateContextOnUiThread(
                snapshot, expectedContext, token,
                IsOwnedBackspaceSession(session, snapshot.TextBuffer, triggerReason));
            if (!finalContext.IsCurrent)
            {
                // Only Backspace sessions are discarded, matching DiscardBackspaceSessionAsync. A
                // resync is requested in both cases, and other triggers complete their refresh
                // without items.
                StaleCompletionDiscardResult staleCleanup = triggerReason == CompletionTriggerReason.Backspace
                    ? SytaFenCompletionSessionRegistry.DiscardStale(session)
                    : StaleCompletionDiscardResult.None;
                pipelineTrace.RecordContextStale(
                    preparedContext.DiagnosticEventId,
                    finalContext.Reason,
                    finalContext.SourceSnapshotVersion,
                    finalContext.CurrentSnapshotVersion,
                    staleCleanup);
                pipelineTrace.RecordColumnStaleRejection(preparedContext.DiagnosticEventId);
                RequestPostEditResync(snapshot, triggerReason, expectedContext);
                if (triggerReason != CompletionTriggerReason.Backspace)
                {
                    SytaFenCompletionSessionRegistry.CompleteRefreshWithoutItems(
                        session, snapshot.TextBuffer, preparedContext.DiagnosticEventId, "context-stale");
                }
                return CompletionContext.Empty;
            }

            // VS may have dismissed the session while items were prepared. Nothing is registered
            // for it, so no handlers are attached.
            if (session == null || session.IsDismissed)
            {
                pipelineTrace.RecordStopped(preparedContext.DiagnosticEventId, "native-session-dismissed");
                // Core may dismiss the session after this handler but before its
                // late ItemsUpdated callback. Never let that race own or pulse memory.
                return CompletionContext.Empty;
            }

            // The filter text of each item is passed, falling back to insert text and then display
            // text.
            IEnumerable<string> stableFilters = preparedContext.Items
                .Select(item => item.FilterText ?? item.InsertText ?? item.DisplayText);
            // A null result means a newer generation already owns the session. The stamp callback
            // lets the registry later re-check the captured context.
            if (SytaFenCompletionSessionRegistry.Register(
                session, snapshot.TextBuffer, preparedContext.State, stableFilters, pipelineTrace,
                preparedContext.DiagnosticEventId,
                preparedContext.ProcedureItems, preparedContext.CreateItems,
                preparedContext.DescribedItems,
                preparedContext.SmartJoinItems,
                preparedContext.SmartTemplateItems,
                preparedContext.AlterItems,
                preparedContext.AlterRequest,
                preparedContext.ItemIdentities,
                expectedContext,
                stamp => contextRegistry.TryAcceptCaptured(stamp, out SytaFen.Core.Context.EditorContextSnapshot _),
                true) == null)
            {
                pipelineTrace.RecordStopped(preparedContext.DiagnosticEventId, "generation-superseded");
                return CompletionContext.Empty;
            }

            pipelineTrace.RecordRegistered(preparedContext.DiagnosticEventId);
            ObservePublishedItems(session, preparedContext);
            return new CompletionContext(preparedContext.Items);
        }

        /// <summary>
        /// The callback lets the coordinator skip the resync if the tab's connection or activation
        /// version changed, or if the provider now reports a different connection.
        /// </summary>
        private void RequestPostEditResync(
            ITextSnapshot snapshot,
            CompletionTriggerReason reason,
            SytaFen.Core.Context.EditorContextStamp expected)
        {
            PostEditCompletionCoordinator.RequestResync(
                textView, snapshot, expected.CaretPosition, reason,
                () => contextRegistry.TryGet(tabId, out SytaFen.Core.Context.EditorContextSnapshot current)
                    && current.Stamp.ConnectionVersion == expected.ConnectionVersion
                    && current.Stamp.ActivationVersion == expected.ActivationVersion
                    && Equals(current.Connection, connectionContextProvider()));
        }

        /// <summary>
        /// Counts how many of this request's items the host shows after each update. On dismissal
        /// it removes the session from the registry and unsubscribes both handlers.
        /// </summary>
        private void ObservePublishedItems(
            IAsyncCompletionSession session, PreparedCompletionContext prepared)
        {
            // Both delegates are declared before assignment, so each lambda can refer to the other
            // when unsubscribing.
            EventHandler<ComputedCompletionItemsEventArgs> updated = null;
            EventHandler dismissed = null;
            HashSet<CompletionItem> publishedItems = new HashSet<CompletionItem>(prepared.Items);
            long eventId = prepared.DiagnosticEventId;
            updated = (_, args) =>
            {
                if (session.IsDismissed)
                {
                    return;
                }

                // Only items published by this request are counted; updates arriving after
                // dismissal are ignored.
                int visibleItems = args.Items.Items.Count(publishedItems.Contains);
                pipelineTrace.RecordVisibleItems(eventId, visibleItems);
            };
            dismissed = (_, __) =>
            {
                SytaFenCompletionSessionRegistry.Remove(session, "host-dismissed");
                pipelineTrace.RecordSessionClosed(eventId, "host-dismissed");

                // If VS core wins a race and closes before inserting our late
                // ItemsUpdated subscription, this prevents that subscription from
                // being stranded under the cached native session.
                session.ItemsUpdated -= updated;
                session.Dismissed -= dismissed;
            };
            session.ItemsUpdated += updated;
            session.Dismissed += dismissed;
        }

        /// <summary>
        /// Any exception or null from the connection provider becomes an unavailable connection, so
        /// a refresh is never skipped because of the connection lookup.
        /// </summary>
        private SytaFen.Core.Context.EditorContextSnapshot RefreshContext(
            int documentVersion,
            int caretPosition)
        {
            SytaFen.Core.Context.ConnectionContextInfo connection;
            try
            {
                connection = connectionContextProvider() ?? SytaFen.Core.Context.ConnectionContextInfo.Unavailable();
            }
            catch (Exception error)
            {
                ExtensionLog.Record("connection-context-provider", error);
                connection = SytaFen.Core.Context.ConnectionContextInfo.Unavailable();
            }

            return contextRegistry.Refresh(tabId, documentVersion, caretPosition, connection);
        }

        /// <summary>
        /// Read-only lookup; unlike RefreshContext it publishes no new stamp.
        /// </summary>
        internal bool TryGetCurrentEditorContext(out SytaFen.Core.Context.EditorContextSnapshot context)
        {
            return contextRegistry.TryGet(tabId, out context);
        }

        private void RememberPendingContext(
            SytaFen.Core.Context.EditorContextStamp stamp,
            SytaFen.Core.Context.ConnectionContextInfo connection,
            SytaFen.Core.Completion.CompletionOptions options,
            int tokenStart,
            int tokenLength,
            long diagnosticEventId)
        {
            lock (contextGate)
            {
                pendingCompletion = new PendingCompletion(stamp, connection, options, tokenStart, tokenLength, diagnosticEventId);
            }
        }

        /// <summary>
        /// Example: "SELECT na" with the caret at 9 gives start 7 and length 2. With the caret
        /// between "SEL" and "ECT", the next character is a token character, so the caret is
        /// mid-word and the call fails. If 256 token characters are scanned and another precedes
        /// them, the call fails instead of returning a truncated token.
        /// </summary>
        private static bool TryFindBoundedToken(
            ITextSnapshot snapshot, int caretPosition, out int tokenStart, out int tokenLength)
        {
            // O(MaximumSynchronousTokenLength), not O(caretPosition), and not a projection walk.
            tokenStart = caretPosition;
            tokenLength = 0;
            if (snapshot == null || caretPosition < 0 || caretPosition > snapshot.Length
                || (caretPosition < snapshot.Length
                    && SytaFen.Core.Completion.CompletionTokenLocator.IsTokenCharacter(snapshot[caretPosition])))
            {
                return false;
            }

            int scanned = 0;
            while (tokenStart > 0
                && scanned < MaximumSynchronousTokenLength
                && SytaFen.Core.Completion.CompletionTokenLocator.IsTokenCharacter(snapshot[tokenStart - 1]))
            {
                tokenStart--;
                scanned++;
            }

            // A 256-character run is ambiguous: it may be the whole identifier or a leftmost
            // truncated window. A long unbroken string/identifier must not receive a short
            // synchronous token that later becomes a 256-character prefix query.
            if (tokenStart > 0 && scanned == MaximumSynchronousTokenLength
                && SytaFen.Core.Completion.CompletionTokenLocator.IsTokenCharacter(snapshot[tokenStart - 1]))
            {
                tokenStart = caretPosition;
                return false;
            }

            tokenLength = caretPosition - tokenStart;
            return true;
        }

        /// <summary>
        /// The entry is returned and cleared only when version and caret both match. A mismatch
        /// leaves it in place for the matching request.
        /// </summary>
        private bool TryTakePendingContext(int documentVersion, int caretPosition, out PendingCompletion completion)
        {
            lock (contextGate)
            {
                PendingCompletion candidate = pendingCompletion;
                if (candidate == null || candidate.Stamp.DocumentVersion != documentVersion
                    || candidate.Stamp.CaretPosition != caretPosition)
                {
                    completion = null;
                    return false;
                }

                pendingCompletion = null;
                completion = candidate;
                return true;
            }
        }

        private void ClearPendingContext()
        {
            lock (contextGate)
            {
                pendingCompletion = null;
            }
        }

        /// <summary>
        /// True only for a Backspace trigger whose session the registry already tracks, on the same
        /// buffer, with its core state still active.
        /// </summary>
        private static bool IsOwnedBackspaceSession(
            IAsyncCompletionSession session,
            ITextBuffer buffer,
            CompletionTriggerReason triggerReason)
        {
            return triggerReason == CompletionTriggerReason.Backspace
                && SytaFenCompletionSessionRegistry.TryGet(session, out HostSessionState state)
                && ReferenceEquals(state.Buffer, buffer)
                && state.CoreState.IsActive;
        }

        /// <summary>
        /// Not a pure query: when the view lacks focus it also deactivates this tab in the
        /// registry.
        /// </summary>
        private bool IsActiveTextView()
        {
            if (textView.HasAggregateFocus)
            {
                return true;
            }

            contextRegistry.Deactivate(tabId);
            return false;
        }

        /// <summary>
        /// A caret already in the target buffer is translated to the target snapshot. Otherwise it
        /// is mapped down through the buffer graph and translated, giving null when that mapping
        /// fails.
        /// </summary>
        private SnapshotPoint? MapCaretToSnapshot(ITextSnapshot targetSnapshot)
        {
            SnapshotPoint viewCaret = textView.Caret.Position.BufferPosition;
            if (ReferenceEquals(viewCaret.Snapshot.TextBuffer, targetSnapshot.TextBuffer))
            {
                return viewCaret.TranslateTo(targetSnapshot, PointTrackingMode.Positive);
            }

            SnapshotPoint? mapped = textView.BufferGraph.MapDownToBuffer(
                viewCaret,
                PointTrackingMode.Positive,
                targetSnapshot.TextBuffer,
                PositionAffinity.Successor);
            return mapped?.TranslateTo(targetSnapshot, PointTrackingMode.Positive);
        }

        /// <summary>
        /// Losing focus cancels the parked request and marks the tab inactive, so later validations
        /// report it stale.
        /// </summary>
        private void OnLostAggregateFocus(object sender, EventArgs eventArgs)
        {
            ClearPendingContext();
            contextRegistry.Deactivate(tabId);
        }

        /// <summary>
        /// Unsubscribes first, then disposes the analysis service, drops any pending request and
        /// removes this tab from the shared registry.
        /// </summary>
        private void OnTextViewClosed(object sender, EventArgs eventArgs)
        {
            textView.LostAggregateFocus -= OnLostAggregateFocus;
            textView.Closed -= OnTextViewClosed;
            documentAnalysis.Dispose();
            ClearPendingContext();
            contextRegistry.Remove(tabId);
        }

        /// <summary>
        /// Result of one preparation, carried from the pool thread to the UI-thread publication
        /// step. Null lists become empty arrays, so registration never receives a null list.
        /// </summary>
        private sealed class PreparedCompletionContext
        {
            internal PreparedCompletionContext(
                SytaFen.Core.Completion.CompletionSessionState state,
                ImmutableArray<CompletionItem> items,
                SytaFen.Core.Metadata.MetadataSnapshot metadataSnapshot,
                long diagnosticEventId,
                IReadOnlyList<KeyValuePair<CompletionItem, ProcedureCommitPreparation>> procedureItems,
                IReadOnlyList<KeyValuePair<CompletionItem, SytaFen.Core.Creation.CreateTemplateDefinition>> createItems,
                IReadOnlyList<KeyValuePair<CompletionItem, string>> describedItems = null,
                IReadOnlyList<KeyValuePair<CompletionItem, SytaFen.Core.Completion.SmartJoinSuggestion>> smartJoinItems = null,
                IReadOnlyList<KeyValuePair<CompletionItem, SytaFen.Core.Completion.SmartTemplateSuggestion>> smartTemplateItems = null,
                IReadOnlyList<KeyValuePair<CompletionItem, SytaFen.Core.Alteration.AlterAssistantSuggestion>> alterItems = null,
                SytaFen.Core.Metadata.MetadataConnectionRequest alterRequest = null,
                IReadOnlyList<CompletionItemCommitIdentity> itemIdentities = null)
            {
                State = state;
                Items = items;
                MetadataSnapshot = metadataSnapshot;
                DiagnosticEventId = diagnosticEventId;
                ProcedureItems = procedureItems ?? Array.Empty<KeyValuePair<CompletionItem, ProcedureCommitPreparation>>();
                CreateItems = createItems ?? Array.Empty<KeyValuePair<CompletionItem, SytaFen.Core.Creation.CreateTemplateDefinition>>();
                DescribedItems = describedItems ?? Array.Empty<KeyValuePair<CompletionItem, string>>();
                SmartJoinItems = smartJoinItems ?? Array.Empty<KeyValuePair<CompletionItem, SytaFen.Core.Completion.SmartJoinSuggestion>>();
                SmartTemplateItems = smartTemplateItems
                    ?? Array.Empty<KeyValuePair<CompletionItem, SytaFen.Core.Completion.SmartTemplateSuggestion>>();
                AlterItems = alterItems
                    ?? Array.Empty<KeyValuePair<CompletionItem, SytaFen.Core.Alteration.AlterAssistantSuggestion>>();
                AlterRequest = alterRequest;
                ItemIdentities = itemIdentities
                    ?? Array.Empty<CompletionItemCommitIdentity>();
            }

            internal SytaFen.Core.Completion.CompletionSessionState State { get; }

            internal ImmutableArray<CompletionItem> Items { get; }

            internal SytaFen.Core.Metadata.MetadataSnapshot MetadataSnapshot { get; }
            internal long DiagnosticEventId { get; }

            internal IReadOnlyList<KeyValuePair<CompletionItem, ProcedureCommitPreparation>> ProcedureItems { get; }
            internal IReadOnlyList<KeyValuePair<CompletionItem, SytaFen.Core.Creation.CreateTemplateDefinition>> CreateItems { get; }
            internal IReadOnlyList<KeyValuePair<CompletionItem, string>> DescribedItems { get; }
            internal IReadOnlyList<KeyValuePair<CompletionItem, SytaFen.Core.Completion.SmartJoinSuggestion>> SmartJoinItems { get; }
            internal IReadOnlyList<KeyValuePair<CompletionItem, SytaFen.Core.Completion.SmartTemplateSuggestion>> SmartTemplateItems { get; }
            internal IReadOnlyList<KeyValuePair<CompletionItem, SytaFen.Core.Alteration.AlterAssistantSuggestion>> AlterItems { get; }
            internal SytaFen.Core.Metadata.MetadataConnectionRequest AlterRequest { get; }
            internal IReadOnlyList<CompletionItemCommitIdentity> ItemIdentities { get; }
        }

        /// <summary>
        /// Outcome of a validation. Current results always carry the reason "none"; stale results
        /// name the first failing check. Both keep the source and current versions for tracing.
        /// </summary>
        private sealed class ContextValidationResult
        {
            private ContextValidationResult(bool isCurrent, string reason, int sourceSnapshotVersion, int? currentSnapshotVersion)
            {
                IsCurrent = isCurrent;
                Reason = reason;
                SourceSnapshotVersion = sourceSnapshotVersion;
                CurrentSnapshotVersion = currentSnapshotVersion;
            }

            internal bool IsCurrent { get; }

            internal string Reason { get; }

            internal int SourceSnapshotVersion { get; }

            internal int? CurrentSnapshotVersion { get; }

            internal static ContextValidationResult Current(int sourceSnapshotVersion, int? currentSnapshotVersion)
            {
                return new ContextValidationResult(true, "none", sourceSnapshotVersion, currentSnapshotVersion);
            }

            internal static ContextValidationResult Stale(string reason, int sourceSnapshotVersion, int? currentSnapshotVersion)
            {
                return new ContextValidationResult(false, reason, sourceSnapshotVersion, currentSnapshotVersion);
            }
        }

        /// <summary>
        /// What InitializeCompletion learned, handed to GetCompletionContextAsync: stamp,
        /// connection, options, token bounds and event id. A null connection becomes unavailable
        /// and null options throw.
        /// </summary>
        private sealed class PendingCompletion
        {
            internal PendingCompletion(
                SytaFen.Core.Context.EditorContextStamp stamp,
                SytaFen.Core.Context.ConnectionContextInfo connection,
                SytaFen.Core.Completion.CompletionOptions options,
                int tokenStart,
                int tokenLength,
                long diagnosticEventId)
            {
                Stamp = stamp;
                Connection = connection ?? SytaFen.Core.Context.ConnectionContextInfo.Unavailable();
                Options = options ?? throw new ArgumentNullException("options");
                TokenStart = tokenStart;
                TokenLength = tokenLength;
                DiagnosticEventId = diagnosticEventId;
            }

            internal SytaFen.Core.Context.EditorContextStamp Stamp { get; }

            internal SytaFen.Core.Context.ConnectionContextInfo Connection { get; }

            internal SytaFen.Core.Completion.CompletionOptions Options { get; }

            internal int TokenStart { get; }

            internal int TokenLength { get; }

            internal long DiagnosticEventId { get; }
        }

        /// <summary>
        /// One object suggestion with the text to insert, an optional commit edit, and, for
        /// procedures only, the scaffold preparation record.
        /// </summary>
        private sealed class PreparedObjectSuggestion
        {
            internal PreparedObjectSuggestion(
                SytaFen.Core.Completion.DatabaseObjectSuggestion suggestion,
                string insertText,
                SytaFen.Core.Completion.CompletionEdit edit,
                ProcedureCommitPreparation procedurePreparation)
            {
                Suggestion = suggestion;
                InsertText = insertText;
                Edit = edit;
                ProcedurePreparation = procedurePreparation;
            }

            internal SytaFen.Core.Completion.DatabaseObjectSuggestion Suggestion { get; }

            internal string InsertText { get; }

            internal SytaFen.Core.Completion.CompletionEdit Edit { get; }

            internal ProcedureCommitPreparation ProcedurePreparation { get; }
        }

        /// <summary>
        /// A keyword suggestion paired with its final insert text, which for built-in functions may
        /// end in "()".
        /// </summary>
        private sealed class PreparedKeywordSuggestion
        {
            internal PreparedKeywordSuggestion(SytaFen.Core.Completion.KeywordSuggestion suggestion, string insertText)
            {
                Suggestion = suggestion;
                InsertText = insertText;
            }

            internal SytaFen.Core.Completion.KeywordSuggestion Suggestion { get; }

            internal string InsertText { get; }
        }
    }
}
