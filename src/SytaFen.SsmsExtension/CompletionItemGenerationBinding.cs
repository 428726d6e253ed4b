/*
 * Immutable records that tie a completion item to the native session and generation it came from,
 * and that hold the outcome of resolving a commit against them. The constructors replace blank
 * kinds with "standard" and blank rejection reasons with "none". IsResolved accepts only a fully
 * matched outcome.
 */
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using System;
using SytaFen.Core.Completion;

namespace SytaFen.SsmsExtension
{
    internal sealed class CompletionItemCommitIdentity
    {
        internal CompletionItemCommitIdentity(
            CompletionItem item, string itemKind, CompletionCommitIntent intent)
        {
            Item = item ?? throw new ArgumentNullException("item");
            // A null, empty or whitespace kind becomes "standard".
            ItemKind = string.IsNullOrWhiteSpace(itemKind) ? "standard" : itemKind;
            Intent = intent;
        }

        internal CompletionItem Item { get; }
        internal string ItemKind { get; }
        internal CompletionCommitIntent Intent { get; }
    }

    internal sealed class CompletionItemGenerationBinding
    {
        internal CompletionItemGenerationBinding(
            CompletionItemCommitIdentity identity, long nativeSessionId, long generation)
        {
            Identity = identity ?? throw new ArgumentNullException("identity");
            NativeSessionId = nativeSessionId;
            Generation = generation;
        }

        internal CompletionItemCommitIdentity Identity { get; }
        internal long NativeSessionId { get; }
        internal long Generation { get; }
    }

    internal sealed class CompletionCommitResolution
    {
        internal CompletionCommitResolution(
            HostSessionState state,
            CompletionItemGenerationBinding binding,
            bool sessionFound,
            bool? nativeSessionMatch,
            bool? generationMatch,
            string rejectionReason)
        {
            State = state;
            Binding = binding;
            SessionFound = sessionFound;
            NativeSessionMatch = nativeSessionMatch;
            GenerationMatch = generationMatch;
            // Blank reasons normalize to "none", which is the one value IsResolved accepts.
            RejectionReason = string.IsNullOrWhiteSpace(rejectionReason) ? "none" : rejectionReason;
        }

        internal HostSessionState State { get; }
        internal CompletionItemGenerationBinding Binding { get; }
        internal bool SessionFound { get; }
        internal bool? NativeSessionMatch { get; }
        internal bool? GenerationMatch { get; }
        internal string RejectionReason { get; }
        /// <summary>
        /// Requires state and binding, both matches explicitly true and the reason "none".
        /// SessionFound is not consulted, and any other reason rejects even when both matches are
        /// true.
        /// </summary>
        internal bool IsResolved =>
            State != null
            && Binding != null
            && NativeSessionMatch == true
            && GenerationMatch == true
            && RejectionReason == "none";
    }
}
