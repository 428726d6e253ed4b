/*
 * Models completion edits as a replacement span plus inserted text with optional placeholder
 * ranges, and captures the document facts a planned edit depends on in CompletionEditPlan.
 * CompletionEditPlanApplicator revalidates that plan against a live target before and inside one
 * undo transaction, then replaces the text. Validation takes a full-text path or a
 * snapshot-identity path, depending on which plan constructor was used. Supporting code ranks a
 * candidate against a typed query, holds validated options, checks session input invariants,
 * decides when a keystroke commits or dismisses, and waits out the configured trigger delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.Procedures;

namespace SytaFen.Core.Completion
{
    /// <summary>
    /// Describes a complete completion replacement, including optional placeholder ranges
    /// relative to <see cref="InsertText"/>.
    /// </summary>
    public sealed class CompletionEdit
    {
        /// <summary>
        /// Same as the full constructor with an empty placeholder list.
        /// </summary>
        public CompletionEdit(int start, int length, string insertText)
            : this(start, length, insertText, Array.Empty<CompletionPlaceholder>())
        {
        }

        /// <summary>
        /// Only the placeholders are checked against InsertText here; Start and Length stay
        /// unchecked until Apply or plan validation compares them with real text.
        /// </summary>
        public CompletionEdit(
            int start,
            int length,
            string insertText,
            IEnumerable<CompletionPlaceholder> placeholders)
        {
            Start = start;
            Length = length;
            InsertText = insertText
                ?? throw new ArgumentNullException(nameof(insertText));
            if (placeholders == null)
                throw new ArgumentNullException(nameof(placeholders));

            // Materializing once enumerates a lazy sequence a single time, so the null check, the
            // sort and the stored list all see the same items.
            CompletionPlaceholder[] values = placeholders.ToArray();
            if (values.Any(value => value == null))
                throw new ArgumentException("Placeholders cannot contain null entries.", nameof(placeholders));

            // OrderBy is a stable sort, so placeholders with equal starts keep their input order,
            // and the overlap check below runs in position order.
            CompletionPlaceholder[] ordered = values
                .OrderBy(value => value.Start)
                .ToArray();

            // nextStart is the first offset the next placeholder may use. It starts at 0, so
            // ranges are only required to be disjoint and not to touch each other.
            int nextStart = 0;
            foreach (CompletionPlaceholder placeholder in ordered)
            {
                // Comparing Start against Length minus placeholder length avoids adding Start and
                // Length, which could overflow. For InsertText "foo(bar)" (8 chars), placeholder
                // (4,3) passes because 4 <= 5, and the next one must start at 7 or later.
                // Zero-length placeholders may share a start.
                if (placeholder.Start < nextStart ||
                    placeholder.Start > insertText.Length - placeholder.Length)
                {
                    throw new ArgumentException(
                        "Placeholders must be non-overlapping ranges inside the inserted text.",
                        nameof(placeholders));
                }

                // Ends are exclusive, so (4,3) sets nextStart to 7.
                nextStart = placeholder.Start + placeholder.Length;
            }

            // The read-only wrapper covers the sorted array, which only this object holds, so
            // callers can read the placeholders but not reorder or replace them.
            Placeholders = Array.AsReadOnly(ordered);
        }

        /// <summary>Zero-based insertion point in the target text.</summary>
        public int Start { get; }

        /// <summary>Number of target characters replaced by this edit.</summary>
        public int Length { get; }

        /// <summary>Text inserted at <see cref="Start"/>.</summary>
        public string InsertText { get; }

        /// <summary>Optional placeholder ranges relative to the inserted text.</summary>
        public IReadOnlyList<CompletionPlaceholder> Placeholders { get; }

        /// <summary>
        /// Applies the edit to immutable text.
        /// </summary>
        public string Apply(string text)
        {
            // Apply leaves the edit unchanged and returns a new string.
            if (text == null)
                throw new ArgumentNullException(nameof(text));
            // Same overflow-free bounds test as for placeholders. An edit that fits the planned
            // text can still fall outside a shorter text passed here, and that raises
            // InvalidOperationException.
            if (Start < 0 || Length < 0 || Start > text.Length - Length)
                throw new InvalidOperationException("The completion edit is outside the supplied text.");

            // Removing first and inserting at the same Start replaces the span. For "SELEC x", the
            // edit (0,5,"SELECT") gives "SELECT x". With Length 0 it is a pure insertion.
            return text
                .Remove(Start, Length)
                .Insert(Start, InsertText);
        }

    }

    /// <summary>Placeholder range relative to the inserted completion text.</summary>
    public sealed class CompletionPlaceholder
    {
        /// <summary>
        /// Only lower bounds are enforced here; whether the range fits inside inserted text is
        /// checked by CompletionEdit.
        /// </summary>
        public CompletionPlaceholder(int start, int length)
        {
            if (start < 0)
                throw new ArgumentOutOfRangeException(nameof(start));
            if (length < 0)
                throw new ArgumentOutOfRangeException(nameof(length));

            Start = start;
            Length = length;
        }

        public int Start { get; }
        public int Length { get; }
    }

    /// <summary>Immutable document facts and validated edit used to build an operation.</summary>
    public sealed class CompletionEditPlan
    {
        /// <summary>
        /// Text-based plan that keeps the whole document text so Validate can compare content
        /// later. SnapshotIdentity stays null, which makes the applicator use the text path for
        /// this plan.
        /// </summary>
        public CompletionEditPlan(
            object bufferIdentity,
            int documentVersion,
            string documentText,
            int caretPosition,
            int applicableStart,
            int applicableLength,
            string applicableText,
            CompletionEdit edit)
        {
            BufferIdentity = bufferIdentity
                ?? throw new ArgumentNullException(nameof(bufferIdentity));
            DocumentText = documentText
                ?? throw new ArgumentNullException(nameof(documentText));
            ApplicableText = applicableText
                ?? throw new ArgumentNullException(nameof(applicableText));
            Edit = edit
                ?? throw new ArgumentNullException(nameof(edit));
            if (documentVersion < 0)
                throw new ArgumentOutOfRangeException(nameof(documentVersion));
            // The caret may equal the text length, meaning it sits at the end of the document.
            if (caretPosition < 0 || caretPosition > documentText.Length)
                throw new ArgumentOutOfRangeException(nameof(caretPosition));
            // Applicable span bounds are checked without overflow. ApplicableText is stored as
            // given and is compared against the document only later, in Validate.
            if (applicableStart < 0 ||
                applicableLength < 0 ||
                applicableStart > documentText.Length - applicableLength)
            {
                throw new ArgumentOutOfRangeException(nameof(applicableStart));
            }

            DocumentVersion = documentVersion;
            CaretPosition = caretPosition;
            ApplicableStart = applicableStart;
            ApplicableLength = applicableLength;
            // DocumentLength is derived from the captured text, so both constructors fill it.
            DocumentLength = documentText.Length;
        }

        /// <summary>Snapshot-aware planner constructor; keeps the existing text plan available.</summary>
        public CompletionEditPlan(
            object bufferIdentity,
            object snapshotIdentity,
            int documentVersion,
            int documentLength,
            int caretPosition,
            int applicableStart,
            int applicableLength,
            string applicableText,
            CompletionEdit edit)
        {
            // Snapshot plan. DocumentText stays null, and only the length is kept. A non-null
            // SnapshotIdentity makes the applicator send validation through ValidateSnapshot.
            BufferIdentity = bufferIdentity ??
                throw new ArgumentNullException(nameof(bufferIdentity));
            SnapshotIdentity = snapshotIdentity ??
                throw new ArgumentNullException(nameof(snapshotIdentity));
            ApplicableText = applicableText ??
                throw new ArgumentNullException(nameof(applicableText));
            Edit = edit ?? throw new ArgumentNullException(nameof(edit));
            if (documentVersion < 0) throw new ArgumentOutOfRangeException(nameof(documentVersion));
            if (documentLength < 0) throw new ArgumentOutOfRangeException(nameof(documentLength));
            if (caretPosition < 0 || caretPosition > documentLength)
                throw new ArgumentOutOfRangeException(nameof(caretPosition));
            // Edit bounds are not checked against documentLength here; ValidateSnapshot does that
            // when the plan is applied.
            if (applicableStart < 0 || applicableLength < 0 ||
                applicableStart > documentLength - applicableLength)
                throw new ArgumentOutOfRangeException(nameof(applicableStart));

            DocumentVersion = documentVersion;
            DocumentLength = documentLength;
            CaretPosition = caretPosition;
            ApplicableStart = applicableStart;
            ApplicableLength = applicableLength;
        }

        /// <summary>
        /// These identities are plain objects compared by reference in the validators. DocumentText
        /// is null for snapshot plans and SnapshotIdentity is null for text plans.
        /// </summary>
        public object BufferIdentity { get; }
        public int DocumentVersion { get; }
        public string DocumentText { get; }
        public object SnapshotIdentity { get; }
        public int DocumentLength { get; }
        public int CaretPosition { get; }
        public int ApplicableStart { get; }
        public int ApplicableLength { get; }
        public string ApplicableText { get; }
        public CompletionEdit Edit { get; }

        /// <summary>Validates the captured document facts without mutating the plan.</summary>
        public CompletionEditPlanRejection Validate(
            object bufferIdentity,
            int documentVersion,
            string documentText,
            int caretPosition,
            int applicableStart,
            int applicableLength,
            string applicableText)
        {
            // Checks run from cheapest to most costly, and the first mismatch decides the
            // rejection. The `!=` on object operands is reference inequality, so an equal but
            // distinct identity object is a buffer mismatch.
            if (BufferIdentity != bufferIdentity)
                return CompletionEditPlanRejection.BufferMismatch;
            if (documentVersion != DocumentVersion)
                return CompletionEditPlanRejection.DocumentVersionMismatch;
            if (caretPosition != CaretPosition)
                return CompletionEditPlanRejection.CaretMismatch;
            // Both the span coordinates and the caller-supplied span text must match what was
            // captured, using ordinal comparison.
            if (applicableStart != ApplicableStart || applicableLength != ApplicableLength ||
                !string.Equals(applicableText, ApplicableText, StringComparison.Ordinal))
                return CompletionEditPlanRejection.ApplicableSpanMismatch;
            // A null document text is reported as EditOutOfBounds rather than raising an
            // exception. The edit is checked against the live text's length before any content
            // comparison.
            if (documentText == null || Edit.Start < 0 || Edit.Length < 0 ||
                Edit.Start > documentText.Length - Edit.Length)
                return CompletionEditPlanRejection.EditOutOfBounds;

            // Identity and version should catch ordinary stale edits first. Compare the
            // captured content as the final guard for adapters that cannot expose buffer identity.
            if (!string.Equals(documentText, DocumentText, StringComparison.Ordinal))
                return CompletionEditPlanRejection.DocumentChanged;

            // Checks the bounds before Substring so an out-of-range span returns a rejection
            // instead of throwing. The text actually found at the span must still equal the
            // captured applicable text.
            if (applicableStart > documentText.Length - applicableLength ||
                !string.Equals(
                    documentText.Substring(applicableStart, applicableLength),
                    ApplicableText,
                    StringComparison.Ordinal))
            {
                return CompletionEditPlanRejection.ApplicableSpanMismatch;
            }

            return CompletionEditPlanRejection.None;
        }


        /// <summary>
        /// Snapshot counterpart of Validate. No document content is compared; a changed snapshot
        /// object counts as DocumentChanged. Edit bounds are checked before caret and span, so a
        /// length change is reported as EditOutOfBounds even when the caret also moved.
        /// </summary>
        public CompletionEditPlanRejection ValidateSnapshot(
            object bufferIdentity,
            object snapshotIdentity,
            int documentVersion,
            int documentLength,
            int caretPosition,
            int applicableStart,
            int applicableLength,
            string applicableText)
        {
            if (BufferIdentity != bufferIdentity)
                return CompletionEditPlanRejection.BufferMismatch;
            if (SnapshotIdentity != snapshotIdentity)
                return CompletionEditPlanRejection.DocumentChanged;
            if (documentVersion != DocumentVersion)
                return CompletionEditPlanRejection.DocumentVersionMismatch;
            // A length mismatch alone is enough to reject, because the edit was planned against
            // the captured length.
            if (documentLength != DocumentLength ||
                Edit.Start < 0 || Edit.Length < 0 ||
                Edit.Start > documentLength - Edit.Length)
                return CompletionEditPlanRejection.EditOutOfBounds;
            if (caretPosition != CaretPosition)
                return CompletionEditPlanRejection.CaretMismatch;
            if (applicableStart != ApplicableStart ||
                applicableLength != ApplicableLength ||
                !string.Equals(applicableText, ApplicableText, StringComparison.Ordinal))
                return CompletionEditPlanRejection.ApplicableSpanMismatch;
            return CompletionEditPlanRejection.None;
        }

        /// <summary>Returns target placeholder ranges after the planned edit.</summary>
        public IReadOnlyList<PlaceholderRange> GetAppliedPlaceholders()
        {
            // Placeholder offsets are relative to InsertText, and the inserted text begins at
            // Edit.Start whatever Length was removed. With Edit.Start 10 and placeholder (4,3),
            // the result is a range at 14 with length 3 in the edited document.
            var result = new PlaceholderRange[Edit.Placeholders.Count];
            for (int index = 0; index < result.Length; index++)
            {
                CompletionPlaceholder placeholder = Edit.Placeholders[index];
                result[index] = new PlaceholderRange(
                    Edit.Start + placeholder.Start,
                    placeholder.Length);
            }

            return Array.AsReadOnly(result);
        }
    }

    /// <summary>
    /// Consumes an immutable validated plan and applies its text edit through the
    /// narrow target inside a single undo transaction.
    /// </summary>
    public sealed class CompletionEditPlanApplicator
    {
        /// <summary>
        /// Optional; when null, a successful edit records nothing.
        /// </summary>
        private readonly ICompletionSideEffectSink sideEffects;

        /// <summary>
        /// Passing no sink leaves recording off.
        /// </summary>
        public CompletionEditPlanApplicator(ICompletionSideEffectSink sideEffects = null)
        {
            this.sideEffects = sideEffects;
        }


        /// <summary>
        /// Applies the plan as the sole operation in one undo transaction. The plan is
        /// validated against the target before and inside the transaction.
        /// </summary>
        public bool TryApply(
            CompletionEditPlan plan,
            ICompletionEditTarget target,
            ICompletionUndoHistory undoHistory,
            out CompletionEditPlanRejection rejection,
            CancellationToken cancellationToken = default)
        {
            // Null arguments throw, while stale documents and cancellation come back as rejections
            // with a false result.
            if (plan == null)
                throw new ArgumentNullException(nameof(plan));
            if (target == null)
                throw new ArgumentNullException(nameof(target));
            if (undoHistory == null)
                throw new ArgumentNullException(nameof(undoHistory));
            // Cancellation is checked before each costly or irreversible step. A request that
            // arrives after TryReplace succeeds no longer stops the commit.
            if (cancellationToken.IsCancellationRequested)
            {
                rejection = CompletionEditPlanRejection.CancellationRequested;
                return false;
            }

            // The first validation runs before any undo transaction exists, so a stale plan never
            // opens one. Exceptions thrown while reading target properties here are not caught.
            rejection = Validate(plan, target);
            if (rejection != CompletionEditPlanRejection.None)
                return false;

            if (cancellationToken.IsCancellationRequested)
            {
                rejection = CompletionEditPlanRejection.CancellationRequested;
                return false;
            }

            // The using block disposes the transaction on every path. Every early return calls
            // Cancel first, and only the success path calls Complete.
            using (ICompletionUndoTransaction transaction = undoHistory.CreateTransaction("SytaFen completion"))
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    transaction.Cancel();
                    rejection = CompletionEditPlanRejection.CancellationRequested;
                    return false;
                }

                // Revalidating inside the transaction catches document changes made between the
                // first check and the transaction opening, so the edit applies only to the state
                // it was planned for.
                rejection = Validate(plan, target);
                if (rejection != CompletionEditPlanRejection.None)
                {
                    transaction.Cancel();
                    return false;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    transaction.Cancel();
                    rejection = CompletionEditPlanRejection.CancellationRequested;
                    return false;
                }

                try
                {
                    // A false result from the target is reported as DocumentChanged, and the
                    // transaction is cancelled so no partial undo unit is kept.
                    if (!target.TryReplace(plan.Edit.Start, plan.Edit.Length, plan.Edit.InsertText))
                    {
                        transaction.Cancel();
                        rejection = CompletionEditPlanRejection.DocumentChanged;
                        return false;
                    }

                    // The side effect is recorded only after the replacement succeeds.
                    try { sideEffects?.Record(CompletionSideEffect.TextEdit); }
                    catch { /* Metrics and side-effect observers must not change completion behavior. */ }
                }
                catch (Exception)
                {
                    // The inner catch already absorbs recorder exceptions, so this one handles
                    // failures from TryReplace itself: the transaction is cancelled and the
                    // failure is reported as DocumentChanged instead of propagating.
                    transaction.Cancel();
                    rejection = CompletionEditPlanRejection.DocumentChanged;
                    return false;
                }

                // On success, rejection still holds None from the second validation.
                transaction.Complete();
                return true;
            }
        }

        /// <summary>
        /// The plan decides the path: a plan with a snapshot identity needs a target that exposes
        /// snapshots, otherwise the full-text comparison is used.
        /// </summary>
        private static CompletionEditPlanRejection Validate(
            CompletionEditPlan plan,
            ICompletionEditTarget target)
        {
            if (plan.SnapshotIdentity != null)
            {
                // A target that cannot supply snapshot facts cannot confirm a snapshot plan, so it
                // is treated as a changed document.
                if (!(target is ISnapshotCompletionEditTarget snapshotTarget))
                    return CompletionEditPlanRejection.DocumentChanged;

                return plan.ValidateSnapshot(
                    snapshotTarget.BufferIdentity,
                    snapshotTarget.SnapshotIdentity,
                    snapshotTarget.DocumentVersion,
                    snapshotTarget.DocumentLength,
                    snapshotTarget.CaretPosition,
                    snapshotTarget.ApplicableStart,
                    snapshotTarget.ApplicableLength,
                    snapshotTarget.ApplicableText);
            }

            // Text path: target.DocumentText is read and compared in full by the plan.
            return plan.Validate(
                target.BufferIdentity,
                target.DocumentVersion,
                target.DocumentText,
                target.CaretPosition,
                target.ApplicableStart,
                target.ApplicableLength,
                target.ApplicableText);
        }
    }


    /// <summary>
    /// Result of one candidate/query comparison. Index is 0 for exact and prefix matches and -1
    /// when there is no match.
    /// </summary>
    public struct CompletionMatch
    {
        internal CompletionMatch(CompletionMatchKind kind, int index)
        {
            Kind = kind;
            Index = index;
        }

        public CompletionMatchKind Kind { get; }
        /// <summary>Zero-based, culture-independent start index of the matched source text.</summary>
        public int Index { get; }
        /// <summary>
        /// Every kind except None counts as a match.
        /// </summary>
        public bool IsMatch => Kind != CompletionMatchKind.None;
    }

    /// <summary>
    /// Conservative, culture-independent matcher. Query characters are treated
    /// literally; no regular expression or fuzzy transposition is performed.
    /// </summary>
    public static class CompletionMatchingService
    {
        /// <summary>
        /// Exact, ordinal-ignore-case prefix, then Smart matching: word/separator-boundary,
        /// then Contains. PrefixOnly stops after the prefix tier.
        /// </summary>
        public static CompletionMatch Match(
            string candidate,
            string query,
            CompletionMatchingMode mode = CompletionMatchingMode.Smart)
        {
            // Tiers are tried in order and the first hit wins: empty query, exact, prefix, segment
            // boundary, contains. All comparisons are ordinal ignore-case, so results do not
            // depend on the current culture.
            if (candidate == null)
                throw new ArgumentNullException(nameof(candidate));
            if (!Enum.IsDefined(typeof(CompletionMatchingMode), mode))
                throw new ArgumentOutOfRangeException(nameof(mode));

            // A null query is treated like an empty one.
            query = query ?? string.Empty;
            // An empty query matches every candidate as a prefix at 0, so nothing is filtered
            // before the user types.
            if (query.Length == 0)
                return new CompletionMatch(CompletionMatchKind.Prefix, 0);
            if (string.Equals(candidate, query, StringComparison.OrdinalIgnoreCase))
                return new CompletionMatch(CompletionMatchKind.Exact, 0);
            if (candidate.StartsWith(query, StringComparison.OrdinalIgnoreCase))
                return new CompletionMatch(CompletionMatchKind.Prefix, 0);
            if (mode == CompletionMatchingMode.PrefixOnly)
                return new CompletionMatch(CompletionMatchKind.None, -1);


            // Finds the first occurrence that starts a segment. For candidate "Valid_id" and query
            // "id", the first hit is at 3 after 'l', which is not a boundary, so the search
            // resumes at 4 and finds 6 after '_', giving Segment at 6. The loop does not run when
            // the query is longer than the candidate.
            for (int search = 0; search <= candidate.Length - query.Length; search++)
            {
                int index = candidate.IndexOf(query, search, StringComparison.OrdinalIgnoreCase);
                if (index < 0) break;
                if (IsSegmentBoundary(candidate, index))
                    return new CompletionMatch(CompletionMatchKind.Segment, index);
                // The loop increment then moves one past the failed hit, so overlapping
                // occurrences are still examined.
                search = index; // advance exactly one source character per failed boundary
            }

            // Reached when no occurrence sits on a boundary. This returns the first occurrence,
            // e.g. "Solid" with query "li" gives Contains at 2, or None when the query does not
            // occur.
            int contains = candidate.IndexOf(query, StringComparison.OrdinalIgnoreCase);
            return contains >= 0
                ? new CompletionMatch(CompletionMatchKind.Contains, contains)
                : new CompletionMatch(CompletionMatchKind.None, -1);
        }

        public static bool IsMatch(
            string candidate,
            string query,
            CompletionMatchingMode mode = CompletionMatchingMode.Smart)
            => Match(candidate, query, mode).IsMatch;

        /// <summary>
        /// Compares each candidate character with the one before it; the query's own casing plays
        /// no part.
        /// </summary>
        private static bool IsSegmentBoundary(string candidate, int index)
        {
            // Index 0 is always a boundary, though a hit at 0 has normally already returned as a
            // prefix.
            if (index <= 0) return true;
            char previous = candidate[index - 1];
            char current = candidate[index];
            // Any preceding character that is not a letter or digit counts, as does a
            // lower-to-upper camel hump. "OrderId" with query "id" matches at 5 because 'r'
            // precedes 'I'.
            return previous == '_' || previous == '.' || previous == '-' ||
                !char.IsLetterOrDigit(previous) ||
                (char.IsLower(previous) && char.IsUpper(current));
        }
    }

    public sealed class CompletionOptions
    {
        /// <summary>
        /// Prefix length must stay within 1 to 3, enforced by the constructor.
        /// </summary>
        public const int DefaultMinimumPrefixLength = 2;
        public const int MinimumAllowedPrefixLength = 1;
        public const int MaximumAllowedPrefixLength = 3;

        /// <summary>
        /// A zero delay makes CompletionDelay finish at once without a timer.
        /// </summary>
        public static readonly TimeSpan DefaultTriggerDelay = TimeSpan.Zero;

        /// <summary>
        /// Shared instance with every constructor default, also used when callers pass null
        /// options.
        /// </summary>
        public static readonly CompletionOptions Default =
            new CompletionOptions();

        public CompletionOptions(
            int minimumPrefixLength = DefaultMinimumPrefixLength,
            TimeSpan? triggerDelay = null,
            KeywordCaseStyle keywordCaseStyle = KeywordCaseStyle.Uppercase,
            bool commitOnEnter = true,
            ProcedureParameterMode procedureParameterMode = ProcedureParameterMode.All,
            bool includeSystemStoredProcedures = true,
            bool insertObjectNameOnly = true,
            bool enableSmartJoin = true,
            bool enableSmartTemplates = true,
            CompletionMatchingMode completionMatching = CompletionMatchingMode.Smart)
        {
            // Validation throws on the first bad argument, so a constructed instance always holds
            // in-range values.
            if (minimumPrefixLength < MinimumAllowedPrefixLength ||
                minimumPrefixLength > MaximumAllowedPrefixLength)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(minimumPrefixLength),
                    "The completion prefix length must be from one through three characters.");
            }

            // A null delay means the default of zero.
            TimeSpan resolvedDelay = triggerDelay ?? DefaultTriggerDelay;
            if (resolvedDelay < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(triggerDelay),
                    "The completion trigger delay cannot be negative.");
            }

            // Enum.IsDefined rejects numeric values cast to the enum types that have no named
            // member.
            if (!Enum.IsDefined(typeof(KeywordCaseStyle), keywordCaseStyle))
                throw new ArgumentOutOfRangeException(nameof(keywordCaseStyle));
            if (!Enum.IsDefined(typeof(ProcedureParameterMode), procedureParameterMode))
                throw new ArgumentOutOfRangeException(nameof(procedureParameterMode));
            if (!Enum.IsDefined(typeof(CompletionMatchingMode), completionMatching))
                throw new ArgumentOutOfRangeException(nameof(completionMatching));

            MinimumPrefixLength = minimumPrefixLength;
            TriggerDelay = resolvedDelay;
            KeywordCaseStyle = keywordCaseStyle;
            CommitOnEnter = commitOnEnter;
            ProcedureParameterMode = procedureParameterMode;
            IncludeSystemStoredProcedures = includeSystemStoredProcedures;
            InsertObjectNameOnly = insertObjectNameOnly;
            EnableSmartJoin = enableSmartJoin;
            EnableSmartTemplates = enableSmartTemplates;
            CompletionMatching = completionMatching;
        }

        public int MinimumPrefixLength { get; }

        public TimeSpan TriggerDelay { get; }

        public KeywordCaseStyle KeywordCaseStyle { get; }

        public bool CommitOnEnter { get; }

        public ProcedureParameterMode ProcedureParameterMode { get; }
        public bool IncludeSystemStoredProcedures { get; }
        public bool InsertObjectNameOnly { get; }
        public bool EnableSmartJoin { get; }
        public bool EnableSmartTemplates { get; }
        public CompletionMatchingMode CompletionMatching { get; }

        /// <summary>
        /// Builds options from stored primitives. includeSystemStoredProcedures and
        /// insertObjectNameOnly are not passed, so both take their default of true.
        /// </summary>
        public static CompletionOptions FromPersistedValues(
            int minimumPrefixLength,
            int triggerDelayMilliseconds,
            KeywordCaseStyle keywordCaseStyle,
            bool commitOnEnter,
            ProcedureParameterMode procedureParameterMode = ProcedureParameterMode.All,
            bool enableSmartJoin = true,
            bool enableSmartTemplates = true,
            CompletionMatchingMode completionMatching = CompletionMatchingMode.Smart)
        {
            // Checked here so the error names the millisecond parameter; the constructor still
            // validates the prefix length and enums.
            if (triggerDelayMilliseconds < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(triggerDelayMilliseconds),
                    "The completion trigger delay cannot be negative.");
            }

            return new CompletionOptions(
                minimumPrefixLength,
                TimeSpan.FromMilliseconds(triggerDelayMilliseconds),
                keywordCaseStyle,
                commitOnEnter,
                procedureParameterMode,
                enableSmartJoin: enableSmartJoin,
                enableSmartTemplates: enableSmartTemplates,
                completionMatching: completionMatching);
        }
    }

    /// <summary>
    /// Snapshot of the token being completed at one document version. The constructor enforces 0
    /// &lt;= tokenStart &lt;= caret &lt;= documentLength.
    /// </summary>
    public sealed class CompletionSessionInput
    {
        public CompletionSessionInput(
            int documentVersion,
            int documentLength,
            int caretPosition,
            int tokenStart,
            string tokenText,
            bool documentMatchesInitial)
        {
            if (documentVersion < 0)
                throw new ArgumentOutOfRangeException(nameof(documentVersion));
            if (documentLength < 0)
                throw new ArgumentOutOfRangeException(nameof(documentLength));
            if (caretPosition < 0 || caretPosition > documentLength)
                throw new ArgumentOutOfRangeException(nameof(caretPosition));
            // The token cannot start after the caret, though it may be empty when the two are
            // equal.
            if (tokenStart < 0 || tokenStart > caretPosition)
                throw new ArgumentOutOfRangeException(nameof(tokenStart));
            if (tokenText == null)
                throw new ArgumentNullException(nameof(tokenText));
            // Token text must end exactly at the caret. With tokenStart 9 and caret 12, it must be
            // 3 characters long; its content is not checked against the document.
            if (tokenText.Length != caretPosition - tokenStart)
                throw new ArgumentException("Token text must end at the caret.", nameof(tokenText));

            DocumentVersion = documentVersion;
            DocumentLength = documentLength;
            CaretPosition = caretPosition;
            TokenStart = tokenStart;
            TokenText = tokenText;
            DocumentMatchesInitial = documentMatchesInitial;
        }

        public int DocumentVersion { get; }
        public int DocumentLength { get; }
        public int CaretPosition { get; }
        public int TokenStart { get; }
        public string TokenText { get; }
        public bool DocumentMatchesInitial { get; }
    }

    /// <summary>
    /// Commits only the currently selected suggestion. Never selects a first/implied item.
    /// </summary>
    public static class CompletionCommitPolicy
    {
        /// <summary>
        /// Maps a typed character to an action, given only the suggestion the user has explicitly
        /// selected.
        /// </summary>
        public static CompletionCommitAction GetAction(
            KeywordSuggestion selectedSuggestion,
            char typedCharacter,
            CompletionOptions options = null)
        {
            // Escape is checked before the selection, so it dismisses even when nothing is
            // selected.
            if (typedCharacter == '\x1b')
                return CompletionCommitAction.Dismiss;
            // With no selection, no other key commits anything.
            if (selectedSuggestion == null)
                return CompletionCommitAction.None;

            options = options ?? CompletionOptions.Default;
            // Tab always commits a selection; CR or LF commits only when CommitOnEnter is set.
            bool commitKey = typedCharacter == '\t' ||
                (options.CommitOnEnter && (typedCharacter == '\r' || typedCharacter == '\n'));
            if (commitKey)
                return CompletionCommitAction.Commit;

            // For any other character, the selected suggestion decides whether that character
            // commits it.
            return selectedSuggestion.SupportsCommitCharacter(typedCharacter)
                ? CompletionCommitAction.Commit
                : CompletionCommitAction.None;
        }
    }

    /// <summary>
    /// Async delay/cancellation shell only. The session model owns stale versions, so
    /// cancellation and version checks are both still required at commit/apply time.
    /// </summary>
    public static class CompletionDelay
    {
        /// <summary>
        /// Returns a task to await before showing completions.
        /// </summary>
        public static Task WaitAsync(CompletionOptions options, CancellationToken cancellationToken)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            // With a zero delay the returned task is already complete and the token is not
            // consulted. Otherwise Task.Delay ends as cancelled if the token is cancelled before
            // or during the wait.
            return options.TriggerDelay == TimeSpan.Zero
                ? Task.FromResult(0)
                : Task.Delay(options.TriggerDelay, cancellationToken);
        }
    }

    /// <summary>
    /// Keeps a deterministic “table.column — Alias” recommendation separate from the
    /// later user edit. It is never inserted unless its carrying completion action
    /// is explicitly selected and committed.
    /// </summary>
    public sealed class AliasColumnSuggestion
    {
        /// <summary>
        /// Holds data only; creating one inserts nothing.
        /// </summary>
        public AliasColumnSuggestion(
            string displayText,
            string insertText,
            string alias,
            string columnName,
            int ordinal,
            string typeName)
        {
            DisplayText = displayText ?? throw new ArgumentNullException(nameof(displayText));
            InsertText = insertText ?? throw new ArgumentNullException(nameof(insertText));
            Alias = alias ?? throw new ArgumentNullException(nameof(alias));
            ColumnName = columnName ?? throw new ArgumentNullException(nameof(columnName));
            // Ordinal must be 1 or greater, matching its 1-based meaning.
            if (ordinal <= 0)
                throw new ArgumentOutOfRangeException(nameof(ordinal));

            Ordinal = ordinal;
            // A missing type name becomes an empty string, so readers never see null.
            TypeName = typeName ?? string.Empty;
        }

        /// <summary>Primary completion action item, e.g. “p.branch_id — store_id”.</summary>
        public string DisplayText { get; }

        /// <summary>Text that a later explicit selection would apply, e.g. “store_id”.</summary>
        public string InsertText { get; }

        public string Alias { get; }
        public string ColumnName { get; }

        /// <summary>1-based select-list position.</summary>
        public int Ordinal { get; }

        /// <summary>Optional, metadata-driven type text when a provider supplies it.</summary>
        public string TypeName { get; }
    }
}
