/*
 * Collects the facts about one result-grid context-menu command in public fields that callers fill
 * in, and writes them as a single comma-separated key=value line. Publish passes the object to a
 * grid-mode DataScriptTrace, staged Failed when an exception is given and Ready otherwise, unless
 * Enabled is false.
 */
using System;
using System.Text;

namespace SytaFen.SsmsExtension.DataScripting
{
    internal sealed class GridMenuDiagnostics
    {
        /// <summary>
        /// When false, Publish does nothing.
        /// </summary>
        internal bool Enabled = true;
        internal bool MenuOpened, Captured, Alive, GenerationMatch, ResultSetMatch, SelectionCaptured, Invoked, FocusRequired, FailurePoisonPrevented;
        internal int Rows, Columns; internal long Generation;
        internal GridMenuState StateBefore, StateAfter;
        internal GridDiscoveryStage DiscoveryStage;
        /// <summary>
        /// These defaults are printed when discovery never set the fields.
        /// </summary>
        internal string RuntimeType = "none", DiscoveryPath = "focus-fallback", DiscoveryRejection = "none";
        internal GridInvalidation InvalidatedReason;
        internal void Append(StringBuilder b)
        {
            // The path prints only for a captured context. The rejection prints none when
            // captured, otherwise the stored reason, falling back to
            // grid-or-selection-unavailable; for example, Captured false with DiscoveryRejection
            // none prints grid-or-selection-unavailable. The reacquisition keys are constant.
            b.AppendLine("result-grid-menu-opened=" + MenuOpened +
                ", result-grid-menu-generation=" + Generation +
                ", result-grid-discovery-stage=" + DiscoveryStage +
                ", result-grid-discovery-path=" + (Captured ? DiscoveryPath : "none") +
                ", result-grid-discovery-rejection=" +
                (Captured ? "none" : DiscoveryRejection == "none" ?
                    "grid-or-selection-unavailable" : DiscoveryRejection) +
                ", result-grid-focus-owner-class=" +
                (DiscoveryStage == GridDiscoveryStage.NativeOwner ?
                    "context-menu-owner" : "initial-focus-probe") +
                ", result-grid-runtime-type=" + RuntimeType +
                ", result-grid-context-captured=" + Captured +
                ", result-grid-context-alive-at-command=" + Alive +
                ", result-grid-context-generation-match=" + GenerationMatch +
                ", result-grid-resultset-match=" + ResultSetMatch +
                ", result-grid-selection-captured=" + SelectionCaptured +
                ", result-grid-selection-row-count=" + Rows +
                ", result-grid-selection-column-count=" + Columns +
                ", result-grid-command-invoked=" + Invoked +
                ", result-grid-reacquisition-attempted=False, result-grid-reacquisition-result=not-needed" +
                ", result-grid-focus-required=" + FocusRequired +
                ", result-grid-context-invalidated-reason=" + InvalidatedReason +
                ", result-grid-state-before=" + StateBefore +
                ", result-grid-state-after=" + StateAfter +
                ", result-grid-failure-poison-prevented=" + FailurePoisonPrevented);
        }
        internal void Publish(Exception exception = null)
        {
            if (Enabled) new DataScriptTrace { GridMode = true, Menu = this,
                Stage = exception == null ? DataScriptStage.Ready : DataScriptStage.Failed }.Publish(exception);
        }
    }
}
