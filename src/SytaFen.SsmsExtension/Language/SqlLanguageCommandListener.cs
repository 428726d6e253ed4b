/*
 * Puts the SytaFen language command filter into the command chain of each SQL query view, once per
 * view. `VsTextViewCreated` skips views that are not SQL or that already hold a filter. It stores
 * the filter in the view properties and removes it again when the view closes. The filter's
 * `QueryStatus` and `Exec` claim the placeholder-session commands and three explicit editor
 * commands. Anything they do not claim is forwarded to `Next`. Each call is traced through a
 * `CommandChainDiagnostics` instance.
 */
namespace SytaFen.SsmsExtension.Language;

using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using SytaFen.SsmsExtension.Reliability;

/// <summary>
/// Claims the explicit completion, member-list and parameter-info commands in SSMS query
/// editors and routes them to the SytaFen language editor, together with the commands of
/// an active placeholder session. Every other command immediately reaches the next target.
/// </summary>
[Export(typeof(IVsTextViewCreationListener))]
[Name("SytaFen explicit language commands")]
[ContentType("text")]
[TextViewRole(PredefinedTextViewRoles.Editable)]
internal sealed class SqlLanguageCommandListener : IVsTextViewCreationListener
{
    /// <summary>
    /// Passed to `SqlEditorDetector.Initialize` on every view creation; when it is null, `view`
    /// below is null and the method returns without attaching anything.
    /// </summary>
    [Import]
    internal IVsEditorAdaptersFactoryService? Adapters { get; set; }

    public void VsTextViewCreated(IVsTextView native)
    {
        // The view properties and the native command chain are only touched on the UI thread.
        ThreadHelper.ThrowIfNotOnUIThread();
        SqlEditorDetector.Initialize(Adapters);
        var view = Adapters?.GetWpfTextView(native);
        // Holding a `SqlLanguageCommandFilter` property means a filter was already added for this
        // view, so a repeated callback adds no second filter.
        if (view is null
            || !SqlEditorDetector.IsSqlBuffer(view.TextBuffer)
            || view.Properties.ContainsProperty(typeof(SqlLanguageCommandFilter)))
        {
            return;
        }

        try
        {
            // The editor is looked up on each call rather than captured here, so a
            // `SqlLanguageEditor` attached to the view later is still found; when none is present
            // the lambda returns false and `Exec` forwards the command.
            var filter = new SqlLanguageCommandFilter(signature =>
                view.Properties.TryGetProperty(typeof(SqlLanguageEditor), out SqlLanguageEditor editor)
                && editor.InvokeExplicit(signature), view);
            // If the add fails, nothing is stored in the view properties and no close handler is
            // registered.
            var hr = native.AddCommandFilter(filter, out var next);
            if (hr != VSConstants.S_OK)
            {
                return;
            }

            // Until `Next` is set, every unclaimed command gets `CommandNotSupported` back.
            filter.Next = next;
            filter.MarkInstalled();
            view.Properties.AddProperty(typeof(SqlLanguageCommandFilter), filter);
            // Deactivation comes first, so commands arriving while removal runs are forwarded.
            // `MarkRemoved` runs only after a successful removal, which keeps the diagnostics
            // paired with `MarkInstalled`.
            view.Closed += (_, _) =>
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                filter.Deactivate();
                try
                {
                    if (native.RemoveCommandFilter(filter) == VSConstants.S_OK)
                    {
                        filter.MarkRemoved();
                    }
                }
                catch (Exception exception)
                {
                    ExtensionLog.Record("language-command-detach", exception);
                }
            };
        }
        catch (Exception exception)
        {
            // Attach failures are logged and not rethrown, so the view still opens without the
            // filter.
            ExtensionLog.Record("language-command-attach", exception);
        }
    }
}

/// <summary>
/// `Exec` handles a command when the placeholder session takes it first, or when `invoke` succeeds
/// for one of the ids in `Matches`; every other outcome, including exceptions, falls through to the
/// next target.
/// </summary>
internal sealed class SqlLanguageCommandFilter : IOleCommandTarget
{
    /// <summary>
    /// Result returned when there is no next target to forward to.
    /// </summary>
    private const int CommandNotSupported = unchecked((int)0x80040100);

    /// <summary>
    /// Receives true only for command id 104; returning true means the command was handled and is
    /// not forwarded.
    /// </summary>
    private readonly Func<bool, bool> invoke;

    internal IOleCommandTarget? Next { get; set; }

    private readonly ITextView? view;

    /// <summary>
    /// Guards the diagnostics so each install and each removal is reported at most once.
    /// </summary>
    private bool installed;

    /// <summary>
    /// Starts true and is only ever cleared, by `Deactivate` when the view closes.
    /// </summary>
    private bool active = true;

    internal SqlLanguageCommandFilter(Func<bool, bool> invoke, ITextView? view = null)
    {
        this.invoke = invoke;
        this.view = view;
    }

    internal void MarkInstalled()
    {
        if (installed)
        {
            return;
        }

        installed = true;
        SytaFen.SsmsExtension.Reliability.CommandChainDiagnostics.Installed(SytaFen.SsmsExtension.Reliability.CommandFilterKind.EditorLanguage);
    }

    internal void MarkRemoved()
    {
        if (!installed)
        {
            return;
        }

        installed = false;
        SytaFen.SsmsExtension.Reliability.CommandChainDiagnostics.Removed(SytaFen.SsmsExtension.Reliability.CommandFilterKind.EditorLanguage);
    }

    internal void Deactivate() => active = false;

    /// <summary>
    /// Both conditions must hold: the group must be `VSStd2K` and the id one of the three listed
    /// values.
    /// </summary>
    internal static bool Matches(Guid group, uint id)
        => group == VSConstants.VSStd2K && id is 107 or 108 or 104;

    public int QueryStatus(ref Guid group, uint count, OLECMD[] commands, IntPtr text)
    {
        // Records the first command's id, or 0 when the array is null or empty.
        var diagnostics = new CommandChainDiagnostics(CommandFilterKind.EditorLanguage, queryStatus: true, group, commands is { Length: > 0 } ? commands[0].cmdID : 0, Next is not null);
        try
        {
            // Only single-command queries are claimed; a query for several commands is forwarded
            // whole.
            if (active && count == 1 && commands is { Length: > 0 }
                && (Matches(group, commands[0].cmdID) || (group == VSConstants.VSStd2K && SytaFenPlaceholderSessionController.CanHandleCommand(view, commands[0].cmdID))))
            {
                commands[0].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
                diagnostics.Owned();
                return diagnostics.Handled(VSConstants.S_OK);
            }
        }
        catch (Exception exception)
        {
            // After a failure the query is still forwarded rather than answered here.
            diagnostics.Failed(exception);
            ExtensionLog.Record("language-command-status", exception);
        }

        diagnostics.Forwarding();
        // An exception thrown by the next target is turned into the failure result instead of
        // propagating.
        try { return diagnostics.Publish(Next?.QueryStatus(ref group, count, commands, text) ?? CommandNotSupported); }
        catch (Exception exception) { return diagnostics.Failed(exception); }
    }

    public int Exec(ref Guid group, uint id, uint options, IntPtr input, IntPtr output)
    {
        var diagnostics = new CommandChainDiagnostics(CommandFilterKind.EditorLanguage, queryStatus: false, group, id, Next is not null);
        try
        {
            // Placeholder-session commands are checked before the explicit ids, so an active
            // session takes precedence over them.
            if (active && group == VSConstants.VSStd2K && SytaFenPlaceholderSessionController.TryHandleCommand(view, id))
            {
                diagnostics.Owned();
                return diagnostics.Handled(VSConstants.S_OK);
            }

            if (active && Matches(group, id))
            {
                diagnostics.Owned();
                // Example: id 108 calls `invoke(false)`; if no editor is attached it returns false
                // and the command is forwarded even though it was recorded as owned.
                if (invoke(id == 104))
                {
                    return diagnostics.Handled(VSConstants.S_OK);
                }
            }
        }
        catch (Exception exception)
        {
            diagnostics.Failed(exception);
            ExtensionLog.Record("language-explicit-command", exception);
        }

        diagnostics.Forwarding();
        try { return diagnostics.Publish(Next?.Exec(ref group, id, options, input, output) ?? CommandNotSupported); }
        catch (Exception exception) { return diagnostics.Failed(exception); }
    }
}
