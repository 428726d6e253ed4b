namespace SytaFen.SsmsExtension.Localization;

using System.Collections.Generic;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell;
using SytaFen.Core.Localization;

/// <summary>
/// Sets the menu command titles from the localized text and refreshes them each time a
/// command's status is queried, so a language switch shows on the next menu open. The
/// command identifiers are unchanged; only the text a reader sees becomes language-aware.
/// </summary>
internal static class LocalizedMenus
{
    /// <summary>
    /// Menu/Insight command ID → resource key.
    /// </summary>
    internal static readonly IReadOnlyDictionary<int, string> Keys = new Dictionary<int, string>
    {
        [0x0100] = "Menu.Diagnostics",
        [0x0101] = "Menu.Refresh",
        [0x0102] = "Menu.Detailed",
        [0x0103] = "Menu.Format",
        [0x0104] = "Menu.Expand",
        [0x0105] = "Menu.GoTo",
        [0x0106] = "Menu.References",
        [0x0107] = "Menu.Restore",
        [0x0108] = "Menu.SaveSession",
        [0x0109] = "Menu.ClearSession",
        [0x010A] = "Menu.Workspace",
        [0x010B] = "Menu.Generator",
        [0x010C] = "Menu.GridInsert",
        [0x010E] = "Menu.GridGenerator",
        [0x010F] = "Insight.CodeSearch",
        [0x0110] = "Insight.ObjectCard",
        [0x0111] = "Insight.Performance",
        [0x0112] = "Insight.Cell",
        [0x0113] = "Insight.Summary",
        [0x2001] = "Menu.DiagnosticsGroup",
        [0x2002] = "Settings.Recovery",
        [0x2004] = "Menu.Results",
    };

    /// <summary>
    /// A null service leaves every title unbound.
    /// </summary>
    internal static void Bind(OleMenuCommandService? service)
    {
        if (service is null)
        {
            return;
        }

        foreach (var entry in Keys)
        {
            var commandId = entry.Key;
            var key = entry.Value;
            var commandIdentity = new CommandID(PackageIds.CommandSet, commandId);
            // Ids below 0x2000 that the service does not know are skipped and get no title.
            var command = service.FindCommand(commandIdentity) as OleMenuCommand;
            // Commands from 0x2000 up that the service does not know yet are created here,
            // keeping their CommandID, so they still receive a title.
            if (command is null && commandId >= 0x2000)
            {
                // The no-op handler only carries the title; running this command does nothing.
                command = new OleMenuCommand((_, _) => { }, commandIdentity);
                service.AddCommand(command);
            }

            if (command is not null)
            {
                var capturedKey = key;
                var capturedCommand = command;
                command.Text = UiText.Get(capturedKey);
                // The title is refreshed on every status query, so a language switch appears on
                // the next menu open. Each call to Bind adds one more handler.
                command.BeforeQueryStatus += (_, _) => capturedCommand.Text = UiText.Get(capturedKey);
            }
        }
    }
}
