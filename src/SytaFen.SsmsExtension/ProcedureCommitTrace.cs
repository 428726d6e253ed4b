/*
 * Collects what happened during the most recent completion commit as counts and flags, then
 * exposes it as an immutable snapshot and a single diagnostics line. A commit starts with
 * BeginProcedure or BeginNonProcedure, which replace the stored record. The Record methods then
 * fill in later stages in place. Snapshot copies the record under the same lock the writers use.
 * Format renders nullable values as "not-observed", yes/no or invariant numbers.
 */
using System;
using System.Globalization;
using System.Text;

namespace SytaFen.SsmsExtension
{
    /// <summary>
    /// Immutable evidence from the most recent completion commit. Fields are
    /// nullable only for values not yet observed in the commit lifecycle;
    /// callers report them as "not-observed" rather than inventing success.
    /// </summary>
    internal sealed class ProcedureCommitTraceSnapshot
    {
        /// <summary>
        /// Stores values exactly as given. Normalisation happens earlier, in
        /// ProcedureCommitPreparation and the trace's MutableSnapshot.
        /// </summary>
        internal ProcedureCommitTraceSnapshot(
            bool? procedureItem,
            bool? signatureFound,
            int? parameterCount,
            bool? scaffoldGenerated,
            bool? editPlanCreated,
            bool? editPlanApplied,
            int? placeholderCount,
            bool? placeholderSessionStarted,
            string commitResult,
            string rejectionReason)
        {
            ProcedureItem = procedureItem;
            SignatureFound = signatureFound;
            ParameterCount = parameterCount;
            ScaffoldGenerated = scaffoldGenerated;
            EditPlanCreated = editPlanCreated;
            EditPlanApplied = editPlanApplied;
            PlaceholderCount = placeholderCount;
            PlaceholderSessionStarted = placeholderSessionStarted;
            CommitResult = commitResult;
            RejectionReason = rejectionReason;
        }

        internal bool? ProcedureItem { get; }
        internal bool? SignatureFound { get; }
        internal int? ParameterCount { get; }
        internal bool? ScaffoldGenerated { get; }
        internal bool? EditPlanCreated { get; }
        internal bool? EditPlanApplied { get; }
        internal int? PlaceholderCount { get; }
        internal bool? PlaceholderSessionStarted { get; }
        internal string CommitResult { get; }
        internal string RejectionReason { get; }
    }

    /// <summary>
    /// Safe placeholder-preparation counts captured before text mutation.
    /// Parameter names deliberately do not cross this boundary.
    /// </summary>
    internal sealed class ProcedureCommitPreparation
    {
        internal ProcedureCommitPreparation(
            bool signatureFound,
            int? parameterCount,
            bool scaffoldGenerated,
            int placeholderCount,
            string rejectionReason)
        {
            SignatureFound = signatureFound;
            ParameterCount = parameterCount;
            ScaffoldGenerated = scaffoldGenerated;
            // Negative counts clamp to zero, so -3 becomes 0.
            PlaceholderCount = Math.Max(0, placeholderCount);
            // Blank or whitespace reasons become "none", keeping the formatted line free of empty
            // values.
            RejectionReason = string.IsNullOrWhiteSpace(rejectionReason)
                ? "none" : rejectionReason;
        }

        internal bool SignatureFound { get; }
        internal int? ParameterCount { get; }
        internal bool ScaffoldGenerated { get; }
        internal int PlaceholderCount { get; }
        internal string RejectionReason { get; }
    }

    /// <summary>
    /// Latest completion-commit evidence for the diagnostics log. The trace
    /// never keeps editor text; callers record result metadata, never
    /// parameter names. One value reflects the most recent insertion.
    /// </summary>
    internal sealed class ProcedureCommitTrace
    {
        /// <summary>
        /// Serialises every read and write of latest. Writers replace or mutate it, and Snapshot
        /// copies it.
        /// </summary>
        private readonly object gate = new object();
        private MutableSnapshot latest = MutableSnapshot.NotObserved();

        /// <summary>
        /// Drops everything from the previous commit. Only ProcedureItem is set to false; every
        /// other field reads "not-observed".
        /// </summary>
        internal void BeginNonProcedure()
        {
            lock (gate)
            {
                latest = MutableSnapshot.NotObserved();
                latest.ProcedureItem = false;
            }
        }

        internal void BeginProcedure(ProcedureCommitPreparation preparation)
        {
            // Throws before taking the lock, so a null argument leaves the previous record intact.
            if (preparation == null)
            {
                throw new ArgumentNullException("preparation");
            }

            lock (gate)
            {
                latest = MutableSnapshot.NotObserved();
                latest.ProcedureItem = true;
                latest.SignatureFound = preparation.SignatureFound;
                latest.ParameterCount = preparation.ParameterCount;
                latest.ScaffoldGenerated = preparation.ScaffoldGenerated;
                latest.PlaceholderCount = preparation.PlaceholderCount;
                latest.RejectionReason = preparation.RejectionReason;
            }
        }

        /// <summary>
        /// Like the other Record methods, this mutates whatever record is current. Without a
        /// preceding Begin call, it writes into the initial record whose ProcedureItem is still
        /// null.
        /// </summary>
        internal void RecordEditPlan(bool created, string rejectionReason = null)
        {
            Update(value =>
            {
                value.EditPlanCreated = created;
                value.RecordRejection(rejectionReason);
            });
        }

        internal void RecordEditApplied(bool applied, string rejectionReason = null)
        {
            Update(value =>
            {
                value.EditPlanApplied = applied;
                value.RecordRejection(rejectionReason);
            });
        }

        internal void RecordPlaceholderSession(bool started)
        {
            Update(value => value.PlaceholderSessionStarted = started);
        }

        internal void RecordResult(string result, string rejectionReason = null)
        {
            Update(value =>
            {
                // Blank results become "unknown", so an empty result never reads as
                // "not-observed".
                value.CommitResult = string.IsNullOrWhiteSpace(result) ? "unknown" : result;
                value.RecordRejection(rejectionReason);
            });
        }

        /// <summary>
        /// The copy is taken under the lock, so a reader never sees an update half applied.
        /// </summary>
        internal ProcedureCommitTraceSnapshot Snapshot()
        {
            lock (gate)
            {
                return latest.ToImmutable();
            }
        }

        /// <summary>
        /// Builds one line ending with the platform newline. The two string fields are appended as
        /// they are.
        /// </summary>
        internal static string Format(ProcedureCommitTraceSnapshot snapshot)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException("snapshot");
            }

            var builder = new StringBuilder();
            builder.Append("Latest procedure commit: ")
                .Append("procedure-item=")
                .Append(FormatValue(snapshot.ProcedureItem))
                .Append(", signature-found=")
                .Append(FormatValue(snapshot.SignatureFound))
                .Append(", parameter-count=")
                .Append(FormatValue(snapshot.ParameterCount))
                .Append(", scaffold-generated=")
                .Append(FormatValue(snapshot.ScaffoldGenerated))
                .Append(", edit-plan-created=")
                .Append(FormatValue(snapshot.EditPlanCreated))
                .Append(", edit-plan-applied=")
                .Append(FormatValue(snapshot.EditPlanApplied))
                .Append(", placeholder-count=")
                .Append(FormatValue(snapshot.PlaceholderCount))
                .Append(", placeholder-session-started=")
                .Append(FormatValue(snapshot.PlaceholderSessionStarted))
                .Append(", commit-result=")
                .Append(snapshot.CommitResult)
                .Append(", rejection-reason=")
                .Append(snapshot.RejectionReason)
                .AppendLine();
            return builder.ToString();
        }

        private void Update(Action<MutableSnapshot> update)
        {
            // A null action is ignored instead of throwing.
            if (update == null) return;
            lock (gate)
            {
                update(latest);
            }
        }

        private static string FormatValue(bool? value)
        {
            return value == null ? "not-observed" : value.Value ? "yes" : "no";
        }

        private static string FormatValue(int? value)
        {
            // Invariant culture keeps counts free of locale-specific digits or separators.
            return value == null ? "not-observed"
                : value.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Private and touched only under gate, so it can be mutable while callers only ever see
        /// immutable copies.
        /// </summary>
        private sealed class MutableSnapshot
        {
            internal bool? ProcedureItem;
            internal bool? SignatureFound;
            internal int? ParameterCount;
            internal bool? ScaffoldGenerated;
            internal bool? EditPlanCreated;
            internal bool? EditPlanApplied;
            internal int? PlaceholderCount;
            internal bool? PlaceholderSessionStarted;
            internal string CommitResult;
            internal string RejectionReason;

            /// <summary>
            /// Starting state for each commit. Nullable fields stay null, the result is
            /// "not-observed" and the reason is "none".
            /// </summary>
            internal static MutableSnapshot NotObserved()
            {
                return new MutableSnapshot
                {
                    CommitResult = "not-observed",
                    RejectionReason = "none"
                };
            }

            /// <summary>
            /// A blank or "none" reason never erases an earlier one. A real reason from a later
            /// stage replaces it. For example, RecordEditPlan(true, "x") followed by
            /// RecordResult("committed") keeps "x".
            /// </summary>
            internal void RecordRejection(string reason)
            {
                if (!string.IsNullOrWhiteSpace(reason) && reason != "none")
                {
                    RejectionReason = reason;
                }
            }

            internal ProcedureCommitTraceSnapshot ToImmutable()
            {
                return new ProcedureCommitTraceSnapshot(
                    ProcedureItem,
                    SignatureFound,
                    ParameterCount,
                    ScaffoldGenerated,
                    EditPlanCreated,
                    EditPlanApplied,
                    PlaceholderCount,
                    PlaceholderSessionStarted,
                    CommitResult,
                    RejectionReason);
            }
        }
    }

    /// <summary>
    /// Evidence for the smart JOIN proposal. The relationship cache state
    /// reads "not-observed" until it is reported.
    /// </summary>
    internal sealed class SmartJoinTraceSnapshot
    {
        /// <summary>
        /// Unlike the procedure snapshot, only this property has a "not-observed" default. Counts
        /// and flags default to zero or false, which cannot be told apart from a reported zero.
        /// </summary>
        internal string RelationshipCacheState { get; set; } = "not-observed";
        internal bool JoinContextDetected { get; set; }
        internal int VisibleSourceCount { get; set; }
        internal int RelationshipMatchCount { get; set; }
        internal int CompositeKeyColumnCount { get; set; }
        internal bool AliasGenerated { get; set; }
        internal int CandidateCount { get; set; }
        internal int SelectedRelationshipId { get; set; }
        internal bool EditApplied { get; set; }
    }
}
