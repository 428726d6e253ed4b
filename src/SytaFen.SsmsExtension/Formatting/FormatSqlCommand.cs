/*
 * Adds a menu command that formats SQL in the active editor. InitializeAsync gets the shell
 * services on the main thread and builds the command. BeforeQueryStatus turns the command on only
 * when the provider finds an editable SQL editor. Execute reads the editor's text, caret,
 * selection and read-only state on the main thread, builds the edit plan on a thread-pool thread,
 * and then returns to the main thread to apply the plan. The background step sees only those
 * copied values and never the editor object. Outcomes that need the user's attention end in a
 * message box.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using SytaFen.Core.Formatting;
using SytaFen.Core.Localization;
using System.ComponentModel.Design;
using System.Threading.Tasks;

namespace SytaFen.SsmsExtension.Formatting
{
    internal sealed class FormatSqlCommand
    {
        private readonly AsyncPackage package;
        private readonly IActiveSqlFormatEditorProvider editorProvider;
        private readonly SqlFormatCommandHandler handler;
        private readonly OleMenuCommand command;

        private static string Title { get { return UiText.Get("Format.Title"); } }

        private FormatSqlCommand(AsyncPackage package, OleMenuCommandService commandService, IActiveSqlFormatEditorProvider editorProvider, SqlFormatCommandHandler handler)
        {
            this.package = package ?? throw new ArgumentNullException(nameof(package));
            this.editorProvider = editorProvider ?? throw new ArgumentNullException(nameof(editorProvider));
            this.handler = handler ?? throw new ArgumentNullException(nameof(handler));
            // BeforeQueryStatus is attached before AddCommand, so the shell has the status handler
            // as soon as the command is registered.
            command = new OleMenuCommand(Execute, new CommandID(PackageIds.CommandSet, PackageIds.FormatSqlCommand));
            command.BeforeQueryStatus += BeforeQueryStatus;
            commandService.AddCommand(command);
        }

        internal static async Task InitializeAsync(AsyncPackage package)
        {
            // From here on, this method and the constructor's AddCommand run on the main thread.
            await package.JoinableTaskFactory.SwitchToMainThreadAsync(); var commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (commandService == null) { throw new InvalidOperationException("The SSMS menu command service is unavailable."); }
            // A missing text manager or adapters service does not stop setup. The provider's
            // delegates look each service up again on every call and use these values only as a
            // fallback. Only the undo history registry is required up front.
            var textManager = await package.GetServiceAsync(typeof(Microsoft.VisualStudio.TextManager.Interop.SVsTextManager)) as Microsoft.VisualStudio.TextManager.Interop.IVsTextManager;
            var model = await package.GetServiceAsync(typeof(Microsoft.VisualStudio.ComponentModelHost.SComponentModel)) as Microsoft.VisualStudio.ComponentModelHost.IComponentModel;
            var adapters = model?.GetService<Microsoft.VisualStudio.Editor.IVsEditorAdaptersFactoryService>();
            var history = model?.GetService<Microsoft.VisualStudio.Text.Operations.ITextUndoHistoryRegistry>();
            if (history == null) { throw new InvalidOperationException("The SSMS text undo service is unavailable."); }
            // The instance is not stored anywhere else. It stays reachable through the Execute and
            // BeforeQueryStatus delegates held by the registered command.
            new FormatSqlCommand(package, commandService, new SsmsActiveSqlFormatEditorProvider(
                () => Package.GetGlobalService(typeof(Microsoft.VisualStudio.TextManager.Interop.SVsTextManager)) as Microsoft.VisualStudio.TextManager.Interop.IVsTextManager ?? textManager,
                () => (Package.GetGlobalService(typeof(Microsoft.VisualStudio.ComponentModelHost.SComponentModel)) as Microsoft.VisualStudio.ComponentModelHost.IComponentModel)?.GetService<Microsoft.VisualStudio.Editor.IVsEditorAdaptersFactoryService>() ?? adapters,
                history), new SqlFormatCommandHandler());
        }

        private void BeforeQueryStatus(object sender, EventArgs eventArgs)
        {
            try
            {
                ThreadHelper.ThrowIfNotOnUIThread(nameof(BeforeQueryStatus));
                command.Visible = true;
                // Visible is always set, so a read-only or non-SQL view shows a disabled command
                // rather than a hidden one.
                command.Enabled = editorProvider.TryGetEditor(out var editor) && !editor.IsReadOnly;
            }
            catch(Exception exception)
            {
                // Any failure in the lookup disables the command and is logged, so the exception
                // never reaches the shell's status query.
                command.Enabled = false;
                ExtensionLog.Record("format-command-status", exception);
            }
        }

        private void Execute(object sender, EventArgs eventArgs)
        {
            package.JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    // RunAsync may resume off the UI thread, and TryGetEditor throws there, so the
                    // switch must come before the editor lookup.
                    await package.JoinableTaskFactory.SwitchToMainThreadAsync();
                    if(!editorProvider.TryGetEditor(out var editor)) { return; }
                    // These values are copied into locals so that the Task.Run lambda reads only
                    // fixed data and never touches the editor off the UI thread.
                    string captured = editor.Text;
                    int capturedCaret = editor.CaretPosition;
                    var capturedSelection = editor.Selection;
                    bool capturedReadOnly = editor.IsReadOnly;
                    // Options are read once, so a concurrent Update cannot change the scope while
                    // the plan is being built.
                    var capturedOptions = SqlFormattingOptionsStore.Current;
                    var plan = await System.Threading.Tasks.Task.Run(() => handler.CreatePlan(captured, capturedCaret, capturedSelection, capturedReadOnly, capturedOptions));
                    // Apply touches the view and buffer, and the editor's TryApply throws off the
                    // UI thread, so this second switch is needed. If the document was edited
                    // during planning, Apply reports ApplyFailed.
                    await package.JoinableTaskFactory.SwitchToMainThreadAsync();
                    PresentOutcome(handler.Apply(editor, plan));
                }
                catch(Exception exception) { ExtensionLog.Record("format-command", exception); }
            });
        }

        private void PresentOutcome(SqlFormatCommandOutcome outcome)
        {
            // Only these three outcomes produce a message. Changed, Unchanged, ReadOnly and
            // Unavailable end silently.
            switch(outcome)
            {
                case SqlFormatCommandOutcome.NoSelection: ShowMessage(UiText.Get("Format.NoText"), OLEMSGICON.OLEMSGICON_INFO); break;
                case SqlFormatCommandOutcome.SyntaxError: ShowMessage(UiText.Get("Format.SyntaxError"), OLEMSGICON.OLEMSGICON_WARNING); break;
                case SqlFormatCommandOutcome.ApplyFailed: ShowMessage(UiText.Get("Format.EditorFailed"), OLEMSGICON.OLEMSGICON_WARNING); break;
            }
        }

        private void ShowMessage(string message, OLEMSGICON icon)
        {
            VsShellUtilities.ShowMessageBox(package, message, Title,
                icon, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }
    }
}
