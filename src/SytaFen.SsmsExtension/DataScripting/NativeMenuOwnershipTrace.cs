/*
 * Records a size-limited text trace of the windows, controls and menus around a context-menu
 * invocation. It follows native parent and owner window chains through user32 and walks the
 * managed WinForms and WPF object graphs it finds there. TryCapture or CaptureObjects builds a
 * trace. ObserveCommandStatus then adds, once, the menu-owner chain reported by GetGUIThreadInfo
 * and publishes. ObserveNativePopup and PublishIfConfirmed publish only after that status step has
 * run. Publishing replaces a static string that Latest reads from any thread. Node, character and
 * failure counters and the visited list are shared by every walk in one trace, so the limits apply
 * to the trace as a whole.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using SytaFen.Core.DataScripting;
using SytaFen.Core.Localization;
using OleCommandTarget = Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget;
using WinForms = System.Windows.Forms;
using WindowsMedia = System.Windows.Media;

namespace SytaFen.SsmsExtension.DataScripting
{
    /// <summary>
    /// One instance gathers evidence for a single invocation. Its summary fields start as
    /// placeholder strings and are overwritten as matching objects are met, so later observations
    /// replace earlier ones.
    /// </summary>
    internal sealed class NativeMenuOwnershipTrace
    {
        /// <summary>
        /// Caps the steps along each native parent or owner chain and the edge depth of each
        /// managed walk.
        /// </summary>
        internal const int MaximumDepth = 6;
        /// <summary>
        /// Node budget shared by all walks and native observations of one trace, counted in nodes;
        /// once reached, further work only sets truncated.
        /// </summary>
        internal const int MaximumNodes = 40;
        internal const int MaximumTypeLength = 240;
        /// <summary>
        /// Budget for the entry lines; each entry is charged its length plus 2 for the line break
        /// AppendLine adds.
        /// </summary>
        internal const int MaximumEvidenceChars = 12000;
        /// <summary>
        /// Text returned by Latest before any trace has published.
        /// </summary>
        private static string latest = "Latest Results Grid ownership probe: not-observed\r\n";
        private static long nextInvocation;
        private readonly List<string> entries = new List<string>();
        /// <summary>
        /// Weak references let the trace record identity without keeping UI objects alive; the
        /// lookup compares Target by reference.
        /// </summary>
        private readonly List<WeakReference> visited = new List<WeakReference>();
        /// <summary>
        /// Each trace gets a distinct number, starting at 1, taken atomically from the shared
        /// counter.
        /// </summary>
        private readonly long invocation = Interlocked.Increment(ref nextInvocation);
        private string menuType = "not-exposed";
        private string ownerType = "none";
        private string ownerItemType = "none";
        private string sourceType = "none";
        private string paneType = "none";
        private string windowType = "none";
        private bool truncated, winForms, wpf, ole, statusObserved, nativePopup;
        private int nodes, failures, evidenceChars;

        [DllImport("user32.dll")] private static extern IntPtr GetParent(IntPtr window);
        [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr window, uint command);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
        [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")] private static extern bool GetGUIThreadInfo(uint thread, ref GuiThreadInfo info);

        internal static string Latest() => Volatile.Read(ref latest);

        /// <summary>
        /// Native walking is wrapped so that a trace is still returned and counts the failure. The
        /// receiver gets both parent and owner chains; the message source gets parents only.
        /// </summary>
        internal static NativeMenuOwnershipTrace TryCapture(IntPtr receiver, IntPtr source)
        {
            var trace = new NativeMenuOwnershipTrace();
            try
            {
                trace.NativeChain(receiver, "receiver", true);
                trace.NativeChain(source, "message-source", false);
            }
            catch (Exception error) { trace.Failure(error); }
            return trace;
        }

        /// <summary>
        /// No outer try is needed here because Walk catches exceptions per node. sourceType set
        /// from source may later be replaced by a menu's source control found during the walks.
        /// </summary>
        internal static NativeMenuOwnershipTrace CaptureObjects(
            object receiver, object source, object menu = null)
        {
            var trace = new NativeMenuOwnershipTrace();
            if (source != null) trace.sourceType = TypeName(source.GetType());
            trace.Walk(receiver, "receiver"); trace.Walk(source, "message-source");
            if (menu != null) { trace.menuType = TypeName(menu.GetType()); trace.Walk(menu, "menu"); }
            return trace;
        }

        /// <summary>
        /// The seen set is shared by the parent and owner loops, so an owner already visited as a
        /// parent ends the owner chain. Either loop stops at the first window whose creating thread
        /// differs from the calling thread. With MaximumDepth 6, depths 0 to 5 are observed, and
        /// truncated is set only if a seventh window is still waiting after depth 5.
        /// </summary>
        private void NativeChain(IntPtr handle, string role, bool includeOwners)
        {
            if (handle == IntPtr.Zero) { Add(role + "-type=none"); return; }
            var seen = new HashSet<IntPtr>();
            IntPtr parent = handle;
            uint process;
            for (int depth = 0; parent != IntPtr.Zero && depth < MaximumDepth; depth++)
            {
                if (!seen.Add(parent) || GetWindowThreadProcessId(parent, out process) != GetCurrentThreadId()) break;
                ObserveWindow(parent, role + ".native-parent-" + depth);
                parent = GetParent(parent);
                if (depth == MaximumDepth - 1 && parent != IntPtr.Zero) truncated = true;
            }
            if (!includeOwners) return;
            // The owner chain starts from the original handle's owner, not from the owners of its
            // parents.
            IntPtr owner = GetWindow(handle, 4); // GW_OWNER
            for (int depth = 0; owner != IntPtr.Zero && depth < MaximumDepth; depth++)
            {
                if (!seen.Add(owner) || GetWindowThreadProcessId(owner, out process) != GetCurrentThreadId()) break;
                ObserveWindow(owner, role + ".native-owner-" + depth);
                owner = GetWindow(owner, 4);
                if (depth == MaximumDepth - 1 && owner != IntPtr.Zero) truncated = true;
            }
        }

        /// <summary>
        /// A handle is tried first as a WinForms control and then as a WPF HwndSource. Only when
        /// neither applies does this method count a node itself; otherwise Walk does the counting.
        /// Only the first parent of the message source or the menu owner fills sourceType or
        /// ownerType.
        /// </summary>
        private void ObserveWindow(IntPtr handle, string role)
        {
            if (nodes >= MaximumNodes) { truncated = true; return; }
            var control = WinForms.Control.FromHandle(handle);
            if (control != null)
            {
                if (role == "message-source.native-parent-0") sourceType = TypeName(control.GetType());
                if (role == "menu-owner.native-parent-0") ownerType = TypeName(control.GetType());
                Walk(control, role);
                return;
            }
            var source = System.Windows.Interop.HwndSource.FromHwnd(handle);
            if (source != null)
            {
                Walk(source, role + ".presentation-source");
                Walk(source.RootVisual, role + ".root-visual");
                return;
            }
            nodes++;
            Add(role + "-type=unmanaged-or-not-exposed");
        }

        /// <summary>
        /// The flag makes this run at most once per trace. Publish runs even when the native query
        /// throws, so the failure count is still reported.
        /// </summary>
        internal void ObserveCommandStatus()
        {
            if (statusObserved) return;
            statusObserved = true;
            try
            {
                // GetGUIThreadInfo requires the structure size to be set before the call.
                var info = new GuiThreadInfo { Size = Marshal.SizeOf(typeof(GuiThreadInfo)) };
                if (GetGUIThreadInfo(GetCurrentThreadId(), ref info) && info.MenuOwner != IntPtr.Zero)
                    NativeChain(info.MenuOwner, "menu-owner", true);
            }
            catch (Exception error) { Failure(error); }
            Publish();
        }

        /// <summary>
        /// The popup flag is always kept, but publishing waits until command status has been
        /// observed.
        /// </summary>
        internal void ObserveNativePopup()
        {
            nativePopup = true;
            PublishIfConfirmed();
        }

        internal void PublishIfConfirmed()
        {
            if (statusObserved) Publish();
        }

        /// <summary>
        /// The whole text is built first and then swapped in atomically, so Latest never sees a
        /// partly written report.
        /// </summary>
        internal void Publish() => Interlocked.Exchange(ref latest, Format());

        /// <summary>
        /// Breadth-first walk from one root. Null values and objects seen earlier in this trace
        /// still use a node and produce an entry, but are not expanded.
        /// </summary>
        private void Walk(object root, string role)
        {
            var queue = new Queue<Tuple<object, string, int>>();
            queue.Enqueue(Tuple.Create(root, role, 0));
            while (queue.Count > 0)
            {
                if (nodes >= MaximumNodes) { truncated = true; return; }
                var scheduled = queue.Dequeue();
                var value = scheduled.Item1; var path = scheduled.Item2; var depth = scheduled.Item3;
                if (value == null) { nodes++; Add(path + "-type=none"); continue; }
                if (visited.Any(prior => prior.Target == value))
                {
                    nodes++;
                    Add(path + "-type=" + TypeName(value.GetType()) + "; previously-observed=True");
                    continue;
                }
                visited.Add(new WeakReference(value)); nodes++;
                try
                {
                    var type = value.GetType(); var type_name = TypeName(type); Add(path + "-type=" + type_name);
                    Contracts(type, path);
                    if (value is OleCommandTarget)
                    {
                        ole = true;
                        Add(path + "-contract=" + typeof(OleCommandTarget).FullName);
                    }
                    // The getter runs immediately, so side effects in readers happen when the edge
                    // is queued. An edge is refused when depth is used up or when queued plus
                    // counted nodes would reach the budget; for example, 35 nodes plus 5 queued
                    // items blocks any new edge. A throwing getter counts as a failure and the
                    // edge is skipped.
                    void Edge(string edge, Func<object> read)
                    {
                        if (depth >= MaximumDepth || queue.Count + nodes >= MaximumNodes) { truncated = true; return; }
                        try { queue.Enqueue(Tuple.Create(read(), path + "." + edge, depth + 1)); }
                        catch (Exception error) { Failure(error); }
                    }
                    if (value is WinForms.Control control)
                    {
                        // ownerType takes the first WinForms control seen only while it is still
                        // unset; a later ToolStripItem owner overrides it unconditionally.
                        winForms = true; if (ownerType == "none") ownerType = type_name;
                        if (control is WinForms.Form) windowType = type_name;
                        // The last TabPage or ContainerControl walked wins as the pane type.
                        if (control is WinForms.TabPage || control is WinForms.ContainerControl) paneType = type_name;
                        Edge("parent", () => control.Parent);
                        if (control is WinForms.Form form) Edge("window-owner", () => form.Owner);
                        if (control.ContextMenuStrip != null) Edge("configured-menu", () => control.ContextMenuStrip);
                        if (control is WinForms.IContainerControl container) Edge("container-active", () => container.ActiveControl);
                        if (control is WinForms.TabControl tabs) Edge("selected-page", () => tabs.SelectedTab);
                        if (control is WinForms.ContextMenuStrip menu)
                        {
                            // The menu type is recorded only for a menu that reports a source
                            // control.
                            if (menu.SourceControl != null) { menuType = type_name; sourceType = TypeName(menu.SourceControl.GetType()); }
                            Edge("source-control", () => menu.SourceControl);
                        }
                        if (control is WinForms.ToolStripDropDown dropDown)
                        {
                            if (dropDown.OwnerItem != null) ownerItemType = TypeName(dropDown.OwnerItem.GetType());
                            Edge("owner-item", () => dropDown.OwnerItem);
                        }
                    }
                    if (value is WinForms.ToolStripItem item)
                    {
                        winForms = true; if (item.Owner != null) ownerType = TypeName(item.Owner.GetType());
                        Edge("owner", () => item.Owner); Edge("owner-item", () => item.OwnerItem);
                    }
                    if (value is System.Windows.DependencyObject dependency)
                    {
                        wpf = true;
                        if (value is System.Windows.Window) windowType = type_name;
                        if (value is System.Windows.Window window) Edge("window-owner", () => window.Owner);
                        if (value is System.Windows.Controls.ContextMenu menu)
                        {
                            if (menu.IsOpen) menuType = type_name;
                            if (menu.PlacementTarget != null) sourceType = TypeName(menu.PlacementTarget.GetType());
                            Edge("placement-target", () => menu.PlacementTarget);
                        }
                        if (value is System.Windows.FrameworkElement element) Edge("logical-parent", () => element.Parent);
                        // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so the edge
                        // is added only for those types.
                        if (value is WindowsMedia.Visual || value is WindowsMedia.Media3D.Visual3D)
                            Edge("visual-parent", () => WindowsMedia.VisualTreeHelper.GetParent(dependency));
                        if (value is System.Windows.Controls.MenuItem menuItem)
                            Edge("items-owner", () =>
                            {
                                var owner = System.Windows.Controls.ItemsControl.ItemsControlFromItemContainer(menuItem);
                                if (owner != null) ownerType = TypeName(owner.GetType());
                                if (owner is System.Windows.Controls.MenuItem) ownerItemType = TypeName(owner.GetType());
                                return owner;
                            });
                    }
                }
                catch (Exception error) { Failure(error); }
            }
        }

        /// <summary>
        /// Checks the type and up to 15 of its base types. Among the first 64 interfaces, at most 8
        /// matching ones are listed.
        /// </summary>
        private void Contracts(Type type, string path)
        {
            int count = 0;
            for (Type current = type; current != null && count < 16; current = current.BaseType, count++)
                if (IsGridContract(current)) Add(path + "-grid-result-base=" + TypeName(current));
            foreach (var contract in type.GetInterfaces().Take(64)
                .Where(IsGridContract).Take(8)) Add(path + "-grid-result-interface=" + TypeName(contract));
        }

        /// <summary>
        /// Matches any type in the grid UI namespace, the result-set class by full name, or any
        /// interface in the query-execution namespace.
        /// </summary>
        private static bool IsGridContract(Type type) =>
            type.Namespace == "Microsoft.SqlServer.Management.UI.Grid"
            || type.FullName == "Microsoft.SqlServer.Management.QueryExecution.QEResultSet"
            || (type.IsInterface && type.Namespace == "Microsoft.SqlServer.Management.QueryExecution");

        /// <summary>
        /// A generic type is reduced to its definition, so List&lt;int&gt; becomes
        /// System.Collections.Generic.List`1. Names longer than 240 characters, or containing any
        /// character outside letters, digits, '.', '_', '+' and '`', become a fixed marker.
        /// </summary>
        internal static string TypeName(Type type)
        {
            if (type.IsGenericType) type = type.GetGenericTypeDefinition();
            string name = type.FullName ?? type.Name;
            if (name.Length > MaximumTypeLength || name.Any(c =>
                !(c >= 'A' && c <= 'Z') && !(c >= 'a' && c <= 'z') && !(c >= '0' && c <= '9')
                && c != '.' && c != '_' && c != '+' && c != '`')) return "unrepresentable-runtime-type";
            return name;
        }

        /// <summary>
        /// Every failure is counted, but only the first three exception types are listed.
        /// </summary>
        private void Failure(Exception error)
        {
            failures++; if (failures <= 3) Add("probe-exception-type=" + TypeName(error.GetType()));
        }

        /// <summary>
        /// An entry that does not fit is dropped and truncated is set, yet a shorter later entry
        /// can still fit. For example, at 11990 characters a 9-character entry needs
        /// 11990+9+2=12001 and is dropped.
        /// </summary>
        private void Add(string entry)
        {
            if (evidenceChars + entry.Length + 2 > MaximumEvidenceChars) { truncated = true; return; }
            entries.Add(entry); evidenceChars += entry.Length + 2;
        }

        /// <summary>
        /// Produces three summary lines followed by the entries in the order they were added.
        /// </summary>
        internal string Format()
        {
            var output = new System.Text.StringBuilder("Latest Results Grid ownership probe:\r\n");
            output.AppendLine("result-grid-probe-invocation=" + invocation
                + ", temporary-probe=True, invocation-origin=WM_CONTEXTMENU"
                + ", vs-command-status-observed=" + statusObserved
                + ", native-popup-message-observed=" + nativePopup);
            output.AppendLine("menu-runtime-type=" + menuType + ", owner-runtime-type=" + ownerType
                + ", owner-item-runtime-type=" + ownerItemType + ", source-control-runtime-type=" + sourceType
                + ", hosting-pane-runtime-type=" + paneType + ", hosting-window-runtime-type=" + windowType);
            output.AppendLine("winforms-observed=" + winForms + ", wpf-observed=" + wpf
                + ", ole-command-target-observed=" + ole + ", probe-node-count=" + nodes
                + ", probe-max-depth=" + MaximumDepth + ", probe-truncated=" + truncated
                + ", probe-failure-count=" + failures);
            foreach (var entry in entries) output.AppendLine(entry);
            return output.ToString();
        }

        /// <summary>
        /// Field order matches the Win32 GUITHREADINFO layout, with its rectangle inlined as four
        /// ints. The default sequential struct layout keeps that order for marshaling.
        /// </summary>
        private struct GuiThreadInfo
        {
            internal int Size; internal uint Flags; internal IntPtr Active, Focus, Capture,
                MenuOwner, MoveSize, Caret; internal int Left, Top, Right, Bottom;
        }
    }
}
