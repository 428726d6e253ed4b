/*
 * Holds the result of planning a format and wraps one buffer replacement in a named undo
 * transaction. A plan either carries only an outcome, or, from Ready, the Changed outcome together
 * with its target, replacement text and caret. The applicator opens the transaction, asks the
 * target to replace the span, and then completes or cancels the transaction depending on whether
 * the replacement succeeded.
 */
using System;
using SytaFen.Core.Formatting;

namespace SytaFen.SsmsExtension.Formatting
{
    internal sealed class SqlFormatEditPlan
    {
        private SqlFormatEditPlan(SqlFormatCommandOutcome outcome, bool hasEdit, SqlTextSpan target, string replacement, int caretPosition, bool selectReplacement)
        {
            Outcome = outcome; HasEdit = hasEdit; Target = target; Replacement = replacement; CaretPosition = caretPosition; SelectReplacement = selectReplacement;
        }

        internal SqlFormatCommandOutcome Outcome { get; }
        internal bool HasEdit { get; }
        internal SqlTextSpan Target { get; }
        internal string Replacement { get; }
        internal int CaretPosition { get; }
        internal bool SelectReplacement { get; }

        /// <summary>
        /// Outcome-only plans carry a default span, a null replacement and caret 0, so consumers
        /// must check HasEdit before reading them, as Apply does.
        /// </summary>
        internal static SqlFormatEditPlan OutcomeOnly(SqlFormatCommandOutcome outcome)
        { return new SqlFormatEditPlan(outcome, false, default(SqlTextSpan), null, 0, false); }

        internal static SqlFormatEditPlan Ready(SqlTextSpan target, string replacement, int caretPosition, bool selectReplacement)
        { return new SqlFormatEditPlan(SqlFormatCommandOutcome.Changed, true, target, replacement, caretPosition, selectReplacement); }
    }

    internal sealed class SqlFormatEditApplicator
    {
        internal bool TryApply(ISqlFormatEditTarget target, ISqlFormatUndoHistory undoHistory, SqlTextSpan span, string replacement,
            string undoDescription = SqlFormatCommandHandler.UndoDescription)
        {
            if(target == null) { throw new ArgumentNullException(nameof(target)); }
            if(undoHistory == null) { throw new ArgumentNullException(nameof(undoHistory)); }
            if(replacement == null) { throw new ArgumentNullException(nameof(replacement)); }
            // The description names the undo entry, so a blank one is rejected before any
            // transaction is opened.
            if(string.IsNullOrWhiteSpace(undoDescription)) { throw new ArgumentException("An undo description is required.", nameof(undoDescription)); }
            using(var transaction = undoHistory.CreateTransaction(undoDescription))
            {
                // A refused replacement cancels the transaction and returns false, so nothing is
                // committed to the undo history. The using block then disposes the transaction in
                // both branches.
                if(!target.TryReplace(span, replacement)) { transaction.Cancel(); return false; }
                transaction.Complete(); return true;
            }
        }
    }
}
