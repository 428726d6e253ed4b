/*
 * Keeps the latest Smart JOIN completion trace behind a lock and renders it as key=value text.
 * RecordCandidates replaces the whole snapshot with one that sets only the candidate fields.
 * RecordSelection then fills in the selection fields and clears EditApplied, and RecordEditApplied
 * sets that flag afterwards. Snapshot returns a copy taken under the lock, and Format turns such a
 * copy into lines with invariant-culture numbers and lowercase booleans.
 */
using System;
using System.Globalization;
using System.Text;
using SytaFen.Core.Completion;

namespace SytaFen.SsmsExtension
{
    internal sealed class SmartJoinTrace
    {
        /// <summary>
        /// Every read and write of current goes through this lock, so one caller never sees
        /// another's half-finished update.
        /// </summary>
        private readonly object gate = new object();
        private SmartJoinTraceSnapshot current = new SmartJoinTraceSnapshot();

        internal void RecordCandidates(
            bool contextDetected,
            string cacheState,
            SmartJoinCompletionDiagnostics diagnostics)
        {
            lock (gate)
            {
                // The diagnostics value wins over the contextDetected argument when diagnostics is
                // present. When diagnostics is null, each count becomes 0, and negative counts are
                // clamped to 0.
                current = new SmartJoinTraceSnapshot
                {
                    JoinContextDetected = diagnostics?.ContextDetected ?? contextDetected,
                    VisibleSourceCount = Math.Max(0, diagnostics?.VisibleSourceCount ?? 0),
                    RelationshipCacheState = SafeLabel(cacheState),
                    RelationshipMatchCount = Math.Max(0, diagnostics?.RelationshipMatchCount ?? 0),
                    CandidateCount = Math.Max(0, diagnostics?.CandidateCount ?? 0)
                };
            }
        }

        internal void RecordSelection(SmartJoinSuggestion suggestion)
        {
            // A null suggestion leaves the trace exactly as it was.
            if (suggestion is null) return;
            lock (gate)
            {
                // The snapshot is changed in place rather than replaced, so the candidate fields
                // recorded earlier survive alongside the selection.
                current.CompositeKeyColumnCount = Math.Max(0, suggestion.CompositeKeyColumnCount);
                current.AliasGenerated = !string.IsNullOrWhiteSpace(suggestion.GeneratedAlias);
                current.SelectedRelationshipId = Math.Max(0, suggestion.RelationshipId);
                // This stays false until RecordEditApplied reports the outcome for this selection.
                current.EditApplied = false;
            }
        }

        internal void RecordEditApplied(bool applied)
        {
            lock (gate) current.EditApplied = applied;
        }

        internal SmartJoinTraceSnapshot Snapshot()
        {
            lock (gate)
            {
                // A field-by-field copy is returned, so later Record calls cannot change what the
                // caller holds.
                return new SmartJoinTraceSnapshot
                {
                    JoinContextDetected = current.JoinContextDetected,
                    VisibleSourceCount = current.VisibleSourceCount,
                    RelationshipCacheState = current.RelationshipCacheState,
                    RelationshipMatchCount = current.RelationshipMatchCount,
                    CompositeKeyColumnCount = current.CompositeKeyColumnCount,
                    AliasGenerated = current.AliasGenerated,
                    CandidateCount = current.CandidateCount,
                    SelectedRelationshipId = current.SelectedRelationshipId,
                    EditApplied = current.EditApplied
                };
            }
        }

        internal static string Format(SmartJoinTraceSnapshot snapshot)
        {
            if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Latest Smart JOIN:");
            builder.AppendLine("join-context-detected=" + Lower(snapshot.JoinContextDetected));
            builder.AppendLine("visible-source-count=" + snapshot.VisibleSourceCount.ToString(CultureInfo.InvariantCulture));
            // The label is cleaned again because the snapshot passed in need not have come from
            // RecordCandidates.
            builder.AppendLine("relationship-cache-state=" + SafeLabel(snapshot.RelationshipCacheState));
            builder.AppendLine("relationship-match-count=" + snapshot.RelationshipMatchCount.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine("composite-key-column-count=" + snapshot.CompositeKeyColumnCount.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine("alias-generated=" + Lower(snapshot.AliasGenerated));
            builder.AppendLine("candidate-count=" + snapshot.CandidateCount.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine("selected-relationship=" + snapshot.SelectedRelationshipId.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine("edit-applied=" + Lower(snapshot.EditApplied));
            return builder.ToString();
        }

        private static string Lower(bool value) => value ? "true" : "false";

        /// <summary>
        /// Keeps only letters, digits, '-' and '_', up to 48 characters. For example, "warm cache!"
        /// becomes "warmcache", while "!!!" and whitespace-only input both become "not-observed".
        /// </summary>
        private static string SafeLabel(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "not-observed";
            StringBuilder safe = new StringBuilder(Math.Min(48, value.Length));
            foreach (char ch in value)
            {
                // The check runs before appending, so the result never exceeds 48 characters even
                // for very long input.
                if (safe.Length == 48) break;
                if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_') safe.Append(ch);
            }
            return safe.Length == 0 ? "not-observed" : safe.ToString();
        }
    }
}
