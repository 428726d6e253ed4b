/*
 * Freezes what a grid context menu was opened on and controls when that capture may be used.
 * ResultGridMenuSession.Open advances a generation counter and wraps the source in a
 * GridCommandContext. The context holds the row and column counts, ranges and storage mapping seen
 * at that moment. QueryStatus enables the grid commands only while these still match the live
 * grid. A command calls Begin to claim the context and Complete to release it; Close and Complete
 * ignore generations that are no longer current.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SytaFen.Core.Localization;
using SytaFen.Core.DataScripting;
namespace SytaFen.SsmsExtension.DataScripting {
/// <summary>
/// Reports the captured dimensions and ranges, while Column and Value still read the live source.
/// </summary>
internal sealed class GridCommandContext : IResultGridSource, IDisposable {
IResultGridSource source; readonly GridRange[] ranges; readonly int[] storage;
internal GridCommandContext(IResultGridSource source, long generation) { if (source == null || !source.IsCurrent) throw Unavailable();
this.source = source; Generation = generation; RowCount = source.RowCount; ColumnCount = source.ColumnCount; ResultSetIndex = source.ResultSetIndex;
ranges = source.Ranges.ToArray(); Selection = GridSelection.Create(ranges, RowCount, ColumnCount);
storage = Selection.Columns.Select(source.StorageColumn).ToArray();
if (storage.Distinct().Count() != storage.Length) throw new InvalidOperationException(UiText.Get("Grid.AmbiguousMapping")); }
internal long Generation { get; }
internal GridSelection Selection { get; }
/// <summary>
/// False once disposed, or when an adapter source reports itself no longer alive.
/// </summary>
internal bool IsAlive { get { return source != null && (!(source is ResultGridAdapter adapter) || adapter.IsAlive); } }
internal bool ResultSetMatches => source != null && source.IsCurrent && source.RowCount == RowCount
    && source.ColumnCount == ColumnCount && source.ResultSetIndex == ResultSetIndex;
public bool IsCurrent => ResultSetMatches;
/// <summary>
/// Compares the live ranges in order, and the storage column of each captured display column.
/// </summary>
internal bool SelectionMatches => source != null && SameRanges(source.Ranges, ranges)
    && Selection.Columns.Select(source.StorageColumn).SequenceEqual(storage);
internal static bool SameRanges(IEnumerable<GridRange> current, GridRange[] captured) {
    return current.Select(r => Tuple.Create(r.Top, r.Bottom, r.Left, r.Right)).SequenceEqual(
        captured.Select(r => Tuple.Create(r.Top, r.Bottom, r.Left, r.Right)));
}
public int ResultSetIndex { get; }
public long RowCount { get; }
public int ColumnCount { get; }
public IEnumerable<GridRange> Ranges => ranges;
/// <summary>
/// Maps only columns in the captured selection; any other column gives index -1 and an
/// IndexOutOfRangeException.
/// </summary>
public int StorageColumn(int column) { return storage[Array.IndexOf(Selection.Columns.ToArray(), column)]; }
public ScriptColumn Column(int column) { return source.Column(column); }
public object Value(long row, int column) { return source.Value(row, column); }
/// <summary>
/// Dropping the source makes IsAlive, IsCurrent and SelectionMatches all false.
/// </summary>
public void Dispose() { source = null; }
internal static InvalidOperationException Unavailable() { return new InvalidOperationException(UiText.Get("Grid.Unavailable")); }
}
internal sealed class ResultGridMenuSession : IDisposable {
/// <summary>
/// generation counts Open calls, and each context records the value it was created under.
/// </summary>
readonly Func<IResultGridSource> discover; GridCommandContext context; long generation;
internal GridMenuDiagnostics Diagnostics { get; private set; } = new GridMenuDiagnostics();
internal ResultGridMenuSession(Func<IResultGridSource> discover) { this.discover = discover; }
internal GridMenuState State { get; private set; }
internal long Generation { get { return generation; } }
internal bool HasContext { get { return context != null; } }
internal void Open(IResultGridSource source = null, bool discoverIfNull = true, bool publish = true) {
// Any previous context is released as Replaced before the counter moves, so a session holds at
// most one context.
var previous = State; Release(GridMenuState.Invalidated, GridInvalidation.Replaced); generation++;
Diagnostics = new GridMenuDiagnostics { Enabled = publish, MenuOpened = true, Generation = generation, StateBefore = previous, DiscoveryStage = GridDiscoveryStage.MenuOpen };
try {
source = source ?? (discoverIfNull ? discover() : null);
// When no grid is found, the session stays without a context.
if (source == null) { State = GridMenuState.None; Diagnostics.StateAfter = State; Diagnostics.Publish(); return; }
context = new GridCommandContext(source, generation); State = GridMenuState.Captured;
Diagnostics.Captured = true; Diagnostics.SelectionCaptured = true; Diagnostics.Rows = context.Selection.Rows.Count; Diagnostics.Columns = context.Selection.Columns.Count; Diagnostics.RuntimeType = source is ResultGridAdapter ? "Microsoft.SqlServer.Management.UI.VSIntegration.Editors.GridResultsGrid" : "supported-source";
} catch (Exception error) { Release(GridMenuState.Invalidated, GridInvalidation.Unavailable); Diagnostics.Publish(error); return; }
Diagnostics.StateAfter = State;
Diagnostics.Publish();
}
/// <summary>
/// allowDiscovery lets a status query open a session lazily, but never during a running command.
/// Only the insert, inspect and summary commands depend on the context; generator commands are
/// always enabled.
/// </summary>
internal bool QueryStatus(int command, bool allowDiscovery = true) {
if (IsGenerator(command)) return true;
if (command != PackageIds.GridInsertCommand && command != PackageIds.GridInspectCommand && command != PackageIds.GridSummaryCommand) return false;
if (allowDiscovery && context == null && State != GridMenuState.CommandRunning) Open();
try { return State == GridMenuState.Captured && context != null && context.IsCurrent && context.SelectionMatches; }
catch (Exception error) { Release(GridMenuState.Invalidated, GridInvalidation.Unavailable); Diagnostics.Publish(error); return false; }
}
internal GridCommandContext Begin(long expectedGeneration = 0) {
Diagnostics.Enabled = true; Diagnostics.Invoked = true; Diagnostics.StateBefore = State; Diagnostics.FocusRequired = false;
// An expectedGeneration of 0 accepts whatever generation is current. Example: a menu opened as
// generation 5 and reopened as 6 makes Begin(5) fail with GenerationMismatch.
Diagnostics.GenerationMatch = (expectedGeneration == 0 || expectedGeneration == generation) && context?.Generation == generation;
if (!Diagnostics.GenerationMatch) { Diagnostics.InvalidatedReason = GridInvalidation.GenerationMismatch; Diagnostics.Publish(); throw GridCommandContext.Unavailable(); }
// Any failure releases the context before rethrowing, so a broken capture cannot be reused.
try {
Diagnostics.Alive = context.IsAlive; Diagnostics.ResultSetMatch = context.ResultSetMatches;
if (State != GridMenuState.Captured || !Diagnostics.Alive || !Diagnostics.ResultSetMatch) throw GridCommandContext.Unavailable();
if (!context.SelectionMatches) { Diagnostics.InvalidatedReason = GridInvalidation.SelectionChanged; throw new InvalidOperationException(UiText.Get("Grid.ReopenMenu")); }
// CommandRunning stops both Close and the close poll from releasing the context while the command
// runs.
Diagnostics.InvalidatedReason = GridInvalidation.None; State = GridMenuState.CommandRunning; Diagnostics.StateAfter = State; Diagnostics.Publish(); return context;
} catch (Exception error) { Release(GridMenuState.Invalidated, Diagnostics.InvalidatedReason == 0 ? GridInvalidation.Unavailable : Diagnostics.InvalidatedReason); Diagnostics.FailurePoisonPrevented = true; Diagnostics.Publish(error); throw; }
}
internal static bool IsGenerator(int command) { return command == PackageIds.DataScriptCommand || command == PackageIds.GridDataScriptCommand; }
internal void Complete(long completedGeneration, bool success) {
// Stale completions are ignored. On failure, an invalidation reason already recorded is kept;
// otherwise CaptureFailed is used.
if (completedGeneration != generation) return; Release(success ? GridMenuState.Completed : GridMenuState.Failed,
    success ? GridInvalidation.Completed : State == GridMenuState.Invalidated && Diagnostics.InvalidatedReason != 0 ? Diagnostics.InvalidatedReason : GridInvalidation.CaptureFailed); Diagnostics.FailurePoisonPrevented = !success; Diagnostics.Publish(); }
internal void Close(long closingGeneration) {
// Menu dismissal closes only a captured, unclaimed context of the current generation.
if (closingGeneration != generation || State != GridMenuState.Captured) return;
Release(GridMenuState.None, GridInvalidation.MenuClosed); Diagnostics.Publish(); }
/// <summary>
/// Records the transition in the current diagnostics but does not publish them.
/// </summary>
void Release(GridMenuState state, GridInvalidation reason) { context?.Dispose(); context = null; Diagnostics.StateBefore = State; State = state; Diagnostics.StateAfter = state; Diagnostics.InvalidatedReason = reason; }
public void Dispose() { Release(GridMenuState.None, GridInvalidation.MenuClosed); }
}
}
