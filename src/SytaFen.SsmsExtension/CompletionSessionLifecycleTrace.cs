/*
 * Keeps the latest completion-session lifecycle state for diagnostics as one mutable record
 * guarded by a lock. The Record methods update that record as a logical session is published,
 * refreshed, emptied, removed and committed. RecordPublished and RecordEmpty start a fresh record,
 * while the refresh, removal, commit-resolution and commit-validation calls merge into the current
 * one, so commit fields describe the most recently started record. Snapshot copies the record into
 * an immutable CompletionSessionLifecycleTraceSnapshot under the same lock. Format renders such a
 * snapshot as one line of key=value pairs, with unset values shown as not-observed.
 */
namespace SytaFen.SsmsExtension;

using System;
using System.Globalization;
using SytaFen.Core.Completion;

internal sealed class CompletionSessionLifecycleTrace
{
    /// <summary>
    /// Every read and write of latest happens inside this lock, so Snapshot never copies a record
    /// halfway through an update.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Starts in the not-observed state, so a Snapshot taken before any Record call reports
    /// not-observed ids and flags with remove reason none.
    /// </summary>
    private MutableSnapshot latest = MutableSnapshot.NotObserved();

    /// <summary>
    /// Replaces the whole record instead of merging, so commit results from an earlier session do
    /// not carry over; a null state is ignored and leaves the previous record untouched.
    /// </summary>
    internal void RecordPublished(HostSessionState state, bool replaced)
    {
        if (state is null)
        {
            return;
        }

        lock (this.gate)
        {
            this.latest = MutableSnapshot.NotObserved();
            this.latest.NativeSessionId = state.NativeSessionId;
            this.latest.SytaFenGeneration = state.Generation;
            // Both generation fields take state.Generation here; they only diverge when
            // RecordCommitResolution gets a binding without a state.
            this.latest.RegistryGeneration = state.Generation;
            this.latest.LogicalSessionPublished = true;
            this.latest.LogicalSessionReplaced = replaced;
            this.latest.RemoveReason = "none";
        }
    }

    /// <summary>
    /// Merges into the current record without resetting it, so earlier commit fields and
    /// LogicalSessionReplaced survive a refresh; it marks the session published again and sets the
    /// remove reason back to none. A null state is ignored.
    /// </summary>
    internal void RecordRefreshStarted(HostSessionState state, string reason)
    {
        if (state is null)
        {
            return;
        }

        _ = reason;
        lock (this.gate)
        {
            this.latest.NativeSessionId = state.NativeSessionId;
            this.latest.SytaFenGeneration = state.Generation;
            this.latest.RegistryGeneration = state.Generation;
            this.latest.LogicalSessionPublished = true;
            this.latest.RemoveReason = "none";
        }
    }

    /// <summary>
    /// Resets the record with published false and replaced true; the reason goes through Normalize,
    /// so null or whitespace is stored as none.
    /// </summary>
    internal void RecordEmpty(long nativeSessionId, long generation, string reason)
    {
        lock (this.gate)
        {
            this.latest = MutableSnapshot.NotObserved();
            this.latest.NativeSessionId = nativeSessionId;
            this.latest.SytaFenGeneration = generation;
            this.latest.RegistryGeneration = generation;
            this.latest.LogicalSessionPublished = false;
            this.latest.LogicalSessionReplaced = true;
            this.latest.RemoveReason = Normalize(reason);
        }
    }

    /// <summary>
    /// Merges instead of resetting and accepts a null state; in that case ids and generations keep
    /// whatever an earlier call stored, and only the published flag and remove reason change.
    /// </summary>
    internal void RecordRemoved(HostSessionState state, string reason)
    {
        lock (this.gate)
        {
            if (state is not null)
            {
                this.latest.NativeSessionId = state.NativeSessionId;
                this.latest.SytaFenGeneration = state.Generation;
                this.latest.RegistryGeneration = state.Generation;
            }

            this.latest.LogicalSessionPublished = false;
            this.latest.RemoveReason = Normalize(reason);
        }
    }

    /// <summary>
    /// Merges commit lookup results into the current record. When both state and binding are
    /// present, the binding's NativeSessionId wins because it is written second, and
    /// RegistryGeneration comes only from the state. For example, state generation 5 with binding
    /// generation 4 gives sytafen 5, registry 5, item 4 and commit 4. Binding 4 with no state gives
    /// sytafen 4 and leaves registry unchanged.
    /// </summary>
    internal void RecordCommitResolution(CompletionCommitResolution resolution)
    {
        if (resolution is null)
        {
            return;
        }

        lock (this.gate)
        {
            var state = resolution.State;
            var binding = resolution.Binding;
            if (state is not null)
            {
                this.latest.NativeSessionId = state.NativeSessionId;
                this.latest.SytaFenGeneration = state.Generation;
                this.latest.RegistryGeneration = state.Generation;
            }

            if (binding is not null)
            {
                this.latest.NativeSessionId = binding.NativeSessionId;
                this.latest.ItemGeneration = binding.Generation;
                if (state is null)
                {
                    this.latest.SytaFenGeneration = binding.Generation;
                }

                this.latest.CommitGeneration = binding.Generation;
                this.latest.CommitItemKind = binding.Identity.ItemKind;
                this.latest.CommitIntent = Describe(binding.Identity.Intent);
            }

            // These flags are written even when both state and binding are null, and
            // GenerationMatch and CommitGenerationMatch receive the same value, since this method
            // is the only writer of GenerationMatch.
            this.latest.CommitSessionFound = resolution.SessionFound;
            this.latest.CommitNativeSessionMatch = resolution.NativeSessionMatch;
            this.latest.CommitGenerationMatch = resolution.GenerationMatch;
            this.latest.GenerationMatch = resolution.GenerationMatch;
        }
    }

    /// <summary>
    /// Touches only the snapshot and connection flags without resetting, so they sit beside the
    /// current commit resolution until a later RecordPublished or RecordEmpty clears them.
    /// </summary>
    internal void RecordCommitValidation(bool snapshotMatch, bool connectionMatch)
    {
        lock (this.gate)
        {
            this.latest.CommitSnapshotMatch = snapshotMatch;
            this.latest.CommitConnectionMatch = connectionMatch;
        }
    }

    /// <summary>
    /// Copying inside the lock makes the returned object independent of any later Record call.
    /// </summary>
    internal CompletionSessionLifecycleTraceSnapshot Snapshot()
    {
        lock (this.gate)
        {
            return this.latest.ToImmutable();
        }
    }

    /// <summary>
    /// Throws ArgumentNullException for a null snapshot. Unset numbers and flags print as
    /// not-observed, set flags print as yes or no, and the string fields are appended as stored.
    /// AppendLine ends the single line with Environment.NewLine.
    /// </summary>
    internal static string Format(CompletionSessionLifecycleTraceSnapshot snapshot)
    {
        if (snapshot is null)
        {
            throw new ArgumentNullException(nameof(snapshot));
        }

        var builder = new System.Text.StringBuilder();
        builder.Append("Latest completion lifecycle: native-session-id=")
            .Append(FormatValue(snapshot.NativeSessionId))
            .Append(", sytafen-generation=")
            .Append(FormatValue(snapshot.SytaFenGeneration))
            .Append(", registry-generation=")
            .Append(FormatValue(snapshot.RegistryGeneration))
            .Append(", item-generation=")
            .Append(FormatValue(snapshot.ItemGeneration))
            .Append(", commit-generation=")
            .Append(FormatValue(snapshot.CommitGeneration))
            .Append(", generation-match=")
            .Append(FormatValue(snapshot.GenerationMatch))
            .Append(", logical-session-published=")
            .Append(FormatValue(snapshot.LogicalSessionPublished))
            .Append(", logical-session-replaced=")
            .Append(FormatValue(snapshot.LogicalSessionReplaced))
            .Append(", logical-session-remove-reason=")
            .Append(snapshot.LogicalSessionRemoveReason)
            .Append(", commit-item-kind=")
            .Append(snapshot.CommitItemKind)
            .Append(", commit-intent=")
            .Append(snapshot.CommitIntent)
            .Append(", commit-session-found=")
            .Append(FormatValue(snapshot.CommitSessionFound))
            .Append(", commit-native-session-match=")
            .Append(FormatValue(snapshot.CommitNativeSessionMatch))
            .Append(", commit-generation-match=")
            .Append(FormatValue(snapshot.CommitGenerationMatch))
            .Append(", commit-snapshot-match=")
            .Append(FormatValue(snapshot.CommitSnapshotMatch))
            .Append(", commit-connection-match=")
            .Append(FormatValue(snapshot.CommitConnectionMatch))
            .AppendLine();
        return builder.ToString();
    }

    /// <summary>
    /// Inserts a hyphen before each upper-case letter after the first character and lower-cases
    /// everything, so a name like AbcDef becomes abc-def; each capital in a run gets its own
    /// hyphen, so ABc becomes a-bc. The extra 4 in the capacity is only an initial size hint.
    /// </summary>
    private static string Describe(CompletionCommitIntent intent)
    {
        var value = intent.ToString();
        var builder = new System.Text.StringBuilder(value.Length + 4);
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (index > 0 && char.IsUpper(character))
            {
                builder.Append('-');
            }

            builder.Append(char.ToLowerInvariant(character));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Null, empty and whitespace-only reasons become none, the same text a fresh record starts
    /// with, so an empty reason prints as none.
    /// </summary>
    private static string Normalize(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "none" : value;
    }

    /// <summary>
    /// Invariant culture keeps the number text free of locale-specific formatting, so the same id
    /// prints identically on every machine.
    /// </summary>
    private static string FormatValue(long? value)
    {
        return value.HasValue
            ? value.Value.ToString(CultureInfo.InvariantCulture)
            : "not-observed";
    }

    private static string FormatValue(bool? value)
    {
        return value.HasValue ? (value.Value ? "yes" : "no") : "not-observed";
    }

    /// <summary>
    /// Plain fields with no locking of their own; only code inside the gate lock reads or writes
    /// them.
    /// </summary>
    private sealed class MutableSnapshot
    {
        internal long? NativeSessionId;
        internal long? SytaFenGeneration;
        internal long? RegistryGeneration;
        internal long? ItemGeneration;
        internal long? CommitGeneration;
        internal bool? GenerationMatch;
        internal bool? LogicalSessionPublished;
        internal bool? LogicalSessionReplaced;
        internal string RemoveReason;
        internal string CommitItemKind;
        internal string CommitIntent;
        internal bool? CommitSessionFound;
        internal bool? CommitNativeSessionMatch;
        internal bool? CommitGenerationMatch;
        internal bool? CommitSnapshotMatch;
        internal bool? CommitConnectionMatch;

        /// <summary>
        /// All nullable fields start as null, and the three strings start with text, with the
        /// remove reason set to none rather than not-observed.
        /// </summary>
        internal static MutableSnapshot NotObserved()
        {
            return new MutableSnapshot
            {
                RemoveReason = "none",
                CommitItemKind = "not-observed",
                CommitIntent = "not-observed",
            };
        }

        /// <summary>
        /// Copies each field into the immutable snapshot; values and immutable strings mean later
        /// changes to this record do not reach snapshots already taken.
        /// </summary>
        internal CompletionSessionLifecycleTraceSnapshot ToImmutable()
        {
            return new CompletionSessionLifecycleTraceSnapshot(
                this.NativeSessionId,
                this.SytaFenGeneration,
                this.RegistryGeneration,
                this.ItemGeneration,
                this.CommitGeneration,
                this.GenerationMatch,
                this.LogicalSessionPublished,
                this.LogicalSessionReplaced,
                this.RemoveReason,
                this.CommitItemKind,
                this.CommitIntent,
                this.CommitSessionFound,
                this.CommitNativeSessionMatch,
                this.CommitGenerationMatch,
                this.CommitSnapshotMatch,
                this.CommitConnectionMatch);
        }
    }
}

/// <summary>
/// Read-only copy of the lifecycle record, built by MutableSnapshot.ToImmutable and read by Format;
/// the record's RemoveReason appears here as LogicalSessionRemoveReason.
/// </summary>
internal sealed class CompletionSessionLifecycleTraceSnapshot
{
    internal CompletionSessionLifecycleTraceSnapshot(
        long? nativeSessionId,
        long? sytaFenGeneration,
        long? registryGeneration,
        long? itemGeneration,
        long? commitGeneration,
        bool? generationMatch,
        bool? logicalSessionPublished,
        bool? logicalSessionReplaced,
        string logicalSessionRemoveReason,
        string commitItemKind,
        string commitIntent,
        bool? commitSessionFound,
        bool? commitNativeSessionMatch,
        bool? commitGenerationMatch,
        bool? commitSnapshotMatch,
        bool? commitConnectionMatch)
    {
        this.NativeSessionId = nativeSessionId;
        this.SytaFenGeneration = sytaFenGeneration;
        this.RegistryGeneration = registryGeneration;
        this.ItemGeneration = itemGeneration;
        this.CommitGeneration = commitGeneration;
        this.GenerationMatch = generationMatch;
        this.LogicalSessionPublished = logicalSessionPublished;
        this.LogicalSessionReplaced = logicalSessionReplaced;
        this.LogicalSessionRemoveReason = logicalSessionRemoveReason;
        this.CommitItemKind = commitItemKind;
        this.CommitIntent = commitIntent;
        this.CommitSessionFound = commitSessionFound;
        this.CommitNativeSessionMatch = commitNativeSessionMatch;
        this.CommitGenerationMatch = commitGenerationMatch;
        this.CommitSnapshotMatch = commitSnapshotMatch;
        this.CommitConnectionMatch = commitConnectionMatch;
    }

    internal long? NativeSessionId { get; }

    internal long? SytaFenGeneration { get; }

    internal long? RegistryGeneration { get; }

    internal long? ItemGeneration { get; }

    internal long? CommitGeneration { get; }

    internal bool? GenerationMatch { get; }

    internal bool? LogicalSessionPublished { get; }

    internal bool? LogicalSessionReplaced { get; }

    internal string LogicalSessionRemoveReason { get; }

    internal string CommitItemKind { get; }

    internal string CommitIntent { get; }

    internal bool? CommitSessionFound { get; }

    internal bool? CommitNativeSessionMatch { get; }

    internal bool? CommitGenerationMatch { get; }

    internal bool? CommitSnapshotMatch { get; }

    internal bool? CommitConnectionMatch { get; }
}
