/*
 * Tracks which HostSessionState is current for each native completion session, and which
 * generation binding each completion item was published with. This lets a commit be checked
 * against the state that produced its item. Register publishes a new state under a fresh
 * generation. BeginRefresh, CompleteRefreshWithoutItems, Remove and DiscardStale mark, empty or
 * drop a session's slot, and each state they replace or retire has its CoreState invalidated.
 * ResolveCommit compares an item's binding with the slot's native session id and generation and
 * reports the first mismatch. All table access happens under one lock; invalidation and
 * diagnostics run after it is released.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Text;
using SytaFen.Core.Alteration;
using SytaFen.Core.Completion;
using SytaFen.Core.Context;
using SytaFen.Core.Creation;
using SytaFen.Core.Metadata;

namespace SytaFen.SsmsExtension
{
    internal static class SytaFenCompletionSessionRegistry
    {
        /// <summary>
        /// Guards both tables and both counters. The counters are only incremented inside this
        /// lock, so each value is handed out once.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Weak tables keep no session or item alive; an entry goes away when its key is collected,
        /// even if Remove is never called.
        /// </summary>
        private static readonly ConditionalWeakTable<IAsyncCompletionSession, NativeSessionSlot> States =
            new ConditionalWeakTable<IAsyncCompletionSession, NativeSessionSlot>();
        private static readonly ConditionalWeakTable<CompletionItem, CompletionItemGenerationBinding> ItemBindings =
            new ConditionalWeakTable<CompletionItem, CompletionItemGenerationBinding>();
        /// <summary>
        /// Session ids count per registry, and generations are global across all sessions, so two
        /// states never share a generation number.
        /// </summary>
        private static long nextNativeSessionId;
        private static long nextGeneration;

        /// <summary>
        /// One slot per session: the buffer fixed at first registration, the current state (null
        /// after an empty refresh) and the generation and event id of the last publication.
        /// </summary>
        private sealed class NativeSessionSlot
        {
            internal NativeSessionSlot(long nativeSessionId, ITextBuffer buffer)
            {
                NativeSessionId = nativeSessionId;
                Buffer = buffer;
            }

            internal long NativeSessionId { get; }
            internal ITextBuffer Buffer { get; }
            internal HostSessionState Current { get; private set; }
            internal long Generation { get; private set; }
            internal long DiagnosticEventId { get; private set; }
            internal bool RefreshPending { get; set; }

            internal void Publish(HostSessionState state, long diagnosticEventId)
            {
                Current = state;
                Generation = state.Generation;
                DiagnosticEventId = diagnosticEventId;
                RefreshPending = false;
            }

            /// <summary>
            /// Takes a generation of its own so an emptied slot still moves past every earlier
            /// binding.
            /// </summary>
            internal void PublishEmpty(long generation, long diagnosticEventId)
            {
                Current = null;
                Generation = generation;
                DiagnosticEventId = diagnosticEventId;
                RefreshPending = false;
            }
        }

        /// <summary>
        /// Returns null, publishing nothing, when the session, buffer or state is null. It also
        /// returns null when a newer event has already published to this session.
        /// </summary>
        internal static HostSessionState Register(
            IAsyncCompletionSession session,
            ITextBuffer buffer,
            CompletionSessionState state,
            System.Collections.Generic.IEnumerable<string> filterTexts = null,
            CompletionPipelineTrace pipelineTrace = null,
            long diagnosticEventId = 0,
            System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<CompletionItem, ProcedureCommitPreparation>> procedureItems = null,
            System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<CompletionItem, CreateTemplateDefinition>> createItems = null,
            System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<CompletionItem, string>> describedItems = null,
            System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<CompletionItem, SmartJoinSuggestion>> smartJoinItems = null,
            System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<CompletionItem, SmartTemplateSuggestion>> smartTemplateItems = null,
            System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<CompletionItem, AlterAssistantSuggestion>> alterItems = null,
            MetadataConnectionRequest alterRequest = null,
            System.Collections.Generic.IEnumerable<CompletionItemCommitIdentity> itemIdentities = null,
            EditorContextStamp contextStamp = null,
            Func<EditorContextStamp, bool> contextValidator = null,
            bool requireExplicitItemIdentity = false)
        {
            if (session == null || buffer == null || state == null)
            {
                return null;
            }

            HostSessionState previous = null;
            HostSessionState replacement;
            lock (Gate)
            {
                // The first registration creates the slot and fixes its buffer. Later calls keep
                // that buffer even if a different one is passed in.
                if (!States.TryGetValue(session, out var slot))
                {
                    slot = new NativeSessionSlot(++nextNativeSessionId, buffer);
                    States.Add(session, slot);
                }
                else if (diagnosticEventId != 0 && slot.DiagnosticEventId > diagnosticEventId)
                {
                    return null;
                }

                previous = slot.Current;
                replacement = new HostSessionState(buffer, state, slot.NativeSessionId, ++nextGeneration, filterTexts, pipelineTrace, diagnosticEventId, procedureItems, createItems, describedItems, smartJoinItems, smartTemplateItems, alterItems, alterRequest, itemIdentities, contextStamp, contextValidator, requireExplicitItemIdentity);
                slot.Publish(replacement, diagnosticEventId);
                // ConditionalWeakTable.Add throws on an existing key, so each item's old binding
                // is removed first. A reused item then points at the newest generation.
                foreach (CompletionItemGenerationBinding binding in replacement.ItemBindings)
                {
                    ItemBindings.Remove(binding.Identity.Item);
                    ItemBindings.Add(binding.Identity.Item, binding);
                }
            }

            // The previous state is invalidated only after the new one is visible in the slot.
            previous?.CoreState.Invalidate();
            DiagnosticsRuntime.CompletionLifecycle.RecordPublished(replacement, previous != null);
            return replacement;
        }

        internal static bool TryGet(IAsyncCompletionSession session, out HostSessionState state)
        {
            if (session == null)
            {
                state = null;
                return false;
            }

            lock (Gate)
            {
                // A slot emptied by CompleteRefreshWithoutItems counts as absent here, although
                // IsTracked still reports it.
                if (States.TryGetValue(session, out var slot) && slot.Current != null)
                {
                    state = slot.Current;
                    return true;
                }
            }

            state = null;
            return false;
        }

        /// <summary>
        /// Unlike TryGet, this requires the same buffer the slot was created with. It returns true
        /// with a null state when the slot has been emptied.
        /// </summary>
        internal static bool IsTracked(IAsyncCompletionSession session, ITextBuffer buffer, out HostSessionState state)
        {
            state = null;
            if (session == null || buffer == null)
            {
                return false;
            }

            lock (Gate)
            {
                if (!States.TryGetValue(session, out var slot) || !ReferenceEquals(slot.Buffer, buffer))
                {
                    return false;
                }

                state = slot.Current;
                return true;
            }
        }

        /// <summary>
        /// Returns false for sessions that were never registered. Otherwise it flags both the slot
        /// and its current state as pending, then invalidates the state outside the lock. The next
        /// publication clears the slot flag.
        /// </summary>
        internal static bool BeginRefresh(IAsyncCompletionSession session, string reason)
        {
            if (session == null)
            {
                return false;
            }

            HostSessionState knownState;
            lock (Gate)
            {
                if (!States.TryGetValue(session, out var slot))
                {
                    return false;
                }

                slot.RefreshPending = true;
                knownState = slot.Current;
                knownState?.MarkRefreshPending();
            }

            knownState?.CoreState.Invalidate();
            DiagnosticsRuntime.CompletionLifecycle.RecordRefreshStarted(knownState, reason);
            return true;
        }

        /// <summary>
        /// Retires the current state without a replacement. It applies the same buffer and
        /// event-order checks as Register, but returns false instead of null when they fail.
        /// </summary>
        internal static bool CompleteRefreshWithoutItems(
            IAsyncCompletionSession session,
            ITextBuffer buffer,
            long diagnosticEventId,
            string reason)
        {
            if (session == null || buffer == null)
            {
                return false;
            }

            HostSessionState retired;
            long generation;
            long nativeSessionId;
            lock (Gate)
            {
                if (!States.TryGetValue(session, out var slot)
                    || !ReferenceEquals(slot.Buffer, buffer)
                    || (diagnosticEventId != 0 && slot.DiagnosticEventId > diagnosticEventId))
                {
                    return false;
                }

                retired = slot.Current;
                // After this, a binding from the retired state fails the generation check, because
                // the slot's state is null. For example, a binding at generation 10 resolves to
                // "generation-mismatch".
                generation = ++nextGeneration;
                nativeSessionId = slot.NativeSessionId;
                slot.PublishEmpty(generation, diagnosticEventId);
            }

            retired?.CoreState.Invalidate();
            DiagnosticsRuntime.CompletionLifecycle.RecordEmpty(nativeSessionId, generation, reason);
            return true;
        }

        /// <summary>
        /// Reads under the lock, so the binding, the slot and its state come from one consistent
        /// moment.
        /// </summary>
        internal static CompletionCommitResolution ResolveCommit(IAsyncCompletionSession session, CompletionItem item)
        {
            lock (Gate)
            {
                ItemBindings.TryGetValue(item, out var itemBinding);
                if (session == null || !States.TryGetValue(session, out var slot))
                {
                    // The session is unknown. The generation match is reported as false when the
                    // item has a binding and as unknown (null) when it has none.
                    return new CompletionCommitResolution(null, itemBinding, false, null, itemBinding != null ? (bool?)false : null, "session-unavailable");
                }

                var state = slot.Current;
                // States that do not require explicit identity get a binding created on demand for
                // items published without one. It is stored so later lookups find it.
                if (itemBinding == null && state != null && !state.RequiresExplicitItemIdentity && item != null)
                {
                    itemBinding = state.CreateLegacyBinding(item);
                    ItemBindings.Remove(item);
                    ItemBindings.Add(item, itemBinding);
                }

                if (itemBinding == null)
                {
                    return new CompletionCommitResolution(state, null, true, null, null, "item-unavailable");
                }

                var nativeMatch = itemBinding.NativeSessionId == slot.NativeSessionId;
                var generationMatch = state != null
                    && itemBinding.Generation == state.Generation
                    && itemBinding.Generation == slot.Generation;
                // Checks run in order, and the first failure names the reason. A session-id
                // mismatch beats a generation mismatch, which beats a refresh in progress or an
                // inactive core state ("generation-stale"). If all pass, the reason is "none".
                var reason = !nativeMatch
                    ? "native-session-mismatch"
                    : !generationMatch
                        ? "generation-mismatch"
                        : state.IsRefreshPending || !state.CoreState.IsActive
                            ? "generation-stale"
                            : "none";
                return new CompletionCommitResolution(state, itemBinding, true, nativeMatch, generationMatch, reason);
            }
        }

        /// <summary>
        /// Drops the slot whether or not it existed. The removal is recorded even when there was no
        /// state to retire.
        /// </summary>
        internal static void Remove(IAsyncCompletionSession session, string reason = "removed")
        {
            if (session == null)
            {
                return;
            }

            HostSessionState retired = null;
            lock (Gate)
            {
                if (States.TryGetValue(session, out var slot))
                {
                    retired = slot.Current;
                }

                States.Remove(session);
            }

            retired?.CoreState.Invalidate();
            DiagnosticsRuntime.CompletionLifecycle.RecordRemoved(retired, reason);
        }

        /// <summary>
        /// Returns None for a null session. A session this registry never registered is left
        /// untouched and not dismissed, and is reported as preserved.
        /// </summary>
        internal static StaleCompletionDiscardResult DiscardStale(IAsyncCompletionSession session)
        {
            if (session == null)
            {
                return StaleCompletionDiscardResult.None;
            }

            HostSessionState retired;
            bool registered;
            lock (Gate)
            {
                registered = States.TryGetValue(session, out var slot);
                retired = slot?.Current;
                States.Remove(session);
            }

            if (!registered)
            {
                return new StaleCompletionDiscardResult(false, false, false, false, unownedSessionPreserved: true);
            }

            // Activity is read before invalidation, so the result describes the state as it was
            // when discarded.
            var wasActive = retired?.CoreState.IsActive ?? false;
            retired?.CoreState.Invalidate();
            DiagnosticsRuntime.CompletionLifecycle.RecordRemoved(retired, "stale-discard");

            var dismissRequested = false;
            var dismissSucceeded = false;
            // The slot is already gone before Dismiss runs. If Dismiss throws, the exception is
            // logged and swallowed, and the result reports a requested dismissal that did not
            // succeed.
            try
            {
                if (!session.IsDismissed)
                {
                    dismissRequested = true;
                    session.Dismiss();
                    dismissSucceeded = true;
                }
            }
            catch (Exception exception)
            {
                ExtensionLog.Record("completion-stale-dismiss", exception);
            }

            return new StaleCompletionDiscardResult(true, wasActive, dismissRequested, dismissSucceeded, false);
        }
    }

    /// <summary>
    /// Reports what DiscardStale found and did: whether the session was registered and active,
    /// whether a dismissal was attempted and succeeded, and whether an unregistered session was
    /// left alone.
    /// </summary>
    internal sealed class StaleCompletionDiscardResult
    {
        internal static readonly StaleCompletionDiscardResult None =
            new StaleCompletionDiscardResult(false, false, false, false, false);

        internal StaleCompletionDiscardResult(
            bool sessionWasRegistered,
            bool sessionWasActive,
            bool dismissRequested,
            bool dismissSucceeded,
            bool unownedSessionPreserved)
        {
            SessionWasRegistered = sessionWasRegistered;
            SessionWasActive = sessionWasActive;
            DismissRequested = dismissRequested;
            DismissSucceeded = dismissSucceeded;
            UnownedSessionPreserved = unownedSessionPreserved;
        }

        internal bool SessionWasRegistered { get; }
        internal bool SessionWasActive { get; }
        internal bool DismissRequested { get; }
        internal bool DismissSucceeded { get; }
        internal bool UnownedSessionPreserved { get; }
    }
}
