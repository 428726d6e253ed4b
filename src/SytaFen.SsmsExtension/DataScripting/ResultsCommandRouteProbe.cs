/*
 * Records how Results Grid commands reach the package, as a diagnostic text report. Bind attaches
 * one probe to each OleMenuCommandService, kept in a weak table, and hooks BeforeQueryStatus on
 * the submenu owner and the two grid commands. CreateCommand also wraps their Exec handlers. Each
 * hooked call runs Observe, which lists the ids seen, walks the service's ParentTarget chain,
 * reads the active selection context and scans the managed stack. It then publishes the report
 * into the shared static string that Latest returns. InitializeAsync supplies the selection
 * delegate that the context reads use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace SytaFen.SsmsExtension.DataScripting
{
    // Exact source-only probe. It never probes SSMS methods, synthesizes commands,
    // inspects UI shortcuts, or executes the native submenu.
    internal sealed class ResultsCommandRouteProbe
    {
        /// <summary>
        /// Id of the submenu owner in PackageIds.CommandSet. Includes accepts it along with the two
        /// grid command ids.
        /// </summary>
        internal const int SubmenuId = 8196;
        /// <summary>
        /// Caps how many ParentTarget objects CaptureRoute records.
        /// </summary>
        internal const int MaximumRouteDepth = 8;
        /// <summary>
        /// Keyed weakly by service, so there is one probe per service and the table does not keep a
        /// service alive.
        /// </summary>
        private static readonly ConditionalWeakTable<OleMenuCommandService, ResultsCommandRouteProbe> Probes = new ConditionalWeakTable<OleMenuCommandService, ResultsCommandRouteProbe>();
        /// <summary>
        /// Shared by every probe, and the last write wins. The initial text reports that nothing is
        /// bound yet.
        /// </summary>
        private static string latest = "Latest Results Grid command route:\r\nresults-command-probe-bound=no\r\nresults-command-query-status-seen=no\r\nresults-command-exec-seen=no\r\n";
        /// <summary>
        /// Ids whose BeforeQueryStatus is already hooked, so that each id is hooked at most once
        /// per probe.
        /// </summary>
        private readonly HashSet<int> bound = new HashSet<int>();
        private readonly HashSet<int> queried = new HashSet<int>();
        private readonly HashSet<int> executed = new HashSet<int>();
        /// <summary>
        /// Returns null until InitializeAsync or Bind replaces it, so the context reads report
        /// "none".
        /// </summary>
        private Func<uint, object> selection = _ => null;
        private Func<object, int, object> property = ReadFrameProperty;
        /// <summary>
        /// Copied into every report. It stays "none" unless InitializeAsync fails.
        /// </summary>
        private string initializationFailure = "none";
        /// <summary>
        /// Set during Observe, so a nested Observe call made while the report is being built
        /// returns at once.
        /// </summary>
        private bool observing;

        /// <summary>
        /// Volatile.Read pairs with the Interlocked.Exchange writes, so callers get a whole,
        /// current report string.
        /// </summary>
        internal static string Latest() { return Volatile.Read(ref latest); }
        /// <summary>
        /// A null id, another command set, or any other id gives false.
        /// </summary>
        internal static bool Includes(CommandID id) { return id != null && id.Guid == PackageIds.CommandSet && (id.ID == SubmenuId || id.ID == PackageIds.GridInsertCommand || id.ID == PackageIds.GridDataScriptCommand); }

        internal static async Task InitializeAsync(AsyncPackage package)
        {
            // Bind the IDE selection monitor once. This is read-only identity
            // discovery and never probes SSMS methods, shortcuts, or UIElements.
            await package.JoinableTaskFactory.SwitchToMainThreadAsync();
            // If the service is not an OleMenuCommandService, nothing is bound.
            if (await package.GetServiceAsync(typeof(IMenuCommandService)) is OleMenuCommandService service)
            {
                var probe = Bind(service);
                try
                {
                    var monitor = await package.GetServiceAsync(typeof(SVsShellMonitorSelection)) as IVsMonitorSelection;
                    // The probe stays bound with the null-returning selection delegate, and the
                    // reason appears in later reports.
                    if (monitor == null) { probe.initializationFailure = "selection-service-unavailable"; return; }
                    // Element values are read on the UI thread only.
                    probe.selection = id => { ThreadHelper.ThrowIfNotOnUIThread(nameof(InitializeAsync)); return monitor.GetCurrentElementValue(id, out var value) < 0 ? null : value; };
                }
                catch (Exception failure) { probe.initializationFailure = Name(failure); }
            }
        }

        /// <summary>
        /// Repeated calls return the same probe for a service. A delegate is replaced only when a
        /// non-null one is passed.
        /// </summary>
        internal static ResultsCommandRouteProbe Bind(OleMenuCommandService service, Func<uint, object> selection = null, Func<object, int, object> property = null)
        {
            var probe = Probes.GetValue(service, _ => new ResultsCommandRouteProbe());
            if (selection != null) probe.selection = selection;
            if (property != null) probe.property = property;
            var owner = new CommandID(PackageIds.CommandSet, SubmenuId);
            if (service.FindCommand(owner) == null)
            {
                // Register the submenu owner command only when no handler exists yet.
                service.AddCommand(CreateCommand(service, delegate { }, owner));
            }
            // Attach the probe to each results command already registered.
            foreach (var commandId in new[] { SubmenuId, PackageIds.GridInsertCommand, PackageIds.GridDataScriptCommand })
                if (service.FindCommand(new CommandID(PackageIds.CommandSet, commandId)) is OleMenuCommand command) probe.Attach(service, command);
            return probe;
        }

        /// <summary>
        /// Ids outside the results set get a plain command. Results ids get an Exec wrapper that
        /// calls Observe before the real handler, so the report is published even if the handler
        /// throws.
        /// </summary>
        internal static OleMenuCommand CreateCommand(OleMenuCommandService service, EventHandler invoke, CommandID id)
        {
            if (!Includes(id)) return new OleMenuCommand(invoke, id);
            var probe = Probes.GetValue(service, _ => new ResultsCommandRouteProbe());
            var command = new OleMenuCommand((sender, args) => { probe.Observe(service, id, true, sender, args); invoke(sender, args); }, id);
            probe.Attach(service, command);
            return command;
        }

        private void Attach(OleMenuCommandService service, OleMenuCommand command)
        {
            // bound.Add returns false for an id already attached, which stops a second
            // BeforeQueryStatus hook.
            if (!Includes(command.CommandID) || !bound.Add(command.CommandID.ID)) return;
            command.BeforeQueryStatus += (sender, args) => Observe(service, command.CommandID, false, sender, args);
            // Writes the "bound" report only while no query or exec has been seen, so it never
            // overwrites a fuller report from Observe.
            if (queried.Count == 0 && executed.Count == 0)
                Interlocked.Exchange(ref latest, "Latest Results Grid command route:\r\nresults-command-probe-bound=yes\r\nresults-command-query-status-seen=no\r\nresults-command-exec-seen=no\r\nresults-command-service-type=" + Name(service) + "\r\nresults-command-registered-ids=" + Ids(bound) + "\r\n");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Observe(OleMenuCommandService service, CommandID id, bool exec, object sender, EventArgs args)
        {
            // Ids outside the results set and nested calls are ignored.
            if (!Includes(id) || observing) return; observing = true;
            StringBuilder report = new StringBuilder("Latest Results Grid command route:\r\n");
            try
            {
                // The id is recorded before the report is built, so the seen flags and id lists
                // include this call.
                if (exec) executed.Add(id.ID); else queried.Add(id.ID);
                report.AppendLine("results-command-probe-bound=yes");
                report.AppendLine("results-command-query-status-seen=" + Yes(queried.Count != 0));
                report.AppendLine("results-command-exec-seen=" + Yes(executed.Count != 0));
                report.AppendLine("results-command-event=" + (exec ? "Exec-handler" : "BeforeQueryStatus"));
                report.AppendLine("results-command-group=" + PackageIds.CommandSet.ToString("D"));
                report.AppendLine("results-command-id=0x" + id.ID.ToString("X4"));
                report.AppendLine("results-command-registered-ids=" + Ids(bound));
                report.AppendLine("results-command-queried-ids=" + Ids(queried));
                report.AppendLine("results-command-executed-ids=" + Ids(executed));
                report.AppendLine("results-command-service-type=" + Name(service));
                report.AppendLine("results-command-target-runtime-type=" + Name(service));
                report.AppendLine("results-command-target-role=handling-package-menu-service");
                report.AppendLine("results-command-callback-sender-type=" + Name(sender));
                report.AppendLine("results-command-callback-args-type=" + Name(args));
                report.AppendLine("results-command-menu-source-object=not-exposed-by-callback-contract");
                report.AppendLine("results-command-origin-kind=unknown");
                report.AppendLine("results-command-origin-basis=native-menu-caller-not-exposed");
                report.AppendLine("results-command-initialization-failure-type=" + initializationFailure);
                // Each capture appends lines. If one throws, the catch adds a failure line and the
                // rest are skipped.
                CaptureRoute(service, report);
                CaptureActiveContext(report);
                CaptureStack(report);
            }
            catch (Exception failure) { report.AppendLine("results-command-probe-failure-type=" + Name(failure)); }
            finally { Interlocked.Exchange(ref latest, report.ToString()); observing = false; }
        }

        /// <summary>
        /// Example walk: service, then a parent service, then an object that is not a menu service.
        /// Route types 0 to 2 are listed, the terminal is "next-target-not-exposed", and the depth
        /// is 3. A chain that ends in null leaves the terminal as "none".
        /// </summary>
        private static void CaptureRoute(OleMenuCommandService service, StringBuilder report)
        {
            // ParentTarget is the menu service routing graph. It can be long
            // or cyclic, so retain object identity and bounded type evidence only.
            var path = new List<object>();
            object current = service;
            string candidate = "none", terminal = "none";
            report.AppendLine("results-command-next-target-runtime-type=" + Name(service.ParentTarget));
            while (current != null && path.Count < MaximumRouteDepth)
            {
                // Identity is compared with ReferenceEquals, so objects that override Equals
                // cannot be mistaken for a repeat.
                if (path.Any(existing => ReferenceEquals(existing, current))) { terminal = "cycle"; break; }
                int index = path.Count; path.Add(current);
                report.AppendLine("results-command-route-type-" + index.ToString(System.Globalization.CultureInfo.InvariantCulture) + "=" + Name(current));
                // If several route objects match a grid contract, the candidate names the last
                // one.
                if (GridContract(current.GetType()) is string contract) { candidate = Name(current); report.AppendLine("results-command-grid-candidate-contract=" + contract); }
                // Only a managed menu service exposes a next ParentTarget.
                if (!(current is OleMenuCommandService target)) { terminal = "next-target-not-exposed"; break; }
                current = target.ParentTarget;
                // Marks "depth-limit" only when another target exists after eight have been
                // recorded. The loop condition then ends the walk.
                if (current != null && path.Count == MaximumRouteDepth) terminal = "depth-limit";
            }
            report.AppendLine("results-command-routing-depth=" + path.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            report.AppendLine("results-command-route-evidence=service-public-ParentTarget-chain-not-upstream-callers");
            report.AppendLine("results-command-route-terminal=" + terminal);
            report.AppendLine("results-command-grid-candidate-type=" + candidate);
            report.AppendLine("results-command-grid-candidate-found=" + Yes(candidate != "none"));
        }

        private void CaptureActiveContext(StringBuilder report)
        {
            // Uses only public selection and frame-property IDs.
            object Read(Func<object> read)
            {
                // Each read is guarded on its own. A failure adds a line and yields null, so the
                // other reads still run.
                try { return read(); }
                catch (Exception failure) { report.AppendLine("results-context-read-failure-type=" + Name(failure)); return null; }
            }
            var frame = Read(() => selection(1));
            var document = Read(() => selection(2));
            // The frame-based reads run only when a frame was found.
            var windowView = frame == null ? null : Read(() => property(frame, -3001));
            // When frame and document are the same object, the window view is reused instead of
            // being read a second time.
            var documentView = frame == document ? windowView : document == null ? null : Read(() => property(document, -3001));
            var isDocument = frame == null ? null : Read(() => property(frame, -3000));
            var helper = frame == null ? null : Read(() => property(frame, -3011));
            var listNavigation = Read(() => selection(6));
            report.AppendLine("results-active-window-frame-type=" + Name(frame));
            report.AppendLine("results-active-doc-view-type=" + Name(documentView));
            // The window view is reported as a tool window only when the frame property read into
            // isDocument is the int 2. Otherwise it is reported as "none".
            report.AppendLine("results-active-tool-window-type=" + Name(isDocument is int mode && mode == 2 ? windowView : null));
            report.AppendLine("results-active-window-view-type=" + Name(windowView));
            report.AppendLine("results-active-view-helper-type=" + Name(helper));
            report.AppendLine("results-active-list-navigation-target-type=" + Name(listNavigation));
            ObserveContextTarget(report, "window-view", windowView);
            ObserveContextTarget(report, "document-view", documentView);
            ObserveContextTarget(report, "view-helper", helper);
            ObserveContextTarget(report, "list-navigation", listNavigation);
            // The active context does not prove where the menu command came from.
            report.AppendLine("results-active-context-is-menu-origin=unproven");
        }

        /// <summary>
        /// Adds two lines per role. A null value gives "no" and "none".
        /// </summary>
        private static void ObserveContextTarget(StringBuilder report, string role, object value)
        {
            report.AppendLine("results-active-" + role + "-command-target=" + Yes(value is IOleCommandTarget));
            report.AppendLine("results-active-" + role + "-grid-contract=" + (value == null ? "none" : GridContract(value.GetType()) ?? "none"));
        }

        /// <summary>
        /// Must run on the UI thread. A non-frame value or a failing (negative) result gives null.
        /// </summary>
        private static object ReadFrameProperty(object value, int propertyId)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ReadFrameProperty));
            return value is IVsWindowFrame frame && frame.GetProperty(propertyId, out var result) >= 0 ? result : null;
        }

        /// <summary>
        /// Scans up to the first 40 frames and lists up to 8 distinct declaring types from
        /// Microsoft.VisualStudio or Microsoft.SqlServer namespaces. Types from this assembly are
        /// skipped. Indexes come from names.Count - 1 after a successful add, so they run 0, 1, 2
        /// with no gaps.
        /// </summary>
        private static void CaptureStack(StringBuilder report)
        {
            var stack = new StackTrace(false); var names = new HashSet<string>();
            // A managed stack proves declaring types present in this invocation,
            // not runtime instances. Native frames are not available here.
            for (int i = 0; i < Math.Min(stack.FrameCount, 40) && names.Count < 8; i++) {
                var type = stack.GetFrame(i)?.GetMethod()?.DeclaringType;
                if (type == null || type.Assembly == typeof(ResultsCommandRouteProbe).Assembly)
                    continue;
                if (!(type.Namespace?.StartsWith("Microsoft.VisualStudio", StringComparison.Ordinal) ?? false) && !(type.Namespace?.StartsWith("Microsoft.SqlServer", StringComparison.Ordinal) ?? false))
                    continue;
                string name = NativeMenuOwnershipTrace.TypeName(type);
                if (names.Add(name)) report.AppendLine("results-command-managed-caller-declaring-type-" + (names.Count - 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + "=" + name);
            }
            report.AppendLine("results-command-managed-caller-evidence=declaring-types-not-runtime-instances-native-frames-unavailable");
        }

        /// <summary>
        /// Checks the type itself and then up to 15 base types, and returns the first known name.
        /// Otherwise it returns the first known type among the first 64 interfaces, or null.
        /// </summary>
        internal static string GridContract(Type type)
        {
            bool Known(Type t) => t.FullName == "Microsoft.SqlServer.Management.UI.Grid.GridControl" || t.FullName == "Microsoft.SqlServer.Management.UI.Grid.IGridControl" || t.FullName == "Microsoft.SqlServer.Management.UI.Grid.IGridStorage" || t.FullName == "Microsoft.SqlServer.Management.QueryExecution.QEResultSet" || t.FullName == "Microsoft.SqlServer.Management.UI.VSIntegration.Editors.GridResultsTabPage" || t.FullName == "Microsoft.SqlServer.Management.UI.VSIntegration.Editors.GridResultsGrid";
            // Type metadata walk only; nothing is invoked.
            Type current = type;
            for (int depth = 0; current != null && depth < 16; depth++, current = current.BaseType) if (Known(current)) return NativeMenuOwnershipTrace.TypeName(current);
            return type.GetInterfaces().Take(64).FirstOrDefault(Known) is Type found ? NativeMenuOwnershipTrace.TypeName(found) : null;
        }
        /// <summary>
        /// A null value is reported as "none".
        /// </summary>
        private static string Name(object value) { return value == null ? "none" : NativeMenuOwnershipTrace.TypeName(value.GetType()); }
        private static string Yes(bool value) { return value ? "yes" : "no"; }
        /// <summary>
        /// Sorted ascending as four-digit hex: {16, 2} gives "0x0002,0x0010". An empty set gives an
        /// empty string.
        /// </summary>
        private static string Ids(IEnumerable<int> values) { return string.Join(",", values.OrderBy(x => x).Select(x => "0x" + x.ToString("X4", System.Globalization.CultureInfo.InvariantCulture))); }
    }
}
