/*
 * Registers five SSMS commands that open a data-scripting window or a grid insights window. The
 * commands work either from the active SQL editor or from a captured result-grid selection.
 * InitializeAsync gathers shell services and builds shared objects: an editor metadata context, a
 * snapshot resolver and a result-grid menu session. For each identifier it then wires a
 * query-status handler and a Run handler. Grid commands record the menu generation at query-status
 * time, begin a grid capture in Run, and take a snapshot under a progress window before any output
 * window opens. BuildContext turns the editor's connection request into a DataScriptContext, and
 * DataScriptMetadataContext either returns cached metadata or asks for a refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using SytaFen.Core.Context;
using SytaFen.Core.DataScripting;
using SytaFen.Core.Localization;
using SytaFen.Core.Metadata;
using SytaFen.SsmsExtension.Insights;
using SytaFen.SsmsExtension.Metadata;
using SytaFen.SsmsExtension.Navigation;
using SytaFen.SsmsExtension.Reliability;

namespace SytaFen.SsmsExtension.DataScripting;

internal static class DataScriptCommands
{
    /// <summary>
    /// Identifiers within PackageIds.CommandSet; an identifier for which
    /// ResultGridMenuSession.IsGenerator is false needs a grid selection.
    /// </summary>
    private const int GenerateScriptsCommandId = 267;
    private const int GenerateQueryCommandId = 268;
    private const int SelectionQueryCommandId = 270;
    private const int InsightsCommandId = 274;
    private const int SelectionInsightsCommandId = 275;

    internal static async Task InitializeAsync(AsyncPackage package)
    {
        // Services and commands are obtained on the UI thread; the dispatcher captured below
        // relies on this switch.
        await package.JoinableTaskFactory.SwitchToMainThreadAsync();
        var commands = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
        var textManager = await package.GetServiceAsync(typeof(SVsTextManager)) as IVsTextManager;
        var model = await package.GetServiceAsync(typeof(SComponentModel)) as IComponentModel;
        var adapters = model?.GetService<IVsEditorAdaptersFactoryService>();
        // Without the menu service or the editor adapters, no command is registered at all; a null
        // text manager is still passed on through the lambdas.
        if (commands == null || adapters == null)
        {
            return;
        }

        var context = new SsmsActiveMetadataRefreshContext(() => textManager, () => adapters,
            SsmsMetadataRuntime.EditorContexts, new ActiveSqlEditorTrace());
        var publications = new DataScriptMetadataContext(SsmsMetadataRuntime.Snapshots,
            () => SsmsMetadataRuntime.RefreshController);
        var gridMenu = new ResultGridMenuSession(() => null);
        var lifetime = new ResultGridMenuLifetime(gridMenu, null);
        // This is the UI thread's dispatcher, because of the switch above; disposal uses it to
        // marshal back.
        var dispatcher = Dispatcher.CurrentDispatcher;

        DataScriptContext Create() => BuildContext(package, textManager, adapters, context, publications);
        package.DisposalToken.Register(() =>
        {
            // The disposal token callback may run on any thread, so lifetime.Dispose is sent to
            // the captured UI dispatcher when needed.
            if (dispatcher.CheckAccess())
                lifetime.Dispose();
            else
                dispatcher.BeginInvoke(new Action(lifetime.Dispose));
        });

        int[] identifiers =
        [
            GenerateScriptsCommandId, GenerateQueryCommandId, SelectionQueryCommandId,
            InsightsCommandId,
            SelectionInsightsCommandId
        ];
        foreach (int identifier in identifiers)
        {
            // Declared inside the loop, so each command's handlers share their own generation;
            // zero means no status query has run yet.
            long menuGeneration = 0;
            var command = ResultsCommandRouteProbe.CreateCommand(commands,
                (_, _) => Run(), new CommandID(PackageIds.CommandSet, identifier));
            // Selection commands start disabled until BeforeQueryStatus asks the lifetime whether
            // they apply.
            if (!ResultGridMenuSession.IsGenerator(identifier))
                command.Enabled = false;
            command.BeforeQueryStatus += (_, _) =>
            {
                ThreadHelper.ThrowIfNotOnUIThread();command.Visible = true;
                command.Enabled = lifetime.QueryStatus(identifier);
                // Recording the generation here ties a later Run to the menu that was actually
                // shown.
                menuGeneration = gridMenu.Generation;
            };
            void Run()
            {
                // The generation is copied before any await, so a later status query cannot change
                // which grid session is used.
                long capturedGeneration = menuGeneration;
                bool needsSelection = !ResultGridMenuSession.IsGenerator(identifier);
                Exception? captureFailure = null;
                GridCommandContext? capturedGrid = null;
                DataScriptContext? capturedResultContext = null;
                // Beginning the grid capture happens synchronously in the command handler; a
                // failure is stored and rethrown inside the task, so it takes the same reporting
                // path as later errors.
                if (needsSelection)
                {
                    try
                    {
                        if (capturedGeneration == 0)
                            throw GridCommandContext.Unavailable();
                        capturedGrid = gridMenu.Begin(capturedGeneration);
                        // The result-query context is built now, while the editor still matches
                        // the grid that was clicked.
                        if (identifier == GenerateQueryCommandId)
                            capturedResultContext = BuildContext(package, textManager, adapters, context, publications, true);
                    }
                    catch (Exception exception)
                    {
                        captureFailure = exception;
                    }
                }

                // GridMode is true for every command except the script generator; Menu diagnostics
                // are attached only for selection commands.
                var trace = new DataScriptTrace { GridMode = identifier != GenerateScriptsCommandId,
                    Stage = DataScriptStage.Capture, Menu = needsSelection ? gridMenu.Diagnostics : null };
                // The command returns at once; all failures are caught inside this task and shown
                // or published there.
                _ = package.JoinableTaskFactory.RunAsync(async () =>
                {
                    using var uiTask = UiInputDiagnostics.Task(UiDialogKind.DataScriptGenerator, true);
                    Exception? failure = null;
                    bool captureCompleted = false;
                    try
                    {
                        await package.JoinableTaskFactory.SwitchToMainThreadAsync();
                        if (captureFailure != null) throw captureFailure;
                        GridSnapshot? capturedGridSnapshot = null;
                        if (needsSelection)
                        {
                            // Disposing the progress window ends the capture scope; its token
                            // cancels the capture, which ends up in the OperationCanceledException
                            // handler.
                            using (var progress = new GridCaptureProgress())
                            {
                                // A return value of zero (S_OK) means an owner handle was
                                // obtained; otherwise the window opens unowned.
                                if (await package.GetServiceAsync(typeof(SVsUIShell)) is IVsUIShell progressShell &&
                                    progressShell.GetDialogOwnerHwnd(out IntPtr progressOwner) == 0)
                                    new WindowInteropHelper(progress).Owner = progressOwner;
                                UiInputDiagnostics.ShowModeless(progress, UiDialogKind.GridProgress);
                                // Yielding at Background priority between steps keeps the UI
                                // responsive during a long grid read.
                                capturedGridSnapshot = await ResultGridCapture.CaptureAsync(capturedGrid!,
                                    static async () => await Dispatcher.Yield(DispatcherPriority.Background), progress.Token, trace);
                                // Setting this before Complete stops the finally block from
                                // reporting the capture as failed.
                                captureCompleted = true;
                                gridMenu.Complete(capturedGeneration, true);
                            }
                        }
                        if (identifier is InsightsCommandId or SelectionInsightsCommandId)
                        {
                            // Unlike the other windows, the insights window needs a non-zero owner
                            // handle; failing to get one throws instead of falling back to an
                            // unowned window.
                            if (await package.GetServiceAsync(typeof(SVsUIShell)) is not IVsUIShell shell ||
                                shell.GetDialogOwnerHwnd(out IntPtr owner) != 0 || owner == IntPtr.Zero)
                                throw new InvalidOperationException(UiText.Get("Insight.Failed"));

                            var insight = new GridInsightWindow(capturedGridSnapshot!, identifier == SelectionInsightsCommandId);
                            new WindowInteropHelper(insight).Owner = owner;
                            UiInputDiagnostics.ShowModal(insight, UiDialogKind.Insights);
                            return;
                        }

                        // The grid path uses the context built during Run; the editor path builds
                        // one now, on the UI thread.
                        var captured = capturedGridSnapshot != null ?
                            capturedResultContext
                            : Create();
                        if (captured == null)
                        {
                            UiInputDiagnostics.RunModal(UiDialogKind.Notice, () => MessageBox.Show(
                                UiText.Get("Generator.NoEditor"), "SytaFen"));
                            return;
                        }
                        // A grid result is rejected if the editor's scope or metadata changed
                        // since capture.
                        if (capturedGridSnapshot != null && !captured.Current())
                            throw new InvalidOperationException(UiText.Get("Grid.SourceChanged"));
                        // The priority command target is fetched only for the editor path, where
                        // it is required.
                        var route = capturedGridSnapshot == null ? await package.GetServiceAsync(
                            typeof(SVsRegisterPriorityCommandTarget)) as IVsRegisterPriorityCommandTarget : null;
                        if (capturedGridSnapshot == null && route == null)
                            throw new InvalidOperationException(UiText.Get("Generator.InputRoutingUnavailable"));

                        // Only the editor path gets Create as a factory for rebuilding the context
                        // later.
                        var window = new DataScriptWindow(captured.Tables, captured.LoadColumns,
                            captured.Reads, captured.Current, captured.NewQuery, capturedGridSnapshot,
                            null, trace, captured.Label, capturedGridSnapshot == null ? Create : null,
                            captured.QueryTargets, route);
                        if (await package.GetServiceAsync(typeof(SVsUIShell)) is IVsUIShell ownerShell &&
                            ownerShell.GetDialogOwnerHwnd(out IntPtr windowOwner) == 0)
                            new WindowInteropHelper(window).Owner = windowOwner;
                        window.ShowForHost();
                        // Waits until the window finishes its output, or the package is disposed.
                        await window.CompleteOutputAsync(package.DisposalToken);
                    }
                    catch (OperationCanceledException exception)
                    {
                        failure = exception;
                        UiInputDiagnostics.Failure(exception);
                        trace.Cancelled = true;
                        trace.Stage = DataScriptStage.Cancelled;
                        trace.Publish(exception);
                    }
                    catch (Exception exception)
                    {
                        failure = exception;
                        UiInputDiagnostics.Failure(exception);
                        trace.Publish(exception);
                        // The raw message is shown only for DataScriptException or an exception
                        // whose exact type is ArgumentException or InvalidOperationException;
                        // subclasses and other exceptions get the generic read-failure text.
                        UiInputDiagnostics.RunModal(UiDialogKind.Error, () => MessageBox.Show(
                            exception is DataScriptException || exception.GetType() == typeof(ArgumentException)
                            || exception.GetType() == typeof(InvalidOperationException) ? exception.Message
                            : UiText.Get("Grid.ReadFailed"), "SytaFen"));
                    }
                    finally
                    {
                        // On every path the grid is disposed, an unfinished capture is completed
                        // as failed, and the trace is published with the failure, or null on
                        // success.
                        capturedGrid?.Dispose();
                        if (needsSelection && !captureCompleted)
                            gridMenu.Complete(capturedGeneration, false);
                        trace.Publish(failure);
                    }
                });
            }
            commands.AddCommand(command);
        }
    }

    /// <summary>
    /// Returns null when the editor has no connection request. With resultQuery it also captures
    /// the editor scope and originating batch, requires ready metadata, and narrows the table list
    /// to the batch's targets.
    /// </summary>
    private static DataScriptContext BuildContext(AsyncPackage package, IVsTextManager? textManager,
        IVsEditorAdaptersFactoryService? adapters, SsmsActiveMetadataRefreshContext context,
        DataScriptMetadataContext publications, bool resultQuery = false)
    {
        // SSMS editor APIs are bound to the UI thread.
        ThreadHelper.ThrowIfNotOnUIThread();
        if (!context.TryGetRequest(out var request) || request == null) return null;
        var metadata = publications.Resolve(request);
        // When the snapshot is not yet available, Resolve has requested a refresh, and the Current
        // predicate stays false.
        bool ready = metadata != null;
        ResultScriptEditorScope scope = null;
        string originatingBatch = null;
        if (resultQuery)
        {
            scope = ResultScriptEditorScope.Capture(LiveSqlEditorContext.LastView,
                request, SsmsMetadataRuntime.EditorContexts,
                SsmsActiveConnectionDescriptorStore.TryGetCapturedContext, out originatingBatch);
            if (scope == null) throw new InvalidOperationException(UiText.Get("Grid.SourceChanged"));
            if (!ready) throw new InvalidOperationException(UiText.Get("Grid.CatalogUnavailable"));
        }
        // Keeps only tables whose schema is found, ordered by qualified name; SingleOrDefault
        // throws if two schemas share an Id. With null metadata the list is empty, so the Schemas
        // lambda never runs.
        var tables = (metadata?.Objects ?? [])
            .Where(item => item.Kind == MetadataObjectKind.Table).Select(table => new
            {
                Object = table,
                Schema = metadata.Schemas.SingleOrDefault(schema => schema.Id == table.SchemaId)
            }).Where(item => item.Schema != null).Select(item => new ScriptObject(item.Object.Id,
                item.Schema.Name, item.Object.Name, false)).OrderBy(item => item.QualifiedName).ToArray();
        // Target resolution parses the captured batch against the database name and candidate
        // tables, and is cancelled with the package.
        GridScriptTargets queryTargets = resultQuery
            ? GridScriptTargets.Resolve(originatingBatch, request.Connection.DatabaseName, tables, package.DisposalToken)
            : null;
        if (queryTargets != null)
            tables = queryTargets.Tables.ToArray();
        var details = new SsmsMetadataObjectDetailsSource(SsmsMetadataRuntime.RefreshController,
            SsmsMetadataRuntime.EditorContexts, true);
        var opener = new SsmsObjectDefinitionDocumentOpener();
        // For a result query, the stamp is refreshed from the live context of the same tab, and
        // the load is cancelled if the scope went stale or the table is outside the resolved
        // targets.
        async Task<IReadOnlyList<ScriptColumn>> LoadColumns(ScriptObject selected, CancellationToken token)
        {
            var stamp = request.ContextStamp;
            if (scope != null)
            {
                if (!scope.IsCurrent() || !tables.Contains(selected))
                    throw new OperationCanceledException();
                if (!SsmsMetadataRuntime.EditorContexts.TryGet(stamp.TabId, out var live))
                    throw new OperationCanceledException();
                stamp = live.Stamp;
            }

            var item = await details.GetObjectDetailsAsync(stamp, selected.Id, token);
            // The scope is checked again after the await, because the editor may have changed
            // while details loaded.
            if (scope != null && !scope.IsCurrent()) throw new OperationCanceledException();
            if (item.State != MetadataLoadState.Available) throw new InvalidOperationException(UiText.Get("Generator.ColumnsUnavailable"));
            // Columns come back in ordinal order, whatever order the metadata stored them in.
            return (IReadOnlyList<ScriptColumn>)item.Columns.OrderBy(column => column.Ordinal).Select(ScriptColumn.FromMetadata).ToArray();
        }
        // For the editor path, Current requires the same tab, connection version and connection,
        // plus a compatible snapshot. The label joins server and database, e.g. "srv / Sales".
        return new DataScriptContext(tables, LoadColumns, new DataReadService(request),
            () => ready && (scope != null ? scope.IsCurrent()
                : context.TryGetRequest(out var r) && r.ContextStamp.TabId == request.ContextStamp.TabId
                    && r.ContextStamp.ConnectionVersion == request.ContextStamp.ConnectionVersion
                    && r.Connection.Equals(request.Connection)
                    && SsmsMetadataRuntime.Snapshots.TryGetCompatible(r.ContextStamp, out _)),
            async (text, token) => (await opener.OpenAsync(request, text, token)).Opened,
            request.Connection.Server + " / " + request.Connection.DatabaseName, queryTargets);
    }
}

/// <summary>
/// Immutable bundle handed to DataScriptWindow: candidate tables, column loader, read service,
/// staleness check, query opener, label and optional grid targets.
/// </summary>
internal sealed class DataScriptContext
{
    internal IReadOnlyList<ScriptObject> Tables { get; }
    internal Func<ScriptObject, CancellationToken, Task<IReadOnlyList<ScriptColumn>>> LoadColumns { get; }
    internal DataReadService Reads { get; }
    internal Func<bool> Current { get; }
    internal Func<string, CancellationToken, Task<bool>> NewQuery { get; }
    internal string Label { get; }
    internal GridScriptTargets QueryTargets { get; }

    internal DataScriptContext(IReadOnlyList<ScriptObject> tables,
        Func<ScriptObject, CancellationToken, Task<IReadOnlyList<ScriptColumn>>> loadColumns,
        DataReadService reads, Func<bool> current, Func<string, CancellationToken, Task<bool>> newQuery,
        string label, GridScriptTargets queryTargets = null)
    {
        Tables = tables; LoadColumns = loadColumns; Reads = reads; Current = current;
        NewQuery = newQuery; Label = label; QueryTargets = queryTargets;
    }
}

/// <summary>
/// Holds the last requested refresh key as state, so repeated misses for the same tab and
/// connection version do not re-request a refresh.
/// </summary>
internal sealed class DataScriptMetadataContext
{
    private readonly IMetadataSnapshotSource snapshots;
    private readonly Func<IMetadataRefreshController> controller;
    private string? pendingKey;

    internal DataScriptMetadataContext(IMetadataSnapshotSource snapshots, Func<IMetadataRefreshController> controller)
    {
        this.snapshots = snapshots; this.controller = controller;
    }

    internal MetadataSnapshot Resolve(MetadataConnectionRequest request)
    {
        if (request == null) return null;
        // Only an Available snapshot counts; a hit clears the pending key, so a later miss
        // requests again.
        if (snapshots.TryGetCompatible(request.ContextStamp, out var cached) && cached.State == MetadataLoadState.Available)
        {
            pendingKey = null;
            return cached.ForCompatibleContext(request.ContextStamp);
        }
        // The key joins tab and connection version; a TabId of 7 and version 3 give "7:3".
        string key = request.ContextStamp.TabId + ":" + request.ContextStamp.ConnectionVersion;
        if (key != pendingKey)
        {
            pendingKey = key;
            // The controller is resolved on each refresh, not when this object is constructed.
            controller().RequestRefresh(request);
        }
        // Null tells the caller that metadata is not ready yet.
        return null;
    }
}
