/*
 * Registers the three session-recovery menu commands with the host's menu command service and runs
 * each click as a fire-and-forget joinable task. InitializeAsync has to run after the
 * session-recovery runtime is set up, because the constructor reads its command runtime when it
 * builds the handler. Exceptions thrown by a command are logged and not shown to the user.
 */
using System;
using System.ComponentModel.Design;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using SytaFen.Core.Localization;

namespace SytaFen.SsmsExtension.SessionRecovery
{
    internal sealed class SessionRecoveryCommands
    {
        private readonly AsyncPackage package;
        private readonly SessionRecoveryCommandHandler handler;

        private SessionRecoveryCommands(AsyncPackage package, OleMenuCommandService commandService)
        {
            this.package = package;
            this.handler = new SessionRecoveryCommandHandler(
                SessionRecoveryRuntime.CommandRuntime,
                new SsmsSessionRecoveryUserInteraction(package));
            // Every command passes CancellationToken.None, so a started restore, save or clear
            // cannot be cancelled from here.
            Add(commandService, PackageIds.RestoreLastSessionCommand, () => handler.RestoreAsync(CancellationToken.None));
            Add(commandService, PackageIds.SaveSessionNowCommand, () => handler.SaveAsync(CancellationToken.None));
            Add(commandService, PackageIds.ClearSavedSessionCommand, () => handler.ClearAsync(CancellationToken.None));
        }

        internal static async Task InitializeAsync(AsyncPackage package)
        {
            await package.JoinableTaskFactory.SwitchToMainThreadAsync();
            if (await package.GetServiceAsync(typeof(IMenuCommandService)) is not OleMenuCommandService commandService)
            {
                throw new InvalidOperationException("The SSMS menu command service is unavailable.");
            }
            // The instance is not stored; the closures registered with the command service keep it
            // and its handler reachable.
            new SessionRecoveryCommands(package, commandService);
        }

        private void Add(OleMenuCommandService commandService, int commandId, Func<Task> action)
        {
            commandService.AddCommand(new OleMenuCommand(
                (_, _) => Run(action),
                new CommandID(PackageIds.CommandSet, commandId)));
        }

        /// <summary>
        /// RunAsync is not awaited, so the click handler returns at once, and the catch logs any
        /// exception from the command under one fixed tag.
        /// </summary>
        private void Run(Func<Task> action)
        {
            package.JoinableTaskFactory.RunAsync(async () =>
            {
                try { await action(); }
                catch (Exception exception) { ExtensionLog.Record("session-recovery-command", exception); }
            });
        }
    }
}
