/*
 * Copies selected grid cells into a detached snapshot and ties a captured selection to the life of
 * the grid's context menu. ResultGridMenuLifetime watches WPF menu mode and native WM_CONTEXTMENU
 * messages on the UI thread and opens a ResultGridMenuSession when a grid owns the menu. It closes
 * that session later by session generation, so an older event cannot close a newer menu.
 * CaptureAsync then reads rows through the source, usually the frozen GridCommandContext, and
 * keeps checking that the grid and selection are unchanged.
 */
using System;
using System.Collections.Generic;
using SytaFen.Core.Localization;
using System.Data.SqlTypes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SytaFen.Core.DataScripting;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Threading;
namespace SytaFen.SsmsExtension.DataScripting { internal static class ResultGridCapture {
/// <summary>
/// Cancellation throws OperationCanceledException. A stale grid, a changed row count or a changed
/// selection throws InvalidOperationException, so no partial snapshot is ever returned. yieldUi is
/// awaited every 128 rows.
/// </summary>
internal static async Task<GridSnapshot> CaptureAsync(IResultGridSource source, Func<Task> yieldUi, CancellationToken token, DataScriptTrace trace) {
if (source == null || !source.IsCurrent) throw new InvalidOperationException(UiText.Get("Grid.Unavailable"));
long count = source.RowCount;
// A GridCommandContext supplies the selection frozen at menu open; any other source has its
// current ranges turned into a selection here.
GridSelection selection = source is GridCommandContext capturedCommand ? capturedCommand.Selection : GridSelection.Create(source.Ranges, count, source.ColumnCount);
int[] storage = selection.Columns.Select(source.StorageColumn).ToArray();
// Two display columns mapping to one storage column would make the snapshot ambiguous.
if (storage.Distinct().Count() != storage.Length) throw new InvalidOperationException(UiText.Get("Grid.AmbiguousMapping"));
ScriptColumn[] columns = storage.Select(source.Column).ToArray();
var rows = new List<object[]>(); long retained = 0; trace.Grid(source.ResultSetIndex, selection.FullRows, selection.Rows.Count, columns.Length);
foreach (long row in selection.Rows) {
token.ThrowIfCancellationRequested();
if (!source.IsCurrent || source.RowCount != count) throw new InvalidOperationException(UiText.Get("Grid.Changed"));
var values = new object[storage.Length];
for (int index = 0; index < storage.Length; index++) {
object value = source.Value(row, storage[index]);
// Non-null SQL wrappers become byte[] or string; null wrappers are kept as they are, so a SQL NULL
// stays recognizable.
if (value is SqlBytes sqlBytes && !sqlBytes.IsNull) value = sqlBytes.Value;
if (value is SqlBinary sqlBinary && !sqlBinary.IsNull) value = sqlBinary.Value;
if (value is SqlChars sqlChars && !sqlChars.IsNull) value = new string(sqlChars.Value);
if (value is SqlString sqlString && !sqlString.IsNull) value = sqlString.Value;
if (value is SqlXml sqlXml && !sqlXml.IsNull) value = sqlXml.Value;
// Copied so the snapshot shares no buffer with the grid.
if (value is byte[] bytes) value = (byte[])bytes.Clone();
// Rough size estimate: two bytes per char, the array length for bytes, and 32 for anything else.
// Example: a 1,000-char string adds 2,000 and an int adds 32; a total over 32 MiB aborts the
// capture.
retained += value is string text ? text.Length * 2L : value is byte[] data ? data.Length : 32;
if (retained > 32L * 1024 * 1024) throw new InvalidOperationException(UiText.Get("Grid.CaptureTooLarge"));
values[index] = value;
}
rows.Add(values);
// The selection can change only while the UI has control, so it is rechecked right after each
// yield.
if (rows.Count % 128 == 0) { await yieldUi(); if (source is GridCommandContext idleCommand && !idleCommand.SelectionMatches) throw new InvalidOperationException(UiText.Get("Grid.SelectionChanged")); }
}
token.ThrowIfCancellationRequested();
// Catches changes made after the last yield, since the final rows may end without one.
if (!source.IsCurrent || (source is GridCommandContext liveCommand && !liveCommand.SelectionMatches)) throw new InvalidOperationException(UiText.Get("Grid.Changed"));
return new GridSnapshot(source.ResultSetIndex, columns, rows); }
} }

namespace SytaFen.SsmsExtension.DataScripting {
/// <summary>
/// Must be created on the UI thread: the hooks cover only that thread and the timer runs on its
/// dispatcher.
/// </summary>
internal sealed class ResultGridMenuLifetime : IDisposable {
private const int WmContextMenu = 0x007B; delegate IntPtr HookCallback(int code, IntPtr wParam, IntPtr lParam);
/// <summary>
/// Layout of the Win32 CWPSTRUCT passed to WH_CALLWNDPROC hooks.
/// </summary>
[StructLayout(LayoutKind.Sequential)] struct CallWindowMessage { internal IntPtr LParam, WParam; internal uint Message; internal IntPtr Window; }
/// <summary>
/// Layout of the Win32 CWPRETSTRUCT passed to WH_CALLWNDPROCRET hooks.
/// </summary>
[StructLayout(LayoutKind.Sequential)] struct ReturnWindowMessage { internal IntPtr Result, LParam, WParam; internal uint Message; internal IntPtr Window; }
[StructLayout(LayoutKind.Sequential)] struct GuiThreadInfo { internal int Size; internal uint Flags; internal IntPtr Active, Focus, Capture, MenuOwner, MoveSize, Caret; internal int Left, Top, Right, Bottom; }
[DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
[DllImport("user32.dll")] static extern IntPtr SetWindowsHookEx(int hook, HookCallback callback, IntPtr module, uint thread);
[DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hook);
[DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
[DllImport("user32.dll")] static extern bool GetGUIThreadInfo(uint thread, ref GuiThreadInfo info);
/// <summary>
/// before and after hold the hook delegates for as long as native code may call them; without these
/// fields the delegates could be garbage-collected while still hooked.
/// </summary>
readonly ResultGridMenuSession session; readonly Dispatcher dispatcher; readonly InputManager input; readonly HookCallback before, after; readonly DispatcherTimer timer; readonly Func<IntPtr, IResultGridSource> discoverOwner;
/// <summary>
/// menuOwner is the window that received WM_CONTEXTMENU for an open native grid menu, and zero
/// otherwise; nativeGeneration is the session generation that menu opened.
/// </summary>
IntPtr beforeHook, afterHook, menuOwner; long nativeGeneration;
NativeMenuOwnershipTrace ownership; IntPtr ownershipReceiver;
bool disposed;
internal ResultGridMenuLifetime(ResultGridMenuSession session, Func<IntPtr, IResultGridSource> discoverOwner = null) {
this.session = session; dispatcher = Dispatcher.CurrentDispatcher; input = InputManager.Current; this.discoverOwner = discoverOwner;
input.EnterMenuMode += EnterMenu; input.LeaveMenuMode += LeaveMenu;
before = BeforeMessage; after = AfterMessage;
// Hook type 4 is WH_CALLWNDPROC and type 12 is WH_CALLWNDPROCRET, both limited to this thread.
beforeHook = SetWindowsHookEx(4, before, IntPtr.Zero, GetCurrentThreadId());
afterHook = SetWindowsHookEx(12, after, IntPtr.Zero, GetCurrentThreadId());
// One hook alone cannot pair a menu's open with its return, so a partial install is undone.
if (beforeHook == IntPtr.Zero || afterHook == IntPtr.Zero) Unhook();
timer = new DispatcherTimer(DispatcherPriority.ContextIdle, dispatcher) { Interval = TimeSpan.FromMilliseconds(100) }; timer.Tick += CheckClosed;
}
internal bool NativeObserversActive { get { return beforeHook != IntPtr.Zero && afterHook != IntPtr.Zero; } }
internal bool QueryStatus(int command) {
if (command == PackageIds.GridInsertCommand || command == PackageIds.GridDataScriptCommand) { try { ownership?.ObserveCommandStatus(); } catch (Exception) { } }
if (ResultGridMenuSession.IsGenerator(command)) return true;
bool hadSession = session.HasContext;
// Discovery is skipped while a native menu owner is set, because that menu already opened the
// session.
bool enabled = session.QueryStatus(command, menuOwner == IntPtr.Zero);
if (!hadSession && menuOwner == IntPtr.Zero) session.Diagnostics.DiscoveryStage = GridDiscoveryStage.Status;
session.Diagnostics.Enabled = true; session.Diagnostics.Publish();
if (session.HasContext) timer.Start();
return enabled;
}
void EnterMenu(object sender, EventArgs args) { if (disposed || menuOwner != IntPtr.Zero || session.HasContext) return;
session.Open(publish:false);
session.Diagnostics.DiscoveryStage = GridDiscoveryStage.WpfMenu;
timer.Start(); }
void LeaveMenu(object sender, EventArgs args) {
if (menuOwner == IntPtr.Zero) CloseLater(session.Generation);
}
/// <summary>
/// ContextIdle runs after higher-priority dispatcher work, such as a command invoked from the menu.
/// Close then does nothing unless the generation still matches and the state is still Captured.
/// </summary>
void CloseLater(long generation) { dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => { if (!disposed) session.Close(generation); })); }
void CheckClosed(object sender, EventArgs args) {
if (!session.HasContext || session.State == GridMenuState.CommandRunning) { timer.Stop(); return; }
var info = new GuiThreadInfo { Size = Marshal.SizeOf(typeof(GuiThreadInfo)) };
// 0x1c covers GUI_INMENUMODE, GUI_SYSTEMMENUMODE and GUI_POPUPMENUMODE, so any native menu loop on
// this thread counts as open.
bool menuActive = GetGUIThreadInfo(GetCurrentThreadId(), ref info) && (info.Flags & 0x1cu) != 0;
if (menuOwner == IntPtr.Zero && !input.IsInMenuMode && !menuActive) { timer.Stop(); CloseLater(session.Generation); }
}
/// <summary>
/// Hook callbacks record errors instead of throwing, and they always pass the message on with
/// CallNextHookEx.
/// </summary>
IntPtr BeforeMessage(int code, IntPtr wParam, IntPtr lParam) {
ObserveOwnershipBefore(code, lParam);
try { if (!disposed && code >= 0 && menuOwner == IntPtr.Zero) {
var data = (CallWindowMessage)Marshal.PtrToStructure(lParam, typeof(CallWindowMessage));
if (data.Message == WmContextMenu) {
// wParam is the window that was clicked and Window is the receiver. With an injected
// discoverOwner, the clicked window is tried first and then the receiver.
NativeGridMenuOrigin nativeOrigin = discoverOwner == null ? NativeGridMenuOrigin.Discover(data.Window, data.WParam) : null;
IResultGridSource owner = nativeOrigin?.Source ?? discoverOwner?.Invoke(data.WParam) ?? discoverOwner?.Invoke(data.Window);
// A recognized origin opens the session even without a source, which leaves its State as None.
if (owner != null || nativeOrigin?.Recognized == true) {
menuOwner = data.Window; session.Open(owner, false, false);
nativeGeneration = session.Generation;
session.Diagnostics.DiscoveryPath = nativeOrigin?.Path ?? "native-message-source"; session.Diagnostics.DiscoveryRejection = nativeOrigin?.Rejection ?? "none"; session.Diagnostics.DiscoveryStage = GridDiscoveryStage.NativeOwner;
timer.Start();
try { ownership?.Publish(); } catch (Exception) { }
}
} } } catch (Exception error) { DataScriptTrace.RecordHostFailure(error); }
return CallNextHookEx(IntPtr.Zero, code, wParam, lParam); }
IntPtr AfterMessage(int code, IntPtr wParam, IntPtr lParam) {
ObserveOwnershipAfter(code, lParam);
// The native menu ends when the same receiver returns from WM_CONTEXTMENU.
try { if (!disposed && code >= 0 && menuOwner != IntPtr.Zero) {
var data = (ReturnWindowMessage)Marshal.PtrToStructure(lParam, typeof(ReturnWindowMessage));
if (data.Message == WmContextMenu && data.Window == menuOwner) { menuOwner = IntPtr.Zero; CloseLater(nativeGeneration); }
} } catch (Exception error) { DataScriptTrace.RecordHostFailure(error); }
return CallNextHookEx(IntPtr.Zero, code, wParam, lParam); }
void ObserveOwnershipBefore(int code, IntPtr data) { try {
if (disposed || code < 0) return;
var message = (CallWindowMessage)Marshal.PtrToStructure(data, typeof(CallWindowMessage));
// Only the first receiver is traced, until it returns. 0x0117 is WM_INITMENUPOPUP, sent when a
// native popup is about to show.
if (message.Message == WmContextMenu && ownershipReceiver == IntPtr.Zero) { ownershipReceiver = message.Window; ownership = NativeMenuOwnershipTrace.TryCapture(message.Window, message.WParam); }
else if (message.Message == 0x0117) ownership?.ObserveNativePopup();
} catch (Exception) { } }
void ObserveOwnershipAfter(int code, IntPtr data) { try {
if (disposed || code < 0 || ownershipReceiver == IntPtr.Zero) return;
var message = (ReturnWindowMessage)Marshal.PtrToStructure(data, typeof(ReturnWindowMessage));
if (message.Message == WmContextMenu && message.Window == ownershipReceiver) { ownership = null; ownershipReceiver = IntPtr.Zero; }
} catch (Exception) { } }
public void Dispose() {
// Repeated calls do nothing. Every hook callback checks disposed, so any late callbacks are
// ignored.
if (disposed) return; disposed = true; timer.Stop(); timer.Tick -= CheckClosed; ownership = null; ownershipReceiver = IntPtr.Zero; input.EnterMenuMode -= EnterMenu; input.LeaveMenuMode -= LeaveMenu; Unhook(); session.Dispose(); }
void Unhook() { if (beforeHook != IntPtr.Zero) UnhookWindowsHookEx(beforeHook); if (afterHook != IntPtr.Zero) UnhookWindowsHookEx(afterHook); beforeHook = afterHook = IntPtr.Zero; }
}
}
