/*
 * Pushes one SytaFenSettings object into the process-wide stores: completion options go through a
 * settings sink, the automatic-save switch goes into SessionRecoveryOptionsStore, and the UI
 * language goes into UiText. The default sink accepts only the SytaFen-local target and throws for
 * any other target.
 */
using System;
using SytaFen.Core.Completion;
using SytaFen.Core.Localization;
using SytaFen.Core.Settings;
using SytaFen.SsmsExtension.SessionRecovery;

namespace SytaFen.SsmsExtension.Settings
{
    internal sealed class SytaFenSettingsApplicator
    {
        internal static readonly SytaFenSettingsApplicator Default =
            new SytaFenSettingsApplicator(CompletionOptionsStoreSettingsSink.Instance);
        private readonly ISettingsMutationSink sink;

        internal SytaFenSettingsApplicator(ISettingsMutationSink sink)
        {
            this.sink = sink ?? throw new ArgumentNullException(nameof(sink));
        }
        /// <summary>
        /// The steps run in this order and are not rolled back, so if the sink throws, the session
        /// switch and the language keep their previous values.
        /// </summary>
        internal void Apply(SytaFenSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            sink.Apply(SettingsMutationTarget.SytaFenLocal, settings.ToCompletionOptions());
            SessionRecoveryOptionsStore.Update(settings.AutomaticallySaveOpenSqlTabs);
            UiText.Language = settings.Language;
        }
    }

    internal sealed class CompletionOptionsStoreSettingsSink : ISettingsMutationSink
    {
        internal static readonly CompletionOptionsStoreSettingsSink Instance =
            new CompletionOptionsStoreSettingsSink();
        private CompletionOptionsStoreSettingsSink() { }
        public void Apply(SettingsMutationTarget target, CompletionOptions options)
        {
            // Any target other than SytaFenLocal throws before the completion store is touched.
            if (target != SettingsMutationTarget.SytaFenLocal)
                throw new InvalidOperationException("SytaFen cannot modify host-owned settings.");
            CompletionOptionsStore.Update(options);
        }
    }
}
