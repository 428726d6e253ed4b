using SytaFen.Core.Completion;

namespace SytaFen.SsmsExtension.Settings
{
    /// <summary>
    /// The only target, so every applied change lands in SytaFen's own local settings.
    /// </summary>
    internal enum SettingsMutationTarget
    {
        SytaFenLocal,
    }

    /// <summary>Receives the settings SytaFen applies; only SytaFen's own local settings may change.</summary>
    internal interface ISettingsMutationSink
    {
        void Apply(SettingsMutationTarget target, CompletionOptions options);
    }
}
