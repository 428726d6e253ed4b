/*
 * Builds a plain-text diagnostics report of the effective SytaFen settings. Values come from the
 * given completion options, the live session-recovery store and UiText, and several lines are
 * fixed text.
 */
using System.Text;
using SytaFen.Core.Completion;
using SytaFen.Core.Localization;
using SytaFen.Core.Settings;
using SytaFen.SsmsExtension.SessionRecovery;

namespace SytaFen.SsmsExtension.Settings
{
    internal static class SytaFenSettingsDiagnostics
    {
        internal static string Format(CompletionOptions options)
        {
            // A null argument reports the default completion options instead of failing; the
            // options are converted to SytaFenSettings so that values print in that form.
            var settings = SytaFenSettings.FromCompletionOptions(options ?? CompletionOptions.Default);
            var builder = new StringBuilder();
            builder.AppendLine("SytaFen local settings:");
            builder.AppendLine("  UI language: " + UiText.Language);
            // This line is printed unindented in key=value form, unlike the labelled lines around
            // it.
            builder.AppendLine("localization-missing-resource-count=" + UiText.MissingResourceCount);
            builder.AppendLine("  Minimum prefix length: " + settings.MinimumPrefixLength);
            builder.AppendLine("  Trigger delay (ms): " + settings.TriggerDelayMilliseconds);
            builder.AppendLine("  Keyword casing: " + settings.KeywordCaseStyle);
            builder.AppendLine("  Commit on Enter: " + settings.CommitOnEnter);
            builder.AppendLine("  Procedure parameters: " + settings.ProcedureParameterMode);
            builder.AppendLine("  Smart JOIN Assistant: " + settings.EnableSmartJoin);
            builder.AppendLine("  Smart Templates: " + settings.EnableSmartTemplates);
            builder.AppendLine("  Completion matching: " + settings.CompletionMatching);
            // This value is read from the live store rather than from the options argument, so it
            // shows whatever Update last applied.
            builder.AppendLine("  Automatically save open SQL tabs: " + SessionRecoveryOptionsStore.AutomaticallySaveOpenSqlTabs);
            // These lines are constant text and read no setting.
            builder.AppendLine("  Automatic session restore: never (manual command only)");
            builder.AppendLine("  System stored procedures: included");
            builder.AppendLine("  Object insertion: name only");
            builder.AppendLine("Host settings modified: none");
            return builder.ToString();
        }
    }
}
