/*
 * Gathers flags and counts about one data-scripting run and renders them as fixed key=value text
 * lines held in a single static slot shared by every instance. Each Publish overwrites that slot,
 * so Format returns only the text from whichever instance published last. RecordHostFailure
 * publishes a fresh trace marked as a host-stage failure.
 */
using System;
using System.Text;

namespace SytaFen.SsmsExtension.DataScripting;
internal sealed class DataScriptTrace
{
    /// <summary>
    /// Guards latest so a Format call on another thread never sees a half-replaced value.
    /// </summary>
    static readonly object Gate = new object();
    /// <summary>
    /// Returned by Format until the first Publish runs.
    /// </summary>
    static string latest = "Latest Data Script: not-observed\r\n";
    internal bool GridMode, WindowOpened, GridFound, FullRows, PreviewRequested, CountRequested, GenerationRequested, LimitHit, Identity, Transaction, Cancelled;
    internal int ResultSetIndex, SelectedRows, SelectedColumns, PreviewRows, MaximumRows, RowsPerInsert, Rows, Statements, MappedColumns, TargetColumns, ExcludedIdentity, ExcludedComputed, ExcludedRowVersion, SerializationFailures;
    internal long Bytes; internal int CountMagnitude;
    internal int GridScaleSentinelColumns, GridPrecisionSentinelColumns;
    internal bool ViewSource, Validated, TargetResolved;
    internal ScriptOutputKind Output;
    internal DataScriptStage Stage;
    internal GridMenuDiagnostics Menu;
    internal SytaFen.Core.DataScripting.DataReadValidationState ValidationState;
    /// <summary>
    /// Publishes right away, so the grid selection shows in the text even if no later step
    /// publishes.
    /// </summary>
    internal void Grid(int index, bool fullRows, int rows, int columns)
    { GridMode = true; GridFound = true; ResultSetIndex = index; FullRows = fullRows; SelectedRows = rows; SelectedColumns = columns; Publish(); }
    internal void Publish(Exception exception = null)
    {
        StringBuilder b = new StringBuilder("Latest Data Script:\r\n");
        // Menu diagnostics, when present, come before every other line; a null Menu adds nothing.
        Menu?.Append(b);
        // The rectangular, raw-value and type-metadata entries all echo GridFound, and target
        // inference is a fixed text rather than a field.
        b.AppendLine("result-script-command=" + GridMode + ", result-grid-found=" + GridFound + ", result-set-index=" + ResultSetIndex + ", selection-kind=" + (FullRows ? "rows" : "rectangle") + ", selected-row-count=" + SelectedRows + ", selected-column-count=" + SelectedColumns + ", selection-rectangular=" + GridFound + ", raw-value-access=" + GridFound + ", result-type-metadata-available=" + GridFound + ", target-inference=manual-unproven-execution-lineage, target-resolution=" + TargetResolved + ", target-column-count=" + TargetColumns + ", mapped-column-count=" + MappedColumns + ", excluded-identity-count=" + ExcludedIdentity + ", excluded-computed-count=" + ExcludedComputed + ", excluded-rowversion-count=" + ExcludedRowVersion + ", literal-serialization-failure-count=" + SerializationFailures);
        b.AppendLine("result-grid-scale-sentinel-columns=" + GridScaleSentinelColumns + ", result-grid-precision-sentinel-columns=" + GridPrecisionSentinelColumns);
        // Filter and order parse states both come from Validated; without an exception the type
        // reads "none" and hresult 0.
        b.AppendLine("data-script-window-opened=" + WindowOpened + ", source-kind=" + (ViewSource ? "view" : "table") + ", generator-validation-state=" + ValidationState + ", filter-parse-state=" + (Validated ? "accepted" : "not-accepted") + ", order-parse-state=" + (Validated ? "accepted" : "not-accepted") + ", preview-requested=" + PreviewRequested + ", preview-row-count=" + PreviewRows + ", count-requested=" + CountRequested + ", count-result-magnitude-bucket=" + CountMagnitude + ", generation-requested=" + GenerationRequested + ", generation-max-rows=" + MaximumRows + ", generation-limit-hit=" + LimitHit + ", rows-per-insert=" + RowsPerInsert + ", generated-row-count=" + Rows + ", generated-statement-count=" + Statements + ", generated-byte-count=" + Bytes + ", identity-mode=" + Identity + ", transaction-mode=" + Transaction + ", output-kind=" + Output + ", cancelled=" + Cancelled + ", failure-stage=" + Stage + ", exception-type=" + (exception?.GetType().FullName ?? "none") + ", hresult=" + (exception?.HResult ?? 0));
        // The text is built outside the lock, so only the swap is serialized.
        lock (Gate) latest = b.ToString();
    }
    internal static string Format() { lock (Gate) return latest; }
    /// <summary>
    /// Only GridMode and Stage are set, so every other count reads 0 and every other flag False.
    /// </summary>
    internal static void RecordHostFailure(Exception exception) { var t = new DataScriptTrace { GridMode = true, Stage = DataScriptStage.Host }; t.Publish(exception); }
}
