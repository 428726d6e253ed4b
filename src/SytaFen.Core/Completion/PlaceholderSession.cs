/*
 * Tracks an ordered set of placeholder ranges in one buffer: it moves the selection between them
 * and shifts them as edits land inside the current one. Each navigate, change or caret call first
 * checks the caller's buffer identity and document version against the expected ones, then counts
 * toward an operation limit. Any failed check ends the session and records a reason. After that,
 * those calls return false and nothing reactivates the session. Every edit must be reported
 * through TryAcceptChange, which advances the expected version by one, before the next call can
 * pass the version check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SytaFen.Core.Completion
{
    public sealed class PlaceholderSession
    {
        public const int DefaultMaximumOperations = 1024;

        /// <summary>
        /// Compared by reference, since both sides are typed object, so an equal but distinct
        /// object counts as a mismatch.
        /// </summary>
        private readonly object bufferIdentity;
        private readonly List<PlaceholderRange> ranges;
        private readonly int maximumOperations;
        /// <summary>
        /// Index of the range the caret must stay within; only TryNavigate moves it.
        /// </summary>
        private int currentIndex;
        /// <summary>
        /// Version the next call must present; TryAcceptChange replaces it with afterVersion.
        /// </summary>
        private int expectedVersion;
        /// <summary>
        /// Counts calls that passed the owner and version checks; it is never reset.
        /// </summary>
        private int operationCount;

        public PlaceholderSession(
            object bufferIdentity,
            int documentVersion,
            int documentLength,
            IEnumerable<PlaceholderRange> ranges,
            int maximumOperations = DefaultMaximumOperations)
        {
            this.bufferIdentity = bufferIdentity ?? throw new ArgumentNullException(nameof(bufferIdentity));
            if (documentVersion < 0) throw new ArgumentOutOfRangeException(nameof(documentVersion));
            if (documentLength < 0) throw new ArgumentOutOfRangeException(nameof(documentLength));
            if (ranges == null) throw new ArgumentNullException(nameof(ranges));
            if (maximumOperations < 1) throw new ArgumentOutOfRangeException(nameof(maximumOperations));

            // Materialized once so the null check and the sort see the same items and the source
            // is enumerated a single time.
            var materialized = ranges.ToArray();
            if (materialized.Any(value => value == null)) throw new ArgumentException("Placeholder ranges cannot contain null entries.", nameof(ranges));
            // Sorting by Start lets the overlap check compare only neighbours; OrderBy is stable,
            // so equal starts keep their input order.
            this.ranges = materialized.OrderBy(value => value.Start).ToList();

            // Starting at 0 also rejects a negative Start; a range may begin exactly where the
            // previous one ended, but one beginning before that end fails.
            var previousEnd = 0;
            foreach (var range in this.ranges)
            {
                if (range.Start < previousEnd || range.End > documentLength)
                    throw new ArgumentException("Placeholder ranges must be ordered, disjoint, and in bounds.", nameof(ranges));
                previousEnd = range.End;
            }

            expectedVersion = documentVersion;
            DocumentLength = documentLength;
            this.maximumOperations = maximumOperations;
            // An empty range list gives a session that is inactive from the start and marked
            // Completed.
            IsActive = this.ranges.Count != 0;
            TerminationReason = IsActive ? PlaceholderTerminationReason.None : PlaceholderTerminationReason.Completed;
        }

        public bool IsActive { get; private set; }
        public int ExpectedDocumentVersion => expectedVersion;
        public int DocumentLength { get; private set; }
        public int CurrentIndex => currentIndex;
        public PlaceholderTerminationReason TerminationReason { get; private set; }
        /// <summary>
        /// Returns null once terminated instead of a range that no longer applies.
        /// </summary>
        public PlaceholderRange CurrentRange => IsActive ? ranges[currentIndex] : null;
        /// <summary>
        /// Read-only wrapper over the live list, so it reflects later shifts made by
        /// TryAcceptChange.
        /// </summary>
        public IReadOnlyList<PlaceholderRange> Ranges => ranges.AsReadOnly();

        /// <summary>
        /// Always returns the first range whatever currentIndex is, and neither validates nor
        /// counts an operation.
        /// </summary>
        public bool TryGetInitialSelection(out PlaceholderRange selection)
        {
            selection = IsActive ? ranges[0] : null;
            return IsActive;
        }

        public bool TryNavigate(
            PlaceholderNavigation navigation,
            object currentBufferIdentity,
            int documentVersion,
            int caretPosition,
            out PlaceholderRange selection)
        {
            selection = null;
            // Owner and version are checked before counting, so a stale call ends the session
            // without using up an operation.
            if (!ValidateOwnerAndVersion(currentBufferIdentity, documentVersion) || !CountOperation()) return false;

            // Escape is handled before the caret check, so it ends the session even with the caret
            // outside the range.
            if (navigation == PlaceholderNavigation.Escape)
            {
                Terminate(PlaceholderTerminationReason.Escape);
                return false;
            }

            if (!ContainsCaret(ranges[currentIndex], caretPosition))
            {
                Terminate(PlaceholderTerminationReason.CaretEscaped);
                return false;
            }

            // Any value other than Next or Escape steps backward; stepping past either end
            // completes the session instead of wrapping, e.g. with 3 ranges, Next from index 2
            // gives 3 and terminates.
            var nextIndex = navigation == PlaceholderNavigation.Next ? currentIndex + 1 : currentIndex - 1;
            if (nextIndex < 0 || nextIndex >= ranges.Count)
            {
                Terminate(PlaceholderTerminationReason.Completed);
                return false;
            }

            currentIndex = nextIndex;
            selection = ranges[currentIndex];
            return true;
        }

        public bool TryAcceptChange(
            object currentBufferIdentity,
            int beforeVersion,
            int afterVersion,
            int changeStart,
            int oldLength,
            int newLength)
        {
            if (!ValidateOwnerAndVersion(currentBufferIdentity, beforeVersion) || !CountOperation()) return false;
            // The int.MaxValue case is rejected first so that beforeVersion + 1 cannot overflow.
            if (beforeVersion == int.MaxValue || afterVersion != beforeVersion + 1 ||
                changeStart < 0 || oldLength < 0 || newLength < 0)
            {
                Terminate(PlaceholderTerminationReason.UnexpectedDocumentChange);
                return false;
            }

            var current = ranges[currentIndex];
            // The edit must lie inside the current range, written as a subtraction to avoid
            // overflowing changeStart + oldLength; if the range ends at 20, a change at 15 may
            // remove 5 characters but not 6, and a start beyond 20 fails even with nothing
            // removed.
            if (changeStart < current.Start || oldLength > current.End - changeStart)
            {
                Terminate(PlaceholderTerminationReason.UnexpectedDocumentChange);
                return false;
            }

            // Computed as long so a change near int.MaxValue cannot wrap before the bounds checks;
            // replacing 3 characters with 7 gives delta 4.
            var delta = (long)newLength - oldLength;
            var newDocumentLength = DocumentLength + delta;
            var newCurrentLength = current.Length + delta;
            if (newDocumentLength < 0 || newDocumentLength > int.MaxValue ||
                newCurrentLength < 0 || newCurrentLength > int.MaxValue)
            {
                Terminate(PlaceholderTerminationReason.BoundsInvalid);
                return false;
            }

            // Only the current range changes length; its Start stays put because the edit begins
            // at or after it.
            ranges[currentIndex] = current.With(current.Start, (int)newCurrentLength);
            // Later ranges shift by delta; earlier ranges lie before the current Start and are
            // left alone.
            for (var index = currentIndex + 1; index < ranges.Count; index++)
            {
                // checked throws OverflowException instead of wrapping a shifted Start.
                ranges[index] = ranges[index].With(checked(ranges[index].Start + (int)delta), ranges[index].Length);
            }

            DocumentLength = (int)newDocumentLength;
            expectedVersion = afterVersion;
            return true;
        }

        public bool ObserveCaret(object currentBufferIdentity, int documentVersion, int caretPosition)
        {
            // Checks the caret like TryNavigate but never moves the selection.
            if (!ValidateOwnerAndVersion(currentBufferIdentity, documentVersion) || !CountOperation()) return false;
            if (!ContainsCaret(ranges[currentIndex], caretPosition))
            {
                Terminate(PlaceholderTerminationReason.CaretEscaped);
                return false;
            }

            return true;
        }

        public void CloseView()
        {
            // Does nothing once terminated, so the earlier reason is kept.
            if (IsActive) Terminate(PlaceholderTerminationReason.ViewClosed);
        }

        private bool ValidateOwnerAndVersion(object currentBufferIdentity, int documentVersion)
        {
            // An inactive session fails without overwriting TerminationReason.
            if (!IsActive) return false;
            if (bufferIdentity != currentBufferIdentity)
            {
                Terminate(PlaceholderTerminationReason.BufferMismatch);
                return false;
            }

            if (documentVersion != expectedVersion)
            {
                Terminate(PlaceholderTerminationReason.UnexpectedDocumentChange);
                return false;
            }

            return true;
        }

        private bool CountOperation()
        {
            // Incremented before comparing, so with the default limit of 1024 the 1025th counted
            // call terminates.
            operationCount++;
            if (operationCount <= maximumOperations) return true;
            Terminate(PlaceholderTerminationReason.OperationLimitReached);
            return false;
        }

        /// <summary>
        /// Both ends are inclusive, so a caret sitting exactly at End still counts as inside.
        /// </summary>
        private static bool ContainsCaret(PlaceholderRange range, int caretPosition) =>
            caretPosition >= range.Start && caretPosition <= range.End;

        private void Terminate(PlaceholderTerminationReason reason)
        {
            // One-way: nothing sets IsActive back to true.
            IsActive = false;
            TerminationReason = reason;
        }
    }
}
